// Stand-in of BepInEx (the plug-in loader): only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string guid, string version) { }
    }

    public static class Paths
    {
        /// <summary>
        /// The root here is a folder under the system's temporary directory, while in BepInEx it is
        /// the BepInEx folder beside the game, so config files written through ConfigPath land
        /// elsewhere in this stub.
        /// </summary>
        public static string BepInExRootPath = Path.Combine(Path.GetTempPath(), "host-bepinex");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
        public BepInPlugin Metadata;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        public Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A type without BepInPlugin falls back to its own type name in this stub, whereas
            // BepInEx refuses to construct a plug-in that lacks the attribute.
            string guid = meta?.GUID ?? GetType().Name;
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Logger = new Logging.ManualLogSource(meta?.Name ?? guid);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Empty in this stub until something adds to it, unlike BepInEx, whose chainloader fills
        /// it with every loaded plug-in, keyed by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static Action<string> Sink = Console.WriteLine;
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        private void Write(string level, object data) => Sink?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public UnityEngine.KeyCode MainKey;
        public UnityEngine.KeyCode[] Modifiers;
        public KeyboardShortcut(UnityEngine.KeyCode main, params UnityEngine.KeyCode[] modifiers) { MainKey = main; Modifiers = modifiers ?? new UnityEngine.KeyCode[0]; }
        public bool IsDown()
        {
            if (!UnityEngine.Input.GetKeyDown(MainKey)) return false;
            foreach (var m in Modifiers) if (!UnityEngine.Input.GetKey(m)) return false;
            return true;
        }
        public bool IsPressed()
        {
            if (!UnityEngine.Input.GetKey(MainKey)) return false;
            foreach (var m in Modifiers) if (!UnityEngine.Input.GetKey(m)) return false;
            return true;
        }
        public override string ToString() => Modifiers == null || Modifiers.Length == 0 ? MainKey.ToString() : string.Join(" + ", Array.ConvertAll(Modifiers, m => m.ToString())) + " + " + MainKey;
    }

    public abstract class AcceptableValueBase { }
    internal interface IRange { object Clamp(object v); }
    public class AcceptableValueRange<T> : AcceptableValueBase, IRange where T : IComparable
    {
        object IRange.Clamp(object v) => ((IComparable)v).CompareTo(MinValue) < 0 ? MinValue : ((IComparable)v).CompareTo(MaxValue) > 0 ? MaxValue : v;
        public T MinValue, MaxValue;
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
    }

    public class ConfigDescription
    {
        public string Description; public AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptable = null, params object[] tags) { Description = description; AcceptableValues = acceptable; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key; public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T v = value;
                if (Description?.AcceptableValues is IRange r) v = (T)r.Clamp(v);
                if (Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath; public bool SaveOnConfigSet;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        /// <summary>Reads the values that an existing file sets: "[Section]" lines, then "Key = Value" lines.</summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            // This stub only reads the file: neither construction nor Bind nor a changed value
            // ever writes it, whereas BepInEx saves the file on creation when saveOnInit is set
            // and on each change when SaveOnConfigSet is.
            ConfigFilePath = path; string section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.IndexOf('=') is int eq && eq > 0 && !line.StartsWith("#")) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            foreach (var e in entries) if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Value = defaultValue;
            // a saved value of a type without a text form keeps the default
            if (saved.TryGetValue((section, key), out var text))
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); } catch (Exception) { }
            entries.Add(entry);
            return entry;
        }
        public IEnumerable<ConfigEntryBase> Entries => entries;
    }
}
