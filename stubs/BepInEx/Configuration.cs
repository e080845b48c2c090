// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): typed settings bound to a real
// .cfg file ("[Section]" headers, "## description" comments, "Key = Value" lines).
// Values read for keys not bound yet are kept and taken when the key is bound; the file is
// written after each Bind and each change of a value.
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
        /// <summary>
        /// No check is made on the text here; BepInEx throws on a null section or key and on
        /// characters such as '=', '[', ']' or a newline, which in this stub reach the file as they
        /// are.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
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

        // Invariant text: bools lower case, floats round-trip, enums by name.
        public string GetSerializedValue() => ToText(BoxedValue);

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        // Text that does not parse as the setting's type leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, where BepInEx logs a warning
            // that the setting was ignored.
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        // Reads the file when it exists, else writes it at once when saveOnInit is set.
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            // The owner metadata is not used in this stub, so the file gets no header naming the
            // plug-in, unlike BepInEx.
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>
        /// Fixed to true in this stub; in BepInEx this property can be set.
        /// </summary>
        public bool SaveOnConfigSet { get; } = true;

        // Binding a key again returns the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string stored))
            {
                orphans.Remove(definition);
                entry.SetSerializedValue(stored);
            }

            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var blocks = entries.Values.Select(e => (e.Definition, Text: EntryText(e)))
                .Concat(orphans.Select(o => (Definition: o.Key, Text: $"{o.Key.Key} = {o.Value}\n")));
            var text = new StringBuilder();
            foreach (var section in blocks.GroupBy(b => b.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var block in section.OrderBy(b => b.Definition.Key, StringComparer.Ordinal))
                    text.Append(block.Text).Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && split > 0) orphans[new ConfigDefinition(section, line.Substring(0, split))] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// Only the description lines and the value are written here; BepInEx also writes comment
        /// lines giving the setting type and default value.
        /// </summary>
        private static string EntryText(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            foreach (string line in entry.Description.Description.Split('\n').Where(l => l.Length > 0))
                text.Append("## ").Append(line).Append('\n');
            return text.Append($"{entry.Definition.Key} = {entry.GetSerializedValue()}\n").ToString();
        }
    }
}
