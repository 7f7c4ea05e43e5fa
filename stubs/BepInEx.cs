// Stand-in for the BepInEx loader, which no registry here serves: only the members the plugin
// calls. A plugin reads its config from BepInEx/config/<GUID>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// In this stub the Version argument is dropped, whereas BepInEx keeps it as the plugin's
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public readonly string GUID;
        public readonly string Name;
    }

    public class PluginInfo
    {
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public readonly PluginInfo Info;
        protected readonly ManualLogSource Logger;
        public readonly ConfigFile Config;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + source + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + source + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>
        /// This stub only reads an existing file and never creates or writes one, unlike BepInEx,
        /// which writes the file and saves bound entries with their defaults into it.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // The same setting bound again is the same entry, so a change to it reaches every holder.
            string id = section + "." + key;
            object found;
            if (entries.TryGetValue(id, out found)) return (ConfigEntry<T>)found;
            string raw;
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription.AcceptableValues);
            entry.Value = values.TryGetValue(id, out raw) ? (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            entries[id] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptableValues;
        private T value;

        internal ConfigEntry(AcceptableValueBase acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        public T Value
        {
            get { return value; }
            set { this.value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value); }
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// In this stub the description text is dropped, whereas BepInEx keeps it with the entry.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public readonly AcceptableValueBase AcceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(min) < 0) return min;
            return v.CompareTo(max) > 0 ? max : v;
        }
    }
}
