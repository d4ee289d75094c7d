// Stand-in for BepInEx's configuration (BepInEx.Configuration): config files that persist in a plain
// format of their own ([Section] headers, "## description" comments, Key = value lines), entries with
// acceptable ranges, change events, and keyboard shortcuts. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in the Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // A parse failure is printed straight to the console here; BepInEx reports it through
            // its own logger.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Value: {value}"); }
        }
        protected object Clamp(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = (T)Clamp(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Any T is accepted here; BepInEx throws an ArgumentException when T has no registered
            // type converter.
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out var saved)) { entry.SetSerializedValue(saved); orphans.Remove(definition); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            var read = new Dictionary<ConfigDefinition, string>();
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split > 0) read[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            orphans.Clear();
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var pair in read)
                    if (entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                    else orphans[pair.Key] = pair.Value;
            }
            finally { SaveOnConfigSet = saveOnSet; }
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // No header naming the owning plug-in is written, unlike BepInEx, whose ConfigFile can
            // take the plug-in's metadata and writes it at the top of the file.
            var lines = new List<string>();
            var all = entries.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var group in all)
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var definition in group)
                {
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        foreach (var text in entry.Description.Description.Split('\n')) lines.Add("## " + text);
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                        lines.Add(definition.Key + " = " + entry.GetSerializedValue());
                    }
                    else lines.Add(definition.Key + " = " + orphans[definition]);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is Vector3 v) return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z);
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }
        public static object ConvertToValue(string text, Type type)
        {
            // Strings are stored exactly as written; BepInEx escapes backslashes and control
            // characters when writing a string and unescapes them when reading it back.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Vector3))
            {
                var n = Regex.Matches(text, @"-?\d+(\.\d+)?([eE][-+]?\d+)?").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                if (n.Length != 3) throw new FormatException(text);
                return new Vector3(n[0], n[1], n[2]);
            }
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        static readonly KeyCode[] modifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand };
        readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers.Distinct().Where(k => k != mainKey).OrderBy(k => k).ToArray(); }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        /// <summary>The main key went down this frame, every modifier is held and no other modifier key is.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey) || !Modifiers.All(Input.GetKey)) return false;
            var self = this;
            return modifierKeys.Where(k => k != self.MainKey && !self.Modifiers.Contains(k)).All(k => !Input.GetKey(k));
        }
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => HashCode.Combine(MainKey, Modifiers.Count());
    }
}
