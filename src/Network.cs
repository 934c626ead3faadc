using System.Collections.Generic;
using UnityEngine;

namespace Belvodex;

// The session of a world and every routed call of the railway: who the server is, who owns a
// body, and the calls sent toward them
public static class Network
{
    public static bool IsServer => false;

    // The server's peer; on the server its own session, so a call to it runs here
    public static long Server => 0L;

    // Carries the Simulation while a world runs, null outside one
    public static GameObject Session => null;

    public static void StartSession()
    {
    }

    public static void EndSession()
    {
    }

    // A centre message for a peer, packed as Text.Pack packs it
    public static void Tell(long peer, string packed)
    {
    }

    // The rail data from the server is still on its way
    public static void TellWaiting(Humanoid user)
    {
    }

    // A routed call to whoever owns the object, else to the server
    public static void ToOwner(ZDOID id, string rpc, params object[] args)
    {
    }

    // True where this peer owns the object and should write it; otherwise the call goes on
    // toward the owner, with forward, and this returns false
    public static bool Owned(ZDO zdo, int hops, string rpc, out bool mine, params object[] forward)
    {
        mine = false;
        return false;
    }

    public static bool FromServer(long sender, string rpc) => false;

    public static bool FromOwner(long sender, ZDOID id, string rpc) => false;

    // The way to a station, null when there is none
    public static Trip Plan(ZDO loco, ZDO station) => null;

    // The coal a trip of so many metres burns
    public static int Cost(float metres, ZDO loco) => 0;

    // Who holds track along a trip
    public static List<string> Holders(ZDO loco, Trip trip) => new List<string>();

    // Why a train waits, null when it does not
    public static string Waiting(ZDOID loco) => null;

    // The name of a place, packed
    public static string Place(Vector3 point) => "";
}
