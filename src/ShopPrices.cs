/*
 * Reads configured wand prices, clamps scaled vanilla wand prices, maps asset ids to custom wand
 * kinds and parses saved shop listing records. Every value comes from Balance config at the moment
 * it is read.
 */
using System;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class ShopPrices
{
    internal static int Frost => Balance.I("Shop", "FrostPrice");
    internal static int Chaos => Balance.I("Shop", "ChaosPrice");
    internal static int Reality => Balance.I("Shop", "RealityPrice");

    internal static int Custom(WandKind kind) => kind == WandKind.Frost ? Frost : kind == WandKind.Reality ? Reality : Chaos;
    internal static bool IsWandName(string name) => !string.IsNullOrEmpty(name) && name.IndexOf("wand", StringComparison.OrdinalIgnoreCase) >= 0;


    /// <summary>
    /// A price of 0 or less stays 0. Otherwise the original is scaled, rounded half away from zero,
    /// raised to the minimum and then capped at the maximum. For example, 100 × 1.5 gives 150
    /// before the clamp.
    /// </summary>
    internal static int Vanilla(int original) => original <= 0 ? 0 :
        (int)Math.Min(Balance.I("Shop", "VanillaMaximumPrice"), Math.Max(Balance.I("Shop", "VanillaMinimumPrice"),
            Math.Round((double)original * Balance.F("Shop", "VanillaPriceMultiplier"), MidpointRounding.AwayFromZero)));

    /// <summary>
    /// Checks the Chaos, Frost and Reality ids in that order. When nothing matches it returns false
    /// and leaves kind set to Reality.
    /// </summary>
    internal static bool TryCustom(uint assetId, out WandKind kind)
    { kind = WandKind.Chaos; if (assetId == NetworkWandRegistry.ChaosAssetId) return true; kind = WandKind.Frost; if (assetId == NetworkWandRegistry.FrostAssetId) return true; kind = WandKind.Reality; return assetId == NetworkWandRegistry.RealityAssetId; }

    /// <summary>
    /// A record must be "index:asset:flag" with exactly three fields, the flag exactly "0", an
    /// index within the listing count, and an asset that parses to a custom wand id. For example,
    /// "2:&lt;asset&gt;:0" with 5 listings gives index 2.
    /// </summary>
    internal static bool TrySavedListing(string record, int listingCount, out int index, out WandKind kind)
    {
        index = -1; kind = WandKind.Chaos;
        if (string.IsNullOrEmpty(record)) return false;
        string[] fields = record.Split(':');
        if (fields.Length != 3 || fields[2] != "0" || !int.TryParse(fields[0], out index) ||
            index < 0 || index >= listingCount) return false;
        return PropPersistence.TryParseAssetId(fields[1], out uint asset) && TryCustom(asset, out kind);
    }

}
