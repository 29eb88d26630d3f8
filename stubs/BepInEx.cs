// Stand-in for BepInEx (IL2CPP build) and Il2CppInterop: the plugin base, its config file and log, the
// paths and the IL2CPP type registration, as far as the mod calls them. Host loads the plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/ under the folder the game is started in.</summary>
        public static string BepInExRootPath => Path.GetFullPath("BepInEx");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ConfigFile Config { get; internal set; }
        public ManualLogSource Log { get; internal set; }
        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (!ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP");
            return new GameObject(typeof(T).Name).AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        internal override object Clamp(object value)
            => ((T)value).CompareTo(_min) < 0 ? _min : ((T)value).CompareTo(_max) > 0 ? _max : value;
    }

    public class ConfigDescription
    {
        public string Description;
        public AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// BepInEx lets any code set Value, and setting it can save the file; here only the stub's
        /// own code can set it.
        /// </summary>
        public T Value { get; internal set; }
    }

    /// <summary>The plugin's .cfg file: each bound entry is written with its description and default, and a value edited there is read back.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new();
        private readonly List<(string Section, string Text)> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && equals > 0) _stored[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (_stored.TryGetValue(section + "." + key, out var text))
            {
                // An unreadable value keeps the default.
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
            }
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            // Each entry is written with only its description and its default line; BepInEx also
            // writes a setting type line and, for a range, the acceptable values.
            _entries.Add((section, $"## {description.Description}\n# Default value: {Format(defaultValue)}\n{key} = {Format(value)}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, string.Join("\n", _entries.GroupBy(e => e.Section)
                .Select(g => $"[{g.Key}]\n\n" + string.Join("\n", g.Select(e => e.Text)))));
            return new ConfigEntry<T> { Value = value };
        }

        private static string Format(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
