/*
 * Harmony patches register the rail prefabs with the network scene and add the rail pieces to the
 * hammer, both on Awake and when the object database is copied.
 */
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterPrefabs
    {
        /// <summary>
        /// Because this is a prefix, the prefabs are in place before the original Awake runs.
        /// </summary>
        private static void Prefix(ZNetScene __instance) => Add(__instance);

        public static void Add(ZNetScene scene)
        {
            if (!Pieces.Ensure(scene.m_prefabs))
            {
                RailPlugin.Log.LogError("the vanilla materials were not found, the rail pieces are off");
                return;
            }

            RailPlugin.Host.AddPrefabs(scene, Pieces.All);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class AddToHammer
    {
        private static void Postfix(ObjectDB __instance) => Pieces.AddToHammer(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class AddToCopiedHammer
    {
        private static void Postfix(ObjectDB __instance) => Pieces.AddToHammer(__instance);
    }
}
