// Stand-in for BepInEx 5, the mod loader, which no registry here serves: the plugin base, log and config.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// Version is dropped here, unlike BepInEx, which keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _sourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>"[Section]" and "Key = Value" lines, read on each Bind; binding or setting a value writes them
    /// all. A value that does not convert keeps the default. Descriptions are not written.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

        public ConfigFile(string path) => _path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = "";
            foreach (string raw in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#"))
                    _values[(current, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            T value = defaultValue;
            if (_values.TryGetValue((section, key), out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (SystemException) { }
            // Each call makes a new entry, unlike BepInEx, which returns the entry already bound
            // for the same section and key.
            return new ConfigEntry<T>(this, (section, key)) { Value = value };
        }

        internal void Save((string, string) id, string text)
        {
            _values[id] = text;
            var file = new StringBuilder();
            foreach (var section in _values.GroupBy(value => value.Key.Item1))
            {
                file.AppendLine("[" + section.Key + "]");
                foreach (var value in section)
                    file.AppendLine(value.Key.Item2 + " = " + value.Value);
                file.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly (string, string) _id;
        private T _value;

        internal ConfigEntry(ConfigFile file, (string, string) id)
        {
            _file = file;
            _id = id;
        }

        public T Value
        {
            get => _value;
            // Every set writes the file, even when the value is unchanged, and raises no
            // SettingChanged, unlike BepInEx.
            set
            {
                _value = value;
                _file.Save(_id, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
