/*
 * Defines tunable numeric parameters, each with a section, key, default, allowed range, integer
 * flag and description, and keeps two values per parameter: the locally configured one and the one
 * in effect. Registration runs in Balance's static constructor, whose call order fixes each
 * parameter's index and feeds a SHA-256 schema fingerprint. Values in effect come either from
 * local settings through UseLocal or from a remote array through ApplyRemote, which accepts only
 * arrays that match the schema and already satisfy the range, integer and cross-parameter rules
 * that Normalize enforces. Both paths raise Changed, and readers fetch values by section and key,
 * including the localized spell descriptions built here.
 */
using BepInEx;
using FMOD.Studio;
using Mirror;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace YAPYAPExpanded {
    /// <summary>
    /// Balance.Add appends to Ordered, so this sequence, placed after ReleaseBalance's entries,
    /// sets each parameter's array index for Snapshot and ApplyRemote and feeds the schema hash.
    /// Inserting or reordering a line therefore yields a different Schema, and ApplyRemote rejects
    /// arrays built under the other order.
    /// </summary>
    internal static class BalanceDefaults { internal static void Register() {
        ReleaseBalance.Register();
        // Each default must pass BalanceParameter.Valid against its own bounds and integer flag,
        // or Add throws. Here 160 is a whole number inside 0..100000.
        Balance.Add("Shop", "FrostPrice", 160, 0, 100000, true, "Initial Frost staff price in gold coins, used to populate its ItemPrices section once. Edit that section for the exact current purchase/sale prices.");
        Balance.Add("Shop", "ChaosPrice", 180, 0, 100000, true, "Initial Chaos staff price in gold coins, used to populate its ItemPrices section once. Edit that section for the exact current purchase/sale prices.");
        // This parameter is not flagged integer, so fractional values such as 0.1 are accepted and
        // Sanitize never rounds them.
        Balance.Add("Shop", "VanillaPriceMultiplier", 4, .1, 100, false, "Legacy formula used only before an individual ItemPrices section exists. That section contains exact coin prices and takes precedence. Valuables and free starter items are excluded from this initial formula.");
        Balance.Add("Shop", "VanillaMinimumPrice", 40, 1, 100000, true, "Initial minimum for paid vanilla wands without an ItemPrices section. Individual exact coin prices take precedence.");
        Balance.Add("Shop", "VanillaMaximumPrice", 200, 1, 100000, true, "Initial maximum for paid vanilla wands without an ItemPrices section. Raised to the initial minimum if necessary. Individual exact coin prices take precedence.");
        Balance.Add("Shop", "FrostStockWeight", 1, 0, 20, false, "Relative weight in the native shop wand pool. Zero disables new stock of this wand.");
        Balance.Add("Shop", "ChaosStockWeight", 1, 0, 20, false, "Relative weight in the native shop wand pool. Zero disables new stock of this wand.");
        Balance.Add("UpgradeHealth", "Level1Price", 40, 0, 100000, true, "Cost in team gold to buy level 1. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeHealth", "Level2Price", 60, 0, 100000, true, "Cost in team gold to buy level 2. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeHealth", "Level3Price", 80, 0, 100000, true, "Cost in team gold to buy level 3. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeHealth", "Level4Price", 110, 0, 100000, true, "Cost in team gold to buy level 4. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeHealth", "Level5Price", 150, 0, 100000, true, "Cost in team gold to buy level 5. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeSpeed", "Level1Price", 120, 0, 100000, true, "Cost in team gold to buy level 1. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeInventory", "Level1Price", 120, 0, 100000, true, "Cost in team gold to buy level 1. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeInventory", "Level2Price", 180, 0, 100000, true, "Cost in team gold to buy level 2. Existing purchases are not refunded when this changes.");
        Balance.Add("UpgradeHealth", "HpPerLevel", 10, 1, 100, true, "Maximum HP added by each new purchase. Previously saved maximum HP is preserved.");
        Balance.Add("UpgradeSpeed", "BonusPerLevel", .05, 0, .5, false, "Additive movement speed fraction per level: 0.05 means +5%.");
        Balance.Add("UpgradeInventory", "SlotsPerLevel", 1, 1, 2, true, "Additional inventory slots per level. Base slots and maximum upgrade levels remain unchanged.");
        // The price points sit exactly 40 apart from 40 to 200 because Normalize locates them by
        // computing c*40. It then clamps each point to no more than the one before it, so a point
        // at any other price would escape that clamp.
        Balance.Add("WandLoot", "AcceptanceAtPrice40", 1, 0, 1, false, "Probability to keep a free wand selected by native loot at this shop price. Interpolated between price points. Chances cannot increase with price; shop stock is unaffected.");
        Balance.Add("WandLoot", "AcceptanceAtPrice80", .6, 0, 1, false, "Probability to keep a free wand selected by native loot at this shop price. Interpolated between price points. Chances cannot increase with price; shop stock is unaffected.");
        Balance.Add("WandLoot", "AcceptanceAtPrice120", .25, 0, 1, false, "Probability to keep a free wand selected by native loot at this shop price. Interpolated between price points. Chances cannot increase with price; shop stock is unaffected.");
        Balance.Add("WandLoot", "AcceptanceAtPrice160", .08, 0, 1, false, "Probability to keep a free wand selected by native loot at this shop price. Interpolated between price points. Chances cannot increase with price; shop stock is unaffected.");
        Balance.Add("WandLoot", "AcceptanceAtPrice200", .025, 0, 1, false, "Probability to keep a free wand selected by native loot at this shop price. Interpolated between price points. Chances cannot increase with price; shop stock is unaffected.");
        Balance.Add("Vacuum", "Charges", 2, 1, 12, true, "Maximum stored charges. Casting consumes one charge.");
        Balance.Add("Vacuum", "ChargeRegenSeconds", 16, .25, 600, false, "Seconds needed to regenerate one charge.");
        Balance.Add("Vacuum", "CastRange", 8, .5, 50, false, "Maximum cast targeting distance in metres. Vacuum also enforces this distance from the caster to every affected body.");
        Balance.Add("Vacuum", "Duration", 5, .1, 120, false, "Effect lifetime in seconds.");
        Balance.Add("Vacuum", "Radius", 3.5, .2, 12, false, "Effect radius in metres. Orbit uses the orbit radius.");
        Balance.Add("Vacuum", "CastCooldownSeconds", 0, 0, 600, false, "Optional pause between casts in seconds. Zero preserves rapid casting while charges remain.");
        Balance.Add("FishRain", "Charges", 2, 1, 12, true, "Maximum stored charges. Casting consumes one charge.");
        Balance.Add("FishRain", "ChargeRegenSeconds", 18, .25, 600, false, "Seconds needed to regenerate one charge.");
        Balance.Add("FishRain", "CastRange", 16, .5, 50, false, "Maximum cast targeting distance in metres. Vacuum also enforces this distance from the caster to every affected body.");
        Balance.Add("FishRain", "Duration", 4, .1, 120, false, "Effect lifetime in seconds.");
        Balance.Add("FishRain", "Radius", 2.5, .2, 12, false, "Effect radius in metres. Orbit uses the orbit radius.");
        Balance.Add("FishRain", "CastCooldownSeconds", 0, 0, 600, false, "Optional pause between casts in seconds. Zero preserves rapid casting while charges remain.");
        Balance.Add("Orbit", "Charges", 2, 1, 12, true, "Maximum stored charges. Casting consumes one charge.");
        Balance.Add("Orbit", "ChargeRegenSeconds", 20, .25, 600, false, "Seconds needed to regenerate one charge.");
        Balance.Add("Orbit", "Duration", 6, .1, 120, false, "Effect lifetime in seconds.");
        Balance.Add("Orbit", "Radius", 2.2, .2, 12, false, "Effect radius in metres. Orbit uses the orbit radius.");
        Balance.Add("Orbit", "CastCooldownSeconds", 0, 0, 600, false, "Optional pause between casts in seconds. Zero preserves rapid casting while charges remain.");
        Balance.Add("Vacuum", "EdgeAcceleration", 14, 0, 100, false, "Pull acceleration near the outer edge in metres per second squared.");
        Balance.Add("Vacuum", "CenterAccelerationBonus", 46, 0, 200, false, "Extra pull acceleration at the centre, with quadratic distance falloff.");
        Balance.Add("Vacuum", "VelocityDamping", 2.2, 0, 10, false, "Velocity damping coefficient while a body is inside the sphere.");
        Balance.Add("Vacuum", "GravityCompensation", .85, 0, 1, false, "Fraction of normal gravity counteracted inside the sphere.");
        Balance.Add("Vacuum", "MaximumSpeed", 14, 1, 40, false, "Maximum affected body speed in metres per second.");
        Balance.Add("Vacuum", "DamageInterval", .5, .1, 10, false, "Seconds between prop damage pulses; each prop is damaged at most once per pulse.");
        Balance.Add("Vacuum", "PropDamage", 6, 0, 200, true, "Damage to each eligible destructible prop per pulse.");
        Balance.Add("Physics", "MaximumBodyMass", 45, 1, 200, false, "Maximum rigidbody mass eligible for added vanilla-wand effects.");
        Balance.Add("Physics", "ImpulseSpeedLimit", 18, 1, 40, false, "Maximum speed after a managed prop impulse, in metres per second.");
        Balance.Add("Physics", "DamagePropImpulse", 5, 0, 20, false, "Impulse magnitude passed to native prop destruction when dealing damage.");
        Balance.Add("Physics", "MaximumTemporaryFish", 160, 1, 256, true, "Global cap on temporary fish created by Fish Rain. Excess drops are skipped without accumulating a backlog.");
        Balance.Add("Physics", "MaximumExtraZones", 16, 1, 32, true, "Global cap on simultaneous extra-spell zones. The oldest zone is ended at this limit.");
        Balance.Add("FishRain", "DropInterval", .4, .15, 5, false, "Seconds between successive drops. A stalled frame never emits a backlog at once.");
        Balance.Add("FishRain", "MaximumDrops", 10, 1, 40, true, "Maximum total drops from one cast; duration and drop interval may reduce this number.");
        Balance.Add("FishRain", "SpawnHeight", 4, 1, 10, false, "Desired height above the target area in metres; lowered to fit beneath the ceiling.");
        Balance.Add("FishRain", "FallSpeed", 1.5, .1, 20, false, "Initial downward speed in metres per second.");
        Balance.Add("FishRain", "FishLifetime", 12, 1, 60, false, "Seconds until each spawned physical fish is destroyed.");
        Balance.Add("FishRain", "FishScale", .4, .1, 1, false, "Scale of the native physical fish prefab.");
        // The default equals the upper bound, so configuration can only lower this cap.
        Balance.Add("Orbit", "MaximumObjects", 8, 1, 8, true, "Maximum number of unique eligible props in one orbit. Free slots collect nearby props throughout the effect.");
        Balance.Add("Orbit", "SelectionRadius", 4, .5, 12, false, "Radius in metres used to select the nearest free props.");
        Balance.Add("Orbit", "ReleaseDistance", 8, 1, 25, false, "Distance from the caster at which an orbiting prop is released; at least the orbit radius.");
        Balance.Add("Orbit", "AngularSpeed", 1.6, .1, 5, false, "Orbit angular speed in radians per second.");
        Balance.Add("Orbit", "Height", .65, .3, 3, false, "Orbit height above the caster origin in metres.");
        Balance.Add("Orbit", "PositionSpring", 18, 1, 50, false, "Position error acceleration multiplier.");
        Balance.Add("Orbit", "VelocityDamping", 7, .1, 20, false, "Velocity error damping multiplier.");
        Balance.Add("Orbit", "MaximumAcceleration", 32, 1, 100, false, "Acceleration cap in metres per second squared.");
        // Normalize raises MaximumActiveEnemies to at least this value. An initial 20 with a
        // maximum of 16 ends with both at 20.
        Balance.Add("Spawning", "InitialActiveEnemies", 6, 1, 32, true, "Active dungeon NPC limit on night one. It grows by ActiveIncreasePerNight on each later night.");
        Balance.Add("Spawning", "MaximumActiveEnemies", 16, 1, 64, true, "Maximum night-based active dungeon NPC limit.");
        Balance.Add("Spawning", "UnlockedTier", 10, 1, 10, true, "Maximum NPC tier that night progression can eventually unlock. This no longer unlocks all tiers on night one.");
        Balance.Add("Spawning", "ActiveIncreasePerNight", 1, 0, 8, true, "Active NPC capacity added per completed night, capped by MaximumActiveEnemies.");
        // Normalize lifts UnlockedTier to at least this tier, so a night-one tier of 4 with
        // UnlockedTier 2 leaves UnlockedTier at 4.
        Balance.Add("Spawning", "InitialUnlockedTier", 1, 1, 10, true, "Highest NPC tier available on night one.");
        Balance.Add("Spawning", "NightsPerTier", 2, 1, 30, true, "Nights between unlocking successive NPC tiers; default tier 2 opens on night 3, tier 3 on night 5.");
        Balance.Add("Spawning", "RareInitialWeight", 0.25, 0.01, 1, false, "Native selection-weight fraction for a higher-tier NPC on its unlock night. Common starting tiers keep native weights.");
        Balance.Add("Spawning", "RareWeightGrowthPerNight", 0.1, 0, 1, false, "Selection-weight fraction added each night after a higher tier unlocks, up to its full native weight.");
        Balance.Add("Spawning", "PowerPerActiveEnemy", 4, 1, 20, true, "Power budget per unit of active NPC capacity.");
        Balance.Add("Spawning", "BasePower", 10, 0, 100, true, "Flat additional NPC spawning power budget.");
        Balance.Add("Spawning", "JesterLimit", 2, 0, 8, true, "Per-type active cap for Jesters when native spawning allows them.");
        // Normalize lifts this interval to at least MinimumSpawnInterval. An initial 5 with a
        // minimum of 8 becomes 8.
        Balance.Add("Spawning", "InitialSpawnInterval", 20, 1, 180, false, "Starting interval in seconds between spawn attempts.");
        Balance.Add("Spawning", "MinimumSpawnInterval", 8, 1, 180, false, "Minimum spawn attempt interval after night progression.");
        Balance.Add("Spawning", "IntervalReductionPerNight", 1, 0, 30, false, "Seconds removed from the spawn attempt interval after each night, down to MinimumSpawnInterval.");
        Balance.Add("Spawning", "IntervalReductionPerQuota", 2, 0, 30, false, "Legacy setting retained for compatibility. Night-based spawning uses IntervalReductionPerNight instead; quota-based score scaling is unchanged.");
        Balance.Add("Spawning", "DespawnSeconds", 300, 30, 1800, false, "Legacy setting retained but no longer applied. Native despawn timing and loss-of-target lifecycle are preserved.");
        Balance.Add("Spawning", "MinimumDistance", 10, 5, 100, false, "Legacy setting retained but no longer applied. The original game's spawn-distance checks are preserved without a forced fallback.");
        Balance.Add("Scoring", "QuotaMultiplierBase", 1.135, 1, 2, false, "Score growth base: multiplier is base^(completed quotas + 1). Does not multiply shop gold or quest rewards.");
        Balance.Add("EnemyHealth", "Level1Multiplier", 1, .1, 10, false, "NPC health multiplier on progression level 1.");
        Balance.Add("EnemyHealth", "Level2Multiplier", 1.15, .1, 10, false, "NPC health multiplier on progression level 2.");
        Balance.Add("EnemyHealth", "Level3Multiplier", 1.3, .1, 10, false, "NPC health multiplier on progression level 3.");
        Balance.Add("EnemyHealth", "Level4Multiplier", 1.5, .1, 10, false, "NPC health multiplier on progression level 4.");
        Balance.Add("EnemyHealth", "Level5Multiplier", 1.75, .1, 10, false, "NPC health multiplier on progression level 5.");
        Balance.Add("EnemyHealth", "AdditionalLevelGrowth", .175, 0, 2, false, "Health multiplier added per level after level 5.");
        // Normalize raises this value to at least Level5Multiplier, matching the range rule in the
        // description.
        Balance.Add("EnemyHealth", "MaximumMultiplier", 3, .1, 20, false, "Maximum multiplier after level 5; at least Level5Multiplier.");
    } }
    /// <summary>
    /// The key is built from the SpellId name lowercased with invariant culture, and the arguments
    /// come from the definition or from live balance values. Their order must match the
    /// placeholders in the localized string. Ids without a case fall through to the plain text with
    /// no arguments.
    /// </summary>
    internal static class BalanceDescriptions { internal static string Custom(SpellDefinition d) { string key = "spell." + d.Id.ToString().ToLowerInvariant() + ".description"; switch (d.Id) {
        // Balance.I reads through the dictionary indexer, so this throws KeyNotFoundException if
        // FrostBind/FireThawDamage is not registered.
        case SpellId.FrostBind: return Loc.Format(key, 10, Balance.I("FrostBind", "FireThawDamage"));
        case SpellId.IceRink: case SpellId.Iceberg: return Loc.Format(key, d.Radius, d.Duration);
        case SpellId.Multiply: return Loc.Format(key, d.Cooldown);
        case SpellId.ScoreLuck: case SpellId.LuckyEscape: return Loc.Format(key, d.Duration, d.Cooldown);
        case SpellId.ReverseGravity: return Loc.Format(key, d.Radius, d.Duration);
        case SpellId.Randomize: return Loc.Format(key, d.Duration, Balance.F("Randomize", "NpcPropDuration"));
        case SpellId.Portal: return Loc.Format(key, d.Duration);
        case SpellId.Anchor: return Loc.Format(key, d.Duration, d.Cooldown);
        default: return Loc.Text(key);
    } }
    /// <summary>
    /// For extra spells the definition's Description is itself the localization key. FishRain and
    /// Orbit pass live Balance values instead of fields on the definition, so their text follows
    /// the current drop, lifetime and object settings.
    /// </summary>
    internal static string Extra(ExtraDefinition d) { switch (d.Id) {
        case ExtraId.Vacuum: return Loc.Format(d.Description, d.Range, d.Radius);
        case ExtraId.FishRain: return Loc.Format(d.Description, Balance.I("FishRain", "MaximumDrops"), Balance.F("FishRain", "FishLifetime"));
        case ExtraId.Orbit: return Loc.Format(d.Description, Balance.I("Orbit", "MaximumObjects"));
        default: return Loc.Text(d.Description);
    } } }
    /// <summary>
    /// Default stays fixed, Local holds the configured value and Value the one in effect, and all
    /// three start at the registered default. Valid is the strict check ApplyRemote uses, while
    /// Sanitize repairs input instead. For an integer range of 1..12, Sanitize turns 2.5 into 3, 15
    /// into 12 and NaN into the default.
    /// </summary>
    internal sealed class BalanceParameter { internal readonly string Section, Key, Description; internal readonly double Default, Minimum, Maximum; internal readonly bool Integer; internal double Local, Value; internal string Id { get { return Section + "/" + Key; } } internal BalanceParameter(string section, string key, double value, double min, double max, bool integer, string description) { Section = section; Key = key; Default = Local = Value = value; Minimum = min; Maximum = max; Integer = integer; Description = description; } internal bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= Minimum && value <= Maximum && (!Integer || value == Math.Truncate(value)); } internal double Sanitize(double value) { if (double.IsNaN(value) || double.IsInfinity(value)) return Default; value = Math.Max(Minimum, Math.Min(Maximum, value)); return Integer ? Math.Round(value, MidpointRounding.AwayFromZero) : value; } }
    internal static class Balance {
        /// <summary>
        /// Ids have the form "Section/Key" and are compared ordinally, so lookups are
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, BalanceParameter> Entries = new Dictionary<string, BalanceParameter>(StringComparer.Ordinal);
        /// <summary>
        /// The position in this list is the index used by Snapshot, UseLocal, ApplyRemote and
        /// Normalize, and the order in which the schema string is built.
        /// </summary>
        internal static readonly List<BalanceParameter> Ordered = new List<BalanceParameter>();
        /// <summary>
        /// Set true only after ApplyRemote accepts an array, and reset to false by UseLocal.
        /// </summary>
        internal static bool Remote { get; private set; }
        /// <summary>
        /// Raised once after every value is assigned, by both UseLocal and a successful
        /// ApplyRemote. A rejected remote array raises nothing.
        /// </summary>
        internal static event Action Changed;
        internal static string Schema { get; private set; }
        /// <summary>
        /// The static constructor runs before the first member access. If Add throws here, the type
        /// fails to initialize and every later use of Balance throws TypeInitializationException.
        /// </summary>
        static Balance() { BalanceDefaults.Register(); SpellBalance.Register();
            using (SHA256 hash = SHA256.Create()) {
                // The fingerprint covers each id, integer flag and bound, formatted round-trip
                // with invariant culture so the text does not depend on locale. Defaults and
                // descriptions are left out, so changing a default keeps the Schema the same.
                string source = string.Join("\n", Ordered.Select(x => x.Id + "|" + x.Integer + "|" + x.Minimum.ToString("R", CultureInfo.InvariantCulture) + "|" + x.Maximum.ToString("R", CultureInfo.InvariantCulture)));
                // BitConverter produces dash-separated uppercase hex, and removing the dashes
                // leaves a 64-character string.
                Schema = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("Expanded-Balance-2/fullspec.30/item-prices-v1\n" + source))).Replace("-", "");
            }
        }
        /// <summary>
        /// Rejects a default that fails its own Valid check and any duplicate Id, in both cases
        /// before touching the dictionary or list, so Entries and Ordered stay in step.
        /// </summary>
        internal static void Add(string section, string key, double value, double min, double max, bool integer, string description) { var p = new BalanceParameter(section, key, value, min, max, integer, description); if (!p.Valid(value) || Entries.ContainsKey(p.Id)) throw new InvalidOperationException("Invalid balance definition: " + p.Id); Entries.Add(p.Id, p); Ordered.Add(p); }
        /// <summary>
        /// The cast truncates toward zero, which for integer-flagged parameters is exact. An
        /// unregistered section and key throws KeyNotFoundException.
        /// </summary>
        internal static int I(string section, string key) { return (int)Entries[section + "/" + key].Value; }
        internal static double D(string section, string key) { return Entries[section + "/" + key].Value; }
        internal static float F(string section, string key) { return (float)Entries[section + "/" + key].Value; }
        /// <summary>
        /// Unlike I, D and F, a missing key yields 0 instead of throwing. OptionalInt truncates
        /// that float result.
        /// </summary>
        internal static float Optional(string section, string key) { BalanceParameter p; return Entries.TryGetValue(section + "/" + key, out p) ? (float)p.Value : 0f; }
        internal static int OptionalInt(string section, string key) { return (int)Optional(section, key); }
        /// <summary>
        /// Copies the values in effect in Ordered order, the same layout ApplyRemote expects.
        /// </summary>
        internal static double[] Snapshot() { return Ordered.Select(x => x.Value).ToArray(); }
        /// <summary>
        /// Every Local is sanitized first, and the whole set is normalized together before
        /// assignment so cross-parameter rules see consistent values. If Local holds
        /// VanillaMinimumPrice 300 and VanillaMaximumPrice 200, the value in effect becomes 300 for
        /// both, while Local itself is left unchanged.
        /// </summary>
        internal static void UseLocal() { var values = Ordered.Select(x => x.Sanitize(x.Local)).ToArray(); Normalize(values); for (int i = 0; i < values.Length; i++) Ordered[i].Value = values[i]; Remote = false; Changed?.Invoke(); }
        /// <summary>
        /// Nothing is assigned unless every check passes: matching schema, non-null, exact length,
        /// each value Valid, and the array already normalized. The clone is normalized and
        /// compared, so an array carrying, say, a higher acceptance at price 120 than at 80 is
        /// refused rather than silently adjusted.
        /// </summary>
        internal static bool ApplyRemote(string schema, double[] values) { if (schema != Schema || values == null || values.Length != Ordered.Count) return false; for (int i = 0; i < values.Length; i++) if (!Ordered[i].Valid(values[i])) return false; double[] checkedValues = (double[])values.Clone(); Normalize(checkedValues); if (!checkedValues.SequenceEqual(values)) return false; for (int i = 0; i < values.Length; i++) Ordered[i].Value = values[i]; Remote = true; Changed?.Invoke(); return true; }
        /// <summary>
        /// Index scans Ordered linearly. Every key named below must be registered, or the
        /// dictionary lookup throws. AtLeast raises the first key's value to the second key's when
        /// it is lower, and never lowers anything.
        /// </summary>
        internal static void Normalize(double[] values) { int Index(string section,string key){return Ordered.IndexOf(Entries[section+"/"+key]);} void AtLeast(string section,string key,string other){int i=Index(section,key);values[i]=Math.Max(values[i],values[Index(section,other)]);}
            AtLeast("Shop","VanillaMaximumPrice","VanillaMinimumPrice");
            AtLeast("Spawning","MaximumActiveEnemies","InitialActiveEnemies");AtLeast("Spawning","UnlockedTier","InitialUnlockedTier");AtLeast("Spawning","InitialSpawnInterval","MinimumSpawnInterval");AtLeast("EnemyHealth","MaximumMultiplier","Level5Multiplier");
            // The loop runs from low price to high and reuses already clamped values, so drops
            // cascade. With 40=1, 80=0.6, 120=0.9 and 160=0.95, both 120 and 160 become 0.6. The
            // shield capacities chain the same way, because Level3 is compared with the already
            // raised Level2.
            for(int c=1;c<5;c++){int a=Index("WandLoot","AcceptanceAtPrice"+(c*40));int b=Index("WandLoot","AcceptanceAtPrice"+((c+1)*40));values[b]=Math.Min(values[b],values[a]);}AtLeast("Orbit","ReleaseDistance","Radius");AtLeast("UpgradeShield","Level2Capacity","Level1Capacity");AtLeast("UpgradeShield","Level3Capacity","Level2Capacity");
            // If the six face weights sum to zero or less, all six are reset to 1, which gives
            // equal weights instead of an all-zero table.
            double weights=0;for(int i=1;i<=6;i++)weights+=values[Index("Multiply","Face"+i+"Weight")];if(weights<=0){for(int i=1;i<=6;i++)values[Index("Multiply","Face"+i+"Weight")]=1;}
        }
    }
}
