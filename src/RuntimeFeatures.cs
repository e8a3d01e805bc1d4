/*
 * Turns the night count and Balance settings into enemy spawn limits, and teleports a pawn
 * together with the rigidbodies that move with it. NightSpawnRules derives the active-enemy cap,
 * spawn interval, unlocked tier, rarity weight, power floor and per-type caps. Each of these reads
 * Balance on every call. PawnPoseWarp moves the root body, puppet muscles, held props and the
 * grabbed body as one rigid unit, then copies the result into the network puppet's sync arrays. It
 * also keeps two caches that expire after 0.25 s of unscaled time: muscle body to pawn root, and
 * contact colliders per body.
 */
using BepInEx;
using HarmonyLib;
using YAPYAP;
using Mirror;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace YAPYAPExpanded
{
    /// <summary>
    /// Nights are 1-based. Every formula uses (night - 1) clamped at zero, so night 1 gets the
    /// initial values.
    /// </summary>
    internal static class NightSpawnRules
    {
        /// <summary>
        /// Negative round counts count as zero. Outside an active round the result is the next
        /// night, so 3 rounds started gives 3 while active and 4 between rounds. The math runs in
        /// double and is clamped, so adding 1 cannot overflow int.
        /// </summary>
        internal static int NightNumber(int roundsStarted, bool roundActive)
            => (int)Math.Min((double)int.MaxValue, Math.Max(1d, Math.Max(0d, roundsStarted) + (roundActive ? 0d : 1d)));
        internal static int ActiveLimit(int night)
        {
            double initial = Balance.I("Spawning","InitialActiveEnemies");
            // Grows linearly and is capped at the maximum. With initial 2, increase 1 and maximum
            // 6, night 4 gives 5 and night 10 gives 6.
            return (int)Math.Min(Balance.I("Spawning","MaximumActiveEnemies"), initial + Math.Max(0d, night - 1d) * Balance.I("Spawning","ActiveIncreasePerNight"));
        }
        /// <summary>
        /// Shrinks linearly and is floored at the minimum. With initial 60, reduction 5 and minimum
        /// 20, night 3 gives 50.
        /// </summary>
        internal static float Interval(int night)
            => (float)Math.Max(Balance.F("Spawning","MinimumSpawnInterval"),
                Balance.F("Spawning","InitialSpawnInterval") - Math.Max(0d, night - 1d) * Balance.F("Spawning","IntervalReductionPerNight"));
        /// <summary>
        /// Unlocks one extra tier every NightsPerTier nights, capped at the configured top tier.
        /// With initial 1 and 3 nights per tier, night 7 gives 1 + floor(6/3) = 3.
        /// </summary>
        internal static int UnlockedTier(int night)
            => (int)Math.Min(Balance.I("Spawning","UnlockedTier"),
                Balance.I("Spawning","InitialUnlockedTier") + Math.Floor(Math.Max(0d, night - 1d) / (double)Balance.I("Spawning","NightsPerTier")));
        /// <summary>
        /// Gives 0 for locked tiers and 1 for tiers open from the start. A later tier ramps from
        /// RareInitialWeight on its unlock night by the growth per night, capped at 1.
        /// </summary>
        internal static double RarityMultiplier(int night, int tier)
        {
            if (tier > UnlockedTier(night)) return 0;
            int initialTier = Balance.I("Spawning","InitialUnlockedTier");
            if (tier <= initialTier) return 1;
            // Matches UnlockedTier: with initial tier 1 and 3 nights per tier, tier 2 unlocks on
            // night 1 + 1*3 = 4.
            double unlockNight = 1d + ((double)tier - initialTier) * Balance.I("Spawning","NightsPerTier");
            if (night < unlockNight) return 0;
            return Math.Min(1.0, Balance.D("Spawning","RareInitialWeight") + (night - unlockNight) * Balance.D("Spawning","RareWeightGrowthPerNight"));
        }
        /// <summary>
        /// Scales with the active cap: ActiveLimit * PowerPerActiveEnemy + BasePower.
        /// </summary>
        internal static int PowerFloor(int night)
            => ActiveLimit(night) * Balance.I("Spawning","PowerPerActiveEnemy") + Balance.I("Spawning","BasePower");
        /// <summary>
        /// Case-insensitive substring match. Null never matches.
        /// </summary>
        internal static bool IsJester(string name)
            => name != null && name.IndexOf("Jester", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Zero or negative originals are returned unchanged. A Jester gets its own configured
        /// limit, capped by the active limit. Any other type gets its share of the active limit in
        /// proportion to its original count, at least 1. With active limit 4 and eligible total 8,
        /// original 3 gives round(1.5) = 2, since Math.Round rounds halves to even. A total of 0
        /// counts as 1.
        /// </summary>
        internal static int TypeLimit(int original, bool jester, int eligibleOriginalTotal, int night)
        {
            if (original <= 0) return original;
            if (jester) return Math.Min(ActiveLimit(night), Balance.I("Spawning","JesterLimit"));
            return Math.Max(1, (int)Math.Min(ActiveLimit(night),
                Math.Round(original * (double)ActiveLimit(night) / Math.Max(1, eligibleOriginalTotal))));
        }
    }
    internal static class PawnPoseWarp
    {
        /// <summary>
        /// Reflection handles to non-public members. Apply calls Read after teleporting the puppet,
        /// and Refresh overwrites the four arrays in place.
        /// </summary>
        private static readonly MethodInfo ReadPuppet = AccessTools.Method(typeof(RootMotion.Dynamics.PuppetMaster), "Read");
        private static readonly FieldInfo SyncBodies = AccessTools.Field(typeof(RootMotion.Dynamics.NetworkPuppetCustom), "syncRigidbodies");
        private static readonly FieldInfo Positions = AccessTools.Field(typeof(RootMotion.Dynamics.NetworkPuppetCustom), "positions");
        private static readonly FieldInfo Rotations = AccessTools.Field(typeof(RootMotion.Dynamics.NetworkPuppetCustom), "rotations");
        private static readonly FieldInfo Velocities = AccessTools.Field(typeof(RootMotion.Dynamics.NetworkPuppetCustom), "velocities");
        private static readonly FieldInfo Angular = AccessTools.Field(typeof(RootMotion.Dynamics.NetworkPuppetCustom), "angularVelocities");
        /// <summary>
        /// Keyed by the queried body. An entry is reused only until Until, and only while the same
        /// props are held.
        /// </summary>
        private static readonly Dictionary<Rigidbody,ContactCache> contactShapes = new Dictionary<Rigidbody,ContactCache>();
        /// <summary>
        /// Maps each puppet muscle body to its pawn's root rigidbody. The whole map is rebuilt at
        /// most every 0.25 s.
        /// </summary>
        private static readonly Dictionary<Rigidbody,Rigidbody> actorParts = new Dictionary<Rigidbody,Rigidbody>();
        /// <summary>
        /// Starts far in the past so the first ActorBody call rebuilds the map.
        /// </summary>
        private static double nextActorParts = -100d;
        private sealed class ContactCache { internal Collider[] Shapes; internal Rigidbody Left; internal Rigidbody Right; internal double Until; }
        /// <summary>
        /// Returns the root rigidbody of the pawn owning a muscle body, or the body itself when no
        /// pawn claims it. The map is built from the local pawn and every spawned object with a
        /// Pawn, using the server's spawned set when it is active and the client's otherwise. A
        /// body can therefore be mapped from a pawn state up to 0.25 s old.
        /// </summary>
        internal static Rigidbody ActorBody(Rigidbody body)
        {
            if (body == null) return null;
            var now = Time.unscaledTimeAsDouble;
            if (now >= nextActorParts)
            {
                nextActorParts = now + 0.25d;
                actorParts.Clear();
                RegisterParts(Pawn.LocalInstance);
                foreach (var spawned in (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).Values)
                {
                    var pawn = spawned.GetComponent<Pawn>();
                    if (pawn != null && pawn != Pawn.LocalInstance) RegisterParts(pawn);
                }
            }
            // The owner null check also drops roots whose Unity objects were destroyed after the
            // rebuild.
            return actorParts.TryGetValue(body, out var owner) && owner != null ? owner : body;
        }
        /// <summary>
        /// Skips pawns whose puppet is not initiated. Both the main and additional rigidbody of a
        /// muscle map to the root, and a later pawn overwrites an earlier entry.
        /// </summary>
        private static void RegisterParts(Pawn pawn)
        {
            var owner = pawn?.Rigidbody; var puppet = pawn?.GetComponentInChildren<PawnView>(true)?.PuppetMaster;
            if (owner == null || puppet == null || !puppet.initiated || puppet.muscles == null) return;
            foreach (var muscle in puppet.muscles)
            {
                if (muscle == null) continue;
                if (muscle.rigidbody != null) actorParts[muscle.rigidbody] = owner;
                if (muscle.additionalRigidbody != null) actorParts[muscle.additionalRigidbody] = owner;
            }
        }
        /// <summary>
        /// Collects the colliders of the whole pawn or NPC hierarchy. When the body belongs to
        /// neither, only the colliders attached to the body itself are kept. Colliders under a
        /// NetworkPuppetProp are dropped unless they ride the body or a held prop. Muscle and
        /// held-prop colliders are added separately, and the HashSet removes duplicates.
        /// </summary>
        internal static Collider[] ContactColliders(Pawn pawn, Rigidbody body)
        {
            if (body == null) return Array.Empty<Collider>();
            var left = pawn?.PropInteractions?.CurrentLeftHandNetworkProp?.Rigidbody;
            var right = pawn?.PropInteractions?.CurrentRightHandNetworkProp?.Rigidbody;
            var now = Time.unscaledTimeAsDouble;
            if (contactShapes.TryGetValue(body, out var cache) && cache.Until > now && cache.Left == left && cache.Right == right)
                return cache.Shapes;
            var npc = body.GetComponentInParent<NpcBehaviour>();
            var character = pawn != null ? pawn.gameObject : npc != null ? npc.gameObject : body.gameObject;
            var colliders = new HashSet<Collider>();
            foreach (var collider in character.GetComponentsInChildren<Collider>(true))
            {
                // Colliders without a rigidbody are never part of the result.
                if (collider.attachedRigidbody == null) continue;
                if (collider.GetComponentInParent<NetworkPuppetProp>() != null && collider.attachedRigidbody != body &&
                    collider.attachedRigidbody != left && collider.attachedRigidbody != right) continue;
                if (pawn != null || npc != null || collider.attachedRigidbody == body) colliders.Add(collider);
            }
            var puppet = pawn?.GetComponentInChildren<PawnView>(true)?.PuppetMaster;
            if (puppet != null && puppet.initiated && puppet.muscles != null)
            {
                foreach (var muscle in puppet.muscles)
                {
                    if (muscle == null) continue;
                    foreach (var owned in new[] { muscle.rigidbody, muscle.additionalRigidbody })
                    {
                        if (owned == null) continue;
                        foreach (var collider in owned.GetComponentsInChildren<Collider>(true))
                            if (collider.attachedRigidbody == owned) colliders.Add(collider);
                    }
                }
            }
            foreach (var owned in new[] { left, right })
            {
                if (owned == null) continue;
                foreach (var collider in owned.GetComponentsInChildren<Collider>(true))
                    if (collider.attachedRigidbody == owned) colliders.Add(collider);
            }
            // Callers share the cached array until it expires.
            var shapes = new Collider[colliders.Count]; colliders.CopyTo(shapes);
            contactShapes[body] = new ContactCache { Shapes = shapes, Left = left, Right = right, Until = now + 0.25d };
            return shapes;
        }
        /// <summary>
        /// Empties both caches and rewinds the timer, so the next ActorBody call rebuilds the map.
        /// </summary>
        internal static void ClearContactShapes() { contactShapes.Clear(); actorParts.Clear(); nextActorParts = -100d; }
        /// <summary>
        /// Captures every related body's pose before anything moves, then applies delta, the
        /// rotation from the old root rotation to the new one, to each body's offset from the old
        /// root. With the root at the origin moving to (10,0,0) with a 90° yaw, a prop at (1,0,0)
        /// ends at (10,0,-1). Velocities are turned by velocityTurn rather than by delta.
        /// </summary>
        internal static void Apply(Pawn pawn, Vector3 position, Quaternion rotation, Quaternion velocityTurn, bool moveGrabbedBody = true)
        {
            if (pawn == null || pawn.Rigidbody == null) return;
            var body = pawn.Rigidbody; var velocity = body.linearVelocity; var angular = body.angularVelocity;
            var oldRoot = body.position; var delta = rotation * Quaternion.Inverse(body.rotation);
            var view = pawn.GetComponentInChildren<PawnView>(true); var puppet = view == null ? null : view.PuppetMaster;
            var relatives = new List<BodyPose>(); var seen = new HashSet<Rigidbody>(); var owned = new List<Rigidbody>();
            var propInteractions = pawn.PropInteractions;
            if (propInteractions != null)
            {
                if (propInteractions.CurrentLeftHandNetworkProp?.Rigidbody != null) owned.Add(propInteractions.CurrentLeftHandNetworkProp.Rigidbody);
                if (propInteractions.CurrentRightHandNetworkProp?.Rigidbody != null) owned.Add(propInteractions.CurrentRightHandNetworkProp.Rigidbody);
            }
            // When moveGrabbedBody is false, the grabbed body stays where it is.
            if (moveGrabbedBody) { var grabbedBody = pawn.GrabInteractions?.GrabbedRb; if (grabbedBody != null) owned.Add(grabbedBody); }
            // The seen set keeps a body shared between a hand, the grab and a muscle from being
            // moved twice. The root itself is skipped.
            foreach (var relative in owned)
                if (relative != body && seen.Add(relative)) relatives.Add(new BodyPose { Body = relative, Position = relative.position, Rotation = relative.rotation, Velocity = relative.linearVelocity, Angular = relative.angularVelocity });
            if (puppet != null && puppet.initiated && puppet.targetRoot != null && puppet.muscles != null && puppet.muscles.Length > 0)
            {
                foreach (var muscle in puppet.muscles)
                {
                    if (muscle == null) continue;
                    foreach (var extra in new[] { muscle.rigidbody, muscle.additionalRigidbody })
                        if (extra != null && seen.Add(extra)) relatives.Add(new BodyPose { Body = extra, Position = extra.position, Rotation = extra.rotation, Velocity = extra.linearVelocity, Angular = extra.angularVelocity });
                }
                // The puppet's target root gets the same rigid transform as every other body. The
                // muscles it teleports are then placed again from their captured poses in the loop
                // below.
                var target = position + delta * (puppet.targetRoot.position - oldRoot); var targetRotation = delta * puppet.targetRoot.rotation;
                SetPose(body, position, rotation); puppet.Teleport(target, targetRotation, false);
                ReadPuppet.Invoke(puppet, null);
            }
            else SetPose(body, position, rotation);
            foreach (var relative in relatives)
            {
                if (relative.Body == null) continue;
                SetPose(relative.Body, position + delta * (relative.Position - oldRoot), delta * relative.Rotation);
                // Kinematic bodies keep their velocities.
                if (!relative.Body.isKinematic)
                {
                    relative.Body.linearVelocity = velocityTurn * relative.Velocity;
                    relative.Body.angularVelocity = velocityTurn * relative.Angular;
                }
            }
            // Uses the root velocities captured before the move.
            if (!body.isKinematic) { body.linearVelocity = velocityTurn * velocity; body.angularVelocity = velocityTurn * angular; }
            // Runs last so the network puppet's arrays hold the final poses.
            Refresh(pawn);
        }
        /// <summary>
        /// Writes both the Rigidbody and its transform with interpolation off. The finally block
        /// restores the original interpolation mode even if a setter throws.
        /// </summary>
        internal static void SetPose(Rigidbody body, Vector3 position, Quaternion rotation)
        {
            var interpolation = body.interpolation;
            try { body.interpolation = RigidbodyInterpolation.None; body.position = position; body.rotation = rotation; body.transform.SetPositionAndRotation(position, rotation); }
            finally { body.interpolation = interpolation; }
        }
        /// <summary>
        /// Overwrites the network puppet's stored state index by index from the live bodies, with
        /// rotations stored as Euler angles. A missing array is skipped, and each array is
        /// bounds-checked on its own.
        /// </summary>
        internal static void Refresh(Pawn pawn)
        {
            var view = pawn == null ? null : pawn.GetComponentInChildren<PawnView>(true);
            var puppet = view == null ? null : view.NetworkPuppet;
            if (puppet == null) return;
            var bodies = SyncBodies.GetValue(puppet) as Rigidbody[];
            if (bodies == null) return;
            var ps = Positions.GetValue(puppet) as Vector3[]; var rs = Rotations.GetValue(puppet) as Vector3[];
            var vs = Velocities.GetValue(puppet) as Vector3[]; var an = Angular.GetValue(puppet) as Vector3[];
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i]; if (body == null) continue;
                if (ps != null && i < ps.Length) ps[i] = body.position;
                if (rs != null && i < rs.Length) rs[i] = body.rotation.eulerAngles;
                if (vs != null && i < vs.Length) vs[i] = body.linearVelocity;
                if (an != null && i < an.Length) an[i] = body.angularVelocity;
            }
        }
        /// <summary>
        /// A snapshot taken before the move, so later writes don't change the recorded offsets.
        /// </summary>
        private struct BodyPose { internal Rigidbody Body; internal Vector3 Position, Velocity, Angular; internal Quaternion Rotation; }
    }
}
