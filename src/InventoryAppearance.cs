/*
 * Gives the mod's wand kinds their inventory icons and names, identifies a prop's kind, and shows
 * or hides the wand's custom visual child as the wand moves in and out of inventory. Initialize
 * must run before Icon can return sprites, because icons are read from disk once into static
 * fields. Harmony patches on the wand prop hide the visual on entering inventory and show it on
 * exit, pickup and drop. Several of these patches also request a wand save, but only on the
 * server. InventoryPersistencePatcher hooks the game's inventory persist and drop-all methods so
 * that wand state is saved or captured before they run.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;
using UnityObject = UnityEngine.Object;

namespace YAPYAPExpanded;

internal static class InventoryAppearance
{
    private static Sprite _chaosIcon;
    private static Sprite _frostIcon;
    private static Sprite _realityIcon;

    internal static string ChaosDisplayName => Loc.Text("wand.chaos.name");
    internal static string FrostDisplayName => Loc.Text("wand.frost.name");

    internal static void Initialize()
    {
        // A missing or undecodable file leaves its icon null, and the log line reports only the
        // chaos and frost icons.
        _realityIcon = LoadIcon("reality.png", "RealityInventoryIcon");
        _chaosIcon = LoadIcon("chaos.png", "YAPYAPExpanded_ChaosInventoryIcon");
        _frostIcon = LoadIcon("frost.png", "YAPYAPExpanded_FrostInventoryIcon");
        Plugin.Log.LogInfo("Inventory icons loaded | Chaos=" + (_chaosIcon != null) + " | Frost=" + (_frostIcon != null));
    }

    /// <summary>
    /// Any kind other than Reality or Frost gets the chaos icon.
    /// </summary>
    internal static Sprite Icon(WandKind kind) => kind == WandKind.Reality ? _realityIcon : kind == WandKind.Frost ? _frostIcon : _chaosIcon;

    internal static bool TryGetKind(NetworkPuppetProp prop, out WandKind kind)
    {
        // Kind is Chaos whenever the method returns false, so callers must check the result rather
        // than the kind.
        kind = WandKind.Chaos;
        if (prop == null) return false;
        // A CustomWandIdentity on the prop or a parent takes precedence, and the network asset id
        // is checked only when no such component exists.
        CustomWandIdentity identity = prop.GetComponentInParent<CustomWandIdentity>();
        if (identity != null) { kind = identity.Kind; return true; }

        NetworkIdentity ni = prop.GetComponentInParent<NetworkIdentity>();
        if (ni == null) return false;
        if (ni.assetId == NetworkWandRegistry.ChaosAssetId) { kind = WandKind.Chaos; return true; }
        if (ni.assetId == NetworkWandRegistry.FrostAssetId) { kind = WandKind.Frost; return true; }
        if (ni.assetId == NetworkWandRegistry.RealityAssetId) { kind = WandKind.Reality; return true; }
        return false;
    }
    internal static string GetDisplayName(WandKind kind) => kind == WandKind.Reality ? Loc.Text("wand.reality.name") : kind == WandKind.Chaos ? ChaosDisplayName : FrostDisplayName;

    internal static void SetCustomVisualVisible(NetworkPuppetProp prop, bool visible)
    {
        if (!TryGetKind(prop, out WandKind kind)) return;
        NetworkIdentity identity = prop.GetComponentInParent<NetworkIdentity>();
        if (identity == null) return;
        // The child is named after the enum value, for example Frost_CustomVisual. A direct child
        // is tried first, then the whole hierarchy including inactive objects.
        string childName = kind + "_CustomVisual";
        Transform root = identity.transform, child = root.Find(childName);
        if (child == null)
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == childName) { child = t; break; }
        // SetActive is called only when the state actually changes.
        if (child != null && child.gameObject.activeSelf != visible) child.gameObject.SetActive(visible);
    }

    internal static int FindInventorySlotIndex(NetworkPuppetProp prop)
    {
        if (prop == null)
            return -1;

        UIInventorySlot[] slots;
        try
        {
            // FindObjectsOfTypeAll also returns prefab and asset instances, which is why slots
            // outside a valid scene are skipped below.
            slots = Resources.FindObjectsOfTypeAll<UIInventorySlot>();
        }
        catch
        {
            return -1;
        }

        for (int i = 0; i < slots.Length; i++)
        {
            UIInventorySlot slot = slots[i];
            if (slot == null || !slot.gameObject.scene.IsValid())
                continue;

            InventoryItem item;
            try
            {
                item = slot.CurrentItem;
            }
            catch
            {
                continue;
            }

            // The first live slot holding this exact prop instance decides the result; if no slot
            // holds it, the method returns -1.
            if (!item.IsEmpty && item.PropInstance == prop)
                return GetSlotIndex(slot);
        }

        return -1;
    }

    private static int GetSlotIndex(UIInventorySlot slot)
    {
        if (slot == null)
            return -1;

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        Type type = slot.GetType();
        // For each name, the property is tried before the field, and the first int found wins. A
        // slot whose only match is a field named index holding 3 yields 3. Non-int values and
        // throwing getters fall through to the next candidate.
        string[] names = new string[] { "SlotIndex", "slotIndex", "_slotIndex", "Index", "index" };

        for (int i = 0; i < names.Length; i++)
        {
            PropertyInfo property = type.GetProperty(names[i], flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    object value = property.GetValue(slot, null);
                    if (value is int)
                        return (int)value;
                }
                catch
                {
                }
            }

            FieldInfo field = type.GetField(names[i], flags);
            if (field != null)
            {
                try
                {
                    object value = field.GetValue(slot);
                    if (value is int)
                        return (int)value;
                }
                catch
                {
                }
            }
        }

        return -1;
    }

    internal static bool IsCustomVisualVisible(NetworkIdentity identity)
    {
        // Identities without a mod asset id are reported visible, as is a mod wand whose visual
        // child cannot be found.
        if (identity == null || !NetworkWandRegistry.IsOurAssetId(identity.assetId))
            return true;

        // Any mod asset id that is neither chaos nor reality maps to the frost visual name.
        string childName = identity.assetId == NetworkWandRegistry.ChaosAssetId ? (WandKind.Chaos + "_CustomVisual") : (identity.assetId == NetworkWandRegistry.RealityAssetId ? (WandKind.Reality + "_CustomVisual") : (WandKind.Frost + "_CustomVisual"));
        Transform child = identity.transform.Find(childName);
        // Like SetCustomVisualVisible, a visual deeper than a direct child is found too.
        if (child == null)
            foreach (Transform t in identity.transform.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == childName) { child = t; break; }
        return child == null || child.gameObject.activeSelf;
    }

    private static Sprite LoadIcon(string fileName, string spriteName)
    {
        try
        {
            string iconPath = Path.Combine(AssetLoader.Directory, "icons", fileName);
            if (!File.Exists(iconPath))
            {
                Plugin.Log.LogWarning("Inventory icon file not found: " + iconPath);
                return null;
            }

            byte[] bytes = File.ReadAllBytes(iconPath);
            // The 2x2 size is replaced by the image's own size when LoadImage succeeds. A failed
            // decode destroys the texture and returns null.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = spriteName + "_Texture";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            if (!ImageConversion.LoadImage(texture, bytes, false))
            {
                UnityObject.Destroy(texture);
                return null;
            }

            // The sprite covers the whole texture, pivots at its centre and uses 100 pixels per
            // unit.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f
            );
            sprite.name = spriteName;
            return sprite;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Inventory icon load failed for " + fileName + ": " + ex.Message);
            return null;
        }
    }
}

[HarmonyPatch(typeof(NetworkPuppetWandProp), nameof(NetworkPuppetWandProp.OnEnteredInventory))]
internal static class ModWandEnteredInventoryPatch
{
    /// <summary>
    /// Runs as a prefix, so the visual is already hidden when the game's OnEnteredInventory
    /// executes.
    /// </summary>
    private static void Prefix(NetworkPuppetWandProp __instance)
    {
        InventoryAppearance.SetCustomVisualVisible(__instance, false);
    }

    private static void Postfix(NetworkPuppetWandProp __instance)
    {
        // Only the server requests a save; on clients this patch does nothing.
        if (NetworkServer.active)
            WandPersistence.RequestSave(false);
    }
}

[HarmonyPatch(typeof(NetworkPuppetWandProp), nameof(NetworkPuppetWandProp.OnExitedInventory))]
internal static class ModWandExitedInventoryPatch
{
    private static void Postfix(NetworkPuppetWandProp __instance)
    {
        InventoryAppearance.SetCustomVisualVisible(__instance, true);
        if (NetworkServer.active)
            WandPersistence.RequestSave(false);
    }
}

[HarmonyPatch(typeof(NetworkPuppetWandProp), nameof(NetworkPuppetWandProp.OnPickedUp))]
internal static class ModWandPickedUpPatch
{
    private static void Postfix(NetworkPuppetWandProp __instance)
    {
        InventoryAppearance.SetCustomVisualVisible(__instance, true);
    }
}

[HarmonyPatch(typeof(NetworkPuppetWandProp), nameof(NetworkPuppetWandProp.OnDropped))]
internal static class ModWandDroppedPatch
{
    private static void Postfix(NetworkPuppetWandProp __instance)
    {
        InventoryAppearance.SetCustomVisualVisible(__instance, true);
        if (NetworkServer.active)
            WandPersistence.RequestSave(false);
    }
}

internal static class InventoryPersistencePatcher
{
    /// <summary>
    /// Records every method already patched, so calling Install again never adds a second prefix to
    /// the same method.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<MethodBase> Patched = new System.Collections.Generic.HashSet<MethodBase>();

    internal static void Install(Harmony harmony)
    {
        if (harmony == null)
            return;

        try
        {
            Assembly gameAssembly = typeof(Pawn).Assembly;
            // The type is resolved by name, so if it is absent a warning is logged and no hooks
            // are added.
            Type inventoryType = gameAssembly.GetType("YAPYAP.PawnInventory", false);
            if (inventoryType == null)
            {
                Plugin.Log.LogWarning("Inventory persistence hooks: YAPYAP.PawnInventory type not found");
                return;
            }

            int persistHooks = PatchNamed(harmony, inventoryType, "ServerPersistInventory", nameof(BeforeVanillaInventoryPersist));
            int dropAllHooks = PatchNamed(harmony, inventoryType, "SvDropAllItemsFromInventory", nameof(BeforeVanillaDropAll));

            Plugin.Log.LogInfo("Inventory persistence hooks installed | ServerPersistInventory=" + persistHooks + " | SvDropAllItemsFromInventory=" + dropAllHooks);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Inventory persistence hook install failed safely: " + ex);
        }
    }

    private static int PatchNamed(Harmony harmony, Type type, string methodName, string prefixName)
    {
        int patched = 0;
        MethodInfo prefix = typeof(InventoryPersistencePatcher).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static);
        if (prefix == null)
            return 0;

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        // Every overload with the given name is patched, static or instance, and the count of
        // overloads patched is returned. A count of 0 means no hook was added.
        foreach (MethodInfo method in type.GetMethods(flags))
        {
            if (method == null || method.Name != methodName || Patched.Contains(method))
                continue;

            try
            {
                harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                Patched.Add(method);
                patched++;
                Plugin.Log.LogInfo("Inventory persistence hook active: " + type.FullName + "." + method.Name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Inventory persistence hook skipped for " + methodName + ": " + ex.Message);
            }
        }

        return patched;
    }

    /// <summary>
    /// This prefix takes no parameters, so it fits any overload and queues a wand save before the
    /// game persists the inventory.
    /// </summary>
    private static void BeforeVanillaInventoryPersist()
    {
        WandPersistence.RequestSave(false);
    }

    private static void BeforeVanillaDropAll()
    {
        // Captures wand state before the game empties the inventory, passing the hooked method's
        // name.
        WandPersistence.CaptureBeforeMassInventoryDrop("PawnInventory.SvDropAllItemsFromInventory");
    }
}
