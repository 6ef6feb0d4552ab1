// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of [Section]s with
// "## description" comment lines and "Key = Value" lines. Bind takes the value already in the
// file, Save writes the file, Reload reads it again and raises SettingChanged for changed entries.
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
        /// Section and key are stored unchecked; BepInEx throws ArgumentException when either holds
        /// characters such as '=', '[', ']', a quote or a newline.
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
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Only Clamp is declared here; BepInEx's base class also has ValueType, IsValid and
    /// ToDescriptionString.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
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

        public string GetSerializedValue() => TomlConverter.Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlConverter.Deserialize(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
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
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new();
        private readonly object m_ioLock = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Any T is accepted here; BepInEx throws ArgumentException when no TOML converter is
        /// registered for T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            if (m_orphans.TryGetValue(definition, out string serialized))
            {
                entry.SetSerializedValue(serialized);
                m_orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again; entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            // No ConfigReloaded event is raised afterwards, unlike BepInEx's Reload.
            lock (m_ioLock)
            {
                string section = "";
                m_orphans.Clear();
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    m_orphans[new ConfigDefinition(section, split[0].Trim())] = split[1].Trim();
                }
                foreach (var pair in m_entries)
                {
                    if (!m_orphans.TryGetValue(pair.Key, out string serialized)) continue;
                    pair.Value.SetSerializedValue(serialized);
                    m_orphans.Remove(pair.Key);
                }
            }
        }

        public void Save()
        {
            lock (m_ioLock)
            {
                // No header naming the owning plug-in is written; BepInEx writes one when the file
                // was opened with plug-in metadata.
                var sb = new StringBuilder();
                IEnumerable<(ConfigDefinition def, ConfigEntryBase entry, string value)> all =
                    m_entries.Select(p => (p.Key, p.Value, p.Value.GetSerializedValue()))
                        .Concat(m_orphans.Select(p => (p.Key, (ConfigEntryBase)null, p.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n");
                    foreach (var (def, entry, value) in group)
                    {
                        sb.Append('\n');
                        if (entry != null)
                        {
                            if (!string.IsNullOrEmpty(entry.Description.Description))
                                sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                            // No acceptable-values line is written here; BepInEx adds one from the
                            // entry's AcceptableValues.
                            sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(TomlConverter.Serialize(entry.DefaultValue, entry.SettingType)).Append('\n');
                        }
                        sb.Append(def.Key).Append(" = ").Append(value).Append('\n');
                    }
                    sb.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            m_entries.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>Turns setting values into their text in the file and back.</summary>
    internal static class TomlConverter
    {
        public static string Serialize(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            // Any type with a TypeDescriptor converter is read here; BepInEx's TOML converter
            // throws for types it has no converter for.
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private static string Escape(string s) =>
            s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }
                char c = s[++i];
                sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return sb.ToString();
        }
    }
}
