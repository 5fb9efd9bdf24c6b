// Stand-in for BepInEx 5's configuration (not the real mod loader): a ConfigFile that reads and writes a real
// .cfg ([Section], "key = value", descriptions as "## " comments), its entries, ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Any section or key is accepted here, while BepInEx's own constructor throws for one with
        /// characters such as '=', brackets, quotes or newlines, or with whitespace at either end.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are taken as given here, even a minimum above the maximum, while BepInEx's
        /// constructor throws when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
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
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, while BepInEx also logs a
            // warning that names the setting and the value.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* a value that does not read keeps the current one, as BepInEx does */ }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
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
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(configDefinition, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var pair in _entries.Where(p => p.Key.Section == section).OrderBy(p => p.Key.Key, StringComparer.Ordinal))
                {
                    var entry = pair.Value;
                    if (entry.Description.Description.Length > 0) text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(pair.Key.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (var pair in _orphans.Where(p => p.Key.Section == section))
                    text.Append(pair.Key.Key).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    // Turns setting values into the text of the .cfg and back.
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string text, Type type)
        {
            // Strings are read and written exactly as they stand here, while BepInEx escapes them
            // on write and unescapes them on read, so a string holding a newline breaks the saved
            // file in this stub.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey => _keys == null || _keys.Length == 0 ? KeyCode.None : _keys[0];
        public IEnumerable<KeyCode> Modifiers => _keys == null ? Enumerable.Empty<KeyCode>() : _keys.Skip(1);

        // Down this frame: the main key went down and every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        /// <summary>
        /// Unreadable text silently becomes Empty here, while BepInEx logs an error before
        /// returning Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
    }
}
