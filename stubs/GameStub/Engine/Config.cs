// Stand-in for BepInEx.Configuration (see README): ConfigFile at Paths.ConfigPath/<GUID>.cfg. Bind
// reads the value from the file when the file has it, then writes the file with every entry grouped
// by section ([Section], "## description", "# Setting type", "# Default value", "Key = value");
// setting ConfigEntry<T>.Value saves the file. string, bool and number values are kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key are only checked for null here; BepInEx also throws ArgumentException
        /// for names that contain characters it reserves, such as '=' or '['.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => obj is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        public ConfigFile ConfigFile { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description))
                foreach (var line in Description.Replace("\r", "").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, string description)
            : base(configFile, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        /// <summary>Setting a different value saves the file.</summary>
        public T Value
        {
            get => _typedValue;
            // Unlike BepInEx, setting a value here raises no SettingChanged event and applies no
            // acceptable-value clamp. A different value only replaces the field and saves the
            // file.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.Save();
            }
        }

        internal void SetQuietly(T value) => _typedValue = value;

        public override object BoxedValue => Value;
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// The file is not read here, unlike BepInEx, which reloads an existing file in its
        /// constructor. Values reach entries only through Bind.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (!File.Exists(ConfigFilePath) && saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Any T is accepted here. BepInEx throws ArgumentException at Bind for a type its
        /// converter does not support. Here such a type is written with ToString, and a file value
        /// that Convert.ChangeType cannot parse leaves the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var configDefinition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(configDefinition, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, defaultValue, description);
            _entries[configDefinition] = entry;
            // The file is read fresh, so a value written there since the last read is taken.
            var fromFile = new Dictionary<ConfigDefinition, string>();
            if (File.Exists(ConfigFilePath)) ReadInto(fromFile);
            foreach (var kv in fromFile)
                if (!_entries.ContainsKey(kv.Key)) _orphans[kv.Key] = kv.Value;
            _orphans.Remove(configDefinition);
            if (fromFile.TryGetValue(configDefinition, out var raw))
            {
                try { entry.SetQuietly((T)TomlTypeConverter.ConvertToValue(raw, typeof(T))); }
                catch (Exception) { /* unreadable: the default stays */ }
            }
            Save();
            return entry;
        }

        private void ReadInto(Dictionary<ConfigDefinition, string> into)
        {
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                into[def] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every bound entry (and entries read from the file that nothing bound), by section.</summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                sb.Append('\n');
            }

            var all = _entries.Keys.Select(d => (def: d, entry: _entries[d], raw: (string)null))
                .Concat(_orphans.Where(o => !_entries.ContainsKey(o.Key)).Select(o => (def: o.Key, entry: (ConfigEntryBase)null, raw: o.Value)));
            foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var item in group.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                {
                    if (item.entry != null)
                    {
                        item.entry.WriteDescription(sb);
                        sb.Append(item.def.Key).Append(" = ").Append(item.entry.GetSerializedValue()).Append('\n');
                    }
                    else
                    {
                        sb.Append(item.def.Key).Append(" = ").Append(item.raw).Append('\n');
                    }
                    sb.Append('\n');
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>How values are written to and read from the file.</summary>
    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value ?? "");
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '\\' => '\\', _ => n });
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
