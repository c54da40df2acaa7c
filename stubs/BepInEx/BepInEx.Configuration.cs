// Stand-in for BepInEx's configuration (BepInEx.Configuration): entries bound to a .cfg file,
// read from it when bound and written back whenever one is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        internal abstract object BoxedDefault { get; }

        internal static string Write(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty,
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        /// <summary>Clamped to the acceptable values; a change fires SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SettingChanged;

        public override object BoxedValue => value;
        internal override object BoxedDefault => DefaultValue;

        private T Clamp(T wanted) =>
            Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(wanted) : wanted;

        /// <summary>Takes a value read from the file; one that does not parse leaves the default.</summary>
        internal void Load(string text)
        {
            // A file value that fails to parse is dropped silently here and the default stays;
            // BepInEx also keeps the old value but logs a warning naming the setting and the text
            // it could not read.
            try
            {
                object parsed = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)parsed);
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidCastException
                                                  or OverflowException)
            {
            }
        }
    }

    /// <summary>A .cfg file of [Section] headings and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values in the file that no entry has bound yet; they are written back as read.</summary>
        private readonly Dictionary<(string Section, string Key), string> unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry for section and key, with the file's value when it has one; the file is saved.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase bound in entries)
                if (bound.Section == section && bound.Key == key)
                    return bound as ConfigEntry<T> ??
                           throw new ArgumentException($"[{section}] {key} is already bound as {bound.BoxedValue?.GetType()}.");
            // Any T is accepted here and read back later with Convert.ChangeType or Enum.Parse,
            // whereas BepInEx's Bind throws ArgumentException for a type its TomlTypeConverter
            // cannot convert.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(null));
            if (unbound.Remove((section, key), out string text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            List<string> Lines(string section) =>
                sections.TryGetValue(section, out List<string> lines) ? lines : sections[section] = new List<string>();
            foreach (ConfigEntryBase entry in entries)
            {
                List<string> lines = Lines(entry.Section);
                if (entry.Description.Description.Length > 0)
                    foreach (string line in entry.Description.Description.Split('\n'))
                        lines.Add("## " + line.TrimEnd('\r'));
                // With a null default this line names no type here; BepInEx writes the name of the
                // entry's setting type T whatever its default is.
                lines.Add($"# Setting type: {entry.BoxedDefault?.GetType().Name}");
                lines.Add($"# Default value: {ConfigEntryBase.Write(entry.BoxedDefault)}");
                if (entry.Description.AcceptableValues is { } acceptable) lines.Add(acceptable.ToDescriptionString());
                lines.Add($"{entry.Key} = {ConfigEntryBase.Write(entry.BoxedValue)}");
                lines.Add(string.Empty);
            }
            foreach (KeyValuePair<(string Section, string Key), string> value in unbound)
            {
                Lines(value.Key.Section).Add($"{value.Key.Key} = {value.Value}");
                Lines(value.Key.Section).Add(string.Empty);
            }
            var text = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                text.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                foreach (string line in section.Value) text.AppendLine(line);
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) unbound[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
    }
}
