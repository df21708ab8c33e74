// Stand-in for BepInEx 5's BepInEx.Configuration: settings kept in a plain text file, a
// `[Section]` line per group and, for each entry, its description as a `#` line and then
// `Key = value`. Values already in the file are read back on Bind (clamped to the entry's range);
// the file is written again after each Bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; }
        protected ConfigEntryBase(ConfigDescription desc) { Description = desc; }
        internal abstract string Text { get; }
        internal abstract void Read(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// In BepInEx, ConfigEntry&lt;T&gt;.Value has a public setter that saves the file and
        /// raises SettingChanged. Here the setter is private, so only Bind and the file can change
        /// a value.
        /// </summary>
        public T Value { get; private set; }

        internal ConfigEntry(T dflt, ConfigDescription desc) : base(desc) { Value = Clamp(dflt); }

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        // Only the types Tuning binds: bool, int and (otherwise) float, in invariant text.
        internal override string Text =>
            Value is bool b ? (b ? "true" : "false") : ((IFormattable)Value).ToString(null, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only bool, int and float are parsed here. Any other T fails the cast and Bind keeps the
        /// default, whereas BepInEx converts many more types through its TomlTypeConverter.
        /// </summary>
        internal override void Read(string text)
        {
            object v = typeof(T) == typeof(bool) ? bool.Parse(text)
                : typeof(T) == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture)
                : (object)float.Parse(text, CultureInfo.InvariantCulture);
            Value = Clamp((T)v);
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet.
        private readonly Dictionary<(string section, string key), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = Path.GetFullPath(configPath);
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(defaultValue, configDescription);
            entries[id] = e;
            if (orphans.TryGetValue(id, out var text))
            {
                try { e.Read(text); }
                catch (Exception) { Console.Out.WriteLine("[Warning:BepInEx] [" + section + "] " + key + " = " + text + " is not readable; the default stays"); }
                orphans.Remove(id);
            }
            Save();
            return e;
        }

        private void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Sections and keys in ordinal order; a blank line after each entry.
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                var all = entries.Select(kv => (id: kv.Key, entry: kv.Value, text: kv.Value.Text))
                    .Concat(orphans.Select(kv => (id: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
                foreach (var sec in all.GroupBy(x => x.id.section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + sec.Key + "]");
                    foreach (var x in sec.OrderBy(x => x.id.key, StringComparer.Ordinal))
                    {
                        // BepInEx writes the description as ## lines, followed by # lines giving
                        // the setting type and default value. Here a single # line holds only the
                        // description.
                        if (x.entry != null) w.WriteLine("# " + x.entry.Description.Description);
                        w.WriteLine(x.id.key + " = " + x.text);
                        w.WriteLine();
                    }
                }
            }
        }
    }
}
