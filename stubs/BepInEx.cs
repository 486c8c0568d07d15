// Stand-in for the BepInEx mod loader (not served here): the attribute, base class, config and log
// that the plug-in calls. It loads nothing by itself; the host makes the plug-in and wakes it.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The log is named after the plug-in, and its config is BepInEx/config/<GUID>.cfg under
        // the working folder, as a player's game folder holds it.
        protected BaseUnityPlugin()
        {
            var info = (BepInPluginAttribute)Attribute.GetCustomAttribute(GetType(), typeof(BepInPluginAttribute));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string _path;

        public ConfigFile(string path) { _path = path; }

        /// <summary>
        /// The value is the file's `key = value` line under `[section]`; without one, the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (var raw in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to standard output with its level and source.
    public sealed class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data) { Console.WriteLine("[" + level + ":" + _source + "] " + data); }
    }
}
