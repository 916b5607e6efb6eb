// Stand-in for BepInEx, the plug-in's host inside the game: the plug-in attribute, BaseUnityPlugin with its
// Logger (printing to the console) and its Config, the plain-text file BepInEx/config/<guid>.cfg under the
// working directory. Only the members that the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        /// <summary>
        /// The version is dropped here, unlike BepInEx, whose BepInPlugin keeps it as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly StringBuilder text = new StringBuilder();
        private string lastSection;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    fileValues[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same key again makes a new entry and writes the key twice, unlike BepInEx,
        /// which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription.AcceptableValues as AcceptableValueRange<T>);
            entry.Value = defaultValue;
            if (fileValues.TryGetValue(section + "\n" + key, out string fileValue))
            {
                // Text that fails to convert throws here, while BepInEx logs a warning and keeps
                // the default.
                entry.Value = (T)Convert.ChangeType(fileValue, typeof(T), CultureInfo.InvariantCulture);
            }

            if (section != lastSection)
            {
                text.Append("[" + section + "]\n\n");
                lastSection = section;
            }
            text.Append("## " + configDescription.Description + "\n");
            // Only the description and the value are written, without the type, default and range
            // lines that BepInEx adds.
            text.Append(key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture) + "\n\n");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
            return entry;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public object AcceptableValues { get; }
    }

    public class AcceptableValueRange<T>
    {
        private readonly T minValue;
        private readonly T maxValue;

        /// <summary>
        /// Unlike BepInEx, nothing throws here when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public T Clamp(T value)
        {
            if (Comparer<T>.Default.Compare(value, minValue) < 0)
            {
                return minValue;
            }
            return Comparer<T>.Default.Compare(value, maxValue) > 0 ? maxValue : value;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueRange<T> range;
        private T value;

        public ConfigEntry(AcceptableValueRange<T> range)
        {
            this.range = range;
        }

        public T Value
        {
            get { return value; }
            set { this.value = range != null ? range.Clamp(value) : value; }
        }
    }
}
