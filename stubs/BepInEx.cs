// Stand-in for BepInEx, the plug-in loader: the plug-in base class, its logger, the paths, and a small
// working config file that reads and writes the .cfg format (sections, "key = value", comments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new Logging.ManualLogSource(info.Name);
            // This passes saveOnInit as true, so a missing file is written at once; BepInEx
            // creates the plug-in's ConfigFile with saveOnInit false and gives it the plug-in's
            // metadata.
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        /// <summary>
        /// An empty or null list is taken as it is here; BepInEx throws in the constructor when no
        /// value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in the description's Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { _keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => _keys == null ? KeyCode.None : _keys[0];
        /// <summary>
        /// Only checks that the listed modifiers are held; BepInEx also requires that no other
        /// modifier key is down.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && _keys.Skip(1).All(Input.GetKey);
        public override string ToString() => _keys == null ? "None" : string.Join(" + ", _keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            // Splits on '+' only and lets Enum.Parse throw on an unknown name; BepInEx turns such
            // a failure into Empty after logging it.
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        internal string Text => Convert(BoxedValue);
        internal static string Convert(object value)
        {
            if (value is Color c)
                return $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}{(int)Math.Round(c.a * 255):X2}";
            return value?.ToString() ?? "";
        }
        internal static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
            {
                float Part(int i) => System.Convert.ToInt32(text.Substring(i * 2, 2), 16) / 255f;
                return new Color(Part(0), Part(1), Part(2), text.Length >= 8 ? Part(3) : 1f);
            }
            // Enums reach Convert.ChangeType here, which cannot make them and throws
            // InvalidCastException; BepInEx parses enum text by name.
            return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) { _value = defaultValue; }
        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file whose keys are not bound (yet).</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    var split = line.IndexOf('=');
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    var text = line.Substring(split + 1).Trim();
                    // Text that does not parse throws out of Reload here; BepInEx logs a warning
                    // and keeps the entry's value.
                    if (_entries.TryGetValue(definition, out var entry)) entry.BoxedValue = ConfigEntryBase.Parse(entry.BoxedValue.GetType(), text);
                    else OrphanedEntries[definition] = text;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            var saving = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                // a value the file holds that does not read is left at the default
                try { entry.Value = (T)ConfigEntryBase.Parse(typeof(T), text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
                OrphanedEntries.Remove(definition);
            }
            SaveOnConfigSet = saving;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// BepInEx starts the file with a header naming the plug-in and its GUID, and skips the "##
        /// " line for an empty description; this Save writes no header and always writes that line.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Keys.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s);
            foreach (var section in sections)
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine($"# Setting type: {entry.BoxedValue.GetType().Name}");
                    text.AppendLine($"# Default value: {ConfigEntryBase.Convert(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Definition.Key} = {entry.Text}").AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
