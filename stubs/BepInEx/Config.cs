// Stand-in for BepInEx's configuration: an INI-style .cfg file of typed entries with descriptions,
// value ranges that clamp, change notification, and the KeyboardShortcut setting type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub never compares the two bounds, whereas BepInEx throws an ArgumentException
        /// when the minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) { return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        // Converts to the entry's type (e.g. double to float) and clamps through the acceptable range.
        protected object Coerce(object value)
        {
            if (value != null && value.GetType() != SettingType && value is IConvertible && !SettingType.IsEnum)
                value = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        // Text form in the .cfg file; unparsable text leaves the value as it is.
        internal static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            return value == null ? "" : value.ToString();
        }

        internal void Read(string text)
        {
            Type type = SettingType;
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning
            // that the config value could not be parsed and will be ignored.
            try
            {
                BoxedValue = type == typeof(string) ? text : type == typeof(bool) ? bool.Parse(text)
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = (T)Coerce(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                T v = (T)Coerce(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return _value; } set { Value = (T)Coerce(value); } }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _loaded = new Dictionary<string, string>();
        private bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            if (saveOnInit) Save();
        }

        private static string Id(string section, string key) { return section + "\u0001" + key; }

        // Reads "[Section]" headers and "Key = value" lines; '#' lines are comments.
        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _loaded[Id(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_loaded.TryGetValue(Id(section, key), out string text))
            {
                _loading = true;
                entry.Read(text);
                _loading = false;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Sections in the order they were first bound; each entry with its description and default.
        public void Save()
        {
            // For an entry with an acceptable range, this stub writes no "# Acceptable value
            // range" line, which BepInEx's saved file includes.
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    sb.Append('\n');
                    foreach (string line in e.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_loading) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != mainKey && k != KeyCode.None).Distinct().ToArray();
        }

        // "M + LeftControl": main key first, then modifiers; anything unparsable gives Empty.
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }

        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut o && o.MainKey == MainKey
                && Modifiers.OrderBy(k => k).SequenceEqual(o.Modifiers.OrderBy(k => k));
        }

        public override int GetHashCode() { return (int)MainKey; }
    }
}
