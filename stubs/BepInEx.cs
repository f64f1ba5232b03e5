// Stand-in for BepInEx (plug-in base, paths, config files, logging): written for this project from what src/ calls, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub builds the config folder from the process's current directory, whereas BepInEx
        /// places it under its own root folder beside the game.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    // Everything comes from the subclass's [BepInPlugin]: the log source's name and the config file's.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // The file as BepInEx writes it: [section] headers, then per entry its comment lines and "key = value".
    public class ConfigFile
    {
        private class Line
        {
            public string Section, Key, Value;
            public List<string> Notes = new List<string>();
        }

        private readonly List<Line> _lines = new List<Line>();
        private readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        // The value in the file if it holds the key and it parses, else the default; either way the entry is written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var notes = (description ?? "").Split('\n').Select(d => "## " + d.TrimEnd('\r')).ToList();
            notes.Add("# Setting type: " + typeof(T).Name);
            notes.Add("# Default value: " + Text(defaultValue));
            Reload();
            Line l = _lines.Find(x => x.Section == section && x.Key == key);
            T value = l != null && TryRead(l.Value, out T v) ? v : defaultValue;
            // This stub makes a new ConfigEntry on every call, even for a key already bound,
            // whereas BepInEx hands back the entry it already holds for that section and key.
            var entry = new ConfigEntry<T>(this, section, key, notes, value);
            Put(section, key, notes, Text(value));
            return entry;
        }

        internal void Put(string section, string key, List<string> notes, string value)
        {
            Reload();
            Line l = _lines.Find(x => x.Section == section && x.Key == key);
            if (l == null) _lines.Add(l = new Line { Section = section, Key = key });
            l.Notes = notes;
            l.Value = value;
            Save();
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            _lines.Clear();
            string section = "";
            var notes = new List<string>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string s = raw.Trim();
                int eq = s.IndexOf('=');
                if (s.StartsWith("[") && s.EndsWith("]")) { section = s.Substring(1, s.Length - 2).Trim(); notes = new List<string>(); }
                else if (s.StartsWith("#")) notes.Add(s);
                else if (eq > 0)
                {
                    _lines.Add(new Line { Section = section, Key = s.Substring(0, eq).Trim(), Value = s.Substring(eq + 1).Trim(), Notes = notes });
                    notes = new List<string>();
                }
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n")
                  .Append("## Plugin GUID: " + _owner.GUID + "\n\n");
            foreach (var section in _lines.GroupBy(l => l.Section))
            {
                sb.Append("[" + section.Key + "]\n\n");
                foreach (Line l in section)
                {
                    foreach (string n in l.Notes) sb.Append(n + "\n");
                    sb.Append(l.Key + " = " + l.Value + "\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Text<T>(T v) => v is bool b ? (b ? "true" : "false")
            : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        private static bool TryRead<T>(string s, out T v)
        {
            v = default;
            try
            {
                v = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), s, true) : (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private readonly List<string> _notes;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, List<string> notes, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _notes = notes;
            _value = value;
        }

        public T Value
        {
            get => _value;
            // This stub writes the file on every set, even when the value is unchanged, and raises
            // no SettingChanged event; BepInEx ignores a set to an equal value and raises that
            // event on a change.
            set { _value = value; _file.Put(_section, _key, _notes, ConfigFile.Text(value)); }
        }
    }
}

namespace BepInEx.Logging
{
    // Each line goes to the console as "[Level  : Source] text".
    public class ManualLogSource
    {
        /// <summary>
        /// This stub has only Info, Warning and Error, written straight to the console; BepInEx's
        /// log source also has Debug, Message and Fatal and sends lines to all its log listeners.
        /// </summary>
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
