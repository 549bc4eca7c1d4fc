/*
 * Stand-in for the BepInEx mod loader, which no registry serves. Only what the mod and the example
 * host call: the plug-in attribute and base class, a chain loader that loads a plug-in assembly as
 * BepInEx would (one game object, one component a plug-in class, Awake run), a config file that
 * binds entries and really saves and reloads its .cfg text file, and log sources whose lines are
 * kept for the host to print.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata) { Metadata = metadata; }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin? Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where config files go; the host or a test points it at a folder of its own.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every plug-in class of the assembly file: it is listed under its GUID and added as a
        /// component of a new game object, which runs its Awake. A GUID already loaded is skipped.
        /// </summary>
        public static void LoadPlugins(string assemblyPath)
        {
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                BepInPlugin? metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)
                    || PluginInfos.ContainsKey(metadata.GUID)) continue;
                PluginInfo info = new PluginInfo(metadata);
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>A change is written to the file at once while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;

        /// <summary>A value that does not parse as T is ignored and the current value kept.</summary>
        public override void SetSerializedValue(string value)
        {
            try
            {
                _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
            }
        }
    }

    /// <summary>
    /// An ini-style file: [Section] lines, ## description lines and Key = value lines. Values read
    /// for keys not bound yet are kept and written back, and applied when the key is bound.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase? existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_orphans.Remove(definition, out string? stored)) entry.SetSerializedValue(stored);
            _entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key) | _orphans.Remove(key);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            var lines = new List<string>();
            var values = _entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue(), e.Value.Description))
                .Concat(_orphans.Select(o => (o.Key, Text: o.Value, Description: string.Empty)));
            foreach (var section in values.GroupBy(v => v.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var value in section.OrderBy(v => v.Key.Key, StringComparer.Ordinal))
                {
                    lines.Add(string.Empty);
                    if (value.Description.Length > 0) lines.Add("## " + value.Description);
                    lines.Add(value.Key.Key + " = " + value.Text);
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public void Reload()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split <= 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase? entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        internal ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Lines.Add("[" + level + ": " + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Every line logged by any source, oldest first, for the host to print.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
