/*
 * Keeps the distant flag on rail track pieces and their poles equal to the far-track setting. Ours
 * decides which network objects count and builds its hash sets once, on first use. Settle walks
 * every object once, taking ownership and writing the flag, and runs again only after NewSession
 * or Changed clear the settled latch. Mirror rewrites only the local flag. Two Harmony patches
 * cover new pieces: one sets the flag when a placed piece gets its creator, the other copies the
 * stored flag into a view before its Awake runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex {
    public static class FarTrack {
        static HashSet<int> tracks;
        static HashSet<int> poles;
        /// <summary>
        /// Latch that lets Settle run only once until it is cleared. It stays false when Settle
        /// returns early because there is no manager or no objects, so a later call tries again.
        /// </summary>
        static bool settled;

        public static void NewSession() {
            settled = false;
        }

        static bool Ours(ZDO zdo) {
            if (tracks == null) {
                tracks = new HashSet<int>(Pieces.Specs.Where(s => s.model.StartsWith("track_")).Select(s => s.prefab.GetStableHashCode()));
                poles = new HashSet<int>(Legs.Prefabs.Select(p => p.GetStableHashCode()));
            }
            int prefab = zdo.GetPrefab();
            // The && binds before the ||, so any track prefab counts, but a pole prefab counts
            // only when its Legs.Key value is above zero.
            return tracks.Contains(prefab) || poles.Contains(prefab) && zdo.GetInt(Legs.Key, 0) > 0;
        }

        public static void Changed() {
            settled = false;
        }

        public static void Mirror() {
            if (ZDOMan.instance == null) return;
            bool wanted = Settings.FarTrack;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) {
                if (zdo.Distant == wanted || !Ours(zdo)) continue;
                zdo.Distant = wanted;
            }
        }

        public static void Fresh(ZDO zdo) {
            if (Ours(zdo)) zdo.Distant = Settings.FarTrack;
        }

        public static void Settle() {
            if (settled) return;
            if (ZDOMan.instance == null) return;
            int howMany = ZDOMan.instance.m_objectsByID.Count;
            if (howMany == 0) return;
            settled = true;
            var timer = Stopwatch.StartNew();
            bool wanted = Settings.FarTrack;
            long owner = ZDOMan.GetSessionID();
            int flipped = 0;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) {
                if (zdo.Distant == wanted || !zdo.IsValid() || !Ours(zdo)) continue;
                // Ownership goes to this session's ID before the flag changes. The flipped count
                // only includes objects whose flag differed from the setting.
                zdo.SetOwner(owner);
                zdo.SetDistant(wanted);
                flipped++;
            }
            RailPlugin.Log.LogInfo($"rail far track: {(wanted ? "on" : "off")}, {flipped} track pieces and poles got the flag {(wanted ? "on" : "off")}, {ZDOMan.instance.m_objectsByID.Count} objects looked at in {timer.ElapsedMilliseconds} ms");
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        static class Placed {
            static void Postfix(Piece __instance) {
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || !Ours(nview.GetZDO())) return;
                nview.m_distant = Settings.FarTrack;
                nview.GetZDO().SetDistant(Settings.FarTrack);
            }
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
        static class TakeFlag {
            static void Prefix(ZNetView __instance) {
                ZDO zdo = ZNetView.m_initZDO;
                if (zdo == null || !Ours(zdo)) return;
                __instance.m_distant = zdo.Distant;
            }
        }
    }
}
