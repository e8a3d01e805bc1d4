using BepInEx.Configuration;
using UnityEngine;

namespace YAPYAPExpanded
{
    internal static class BalanceConfig
    {
        private static readonly string[] NightWeightNames = new[] { "Fog", "UnstableMagic", "HeavyGravity", "FishApocalypse", "Hunt" };

        internal static void Install(ConfigFile config)
        {
            bool autosave = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            try
            {
                foreach (BalanceParameter p in Balance.Ordered)
                {
                    string description = p.Description + " Host-authoritative. Restart the game after editing. Invalid finite values are clamped; NaN and infinity use the default.";
                    if (p.Integer)
                    {
                        AcceptableValueBase acceptable = p.Minimum != p.Maximum ? (AcceptableValueBase)new AcceptableValueRange<int>((int)p.Minimum, (int)p.Maximum) : new AcceptableValueList<int>((int)p.Default);
                        ConfigEntry<int> entry = config.Bind(p.Section, p.Key, (int)p.Default, new ConfigDescription(description, acceptable));
                        p.Local = p.Sanitize(entry.Value); entry.Value = (int)p.Local;
                    }
                    else
                    {
                        AcceptableValueBase acceptable = p.Minimum != p.Maximum ? new FiniteDoubleRange(p.Minimum, p.Maximum, p.Default) : (AcceptableValueBase)new AcceptableValueList<double>(p.Default);
                        ConfigEntry<double> entry = config.Bind(p.Section, p.Key, p.Default, new ConfigDescription(description, acceptable));
                        p.Local = p.Sanitize(entry.Value); entry.Value = p.Local;
                    }
                }
                MigrateShieldPrices(config);
                MigratePortalDuration(config);
                MigrateRealityRange(config);
                MigrateTraitWeights(config);
                MigrateNightEvents(config);
                MigrateOrbitCollection(config);
                Balance.UseLocal();
                foreach (BalanceParameter p in Balance.Ordered)
                {
                    if (p.Local != p.Value) Plugin.Log?.LogWarning("Adjusted incompatible balance setting: " + p.Id);
                    p.Local = p.Value;
                    config[new ConfigDefinition(p.Section, p.Key)].BoxedValue = p.Integer ? (object)(int)p.Value : p.Value;
                }
                config.Save();
            }
            finally { config.SaveOnConfigSet = autosave; }
        }
        private sealed class FiniteDoubleRange : AcceptableValueRange<double>
        {
            private readonly double fallback;
            internal FiniteDoubleRange(double min, double max, double defaultValue) : base(min, max) { fallback = defaultValue; }
            public override object Clamp(object value) { double parsed = (double)value; return double.IsNaN(parsed) || double.IsInfinity(parsed) ? (object)fallback : base.Clamp(value); }
            public override bool IsValid(object value) { double parsed = (double)value; return !double.IsNaN(parsed) && !double.IsInfinity(parsed) && base.IsValid(value); }
        }

        private static void MigrateShieldPrices(ConfigFile config)
        {
            ConfigEntry<int> marker = config.Bind("Configuration", "ShieldPriceMigration", 0, "Internal one-time migration marker. Old standard shield prices 300/500/800 become 200/300/400; other prices are retained. Do not edit this marker.");
            if (marker.Value >= 1) return;
            ConfigEntryBase one = config["UpgradeShield", "Level1Price"]; ConfigEntryBase two = config["UpgradeShield", "Level2Price"]; ConfigEntryBase three = config["UpgradeShield", "Level3Price"];
            if ((int)one.BoxedValue == 300 && (int)two.BoxedValue == 500 && (int)three.BoxedValue == 800)
            {
                int[] replacement = { 200, 300, 400 };
                for (int i = 0; i < 3; i++)
                {
                    config["UpgradeShield", "Level" + (i + 1) + "Price"].BoxedValue = replacement[i];
                    Balance.Ordered.Find(x => x.Section == "UpgradeShield" && x.Key == "Level" + (i + 1) + "Price").Local = replacement[i];
                }
                Plugin.Log?.LogInfo("Migrated old default shield prices to 200/300/400. Custom prices were preserved.");
            }
            marker.Value = 1;
        }

