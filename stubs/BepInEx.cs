// Stand-in for the BepInEx mod loader's API: plug-in attributes, the plug-in base class with its log and
// config file, config entries and log sources. Loading itself is done by GameWorld, as the loader does.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>An ini-like file: "[Section]", "## description" and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = [];
        private readonly List<ConfigEntryBase> entries = [];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value]) stored[(section, key.Trim())] = value.Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// In this stub, binding the same section and key twice adds a second entry, whereas
        /// BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out string? text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key)!;
            return entry is not null;
        }

        /// <summary>
        /// Only each entry's description and value are written here; BepInEx also writes a file
        /// header and each setting's type, default value and acceptable values.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            using StreamWriter file = new(ConfigFilePath);
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                file.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                    file.WriteLine($"\n## {entry.Description.Description}\n{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                file.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription? description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public abstract object? BoxedValue { get; }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription? description)
        : ConfigEntryBase(file, section, key, description)
    {
        private T value = defaultValue;

        /// <summary>Held inside the description's acceptable values; a change is saved at once.</summary>
        public T Value
        {
            get => value;
            // This stub saves on every set, even when the clamped value is unchanged, and raises
            // no SettingChanged event; BepInEx returns early on an unchanged value and raises that
            // event otherwise.
            set
            {
                this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
                ConfigFile.Save();
            }
        }

        public override object? BoxedValue => value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// There is no check here that the minimum is below the maximum; BepInEx throws an
    /// ArgumentException for such a range.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
