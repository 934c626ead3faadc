using System.Collections.Generic;
using UnityEngine;
namespace Belvodex;
// The couplers at the ends of a car: each one turns and stretches toward the coupler of the car
// beside it.
public class RailCouplers : MonoBehaviour
{
    // The size of a coupler box in the model.
    static readonly Vector3 Box = new(0.2f, 0.2f, 0.45f);
    public Transform m_front, m_back;  // the couplers at the ends, by where they stand
    // A coupler for each coupler box of the model, at the end the box is on.
    public static void Add(GameObject root, Models.Model model, System.Func<Vector3, Transform> part)
    {
        RailCouplers pair = null;
        foreach (var box in model.boxes)
        {
            // Only boxes of the coupler size, to a tenth of a millimetre squared, are couplers.
            if ((box.size - Box).sqrMagnitude > 0.0001f) continue;
            // The sign of z tells the end: above zero is the front.
            var end = Mathf.Sign(box.center.z);
            // The coupler starts at the inner face of the box, half its length in from the center.
            var coupler = part(box.center - Vector3.forward * end * Box.z / 2);
            coupler.localRotation = Rest(end);
            RailCouplerGrip.Add(coupler, end);
            pair = pair ?? root.AddComponent<RailCouplers>();
            if (end > 0) pair.m_front = coupler; else pair.m_back = coupler;
        }
    }
    // The way a coupler of an end points by default.
    static Quaternion Rest(float end) => end > 0 ? Quaternion.identity : Quaternion.Euler(0, 180, 0);
    public static void Aim(List<Train.Body> bodies)
    {
        // The coupler of the car before that faces the next car, with the end it is on.
        var toward = (null as Transform, -1f);
        for (var i = 0; i < bodies.Count; i++)
        {
            var zdo = ZDOMan.instance.GetZDO(bodies[i].id);
            var view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            var pair = view != null ? view.GetComponent<RailCouplers>() : null;
            var flip = bodies[i].flipped;
            // A flipped car meets the car before it with its back coupler.
            var end = pair == null ? (null, 1f)
                : flip ? (pair.m_back, -1f) : (pair.m_front, 1f);
            if (toward.Item1 != null && end.Item1 != null)
            {
                var meet = (toward.Item1.position + end.Item1.position) / 2;
                Toward(toward.Item1, toward.Item2, meet);
                Toward(end.Item1, end.Item2, meet);
            }
            else { Straight(toward.Item1, toward.Item2); Straight(end.Item1, end.Item2); }
            // The coupler facing the next car is the other end of this one.
            toward = pair == null ? (null, -1f)
                : flip ? (pair.m_front, 1f) : (pair.m_back, -1f);
        }
        // No car next on that side: the last coupler is as the prefab draws it.
        Straight(toward.Item1, toward.Item2);
    }
    // No car beside this end: the coupler is as the prefab draws it.
    static void Straight(Transform coupler, float end)
    {
        if (coupler == null) return;
        coupler.localRotation = Rest(end);
        coupler.localScale = Vector3.one;
    }
    // Two cars that meet: each coupler points at the middle between the two and stretches to reach it.
    static void Toward(Transform coupler, float end, Vector3 meet)
    {
        var rest = Rest(end);
        var to = coupler.parent.InverseTransformPoint(meet) - coupler.localPosition;
        // The aim is taken in the coupler's rest frame, so a back coupler turned 180 degrees
        // points the right way.
        coupler.localRotation = rest * Quaternion.FromToRotation(Vector3.forward, Quaternion.Inverse(rest) * to.normalized);
        // The stretch is the distance over the box length: 0.45 m to the meeting point keeps scale
        // 1, 0.9 m doubles it.
        coupler.localScale = new Vector3(1, 1, to.magnitude / Box.z);
    }
}
