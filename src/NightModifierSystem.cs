/*
 * Runs the night modifier that the host picks for each round. Harmony patches on the round methods
 * drive it: round start clears old state, picks a modifier through NightSelection and broadcasts
 * it as a kind-6 release event, and a ten-second announcement starts once the round is playing.
 * Round end pays the hunt bonus and clears. Clients take the modifier through Receive. A
 * MonoBehaviour applies heavier prop masses and extra gravity for modifier 3, faster NPCs for 5
 * and periodic fish for 4, and LateUpdate drives NightFogVisual's camera-local fog. Clear restores
 * every recorded mass and speed and removes spawned fish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using OccaSoftware.Buto.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using YAPYAP;
using Mirror;
using HarmonyLib;
using UnityEngine.SceneManagement;
using TMPro;

namespace YAPYAPExpanded
{
    // ===================================================================
    // NIGHT MODIFIERS: fog, unstable magic, heavy gravity, fish and the
    //   hunt. The host may pick one of them for a round.
    // ===================================================================
    // Fog is a one-camera native Buto volume added on top of the density of
    //   the active fog. Its base height follows the camera. The active scene
    //   and camera identify ownership; all settings restore on dismissal or
    //   cleanup.
    internal static class NightFogVisual
    {
        /// <summary>
        /// The camera, its data, its renderer and the scene handle identify the owner of the fog. A
        /// change to any of them makes Tick release everything and capture the new owner.
        /// </summary>
        static Camera camera; static UniversalAdditionalCameraData data;
        static ScriptableRenderer renderer; static ButoRenderFeature feature;
        static GameObject root; static Volume volume; static VolumeProfile profile;
        /// <summary>
        /// failed stops retries until the owner changes or Clear runs. The other flags and values
        /// record what was changed, so release can undo exactly that.
        /// </summary>
        static ButoVolumetricFog fog; static bool failed, cameraCaptured, featureEnabled, postProcessing;
        static LayerMask layerMask; static VolumeFrameworkUpdateMode updateMode;
        static int scene;
        static float baseDensity, baseHeight, range;
        /// <summary>
        /// If either reflection lookup finds nothing, Create throws and Tick marks the effect as
        /// failed.
        /// </summary>
        static readonly PropertyInfo Features = typeof(ScriptableRenderer).GetProperty("rendererFeatures", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly FieldInfo FogPass = typeof(ButoRenderFeature).GetField("renderFogPass", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Runs every frame. The target camera is CameraManager's current camera, or Camera.main as
        /// a fallback. Once the volume exists, density and base height are rewritten each frame,
        /// which keeps the fog height following the camera.
        /// </summary>
        internal static void Tick(bool requested)
        {
            if (!requested) { Clear(); return; }
            var cm = CameraManager.Instance; Camera target = cm != null ? cm.currentCamera : null;
            if (target == null) target = Camera.main;
            if (target == null || !target.isActiveAndEnabled) { Clear(); return; }
            var additional = target.GetComponent<UniversalAdditionalCameraData>();
            if (additional == null) { Clear(); return; }
            var currentRenderer = additional.scriptableRenderer;
            int currentScene = target.gameObject.scene.handle;
            if (target != camera || renderer != currentRenderer || scene != currentScene) { Clear(); camera = target; data = additional; renderer = currentRenderer; scene = currentScene; }
            if (failed) return;
            try
            {
                if (volume == null) Create();
                fog.fogDensity.value = NightFogRules.NativeDensity(baseDensity, Balance.F("NightEvents", "FogDensity"));
                fog.baseHeight.value = NightFogRules.CoverageHeight(baseHeight, target.transform.position.y, range);
            }
            catch (Exception e)
            {
                // After a failure, everything this code had already changed is undone, and Tick
                // stops trying until Clear resets the failed flag.
                failed = true; ReleaseOwned();
                Plugin.Log?.LogError("Fog night could not enable the native Buto effect: " + e.GetType().Name + ": " + e.Message);
            }
        }

        static void Create()
        {
            // Needs the renderer's Buto feature with an initialized fog pass, and throws otherwise
            // so Tick can latch the failure.
            if (renderer == null || Features == null || FogPass == null) throw new MissingMemberException("Native Buto/URP renderer API is unavailable.");
            var features = Features.GetValue(renderer) as List<ScriptableRendererFeature>;
            if (features != null) foreach (var candidate in features) if (candidate is ButoRenderFeature match) { feature = match; break; }
            if (feature == null || FogPass.GetValue(feature) == null) throw new InvalidOperationException("The selected game renderer has no initialized Buto render feature.");

            var stack = data.volumeStack ?? VolumeManager.instance.stack;
            // The stack is updated once before reading, so the base values come from the scene's
            // current volumes and not from an old frame.
            if (stack != null) VolumeManager.instance.Update(stack, data.volumeTrigger != null ? data.volumeTrigger : camera.transform, data.volumeLayerMask);
            var active = stack != null ? stack.GetComponent<ButoVolumetricFog>() : null;
            baseDensity = active != null && active.IsActive() ? active.fogDensity.value : 0f;
            // Without active fog the camera height serves as the base height.
            baseHeight = active != null ? active.baseHeight.value : camera.transform.position.y;
            // When no fog component is active, the base density is 0 and the range defaults to 64.
            range = active != null ? active.maxDistanceVolumetric.value : 64f;
            postProcessing = data.renderPostProcessing; layerMask = data.volumeLayerMask; updateMode = camera.GetVolumeFrameworkUpdateMode();
            // featureEnabled is true only when this code switched the feature on, so release never
            // turns off a feature that was already active.
            cameraCaptured = true; featureEnabled = !feature.isActive;
            if (featureEnabled) feature.SetActive(true);
            data.renderPostProcessing = true;
            if (layerMask.value == 0) data.volumeLayerMask = NightFogRules.EmptyVolumeMask;
            // EveryFrame makes the camera read the volume each frame, which picks up the per-frame
            // density and height writes from Tick.
            camera.SetVolumeFrameworkUpdateMode(VolumeFrameworkUpdateMode.EveryFrame);

            root = new GameObject("YAPYAPExpanded_NightFog"); root.hideFlags = HideFlags.HideAndDontSave; UnityEngine.Object.DontDestroyOnLoad(root);
            root.layer = NightFogRules.VolumeLayer(data.volumeLayerMask.value);
            profile = ScriptableObject.CreateInstance<VolumeProfile>(); profile.name = "Expanded_NightFog_Profile";
            fog = profile.Add<ButoVolumetricFog>(false); fog.active = true; fog.SetAllOverridesTo(false);
            fog.mode.Override(VolumetricFogMode.On); fog.fogDensity.Override(NightFogRules.NativeDensity(baseDensity, Balance.F("NightEvents", "FogDensity")));
            fog.baseHeight.Override(NightFogRules.CoverageHeight(baseHeight, camera.transform.position.y, range));
            // A global volume at maximum priority and full weight. Its profile overrides only
            // mode, density and base height, because every other override was turned off.
            volume = root.AddComponent<Volume>(); volume.isGlobal = true; volume.priority = float.MaxValue; volume.weight = 1f; volume.sharedProfile = profile;
            Plugin.Log?.LogInfo("Fog night: native Buto volume active; extra density=" + Balance.F("NightEvents", "FogDensity") + "; camera=" + camera.name + "; scene=" + scene + ".");
        }

        /// <summary>
        /// Each step runs through Restore, so one failure doesn't skip the rest. A camera setting
        /// is put back only while it still holds the value this code set, so later outside changes
        /// are kept.
        /// </summary>
        static void ReleaseOwned()
        {
            if (volume != null) Restore(delegate { volume.enabled = false; volume.sharedProfile = null; });
            if (root != null) Restore(delegate { UnityEngine.Object.Destroy(root); });
            if (fog != null) Restore(delegate { UnityEngine.Object.Destroy(fog); });
            if (profile != null) Restore(delegate { UnityEngine.Object.Destroy(profile); });
            root = null; volume = null; fog = null; profile = null;
            try
            {
                if (cameraCaptured && data != null)
                {
                    Restore(delegate { if (data.renderPostProcessing) data.renderPostProcessing = postProcessing; });
                    Restore(delegate { if (layerMask.value == 0 && data.volumeLayerMask.value == NightFogRules.EmptyVolumeMask) data.volumeLayerMask = layerMask; });
                    Restore(delegate { if (camera != null && camera.GetVolumeFrameworkUpdateMode() == VolumeFrameworkUpdateMode.EveryFrame) camera.SetVolumeFrameworkUpdateMode(updateMode); });
                    // If the restored mode no longer updates the volume stack on its own, one
                    // manual update removes this fog from the camera's stack.
                    Restore(delegate { if (camera != null && !data.requiresVolumeFrameworkUpdate) camera.UpdateVolumeStack(data); });
                }
            }
            finally
            {
                if (featureEnabled && feature != null && feature.isActive) Restore(delegate { feature.SetActive(false); });
                cameraCaptured = featureEnabled = false;
                feature = null;
            }
        }

        static void Restore(Action action) { try { action(); } catch (Exception e) { Plugin.Log?.LogWarning("Night fog cleanup: " + e.GetType().Name + ": " + e.Message); } }

        /// <summary>
        /// Resets ownership and the failed flag even when the release throws, so the next Tick
        /// starts fresh.
        /// </summary>
        internal static void Clear()
        {
            try { ReleaseOwned(); }
            finally { camera = null; data = null; renderer = null; scene = 0; failed = false; }
        }
    }

    internal sealed class NightModifierSystem : MonoBehaviour
    {
        /// <summary>
        /// 0 means an ordinary night. Values 1–5 follow the weight order in Select: Fog,
        /// UnstableMagic, HeavyGravity, FishApocalypse, Hunt.
        /// </summary>
        internal static int Active;
        /// <summary>
        /// A NetworkTime deadline for the announcement, where 0 means it hasn't started.
        /// </summary>
        internal static double AnnouncementUntil;
        static bool announcementPending;
        static readonly System.Random NightRandom = new System.Random();
        static int previousSpecial;
        internal static bool ShowAnnouncement => AnnouncementVisible(NetworkTime.time);
        /// <summary>
        /// True during the ten seconds before the deadline, ordinary nights included. Example: with
        /// AnnouncementUntil at 110, times from 100 up to just before 110 show it, while 99.9 and
        /// 110 don't. Values that are not finite are rejected.
        /// </summary>
        internal static bool AnnouncementVisible(double now) =>
            Active >= 0 && Active <= 5 && AnnouncementUntil > 0 && !double.IsNaN(now) && !double.IsInfinity(now) &&
            !double.IsNaN(AnnouncementUntil) && !double.IsInfinity(AnnouncementUntil) &&
            now >= AnnouncementUntil - 10 && now < AnnouncementUntil;

        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(GameManager), "SvStartRound"), prefix: new HarmonyMethod(typeof(NightModifierSystem), nameof(StartNight)));
            h.Patch(AccessTools.Method(typeof(DungeonManager), "SvStartRound"), postfix: new HarmonyMethod(typeof(NightModifierSystem), nameof(Playing)));
            h.Patch(AccessTools.Method(typeof(GameManager), "SvEndRound"), prefix: new HarmonyMethod(typeof(NightModifierSystem), nameof(EndNight)));
            h.Patch(AccessTools.Method(typeof(GameManager), "SvResetRoundState"), prefix: new HarmonyMethod(typeof(NightModifierSystem), nameof(Clear)));
        }

        /// <summary>
        /// Host only. previousSpecial keeps the last non-zero pick so that Pick can avoid repeating
        /// it; ordinary nights leave it unchanged. The broadcast carries Until = 0, so clients
        /// learn the type without a countdown. The first fish is due one interval after the round
        /// starts.
        /// </summary>
        static void StartNight()
        {
            if (!NetworkServer.active) return;
            Clear();
            Active = Select();
            if (Active > 0) previousSpecial = Active;
            // SvStartRound also gathers the lobby for the dungeon. The countdown
            // therefore starts at the later Playing phase handled by Playing().
            AnnouncementUntil = 0;
            announcementPending = true;
            fishNext = NetworkTime.time + Balance.F("NightEvents", "FishInterval");
            ReleaseNetwork.Send(new ReleaseEvent { Kind = 6, A = Active, Until = AnnouncementUntil });
            Plugin.Log?.LogInfo("Night modifier selected: " + Active + " (0 = ordinary); special chance=" +
                Balance.F("NightEvents", "Chance") + "; announcement waits for Playing.");
        }

        /// <summary>
        /// Called from the DungeonManager postfix and also on every Update. announcementPending
        /// makes it fire once per night, on the first call made while the round is playing.
        /// </summary>
        static void Playing()
        {
            if (!NetworkServer.active || !announcementPending || GameManager.Instance == null || !GameManager.Instance.RoundPlaying) return;
            BeginAnnouncement(NetworkTime.time);
            ReleaseNetwork.Send(new ReleaseEvent { Kind = 6, A = Active, Until = AnnouncementUntil });
            Plugin.Log?.LogInfo("Night announcement started: " + Active + "; host deadline " + AnnouncementUntil);
        }

        /// <summary>
        /// The deadline is ten seconds ahead, which matches the window that AnnouncementVisible
        /// checks.
        /// </summary>
        internal static void BeginAnnouncement(double now)
        {
            if (!announcementPending || double.IsNaN(now) || double.IsInfinity(now)) return;
            announcementPending = false; AnnouncementUntil = now + 10;
        }

        static int Select()
        {
            // The position in this array sets the modifier id, since Pick returns index plus one.
            double[] weights = new[] { "Fog", "UnstableMagic", "HeavyGravity", "FishApocalypse", "Hunt" }
                .Select(n => Balance.D("NightEvents", n + "Weight")).ToArray();
            // The two rolls are independent: one decides whether the night is special, the other
            // picks the type.
            return NightSelection.Pick(Balance.D("NightEvents", "Chance"), weights, previousSpecial, NightRandom.NextDouble(), NightRandom.NextDouble());
        }

        static void EndNight()
        {
            if (!NetworkServer.active) return;
            // The hunt bonus is paid only when the round score reached the maximum, and it is
            // checked before Clear resets Active.
            if (Active == 5 && GameManager.Instance != null && GameManager.Instance.RoundScore >= GameManager.Instance.RoundMaxScore)
                GameManager.Instance.ModifyGold(Balance.I("NightEvents", "HuntSuccessGold"));
            Clear();
            // This reset event is always sent, while Clear sends one only if something was active.
            ReleaseNetwork.Send(new ReleaseEvent { Kind = 6 });
        }

        internal static void Receive(ReleaseEvent m)
        {
            // Events with a modifier outside 0–5 or a deadline that is not finite are ignored
            // entirely.
            if (m.A < 0 || m.A > 5 || double.IsNaN(m.Until) || double.IsInfinity(m.Until)) return;
            // A night.* status is a transient notice that gives way to the
            // newly received night announcement. A new night also puts back the prop masses that
            // a heavy night raised here.
            if (Active != m.A) { RestoreFog(); foreach (var pair in Masses) if (pair.Key != null) pair.Key.mass = pair.Value; Masses.Clear(); Active = m.A; }
            AnnouncementUntil = m.Until;
            if (ReleaseNetwork.Status != null && ReleaseNetwork.Status.StartsWith("night.", StringComparison.Ordinal)) ReleaseNetwork.Status = "";
        }

        /// <summary>
        /// Sends the state again only when there is something to show. An ordinary night with no
        /// pending or visible announcement sends nothing.
        /// </summary>
        internal static void Snapshot()
        {
            if (Active != 0 || announcementPending || ShowAnnouncement)
                ReleaseNetwork.Send(new ReleaseEvent { Kind = 6, A = Active, Until = AnnouncementUntil });
        }

        /// <summary>
        /// Fish holds spawned fish, Masses the original rigidbody masses and Speeds the original
        /// walk and run speeds. Clear uses all three to undo the night.
        /// </summary>
        static readonly List<GameObject> Fish = new List<GameObject>();
        static readonly Dictionary<Rigidbody, float> Masses = new Dictionary<Rigidbody, float>();
        static readonly Dictionary<NpcBehaviour, Vector2> Speeds = new Dictionary<NpcBehaviour, Vector2>();
        float nextScan; static double fishNext;

        void Update()
        {
            // With no session running, state is cleared and previousSpecial is forgotten, so a new
            // session starts with no repeat to avoid.
            if (!NetworkServer.active && !NetworkClient.active) { Clear(); previousSpecial = 0; return; }
            Playing();
            // Scans are spaced 0.5 seconds apart in local time. Mass applies on both host and
            // client, and everything after the server check runs only on the host.
            if (Time.time < nextScan) return;
            nextScan = Time.time + 0.5f;
            if (Active == 3) ApplyMass();
            if (!NetworkServer.active) return;

            if (Active == 5) foreach (var n in NetworkServer.spawned.Values.Select(i => i.GetComponent<NpcBehaviour>()).Where(n => n != null && !n.IsKilled && !n.IsPolymorphed))
            {
                // Each NPC is sped up once, based on its recorded base speeds. Killed or
                // polymorphed NPCs are skipped for now, but because they were not recorded they
                // get sped up once they qualify.
                if (!Speeds.ContainsKey(n)) { Speeds[n] = new Vector2(n.BaseWalkSpeed, n.BaseRunSpeed); n.SetWalkRunSpeed(n.BaseWalkSpeed * Balance.F("NightEvents", "HuntSpeedMultiplier"), n.BaseRunSpeed * Balance.F("NightEvents", "HuntSpeedMultiplier")); }
            }
            if (Active == 4 && NetworkTime.time >= fishNext)
            {
                // The timer is rescheduled before any check, so a skipped spawn waits a full
                // interval.
                fishNext = NetworkTime.time + Balance.F("NightEvents", "FishInterval");
                Fish.RemoveAll(o => o == null);
                if (Fish.Count >= Balance.I("NightEvents", "MaximumFish")) return;
                var players = NetworkServer.connections.Values.Where(c => { var p = c?.identity?.GetComponent<Pawn>(); return p != null && !p.IsDead && !p.IsExtracted; }).ToArray();
                if (players.Length == 0) return;
                var spell = NetworkManager.singleton?.spawnPrefabs.Where(p => p != null).Select(p => p.GetComponentInChildren<FishifySpell>(true)).FirstOrDefault(s => s != null);
                var prefabs = spell == null ? null : AccessTools.Field(typeof(FishifySpell), "fishPrefabs")?.GetValue(spell) as NetworkIdentity[];
                if (prefabs == null || prefabs.Length == 0) return;
                // Spawns 3 units above a random living, unextracted player, plus a random offset
                // of up to 1.5 units. Fish prefabs come from the first spawn prefab containing a
                // FishifySpell.
                var position = players[UnityEngine.Random.Range(0, players.Length)].identity.transform.position + Vector3.up * 3 + UnityEngine.Random.insideUnitSphere * 1.5f;
                if (!ExtraPhysics.Clear(position, 0.15f, null)) return; // only spawn into free space
                var fish = GameManager.SpawnNetworkPrefab(prefabs[UnityEngine.Random.Range(0, prefabs.Length)], position, UnityEngine.Random.rotation, false);
                if (fish != null)
                {
                    // Spawned fish are worth nothing and don't count toward tasks.
                    var value = fish.GetComponent<ValuableObject>(); if (value != null) value.SetValue(0);
                    var destroy = fish.GetComponent<NetworkPhysicsPropDestroy>(); if (destroy != null) destroy.CountTowardsTasks = false;
                    Fish.Add(fish);
                }
            }
        }

        /// <summary>
        /// The Masses key stops a body from being scaled on every scan. Example: with mass 2 and
        /// multiplier 3, the body becomes 6 once, later scans skip it, and Clear puts back 2. Shop
        /// items and destroyed props are excluded, and destroyed bodies are dropped from the
        /// dictionary.
        /// </summary>
        static void ApplyMass()
        {
            foreach (var p in (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).Values.Select(i => i.GetComponent<NetworkPuppetProp>()).Where(p => p != null && !p.IsShopItem && p.CurrentState.state != PropState.Destroyed))
                foreach (var rb in p.GetComponentsInChildren<Rigidbody>()) if (!Masses.ContainsKey(rb)) { Masses[rb] = rb.mass; rb.mass *= Balance.F("NightEvents", "GravityMultiplier"); }
            foreach (var rb in Masses.Keys.ToArray()) if (rb == null) Masses.Remove(rb);
        }
        /// <summary>
        /// Adds (multiplier − 1) times the body's gravity, so the total is the multiplier times
        /// gravity. With a multiplier of 2, one extra gravity is added. Kinematic bodies and bodies
        /// without gravity are skipped.
        /// </summary>
        void FixedUpdate()
        {
            if (Active != 3 || !(NetworkServer.active || NetworkClient.active)) return;
            foreach (var pair in Masses)
            {
                if (pair.Key == null || pair.Key.isKinematic || !pair.Key.useGravity) continue;
                // A client only adds the extra gravity to bodies it owns.
                if (!NetworkServer.active && !(pair.Key.GetComponentInParent<NetworkIdentity>()?.isOwned ?? false)) continue;
                Vector3 gravity = LocalGravitySystem.BodyGravity(pair.Key);
                pair.Key.AddForce(gravity * (Balance.F("NightEvents", "GravityMultiplier") - 1f), ForceMode.Acceleration);
            }
        }
        void LateUpdate()
        {
            NightFogVisual.Tick(NightFogRules.ShouldApply(Active, NetworkClient.active, GameManager.Instance != null && GameManager.Instance.RoundPlaying));
        }
        static void RestoreFog() { NightFogVisual.Clear(); }
        /// <summary>
        /// The reset event is sent before Active and the announcement fields are zeroed, because
        /// its condition reads them.
        /// </summary>
        static void Clear()
        {
            PurchaseVotingSystem.Clear();
            if (NetworkServer.active && (Active != 0 || announcementPending || AnnouncementUntil > 0)) ReleaseNetwork.Send(new ReleaseEvent { Kind = 6 });
            AnchorSystem.Clear(); LocalGravitySystem.Clear(); PortalSystem.Clear(); TransformationSystem.Clear(); RestoreFog(); Active = 0; AnnouncementUntil = 0; announcementPending = false;
            foreach (var pair in Masses) if (pair.Key != null) pair.Key.mass = pair.Value;
            Masses.Clear();
            foreach (var pair in Speeds) if (pair.Key != null) pair.Key.SetWalkRunSpeed(pair.Value.x, pair.Value.y);
            Speeds.Clear();
            foreach (var f in Fish) if (f != null) { if (NetworkServer.active) NetworkServer.Destroy(f); else Destroy(f); }
            Fish.Clear();
        }

        void OnDisable() => Clear();
    }

    internal static class NightSelection
    {
        // The host rolls whether a round is special, and the weights then
        // pick the type.
        internal static int Pick(double chance, double[] weights, int previous, double nightRoll, double typeRoll)
        {
            // Weights that are NaN, infinite or negative count as 0. W is called only after the
            // null check below.
            double W(int k) => double.IsNaN(weights[k]) || double.IsInfinity(weights[k]) ? 0 : Math.Max(0, weights[k]);
            // A roll at or above chance gives an ordinary night. With chance at 1 or more, any
            // roll in [0,1) gives a special night.
            if (weights == null || chance <= 0 || double.IsNaN(chance) || nightRoll >= chance) return 0;

            // The previous night's type is skipped unless no other type has
            // any weight.
            bool canAvoidPrevious = false;
            // A previous value of 0 excludes nothing, since k + 1 is never 0.
            for (int k = 0; k < weights.Length; k++) if (k + 1 != previous && W(k) > 0) canAvoidPrevious = true;
            double total = 0; int fallback = 0;
            for (int k = 0; k < weights.Length; k++)
                if (!canAvoidPrevious || k + 1 != previous) { total += W(k); if (W(k) > 0) fallback = k + 1; }
            if (total <= 0) return 0;

            // Example: weights [1,1,2,0,0] with previous 3 leave ids 1 and 2 with a total of 2. A
            // typeRoll of 0.6 gives cursor 1.2, which falls to 0.2 and then to −0.8, so id 2 is
            // returned. A roll of 1 ends exactly at 0 and returns the fallback, id 2.
            double cursor = Math.Max(0, Math.Min(1, typeRoll)) * total;
            for (int k = 0; k < weights.Length; k++)
            {
                if (canAvoidPrevious && k + 1 == previous) continue;
                double w = W(k); if (w <= 0) continue;
                cursor -= w;
                if (cursor < 0) return k + 1;
            }
            return fallback;
        }
    }
}
