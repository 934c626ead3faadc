// Stand-in for BepInEx's configuration (BepInEx is the host; written from the mod's callers only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration {
    public class ConfigDefinition : IEquatable<ConfigDefinition> {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string value, string name) {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim() || value.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use whitespace at either end or any of = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other) =>
            other is not null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override bool Equals(object obj) => obj is ConfigDefinition other && Equals(other);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ConvertToString(v, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                           object defaultValue, ConfigDescription configDescription) {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of another type than the setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Parses the text as the setting's type; a text that does not parse leaves the value.</summary>
        public void SetSerializedValue(string value) {
            try {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e) {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer) {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        public event EventHandler SettingChanged;
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) {
            typedValue = ClampValue(defaultValue);
        }

        public T Value {
            get => typedValue;
            set {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString() => $"{Definition}: {GetSerializedValue()}";
    }

    /// <summary>A .cfg file in BepInEx's plain format: sections in brackets, "Key = value" lines,
    /// each entry under its "##" description and "#" type, default and range lines.</summary>
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase> {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly BepInPlugin owner;
        private bool loading;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed; written back as they are.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // --- binding ---

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            lock (ioLock) {
                if (Entries.TryGetValue(configDefinition, out var existing)) {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"{configDefinition} is bound already with the type {existing.SettingType}");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var text)) {
                    OrphanedEntries.Remove(configDefinition);
                    loading = true;
                    try { entry.SetSerializedValue(text); }
                    finally { loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        // --- reading and writing the file ---

        /// <summary>Reads the file again: bound entries take its values, the rest are kept as orphans.</summary>
        public void Reload() {
            lock (ioLock) {
                OrphanedEntries.Clear();
                string section = string.Empty;
                loading = true;
                try {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int at = line.IndexOf('=');
                        if (at < 0) continue;
                        string key = line.Substring(0, at).Trim();
                        string value = line.Substring(at + 1).Trim();
                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }
                        if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally { loading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry and every orphan, grouped by section.</summary>
        public void Save() {
            lock (ioLock) {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                using (var writer = new StringWriter(text)) {
                    writer.NewLine = "\n";
                    if (owner != null) {
                        writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                        writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                        writer.WriteLine();
                    }
                    var all = Entries.Select(pair => (definition: pair.Key, entry: pair.Value, value: (string)null))
                        .Concat(OrphanedEntries.Select(pair => (definition: pair.Key, entry: (ConfigEntryBase)null, value: pair.Value)));
                    foreach (var group in all.GroupBy(item => item.definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal)) {
                        writer.WriteLine("[" + group.Key + "]");
                        foreach (var item in group.OrderBy(item => item.definition.Key, StringComparer.Ordinal)) {
                            writer.WriteLine();
                            item.entry?.WriteDescription(writer);
                            writer.WriteLine(item.definition.Key + " = " + (item.entry?.GetSerializedValue() ?? item.value));
                        }
                        writer.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry) {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (!loading && SaveOnConfigSet) Save();
        }

        // --- the dictionary of bound entries ---

        public ConfigEntryBase this[ConfigDefinition key] {
            get { lock (ioLock) return Entries[key]; }
            set => throw new InvalidOperationException("Entries are added with Bind");
        }

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return Entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return Entries.Values.ToList(); } }
        public int Count { get { lock (ioLock) return Entries.Count; } }
        public bool IsReadOnly => false;

        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return Entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) {
            lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item);
        }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return Entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (ioLock) return Entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) {
            lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Remove(item);
        }
        public void Clear() { lock (ioLock) Entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Entries are added with Bind");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) {
            lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex);
        }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() {
            lock (ioLock) return Entries.ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A key with modifier keys, written "F1 + LeftControl".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut> {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Cannot set modifiers without a main key");
            // Modifiers keep the order they were given in, after None, the main key and repeats
            // are dropped. BepInEx also sorts them by key code, so there "A + LeftShift +
            // LeftControl" and "A + LeftControl + LeftShift" build one shortcut. In this stub they
            // stay two, and Equals, which compares the keys in order, finds them different.
            allKeys = mainKey == KeyCode.None ? new KeyCode[0]
                : new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        private KeyboardShortcut(KeyCode[] keys) { allKeys = keys; }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str) {
            try {
                var keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true)).ToArray();
                if (keys.Length == 0 || keys[0] == KeyCode.None) return Empty;
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e) {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => allKeys == null ? "" : string.Join(" + ", allKeys);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys);

        public bool Equals(KeyboardShortcut other) =>
            (allKeys ?? new KeyCode[0]).SequenceEqual(other.allKeys ?? new KeyCode[0]);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => (allKeys ?? new KeyCode[0]).Aggregate(17, (hash, key) => hash * 31 + (int)key);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }

    public class TypeConverter {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    /// <summary>Turns setting values into the file's text and back.</summary>
    public static class TomlTypeConverter {
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter> {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => ((bool)o) ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s) },
        };

        private static readonly Type[] Numbers = {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        /// <summary>
        /// In this stub only enums, string, bool, KeyboardShortcut and the eleven number types
        /// convert, so Bind throws ArgumentException for any other setting type. BepInEx's
        /// converter also handles Unity's Color, Vector2, Vector3, Vector4 and Quaternion.
        /// </summary>
        public static bool CanConvert(Type type) => type.IsEnum || Converters.ContainsKey(type) || Numbers.Contains(type);

        public static string ConvertToString(object value, Type valueType) {
            if (Converters.TryGetValue(valueType, out var converter)) return converter.ConvertToString(value, valueType);
            if (valueType.IsEnum) return value.ToString();
            if (Numbers.Contains(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType) {
            if (Converters.TryGetValue(valueType, out var converter)) return converter.ConvertToObject(value, valueType);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (Numbers.Contains(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        private static string Escape(string text) {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text) {
                switch (c) {
                    case '\\': sb.Append(@"\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text) {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char next = text[++i];
                switch (next) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
