/*
 * Builds the list of Harmony hook descriptions for the spell runtime, each one pairing a game or
 * Mirror method with the names of SpellRuntime handlers and priority flags. Resolve looks up each
 * target through Method, which throws MissingMethodException when a signature is absent. Add
 * throws when a target has no patchable managed body. Either way, a mismatch ends resolution with
 * an exception instead of a partial list. Nothing here applies the patches; the returned array
 * only carries MethodInfo targets and handler names.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using YAPYAP;

namespace YAPYAPExpanded;
internal static class SpellHookPlan
{
    internal static SpellHook[] Resolve()
    {
        List<SpellHook> hooks = new();
        // Only this hook and the two RpcOnScoreEvent hooks are flagged First.
        Add(Method(typeof(PawnHurtbox), nameof(PawnHurtbox.OnHit), typeof(int), typeof(float), typeof(Vector3), typeof(StatusSO), typeof(bool), typeof(bool), typeof(bool), typeof(uint)), prefix: nameof(SpellRuntime.LuckyHit), first: true);
        Add(Method(typeof(HitboxBase), nameof(HitboxBase.Initialize), typeof(NetworkIdentity), typeof(Spell)), postfix: nameof(SpellRuntime.FireOrigin), first: false);
        Add(Method(typeof(HitboxBase), "OnPawnHit", typeof(PawnHurtbox)), prefix: nameof(SpellRuntime.FirePawn), first: false);
        Add(Method(typeof(HitboxBase), "OnNpcHit", typeof(NpcBehaviour)), prefix: nameof(SpellRuntime.FireNpc), first: false);
        // Each Begin prefix is paired with an End finalizer, so the closing handler still runs
        // when the tick or explosion throws.
        Add(Method(typeof(FireSelfSpell), "ApplyTickDamage", typeof(Vector3), typeof(Quaternion)), prefix: nameof(SpellRuntime.FireTickBegin), finalizer: nameof(SpellRuntime.FireTickEnd), first: false);
        Add(Method(typeof(MineSpell), nameof(MineSpell.TriggerExplosion), typeof(Vector3), typeof(Quaternion)), prefix: nameof(SpellRuntime.FireTickBegin), finalizer: nameof(SpellRuntime.FireTickEnd), first: false);
        Add(Method(typeof(FireSelfSpell), "PerformTick"), postfix: nameof(SpellRuntime.FireSelfHit), first: false);
        // Only the Spawn overload taking a GameObject and a NetworkConnectionToClient is hooked.
        Add(Method(typeof(NetworkServer), nameof(NetworkServer.Spawn), typeof(GameObject), typeof(NetworkConnectionToClient)), prefix: nameof(SpellRuntime.FirePayloadSpawn), first: false);
        Add(Method(typeof(LavaStream), "OnStreamHit", typeof(Collider), typeof(RaycastHit), typeof(Vector3)), prefix: nameof(SpellRuntime.FireLava), first: false);
        // Scans every non-generic BaseProjectile type in that assembly, including the base, for
        // its own declared OnTargetHit bodies whose first parameter is a Collider. DeclaredOnly
        // gives each override its own hook. The filter already skips abstract declarations, so Add
        // does not throw for them. If no type matches, no projectile hook is added.
        foreach (var type in typeof(BaseProjectile).Assembly.GetTypes()
            .Where(t => !t.ContainsGenericParameters && typeof(BaseProjectile).IsAssignableFrom(t)))
        {
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == nameof(BaseProjectile.OnTargetHit) && !m.IsAbstract && !m.ContainsGenericParameters &&
                    m.GetMethodBody() != null && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(Collider)))
            {
                Add(method, prefix: nameof(SpellRuntime.FireProjectile), first: false);
            }
        }
        // Both force entry points share the FrozenForce prefix.
        Add(Method(typeof(BaseControllerComponent), nameof(BaseControllerComponent.ApplyForce), typeof(Vector3)), prefix: nameof(SpellRuntime.FrozenForce), first: false);
        Add(Method(typeof(BaseControllerComponent), nameof(BaseControllerComponent.ApplyForceAtPosition), typeof(Vector3), typeof(Vector3)), prefix: nameof(SpellRuntime.FrozenForce), first: false);
        Add(Method(typeof(PlayerProgression), nameof(PlayerProgression.Speed), typeof(Pawn)), postfix: nameof(SpellRuntime.Speed), first: false);
        // Prop and NPC kills bracket scoring with a prefix and the EndScore finalizer.
        // ModifyRoundScore, below, gets Score before and Awarded after, and is the only hook
        // flagged Last.
        Add(Method(typeof(NetworkPhysicsPropDestroy), "SvDoDestroy", typeof(Vector3), typeof(bool), typeof(NetworkIdentity)), prefix: nameof(SpellRuntime.PropScore), finalizer: nameof(SpellRuntime.EndScore), first: false);
        Add(Method(typeof(NpcBehaviour), "SvKill", typeof(bool), typeof(NetworkIdentity)), prefix: nameof(SpellRuntime.NpcScore), finalizer: nameof(SpellRuntime.EndScore), first: false);
        Add(Method(typeof(GameManager), "ModifyRoundScore", typeof(int)), prefix: nameof(SpellRuntime.Score), postfix: nameof(SpellRuntime.Awarded), first: false, last: true);
        Add(Method(typeof(PropDestroyTriggerEvent), "TriggerEvent"), prefix: nameof(SpellRuntime.TriggerScore), finalizer: nameof(SpellRuntime.EndTriggerScore), first: false);
        Add(Method(typeof(PropDestroyTriggerEvent), "ClientOnEventTriggered"), prefix: nameof(SpellRuntime.NativePropPopup), first: false);
        Add(Method(typeof(GameManager), "RpcOnScoreEvent", typeof(int), typeof(NetworkIdentity)), prefix: nameof(SpellRuntime.Popup), first: true);
        Add(Method(typeof(GameManager), "RpcOnScoreEvent", typeof(int), typeof(Vector3)), prefix: nameof(SpellRuntime.Popup), first: true);
        Add(Method(typeof(Shop), "CanSellItem", typeof(NetworkIdentity), typeof(Interactable)), prefix: nameof(SpellRuntime.Sell), first: false);
        Add(Method(typeof(PropPersistence), "TrySerializeCustomPropData", typeof(string), typeof(NetworkPuppetProp)), postfix: nameof(SpellRuntime.SaveGenerated), first: false);
        Add(Method(typeof(PropPersistence), "TryDeserializeCustomPropData", typeof(string), typeof(NetworkPuppetProp)), postfix: nameof(SpellRuntime.RestoreGenerated), first: false);
        // Every static SpawnNetworkPrefab overload that returns a GameObject gets the same
        // postfix.
        foreach (var spawn in typeof(GameManager).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == nameof(GameManager.SpawnNetworkPrefab) && m.ReturnType == typeof(GameObject)))
        {
            Add(spawn, postfix: nameof(SpellRuntime.SpawnedDuringDeath));
        }
        // Ending a round and resetting round state both run Clear first.
        Add(Method(typeof(GameManager), nameof(GameManager.SvEndRound)), prefix: nameof(SpellRuntime.Clear), first: false);
        Add(Method(typeof(GameManager), nameof(GameManager.SvResetRoundState)), prefix: nameof(SpellRuntime.Clear), first: false);
        return hooks.ToArray();

        void Add(MethodInfo target, string prefix = null, string postfix = null, string finalizer = null, bool first = false, bool last = false)
        {
            // Rejects null, abstract and open generic targets, and methods with no IL body, such
            // as extern ones.
            if (target == null || target.IsAbstract || target.ContainsGenericParameters || target.GetMethodBody() == null)
            {
                throw new InvalidOperationException("Spell hook has no patchable managed body: " + target);
            }
            // Store the target and method-name strings, not patch handlers.
            hooks.Add(new SpellHook { Target = target, Prefix = prefix, Postfix = postfix, Finalizer = finalizer, First = first, Last = last });
        }
    }

    /// <summary>
    /// Searches public and non-public, static and instance methods by name and parameter types; an
    /// empty arguments array selects the parameterless overload.
    /// </summary>
    internal static MethodInfo Method(Type type, string name, params Type[] arguments)
    {
        return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, arguments, null)
            ?? throw new MissingMethodException(type.FullName, name);
    }
}
