// Stand-in for the BepInEx loader: the plug-in attribute, BaseUnityPlugin with its Logger and
// Config, the loader's paths, the log source and a ConfigFile that reads the plug-in's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the game's folder.</summary>
        public static string GameRootPath { get; set; } = ".";
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to the console; the real ManualLogSource hands each message to the
            // loader's log listeners instead.
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName.PadLeft(11) + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads `[Section]` headers and `Key = Value` lines; the file is never written.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                    _saved[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] => _entries[section + "/" + key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string path = section + "/" + key;
            if (_entries.TryGetValue(path, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (_saved.TryGetValue(path, out string saved))
                entry.SetSerializedValue(saved);
            _entries.Add(path, entry);
            return entry;
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped in this stub, while the real ConfigDescription keeps it in
        /// its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No bounds check here; the real AcceptableValueRange throws when MinValue is not below
        /// MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription description)
        {
            Description = description;
        }

        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Parses a value as written in the .cfg file (invariant culture, Vector2 as "x, y").</summary>
        public void SetSerializedValue(string value)
        {
            Type type = BoxedValue?.GetType() ?? typeof(string);
            if (type == typeof(Vector2))
            {
                string[] parts = value.Split(',');
                BoxedValue = new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            else
            {
                // A value that cannot be converted throws here; the real SetSerializedValue
                // catches the failure, logs a warning and keeps the old value.
                BoxedValue = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
            : base(description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(_value, clamped))
                    return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }
}
