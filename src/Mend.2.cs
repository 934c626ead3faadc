using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

// Two things a restart can change: the turn of a track piece or a station as the save rounds it, and the ids of
// the wagons that the trains name. The exact turn is kept under the bf_turn key, a wagon's own id under bf_self,
// so a wagon whose id moved is found again and the trains naming it are rewritten.
public static class Mend
{
    public const string Self = "bf_self";
    public const string Turn = "bf_turn";

    static bool settled;
    static HashSet<int> keeping;

    public static void Mark(ZDO wagon)
    {
        // Only the first id is kept, so it stays the reference that later runs compare against.
        if (Saved.Ids(wagon, Self).Count == 0) Saved.SetIds(wagon, Self, new[] { wagon.m_uid });
    }

    // the wagons whose saved id is no longer their id, and the trains that name them by the old one
    public static void Run()
    {
        Dictionary<ZDOID, ZDO> moved = null;
        foreach (var wagon in RailObjects.HeardWagons())
        {
            var saved = Saved.Ids(wagon, Self);
            // A wagon counts as moved only with exactly one saved id that differs from its id now.
            // The map goes from the old id to the wagon.
            if (wagon.IsValid() && saved.Count == 1 && saved[0] != wagon.m_uid)
            {
                moved = moved ?? new Dictionary<ZDOID, ZDO>();
                moved[saved[0]] = wagon;
            }
        }
        if (moved == null) return;
        var me = ZDOMan.GetSessionID();
        var trains = 0;
        foreach (var loco in RailObjects.HeardLocomotives())
        {
            var changed = Fix(loco, "bf_wagons", moved, me);
            // The |= still runs the second Fix after the first one changed something.
            changed |= Fix(loco, "bf_flips", moved, me);
            trains += changed ? 1 : 0;
        }
        foreach (var wagon in moved.Values)
        {
            wagon.SetOwner(me);
            // The saved id follows the new one, so the next run does not find the wagon moved
            // again.
            Saved.SetIds(wagon, Self, new[] { wagon.m_uid });
        }
        RailPlugin.Log.LogInfo("rail: " + moved.Count + " wagons have new ids after a restart, " + trains + " trains got them");
    }

    public static void NewSession()
    {
        // This lets Settle run once more for the new session.
        settled = false;
    }

    static bool Keeps(int prefab)
    {
        // The set is built once on first use from Pieces.Specs, so later changes to the specs are
        // not seen.
        if (keeping == null)
        {
            keeping = new HashSet<int> { Station.Hash };
            foreach (var spec in Pieces.Specs.Where(s => s.model.StartsWith("track_")))
                keeping.Add(spec.prefab.GetStableHashCode());
        }
        return keeping.Contains(prefab);
    }

    // the turn saved under the key, all zero when there is none
    static bool Kept(ZDO zdo, out Quaternion turn)
    {
        turn = zdo.GetQuaternion(Turn, default);
        // All zero is no rotation a piece can have, so it marks a missing key.
        return turn.x != 0 || turn.y != 0 || turn.z != 0 || turn.w != 0;
    }

    // the exact turn: the saved one, or a level track's angle on the 22.5 degree step it was rounded from
    static bool Exact(ZDO zdo, out Quaternion turn)
    {
        if (Kept(zdo, out turn)) return true;
        turn = zdo.GetRotation();
        // A station is not snapped to a step; Settle matches it to its track instead.
        if (zdo.GetPrefab() == Station.Hash) return false;
        var e = turn.eulerAngles;
        var level = Mathf.Abs(Mathf.DeltaAngle(e.x, 0)) < 0.01f && Mathf.Abs(Mathf.DeltaAngle(e.z, 0)) < 0.01f;
        // This only rounds up to the next step. 44.7 becomes 45, 0.3 off, and passes. 45.0 stays
        // 45 thanks to the 0.001. 45.2 would need 67.5 and fails the 0.501 check.
        var snapped = Mathf.Ceil((e.y - 0.001f) / 22.5f) * 22.5f;
        if (!level || snapped - e.y > 0.501f) return false;
        turn = Quaternion.Euler(0, snapped, 0);
        return true;
    }

