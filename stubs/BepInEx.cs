// Stand-in for BepInEx: the plugin attributes, the chain loader that creates the plugins and runs their Awake, settings
// read from a BepInEx-style .cfg ([Section], Key = Value), and log sources writing to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx also keeps it as the attribute's
        /// Version.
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
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped, unlike BepInEx, which keeps them as DependencyGUID and
        /// Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; internal set; } = null!;
        public ManualLogSource Logger { get; internal set; } = null!;
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin? Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads the plugins in the order given, each with the settings file and its own log source.</summary>
        public static void Load(string? configPath, params Type[] plugins)
        {
            foreach (var type in plugins)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                plugin.Config = new ConfigFile(configPath);
                plugin.Logger = new ManualLogSource(metadata.Name);
                PluginInfos[metadata.GUID] = new PluginInfo { Instance = plugin };
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> m_values = new();

        /// <summary>Reads the file's settings; a missing file leaves every setting at its default.</summary>
        public ConfigFile(string? path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (equals > 0 && !line.StartsWith("#")) m_values[$"{section}\n{line[..equals].Trim()}"] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) =>
            new(m_values.TryGetValue($"{section}\n{key}", out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue);
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// Setting Value only stores it, while in BepInEx the setter also raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description and acceptable values are dropped, so no range or list limits a bound
        /// value here, while BepInEx clamps values to them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) { }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        public AcceptableValueRange(T minValue, T maxValue) { }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) { }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Stand-in only: marks each line with its machine when the host runs two machines in one process.</summary>
        public static string Machine = "";
        readonly string m_name;

        public ManualLogSource(string sourceName) => m_name = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"{Machine}[{level,-7}:{m_name,14}] {data}");
    }
}
