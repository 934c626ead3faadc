using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Splatform;

namespace Belvodex
{
	// Carries tame creatures, carts and dropped items along with a moving train.
	public static class Riders
	{
		private const float ScanEvery = 0.2f;
		private const float KeepFor = 0.5f;
		private const float Wide = 3f, BoxHeight = 3.2f, BoxMiddle = 3.5f;

		// Before physics: scans the trains now and then, drops riders that are gone and measures the ones that move.
		public static void Before()
		{
			// Riders are not handled on a dedicated server.
			if (ZNetScene.instance == null || ZNet.instance.IsDedicated()) { return; }
			if (Time.time >= nextScan)
			{
				nextScan = Time.time + ScanEvery;
				Scan();
			}

			gone.Clear();
			foreach (KeyValuePair<Rigidbody, Rider> pair in riders)
			{
				Rider rider = pair.Value;
				// A rider owned by another game is dropped, because only the owner moves its body.
				if (pair.Key == null || rider.ride == null || !rider.view.IsValid() || !rider.view.IsOwner())
				{
					gone.Add(pair.Key);
				}
				else if (!rider.Held)
				{
					Measure(rider);
				}
			}

			foreach (Rigidbody body in gone)
			{
				Leave(body, "it is gone or another game owns it");
			}
		}

		// After the train has moved: puts every rider back on its spot, and holds still the ones that do not move.
		public static void After()
		{
			if (riders.Count == 0) { return; }
			foreach (Rider rider in riders.Values)
			{
				Transform at = rider.body.transform;
				if (rider.character != null)
				{
					// Characters are moved but keep their own facing.
					at.position = rider.ride.TransformPoint(rider.spot);
				}
				else
				{
					at.SetPositionAndRotation(rider.ride.TransformPoint(rider.spot), rider.ride.rotation * rider.turn);
				}
			}

			// The transforms must be synced before the rigidbody positions are read back, or
			// physics still holds the positions from before the move.
			Physics.SyncTransforms();
			foreach (Rider rider in riders.Values)
			{
				Transform at = rider.body.transform;
				if (rider.Held)
				{
					// Held still: the body stays where it was put and loses its motion.
					rider.body.position = at.position;
					rider.body.rotation = at.rotation;
					Still(rider);
				}
				else
				{
					// The lead restores the gap between body and transform that Measure recorded
					// before physics.
					rider.body.position = at.position + rider.lead;
				}
			}
		}

		public static void Reset()
		{
			riders.Clear();
			nextScan = 0f;
		}

		private static void Still(Rider rider)
		{
			Rigidbody[] bodies = rider.cart != null ? rider.cart.m_bodies : null;
			if (bodies == null)
			{
				rider.body.linearVelocity = Vector3.zero;
				rider.body.angularVelocity = Vector3.zero;
				return;
			}

			// A cart holds several bodies, and each is stopped so that none drags the rest.
			foreach (Rigidbody seat in bodies)
			{
				seat.linearVelocity = Vector3.zero;
				seat.angularVelocity = Vector3.zero;
			}
		}

		private static void Measure(Rider rider)
		{
			Transform at = rider.body.transform;
			// Spot and turn are kept in the ride's local space, so After can carry them along when
			// the ride moves.
			rider.spot = rider.ride.InverseTransformPoint(at.position);
			rider.turn = Quaternion.Inverse(rider.ride.rotation) * at.rotation;
			rider.lead = rider.body.position - at.position;
		}

