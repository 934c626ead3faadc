using HarmonyLib;
using UnityEngine;

namespace Belvodex;

// The engine falling below the coal percent of its tank says so, a horn and a message for the players nearby.
// The percent is the player's (Settings.LowCoalPercent), the line is that share of the tank (Upgrades.MaxCoal).
// It is said once, when the coal falls through the line, not while it sits under it.
public static class LowCoal
{
    public const int DefaultPercent = 10;

    public static void Burned(ZDO loco, int before, int after, bool sent)
    {
        if (Settings.FreeCoal) return;
        // The line is floored: 10 percent of a 95 tank is 9.
        var line = Mathf.FloorToInt(Settings.LowCoalPercent / 100f * Upgrades.MaxCoal(loco));
        // Only the step across the line warns. A step straight to empty does not, and a line of 0
        // never warns.
        if (before > line && after <= line && after > 0) Warn(loco, after, sent);
    }

    // the metres that much coal lasts at the train's burn rate
    public static int Meters(ZDO loco, int coal, bool sent)
    {
        // With 20 coal, 50 metres a coal and a burn rate of 2, that is 500 metres.
        return Mathf.RoundToInt(coal * Train.MetersPerCoal / Heavy.BurnRate(loco, sent));
    }

    static void Warn(ZDO loco, int coal, bool sent)
    {
        var packed = Text.Pack("msg_coal_low", ("train", TrainName.Packed(loco)), ("coal", coal),
            ("fuel", Fuel.Name), ("meters", Meters(loco, coal, sent)));
        Horn.Blow(loco.m_uid, "its coal is low, " + coal + " left", null);
        RailPlugin.Log.LogInfo("rail coal: the train " + loco.m_uid + " has " + coal + " left, it warns the players "
            + "within " + Settings.HornReach.ToString("0") + " m");
        // This goes to every peer, and each one checks its own distance in OnLow.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0, "bf_coal_low", packed, loco.GetPosition());
    }

    // the warning shows to the players within the horn's reach
    public static void OnLow(long sender, string text, Vector3 at)
    {
        var player = Player.m_localPlayer;
        if (player == null || !Text.IsRail(text) || Vector3.Distance(player.transform.position, at) > Settings.HornReach) return;
        player.Message(MessageHud.MessageType.TopLeft, Text.Show(text));
    }

    // the hover in the seat: the coal, the tank and the metres it lasts
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    static class OnTheBench
    {
        static void Postfix(Hud __instance, Player player)
        {
            if (Settings.FreeCoal || __instance.m_hoverName == null) return;
            // It only fills an empty hover, and only for the local player.
            if (__instance.m_hoverName.text.Length > 0 || player != Player.m_localPlayer) return;
            if (!(player.m_doodadController is RailSeat seat) || StationMenu.IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen) return;
            var zdo = ZDOMan.instance?.GetZDO(seat.Loco);
            if (zdo == null) return;
            var coal = zdo.GetInt("bf_coal", 0);
            // A moving train without a driver counts as sent, the same flag Meters passes to the
            // burn rate.
            var sent = zdo.GetBool("bf_moving", false) && zdo.GetLong("bf_driver", 0) == 0;
            __instance.m_hoverName.text = Text.Get("seat_coal", ("fuel", Fuel.Name), ("coal", coal),
                ("most", Upgrades.MaxCoal(zdo)), ("meters", Meters(zdo, coal, sent)));
        }
    }
}
