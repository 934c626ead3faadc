using UnityEngine;

namespace Belvodex;

// The wagon portal's interactable part, on the wagon's collider: hovering
// and using it go to the RailPortal above it.
public class RailPortalBody : MonoBehaviour, Hoverable, Interactable
{
    private RailPortal portal = null!;

    /// <summary>
    /// Null when no RailPortal sits above it; hovering then shows nothing and using it does
    /// nothing.
    /// </summary>
    private void Awake() => portal = GetComponentInParent<RailPortal>();

    public string GetHoverText() => portal == null ? "" : portal.BodyText();

    public string GetHoverName() => Text.Get("piece_portal");

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return portal != null && portal.Use(user, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
