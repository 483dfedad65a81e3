// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin, a ConfigFile kept as a .cfg
// file under BepInEx/config/ of the working folder, console logging, and a loader that puts each plug-in on
// a GameObject so its Awake runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub. BepInEx keeps the dependency GUID and flags,
        /// and its loader uses them to order plug-ins and to refuse a plug-in whose hard dependency
        /// is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each plug-in class of the assembly goes on its own kept GameObject, as the loader does it.
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // Each plug-in type gets its own GameObject named after its GUID in this stub. The
                // BepInEx 5 chainloader instead adds every plug-in to one shared manager object,
                // and it sorts plug-ins by their dependencies first.
                var go = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                loaded.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are not checked in this stub. BepInEx throws for null, for surrounding
        /// whitespace, or for characters it forbids in a config file, such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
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
        /// No check on the bounds in this stub. BepInEx throws an ArgumentException unless the
        /// minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ToText(MinValue)} to {TomlTypeConverter.ToText(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    // How a value reads and writes as text in the .cfg file.
    internal static class TomlTypeConverter
    {
        internal static string ToText(object value) => value switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("X2"))),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color))
            {
                var hex = text.Trim().TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException($"'{text}' is not a colour");
                float Part(int i) => i * 2 < hex.Length ? int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(Part(0), Part(1), Part(2), Part(3));
            }
            throw new NotSupportedException($"Type {type} is not supported by the config");
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.FromText(value, SettingType);
        protected object ClampValue(object value) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        private void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var text))
            {
                _orphans.Remove(def);
                try { entry.SetSerializedValue(text); }
                catch (Exception e) { Console.WriteLine($"[Warning:  BepInEx] {section}.{key}: '{text}' is not valid ({e.Message}), the default is used."); }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Sections are written in the order their first entry was bound, and orphans each get
            // their own repeated header. BepInEx sorts sections by name and writes orphaned values
            // under the same section headers as the bound entries.
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(TomlTypeConverter.ToText(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var kv in _orphans)
                sb.Append('[').Append(kv.Key.Section).AppendLine("]").Append(kv.Key.Key).Append(" = ").AppendLine(kv.Value).AppendLine();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
