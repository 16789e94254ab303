// Stands in for the mod loader's settings file: one text file per plug-in, "[Section]" headers,
// "Key = value" lines and "#" comments. It is read when created and on Reload, and written
// whenever a setting is bound or changed.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// Every value the file held when last read, by section and key. A value not bound (yet)
        /// is written back as read, so binding one section never drops another's values.
        /// </summary>
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        /// <summary>
        /// The bound settings, in the order bound.
        /// </summary>
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();

        /// <summary>
        /// Reads the file if it exists; a missing file is not created until something is bound.
        /// </summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// The setting under section and key: the file's value when it has one, else the default.
        /// Binding the same key again gives the same entry. The file is saved, so it lists every
        /// bound setting.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key)
                    return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var text))
                ((IConfigEntry)entry).SetText(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again: bound settings take the values it holds, and later binds find
        /// the rest.
        /// </summary>
        public void Reload()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath))
                return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in _entries)
                if (_read.TryGetValue((e.Section, e.Key), out var text))
                    e.SetText(text);
        }

        /// <summary>
        /// Writes the file: sections in name order, each bound setting with its description and
        /// default, then the values read but not bound.
        /// </summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(System.StringComparer.Ordinal);
            StringBuilder Section(string name)
            {
                if (!sections.TryGetValue(name, out var sb))
                    sections[name] = sb = new StringBuilder();
                return sb;
            }
            var bound = new HashSet<(string, string)>();
            foreach (var e in _entries)
            {
                bound.Add((e.Section, e.Key));
                Section(e.Section).Append("## ").Append(e.Description).AppendLine()
                    .Append("# Default value: ").Append(e.DefaultText).AppendLine()
                    .Append(e.Key).Append(" = ").Append(e.Text).AppendLine().AppendLine();
            }
            foreach (var kv in _read)
                if (!bound.Contains(kv.Key))
                    Section(kv.Key.Item1).Append(kv.Key.Item2).Append(" = ").Append(kv.Value).AppendLine().AppendLine();

            var file = new StringBuilder();
            foreach (var s in sections)
                file.Append('[').Append(s.Key).Append(']').AppendLine().AppendLine().Append(s.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }
}
