// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): a settings file of
// "[Section]" / "## description" / "Key = Value" lines, read when it is opened and written on
// every Bind and every change of a value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// Values read from the file that no Bind has taken yet, by section and key.
        /// </summary>
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding a setting twice returns the first entry. A new entry takes the file's value
        /// when it parses, else its default, and the file is saved.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = _entries.Find(entry => entry.Definition.Section == section && entry.Definition.Key == key);
            if (bound != null)
            {
                return (ConfigEntry<T>)bound;
            }

            ConfigEntry<T> created = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(created);
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                _fileValues.Remove((section, key));
                created.SetSerializedValue(text);
            }
            Save();
            return created;
        }

        /// <summary>
        /// Drops every bound entry; the file is left as it is.
        /// </summary>
        public void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Reads the file's values again for the Bind calls to come; a missing file throws.
        /// </summary>
        public void Reload()
        {
            _fileValues.Clear();
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Writes every bound entry, grouped by section in name order.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public IEnumerator<ConfigEntryBase> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// Returns the value itself when it is acceptable, else the nearest acceptable one.
        /// </summary>
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _acceptableValues = acceptableValues;
        }

        /// <summary>
        /// A value outside the list becomes its first.
        /// </summary>
        public override object Clamp(object value)
        {
            return value is T item && Array.IndexOf(_acceptableValues, item) >= 0 ? item : _acceptableValues[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// bool as true/false, enums by name, numbers in the invariant culture.
        /// </summary>
        public string GetSerializedValue()
        {
            return BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value that does not parse leaves the setting as it was.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            _value = defaultValue;
        }

        /// <summary>
        /// Raised after Value has really changed, never when it is set to what it already is.
        /// </summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// A new value is clamped to the acceptable values; a change raises SettingChanged and
        /// saves the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null)
                {
                    value = (T)Description.AcceptableValues.Clamp(value);
                }
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
