// Replacement for BepInEx: a plug-in's .cfg settings file, read and written as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        private readonly BepInPlugin owner;
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Nothing here takes a lock; BepInEx's file guards its entries with a lock while binding,
        /// reading and saving.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + definition + " is already bound as " + existing.SettingType.Name);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(definition, entry);
            if (!order.Contains(definition)) order.Add(definition);
            if (orphans.TryGetValue(definition, out string text))
            {
                loading = true;
                try { entry.SetSerializedValue(text); } finally { loading = false; }
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// No ConfigReloaded event is raised afterwards, unlike BepInEx's file.
        /// </summary>
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            loading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (!order.Contains(definition)) order.Add(definition);
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
            finally { loading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
            }
            foreach (var section in order.Where(d => entries.ContainsKey(d) || orphans.ContainsKey(d)).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (var definition in section)
                {
                    text.AppendLine();
                    if (entries.TryGetValue(definition, out var entry)) entry.WriteDescription(text);
                    else text.AppendLine(definition.Key + " = " + orphans[definition]);
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            // No SettingChanged event is raised here, unlike BepInEx's ConfigFile.
            if (SaveOnConfigSet && !loading) Save();
        }
    }
}
