// Stand-in for BepInEx 5's config file: `[Section]` and `Key = Value` lines, read when the file is
// opened and written when a key is first bound or a bound value changes. Only the members the plugin
// calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        // Every value read or bound, as text, by section and key; keys that are read but never bound
        // are written back unchanged.
        private readonly SortedDictionary<string, SortedDictionary<string, string>> _values = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int separator = line.IndexOf('=');
                if (separator > 0) Set(section, line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim());
            }
        }

        /// <summary>
        /// The description is ignored, while BepInEx writes it into the file as a comment above the
        /// key; and each call makes a new entry, while BepInEx returns the entry already bound for
        /// that section and key, so here two entries for one key keep separate values.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_values.TryGetValue(section, out SortedDictionary<string, string> keys) && keys.TryGetValue(key, out string text))
            {
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { value = defaultValue; }
            }
            else Save(section, key, value);
            return new ConfigEntry<T>(this, section, key, value);
        }

        internal void Save(string section, string key, object value)
        {
            Set(section, key, ToText(value));
            StringBuilder output = new StringBuilder();
            foreach (KeyValuePair<string, SortedDictionary<string, string>> group in _values)
            {
                output.Append('[').Append(group.Key).AppendLine("]");
                foreach (KeyValuePair<string, string> entry in group.Value) output.Append(entry.Key).Append(" = ").AppendLine(entry.Value);
                output.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, output.ToString());
        }

        private void Set(string section, string key, string text)
        {
            if (!_values.TryGetValue(section, out SortedDictionary<string, string> keys))
                _values[section] = keys = new SortedDictionary<string, string>(StringComparer.Ordinal);
            keys[key] = text;
        }

        private static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save(_section, _key, value);
            }
        }
    }
}
