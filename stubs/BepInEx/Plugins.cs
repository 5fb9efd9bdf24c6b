// Stand-in for BepInEx 5 (not the real mod loader): plugin attributes, BaseUnityPlugin, Paths and the
// chainloader that creates the plugins, with the members GapCloser and its host use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public Type Type { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // The stand-in's own: where the BepInEx folder is (the real loader knows it from the game's folder).
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta, Type = GetType() };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the given plugin types, each after the plugins it depends on, each on its own GameObject so Awake runs.
        public static void Load(params Type[] plugins)
        {
            // The engine's own log lines go to the log too.
            Application.logMessageReceived -= UnityLog;
            Application.logMessageReceived += UnityLog;
            var byGuid = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var done = new HashSet<string>();
            void LoadOne(Type type)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (!done.Add(meta.GUID)) return;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var first)) LoadOne(first);
                    else if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        Logger.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {dependency.DependencyGUID}");
                        return;
                    }
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Type = type };
                Logger.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                // Each plugin gets its own GameObject named after it here, while BepInEx adds
                // every plugin as a component of one shared manager object, so in this stub no
                // plugin finds another on its own object.
                var host = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent(type);
            }
            foreach (var type in plugins) LoadOne(type);
            Logger.LogMessage("Chainloader startup complete");
        }

        private static readonly ManualLogSource Logger = new ManualLogSource("BepInEx");
        private static readonly ManualLogSource UnityLogger = new ManualLogSource("Unity Log");

        private static void UnityLog(string text, string stackTrace, LogType type) =>
            UnityLogger.Log(type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Message : LogLevel.Error, text);
    }
}