		// Every train that runs, and whatever its engine or its wagons hold.
		private static void Scan()
		{
			Masks();
			foreach (ZDO zdo in Train.Trains())
			{
				// A standing train holds no riders.
				if (Mathf.Abs(zdo.GetFloat("bf_speed", 0f)) < 0.01f) { continue; }

				// The engine is searched with the longer of its front and back lengths.
				Look(zdo, Mathf.Max(Train.FrontOf(zdo.GetPrefab()), Train.BackOf(zdo.GetPrefab())));
				foreach (ZDOID id in Train.WagonIds(zdo))
				{
					ZDO wagon = ZDOMan.instance.GetZDO(id);
					if (wagon != null) { Look(wagon, Train.Half(id)); }
				}
			}

			gone.Clear();
			foreach (KeyValuePair<Rigidbody, Rider> pair in riders)
			{
				// A rider is dropped once no scan has seen it for more than half a second, so one
				// missed scan does not drop it.
				if (Time.time - pair.Value.seen > KeepFor) { gone.Add(pair.Key); }
			}

			foreach (Rigidbody body in gone)
			{
				// A body is woken so that it falls or slides on its own once it is let go.
				if (body != null) { body.WakeUp(); }
				Leave(body, "its train stands or it is not on it");
			}
		}

		private static void Leave(Rigidbody body, string why)
		{
			riders.Remove(body);
			RailPlugin.Log.LogInfo("rail: " + (body != null ? body.name : "a rider") + " no longer rides, " + why);
		}

		// What is in and on one part of a train.
		private static void Look(ZDO part, float half)
		{
			ZNetView view = ZNetScene.instance.FindInstance(part);
			if (view == null) { return; }

			int inside = Overlap(view.transform, half);
			for (int j = 0; j < inside; j++) { Take(found[j].attachedRigidbody); }
		}

		private static void Masks()
		{
			// Masks are set up once, on first use.
			if (things != 0) { return; }
			things = LayerMask.GetMask("Default", "character", "character_net", "character_ghost", "character_noenv", "vehicle", "item");
			floors = LayerMask.GetMask("piece");
		}

		private static int Overlap(Transform at, float half)
		{
			// The box starts BoxMiddle up the part, and its length gets half a unit on each end.
			return Physics.OverlapBoxNonAlloc(at.position + at.up * BoxMiddle, new Vector3(Wide, BoxHeight, half + 0.5f), found, at.rotation, things, QueryTriggerInteraction.Ignore);
		}

		// A creature worth holding: a tame living one, never the player.
		private static bool CanRide(Character character)
		{
			return !(character is Player) && !character.IsDead() && character.IsTamed();
		}

		// Whether anything is riding the train: on its engine or on any of its wagons.
		public static bool AnyOn(ZDOID locoId)
		{
			ZDO word = ZDOMan.instance.GetZDO(locoId);
			if (word == null || ZNetScene.instance == null) { return false; }
			Masks();

			if (AnyOn(word, Mathf.Max(Train.FrontOf(word.GetPrefab()), Train.BackOf(word.GetPrefab())))) { return true; }
			foreach (ZDOID id in Train.WagonIds(word))
			{
				ZDO wagon = ZDOMan.instance.GetZDO(id);
				if (wagon != null && AnyOn(wagon, Train.Half(id))) { return true; }
			}

			return false;
		}

		private static bool AnyOn(ZDO part, float half)
		{
			ZNetView view = ZNetScene.instance.FindInstance(part);
			if (view == null) { return false; }

			// This local shadows the shared array, so the buffer is reached as Riders.found.
			int found = Overlap(view.transform, half);
			for (int i = 0; i < found; i++)
			{
				Rigidbody body = Riders.found[i].attachedRigidbody;
				if (body == null || body.isKinematic) { continue; }

				Vagon cart = body.GetComponentInParent<Vagon>();
				Rigidbody whole = cart != null ? cart.m_body : body;
				Character character = cart == null ? whole.GetComponent<Character>() : null;
				bool carried = character != null ? CanRide(character) : cart != null || whole.GetComponent<ItemDrop>() != null;
				// The same ride test as in Take is used, so anything that would be carried counts
				// as on board.
				if (carried && RideOf(whole, character, null) != null) { return true; }
			}

			return false;
		}

