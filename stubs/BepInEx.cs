// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class and its
// settings file, BepInEx/config/<plugin guid>.cfg beside the program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Unlike BepInEx, this settings file is only read: Bind ignores its description and never
    /// writes a missing setting back, and setting an entry's Value saves nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new Configuration.ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", guid + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "[Section]" and "Key = Value" lines; a setting missing there keeps its default.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2).Trim();
                else if (text.Contains("=") && !text.StartsWith("#"))
                    values[section + "/" + text.Substring(0, text.IndexOf('=')).Trim()] = text.Substring(text.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return new ConfigEntry<T>(values.TryGetValue(section + "/" + key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }

        public ConfigEntry(T value) { Value = value; }
    }
}
