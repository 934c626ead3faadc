using UnityEngine;

namespace Belvodex;

// The train workshop piece: using it opens the workshop window on the vehicles around it
public class TrainWorkshop : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText() => GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => Text.Get("piece_train_workshop");

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer) return false;
        WorkshopWindow.Open(transform.position);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
