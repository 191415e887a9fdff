// Stand-in for the BepInEx mod loader: configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    // One settings file: entries bound by the plug-in, and the file's other lines kept as orphaned
    // entries (section/key -> text) until bound. Kept on disk as a plain ini file.
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase had;
            if (_entries.TryGetValue(def, out had))
            {
                var same = had as ConfigEntry<T>;
                if (same == null) throw new ArgumentException("The setting " + def + " is already bound as " + had.SettingType.Name);
                return same;
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            string text;
            if (OrphanedEntries.TryGetValue(def, out text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            ConfigEntryBase e;
            _entries.TryGetValue(new ConfigDefinition(section, key), out e);
            entry = e as ConfigEntry<T>;
            return entry != null;
        }

        // Reads the file: values of bound entries are set, the rest become orphaned entries.
        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event once the file has been read, and this stub has
            // no such event.
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase e;
                if (_entries.TryGetValue(def, out e)) e.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
        }

        // Writes every entry (and the orphaned ones) as a plain ini file.
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var all = _entries.Keys.Concat(OrphanedEntries.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in all)
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var d in g.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    ConfigEntryBase e;
                    if (_entries.TryGetValue(d, out e))
                    {
                        if (e.Description != null && !string.IsNullOrEmpty(e.Description.Description))
                            foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").Append(l.TrimEnd('\r')).Append('\n');
                        // BepInEx also writes a line listing the acceptable values or range under
                        // these comments, and this stub leaves that line out.
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                        sb.Append(d.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    else sb.Append(d.Key).Append(" = ").Append(OrphanedEntries[d]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    // Values outside [min, max] are clamped to it.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
    }

    // Only the listed values are accepted; anything else becomes the first of them.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T && AcceptableValues.Any(v => v.Equals((T)value)); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() { return Serialize(BoxedValue); }

        // Text that does not parse leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            // Text that fails to parse is dropped silently here, while BepInEx logs a warning that
            // names the setting before it leaves the value unchanged.
            try { BoxedValue = Deserialize(value, SettingType); }
            catch (Exception) { }
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal static string Serialize(object value)
        {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "true" : "false";
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Only types that Convert.ChangeType handles are read here, so others throw. BepInEx
            // also converts Unity types such as Color and Vector3 and its own KeyboardShortcut,
            // and its Bind rejects an unsupported setting type at once, a check this stub's Bind
            // does not make.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public override string ToString() { return Definition + " = " + GetSerializedValue(); }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        // A new value is clamped to the acceptable values; a real change raises this entry's and
        // the file's SettingChanged.
        public T Value
        {
            get { return _value; }
            set
            {
                T v = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only null is refused here. BepInEx also throws an ArgumentException for a section or
            // key that holds characters such as '=', '[', ']' or a newline.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) { return !ReferenceEquals(other, null) && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }
        public override string ToString() { return Section + "." + Key; }
    }
}
