// Stand-in for BepInEx 5: the plug-in base class, config files in BepInEx's own form, log sources, and the loader
// (Chainloader) that the host calls to start the plug-ins of an assembly.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public static class Paths
    {
        // BepInEx/config under the game's folder; the host may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        // Starts the [BepInPlugin] classes of an assembly on one manager object; of several versions of a GUID only
        // the newest starts.
        public static void LoadPlugins(Assembly assembly)
        {
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            Plugins.Clear();
            var found = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (type: t, info: t.GetCustomAttribute<BepInPlugin>()))
                .Where(p => p.info != null);
            // Dependencies are not read here, so plug-ins start in ordinal GUID order; BepInEx
            // instead starts a plug-in after those it depends on.
            foreach (var guid in found.GroupBy(p => p.info.GUID).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var newest = guid.OrderByDescending(p => p.info.Version).First();
                foreach (var older in guid.Where(p => p.type != newest.type))
                    log.LogWarning($"Skipping [{older.info.Name} {older.info.Version}] because a newer version exists ({newest.info.Version})");
                log.LogInfo($"Loading [{newest.info.Name} {newest.info.Version}]");
                Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(newest.type));
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        // Where the lines go (BepInEx's console); the host may catch them.
        public static Action<string> Listener = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Listener?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in the Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when the minimum is above the maximum; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal string Serialized => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal void SetSerialized(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            current = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        // Saves the file when the value changes.
        public T Value
        {
            get => current;
            // No SettingChanged event is raised here, unlike BepInEx; only the save happens.
            set
            {
                value = Clamp(value);
                if (Equals(current, value)) return;
                current = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // BepInEx's file form: "[Section]" lines, then "Key = Value", with "#" comments.
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> unbound = new Dictionary<(string, string), string>();
        private bool loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (unbound.TryGetValue((section, key), out var text))
            {
                unbound.Remove((section, key));
                loading = true;
                entry.SetSerialized(text);
                loading = false;
            }
            // Binding saves nothing in this stub, so no file is written until a value changes;
            // BepInEx, with SaveOnConfigSet on by default, writes the file when a setting is
            // bound.
            return entry;
        }

        public void Save()
        {
            if (loading) return;
            var lines = new List<string>();
            var sections = entries.Select(e => e.Definition.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct();
            foreach (var section in sections)
            {
                lines.Add("[" + section + "]");
                foreach (var e in entries.Where(e => e.Definition.Section == section))
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.SettingType.Name);
                    lines.Add("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    if (e.Description?.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(e.Definition.Key + " = " + e.Serialized);
                }
                foreach (var kv in unbound.Where(kv => kv.Key.Item1 == section)) { lines.Add(""); lines.Add(kv.Key.Item2 + " = " + kv.Value); }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
