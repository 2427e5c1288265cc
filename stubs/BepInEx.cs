/*
 * Stand-in for the BepInEx 5 mod loader's plugin API: the plugin attributes, BaseUnityPlugin with
 * its Logger and Config, a config file kept as "[section]" and "key = value" lines, and a log
 * source that prints to the console. Loading the plugins is the host's part (see example/).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is a plain string here; BepInEx stores it as a System.Version parsed from the
        /// text.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
    }

    public static class Paths
    {
        /// <summary>Where plugins and their data files lie, and where the .cfg files are kept.</summary>
        public static string PluginPath = AppContext.BaseDirectory;
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, Func<string>> values = new Dictionary<string, Func<string>>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Contains("="))
                {
                    int split = text.IndexOf('=');
                    stored[section + "." + text.Substring(0, split).Trim()] = text.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            var value = stored.TryGetValue(id, out var text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(this, value);
            // Binding the same section and key twice adds a second entry and writes the key twice;
            // BepInEx hands back the entry already bound.
            keys.Add(id);
            values[id] = () => "## " + description + Environment.NewLine + key + " = " + entry.Value;
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            // Each key gets its own "[section]" header even when it repeats the one before;
            // BepInEx groups a section's keys under one header.
            using (var writer = new StreamWriter(ConfigFilePath))
                foreach (var id in keys)
                    writer.WriteLine("[" + id.Substring(0, id.LastIndexOf('.')) + "]" + Environment.NewLine
                        + values[id]() + Environment.NewLine);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        /// <summary>Setting the value writes the config file.</summary>
        public T Value
        {
            get { return value; }
            set { this.value = value; file.Save(); }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}
