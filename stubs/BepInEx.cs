// Stand-in for the BepInEx plug-in loader (it can't be had here): the plug-in attributes, the plug-in
// base class as the loader sets it up, the console log sources and the .cfg settings files (bound
// entries, orphaned entries kept and written back, reload).
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, whose attribute keeps it
        /// as its Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike BepInEx, which keeps them as the
        /// attribute's DependencyGUID and MinimumVersion.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion) { }
    }

    /// <summary>A plug-in: its log source and its settings file are set up from its BepInPlugin attribute, as the loader does.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// This stub writes each message straight to the console, unlike BepInEx, where the source
        /// raises a log event that the registered listeners, such as the console and the disk log,
        /// write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Raw values of keys in the file that nothing has bound; they are written back on Save.</summary>
        private Dictionary<(string, string), string> orphaned = new Dictionary<(string, string), string>();
        /// <summary>Every key in the order first seen (file, then binds); Save groups them by section in this order.</summary>
        private readonly List<(string, string)> order = new List<(string, string)>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            orphaned = Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            if (orphaned.Remove((section, key), out string raw)) entry.Parse(raw);
            entries[(section, key)] = entry;
            if (!order.Contains((section, key))) order.Add((section, key));
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values, the other keys stay orphaned.</summary>
        public void Reload()
        {
            orphaned = Read();
            foreach (KeyValuePair<(string, string), ConfigEntryBase> bound in entries)
                if (orphaned.Remove(bound.Key, out string raw)) bound.Value.Parse(raw);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every section: bound entries with their description comments, orphaned keys as they were read.</summary>
        public void Save()
        {
            string nl = Environment.NewLine;
            var text = new StringBuilder();
            foreach (IGrouping<string, (string, string)> section in order.Where(k => entries.ContainsKey(k) || orphaned.ContainsKey(k)).GroupBy(k => k.Item1))
            {
                text.Append('[').Append(section.Key).Append(']').Append(nl).Append(nl);
                foreach ((string, string) k in section)
                {
                    if (entries.TryGetValue(k, out ConfigEntryBase e))
                    {
                        if (!string.IsNullOrEmpty(e.Description?.Description)) text.Append("## ").Append(e.Description.Description.Replace("\n", nl + "## ")).Append(nl);
                        text.Append("# Setting type: ").Append(e.SettingType.Name).Append(nl);
                        text.Append("# Default value: ").Append(Format(e.DefaultValue)).Append(nl);
                        if (e.Description?.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append(nl);
                        text.Append(k.Item2).Append(" = ").Append(Format(e.BoxedValue)).Append(nl).Append(nl);
                    }
                    else text.Append(k.Item2).Append(" = ").Append(orphaned[k]).Append(nl).Append(nl);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>The file's `Key = value` lines by section (comments and blank lines skipped); none when there is no file.</summary>
        private Dictionary<(string, string), string> Read()
        {
            var raw = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return raw;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                (string, string) k = (section, line.Substring(0, eq).Trim());
                raw[k] = line.Substring(eq + 1).Trim();
                if (!order.Contains(k)) order.Add(k);
            }
            return raw;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal ConfigEntryBase(ConfigFile file, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        /// <summary>Takes a value read from the file, in the invariant culture, without saving; an unreadable one is ignored.</summary>
        internal void Parse(string raw)
        {
            try { Assign(TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(raw)); }
            catch (Exception)
            {
                Console.WriteLine($"[{"Warning",-7}:{"BepInEx",10}] Config value \"{raw}\" of {ConfigFile.ConfigFilePath} could not be read as {SettingType.Name}; kept {ConfigFile.Format(BoxedValue)}.");
            }
        }
        internal abstract void Assign(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, typeof(T), defaultValue, description) { Assign(defaultValue); }

        /// <summary>Kept within the description's acceptable values; a change saves the file when SaveOnConfigSet.</summary>
        public T Value
        {
            get => value;
            set
            {
                T old = this.value;
                Assign(value);
                // A change raises no SettingChanged event in this stub, unlike BepInEx, which
                // raises SettingChanged on the entry and on its ConfigFile.
                if (!EqualityComparer<T>.Default.Equals(old, this.value) && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal override void Assign(object v) => value = (T)(Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }
}
