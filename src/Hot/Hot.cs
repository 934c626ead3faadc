using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Hot
{
    // What the plugin needs from the runtime it was loaded by.
    public sealed class HotHost
    {
        private readonly string folder;

        /// <summary>
        /// Strings the module hands over across a reload; Unload returns the same kind of map.
        /// </summary>
        public Dictionary<string, string> Handover { get; } = new Dictionary<string, string>();

        // Whether every client's own copy of this mod is the one in the host.
        public bool InSync { get; internal set; } = true;

        internal HotHost(ManualLogSource log, Harmony harmony, string folder, string version)
        {
            Log = log;
            Harmony = harmony;
            this.folder = folder;
            Version = version;
        }

        public string Name => "rail";
        public ManualLogSource Log { get; }
        public Harmony Harmony { get; }
        // Nothing here swaps code in place, so nothing is ever torn while it runs.
        public bool Reloading => false;
        public string Version { get; }
        public bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsDedicated();

        public string AssetPath(string relative)
        {
            var found = ModFiles.Find(folder, relative);
            if (found != null) return found;
            // A missing file is an install error, so it throws instead of returning null.
            throw new FileNotFoundException($"Railroads {Version} has no {relative} next to its dll, install the whole mod folder");
        }

        public byte[] ReadAsset(string relative) => File.ReadAllBytes(AssetPath(relative));

        // Every file under a folder of the mod, relative to the mod's folder and with forward
        // slashes. Nothing is listed when the folder is missing.
        public IEnumerable<string> Assets(string under)
        {
            var dir = Path.Combine(folder, under.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(path => path);
        }

        // Put each prefab in the scene, taking it back out first when the same one was put
        // here before, and into the named table too on the host: that table is what the peers
        // copy from, so a prefab left out of it reads on a player's machine as a zone item
        // that was never made.
        public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
        {
            // Only the live scene is the host's table; any other scene only gets the list.
            bool host = ZNetScene.instance == scene;
            foreach (var prefab in prefabs) {
                // Removing by name first keeps a reload from leaving two prefabs with the same
                // name in the list.
                scene.m_prefabs.RemoveAll(p => p != null && p.name == prefab.name);
                scene.m_prefabs.Add(prefab);
                if (host) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        // Only what this module added, found again by the name each one was registered under.
        public void UnregisterRpc(IEnumerable<string> names)
        {
            // With no routed RPC instance there is nothing registered to remove.
            if (ZRoutedRpc.instance == null) return;
            foreach (var name in names)
                ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
        }
    }

    internal static class ModFiles
    {
        // A file of the mod under its relative path, or else by its bare name in the mod's folder.
        internal static string Find(string folder, string relative)
        {
            var own = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(own)) return own;
            // A flat install with every file beside the dll is still found by its bare name.
            var direct = Path.Combine(folder, Path.GetFileName(own));
            return File.Exists(direct) ? direct : null;
        }
    }
}
