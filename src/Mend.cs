/*
 * Makes two repairs after a world loads. Run finds wagons whose saved self id (bf_self) no longer
 * matches their current id. It rewrites every locomotive's wagon and flip lists to the new ids,
 * then stores each new id as the self id. Settle runs once per session. It puts track pieces and
 * stations back to an exact turn, taken from bf_turn or from the 22.5 degree step, and lines
 * stations up with the rail under them. It also gives stations without bf_sid an id. Two patches
 * write bf_turn when a piece is placed and restore the exact turn as each object loads.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>Renames the wagons a train names after a restart gave them new ids, and keeps the exact turn of track pieces and stations.</summary>
public static class Mend
{
  /// <summary>Where a wagon keeps the id it had when it was first marked.</summary>
  public const string Self = "bf_self";

  /// <summary>
  /// Set by Settle and cleared by NewSession, so Settle does its work once per world.
  /// </summary>
  private static bool settled;

  /// <summary>Where a piece keeps its exact turn.</summary>
  public const string Turn = "bf_turn";

  /// <summary>
  /// Prefab hashes of every track model and of the station, built on first use by Keeps.
  /// </summary>
  private static HashSet<int> keeping;

  /// <summary>Names a wagon by its id, once.</summary>
  public static void Mark(ZDO wagon)
  {
    // A wagon already marked keeps its first id, so a later call never overwrites it.
    if (Saved.Ids(wagon, "bf_self").Count != 0)
      return;
    Saved.SetIds(wagon, "bf_self", new ZDOID[] { wagon.m_uid });
  }

  public static void Run()
  {
    Dictionary<ZDOID, ZDO> map = (Dictionary<ZDOID, ZDO>) null;
    foreach (ZDO wagon in RailObjects.HeardWagons())
    {
      IReadOnlyList<ZDOID> ids = Saved.Ids(wagon, "bf_self");
      // Only one saved id that differs from the current one shows a wagon was given a new id. The
      // map runs from the old id to the wagon.
      if (wagon.IsValid() && ids.Count == 1 && !(ids[0] == wagon.m_uid))
      {
        map = map ?? new Dictionary<ZDOID, ZDO>();
        map[ids[0]] = wagon;
      }
    }
    // When no wagon changed its id, no locomotive is touched.
    if (map == null)
      return;
    long sessionId = ZDOMan.GetSessionID();
    int num1 = 0;
    foreach (ZDO loco in RailObjects.HeardLocomotives())
    {
      bool flag1 = Mend.Fix(loco, "bf_wagons", map, sessionId);
      // The bool | runs Fix on bf_flips even when bf_wagons already changed, so both lists get the
      // new ids.
      bool flag2 = flag1 | Mend.Fix(loco, "bf_flips", map, sessionId);
      num1 += flag2 ? 1 : 0;
    }
    foreach (ZDO zdo in map.Values)
    {
      // Each renamed wagon is taken for this client and marked with its new id, so a later Run
      // finds nothing to change for it.
      zdo.SetOwner(sessionId);
      Saved.SetIds(zdo, "bf_self", new ZDOID[] { zdo.m_uid });
    }
    RailPlugin.Log.LogInfo((object) string.Format("rail: {0} wagons have new ids after a restart, {1} trains got them", (object) map.Count, (object) num1));
  }

  /// <summary>A new world does not inherit a settled mind from the last one.</summary>
  public static void NewSession() => Mend.settled = false;

  private static bool Keeps(int prefab)
  {
    // Built lazily from the piece specs whose model starts with track_, plus the station hash.
    if (Mend.keeping == null)
      Mend.keeping = new HashSet<int>(Pieces.Specs.Where<Pieces.Spec>((Func<Pieces.Spec, bool>) (s => s.model.StartsWith("track_"))).Select<Pieces.Spec, int>((Func<Pieces.Spec, int>) (s => s.prefab.GetStableHashCode()))) { Station.Hash };
    return Mend.keeping.Contains(prefab);
  }

  /// <summary>The turn kept under <c>bf_turn</c>, where a piece has one.</summary>
  private static bool Kept(ZDO zdo, out Quaternion turn)
  {
    // An all-zero quaternion stands for no key here, since any stored rotation has a nonzero
    // component.
    Quaternion quaternion = new Quaternion(0.0f, 0.0f, 0.0f, 0.0f);
    turn = zdo.GetQuaternion("bf_turn", quaternion);
    return (double) turn.x != 0.0 || (double) turn.y != 0.0 || (double) turn.z != 0.0 || (double) turn.w != 0.0;
  }

  /// <summary>The turn a piece is put back to, where the save of it is exact, <c>false</c> where it
  /// keeps the one it has. The <c>bf_turn</c> key wins, then the step of 22.5 degrees a track part is placed by.</summary>
  ///
  /// <remarks>A station is never put on a step here.</remarks>
  private static bool Exact(ZDO zdo, out Quaternion turn)
  {
    if (Mend.Kept(zdo, out turn))
      return true;
    turn = zdo.GetRotation();
    if (zdo.GetPrefab() == Station.Hash)
      return false;
    Vector3 eulerAngles = turn.eulerAngles;
    // The piece must be level, with x and z within 0.01 degrees of zero.
    bool flag = (double) Mathf.Abs(Mathf.DeltaAngle(eulerAngles.x, 0.0f)) < 0.0099999997764825821 && (double) Mathf.Abs(Mathf.DeltaAngle(eulerAngles.z, 0.0f)) < 0.0099999997764825821;
    // The yaw is rounded up to the next 22.5 degree step; the 0.001 taken off keeps a yaw already
    // on a step there. Yaw 44.8 gives ceil(1.991) × 22.5 = 45, only 0.2 away, so it snaps to 45.
    // Yaw 44.0 is 1.0 below, so it keeps its turn. Yaw 45.2 rounds up to 67.5 and keeps its turn
    // too, so only a yaw just below a step snaps.
    float num = Mathf.Ceil(((float) eulerAngles.y - 1f / 1000f) / 22.5f) * 22.5f;
    if (!flag || (double) num - (double) eulerAngles.y > 0.50099998712539673)
      return false;
    turn = Quaternion.Euler(0.0f, num, 0.0f);
    return true;
  }

  /// <summary>Puts every track piece and station back to its exact turn, once, when the world is in.</summary>
  ///
  /// <remarks>A station with no exact turn takes the line of the rail under it, where there is one
  /// and it is close to the saved turn. Stations without an id get one.</remarks>
  public static void Settle()
  {
    // Waits until the world has objects. Setting settled first makes every later call in the
    // session return at once.
    if (Mend.settled || ZDOMan.instance == null || ZDOMan.instance.m_objectsByID.Count == 0)
      return;
    Mend.settled = true;
    long sessionId = ZDOMan.GetSessionID();
    int num1 = 0;
    int num2 = 0;
    int num3 = 0;
    foreach (ZDO track in Scan.Tracks.Where<ZDO>((Func<ZDO, bool>) (z => z.IsValid())))
    {
      Quaternion turn;
      bool exact = Mend.Exact(track, out turn);
      // Counts pieces left on the saved turn because no key or step explains it.
      num3 += exact ? 0 : 1;
      Mend.Settle(track, turn, sessionId, ref num1, ref num2);
    }
    // Rebuilt after the tracks are settled, so stations are matched against the corrected rail.
    Graph.Rebuild();
    foreach (ZDO station1 in Scan.Stations.Where<ZDO>((Func<ZDO, bool>) (z => z.IsValid() && z.GetPrefab() == Station.Hash)))
    {
      Quaternion quaternion;
      Line line;
      float place;
      // Only a station without an exact turn is aligned, and only when a rail line lies within 0.5
      // of it.
      if (!Mend.Exact(station1, out quaternion) && Graph.Nearest(station1.GetPosition(), 0.5f, out line, out place))
      {
        Vector3 ahead;
        line.At(place, out Vector3 _, out ahead);
        // The rail direction is flipped to the side the station already faces, so aligning never
        // turns it round.
        if ((double) Vector3.Dot(quaternion * Vector3.forward, ahead) < 0.0)
          ahead = -ahead;
        Quaternion rhs = Quaternion.LookRotation(ahead, Vector3.up);
        // The rail's line is taken only within 0.6 degrees of the saved turn. Otherwise the
        // station keeps its turn and is counted with the unexplained pieces.
        if ((double) Quaternion.Angle(quaternion, rhs) <= 0.60000002384185791)
          quaternion = rhs;
        else
          ++num3;
      }
      Mend.Settle(station1, quaternion, sessionId, ref num1, ref num2);
    }
    RailPlugin.Log.LogInfo((object) string.Format("rail: {0} track pieces and {1} stations, {2} went back to their exact turn, {3} got the key {4}, {5} keep the turn of the save as no step or track explains it", (object) Scan.Tracks.Count, (object) Scan.Stations.Count, (object) num1, (object) num2, (object) "bf_turn", (object) num3));
    // a station saved without an id gets one now
    int num4 = 0;
    foreach (ZDO station2 in Scan.Stations.Where<ZDO>((Func<ZDO, bool>) (z => z.IsValid() && z.GetLong("bf_sid", 0L) == 0L)))
    {
      // Taken for this client before Station.GiveId is called, as with the other writes in this
      // class.
      station2.SetOwner(sessionId);
      Station.GiveId(station2);
      ++num4;
    }
    if (num4 <= 0)
      return;
    RailPlugin.Log.LogInfo((object) string.Format("rail: {0} stations got the key {1}", (object) num4, (object) "bf_sid"));
  }

  /// <summary>Takes it for this client and puts the turn back where it was lost. Only on a move or a new key, so it is safe to run.</summary>
  private static void Settle(ZDO zdo, Quaternion turn, long me, ref int turned, ref int keyed)
  {
    // Moves a piece only when it is more than 0.0001 degrees off. A piece without bf_turn gets the
    // key even if it need not move, so after Settle every scanned piece trusts its key on the next
    // load.
    bool flag1 = (double) Quaternion.Angle(zdo.GetRotation(), turn) > 9.9999997473787516E-05;
    Quaternion quaternion;
    int num1 = !Mend.Kept(zdo, out quaternion) ? 1 : 0;
    if (!flag1 && num1 == 0)
      return;
    zdo.SetOwner(me);
    if (flag1)
    {
      zdo.SetRotation(turn);
      ++turned;
    }
    if (num1 == 0)
      return;
    zdo.Set("bf_turn", turn);
    ++keyed;
  }

  private static bool Fix(ZDO loco, string key, Dictionary<ZDOID, ZDO> moved, long me)
  {
    IReadOnlyList<ZDOID> ids = Saved.Ids(loco, key);
    // A list with none of the moved ids is left alone and not taken.
    if (!ids.Any<ZDOID>(new Func<ZDOID, bool>(((Dictionary<ZDOID, ZDO>) moved).ContainsKey)))
      return false;
    loco.SetOwner(me);
    // Ids are swapped in place, so the order of the list stays, and ids not in the map are kept.
    Saved.SetIds(loco, key, ids.Select<ZDOID, ZDOID>((Func<ZDOID, ZDOID>) (id =>
    {
      ZDO zdo;
      return moved.TryGetValue(id, out zdo) ? zdo.m_uid : id;
    })).ToList<ZDOID>());
    return true;
  }

  /// <summary>Keeps the turn a piece is placed at, under <c>bf_turn</c>.</summary>
  [HarmonyPatch(typeof (Piece), "SetCreator")]
  private static class KeepTurn
  {
    private static void Postfix(Piece __instance)
    {
      ZNetView znetView = __instance.m_nview;
      // Only the owner writes, and only for track pieces and stations.
      if ((UnityEngine.Object) znetView == (UnityEngine.Object) null || !znetView.IsValid() || !znetView.IsOwner() || !Mend.Keeps(znetView.GetZDO().GetPrefab()))
        return;
      znetView.GetZDO().Set("bf_turn", __instance.transform.rotation);
    }
  }

  /// <summary>Puts the exact turn of a piece back when it is loaded.</summary>
  [HarmonyPatch(typeof (ZDO), "Load")]
  private static class TurnAtLoad
  {
    private static void Postfix(ZDO __instance)
    {
      Quaternion turn;
      if (!Mend.Keeps(__instance.GetPrefab()) || !Mend.Exact(__instance, out turn))
        return;
      // Writes the field directly during load, so the object comes up at its exact turn. A piece
      // with neither a key nor a step keeps the rotation it loaded with.
      __instance.m_rotation = turn.eulerAngles;
    }
  }
}
