// Stand-in for BepInEx's ConfigFile: settings bound by section and key, kept in a "[Section]" / "Key = Value" text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings nobody has bound yet; a later Bind takes its
        // value from here, and Save writes them back so they are not lost.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        bool reloading;

        public string ConfigFilePath { get; }
        /// <summary>When true (the default) every Bind and every change of a value saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>The setting's entry: the one already bound under this section and key, or a
        /// new one starting at its default, or at the value the file holds for it.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out string text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound settings take the values it holds, the rest are
        /// kept for later binds.</summary>
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            reloading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
            finally { reloading = false; }
        }

        /// <summary>Writes every setting, by section and key in alphabetical order, each with its
        /// description, type, default and range as comment lines.</summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            var all = entries.Keys.Select(d => (d, bound: true)).Concat(orphans.Keys.Select(d => (d, bound: false)));
            foreach (var group in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]");
                foreach (var (d, bound) in group.OrderBy(x => x.d.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine();
                    if (bound)
                    {
                        var e = entries[d];
                        if (!string.IsNullOrEmpty(e.Description.Description))
                            foreach (string l in e.Description.Description.Split('\n'))
                                sb.AppendLine("## " + l.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + ConfigEntryBase.Convert(e.DefaultValue, e.SettingType));
                        if (e.Description.AcceptableValues != null)
                            sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        sb.AppendLine(d.Key + " = " + e.GetSerializedValue());
                    }
                    else sb.AppendLine(d.Key + " = " + orphans[d]);
                }
                sb.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            if (!reloading && SaveOnConfigSet) Save();
        }
    }
}
