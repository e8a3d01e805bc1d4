/*
 * Declares every tunable balance value of the expansion by passing section, key, default, allowed
 * range, a flag and a description to Balance.Add. Register works through the shop, class, upgrade,
 * trait, voting, spell and night-event settings in turn. Spell expands one call into a fixed set
 * of per-spell keys. Price and Number fix the range and flag for the two common shapes: prices
 * always span 0 to 100000 with the flag true, while numbers take their own range with the flag
 * false. Nothing is read back here; this code only registers entries.
 */
namespace YAPYAPExpanded;

internal static class ReleaseBalance
{
    /// <summary>
    /// The section and key strings double as identifiers, so changing either one registers a
    /// different entry rather than renaming the old one.
    /// </summary>
    internal static void Register()
    {
        // Shop
        Price("Shop", "RealityPrice", 250, "Initial Reality staff price in gold coins, used to populate its ItemPrices section once. Edit that section for exact purchase/sale prices.");
        // This goes through Number, so it is registered with the flag false even though its
        // default of 1 is whole.
        Number("Shop", "RealityStockWeight", 1, 0, 20, "Weight of the Reality staff in the existing shop pool.");
        Price("Shop", "RerollFirstPrice", 20, "First native shop restock price. Native stock selection and reset rules are unchanged.");
        Price("Shop", "RerollPriceIncrease", 20, "Price increase after each native restock.");
        // Classes
        string[] classes = ["Mage", "Scout", "Heavy", "Scavenger"]; int[] classPrices = [300, 250, 350, 325];
        // Names and prices are paired by index, giving Mage 300, Scout 250, Heavy 350 and
        // Scavenger 325. The loop bound comes from classes, so adding a name without a matching
        // price would throw an index error.
        for (int i = 0; i < classes.Length; i++) Price("Classes", classes[i] + "Price", classPrices[i], "Price in team gold; one active class per player.");
        Number("Classes", "ResetRefundFraction", .5, 0, 1, "Fraction of the actual paid class price refunded on reset, rounded down.");
        Number("Classes", "MageCooldownReduction", .18, 0, .75, "Cooldown reduction fraction for the Mage class.");
        Number("Classes", "ScoutSpeedBonus", .12, 0, .5, "Movement speed bonus fraction for the Scout class.");
        Number("Classes", "ScoutNoiseReduction", .2, 0, .9, "Reduction of the native player noise event radius.");
        Number("Classes", "HeavyMagicDamageBonus", .3, 0, 2, "Bonus fraction applied to spell damage only, never destruction rewards.");
        // This calls Balance.Add directly with the flag true and a 0 to 200 range, like the other
        // whole-number counts, instead of going through Number.
        Balance.Add("Classes", "HeavyHealthBonus", 20, 0, 200, true, "Additional maximum health while Heavy is active.");
        Number("Classes", "HeavySpeedPenalty", .1, 0, .75, "Movement speed penalty fraction while Heavy is active.");
        Number("Classes", "HeavyStaminaPenalty", .15, 0, .75, "Maximum stamina penalty fraction while Heavy is active.");
        // The minimum of 1 means Scavenger always grants at least one extra slot; the maximum is
        // 2.
        Balance.Add("Classes", "ScavengerExtraSlots", 1, 1, 2, true, "Additional inventory capacity while Scavenger is active.");
        Number("Classes", "ScavengerScoreBonus", .25, 0, 2, "Bonus fraction for item destruction scores attributed to this player, applied once.");
        // Upgrades
        Balance.Add("UpgradeStamina", "BonusPerLevel", 5, 1, 50, true, "Maximum stamina added per level; four levels.");
        int[] staminaPrices = [60, 90, 120, 160];
        // The fixed bound of 4 must match staminaPrices. It produces Level1Price to Level4Price at
        // 60, 90, 120 and 160.
        for (int i = 0; i < 4; i++) Price("UpgradeStamina", "Level" + (i + 1) + "Price", staminaPrices[i], "PROVISIONAL stamina upgrade price; not an approved final balance value.");
        // Both arrays hold three values, matching the loop bound of 3 below.
        int[] shieldPrices = [200, 300, 400], capacities = [15, 30, 50];
        // Prices and capacities share the index i, so Level1 is 200 gold with capacity 15, Level2
        // is 300 with 30, and Level3 is 400 with 50. Each level registers one Price key and one
        // Capacity key.
        for (int i = 0; i < 3; i++) { Price("UpgradeShield", "Level" + (i + 1) + "Price", shieldPrices[i], "Price for this shield upgrade in team gold."); Balance.Add("UpgradeShield", "Level" + (i + 1) + "Capacity", capacities[i], 1, 500, true, "Shield capacity at this level; overflow damage reaches health."); }
        Number("UpgradeShield", "RegenAmount", 1, .1, 20, "Shield restored per regeneration interval; does not heal HP.");
        Number("UpgradeShield", "RegenInterval", 2.5, .1, 30, "Seconds between shield regeneration ticks.");
        // Traits
        string[] traits = ["Quick", "Powerful", "LongRange", "Lasting", "Wide", "Stable", "Unstable", "Light", "Slow", "Weak", "ShortRange", "Brief", "Narrow", "Heavy"];
        // The list holds the positive and the negative traits; every one gets a
        // "<Name>Weight" key defaulting to 1.
        foreach (string t in traits) Number("Traits", t + "Weight", 1, 0, 10, "Relative frequency in host-balanced property assignment, not per spell. Equal positive weights produce equal counts for a compatible pool; random ties vary order. Zero disables a property. Reforging excludes the current property without resetting its pool history.");
        Number("Traits", "QuickCooldownReduction", .08, 0, .5, "Cooldown reduction on the specific purchased Quick wand.");
        Number("Traits", "PowerfulDamageBonus", .12, 0, 1, "Spell damage bonus on the specific Powerful wand.");
        Number("Traits", "RangeBonus", .15, 0, 1, "Range bonus on a compatible Long-range wand.");
        Number("Traits", "DurationBonus", .15, 0, 1, "Effect duration bonus on a compatible Lasting wand.");
        Number("Traits", "RadiusBonus", .10, 0, 1, "Area radius bonus on a compatible Wide wand.");
        Number("Traits", "StableNegativeWeight", .5, 0, 1, "Weight multiplier for the destructive face-one Multiplier outcome on Stable wands.");
        Number("Traits", "UnstableChance", .25, 0, 1, "Chance per eligible cast to randomly change strength. PROVISIONAL.");
        Number("Traits", "UnstableStrength", .15, 0, .5, "Symmetric enhancement/weakening fraction on Unstable wands. PROVISIONAL.");
        Number("Traits", "LightSpeedBonus", .03, 0, .2, "Movement speed bonus while holding a Light wand. PROVISIONAL.");
        Number("Traits", "SlowCooldownIncrease", .08, 0, .5, "Cooldown increase on the specific Slow wand. Zero-cooldown spells stay instant.");
        Number("Traits", "WeakDamagePenalty", .12, 0, .75, "Offensive spell damage reduction on a compatible Weak wand. Self-damage costs and destruction scores are unchanged.");
        Number("Traits", "ShortRangePenalty", .15, 0, .75, "Target/projectile range reduction on a compatible Short-range wand.");
        Number("Traits", "BriefDurationPenalty", .15, 0, .75, "Effect duration reduction on a compatible Brief wand. Anchor is excluded.");
        Number("Traits", "NarrowRadiusPenalty", .10, 0, .75, "Area radius reduction on a compatible Narrow wand. The traversable portal aperture is excluded to preserve player clearance.");
        // This shares the key name HeavySpeedPenalty with the class setting; only the section,
        // Traits rather than Classes, keeps the two entries apart.
        Number("Traits", "HeavySpeedPenalty", .03, 0, .2, "Movement speed reduction while a Heavy wand is actually held. Duplicate held traits do not stack; Light and Heavy combine additively.");
        Number("Traits", "ReforgePriceFraction", .25, .01, 1, "Fraction of base wand price for reforging, rounded up.");
        // Voting
        Price("Voting", "PriceThreshold", 200, "Team purchases at or above this price require a vote; single-player bypasses voting.");
        Number("Voting", "Timeout", 20.0, 5, 60, "Voting timeout in seconds. Majority of submitted votes and ceil(team/2) participation are required. PROVISIONAL.");
        // Spells
        Spell("ReverseGravity", 1, 30, 5, 10, 30); Spell("Randomize", 1, 90, 0, 7, 90); Spell("Portal", 2, 30, 1.05, 30, 0); Spell("Anchor", 1, 120, 0, 30, 120);
        Number("Randomize", "NpcPropDuration", 5, 1, 30, "Duration of temporary NPC-to-prop transformation.");
        Number("Randomize", "MonsterProbability", .5, 0, 1, "Probability to pick a monster rather than a prop. PROVISIONAL.");
        Number("Randomize", "MaximumPropMass", 45, 1, 100, "Maximum mass of supported transformation props.");
        Number("Randomize", "FallKillDepth", 80, 10, 300, "Fallback lethal depth below transformation start; native death zones also kill the original NPC.");
        // The spell name is the section, so these Portal settings land in the same section as the
        // keys Spell registered above.
        Number("Portal", "ReentryDelay", .45, .1, 2, "Acknowledgement window for duplicate portal network requests. Real plane crossings, including a deliberate reverse crossing, remain possible during this window.");
        Number("Portal", "ExitClearance", .15, .05, .5, "Collision clearance band around the portal plane in metres. This never adds a teleport offset.");
        Number("Portal", "OpeningBackingDepth", .5, .05, 2, "Maximum additional depth in metres behind the selected static portal face for parallel backing colliders sharing the opening. Unrelated, oblique, moving and front surfaces retain collisions. Host-authoritative.");
        Number("Portal", "PlacementSeparation", 2, 1, 10, "Minimum separation between paired portals.");
        Number("Portal", "MaximumSpeed", 80, 10, 150, "Legacy safety setting retained for configuration compatibility. Normal portal traversal never clamps or changes momentum.");
        Number("Portal", "NpcLandingProbeDistance", .3, .05, 1, "Maximum gap in metres from the actual NPC collider bottom to a physical static floor before portal navigation may resume. Prevents airborne snapping to a nearby NavMesh.");
        Number("Portal", "NpcNavigationSnapDistance", .25, .02, 1, "Maximum distance in metres between verified physical landing support and the selected output NavMesh. Kept small to avoid migrating to another floor or through a wall.");
        Balance.Add("Portal", "MaximumGrabPortalHops", 16, 1, 64, true, "Maximum connected portal hops between a physically grabbed object and its holder. Uses native grab forces and release distance in the connected space; exceeding this safety bound releases the local grab. Equipped hand wands keep their native attachment.");
        Balance.Add("Portal", "MaximumPhysicalProxies", 16, 1, 64, true, "Maximum simultaneous split-body collision counterparts. They contain no gameplay scripts or identities. Host-authoritative; excess bodies keep native physics without an exit collision counterpart.");
        Number("Portal", "SurfaceCutDepth", 3, .2, 8, "Maximum depth in metres used to measure and cut the selected wall inside the portal aperture. Other colliders and geometry outside the aperture retain collisions.");
        Number("Portal", "BodyRightingSeconds", .25, .05, 1, "Host-synchronised time to stand upright after the entire capsule clears an oriented portal. Momentum and gravity remain unchanged; local camera roll has a separate visual setting.");
        // Gravity and nights
        Number("ReverseGravity", "MaximumBodyMass", 150, 1, 1000, "Maximum mass for local gravity physics selection.");
        // This switch is stored as a whole-number entry with range 0 to 1, so only the two
        // documented values fit.
        Balance.Add("ReverseGravity", "FirstLandingProtection", 1, 0, 1, true, "1 protects gravity-direction collision damage, extra hit impulse and collision ragdoll from each gravity transition until the first static landing completes; 0 keeps vanilla collision damage. Direct attacks and death zones remain active. Host-authoritative.");
        Number("ReverseGravity", "LandingNormalAlignment", .5, .1, .95, "Minimum dot product between contact normal and current gravity-up to count as a landing, not a side-wall hit. Host-authoritative.");
        Number("ReverseGravity", "LandingSupportSpeed", 1, .1, 5, "Maximum absolute gravity-axis speed in metres/second at native grounded static support to finish first-landing protection when the ride-height spring catches the player before physical contact. A ray hit during fast flight alone does not end protection. Host-authoritative.");
        // Each of the five night types gets a <Name>Weight key. HeavyGravity defaults to 0.5 and
        // the other four to 1, so with all enabled HeavyGravity starts at half the weight of each
        // other type.
        foreach (string e in new[] { "Fog", "UnstableMagic", "HeavyGravity", "FishApocalypse", "Hunt" }) Number("NightEvents", e + "Weight", e == "HeavyGravity" ? .5 : 1, 0, 10, "Relative host selection weight for this special night. A zero weight disables this type. The previous special type is skipped when another enabled type exists.");
        Number("NightEvents", "Chance", .6, 0, 1, "Host-selected probability of one special modifier before each night. Standard chance is 60 percent.");
        Number("NightEvents", "FogDensity", .09, .01, .3, "Additional fog extinction density during fog nights. Converted to the game's native Buto units without changing shared scene profiles. Restart after editing.");
        Number("NightEvents", "UnstableStrength", .12, 0, .5, "Symmetric random magic strength adjustment; Anchor is excluded. PROVISIONAL.");
        Number("NightEvents", "GravityMultiplier", 1.5, 1, 3, "Prop gravity and impact mass multiplier during Heavy Gravity. PROVISIONAL.");
        Number("NightEvents", "FishInterval", 8, 2, 60, "Seconds between extra physical fish spawns. PROVISIONAL.");
        Balance.Add("NightEvents", "MaximumFish", 24, 1, 64, true, "Maximum concurrent apocalypse fish; native physical fish are reused.");
        Number("NightEvents", "HuntSpeedMultiplier", 1.2, 1, 2, "Activity/movement multiplier for existing NPCs during Hunt. PROVISIONAL.");
        Price("NightEvents", "HuntSuccessGold", 40, "Additional team gold on a successfully completed Hunt night. PROVISIONAL.");
    }
    /// <summary>
    /// Section is the spell name itself. Every spell receives Charges, ChargeRegenSeconds,
    /// CastCooldownSeconds, CastRange and Duration, plus Radius only when radius is above zero.
    /// </summary>
    private static void Spell(string name, int charges, double regen, double radius, double duration, double cooldown)
    {
        // Portal's minimum is raised to 2 so a pair can always be formed, and its default of 2
        // sits exactly on that minimum. The other spells may go down to 1.
        Balance.Add(name, "Charges", charges, name == "Portal" ? 2 : 1, 8, true, "Maximum charges; Portal needs two to form a pair.");
        Number(name, "ChargeRegenSeconds", regen, 1, 600, "Seconds to restore one charge.");
        // ReverseGravity gets the provisional note instead of the Anchor recall text that the
        // other three spells share.
        Number(name, "CastCooldownSeconds", cooldown, 0, 600, name == "ReverseGravity" ? "PROVISIONAL cooldown; not an approved final balance value." : "Seconds between new activations; Anchor recall bypasses this cooldown.");
        // The CastRange default ignores the arguments and is chosen by name: 30 for Portal and
        // Randomize, 20 for ReverseGravity and Anchor.
        Number(name, "CastRange", name is "Portal" or "Randomize" ? 30 : 20, 2, 60, "Maximum target/placement distance in metres. Portal and Randomize default to 30 metres; self-centred effects keep their radius.");
        // Randomize and Anchor pass 0 and register no Radius key. Portal's 1.05 stays above the
        // 0.5 minimum.
        if (radius > 0) Number(name, "Radius", radius, .5, 10, "Effect radius in metres.");
        // Only Portal gets a 900 second ceiling on Duration; the others stop at 120.
        Number(name, "Duration", duration, 1, name == "Portal" ? 900 : 120, "Effect lifetime in seconds.");
    }
    /// <summary>
    /// Whole gold amounts always use the same 0 to 100000 range, including restock prices and the
    /// Hunt reward.
    /// </summary>
    private static void Price(string section, string key, int value, string description) => Balance.Add(section, key, value, 0, 100000, true, description);
    /// <summary>
    /// Used for fractional or free-range settings; the false flag sets these apart from Price and
    /// the direct whole-number Balance.Add calls.
    /// </summary>
    private static void Number(string section, string key, double value, double min, double max, string description) => Balance.Add(section, key, value, min, max, false, description);
}