        private static void MigratePortalDuration(ConfigFile config)
        {
            ConfigEntry<int> marker = config.Bind("Configuration", "PortalDurationMigration", 0, "Internal one-time migration marker. The old standard portal lifetime of 60 seconds becomes 30 seconds; other lifetimes are retained. After migration you may set any valid lifetime, including 60. Do not edit this marker.");
            if (marker.Value >= 1) return;
            ConfigEntryBase duration = config["Portal", "Duration"];
            if ((double)duration.BoxedValue == 60)
            {
                duration.BoxedValue = 30d;
                Balance.Ordered.Find(x => x.Section == "Portal" && x.Key == "Duration").Local = 30;
                Plugin.Log?.LogInfo("Migrated old default portal duration from 60 to 30 seconds. Other custom lifetimes were preserved.");
            }
            marker.Value = 1;
        }

        private static void MigrateRealityRange(ConfigFile config)
        {
            ConfigEntry<int> marker = config.Bind("Configuration", "RealityRangeMigration", 0, "Internal one-time migration marker: old standard Portal/Randomize ranges of 20 metres become 30. Other ranges and all later edits are retained. Do not edit this marker.");
            if (marker.Value >= 1) return;
            foreach (string section in new[] { "Portal", "Randomize" })
                if ((double)config[section, "CastRange"].BoxedValue == 20d)
                {
                    config[section, "CastRange"].BoxedValue = 30d;
                    Balance.Ordered.Find(x => x.Section == section && x.Key == "CastRange").Local = 30;
                }
            marker.Value = 1;
        }

        private static void MigrateTraitWeights(ConfigFile config)
        {
            ConfigEntry<int> marker = config.Bind("Configuration", "TraitWeightMigration", 0, "Internal migration revision. Revision 2 restores old standard speed/range weights 0.35 to 1 for balanced equal-frequency selection. Other weights and edits after revision 2 are retained. Existing wand properties are not rerolled. Do not edit this marker.");
            if (marker.Value >= 2) return;
            foreach (string key in new[] { "LightWeight", "HeavyWeight", "LongRangeWeight", "ShortRangeWeight" })
                if ((double)config["Traits", key].BoxedValue == 0.35d)
                {
                    config["Traits", key].BoxedValue = 1d;
                    Balance.Ordered.Find(x => x.Section == "Traits" && x.Key == key).Local = 1;
                }
            marker.Value = 2;
        }

        private static void MigrateNightEvents(ConfigFile config)
        {
            void Set(string key, double value)
            {
                config["NightEvents", key].BoxedValue = value;
                Balance.Ordered.Find(x => x.Section == "NightEvents" && x.Key == key).Local = value;
            }
            ConfigEntry<int> marker = config.Bind("Configuration", "NightEventsMigration", 0, "Internal one-time migration: old standard chance 0.25 becomes 0.6; old all-one night weights reduce HeavyGravity to 0.5. Nonstandard settings and edits after migration are retained. Do not edit this marker.");
            if (marker.Value >= 1) return;
            if ((double)config["NightEvents", "Chance"].BoxedValue == 0.25) Set("Chance", 0.6);
            bool oldWeights = true;
            foreach (string name in NightWeightNames)
                if ((double)config["NightEvents", name + "Weight"].BoxedValue != 1d) oldWeights = false;
            if (oldWeights) Set("HeavyGravityWeight", 0.5);
            marker.Value = 1;
        }

        private static void MigrateOrbitCollection(ConfigFile config)
        {
            void Set(string key, double value)
            {
                BalanceParameter p = Balance.Ordered.Find(x => x.Section == "Orbit" && x.Key == key);
                config["Orbit", key].BoxedValue = p.Integer ? (object)(int)value : value; p.Local = value;
            }
            ConfigEntry<int> marker = config.Bind("Configuration", "OrbitCollectionMigration", 0, "Internal one-time migration: old standard Orbit MaximumObjects 4 becomes 8 and Height 1.15 becomes 0.65 metres. Custom values and later edits are retained. Do not edit this marker.");
            if (marker.Value >= 1) return;
            if ((int)config["Orbit", "MaximumObjects"].BoxedValue == 4) Set("MaximumObjects", 8);
            if ((double)config["Orbit", "Height"].BoxedValue == 1.15d) Set("Height", 0.65);
            marker.Value = 1;
        }
    }
}