    // Once a session: the track pieces and the stations go back to their exact turn and keep it under the key, a
    // station within 0.6 degrees of its track's direction takes that direction, and the stations without an id
    // get one.
    public static void Settle()
    {
        if (settled || ZDOMan.instance == null || ZDOMan.instance.m_objectsByID.Count == 0) return;
        // The flag is set before the work, so a session settles once even if objects keep
        // arriving.
        settled = true;
        var me = ZDOMan.GetSessionID();
        var moved = 0;
        var keyed = 0;
        var bent = 0;
        foreach (var zdo in Scan.Tracks.Where(z => z.IsValid()))
        {
            bent += Exact(zdo, out var turn) ? 0 : 1;
            Settle(zdo, turn, me, ref moved, ref keyed);
        }
        // The graph is rebuilt after the tracks turned, so stations line up with the exact tracks.
        Graph.Rebuild();
        foreach (var zdo in Scan.Stations.Where(z => z.IsValid() && z.GetPrefab() == Station.Hash))
        {
            if (!Exact(zdo, out var turn) && Graph.Nearest(zdo.GetPosition(), 0.5f, out var line, out var at))
            {
                line.At(at, out _, out var along);
                // The track direction is flipped toward the station's facing, so the match cannot
                // turn a station around.
                if (Vector3.Dot(turn * Vector3.forward, along) < 0) along = -along;
                var seen = Quaternion.LookRotation(along, Vector3.up);
                if (Quaternion.Angle(turn, seen) <= 0.6f) turn = seen;
                else bent++;
            }
            Settle(zdo, turn, me, ref moved, ref keyed);
        }
        RailPlugin.Log.LogInfo("rail: " + Scan.Tracks.Count + " track pieces and " + Scan.Stations.Count + " stations, "
            + moved + " went back to their exact turn, " + keyed + " got the key " + Turn + ", " + bent
            + " keep the turn of the save as no step or track explains it");

        var given = 0;
        foreach (var zdo in Scan.Stations.Where(z => z.IsValid() && z.GetLong("bf_sid", 0) == 0))
        {
            zdo.SetOwner(me);
            Station.GiveId(zdo);
            given++;
        }
        if (given > 0) RailPlugin.Log.LogInfo("rail: " + given + " stations got the key " + "bf_sid");
    }

    // turns the piece and saves the key where needed, as its owner
    static void Settle(ZDO zdo, Quaternion turn, long me, ref int turned, ref int keyed)
    {
        // Pieces already exact and keyed are skipped, so they are not taken over.
        var moves = Quaternion.Angle(zdo.GetRotation(), turn) > 0.0001f;
        var keeps = !Kept(zdo, out _);
        if (!moves && !keeps) return;
        zdo.SetOwner(me);
        if (moves)
        {
            zdo.SetRotation(turn);
            turned++;
        }
        if (keeps)
        {
            zdo.Set(Turn, turn);
            keyed++;
        }
    }

    static bool Fix(ZDO loco, string key, Dictionary<ZDOID, ZDO> moved, long me)
    {
        var held = Saved.Ids(loco, key);
        // Lists naming no moved wagon leave the engine's owner as it is.
        if (!held.Any(moved.ContainsKey)) return false;
        loco.SetOwner(me);
        Saved.SetIds(loco, key, held.Select(id => moved.TryGetValue(id, out var wagon) ? wagon.m_uid : id).ToList());
        return true;
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class KeepTurn
    {
        static void Postfix(Piece __instance)
        {
            var view = __instance.m_nview;
            // Only the owner stores the exact rotation, when the piece is placed, before a save
            // can round it.
            if (view != null && view.IsValid() && view.IsOwner() && Keeps(view.GetZDO().GetPrefab()))
                view.GetZDO().Set(Turn, __instance.transform.rotation);
        }
    }

    // a loaded piece takes its exact turn
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
    static class TurnAtLoad
    {
        static void Postfix(ZDO __instance)
        {
            // This replaces the rounded rotation that was read with the exact one.
            if (Keeps(__instance.GetPrefab()) && Exact(__instance, out var turn)) __instance.m_rotation = turn.eulerAngles;
        }
    }
}
