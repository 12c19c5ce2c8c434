// Stand-in for the BepInEx plugin loader (assembly BepInEx), not the loader: the plugin attributes,
// BaseUnityPlugin with its Logger and Config, a cfg file reader, a console logger, and the
// Harmony.UnpatchSelf that the loader's own Harmony build has and Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The stub writes no file, and neither did its constructor: unlike BepInEx, whose Bind saves
    /// the cfg when SaveOnConfigSet is on, this ConfigFile only ever reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Saved values by section and key.
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        // Reads [Section] headers and Key = Value lines; # starts a comment line. No file, no values.
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _saved[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The saved value, else the default; kept inside the description's acceptable values.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            string saved;
            if (_saved.TryGetValue(section + "\n" + key, out saved))
            {
                value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
            }
            if (configDescription.AcceptableValues != null)
            {
                value = (T)configDescription.AcceptableValues.Clamp(value);
            }
            return new ConfigEntry<T> { Value = value };
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry() { }

        /// <summary>
        /// The setter stores the value as given, while BepInEx's Value setter clamps it to the
        /// acceptable values and raises SettingChanged; neither happens here.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that minValue is below maxValue here, unlike BepInEx, which throws
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Prints straight to the console, while BepInEx hands each message as a log event to
            // its registered listeners.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
