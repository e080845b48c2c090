// Stand-in for BepInEx 5's configuration file (BepInEx.Configuration.ConfigFile): binds typed
// settings to a real .cfg file ("[Section]" headers, "Key = Value" lines, "#" comments). Values
// read for keys not bound yet are kept and used when the key is bound; the file is rewritten
// after each Bind and each value change while SaveOnConfigSet is on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin ownerMetadata;
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        // Reads the file if it exists; otherwise writes it at once when saveOnInit is set.
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                throw new ArgumentNullException(nameof(configPath));
            }

            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a key again returns the entry already bound (of the same type).
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.IsSupported(typeof(T)))
            {
                throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported.");
            }

            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException(
                    $"Setting {definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
            }

            T initial = defaultValue;
            if (orphans.TryGetValue(definition, out string stored))
            {
                orphans.Remove(definition);
                if (ValueText.TryParse(stored, typeof(T), out object parsed))
                {
                    initial = (T)parsed;
                }
                else
                {
                    ValueText.WarnUnparsable(definition, stored, typeof(T));
                }
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription, initial);
            entries[definition] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        // Reads the file again: bound entries take its values (raising SettingChanged when they
        // change, without saving), all other keys are kept for later binds.
        public void Reload()
        {
            List<KeyValuePair<ConfigDefinition, string>> values = Read();
            loading = true;
            try
            {
                orphans.Clear();
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(pair.Value);
                    }
                    else
                    {
                        orphans[pair.Key] = pair.Value;
                    }
                }
            }
            finally
            {
                loading = false;
            }
        }

        // Writes every bound entry and kept value, sections and keys sorted by name.
        public void Save()
        {
            var sections = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in entries.Values)
            {
                SectionOf(sections, entry.Definition)[entry.Definition.Key] = EntryText(entry);
            }

            foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans)
            {
                SectionOf(sections, orphan.Key)[orphan.Key.Key] = orphan.Key.Key + " = " + orphan.Value + Environment.NewLine;
            }

            var text = new StringBuilder();
            if (ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {ownerMetadata.GUID}");
                text.AppendLine();
            }

            foreach (KeyValuePair<string, SortedDictionary<string, string>> section in sections)
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (string block in section.Value.Values)
                {
                    text.Append(block);
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void SaveAfterChange()
        {
            if (SaveOnConfigSet && !loading)
            {
                Save();
            }
        }

        internal void RaiseSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private List<KeyValuePair<ConfigDefinition, string>> Read()
        {
            var values = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split > 0 && ConfigDefinition.TryCreate(section, line.Substring(0, split), out ConfigDefinition definition))
                {
                    values.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(split + 1).Trim()));
                }
            }

            return values;
        }

        private static SortedDictionary<string, string> SectionOf(
            SortedDictionary<string, SortedDictionary<string, string>> sections, ConfigDefinition definition)
        {
            if (!sections.TryGetValue(definition.Section, out SortedDictionary<string, string> keys))
            {
                keys = new SortedDictionary<string, string>(StringComparer.Ordinal);
                sections[definition.Section] = keys;
            }

            return keys;
        }

        private static string EntryText(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            string description = entry.Description.Description;
            if (description.Length > 0)
            {
                foreach (string line in description.Split('\n'))
                {
                    text.AppendLine("## " + line.TrimEnd('\r'));
                }
            }

            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + ValueText.ToText(entry.DefaultValue));
            if (entry.Description.AcceptableValues != null)
            {
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            else if (entry.SettingType.IsEnum)
            {
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }

            text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
            return text.ToString();
        }
    }
}
