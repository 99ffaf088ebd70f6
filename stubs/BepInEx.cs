// Stand-in for the BepInEx 5 plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in base class, a config file that is really read and written, and a console log. Not BepInEx.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        // The game's folder is where the program runs from.
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    // Sections of "Key = value" lines, each after its description as "## " comments. A value found
    // in the file is what Bind returns; the file is written again, with every entry, on each Bind
    // and each change of a value.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, so Save writes that
            // key twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (_read.TryGetValue((section, key), out string text))
                try { entry.SetSilently((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + section.Key + "]");
                foreach (var e in section)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description);
                    w.WriteLine("# Default value: " + e.Format(e.Default));
                    w.WriteLine(e.Key + " = " + e.Format(e.BoxedValue));
                }
                w.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object BoxedValue { get; }
        internal abstract object Default { get; }
        internal string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        readonly T _default;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T defaultValue)
        {
            _file = file; Section = section; Key = key; Description = description;
            _value = _default = defaultValue;
        }

        public T Value { get => _value; set { _value = value; _file.Save(); } }
        internal void SetSilently(T value) => _value = value;
        internal override object BoxedValue => _value;
        internal override object Default => _default;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
