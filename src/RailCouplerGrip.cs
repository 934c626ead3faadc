/*
 * Places a small box collider on each end of a coupler; hovering shows the couple prompt only when
 * that end resolves to a car, and interacting passes that car and the piece's position to
 * Coupling.Toggle. Wagon() works out which car that is. A handcart never resolves, and a
 * locomotive's back end gives its first wagon. A pulled wagon's ends swap when the train has it
 * flipped. Its front end, or any end of an unpulled wagon, gives the wagon itself.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// The grab you push to couple, on each end of a coupler bumper.
/// </summary>
public class RailCouplerGrip : MonoBehaviour, Hoverable, Interactable
{
    private static readonly Vector3 Size = new(0.4f, 0.4f, 0.55f);
    public float m_end;

    public static void Add(Transform coupler, float end)
    {
        var grip = new GameObject(end > 0 ? "coupler_grip_front" : "coupler_grip_back")
        { layer = LayerMask.NameToLayer("piece_nonsolid") };
        grip.transform.SetParent(coupler, false);
        // Shifts the box forward by half its depth, so its back face sits at the coupler's origin.
        grip.transform.localPosition = Vector3.forward * Size.z / 2f;
        grip.AddComponent<BoxCollider>().size = Size;
        grip.AddComponent<RailCouplerGrip>().m_end = end;
    }

    private ZDOID Wagon()
    {
        var view = GetComponentInParent<ZNetView>();
        if (view == null || !view.IsValid() || GetComponentInParent<RailHandcart>() != null) return ZDOID.None;
        var zdo = view.GetZDO();
        IReadOnlyList<ZDOID> cars;
        int i;
        if (GetComponentInParent<RailLocomotive>() != null)
        {
            cars = Train.WagonIds(zdo);
            i = 0;
            if (m_end > 0) return ZDOID.None; // the engine's own front is not a coupler
        }
        else
        {
            var loco = Train.Pulling(zdo.m_uid);
            var end = loco != null && Train.Flipped(loco, zdo.m_uid) ? -m_end : m_end;
            if (loco == null || end > 0) return zdo.m_uid;
            cars = Train.WagonIds(loco);
            // At the back of a pulled wagon this picks the car after it: a wagon at index 2 of
            // four gives index 3, and the last wagon gives None.
            i = cars.ToList().IndexOf(zdo.m_uid) + 1;
        }
        return i < cars.Count ? cars[i] : ZDOID.None;
    }

    public string GetHoverText() => Wagon().IsNone() ? "" : Text.Get("action_couple_use");

    public string GetHoverName() => "";

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var wagon = Wagon();
        var piece = GetComponentInParent<ZNetView>();
        var at = piece != null ? piece.transform.position : transform.position;
        return !hold && !wagon.IsNone() && Coupling.Toggle(wagon, at, user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
