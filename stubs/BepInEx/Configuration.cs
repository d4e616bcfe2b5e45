// Stand-in for the BepInEx 5 mod loader's configuration: entries saved in a plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx rejects a section or key that is null, has whitespace at its ends, or holds
        /// characters such as '=' or '['. This stub stores any string without a check.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues) => values = acceptableValues;

        public override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
    }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        /// <summary>A value that can't be converted is logged and ignored; the entry keeps the value it had.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception e)
            {
                Loader.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                return;
            }
            BoxedValue = parsed;
        }

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description) => value = (T)ClampValue(defaultValue);

        public T Value
        {
            get => value;
            set
            {
                this.value = (T)ClampValue(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// BepInEx saves at construction when saveOnInit is true and no file exists. This stub
        /// ignores saveOnInit, so no file is written until Bind or Save runs.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (saved.TryGetValue(definition, out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// BepInEx's saved file also holds a header and, for each entry, lines for its type, its
        /// default value and its acceptable values. This stub writes only the description lines and
        /// the key = value lines.
        /// </summary>
        public void Save()
        {
            foreach (ConfigEntryBase e in entries.Values) saved[e.Definition] = e.GetSerializedValue();
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigDefinition> section in saved.Keys.GroupBy(d => d.Section).OrderBy(g => g.Key))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigDefinition d in section)
                {
                    if (entries.TryGetValue(d, out ConfigEntryBase e))
                        text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append(d.Key).Append(" = ").Append(saved[d]).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Deserialize(string text, Type type) => type == typeof(string)
            ? text
            : type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
