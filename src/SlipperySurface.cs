/*
 * Makes active ice rink spell areas slippery. Non-kinematic colliders inside get a low-friction
 * material, and movement forces on controllers inside are weakened. Clients spawn frost bursts
 * under fast bodies, and the server carries NPC agent momentum and bleeds it out. Original
 * materials are remembered and put back when a collider leaves, and also on an error, on disable
 * or on destroy.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using YAPYAP;

namespace YAPYAPExpanded;

internal sealed class SlipperySurface : MonoBehaviour
{
    /// <summary>
    /// Holds each collider's material from before the swap. It is restored only if the collider
    /// still uses the slippery material, so later changes made elsewhere are kept.
    /// </summary>
    private readonly Dictionary<Collider, PhysicsMaterial> originals = new();
    private readonly Dictionary<NavMeshAgent, Vector3> momentum = new();
    private readonly Dictionary<Rigidbody, float> snowTrails = new();
    private static readonly System.Reflection.PropertyInfo BodyProperty =
        AccessTools.Property(typeof(YAPYAP.BaseControllerComponent), "Rigidbody");
    private PhysicsMaterial slippery;

    internal static void Install(Harmony harmony)
    {
        foreach (string method in new[] { "ApplyForce", "ApplyForceAtPosition" })
            harmony.Patch(AccessTools.Method(typeof(YAPYAP.BaseControllerComponent), method),
                prefix: new HarmonyMethod(typeof(SlipperySurface), nameof(MovementForce)));
    }

    /// <summary>
    /// Prefix on ApplyForce and ApplyForceAtPosition. The horizontal part is scaled and capped
    /// while y is left alone. For example, with a force of (10,5,0), a fraction of 0.2 and a cap of
    /// 1, the force becomes (1,5,0).
    /// </summary>
    private static void MovementForce(YAPYAP.BaseControllerComponent __instance, ref Vector3 __0)
    {
        if (__instance is not ControllerMovementComponent movement || BodyProperty.GetValue(movement) is not Rigidbody body || body == null || !Contains(body.position))
            return;
        var acceleration = Vector3.ClampMagnitude(new Vector3(__0.x, 0f, __0.z) * Balance.F("IceRink", "MovementForceFraction"), body.mass * Balance.F("IceRink", "MovementAccelerationCap"));
        __0.x = acceleration.x; __0.z = acceleration.z;
    }

    private static IEnumerable<Vector3> Centers() =>
        SpellRuntime.States.Values.Where(m => m.A == (int)SpellEffect.IceRink && m.Until > NetworkTime.time).Select(m => m.Position);

    /// <summary>
    /// Uses the largest Velocity.x among active rink states within about 0.03 of the center, or the
    /// configured radius when there are none.
    /// </summary>
    private static float RadiusAt(Vector3 center) => SpellRuntime.States.Values
        .Where(m => m.A == (int)SpellEffect.IceRink && m.Until > NetworkTime.time && (m.Position - center).sqrMagnitude < 0.001f)
        .Select(m => m.Velocity.x).DefaultIfEmpty(Balance.F("IceRink", "Radius")).Max();

    internal static bool Contains(Vector3 point)
    {
        foreach (var center in Centers())
            if (ExtraRules.InPuddle(point, center, RadiusAt(center))) return true;
        return false;
    }

    /// <summary>
    /// Any exception restores every material and clears all tracking instead of leaving colliders
    /// slippery.
    /// </summary>
    private void FixedUpdate() { try { Tick(); } catch (System.Exception error) { Restore(); Plugin.Log.LogWarning("Slippery surface restored after error: " + error.Message); } }

    private void Tick()
    {
        var colliders = new HashSet<Collider>(); var agents = new HashSet<NavMeshAgent>();
        foreach (var center in Centers())
        {
            // The sphere is raised and padded for a broad query, and InPuddle makes the exact test
            // for each body.
            foreach (var collider in Physics.OverlapSphere(center + Vector3.up * .6f, RadiusAt(center) + 0.3f, ~0, QueryTriggerInteraction.Ignore))
            {
                var body = collider.attachedRigidbody;
                if (body != null && !body.isKinematic && ExtraRules.InPuddle(body.position, center, RadiusAt(center)))
                {
                    var prop = body.GetComponentInParent<NetworkPuppetProp>();
                    // Shop items and props in any state other than HoldingFree are skipped.
                    if (prop != null && (prop.IsShopItem || prop.CurrentState.state != PropState.HoldingFree)) continue;
                    colliders.Add(collider);
                    // The original material is stored only on first entry, so it is never replaced
                    // by the slippery one. That material is created once and then reused.
                    if (!originals.ContainsKey(collider)) { originals.Add(collider, collider.sharedMaterial);
                        if (slippery == null) slippery = new PhysicsMaterial("YAPYAPExpanded_Slippery") { staticFriction = Balance.F("IceRink", "Friction"), dynamicFriction = Balance.F("IceRink", "Friction"), bounciness = 0, frictionCombine = PhysicsMaterialCombine.Minimum, bounceCombine = PhysicsMaterialCombine.Minimum };
                        collider.sharedMaterial = slippery; }
                }
                if (NetworkClient.active && body != null)
                {
                    if (body.linearVelocity.sqrMagnitude > 1f && ExtraRules.InPuddle(body.position, center, RadiusAt(center)))
                    {
                        // Limits trails to one burst per body every 0.3 seconds.
                        if (!snowTrails.TryGetValue(body, out float lastTrailTime) || Time.time - lastTrailTime > .30f)
                        {
                            snowTrails[body] = Time.time;
                            SpellVfx.Burst(collider.ClosestPoint(body.position - Vector3.up), SpellVfx.Frost, 0.20f);
                        }
                    }
                }
                if (NetworkServer.active)
                {
                    var npc = collider.GetComponentInParent<NpcBehaviour>();
                    if (npc != null && !npc.IsKilled && npc.Agent != null && npc.Agent.enabled && npc.Agent.isOnNavMesh && ExtraRules.InPuddle(npc.Agent.transform.position, center, RadiusAt(center))) agents.Add(npc.Agent);
                }
            }
        }
        // Colliders not found on this tick get their original material back and stop being
        // tracked.
        foreach (var collider in originals.Keys.ToArray()) if (collider == null || !colliders.Contains(collider)) { if (collider != null && collider.sharedMaterial == slippery) collider.sharedMaterial = originals[collider]; originals.Remove(collider); }
        foreach (var body in snowTrails.Keys.ToArray())
            if (body == null || !Contains(body.position)) snowTrails.Remove(body);
        foreach (var agent in agents)
        {
            // Preserve obstacle velocity into thaw, then bleed it out quickly.
            Vector3 carried = momentum.TryGetValue(agent, out var old) ? old : agent.velocity;
            Vector3 navigationVelocity = agent.velocity; navigationVelocity.y = 0;
            // For example, with a carried speed of 4, a navigation speed of 0, a response of 2 and
            // a step of 0.02, the carried speed becomes 3.96, and the leftover is capped before it
            // is applied.
            carried = Vector3.MoveTowards(carried, navigationVelocity, Balance.F("IceRink", "NpcVelocityResponse") * Time.fixedDeltaTime);
            Vector3 residual = Vector3.ClampMagnitude(carried - navigationVelocity, Balance.F("IceRink", "NpcResidualSpeedCap"));
            // Let the Unity agent remain authoritative about valid NavMesh motion.
            agent.Move(residual * Time.fixedDeltaTime);
            momentum[agent] = carried;
        }
        // Forgets momentum for agents that are gone or have left every rink.
        foreach (var agent in momentum.Keys.ToArray()) if (agent == null || !agents.Contains(agent)) momentum.Remove(agent);
    }
    private void Restore()
    {
        foreach (var pair in originals) if (pair.Key != null && pair.Key.sharedMaterial == slippery) pair.Key.sharedMaterial = pair.Value;
        originals.Clear(); momentum.Clear(); snowTrails.Clear();
    }
    private void OnDisable() => Restore();
    /// <summary>
    /// Also destroys the material created by this component.
    /// </summary>
    private void OnDestroy() { Restore(); if (slippery != null) Object.Destroy(slippery); }
}
