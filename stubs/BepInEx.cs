/*
 * Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the IL2CPP plug-in base class,
 * the config file that a plug-in binds its settings from, log sources, and a chainloader that
 * loads a plug-in assembly and starts each plug-in in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }
}

namespace BepInEx.Configuration
{
    // Reads BepInEx's .cfg format: [Section] headers and Key = Value lines.
    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // A setting the file doesn't have keeps its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Game.Print($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Game.Print($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Game.Print($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        // As BepInEx does: the log is named after the plug-in, and its settings live in
        // BepInEx/config/<GUID>.cfg under the game's folder.
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public abstract void Load();
    }

    public static class IL2CPPChainloader
    {
        // Loads the assembly and starts every plug-in class in it.
        public static void Load(string assemblyPath)
        {
            foreach (var type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                Game.Print($"[BepInEx] Loading [{meta.Name} {meta.Version}]");
                plugin.Load();
            }
        }
    }
}
