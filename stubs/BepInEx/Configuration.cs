// Stand-in for BepInEx.Configuration: settings bound to a real .cfg file that Bind reads and Save writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub accepts any section or key text. BepInEx throws an ArgumentException when
        /// either holds a character the .cfg format cannot carry, such as '=', '[', ']', a quote or
        /// a newline.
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
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum above the maximum is accepted here. BepInEx's AcceptableValueRange throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// This stub does not compare the AcceptableValues' ValueType with settingType. BepInEx
        /// throws an ArgumentException when the two differ.
        /// </summary>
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

        public string GetSerializedValue() => Toml.Write(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // Text that cannot be parsed is dropped without a word, and the entry keeps its
            // current value. BepInEx also keeps the value, but it logs a warning naming the
            // setting.
            try { BoxedValue = Toml.Read(value, SettingType); }
            catch (Exception) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + Toml.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file that no binding has claimed (yet).
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public int Count => _entries.Count;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here, even one that Toml cannot read back. BepInEx's Bind throws an
        /// ArgumentException for a type that has no registered converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (OrphanedEntries.TryGetValue(definition, out string serialized))
                {
                    entry.SetSerializedValue(serialized);
                    OrphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_entries)
            {
                _entries.TryGetValue(new ConfigDefinition(section, key), out var found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        /// <summary>
        /// This stub has no ConfigReloaded event. BepInEx raises one at the end of Reload.
        /// </summary>
        public void Reload()
        {
            lock (_entries)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                    sb.AppendLine();
                }
                var all = _entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
                foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{group.Key}]");
                    sb.AppendLine();
                    foreach (var (definition, entry, value) in group)
                    {
                        entry?.WriteDescription(sb);
                        sb.AppendLine($"{definition.Key} = {value}");
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_entries) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The value text of a .cfg line.
    internal static class Toml
    {
        public static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
