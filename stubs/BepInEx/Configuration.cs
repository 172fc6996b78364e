// Stand-in for BepInEx.Configuration: ConfigFile reading and writing the real .cfg format ([Section], Key = value,
// ## description, # Setting type / # Default value lines); values bound or set are saved unless SaveOnConfigSet is off.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken without any check in this stub, unlike BepInEx, which throws
        /// ArgumentException for names with characters such as '=', '[', ']' or line breaks, or
        /// with leading or trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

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
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string s)
        {
            var keys = s.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = desc ?? new ConfigDescription(string.Empty);
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // A value that cannot be parsed is dropped silently in this stub, unlike BepInEx,
            // which also keeps the old value but logs a warning naming the setting and the value.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<EventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        private static string Id(string section, string key) => section + "\u0001" + key;

        public void Reload()
        {
            lock (_entries)
            {
                _orphans.Clear();
                string section = string.Empty;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    var entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                    if (entry != null) entry.SetSerializedValue(value);
                    else _orphans[Id(section, key)] = value;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                // An entry with the same section and key but a different T is not found by this
                // lookup, so this stub adds a second entry, unlike BepInEx, which returns the
                // stored entry by a cast that throws for another type.
                if (TryGetEntry<T>(section, key, out var existing)) return existing;
                var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
                _entries.Add(entry);
                if (_orphans.TryGetValue(Id(section, key), out var stored))
                {
                    _orphans.Remove(Id(section, key));
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.SetSerializedValue(stored);
                    SaveOnConfigSet = save;
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_entries)
            {
                entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                return entry != null;
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // Listeners get EventArgs.Empty in this stub, unlike BepInEx, whose file-level
            // SettingChanged passes a SettingChangedEventArgs that names the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet) Save();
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
                var orphans = _orphans.Select(o => o.Key.Split('\u0001')).ToList();
                var sections = _entries.Select(e => e.Definition.Section).Concat(orphans.Select(o => o[0])).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.AppendLine($"[{section}]");
                    sb.AppendLine();
                    foreach (var e in _entries.Where(e => e.Definition.Section == section))
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description))
                            sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                        // An enum setting without an acceptable-value range gets no extra line in
                        // this stub, unlike BepInEx, which writes a "# Acceptable values:" line
                        // listing the enum's names.
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        sb.AppendLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                        sb.AppendLine();
                    }
                    foreach (var o in orphans.Where(o => o[0] == section))
                    {
                        sb.AppendLine($"{o[1]} = {_orphans[Id(o[0], o[1])]}");
                        sb.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            switch (value)
            {
                case null: return string.Empty;
                case bool b: return b ? "true" : "false";
                case Vector2 v: return $"{{\"x\":{v.x.ToString(CultureInfo.InvariantCulture)},\"y\":{v.y.ToString(CultureInfo.InvariantCulture)}}}";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                // Strings are written as they are in this stub, unlike BepInEx, which escapes
                // backslashes, quotes and line breaks on save and unescapes them on load, so a
                // string with a line break spans several lines of the file here.
                default: return value.ToString();
            }
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Vector2))
            {
                var nums = value.Trim('{', '}').Split(',').Select(p => float.Parse(p.Split(':')[1], CultureInfo.InvariantCulture)).ToArray();
                return new Vector2(nums[0], nums[1]);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
