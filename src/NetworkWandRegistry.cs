/*
 * Builds networked custom staffs by cloning a vanilla wand prefab from the network manager's spawn
 * prefab list, hiding its renderers, fitting a custom visual to the donor's bounds and writing a
 * fixed Mirror asset id into the clone through reflection. On the server, SpawnServerScaledAt
 * builds an active staff and passes it to NetworkServer.Spawn. On clients, spawn handlers
 * registered for the same three asset ids rebuild the staff locally through the same BuildStaff
 * factory. UpdateRegistrationState has to be polled so the handlers are installed again each time
 * the client becomes active. ResetSessionCache drops the chosen frame prefab so the next build
 * searches again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using YAPYAP;

namespace YAPYAPExpanded {
    internal static class NetworkWandRegistry {
        /// <summary>
        /// Mirror puts these asset ids in spawn messages. RegisterClientSpawnHandlers checks each
        /// one against prefabs the client already knows, and any clash stops all three handlers
        /// from being registered.
        /// </summary>
        internal const uint ChaosAssetId = 1497711432u;
        internal const uint FrostAssetId = 1497712210u;
        internal const uint RealityAssetId = 1497715276u;
        /// <summary>
        /// The value is null when the private field can't be found. Both registration and
        /// BuildStaff check for this and give up before any reflection write happens.
        /// </summary>
        private static readonly FieldInfo AssetIdField = typeof(NetworkIdentity).GetField(
            "_assetId",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Set once handlers are registered for the current client session. While it stays false,
        /// each poll of UpdateRegistrationState tries to register again.
        /// </summary>
        private static bool _clientHandlersRegistered;
        /// <summary>
        /// Remembers whether the client was active at the previous poll, so a fresh connection can
        /// be told apart from an ongoing one.
        /// </summary>
        private static bool _wasClientActive;
        /// <summary>
        /// Holds the donor prefab once a search finds one. Failed searches are not cached, so they
        /// run again on each build.
        /// </summary>
        private static GameObject _cachedPhysicalFrame;

        /// <summary>
        /// Backing field for ConstructionParent. Unity's null check also treats a destroyed root as
        /// null, and the getter then recreates it.
        /// </summary>
        private static Transform constructionParent;

        internal static void ResetClientRegistration() {
            _clientHandlersRegistered = false;
            _wasClientActive = false;
        }

        /// <summary>
        /// Watches NetworkClient.active for the start of a session. For example, when the client
        /// stops, both flags are cleared. On the next connect the registration flag is cleared
        /// once, handlers are registered, and later calls do nothing while the flag stays true. If
        /// registration fails on a missing field or an id clash, the flag stays false and the
        /// attempt repeats on every call.
        /// </summary>
        internal static void UpdateRegistrationState() {
            if (!NetworkClient.active) {
                _clientHandlersRegistered = false;
                _wasClientActive = false;
                return;
            }

            if (!_wasClientActive) {
                _clientHandlersRegistered = false;
                _wasClientActive = true;
            }

            if (!_clientHandlersRegistered) {
                RegisterClientSpawnHandlers();
            }
        }

        private static void RegisterClientSpawnHandlers() {
            if (AssetIdField == null) {
                Plugin.Log.LogError("Mirror NetworkIdentity._assetId field was not found. Network test disabled.");
                return;
            }

            GameObject existingPrefab;
            // Each clash check returns before any handler is registered and leaves
            // _clientHandlersRegistered false, so the same clash is logged again on every later
            // poll.
            if (NetworkClient.GetPrefab(ChaosAssetId, out existingPrefab)) {
                Plugin.Log.LogError("Chaos assetId collision with existing prefab: " + existingPrefab.name + " (" + ChaosAssetId + ")");
                return;
            }
            if (NetworkClient.GetPrefab(FrostAssetId, out existingPrefab)) {
                Plugin.Log.LogError("Frost assetId collision with existing prefab: " + existingPrefab.name + " (" + FrostAssetId + ")");
                return;
            }
            if (NetworkClient.GetPrefab(RealityAssetId, out existingPrefab)) {
                Plugin.Log.LogError("Reality assetId collision");
                return;
            }

            // Each id gets a spawn delegate that builds the matching WandKind. All three share one
            // unspawn delegate that destroys the local object.
            NetworkClient.RegisterSpawnHandler(
                ChaosAssetId,
                SpawnChaosClient,
                UnspawnClient);
            NetworkClient.RegisterSpawnHandler(
                FrostAssetId,
                SpawnFrostClient,
                UnspawnClient);
            NetworkClient.RegisterSpawnHandler(RealityAssetId, message => SpawnClientStaff(message, WandKind.Reality), UnspawnClient);
            _clientHandlersRegistered = true;

            Plugin.Log.LogInfo("Registered Mirror spawn handlers: Chaos=" + ChaosAssetId + ", Frost=" + FrostAssetId);
        }

        private static GameObject SpawnChaosClient(SpawnMessage message) {
            return SpawnClientStaff(message, WandKind.Chaos);
        }

        private static GameObject SpawnFrostClient(SpawnMessage message) {
            return SpawnClientStaff(message, WandKind.Frost);
        }

        /// <summary>
        /// The object is destroyed rather than pooled. The null check covers an object that was
        /// already destroyed locally.
        /// </summary>
        private static void UnspawnClient(GameObject obj) {
            if (obj != null) {
                UnityEngine.Object.Destroy(obj);
            }
        }

        /// <summary>
        /// Client builds get no parent, so they end up in the active scene. They are activated at
        /// once and take position, rotation and scale from the spawn message.
        /// </summary>
        private static GameObject SpawnClientStaff(SpawnMessage message, WandKind kind) {
            return BuildStaff(kind, message.position, message.rotation, null, true, message.scale);
        }

        /// <summary>
        /// Templates stay inactive under the caller's parent at the origin. A null parent returns
        /// null, so a template never lands at the scene root.
        /// </summary>
        internal static GameObject CreateShopTemplate(WandKind kind, Transform inactiveParent) {
            if (inactiveParent == null) {
                return null;
            }

            return BuildStaff(kind, Vector3.zero, Quaternion.identity, inactiveParent, false, null);
        }

        /// <summary>
        /// Lazily creates a hidden, inactive root that survives scene loads. A clone instantiated
        /// under an inactive parent does not run Awake or OnEnable until the staff is fully
        /// configured and activated.
        /// </summary>
        private static Transform ConstructionParent {
            get {
                if (constructionParent != null) {
                    return constructionParent;
                }
                GameObject root = new GameObject("Expanded_StaffConstruction");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                constructionParent = root.transform;
                return constructionParent;
            }
        }

        /// <summary>
        /// Returns null when the asset-id field is missing, the spell system is not ready, the
        /// frame or visual is missing, or any step throws. In the last case the partly built clone
        /// is destroyed.
        /// </summary>
        private static GameObject BuildStaff(WandKind kind, Vector3 position, Quaternion rotation, Transform parent, bool activate, Vector3? scale) {
            if (AssetIdField == null || !CustomSpellSystem.Ready) {
                return null;
            }

            GameObject frame = FindPhysicalFrame();
            GameObject visual = GetVisual(kind);
            if (frame == null || visual == null) {
                Plugin.Log.LogError("Staff factory missing generic frame or approved visual for " + kind);
                return null;
            }

            GameObject wand = null;
            try {
                // The clone is made under the inactive construction root with worldPositionStays
                // false, so its components stay dormant during setup.
                wand = VanillaSpellExpansion.InstantiateDonor(() => UnityEngine.Object.Instantiate(frame, ConstructionParent, false));
                // The clone is deactivated explicitly so that it can only become active at the
                // activate step below, after it has left the inactive parent.
                wand.SetActive(false);
                wand.name = "YAPYAPExpanded_" + kind + "Wand_NET";
                // Mirror sends the id written here in spawn messages for this object. Clients use
                // it to pick the handler that rebuilds the staff.
                SetAssetId(wand.GetComponent<NetworkIdentity>(), StaffDefinition.For(kind).AssetId);
                ReplaceVanillaVisual(wand, visual, kind);
                // A failed configuration is turned into an exception so that the catch block
                // destroys the half-built clone and logs the cause.
                if (!CustomSpellSystem.ConfigureWand(wand, kind)) {
                    throw new InvalidOperationException("Independent staff setup failed.");
                }
                ShopEconomy.ApplyPrice(wand.GetComponent<NetworkPuppetProp>());
                // With a null parent the staff moves to the root of the active scene, out of the
                // construction parent's DontDestroyOnLoad scene; worldPositionStays is false, so
                // the position set next is applied as given.
                wand.transform.SetParent(parent, false);
                if (parent == null) {
                    SceneManager.MoveGameObjectToScene(wand, SceneManager.GetActiveScene());
                }
                wand.transform.SetPositionAndRotation(position, rotation);
                if (scale.HasValue) {
                    wand.transform.localScale = scale.Value;
                }
                if (activate) {
                    wand.SetActive(true);
                }
                wand.GetComponent<CustomWandIdentity>()?.Refresh();
                return wand;
            }
            catch (Exception ex) {
                // Destroy is deferred to the end of the frame, but the method returns null right
                // away, so callers never receive the broken clone.
                if (wand != null) {
                    UnityEngine.Object.Destroy(wand);
                }
                Plugin.Log.LogError("Staff factory failed for " + kind + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the clone's own scale, because no scale is passed.
        /// </summary>
        internal static GameObject SpawnServerAt(WandKind kind, Vector3 position, Quaternion rotation, bool restoredFromSave) {
            return SpawnServerScaledAt(kind, position, rotation, restoredFromSave, null);
        }

        /// <summary>
        /// Server only. Build failures come back as null, but a failure inside NetworkServer.Spawn
        /// destroys the local object and rethrows the exception to the caller.
        /// </summary>
        internal static GameObject SpawnServerScaledAt(WandKind kind, Vector3 position, Quaternion rotation, bool restoredFromSave, Vector3? scale) {
            if (!NetworkServer.active) {
                return null;
            }

            GameObject wand = BuildStaff(kind, position, rotation, null, true, scale);
            if (wand == null) {
                return null;
            }

            try {
                NetworkServer.Spawn(wand, null);
                Plugin.Log.LogInfo("Independent " + kind + " staff spawned" + (restoredFromSave ? " from save" : ""));
                return wand;
            }
            catch {
                UnityEngine.Object.Destroy(wand);
                throw;
            }
        }

        /// <summary>
        /// Also clears NativeWandPersistence, so both caches start empty in the next session.
        /// </summary>
        internal static void ResetSessionCache() {
            _cachedPhysicalFrame = null;
            NativeWandPersistence.Clear();
        }

        /// <summary>
        /// Prefabs are sorted by name with ordinal comparison, so the same prefab set always yields
        /// the same frame whatever the list order. For example, "WandA" is checked before "WandB".
        /// Null entries sort under an empty key and are then rejected. Torch props and names
        /// containing "astral" are skipped, and the first match is cached.
        /// </summary>
        private static GameObject FindPhysicalFrame() {
            if (_cachedPhysicalFrame != null) {
                return _cachedPhysicalFrame;
            }

            List<GameObject> prefabs = NetworkManager.singleton?.spawnPrefabs;
            if (prefabs == null) {
                return null;
            }

            foreach (GameObject prefab in prefabs.OrderBy(p => p != null ? p.name : "", StringComparer.Ordinal)) {
                if (IsValidPhysicalFrame(prefab)
                    && prefab.GetComponent<NetworkPuppetTorchProp>() == null
                    && prefab.name.IndexOf("astral", StringComparison.OrdinalIgnoreCase) < 0) {
                    _cachedPhysicalFrame = prefab;
                    break;
                }
            }

            if (_cachedPhysicalFrame != null) {
                Plugin.Log.LogInfo("Generic physical staff frame selected; native abilities are removed before activation: "
                    + _cachedPhysicalFrame.name);
            }

            return _cachedPhysicalFrame;
        }

        /// <summary>
        /// A frame must be non-null and have a name containing "wand" in any case. It needs a
        /// NetworkIdentity whose id is not one of ours, so a built staff never serves as its own
        /// donor. It must have no CustomWandIdentity, must have a NetworkPuppetWandProp somewhere
        /// below it (inactive children included), and must pass CustomSpellSystem.CanConfigure.
        /// </summary>
        private static bool IsValidPhysicalFrame(GameObject prefab) {
            return prefab != null
                && prefab.name.IndexOf("wand", StringComparison.OrdinalIgnoreCase) >= 0
                && prefab.GetComponent<NetworkIdentity>() != null
                && !IsOurAssetId(prefab.GetComponent<NetworkIdentity>().assetId)
                && prefab.GetComponent<CustomWandIdentity>() == null
                && prefab.GetComponentInChildren<NetworkPuppetWandProp>(true) != null
                && CustomSpellSystem.CanConfigure(prefab);
        }

        /// <summary>
        /// Writes the private field directly by reflection. The only caller is BuildStaff, which
        /// has already returned when AssetIdField is null.
        /// </summary>
        private static void SetAssetId(NetworkIdentity identity, uint assetId) {
            AssetIdField.SetValue(identity, assetId);
        }

        /// <summary>
        /// Any kind other than Reality or Chaos maps to the Frost id.
        /// </summary>
        private static uint GetAssetId(WandKind kind) {
            switch (kind) {
                case WandKind.Reality: return RealityAssetId;
                case WandKind.Chaos: return ChaosAssetId;
                default: return FrostAssetId;
            }
        }

        internal static bool IsOurAssetId(uint assetId) {
            return assetId == ChaosAssetId
                || assetId == FrostAssetId
                || assetId == RealityAssetId;
        }

        /// <summary>
        /// As with the ids, any kind other than Reality or Chaos falls back to the Frost visual.
        /// </summary>
        private static GameObject GetVisual(WandKind kind) {
            switch (kind) {
                case WandKind.Reality: return AssetLoader.RealityVisual;
                case WandKind.Chaos: return AssetLoader.ChaosVisual;
                default: return AssetLoader.FrostVisual;
            }
        }

        /// <summary>
        /// Donor bounds are measured over the whole root before the custom visual is attached, so
        /// they cover only the vanilla meshes. Measuring includes disabled renderers, so hiding
        /// them first would not change the result.
        /// </summary>
        private static void ReplaceVanillaVisual(GameObject wandRoot, GameObject visualPrefab, WandKind kind) {
            Bounds donorBounds;
            bool hasDonorBounds = TryGetVisualBoundsInRoot(wandRoot, null, out donorBounds);

            foreach (MeshRenderer renderer in wandRoot.GetComponentsInChildren<MeshRenderer>(true)) {
                renderer.enabled = false;
            }
            foreach (SkinnedMeshRenderer renderer in wandRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                renderer.enabled = false;
            }

            // The visual starts at the root's origin with identity rotation and unit scale, which
            // is the baseline that AutoAlignVisual measures from.
            GameObject visual = UnityEngine.Object.Instantiate(visualPrefab);
            visual.name = kind + "_CustomVisual";
            visual.transform.SetParent(wandRoot.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            visual.SetActive(true);

            // DestroyImmediate removes these components at once. A deferred Destroy would leave
            // them in place when the staff is configured and activated in the same frame.
            foreach (Collider col in visual.GetComponentsInChildren<Collider>(true)) {
                UnityEngine.Object.DestroyImmediate(col);
            }
            foreach (Rigidbody rb in visual.GetComponentsInChildren<Rigidbody>(true)) {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            foreach (NetworkBehaviour behaviour in visual.GetComponentsInChildren<NetworkBehaviour>(true)) {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            foreach (NetworkIdentity identity in visual.GetComponentsInChildren<NetworkIdentity>(true)) {
                UnityEngine.Object.DestroyImmediate(identity);
            }

            if (hasDonorBounds) {
                AutoAlignVisual(wandRoot, visual, donorBounds, kind);
            } else {
                Plugin.Log.LogWarning("Visual auto-align: donor bounds unavailable for " + kind);
            }

            // For Reality, the visual is moved so that its "Grip" child sits at the root's origin.
            // This replaces the bounds-centre offset set by the alignment step. The wand prop's
            // private tip fields are then pointed at the visual's "WandTip". Each of these steps
            // is skipped if its child is missing.
            if (kind == WandKind.Reality) {
                NetworkPuppetWandProp wandProp = wandRoot.GetComponentInChildren<NetworkPuppetWandProp>(true);
                Transform grip = visual.transform.Find("Grip");
                Transform tip = visual.transform.Find("WandTip");
                if (grip != null) {
                    visual.transform.position += wandRoot.transform.position - grip.position;
                }
                if (wandProp != null && tip != null) {
                    FieldInfo wandTipField = AccessTools.Field(typeof(NetworkPuppetWandProp), "wandTip");
                    wandTipField.SetValue(wandProp, tip);
                    FieldInfo vfxTipField = AccessTools.Field(typeof(NetworkPuppetWandProp), "vfxTip");
                    vfxTipField.SetValue(wandProp, tip);
                }
            }
        }

        /// <summary>
        /// Tries 16 fixed rotations. For each, it scales the visual uniformly so its longest side
        /// matches the donor's, then scores the shape. Example: donor (0.1,1,0.1) and a candidate
        /// (0.2,0.5,0.2) give scale 2 and size (0.4,1,0.4), a score of 2·ln4 ≈ 2.77. A candidate
        /// (0.5,0.2,0.2) scales to (1,0.4,0.4), a score of ln10+ln2.5+ln4 ≈ 4.61, so the first
        /// candidate wins.
        /// </summary>
        private static void AutoAlignVisual(GameObject wandRoot, GameObject visual, Bounds donorBounds, WandKind kind) {
            Vector3[] rotations = new Vector3[] {
                new Vector3(90f,0,0), new Vector3(-90f,0,0), new Vector3(0,0,0),
                new Vector3(0,90f,0), new Vector3(0,-90f,0), new Vector3(0,0,90f), new Vector3(0,0,-90f),
                new Vector3(90f,90f,0), new Vector3(90f,-90f,0), new Vector3(-90f,90f,0), new Vector3(-90f,-90f,0),
                new Vector3(0,180f,0), new Vector3(180f,0,0), new Vector3(0,0,180f),
                new Vector3(90f,180f,0), new Vector3(-90f,180f,0)
            };

            float bestScore = float.MaxValue;
            Quaternion bestRotation = Quaternion.identity;
            float bestScale = 1f;
            bool found = false;

            for (int index = 0; index < rotations.Length; index++) {
                // Position and scale are reset for each candidate, so every measurement starts
                // from the same unscaled, centred pose.
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localScale = Vector3.one;
                visual.transform.localRotation = Quaternion.Euler(rotations[index]);

                Bounds rawBounds;
                if (!TryGetVisualBoundsInRoot(wandRoot, visual, out rawBounds)) {
                    continue;
                }

                float rawLongest = Mathf.Max(rawBounds.size.x, Mathf.Max(rawBounds.size.y, rawBounds.size.z));
                float donorLongest = Mathf.Max(donorBounds.size.x, Mathf.Max(donorBounds.size.y, donorBounds.size.z));
                // Near-zero sizes are skipped, because dividing by them would produce an infinite
                // or huge scale.
                if (rawLongest < 0.0001f || donorLongest < 0.0001f) {
                    continue;
                }

                float scale = donorLongest / rawLongest;
                Vector3 scaled = rawBounds.size * scale;
                float score = AxisScore(scaled.x, donorBounds.size.x)
                            + AxisScore(scaled.y, donorBounds.size.y)
                            + AxisScore(scaled.z, donorBounds.size.z);
                if (IsBetterAlignment(score, bestScore)) {
                    bestScore = score;
                    bestRotation = visual.transform.localRotation;
                    bestScale = scale;
                    found = true;
                }
            }

            if (!found) {
                Plugin.Log.LogWarning("Visual auto-align failed for " + kind);
                return;
            }

            // The winning pose is applied again, because the loop left the visual in the last
            // candidate's rotation.
            visual.transform.localRotation = bestRotation;
            visual.transform.localScale = Vector3.one * bestScale;
            visual.transform.localPosition = Vector3.zero;

            Bounds alignedBounds;
            // The visual is moved so its bounds centre matches the donor's. If the measurement
            // fails, the visual stays at the origin.
            if (TryGetVisualBoundsInRoot(wandRoot, visual, out alignedBounds)) {
                Vector3 correction = donorBounds.center - alignedBounds.center;
                visual.transform.localPosition += correction;
            }

            Plugin.Log.LogInfo("Visual aligned " + kind + " | rotation=" + visual.transform.localEulerAngles + " | scale=" + bestScale.ToString("F3") + " | donorSize=" + donorBounds.size);
        }

        /// <summary>
        /// Scores a symmetric log ratio: a side twice or half the donor's size both score ln2 ≈
        /// 0.693. Clamping both sizes at 0.0001 keeps the logarithm finite.
        /// </summary>
        private static float AxisScore(float a, float b) {
            a = Mathf.Max(a, 0.0001f);
            b = Mathf.Max(b, 0.0001f);
            return Mathf.Abs(Mathf.Log(a / b));
        }

        /// <summary>
        /// A candidate must improve by more than 0.0001, so near ties keep the earlier rotation.
        /// The first finite score always beats float.MaxValue.
        /// </summary>
        internal static bool IsBetterAlignment(float score, float bestScore) {
            return score < bestScore - 0.0001f;
        }

        /// <summary>
        /// Maps all eight box corners, using index bits to choose min or max per axis. For example,
        /// index 5 (binary 101) gives (max.x, min.y, max.z). The result is the axis-aligned box
        /// around the mapped corners, which can be looser than the mesh itself.
        /// </summary>
        internal static Bounds TransformMeshBounds(Bounds bounds, Matrix4x4 meshToRoot) {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            Bounds result = new Bounds(meshToRoot.MultiplyPoint3x4(min), Vector3.zero);
            for (int index = 1; index < 8; index++) {
                Vector3 point = new Vector3(
                    (index & 1) == 0 ? min.x : max.x,
                    (index & 2) == 0 ? min.y : max.y,
                    (index & 4) == 0 ? min.z : max.z);
                result.Encapsulate(meshToRoot.MultiplyPoint3x4(point));
            }
            return result;
        }

        /// <summary>
        /// Composes each renderer's local TRS up to root, so the bounds are in the root's local
        /// space and don't depend on its world pose. Only mesh and skinned renderers count,
        /// including inactive or disabled ones. Mesh renderers without a shared mesh, and renderers
        /// that are not under root, are skipped. onlyInside limits the search but keeps root space.
        /// </summary>
        private static bool TryGetVisualBoundsInRoot(GameObject root, GameObject onlyInside, out Bounds result) {
            result = new Bounds();
            bool found = false;
            Renderer[] renderers = (onlyInside != null ? onlyInside : root).GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) {
                if (renderer == null || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))) {
                    continue;
                }
                Bounds localBounds;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null) {
                    localBounds = skinned.localBounds;
                }
                else {
                    MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                    if (meshFilter == null || meshFilter.sharedMesh == null) {
                        continue;
                    }
                    localBounds = meshFilter.sharedMesh.bounds;
                }

                Matrix4x4 meshToRoot = Matrix4x4.identity;
                Transform current = renderer.transform;
                while (current != null && current != root.transform) {
                    meshToRoot = Matrix4x4.TRS(current.localPosition, current.localRotation, current.localScale) * meshToRoot;
                    current = current.parent;
                }
                if (current != root.transform) {
                    continue;
                }

                Bounds mapped = TransformMeshBounds(localBounds, meshToRoot);
                if (!found) {
                    result = mapped;
                    found = true;
                }
                else {
                    // Encapsulating the two opposite corners of an axis-aligned box covers all of
                    // it.
                    result.Encapsulate(mapped.min);
                    result.Encapsulate(mapped.max);
                }
            }
            return found;
        }
    }
}
