// Stand-in for the host (BepInEx): the plug-in base class and attribute, Paths, the config file (BepInEx's .cfg format) and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ValheimStandIn;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile m_config;
        private ManualLogSource m_logger;

        private BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        /// <summary>
        /// Config and Logger are built lazily here, on first read. BepInEx's BaseUnityPlugin
        /// constructor builds both and throws when the BepInPlugin attribute is missing. Here, a
        /// missing attribute fails with a NullReferenceException only on first use.
        /// </summary>
        public ConfigFile Config => m_config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), Info);
        protected ManualLogSource Logger => m_logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// This class is empty here. BepInEx's Chainloader loads the plug-ins and lists them in
    /// PluginInfos.
    /// </summary>
    public static class Chainloader { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        internal ManualLogSource(string sourceName) { m_sourceName = sourceName; }

        // BepInEx's console line: [Level  :    Source] data
        internal void Log(string level, object data) => HostLog.Write(string.Format("[{0,-7}:{1,10}] {2}", level, m_sourceName, data));

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile m_file;
        internal readonly string m_section, m_key, m_description;
        internal readonly Type m_settingType;
        internal readonly object m_defaultValue;

        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, string description)
        {
            m_file = file;
            m_section = section;
            m_key = key;
            m_settingType = settingType;
            m_defaultValue = defaultValue;
            m_description = description;
        }

        internal abstract object BoxedValue { get; }
        internal abstract void SetSerializedValue(string text);

        // As BepInEx's TomlTypeConverter: invariant culture, booleans lowercase.
        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(m_description)) text.AppendLine("## " + m_description.Replace("\n", "\n## "));
            // For enum settings BepInEx also writes an "# Acceptable values:" line. This stub
            // writes only the type line and the default line.
            text.AppendLine("# Setting type: " + m_settingType.Name);
            text.AppendLine("# Default value: " + ToText(m_defaultValue));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
            }
        }

        internal override object BoxedValue => m_value;

        internal override void SetSerializedValue(string text)
        {
            // Convert.ChangeType cannot turn text into an enum. So a saved enum value is logged as
            // unparsable and the default stays, while BepInEx reads enums by name.
            try { m_value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                new ManualLogSource("BepInEx").Log("Warning", "Config value of setting \"" + m_section + "." + m_key + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text);
            }
        }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file for settings that are not bound (yet); BepInEx keeps and writes them back.
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();

        internal ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            m_path = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(m_path)) Reload();
        }

        private ConfigEntryBase Find(string section, string key) => m_entries.Find(e => e.m_section == section && e.m_key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing = Find(section, key);
            if (existing != null)
                return existing as ConfigEntry<T> ?? throw new ArgumentException("The defined setting already exists with a different setting type - " + existing.m_settingType.Name);
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            m_entries.Add(entry);
            if (m_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Reload()
        {
            m_orphans.Clear();
            if (!File.Exists(m_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                string key = split[0].Trim(), value = split[1].Trim();
                ConfigEntryBase entry = Find(section, key);
                if (entry != null) entry.SetSerializedValue(value);
                else m_orphans[(section, key)] = value;
            }
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            if (m_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                text.AppendLine("## Plugin GUID: " + m_owner.GUID);
                text.AppendLine();
            }
            var rows = m_entries.Select(e => (section: e.m_section, key: e.m_key, value: ConfigEntryBase.ToText(e.BoxedValue), entry: e))
                .Concat(m_orphans.Select(o => (section: o.Key.Item1, key: o.Key.Item2, value: o.Value, entry: (ConfigEntryBase)null)));
            foreach (var section in rows.GroupBy(r => r.section).OrderBy(g => g.Key, StringComparer.InvariantCulture))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var row in section)
                {
                    text.AppendLine();
                    row.entry?.WriteDescription(text);
                    text.AppendLine(row.key + " = " + row.value);
                }
                text.AppendLine();
            }
            string directory = Path.GetDirectoryName(m_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(m_path, text.ToString(), new UTF8Encoding(false));
        }
    }
}
