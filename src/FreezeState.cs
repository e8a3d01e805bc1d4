/*
 * Freezes or stuns a networked object by recording and suspending its physics, animation,
 * navigation and NPC motion scripts. The recorded state is played back once both timers lapse.
 * Server code enters through ApplyTo and Apply, which report frost through
 * SpellRuntime.FreezeNotice, and clients mirror a freeze through ApplyRemote. Capture runs once
 * per episode and stores restore closures. Restore runs them once, clears the captured flag and
 * disables the component. Frost also tints renderers blue through FrozenAppearance, which keeps
 * the original property block of each material slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mirror;
using YAPYAP;
using UnityEngine;
namespace YAPYAPExpanded
{
    internal sealed class FreezeState : MonoBehaviour
    {
        /// <summary>
        /// End times in NetworkTime seconds, where 0 means inactive; repeated hits extend them to
        /// the later end.
        /// </summary>
        private double _frozenUntil,_stunnedUntil;
        private bool _captured;
        private readonly List<Action> _restore=new List<Action>();
        private readonly FrozenAppearance appearance=new FrozenAppearance();
        /// <summary>
        /// Rotation added up while captured and applied to the saved velocities on restore, so
        /// momentum follows a portal turn.
        /// </summary>
        private Quaternion _portalTurn=Quaternion.identity;
        private NpcBehaviour _npc;
        /// <summary>
        /// The NavMeshAgent's isStopped value from before the freeze; it is null when nothing is
        /// captured or no value was read.
        /// </summary>
        internal bool? NavigationStoppedBeforeFreeze{get;private set;}
        internal void ApplyPortalTurn(Quaternion turn){if(_captured)_portalTurn=turn*_portalTurn;}
        /// <summary>
        /// Only frost counts here; a stun alone leaves this false.
        /// </summary>
        internal bool IsFrozen => _captured && NetworkTime.time<_frozenUntil;
        internal static void ApplyTo(GameObject root,float seconds,bool frost)
        {
            if(!NetworkServer.active||root==null||!root.activeInHierarchy||seconds<=0)return;
            // Climbs to the NetworkIdentity object so that one FreezeState serves the whole
            // networked object; NPCs that are already killed are ignored.
            var identity=root.GetComponentInParent<NetworkIdentity>();if(identity!=null)root=identity.gameObject;
            var npc=root.GetComponentInChildren<NpcBehaviour>();if(npc!=null&&npc.IsKilled)return;
            var state=root.GetComponent<FreezeState>();if(state==null)state=root.AddComponent<FreezeState>();state.Apply(seconds,frost);
        }
        internal void Apply(float seconds,bool frost)
        {
            if(!NetworkServer.active||seconds<=0)return;if(!_captured)Capture();
            // Example: frozen until 10, a 3 s hit at time 8 gives max(10, 11) = 11.
            if(frost){_frozenUntil=Math.Max(_frozenUntil,NetworkTime.time+seconds);appearance.Apply(gameObject);}else _stunnedUntil=Math.Max(_stunnedUntil,NetworkTime.time+seconds);
            enabled=true;if(frost)SpellRuntime.FreezeNotice(GetComponent<NetworkIdentity>(),_frozenUntil);
        }
        internal void ApplyRemote(double until)
        {
            // Overwrites instead of taking the maximum, so the last notice from the server decides
            // the end time on clients.
            if(until<=NetworkTime.time)return;if(!_captured)Capture();_frozenUntil=until;appearance.Apply(gameObject);enabled=true;
        }
        internal void Thaw()
        {
            // Ends frost only; while a stun is still running, the captured state stays until
            // Update sees the stun lapse.
            var changed=_frozenUntil>0;_frozenUntil=0;appearance.Restore();if(changed&&NetworkServer.active)SpellRuntime.FreezeNotice(GetComponent<NetworkIdentity>(),0);
            if(NetworkTime.time>=_stunnedUntil)Restore();
        }
        private void Capture()
        {
            _captured=true;_portalTurn=Quaternion.identity;NavigationStoppedBeforeFreeze=null;_npc=GetComponentInChildren<NpcBehaviour>();
            if(_npc!=null){_npc.CollisionHitThisFrame=false;_npc.Networkspeed=0;}
            foreach(var body in GetComponentsInChildren<Rigidbody>(true))
            {
                // Values are copied before they are zeroed, so the closure restores what the body
                // had when captured.
                if(body==null)continue;var constraints=body.constraints;var velocity=body.linearVelocity;var angular=body.angularVelocity;
                _restore.Add(()=>{if(body==null)return;body.constraints=constraints;
                    // Velocities are restored only for dynamic bodies, and not when the NPC was
                    // killed while frozen.
                    if(!body.isKinematic&&(_npc==null||!_npc.IsKilled)){body.linearVelocity=_portalTurn*velocity;body.angularVelocity=_portalTurn*angular;}});
                if(!body.isKinematic){body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;}
                body.constraints=RigidbodyConstraints.FreezeAll;
            }
            var hasNpc=_npc!=null;
            foreach(var behaviour in GetComponentsInChildren<Behaviour>(true))
            {
                if(behaviour==null||behaviour==this)continue;
                if(behaviour is Animator animator){var speed=animator.speed;_restore.Add(()=>{if(animator!=null)animator.speed=speed;});animator.speed=0;continue;}
                var type=behaviour.GetType();
                // Matched by type name and driven through reflection; any exception leaves the
                // agent as it was and records no restore.
                if(type.FullName=="UnityEngine.AI.NavMeshAgent")
                {
                    var stopped=type.GetProperty("isStopped",BindingFlags.Instance|BindingFlags.Public);
                    if(stopped!=null&&stopped.CanRead&&stopped.CanWrite)
                        try
                        {
                            var previous=stopped.GetValue(behaviour,null);NavigationStoppedBeforeFreeze=previous as bool?;
                            stopped.SetValue(behaviour,true,null);
                            _restore.Add(()=>{
                                if(behaviour!=null&&(!(behaviour is UnityEngine.AI.NavMeshAgent agent)||(agent.enabled&&agent.isOnNavMesh)))
                                    stopped.SetValue(behaviour,previous,null);});
                        }catch(Exception){}
                    continue;
                }
                var simpleName=type.Name;var fullName=type.FullName??"";
                // A name-based test for scripts that move an NPC; they are disabled only when the
                // object has an NpcBehaviour.
                bool motionDriver=behaviour is NpcBehaviour || simpleName.IndexOf("NpcAIAgent",StringComparison.OrdinalIgnoreCase)>=0 ||
                    simpleName.IndexOf("AIInputProvider",StringComparison.OrdinalIgnoreCase)>=0 || simpleName.IndexOf("StateMachine",StringComparison.OrdinalIgnoreCase)>=0 ||
                    fullName.StartsWith("YAPYAP.Npc",StringComparison.Ordinal) &&
                    (simpleName.IndexOf("Movement",StringComparison.OrdinalIgnoreCase)>=0 || simpleName.IndexOf("Targeting",StringComparison.OrdinalIgnoreCase)>=0);
                // If the NPC dies while frozen, only NpcBehaviour itself is re-enabled.
                if(hasNpc&&motionDriver){var wasEnabled=behaviour.enabled;_restore.Add(()=>{if(behaviour!=null && (behaviour is NpcBehaviour || _npc==null || !_npc.IsKilled))behaviour.enabled=wasEnabled;});behaviour.enabled=false;}
            }
        }
        private void Update()
        {
            // The blue tint goes as soon as frost ends, even if a stun keeps the object held.
            if(NetworkTime.time>=_frozenUntil)appearance.Restore();
            if((!NetworkServer.active&&!NetworkClient.active)||
               (_npc!=null&&_npc.IsKilled)||
               GetComponent<Pawn>()?.IsDead==true||
               (NetworkTime.time>=_frozenUntil&&NetworkTime.time>=_stunnedUntil))Restore();
        }
        private void OnDisable(){Restore();}
        private void OnDestroy(){Restore();}
        private void Restore()
        {
            // Each closure runs in its own try, so one failure does not stop the rest; disabling
            // the component stops Update until the next Apply.
            if(!_captured)return;_captured=false;_frozenUntil=_stunnedUntil=0;appearance.Restore();foreach(var restore in _restore)try{restore();}catch(Exception exception){Plugin.Log.LogWarning("Freeze restore: "+exception.Message);}_restore.Clear();_portalTurn=Quaternion.identity;NavigationStoppedBeforeFreeze=null;enabled=false;
            if(NetworkServer.active)SpellRuntime.FreezeNotice(GetComponent<NetworkIdentity>(),0);
        }
    }
    internal sealed class FrozenAppearance
    {
        private sealed class Slot{internal Renderer Renderer;internal int Index;internal MaterialPropertyBlock Original;}
        private readonly List<Slot> slots=new List<Slot>();
        private readonly HashSet<Renderer> captured=new HashSet<Renderer>();
        private static readonly int BaseColor=Shader.PropertyToID("_BaseColor"),ColorId=Shader.PropertyToID("_Color");
        internal void Apply(GameObject actor)
        {
            foreach(var renderer in actor.GetComponentsInChildren<Renderer>(true))
            {
                // The captured set stops a second Apply from re-reading slots it has already
                // tinted, which would store tinted colours as originals.
                if(!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer)||!captured.Add(renderer))continue;
                var materials=renderer.sharedMaterials;
                for(int i=0;i<materials.Length;i++)
                {
                    var material=materials[i];if(material==null||(!material.HasProperty(BaseColor)&&!material.HasProperty(ColorId)))continue;
                    var original=new MaterialPropertyBlock();renderer.GetPropertyBlock(original,i);
                    // When the slot has no block of its own, it starts from the renderer-wide
                    // block so its overrides are kept.
                    var active=new MaterialPropertyBlock();if(original.isEmpty)renderer.GetPropertyBlock(active);else renderer.GetPropertyBlock(active,i);
                    foreach(var property in new[]{BaseColor,ColorId})
                    {
                        if(!material.HasProperty(property))continue;
                        var source=active.HasColor(property)?active.GetColor(property):material.GetColor(property);
                        var frozen=new Color(.14f,.48f,1f,source.a);
                        // Moves 88% toward blue and keeps alpha; for example, white becomes about
                        // (0.24, 0.54, 1).
                        active.SetColor(property,Color.Lerp(source,frozen,.88f));
                    }
                    renderer.SetPropertyBlock(active,i);
                    slots.Add(new Slot{Renderer=renderer,Index=i,Original=original});
                }
            }
        }
        internal void Restore()
        {
            foreach(var slot in slots)if(slot.Renderer!=null&&slot.Index<slot.Renderer.sharedMaterials.Length)
                    slot.Renderer.SetPropertyBlock(slot.Original.isEmpty?null:slot.Original,slot.Index);
            slots.Clear();captured.Clear();
        }
    }
}
