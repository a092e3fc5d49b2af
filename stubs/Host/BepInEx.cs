/*
 * Stand-in for BepInEx, the mod loader that hosts the plugin: the plugin base class with its
 * logger and config file, the plugin attributes, the chainloader's plugin table and the config
 * types. Also HarmonyX's PatchAll(Type), which Lib.Harmony lacks; it hands on to Lib.Harmony.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    /// <summary>
    /// Imitates just enough of BepInEx for the plugin to load: the attributes, the plugin base
    /// class, the chainloader table and an in-memory config.
    /// </summary>
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    /// <summary>Its config file is named after the plugin's GUID, under BepInEx/config.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase(ConfigDefinition definition)
    {
        public ConfigDefinition Definition { get; } = definition;
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }

    public class ConfigEntry<T>(ConfigDefinition definition, T value) : ConfigEntryBase(definition)
    {
        /// <summary>
        /// Setting Value here neither raises SettingChanged nor saves the file, which BepInEx does
        /// by default.
        /// </summary>
        public T Value { get; set; } = value;
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    public class ConfigFile(string configFilePath) : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; } = configFilePath;

        /// <summary>
        /// Unlike BepInEx, which returns an already bound entry and reads its value from the saved
        /// file, this Bind always makes a new entry holding the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue);
            entries[entry.Definition] = entry;
            return entry;
        }

        /// <summary>Writes each section as [Section] followed by its "Key = value" lines.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, entries.Values.GroupBy(e => e.Definition.Section).SelectMany(section =>
                section.Select(e => $"{e.Definition.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}")
                    .Prepend($"[{section.Key}]").Append("")));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the [HarmonyPatch] methods declared on one class, as HarmonyX does.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
