// Stand-in for BepInEx.Configuration: a .cfg file of [Section] key = value entries, read at bind and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them in the description's Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T clamped = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> stored = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (stored.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Only the stored text is refilled here, and entries already bound keep their current
        /// values, whereas BepInEx's Reload writes the file's values into the bound entries.
        /// </summary>
        public void Reload() => Read();

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            foreach (var pair in entries) stored[pair.Key] = Convert.ToString(pair.Value.BoxedValue, CultureInfo.InvariantCulture);
            var lines = new List<string>();
            foreach (var section in stored.GroupBy(p => p.Key.Item1))
            {
                lines.Add($"[{section.Key}]");
                foreach (var pair in section)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry) && entry.Description?.Description is { Length: > 0 } text)
                        lines.Add("## " + text);
                    lines.Add($"{pair.Key.Item2} = {pair.Value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }
    }
}
