/*
 * Makes saved custom wands restorable by intercepting the game's prefab lookup and prefab spawning
 * for custom asset IDs and answering them with wand templates and server-spawned scaled wands.
 * Each spawned wand is recorded with its kind and position, and the inventory restore postfix
 * attaches the inventory that received it. The two Consume methods then let other code claim each
 * recorded wand once, either as held by the local pawn or as lying at a given spot. Clear resets
 * the templates and records.
 */
using System; using System.Collections.Generic; using System.Reflection; using HarmonyLib; using Mirror; using UnityEngine; using YAPYAP;
namespace YAPYAPExpanded
{
    internal static class NativeWandPersistence
    {
        /// <summary>
        /// One restored wand: where it spawned, which inventory took it, and whether a fallback has
        /// already claimed it.
        /// </summary>
        private sealed class Restored { internal GameObject Object; internal WandKind Kind; internal Vector3 Position; internal PawnInventory Inventory; internal bool Consumed; }
        /// <summary>
        /// One lazily built template per wand kind, kept under the hidden template root.
        /// </summary>
        private static readonly Dictionary<WandKind, GameObject> templates = new Dictionary<WandKind, GameObject>();
        private static readonly List<Restored> restored = new List<Restored>();
        private static GameObject templateRoot;

        internal static SpellHook[] Resolve()
        {
            return new[] {
                new SpellHook { Target = typeof(GameManager).GetMethod("TryGetNetworkPrefabFromAssetId", new[] { typeof(uint), typeof(NetworkIdentity).MakeByRefType() }), Prefix = "Lookup" },
                new SpellHook { Target = typeof(YapNetworkManager).GetMethod("SpawnNetworkPrefab", new[] { typeof(NetworkIdentity), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(bool) }), Prefix = "Spawn" },
                new SpellHook { Target = typeof(PawnInventory).GetMethod("TryRestoreProp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(SaveManager), typeof(string), typeof(string), typeof(NetworkPuppetProp).MakeByRefType() }, null), Postfix = "InventoryRestored" } };
        }
        internal static void Install()
        {
            var specs = Resolve();
            // Every target is checked before anything is patched, so a missing method fails the
            // whole install instead of leaving some hooks in place.
            foreach (var spec in specs) if (spec.Target == null || spec.Target.IsAbstract || spec.Target.GetMethodBody() == null) throw new MissingMethodException("Native custom-wand persistence target is unavailable.");
            var harmony = new Harmony("com.yapyapexpanded.mod.nativewands");
            try
            {
                foreach (var spec in specs) harmony.Patch(spec.Target, spec.Prefix == null ? null : new HarmonyMethod(typeof(NativeWandPersistence), spec.Prefix),
                    spec.Postfix == null ? null : new HarmonyMethod(typeof(NativeWandPersistence), spec.Postfix));
            }
            catch { harmony.UnpatchSelf(); throw; }
        }
        private static bool Lookup(uint __0, ref NetworkIdentity __1, ref bool __result)
        {
            WandKind kind;
            // Other asset IDs run the game's own lookup.
            if (!ShopPrices.TryCustom(__0, out kind)) return true;
            __1 = null; __result = false;
            GameObject template;
            if (!templates.TryGetValue(kind, out template) || template == null)
            {
                // The root is inactive and survives scene loads, so templates under it stay inert
                // and are reused across scenes.
                if (templateRoot == null) { templateRoot = new GameObject("Expanded_NativeSaveTemplates"); templateRoot.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(templateRoot); }
                template = NetworkWandRegistry.CreateShopTemplate(kind, templateRoot.transform);
                // Returning false skips the original lookup and reports no prefab when no template
                // can be built.
                if (template == null) return false;
                templates[kind] = template;
            }
            __1 = template.GetComponent<NetworkIdentity>(); __result = __1 != null;
            return false;
        }
        private static bool Spawn(NetworkIdentity __0, Vector3 __1, Quaternion __2, Vector3 __3, bool __4, ref NetworkIdentity __result)
        {
            WandKind kind;
            // Custom wands replace the original spawn; on clients the result is null because only
            // the server spawns.
            if (__0 == null || !ShopPrices.TryCustom(__0.assetId, out kind)) return true;
            __result = null;
            if (!NetworkServer.active) return false;
            var spawned = NetworkWandRegistry.SpawnServerScaledAt(kind, __1, __2, true, __3);
            if (spawned == null) return false;
            __result = spawned.GetComponent<NetworkIdentity>();
            if (__4) SpawnedObjectTracker.RegisterObject(spawned);
            // The spawn position is recorded for matching by ConsumeWorldFallback.
            restored.Add(new Restored { Object = spawned, Kind = kind, Position = __1 });
            return false;
        }
        private static void InventoryRestored(PawnInventory __instance, NetworkPuppetProp __3, bool __result)
        {
            if (!__result || __3 == null) return;
            // Links the first record whose object the inventory restored.
            foreach (var item in restored) if (item.Object == __3.gameObject) { item.Inventory = __instance; break; }
        }
        internal static bool ConsumeInventoryFallback(WandKind kind)
        {
            // Claims the first unclaimed live wand of this kind held by the local pawn's
            // inventory; each record can be claimed only once.
            foreach (var item in restored) if (!item.Consumed && item.Object != null && item.Kind == kind && item.Inventory != null
                && item.Inventory.GetComponent<Pawn>() == Pawn.LocalInstance) { item.Consumed = true; return true; }
            return false;
        }
        internal static bool ConsumeWorldFallback(WandKind kind, Vector3 position)
        {
            // Matches only wands not in an inventory and within 0.1 units of the position, since
            // the squared distance must be under 0.01.
            foreach (var item in restored) if (!item.Consumed && item.Object != null && item.Inventory == null && item.Kind == kind
                && (item.Position - position).sqrMagnitude < 0.01f) { item.Consumed = true; return true; }
            return false;
        }
        internal static void Clear()
        {
            templates.Clear(); restored.Clear();
            // Destroying the root also destroys every cached template beneath it.
            if (templateRoot != null) UnityEngine.Object.Destroy(templateRoot);
            templateRoot = null;
        }
    }
}
