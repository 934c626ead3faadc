/*
 * Keeps tamed creatures, carts and dropped items on moving trains by putting each one back, every
 * frame, at the place it held in its ride's local space. Before must run before the trains move
 * and After after them: Before rescans every ScanEvery seconds, registering riders through Take,
 * drops riders that have become invalid and re-measures those moving on their own. After then
 * rebuilds each rider's world pose from its ride. The riders dictionary is the state shared by all
 * of these, and Reset empties it. Harmony patches report riders to other peers relative to their
 * ride and stop carried creatures from wandering off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    // The things that ride a train stay on it. Anything standing on a moving
    // loco or wagon is set down on it again after the train has moved, so it
    // moves with it: tamed creatures, carts and things that were dropped there
    // alike. A player on a flatbed is shown to others where it stands on the
    // deck.
    public static class Riders
    {
        /// <summary>
        /// One registered rider. Spot and turn are stored relative to the ride, so After can
        /// rebuild the world pose after the ride has moved.
        /// </summary>
        private sealed class Rider
        {
            /// <summary>
            /// The key in riders; for a cart this is the cart's main body, not the collider that
            /// was touched.
            /// </summary>
            public Rigidbody body;
            public ZNetView view;
            public Character character; // null for a dropped item or a cart
            public Vagon cart;
            /// <summary>
            /// The loco, wagon or deck transform under it; when it changes, Take replaces the whole
            /// record.
            /// </summary>
            public Transform ride;
            public Vector3 spot; // where it stands on its ride
            /// <summary>
            /// Rotation relative to the ride's rotation; After applies it only to riders without a
            /// character.
            /// </summary>
            public Quaternion turn;
            /// <summary>
            /// Stays zero for a rider registered while held, and is re-measured in Before only
            /// while it moves on its own.
            /// </summary>
            public Vector3 lead; // how far its body is ahead of its transform, set back afterwards
            /// <summary>
            /// Time.time of the last scan that found it; Scan compares it with KeepFor and Take
            /// uses it to skip duplicate colliders.
            /// </summary>
            public float seen;

            // A creature holds still when it stands on the ground and does not
            // walk; a cart when nobody pulls it, and an item always.
            public bool Held =>
                character != null ? character.IsOnGround() && character.GetMoveDir() == Vector3.zero : cart == null || !cart.IsAttached();
        }

        // Indexed by the body that is moved.
        private static readonly Dictionary<Rigidbody, Rider> riders = new Dictionary<Rigidbody, Rider>();
        /// <summary>
        /// Scratch list, so riders is never changed while it is being enumerated.
        /// </summary>
        private static readonly List<Rigidbody> gone = new List<Rigidbody>();
        /// <summary>
        /// Shared result buffer for the box sweeps; at most 256 colliders are seen per box.
        /// </summary>
        private static readonly Collider[] found = new Collider[256];
        /// <summary>
        /// Raycast buffer for RideOf, holding up to 16 hits.
        /// </summary>
        private static readonly RaycastHit[] under = new RaycastHit[16];
        private const float ScanEvery = 0.2f;
        // A rider that was not found again for this long is let go.
        private const float KeepFor = 0.5f;
        /// <summary>
        /// Half-extent sideways, so the box is 6 m wide.
        /// </summary>
        private const float Wide = 3f;
        /// <summary>
        /// Half-height, centred BoxMiddle above the part: the box spans 3.5 − 3.2 = 0.3 m to 3.5 +
        /// 3.2 = 6.7 m above the part's origin, along the part's up axis.
        /// </summary>
        private const float BoxHeight = 3.2f;
        private const float BoxMiddle = 3.5f;

        private static float nextScan;
        private static int things;
        private static int floors;

        // The layer masks are looked up once.
        private static void Masks()
        {
            // A zero mask stands for "not looked up yet".
            if (things != 0) return;
            things = LayerMask.GetMask("Default", "character", "character_net", "character_ghost", "character_noenv", "vehicle", "item");
            floors = LayerMask.GetMask("piece");
        }

        // Riders on moving trains are found with a physics sweep, and where
        // each one that moves itself stands on its ride is measured before the
        // train moves.
        public static void Before()
        {
            // Nothing is moved on a dedicated server or before the scene exists.
            if (ZNetScene.instance == null || ZNet.instance.IsDedicated()) return;
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + ScanEvery;
                Scan();
            }
            gone.Clear();
            foreach (KeyValuePair<Rigidbody, Rider> pair in riders)
            {
                Rider rider = pair.Value;
                // Only the owner moves a body, so a rider is dropped once its body or ride is
                // destroyed, its view is invalid or ownership has passed to another peer.
                if (pair.Key == null || rider.ride == null || !rider.view.IsValid() || !rider.view.IsOwner())
                {
                    gone.Add(pair.Key);
                    continue;
                }
                // A held rider keeps the spot it was given when registered; one that walks or is
                // pulled is re-measured, so its own step since the last After is kept.
                if (!rider.Held) Measure(rider);
            }
            foreach (Rigidbody body in gone)
            {
                Leave(body, "it is gone or another game owns it");
            }
        }

        /// <summary>
        /// Works in two passes. First every transform is placed on the ride's current pose, then,
        /// after physics is synced, each body is set from its transform.
        /// </summary>
        public static void After()
        {
            if (riders.Count == 0) return;
            foreach (Rider rider in riders.Values)
            {
                Transform pose = rider.body.transform;
                if (rider.character != null)
                {
                    // A creature keeps its own rotation.
                    pose.position = rider.ride.TransformPoint(rider.spot);
                }
                else
                {
                    // Example: if the ride has yawed 10° since it was measured, rotation * turn
                    // yaws the item by the same 10°.
                    pose.SetPositionAndRotation(rider.ride.TransformPoint(rider.spot), rider.ride.rotation * rider.turn);
                }
            }
            // Pushes the moved transforms into physics before the bodies are written, so the
            // second pass starts from the new places.
            Physics.SyncTransforms();
            foreach (Rider rider in riders.Values)
            {
                Transform pose = rider.body.transform;
                // Held is evaluated again here, from the creature's or cart's state at this
                // moment.
                if (rider.Held)
                {
                    // The body follows its transform and is stopped.
                    rider.body.position = pose.position;
                    rider.body.rotation = pose.rotation;
                    Still(rider);
                }
                else
                {
                    // One that moves itself keeps the step it made since it
                    // was measured.
                    rider.body.position = pose.position + rider.lead;
                }
            }
        }

        /// <summary>
        /// Clears every rider and forces a scan on the next Before.
        /// </summary>
        public static void Reset()
        {
            riders.Clear();
            nextScan = 0f;
        }

        // A held rider keeps no velocity of its own; a cart stops all its
        // bodies.
        private static void Still(Rider rider)
        {
            // A cart's whole chain of bodies is stopped; anything else has only its own body
            // stopped.
            Rigidbody[] bodies = rider.cart != null ? rider.cart.m_bodies : null;
            if (bodies == null)
            {
                rider.body.linearVelocity = Vector3.zero;
                rider.body.angularVelocity = Vector3.zero;
                return;
            }
            foreach (Rigidbody body in bodies)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Example: with an unrotated ride at x = 10 and the body at x = 12, spot.x is 2; once the
        /// ride reaches x = 15, After puts the body at x = 17.
        /// </summary>
        private static void Measure(Rider rider)
        {
            Transform pose = rider.body.transform;
            rider.spot = rider.ride.InverseTransformPoint(pose.position);
            rider.turn = Quaternion.Inverse(rider.ride.rotation) * pose.rotation;
            rider.lead = rider.body.position - pose.position;
        }

        private static void Scan()
        {
            Masks();
            foreach (ZDO loco in Train.Trains())
            {
                // A train whose stored speed is under 0.01 in magnitude is not swept at all, so
                // its riders expire after KeepFor.
                if (Mathf.Abs(loco.GetFloat("bf_speed", 0f)) < 0.01f) continue;
                // The box is centred on the part, so the longer of the front and back lengths sets
                // its half-length.
                Look(loco, Mathf.Max(Train.FrontOf(loco.GetPrefab()), Train.BackOf(loco.GetPrefab())));
                foreach (ZDOID id in Train.WagonIds(loco))
                {
                    ZDO wagon = ZDOMan.instance.GetZDO(id);
                    // A wagon whose ZDO is missing is skipped.
                    if (wagon != null) Look(wagon, Train.Half(id));
                }
            }
            // Those not found again for a while are let go and woken.
            gone.Clear();
            foreach (KeyValuePair<Rigidbody, Rider> pair in riders)
            {
                // With ScanEvery at 0.2 s: a rider last seen at t = 1.0 survives the scans at 1.2
                // and 1.4, then is dropped at 1.6, because 0.6 > 0.5.
                if (Time.time - pair.Value.seen > KeepFor) gone.Add(pair.Key);
            }
            foreach (Rigidbody body in gone)
            {
                // Woken so the physics engine simulates the body again at once.
                if (body != null) body.WakeUp();
                Leave(body, "its train stands or it is not on it");
            }
        }

        private static void Leave(Rigidbody body, string why)
        {
            riders.Remove(body);
            // A destroyed body has no name to log.
            RailPlugin.Log.LogInfo("rail: " + (body != null ? body.name : "a rider") + " no longer rides, " + why);
        }

        private static void Look(ZDO part, float half)
        {
            ZNetView view = ZNetScene.instance.FindInstance(part);
            // A part not instantiated on this peer has no view and is skipped.
            if (view == null) return;
            int count = Overlap(view.transform, half);
            for (int i = 0; i < count; i++) Take(found[i].attachedRigidbody);
        }

        // A box over the part, as long as the part.
        private static int Overlap(Transform at, float half)
        {
            // The length is padded by 0.5 m at each end, and the box turns with the part.
            return Physics.OverlapBoxNonAlloc(at.position + at.up * BoxMiddle, new Vector3(Wide, BoxHeight, half + 0.5f), found, at.rotation, things, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Players never ride; a creature must be alive and tamed.
        /// </summary>
        private static bool CanRide(Character character)
        {
            return !(character is Player) && !character.IsDead() && character.IsTamed();
        }

        // Whether anything that could ride stands on a train. A player does
        // not count.
        public static bool AnyOn(ZDOID locoId)
        {
            // The same sweep as Scan, run on demand: it ignores the train's speed and ownership,
            // registers nothing and stops at the first match.
            ZDO loco = ZDOMan.instance.GetZDO(locoId);
            if (loco == null || ZNetScene.instance == null) return false;
            // May be called before any scan has looked up the masks.
            Masks();
            if (AnyOn(loco, Mathf.Max(Train.FrontOf(loco.GetPrefab()), Train.BackOf(loco.GetPrefab())))) return true;
            foreach (ZDOID id in Train.WagonIds(loco))
            {
                ZDO wagon = ZDOMan.instance.GetZDO(id);
                if (wagon != null && AnyOn(wagon, Train.Half(id))) return true;
            }
            return false;
        }

        private static bool AnyOn(ZDO part, float half)
        {
            ZNetView view = ZNetScene.instance.FindInstance(part);
            if (view == null) return false;
            int count = Overlap(view.transform, half);
            for (int i = 0; i < count; i++)
            {
                Rigidbody body = found[i].attachedRigidbody;
                if (body == null || body.isKinematic) continue;
                Vagon cart = body.GetComponentInParent<Vagon>();
                Rigidbody moved = cart != null ? cart.m_body : body;
                Character character = cart == null ? moved.GetComponent<Character>() : null;
                // The same filter as Take: a character must be able to ride, and otherwise the
                // body must be a cart or a dropped item.
                if (!(character != null ? CanRide(character) : cart != null || moved.GetComponent<ItemDrop>() != null)) continue;
                // With no rider record passed, a character that is in the air does not count.
                if (RideOf(moved, character, null) != null) return true;
            }
            return false;
        }

        private static void Take(Rigidbody touched)
        {
            // A kinematic body is not pushed around by physics, so it is left alone.
            if (touched == null || touched.isKinematic) return;
            Vagon cart = touched.GetComponentInParent<Vagon>();
            // A cart is moved as its main body.
            Rigidbody body = cart != null ? cart.m_body : touched;
            // Already found in this scan through another collider.
            Rider rider;
            riders.TryGetValue(body, out rider);
            // Scan calls Take for every collider within a single frame, so an equal timestamp
            // means the body was already handled in this scan.
            if (rider != null && rider.seen == Time.time) return;
            Character character = cart == null ? body.GetComponent<Character>() : null;
            if (character == null && cart == null && body.GetComponent<ItemDrop>() == null) return; // not something that rides
            ZNetView view = body.GetComponent<ZNetView>();
            // Only tamed creatures ride.
            if (character != null && !CanRide(character)) return;
            if (view == null || !view.IsValid() || !view.IsOwner()) return; // another game owns it and moves it anyway
            // The existing record is passed so that a creature in the air keeps its ride.
            Transform ride = RideOf(body, character, rider);
            if (ride == null)
            {
                // A known rider with no train under it is released at once instead of waiting for
                // KeepFor; an unknown one is simply ignored.
                if (rider != null) Leave(body, character != null ? "it stands on " + (character.m_lastGroundCollider != null ? character.m_lastGroundCollider.name : "nothing") : "no train under it");
                return;
            }
            // A different vehicle counts as freshly mounted, so the spot is
            // measured from where it is standing rather than kept for where
            // it used to stand on another train.
            if (rider == null || rider.ride != ride)
            {
                rider = new Rider { body = body, view = view, character = character, cart = cart, ride = ride };
                Measure(rider);
                // A rider that is held starts with no lead, so After snaps its body onto its
                // transform.
                rider.lead = rider.Held ? Vector3.zero : rider.lead;
                riders[body] = rider;
                RailPlugin.Log.LogInfo("rail: " + body.name + " rides " + ride.name);
                // Others are sent where it stands on its ride.
                ZSyncTransform sync = body.GetComponent<ZSyncTransform>();
                // The same flag that Draws sets on receiving peers; nothing here ever clears it.
                if (sync != null) sync.m_characterParentSync = true;
            }
            // Refreshed on every find, which keeps the rider inside KeepFor.
            rider.seen = Time.time;
        }

        // What a body rides on: for a character the train under its feet,
        // kept while it is in the air; for anything else the nearest train
        // floor right under it.
        private static Transform RideOf(Rigidbody body, Character character, Rider rider)
        {
            if (character != null)
            {
                if (!character.IsOnGround())
                {
                    return rider != null ? rider.ride : null;
                }
                // On the ground, the last ground body decides; for a cart it resolves to the train
                // under that cart.
                return TrainUnder(character.m_lastGroundBody);
            }
            // The ray starts 1 m above the body and runs 3 m down, so piece-layer floors from 1 m
            // above to 2 m below it count.
            int hits = Physics.RaycastNonAlloc(body.position + Vector3.up, Vector3.down, under, 3f, floors, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            Transform ride = null;
            for (int i = 0; i < hits; i++)
            {
                // Hits that are not trains are passed over even when nearer, so a floor piece
                // lying on a wagon does not hide the wagon.
                if (under[i].distance >= nearest || !Carry.IsTrain(under[i].collider.attachedRigidbody)) continue;
                nearest = under[i].distance;
                ride = under[i].collider.attachedRigidbody.transform;
            }
            return ride;
        }

        // Standing on a cart counts as riding whatever train the cart is on.
        private static Transform TrainUnder(Rigidbody ground)
        {
            // Returns the ground body itself if it is a train; for a cart it returns the train
            // under the cart's main body; otherwise null.
            if (ground == null) return null;
            if (Carry.IsTrain(ground)) return ground.transform;
            Vagon cart = ground.GetComponentInParent<Vagon>();
            if (cart == null || cart.m_body == null) return null;
            // OnTrain can reach the raycast before any scan has set the floor mask.
            Masks();
            return RideOf(cart.m_body, null, null);
        }

        private static ZNetView ViewOf(Transform ride)
        {
            // A deck is sent relative to the network object that Flatbed.Find returns for its key,
            // since the deck itself is not used as a parent; any other ride uses its own view.
            FlatbedDeck deck = ride.GetComponent<FlatbedDeck>();
            if (deck == null) return ride.GetComponent<ZNetView>();
            ZDO loco = Flatbed.Find(deck.Key);
            return loco == null ? null : ZNetScene.instance.FindInstance(loco);
        }

        // A tamed creature on a train keeps still on it: a step over the floor
        // would carry it off it. Only one that is tamed is held, so a hostile
        // one is not stopped coming for the people riding it.
        private static bool OnTrain(BaseAI ai)
        {
            Character character = ai.m_character;
            // Every condition must hold, so a creature that is untamed, in the air, or standing on
            // anything other than a train or a cart on one is left to its own AI.
            return character != null && character.IsTamed() && character.IsOnGround() && TrainUnder(character.m_lastGroundBody) != null;
        }

        // Others are sent where a rider stands relative to what it rides, so
        // it moves with the train between updates: a player standing on a
        // flatbed deck, or any rider this keeps.
        [HarmonyPatch(typeof(ZSyncTransform), "GetRelativePosition")]
        private static class Syncs
        {
            /// <summary>
            /// Changes the game's answer only when a ride is found. Players count only while
            /// unattached and on the ground on a deck; other bodies only while this peer has them
            /// registered.
            /// </summary>
            private static void Postfix(ZSyncTransform __instance, ref bool __result, ref ZDOID parent, ref string attachJoint, ref Vector3 relativePos, ref Quaternion relativeRot, ref Vector3 relativeVel)
            {
                Transform ride = null;
                if (__instance.m_character is Player player)
                {
                    Rigidbody ground = player.m_lastGroundBody;
                    if (!player.IsAttached() && player.IsOnGround() && ground != null && ground.GetComponent<FlatbedDeck>() != null) ride = ground.transform;
                }
                else if (__instance.m_body != null && riders.TryGetValue(__instance.m_body, out Rider rider))
                {
                    ride = rider.ride;
                }
                ZNetView view = ride != null ? ViewOf(ride) : null;
                // Without a valid view the original outputs are left as the game computed them.
                if (view == null || !view.IsValid()) return;
                Transform at = __instance.transform;
                parent = view.GetZDO().m_uid;
                attachJoint = "";
                // Measured against the view's transform, which for a deck belongs to the object
                // Flatbed.Find returned, not to the deck.
                relativePos = view.transform.InverseTransformPoint(at.position);
                relativeRot = Quaternion.Inverse(view.transform.rotation) * at.rotation;
                // Zero because the parent already carries the motion; a true result makes the
                // parent-relative values the ones that are sent.
                relativeVel = Vector3.zero;
                __result = true;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        private static class Stays
        {
            /// <summary>
            /// A tamed creature standing on a train skips its idle wandering and is stopped.
            /// </summary>
            private static bool Prefix(BaseAI __instance)
            {
                if (!OnTrain(__instance)) return true;
                __instance.StopMoving();
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "Flee")]
        private static class NoFlight
        {
            /// <summary>
            /// Reports the flight as done without moving. Scare only sends untamed creatures
            /// fleeing, and OnTrain needs a tamed one, so the two never meet.
            /// </summary>
            private static bool Prefix(BaseAI __instance, ref bool __result)
            {
                if (!OnTrain(__instance)) return true;
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }

        // A rider does not walk anywhere while it is carried.
        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        private static class NoWalk
        {
            private static bool Prefix(BaseAI __instance, ref bool __result)
            {
                Character character = __instance.m_character;
                // Only bodies this peer has registered, which means only those it owns.
                if (character == null || character.m_body == null || !riders.ContainsKey(character.m_body)) return true;
                __instance.StopMoving();
                __result = true;
                // Reported as arrived, so callers do not keep trying to walk.
                return false;
            }
        }

        // One that is sent relative to a parent is drawn relative to it too.
        [HarmonyPatch(typeof(ZSyncTransform), "SyncPosition")]
        private static class Draws
        {
            private static void Prefix(ZSyncTransform __instance, ZDO zdo)
            {
                // Once the flag is set, later calls return here at once.
                if (__instance.m_characterParentSync) return;
                // On a receiving peer, a ZDO that has a sync-transform connection is drawn
                // relative to that connection from then on.
                if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone()) __instance.m_characterParentSync = true;
            }
        }
    }
}
