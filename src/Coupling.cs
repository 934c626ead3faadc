/*
 * Turns a use on a wagon into a couple or uncouple request sent to the owner of the train's
 * network object. Toggle asks which train pulls the wagon. If one does and it is not rolling, the
 * wagon is uncoupled; otherwise Couple looks for a train whose rear slot is within Reach of the
 * wagon. Slot finds that rear slot by walking the track back from the train's last body. Two
 * Harmony patches route the alternate use of a container that carries a RailBody into Toggle, and
 * add the couple hint to its hover text.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    /// <summary>Couples a wagon to the train it stands behind, or uncouples it and the wagons after it.</summary>
    public static class Coupling
    {
        /// <summary>
        /// The distance in metres between the wagon and a train's rear slot must be below this for
        /// coupling.
        /// </summary>
        public const float Reach = 2.5f;

        public static bool Toggle(ZNetView view, Humanoid user)
        {
            if (view == null || !view.IsValid())
                return false;
            return Toggle(view.GetZDO().m_uid, view.transform.position, user);
        }

        public static bool Toggle(ZDOID wagon, Vector3 here, Humanoid user)
        {
            ZDO train = Train.Pulling(wagon);
            if (train != null)
            {
                if (Train.Rolling(train))
                {
                    user.Message(MessageHud.MessageType.Center, Text.Get("msg_uncouple_moving"), 0, null, false);
                    return true;
                }
                List<ZDOID> wagons = Train.WagonIds(train).ToList();
                // Counts the wagons from this one to the end of the list. For example, five wagons
                // with this one at index 2 gives 3, so the message for many is shown.
                int count = wagons.Count - wagons.IndexOf(wagon);
                Network.ToOwner(train.m_uid, "bf_uncouple", new object[] { train.m_uid, wagon, 0 });
                user.Message(MessageHud.MessageType.Center,
                    count > 1 ? Text.Get("msg_uncoupled_many", ("count", count)) : Text.Get("msg_uncoupled"),
                    0, null, false);
                return true;
            }

            string refusal = Couple(wagon, here);
            user.Message(MessageHud.MessageType.Center, refusal ?? Text.Get("msg_coupled"), 0, null, false);
            return true;
        }

        /// <summary>Couples the wagon to the train whose end is within reach; null on success, else the reason.</summary>
        public static string Couple(ZDOID wagon, Vector3 here)
        {
            // Holds the smallest distance seen beyond reach, so a refusal can say how far the
            // nearest slot was. It stays at MaxValue when no train had a slot, which gives the
            // "behind" message instead.
            float nearest = float.MaxValue;
            foreach (ZDO train in Train.Trains())
            {
                if (Handcart.Is(train) || !Slot(train, out TrackCursor slot, Train.Half(wagon)))
                    continue;
                float distance = Vector3.Distance(slot.Position, here);
                if (distance >= Reach)
                {
                    nearest = Mathf.Min(nearest, distance);
                    continue;
                }
                // The first train found in reach decides: a full train refuses at once, and the
                // loop does not try another.
                if (Train.WagonIds(train).Count >= Upgrades.MaxWagons(train))
                    return Text.Get("msg_wagons_most", ("max", Upgrades.MaxWagons(train)));
                Network.ToOwner(train.m_uid, "bf_couple", new object[] { train.m_uid, wagon, true, 0 });
                return null;
            }
            if (!(nearest < float.MaxValue))
                return Text.Get("msg_couple_behind");
            return Text.Get("msg_couple_far", ("meters", nearest.ToString("0.0")));
        }

        /// <summary>The place behind the last body of the train where a wagon of the given half length couples.</summary>
        public static bool Slot(ZDO loco, out TrackCursor slot, float half = 2.05f)
        {
            LineQueue rest;
            slot = default;
            if (!Train.Load(loco, out TrackCursor head))
                return false;
            List<Train.Body> bodies = Train.Layout(loco, head, Saved.Lines(loco, "bf_trail"), null, out rest);
            TrackCursor next = bodies[bodies.Count - 1].cursor;
            // The distance back from the last body's cursor is that body's half length, or 3.2
            // when only one body is laid out, plus the coupling wagon's half, so the two ends
            // meet. For example, 3.2 + 2.05 = 5.25 with the default half.
            float back = (bodies.Count == 1 ? 3.2f : Train.Half(bodies[bodies.Count - 1].id)) + half;
            // The callback lets the backward walk draw more track from what the layout left in
            // rest.
            next.Walk(-back, (List<Step> steps, bool backward) => Train.FromTrail(steps, ref rest, next.Forward, 0), null);
            slot = next;
            return true;
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        private static class CoupleOnAlt
        {
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Only the alternate, non-held use on a rail body is taken. Returning false skips
                // the container's own interact, and __result carries Toggle's answer.
                if (!alt || hold || __instance.GetComponent<RailBody>() == null)
                    return true;
                __result = Coupling.Toggle(__instance.GetComponent<ZNetView>(), character);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class CoupleHover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (__instance.GetComponent<RailBody>() != null)
                    __result = __result + "\n" + Text.Get("action_couple");
            }
        }
    }
}
