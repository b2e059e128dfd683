// Stand-in for BepInEx 5: the plugin loader, the config file (read and written for real in
// Paths.ConfigPath) and the console log.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept as the raw string here, whereas BepInEx 5 parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub lets anyone set the path and starts it under the current directory, whereas
        /// BepInEx derives it from its own root folder and gives it no public setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every [BepInPlugin] class of the assembly: each is created on its own game object,
        /// which runs its Awake, as the real loader does.</summary>
        public static void Load(Assembly assembly)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            foreach (var t in assembly.GetTypes())
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || PluginInfos.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo { Metadata = meta, Location = assembly.Location };
                PluginInfos[meta.GUID] = info;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(t);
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

        /// <summary>Every line also goes here, for a host that wants to read the log back.</summary>
        public static event Action<string, string> Written;

        private void Write(string level, object data)
        {
            var text = data?.ToString() ?? "";
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            Written?.Invoke(level, text);
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check that MinValue is at most MaxValue here, unlike BepInEx, which throws
        /// an ArgumentException when the maximum is below the minimum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty or null list is accepted here and only fails once Clamp runs, whereas BepInEx
        /// rejects it in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        /// <summary>A value not in the list is replaced by the list's first item.</summary>
        internal override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        internal override string Describe() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v)));
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultBoxed;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file) { _file = file; }

        public T Value
        {
            get => _value;
            // Every set saves the whole file, even when the value is unchanged, and raises no
            // SettingChanged event; BepInEx ignores an unchanged value, raises SettingChanged and
            // saves only when SaveOnConfigSet is on.
            set
            {
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                _file.Save();
            }
        }

        internal override object Boxed { get => _value; set => Value = (T)value; }
    }

    /// <summary>A BepInEx-style .cfg file: [Section] headers, '#' comments and 'Key = Value' lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _fromFile;
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored and nothing is read here, so the file is first read on the first
        /// Bind; BepInEx reads an existing file in the constructor and, with saveOnInit set, writes
        /// a missing one at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }

        /// <summary>Reads the file again; a line that is no section, comment or key = value makes it unreadable.</summary>
        public void Reload()
        {
            var values = new Dictionary<(string, string), string>();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                int n = 0;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    n++;
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) throw new FormatException($"line {n} of {Path.GetFileName(ConfigFilePath)} is not a setting: '{line}'");
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            _fromFile = values;
            foreach (var e in _entries)
                if (values.TryGetValue((e.Section, e.Key), out var text) && TryRead(text, e.DefaultBoxed.GetType(), out var v))
                    e.Boxed = v;
        }

        public void Clear()
        {
            _entries.Clear();
            _fromFile = null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_fromFile == null) Reload();
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription, DefaultBoxed = defaultValue };
            _entries.Add(entry);
            var value = defaultValue;
            if (_fromFile.TryGetValue((section, key), out var text) && TryRead(text, typeof(T), out var v)) value = (T)v;
            entry.Value = value;
            return entry;
        }

        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? ""
        };

        /// <summary>
        /// Only string, bool, int and float are read back, and any other type quietly keeps its
        /// default; BepInEx converts more types, such as enums and double, and rejects an
        /// unsupported type when it is bound.
        /// </summary>
        private static bool TryRead(string text, Type t, out object value)
        {
            value = null;
            if (t == typeof(string)) value = text;
            else if (t == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            return value != null;
        }

        /// <summary>Writes every bound entry, by section, and keeps the file's unbound lines as they were.</summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Section, e.Key)));
            var sections = _entries.Select(e => e.Section).Concat(_fromFile?.Keys.Select(k => k.Item1) ?? Enumerable.Empty<string>())
                                   .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add($"# Setting type: {e.DefaultBoxed.GetType().Name}");
                    lines.Add($"# Default value: {Write(e.DefaultBoxed)}");
                    if (e.Description?.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.Describe());
                    lines.Add($"{e.Key} = {Write(e.Boxed)}");
                    lines.Add("");
                }
                foreach (var kv in _fromFile?.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)) ?? Enumerable.Empty<KeyValuePair<(string, string), string>>())
                {
                    lines.Add($"{kv.Key.Item2} = {kv.Value}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
