// Replacement for BepInEx: settings bound in a config file, with their definition and description.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        public void SetSerializedValue(string value)
        {
            // A text that fails to convert leaves the value unchanged without a message, and only
            // these four exception types are caught; BepInEx catches any exception and logs a
            // warning naming the setting.
            try { BoxedValue = FromText(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ToText(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine("# " + Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            text.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }

        internal static string ToText(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object FromText(string text, Type type)
        {
            // Strings are taken exactly as written; BepInEx's converter escapes them when saving
            // and unescapes them when reading.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // The file is saved, but no SettingChanged event exists or is raised; BepInEx's
                // entry and file raise one for each change.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }
}
