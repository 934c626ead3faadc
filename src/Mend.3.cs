using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// Keeps railroad pieces true while the world exists. Track pieces are put
/// back on the snap grid, stations are lined up with their nearest track,
/// and the exact turn of each is kept under its own key. Wagons that come
/// back with new ids after a restart are traced back by the id they kept.
public static class Mend
{
    /// <summary>Where a wagon keeps its own id, so a new id after a restart
    /// can be traced back to the old one.</summary>
    public const string Self = "bf_self";

    /// <summary>
    /// Set by the first Settle that finds a populated world and cleared only by NewSession, so the
    /// settling runs once per session.
    /// </summary>
    static bool settled;

    // Where the exact turn of a track piece or station is kept.
    public const string Turn = "bf_turn";

    /// <summary>
    /// Built on first use from every piece spec whose model starts with track_, plus the station;
    /// specs added after that are not picked up.
    /// </summary>
    static HashSet<int> keeping;

    /// <summary>Gives a wagon its own id under Self, once.</summary>
    public static void Mark(ZDO wagon)
    {
        // Only when nothing is kept yet, because marking again after a restart would overwrite the
        // old id and lose the trace.
        if (Saved.Ids(wagon, Self).Count == 0)
        {
            Saved.SetIds(wagon, Self, new[] { wagon.m_uid });
        }
    }

    /// <summary>Finds wagons whose id changed since they were marked and
    /// points every train's lists at the new ids.</summary>
    public static void Run()
    {
        Dictionary<ZDOID, ZDO> moved = null;
        foreach (var wagon in Scan.Wagons)
        {
            var self = Saved.Ids(wagon, Self);
            // Exactly one kept id that differs from the current one means the wagon came back
            // under a new id; invalid wagons are skipped.
            if (wagon.IsValid() && self.Count == 1 && self[0] != wagon.m_uid)
            {
                moved ??= new Dictionary<ZDOID, ZDO>();
                // Keyed by the old id, since that is the id the trains' lists still hold.
                moved[self[0]] = wagon;
            }
        }
        // Null means no wagon moved, so no train is touched or taken over.
        if (moved == null)
        {
            return;
        }

        long me = ZDOMan.GetSessionID();
        int trains = 0;
        foreach (var loco in Train.Trains())
        {
            bool changed = Fix(loco, "bf_wagons", moved, me);
            // The |= still calls Fix for bf_flips when bf_wagons already changed.
            changed |= Fix(loco, "bf_flips", moved, me);
            trains += changed ? 1 : 0;
        }
        // Marked again with the new id once the trains point at it, so the next Run finds nothing
        // to do for these wagons.
        foreach (var wagon in moved.Values)
        {
            wagon.SetOwner(me);
            Saved.SetIds(wagon, Self, new[] { wagon.m_uid });
        }

        RailPlugin.Log.LogInfo(
            $"rail: {moved.Count} wagons have new ids after a restart, " +
            $"{trains} trains got them");
    }

    /// <summary>Lets Settle run again in the next session.</summary>
    public static void NewSession()
    {
        settled = false;
    }

    static bool Keeps(int prefab)
    {
        keeping ??= new HashSet<int>(
            Pieces.Specs.Where(s => s.model.StartsWith("track_"))
                .Select(s => s.prefab.GetStableHashCode()))
        {
            Station.Hash
        };
        return keeping.Contains(prefab);
    }

    static bool Kept(ZDO zdo, out Quaternion turn)
    {
        // An all-zero quaternion is never a rotation, so it stands for no kept turn.
        turn = zdo.GetQuaternion(Turn, new Quaternion(0, 0, 0, 0));
        return turn.x != 0 || turn.y != 0 || turn.z != 0 || turn.w != 0;
    }

    /// <summary>The turn that was kept when there was one; otherwise the
    /// saved turn put back on the snap grid, if it is level and just below
    /// a grid line. A station without a kept turn keeps the turn of the
    /// save.</summary>
    // The grid is 22.5 degrees. A level turn up to half a degree below a
    // grid line is rounded up to it.
    static bool Exact(ZDO zdo, out Quaternion turn)
    {
        if (Kept(zdo, out turn))
        {
            return true;
        }
        turn = zdo.GetRotation();
        // A station without a kept turn is lined up by Settle instead of the grid.
        if (zdo.GetPrefab() == Station.Hash)
        {
            return false;
        }
        Vector3 a = turn.eulerAngles;
        bool level = Mathf.Abs(Mathf.DeltaAngle(a.x, 0)) < .01f &&
                     Mathf.Abs(Mathf.DeltaAngle(a.z, 0)) < .01f;
        // Rounds up to the next grid line; the .001 keeps a turn already on a line from going to
        // the next one. For example, 89.6 gives 90, which is 0.4 below, so it snaps, while 90.2
        // gives 112.5 and is refused.
        float onGrid = Mathf.Ceil((a.y - .001f) / 22.5f) * 22.5f;
        if (!level || onGrid - a.y > .501f)
        {
            return false;
        }
        turn = Quaternion.Euler(0, onGrid, 0);
        return true;
    }

