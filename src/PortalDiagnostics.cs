/*
 * Writes optional portal logs through the plugin logger, controlled by two config switches read
 * once in Install. AttemptDue and EntryDue throttle per key using the caller's clock and return
 * whether the matching detailed log should be written now. Placement and Pass log only when
 * telemetry is on. Begin and End bracket each capture so its CPU time and nested count add up.
 * Frame gathers frame intervals and writes a summary every ten seconds. ClearEntries resets the
 * throttles and the attempt cap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

// Optional portal logging: entry attempts, entries, passes, placement
// rejections and render/capture cost, switched in config.
internal static class PortalDiagnostics
{
    private static bool enabled, attemptsEnabled;
    private static int attempts;
    /// <summary>
    /// Frame-interval samples in milliseconds for the current report window, capped at 4096.
    /// </summary>
    private static readonly List<float> frames = new List<float>(4096);
    /// <summary>
    /// Last log time for each (pair owner, side), used to space entry logs at least 10 s apart.
    /// </summary>
    private static readonly Dictionary<(uint, int), double> entries = new Dictionary<(uint, int), double>();
    /// <summary>
    /// Last log time for each (pair owner, side, body), used to space attempt logs at least 15 s
    /// apart.
    /// </summary>
    private static readonly Dictionary<(uint, int, int), double> attempted = new Dictionary<(uint, int, int), double>();
    private static double nextReport, captureMilliseconds;
    private static int primary, nested;

    internal static bool AttemptDue(uint owner, int side, int body, double now)
    {
        // No more than 32 attempts pass between calls to ClearEntries, even when many keys are
        // new.
        if (!attemptsEnabled || attempts >= 32) return false;
        var key = (owner, side, body);
        // For one key logged at now = 100, a call at 110 is refused because 10 < 15, while a call
        // at 116 passes and moves the stamp to 116.
        if (attempted.TryGetValue(key, out var last) && now - last < 15d) return false;
        attempted[key] = now;
        attempts++;
        return true;
    }

    internal static void Attempt(Rigidbody body, Pawn pawn, NpcBehaviour npc, PortalSystem.EndPoint end, uint owner,
        int side, bool allowed, bool fits, float depth, Collider[] walls, Collider[] shapes, int leases)
    {
        var prop = body.GetComponentInParent<NetworkPuppetProp>();
        // For a pawn the depth reference is the eye (LookOrigin), unless BodyReference, given the
        // portal normal's vertical part, picks the body. Non-pawns always use the centre of mass.
        // referenceDepth is the signed distance along the portal's forward axis.
        var reference = pawn != null && !PortalRules.BodyReference((end.Frame * Vector3.forward).y)
            ? pawn.LookOrigin : body.worldCenterOfMass;
        Plugin.Log.LogInfo("[PortalAttempt] pair=" + owner + " side=" + side +
            " scene=" + body.gameObject.scene.name + " body=" + body.name +
            " player=" + (pawn != null) + " npc=" + (npc != null) + " allowed=" + allowed +
            " fits=" + fits + " kinematic=" + body.isKinematic + " propState=" +
            (prop == null ? "none" : prop.CurrentState.state.ToString()) +
            " shop=" + (prop != null && prop.IsShopItem) + " comDepth=" + depth +
            " referenceDepth=" + Vector3.Dot(reference - end.Point, end.Frame * Vector3.forward) +
            " referenceMode=" + (pawn == null || PortalRules.BodyReference((end.Frame * Vector3.forward).y) ? "body" : "eye") +
            " radius=" + end.Radius + " backing=" + Balance.F("Portal", "OpeningBackingDepth") +
            " walls=" + walls.Length + " leases=" + leases +
            " surface=" + (end.Surface == null ? "missing" : end.Surface.name) +
            " velocity=" + body.linearVelocity);
        // Logs at most 12 walls and 16 shapes. For each wall, it reports how many of the body's
        // eligible shapes have collision with that wall ignored, as ignored/pairs.
        for (var i = 0; i < Math.Min(walls.Length, 12); i++)
        {
            var wall = walls[i];
            var ignored = 0;
            var pairs = 0;
            foreach (var shape in shapes)
            {
                // Null, disabled and trigger shapes, and shapes with no attached rigidbody, are
                // left out of both counts.
                if (shape == null || !shape.enabled || shape.isTrigger || shape.attachedRigidbody == null) continue;
                pairs++;
                if (wall != null && Physics.GetIgnoreCollision(shape, wall)) ignored++;
            }
            Plugin.Log.LogInfo("[PortalAttemptWall] name=" + wall?.name + " type=" + wall?.GetType().Name +
                " enabled=" + (wall != null && wall.enabled) + " ignored=" + ignored + "/" + pairs +
                " bounds=" + wall?.bounds);
        }
        for (var i = 0; i < Math.Min(shapes.Length, 16); i++)
        {
            var shape = shapes[i];
            if (shape == null) continue;
            var capsule = shape as CapsuleCollider;
            Plugin.Log.LogInfo("[PortalAttemptShape] name=" + shape.name + " type=" + shape.GetType().Name +
                " enabled=" + shape.enabled + " trigger=" + shape.isTrigger + " mainBody=" + (shape.attachedRigidbody == body) +
                " bounds=" + shape.bounds + (capsule == null ? "" : " height=" + capsule.height + " radius=" + capsule.radius +
                    " center=" + capsule.center + " scale=" + capsule.transform.lossyScale));
        }
    }

    internal static void ClearEntries()
    {
        entries.Clear();
        attempted.Clear();
        attempts = 0;
    }

    internal static void Install(ConfigFile config)
    {
        // Both switches are copied into static fields once, so edits take effect only after a
        // restart.
        attemptsEnabled = config.Bind("Diagnostics", "AutomaticPortalEntryReport", true,
            "Record at most 32 nearby linked-portal entry states per scene/session, 15 seconds per body/side: eligibility, physical shapes, backing wall layers and actual ignored collision pairs. No capture timing, spawning or input changes. Helps diagnose dungeon-only blocked entrances. Restart after editing.").Value;
        enabled = config.Bind("Diagnostics", "PortalTelemetry", false,
            "Log 10-second portal frame-interval and CPU capture summaries, primary render counts (lightweight portals: no contact callbacks or recursion). No spawning, cheats or menu. Measurements include scene workload; compare identical runs. GPU duration requires an external GPU profiler. Restart after editing.").Value;
    }

    internal static bool EntryDue(uint owner, int side, double now)
    {
        if (!enabled) return false;
        var key = (owner, side);
        if (entries.TryGetValue(key, out var last) && now - last < 10d) return false;
        // Once 32 keys are held, a new key clears the whole map instead of evicting one key, so
        // every key's 10 s spacing starts over.
        if (entries.Count >= 32 && !entries.ContainsKey(key)) entries.Clear();
        entries[key] = now;
        return true;
    }

    internal static void Entry(Pawn pawn, PortalSystem.EndPoint from, uint owner, int side,
        float eyeDepth, bool fits, int leases)
    {
        if (!enabled) return;
        var opening = from.Surface;
        Plugin.Log.LogInfo("[PortalEntryState] pair=" + owner + " side=" + side +
                           " eyeDepth=" + eyeDepth + " radius=" + from.Radius + " fits=" + fits +
                           " leases=" + leases + " wall=" + (opening == null ? "missing" : opening.name) +
                           " collisionMethod=pairLease body=" + pawn.Rigidbody.position +
                           " velocity=" + pawn.Rigidbody.linearVelocity);
        // Logs each solid contact collider of the pawn and whether its collision with the portal
        // surface is currently ignored.
        foreach (var collider in PawnPoseWarp.ContactColliders(pawn, pawn.Rigidbody))
        {
            if (collider != null && collider.enabled && !collider.isTrigger)
                Plugin.Log.LogInfo("[PortalEntryCollider] " + collider.GetType().Name + " " + collider.name +
                    " bounds=" + collider.bounds + " pairIgnored=" + (opening != null && Physics.GetIgnoreCollision(collider, opening)));
        }
    }

    internal static void Placement(string reason, Collider surface = null)
    {
        if (!enabled) return;
        Plugin.Log.LogInfo("[PortalPlacementRejected] reason=" + reason + " surface=" +
                           (surface == null ? "none" : surface.name) + " identity=" + surface?.GetComponentInParent<NetworkIdentity>()?.name);
    }

    /// <summary>
    /// Zero means "not timing"; End treats it as a no-op, so captures cost nothing while telemetry
    /// is off.
    /// </summary>
    internal static long Begin() => enabled ? Stopwatch.GetTimestamp() : 0;

    internal static void End(long started, int children)
    {
        if (started == 0) return;
        // Timestamp ticks become milliseconds; for example, 25,000 ticks at a Frequency of
        // 10,000,000 give 2.5 ms.
        captureMilliseconds += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        primary++;
        nested += children;
    }

    internal static void Frame(int pairs)
    {
        if (!enabled) return;
        var now = Time.unscaledTimeAsDouble;
        // Once 4096 samples are held, later frames in the window are dropped, but the report still
        // fires on time.
        if (frames.Count < 4096) frames.Add(Time.unscaledDeltaTime * 1000f);
        // The first call only arms the 10 s timer; its sample is kept.
        if (nextReport == 0d) { nextReport = now + 10d; return; }
        if (now < nextReport) return;
        frames.Sort();
        var total = 0d;
        foreach (var frame in frames) total += frame;
        var mean = frames.Count > 0 ? total / frames.Count : 0d;
        // The list is sorted ascending, so with 200 frames the index is (int)(200 × 0.95) = 190,
        // which is the 95th-percentile interval.
        var percentile = frames.Count > 0 ? frames[Math.Min(frames.Count - 1, (int)(frames.Count * 0.95))] : 0f;
        Plugin.Log.LogInfo("[PortalPerformance] pairs=" + pairs + " frames=" + frames.Count +
                           " meanFrameMs=" + mean.ToString("F2", CultureInfo.InvariantCulture) +
                           " p95FrameMs=" + percentile.ToString("F2", CultureInfo.InvariantCulture) +
                           " captureCpuMs=" + captureMilliseconds.ToString("F2", CultureInfo.InvariantCulture) +
                           " primary=" + primary + " nested=" + nested + " collisionMethod=pairLease gcBytes=" + GC.GetTotalMemory(false));
        // Resets all window accumulators; captures recorded between reports add into the next
        // summary.
        frames.Clear();
        captureMilliseconds = 0d;
        primary = nested = 0;
        nextReport = now + 10d;
    }

    internal static void Pass(Rigidbody body, Pawn pawn, NpcBehaviour npc, uint owner, int side)
    {
        // Unlike attempts and entries, passes are not throttled and log on every call while
        // telemetry is on.
        if (enabled) Plugin.Log.LogInfo("[PortalPass] pair=" + owner + " side=" + side +
            " body=" + body.name + " player=" + (pawn != null) + " npc=" + (npc != null) +
            " position=" + body.position + " velocity=" + body.linearVelocity +
            " angular=" + body.angularVelocity);
    }
}
