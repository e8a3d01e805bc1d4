/*
 * Takes an NPC's body off navmesh navigation while a Launch impulse or a portal crossing through
 * Warp moves it physically, and hands it back to navigation once it is clear of the exit and a
 * walkable landing lies beneath it. Launch and Warp record the NPC's earlier kinematic, gravity,
 * agent, stop, upright and destination state in a per-NPC Flight kept in a shared dictionary, and
 * turn the body into a free dynamic rigidbody with gravity. TryResume runs from Warp and from the
 * server-side Tick, checks clearance, probes for a landing and snaps the agent back before calling
 * Release. Release writes the recorded state back and drops the flight, and a transpiler on
 * FixedUpdate keeps the NPC's own agent warps away from flights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using YAPYAP;

namespace YAPYAPExpanded
{
    // Takes NPC bodies off navigation while they pass through a portal and puts them back
    // on the navmesh once they have landed clear of the exit.
    internal static class PortalNpcTransit
    {
        /// <summary>
        /// One entry per NPC in flight; a later Launch or Warp updates the same entry, so Release
        /// restores the state captured before the first one.
        /// </summary>
        private static readonly Dictionary<NpcBehaviour, Flight> flights = new();
        /// <summary>
        /// Shared hit buffer for the downward probe in FindLanding; only the first 32 hits of a
        /// cast are examined.
        /// </summary>
        private static readonly RaycastHit[] LandingHits = new RaycastHit[32];

        /// <summary>
        /// Kinematic, Gravity, AgentEnabled, Stopped and Upright hold the NPC's state from before
        /// the flight and are written back by Release. Impulse is set by Launch and cleared by
        /// Warp. ExitPoint, ExitNormal and ExitRadius describe the exit opening of the last Warp,
        /// and Destination is the path target given back to the agent on landing.
        /// </summary>
        private sealed class Flight
        {
            internal NpcBehaviour Npc;
            internal bool Kinematic, Gravity, AgentEnabled, Stopped, Upright, Impulse;
            internal Vector3 ExitPoint, ExitNormal;
            internal float ExitRadius;
            internal Vector3? Destination;
        }

        /// <summary>
        /// Pose and velocities of one rigidbody, captured before RestoreNavigationPose moves the
        /// NPC so that each body can be re-placed or rolled back.
        /// </summary>
        private struct BodySnapshot
        {
            internal Rigidbody Body;
            internal Vector3 Position, Velocity, Angular;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// NativeWarp uses this to suppress the NPC's own agent warps while a flight is open.
        /// </summary>
        internal static bool OwnsMotion(NpcBehaviour npc) => npc != null && flights.ContainsKey(npc);

        /// <summary>
        /// Without an agent there is nothing to suspend, so the velocity is handed to npc.AddForce
        /// scaled by mass and no flight is recorded.
        /// </summary>
        internal static void Launch(NpcBehaviour npc, Vector3 velocity)
        {
            if (npc == null || npc.IsKilled || npc.Rigidbody == null) return;
            var body = npc.Rigidbody; var agent = npc.Agent;
            if (agent == null) { npc.AddForce(velocity * body.mass); return; }
            // State is captured only when no flight exists yet, and before any of it is changed
            // below; stop state and destination come only from an enabled agent on the navmesh and
            // otherwise default to not stopped and none.
            if (!flights.TryGetValue(npc, out var flight)) flights[npc] = flight = new Flight
            {
                Npc = npc, Kinematic = npc.IsKinematic, Gravity = body.useGravity,
                AgentEnabled = agent.enabled, Stopped = agent.enabled && agent.isOnNavMesh && agent.isStopped,
                Upright = (bool)AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").GetValue(npc),
                Destination = agent.enabled && agent.isOnNavMesh && agent.hasPath ? agent.destination : null
            };
            // An impulse flight may land while its colliders still overlap the exit opening, but
            // only once its vertical speed has settled.
            flight.Impulse = true;
            npc.PauseNavigation();
            if (agent.enabled) agent.enabled = false;
            npc.IsKinematic = false; body.isKinematic = false; body.useGravity = true;
            // Turned off for the whole flight; Release writes the saved value back.
            AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").SetValue(npc, false);
            // VelocityChange adds the velocity directly, whatever the body's mass.
            body.AddForce(velocity, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Routes every agent warp in NpcBehaviour.FixedUpdate through NativeWarp by way of the
        /// GuardNativeWarp transpiler.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(typeof(NpcBehaviour).GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic),
                transpiler: new HarmonyMethod(typeof(PortalNpcTransit), nameof(GuardNativeWarp)));
        }

        /// <summary>
        /// The agent and position are already on the stack at each Warp(Vector3) call, so pushing
        /// ldarg_0 (the NpcBehaviour instance) supplies NativeWarp's third argument, and because
        /// NativeWarp also returns bool, the code after the call still finds the same stack.
        /// </summary>
        internal static IEnumerable<CodeInstruction> GuardNativeWarp(IEnumerable<CodeInstruction> instructions)
        {
            var original = typeof(NavMeshAgent).GetMethod(nameof(NavMeshAgent.Warp), new[] { typeof(Vector3) });
            var replacement = typeof(PortalNpcTransit).GetMethod(nameof(NativeWarp), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var source in instructions)
            {
                var code = new CodeInstruction(source);
                if (code.operand is MethodInfo method && method == original)
                {
                    var receiver = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the inserted load, so a branch that targeted the Warp call
                    // still pushes the NPC first.
                    receiver.MoveLabelsFrom(code);
                    yield return receiver;
                    // A plain call is required because NativeWarp is static.
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                yield return code;
            }
        }

        /// <summary>
        /// Returns false without warping when a flight owns the NPC and its agent is off; otherwise
        /// the real Warp runs and its result is passed on.
        /// </summary>
        private static bool NativeWarp(NavMeshAgent agent, Vector3 position, NpcBehaviour npc) =>
            (!OwnsMotion(npc) || agent.enabled) && agent.Warp(position);

        /// <summary>
        /// The root and every child rigidbody keep their offsets from body, rotated by turn and
        /// re-anchored at position, and dynamic bodies also get their velocities turned. Example: a
        /// child 1 m along +z from body under a half turn about up ends 1 m along -z from position.
        /// body itself then takes exactly position and rotation.
        /// </summary>
        internal static void ApplyPose(NpcBehaviour npc, Rigidbody body, Vector3 position, Quaternion rotation, Quaternion turn)
        {
            var tr = npc.transform;
            var oldBodyPosition = body.position;
            var rootPosition = position + turn * (tr.position - oldBodyPosition);
            var rootRotation = turn * tr.rotation;
            // Every pose is captured before the root moves, so all offsets are measured from the
            // same old pose.
            var bodies = npc.GetComponentsInChildren<Rigidbody>().Select(b => (b, b.position, b.rotation, b.linearVelocity, b.angularVelocity)).ToArray();
            tr.SetPositionAndRotation(rootPosition, rootRotation);
            foreach (var (b, p, q, v, av) in bodies)
            {
                PawnPoseWarp.SetPose(b, position + turn * (p - oldBodyPosition), turn * q);
                if (!b.isKinematic)
                {
                    b.linearVelocity = turn * v;
                    b.angularVelocity = turn * av;
                }
            }
            PawnPoseWarp.SetPose(body, position, rotation);
        }

        internal static void Warp(NpcBehaviour npc, Rigidbody body, Vector3 position, Quaternion rotation,
            Quaternion turn, PortalSystem.EndPoint exit)
        {
            var agent = npc.Agent;
            var agentWasEnabled = agent != null && agent.enabled;
            var destination = agentWasEnabled && agent.isOnNavMesh && agent.hasPath ? agent.destination : (Vector3?)null;
            // Stop state prefers the value FreezeState saved before a freeze, then the enabled
            // agent's own flag, then the AIAgent's, and is false when none is available.
            var stopped = npc.GetComponent<FreezeState>()?.NavigationStoppedBeforeFreeze is bool frozenStop ? frozenStop
                : agentWasEnabled && agent.isOnNavMesh ? agent.isStopped
                : npc.AIAgent != null && npc.AIAgent.IsStopped;
            npc.PauseNavigation();
            if (agentWasEnabled) agent.enabled = false;
            // The private external velocity is turned with the body, so it leaves the exit along
            // the turned direction; nothing happens when the field is absent.
            var externalVelocity = typeof(NpcBehaviour).GetField("_externalVelocity",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (externalVelocity != null)
                externalVelocity.SetValue(npc, turn * (Vector3)externalVelocity.GetValue(npc));
            ApplyPose(npc, body, position, rotation, turn);
            if (!agentWasEnabled)
            {
                // An NPC whose agent is already off may still own a flight; that flight decides
                // whether navigation resumes here.
                if (flights.TryGetValue(npc, out var ownedFlight))
                {
                    ownedFlight.ExitPoint = exit.Point;
                    ownedFlight.ExitNormal = exit.Frame * Vector3.forward;
                    ownedFlight.ExitRadius = exit.Radius;
                    TryResume(ownedFlight);
                }
                else if (npc.AIAgent != null)
                {
                    // With no flight and the agent already off, the AIAgent keeps control: its
                    // path from before the portal is dropped, and it resumes unless it was
                    // stopped.
                    npc.AIAgent.ResetPath();
                    if (!stopped) npc.ResumeNavigation();
                }
                return;
            }
            var existing = flights.TryGetValue(npc, out var flight);
            if (!existing)
            {
                flight = new Flight
                {
                    Npc = npc, Kinematic = npc.IsKinematic, Gravity = body.useGravity,
                    AgentEnabled = agentWasEnabled, Stopped = stopped,
                    Upright = (bool)AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").GetValue(npc)
                };
            }
            // A new flight takes the body's original motion from local gravity where it has one.
            if (!existing && LocalGravitySystem.TryOriginalMotion(body, out var gravity, out var kinematic, out var upright))
            {
                flight.Gravity = gravity; flight.Kinematic = kinematic; flight.Upright = upright;
            }
            flights[npc] = flight;
            // A crossing clears any impulse mark, so this flight must now leave the exit opening
            // before it can land.
            flight.Impulse = false;
            flight.ExitPoint = exit.Point;
            flight.ExitNormal = exit.Frame * Vector3.forward;
            flight.ExitRadius = exit.Radius;
            // Keeps the destination saved earlier when none could be read now.
            flight.Destination = destination ?? flight.Destination;
            AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled").SetValue(npc, false);
            npc.IsKinematic = false;
            body.isKinematic = false;
            body.useGravity = true;
            TryResume(flight);
        }

        /// <summary>
        /// Runs only on the server and iterates over a copy, because Release removes entries. NPCs
        /// that compare equal to null are dropped without restoring anything, and killed ones are
        /// released without resuming. Disabled, inactive or polymorphed ones keep their flight for
        /// a later tick.
        /// </summary>
        internal static void Tick()
        {
            if (!NetworkServer.active) return;
            foreach (var flight in flights.Values.ToArray())
            {
                if (flight.Npc == null) { flights.Remove(flight.Npc); continue; }
                if (flight.Npc.IsKilled) { Release(flight, false); continue; }
                if (!flight.Npc.IsPolymorphed && flight.Npc.enabled && flight.Npc.gameObject.activeInHierarchy)
                    TryResume(flight);
            }
        }

        /// <summary>
        /// Every early return leaves the flight open for the next Tick. A missing agent or
        /// rigidbody releases it without resuming, and a successful landing releases it with the
        /// agent back on the navmesh.
        /// </summary>
        private static void TryResume(Flight flight)
        {
            var npc = flight.Npc;
            var agent = npc.Agent;
            if (!npc.enabled || !npc.gameObject.activeInHierarchy) return;
            if (agent == null) { Release(flight, false); return; }
            var body = npc.Rigidbody;
            if (body == null) { Release(flight, false); return; }
            // Impulse flights wait until vertical speed is at most 0.5; for example, a body still
            // rising at 2 units per second is left alone.
            if (flight.Impulse && Mathf.Abs(body.linearVelocity.y) > 0.5f) return;
            // Reasserted on every attempt, so the body stays dynamic with gravity for as long as
            // the flight lasts.
            npc.IsKinematic = false; body.isKinematic = false; body.useGravity = true;
            // Only a body whose gravity points downward can land back on the navmesh.
            if (Vector3.Dot(LocalGravitySystem.BodyGravity(body), Vector3.down) <= 0f) return;
            float bottom = float.PositiveInfinity;
            var grounded = false;
            // Only enabled, solid colliders on the main body count: bottom becomes their lowest
            // bounds.min.y, and grounded is set when any of their boxes still reaches the exit
            // plane inside the opening.
            foreach (var collider in npc.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != body) continue;
                var bounds = collider.bounds;
                var n = flight.ExitNormal;
                // Half-width of the axis-aligned bounds along the exit normal. Example: normal
                // (0,0,1) and extents (0.5,1,0.3) give 0.3; with the centre 0.25 in front of the
                // exit, depth minus extent is -0.05, below 0.01, so the box still straddles the
                // plane.
                var extent = Mathf.Abs(n.x) * bounds.extents.x + Mathf.Abs(n.y) * bounds.extents.y
                    + Mathf.Abs(n.z) * bounds.extents.z;
                var depth = Vector3.Dot(bounds.center - flight.ExitPoint, n);
                bottom = Mathf.Min(bottom, bounds.min.y);
                // The footprint is checked against the exit radius in both tangential directions.
                var tangentA = Vector3.Cross(n, Vector3.up);
                // The cross product with up vanishes for a vertical normal, so world right serves
                // as the first tangent.
                if (tangentA.sqrMagnitude < 0.001f) tangentA = Vector3.right;
                tangentA.Normalize();
                var tangentB = Vector3.Cross(n, tangentA);
                var extentA = Mathf.Abs(tangentA.x) * bounds.extents.x
                    + Mathf.Abs(tangentA.y) * bounds.extents.y + Mathf.Abs(tangentA.z) * bounds.extents.z;
                var extentB = Mathf.Abs(tangentB.x) * bounds.extents.x
                    + Mathf.Abs(tangentB.y) * bounds.extents.y + Mathf.Abs(tangentB.z) * bounds.extents.z;
                if (depth - extent < 0.01f && PortalRules.Overlaps(
                        Vector3.Dot(bounds.center - flight.ExitPoint, tangentA),
                        Vector3.Dot(bounds.center - flight.ExitPoint, tangentB),
                        extentA, extentB, flight.ExitRadius))
                    grounded = true;
            }
            // A crossing flight waits while any collider still overlaps the exit opening, and a
            // body without a qualifying collider never lands.
            if (grounded && !flight.Impulse || float.IsInfinity(bottom)) return;
            if (!FindLanding(npc, body, bottom, agent, out var nav)) return;
            // On failure the pose has already been rolled back, so the next attempt starts from
            // the same state.
            if (!RestoreNavigationPose(npc, agent, nav.position)) return;
            // The old path is dropped before the saved stop state and destination are applied; a
            // stopped NPC gets no destination.
            agent.ResetPath();
            agent.isStopped = flight.Stopped;
            if (!flight.Stopped && flight.Destination.HasValue) agent.SetDestination(flight.Destination.Value);
            // Passing true keeps the freshly enabled agent on instead of restoring its pre-flight
            // enabled state.
            Release(flight, true);
        }

        // A downward ray over its grounded footprint wins over an arbitrary nearby face; a vertical
        // side face outside that extent cannot steal the landing.
        private static bool FindLanding(
            NpcBehaviour npc,
            Rigidbody body,
            float bottom,
            NavMeshAgent agent,
            out NavMeshHit nav
        )
        {
            nav = default;
            var filter = new NavMeshQueryFilter { areaMask = agent.areaMask, agentTypeID = agent.agentTypeID };
            // The probe distance limits how far the ray reaches below the body, and the snap
            // distance limits each navmesh sample.
            var probe = Balance.F("Portal", "NpcLandingProbeDistance");
            var snap = Balance.F("Portal", "NpcNavigationSnapDistance");
            // The ray starts 5 cm above the lowest collider, under the centre of mass, and is
            // lengthened by the same 5 cm. Example: bottom 2.0 and probe 1.5 give an origin at
            // 2.05 and a ray down to 0.5.
            var origin = new Vector3(body.worldCenterOfMass.x, bottom + 0.05f, body.worldCenterOfMass.z);
            var hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, LandingHits, probe + 0.05f,
                ~0, QueryTriggerInteraction.Ignore);
            var distance = float.PositiveInfinity;
            var landing = Vector3.zero;
            var foundLanding = false;
            // Hits arrive unordered, so the nearest one is kept; colliders with a rigidbody, such
            // as the NPC's own, and faces steeper than 60 degrees (normal.y below 0.5) are
            // skipped.
            for (var hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                var hit = LandingHits[hitIndex];
                if (hit.collider == null || hit.collider.attachedRigidbody != null
                    || hit.normal.y < 0.5f || hit.distance >= distance) continue;
                distance = hit.distance;
                landing = hit.point;
                foundLanding = true;
            }
            if (!foundLanding
                || !NavMesh.SamplePosition(landing, out nav, snap, filter)
                || (nav.position - landing).sqrMagnitude > snap * snap) return false;
            // The final point is sampled again at the landing height but under the root transform,
            // so the agent resumes below the root rather than the centre of mass, again within the
            // snap distance.
            var current = npc.transform.position;
            var vertical = new Vector3(current.x, nav.position.y, current.z);
            if (!NavMesh.SamplePosition(vertical, out var restored, snap, filter)
                || (restored.position - vertical).sqrMagnitude > snap * snap) return false;
            nav = restored;
            return true;
        }

        /// <summary>
        /// Turns the root upright, enables the agent and warps it to landing, then carries every
        /// child rigidbody along with the root's move and turn. If Warp refuses or anything throws,
        /// snapped stays false and the finally block disables the agent and restores every captured
        /// pose and velocity, so the caller sees the NPC unchanged.
        /// </summary>
        private static bool RestoreNavigationPose(NpcBehaviour npc, NavMeshAgent agent, Vector3 landing)
        {
            var transform = npc.transform;
            var oldPosition = transform.position;
            var oldRotation = transform.rotation;
            var bodies = npc.GetComponentsInChildren<Rigidbody>().Select(body => new BodySnapshot
            {
                Body = body, Position = body.position, Rotation = body.rotation,
                Velocity = body.linearVelocity, Angular = body.angularVelocity
            }).ToArray();
            // Navigation resumes upright, keeping only the planar heading.
            var heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            // A root facing straight up or down has no planar heading, so world forward is used.
            if (heading.sqrMagnitude < 0.001f) heading = Vector3.forward;
            var uprightRotation = Quaternion.LookRotation(heading, Vector3.up);
            // Rotation from the old root orientation to the upright one; it is applied to each
            // body's offset and orientation.
            var correction = uprightRotation * Quaternion.Inverse(oldRotation);
            var snapped = false;
            try
            {
                transform.rotation = uprightRotation;
                agent.enabled = true;
                if (!agent.Warp(landing)) return false;
                // Read after Warp, because the warp has moved the root; each body offset is
                // re-anchored here.
                var restoredPosition = transform.position;
                foreach (var snapshot in bodies)
                {
                    if (snapshot.Body == null) continue;
                    PawnPoseWarp.SetPose(snapshot.Body,
                        restoredPosition + correction * (snapshot.Position - oldPosition),
                        correction * snapshot.Rotation);
                    if (!snapshot.Body.isKinematic)
                    {
                        // Velocities are restored unturned, unlike in ApplyPose.
                        snapshot.Body.linearVelocity = snapshot.Velocity;
                        snapshot.Body.angularVelocity = snapshot.Angular;
                    }
                }
                snapped = true;
                return true;
            }
            finally
            {
                if (!snapped)
                {
                    agent.enabled = false;
                    transform.SetPositionAndRotation(oldPosition, oldRotation);
                    foreach (var snapshot in bodies)
                        if (snapshot.Body != null)
                        {
                            PawnPoseWarp.SetPose(snapshot.Body, snapshot.Position, snapshot.Rotation);
                            if (!snapshot.Body.isKinematic)
                            {
                                snapshot.Body.linearVelocity = snapshot.Velocity;
                                snapshot.Body.angularVelocity = snapshot.Angular;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// The entry is removed first, so it is gone even for an NPC that compares equal to null,
        /// is killed or is polymorphed; none of those gets its state back. For the others, the
        /// saved agent enabled state is applied only when navigation did not resume, because a
        /// resumed agent is already enabled on the navmesh.
        /// </summary>
        private static void Release(Flight flight, bool resumed)
        {
            var npc = flight.Npc;
            flights.Remove(npc);
            if (npc == null) return;
            if (npc.IsKilled || npc.IsPolymorphed) return;
            AccessTools.Field(typeof(NpcBehaviour), "forceUprightOnNavigationDisabled")
                .SetValue(npc, flight.Upright);
            npc.IsKinematic = flight.Kinematic;
            if (npc.Rigidbody != null) { npc.Rigidbody.isKinematic = flight.Kinematic; npc.Rigidbody.useGravity = flight.Gravity; }
            if (!resumed && npc.Agent != null) npc.Agent.enabled = flight.AgentEnabled;
            if (!flight.Stopped) npc.ResumeNavigation();
        }

        /// <summary>
        /// Every open flight is given back its pre-flight physics and agent state without landing.
        /// </summary>
        internal static void Clear()
        {
            foreach (var flight in flights.Values.ToArray()) Release(flight, false);
            flights.Clear();
        }
    }
}
