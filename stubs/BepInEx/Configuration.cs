// Stand-in for BepInEx 5's BepInEx.Configuration: a real .cfg file (sections, comments with the
// description, type, default and acceptable values, `key = value`). Values already in the file
// are read back on Bind (clamped); the file is rewritten on Bind and on every change.
using System;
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
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)
                || (section + key).IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid config section or key: [" + section + "] " + key);
            Section = section.Trim(); Key = key.Trim();
        }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\u0001" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is lower than minValue");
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
            "# Acceptable value range: From " + TomlConvert.ToText(MinValue, typeof(T)) + " to " + TomlConvert.ToText(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(x => x.Equals(t));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlConvert.ToText(x, typeof(T))));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object dflt, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; Description = desc ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(dflt);
        }

        protected object ClampValue(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;

        public string GetSerializedValue() => TomlConvert.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlConvert.FromText(value, SettingType); }
            catch (Exception e) { Console.Out.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlConvert.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T dflt, ConfigDescription desc)
            : base(file, def, typeof(T), dflt, desc)
        {
            value = (T)DefaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlConvert.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (entries.TryGetValue(configDefinition, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = e;
            if (orphans.TryGetValue(configDefinition, out var text))
            {
                e.SetSerializedValue(text);
                orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                ConfigDefinition def;
                try { def = new ConfigDefinition(section, line.Substring(0, eq)); } catch (ArgumentException) { continue; }
                string v = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(v);
                else orphans[def] = v;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    w.WriteLine("## Plugin GUID: " + owner.GUID);
                    w.WriteLine();
                }
                var all = entries.Select(kv => (def: kv.Key, entry: kv.Value, text: (string)null))
                    .Concat(orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
                foreach (var sec in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + sec.Key + "]");
                    foreach (var x in sec.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine();
                        x.entry?.WriteDescription(w);
                        w.WriteLine(x.def.Key + " = " + (x.entry != null ? x.entry.GetSerializedValue() : x.text));
                    }
                    w.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    // Text form of values in the file: invariant numbers, lower-case booleans, enum names.
    internal static class TomlConvert
    {
        private static readonly Type[] simple =
        {
            typeof(string), typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort),
            typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        public static bool CanConvert(Type t) => t.IsEnum || simple.Contains(t);

        public static string ToText(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t == typeof(string)) return ((string)v).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        public static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
