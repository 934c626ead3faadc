/*
 * Lets a player look at a flatbed and couple it. Start caches the network view and calls GiveKey
 * at once and then every second. The hover text shows the deck's piece count and the maximum.
 */
using UnityEngine;

namespace Belvodex;

public class RailFlatbed : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView m_nview;

    /// <summary>
    /// 0 while the view is missing or not valid.
    /// </summary>
    public long DeckKey => m_nview != null && m_nview.IsValid() ? Flatbed.KeyOf(m_nview.GetZDO()) : 0;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("GiveKey", 0f, 1f);
    }

    private void GiveKey()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            Flatbed.GiveKey(m_nview.GetZDO());
        }
    }

    public string GetHoverText()
    {
        return Text.Get("piece_flatbed") + "\n" + Text.Get("hover_deck", ("count", Flatbed.Count(DeckKey)), ("max", Settings.MaxDeckPieces)) + "\n" + Text.Get("action_couple");
    }

    public string GetHoverName()
    {
        return Text.Get("piece_flatbed");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Coupling is toggled only by the alternate press, not by holding.
        if (hold || !alt)
        {
            return false;
        }

        return Coupling.Toggle(GetComponent<ZNetView>(), user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
