using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// What each locomotive is written to hold for and where that body stood, so the server
/// can tell an owner whose data about the holding body is wrong.
/// </summary>
public static class Referee
{
    public const string HaltBy = "bf_halt_by";
    public const string HaltAt = "bf_halt_at";
    /// <summary>
    /// The holding body may stand up to 8 m from the written spot before the owner is told.
    /// </summary>
    private const float Off = 8f;

    public static void Write(ZDO loco, ZDOID by)
    {
        if (!loco.IsOwner()) return;
        // Nothing is written for an unchanged holder, so HaltAt keeps where the body stood when
        // the hold began.
        if (loco.GetZDOID(HaltBy) == by) return;
        loco.Set(HaltBy, by);
        var at = by.IsNone() ? null : ZDOMan.instance.GetZDO(by);
        // Zero when there is no holder or the body is not known here.
        loco.Set(HaltAt, at != null ? at.GetPosition() : Vector3.zero);
    }

    public static void Reset() => told.Clear();

    /// <summary>
    /// When each locomotive and holding body pair was last told to its owner.
    /// </summary>
    private static readonly Dictionary<(ZDOID, ZDOID), float> told = new();
    private const float Every = 5f;

    public static void Tick()
    {
        var me = ZDOMan.GetSessionID();
        foreach (var loco in RailObjects.Locomotives())
        {
            var by = loco.GetZDOID(HaltBy);
            var peer = loco.GetOwner();
            // Only locomotives held by another connected peer are checked.
            if (by.IsNone() || peer == me || peer == 0 || ZNet.instance.GetPeer(peer) == null) continue;

            var at = ZDOMan.instance.GetZDO(by);
            var said = loco.GetVec3(HaltAt, Vector3.zero);
            var where = at != null ? at.GetPosition() : Vector3.zero;
            // The owner's data agrees with the server, so nothing is sent.
            if (at != null && Vector3.Distance(where, said) <= Off) continue;

            // At most one notice per locomotive and holder pair every 5 seconds.
            if (told.TryGetValue((loco.m_uid, by), out var when) && Time.time - when < Every) continue;
            told[(loco.m_uid, by)] = Time.time;

            var refresh = new List<ZDOID> { by };
            if (at != null)
            {
                // A wagon is resolved to the locomotive pulling it, so the whole train is resent.
                var pull = Scan.IsVehicle(at.GetPrefab()) && at.GetPrefab() != Train.LocomotiveHash
                    && at.GetPrefab() != Handcart.Hash
                    ? Train.Pulling(by) : at;
                if (pull != null)
                {
                    refresh.Add(pull.m_uid);
                    refresh.AddRange(Train.WagonIds(pull));
                }
            }
            // Duplicates are dropped, and ids the server no longer has are skipped.
            foreach (var id in new HashSet<ZDOID>(refresh))
                if (ZDOMan.instance.GetZDO(id) != null)
                    ZDOMan.instance.ForceSendZDO(peer, id);

            // A zero position tells the client that the server no longer has the body.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "bf_not_there", loco.m_uid, by, where);

            var what = at != null ? $"stands at {RailAsk.Spot(where)}" : "is gone";
            RailPlugin.Log.LogInfo($"rail watch: {RailAsk.Who(peer)} holds the train {loco.m_uid} for {RailAsk.Kind(by)} {by} at {RailAsk.Spot(said)}, which {what}, sent its real data");
        }
    }

    /// <summary>
    /// The server's answer from Tick: the holding body is doubted on this client.
    /// </summary>
    public static void OnNotThere(long sender, ZDOID loco, ZDOID by, Vector3 real)
    {
        // Only notices from the server are acted on.
        if (!Network.FromServer(sender, "bf_not_there")) return;
        RailObjects.Doubt(by, real == Vector3.zero ? "the server has it no more" : "the server has it at " + RailAsk.Spot(real));
    }
}
