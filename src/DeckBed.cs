using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace Belvodex;
// One spawn point per world, on the local player: a bed used on a flatbed is remembered in the
// flatbed's own frame, and the spawn point follows the flatbed. When this machine does not know
// where the flatbed is, the server is asked before the respawn.
public static class DeckBed
{
    /// <summary>
    /// The key of the player's custom data ends in the world id, so each world keeps its own bed.
    /// </summary>
    const string Data = "bf_deck_bed_";
    const float AskFor = 5f;
    const float FollowEvery = 1f;

    static long key;
    static Vector3 local;
    static bool moving;
    /// <summary>
    /// Below zero while the server has not been asked in this life.
    /// </summary>
    static float asked = -1f;
    static bool answered;
    // The next time the spot follows the flatbed.
    static float nextFollow;
    public static void Reset() { key = 0; asked = -1f; answered = false; }
    static PlayerProfile Profile => Game.instance ? Game.instance.GetPlayerProfile() : null;
    // Where the bed is now, false when the flatbed is not known here.
    static bool Where(out Vector3 point)
    {
        var found = Flatbed.Find(key);
        point = found != null ? found.GetPosition() + found.GetRotation() * local : Vector3.zero;
        return found != null;
    }
    // It never touches the file, the game saves the profile when it sees fit.
    static void Move(Vector3 point)
    {
        var profile = Profile;
        // A spot within ten centimetres of the one in the profile is left alone, so the profile is
        // not rewritten each second by a flatbed that stands still.
        if (profile == null || (profile.HaveCustomSpawnPoint() && (profile.GetCustomSpawnPoint() - point).sqrMagnitude < 0.01f)) return;
        // Marks the change as this class's own, so the SetCustomSpawnPoint postfix keeps the bed.
        moving = true;
        try { profile.SetCustomSpawnPoint(point); }
        finally { moving = false; }
    }
    static string Name => $"{Data}{ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)}";
    static void Save()
    {
        var player = Player.m_localPlayer;
        if (player == null || !ZNet.instance) return;
        if (key == 0) { player.m_customData.Remove(Name); return; }
        // Key and the deck position, joined by semicolons; "R" keeps every float exact so the spot
        // read back is the one saved.
        player.m_customData[Name] = string.Join(";", new[] {
            key.ToString(CultureInfo.InvariantCulture),
            local.x.ToString("R", CultureInfo.InvariantCulture),
            local.y.ToString("R", CultureInfo.InvariantCulture),
            local.z.ToString("R", CultureInfo.InvariantCulture) });
    }
    // A missing or malformed entry is no bed, the spawn stays where it always was.
    static void Load(Player player)
    {
        // The bed is dropped first, so a malformed or missing entry leaves none.
        key = 0;
        if (!ZNet.instance) return;
        if (!player.m_customData.TryGetValue(Name, out var raw)) return;
        var fields = raw.Split(';');
        if (fields.Length == 4 && long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        { key = id; local = new Vector3(x, y, z); }
    }
    // At most once a second, the spawn point follows the flatbed.
    public static void Follow()
    {
        if (key == 0 || Player.m_localPlayer == null || Time.time < nextFollow) return;
        nextFollow = Time.time + FollowEvery;
        if (Where(out var point)) Move(point);
    }
    // The server tells the asker where the flatbed is, or that it has none.
    public static void OnAsk(long sender, long flatbedKey)
    {
        if (!Network.IsServer) return;
        var found = Flatbed.Find(flatbedKey);
        RailPlugin.Log.LogInfo(found != null
            ? $"rail bed: {sender} respawns on the flatbed {found.m_uid} at {found.GetPosition()}"
            : $"rail bed: {sender} asked for a flatbed the server does not have");
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_bed_at", flatbedKey, found != null,
            found != null ? found.GetPosition() : Vector3.zero, found != null ? found.GetRotation() : Quaternion.identity);
    }
    public static void OnAt(long sender, long flatbedKey, bool found, Vector3 position, Quaternion rotation)
    {
        // Only the first answer from the server counts, and only for the flatbed this player still
        // sleeps on; a late or stale answer changes nothing.
        if (!Network.FromServer(sender, "bf_bed_at") || flatbedKey != key || answered) return;
        answered = true;
        if (found) Move(position + rotation * local);
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    static class Used
    {
        static void Postfix(Bed __instance)
        {
            var profile = Profile;
            var nview = __instance.m_nview;
            if (profile == null || nview == null || !nview.IsValid() || !profile.HaveCustomSpawnPoint()) return;
            var spot = __instance.GetSpawnPoint();
            var bedsZDO = nview.GetZDO();
            var carrier = Flatbed.Carrier(bedsZDO);
            // Only the spot the bed put in the profile.
            if (carrier == null || (profile.GetCustomSpawnPoint() - spot).sqrMagnitude > 0.01f) return;
            // The bed's place on the deck, in the flatbed's frame: the flatbed's own position and
            // rotation are set to zero and identity.
            var (point, turn) = Flatbed.Place(bedsZDO, Vector3.zero, Quaternion.identity);
            // The spawn spot is taken against the bed, then carried into the flatbed's frame.
            local = point + turn * __instance.transform.InverseTransformPoint(spot);
            if (key != Flatbed.KeyOf(carrier))
            {
                key = Flatbed.KeyOf(carrier);
                RailPlugin.Log.LogInfo($"rail bed: the spawn point is a bed on the flatbed {carrier.m_uid}, at {local} on its deck");
            }
            Save();
        }
    }

    // A spot set by anything else drops the bed.
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SetCustomSpawnPoint))]
    static class Set { static void Postfix() { if (!moving && key != 0) { key = 0; Save(); } } }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.ClearCustomSpawnPoint))]
    static class Cleared
    {
        static void Postfix()
        {
            if (key != 0)
            {
                RailPlugin.Log.LogInfo("rail bed: the game found no bed at the spawn point and dropped it");
                key = 0; Save();
            }
        }
    }

    // Before the game reads the spawn point: the server is asked where the flatbed is, and the
    // respawn waits for the answer a few seconds at most.
    [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
    static class Respawn
    {
        static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, ref bool __result)
        {
            var profile = __instance.m_playerProfile;
            // With no deck bed, or when the game uses the logout point instead, the game's own
            // search runs.
            if (key == 0 || profile == null || !profile.HaveCustomSpawnPoint() || (!__instance.m_respawnAfterDeath && profile.HaveLogoutPoint()) || ZRoutedRpc.instance == null) return true;
            if (!answered)
            {
                // The question is sent once per life; asked is set again when the player spawns.
                if (asked < 0) { asked = Time.time; ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_bed_ask", key); }
                // A false result makes the game try again later, which holds the respawn while the
                // answer is on its way.
                if (Time.time - asked < AskFor) { point = Vector3.zero; usedLogoutPoint = false; __result = false; return false; }
                // After the wait the spot last followed is used.
                answered = true;
                RailPlugin.Log.LogWarning($"rail bed: the server did not say where the flatbed of the bed is within {AskFor} s, the spawn point stays");
            }
            if (Where(out var where)) Move(where);
            return true;
        }
    }

    // The bed of this world is read when the local player spawns.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Spawned
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Load(__instance);
            // A new life asks the server again before its next respawn.
            asked = -1f; answered = false;
        }
    }
}
