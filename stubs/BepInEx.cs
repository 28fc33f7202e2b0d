/*
 * Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, the config file
 * with its entries and value ranges, the log source, and Chainloader.LoadPlugin, the loader's call
 * that starts one plug-in. The config file lives at BepInEx/config/<Guid>.cfg under the current
 * folder, written as "[Section]", "## description" and "Key = value" lines.
 */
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("No BepInPlugin attribute");
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // What the chainloader does for one plug-in: a game object that holds it, Config and
        // Logger made, then Awake.
        public static T LoadPlugin<T>() where T : BaseUnityPlugin, new() =>
            new GameObject(typeof(T).Name).AddComponent<T>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        // Every line written, for the host to read back.
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Writes each line straight to the console and to the static Lines list; BepInEx instead
        /// hands log events to its listeners, and it has more levels than Info and Warning.
        /// </summary>
        void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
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
        /// <summary>
        /// Accepts any pair of bounds, while BepInEx throws when minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToString() => $"From {MinValue} to {MaxValue}";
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
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = Clamped(defaultValue);
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            // Saves the file when SaveOnConfigSet is on, but raises no SettingChanged event, which
            // BepInEx's entry does.
            set
            {
                this.value = Clamped(value);
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal override string Text => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal override void Parse(string text)
        {
            object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                : typeof(T) == typeof(string) ? text
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            value = Clamped((T)v);
        }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        Dictionary<(string, string), string> stored;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            stored = Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Returns the value already in the file for this section and key, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description ?? new ConfigDescription(""));
            Load(entry);
            entries.Add(entry);
            return entry;
        }

        void Load(ConfigEntryBase entry)
        {
            if (!stored.TryGetValue((entry.Section, entry.Key), out var text)) return;
            try { entry.Parse(text); }
            catch (Exception) { /* an unreadable value keeps the one the entry has */ }
        }

        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        // Rereads the file into every bound entry.
        public void Reload()
        {
            stored = Read();
            foreach (var e in entries) Load(e);
        }

        /// <summary>
        /// Writes only the bound entries, without the header, setting type and default value lines
        /// that BepInEx writes; keys read from the file but never bound are dropped, where BepInEx
        /// keeps them as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) w.WriteLine("## " + e.Description.Description);
                    if (e.Description.AcceptableValues != null) w.WriteLine("# Acceptable value range: " + e.Description.AcceptableValues);
                    w.WriteLine($"{e.Key} = {e.Text}");
                    w.WriteLine();
                }
            }
        }
    }
}