		// Looks at whatever a train touches and carries it if it is something that rides the train.
		private static void Take(Rigidbody touched)
		{
			if (touched == null || touched.isKinematic) { return; }

			Vagon cart = touched.GetComponentInParent<Vagon>();
			Rigidbody body = cart != null ? cart.m_body : touched;
			Rider rider;
			riders.TryGetValue(body, out rider);
			// A body that is already taken in this frame, for example through several colliders,
			// is skipped.
			if (rider != null && rider.seen == Time.time)
			{
				return;
			}

			Character character = cart == null ? body.GetComponent<Character>() : null;
			// Only creatures, carts and dropped items ride.
			if (character == null && cart == null && body.GetComponent<ItemDrop>() == null) { return; }

			ZNetView view = body.GetComponent<ZNetView>();
			if (character != null && !CanRide(character) || view == null || !view.IsValid() || !view.IsOwner())
			{
				return;
			}

			Transform ride = RideOf(body, character, rider);
			if (ride == null)
			{
				if (rider != null) { Leave(body, character != null ? "it stands on " + (character.m_lastGroundCollider != null ? character.m_lastGroundCollider.name : "nothing") : "no train under it"); }
				return;
			}

			if (rider == null || rider.ride != ride)
			{
				rider = new Rider { body = body, view = view, character = character, cart = cart, ride = ride };
				Measure(rider);
				// A held rider keeps no offset between its body and its transform.
				rider.lead = rider.Held ? Vector3.zero : rider.lead;
				riders[body] = rider;
				RailPlugin.Log.LogInfo("rail: " + body.name + " rides " + ride.name);

				ZSyncTransform sync = body.GetComponent<ZSyncTransform>();
				// Other games then draw this body relative to its ride.
				if (sync != null) { sync.m_characterParentSync = true; }
			}
			rider.seen = Time.time;
		}

		// What carries the body: the train part it stands on, or nothing.
		private static Transform RideOf(Rigidbody body, Character character, Rider rider)
		{
			if (character != null)
			{
				// A character in the air keeps its current ride, so a jump does not drop it.
				if (!character.IsOnGround()) { return rider != null ? rider.ride : null; }

				return Carry.IsTrain(character.m_lastGroundBody) ? character.m_lastGroundBody.transform : null;
			}

			// The ray starts one unit above the body so that it still finds the deck the body
			// rests on.
			int under = Physics.RaycastNonAlloc(body.position + Vector3.up, Vector3.down, Riders.under, 3f, floors, QueryTriggerInteraction.Ignore);
			float closest = float.MaxValue;
			Transform carrier = null;
			for (int i = 0; i < under; i++)
			{
				// The nearest train deck under the body wins.
				if (Riders.under[i].distance >= closest) { continue; }
				if (!Carry.IsTrain(Riders.under[i].collider.attachedRigidbody)) { continue; }
				closest = Riders.under[i].distance;
				carrier = Riders.under[i].collider.attachedRigidbody.transform;
			}

			return carrier;
		}

		// The view a ride is synced against: a flatbed deck's own part, or the ride itself.
		private static ZNetView ViewOf(Transform ride)
		{
			FlatbedDeck deck = ride.GetComponent<FlatbedDeck>();
			if (deck == null) { return ride.GetComponent<ZNetView>(); }
			ZDO part = Flatbed.Find(deck.Key);
			// A deck whose part is not loaded gives no view, and then no relative sync is sent.
			return part == null ? null : ZNetScene.instance.FindInstance(part);
		}

		private static bool OnTrain(BaseAI ai)
		{
			Character character = ai.m_character;
			return character != null && character.IsTamed() && character.IsOnGround() && Carry.IsTrain(character.m_lastGroundBody);
		}

		private static float nextScan;
		private static int things, floors;
		private static readonly Dictionary<Rigidbody, Rider> riders = new Dictionary<Rigidbody, Rider>();
		private static readonly List<Rigidbody> gone = new List<Rigidbody>();
		private static readonly Collider[] found = new Collider[256];
		private static readonly RaycastHit[] under = new RaycastHit[16];

