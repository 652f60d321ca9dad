// Stand-in for BepInEx 5, which no package registry serves: the members that the patcher calls (Paths, log
// sources, ConfigFile.Bind), doing their real work in the plainest form. The stand-in preloader host sets Paths.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string ManagedPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Unlike BepInEx, the new source is not added to Logger.Sources, and no log listeners are
        /// involved.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    // Writes each line to the console with its level and source name, as BepInEx's console listener does.
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        internal ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section { get; set; }
        internal string Key { get; set; }
        internal string Description { get; set; }
        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }

        protected static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        private readonly T _defaultValue;

        internal ConfigEntry(string section, string key, T defaultValue, string description, T value)
        {
            Section = section;
            Key = key;
            Description = description;
            _defaultValue = defaultValue;
            Value = value;
        }

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => ToText(_defaultValue);
        internal override string ValueText => ToText(Value);
    }

    // A .cfg file: reads the values already in it, and writes every bound setting back under its [Section].
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly bool _saveOnBind;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            // Unlike BepInEx, which saves once at construction when saveOnInit is set, this flag
            // makes every Bind save the file.
            _saveOnBind = saveOnInit;
            if (!File.Exists(configPath))
                return;

            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, which returns the entry already bound for that section and key, each
        /// call here adds another entry, so a repeated Bind writes the key twice. Setting Value
        /// later neither raises SettingChanged nor saves.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_stored.TryGetValue(section + "." + key, out var text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, description, value);
            _entries.Add(entry);
            if (_saveOnBind)
                Save();
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, values read from the file but never bound are dropped on save rather
        /// than written back.
        /// </summary>
        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                {
                    sb.AppendLine("## " + e.Description)
                      .AppendLine("# Setting type: " + e.SettingType.Name)
                      .AppendLine("# Default value: " + e.DefaultText)
                      .AppendLine(e.Key + " = " + e.ValueText)
                      .AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
