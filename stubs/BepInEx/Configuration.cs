// Stand-in for BepInEx's configuration (not the real loader): a ConfigFile that really reads and writes its .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub stores the section and key without checks. BepInEx throws ArgumentException
        /// for surrounding whitespace or for characters that would break the file format, such as
        /// '=', '[', ']' or a line break.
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
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// This stub accepts an empty list, while BepInEx throws. With an empty list, Clamp of any
        /// value throws IndexOutOfRangeException when it reads AcceptableValues[0].
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) => AcceptableValues = acceptableValues;
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // BepInEx throws here when the AcceptableValues were made for a type other than the
            // setting type. This stub does not check, so such a mismatch only shows up as a cast
            // failure inside ClampValue.
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // When a value cannot be parsed, BepInEx logs a warning that names the setting. This
            // stub drops the exception without a trace.
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception) { /* An unreadable value keeps the current one, as a hand-edited file may hold anything. */ }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly object _ioLock = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx first throws ArgumentException for a type its TOML converter cannot handle.
            // Here any type binds, and the problem only appears later in Serialize or Deserialize.
            lock (_ioLock)
            {
                // A second Bind of the same definition hands back the entry made by the first.
                if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file: bound entries take its values, unknown keys are kept as orphaned entries.</summary>
        public void Reload()
        {
            lock (_ioLock)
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
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry, with its description, and every orphaned value back to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder();
                var all = _entries.ToDictionary(p => p.Key, p => (Entry: p.Value, Value: p.Value.GetSerializedValue()));
                foreach (var orphan in OrphanedEntries) all[orphan.Key] = (null, orphan.Value);
                foreach (var section in all.GroupBy(p => p.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                    foreach (var pair in section.OrderBy(p => p.Key.Key, StringComparer.Ordinal))
                    {
                        var entry = pair.Value.Entry;
                        if (entry != null)
                        {
                            if (entry.Description.Description.Length > 0) text.Append("## ").AppendLine(entry.Description.Description.Replace("\n", "\n## "));
                            text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                            text.Append("# Default value: ").AppendLine(Serialize(entry.DefaultValue, entry.SettingType));
                            // For an enum setting without AcceptableValues, BepInEx also writes a
                            // line listing the enum's names. This stub writes no such line.
                            if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        text.Append(pair.Key.Key).Append(" = ").AppendLine(pair.Value.Value).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// This stub writes and reads strings as they are, while BepInEx escapes backslashes,
        /// quotes and line breaks. For example, the value "a\nb" is saved as "key = a" followed by
        /// a line "b". Reload then reads back only "a", because the line "b" has no '=' and is
        /// skipped.
        /// </summary>
        internal static string Serialize(object value, Type type) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Deserialize(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        public ConfigEntryBase this[ConfigDefinition key] { get => _entries[key]; set => throw new InvalidOperationException("Use Bind"); }
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ICollection<ConfigEntryBase> Values => _entries.Values;
        public int Count => _entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => _entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => throw new InvalidOperationException("Use Bind");
        public void Clear() => _entries.Clear();
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Contains(item);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => _entries.Remove(item.Key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
