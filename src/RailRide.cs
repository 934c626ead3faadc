/*
 * RailRide is a seat. Using it attaches the player to m_attach with the chair attach animation and
 * the same offset that chairs use.
 */
using UnityEngine;

namespace Belvodex;

public class RailRide : MonoBehaviour, Hoverable, Interactable
{
  public Transform m_attach = null!;

  public string GetHoverText()
  {
    return Text.Get("action_sit");
  }

  public string GetHoverName()
  {
    return Text.Get("seat");
  }

  public float GetHoverOffset()
  {
    return 0f;
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    // only a player can sit, never on a held press, and not while already attached
    if (user is not Player player || hold || player == null || player.IsAttached())
      return false;
    // same attach the chairs use
    player.AttachStart(m_attach, null, false, false, true, "attach_chair", new Vector3(0, 0.5f, 0));
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    return false;
  }
}
