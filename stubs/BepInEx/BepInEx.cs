// Stand-in for BepInEx: plug-in base and attributes, paths, config file, logger; and HarmonyX's UnpatchSelf over Lib.Harmony.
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
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        /// <summary>
        /// This stub ignores the version argument. BepInEx keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// This stub ignores the dependency GUID. BepInEx records it and checks dependencies before
        /// loading a plug-in.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    // Set by the host before it adds a plug-in.
    public static class Paths
    {
        public static string CachePath, ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile config; ManualLogSource logger;
        BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        /// <summary>
        /// This stub creates the config on first use. BepInEx creates it when the plug-in is
        /// constructed, at the same ConfigPath/GUID.cfg path.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every message logged by any source: level, source name, text.
        public static event Action<string, string, string> Logged;
        readonly string name;
        public ManualLogSource(string sourceName) { name = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + name + "] " + data);
            Logged?.Invoke(level, name, data?.ToString());
        }
    }
}

namespace BepInEx.Configuration
{
    // `Key = Value` lines under [Section] headers; a key the file lacks is written with its default.
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string section, List<(string key, string value)> entries)> sections = new List<(string, List<(string, string)>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            List<(string, string)> current = null;
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int i = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) current = Section(line.Substring(1, line.Length - 2).Trim());
                    else if (current != null && !line.StartsWith("#") && i >= 0) current.Add((line.Substring(0, i).Trim(), line.Substring(i + 1).Trim()));
                }
        }

        List<(string key, string value)> Section(string name)
        {
            foreach (var s in sections) if (s.section == name) return s.entries;
            var entries = new List<(string, string)>();
            sections.Add((name, entries));
            return entries;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, (ConfigDescription)null);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entries = Section(section);
            var found = entries.FirstOrDefault(e => e.key == key);
            var entry = new ConfigEntry<T>(configDescription?.AcceptableValues);
            if (found.key != null)
            {
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), found.value, true)
                    : (T)Convert.ChangeType(found.value, typeof(T), CultureInfo.InvariantCulture);
                return entry;
            }
            entry.Value = defaultValue;
            entries.Add((key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(sections.Select(s =>
                "[" + s.section + "]\n" + string.Concat(s.entries.Select(e => e.key + " = " + e.value + "\n")) + "\n")));
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        readonly AcceptableValueBase range;
        T value;
        internal ConfigEntry(AcceptableValueBase range) { this.range = range; }
        /// <summary>
        /// Setting a value here only clamps it. In BepInEx, a set also raises SettingChanged and,
        /// by default, saves the file.
        /// </summary>
        public T Value { get => value; set => this.value = range == null ? value : (T)range.Clamp(value); }
    }

    public class ConfigDescription
    {
        internal readonly AcceptableValueBase AcceptableValues;
        /// <summary>
        /// The description is dropped here. BepInEx keeps it and writes it above the key as a
        /// comment.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
