// Stand-in for the mod loader BepInEx 6 (BepInEx.Core, BepInEx.Unity.IL2CPP): not the real loader.
// Its config files are real .cfg files under <game>/BepInEx/config and its log is printed.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the runner sets it to the folder it made.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist in this stub; BepInEx's LogLevel also has Fatal, Message and Debug,
    /// and gives these three the same values.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class ManualLogSource
    {
        /// <summary>Every line written, as printed; the runner and the tests listen here.</summary>
        public static event Action<string> Written;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (typeof(ManualLogSource)) { Console.WriteLine(line); Written?.Invoke(line); }
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description) { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        public static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        public string SerializedValue
        {
            get => Serialize(BoxedValue);
            set { try { BoxedValue = SettingType == typeof(bool) ? bool.Parse(value.Trim()) : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture); } catch (FormatException) { } }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(file, section, key, defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            // A change here saves the file but raises no SettingChanged event, which BepInEx's
            // ConfigEntry raises on each change.
            set { if (Equals(this.value, value)) return; this.value = value; ConfigFile.OnSet(); }
        }
        /// <summary>
        /// Setting BoxedValue here writes the field directly, so it neither saves nor notifies; in
        /// BepInEx it goes through Value.
        /// </summary>
        public override object BoxedValue { get => value; set => this.value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>A settings file of sections and "Key = Value" lines; every change is saved at once.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> stored = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            // With saveOnInit this stub writes the file even when it already existed; BepInEx
            // saves on construction only when no file is found.
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out var text)) entry.SerializedValue = text;
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }
        internal void OnSet() { if (SaveOnConfigSet) Save(); }
        /// <summary>Reads the file again; bound entries take the values it holds.</summary>
        public void Reload()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
            foreach (var entry in entries)
                if (stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.SerializedValue = text;
        }
        /// <summary>Writes every bound entry, and keeps the lines of entries that are not bound (yet).</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var bound = entries.Select(e => (e.Section, e.Key)).ToHashSet();
            var values = entries.Select(e => (e.Section, e.Key, e.SerializedValue, e.Description, e.SettingType.Name, Default: ConfigEntryBase.Serialize(e.DefaultValue)))
                .Concat(stored.Where(s => !bound.Contains(s.Key)).Select(s => (Section: s.Key.Item1, Key: s.Key.Item2, SerializedValue: s.Value, Description: (string)null, Name: (string)null, Default: (string)null)));
            foreach (var section in values.GroupBy(v => v.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var v in section)
                {
                    text.Append('\n');
                    if (v.Description != null) text.Append("## ").Append(v.Description).Append('\n');
                    if (v.Name != null) text.Append("# Setting type: ").Append(v.Name).Append("\n# Default value: ").Append(v.Default).Append('\n');
                    text.Append(v.Key).Append(" = ").Append(v.SerializedValue).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What the loader finds and calls: it makes the plug-in's log and config file, then calls Load.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("No [BepInPlugin] on " + GetType());
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        /// <summary>Adds the component to the loader's own object, which lives as long as the game.</summary>
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase => (T)(object)Manager.AddComponent(typeof(T));
        static UnityEngine.GameObject manager;
        static UnityEngine.GameObject Manager => manager ??= new UnityEngine.GameObject("BepInEx_Manager");
    }
}
