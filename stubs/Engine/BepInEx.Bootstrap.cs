// Stand-in for BepInEx's chain loader (BepInEx is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host only: registers the plug-in class of a dll at its path and adds it to the
        /// manager object, which runs its Awake. Returns the plug-in.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location, UnityEngine.GameObject manager) {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                           ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute");
            PluginInfos[metadata.GUID] = new PluginInfo(metadata, location);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}
