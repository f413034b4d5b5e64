// Stand-in for BepInEx, the plugin loader: plugin attributes, the base plugin class, the config
// file in its .cfg format, the console log and the Chainloader (the host's part, Load).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; } = "";
        public static string ConfigPath { get; internal set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Info is the plugin's BepInPlugin attribute in this stub, whereas BepInEx gives a
        /// PluginInfo whose Metadata holds that attribute.
        /// </summary>
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// The host's part: loads the plugin types in order onto one kept object, each listed once it
        /// is loaded. The config folder holds their .cfg files; the plugins' folder is where their
        /// assemblies lie.
        /// </summary>
        public static void Load(string configFolder, params Type[] plugins)
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            Paths.PluginPath = Path.GetDirectoryName(plugins.First().Assembly.Location);
            if (ManagerObject == null) Engine.Kept.Add(ManagerObject = new GameObject("BepInEx_Manager"));
            foreach (var type in plugins)
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[plugin.Info.GUID] = new PluginInfo { Instance = plugin, Metadata = plugin.Info };
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal void Read(string text)
        {
            try { BoxedValue = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture); }
            catch (Exception) { BoxedValue = DefaultValue; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public T Value
        {
            get => value;
            // Every set stores and saves, even when the value is already held, and raises no
            // SettingChanged. BepInEx ignores a set to an equal value and raises SettingChanged
            // when the value changes.
            set
            {
                this.value = value;
                if (ConfigFile != null && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    /// <summary>Settings bound from and saved to a .cfg file: [Section], then "Key = Value" lines.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            if (!File.Exists(configPath)) { if (saveOnInit) Save(); return; }
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at && at > 0)
                    read[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry in this stub, whereas
            // BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.BoxedValue = defaultValue;
            if (read.TryGetValue(section + "\n" + key, out var text)) entry.Read(text);
            entry.ConfigFile = this;
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                    text.Append("## ").Append(e.Description).Append("\n# Setting type: ").Append(e.DefaultValue.GetType().Name)
                        .Append("\n# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture))
                        .Append('\n').Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
