/*
 * Fuel works out which item the locomotives burn and RailFireDoor lets a player feed it into the
 * firebox. Fuel.Prefab looks up the item named in the settings and falls back to the Coal prefab,
 * and Fuel.Name turns that prefab into its display name. Interact and UseItem both go through
 * AddCoal. AddCoal reads the stored bf_coal count against Upgrades.MaxCoal to find the room left,
 * then sends the change to the locomotive's owner. The static paid flag is shared by every fire
 * door.
 */
using UnityEngine;

namespace Belvodex;

public static class Fuel
{
  /// <summary>
  /// the setting name last warned about, so the log gets one warning per missing name instead of
  /// one on every read, and changing the setting to another missing name warns again
  /// </summary>
  private static string? warned;

  // the fuel named in the settings, and the coal the game always has when there is no such item
  public static GameObject? Prefab
  {
    get
    {
      ObjectDB db = ObjectDB.instance;
      // while ObjectDB is not up this stays null and neither the fallback nor the warning runs
      GameObject prefab = db != null ? db.GetItemPrefab(Settings.Fuel) : null;
      // a prefab that exists but has no ItemDrop counts as missing too
      if (db != null && (prefab == null || prefab.GetComponent<ItemDrop>() == null))
      {
        if (warned != Settings.Fuel)
        {
          warned = Settings.Fuel;
          RailPlugin.Log.LogWarning($"rail fuel: the game has no item {Settings.Fuel}, locomotives burn coal");
        }
        prefab = db.GetItemPrefab("Coal");
      }
      return prefab;
    }
  }

  public static string Name
  {
    get
    {
      GameObject? prefab = Prefab;
      ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null)
        return "$item_coal";
      return drop.m_itemData.m_shared.m_name;
    }
  }
}

public class RailFireDoor : MonoBehaviour, Hoverable, Interactable
{
  /// <summary>
  /// the shortest time, in seconds, between two fuel loads while the use key is held
  /// </summary>
  private const float Repeat = 0.2f;

  private RailLocomotive? m_loco;
  private ZNetView? m_nview;
  private float m_lastUse;
  private static bool paid;

  private void Awake()
  {
    m_loco = GetComponentInParent<RailLocomotive>();
    m_nview = GetComponentInParent<ZNetView>();
  }

  public string GetHoverText()
  {
    if (m_nview == null || !m_nview.IsValid())
      return "";
    return Text.Get("fire_door") + "\n"
        + Text.Get("hover_coal", ("fuel", Fuel.Name), ("coal", m_nview.GetZDO().GetInt("bf_coal")), ("most", Upgrades.MaxCoal(m_nview.GetZDO()))) + "\n"
        + Text.Get("action_add_coal", ("fuel", Fuel.Name));
  }

  public string GetHoverName()
  {
    return Text.Get("fire_door");
  }

  public float GetHoverOffset()
  {
    return 0f;
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    // held presses are throttled, e.g. last use at 0.9s and a hold at 1.0s gives 0.1 < 0.2, so it
    // is refused
    if (m_loco == null || m_nview == null || !m_nview.IsValid() || (hold && Time.time - m_lastUse < Repeat))
      return false;
    m_lastUse = Time.time;
    if (!RailPlugin.InSync)
    {
      Network.TellWaiting(user);
      // true so the press counts as handled, even though no fuel goes in
      return true;
    }
    return AddCoal(user);
  }

  // the item, once it is here, if it is the fuel the server settled on
  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    GameObject? fuel = Fuel.Prefab;
    // items are matched to the fuel by prefab name, so any other item is turned away
    if (item?.m_dropPrefab == null || fuel == null || item.m_dropPrefab.name != fuel.name)
      return false;
    return AddCoal(user);
  }

  public static void Paid(bool on)
  {
    paid = on;
  }

  public static bool FreeCoal
  {
    get
    {
      // with no craft cost or no build cost in the world the fuel is free, unless Paid(true)
      // switched that off for all doors
      return !paid && (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
    }
  }

  // carries items off the client, and the server has the final word on whether the bunker is full
  private bool AddCoal(Humanoid user)
  {
    Inventory inventory = user.GetInventory();
    ZDOID id = m_loco!.Id;
    // e.g. a bunker that holds 50 with 48 in it leaves room 2, and a full or overfull bunker stops
    // here
    int room = Upgrades.MaxCoal(m_nview!.GetZDO()) - m_nview.GetZDO().GetInt("bf_coal");
    if (room <= 0)
    {
      user.Message(MessageHud.MessageType.Center, Text.Get("msg_locomotive_full"));
      return false;
    }
    if (FreeCoal)
    {
      // free fuel fills the whole room in one go, so with room 2 the player is told 2 were added
      Network.ToOwner(id, "bf_coal", id, room, 0, ZDOMan.GetSessionID(), 0);
      Pieces.CoalAdded?.Create(transform.position, transform.rotation, null, 1f, -1, default);
      user.Message(MessageHud.MessageType.Center, Text.Get("msg_coal_added_some", ("amount", room), ("fuel", Fuel.Name)));
      return true;
    }
    string name = Fuel.Name;
    if (!inventory.HaveItem(name))
    {
      user.Message(MessageHud.MessageType.Center, Text.Get("msg_no_coal", ("fuel", name)));
      return false;
    }
    // the paid path takes one item from the inventory and asks for one unit per press
    inventory.RemoveItem(name, 1);
    Network.ToOwner(id, "bf_coal", id, 1, 1, ZDOMan.GetSessionID(), 0);
    Pieces.CoalAdded?.Create(transform.position, transform.rotation, null, 1f, -1, default);
    user.Message(MessageHud.MessageType.Center, Text.Get("msg_coal_added", ("fuel", name)));
    return true;
  }
}
