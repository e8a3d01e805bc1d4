using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using YAPYAP;
using UnityEngine;
namespace YAPYAPExpanded
{
    /// <summary>
    /// Server side of the extra spells: one object per cast, driven by its own FixedUpdate until the
    /// definition's Duration passes or End is called.
    /// </summary>
    internal sealed class ExtraZone : MonoBehaviour
    {
        private static readonly List<ExtraZone> Active=new List<ExtraZone>(),All=new List<ExtraZone>();
        // The fish night checks 0.15 m of free space for a fish at its native scale.
        private const float FishRadius=.15f,RefreshInterval=.5f;
        private ExtraSpell spell;
        private ExtraDefinition definition;
        private Vector3 center,normal;
        private double started,until,nextDrop,nextDamage,nextRefresh;
        private int drops;
        private float activity;
        private bool ended;
        private NetworkIdentity[] prefabs;
        private GameObject[] orbit=new GameObject[0];
        private readonly List<KeyValuePair<GameObject,double>> fish=new List<KeyValuePair<GameObject,double>>();
        internal static bool TryCast(ExtraSpell spell,Vector3 center,Vector3 normal)
        {
            var definition=spell.Definition;NetworkIdentity[] prefabs=null;
            // Fish Rain uses the fish prefabs of the vanilla Fishify spell, found as the fish night
            // finds them; without them there is nothing to drop and the cast fails.
            if(definition.Id==ExtraId.FishRain&&((prefabs=FishPrefabs())==null||prefabs.Length==0))return false;
            if(spell.Zone!=null)spell.Zone.End();
            // At the cap the oldest zone is ended first.
            Active.RemoveAll(z=>z==null);
            while(Active.Count>=Balance.I("Physics","MaximumExtraZones"))Active[0].End();
            var zone=new GameObject("Expanded_"+definition.Name+"_Zone").AddComponent<ExtraZone>();
            zone.spell=spell;zone.definition=definition;zone.center=center;zone.normal=normal;zone.prefabs=prefabs;zone.transform.position=center;
            zone.started=NetworkTime.time;zone.until=zone.started+definition.Duration;zone.nextDrop=zone.started;zone.nextDamage=zone.started+Balance.F("Vacuum","DamageInterval");
            if(definition.Id==ExtraId.Orbit)zone.orbit=new GameObject[Balance.I("Orbit","MaximumObjects")];
            spell.Zone=zone;Active.Add(zone);All.Add(zone);
            spell.RpcPlayEffect(SpellEffectType.Impact,center,Quaternion.identity);
            zone.Refresh(spell.CasterIdentity);
            return true;
        }
        private static NetworkIdentity[] FishPrefabs()
        {
            var donor=NetworkManager.singleton?.spawnPrefabs.Where(p=>p!=null).Select(p=>p.GetComponentInChildren<FishifySpell>(true)).FirstOrDefault(s=>s!=null);
            return donor==null?null:AccessTools.Field(typeof(FishifySpell),"fishPrefabs")?.GetValue(donor) as NetworkIdentity[];
        }
        private static int TemporaryFish=>All.Sum(z=>z.fish.Count(f=>f.Key!=null));
        /// <summary>
        /// Idempotent. The zone stops acting at once; its object stays only until the fish it
        /// dropped have reached the end of their lifetime.
        /// </summary>
        internal void End()
        {
            if(ended)return;ended=true;Active.Remove(this);
            for(int i=0;i<orbit.Length;i++)Release(i);
            if(spell==null)return;
            if(spell.Zone==this)spell.Zone=null;
            if(NetworkServer.active)spell.RpcPlayEffect(SpellEffectType.CancelCast,transform.position,Quaternion.identity);
        }
        private void FixedUpdate()
        {
            if(!NetworkServer.active){End();Destroy(gameObject);return;}
            // Each fish is despawned at the end of its own lifetime, even after the zone ended.
            for(int i=fish.Count-1;i>=0;i--)if(fish[i].Key==null||NetworkTime.time>=fish[i].Value){if(fish[i].Key!=null)NetworkServer.Destroy(fish[i].Key);fish.RemoveAt(i);}
            if(ended){if(fish.Count==0)Destroy(gameObject);return;}
            var caster=spell==null?null:spell.CasterIdentity;
            if(caster==null||NetworkTime.time>=until){End();return;}
            if(definition.Id==ExtraId.Vacuum)Vacuum(caster);else if(definition.Id==ExtraId.FishRain)Rain(caster);else Orbit(caster);
            if(NetworkTime.time>=nextRefresh)Refresh(caster);
        }
        /// <summary>
        /// Keeps the clients' visual alive (it fades 1.25 s after the last Cast). Vacuum sends its
        /// activity as a pitch of 0..60 degrees; Orbit is placed at the orbit's centre.
        /// </summary>
        private void Refresh(NetworkIdentity caster)
        {
            nextRefresh=NetworkTime.time+RefreshInterval;
            var position=definition.Id==ExtraId.Orbit&&caster!=null?caster.transform.position+Vector3.up*Balance.F("Orbit","Height"):center;
            transform.position=position;
            spell.RpcPlayEffect(SpellEffectType.Cast,position,definition.Id==ExtraId.Vacuum?Quaternion.Euler(activity*60f,0f,0f):Quaternion.identity);
        }
        /// <summary>
        /// The body an effect moves, or null when it weighs more than Physics/MaximumBodyMass.
        /// </summary>
        private static Rigidbody Body(GameObject root)
        {
            var body=root==null?null:root.GetComponentInChildren<Rigidbody>();
            return body==null||body.mass>Balance.F("Physics","MaximumBodyMass")?null:body;
        }
        private void Vacuum(NetworkIdentity caster)
        {
            float dt=Time.fixedDeltaTime,radius=definition.Radius,range=definition.Range;
            float edge=Balance.F("Vacuum","EdgeAcceleration"),bonus=Balance.F("Vacuum","CenterAccelerationBonus"),damping=Balance.F("Vacuum","VelocityDamping"),compensation=Balance.F("Vacuum","GravityCompensation"),limit=Balance.F("Vacuum","MaximumSpeed");
            bool pulse=NetworkTime.time>=nextDamage;if(pulse)nextDamage=NetworkTime.time+Balance.F("Vacuum","DamageInterval");
            float strongest=0f;
            foreach(var target in SpellTargets.Nearby(spell,center,radius))
            {
                var body=Body(target);if(body==null)continue;
                Vector3 point=body.worldCenterOfMass;
                if((point-caster.transform.position).sqrMagnitude>range*range)continue;
                // The pull is EdgeAcceleration at the edge plus CenterAccelerationBonus times the
                // squared closeness (1 - distance / radius).
                Vector3 offset=center-point;float distance=offset.magnitude;
                float closeness=1f-Mathf.Clamp01(distance/radius);closeness*=closeness;strongest=Mathf.Max(strongest,closeness);
                Vector3 direction=distance>0.001f?offset/distance:Vector3.zero;
                Vector3 acceleration=direction*(edge+bonus*closeness)-body.linearVelocity*damping;
                if(body.useGravity)acceleration-=Physics.gravity*compensation;
                Vector3 velocity=Vector3.ClampMagnitude(body.linearVelocity+acceleration*dt,limit);
                SpellTargets.Impulse(target,velocity-body.linearVelocity);
                if(pulse)SpellTargets.DamageProp(target,caster,Balance.I("Vacuum","PropDamage"),direction);
            }
            activity=strongest;
        }
        private void Rain(NetworkIdentity caster)
        {
            // One drop at most per step: a stalled frame does not catch up.
            if(drops>=Balance.I("FishRain","MaximumDrops")||NetworkTime.time<nextDrop)return;
            drops++;nextDrop=NetworkTime.time+Balance.F("FishRain","DropInterval");
            if(TemporaryFish>=Balance.I("Physics","MaximumTemporaryFish"))return;
            float angle=Random.Range(0f,2f*Mathf.PI),distance=definition.Radius*Mathf.Sqrt(Random.value);
            float fishScale=Balance.F("FishRain","FishScale"),giantScale=Balance.F("FishRain","GiantScale");
            Vector3 ground=center+normal*FishRadius+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*distance,position=default;
            bool giant=Random.value<Balance.F("FishRain","GiantChance")&&SpellRuntime.GiantCount<Balance.I("FishRain","MaximumGiants")&&Spawnable(ground,FishRadius*giantScale,out position);
            if(!giant&&!Spawnable(ground,FishRadius*fishScale,out position))return;
            var prefab=prefabs[Random.Range(0,prefabs.Length)];
            var spawned=GameManager.SpawnNetworkPrefab(prefab,position,Random.rotation,prefab.transform.localScale*fishScale,false);
            if(spawned==null)return;
            // As on the fish night, the fish are worth nothing and do not count toward tasks.
            var value=spawned.GetComponent<ValuableObject>();if(value!=null)value.SetValue(0);
            var destroy=spawned.GetComponent<NetworkPhysicsPropDestroy>();if(destroy!=null)destroy.CountTowardsTasks=false;
            foreach(var body in spawned.GetComponentsInChildren<Rigidbody>())body.linearVelocity=Vector3.down*Balance.F("FishRain","FallSpeed");
            double expires=NetworkTime.time+Balance.F("FishRain","FishLifetime");
            fish.Add(new KeyValuePair<GameObject,double>(spawned,expires));
            var identity=spawned.GetComponent<NetworkIdentity>();
            if(giant&&identity!=null)SpellRuntime.Publish(new ReleaseEvent{Kind=8,A=(int)SpellEffect.Giant,Owner=caster.netId,Target=identity.netId,Position=position,Rotation=Quaternion.identity,Velocity=new Vector3(giantScale,0f,0f),Until=expires});
            spell.RpcPlayEffect(SpellEffectType.Impact,position,Quaternion.identity);
        }
        /// <summary>
        /// SpawnHeight above the ground point, lowered so that a fish of the given radius fits
        /// beneath the ceiling; the spot must also be free.
        /// </summary>
        private static bool Spawnable(Vector3 ground,float radius,out Vector3 position)
        {
            float height=Balance.F("FishRain","SpawnHeight");
            if(Physics.Raycast(ground,Vector3.up,out var ceiling,height+radius,~0,QueryTriggerInteraction.Ignore))height=ceiling.distance-radius;
            position=ground+Vector3.up*height;
            return ExtraPhysics.Clear(position,radius,null);
        }
        private void Orbit(NetworkIdentity caster)
        {
            float dt=Time.fixedDeltaTime,radius=definition.Radius,speed=Balance.F("Orbit","AngularSpeed");
            float spring=Balance.F("Orbit","PositionSpring"),damping=Balance.F("Orbit","VelocityDamping"),limit=Balance.F("Orbit","MaximumAcceleration");
            // ReleaseDistance is at least the orbit radius, which a wand trait may widen.
            float release=Mathf.Max(Balance.F("Orbit","ReleaseDistance"),radius);
            Vector3 origin=caster.transform.position+Vector3.up*Balance.F("Orbit","Height");
            for(int i=0;i<orbit.Length;i++)if(orbit[i]!=null){var body=Body(orbit[i]);if(body==null||(body.worldCenterOfMass-origin).sqrMagnitude>release*release)Release(i);}
            if(orbit.Any(o=>o==null))
            {
                // Free slots take the nearest free props within SelectionRadius, throughout the
                // effect.
                var candidates=SpellTargets.Nearby(spell,origin,Balance.F("Orbit","SelectionRadius")).Where(t=>t.GetComponent<NpcBehaviour>()==null&&!orbit.Contains(t)&&Body(t)!=null).OrderBy(t=>(Body(t).worldCenterOfMass-origin).sqrMagnitude);
                foreach(var target in candidates)
                {
                    int slot=System.Array.FindIndex(orbit,o=>o==null);if(slot<0)break;
                    orbit[slot]=target;
                    var identity=target.GetComponentInParent<NetworkIdentity>();
                    if(identity!=null)SpellRuntime.Publish(new ReleaseEvent{Kind=8,A=(int)SpellEffect.OrbitItem,Owner=caster.netId,Target=identity.netId,Position=Body(target).worldCenterOfMass,Rotation=Quaternion.identity,Until=until});
                }
            }
            var casterBody=caster.GetComponent<Pawn>()?.Rigidbody;
            Vector3 carried=casterBody!=null?casterBody.linearVelocity:Vector3.zero;
            float phase=(float)(NetworkTime.time-started)*speed;
            for(int i=0;i<orbit.Length;i++)
            {
                var body=Body(orbit[i]);if(body==null)continue;
                // Slots are spread evenly round the circle; each is pulled toward its point and
                // its velocity along the circle, then capped at MaximumAcceleration.
                float angle=phase+i*2f*Mathf.PI/orbit.Length;
                Vector3 radial=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle)),tangent=new Vector3(-Mathf.Sin(angle),0f,Mathf.Cos(angle));
                Vector3 acceleration=(origin+radial*radius-body.worldCenterOfMass)*spring+(carried+tangent*speed*radius-body.linearVelocity)*damping;
                if(body.useGravity)acceleration-=Physics.gravity;
                SpellTargets.Impulse(orbit[i],Vector3.ClampMagnitude(acceleration,limit)*dt);
            }
        }
        private void Release(int slot)
        {
            var target=orbit[slot];orbit[slot]=null;
            var identity=target==null?null:target.GetComponentInParent<NetworkIdentity>();
            if(identity!=null)SpellRuntime.Publish(new ReleaseEvent{Kind=8,A=(int)SpellEffect.OrbitItem,Target=identity.netId,Rotation=Quaternion.identity,Until=0});
        }
        private void OnDestroy(){End();All.Remove(this);}
    }
}
