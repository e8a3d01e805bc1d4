/*
 * Keeps one return point per pawn that a grounded pawn can set and that pulls the pawn back there,
 * including in place of dying. Create stores the pawn's position and rotation under its netId and
 * broadcasts it. On the server, the Harmony prefixes from Install catch health dropping to zero
 * and kill calls, then call Recall, which uses up the anchor, teleports the pawn back and
 * broadcasts both the removal and the move. Receive copies anchors and their ring visuals on each
 * peer. Update expires anchors by time, and on the server also when the pawn is gone or extracted.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using YAPYAP;
using NetworkIdentity = Mirror.NetworkIdentity;
using NetworkServer = Mirror.NetworkServer;

namespace YAPYAPExpanded
{
    internal sealed class AnchorSystem : MonoBehaviour
    {
        /// <summary>
        /// Anchor data keyed by pawn netId, with Until as an absolute NetworkTime value. An entry
        /// stays after it expires until Update sweeps it.
        /// </summary>
        private static readonly Dictionary<uint, ReleaseEvent> Anchors = new Dictionary<uint, ReleaseEvent>();
        /// <summary>
        /// Ring objects made by Receive, at most one per owner.
        /// </summary>
        private static readonly Dictionary<uint, GameObject> Visuals = new Dictionary<uint, GameObject>();
        internal static void Install(HarmonyLib.Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(YAPYAP.PawnHurtbox), "SvSetHealth"), new HarmonyMethod(typeof(AnchorSystem), nameof(PreventHealthDeath)));
            h.Patch(AccessTools.Method(typeof(YAPYAP.PawnHurtbox), "SvDoKill"), new HarmonyMethod(typeof(AnchorSystem), nameof(PreventKill)));
        }
        /// <summary>
        /// Active needs an entry and a time before Until, so an expired entry that Update has not
        /// yet swept counts as inactive. Remaining is clamped at zero: with Until 105 and time 107
        /// it returns 0.
        /// </summary>
        internal static bool Active(uint id) { ReleaseEvent e; return Anchors.TryGetValue(id, out e) && NetworkTime.time < e.Until; }
        internal static double Remaining(uint id) { ReleaseEvent e; return Anchors.TryGetValue(id, out e) ? Math.Max(0, e.Until - NetworkTime.time) : 0; }
        internal static bool Create(Pawn pawn, float duration)
        {
            // Refuses a second active anchor, and refuses polymorphed pawns, pawns under inverted
            // gravity and pawns that are not grounded.
            if (Active(pawn.netId) || pawn.IsPolymorphed || LocalGravitySystem.IsInverted(pawn) || !pawn.Blackboard.IsGrounded) return false;
            Vector3 up = LocalGravitySystem.Up(pawn); Vector3 origin = pawn.Rigidbody.position;
            // Casts 2 m along local down, starting 0.25 m above the pawn's origin, sorts hits
            // nearest first and drops the pawn's own colliders.
            var hits = Physics.RaycastAll(origin + up * 0.25f, -up, 2f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).Where(h => h.collider.GetComponentInParent<Pawn>() != pawn).ToArray();
            // The nearest surface must not belong to another pawn or an NPC, so an anchor cannot
            // be set while standing on one.
            if (hits.Length == 0 || hits[0].collider.GetComponentInParent<Pawn>() != null || hits[0].collider.GetComponentInParent<NpcBehaviour>() != null) return false;
            // Until is absolute: at time 100 with duration 30 it becomes 130.
            ReleaseEvent e = new ReleaseEvent { Kind = 3, Owner = pawn.netId, Position = origin, Rotation = pawn.Rigidbody.rotation, Until = NetworkTime.time + duration };
            Anchors[pawn.netId] = e; ReleaseNetwork.Send(e);
            return true;
        }
        private static bool PreventHealthDeath(YAPYAP.PawnHurtbox __instance, ref int __0)
        {
            // Only on the server, and only for zero or negative health. If a recall succeeds, the
            // health argument becomes 1 and the original method still runs.
            if (NetworkServer.active && __0 <= 0 && Recall(__instance.GetComponent<Pawn>(), true)) __0 = 1;
            return true;
        }
        /// <summary>
        /// Returning false skips the original kill. Clients, and pawns without an active anchor,
        /// let it run.
        /// </summary>
        private static bool PreventKill(YAPYAP.PawnHurtbox __instance) { return !NetworkServer.active || !Recall(__instance.GetComponent<Pawn>(), true); }
        internal static bool Recall(Pawn pawn, bool rescue)
        {
            if (pawn == null || !Active(pawn.netId)) return false;
            // The anchor is copied before End removes and broadcasts it, so the anchor is used up
            // by this single rescue.
            ReleaseEvent anchor = Anchors[pawn.netId]; End(pawn.netId);
            TransformationSystem.EndPlayer(pawn); LocalGravitySystem.ReleasePawn(pawn);
            pawn.SvTeleport(anchor.Position, false, false); pawn.Rigidbody.rotation = anchor.Rotation; pawn.Rigidbody.linearVelocity = Vector3.zero;
            // Health 1 is above zero, so this call passes through PreventHealthDeath without
            // another recall.
            if (rescue) pawn.Hurtbox.SvSetHealth(1);
            ReleaseNetwork.Send(new ReleaseEvent { Kind = 4, B = 2, Target = pawn.netId, Position = anchor.Position, Rotation = anchor.Rotation, Velocity = Vector3.zero });
            return true;
        }
        private static void End(uint id) { Anchors.Remove(id); ReleaseNetwork.Send(new ReleaseEvent { Kind = 3, Owner = id, B = 1 }); }
        /// <summary>
        /// Re-broadcasts every stored anchor, including expired ones that have not been swept.
        /// </summary>
        internal static void Snapshot() { foreach (ReleaseEvent a in Anchors.Values) ReleaseNetwork.Send(a); }
        internal static void Receive(ReleaseEvent m)
        {
            // B of 1 means removal: the data is dropped and any ring is destroyed.
            if (m.B == 1) { Anchors.Remove(m.Owner); GameObject v; if (Visuals.TryGetValue(m.Owner, out v) && v != null) Destroy(v); Visuals.Remove(m.Owner); return; }
            // A repeated event updates the data but keeps the existing ring, so no duplicate is
            // made and the ring is not moved.
            Anchors[m.Owner] = m; if (Visuals.ContainsKey(m.Owner)) return;
            Visuals[m.Owner] = MagicGeometry.Ring("RealityAnchor", m.Position, Quaternion.LookRotation(m.Rotation * Vector3.up), new Color(0.5f, 0.3f, 1f), 0.5f, 32);
        }
        private void Update()
        {
            // Iterates over a copy, because End and Receive remove entries during the loop.
            foreach (KeyValuePair<uint, ReleaseEvent> a in Anchors.ToArray())
            {
                NetworkIdentity id;
                // Clients expire anchors only by time. The server also ends them when the netId is
                // no longer spawned, has no Pawn, or the pawn is extracted.
                bool expired = NetworkTime.time >= a.Value.Until || (NetworkServer.active && (!NetworkServer.spawned.TryGetValue(a.Key, out id) || id.GetComponent<Pawn>() == null || id.GetComponent<Pawn>().IsExtracted));
                // The server broadcasts the removal through End. A client removes locally by
                // passing itself a removal event.
                if (expired) { if (NetworkServer.active) End(a.Key); else Receive(new ReleaseEvent { Owner = a.Key, B = 1 }); }
            }
            if (!NetworkServer.active && !Mirror.NetworkClient.active) Clear();
        }
        /// <summary>
        /// On the server, each anchor's removal is broadcast before the local state is wiped.
        /// </summary>
        internal static void Clear() { if (NetworkServer.active) foreach (uint id in Anchors.Keys.ToArray()) End(id); Anchors.Clear(); foreach (GameObject v in Visuals.Values) if (v != null) Destroy(v); Visuals.Clear(); }
        private void OnDisable() { Clear(); }
    }
}
