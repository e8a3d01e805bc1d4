/*
 * Runs custom spell effects on the server and keeps a keyed table of timed effect states that
 * clients mirror. Cast checks the caster and the aim, then does one of four things: publishes an
 * actor state, freezes a target, multiplies or destroys an object, or places an ice zone. Publish
 * applies each event locally and sends it, and Receive validates and applies it on each side; an
 * Until at or before now means removal. The other static methods are Harmony hook bodies installed
 * by Install. They share static scope fields that prefixes save into __state and finalizers
 * restore, so scoring, copy rewards and fire thaws know who caused a nested native call. Update
 * expires states and copy lifetimes on a 0.2 second tick, and Clear empties everything when the
 * peer goes offline or the component is disabled.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using BepInEx.Logging; using HarmonyLib; using Mirror; using UnityEngine; using YAPYAP;
namespace YAPYAPExpanded;
internal sealed class SpellRuntime:MonoBehaviour
{
 /// <summary>
 /// States holds one entry per pair of effect code and target (a netId or a zone number), keyed by
 /// Key with the code in the high 32 bits, and a later event for the same pair replaces the earlier
 /// one. Worlds holds the spawned zone object per zone key so a removal can finish it.
 /// </summary>
 internal static readonly Dictionary<ulong,ReleaseEvent> States=new();static readonly Dictionary<ulong,SpellWorldEffect> Worlds=new();
 /// <summary>
 /// Spent marks multiplied sources and copies by netId, Generated marks spawned copies, and
 /// GiantConfigured stops a giant being rescaled twice. Copies maps each copy to the network time
 /// it is destroyed. nextZone numbers zones from 1, so a zone Target is never the 0 that ValidEvent
 /// rejects.
 /// </summary>
 static readonly HashSet<uint> Spent=new(),Generated=new(),GiantConfigured=new();static readonly Dictionary<GameObject,double> Copies=new();static readonly System.Random Random=new();static uint scorer,nextZone=1;static int generatedDeathDepth,reflectDepth;static bool quarterPropScore;
 /// <summary>
 /// Reflected once so FireSelfHit can read the native per-tick self damage. next is the unscaled
 /// time of Update's next pass, and Ready is set only after every hook is patched.
 /// </summary>
 static readonly System.Reflection.FieldInfo SelfFireDamage=typeof(FireSelfSpell).GetField("selfDamagePerTick",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);float next;internal static bool Ready;
 /// <summary>
 /// Previous values of the scoring fields, saved by a prefix into __state and written back by a
 /// finalizer so nested calls unwind in order.
 /// </summary>
 internal sealed class ScoreScope{internal uint Scorer;internal int Depth;internal bool Quarter;}
 /// <summary>
 /// One frame of a stack of prop-destroy trigger scopes: Parent links to the enclosing frame,
 /// Previous holds the scoring fields to restore, and Points totals what Awarded reports inside it.
 /// </summary>
 internal sealed class PropAwardScope{internal ScoreScope Previous;internal PropAwardScope Parent;internal int Points;internal bool HasScore;}
 static PropAwardScope propAward;
 /// <summary>
 /// Example: effect code 3 with target 42 gives 12884901930; State builds the same key from a kind
 /// and an id.
 /// </summary>
 internal static ulong Key(ReleaseEvent m)=>(ulong)(uint)m.A<<32|m.Target;
 /// <summary>
 /// Expired or missing entries come back as default, with Until and B both 0, so callers can test
 /// those fields without a separate found flag.
 /// </summary>
 internal static ReleaseEvent State(SpellEffect kind,uint id){return States.TryGetValue((ulong)(int)kind<<32|id,out var m)&&m.Until>NetworkTime.time?m:default;}
 internal static bool Frozen(Pawn pawn){return pawn!=null&&State(SpellEffect.Freeze,pawn.netId).Until>NetworkTime.time;}
 /// <summary>
 /// If any patch throws, the wrapped error names the failing target, every patch made by this
 /// Harmony instance is removed, and Ready stays false so Cast refuses.
 /// </summary>
 internal static void Install(Harmony h)
 {
  Ready=false;
  var hooks=SpellHookPlan.Resolve();
  try{foreach(var hook in hooks){try{h.Patch(hook.Target,HookMethod(hook.Prefix,hook.First,hook.Last),HookMethod(hook.Postfix),finalizer:HookMethod(hook.Finalizer));}catch(Exception exception){throw new InvalidOperationException("Spell hook installation failed: "+hook.Target.DeclaringType.FullName+"."+hook.Target.Name,exception);}}
   Ready=true;Plugin.Log.LogInfo("Spell native hooks ready: "+hooks.Length+" explicitly resolved targets.");}
  catch{h.UnpatchSelf();throw;}
 }
 /// <summary>
 /// Returns true only when an effect was applied; every failure path returns false, and Refuse also
 /// logs why the aim was rejected.
 /// </summary>
 internal static bool Cast(Spell spell,SpellDefinition d)
 {
  if(!Ready){Plugin.Log.LogError("Spell cast refused: startup hooks are unavailable.");return false;}
  var pawn=spell.CasterIdentity?.GetComponent<Pawn>();
  if(pawn==null||pawn.IsDead||pawn.IsExtracted)return false;
  // The rolled face picks a balance factor that is stored as thousandths in B, and ValidEvent
  // accepts only 1000 to 10000, so factors from 1.0 to 10.0 survive. Example: a factor of 1.5 is
  // sent as 1500 and ScoreFactor reads it back as 1.5.
  if(d.Id==SpellId.ScoreLuck){int face=SpellRules.RollFace(Random,"ScoreLuck",false);Publish(Actor(SpellEffect.Score,pawn,NetworkTime.time+d.Duration,(int)(Balance.D("ScoreLuck","Factor"+face)*1000)));return true;}
  if(d.Id==SpellId.LuckyEscape){Publish(Actor(SpellEffect.Lucky,pawn,NetworkTime.time+d.Duration));return true;}
  // Every spell below this point needs a visible hit within the definition's range.
  if(!SpellTargets.FirstHit(spell,d.Range,out var hit))return Refuse(d,"no visible target within range");
  // FrostBind takes the nearest pawn or NPC above the hit collider, skips dead or killed ones, and
  // freezes it for a fixed 10 seconds.
  if(d.Id==SpellId.FrostBind){var target=hit.collider.GetComponentInParent<Pawn>()?.gameObject??hit.collider.GetComponentInParent<NpcBehaviour>()?.gameObject;if(target==null||target.GetComponent<Pawn>()?.IsDead==true||target.GetComponent<NpcBehaviour>()?.IsKilled==true)return false;FreezeState.ApplyTo(target,10f,true);return true;}
  if(d.Id==SpellId.Multiply)return Multiply(spell,hit.collider);
  if(d.Id==SpellId.IceRink&&!SpellTargets.IceSurface(hit,true))return Refuse(d,"aim at a stable upward-facing surface");
  if(d.Id==SpellId.Iceberg&&!SpellTargets.IceSurface(hit,false))return Refuse(d,"aim at stable world geometry");
  var kind=d.Id==SpellId.IceRink?SpellEffect.IceRink:SpellEffect.Iceberg;
  // Velocity carries the zone radius, the Iceberg height (0 for a rink) and the damage; ValidEvent
  // bounds the radius to (0,30] and the height to [0,16]. The point is lifted 0.03 along the
  // surface normal, and the rotation turns world up onto that normal.
  var zone=new ReleaseEvent{Kind=8,A=(int)kind,Owner=pawn.netId,Target=nextZone++,Position=hit.point+hit.normal*0.03f,Rotation=Quaternion.FromToRotation(Vector3.up,hit.normal),Velocity=new(d.Radius,kind==SpellEffect.Iceberg?Balance.F("Iceberg","Height"):0,d.Damage),Until=NetworkTime.time+d.Duration};
  // At the cap only the zone that expires soonest is ended, by publishing it with Until 0.
  // Example: with a cap of 3 and three zones alive, one is ended and the new zone makes three
  // again.
  var existing=States.Values.Where(x=>x.A==(int)SpellEffect.IceRink||x.A==(int)SpellEffect.Iceberg).OrderBy(x=>x.Until).ToArray();if(existing.Length>=Balance.I("Physics","Spec2MaximumWorldEffects")){var old=existing[0];old.Until=0;Publish(old);}
  Publish(zone);
  if(kind==SpellEffect.Iceberg)
  {
   // An object with several colliders is hit once: only the first collider whose parent identity
   // is new in seen deals damage and impulse.
   var seen=new HashSet<NetworkIdentity>();
   foreach(var c in Physics.OverlapSphere(hit.point,d.Radius,~0,QueryTriggerInteraction.Ignore))
   {
    var id=c.GetComponentInParent<NetworkIdentity>();
    if(id==null||!seen.Add(id))continue;
    Damage(id,spell.CasterIdentity,d.Damage,hit.normal);SpellTargets.DamageProp(id.gameObject,spell.CasterIdentity,Balance.I("Iceberg","PropDamage"),hit.normal);
    // NPCs are launched through the portal transit helper; other actor bodies get a velocity
    // change only when they are not kinematic.
    if(id.GetComponent<NpcBehaviour>() is {} monster)PortalNpcTransit.Launch(monster,hit.normal*Balance.F("Iceberg","LiftImpulse"));else if(PawnPoseWarp.ActorBody(c.attachedRigidbody) is {} body&&!body.isKinematic)body.AddForce(hit.normal*Balance.F("Iceberg","LiftImpulse"),ForceMode.VelocityChange);
   }
  }
  return true;
 }
 static bool Refuse(SpellDefinition definition,string reason){Plugin.Log.LogInfo("[CustomCast] "+definition.Key+" refused: "+reason);return false;}
 /// <summary>
 /// An actor state both targets and is owned by the caster's pawn; value goes into B, which the
 /// Score effect uses as its factor.
 /// </summary>
 static ReleaseEvent Actor(SpellEffect kind,Pawn pawn,double until,int value=0)=>new(){Kind=8,A=(int)kind,Target=pawn.netId,Owner=pawn.netId,B=value,Until=until,Position=pawn.transform.position,Rotation=Quaternion.identity};
 /// <summary>
 /// Only the server publishes. It applies the event to its own tables before sending, so server
 /// checks such as State see it at once.
 /// </summary>
 internal static void Publish(ReleaseEvent m){if(!NetworkServer.active)return;Receive(m);ReleaseNetwork.Send(m);}
 internal static void FreezeNotice(NetworkIdentity id,double until){if(id!=null)Publish(new(){Kind=8,A=(int)SpellEffect.Freeze,Target=id.netId,Until=until,Position=id.transform.position});}
 internal static void Receive(ReleaseEvent m)
 {
  // An event whose Until is at or before now removes the state, its visuals and its zone object,
  // and thaws a frozen target; a target with no FreezeState just ends the removal early.
  if(!ValidEvent(m))return;var key=Key(m);if(m.Until<=NetworkTime.time){States.Remove(key);SpellVfx.End(key);if(Worlds.TryGetValue(key,out var effect)){effect.Finish();Worlds.Remove(key);}if(m.A==(int)SpellEffect.Freeze&&Identity(m.Target) is {} identity){if(identity.GetComponent<FreezeState>() is not {} freeze)return;freeze.Thaw();}return;}
  // Storing comes first, so a repeated event updates Until while the guards below prevent a second
  // zone or a second giant setup.
  States[key]=m;
  if(m.A==(int)SpellEffect.Freeze&&Identity(m.Target) is {} frozen)(frozen.GetComponent<FreezeState>()??frozen.gameObject.AddComponent<FreezeState>()).ApplyRemote(m.Until);
  if(m.A is(int)SpellEffect.IceRink or (int)SpellEffect.Iceberg&&!Worlds.ContainsKey(key)){var world=new GameObject("Expanded_"+(SpellEffect)m.A).AddComponent<SpellWorldEffect>();world.Setup(m);Worlds[key]=world;}
  // GiantConfigured is keyed by netId, so a giant is scaled once even if its event arrives again;
  // Velocity.x is the scale.
  if(m.A==(int)SpellEffect.Giant&&Identity(m.Target) is {} giant&&GiantConfigured.Add(giant.netId))ConfigureGiant(giant.gameObject,m.Velocity.x);
  // Visuals run only where a client is active, so a server-only peer skips them.
  if(NetworkClient.active)SpellVfx.State(m);
 }
 internal static bool ValidEvent(ReleaseEvent m)
 {
  // Rejects events of another kind, effect codes outside Freeze to LuckyQuarter, a zero target,
  // and any non-finite time or vector component.
  if(m.Kind!=8||m.A<(int)SpellEffect.Freeze||m.A>(int)SpellEffect.LuckyQuarter||m.Target==0||double.IsNaN(m.Until)||double.IsInfinity(m.Until))return false;
  foreach(var x in new[]{m.Position.x,m.Position.y,m.Position.z,m.Rotation.x,m.Rotation.y,m.Rotation.z,m.Rotation.w,m.Velocity.x,m.Velocity.y,m.Velocity.z})if(float.IsNaN(x)||float.IsInfinity(x))return false;
  // Removal events need only the checks above, so their other fields are not range-checked.
  if(m.Until<=0)return true;
  // A squared quaternion length under 0.01 rejects an all-zero rotation.
  if((m.A==(int)SpellEffect.IceRink||m.A==(int)SpellEffect.Iceberg)&&(m.Velocity.x<=0||m.Velocity.x>30||m.Velocity.y<0||m.Velocity.y>16||m.Rotation.x*m.Rotation.x+m.Rotation.y*m.Rotation.y+m.Rotation.z*m.Rotation.z+m.Rotation.w*m.Rotation.w<0.01f))return false;
  // MultiplyResult faces must be 1 to 6, LuckyOutcome values 1 to 5, and a giant scale must lie in
  // (0,20].
  if((m.A==(int)SpellEffect.Score&&(m.B<1000||m.B>10000))||(m.A==(int)SpellEffect.MultiplyResult&&(m.B<1||m.B>6))||(m.A==(int)SpellEffect.LuckyOutcome&&(m.B<1||m.B>5))||(m.A==(int)SpellEffect.Giant&&(m.Velocity.x<=0||m.Velocity.x>20)))return false;
  return true;
 }
 /// <summary>
 /// Uses the server's spawned table when the server is active and the client's otherwise; an
 /// unknown id gives null.
 /// </summary>
 internal static NetworkIdentity Identity(uint id){return(NetworkServer.active?NetworkServer.spawned:NetworkClient.spawned).TryGetValue(id,out var value)?value:null;}
 /// <summary>
 /// Resends every unexpired state without changing local tables; expired entries are left for
 /// Update to remove.
 /// </summary>
 internal static void Snapshot(){foreach(var m in States.Values.ToArray())if(m.Until>NetworkTime.time)ReleaseNetwork.Send(m);}
 /// <summary>
 /// Refuses generated copies and sources already multiplied, then finds a prefab and rolls a face.
 /// Face 1 destroys the source; any other face spawns face-1 copies, all or nothing.
 /// </summary>
 static bool Multiply(Spell spell,Collider c)
 {
  bool Reject(string reason){Plugin.Log.LogInfo("[CustomCast] YAPYAPEXP_MULTIPLY refused: "+reason);return false;}
  if(!MultiplyTargets.TryResolve(c,out var id,out var npcSource,out var sourceReason))return Reject(sourceReason);
  if(Generated.Contains(id.netId))return Reject("generated copies cannot be multiplied");
  if(SourceUsed(id))return Reject("this source has already been multiplied once");
  // Wands from the wand registry are respawned through it. Other objects need the native prefab
  // for their asset id, and an NPC without one falls back to the spawner's private
  // instance-to-prefab map, using its holder object when it has one.
  bool ownedWand=NetworkWandRegistry.IsOurAssetId(id.assetId);NetworkIdentity prefab=null;
  if(!ownedWand&&!GameManager.Instance.TryGetNetworkPrefabFromAssetId(id.assetId,ref prefab)){var npcPrefabs=AccessTools.Field(typeof(DungeonNpcSpawner),"instanceToPrefab")?.GetValue(DungeonNpcSpawner.Instance) as Dictionary<NpcBehaviour,NpcBehaviour>;if(npcSource==null||npcPrefabs==null||!npcPrefabs.TryGetValue(npcSource,out var npcPrefab))return Reject("native source prefab is unavailable");prefab=npcPrefab.npcHolderObjectToSpawn??npcPrefab.GetComponent<NetworkIdentity>();if(prefab==null)return Reject("NPC template has no network identity");}
  int face=SpellRules.RollFace(Random,"Multiply",WandModifierSystem.For(spell)?.Trait==WandTrait.Stable);
  // Center, netId and asset id are copied now because face 1 may destroy the source before the
  // result event and the log line use them.
  var center=c.bounds.center;var target=id.netId;var originalAsset=id.assetId;int copies;
  if(face==1)
  {
   // Each destruction path checks that the native call finished, reading the private destroyed
   // flag for props, and refuses otherwise. For any other object, the valuable's value (0 without
   // one) goes to the round score while scorer is the caster, so Score applies the caster's
   // factor. The finally block restores the old scorer.
   if(npcSource!=null){npcSource.SvKill(false,spell.CasterIdentity);if(!npcSource.IsKilled)return Reject("native NPC destruction did not complete");}
   else if(MultiplyTargets.Owned<NetworkPhysicsPropDestroy>(id) is {} prop){AccessTools.Method(typeof(NetworkPhysicsPropDestroy),"SvDoDestroy").Invoke(prop,new object[]{Vector3.zero,true,spell.CasterIdentity});if(prop!=null&&!(bool)AccessTools.Field(typeof(NetworkPhysicsPropDestroy),"isDestroyed").GetValue(prop))return Reject("native prop destruction did not complete");}
   else{var old=scorer;scorer=spell.CasterIdentity.netId;try{GameManager.Instance.ModifyRoundScore(MultiplyTargets.Owned<ValuableObject>(id)?.Value??0);NetworkServer.Destroy(id.gameObject);}finally{scorer=old;}}
  }
  else
  {
   // Monsters and props have separate copy caps.
   int limit=Balance.I("Multiply",npcSource!=null?"MaximumCopiedMonsters":"MaximumCopiedProps");
   // Live copied monsters are counted by distinct live NpcBehaviour, so a holder and its child
   // count once; prop copies are those with no NPC below them. Destroyed copies compare equal to
   // null and are skipped.
   int existing=npcSource!=null?Copies.Keys.Where(o=>o!=null).Select(o=>o.GetComponentInChildren<NpcBehaviour>()).Where(n=>n!=null&&!n.IsKilled).Distinct().Count():Copies.Keys.Count(o=>o!=null&&o.GetComponentInChildren<NpcBehaviour>()==null);
   // Example: with a cap of 6 and 4 copies alive, face 4 adds 3 for a total of 7 and is refused,
   // while face 3 adds 2 for exactly 6 and is allowed.
   if(existing+face-1>limit)return Reject("global copy limit reached");
   // The bounds grow to cover every enabled solid child collider owned by this same identity, so
   // nested network objects do not enlarge the footprint.
   var sourceBounds=c.bounds;foreach(var child in id.GetComponentsInChildren<Collider>())if(child.enabled&&!child.isTrigger&&child.GetComponentInParent<NetworkIdentity>()==id)sourceBounds.Encapsulate(child.bounds);
   // radius is the larger horizontal half-size, never under 0.3; centerOffset maps a pivot
   // position to its bounds center.
   float radius=Mathf.Max(0.3f,Mathf.Max(sourceBounds.extents.x,sourceBounds.extents.z));Vector3 centerOffset=sourceBounds.center-id.transform.position;
   // Each point needs an empty box, 90 percent of the extents, around its bounds center. Two
   // points count as apart only when they differ by more than the object's size plus 0.1 on some
   // axis. When TryPlan cannot supply face-1 points, the cast is refused before anything spawns.
   if(!CopyPlacement.TryPlan(face-1,CopyCandidates(id,npcSource,sourceBounds,centerOffset,radius),p=>Physics.OverlapBox(p+centerOffset,sourceBounds.extents*0.9f,Quaternion.identity,~0,QueryTriggerInteraction.Ignore).Length==0,(a,b)=>{var d=a-b;return Mathf.Abs(d.x)>sourceBounds.size.x+0.1f||Mathf.Abs(d.z)>sourceBounds.size.z+0.1f||Mathf.Abs(d.y)>sourceBounds.size.y+0.1f;},out var points))return Reject("no room for the complete outcome; aim at a target in a more open area");
   var spawned=new List<GameObject>();
   try
   {
    foreach(var p in points)
    {
     // Route our surviving items/wands through their registry; all other objects keep the original native prefab path.
     var kind=id.assetId==NetworkWandRegistry.FrostAssetId?WandKind.Frost:id.assetId==NetworkWandRegistry.RealityAssetId?WandKind.Reality:WandKind.Chaos;
     var obj=ownedWand?NetworkWandRegistry.SpawnServerAt(kind,p,id.transform.rotation,false):GameManager.SpawnNetworkPrefab(prefab,p,id.transform.rotation,id.transform.localScale,npcSource!=null);if(obj==null)throw new InvalidOperationException("Native copy spawn returned null.");spawned.Add(obj);if(ownedWand)obj.transform.localScale=id.transform.localScale;
     // A native NPC holder creates its own child; the wrapper and child are one generated outcome for completion/reward/series.
     if(obj.GetComponent<UsEnemySpawner>() is {} holder){var nested=holder.SpawnUsEnemies(1);if(nested!=null)foreach(var extra in nested)if(extra!=null)spawned.Add(extra);if(nested==null||nested.Count!=1||nested[0]==null)throw new InvalidOperationException("Native NPC holder did not create one NPC.");MarkGenerated(obj);obj=nested[0];}
     // Copies inherit reward data from the source along with the caster's netId, then are marked
     // generated, spent and timed.
     CopyRewards.Inherit(obj,id.gameObject,spell.CasterIdentity.netId);MarkGenerated(obj);
    }
   }
   catch(Exception ex)
   {
    // On any failure, every object spawned so far, holders and children included, loses its marks
    // and is destroyed, so no partial outcome stays in the world.
    foreach(var spawnedObject in spawned)if(spawnedObject!=null)
    {
      var spawnedId=spawnedObject.GetComponent<NetworkIdentity>();if(spawnedId!=null){Generated.Remove(spawnedId.netId);Spent.Remove(spawnedId.netId);}Copies.Remove(spawnedObject);NetworkServer.Destroy(spawnedObject);
    }
    Plugin.Log.LogWarning("Multiplier reverted native copies: "+ex.Message);return false;
   }
  }
  // A destroyed source only enters Spent, since its object is gone; a multiplied source also gets
  // the marker component. The result event lasts 2.6 seconds and carries the face in B.
  if(face==1)Spent.Add(target);else MarkSpent(id);Publish(new(){Kind=8,A=(int)SpellEffect.MultiplyResult,Target=target,Owner=spell.CasterIdentity.netId,B=face,Position=center,Until=NetworkTime.time+2.6});
  Plugin.Log.LogInfo("[Multiply] target="+target+" asset="+originalAsset+" face="+face+" copies="+(face==1?0:face-1)+" destroyed="+(face==1));return true;
 }
 /// <summary>
 /// Lazily yields up to 72 points in three rings of 24 directions, 15 degrees apart, with each ring
 /// turned half a step. Example with radius 0.5: the rings lie 1.7, 3.0 and 4.3 from the source.
 /// </summary>
 static System.Collections.Generic.IEnumerable<Vector3> CopyCandidates(NetworkIdentity id,NpcBehaviour npc,Bounds bounds,Vector3 centerOffset,float radius)
 {
  for(int ring=0;ring<3;ring++)for(int i=0;i<24;i++)
  {
   float angle=(i+ring*0.5f)*Mathf.PI/12;Vector3 candidate=id.transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*(radius*2+0.7f+ring*(radius*2+0.3f));
   // An NPC with an agent is snapped to its nav mesh within 1.5 units, using the agent's area mask
   // and type, and points off the mesh are skipped. An NPC without an agent keeps the raw point.
   if(npc?.Agent is {} agent){var filter=new UnityEngine.AI.NavMeshQueryFilter{areaMask=agent.areaMask,agentTypeID=agent.agentTypeID};if(!UnityEngine.AI.NavMesh.SamplePosition(candidate,out var sample,1.5f,filter))continue;candidate=sample.position;}
   else if(npc==null)
   {
    // Other copies cast down 4 units from 2 above the point and take the nearest hit that passes
    // the upward-surface test. The point is raised so the bounds center sits extents.y plus 0.05
    // above the hit, leaving the bottom 0.05 clear of the ground.
    var hits=Physics.RaycastAll(candidate+Vector3.up*2,Vector3.down,4f,~0,QueryTriggerInteraction.Ignore);Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));bool grounded=false;
    foreach(var groundHit in hits)if(SpellTargets.IceSurface(groundHit,true)){candidate=groundHit.point+Vector3.up*(bounds.extents.y-centerOffset.y+0.05f);grounded=true;break;}if(!grounded)continue;
   }
   yield return candidate;
  }
 }
 internal static bool IsGenerated(uint id)=>Generated.Contains(id);
 /// <summary>
 /// A source counts as used if its netId is in Spent or it carries the marker component.
 /// </summary>
 static bool SourceUsed(NetworkIdentity id)=>Spent.Contains(id.netId)||id.GetComponent<MultiplyUseMarker>()!=null;
 static void MarkSpent(NetworkIdentity id){Spent.Add(id.netId);if(id.GetComponent<MultiplyUseMarker>()==null)id.gameObject.AddComponent<MultiplyUseMarker>();}
 /// <summary>
 /// Copies get a lifetime counted from now and are marked spent so they cannot be multiplied; their
 /// destructible props stop counting towards tasks.
 /// </summary>
 static void MarkGenerated(GameObject obj){var id=obj.GetComponent<NetworkIdentity>();if(id!=null){Generated.Add(id.netId);MarkSpent(id);}Copies[obj]=NetworkTime.time+Balance.F("Multiply","CopyLifetime");foreach(var prop in obj.GetComponentsInChildren<NetworkPhysicsPropDestroy>(true))prop.CountTowardsTasks=false;}
 /// <summary>
 /// While a generated NPC or prop dies, generatedDeathDepth is above zero, so whatever the death
 /// spawns is marked generated and expires like a copy.
 /// </summary>
 internal static void SpawnedDuringDeath(GameObject __result){if(NetworkServer.active&&generatedDeathDepth>0&&__result!=null)MarkGenerated(__result);}
 /// <summary>
 /// As a prefix, returning false skips the native sell, and the false result refuses it for
 /// generated objects.
 /// </summary>
 internal static bool Sell(Interactable __1,ref bool __result){var id=__1?.GetComponentInParent<NetworkIdentity>();if(id!=null&&Generated.Contains(id.netId)){__result=false;return false;}return true;}
 /// <summary>
 /// Both flags are saved as 0 or 1 under the object's save key with fixed suffixes.
 /// </summary>
 internal static void SaveGenerated(string __0,NetworkPuppetProp __1){if(NetworkServer.active&&__1!=null&&Service.Get<SaveManager>(out var save)){save.SetInt(__0+".YE_SPEC2_GENERATED",Generated.Contains(__1.netId)?1:0);save.SetInt(__0+".YE_SPEC2_SPENT",SourceUsed(__1.netIdentity)?1:0);}}
 /// <summary>
 /// Restoring re-marks the object, and a generated one gets a fresh copy lifetime counted from load
 /// time.
 /// </summary>
 internal static void RestoreGenerated(string __0,NetworkPuppetProp __1){if(!NetworkServer.active||__1==null||!Service.Get<SaveManager>(out var save))return;if(save.TryGetInt(__0+".YE_SPEC2_SPENT",out int spent)&&spent==1)MarkSpent(__1.netIdentity);if(save.TryGetInt(__0+".YE_SPEC2_GENERATED",out int generated)&&generated==1)MarkGenerated(__1.gameObject);}
 /// <summary>
 /// A pawn source is credited directly. Otherwise the valuable's recent interactor is credited,
 /// then the source's netId, then 0 for nobody.
 /// </summary>
 static uint PropScorer(Component prop,NetworkIdentity source)
 {
  if(source!=null&&source.GetComponent<Pawn>()!=null)return source.netId;
  var value=prop.GetComponent<ValuableObject>()??prop.GetComponentInParent<ValuableObject>();return value!=null?value.RecentInteractorNetId:source?.netId??0;
 }
 /// <summary>
 /// The old scoring fields go into __state for EndScore; a generated prop sets the quarter flag and
 /// deepens the death depth.
 /// </summary>
 internal static void PropScore(NetworkPhysicsPropDestroy __instance,NetworkIdentity __2,out ScoreScope __state){__state=new(){Scorer=scorer,Depth=generatedDeathDepth,Quarter=quarterPropScore};scorer=PropScorer(__instance,__2);quarterPropScore=Generated.Contains(__instance.netId);if(quarterPropScore)generatedDeathDepth++;}
 /// <summary>
 /// NPC kills credit the killer identity. The quarter flag is cleared here, and only the death
 /// depth marks a generated NPC.
 /// </summary>
 internal static void NpcScore(NpcBehaviour __instance,NetworkIdentity __1,out ScoreScope __state){__state=new(){Scorer=scorer,Depth=generatedDeathDepth,Quarter=quarterPropScore};scorer=__1?.netId??0;quarterPropScore=false;if(Generated.Contains(__instance.netId))generatedDeathDepth++;}
 /// <summary>
 /// Returns the exception unchanged, so restoring never swallows or replaces a native error.
 /// </summary>
 internal static Exception EndScore(ScoreScope __state,Exception __exception){scorer=__state.Scorer;generatedDeathDepth=__state.Depth;quarterPropScore=__state.Quarter;return __exception;}
 /// <summary>
 /// With no active Score state, B is 0 and the factor is 0, which Score and Popup treat as no
 /// scaling.
 /// </summary>
 static double ScoreFactor=>State(SpellEffect.Score,scorer).B/1000.0;
 /// <summary>
 /// Only positive server-side awards outside a quest reward change: they are scaled by the scorer's
 /// factor, then passed through CopyRewards with the quarter flag.
 /// </summary>
 internal static void Score(ref int addScore){if(NetworkServer.active&&addScore>0&&!QuestRewardScope.Active){if(scorer!=0&&ScoreFactor>0)addScore=SpellRules.ScaleScore(addScore,ScoreFactor);addScore=CopyRewards.Award(addScore,quarterPropScore,false);}}
 /// <summary>
 /// Applies the same two steps as Score to the first argument, but without Score's check for a
 /// positive amount.
 /// </summary>
 internal static void Popup(ref int __0){if(!NetworkServer.active)return;ref var add=ref __0;if(!QuestRewardScope.Active){if(scorer!=0&&ScoreFactor>0)add=SpellRules.ScaleScore(add,ScoreFactor);add=CopyRewards.Award(add,quarterPropScore,false);}}
 /// <summary>
 /// The new frame links to the current one and saves the scoring fields even off the server, so
 /// EndTriggerScore can always restore them.
 /// </summary>
 internal static void TriggerScore(PropDestroyTriggerEvent __instance,out PropAwardScope __state){__state=new(){Parent=propAward,Previous=new(){Scorer=scorer,Depth=generatedDeathDepth,Quarter=quarterPropScore}};if(!NetworkServer.active)return;
  // The quarter flag is ORed in, so a trigger inside a generated death stays quartered, and the
  // depth is raised only when it is zero.
  propAward=__state;scorer=PropScorer(__instance,Identity(scorer));quarterPropScore|=Generated.Contains(__instance.netId);if(quarterPropScore&&generatedDeathDepth==0)generatedDeathDepth++;}
 /// <summary>
 /// Negative awards add nothing, and the sum is capped at int.MaxValue instead of wrapping.
 /// Example: 2147483640 plus 20 stays 2147483647.
 /// </summary>
 internal static void Awarded(int addScore){if(NetworkServer.active&&propAward!=null){propAward.Points=(int)Math.Min(int.MaxValue,(long)propAward.Points+Math.Max(0,addScore));propAward.HasScore=true;}}
 /// <summary>
 /// Pops the frame and restores the fields; if the trigger finished without an exception and scored
 /// above zero, one popup event with the total is sent at the trigger's position.
 /// </summary>
 internal static Exception EndTriggerScore(PropDestroyTriggerEvent __instance,PropAwardScope __state,Exception __exception)
 {propAward=__state.Parent;scorer=__state.Previous.Scorer;generatedDeathDepth=__state.Previous.Depth;quarterPropScore=__state.Previous.Quarter;
  if(__exception==null&&NetworkServer.active&&__state.HasScore&&__state.Points>0)ReleaseNetwork.Send(new(){Kind=9,A=__state.Points,Position=__instance.transform.position});return __exception;}
 /// <summary>
 /// True while the hooks or the synced balance data are not ready.
 /// </summary>
 internal static bool NativePropPopup()=>!Ready||!BalanceSync.GameplayReady;
 /// <summary>
 /// Example: a bonus of 0.25 turns a speed of 4 into 5 while the Speed state lasts.
 /// </summary>
 internal static void Speed(Pawn pawn,ref float __result){if(pawn!=null&&State(SpellEffect.Speed,pawn.netId).Until>NetworkTime.time)__result*=1+Balance.F("LuckyEscape","SpeedBonus");}
 /// <summary>
 /// As a prefix, returning false skips the controller's force step for a frozen pawn; a missing
 /// state or pawn counts as not frozen.
 /// </summary>
 internal static bool FrozenForce(BaseControllerComponent __instance)=>!Frozen((AccessTools.Property(typeof(BaseControllerComponent),"State").GetValue(__instance) as ControllerState)?.Pawn);
 /// <summary>
 /// Returning true lets the native hit run; returning false with a false result cancels it.
 /// </summary>
 internal static bool LuckyHit(PawnHurtbox __instance,object[] __args,ref bool __result)
 {
  // reflectDepth>0 stops reflected damage from rolling Lucky Escape on the attacker again.
  if(!NetworkServer.active||reflectDepth>0||!(__args[0] is int amount)||amount<=0||__instance.IsInvulnerable||__instance.IsProtected||!(bool)AccessTools.Property(typeof(PawnHurtbox),"AllowDamage").GetValue(__instance))return true;
  var pawn=__instance.GetComponent<Pawn>();if(pawn==null||pawn.IsDead||State(SpellEffect.Lucky,pawn.netId).Until<=NetworkTime.time)return true;
  // The Lucky state is ended first, so one Lucky Escape absorbs one hit. The outcome is a weighted
  // pick: with weights 1,2,1,1,1 the total is 6, and a roll of 2.5 minus 1 leaves 1.5, then minus
  // 2 drops below 0, giving outcome 2. If rounding leaves no pick, outcome 5 is used.
  Publish(Actor(SpellEffect.Lucky,pawn,0));double total=Enumerable.Range(1,5).Sum(i=>Balance.D("LuckyEscape","Outcome"+i+"Weight"));double roll=Random.NextDouble()*total;int outcome=5;for(int i=1;i<=5;i++){roll-=Balance.D("LuckyEscape","Outcome"+i+"Weight");if(roll<0){outcome=i;break;}}
  // The chosen outcome is announced for 1.2 seconds.
  Publish(new(){Kind=8,A=(int)SpellEffect.LuckyOutcome,Target=pawn.netId,B=outcome,Position=pawn.transform.position,Until=NetworkTime.time+1.2});
  // The Speed and Wealth outcomes let the hit through; every other outcome cancels it.
  if(outcome==(int)LuckyOutcome.Speed){Publish(Actor(SpellEffect.Speed,pawn,NetworkTime.time+Balance.F("LuckyEscape","SpeedSeconds")));return true;}
  // Reflect sends the same amount back to the attacker named by argument 7, unless that is the
  // victim; reflectDepth is raised around it and lowered in finally.
  if(outcome==(int)LuckyOutcome.Wealth)return true;if(outcome==(int)LuckyOutcome.Reflect&&__args[7] is uint sourceId&&Identity(sourceId) is {} attacker&&attacker!=pawn.netIdentity){reflectDepth++;try{Damage(attacker,pawn.netIdentity,amount,Vector3.up);}finally{reflectDepth--;}}
  // Teleport moves the pawn only when a landing spot is found; the hit is cancelled either way.
  if(outcome==(int)LuckyOutcome.Teleport&&TrySafeEscape(pawn,out var safe))pawn.SvTeleport(safe,false,false);
  __result=false;return false;
 }
 /// <summary>
 /// Tries 16 directions 22.5 degrees apart at EscapeDistance, dropping a ray 5 units along local
 /// gravity from 2 units up. A hit is rejected on a rigidbody, on a destructible prop, or where the
 /// normal's dot with up is under 0.65.
 /// </summary>
 static bool TrySafeEscape(Pawn pawn,out Vector3 safe)
 {
  Vector3 up=LocalGravitySystem.Up(pawn);float distance=Balance.F("LuckyEscape","EscapeDistance");
  for(int i=0;i<16;i++)
  {
   float angle=i*Mathf.PI/8;Vector3 dropOrigin=pawn.transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*distance+up*2;
   if(!Physics.Raycast(dropOrigin,-up,out var hit,5,~0,QueryTriggerInteraction.Ignore)||hit.rigidbody!=null||Vector3.Dot(hit.normal,up)<0.65f||hit.collider.GetComponentInParent<NetworkPhysicsPropDestroy>()!=null)continue;
   Vector3 point=hit.point+up*0.2f;bool clear=true;
   // A capsule of radius 0.38, from 0.6 to 1.8 above the ground, must touch nothing but the pawn's
   // own colliders.
   foreach(var c in Physics.OverlapCapsule(point+up*0.4f,point+up*1.6f,0.38f,~0,QueryTriggerInteraction.Ignore))if(c.GetComponentInParent<Pawn>()!=pawn){clear=false;break;}
   if(clear){safe=point;return true;}
  }
  safe=default;return false;
 }
 /// <summary>
 /// Pawns take damage through their hurtbox with the source netId, or 0 without a source; only
 /// non-pawns reach the NPC path. A zero or negative amount does nothing.
 /// </summary>
 internal static void Damage(NetworkIdentity target,NetworkIdentity source,int amount,Vector3 direction)
 {
  if(target==null||amount<=0)return;var pawn=target.GetComponent<Pawn>();if(pawn!=null){pawn.Hurtbox?.OnHit(amount,0,direction,null,false,false,false,source?.netId??0);return;}
  target.GetComponent<NpcBehaviour>()?.OnHit(amount,direction,false,source);
 }
 /// <summary>
 /// Tags the hitbox with whether this spell is fire and who cast it; a non-fire spell disables an
 /// existing tag rather than removing it.
 /// </summary>
 internal static void FireOrigin(HitboxBase __instance,Spell __1){bool fire=IsFire(__1);var tag=__instance.GetComponent<SpellFireTag>();if(fire&&tag==null)tag=__instance.gameObject.AddComponent<SpellFireTag>();if(tag!=null){tag.Enabled=fire;tag.Source=fire?__1.CasterIdentity:null;}}
 /// <summary>
 /// The fire spell whose tick is running, saved and restored around nested ticks, so payloads
 /// spawned during the tick can be tagged.
 /// </summary>
 static Spell fireTickSource;
 internal static void FireTickBegin(Spell __instance,out Spell __state){__state=fireTickSource;fireTickSource=IsFire(__instance)?__instance:null;}
 internal static Exception FireTickEnd(Spell __state,Exception __exception){fireTickSource=__state;return __exception;}
 /// <summary>
 /// Every hitbox in the spawned payload, inactive ones included, is tagged with the ticking spell's
 /// caster.
 /// </summary>
 internal static void FirePayloadSpawn(GameObject __0){if(NetworkServer.active&&fireTickSource!=null&&__0!=null)foreach(var hitbox in __0.GetComponentsInChildren<HitboxBase>(true)){var tag=hitbox.GetComponent<SpellFireTag>()??hitbox.gameObject.AddComponent<SpellFireTag>();tag.Enabled=true;tag.Source=fireTickSource.CasterIdentity;}}
 /// <summary>
 /// A fire self-spell that hurts its caster also thaws the caster.
 /// </summary>
 internal static void FireSelfHit(FireSelfSpell __instance){if(NetworkServer.active&&(int)SelfFireDamage.GetValue(__instance)>0&&IsFire(__instance))ThawByFire(__instance.CasterIdentity,__instance.CasterIdentity);}
 internal static bool IsFire(Spell spell)
 {
  // Only spells under a wand prop are checked; the school is detected from the prop's name and the
  // type names of all its spells.
  if(spell?.GetComponentInParent<NetworkPuppetWandProp>() is {} prop)return ExtraCatalog.DetectSchool(prop.name,prop.GetComponentsInChildren<Spell>(true).Select(s=>s.GetType().Name))=="Fire";
  return false;
 }
 /// <summary>
 /// Hits from enabled tagged hitboxes thaw the struck pawn or NPC, crediting the tag's source or
 /// else the hitbox owner.
 /// </summary>
 internal static void FirePawn(HitboxBase __instance,PawnHurtbox __0){var tag=__instance.GetComponent<SpellFireTag>();if(tag!=null&&tag.Enabled)ThawByFire(__0.GetComponent<Pawn>()?.netIdentity,tag.Source??__instance.owner);}
 internal static void FireNpc(HitboxBase __instance,NpcBehaviour __0){var tag=__instance.GetComponent<SpellFireTag>();if(tag!=null&&tag.Enabled)ThawByFire(__0.netIdentity,tag.Source??__instance.owner);}
 internal static void FireLava(LavaStream __instance,Collider __0)
 {
  // Only frozen targets are considered, and the lava's native ValidHitTarget, called by reflection
  // on the concrete type, must accept the collider.
  if(!NetworkServer.active||__0==null)return;var id=__0.GetComponentInParent<NetworkIdentity>();if(id==null||id.GetComponent<FreezeState>()?.IsFrozen!=true)return;
  var valid=AccessTools.Method(__instance.GetType(),"ValidHitTarget");if(valid!=null&&(bool)valid.Invoke(__instance,new object[]{__0}))ThawByFire(id,__instance.Networkcaster);
 }
 /// <summary>
 /// Projectiles thaw what they touch when their owning spell is fire, crediting the projectile's
 /// caster.
 /// </summary>
 internal static void FireProjectile(BaseProjectile __instance,Collider __0){if(NetworkServer.active&&__0!=null&&IsFire(AccessTools.Field(typeof(BaseProjectile),"OwnerSpell").GetValue(__instance) as Spell))ThawByFire(__0.GetComponentInParent<NetworkIdentity>(),AccessTools.Field(typeof(BaseProjectile),"Caster").GetValue(__instance) as NetworkIdentity);}
 internal static void ThawByFire(NetworkIdentity target,NetworkIdentity source)
 {
  // A target that is not frozen is left alone; a frozen one is thawed first and then takes the
  // FireThawDamage amount from the source.
  if(!NetworkServer.active||target==null)return;var freeze=target.GetComponent<FreezeState>();if(freeze==null||!freeze.IsFrozen)return;freeze.Thaw();Damage(target,source,Balance.I("FrostBind","FireThawDamage"),Vector3.up);
 }
 /// <summary>
 /// Scales the object uniformly and gives every child rigidbody the giant mass and a rideable
 /// platform config, adding the config when it is missing.
 /// </summary>
 internal static void ConfigureGiant(GameObject obj,float scale)
 {
  obj.transform.localScale=Vector3.one*scale;
  foreach(var body in obj.GetComponentsInChildren<Rigidbody>())
  {body.mass=Balance.F("FishRain","GiantMass");(body.GetComponent<RigidbodyConfig>()??body.gameObject.AddComponent<RigidbodyConfig>()).isPlatformRideable=true;}
 }
 /// <summary>
 /// Counts active giant states whose object still exists on this peer.
 /// </summary>
 internal static int GiantCount=>States.Values.Count(m=>m.A==(int)SpellEffect.Giant&&m.Until>NetworkTime.time&&Identity(m.Target)!=null);
 void Update()
 {
  // An offline peer clears everything. Otherwise the loop runs every 0.2 seconds of unscaled time,
  // so pausing time scale does not stop expiry.
  if(!NetworkClient.active&&!NetworkServer.active){Clear();return;} if(Time.unscaledTime<next)return;next=Time.unscaledTime+0.2f;
  foreach(var m in States.Values.ToArray())
  {
   // Expired states are ended through Publish on the server so clients hear of it; a client only
   // removes its local copy. Targets that spawn after their event get their freeze or giant setup
   // here.
   if(m.Until<=NetworkTime.time){if(NetworkServer.active)Publish(m with{Until=0});else Receive(m with{Until=0});}
   else if(m.A==(int)SpellEffect.Freeze&&Identity(m.Target) is {} frozen&&frozen.GetComponent<FreezeState>()==null)frozen.gameObject.AddComponent<FreezeState>().ApplyRemote(m.Until);
   else if(m.A==(int)SpellEffect.Giant&&Identity(m.Target) is {} giant&&GiantConfigured.Add(m.Target))ConfigureGiant(giant.gameObject,m.Velocity.x);
  }
  // Copies whose object is gone or whose lifetime has run out are destroyed and dropped from the
  // table.
  if(NetworkServer.active)foreach(var pair in Copies.ToArray())if(pair.Key==null||NetworkTime.time>=pair.Value){if(pair.Key!=null)NetworkServer.Destroy(pair.Key);Copies.Remove(pair.Key);}
 }
 /// <summary>
 /// Finishes zones, thaws frozen targets, destroys copies on the server, and empties every table
 /// and the visuals.
 /// </summary>
 internal static void Clear(){foreach(var effect in Worlds.Values)if(effect!=null)effect.Finish();Worlds.Clear();foreach(var m in States.Values.ToArray())if(m.A==(int)SpellEffect.Freeze)Identity(m.Target)?.GetComponent<FreezeState>()?.Thaw();States.Clear();if(NetworkServer.active)foreach(var copy in Copies.Keys.ToArray())if(copy!=null)NetworkServer.Destroy(copy);Copies.Clear();Generated.Clear();Spent.Clear();GiantConfigured.Clear();SpellVfx.Clear();}
 void OnDisable()=>Clear();
 /// <summary>
 /// Priorities 800 and 0 are Harmony's First and Last; a null name gives null, so Patch skips that
 /// hook kind.
 /// </summary>
 internal static HarmonyMethod HookMethod(string name,bool first=false,bool last=false){if(name==null)return null;var method=new HarmonyMethod(typeof(SpellRuntime),name);if(first)method.priority=800;if(last)method.priority=0;return method;}
}