		private sealed class Rider
		{
			public Rigidbody body;
			public ZNetView view;
			public Character character;
			public Vagon cart;
			public Transform ride;
			public Vector3 spot;
			public Quaternion turn;
			public Vector3 lead;
			public float seen;

			// A character is held while it stands without moving; a cart or item while nobody pulls it.
			public bool Held
			{
				get
				{
					if (character == null) { return cart == null || !cart.IsAttached(); }
					return character.IsOnGround() && character.GetMoveDir() == Vector3.zero;
				}
			}
		}

		// Riders and players on a flatbed are sent to other games relative to the part that carries them.
		[HarmonyPatch(typeof(ZSyncTransform), "GetRelativePosition")]
		private static class Syncs
		{
			private static void Postfix(ZSyncTransform __instance, ref bool __result, ref ZDOID parent, ref string attachJoint,
				ref Vector3 relativePos, ref Quaternion relativeRot, ref Vector3 relativeVel)
			{
				Transform ride = null;
				Player player = __instance.m_character as Player;
				if (player != null)
				{
					Rigidbody ground = player.m_lastGroundBody;
					if (!player.IsAttached() && player.IsOnGround() && ground != null && ground.GetComponent<FlatbedDeck>() != null)
					{
						ride = ground.transform;
					}
				}
				else
				{
					Rider rider;
					if (__instance.m_body != null && riders.TryGetValue(__instance.m_body, out rider))
					{
						ride = rider.ride;
					}
				}

				ZNetView view = ride != null ? ViewOf(ride) : null;
				// Without a valid view the game's own result stands.
				if (view == null || !view.IsValid()) { return; }

				Transform at = __instance.transform;
				parent = view.GetZDO().m_uid;
				// The empty joint keeps the game from attaching to a bone.
				attachJoint = "";
				relativePos = view.transform.InverseTransformPoint(at.position);
				relativeRot = Quaternion.Inverse(view.transform.rotation) * at.rotation;
				// Velocity is zeroed because the motion comes from the parent.
				relativeVel = Vector3.zero;
				__result = true;
			}
		}

		// A tame creature on a train does not wander off.
		[HarmonyPatch(typeof(BaseAI), "IdleMovement")]
		private static class Stays
		{
			private static bool Prefix(BaseAI __instance)
			{
				if (!OnTrain(__instance)) { return true; }

				__instance.StopMoving();
				return false;
			}
		}

		[HarmonyPatch(typeof(BaseAI), "Flee")]
		private static class NoFlight
		{
			private static bool Prefix(BaseAI __instance, ref bool __result)
			{
				if (!OnTrain(__instance)) { return true; }

				__instance.StopMoving();
				// Reporting success keeps the caller from trying to flee again.
				__result = true;
				return false;
			}
		}

		// A creature that rides is not walked anywhere.
		[HarmonyPatch(typeof(BaseAI), "MoveTo")]
		private static class NoWalk
		{
			private static bool Prefix(BaseAI __instance, ref bool __result)
			{
				Character character = __instance.m_character;
				if (character == null || character.m_body == null || !riders.ContainsKey(character.m_body)) { return true; }

				__instance.StopMoving();
				__result = true;
				return false;
			}
		}

		// Another game's rider, synced relative to a parent, is drawn relative to it as well.
		[HarmonyPatch(typeof(ZSyncTransform), "SyncPosition")]
		private static class Draws
		{
			private static void Prefix(ZSyncTransform __instance, ZDO zdo)
			{
				// A body that arrives with a sync parent is drawn relative to it even if this game
				// never set the flag.
				if (!__instance.m_characterParentSync && !zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone())
				{
					__instance.m_characterParentSync = true;
				}
			}
		}
	}
}
