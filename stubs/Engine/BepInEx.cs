// Stand-in for BepInEx's plug-in base, attribute and paths (BepInEx is the host; written from the mod's callers only).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : new System.Version(0, 0);
        }
    }

    public class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The path of the plug-in's dll.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public PluginInfo(BepInPlugin metadata, string location) {
            Metadata = metadata;
            Location = location;
        }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths {
        private static string root = Directory.GetCurrentDirectory();

        /// <summary>Host only: the game's folder, under which BepInEx/ with config/, plugins/, cache/ lies.</summary>
        public static void SetRoot(string gameRoot) {
            root = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(BepInExRootPath);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        public static string BepInExRootPath => Path.Combine(root, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    /// <summary>A plug-in: on construction it finds its PluginInfo (the one the host put into
    /// Chainloader.PluginInfos, else a new one with its assembly's path), its log source and its
    /// config file at Paths.ConfigPath/GUID.cfg.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                           ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)) {
                info = new PluginInfo(metadata, GetType().Assembly.Location);
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Metadata = metadata;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
