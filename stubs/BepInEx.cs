// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): plain plugin base, .cfg settings file and log sources.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
    public class PluginInfo { public BepInPlugin Metadata { get; init; } }
    /// <summary>
    /// This stub takes the folder from the working directory, while BepInEx resolves it from the
    /// game's root folder, which need not be the same place.
    /// </summary>
    public static class Paths { public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);
    public record ConfigDescription(string Description);
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, ConfigDescription desc, Type type, object defaultValue)
        { ConfigFile = file; Definition = def; Description = desc; SettingType = type; DefaultValue = defaultValue; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, string stored)
            : base(file, new(section, key), new(description), typeof(T), defaultValue)
        {
            value = defaultValue;
            if (stored != null) try { value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture); } catch { }
        }
        public new T DefaultValue => (T)base.DefaultValue;
        public T Value { get => value; set { this.value = value; ConfigFile.Save(); } }
        public override object BoxedValue => value;
    }
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new();
        readonly List<ConfigEntryBase> entries = new();
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var l in File.ReadAllLines(configPath))
            {
                string line = l.Trim(); int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && eq > 0) stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var old = entries.Find(e => e.Definition == new ConfigDefinition(section, key));
            if (old != null) return old as ConfigEntry<T> ?? throw new InvalidOperationException($"{key} is bound as {old.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, stored.GetValueOrDefault((section, key)));
            entries.Add(entry);
            Save();
            return entry;
        }
        static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var sec in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{sec.Key}]\n\n");
                foreach (var e in sec.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    sb.Append($"## {e.Description.Description?.Replace("\n", "\n## ")}\n# Setting type: {e.SettingType.Name}\n# Default value: {Text(e.DefaultValue)}\n{e.Definition.Key} = {Text(e.BoxedValue)}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Entries go straight to Unity's Debug.Log in this stub, while BepInEx passes them to its
        /// registered log listeners, such as its console and log file.
        /// </summary>
        void Log(string level, object data) => Debug.Log($"[{level,-7}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
    public static class Logger { public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName); }
}
