// Stand-in for BepInEx, the loader: the plugin attributes, BaseUnityPlugin with its Logger (lines to
// standard output in BepInEx's "[Info   :Name] text" form) and Config, a ConfigFile at
// BepInEx/config/<GUID>.cfg under the working folder. Bind writes a missing entry with its default
// and description, and returns the value the file holds when a user has edited it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Lines go only to standard output here; in BepInEx a log source's lines pass to its
        /// registered listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Console.Out) Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Setting Value here only stores it; in BepInEx it also saves the file and raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly BepInPlugin _owner;
        // Every "Section/Key" seen, in file order, with its value text and description.
        private readonly List<(string Section, string Key)> _order = new List<(string, string)>();
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), string> _descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            _descriptions[id] = description;
            if (_values.TryGetValue(id, out string text) && TryParse(text, out T value))
                return new ConfigEntry<T>(value);
            if (!_values.ContainsKey(id)) _order.Add(id);
            _values[id] = Format(defaultValue);
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                if (!_values.ContainsKey(id)) _order.Add(id);
                _values[id] = line.Substring(eq + 1).Trim();
            }
        }

        private void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            sb.AppendLine("## Plugin GUID: " + _owner.GUID);
            foreach (var group in _order.GroupBy(id => id.Section))
            {
                sb.AppendLine().AppendLine("[" + group.Key + "]");
                foreach (var id in group)
                {
                    sb.AppendLine();
                    if (_descriptions.TryGetValue(id, out string d)) sb.AppendLine("## " + d.Replace("\n", "\n## "));
                    sb.AppendLine(id.Key + " = " + _values[id]);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format<T>(T value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is float f) return f.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only string, bool, float and enum values are read back here, so an int entry always gets
        /// its default and the file is rewritten; BepInEx converts int and more.
        /// </summary>
        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            object parsed = null;
            if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) parsed = b;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) parsed = f;
            else if (typeof(T).IsEnum && Enum.GetNames(typeof(T)).Any(n => n.Equals(text, StringComparison.OrdinalIgnoreCase))) parsed = Enum.Parse(typeof(T), text, true);
            if (parsed == null) return false;
            value = (T)parsed;
            return true;
        }
    }
}
