/*
 * Warns players once when a locomotive's coal crosses the low mark, and shows her coal as hover
 * text while the local player sits on a rail seat. Burned is called after each shovel and calls
 * Warn only on the fire that takes the coal to or below the mark. Warn blows the horn and sends a
 * routed call carrying the text and her position. OnLow, on each receiver, shows the text only to
 * a local player within horn reach. Meters turns coal into a distance by the burn rate of the
 * moment.
 */
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// <summary>A warning, once, when the coal of a train gets low.</summary>
///
/// <remarks>The warning goes to every player within the reach of the horn.</remarks>
public static class LowCoal
{
  /// <summary>The low coal percentage used when none is set.</summary>
  public const int DefaultPercent = 10;

  /// <summary>The locomotive has burned another shovel. After the fire, <paramref name="loco"/> holds <paramref name="after"/>.</summary>
  public static void Burned(ZDO loco, int before, int after, bool sent)
  {
    // With free coal there is nothing to run low.
    if (Settings.FreeCoal)
      return;
    // The mark is a share of her most coal, rounded down. With 10 percent and 95 most coal it is
    // floor(9.5) = 9.
    int num = Mathf.FloorToInt(Settings.LowCoalPercent / 100f * (float) Upgrades.MaxCoal(loco));
    // Only the crossing warns: before above the mark and after at or below it. With a mark of 9, a
    // fire from 10 to 9 warns, but one from 9 to 8 does not. An empty tender (after 0) gets no
    // warning here.
    if (before <= num || after > num || after <= 0)
      return;
    LowCoal.Warn(loco, after, sent);
  }

  /// <summary>How far the coal still in her goes, counted as she runs now.</summary>
  public static int Meters(ZDO loco, int coal, bool sent) => Mathf.RoundToInt((float) coal * Train.MetersPerCoal / Heavy.BurnRate(loco, sent));

  private static void Warn(ZDO loco, int coal, bool sent)
  {
    string text = Text.Pack("msg_coal_low", ("train", (object) TrainName.Packed(loco)), ("coal", (object) coal), ("fuel", (object) Fuel.Name), ("meters", (object) LowCoal.Meters(loco, coal, sent)));
    Horn.Blow(loco.m_uid, string.Format("its coal is low, {0} left", (object) coal), "lowcoal");
    RailPlugin.Log.LogInfo((object) string.Format("rail coal: the train {0} has {1} left, it warns the players within {2:0} m", (object) loco.m_uid, (object) coal, (object) Settings.HornReach));
    // The position goes with the call so each receiver measures its own distance in OnLow.
    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "bf_coal_low", (object) text, (object) loco.GetPosition());
  }

  public static void OnLow(long sender, string text, Vector3 at)
  {
    Player localPlayer = Player.m_localPlayer;
    // Texts that Text.IsRail rejects are dropped. So is any player farther than the horn reach
    // from where she stood when she warned.
    if ((Object) localPlayer == (Object) null || !Text.IsRail(text) || (double) Vector3.Distance(localPlayer.transform.position, at) > (double) Settings.HornReach)
      return;
    ((Character) localPlayer).Message(MessageHud.MessageType.TopLeft, Text.Show(text), 0, (Sprite) null, false);
  }

  /// <summary>The coal of the train, shown as the hovering text while the player sits on its seat and nothing else is hovered.</summary>
  [HarmonyPatch(typeof (Hud), "UpdateCrosshair")]
  private static class OnTheBench
  {
    private static void Postfix(Hud __instance, Player player)
    {
      RailSeat doodadController;
      // Writes only into an empty hover text with no rail window open, so it never covers the name
      // of a hovered object.
      if (Settings.FreeCoal || (Object) __instance.m_hoverName == (Object) null || __instance.m_hoverName.text.Length > 0 || (Object) player != (Object) Player.m_localPlayer || (object) (doodadController = player.m_doodadController as RailSeat) == null || StationMenu.IsOpen || FeedbackWindow.IsOpen || DebugMenu.IsOpen)
        return;
      ZDO zdo = ZDOMan.instance?.GetZDO(doodadController.Loco);
      if (zdo == null)
        return;
      int num = zdo.GetInt("bf_coal", 0);
      // The burn rate is counted as sent while she moves with no driver.
      bool flag = zdo.GetBool("bf_moving", false) && zdo.GetLong("bf_driver", 0L) == 0L;
      __instance.m_hoverName.text = Text.Get("seat_coal", ("fuel", (object) Fuel.Name), ("coal", (object) num), ("most", (object) Upgrades.MaxCoal(zdo)), ("meters", (object) LowCoal.Meters(zdo, num, flag)));
    }
  }
}
