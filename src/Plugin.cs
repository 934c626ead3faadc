/*
 * Loads and unloads the rail module for a host. Load fills the shared RailPlugin fields, patches
 * each class of this assembly on its own, readies settings and health, then catches up with game
 * objects that already exist. Unload captures a handover dictionary first, then shuts the windows
 * and subsystems down, ending the network session before legs and pieces.
 */
using BepInEx.Logging;

namespace Belvodex
{
    public static class RailPlugin
    {
        public static RailLog    Log;
        public static Hot.HotHost Host;

        /// <summary>
        /// Reads as true while no host is set, such as before Load runs.
        /// </summary>
        public static bool InSync => Host == null || Host.InSync;

        public static string Version = "";
    }

    public class RailModule : Hot.IHotModule
    {
        public void Load(Hot.HotHost host)
        {
            RailPlugin.Version = host.Version;
            // The log must exist before the patch loop, because that loop's catch block writes to
            // it.
            RailPlugin.Log = new RailLog(host.Log, RailPlugin.Version);
            // This must be set before CatchUp, since RegisterPrefabs.Add hands the pieces to
            // RailPlugin.Host.
            RailPlugin.Host = host;

            // A class whose patches fail is skipped; the remaining classes are still patched.
            foreach (var type in HarmonyLib.AccessTools.GetTypesFromAssembly(
                typeof(RailModule).Assembly))
            {
                try { host.Harmony.CreateClassProcessor(type).Patch(); }
                catch (System.Exception e)
                {
                    RailPlugin.Log.LogError($"rail: the patches of {type.FullName} are off, another mod may break the method: {e.Message}");
                }
            }

            BuildTab.Ready();

            Feedback.DeleteSaved();

            try
            {
                Settings.ReadOwn();
                Health.Load();
            }
            catch (System.Exception e)
            {
                RailPlugin.Log.LogWarning($"rail health: the lines for a report are off, {e}");
            }

            CatchUp(host);
            RailPlugin.Log.LogInfo("rails ready, version " + host.Version);
        }

        /// <summary>
        /// Objects that existed before this module loaded have already run Awake, so the patched
        /// Awake methods never fire for them and the calls are made here instead. Restoring a
        /// session needs both a running game and the routed RPC.
        /// </summary>
        private static void CatchUp(Hot.HotHost host)
        {
            if (ZNetScene.instance != null) RegisterPrefabs.Add(ZNetScene.instance);
            if (ObjectDB.instance != null) Pieces.AddToHammer(ObjectDB.instance);

            if (Game.instance != null && ZRoutedRpc.instance != null)
            {
                Network.StartSession();
                Handover.Restore(host.Handover);
                Flatbed.Restore();
            }
        }

        public System.Collections.Generic.Dictionary<string, string> Unload()
        {
            // This is captured before any window closes or subsystem unloads, and the dictionary
            // is handed back to the host.
            var handover = Handover.Capture();

            StationMenu.Close();
            FeedbackWindow.Close(false);
            DebugMenu.Unload();
            Health.Unload();
            Placement.Unload();
            RailFit.Unload();
            Flatbed.Unload();

            Network.EndSession();
            Legs.Unload();
            Pieces.Unload();
            return handover;
        }
    }

    public sealed class RailLog
    {
        private readonly ManualLogSource source;
        private readonly string tag;

        public RailLog(ManualLogSource source, string version)
        {
            this.source = source;
            // For version "1.2", every message begins with "[1.2] ".
            tag = "[" + version + "] ";
        }

        public void LogInfo   (object data) => source.LogInfo   (tag + data);
        public void LogWarning(object data) => source.LogWarning(tag + data);
        public void LogError  (object data) => source.LogError  (tag + data);
    }
}
