/*
 * Holds the locally loaded portal rendering settings with the arithmetic that schedules portal
 * camera and slice refreshes, and puts shop purchases at or above a price threshold to a team
 * vote. Install fills the settings once from the config file, and the rate, priority, budget and
 * resolution helpers only read them. On the server the Shop patch turns a qualifying purchase into
 * a ballot and Update closes ballots. End then replays the stored purchase through Shop, while the
 * static approved flag lets that one call pass the patch.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded
{
    // Restart-loaded local refresh/resolution policy and inexpensive single-frame scheduling.
    internal static class PortalViewSettings
    {
        internal static float RimWidth = 1.0f, RimOpacity = 0.9f, RimPulseSeconds = 3.5f;
        internal static bool RimPulse = true;
        internal static int MaximumRenderPixelsPerFrame = 262144, Resolution = 512, UpdatesPerSecond = 20,
            NearUpdatesPerSecond = 30, NearDistance = 4, MaximumViewsPerFrame = 2, MaximumSlicedBodies = 2,
            SliceVertexLimit = 12000,
            SliceUpdatesPerSecond = 20, NearSliceUpdatesPerSecond = 30;
        internal static float ReorientationSeconds = 0.25f;

        /// <summary>
        /// Compares squared distances to avoid a square root. With NearDistance 4 the threshold is
        /// 16, so a view 3 m away (9) gets max(20, 30) = 30 Hz and one 5 m away (25) gets
        /// UpdatesPerSecond. The Max keeps near views from refreshing slower than far ones.
        /// </summary>
        internal static int ViewRate(float squaredDistance) =>
            squaredDistance <= NearDistance * NearDistance ? Math.Max(UpdatesPerSecond, NearUpdatesPerSecond) : UpdatesPerSecond;
        /// <summary>
        /// Multiplies elapsed seconds by the view's rate to score how many intervals it is overdue,
        /// so 0.1 s at 20 Hz scores 2. A view never rendered (last is negative infinity), or a
        /// clock that went backwards, scores infinity.
        /// </summary>
        internal static float Priority(float now, float last, float squaredDistance) =>
            float.IsNegativeInfinity(last) || now < last ? float.PositiveInfinity : (now - last) * ViewRate(squaredDistance);
        /// <summary>
        /// views and pixels count what this frame has already rendered, and nextPixels is the
        /// candidate. The long cast keeps the sum from overflowing. With the default budget two
        /// 256-square views (65536 each) fit, but a second 512-square view does not.
        /// </summary>
        internal static bool BudgetAllows(int views, int pixels, int nextPixels) =>
            views < MaximumViewsPerFrame && nextPixels > 0 &&
            (long)pixels + nextPixels <= MaximumRenderPixelsPerFrame;

        // Deterministic per-display-frame share. Resolution remains at most its selected power-of-two;
        // it halves, down to 256, while the visible views (capped at MaximumViewsPerFrame)
        // would exceed the configured pixel budget.
        internal static int ResolutionForViews(int visible)
        {
            // Zero visible views counts as one, so a single view is still held to the budget.
            int views = Math.Max(1, Math.Min(visible, MaximumViewsPerFrame));
            int value = Resolution;
            while (value > 256 && (long)value * value * views > MaximumRenderPixelsPerFrame) value /= 2;
            return value;
        }

        /// <summary>
        /// A refresh is due once a full interval at the view's rate has passed, such as 0.05 s at
        /// 20 Hz. It is also due whenever now is earlier than last, so a reset clock forces a
        /// refresh.
        /// </summary>
        internal static bool ShouldRefresh(float now, float last, float squaredDistance) =>
            now < last || now - last >= 1f / ViewRate(squaredDistance);

        // Distance-selected cadence for visual body halves. Near openings need visibly timely motion;
        // distant openings retain the responsive configured slice rate.
        internal static int SliceRate(bool near) =>
            near ? Math.Max(SliceUpdatesPerSecond, NearSliceUpdatesPerSecond)
                 : SliceUpdatesPerSecond;

        // Settings are deliberately restart-loaded. They alter local rendering/camera costs only.
        internal static void Install(BepInEx.Configuration.ConfigFile config)
        {
            RimWidth = PortalRimGeometry.Setting(config.Bind("Visuals.Portal", "RimWidth", 1f,
                new BepInEx.Configuration.ConfigDescription("Local decorative rim width multiplier. Expands outward only; portal window, aperture, collision and traversal are unchanged. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 1.8f))).Value, 1f, 0.5f, 1.8f);
            RimOpacity = PortalRimGeometry.Setting(config.Bind("Visuals.Portal", "RimOpacity", 0.9f,
                new BepInEx.Configuration.ConfigDescription("Local purple rim/rune opacity. Zero hides the decoration; the portal window and physics remain active. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f))).Value, 0.9f, 0f, 1f);
            RimPulse = config.Bind("Visuals.Portal", "RimPulse", true,
                "Local subtle rim/rune brightness pulse. Disable for steady decoration. No additional camera, light or particle system. Restart after editing.").Value;
            RimPulseSeconds = PortalRimGeometry.Setting(config.Bind("Visuals.Portal", "RimPulseSeconds", 3.5f,
                new BepInEx.Configuration.ConfigDescription("Seconds per local rim brightness cycle. Only material tint changes; geometry is static. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 12f))).Value, 3.5f, 0.5f, 12f);
            ReorientationSeconds = config.Bind("Visuals.Portal", "ReorientationSeconds", 0.25f,
                new BepInEx.Configuration.ConfigDescription("Local time to settle camera roll after a wall/floor portal transition. Native yaw, pitch, controller sensitivity and inverted gravity are preserved. Set 0 for immediate upright recovery.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f))).Value;
            // A non-finite value falls back to the 0.25 s default.
            if (float.IsNaN(ReorientationSeconds) || float.IsInfinity(ReorientationSeconds)) ReorientationSeconds = .25f;
            // These four values are kept as entries rather than read at once, because the one-time
            // migration below may rewrite them before the static fields copy them.
            var pixelBudget = config.Bind("Visuals.Portal", "MaximumRenderPixelsPerFrame", 262144,
                new BepInEx.Configuration.ConfigDescription("Local total pixels rendered by all portal cameras per display frame. Visible views share this budget by reducing their texture size when necessary, so both sides can refresh in the same frame. Does not change physics or host settings. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(262144, 2097152)));
            var slicedBodies = config.Bind("Visuals.Portal", "MaximumSlicedBodies", 2,
                new BepInEx.Configuration.ConfigDescription("Local maximum bodies split visually between linked portals. Set 0 to disable mesh slicing; physics and traversal remain unchanged.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 4)));
            SliceVertexLimit = config.Bind("Visuals.Portal", "SliceVertexLimit", 12000,
                new BepInEx.Configuration.ConfigDescription("Local per-renderer vertex limit for mesh clipping. Larger or unreadable meshes retain native rendering. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(3000, 30000))).Value;
            SliceUpdatesPerSecond = config.Bind("Visuals.Portal", "SliceUpdatesPerSecond", 20,
                new BepInEx.Configuration.ConfigDescription("Local refresh rate of portal mesh slices. Slices are created only near linked openings and removed after leaving.",
                new BepInEx.Configuration.AcceptableValueRange<int>(5, 30))).Value;
            var nearSliceRate = config.Bind("Visuals.Portal", "NearSliceUpdatesPerSecond", 30,
                new BepInEx.Configuration.ConfigDescription("Local mesh-slice refresh rate near visible openings. Existing body and vertex budgets still apply; reduce this if CPU performance suffers. Distant slices retain SliceUpdatesPerSecond. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(5, 120)));
            Resolution = config.Bind("Visuals.Portal", "Resolution", 512,
                new BepInEx.Configuration.ConfigDescription("Local portal RenderTexture resolution. No gameplay or host synchronization changes. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueList<int>(256, 512))).Value;
            UpdatesPerSecond = config.Bind("Visuals.Portal", "UpdatesPerSecond", 20,
                new BepInEx.Configuration.ConfigDescription("Local maximum portal camera refresh rate. Offscreen portals are not rendered. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(5, 30))).Value;
            var nearRate = config.Bind("Visuals.Portal", "NearUpdatesPerSecond", 30,
                new BepInEx.Configuration.ConfigDescription("Local refresh rate for visible portals within NearDistance metres. Close views use at least UpdatesPerSecond; bounded by display frames and MaximumViewsPerFrame. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(5, 240)));
            NearDistance = config.Bind("Visuals.Portal", "NearDistance", 4,
                new BepInEx.Configuration.ConfigDescription("Local distance in metres at which visible portal views switch to the close refresh rate. Does not affect placement, physics or host gameplay settings. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 12))).Value;
            var defaultsRevision = config.Bind("Visuals.Portal", "LightweightDefaultsRevision", 0,
                new BepInEx.Configuration.ConfigDescription("One-time Beta 15 rollback of earlier automatic quality defaults: 524288 pixels/4 sliced bodies/120 close camera Hz/60 close slice Hz to 262144/2/30/30. Other values are preserved. No recursion, GPU mesh readback or physical proxy capture runs in the lightweight branch.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 1)));
            // Runs while the marker is 0. Each entry still holding exactly the earlier automatic
            // value is lowered, and other values stay as the user set them. The marker then
            // becomes 1, so later launches skip this block.
            if (defaultsRevision.Value < 1)
            {
                if (pixelBudget.Value == 524288) pixelBudget.Value = 262144;
                if (slicedBodies.Value == 4) slicedBodies.Value = 2;
                if (nearRate.Value == 120) nearRate.Value = 30;
                if (nearSliceRate.Value == 60) nearSliceRate.Value = 30;
                defaultsRevision.Value = 1;
            }
            MaximumRenderPixelsPerFrame = pixelBudget.Value;
            MaximumSlicedBodies = slicedBodies.Value;
            NearUpdatesPerSecond = nearRate.Value;
            NearSliceUpdatesPerSecond = nearSliceRate.Value;
            MaximumViewsPerFrame = config.Bind("Visuals.Portal", "MaximumViewsPerFrame", 2,
                new BepInEx.Configuration.ConfigDescription("Local maximum portal cameras rendered in one frame. Recursion is disabled. Restart after editing.",
                new BepInEx.Configuration.AcceptableValueRange<int>(1, 4))).Value;
        }
    }

    // Final economy gate. Native Shop remains authoritative; approved purchases continue through it.
    internal sealed class PurchaseVotingSystem : MonoBehaviour
    {
        /// <summary>
        /// Open ballots keyed by id. sequence only grows, so ids are not reused while the process
        /// runs.
        /// </summary>
        static readonly Dictionary<uint, Ballot> Ballots = new Dictionary<uint, Ballot>();
        static uint sequence;
        /// <summary>
        /// True only while End runs an approved commit, so NativePurchase and Defer let that
        /// replayed purchase through instead of opening a new ballot.
        /// </summary>
        static bool approved;
        /// <summary>
        /// Key marks the purchased thing so it has at most one open ballot. Team is the voter
        /// connection ids fixed at opening, Votes maps a connection id to its answer, and Commit
        /// replays the purchase.
        /// </summary>
        sealed class Ballot
        {
            internal uint Id, Buyer, DisplayTarget;
            internal string Key, Title;
            internal int Price;
            internal double Until;
            internal Action Commit;
            internal HashSet<int> Team;
            internal Dictionary<int, bool> Votes = new Dictionary<int, bool>();
        }

        internal static void Install(Harmony h)
        {
            // Both are Harmony prefixes. NativePurchase cancels Shop.PurchaseItem by returning
            // false, while RestockPrices returns nothing, so Shop.Awake always runs after it.
            h.Patch(AccessTools.Method(typeof(Shop), "PurchaseItem"), new HarmonyMethod(typeof(PurchaseVotingSystem), nameof(NativePurchase)));
            h.Patch(AccessTools.Method(typeof(Shop), "Awake"), new HarmonyMethod(typeof(PurchaseVotingSystem), nameof(RestockPrices)));
        }
        static void RestockPrices(Shop __instance)
        {
            AccessTools.Field(typeof(Shop), "restockPrice").SetValue(__instance, Balance.I("Shop", "RerollFirstPrice"));
            AccessTools.Field(typeof(Shop), "restockPriceIncrease").SetValue(__instance, Balance.I("Shop", "RerollPriceIncrease"));
        }

        static bool NativePurchase(Shop __instance, Interactable __0, NetworkIdentity __1)
        {
            // The purchase runs natively off the server, during an approved replay, without a
            // client connection, or for anything other than a shop item prop.
            if (!NetworkServer.active || approved || __1?.connectionToClient == null || !(__0 is NetworkPuppetProp prop) || !prop.IsShopItem) return true;
            // A purchase the shop would refuse anyway takes the native path, so the player gets
            // the normal refusal instead of a vote.
            if (!(bool)AccessTools.Method(typeof(Shop), "CanPurchaseItem").Invoke(__instance, new object[] { __1, __0 })) return true;
            int quotedPrice = prop.purchasePrice;
            bool deferred = Defer(__1.connectionToClient, quotedPrice, prop.DisplayName, "wand:" + prop.netId,
                () =>
                {
                    // The commit re-checks the shop, the item, the captured price and the buyer,
                    // because any of them may change during the vote. A buyer who is dead,
                    // extracted or more than 20 units away gets error.stale.
                    var pawn = __1 == null ? null : __1.GetComponent<Pawn>();
                    if (__instance == null || prop == null || !prop.IsShopItem || prop.purchasePrice != quotedPrice ||
                        pawn == null || pawn.IsDead || pawn.IsExtracted || Vector3.Distance(pawn.transform.position, prop.transform.position) > 20f)
                    {
                        ReleaseNetwork.Reply(__1?.connectionToClient, "error.stale"); return;
                    }
                    // End has set approved, so the prefix lets this reflective call reach the
                    // native purchase.
                    AccessTools.Method(typeof(Shop), "PurchaseItem").Invoke(__instance, new object[] { prop, __1 });
                }, prop.netId);
            return !deferred;
        }

        internal static bool Defer(NetworkConnectionToClient buyer, int price, string title, string key, Action commit, uint displayTarget = 0)
        {
            // Below the Balance threshold, or during a replay, the caller proceeds natively.
            if (approved || price < Balance.I("Voting", "PriceThreshold")) return false;
            // Voters are connections that have a Pawn, are authenticated and are ready according
            // to BalanceSync. With one voter or none there is nobody to ask, so the purchase goes
            // ahead without a vote.
            var team = NetworkServer.connections.Values.Where(c => c?.identity?.GetComponent<Pawn>() != null && c.isAuthenticated && BalanceSync.ClientReady(c)).Select(c => c.connectionId).ToHashSet();
            if (team.Count <= 1) return false;
            // A repeat request for an item already under vote is answered with vote.pending and
            // stays blocked.
            if (Ballots.Values.Any(v => v.Key == key)) { ReleaseNetwork.Reply(buyer, "vote.pending"); return true; }
            var ballot = new Ballot { Id = ++sequence, Buyer = buyer.identity.netId, DisplayTarget = displayTarget, Key = key, Title = title, Price = price, Until = NetworkTime.time + Balance.F("Voting", "Timeout"), Team = team, Commit = commit };
            // The buyer's yes is recorded at once, so in a team of two one more vote completes
            // turnout.
            ballot.Votes[buyer.connectionId] = true;
            Ballots[ballot.Id] = ballot;
            // Announces the ballot to clients. End's close event reuses Target with B set to 1.
            ReleaseNetwork.Send(new ReleaseEvent { Kind = 2, A = price, Owner = ballot.Buyer, Target = ballot.Id, Other = displayTarget, Until = ballot.Until, Text = title });
            return true;
        }
        /// <summary>
        /// Ignores unknown ballots, connections outside the team captured at opening, and late
        /// votes. A repeat vote overwrites the earlier one, so Votes never grows larger than Team.
        /// </summary>
        internal static void Vote(NetworkConnectionToClient c, uint id, bool yes)
        { if (Ballots.TryGetValue(id, out var ballot) && ballot.Team.Contains(c.connectionId) && NetworkTime.time <= ballot.Until) ballot.Votes[c.connectionId] = yes; }

        /// <summary>
        /// Client-side copy of open ballots, fed by the events that Defer and End send.
        /// </summary>
        internal static readonly Dictionary<uint, ReleaseEvent> Visible = new Dictionary<uint, ReleaseEvent>();
        internal static void Receive(ReleaseEvent m)
        { if (m.B == 1) Visible.Remove(m.Target); else Visible[m.Target] = m; }
        void Update()
        {
            // Off the server, ballots and the replay flag are dropped. The visible list survives
            // while a client is still connected.
            if (!NetworkServer.active)
            { Ballots.Clear(); approved = false; if (!NetworkClient.active) Visible.Clear(); return; }
            // Iterates over a copy because End removes entries from the dictionary.
            foreach (var ballot in Ballots.Values.ToArray())
            {
                // A despawned or disconnected buyer fails the ballot. Otherwise the ballot closes
                // on timeout or once every team member has voted.
                bool buyerActive = NetworkServer.spawned.TryGetValue(ballot.Buyer, out var buyer) && buyer.connectionToClient != null;
                if (!buyerActive) { End(ballot, false); continue; }
                if (NetworkTime.time >= ballot.Until || ballot.Votes.Count >= ballot.Team.Count)
                {
                    bool pass = ReleaseRules.Approved(ballot.Team.Count, ballot.Votes.Values.Count(x => x), ballot.Votes.Values.Count(x => !x));
                    End(ballot, pass);
                }
            }
        }
        static void End(Ballot ballot, bool pass)
        {
            // Removal and the close broadcast come before the commit, so a throwing commit never
            // leaves the ballot open.
            Ballots.Remove(ballot.Id);
            ReleaseNetwork.Send(new ReleaseEvent { Kind = 2, B = 1, Target = ballot.Id });
            // A passed vote still fails if GameManager's gold is below the quoted price, and the
            // buyer gets error.gold. A rejected vote gets vote.failed.
            if (!pass || GameManager.Instance == null || GameManager.Instance.Gold < ballot.Price)
            { if (NetworkServer.spawned.TryGetValue(ballot.Buyer, out var buyer)) ReleaseNetwork.Reply(buyer.connectionToClient, pass ? "error.gold" : "vote.failed"); return; }
            // Reset in finally so a throwing commit cannot leave later purchases skipping the
            // vote.
            approved = true;
            try { ballot.Commit(); }
            catch (Exception ex) { Plugin.Log.LogError("Approved purchase failed: " + ex); }
            finally { approved = false; }
        }
        /// <summary>
        /// When serving, each open ballot is failed through End so clients and buyers are told
        /// before the state is wiped.
        /// </summary>
        internal static void Clear()
        { if (NetworkServer.active) foreach (var ballot in Ballots.Values.ToArray()) End(ballot, false); Ballots.Clear(); Visible.Clear(); approved = false; }
        void OnDisable() => Clear();
    }
}
