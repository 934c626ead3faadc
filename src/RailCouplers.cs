/*
 * Finds the coupler-sized boxes in a wagon model, turns each into a pivoting bar with a grip
 * collider, and records the front and back bars on the wagon root. Aim then takes a train's bodies
 * in order. For each neighbouring pair it turns and stretches the trailing bar of one and the
 * leading bar of the next toward the midpoint between them, and leaves unpaired bars at rest. The
 * grip turns an interaction into a Coupling.Toggle call, with a wagon id chosen by which end was
 * grabbed and by whether the wagon is a locomotive, a handcart or a pulled wagon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ItemDrop;

namespace Belvodex;

// Each wagon end gets a coupler bar; couplers of neighbouring wagons are aimed at each other so they meet in the gap.
public class RailCouplers : MonoBehaviour
{
    public Transform m_front;
    public Transform m_back;

    /// <summary>
    /// The bar's size at scale 1; its z length is also the unit Toward divides by when stretching a
    /// bar.
    /// </summary>
    private static readonly Vector3 Box = new(0.2f, 0.2f, 0.45f);

    public static void Add(GameObject root, Models.Model model, Func<Vector3, Transform> part)
    {
        RailCouplers couplers = null;
        foreach (Models.Box box in model.boxes)
        {
            // Only boxes of the coupler's size are couplers.
            if ((box.size - Box).sqrMagnitude > 0.0001f)
            {
                continue;
            }
            // Mathf.Sign gives 1 for zero, so a box centred at z 0 counts as a front coupler.
            float side = Mathf.Sign(box.center.z);
            // Pivots the bar at its inner end: a front box centred at z 2 gets its pivot at z
            // 1.775, so the bar grows outward from there.
            Transform coupler = part(box.center - Vector3.forward * side * Box.z / 2);
            coupler.localRotation = Rest(side);
            RailCouplerGrip.Add(coupler, side);
            // The component is added only once a coupler box turns up; a second box on the same
            // side replaces the first.
            couplers ??= root.AddComponent<RailCouplers>();
            if (side > 0)
            {
                couplers.m_front = coupler;
            }
            else
            {
                couplers.m_back = coupler;
            }
        }
    }

    /// <summary>
    /// Back bars are turned 180° so their local forward also points away from the wagon, like the
    /// front bars.
    /// </summary>
    private static Quaternion Rest(float end) => end > 0 ? Quaternion.identity : Quaternion.Euler(0, 180, 0);

    // At each joint the couplers aim at each other and meet halfway; a coupler with no neighbour rests straight.
    public static void Aim(List<Train.Body> bodies)
    {
        (Transform coupler, float end) meeting = (null, -1.0f); // No wagon waits to meet the first one's end.
        for (int i = 0; i < bodies.Count; i++)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(bodies[i].id);
            ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            RailCouplers couplers = view != null ? view.GetComponent<RailCouplers>() : null;
            bool flipped = bodies[i].flipped;
            (Transform coupler, float end) next = couplers == null ? (null, 1.0f) : flipped ? (couplers.m_back, -1.0f) : (couplers.m_front, 1.0f);
            if (meeting.coupler != null && next.coupler != null)
            {
                Vector3 gap = (meeting.coupler.position + next.coupler.position) / 2.0f;
                Toward(meeting.coupler, meeting.end, gap);
                Toward(next.coupler, next.end, gap);
            }
            else
            {
                Straight(meeting.coupler, meeting.end);
                Straight(next.coupler, next.end);
            }
            // Hands this wagon's trailing bar to the next pass; a wagon with no live instance here
            // leaves nothing to meet.
            meeting = couplers == null ? (null, -1.0f) : flipped ? (couplers.m_front, 1.0f) : (couplers.m_back, -1.0f);
        }
        Straight(meeting.coupler, meeting.end); // And the last wagon has no neighbour on its end.
    }

    private static void Straight(Transform coupler, float end)
    {
        if (coupler == null)
        {
            return;
        }
        coupler.localRotation = Rest(end);
        coupler.localScale = Vector3.one;
    }

    // Turns the coupler from its rest pose toward the meeting point and stretches it to reach it.
    private static void Toward(Transform coupler, float end, Vector3 meet)
    {
        Quaternion rest = Rest(end);
        // Offset from the pivot to the meeting point, both in the parent's space so the result can
        // be set as local rotation.
        Vector3 to = coupler.parent.InverseTransformPoint(meet) - coupler.localPosition;
        coupler.localRotation = rest * Quaternion.FromToRotation(Vector3.forward, Quaternion.Inverse(rest) * to.normalized);
        // Stretches only along the bar: a pivot 0.3 from the midpoint gives z scale 0.3 / 0.45 ≈
        // 0.67.
        coupler.localScale = new Vector3(1, 1, to.magnitude / Box.z);
    }
}

// Interact with a coupler to couple or uncouple the wagons either side of it.
public class RailCouplerGrip : MonoBehaviour, Hoverable, Interactable
{
    private static readonly Vector3 Size = new(0.4f, 0.4f, 0.55f);

    public float m_end;

    public static void Add(Transform coupler, float end)
    {
        GameObject grip = new(end > 0 ? "coupler_grip_front" : "coupler_grip_back")
        {
            layer = LayerMask.NameToLayer("piece_nonsolid")
        };
        grip.transform.SetParent(coupler, false);
        // Centres the grip half its length ahead of the pivot; as a child of the bar it turns and
        // stretches with it.
        grip.transform.localPosition = Vector3.forward * Size.z / 2;
        grip.AddComponent<BoxCollider>().size = Size;
        grip.AddComponent<RailCouplerGrip>().m_end = end;
    }

    // The wagon on the other side of this coupler. A handcart has none, and a locomotive's front coupler is always open.
    private ZDOID Wagon()
    {
        ZNetView view = GetComponentInParent<ZNetView>();
        if (view == null || !view.IsValid() || GetComponentInParent<RailHandcart>() != null)
        {
            return ZDOID.None;
        }

        ZDO zdo = view.GetZDO();
        IReadOnlyList<ZDOID> ids;
        int into;
        if (GetComponentInParent<RailLocomotive>() != null)
        {
            // A locomotive hands over the first wagon it pulls from its back end, and nothing when
            // it pulls none.
            ids = Train.WagonIds(zdo);
            into = 0;
            if (m_end > 0)
            {
                return ZDOID.None;
            }
        }
        else
        {
            ZDO train = Train.Pulling(zdo.m_uid);
            // The coupler's end is read in the train's direction, so a flipped wagon's back end
            // counts as its front.
            float front = train != null && Train.Flipped(train, zdo.m_uid) ? -m_end : m_end;
            if (train == null || front > 0)
            {
                // A wagon not pulled by any train, or the train-facing end of a pulled one, hands
                // over its own id.
                return zdo.m_uid;
            }
            ids = Train.WagonIds(train);
            // The back end hands over the wagon listed after this one: at index 2 that is ids[3],
            // and the last wagon gets none.
            into = Enumerable.ToList(ids).IndexOf(zdo.m_uid) + 1;
        }
        return into >= ids.Count ? ZDOID.None : ids[into];
    }

    public string GetHoverText()
    {
        return Wagon().IsNone() ? "" : Text.Get("action_couple_use");
    }

    public string GetHoverName() { return ""; }
    public float GetHoverOffset() { return 0; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDOID source = Wagon();
        ZNetView hitch = GetComponentInParent<ZNetView>();
        Vector3 at = hitch != null ? hitch.transform.position : transform.position;
        // Acts on a press only, never on hold, and only when Wagon found an id.
        return !hold && !source.IsNone() && Coupling.Toggle(source, at, user);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }
}
