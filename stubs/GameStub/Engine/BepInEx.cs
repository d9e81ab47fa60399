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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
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
                Info = known;
            }
            else
            {
                Info = new PluginInfo { Metadata = meta };
            }

            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>&lt;Application.persistentDataPath&gt;/BepInEx/config (computed when read).</summary>
        public static string ConfigPath => Path.Combine(Application.persistentDataPath, "BepInEx", "config");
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
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>Each printed line, for the host's part to read.</summary>
        public static event Action<string> LineWritten;

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.Out.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
