// Stand-in for the BepInEx mod loader's plug-in surface: the plug-in base class, its log and
// its config file. The host's part sets Paths.ConfigPath and creates the plug-in on a
// GameObject, as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is ignored and not kept, unlike BepInEx, whose attribute parses it into a
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader names the log and the config file from the plug-in's attribute before Awake.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Messages go straight to the console, unlike BepInEx, which passes each one to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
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

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file) { _file = file; }

        public T Value
        {
            get => _value;
            // Every set saves the whole file and raises no SettingChanged event, unlike BepInEx,
            // which raises the event and saves only while SaveOnConfigSet is on.
            set
            {
                _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                _file.Save();
            }
        }

        internal void Set(T value)
            => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Entries kept in a plain text file: [Section] headers, "## description" comments and
    /// "Key = value" lines. A value already in the file wins over the default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int cut = line.IndexOf('=');
                    _read[(section, line.Substring(0, cut).Trim())] = line.Substring(cut + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description };
            entry.Set(defaultValue);
            if (_read.TryGetValue((section, key), out string text))
            {
                // An unreadable value keeps the default.
                try { entry.Set(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            }
            // Binding a section and key a second time adds another entry, unlike BepInEx, which
            // returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + e.Text);
                    lines.Add("");
                }
            }
            // Values read from the file but never bound are left out, unlike BepInEx, which writes
            // them back as orphaned entries.
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
