/*
 * Creates linked pairs of circular openings on static surfaces, moves rigidbodies between them,
 * and draws each opening as a window rendered from its partner. On the server, Place records each
 * caster's endpoints in Pairs and broadcasts them, and FixedUpdate expires them and runs Traverse.
 * Traverse detects crossings from per-body position samples and calls Transfer to carry pose,
 * velocity and camera through the link. Clients rebuild PortalView objects from those broadcasts
 * in Receive, predict the local player's pass in PredictLocal, send a numbered request, and then
 * accept or correct the result in Receive. Near an opening, backing walls are made non-colliding
 * under short leases and ground hits inside it are discarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace YAPYAPExpanded
{
    // Runs after the game's own behaviours.
    [DefaultExecutionOrder(9999)]
    internal sealed class PortalSystem : MonoBehaviour
    {
        /// <summary>
        /// Server-side pairs keyed by the caster's netId, so each caster holds at most one pair;
        /// Place replaces a complete pair when that caster casts again.
        /// </summary>
        private static readonly Dictionary<uint, Pair> Pairs = new Dictionary<uint, Pair>();
        /// <summary>
        /// Per body, the network time until which RequestPass still confirms a client's late
        /// prediction for it; FixedUpdate drops entries that have expired or whose body is
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<Rigidbody, double> Cooldowns = new Dictionary<Rigidbody, double>();
        /// <summary>
        /// Active collision-ignore leases between one body collider and one wall collider;
        /// MaintainCollisionLeases puts the earlier ignore state back when a lease lapses.
        /// </summary>
        private static readonly List<CollisionLease> CollisionLeases = new List<CollisionLease>();
        /// <summary>
        /// Local player samples for client prediction, keyed first by view key such as "7:0" (owner
        /// netId, colon, side) and then by body.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Rigidbody, Vector3>> LocalHistory =
            new Dictionary<string, Dictionary<Rigidbody, Vector3>>();
        /// <summary>
        /// Time of the last accepted pass request per client connection; a request arriving within
        /// 0.02 s of it is dropped.
        /// </summary>
        private static readonly Dictionary<int, double> PassRequests = new Dictionary<int, double>();
        /// <summary>
        /// Passes this client predicted, keyed by the sequence number sent with the request, so
        /// Receive can match the server's answer and skip re-applying a pass already shown; Update
        /// removes entries once their five-second Until passes.
        /// </summary>
        private static readonly Dictionary<uint, PredictedPass> PredictedPasses =
            new Dictionary<uint, PredictedPass>();
        /// <summary>
        /// Local window objects keyed by owner netId and side, e.g. "12:1", built in Receive from
        /// broadcast events; on clients LinkedEndpoints pairs each ":0" entry with its ":1" entry.
        /// </summary>
        private static readonly Dictionary<string, PortalView> Views = new Dictionary<string, PortalView>();
        /// <summary>
        /// Backing colliders per exact opening, keyed by surface, point, frame and radius; an entry
        /// is valid for one second and only while the backing-depth setting is unchanged.
        /// </summary>
        private static readonly Dictionary<(Collider, Vector3, Quaternion, float), SurfaceSet> SurfaceSets =
            new Dictionary<(Collider, Vector3, Quaternion, float), SurfaceSet>();
        /// <summary>
        /// The camera whose near plane and decollider LateUpdate changed while it stood inside an
        /// opening, together with the values RestoreView puts back.
        /// </summary>
        private static Camera adjustedCamera;
        private static float originalNear;
        private static Behaviour collisionCamera;
        private static bool originalCollision;
        /// <summary>
        /// Last number given to a predicted pass; it wraps from int.MaxValue back to 1 so it stays
        /// positive, because RequestPass refuses numbers of zero or less.
        /// </summary>
        private static int passSequence;
        /// <summary>
        /// Shared buffer for the eight transformed box corners in Fits, reused instead of
        /// allocating one per collider.
        /// </summary>
        private static readonly Vector3[] FitCorners = new Vector3[8];
        /// <summary>
        /// Frame in which views were last rendered after a camera update; LateUpdate and
        /// PortalView.LateUpdate skip their fallback render when it equals the current frame.
        /// </summary>
        private static int CameraFrame = -1;
        /// <summary>
        /// RenderFrame, Rendered and RenderedPixels count portal renders and pixels in the current
        /// frame for the budget check in RenderView; they reset on the first render of a new frame.
        /// </summary>
        private static int RenderFrame = -1;
        private static int Rendered;
        private static int RenderedPixels;
        /// <summary>
        /// One opening: Point lifted 0.06 m off the surface, Frame whose forward is the surface
        /// normal, Radius, the network time Until at which it expires, and the collider it was
        /// placed on.
        /// </summary>
        internal sealed class EndPoint
        {
            internal Vector3 Point;
            internal Quaternion Frame;
            internal float Radius;
            internal double Until;
            internal Collider Surface;
        }

        /// <summary>
        /// Server record of one caster's openings, A as side 0 and B as side 1, with each nearby
        /// body's previous reference sample per side, which Traverse uses to detect crossings.
        /// </summary>
        private sealed class Pair
        {
            internal uint Owner;
            internal EndPoint A;
            internal EndPoint B;
            internal Dictionary<Rigidbody, Vector3> PreviousA = new Dictionary<Rigidbody, Vector3>();
            internal Dictionary<Rigidbody, Vector3> PreviousB = new Dictionary<Rigidbody, Vector3>();

            /// <summary>
            /// Clears ends whose Until has passed and returns a mask of the cleared sides: 1 for A,
            /// 2 for B, 3 for both. For example, if only B expired, the result is 2 and FixedUpdate
            /// sends a removal event for side 1 alone.
            /// </summary>
            internal int Expire(double now)
            {
                int mask = 0;
                if (A != null && A.Until <= now) { A = null; mask |= 1; }
                if (B != null && B.Until <= now) { B = null; mask |= 2; }
                // Once either end changes, both histories are emptied, so later samples are
                // compared only against the link as it now stands.
                if (mask != 0)
                {
                    PreviousA.Clear();
                    PreviousB.Clear();
                }
                return mask;
            }
        }

        /// <summary>
        /// One disabled contact between a body collider and a wall collider, tied to the opening
        /// that caused it; WasIgnored keeps the ignore state found before the lease so expiry can
        /// restore it.
        /// </summary>
        private sealed class CollisionLease
        {
            internal Collider Body;
            internal Collider Wall;
            internal Rigidbody Root;
            internal EndPoint Opening;
            internal bool WasIgnored;
            internal double Until;
        }

        /// <summary>
        /// Client record of a predicted pass through side Side of Owner's link, made at network
        /// time At and kept until Until.
        /// </summary>
        private sealed class PredictedPass
        {
            internal uint Owner;
            internal int Side;
            internal double At;
            internal double Until;
        }

        /// <summary>
        /// Cached result of OpeningSurfaces, with its expiry time and the backing depth it was
        /// computed for.
        /// </summary>
        private sealed class SurfaceSet
        {
            internal Collider[] Walls;
            internal double Until;
            internal float Backing;
        }

        // Places a portal on what the player is aiming at.
        internal static bool Place(YAPYAP.Spell spell, SpellDefinition d)
        {
            // Place creates nothing and returns false when the aim misses, the hit collider is
            // moving or part of an actor, the caster has no Pawn, the rim is unsupported, or a
            // second end lies too close to the first.
            if (!SpellTargets.FirstHit(spell, d.Range, out RaycastHit hit))
            {
                PortalDiagnostics.Placement("no-hit");
                return false;
            }
            if (!PlacementSurface(hit.collider))
            {
                PortalDiagnostics.Placement("dynamic-or-actor", hit.collider);
                return false;        // dynamic entities cannot serve as stable portal surfaces
            }
            YAPYAP.Pawn pawn = spell.CasterIdentity.GetComponent<YAPYAP.Pawn>();
            if (pawn == null) return false;
            // The opening's up is world up projected onto the surface. On a floor or ceiling that
            // projection is shorter than 0.1 (squared under 0.01), so it falls back to the
            // caster's facing and then to world forward.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, hit.normal);
            if (up.sqrMagnitude < 0.01f)
                up = Vector3.ProjectOnPlane(pawn.transform.forward, hit.normal);
            if (up.sqrMagnitude < 0.01f)
                up = Vector3.ProjectOnPlane(Vector3.forward, hit.normal);
            Vector3 point = hit.point;
            // On surfaces within about 45 degrees of vertical (|normal.y| under 0.7), the centre
            // shifts inside the surface plane from eye height to the body capsule's centre. With
            // the look origin 0.7 m above the capsule centre, for example, the opening lands 0.7 m
            // lower.
            if (Mathf.Abs(hit.normal.y) < 0.7f && pawn.Rigidbody != null)
            {
                CapsuleCollider capsule = pawn.GetComponentsInChildren<CapsuleCollider>().FirstOrDefault(c =>
                    c.enabled && !c.isTrigger && c.attachedRigidbody == pawn.Rigidbody);
                if (capsule != null)
                    point += Vector3.ProjectOnPlane(capsule.bounds.center - pawn.LookOrigin, hit.normal);
            }
            // The opening sits 0.06 m in front of the surface; FindPlacementSurface later looks
            // for the surface at that same offset.
            var end = new EndPoint
            {
                Point = point + hit.normal * 0.06f,
                Frame = Quaternion.LookRotation(hit.normal, up),
                Radius = d.Radius,
                Until = NetworkTime.time + d.Duration,
                Surface = hit.collider
            };
            // The receiving material must remain solid at eight samples near the rim.
            // Any miss refuses creation.
            for (int i = 0; i < 8; i++)
            {
                // Samples lie 45 degrees apart at 90 percent of the radius, so with a 1 m radius
                // the first is 0.9 m along the opening's local right. Each casts from 0.2 m in
                // front of its sample, 0.4 m back along the normal, and must hit a placement
                // surface whose depth and facing PlacementFace accepts.
                float angle = (Mathf.PI / 4f) * i;
                Vector3 sample = end.Point + end.Frame * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (end.Radius * .9f);
                if (!Physics.Raycast(sample + hit.normal * 0.2f, -hit.normal, out RaycastHit backing, 0.4f,
                        ~0, QueryTriggerInteraction.Ignore) ||
                    !PlacementSurface(backing.collider) ||
                    !PortalRules.PlacementFace(Vector3.Dot(sample - backing.point, hit.normal),
                        Vector3.Dot(backing.normal, hit.normal)))
                {
                    PortalDiagnostics.Placement("unsupported-rim", hit.collider);
                    return false;
                }
            }
            // Casting again after a complete pair replaces that caster's pair.
            if (!Pairs.TryGetValue(pawn.netId, out Pair p) || (p.A != null && p.B != null))
            {
                // End sends removal events for both sides of any old pair and does nothing if the
                // caster had none; the new pair starts with A alone, broadcast at once.
                End(pawn.netId);
                p = new Pair { Owner = pawn.netId, A = end };
                Pairs[pawn.netId] = p;
                Broadcast(p, 0);
            }
            else
            {
                // For the second end, existing is whichever side is set; a new point closer than
                // the PlacementSeparation setting is refused and leaves the pair unchanged.
                EndPoint existing = p.A ?? p.B;
                if (existing != null && (existing.Point - end.Point).magnitude <
                    Balance.F("Portal", "PlacementSeparation"))
                    return false;
                // The free side is filled, A first, so a pair whose A expired earlier receives the
                // new end as A; the histories reset because the link geometry changed.
                if (p.A == null) { p.A = end; Broadcast(p, 0); }
                else { p.B = end; Broadcast(p, 1); }
                p.PreviousA.Clear();
                p.PreviousB.Clear();
            }
            return true;
        }

        /// <summary>
        /// Number of live ends for an owner: taken from Pairs on the server, otherwise by counting
        /// views whose key starts with the netId and a colon. For example, "5:0" and "5:1" give 2,
        /// while "55:0" does not match owner 5.
        /// </summary>
        internal static int Count(uint owner)
        {
            if (!Pairs.TryGetValue(owner, out Pair p))
                return Views.Keys.Count(k => k.StartsWith(owner + ":"));
            return (p.A != null ? 1 : 0) + (p.B != null ? 1 : 0);
        }

        private static void Broadcast(Pair p, int side)
        {
            // An empty side sends nothing. The event's Velocity carries no motion here: its x
            // holds the radius, which Receive reads back from Velocity.x when it builds the view.
            EndPoint e = side == 0 ? p.A : p.B;
            if (e == null) return;
            ReleaseNetwork.Send(new ReleaseEvent
            {
                Kind = ReleaseKind.PortalPair, Owner = p.Owner, A = side,
                Position = e.Point, Rotation = e.Frame, Until = e.Until, Velocity = new Vector3(e.Radius, 0, 0)
            });
        }

        /// <summary>
        /// Re-broadcasts every set end of every pair, so receivers can rebuild all views from
        /// current state.
        /// </summary>
        internal static void Snapshot()
        {
            foreach (Pair p in Pairs.Values) { Broadcast(p, 0); Broadcast(p, 1); }
        }

        internal static void Receive(ReleaseEvent m)
        {
            // Events whose B is 2 or 3 carry a traveller's pose, sent with 2 by Transfer and by
            // confirmations in RequestPass and with 3 for a refusal. Other values describe an
            // opening, and 1 removes it.
            if (m.B == 2 || m.B == 3)
            {
                // The traveller is looked up by netId among client-spawned objects; its body comes
                // from its Pawn, then its NPC, then its puppet prop, then a plain Rigidbody.
                if (!NetworkClient.spawned.TryGetValue(m.Target, out NetworkIdentity traveller)) return;
                YAPYAP.Pawn pawn = traveller.GetComponent<YAPYAP.Pawn>();
                YAPYAP.NpcBehaviour npc = traveller.GetComponent<YAPYAP.NpcBehaviour>();
                Rigidbody body = pawn?.Rigidbody ?? npc?.Rigidbody ??
                    traveller.GetComponent<YAPYAP.NetworkPuppetProp>()?.Rigidbody ??
                    traveller.GetComponent<Rigidbody>();
                if (body == null) return;
                // The local player does not re-apply an accepted pass it already predicted. The
                // event either names that prediction's sequence number with matching owner and
                // side, or, for a broadcast numbered 0, matches an unexpired prediction for the
                // same owner and side made under one second ago.
                if (pawn != null && pawn.isLocalPlayer && m.B == 2 &&
                    ((m.Other != 0 && PredictedPasses.TryGetValue(m.Other, out PredictedPass accepted) &&
                      accepted.Owner == m.Owner && accepted.Side == m.A) ||
                     (m.Other == 0 && PredictedPasses.Values.Any(x => x.Owner == m.Owner &&
                        x.Side == m.A && x.Until > NetworkTime.time &&
                        NetworkTime.time - x.At < 1))))
                    return;
                // A refusal ends the prediction and falls through, so the server's pose overrides
                // the predicted one.
                if (m.B == 3 && m.Other != 0) PredictedPasses.Remove(m.Other);
                // On the server an accepted pass has already moved the body in Transfer, so only
                // refusals are applied there.
                if (NetworkServer.active && m.B == 2) return;
                // Apply the authoritative pose.
                PortalSlices.ReleaseRoot(pawn != null ? pawn.gameObject : body.gameObject);
                // The camera pose is read before the body moves, so WarpCamera can carry it
                // through the same turn.
                CameraPose? cameraBeforeCorrection = CaptureCamera(pawn);
                Vector3 before = body.position;
                Quaternion previous = body.rotation;
                // The turn applied to the controller, velocity and camera is the rotation from the
                // current body rotation to the server's rotation.
                if (pawn != null)
                    PawnPoseWarp.Apply(pawn, m.Position, m.Rotation, m.Rotation * Quaternion.Inverse(previous), true);
                else if (npc != null)
                    PortalNpcTransit.ApplyPose(npc, body, m.Position, m.Rotation,
                        m.Rotation * Quaternion.Inverse(previous));
                else
                    PawnPoseWarp.SetPose(body, m.Position, m.Rotation);
                // Kinematic bodies keep their velocities. Otherwise linear velocity becomes the
                // server's value, and angular velocity comes from the event's encoded text, or, if
                // that fails to decode, from the local value rotated by the same turn.
                if (!body.isKinematic)
                {
                    body.linearVelocity = m.Velocity;    // accepted trajectory, never recomputed locally
                    body.angularVelocity = PortalMotion.Decode(m.Text, out Vector3 angular)
                        ? angular
                        : m.Rotation * Quaternion.Inverse(previous) * body.angularVelocity;
                }
                body.WakeUp();
                if (pawn != null)
                {
                    PawnPoseWarp.Refresh(pawn);
                    PortalMotion.Controller(pawn, m.Rotation * Quaternion.Inverse(previous));
                }
                if (pawn != null && pawn.isLocalPlayer)
                {
                    Quaternion cameraTurn = m.Rotation * Quaternion.Inverse(previous);
                    Vector3? entryPoint = null;
                    Vector3? exitPoint = null;
                    // For an accepted pass with both views present, the camera turn and anchor
                    // points come from the views themselves, the same turn RenderView uses for the
                    // window camera. Otherwise the pose turn and the body positions before and
                    // after are used.
                    if (m.B == 2 && Views.TryGetValue(m.Owner + ":" + m.A, out PortalView entry) &&
                        Views.TryGetValue(m.Owner + ":" + (1 - m.A), out PortalView exit) &&
                        entry != null && exit != null)
                    {
                        cameraTurn = exit.transform.rotation * Quaternion.Euler(0f, 180f, 0f) *
                            Quaternion.Inverse(entry.transform.rotation);
                        entryPoint = entry.transform.position;
                        exitPoint = exit.transform.position;
                    }
                    WarpCamera(pawn, before, m.Position, cameraTurn, entryPoint, exitPoint, cameraBeforeCorrection);
                }
                return;
            }
            // Opening events are keyed owner:side; owner 9 and side 1, for example, give "9:1".
            string key = m.Owner + ":" + m.A;
            if (m.B == 1)
            {
                // A removal destroys the view and drops its local history.
                if (Views.TryGetValue(key, out PortalView ended) && ended != null) RemoveView(ended);
                Views.Remove(key);
                LocalHistory.Remove(key);
                return;
            }
            // A view that moved more than 1 mm (squared distance over 0.000001) or turned more
            // than 0.01 degrees counts as a new opening, so its local history is discarded.
            if (!Views.TryGetValue(key, out PortalView view) || view == null ||
                (view.transform.position - m.Position).sqrMagnitude > .000001f ||
                Quaternion.Angle(view.transform.rotation, m.Rotation) > .01f)
                LocalHistory.Remove(key); // New portal topology; old transit samples are meaningless.
            // A missing or destroyed view is created with the radius carried in Velocity.x; an
            // existing view is only moved and re-timed, so rebroadcasts such as Snapshot do not
            // rebuild it.
            if (!Views.TryGetValue(key, out view) || view == null)
            {
                view = PortalRimVisual.Create("RealityPortal_" + key, m.Position, m.Rotation,
                    m.Velocity.x, m.A).AddComponent<PortalView>();
                Views[key] = view;
                view.Build(m.Velocity.x);
            }
            view.Owner = m.Owner;
            view.Side = m.A;
            view.Until = m.Until;
            view.transform.SetPositionAndRotation(m.Position, m.Rotation);
        }

        /// <summary>
        /// Removes the caster's pair and, only if one existed, tells all peers to remove both of
        /// its sides.
        /// </summary>
        private static void End(uint owner)
        {
            if (Pairs.Remove(owner))
            {
                ReleaseNetwork.Send(new ReleaseEvent { Kind = ReleaseKind.PortalPair, Owner = owner, A = 0, B = 1 });
                ReleaseNetwork.Send(new ReleaseEvent { Kind = ReleaseKind.PortalPair, Owner = owner, A = 1, B = 1 });
            }
        }

        private void FixedUpdate()
        {
            // Every peer ticks NPC transit, lease upkeep and cooldown expiry. Clients then predict
            // only the local player, while the server also handles expiry and crossing detection
            // for all pairs.
            double now = NetworkTime.time;
            PortalNpcTransit.Tick();
            MaintainCollisionLeases(now);
            // Keys are copied first because entries are removed during the loop.
            foreach (Rigidbody key in Cooldowns.Keys.ToArray())
                if (key == null || Cooldowns[key] <= now) Cooldowns.Remove(key);
            if (!NetworkServer.active)
            {
                // Called here without a viewer, PredictLocal only prepares openings and reports
                // diagnostics; crossings need a camera and come from LateUpdate or CameraUpdated.
                PredictLocal(now);
                return;
            }
            foreach (Pair p in Pairs.Values.ToArray())
            {
                // A pair ends when its owner is no longer spawned, or is a pawn that is dead or
                // extracted.
                if (!NetworkServer.spawned.TryGetValue(p.Owner, out NetworkIdentity id) ||
                    (id.GetComponent<YAPYAP.Pawn>() is YAPYAP.Pawn pawn && (pawn.IsDead || pawn.IsExtracted)))
                {
                    End(p.Owner);                                 // owner gone: both ends vanish
                    continue;
                }
                // Each expired side gets its own removal event; mask 3, for example, sends side 0
                // and then side 1.
                int expired = p.Expire(now);
                for (int side = 0; side < 2; side++)
                    if ((expired & (1 << side)) != 0)
                        ReleaseNetwork.Send(new ReleaseEvent
                        {
                            Kind = ReleaseKind.PortalPair, Owner = p.Owner, A = side, B = 1
                        });
                if (p.A == null && p.B == null) { Pairs.Remove(p.Owner); continue; }
                // Crossings are checked in both directions, each side with its own history, and
                // only while both ends exist.
                if (p.A != null && p.B != null)
                {
                    Traverse(p.A, p.B, p.PreviousA, now, p.Owner, 0);
                    Traverse(p.B, p.A, p.PreviousB, now, p.Owner, 1);
                }
            }
        }

        /// <summary>
        /// Hooks ComputeGroundHit with OpeningGround as a postfix, so the game's ground detection
        /// runs first and its result can then be overridden.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            PortalNpcTransit.Install(harmony);
            harmony.Patch(
                AccessTools.Method(typeof(YAPYAP.ControllerGroundingComponent), "ComputeGroundHit"),
                postfix: new HarmonyMethod(typeof(PortalSystem), nameof(OpeningGround)));
        }

        // A real pass opening must not become a platform while its body is transiting.
        private static void OpeningGround(YAPYAP.ControllerGroundingComponent __instance, ref bool __result)
        {
            // Only successful ground hits are examined; the controller's State property is read by
            // reflection on every call.
            if (!__result) return;
            YAPYAP.ControllerState state = AccessTools.Property(typeof(YAPYAP.BaseControllerComponent), "State")
                ?.GetValue(__instance) as YAPYAP.ControllerState;
            YAPYAP.Pawn pawn = state?.Pawn;
            Rigidbody body = pawn?.Rigidbody;
            // Bodies that cannot traverse stay grounded as usual.
            if (body == null || pawn.IsDead || pawn.IsExtracted || pawn.IsPolymorphed) return;
            RaycastHit candidate = __instance.GroundHit;
            double now = NetworkTime.time;
            // Only pairs with no expired end are checked. A hit counts when SupportInOpening
            // accepts its point in the opening's local frame and its facing; the body must also
            // fit, and the hit collider must be one of the opening's backing surfaces.
            foreach (EndPoint[] pair in LinkedEndpoints())
                if (!pair.Any(x => x.Until <= now))
                    foreach (EndPoint opening in pair)
                    {
                        if (opening.Surface == null) continue;
                        Vector3 normal = opening.Frame * Vector3.forward;
                        Vector3 localCandidate = Quaternion.Inverse(opening.Frame) * (candidate.point - opening.Point);
                        if (!PortalRules.SupportInOpening(localCandidate.x, localCandidate.y, localCandidate.z,
                                Vector3.Dot(candidate.normal, normal), opening.Radius,
                                Balance.F("Portal", "OpeningBackingDepth")))
                            continue;
                        if (Fits(body, opening, out _) &&
                            OpeningSurfaces(opening, now).Contains(candidate.collider))
                        {
                            // The wall contacts are then leased off and the ground hit cancelled,
                            // so the body is not held up by the surface inside the opening.
                            IgnoreWall(body, opening, now);
                            body.WakeUp();
                            __result = false;
                            return;
                        }
                    }
        }

        /// <summary>
        /// Yields each complete link as a two-element array: from Pairs on the server, otherwise
        /// from side-0 views whose ":1" partner exists, using each view's Endpoint.
        /// </summary>
        private static IEnumerable<EndPoint[]> LinkedEndpoints()
        {
            if (NetworkServer.active)
            {
                foreach (Pair p in Pairs.Values)
                    if (p.A != null && p.B != null) yield return new[] { p.A, p.B };
                yield break;
            }
            foreach (PortalView view in Views.Values)
                if (view != null && view.Side == 0 &&
                    Views.TryGetValue(view.Owner + ":1", out PortalView partner) && partner != null)
                    yield return new[] { view.Endpoint(), partner.Endpoint() };
        }

        // A pass may only cross a link whose two openings are still the same live endpoints.
        internal static bool LinkAlive(uint owner, int side, EndPoint from, EndPoint to)
        {
            // Sides outside 0..1 are refused. On the server both current Pair ends must be
            // unexpired and match from and to by SameOpening; on a client the two views stand in
            // for them.
            if (side < 0 || side > 1) return false;
            double now = NetworkTime.time;
            if (NetworkServer.active)
            {
                if (!Pairs.TryGetValue(owner, out Pair pair)) return false;
                EndPoint current = side == 0 ? pair.A : pair.B;
                EndPoint partner = side == 0 ? pair.B : pair.A;
                return current != null && partner != null && current.Until > now && partner.Until > now &&
                    SameOpening(current, from) && SameOpening(partner, to);
            }
            if (Views.TryGetValue(owner + ":" + side, out PortalView currentView) &&
                Views.TryGetValue(owner + ":" + (1 - side), out PortalView partnerView) &&
                currentView != null && partnerView != null && currentView.Until > now &&
                partnerView.Until > now && SameOpening(currentView.Endpoint(), from))
                return SameOpening(partnerView.Endpoint(), to);
            return false;
        }

        /// <summary>
        /// Two endpoints are the same opening when their points are within 1 mm (squared distance
        /// under 0.000001) and their frames within 0.01 degrees; a null on either side never
        /// matches.
        /// </summary>
        internal static bool SameOpening(EndPoint a, EndPoint b) =>
            a != null && b != null && (a.Point - b.Point).sqrMagnitude < 0.000001f &&
            Quaternion.Angle(a.Frame, b.Frame) < 0.01f;

        /// <summary>
        /// A collider may hold or back an opening only if it is enabled, solid, has no attached
        /// rigidbody, and is not part of a pawn, NPC or puppet prop.
        /// </summary>
        private static bool PlacementSurface(Collider c) =>
            c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == null &&
            c.GetComponentInParent<YAPYAP.Pawn>() == null &&
            c.GetComponentInParent<YAPYAP.NpcBehaviour>() == null &&
            c.GetComponentInParent<YAPYAP.NetworkPuppetProp>() == null;

        /// <summary>
        /// Maps an overlapped collider to the body that travels: a pawn, NPC or prop rigidbody
        /// among its parents comes before its own attached rigidbody, and the result passes through
        /// ActorBody.
        /// </summary>
        private static Rigidbody TravellerBody(Collider c)
        {
            YAPYAP.Pawn pawn = c.GetComponentInParent<YAPYAP.Pawn>();
            YAPYAP.NpcBehaviour npc = c.GetComponentInParent<YAPYAP.NpcBehaviour>();
            YAPYAP.NetworkPuppetProp prop = c.GetComponentInParent<YAPYAP.NetworkPuppetProp>();
            return PawnPoseWarp.ActorBody(pawn?.Rigidbody ?? npc?.Rigidbody ?? prop?.Rigidbody ??
                c.attachedRigidbody);
        }

        // Every eligible static collider that backs the opening contributes.
        private static Collider[] OpeningSurfaces(EndPoint e, double now)
        {
            // An opening without a surface has no walls. Results are cached per exact opening and
            // reused for up to one second.
            if (e.Surface == null) return Array.Empty<Collider>();
            var key = (e.Surface, e.Point, e.Frame, e.Radius);
            float backing = Balance.F("Portal", "OpeningBackingDepth");
            if (SurfaceSets.TryGetValue(key, out SurfaceSet cached) && cached.Until > now &&
                cached.Backing == backing)
                return cached.Walls;
            // The placed surface is always included. Other candidates come from a sphere centred
            // half the backing depth behind the opening, wide enough to reach the rim at that
            // depth plus 0.2 m; radius 1 and backing 0.4, for example, give sqrt(1 + 0.04) + 0.2,
            // about 1.22 m.
            var walls = new HashSet<Collider> { e.Surface };
            Vector3 normal = e.Frame * Vector3.forward;
            foreach (Collider c in Physics.OverlapSphere(e.Point - normal * (backing * .5f),
                         Mathf.Sqrt(e.Radius * e.Radius + backing * backing * .25f) + .2f,
                         ~0, QueryTriggerInteraction.Ignore))
                if (PlacementSurface(c) && !walls.Contains(c))
                {
                    // A candidate joins if any of five rays hits it, cast from 0.15 m in front at
                    // the centre and at 60 percent of the radius right, left, up and down. The hit
                    // must lie within backing + 0.25 m, at a depth and facing that OpeningFace
                    // accepts.
                    for (int sample = 0; sample < 5; sample++)
                    {
                        Vector3 offset = sample == 0 ? Vector3.zero :
                            e.Frame * (sample == 1 ? Vector3.right : sample == 2 ? Vector3.left :
                                sample == 3 ? Vector3.up : Vector3.down) * (e.Radius * 0.6f);
                        if (c.Raycast(new Ray(e.Point + offset + normal * 0.15f, -normal), out RaycastHit support,
                                backing + 0.25f) && PortalRules.OpeningFace(
                                    Vector3.Dot(e.Point + offset - support.point, normal),
                                    Vector3.Dot(support.normal, normal), backing))
                        {
                            walls.Add(c);
                            break;
                        }
                    }
                }
            // The set is cached for one second together with the backing value it was built for.
            Collider[] ordered = walls.ToArray();
            SurfaceSets[key] = new SurfaceSet { Walls = ordered, Until = now + 1, Backing = backing };
            return ordered;
        }

        /// <summary>
        /// Recovers the surface behind an existing opening. Every hit of a 0.5 m ray cast from 0.15
        /// m in front is checked, and among those PlacementFace accepts, the one whose distance to
        /// the point is closest to 0.06 m wins, matching the offset Place uses.
        /// </summary>
        private static Collider FindPlacementSurface(Vector3 point, Quaternion frame)
        {
            Vector3 normal = frame * Vector3.forward;
            RaycastHit[] hits = Physics.RaycastAll(point + normal * .15f, -normal, .5f,
                ~0, QueryTriggerInteraction.Ignore);
            Collider best = null;
            float separation = float.PositiveInfinity;
            foreach (RaycastHit hit in hits)
            {
                Collider c = hit.collider;
                if (!PlacementSurface(c)) continue;
                float face = Vector3.Dot(point - hit.point, normal);
                float delta = Mathf.Abs(face - .06f);
                if (PortalRules.PlacementFace(face, Vector3.Dot(hit.normal, normal)) && delta < separation)
                {
                    best = c;
                    separation = delta;
                }
            }
            return best;
        }

        /// <summary>
        /// For each backing wall and each contact collider of the body, collisions are ignored
        /// under a lease lasting until 0.1 s past now; repeated calls extend the lease and move it
        /// to the latest opening.
        /// </summary>
        private static void IgnoreWall(Rigidbody body, EndPoint e, double now)
        {
            if (e.Surface == null) return;
            foreach (Collider wall in OpeningSurfaces(e, now))
            foreach (Collider dynamicBody in PawnPoseWarp.ContactColliders(
                         body.GetComponentInParent<YAPYAP.Pawn>(), body))
            {
                if (dynamicBody == null || !dynamicBody.enabled || dynamicBody.isTrigger ||
                    dynamicBody.attachedRigidbody == null) continue;
                CollisionLease lease = CollisionLeases.FirstOrDefault(x => x.Body == dynamicBody && x.Wall == wall);
                if (lease != null)
                {
                    lease.Until = now + .1;
                    lease.Opening = e;
                    if (!Physics.GetIgnoreCollision(dynamicBody, wall))
                        Physics.IgnoreCollision(dynamicBody, wall, true);
                }
                else
                {
                    // A new lease records whether the pair was already ignored, so expiry restores
                    // that state instead of forcing collisions back on.
                    lease = new CollisionLease
                    {
                        Body = dynamicBody,
                        Wall = wall,
                        Root = body,
                        Opening = e,
                        WasIgnored = Physics.GetIgnoreCollision(dynamicBody, wall),
                        Until = now + .1
                    };
                    CollisionLeases.Add(lease);
                    Physics.IgnoreCollision(dynamicBody, wall, true);
                }
            }
        }

        /// <summary>
        /// Walks backwards so removals keep indices valid. A lease survives only while it is
        /// unexpired, both colliders exist and its opening still belongs to a live link; Clear
        /// passes double.MaxValue so every lease is restored.
        /// </summary>
        private static void MaintainCollisionLeases(double now)
        {
            for (int i = CollisionLeases.Count - 1; i >= 0; i--)
            {
                CollisionLease lease = CollisionLeases[i];
                bool keep = lease.Until > now && lease.Body != null && lease.Wall != null &&
                    LinkedEndpoints().Any(pair => pair.Any(e => SameOpening(e, lease.Opening)));
                if (keep) continue;
                if (lease.Body != null && lease.Wall != null)
                    Physics.IgnoreCollision(lease.Body, lease.Wall, lease.WasIgnored);
                CollisionLeases.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns whether the body fits now. Motion is one fixed step of velocity, using the
        /// navmesh agent's velocity for an NPC on a navmesh whose body is kinematic or has no
        /// gravity.
        /// </summary>
        private static bool PrepareOpening(Rigidbody body, YAPYAP.NpcBehaviour npc, EndPoint end, double now)
        {
            bool nowFit = Fits(body, end, out float depth);
            Vector3 normal = end.Frame * Vector3.forward;
            Vector3 motion = (npc != null && npc.Agent != null && npc.Agent.enabled &&
                    npc.Agent.isOnNavMesh && (body.isKinematic || !body.useGravity) ?
                    npc.Agent.velocity : body.linearVelocity) * Time.fixedDeltaTime;
            // current is the signed distance of the centre of mass in front of the plane.
            // Preparation compares it with where one step of motion would take it, against the
            // body's depth plus the ExitClearance setting, and returns the step fraction phase at
            // which to test the fit.
            float current = Vector3.Dot(body.worldCenterOfMass - end.Point, normal);
            if (!PortalRules.Preparation(current, current + Vector3.Dot(motion, normal),
                    depth +
                    Balance.F("Portal", "ExitClearance"), out float phase))
                return nowFit;
            // At phase 0 the current fit is reused; otherwise the body is tested shifted by that
            // fraction of the step, and a fit leases the walls off ahead of the crossing.
            if (phase == 0 ? nowFit : Fits(body, end, out _, motion * phase))
                IgnoreWall(body, end, now);
            return nowFit;
        }

        // Reports a body close to the opening to the diagnostics.
        private static void ReportEntry(
            Rigidbody body, YAPYAP.Pawn pawn, YAPYAP.NpcBehaviour npc,
            EndPoint end, uint owner, int side, double now, bool allowed, bool fits)
        {
            // Reports only bodies within 1.75 m of the plane and inside the radius, and only when
            // AttemptDue allows a report for this owner, side and body.
            Vector3 localPosition = Quaternion.Inverse(end.Frame) * (body.worldCenterOfMass - end.Point);
            if (Mathf.Abs(localPosition.z) > 1.75f ||
                localPosition.x * localPosition.x + localPosition.y * localPosition.y > end.Radius * end.Radius ||
                !PortalDiagnostics.AttemptDue(owner, side, body.GetInstanceID(), now))
                return;
            Collider[] candidates = OpeningSurfaces(end, now);
            Collider[] bodyContacts = PawnPoseWarp.ContactColliders(pawn, body);
            PortalDiagnostics.Attempt(body, pawn, npc, end, owner, side, allowed, fits,
                localPosition.z, candidates, bodyContacts,
                CollisionLeases.Count(x => x.Root == body && SameOpening(x.Opening, end)));
        }

        // A healthy NPC remains eligible even when its rigidbody is kinematic while AI or
        // a network source owns the surrounding transform.
        private static bool CanTraverse(Rigidbody body, out YAPYAP.Pawn pawn, out YAPYAP.NpcBehaviour npc)
        {
            // Kinematic bodies are refused unless they belong to an NPC. Dead, extracted or
            // polymorphed pawns and killed or polymorphed NPCs are refused, and a puppet prop
            // passes only when it is not a shop item and its state is HoldingFree.
            pawn = body.GetComponentInParent<YAPYAP.Pawn>();
            npc = body.GetComponentInParent<YAPYAP.NpcBehaviour>();
            if ((body.isKinematic && npc == null) ||
                ((pawn != null && (pawn.IsDead || pawn.IsExtracted || pawn.IsPolymorphed)) ||
                 (npc != null && (npc.IsKilled || npc.IsPolymorphed))))
                return false;
            YAPYAP.NetworkPuppetProp prop = body.GetComponentInParent<YAPYAP.NetworkPuppetProp>();
            return prop == null || (!prop.IsShopItem && prop.CurrentState.state == YAPYAP.PropState.HoldingFree);
        }

        /// <summary>
        /// Decides from the vertical component of the opening's normal whether the opening measures
        /// bodies by their centre of mass.
        /// </summary>
        private static bool UsesBodyReference(EndPoint end) =>
            PortalRules.BodyReference((end.Frame * Vector3.forward).y);

        private static Vector3 ReferencePoint(Rigidbody body, YAPYAP.Pawn pawn, EndPoint end)
        {
            // A pawn is tracked by its look origin, except at openings that use the body
            // reference; other bodies always use their centre of mass.
            return pawn != null && !UsesBodyReference(end) ? pawn.LookOrigin : body.worldCenterOfMass;
        }

        private static Vector3 LocalReference(
            Rigidbody body, YAPYAP.Pawn pawn, EndPoint end, Camera viewer)
        {
            // When the pawn's camera is first person and a viewer is given, the camera's own
            // position is tracked at eye-referenced openings; otherwise ReferencePoint decides.
            return UsesBodyReference(end) || viewer == null ||
                pawn.GetComponent<YAPYAP.PawnCamera>()?.IsFirstPerson != true
                ? ReferencePoint(body, pawn, end)
                : viewer.transform.position;
        }

        /// <summary>
        /// True only if every solid, enabled collider of this body passes at 97 percent of the
        /// opening radius, and false when there is none. depth returns the body's largest reach
        /// along the normal, at least 0.05 m, and offset shifts every collider to test a future or
        /// crossing position.
        /// </summary>
        private static bool Fits(Rigidbody body, EndPoint e, out float depth,
            Vector3 offset = default)
        {
            Quaternion inverse = Quaternion.Inverse(e.Frame);
            Vector3 normal = e.Frame * Vector3.forward;
            Vector3 horizontal = e.Frame * Vector3.right;
            Vector3 vertical = e.Frame * Vector3.up;
            depth = .05f;
            bool measured = false;
            bool continuousBody = body.GetComponentInParent<YAPYAP.Pawn>() != null;
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != body || c.isTrigger || !c.enabled) continue;
                measured = true;
                Bounds b = c.bounds;
                // The default test uses the world AABB: wx and wy are its half-widths along the
                // opening's right and up. Extents (0.3, 0.9, 0.3) with right along world x, for
                // example, give wx 0.3.
                Vector3 p = inverse * (b.center + offset - e.Point);
                Vector3 ex = b.extents;
                float wx = Mathf.Abs(horizontal.x) * ex.x + Mathf.Abs(horizontal.y) * ex.y +
                           Mathf.Abs(horizontal.z) * ex.z;
                float wy = Mathf.Abs(vertical.x) * ex.x + Mathf.Abs(vertical.y) * ex.y +
                           Mathf.Abs(vertical.z) * ex.z;
                // Depth adds the collider's own half-depth along the normal to the distance of its
                // centre from the centre of mass along the normal.
                depth = Mathf.Max(depth, Mathf.Abs(normal.x) * ex.x + Mathf.Abs(normal.y) * ex.y +
                    Mathf.Abs(normal.z) * ex.z +
                    Mathf.Abs(Vector3.Dot(b.center - body.worldCenterOfMass, normal)));
                if (c is CapsuleCollider cap)
                {
                    // Measure the whole capsule, caps included.
                    Vector3 lossy = cap.transform.lossyScale;
                    // The world axis, length scale and cross scale follow the capsule's direction
                    // (0 x, 1 y, 2 z). segment is the half-length of the straight part; height 2
                    // and radius 0.5 at unit scale give 2 × 1 × 0.5 − 0.5 = 0.5.
                    Vector3 capAxis = cap.transform.TransformDirection(cap.direction == 0 ? Vector3.right :
                        cap.direction == 1 ? Vector3.up : Vector3.forward).normalized;
                    float length = Mathf.Abs(cap.direction == 0 ? lossy.x :
                        cap.direction == 1 ? lossy.y : lossy.z);
                    float crossScale = cap.direction == 0 ? Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)) :
                        cap.direction == 1 ? Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z)) :
                        Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y));
                    float radius = cap.radius * crossScale;
                    float segment = Mathf.Max(0, cap.height * length * .5f - radius);
                    p = inverse * (cap.transform.TransformPoint(cap.center) + offset - e.Point);
                    float depthExtent = radius + Mathf.Abs(Vector3.Dot(normal, capAxis)) * segment;
                    // Pawns at eye-referenced openings use the planar capsule test. Otherwise the
                    // capsule is tested at the plane depth clamped into its own depth span, which
                    // is 0 when it straddles the plane and its nearer end when it does not.
                    if (continuousBody && !UsesBodyReference(e)
                        ? !PortalRules.FitsCapsule(p.x, p.y, Vector3.Dot(horizontal, capAxis),
                            Vector3.Dot(vertical, capAxis), segment, radius, e.Radius * .97f)
                        : !PortalApertureGeometry.CapsuleFits(
                            p, inverse * capAxis, segment, radius,
                            Mathf.Clamp(0f, p.z - depthExtent, p.z + depthExtent), e.Radius * .97f))
                        return false;
                    depth = Mathf.Max(depth, radius + Mathf.Abs(Vector3.Dot(normal, capAxis)) * segment);
                }
                else if (c is SphereCollider s)
                {
                    // Spheres use their largest absolute scale and a planar test with a
                    // zero-length segment.
                    float radius = s.radius * Mathf.Max(Mathf.Abs(s.transform.lossyScale.x),
                        Mathf.Max(Mathf.Abs(s.transform.lossyScale.y), Mathf.Abs(s.transform.lossyScale.z)));
                    p = inverse * (s.transform.TransformPoint(s.center) + offset - e.Point);
                    if (!PortalRules.FitsCapsule(p.x, p.y, 0, 0, 0, radius, e.Radius * .97f))
                        return false;
                }
                else if ((!continuousBody || UsesBodyReference(e)) && (c is BoxCollider || c is MeshCollider))
                {
                    // Boxes and meshes are tested from the eight corners of their local bounds in
                    // the opening frame, at the plane depth clamped into their depth span. Pawns
                    // at eye-referenced openings skip this branch and use the AABB test below.
                    BoxCollider box = c as BoxCollider;
                    Mesh mesh = (c as MeshCollider)?.sharedMesh;
                    if (box == null && mesh == null) return false;
                    Bounds bounds = box != null ? new Bounds(box.center, box.size) : mesh.bounds;
                    Vector3 extents = bounds.extents;
                    float minZ = float.PositiveInfinity;
                    float maxZ = float.NegativeInfinity;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of corner pick the signs of x, y and z; corner 5 (binary
                        // 101), for example, is (+x, −y, +z).
                        Vector3 sign = new Vector3(
                            (corner & 1) == 0 ? -extents.x : extents.x,
                            (corner & 2) == 0 ? -extents.y : extents.y,
                            (corner & 4) == 0 ? -extents.z : extents.z);
                        Vector3 cornerPoint = inverse * (c.transform.TransformPoint(
                            bounds.center + sign) + offset - e.Point);
                        FitCorners[corner] = cornerPoint;
                        minZ = Mathf.Min(minZ, cornerPoint.z);
                        maxZ = Mathf.Max(maxZ, cornerPoint.z);
                    }
                    if (!PortalApertureGeometry.BoxFits(FitCorners, Mathf.Clamp(0f, minZ, maxZ),
                            e.Radius * .97f))
                        return false;
                    // The corner test replaces the AABB test for this collider.
                    continue;
                }
                else if (!PortalRules.Fits(p.x, p.y, wx, wy, e.Radius * .97f))
                    return false;
            }
            // A body with no eligible collider never fits.
            return measured;
        }

        // Compare the body centre and its previous sample in the incoming frame.
        private static void Traverse(EndPoint from, EndPoint to, Dictionary<Rigidbody, Vector3> history, double now,
            uint owner, int side)
        {
            // Both openings need their complete lifetime.
            if (from.Until <= now || to.Until <= now) return;
            // Candidates are the bodies already in this side's history plus any body with a
            // collider within radius + 2 m of the opening.
            var actors = new HashSet<Rigidbody>(history.Keys.Where(b => b != null));
            foreach (Collider c in Physics.OverlapSphere(from.Point, from.Radius + 2f, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody body = TravellerBody(c);
                if (body != null) actors.Add(body);
            }
            var retained = new HashSet<Rigidbody>();
            foreach (Rigidbody body in actors)
            {
                // Ineligible bodies are still reported, with their fit, but keep no sample.
                if (!CanTraverse(body, out YAPYAP.Pawn pawn, out YAPYAP.NpcBehaviour npc))
                {
                    ReportEntry(body, pawn, npc, from, owner, side, now, false, Fits(body, from, out _));
                    continue;
                }
                Quaternion inverse = Quaternion.Inverse(from.Frame);
                Vector3 position = ReferencePoint(body, pawn, from);
                Vector3 localPosition = inverse * (position - from.Point);
                // Without a stored sample, the previous point is extrapolated one fixed step back
                // along velocity, so a body first seen mid-crossing can still be detected.
                Vector3 previous = history.TryGetValue(body, out Vector3 sample) ? sample :
                    position - body.linearVelocity * Time.fixedDeltaTime;
                Vector3 localPrevious = inverse * (previous - from.Point);
                history[body] = position;
                Vector3 offset = position - from.Point;
                // Only bodies whose reference point is within radius + 2 m keep their sample after
                // this step; a 1 m opening, for example, retains bodies within 3 m.
                if (offset.sqrMagnitude <
                    (from.Radius + 2) * (from.Radius + 2))
                    retained.Add(body);
                // Prepare physical occlusion on every continuing participant, not merely a
                // newly crossing one.
                bool fits = PrepareOpening(body, npc, from, now);
                ReportEntry(body, pawn, npc, from, owner, side, now, true, fits);
                // The local player is predicted by PredictLocal.
                if (pawn != null && pawn.isLocalPlayer) continue;
                // A crossing needs the segment from the previous to the current point to pass the
                // plane inside 97 percent of the radius, as PortalRules.Crosses judges. The fit is
                // then checked at the interpolated crossing point, and a body that does not fit
                // there stays on this side.
                if (!PortalRules.Crosses(localPrevious.x, localPrevious.y, localPrevious.z,
                        localPosition.x, localPosition.y, localPosition.z, from.Radius * .97f)) continue;
                Vector3 crossingPoint = Vector3.Lerp(previous, position,
                    PortalRules.CrossingFraction(localPrevious.z, localPosition.z));
                if (Fits(body, from, out _, crossingPoint - position))
                {
                    Transfer(body, pawn, npc, from, to, now, owner, side);
                    // Transfer has reseeded every pair's history at the new position; this side's
                    // entry is then removed.
                    history.Remove(body);
                }
            }
            // Prune bodies that have left the opening's neighbourhood.
            foreach (Rigidbody stale in history.Keys.ToArray())
                if (stale == null || !retained.Contains(stale)) history.Remove(stale);
        }

        private static void Transfer(Rigidbody body, YAPYAP.Pawn pawn, YAPYAP.NpcBehaviour npc,
            EndPoint from, EndPoint to, double now, uint owner = 0, int side = 0)
        {
            PortalSlices.ReleaseRoot(pawn != null ? pawn.gameObject : body.gameObject);
            // Capture the camera pose before the body moves.
            CameraPose? cameraBeforeWarp = CaptureCamera(pawn);
            // turn maps the entry frame onto the exit frame with a half turn about the exit's up,
            // so motion into the entry, against its normal, becomes motion out of the exit along
            // its normal. A point 0.3 m behind the entry plane, for example, lands 0.3 m in front
            // of the exit.
            Quaternion turn = to.Frame * Quaternion.Euler(0, 180, 0) * Quaternion.Inverse(from.Frame);
            Vector3 oldPosition = body.position;
            Vector3 newPosition = to.Point + turn * (oldPosition - from.Point);
            Quaternion newRotation = turn * body.rotation;
            // NPCs driven by a navmesh agent carry the agent's velocity instead of the body's;
            // linear and angular velocity are both rotated by turn.
            Vector3 velocity = npc != null && npc.Agent != null && npc.Agent.enabled && npc.Agent.isOnNavMesh &&
                (body.isKinematic || !body.useGravity) ? npc.Agent.velocity : body.linearVelocity;
            Vector3 newVelocity = turn * velocity;
            Vector3 angular = turn * body.angularVelocity;
            if (pawn != null)
            {
                // A point transform cannot represent a roll. Derive the pass-through yaw
                // from look forward, then seat the actor's pivot at the same look origin.
                Vector3 localUp = LocalGravitySystem.IsInverted(pawn) ? Vector3.down : Vector3.up;
                Vector3 localForward = Vector3.ProjectOnPlane(newRotation * Vector3.forward, localUp);
                if (localForward.sqrMagnitude > .001f)
                    newRotation = Quaternion.LookRotation(localForward, localUp);
                // The position is recomputed so the reference point, not the body origin, maps
                // through the link: the pivot's offset in body space is reapplied under the new
                // rotation.
                Vector3 oldPivot = ReferencePoint(body, pawn, from);
                Vector3 localOldPivot = Quaternion.Inverse(body.rotation) * (oldPivot - oldPosition);
                newPosition = to.Point + turn * (oldPivot - from.Point) - newRotation * localOldPivot;
            }
            // Walls at both ends are leased off, so the moved body does not collide with either
            // backing surface right after the warp.
            IgnoreWall(body, from, now);
            IgnoreWall(body, to, now);
            // Any FreezeState on the body learns of the turn before the pose changes.
            body.GetComponentInParent<FreezeState>()?.ApplyPortalTurn(turn);
            // Pawns, NPCs and other bodies each use their own pose writer, and velocities are
            // written only to non-kinematic bodies.
            if (pawn != null) PawnPoseWarp.Apply(pawn, newPosition, newRotation, turn, true);
            else if (npc != null) PortalNpcTransit.Warp(npc, body, newPosition, newRotation, turn, to);
            else PawnPoseWarp.SetPose(body, newPosition, newRotation);
            if (!body.isKinematic) { body.linearVelocity = newVelocity; body.angularVelocity = angular; }
            body.WakeUp();
            if (pawn != null)
            {
                PawnPoseWarp.Refresh(pawn);
                PortalMotion.Controller(pawn, turn);
            }
            PortalDiagnostics.Pass(body, pawn, npc, owner, side);
            // Opens the acknowledgement window in which RequestPass confirms late predictions; real
            // crossings, a reverse one included, stay possible meanwhile.
            Cooldowns[body] = now + Balance.F("Portal", "ReentryDelay");
            if (pawn != null && pawn.isLocalPlayer)
                WarpCamera(pawn, oldPosition, newPosition, turn,
                    from.Point, to.Point, cameraBeforeWarp);
            // Every history is reset to the new position, so the next step compares against the
            // post-warp point and the jump itself is not read as a crossing.
            SeedHistories(body, pawn);
            if (!NetworkServer.active) return;
            // A server/host pass must publish the teleport baseline or network transform
            // updates can restore the pre-pass transform.
            foreach (var sync in body.GetComponentsInParent<NetworkTransformBase>())
                sync.ServerTeleport(sync.transform.position, sync.transform.rotation);
            // The accepted pass goes to all peers with sequence 0 and the exit pose; Receive
            // applies it, or skips it for the player who predicted it.
            var identity = pawn?.netIdentity ?? body.GetComponentInParent<NetworkIdentity>();
            if (identity != null)
            {
                ReleaseNetwork.Send(new ReleaseEvent
                {
                    Kind = ReleaseKind.PortalPair, B = 2, Owner = owner, A = side,
                    Other = 0, Target = identity.netId,
                    Position = newPosition, Rotation = newRotation, Velocity = newVelocity,
                    Text = PortalMotion.Encode(angular)
                });
            }
        }

        // No body may retain a pre-pass sample after it has been moved.
        private static void SeedHistories(Rigidbody body, YAPYAP.Pawn pawn)
        {
            // Each set end of each server pair gets the body's reference point for that end,
            // because floor and wall openings can use different reference points.
            foreach (Pair p in Pairs.Values)
            {
                if (p.A != null) p.PreviousA[body] = ReferencePoint(body, pawn, p.A);
                if (p.B != null) p.PreviousB[body] = ReferencePoint(body, pawn, p.B);
            }
            // Local histories of existing views take the local reference, with the main camera
            // supplied only for the local player; bodies without a pawn use the centre of mass,
            // and histories of vanished views drop the body.
            Camera viewer = pawn != null && pawn.isLocalPlayer ? YAPYAP.CameraManager.Instance?.MainCamera : null;
            foreach (var entry in LocalHistory)
            {
                if (Views.TryGetValue(entry.Key, out PortalView source) && source != null)
                    entry.Value[body] = pawn == null ?
                        body.worldCenterOfMass : LocalReference(body, pawn, source.Endpoint(), viewer);
                else entry.Value.Remove(body);
            }
        }

        /// <summary>
        /// Camera transform plus the follow target's position and smoothing velocity, captured
        /// before a warp.
        /// </summary>
        private struct CameraPose
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3? FollowPosition;
            internal Vector3 FollowVelocity;
        }

        /// <summary>
        /// Only the local player's pose is captured. The follow target and its velocity are read
        /// from PawnCamera fields by name through reflection, and a missing follow target leaves
        /// FollowPosition null.
        /// </summary>
        private static CameraPose? CaptureCamera(YAPYAP.Pawn pawn)
        {
            Camera camera = YAPYAP.CameraManager.Instance?.MainCamera;
            if (pawn == null || !pawn.isLocalPlayer || camera == null) return null;
            YAPYAP.PawnCamera controller = pawn.GetComponent<YAPYAP.PawnCamera>();
            Transform followTarget = controller == null ? null :
                AccessTools.Field(typeof(YAPYAP.PawnCamera), "cameraFollowTarget")
                    ?.GetValue(controller) as Transform;
            return new CameraPose
            {
                Position = camera.transform.position,
                Rotation = camera.transform.rotation,
                FollowPosition = followTarget == null ? (Vector3?)null : followTarget.position,
                FollowVelocity = controller == null ? Vector3.zero :
                    (Vector3)AccessTools.Field(typeof(YAPYAP.PawnCamera), "positionVelocity")
                        .GetValue(controller)
            };
        }

        private static void WarpCamera(
            YAPYAP.Pawn pawn, Vector3 before, Vector3 after, Quaternion turn,
            Vector3? entry = null, Vector3? exit = null, CameraPose? captured = null)
        {
            // Acts only for the local pawn. The camera moves rigidly: its offset from the entry
            // point is rotated by turn and added to the exit point, with entry and exit defaulting
            // to the body positions before and after.
            if (pawn != YAPYAP.Pawn.LocalInstance || YAPYAP.CameraManager.Instance == null) return;
            YAPYAP.CameraManager manager = YAPYAP.CameraManager.Instance;
            Camera camera = manager.MainCamera;
            if (camera == null) return;
            CameraPose previous = captured ?? new CameraPose
            {
                Position = camera.transform.position,
                Rotation = camera.transform.rotation
            };
            Vector3 entryPoint = entry ?? before;
            Vector3 exitPoint = exit ?? after;
            Vector3 position = exitPoint + (turn * (previous.Position - entryPoint));
            Quaternion rotation = turn * previous.Rotation;
            YAPYAP.PawnCamera controller = pawn.GetComponent<YAPYAP.PawnCamera>();
            if (controller != null)
            {
                // The PawnCamera is refreshed and its targets are updated to the new rotation
                // through reflection. Its follow target and smoothing velocity are carried through
                // the same mapping, or the follow target is snapped to the camera transform when
                // no earlier position was captured.
                controller.RefreshViewModeState();
                AccessTools.Method(typeof(YAPYAP.PawnCamera), "UpdateTargets")
                    .Invoke(controller, new object[] { rotation });
                Transform camTransform = AccessTools.Field(typeof(YAPYAP.PawnCamera), "camTransform")
                    ?.GetValue(controller) as Transform;
                Transform followTarget = AccessTools.Field(typeof(YAPYAP.PawnCamera), "cameraFollowTarget")
                    ?.GetValue(controller) as Transform;
                if (followTarget != null)
                {
                    if (previous.FollowPosition.HasValue)
                        followTarget.position = exitPoint +
                            (turn * (previous.FollowPosition.Value - entryPoint));
                    else if (camTransform != null) followTarget.position = camTransform.position;
                }
                AccessTools.Field(typeof(YAPYAP.PawnCamera), "positionVelocity")
                    ?.SetValue(controller, turn * previous.FollowVelocity);
            }
            // Cinemachine is told that the follow target jumped by after − before and that its
            // previous state is invalid, then forced to the new pose, so it does not smooth across
            // the jump.
            if (manager.cinemachineCam != null)
            {
                if (manager.cinemachineCam.Follow != null)
                    manager.cinemachineCam.OnTargetObjectWarped(
                        manager.cinemachineCam.Follow,
                        after - before);
                manager.cinemachineCam.PreviousStateIsValid = false;
                manager.cinemachineCam.ForceCameraPosition(position, rotation);
            }
            PortalCameraContinuity.Warp(manager.cinemachineCam, rotation,
                LocalGravitySystem.IsInverted(pawn) ? Vector3.down : Vector3.up);
            // The camera transform itself is set last, so this frame already shows the exit side.
            camera.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Client prediction for the local player over every view with a live partner; at most one
        /// opening is passed per call, and the method returns right after it.
        /// </summary>
        private static void PredictLocal(double now, Camera viewer = null)
        {
            YAPYAP.Pawn pawn = YAPYAP.Pawn.LocalInstance;
            if (pawn == null || pawn.Rigidbody == null) return;
            bool allowed = CanTraverse(pawn.Rigidbody, out YAPYAP.Pawn _, out YAPYAP.NpcBehaviour _);
            foreach (PortalView view in Views.Values.ToArray())
            {
                if (view == null || !Views.TryGetValue(view.Owner + ":" + (1 - view.Side), out PortalView other)
                    || other == null) continue;
                EndPoint from = view.Endpoint(), to = other.Endpoint();
                if (from.Until <= now || to.Until <= now) continue;
                Rigidbody body = pawn.Rigidbody;
                // fits is the current fit; when the player may traverse, PrepareOpening also
                // leases walls off ahead of the crossing.
                bool fits = allowed ? PrepareOpening(body, null, from, now) :
                    Fits(body, from, out _);
                Vector3 position = LocalReference(body, pawn, from, viewer);
                Vector3 local = Quaternion.Inverse(from.Frame) * (position - from.Point);
                // Entry diagnostics cover points from 0.2 m behind to 1.5 m in front of the plane
                // and inside the radius, rate-limited by EntryDue.
                if (local.z > -.2f && local.z < 1.5f &&
                    local.x * local.x + local.y * local.y < from.Radius * from.Radius &&
                    PortalDiagnostics.EntryDue(view.Owner, view.Side, now))
                    PortalDiagnostics.Entry(pawn, from, view.Owner, view.Side, local.z, fits,
                        CollisionLeases.Count(x => x.Root == body && SameOpening(x.Opening, from)));
                ReportEntry(body, pawn, null, from, view.Owner, view.Side, now, allowed, fits);
                if (!allowed || !fits || viewer == null) continue;
                string key = view.Owner + ":" + view.Side;
                if (!LocalHistory.TryGetValue(key, out Dictionary<Rigidbody, Vector3> history))
                {
                    history = new Dictionary<Rigidbody, Vector3>();
                    LocalHistory[key] = history;
                }
                // Uses the same extrapolated fallback as Traverse when no previous sample exists.
                Vector3 previous = history.TryGetValue(body, out Vector3 sample) ? sample :
                    position - body.linearVelocity * Time.fixedDeltaTime;
                history[body] = position;
                Vector3 localPrevious = Quaternion.Inverse(from.Frame) * (previous - from.Point);
                if (!PortalRules.Crosses(localPrevious.x, localPrevious.y, localPrevious.z,
                        local.x, local.y, local.z, from.Radius * .97f)) continue;
                // Wraps to 1 after int.MaxValue, so the number sent is always positive; the
                // prediction is kept for five seconds.
                passSequence = passSequence == int.MaxValue ? 1 : passSequence + 1;
                PredictedPasses[(uint)passSequence] = new PredictedPass
                {
                    Owner = view.Owner, Side = view.Side, At = now, Until = now + 5
                };
                // The pass is applied at once. A client then sends a request naming the owner,
                // side and sequence number for the server to confirm or refuse, while on a host
                // the broadcast from Transfer already publishes the pass.
                Transfer(body, pawn, null, from, to, now, view.Owner, view.Side);
                if (!NetworkServer.active)
                    NetworkClient.Send(new ReleaseRequest
                    {
                        Action = ReleaseAction.PortalPass,
                        Target = view.Owner,
                        Value = view.Side,
                        Expected = passSequence
                    });
                history.Remove(body);
                return;
            }
        }

        /// <summary>
        /// Server check of a client's predicted pass. A connection gets at most one request per
        /// 0.02 s, and the request needs a positive sequence, a complete pair, a side of 0 or 1,
        /// and a pawn that can traverse.
        /// </summary>
        internal static void RequestPass(NetworkConnectionToClient connection, ReleaseRequest request)
        {
            double now = NetworkTime.time;
            if (PassRequests.TryGetValue(connection.connectionId, out double then) && now - then < .02)
                return;
            PassRequests[connection.connectionId] = now;
            YAPYAP.Pawn pawn = connection.identity.GetComponent<YAPYAP.Pawn>();
            if (request.Expected <= 0 || pawn == null || !Pairs.TryGetValue(request.Target, out Pair p) ||
                p.A == null || p.B == null || request.Value < 0 || request.Value > 1) return;
            Rigidbody body = pawn.Rigidbody;
            if (body == null || !CanTraverse(body, out YAPYAP.Pawn _, out YAPYAP.NpcBehaviour _)) return;
            // Side 0 enters at A and exits at B, side 1 the reverse, and both ends must be
            // unexpired.
            var from = request.Value == 0 ? p.A : p.B;
            EndPoint to = request.Value == 0 ? p.B : p.A;
            Dictionary<Rigidbody, Vector3> history = request.Value == 0 ? p.PreviousA : p.PreviousB;
            if (from.Until <= now || to.Until <= now) return;
            Quaternion inverse = Quaternion.Inverse(from.Frame);
            Vector3 current = ReferencePoint(body, pawn, from);
            Vector3 local = inverse * (current - from.Point);
            Vector3 previous = history.TryGetValue(body, out Vector3 sample) ? sample :
                current - body.linearVelocity * Time.fixedDeltaTime;
            Vector3 localPrevious = inverse * (previous - from.Point);
            // The server re-runs the crossing test with its own sample for this body and also
            // requires a fit.
            bool crosses = PortalRules.Crosses(localPrevious.x, localPrevious.y, localPrevious.z,
                local.x, local.y, local.z,
                from.Radius * .97f) && Fits(body, from, out _);
            // A body that recently passed and already stands on the outward side of the
            // exit confirms the client's prediction.
            if (!crosses && Cooldowns.ContainsKey(body) &&
                (Quaternion.Inverse(to.Frame) * (current - to.Point)).z >= 0 &&
                (current - to.Point).sqrMagnitude < 16)
            {
                // This confirmation needs a live cooldown and a point on or in front of the exit
                // plane within 4 m of it (squared distance under 16). It echoes the body's current
                // server pose with the client's sequence number.
                connection.Send(new ReleaseEvent
                {
                    Kind = ReleaseKind.PortalPair, B = 2, Owner = p.Owner, A = request.Value,
                    Other = (uint)request.Expected,
                    Target = pawn.netId, Position = body.position, Rotation = body.rotation,
                    Velocity = body.linearVelocity, Text = PortalMotion.Encode(body.angularVelocity)
                });
                return;
            }
            // A 180-degree warp may land just inside the other aperture. Treat the
            // landing as late proof of the pass that the server missed, with a
            // cooldown to distinguish actual re-entry from its far exit echo.
            Quaternion reverseTurn = from.Frame * Quaternion.Euler(0, 180, 0) *
                Quaternion.Inverse(to.Frame);
            // reverseTurn maps the exit frame back onto the entry frame, and reverseLocal is the
            // current point carried back through it into the entry's local frame, so a body just
            // past the exit appears just behind the entry.
            Vector3 reverseLocal = inverse * (from.Point +
                reverseTurn * (current - to.Point) - from.Point);
            // Accepted as a late pass when the stored sample was in front of the entry within 1 m,
            // the mapped point crosses the entry inside 97 percent of the radius, and the body is
            // within 4 m of the exit. The cooldown restarts and the sample is dropped.
            if (!crosses && history.ContainsKey(body) && localPrevious.z > 0 && localPrevious.z < 1 &&
                PortalRules.Crosses(localPrevious.x, localPrevious.y, localPrevious.z, reverseLocal.x, reverseLocal.y,
                    reverseLocal.z, from.Radius * .97f) &&
                (current - to.Point).sqrMagnitude < 16)
            {
                Cooldowns[body] = now + Balance.F("Portal", "ReentryDelay");
                connection.Send(new ReleaseEvent
                {
                    Kind = ReleaseKind.PortalPair, B = 2, Owner = p.Owner, A = request.Value,
                    Other = (uint)request.Expected,
                    Target = pawn.netId, Position = body.position, Rotation = body.rotation,
                    Velocity = body.linearVelocity, Text = PortalMotion.Encode(body.angularVelocity)
                });
                history.Remove(body);
                return;
            }
            // Anything else refuses the predicted pass.
            if (!crosses) { connection.Send(new ReleaseEvent { Kind = ReleaseKind.PortalPair, B = 3,
                Owner = p.Owner, A = request.Value, Other = (uint)request.Expected,
                Target = pawn.netId, Position = body.position, Rotation = body.rotation,
                Velocity = body.linearVelocity, Text = PortalMotion.Encode(body.angularVelocity) }); return; }
            // A real crossing is transferred on the server, which broadcasts it, and the client
            // also gets a direct confirmation with its sequence number and the post-pass pose.
            Transfer(body, pawn, null, from, to, now, p.Owner, request.Value);
            connection.Send(new ReleaseEvent { Kind = ReleaseKind.PortalPair, B = 2,
                Owner = p.Owner, A = request.Value, Other = (uint)request.Expected,
                Target = pawn.netId, Position = body.position, Rotation = body.rotation,
                Velocity = body.linearVelocity, Text = PortalMotion.Encode(body.angularVelocity) });
        }

        // Renders the views when the camera update has not done so this frame, and pulls the
        // main camera's near plane in while it stands inside an opening.
        private void LateUpdate()
        {
            // Fallback path: when no camera update has rendered this frame, prediction and
            // rendering run here.
            var manager = YAPYAP.CameraManager.Instance;
            Camera viewer = manager == null ? null : manager.MainCamera;
            bool nearOpening = false;
            bool sliceNear = false;
            // CameraFrame makes rendering happen once per frame, whichever of CameraUpdated or
            // this method runs first.
            if (CameraFrame != Time.frameCount && viewer != null)
            {
                CameraFrame = Time.frameCount;
                PredictLocal(NetworkTime.time, viewer);
                RenderViews(manager.currentCamera);
            }
            // sliceNear marks the camera as within PortalViewSettings.NearDistance of any linked
            // opening; nearOpening marks it as under 0.75 m from an opening's plane and inside its
            // radius.
            if (viewer != null)
                foreach (var pair in LinkedEndpoints())
                    foreach (var e in pair)
                    {
                        if ((viewer.transform.position - e.Point).sqrMagnitude <=
                            PortalViewSettings.NearDistance * PortalViewSettings.NearDistance)
                            sliceNear = true;
                        Vector3 local = Quaternion.Inverse(e.Frame) * (viewer.transform.position - e.Point);
                        if (Mathf.Abs(local.z) < .75f &&
                            local.x * local.x + local.y * local.y < e.Radius * e.Radius)
                        {
                            nearOpening = true;
                            break;
                        }
                    }
            // Slice contacts are refreshed every frame with that near flag.
            PortalSlices.Update(SliceContacts(), sliceNear);
            if (nearOpening && viewer != null)
            {
                // On entering an opening, or when the main camera changes, earlier adjustments are
                // undone and the new camera's near plane and decollider state are saved before
                // being changed.
                if (adjustedCamera != viewer)
                {
                    RestoreView();
                    adjustedCamera = viewer;
                    originalNear = viewer.nearClipPlane;
                    collisionCamera = manager.decollider;
                    originalCollision = collisionCamera != null && collisionCamera.enabled;
                }
                // While inside, the near plane is pulled to at most 0.001 and the manager's
                // decollider is switched off; RestoreView puts both back once the camera leaves.
                viewer.nearClipPlane = Mathf.Min(originalNear, .001f);
                if (collisionCamera != null) collisionCamera.enabled = false;
            }
            else RestoreView();
        }

        // Bodies overlapping an opening within 20 m of the camera, with both ends of their link.
        private static IEnumerable<(Rigidbody, Vector3, Quaternion, Vector3, Quaternion, float)> SliceContacts()
        {
            // For each side within 20 m of the main camera (squared distance 400), bodies
            // overlapping a sphere of radius + 1 m are collected once each and yielded with both
            // endpoints when any of their renderers overlaps the opening disk.
            foreach (EndPoint[] pair in LinkedEndpoints())
                for (int side = 0; side < 2; side++)
                {
                    EndPoint from = pair[side], to = pair[1 - side];
                    Camera viewer = YAPYAP.CameraManager.Instance?.MainCamera;
                    if (viewer == null || (viewer.transform.position - from.Point).sqrMagnitude > 400f)
                        continue;
                    var seen = new HashSet<Rigidbody>();
                    foreach (Collider c in Physics.OverlapSphere(from.Point, from.Radius + 1,
                                 ~0, QueryTriggerInteraction.Ignore))
                    {
                        Rigidbody body = PawnPoseWarp.ActorBody(
                            c.GetComponentInParent<YAPYAP.Pawn>()?.Rigidbody ??
                            c.GetComponentInParent<YAPYAP.NpcBehaviour>()?.Rigidbody ??
                            c.attachedRigidbody);
                        if (body == null || !seen.Add(body) ||
                            !CanTraverse(body, out YAPYAP.Pawn _, out YAPYAP.NpcBehaviour _)) continue;
                        if (PortalSlices.Renderers(body).Any(r => PortalSlices.Overlaps(r, from.Point, from.Frame, from.Radius)))
                            yield return (body, from.Point, from.Frame, to.Point, to.Frame, from.Radius);
                    }
                }
        }

        /// <summary>
        /// Restores the saved near plane and decollider state and forgets both cameras, so a second
        /// call does nothing.
        /// </summary>
        private static void RestoreView()
        {
            if (adjustedCamera != null) adjustedCamera.nearClipPlane = originalNear;
            if (collisionCamera != null) collisionCamera.enabled = originalCollision;
            adjustedCamera = null;
            collisionCamera = null;
        }

        private void Update()
        {
            // Each frame removes expired predictions and views that are destroyed or past Until;
            // once neither server nor client is active, everything is cleared.
            PortalDiagnostics.Frame(Views.Count / 2);
            foreach (KeyValuePair<uint, PredictedPass> old in PredictedPasses.ToArray())
                if (old.Value.Until <= NetworkTime.time) PredictedPasses.Remove(old.Key);
            foreach (var v in Views.ToArray()) if (v.Value == null || v.Value.Until <= NetworkTime.time)
            {
                if (v.Value != null) RemoveView(v.Value);
                Views.Remove(v.Key);
            }
            if (!NetworkServer.active && !NetworkClient.active) Clear();
        }

        internal static void Clear()
        {
            // Removal events for each pair go out before state is wiped. Leases are then restored
            // by expiring them all at double.MaxValue, and every view object is destroyed.
            foreach (uint owner in Pairs.Keys.ToArray()) End(owner);
            PortalDiagnostics.ClearEntries();
            PortalNpcTransit.Clear();
            PortalSlices.Clear();
            PawnPoseWarp.ClearContactShapes();
            PortalCameraContinuity.Clear();
            RestoreView();
            PassRequests.Clear();
            SurfaceSets.Clear();
            Pairs.Clear();
            Cooldowns.Clear();
            LocalHistory.Clear();
            PredictedPasses.Clear();
            passSequence = 0;
            MaintainCollisionLeases(double.MaxValue);
            foreach (PortalView view in Views.Values)
                if (view != null) RemoveView(view);
            Views.Clear();
        }

        /// <summary>
        /// Deactivated first so it stops rendering and its OnDisable runs immediately, since
        /// Destroy takes effect only at the end of the frame.
        /// </summary>
        private static void RemoveView(PortalView view)
        {
            if (view == null) return;
            view.gameObject.SetActive(false);
            Destroy(view.gameObject);
        }

        /// <summary>
        /// Subscribes to Cinemachine's camera update so views render right after the main camera is
        /// placed; OnDisable unsubscribes and clears all state.
        /// </summary>
        private void OnEnable()
        {
            CinemachineCore.CameraUpdatedEvent.AddListener(CameraUpdated);
        }

        // Renders the views right after Cinemachine has placed the main camera.
        private void CameraUpdated(CinemachineBrain brain)
        {
            // Ignores updates during fixed steps and from brains that drive other cameras; setting
            // CameraFrame makes both LateUpdate fallbacks skip this frame.
            if (Time.inFixedTimeStep || brain == null || YAPYAP.CameraManager.Instance == null ||
                brain.OutputCamera != YAPYAP.CameraManager.Instance.MainCamera) return;
            CameraFrame = Time.frameCount;
            Camera current = YAPYAP.CameraManager.Instance.currentCamera;
            if (current == null) return;
            PredictLocal(NetworkTime.time, brain.OutputCamera);
            RenderViews(current);
        }

        /// <summary>
        /// The resolution is chosen from how many views this camera can see and applied to those
        /// views. All views then render in descending Priority, so under the per-frame budget the
        /// highest-priority ones go first.
        /// </summary>
        private static void RenderViews(Camera viewer)
        {
            if (viewer == null) return;
            bool near = Views.Values.Any(v => v != null &&
                (v.transform.position - viewer.transform.position).sqrMagnitude <=
                PortalViewSettings.NearDistance * PortalViewSettings.NearDistance);
            PortalSlices.Update(SliceContacts(), near);
            PortalView[] visible = Views.Values.Where(v => v != null && v.IsVisible(viewer)).ToArray();
            int resolution = PortalViewSettings.ResolutionForViews(visible.Length);
            foreach (PortalView view in visible)
                view.EnsureResolution(resolution);
            foreach (PortalView view in Views.Values.Where(v => v != null)
                         .OrderByDescending(v => v.Priority(viewer)).ToArray())
                view.RenderView(viewer);
        }

        private void OnDisable()
        {
            CinemachineCore.CameraUpdatedEvent.RemoveListener(CameraUpdated);
            Clear();
        }

        /// <summary>
        /// One side of a link as drawn locally: a disk showing what a hidden camera sees through
        /// the partner opening, rendered into the view's own texture. Execution order 10000 runs
        /// its LateUpdate after PortalSystem's.
        /// </summary>
        [DefaultExecutionOrder(10000)]
        internal sealed class PortalView : MonoBehaviour
        {
            internal uint Owner;
            internal int Side;
            internal double Until;
            private Camera camera;
            private Mesh mesh;
            private Material material;
            private RenderTexture texture;
            private MeshRenderer surface;
            private float windowRadius;
            private Collider wall;
            private IDisposable bodyVisibility;
            /// <summary>
            /// lastRenderTime drives refresh and priority, resolutionChangedAt delays upgrades, and
            /// renderedFrame prevents a second render in the same frame.
            /// </summary>
            private float lastRenderTime = float.NegativeInfinity;
            private float resolutionChangedAt = float.NegativeInfinity;
            private bool warned;
            private bool configured;
            private bool textureReady;
            private int renderedFrame = -1;
            private YAPYAP.CullingManager culling;
            /// <summary>
            /// On the server, the matching Pair end itself is returned when the transform matches
            /// it within 1 mm and 0.01 degrees; otherwise a fresh endpoint is built from the
            /// transform.
            /// </summary>
            internal EndPoint Endpoint()
            {
                Pair pair;
                if (NetworkServer.active && PortalSystem.Pairs.TryGetValue(Owner, out pair))
                {
                    EndPoint exact = Side == 0 ? pair.A : pair.B;
                    if (exact != null && (exact.Point - transform.position).sqrMagnitude < .000001f &&
                        Quaternion.Angle(exact.Frame, transform.rotation) < .01f)
                        return exact;
                }
                // The wall is looked up again only when it is missing or disabled.
                if (wall == null || !wall.enabled)
                    wall = PortalSystem.FindPlacementSurface(transform.position, transform.rotation);
                // windowRadius is 97 percent of the placed radius, so dividing by 0.97 recovers
                // it; 1 m becomes 0.97 and back to 1 m.
                return new EndPoint
                {
                    Point = transform.position, Frame = transform.rotation,
                    Radius = windowRadius / .97f, Until = Until, Surface = wall
                };
            }

            /// <summary>
            /// Builds the window disk at 97 percent of the radius with 48 segments, a double-sided
            /// material showing a render texture cleared to black, and a disabled camera that
            /// RenderView drives by hand.
            /// </summary>
            internal void Build(float radius)
            {
                windowRadius = radius * .97f;
                var g = new GameObject("PortalWindow");
                g.layer = gameObject.layer;
                g.transform.SetParent(transform, false);
                g.transform.localPosition = Vector3.zero;
                mesh = MagicGeometry.Disk(radius * .97f, 48);
                var uv = mesh.uv;
                // U is mirrored, x → 1 − x, which flips the captured image horizontally on the
                // disk.
                for (int i = 0; i < uv.Length; i++) uv[i].x = 1 - uv[i].x;
                mesh.uv = uv;
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                material = new Material(Graphic.defaultGraphicMaterial);
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                // LessEqual depth testing lets nearer geometry hide the window.
                material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.LessEqual);
                surface = g.AddComponent<MeshRenderer>();
                surface.sharedMaterial = material;
                surface.shadowCastingMode = ShadowCastingMode.Off;
                surface.receiveShadows = false;
                // The texture starts at PortalViewSettings.Resolution with a 24-bit depth buffer
                // and no multisampling; EnsureResolution resizes it later.
                texture = new RenderTexture(PortalViewSettings.Resolution, PortalViewSettings.Resolution, 24)
                { name = "RealityPortalView", antiAliasing = 1 };
                texture.Create();
                // Clear the new texture to black.
                var previous = RenderTexture.active;
                try { RenderTexture.active = texture; GL.Clear(true, true, Color.black); }
                finally { RenderTexture.active = previous; }
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                material.mainTexture = texture;
                var cameraObject = new GameObject("PortalCamera");
                cameraObject.transform.SetParent(transform, false);
                // The camera stays disabled, so it renders only when RenderView requests it.
                camera = cameraObject.AddComponent<Camera>();
                camera.enabled = false;
                // Keep postprocessing and extra buffers off.
                var cameraData = cameraObject.AddComponent<UniversalAdditionalCameraData>();
                cameraData.renderType = CameraRenderType.Base;
                cameraData.renderPostProcessing = false;
                cameraData.requiresColorTexture = false;
                cameraData.requiresDepthTexture = false;
            }

            /// <summary>
            /// Visible only with a partner, a surface layer the viewer can draw, a viewer within 40
            /// m and on the front side, and bounds inside the viewer's frustum.
            /// </summary>
            internal bool IsVisible(Camera viewer)
            {
                if (viewer == null || surface == null) return false;
                if (!PortalSystem.Views.TryGetValue(Owner + ":" + (1 - Side), out PortalView partner) ||
                    partner == null || VisibleLayer(viewer.cullingMask, surface.gameObject.layer) < 0)
                    return false;
                if ((viewer.transform.position - transform.position).sqrMagnitude > 40 * 40) return false;
                // A window is only seen from its front side.
                if (Vector3.Dot(transform.forward, viewer.transform.position - transform.position) <= .0001f)
                    return false;
                return GeometryUtility.TestPlanesAABB(
                    GeometryUtility.CalculateFrustumPlanes(viewer), surface.bounds);
            }

            /// <summary>
            /// Downgrades apply at once, while upgrades wait until 0.5 s after the last change; a
            /// change at 10.0 s, for example, blocks a larger size until 10.5 s. The surface stays
            /// hidden until a render completes at the new size.
            /// </summary>
            internal void EnsureResolution(int resolution)
            {
                if (texture == null || texture.width == resolution) return;
                // Upgrades wait half a second after the last change.
                if (resolution > texture.width && Time.unscaledTime - resolutionChangedAt < .5f) return;
                camera.targetTexture = null;
                texture.Release();
                texture.width = texture.height = resolution;
                texture.Create();
                surface.enabled = textureReady = false;
                lastRenderTime = float.NegativeInfinity; // Force a fresh sample at this tier.
                resolutionChangedAt = Time.unscaledTime;
            }

            /// <summary>
            /// Priority is computed by PortalViewSettings from the current time, the last render
            /// time and the squared distance to the viewer.
            /// </summary>
            internal float Priority(Camera viewer) => PortalViewSettings.Priority(
                Time.unscaledTime, lastRenderTime, (viewer.transform.position - transform.position).sqrMagnitude);

            // Fallback when no camera update has rendered the views this frame.
            private void LateUpdate()
            {
                // Renders only when no camera update rendered views this frame, using the current
                // camera or, without a manager, Camera.main.
                if (PortalSystem.CameraFrame == Time.frameCount) return;
                Camera viewer = YAPYAP.CameraManager.Instance != null ?
                    YAPYAP.CameraManager.Instance.currentCamera : Camera.main;
                RenderView(viewer);
            }

            internal void RenderView(Camera viewer)
            {
                // Runs at most once per frame per view. The surface is moved to a layer the viewer
                // draws, and shown only while visible with a ready texture.
                if (viewer == null || camera == null || surface == null || renderedFrame == Time.frameCount) return;
                PortalSystem.PortalView partner;
                PortalSystem.Views.TryGetValue(Owner + ":" + (1 - Side), out partner);
                int displayLayer = VisibleLayer(viewer.cullingMask, surface.gameObject.layer);
                if (displayLayer >= 0) surface.gameObject.layer = displayLayer;
                bool visible = IsVisible(viewer);
                surface.enabled = visible && textureReady;
                if (!visible)
                {
                    camera.enabled = false;
                    SetCulling(false);
                    return;
                }
                float squaredDistance = (viewer.transform.position - transform.position).sqrMagnitude;
                // ShouldRefresh decides from the time since the last render and the squared
                // distance whether this view renders now.
                if (!PortalViewSettings.ShouldRefresh(Time.unscaledTime, lastRenderTime, squaredDistance)) return;
                // The capture camera stands where the viewer would be after passing through this
                // window, using the same turn as Transfer, and faces straight out along the
                // partner's rotation.
                Quaternion turn = partner.transform.rotation * Quaternion.Euler(0, 180, 0) *
                    Quaternion.Inverse(transform.rotation);
                camera.CopyFrom(viewer);
                camera.enabled = false;
                camera.cullingMask = viewer.cullingMask;
                camera.transform.SetPositionAndRotation(
                    partner.transform.position + turn * (viewer.transform.position - transform.position),
                    partner.transform.rotation);
                camera.useOcclusionCulling = false;
                camera.targetTexture = texture;
                camera.nearClipPlane = .001f;
                camera.backgroundColor = new Color(viewer.backgroundColor.r, viewer.backgroundColor.g,
                    viewer.backgroundColor.b, 1f);
                // Skybox and depth-only clears become an opaque solid clear in the viewer's
                // background colour.
                if (camera.clearFlags == CameraClearFlags.Skybox ||
                    camera.clearFlags == CameraClearFlags.Depth) camera.clearFlags = CameraClearFlags.SolidColor;
                var source = viewer.GetComponent<UniversalAdditionalCameraData>();
                var data = camera.GetComponent<UniversalAdditionalCameraData>();
                // The viewer's URP renderer index is read through reflection and copied, so the
                // capture uses the same renderer.
                FieldInfo rendererIndex = AccessTools.Field(typeof(UniversalAdditionalCameraData), "m_RendererIndex");
                if (source != null && rendererIndex != null)
                    data.SetRenderer((int)rendererIndex.GetValue(source));
                // A projection through the partner aperture is built from the camera's position in
                // the partner frame and the window radius, and a failure hides the surface. The
                // near plane is set to the camera's distance behind the partner plane plus 1 mm.
                Vector3 localViewer = partner.transform.InverseTransformPoint(camera.transform.position);
                // Project through the partner's aperture.
                if (!PortalProjection.TryBuild(localViewer.x, localViewer.y, -localViewer.z,
                        windowRadius, viewer.farClipPlane, out Matrix4x4 projection))
                {
                    surface.enabled = false;
                    SetCulling(false);
                    return;
                }
                camera.nearClipPlane = -localViewer.z + .001f;
                camera.projectionMatrix = projection;
                camera.ResetCullingMatrix();
                // The first render of a frame resets the shared counters; a render the budget
                // refuses leaves the previous texture on display.
                if (PortalSystem.RenderFrame != Time.frameCount)
                {
                    PortalSystem.RenderFrame = Time.frameCount;
                    PortalSystem.Rendered = PortalSystem.RenderedPixels = 0;
                }
                int pixels = texture.width * texture.height;
                if (!PortalViewSettings.BudgetAllows(PortalSystem.Rendered, PortalSystem.RenderedPixels,
                        pixels))
                {
                    camera.enabled = false;
                    return;
                }
                PortalSystem.Rendered++;
                PortalSystem.RenderedPixels += pixels;
                renderedFrame = Time.frameCount;
                lastRenderTime = Time.unscaledTime;
                // The camera is registered with the culling manager and refreshed before capture.
                SetCulling(true);
                PortalCulling.Refresh(culling, camera);
                var request = new UniversalRenderPipeline.SingleCameraRequest
                {
                    destination = texture
                };
                long started = PortalDiagnostics.Begin();
                try
                {
                    // There are three paths. Without a scriptable pipeline the camera renders
                    // directly; with support for a single-camera request, the request renders into
                    // the texture; otherwise the camera is enabled, and BeginCamera and
                    // RenderedCamera handle hiding and readiness around the pipeline's own render.
                    if (GraphicsSettings.currentRenderPipeline == null)
                    {
                        HideWindows();
                        try { ShowBody(); camera.Render(); textureReady = true; surface.enabled = true; }
                        finally { RestoreBody(); RestoreWindows(); }
                    }
                    else if (RenderPipeline.SupportsRenderRequest(camera, request))
                    {
                        HideWindows();
                        try
                        {
                            ShowBody();
                            RenderPipeline.SubmitRenderRequest(camera, request);
                            textureReady = true; surface.enabled = true;
                        }
                        finally { RestoreBody(); RestoreWindows(); }
                    }
                    else
                    {
                        camera.enabled = true; // Let the pipeline render this camera itself.
                        if (!warned)
                        { warned = true; Plugin.Log.LogWarning(
                            "Portal renderer uses a dedicated URP base camera; SingleCameraRequest unsupported by this renderer."); }
                    }
                    // The configuration is logged once per view.
                    if (!configured)
                    {
                        configured = true;
                        Plugin.Log.LogInfo("Portal view configured: shader=" + material.shader.name +
                            ", layer=" + surface.gameObject.layer + ", mask=" + viewer.cullingMask +
                            ", apertureProjection=true, renderer=" + data.scriptableRenderer?.GetType().Name);
                    }
                }
                catch (Exception exception)
                {
                    // Never leave a hidden window or body state behind.
                    RestoreBody();
                    // Hidden windows and body visibility are restored and the window is hidden;
                    // the error is logged at most once per view, sharing the flag with the
                    // unsupported-request warning.
                    RestoreWindows();
                    if (!warned)
                    {
                        warned = true;
                        Plugin.Log.LogError("Portal render failed: " + exception);
                    }
                    surface.enabled = false;
                }
                finally { PortalDiagnostics.End(started, 0); }
            }

            // Registers the portal camera with the culling manager only while it renders.
            private void SetCulling(bool visible)
            {
                // Unregisters when not rendering or when the culling manager instance has changed,
                // then registers with the current manager while rendering.
                YAPYAP.CullingManager desired = YAPYAP.CullingManager.Instance;
                if (culling != null && (!visible || culling != desired))
                {
                    culling.RemoveCamera(camera);
                    culling = null;
                }
                if (visible && desired != null && culling == null)
                {
                    desired.AddCamera(camera);
                    culling = desired;
                }
            }

            /// <summary>
            /// Keeps the current layer if the mask includes it, else picks the lowest layer in the
            /// mask, or −1 for an empty mask; mask 0b1000 with layer 0, for example, gives 3.
            /// </summary>
            internal static int VisibleLayer(int mask, int current)
            {
                if (current >= 0 && current < 32 && (mask & (1 << current)) != 0) return current;
                for (int layer = 0; layer < 32; layer++)
                    if ((mask & (1 << layer)) != 0) return layer;
                return -1;
            }
            /// <summary>
            /// Saved forceRenderingOff states of every window hidden for one capture.
            /// </summary>
            private readonly Dictionary<MeshRenderer, bool> hiddenWindows = new Dictionary<MeshRenderer, bool>();

            // Every portal window disappears from a portal camera's capture.
            private void HideWindows()
            {
                // A non-empty map means the windows are already hidden, so a nested call does not
                // record the forced-off state as the original.
                if (hiddenWindows.Count > 0) return;
                foreach (PortalView other in PortalSystem.Views.Values)
                    if (other != null && other.surface != null)
                    {
                        hiddenWindows[other.surface] = other.surface.forceRenderingOff;
                        other.surface.forceRenderingOff = true;
                    }
            }

            /// <summary>
            /// Puts each saved state back, skipping destroyed renderers, and empties the map so the
            /// next HideWindows saves fresh states.
            /// </summary>
            private void RestoreWindows()
            {
                foreach (KeyValuePair<MeshRenderer, bool> saved in hiddenWindows)
                    if (saved.Key != null) saved.Key.forceRenderingOff = saved.Value;
                hiddenWindows.Clear();
            }

            private void ShowBody()
            {
                // PortalCameraVisibility returns a handle whose disposal undoes its change; only
                // one handle is held at a time.
                if (bodyVisibility == null)
                    bodyVisibility = PortalSlices.PortalCameraVisibility(camera);
            }

            private void RestoreBody()
            {
                bodyVisibility?.Dispose();
                bodyVisibility = null;
            }

            /// <summary>
            /// For the pipeline fallback, hides windows and shows the body when the pipeline starts
            /// this camera; if showing fails, both are restored before the exception is rethrown.
            /// </summary>
            private void BeginCamera(ScriptableRenderContext context, Camera rendered)
            {
                if (rendered == camera)
                {
                    HideWindows();
                    try { ShowBody(); } catch { RestoreBody(); RestoreWindows(); throw; }
                }
            }

            /// <summary>
            /// After the pipeline renders this camera, restores state, marks the texture ready,
            /// shows the surface and disables the camera until the next request.
            /// </summary>
            private void RenderedCamera(ScriptableRenderContext context, Camera rendered)
            {
                if (rendered == camera)
                {
                    RestoreBody();
                    RestoreWindows();
                    textureReady = true;
                    if (surface != null) surface.enabled = true;
                    camera.enabled = false;
                }
            }

            private void OnEnable()
            {
                RenderPipelineManager.beginCameraRendering += BeginCamera;
                RenderPipelineManager.endCameraRendering += RenderedCamera;
            }

            /// <summary>
            /// Unsubscribes and undoes any hidden state, culling registration, enabled surface and
            /// enabled camera.
            /// </summary>
            private void OnDisable()
            {
                RenderPipelineManager.beginCameraRendering -= BeginCamera;
                RenderPipelineManager.endCameraRendering -= RenderedCamera;
                RestoreBody();
                RestoreWindows();
                SetCulling(false);
                if (surface != null) surface.enabled = false;
                if (camera != null) camera.enabled = false;
            }

            /// <summary>
            /// Frees the camera object, render texture, material and mesh this view created.
            /// </summary>
            private void OnDestroy()
            {
                RestoreBody();
                RestoreWindows();
                SetCulling(false);
                if (camera != null) Destroy(camera.gameObject);
                if (texture != null) { texture.Release(); Destroy(texture); }
                if (material != null) Destroy(material);
                if (mesh != null) Destroy(mesh);
            }
        }
    }
}
