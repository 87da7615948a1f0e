// Stand-in for BepInEx.Configuration: a ConfigFile that reads the values already in its .cfg file, clamps
// them into their acceptable range, and writes every bound setting back with its description, type,
// default and range comments.
// Supported types: bool, int, float, string, KeyCode and Color (as RRGGBBAA hex).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || equals < 0)
                {
                    continue;
                }
                fileValues[section + "\0" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Section == section && entries[i].Key == key)
                {
                    return (ConfigEntry<T>)entries[i];
                }
            }
            T value = defaultValue;
            string text;
            if (fileValues.TryGetValue(section + "\0" + key, out text))
            {
                try
                {
                    value = (T)Parse(text, typeof(T));
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            if (configDescription.AcceptableValues != null)
            {
                value = (T)configDescription.AcceptableValues.Clamp(value);
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, value, configDescription);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound settings are written, so values in the file that no Bind call has claimed yet
        /// are dropped from it; BepInEx keeps such orphaned entries when it saves.
        /// </summary>
        private void Save()
        {
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in entries)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }
            sections.Sort(StringComparer.Ordinal);
            StringBuilder text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            text.AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (string section in sections)
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in entries)
                {
                    if (entry.Section != section)
                    {
                        continue;
                    }
                    text.AppendLine().AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine("# Acceptable value range: " + entry.Description.AcceptableValues.Describe());
                    }
                    text.AppendLine(entry.Key + " = " + Format(entry.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        internal static string Format(object value)
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            if (value is Color color)
            {
                return ToHex(color.r) + ToHex(color.g) + ToHex(color.b) + ToHex(color.a);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8)
                {
                    throw new FormatException("bad colour " + text);
                }
                float[] channels = { 1f, 1f, 1f, 1f };
                for (int i = 0; i * 2 < hex.Length; i++)
                {
                    channels[i] = int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                }
                return new Color(channels[0], channels[1], channels[2], channels[3]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string ToHex(float channel)
        {
            return ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string Section { get; }

        internal string Key { get; }

        internal object DefaultValue { get; }

        internal ConfigDescription Description { get; }

        internal abstract Type SettingType { get; }

        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, T value, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only in this stub; in BepInEx, Value can be set, which clamps it to the acceptable
        /// range, raises SettingChanged and saves the file.
        /// </summary>
        public T Value { get; }

        internal override Type SettingType
        {
            get { return typeof(T); }
        }

        internal override object BoxedValue
        {
            get { return Value; }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }

        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract string Describe();

        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// Any pair is accepted here, while BepInEx throws an ArgumentException when minValue is
        /// not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override string Describe()
        {
            return "From " + ConfigFile.Format(min) + " to " + ConfigFile.Format(max);
        }

        internal override object Clamp(object value)
        {
            T typed = (T)value;
            if (typed.CompareTo(min) < 0)
            {
                return min;
            }
            return typed.CompareTo(max) > 0 ? max : typed;
        }
    }
}
