// Stand-in for BepInEx's plugin side (see README): BaseUnityPlugin with Logger, Config and Info ready
// before Awake (from the [BepInPlugin] attribute), PluginInfo, Paths (under the data folder),
// Chainloader.PluginInfos, and ManualLogSource printing "[Level  :Source] text" lines.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new System.Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata == null ? "(plugin)" : $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");

            // The loader's entry for this GUID is reused when the host's part made one first.
            if (Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) && known != null)
            {
                known.Metadata ??= meta;
                known.Instance = this;
                Info = known;
            }
            else
            {
                Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            }

            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>&lt;Application.persistentDataPath&gt;/BepInEx (computed when read).</summary>
        public static string BepInExRootPath => Path.Combine(Application.persistentDataPath, "BepInEx");
        /// <summary>&lt;Application.persistentDataPath&gt;/BepInEx/config (computed when read).</summary>
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string GameRootPath => Application.persistentDataPath;
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plugin by GUID; the host's part adds the entries.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public class ManualLogSource : ILogSource
    {
        /// <summary>Every line written by any source, as printed ("[Info   :SimpleHQ] text").</summary>
        public static event Action<string> LineWritten;

        /// <summary>Whether lines are also printed to standard output (default true).</summary>
        public static bool WriteToConsole = true;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{LevelName(level),-7}:{SourceName}] {data}";
            if (WriteToConsole) Console.Out.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        private static string LevelName(LogLevel level)
        {
            foreach (var l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & l) != 0) return l.ToString();
            return level.ToString();
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() { }
    }

    public static class Logger
    {
        private static readonly List<ILogSource> _sources = new List<ILogSource>();

        public static ICollection<ILogSource> Sources => _sources;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            _sources.Add(s);
            return s;
        }
    }
}
