/*
 * Scales dungeon NPC spawning and NPC health by night number, using Harmony patches on the game's
 * spawner, dungeon manager and NPC classes. Install resolves the private fields by reflection and
 * hooks every target; if any step fails, it removes its own patches and leaves native spawning in
 * place. Each spawner's native interval and per-prefab limits are kept in a weak table so that
 * Cleanup can restore them. On the server, a spawn check reconfigures and recounts before the
 * native code runs, then trims the candidate groups and reweights the choice by tier. Health is
 * raised once for each hurtbox it sees.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Reflection;using System.Reflection.Emit;using System.Runtime.CompilerServices;using HarmonyLib;using Mirror;using YAPYAP;
namespace YAPYAPExpanded{internal static class SpawnBalance{internal static double HealthMultiplier(int level){if(level<=1)return Balance.D("EnemyHealth","Level1Multiplier");if(level==2)return Balance.D("EnemyHealth","Level2Multiplier");if(level==3)return Balance.D("EnemyHealth","Level3Multiplier");if(level==4)return Balance.D("EnemyHealth","Level4Multiplier");return Math.Min(Balance.D("EnemyHealth","MaximumMultiplier"),Balance.D("EnemyHealth","Level5Multiplier")+Balance.D("EnemyHealth","AdditionalLevelGrowth")*(level-5d));}
 /// <summary>
 /// Each curve grows by a fixed step per level past 1 and then caps. For example,
 /// CountMultiplier(5) is 1+4*.06=1.24 and caps at 1.5 from level 10. TierWeight(3,3) is
 /// 1+2*.12*2=1.48, and tier 1 always stays at 1.
 /// </summary>
 internal static double FrequencyMultiplier(int level)=>1+Math.Min(.75,Math.Max(0,level-1)*.09);internal static double CountMultiplier(int level)=>1+Math.Min(.5,Math.Max(0,level-1)*.06);internal static double PowerMultiplier(int level)=>1+Math.Min(1.0,Math.Max(0,level-1)*.12);internal static double TierWeight(int level,int tier)=>1+Math.Min(1.5,Math.Max(0,level-1)*.12*Math.Max(0,tier-1));
 /// <summary>
 /// The product is clamped to int.MaxValue before the cast and floored at 1. For ActiveLimit, a
 /// baseline of 0 counts as 1. Example: baseline 4 at level 5 gives 4*1.24=4.96, which rounds to 5.
 /// </summary>
 internal static int ScaleHealth(int baseline,int level)=>Math.Max(1,(int)Math.Min(int.MaxValue,Math.Round(baseline*HealthMultiplier(level),MidpointRounding.AwayFromZero)));internal static int ActiveLimit(int baseline,int level)=>Math.Max(1,(int)Math.Round(Math.Max(1,baseline)*CountMultiplier(level),MidpointRounding.AwayFromZero));
 /// <summary>
 /// Example: configured 10 and radius 3 give 20+3+5=28. GroupCount returns 0 once live reaches the
 /// limit, so requesting 3 with live 5 and limit 6 gives 1.
 /// </summary>
 internal static double SafeDistance(double configured,double groupRadius)=>Math.Max(20.0,configured)+Math.Max(0.0,groupRadius)+5;internal static int GroupCount(int requested,int live,int limit)=>Math.Max(0,Math.Min(requested,limit-live));}
/// <summary>
/// These hold the reflected members. They are null until Install succeeds, and every hook checks
/// ready before it uses them.
/// </summary>
internal static class SpawnDirector{private const BindingFlags Fields=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;private static FieldInfo Interval,Prefabs,Instances,Counts,Power,InfoCount,MaxHealth;private static bool ready;
 /// <summary>
 /// Weak tables tie per-spawner and per-hurtbox state to the object's lifetime, so destroyed
 /// objects do not keep their entries alive.
 /// </summary>
 private static readonly ConditionalWeakTable<DungeonNpcSpawner,Settings> SettingsBySpawner=new ConditionalWeakTable<DungeonNpcSpawner,Settings>();private static readonly ConditionalWeakTable<NpcHurtbox,HealthState> HealthStates=new ConditionalWeakTable<NpcHurtbox,HealthState>();
 /// <summary>
 /// A non-negative level override on the dungeon takes precedence. Otherwise the night comes from
 /// the rounds played and whether a round is active.
 /// </summary>
 internal static int Night{get{DungeonManager dungeon=DungeonManager.Instance;if(dungeon!=null&&dungeon.NetworklevelOverride&&dungeon.NetworklevelOverrideValue>=0)return NightSpawnRules.NightNumber(dungeon.NetworklevelOverrideValue,false);GameManager game=GameManager.Instance;return game!=null?NightSpawnRules.NightNumber(game.TotalRoundsPlayed,game.RoundActive):1;}}
 /// <summary>
 /// Level is the night that the rest of the director uses, so night 1 takes the level-1 health
 /// multiplier. With no game instance the level is 1.
 /// </summary>
 internal static int Level=>Night;
 /// <summary>
 /// A missing field throws, which sends Install into its rollback path.
 /// </summary>
 private static FieldInfo Require(Type type,string name)=>type.GetField(name,Fields)??throw new MissingFieldException(type.FullName,name);
 /// <summary>
 /// DeclaredOnly matches only methods declared on the given type. The arguments go to Harmony.Patch
 /// in its positional order: prefix, postfix, transpiler, finalizer. A null name leaves that slot
 /// unpatched.
 /// </summary>
 private static void Hook(Harmony harmony,Type type,string name,string prefix=null,string postfix=null,string finalizer=null,string transpiler=null){MethodInfo target=type.GetMethod(name,BindingFlags.DeclaredOnly|Fields)??throw new MissingMethodException(type.FullName,name);harmony.Patch(target,ToHarmonyMethod(prefix),ToHarmonyMethod(postfix),ToHarmonyMethod(transpiler),ToHarmonyMethod(finalizer));}
 /// <summary>
 /// All fields are resolved before any hook is applied, so a renamed field stops setup before
 /// anything is patched.
 /// </summary>
 internal static void Install(){Harmony harmony=new Harmony("com.yapyapexpanded.mod.spawndirector.v0120");try{Type spawner=typeof(DungeonNpcSpawner);Interval=Require(spawner,"spawnCheckInterval");Prefabs=Require(spawner,"npcs");Instances=Require(spawner,"instanceToPrefab");Counts=Require(spawner,"npcTypeCounts");Power=Require(spawner,"spawnedPowerLevel");Type info=spawner.GetNestedType("SpawnInfo",BindingFlags.NonPublic);if(info==null)throw new MissingMemberException("DungeonNpcSpawner.SpawnInfo");InfoCount=Require(info,"count");MaxHealth=Require(typeof(NpcHurtbox),"_maxHealth");
  // The spawner's Cleanup method is hooked after it runs and OnDestroy before it runs, so the
  // native settings are restored on either path.
  Hook(harmony,spawner,"Awake",postfix:"SpawnerAwake");Hook(harmony,spawner,"Initialize",postfix:"Initialized");Hook(harmony,typeof(DungeonManager),"get_CurrentLevelConfig",postfix:"LevelConfig");Hook(harmony,spawner,"GetCurrentPowerLevel",postfix:"CurrentPower");Hook(harmony,spawner,"TrySpawn",prefix:"BeforeSpawn");Hook(harmony,spawner,"GetPossibleNpcs",postfix:"ClampGroups");Hook(harmony,spawner,"SelectNpc",transpiler:"ProgressiveWeights");Hook(harmony,spawner,"Cleanup",postfix:"Cleanup");Hook(harmony,spawner,"OnDestroy",prefix:"Cleanup");Hook(harmony,typeof(NpcBehaviour),"OnStartServer",postfix:"NpcStarted");Hook(harmony,typeof(NetworkBehaviour),"OnStartClient",postfix:"ClientStarted");Hook(harmony,spawner,"SpawnNpc",postfix:"Spawned");
  // UnpatchSelf undoes any hooks that were applied before the failure. With ready false, any hook
  // that still runs returns early.
  ready=true;Plugin.Log.LogInfo("Spawn director ready: gradual night-based counts/tiers/rarity; native AI, spawn placement, cooldowns and despawn lifecycle retained.");}catch(Exception e){ready=false;harmony.UnpatchSelf();Plugin.Log.LogError("Spawn director disabled; vanilla spawning retained: "+e);}}
 /// <summary>
 /// The factory runs only on the first call for a spawner. It captures the interval before
 /// Configure overwrites it, which is why Awake takes the snapshot early.
 /// </summary>
 private static Settings Snapshot(DungeonNpcSpawner spawner)=>SettingsBySpawner.GetValue(spawner,s=>new Settings{Interval=(float)Interval.GetValue(s)});
 private static void SpawnerAwake(DungeonNpcSpawner __instance){if(!ready)return;Snapshot(__instance);}
 private static void Configure(DungeonNpcSpawner spawner){Settings settings=Snapshot(spawner);int night=Night;Interval.SetValue(spawner,NightSpawnRules.Interval(night));NpcBehaviour[] prefabs=(NpcBehaviour[])Prefabs.GetValue(spawner);if(prefabs==null)return;int eligible=0;
  // A prefab's limit is recorded only the first time it is seen, so repeated calls scale from the
  // native value and do not compound. The eligible total counts only unlocked, non-jester prefabs
  // with a positive limit: limits of 2 and 3 give 5.
  foreach(NpcBehaviour prefab in prefabs){if(prefab==null)continue;if(!settings.OriginalLimits.ContainsKey(prefab))settings.OriginalLimits.Add(prefab,prefab.maxSpawnedAmount);int limit=settings.OriginalLimits[prefab];if(limit>0&&prefab.tier<=NightSpawnRules.UnlockedTier(night)&&!NightSpawnRules.IsJester(prefab.name))eligible+=limit;}
  // Every recorded prefab is rewritten, including ones no longer in the current array.
  foreach(KeyValuePair<NpcBehaviour,int> pair in settings.OriginalLimits)if(pair.Key!=null)pair.Key.maxSpawnedAmount=NightSpawnRules.TypeLimit(pair.Value,NightSpawnRules.IsJester(pair.Key.name),eligible,night);
  // Settings.Night starts at -1, so the first configuration logs and later calls log only when the
  // night changes.
  if(settings.Night!=night){settings.Night=night;Plugin.Log.LogInfo("SPAWN night="+night+" | active cap="+NightSpawnRules.ActiveLimit(night)+" | tier="+NightSpawnRules.UnlockedTier(night)+" | interval="+NightSpawnRules.Interval(night)+"s | power floor="+NightSpawnRules.PowerFloor(night)+" | HP="+SpawnBalance.HealthMultiplier(Level).ToString("0.###")+"x");}}
 private static void Initialized(DungeonNpcSpawner __instance){if(ready&&NetworkServer.active)Configure(__instance);}
 /// <summary>
 /// A new config is returned rather than changing the native one. It copies the dungeon set and
 /// power range and replaces only the NPC cap and the maximum tier.
 /// </summary>
 private static void LevelConfig(ref DungeonManager.LevelConfig __result){if(!ready||!NetworkServer.active||__result==null)return;DungeonManager.LevelConfig native=__result;__result=new DungeonManager.LevelConfig{dungeonSet=native.dungeonSet,maxActiveNpcs=NightSpawnRules.ActiveLimit(Night),minPowerLevel=native.minPowerLevel,maxPowerLevel=native.maxPowerLevel,maxNpcTier=NightSpawnRules.UnlockedTier(Night)};}
 /// <summary>
 /// This can only raise the reported power, never lower it.
 /// </summary>
 private static void CurrentPower(ref int __result){if(ready&&NetworkServer.active)__result=Math.Max(__result,NightSpawnRules.PowerFloor(Night));}
 /// <summary>
 /// Returning false skips the native TrySpawn and reports no spawn when there is no active round or
 /// level config. Otherwise the spawner is reconfigured and recounted first.
 /// </summary>
 private static bool BeforeSpawn(DungeonNpcSpawner __instance,ref bool __result){if(!ready||!NetworkServer.active)return true;GameManager game=GameManager.Instance;if(game==null||!game.RoundActive||DungeonManager.Instance==null||DungeonManager.Instance.CurrentLevelConfig==null){__result=false;return false;}Configure(__instance);Recount(__instance);return true;}
 /// <summary>
 /// Map keys are spawned instances and values are their prefabs. Counts and power are rebuilt from
 /// scratch using only live entries.
 /// </summary>
 private static void Recount(DungeonNpcSpawner spawner){var instances=(Dictionary<NpcBehaviour,NpcBehaviour>)Instances.GetValue(spawner);var counts=(Dictionary<NpcBehaviour,int>)Counts.GetValue(spawner);var dead=new List<NpcBehaviour>();counts.Clear();int power=0;
  // Negative power levels count as 0. Two live copies of a prefab with power 2 give a count of 2
  // and a power of 4.
  foreach(KeyValuePair<NpcBehaviour,NpcBehaviour> pair in instances){if(pair.Key==null||pair.Key.IsKilled||pair.Value==null){dead.Add(pair.Key);continue;}counts.TryGetValue(pair.Value,out int count);counts[pair.Value]=count+1;power+=Math.Max(0,pair.Value.powerLevel);}
  // Dead entries are removed after the loop because changing the dictionary while it is being
  // enumerated would throw.
  foreach(NpcBehaviour npc in dead)instances.Remove(npc);Power.SetValue(spawner,power);}
 private static void ClampGroups(DungeonNpcSpawner __instance,object __result){if(!ready||!NetworkServer.active||DungeonManager.Instance==null)return;DungeonManager.LevelConfig config=DungeonManager.Instance.CurrentLevelConfig;if(config==null)return;if(!(__result is IList groups))return;int live=((Dictionary<NpcBehaviour,NpcBehaviour>)Instances.GetValue(__instance)).Count;
  // The loop runs backwards so RemoveAt does not skip entries. Each group is clamped against the
  // same live count: with a limit of 6 and 4 live, a group of 3 becomes 2.
  for(int i=groups.Count-1;i>=0;i--){int count=SpawnBalance.GroupCount((int)InfoCount.GetValue(groups[i]),live,config.maxActiveNpcs);if(count==0)groups.RemoveAt(i);else InfoCount.SetValue(groups[i],count);}}
 private static IEnumerable<CodeInstruction> ProgressiveWeights(IEnumerable<CodeInstruction> instructions){FieldInfo weight=Require(typeof(NpcBehaviour),"spawnWeight");MethodInfo selection=typeof(SpawnDirector).GetMethod("SelectionWeight",BindingFlags.NonPublic|BindingFlags.Static);var result=new List<CodeInstruction>();int replaced=0;
  // Each instruction is copied so its labels and blocks are kept. The static call takes the NPC
  // reference that ldfld would have consumed and pushes a float, so the stack stays the same.
  foreach(CodeInstruction original in instructions){var instruction=new CodeInstruction(original);if(instruction.opcode==OpCodes.Ldfld&&Equals(instruction.operand,weight)){instruction.opcode=OpCodes.Call;instruction.operand=selection;replaced++;}result.Add(instruction);}
  // Any other count throws inside Hook, which makes Install disable the director.
  if(replaced!=2)throw new InvalidOperationException("Native NPC weighted selector changed; expected two spawnWeight reads.");return result;}
 /// <summary>
 /// Off the server, or before setup, the native weight is used unchanged.
 /// </summary>
 private static float SelectionWeight(NpcBehaviour npc){if(!ready||!NetworkServer.active)return npc.spawnWeight;return (float)(npc.spawnWeight*NightSpawnRules.RarityMultiplier(Night,npc.tier));}
 /// <summary>
 /// Clients pass their NPCs through the same path so that max health is also scaled locally.
 /// </summary>
 private static void ClientStarted(NetworkBehaviour __instance){if(__instance is NpcBehaviour npc)NpcStarted(npc);}
 /// <summary>
 /// After each spawn, every live instance is passed to ApplyHealth. Its cached baseline keeps
 /// repeat calls from compounding.
 /// </summary>
 private static void Spawned(DungeonNpcSpawner __instance){if(!ready||!NetworkServer.active)return;foreach(KeyValuePair<NpcBehaviour,NpcBehaviour> pair in (Dictionary<NpcBehaviour,NpcBehaviour>)Instances.GetValue(__instance))if(pair.Key!=null&&!pair.Key.IsKilled)ApplyHealth(pair.Key);}
 /// <summary>
 /// The "(Clone)" suffix is stripped so an instance name can match its prefab name. Only NPCs whose
 /// prefab the spawner lists are scaled.
 /// </summary>
 private static void NpcStarted(NpcBehaviour __instance){if(!ready||__instance==null||__instance.IsKilled)return;GameManager game=GameManager.Instance;DungeonNpcSpawner spawner=DungeonNpcSpawner.Instance;if(game==null||!game.RoundActive||spawner==null)return;string name=__instance.name.Replace("(Clone)","").Trim();bool known=false;
  foreach(NpcBehaviour prefab in (NpcBehaviour[])Prefabs.GetValue(spawner))if(prefab!=null&&prefab.name==name){known=true;break;}if(!known)return;ApplyHealth(__instance);}
 /// <summary>
 /// The baseline and level are fixed the first time a hurtbox is seen, so a later night change does
 /// not rescale it.
 /// </summary>
 private static void ApplyHealth(NpcBehaviour npc){NpcHurtbox hurtbox=npc.GetComponent<NpcHurtbox>();if(hurtbox==null)return;HealthState state=HealthStates.GetValue(hurtbox,h=>new HealthState{Baseline=(int)MaxHealth.GetValue(h),Level=Level});int max=SpawnBalance.ScaleHealth(state.Baseline,state.Level);MaxHealth.SetValue(hurtbox,max);
  // Damage already taken is kept. With a baseline of 100, health 80 and a new max of 150, the
  // result is 150-20=130. The write happens only once per hurtbox.
  if(NetworkServer.active&&!state.ServerApplied){hurtbox.Network_health=Math.Max(0,max-Math.Max(0,state.Baseline-hurtbox.Health));state.ServerApplied=true;Plugin.Log.LogInfo("NPC HP "+npc.name+" | level="+state.Level+" | base="+state.Baseline+" | max="+max);}}
 /// <summary>
 /// This restores the native interval and limits, then resets the night so the next Configure
 /// captures limits again and logs.
 /// </summary>
 private static void Cleanup(DungeonNpcSpawner __instance){if(!SettingsBySpawner.TryGetValue(__instance,out Settings settings))return;Interval.SetValue(__instance,settings.Interval);foreach(KeyValuePair<NpcBehaviour,int> pair in settings.OriginalLimits)if(pair.Key!=null)pair.Key.maxSpawnedAmount=pair.Value;settings.OriginalLimits.Clear();settings.Night=-1;}
 internal static HarmonyMethod ToHarmonyMethod(string method)=>method!=null?new HarmonyMethod(typeof(SpawnDirector).GetMethod(method,BindingFlags.NonPublic|BindingFlags.Static)):null;
 private sealed class Settings{internal float Interval;internal int Night=-1;internal readonly Dictionary<NpcBehaviour,int> OriginalLimits=new Dictionary<NpcBehaviour,int>();}
 /// <summary>
 /// ServerApplied limits the current-health write to the first server pass.
 /// </summary>
 private sealed class HealthState{internal int Baseline,Level;internal bool ServerApplied;}}
}