    /// <summary>Runs once the world is populated. Tracks are put back to
    /// their exact turn; a station without a kept turn is turned towards
    /// its nearest line when it is within 0.6 degrees of it.</summary>
    public static void Settle()
    {
        // Returns without setting settled, so an empty world is tried again on a later call.
        if (settled || ZDOMan.instance == null ||
            ZDOMan.instance.m_objectsByID.Count == 0)
        {
            return;
        }
        settled = true;

        long me = ZDOMan.GetSessionID();
        int pieces = 0, keys = 0, unlevel = 0;
        foreach (var zdo in Scan.Tracks.Where(z => z.IsValid()))
        {
            bool grid = Exact(zdo, out var turn);
            // Counts pieces that keep the turn of the save because it is off level or too far
            // below a grid line.
            unlevel += grid ? 0 : 1;
            Settle(zdo, turn, me, ref pieces, ref keys);
        }
        // Rebuilt after the tracks got their turns and before the stations look for their nearest
        // line.
        Graph.Rebuild();
        foreach (var zdo in Scan.Stations.Where(
                     z => z.IsValid() && z.GetPrefab() == Station.Hash))
        {
            if (!Exact(zdo, out var turn) &&
                Graph.Nearest(zdo.GetPosition(), 0.5f, out var line, out var at))
            {
                line.At(at, out _, out var along);
                // Points along the line the way the station already faces, so a station set
                // against the line's direction is not turned half round and then refused by the
                // 0.6 degree check.
                if (Vector3.Dot(turn * Vector3.forward, along) < 0)
                {
                    along = -along;
                }
                var lined = Quaternion.LookRotation(along, Vector3.up);
                if (Quaternion.Angle(turn, lined) <= .6f)
                {
                    turn = lined;
                }
                else
                {
                    unlevel++;
                }
            }
            // Called even when no line was found, so the turn of the save is kept under Turn and
            // the station is not lined up again in later sessions.
            Settle(zdo, turn, me, ref pieces, ref keys);
        }

        RailPlugin.Log.LogInfo(
            $"rail: {Scan.Tracks.Count} track pieces and " +
            $"{Scan.Stations.Count} stations, {pieces} went back to their " +
            $"exact turn, {keys} got the key {Turn}, {unlevel} keep the " +
            "turn of the save as no step or track explains it");
    }

    // Takes the piece over only when its rotation or its key must change.
    static void Settle(ZDO zdo, Quaternion turn, long me,
        ref int turned, ref int keyed)
    {
        // A tiny tolerance, so float noise alone does not take the piece over.
        bool slanted = Quaternion.Angle(zdo.GetRotation(), turn) > .0001f;
        bool unkept = !Kept(zdo, out _);
        if (!slanted && !unkept)
        {
            return;
        }
        zdo.SetOwner(me);
        if (slanted)
        {
            zdo.SetRotation(turn);
            turned++;
        }
        if (unkept)
        {
            // An existing kept turn is never overwritten here.
            zdo.Set(Turn, turn);
            keyed++;
        }
    }

    /// <summary>Points a train's list of wagon ids under the key at the
    /// wagons' new ids.</summary>
    static bool Fix(ZDO loco, string key, Dictionary<ZDOID, ZDO> moved, long me)
    {
        var list = Saved.Ids(loco, key);
        // A list with no moved id is left alone and its train is not taken over.
        if (!list.Any(moved.ContainsKey))
        {
            return false;
        }
        loco.SetOwner(me);
        // Order is kept; ids of wagons that did not move stay as they are.
        Saved.SetIds(loco, key, list
            .Select(id => moved.TryGetValue(id, out var z) ? z.m_uid : id)
            .ToList());
        return true;
    }

    /// <summary>Keeps the turn a track piece or station is placed with.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class KeepTurn
    {
        static void Postfix(Piece __instance)
        {
            var view = __instance.m_nview;
            // Only the owner writes the key, and only for tracks and stations.
            if (view == null || !view.IsValid() || !view.IsOwner() ||
                !Keeps(view.GetZDO().GetPrefab()))
            {
                return;
            }
            view.GetZDO().Set(Turn, __instance.transform.rotation);
        }
    }

    /// <summary>Puts the exact turn back on a track piece or station as it
    /// loads.</summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
    static class TurnAtLoad
    {
        static void Postfix(ZDO __instance)
        {
            if (Keeps(__instance.GetPrefab()) && Exact(__instance, out var turn))
            {
                __instance.m_rotation = turn.eulerAngles;
            }
        }
    }
}
