// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging) and for the
// Harmony.UnpatchSelf that the loader's Harmony has: what the shop plugin and its host call, no more.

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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here; BepInEx keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// The flags are discarded; BepInEx checks dependencies before loading, while here only the
        /// host's AddComponent order puts the helper first.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; } = "";
    }

    public static class Paths
    {
        // Where the loader keeps the plugins' config files; a host may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader's part: the plugin's own [BepInPlugin] names its logger and its config file.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string section, string key), string> _fileValues = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var equals and > 0)
                    _fileValues[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // BepInEx hands back the entry already bound to the same section and key; this stub
            // makes a new one and adds it again.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // A value in the file wins over the default; one that does not parse leaves the default.
            if (_fileValues.TryGetValue((section, key), out var text))
                try
                {
                    entry.value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
                {
                }

            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            // Only bound entries and their descriptions are written; BepInEx also writes each
            // setting's type and default and keeps values from the file that nothing has bound.
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                    text.AppendLine($"## {entry.Description}").AppendLine($"{entry.Key} = {entry.Text}").AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                // No SettingChanged event is raised here, as BepInEx raises on a change.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        internal override string Text =>
            value is bool flag ? flag ? "true" : "false" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // The loader's Harmony has UnpatchSelf; Lib.Harmony takes the id instead.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
