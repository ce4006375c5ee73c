// Stand-in for BepInEx 5: the plugin attribute and base class, logging, config files and the loader that starts plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", metadata.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        public static string GameRootPath => Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Starts each plugin class of the assembly as BepInEx does: a new GameObject, AddComponent, which runs Awake.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> started = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                try
                {
                    BaseUnityPlugin plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
                    started.Add(plugin);
                }
                catch (TargetInvocationException e)
                {
                    Logger.CreateLogSource("BepInEx").LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e.InnerException}");
                }
            }
            return started;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data)
        {
            if (Logger.Sources.Contains(this)) Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            ManualLogSource source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it in this stub; in BepInEx the setter also raises
        /// SettingChanged and, with SaveOnConfigSet on by default, writes the config file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) => this.path = path;

        // A key already in the file gives its value; otherwise the default is written into the file for the player to edit.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call rereads the file and returns a new entry in this stub; BepInEx keeps bound
            // entries in memory, so binding the same section and key twice there gives back the
            // same entry.
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int sectionLine = lines.IndexOf($"[{section}]");
            for (int i = sectionLine + 1; sectionLine >= 0 && i < lines.Count && !lines[i].StartsWith("["); i++)
            {
                string[] pair = lines[i].Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture) };
            }
            if (sectionLine < 0)
            {
                lines.AddRange(new[] { "", $"[{section}]" });
                sectionLine = lines.Count - 1;
            }
            lines.InsertRange(sectionLine + 1, new[] { "", $"## {description}", $"# Setting type: {typeof(T).Name}", $"# Default value: {defaultValue}", $"{key} = {defaultValue}" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
