/*
 * Hooks the game's Shop through Harmony to add three custom wand kinds to the wand stock pool and
 * to reprice items for buying and selling. Install first resolves private Shop members by
 * reflection and then patches them. If any step fails, every patch is undone and the ready flag
 * stays false, so each hook does nothing. A price starts in BasePrice, which caches each asset's
 * first seen purchase price. ItemPriceSettings may then override it, and RegisterPrice records a
 * derived sell price while a Shop is the price source. Custom wand listings are spawned in place
 * of the game's SpawnListing, and the stock pool change is reverted when that Shop is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;
using YAPYAP.Utilities;

namespace YAPYAPExpanded;

internal static class ShopEconomy
{
    private const System.Reflection.BindingFlags Instance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
    /// <summary>
    /// Keyed by asset id, holding the first purchasePrice seen. ApplyPrice later overwrites
    /// purchasePrice, so without this cache each repricing would start from an already scaled
    /// value.
    /// </summary>
    private static readonly Dictionary<uint, int> OriginalPrices = new();
    /// <summary>
    /// Per-shop stock state, held in a weak table so the entry does not keep a destroyed Shop
    /// alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Shop, Stock> Stocks = new();
    /// <summary>
    /// Used as a set: only the presence of a prop as a key matters, and the stored object is never
    /// read.
    /// </summary>
    private static readonly ConditionalWeakTable<NetworkPuppetProp, object> NoRewards = new();
    private static readonly System.Reflection.FieldInfo SellMultiplier = AccessTools.Field(typeof(Shop), "sellPriceMultiplier");
    private static System.Reflection.FieldInfo WandSection, Listings;
    private static System.Reflection.MethodInfo SetPurchasable;
    private static bool ready;
    /// <summary>
    /// The Shop whose sell multiplier RegisterPrice reads. Awake sets it and Destroy clears it;
    /// while it is null, RegisterPrice skips writing config entries.
    /// </summary>
    private static Shop priceSource;

    /// <summary>
    /// Marks the prop so EffectiveWandPrice, RegisterPrice and PriceSell all yield 0 for it.
    /// GetValue adds the key only if it is absent, so repeated calls are harmless.
    /// </summary>
    internal static void SuppressReward(NetworkPuppetProp prop)
    {
        if (prop != null)
        {
            NoRewards.GetValue(prop, _ => new object());
            prop.purchasePrice = 0;
        }
    }

    /// <summary>
    /// Records what Prepare changed, so Destroy can restore the original pool array and free the
    /// template objects. Ready stops the templates from being added twice.
    /// </summary>
    private sealed class Stock
    {
        internal GameObject Templates;
        internal Shop.Section Section;
        internal Shop.Section.Pool[] OriginalPool;
        internal bool Ready;
    }

    /// <summary>
    /// All reflection lookups come before any patch. A missing member throws into the catch, which
    /// unpatches whatever was already hooked and leaves the ready flag false.
    /// </summary>
    internal static void Install()
    {
        var harmony = new Harmony("com.yapyapexpanded.mod.shop.v080");
        try
        {
            WandSection = typeof(Shop).GetField("wandSection", Instance) ?? throw new MissingFieldException("Shop.wandSection");
            Listings = typeof(Shop).GetField("allListings", Instance) ?? throw new MissingFieldException("Shop.allListings");
            SetPurchasable = typeof(Shop).GetMethod("SetUpItemPurchasable", Instance) ?? throw new MissingMethodException("Shop.SetUpItemPurchasable");
            if (SellMultiplier == null) throw new MissingFieldException("Shop.sellPriceMultiplier");
            Hook(harmony, "Awake", postfix: "Awake");
            // The third argument is the prefix, so Prepare runs before OnStartServer and Restock
            // and the extended pool is already in place when those methods run.
            Hook(harmony, "OnStartServer", "Prepare");
            Hook(harmony, "Restock", "Prepare");
            Hook(harmony, "SpawnListing", prefix: "SpawnListing");
            Hook(harmony, "TryRestoreShop", postfix: "Restore");
            Hook(harmony, "SetUpItemPurchasable", "PricePurchasable");
            // The prefix reprices the prop before the game computes its sell price, and the
            // postfix then replaces the returned value with the configured one.
            Hook(harmony, "GetSellPrice", "PricePurchasable", "PriceSell");
            Hook(harmony, "PurchaseItem", postfix: "Purchased");
            Hook(harmony, "OnTrySellItem", postfix: "Sold");
            Hook(harmony, "OnDestroy", "Destroy");
            ready = true;
            Plugin.Log.LogInfo("Shop economy ready: per-item purchase/sale config; existing prices retained by default.");
        }
        catch (Exception error)
        {
            ready = false; harmony.UnpatchSelf(); Plugin.Log.LogError("Shop integration disabled: " + error);
        }
    }

    /// <summary>
    /// DeclaredOnly limits the lookup to methods declared on Shop itself. A missing method throws,
    /// and Install catches it. PatchMethod returns null for a null name, so that side is left
    /// unpatched.
    /// </summary>
    private static void Hook(Harmony harmony, string name, string prefix = null, string postfix = null)
    {
        var method = typeof(Shop).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? throw new MissingMethodException("Shop." + name);
        harmony.Patch(method, prefix: PatchMethod(prefix), postfix: PatchMethod(postfix));
    }

    /// <summary>
    /// Torch props are rejected first. Custom wand asset ids always count. Any other prop needs the
    /// wand prop type, a name containing "wand" and at least one spell that is neither a voice
    /// spell nor a torch spell.
    /// </summary>
    internal static bool IsPricedWand(NetworkPuppetProp prop)
    {
        if (prop == null || prop is NetworkPuppetTorchProp { } || prop.GetComponentInChildren<TorchSpell>(true) != null)
            return false;
        var identity = prop.GetComponent<NetworkIdentity>();
        if (identity == null) return false;
        if (ShopPrices.TryCustom(identity.assetId, out _)) return true;
        return prop is NetworkPuppetWandProp && ShopPrices.IsWandName(prop.name) &&
               prop.GetComponentsInChildren<Spell>(true).Any(s => s is not VoiceSpell && s is not TorchSpell);
    }

    /// <summary>
    /// Suppressed props cost 0, and props without an asset id keep their current price. For the
    /// rest, the base price is registered for the settings list and then passed through any
    /// configured override.
    /// </summary>
    internal static int EffectiveWandPrice(NetworkPuppetProp prop)
    {
        if (prop == null) return 0;
        if (NoRewards.TryGetValue(prop, out _)) return 0;
        var identity = prop.GetComponent<NetworkIdentity>();
        if (identity == null || identity.assetId == 0) return prop.purchasePrice;
        int baseValue = BasePrice(prop, identity.assetId);
        if (priceSource != null) RegisterPrice(prop, baseValue);
        return ItemPriceSettings.Price(identity.assetId, false, baseValue);
    }

    /// <summary>
    /// Custom wands use their configured price, priced vanilla wands go through the Vanilla clamp,
    /// and all other props keep their original price. For example, if 100 is cached on the first
    /// call and ApplyPrice later sets purchasePrice to 150, the next call still starts from 100.
    /// </summary>
    private static int BasePrice(NetworkPuppetProp prop, uint asset)
    {
        if (!OriginalPrices.TryGetValue(asset, out int original))
        {
            original = prop.purchasePrice;
            OriginalPrices[asset] = original;
        }
        return ShopPrices.TryCustom(asset, out var custom) ? ShopPrices.Custom(custom) :
               IsPricedWand(prop) ? ShopPrices.Vanilla(original) : original;
    }

    internal static void ApplyPrice(NetworkPuppetProp prop)
    {
        if (prop == null || prop.GetComponent<NetworkIdentity>() == null) return;
        prop.purchasePrice = EffectiveWandPrice(prop);
    }

    /// <summary>
    /// Runs as a postfix. priceSource is set before DiscoverPrices so that RegisterPrice writes
    /// entries. It then reprices every network spawn prefab and each prop in the wand section's
    /// pool.
    /// </summary>
    private static void Awake(Shop __instance)
    {
        if (!ready) return;
        priceSource = __instance;
        DiscoverPrices();
        if (NetworkManager.singleton != null && NetworkManager.singleton.spawnPrefabs != null)
            foreach (var prefab in NetworkManager.singleton.spawnPrefabs)
                if (prefab != null) ApplyPrice(prefab.GetComponent<NetworkPuppetProp>());
        var section = WandSection.GetValue(__instance) as Shop.Section;
        if (section?.propPool != null)
            foreach (var pool in section.propPool)
                if (pool != null) ApplyPrice(pool.prop);
    }

    /// <summary>
    /// Runs only on the server. It reapplies Awake's pricing and then extends the wand pool once
    /// per Shop. Frost and Chaos templates are required and Reality is optional. On failure the
    /// templates are destroyed and Ready stays false, so the next Restock tries again.
    /// </summary>
    private static void Prepare(Shop __instance)
    {
        if (!ready || !NetworkServer.active) return;
        Awake(__instance);
        var stock = Stocks.GetValue(__instance, _ => new Stock());
        if (stock.Ready) return;
        var section = WandSection.GetValue(__instance) as Shop.Section;
        if (section?.propPool == null) return;
        // The templates are parented under an inactive object so they stay inactive in the scene.
        var templates = new GameObject("YAPYAPExpanded_ShopTemplates");
        templates.SetActive(false);
        try
        {
            var frost = NetworkWandRegistry.CreateShopTemplate(WandKind.Frost, templates.transform);
            var chaos = NetworkWandRegistry.CreateShopTemplate(WandKind.Chaos, templates.transform);
            var reality = NetworkWandRegistry.CreateShopTemplate(WandKind.Reality, templates.transform);
            if (frost == null || chaos == null)
                throw new InvalidOperationException("Custom wand donor or spell hooks not ready");
            var pools = new List<Shop.Section.Pool>(section.propPool);
            pools.Add(new Shop.Section.Pool { prop = frost.GetComponent<NetworkPuppetProp>(), weight = Balance.F("Shop", "FrostStockWeight") });
            pools.Add(new Shop.Section.Pool { prop = chaos.GetComponent<NetworkPuppetProp>(), weight = Balance.F("Shop", "ChaosStockWeight") });
            if (reality != null) pools.Add(new Shop.Section.Pool { prop = reality.GetComponent<NetworkPuppetProp>(), weight = Balance.F("Shop", "RealityStockWeight") });
            stock.Section = section;
            // The original array reference is kept so Destroy can put it back unchanged.
            stock.OriginalPool = section.propPool;
            stock.Templates = templates;
            section.propPool = pools.ToArray();
            stock.Ready = true;
            Plugin.Log.LogInfo("SHOP: Frost and Chaos added to normal wand stock pool.");
        }
        catch (Exception error)
        {
            UnityEngine.Object.Destroy(templates);
            Plugin.Log.LogError("Custom shop stock not ready; will retry on restock: " + error.Message);
        }
    }

    /// <summary>
    /// Prefix where __0 is the listing index and __1 is the prop to list. It returns false,
    /// skipping the game's method, only for custom wand asset ids, and every other prop is listed
    /// normally.
    /// </summary>
    private static bool SpawnListing(Shop __instance, int __0, NetworkPuppetProp __1)
    {
        if (!ready || !NetworkServer.active || __1 == null) return true;
        var identity = __1.GetComponent<NetworkIdentity>();
        if (identity == null || !ShopPrices.TryCustom(identity.assetId, out var kind)) return true;
        SpawnCustom(__instance, __0, kind);
        return false;
    }

    /// <summary>
    /// Returns early on an out-of-range index, a null listing, or a slot whose net id still refers
    /// to a spawned object. The wand is lifted so the bottom of its bounds meets the listing point:
    /// with the point at y 1.0 and the bounds minimum at 0.8, it rises by 0.2. Any failure after
    /// the spawn destroys the wand and rethrows.
    /// </summary>
    private static void SpawnCustom(Shop shop, int index, WandKind kind)
    {
        var listings = (ShopListing[])Listings.GetValue(shop);
        if (index < 0 || index >= listings.Length || index >= shop.ListingObjectNetIds.Count || listings[index] == null) return;
        var net = shop.ListingObjectNetIds[index];
        if (net != 0 && NetworkServer.spawned.ContainsKey(net)) return;
        var at = listings[index].point;
        var root = NetworkWandRegistry.SpawnServerAt(kind, at.position, at.rotation, false);
        if (root == null) throw new InvalidOperationException("Failed to spawn shop wand " + kind);
        try
        {
            var prop = root.GetComponent<NetworkPuppetProp>() ?? throw new MissingComponentException("Custom wand has no root NetworkPuppetProp");
            var bounds = Utility.GetWorldBounds(root.transform);
            root.transform.position += Vector3.up * (at.position.y - bounds.min.y);
            ApplyPrice(prop);
            SetPurchasable.Invoke(shop, new object[] { prop, true });
            shop.ListingObjectNetIds[index] = prop.netId;
            Plugin.Log.LogInfo("SHOP LISTING " + index + " | " + kind + " | price=" + prop.purchasePrice);
        }
        catch
        {
            NetworkServer.Destroy(root);
            throw;
        }
    }

    /// <summary>
    /// Postfix on TryRestoreShop that acts only when the restore succeeded. It splits the saved
    /// active-listing string on commas and respawns a custom wand for each record that parses to
    /// one.
    /// </summary>
    private static void Restore(Shop __instance, bool __result)
    {
        if (!ready || !NetworkServer.active || !__result || !Service.Get(out SaveManager save) ||
            !save.TryGetString("GAME.SHOP_ACTIVE", out string active) || string.IsNullOrEmpty(active)) return;
        var listings = (ShopListing[])Listings.GetValue(__instance);
        foreach (string record in active.Split(','))
            if (ShopPrices.TrySavedListing(record, listings.Length, out int index, out var kind))
                SpawnCustom(__instance, index, kind);
    }

    /// <summary>
    /// Used as the prefix for both SetUpItemPurchasable and GetSellPrice.
    /// </summary>
    private static void PricePurchasable(NetworkPuppetProp __0) { if (ready) ApplyPrice(__0); }

    internal static HarmonyMethod PatchMethod(string method) => method == null ? null : new HarmonyMethod(typeof(ShopEconomy).GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));

    /// <summary>
    /// Registers spawn prefabs first and then every loaded NetworkPuppetProp, inactive ones
    /// included. The same asset can therefore be registered more than once in one batch.
    /// </summary>
    internal static void DiscoverPrices() => ItemPriceSettings.Batch(delegate
    {
        if (NetworkManager.singleton != null && NetworkManager.singleton.spawnPrefabs != null)
            foreach (var prefab in NetworkManager.singleton.spawnPrefabs)
                if (prefab != null) RegisterPrice(prefab.GetComponent<NetworkPuppetProp>());
        foreach (var prop in UnityEngine.Resources.FindObjectsOfTypeAll<NetworkPuppetProp>())
            RegisterPrice(prop);
    });

    /// <summary>
    /// Returns the asset id, or 0 when the prop is null, suppressed or has no asset id. The sell
    /// price is 0 when the purchase price is 0 or less, and otherwise at least 1. For example, 100
    /// with a multiplier of 0.5 gives 50, and 1 with 0.3 rounds to 0 and is raised to 1. A
    /// multiplier of exactly 1 skips the rounding.
    /// </summary>
    private static uint RegisterPrice(NetworkPuppetProp prop, int? purchase = null)
    {
        if (prop == null) return 0;
        if (NoRewards.TryGetValue(prop, out _)) return 0;
        var identity = prop.GetComponent<NetworkIdentity>();
        if (identity == null || identity.assetId == 0) return 0;
        int purchasePrice = purchase ?? BasePrice(prop, identity.assetId);
        if (priceSource != null)
        {
            string localisationKey = prop.ItemData != null ? prop.ItemData.localisationKey : "";
            float sellMultiplier = (float)SellMultiplier.GetValue(priceSource);
            int sellPrice = purchasePrice <= 0 ? 0 : Mathf.Max(sellMultiplier == 1f ? purchasePrice : Mathf.RoundToInt(purchasePrice * sellMultiplier), 1);
            // The label is the prop name without "(Clone)", followed by its localisation key.
            ItemPriceSettings.Register(identity.assetId, prop.name.Replace("(Clone)", "").Trim() + " | " + localisationKey, purchasePrice, sellPrice);
        }
        return identity.assetId;
    }

    /// <summary>
    /// Postfix: suppressed props sell for 0. Otherwise the configured sell price replaces the
    /// result, with the game's own value as the fallback.
    /// </summary>
    private static void PriceSell(NetworkPuppetProp __0, ref int __result)
    {
        if (!ready || __0 == null) return;
        if (NoRewards.TryGetValue(__0, out _))
        {
            __result = 0;
            return;
        }
        uint asset = RegisterPrice(__0);
        if (asset != 0) __result = ItemPriceSettings.Price(asset, true, __result);
    }

    /// <summary>
    /// Requests a save only for a purchased prop that is no longer flagged as a shop item. A sale
    /// saves immediately.
    /// </summary>
    private static void Purchased(Interactable __0)
    { if (ready && NetworkServer.active && __0 is NetworkPuppetProp { IsShopItem: false }) WandPersistence.RequestSave(true); }
    private static void Sold() { if (ready && NetworkServer.active) WandPersistence.SaveNow(true, true); }

    /// <summary>
    /// Clears priceSource if it belongs to this Shop, then restores the original pool, destroys the
    /// template objects and drops the stock entry.
    /// </summary>
    private static void Destroy(Shop __instance)
    {
        if (priceSource == __instance) priceSource = null;
        if (!Stocks.TryGetValue(__instance, out var stock)) return;
        if (stock.Ready && stock.Section != null) stock.Section.propPool = stock.OriginalPool;
        if (stock.Templates != null) UnityEngine.Object.Destroy(stock.Templates);
        Stocks.Remove(__instance);
    }
}
