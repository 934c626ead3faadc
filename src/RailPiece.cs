/*
 * Track pieces are kept whole and given their own support rules through Harmony patches on the
 * game's WearNTear. Objects carrying RailPiece skip the damage handler. RailTrack pieces get fixed
 * support limits and a low loss. A Station object takes its support from nearby track instead of
 * the game's usual calculation. Other supporting pieces owned here may afterwards raise their
 * support from station colliders they touch.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// Marks a track piece. Such pieces take no damage, and their support rules are set by the patches below.
/// </summary>
public class RailPiece : MonoBehaviour
{
    public const float TrackLoss = 0.04f;

    /// <summary>
    /// Rail pieces ignore damage.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static class NoHits
    {
        private static bool Prefix(WearNTear __instance)
        {
            // Returning false skips the game's damage handler for any object with a RailPiece;
            // other objects pass through unchanged.
            return __instance.GetComponent<RailPiece>() == null;
        }
    }

    /// <summary>
    /// A station takes its support from the best track piece within a few metres, capped at a hundred.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    private static class StationOnTrack
    {
        private static bool Prefix(WearNTear __instance)
        {
            // The run is timed under the Support part, and its result is passed on so that Harmony
            // still decides whether the game's own update runs.
            var span = Health.Begin();
            var done = Run(__instance);
            Health.End(Health.Part.Support, span);
            return done;
        }

        private static bool Run(WearNTear __instance)
        {
            var station = __instance.GetComponent<Station>();
            // Returning true leaves non-stations, signs and objects without a valid network view
            // to the game's own support rule.
            if (station == null || station.m_sign || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;

            var under = -1f;
            foreach (var hit in Physics.OverlapSphere(__instance.transform.position, 3f))
            {
                var piece = hit.GetComponentInParent<RailTrack>();
                var track = piece != null ? piece.GetComponent<WearNTear>() : null;
                // Several colliders of one track piece resolve to the same RailTrack; taking the
                // maximum means duplicates do no harm.
                if (track != null) under = Mathf.Max(under, track.GetSupport());
            }
            // No track within 3 m leaves the sentinel at -1, so the game's own rule applies.
            if (under < 0f) return true;

            var support = Mathf.Min(under, 100f);
            // The shared data is written only when the value changes, so unchanged support is not
            // resent.
            if (!__instance.m_support.Equals(support))
            {
                __instance.m_support = support;
                __instance.m_nview.GetZDO().Set(ZDOVars.s_support, support);
            }
            // Returning false skips the game's UpdateSupport, so it cannot overwrite the support
            // taken from the track.
            return false;
        }
    }

    /// <summary>
    /// A piece near a station that touches it draws support from the station, losing some with the distance.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    private static class OnStation
    {
        private const float Near = 16f;
        /// <summary>
        /// The shared buffer holds at most 128 hits per bound; any further overlaps are not seen.
        /// </summary>
        private static readonly Collider[] found = new Collider[128];

        private static void Postfix(WearNTear __instance)
        {
            // Only the owner recomputes, and rail pieces are left to their own rules.
            if (!__instance.m_supports || __instance.m_nview == null || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner() || __instance.m_bounds == null
                || __instance.GetComponent<RailPiece>() != null)
                return;

            __instance.GetMaterialProperties(out var max, out _, out var loss, out _);
            if (__instance.m_support >= max) return;

            var com = __instance.GetCOM();
            // This cheap distance check against scanned stations, 16 m from the centre of mass,
            // avoids physics queries on pieces far from any station.
            if (!Scan.Stations.Any(station =>
                    station.GetPrefab() == Station.Hash && (station.GetPosition() - com).sqrMagnitude < Near * Near))
                return;

            var best = __instance.m_support;
            foreach (var bound in __instance.m_bounds)
            {
                var n = Physics.OverlapBoxNonAlloc(bound.m_pos, bound.m_size, found, bound.m_rot, WearNTear.s_rayMask);
                for (var i = 0; i < n; i++)
                {
                    var hit = found[i];
                    var station = hit.isTrigger ? null : hit.GetComponentInParent<Station>();
                    if (station == null || station.m_sign) continue;
                    var there = hit.GetComponentInParent<WearNTear>();
                    if (there == null || there == __instance) continue;

                    var has = there.GetSupport();
                    // The extra 0.1 m means touching still costs some support. For example, a
                    // station support of 100, a loss of 0.1 and a gap of 1.9 m give a distance of
                    // 2.0, so 100 - 0.1*2.0*100 = 80.
                    var far = Vector3.Distance(com, hit.ClosestPoint(com)) + 0.1f;
                    best = Mathf.Max(best, has - loss * far * has);
                }
            }
            best = Mathf.Min(best, max);

            // Support is only ever raised here; a higher value from the game's own update is kept.
            if (best > __instance.m_support)
            {
                __instance.m_support = best;
                __instance.m_nview.GetZDO().Set(ZDOVars.s_support, best);
            }
        }
    }

    /// <summary>
    /// Track pieces get a support of a hundred down to ten with a low loss in both directions.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.GetMaterialProperties))]
    private static class StrongTrack
    {
        private static void Postfix(WearNTear __instance,
            ref float maxSupport, ref float minSupport, ref float horizontalLoss, ref float verticalLoss)
        {
            if (!__instance.m_supports || __instance.GetComponent<RailTrack>() == null) return;
            maxSupport = 100f;
            minSupport = 10f;
            horizontalLoss = TrackLoss;
            verticalLoss = TrackLoss;
        }
    }
}
