using UnityEngine;

namespace Belvodex;

/// <summary>The train workshop piece: using it opens the workshop window on the vehicles around it.</summary>
public class TrainWorkshop : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>The workshop's name and the prompt to use it.</summary>
    public string GetHoverText() => GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    /// <summary>The workshop's name.</summary>
    public string GetHoverName() => Text.Get("piece_train_workshop");

    /// <summary>The hover text is drawn at the workshop itself.</summary>
    public float GetHoverOffset() => 0f;

    /// <summary>Opens the workshop window on the vehicles around it.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer) return false;
        WorkshopWindow.Open(transform.position);
        return true;
    }

    /// <summary>Items do nothing on the workshop.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
