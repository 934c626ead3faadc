using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    public static class RailPlugin
    {
        public static RailLog Log;
        public static Belvodex.Hot.HotHost Host;
        /// <summary>
        /// With no host set, the module counts as in sync.
        /// </summary>
        public static bool InSync => Host == null || Host.InSync;
        public static string Version = "";
    }

    public sealed class RailLog
    {
        private readonly ManualLogSource source;
        private readonly string tag;

        public RailLog(ManualLogSource source, string version)
        {
            this.source = source;
            tag = "[" + version + "] ";
        }

        /// <summary>
        /// Null data leaves only the tag, because concatenating a null string adds nothing.
        /// </summary>
        public void LogInfo(object data) => source.LogInfo(tag + (data != null ? data.ToString() : null));
        public void LogWarning(object data) => source.LogWarning(tag + (data != null ? data.ToString() : null));
        public void LogError(object data) => source.LogError(tag + (data != null ? data.ToString() : null));
    }

    /// <summary>
    /// The rail module, loaded by the Belvodex host.
    ///
    /// <para>Load patches the game, readies the pieces and catches up with
    /// a scene that is already running, since a module may be loaded while
    /// the game runs.</para>
    ///
    /// <para>Unload closes what this assembly shows, takes out what it
    /// added and returns the trains, so the next assembly can restore
    /// them.</para>
    /// </summary>
    public class RailModule : Belvodex.Hot.IHotModule
    {
        public void Load(Belvodex.Hot.HotHost host)
        {
            RailPlugin.Version = host.Version;
            RailPlugin.Log = new RailLog(host.Log, RailPlugin.Version);
            RailPlugin.Host = host;

            // A patch that will not take is reported and left out.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(RailModule).Assembly))
            {
                // Each type is patched on its own, so a class whose patch throws leaves the
                // patches of the other classes in place.
                try { host.Harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e)
                {
                    RailPlugin.Log.LogError("rail: the patches of " + type.FullName
                        + " are off, another mod may break the method: " + e.Message);
                }
            }

            BuildTab.Ready();

            Feedback.DeleteSaved();
            // Settings and Health share one try, so a throw in Settings.ReadOwn also skips
            // Health.Load. Loading goes on either way.
            try
            {
                Settings.ReadOwn();
                Health.Load();
            }
            catch (Exception e)
            {
                RailPlugin.Log.LogWarning($"rail health: the lines for a report are off, {e}");
            }

            // This runs after the patches and the build tab are ready, so the pieces it adds are
            // the ones the patched methods would add.
            CatchUp(host);
            RailPlugin.Log.LogInfo("rails ready, version " + host.Version);
        }

        /// <summary>
        /// What the scene had already gone through before this assembly
        /// existed in it: the patches on ZNetScene and ObjectDB come too
        /// late for a scene and a database that are already awake.
        /// </summary>
        private static void CatchUp(Belvodex.Hot.HotHost host)
        {
            // The same Add the ZNetScene.Awake prefix calls.
            if (ZNetScene.instance != null) RegisterPrefabs.Add(ZNetScene.instance);
            if (ObjectDB.instance != null) Pieces.AddToHammer(ObjectDB.instance);
            // Both the game and the routed RPC must exist before a session can start.
            if (Game.instance != null && ZRoutedRpc.instance != null)
            {
                // A game is already running: the session starts here.
                Network.StartSession();
                // The trains handed over by the last assembly come back first.
                Handover.Restore(host.Handover);
                // Then the flatbeds.
                Flatbed.Restore();
            }
        }

        /// <summary>
        /// The dictionary returned is the handover that the next assembly receives.
        /// </summary>
        public Dictionary<string, string> Unload()
        {
            // Captured before the session ends.
            var handover = Handover.Capture();

            // The windows of this assembly are closed before it goes.
            StationMenu.Close();
            FeedbackWindow.Close(byKey: false);
            WorkshopWindow.Close(byKey: false);

            DebugMenu.Unload();
            Health.Unload();

            Placement.Unload();
            RailFit.Unload();
            Flatbed.Unload();

            // The session ends only after the placement, fit and flatbed parts are unloaded.
            Network.EndSession();

            Legs.Unload();

            // The pieces go last, after every part unloaded above.
            Pieces.Unload();

            return handover;
        }
    }

    /// <summary>
    /// ZNetScene.Awake: the pieces are added before the scene registers
    /// its prefabs.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterPrefabs
    {
        /// <summary>
        /// A prefix, so the pieces are in m_prefabs before Awake reads them.
        /// </summary>
        private static void Prefix(ZNetScene __instance) => Add(__instance);

        public static void Add(ZNetScene scene)
        {
            // When Ensure fails, nothing is added to the scene.
            if (!Pieces.Ensure(scene.m_prefabs))
            {
                RailPlugin.Log.LogError("the vanilla materials were not found, the rail pieces are off");
                return;
            }

            RailPlugin.Host.AddPrefabs(scene, Pieces.All);
        }
    }

    /// <summary>
    /// ObjectDB.Awake fills the database, and CopyOtherDB can rebuild it,
    /// so the pieces are added after both.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class AddToHammer
    {
        private static void Postfix(ObjectDB __instance) => Pieces.AddToHammer(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class AddToCopiedHammer
    {
        /// <summary>
        /// The pieces are added again after the copy, as a rebuilt database would otherwise lack
        /// them.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => Pieces.AddToHammer(__instance);
    }
}
