// Stand-in for BepInEx.Configuration (not the real loader): a ConfigFile that really reads and writes a
// .cfg text file. Format: "## description" comment lines, "# Setting type", "# Default value",
// "# Acceptable ..." lines, then "Key = value" under "[Section]" headers. Values already in the file
// are picked up by Bind (parsed and clamped); keys nobody bound are kept as orphans and written back.
// Save happens on Bind of a new key and on every Value change while SaveOnConfigSet is true.
// Supported value types: bool, all integer types, float, double, decimal, string and any enum
// (flags enums as "A, B"); more through TomlTypeConverter.AddConverter.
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
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section)); Check(key, nameof(key));
            Section = section; Key = key;
        }

        static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value || value.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid characters or surrounding whitespace in " + name + ": " + value, name);
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The "# Acceptable ..." comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning(
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>Writes the comment block and "Key = value" line of this setting.</summary>
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        /// <summary>Raised after Value changed (not when it was set to an equal value).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Setting clamps through the AcceptableValues; a change raises SettingChanged and, with SaveOnConfigSet, saves the file.</summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    /// <summary>Turns setting values into the text of the .cfg file and back (invariant culture).</summary>
    public static class TomlTypeConverter
    {
        static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>();

        /// <summary>
        /// Only string, bool, the eleven number types and enums (handled in GetConverter) convert
        /// in this stub. BepInEx 5 also registers converters for Unity's Color, Vector2, Vector3,
        /// Vector4 and Quaternion, so binding those types throws here in Bind but works with the
        /// real loader.
        /// </summary>
        static TomlTypeConverter()
        {
            // This stub always unescapes a stored string, so a stored value of C:\new comes back
            // with a newline where "\n" stood. BepInEx instead returns a value that looks like a
            // Windows path with single backslashes unchanged.
            AddConverter(typeof(string), new TypeConverter
            {
                ConvertToString = (o, t) => Escape((string)o),
                ConvertToObject = (s, t) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? Unescape(s.Substring(1, s.Length - 2)) : Unescape(s),
            });
            AddConverter(typeof(bool), new TypeConverter
            {
                ConvertToString = (o, t) => ((bool)o).ToString().ToLowerInvariant(),
                ConvertToObject = (s, t) => bool.Parse(s),
            });
            foreach (Type number in new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
                         typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
                AddConverter(number, new TypeConverter
                {
                    ConvertToString = (o, t) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
                    ConvertToObject = (s, t) => Convert.ChangeType(s, t, CultureInfo.InvariantCulture),
                });
        }

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            if (converters.ContainsKey(type)) return false;
            converters.Add(type, converter);
            return true;
        }

        public static bool CanConvert(Type type) => type.IsEnum || converters.ContainsKey(type);

        public static TypeConverter GetConverter(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsEnum)
                return new TypeConverter
                {
                    ConvertToString = (o, t) => o.ToString(),
                    ConvertToObject = (s, t) => Enum.Parse(t, s, true),
                };
            converters.TryGetValue(type, out TypeConverter converter);
            return converter;
        }

        public static string ConvertToString(object value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType))
            .ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name))
            .ConvertToObject(value, valueType);

        static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
                builder.Append(c switch
                {
                    '\0' => "\\0", '\a' => "\\a", '\b' => "\\b", '\t' => "\\t", '\n' => "\\n", '\v' => "\\v",
                    '\f' => "\\f", '\r' => "\\r", '\'' => "\\'", '\\' => "\\\\", '"' => "\\\"", _ => c.ToString(),
                });
            return builder.ToString();
        }

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { builder.Append(c); continue; }
                char n = text[++i];
                builder.Append(n switch
                {
                    '0' => '\0', 'a' => '\a', 'b' => '\b', 't' => '\t', 'n' => '\n', 'v' => '\v',
                    'f' => '\f', 'r' => '\r', _ => n,
                });
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// One .cfg file. Created with the path; reads the file at once if it exists (Reload) and, with
    /// saveOnInit, writes it at once. Bind returns the entry for (section, key), creating it with the
    /// file's stored value when there is one.
    /// </summary>
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly BepInPlugin ownerMetadata;
        readonly object ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();

        public string ConfigFilePath { get; }
        /// <summary>Save after every change of a Value and every new Bind (true by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file that no Bind has claimed (yet), as text.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: " +
                                            "bool, numbers, string, enums");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"The setting {configDefinition} is already bound with the type {existing.SettingType.Name}");

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                order.Add(configDefinition);
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(stored); }
                    finally { SaveOnConfigSet = save; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file: bound entries take the stored values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        bool save = SaveOnConfigSet;
                        SaveOnConfigSet = false;
                        try { entry.SetSerializedValue(value); }
                        finally { SaveOnConfigSet = save; }
                    }
                    else OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes all bound settings and orphans, grouped by section in alphabetical order.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // This stub writes the file as UTF-8 with a byte order mark. BepInEx saves its
                // config files as UTF-8 without one, so the first bytes of the file differ.
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true));
                if (ownerMetadata != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                var all = order.Select(d => (Definition: d, Entry: entries[d], Text: (string)null))
                    .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
                foreach (var group in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    writer.WriteLine();
                    foreach (var item in group)
                    {
                        item.Entry?.WriteDescription(writer);
                        writer.WriteLine(item.Definition.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Text));
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
            if (changedEntry.ConfigFile != this) throw new ArgumentException("This entry belongs to another file", nameof(changedEntry));
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }

        // IDictionary over the bound entries.
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
            set => throw new InvalidOperationException("Directly setting a config entry is not supported; use Bind");
        }
        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return order.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return order.Select(d => entries[d]).ToList(); } }
        public int Count { get { lock (ioLock) return entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return entries.TryGetValue(key, out value); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind to add settings");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Remove(ConfigDefinition key) { lock (ioLock) { order.Remove(key); return entries.Remove(key); } }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Contains(item) && Remove(item.Key);
        public void Clear() { lock (ioLock) { entries.Clear(); order.Clear(); } }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        { lock (ioLock) return order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, entries[d])).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
