// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin, a working ConfigFile that reads and
// writes its .cfg file, and a log to the console. Only the members that the plug-in and the example use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
    }

    /// <summary>Where the host keeps the config files.</summary>
    public static class Paths
    {
        public static string ConfigPath = ".";
    }

    public class PluginInfo
    {
        public string Location { get; internal set; } = "";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()!;
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// The stub writes each line straight to the console; BepInEx's ManualLogSource instead
        /// raises a log event that its registered listeners write out.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {minValue} to {maxValue}";
    }

    public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }

        internal string Serialized => Text(BoxedValue);
        internal static string Text(object value) => value is bool b ? (b ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>Reads the value from the file's text; text that does not parse leaves it as it is.</summary>
        internal void SetSerialized(string text)
        {
            // Text is converted with Convert.ChangeType, so an enum setting never loads from the
            // file and keeps its value. BepInEx reads settings through its TomlTypeConverter,
            // which handles enums.
            try { BoxedValue = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase where T : notnull
    {
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => value = this.defaultValue = defaultValue;

        public override object DefaultValue => defaultValue;

        public T Value
        {
            get => value;
            set
            {
                value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(this.value, value))
                    return;
                this.value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: bound settings, and the file's entries that nothing has bound yet.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = [];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Entries read from the file that no setting has bound.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = [];

        public event EventHandler? SettingChanged;
        public event EventHandler? ConfigReloaded;

        /// <summary>
        /// A change here only raises SettingChanged with empty arguments. BepInEx's ConfigFile also
        /// saves the file after each change, and after each new Bind, when SaveOnConfigSet is on,
        /// as it is by default.
        /// </summary>
        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) where T : notnull
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
            where T : notnull
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound))
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out var text))
                entry.SetSerialized(text);
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                {
                    var definition = new ConfigDefinition(section, line[..eq].Trim());
                    var text = line[(eq + 1)..].Trim();
                    if (entries.TryGetValue(definition, out var entry))
                        entry.SetSerialized(text);
                    else
                        OrphanedEntries[definition] = text;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var lines = new List<string>();
            var all = entries.Values.Select(e => (e.Definition, Entry: (ConfigEntryBase?)e, Text: e.Serialized))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase?)null, Text: o.Value)));
            foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key))
            {
                lines.Add($"[{group.Key}]");
                foreach (var (definition, entry, text) in group)
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(entry?.Description.Description))
                        lines.Add("## " + entry.Description.Description);
                    if (entry != null)
                        lines.Add("# Default value: " + ConfigEntryBase.Text(entry.DefaultValue));
                    if (entry?.Description.AcceptableValues is { } range)
                        lines.Add(range.ToDescriptionString());
                    lines.Add($"{definition.Key} = {text}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
