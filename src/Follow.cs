using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

public static class Follow
{
	/// <summary>
	/// The share of the remaining gap closed per second; at 2, half of it in a quarter second
	/// </summary>
	private const float Pull = 2f;
	private const float Snap = 6f;
	/// <summary>
	/// Data older than this is not walked any further
	/// </summary>
	private const float MaxAge = 0.5f;
	private const float TellEvery = 10f;
	private const float Late = 1f;

	public static bool Enabled = true;

	private sealed class Copy
	{
		public TrackCursor cursor;
		public uint revision;
		public float receivedAt;
		public bool moving;
		public int untold;
		/// <summary>
		/// Far enough back that the first jump is always told
		/// </summary>
		public float toldAt = -10f;
		public float jump;

		// When this copy corrects itself, counted for the diagnosis
		public float jumpedAt = -1f;
	}

	// What the follower can do about late data, counted so the log says how bad it is
	public class Lag
	{
		public int updates, late, jumps;
		public float waited, longest, biggest;

		public void Wait(float gap)
		{
			updates++;
			waited += gap;
			longest = Mathf.Max(longest, gap);
			if (gap > Late) late++;
		}

		public void Jump(float size)
		{
			jumps++;
			biggest = Mathf.Max(biggest, Mathf.Abs(size));
		}

		public bool Empty => updates == 0 && jumps == 0;

		/// <summary>
		/// The average is zero when no update has been counted, instead of a division by zero
		/// </summary>
		public string Text() => $"{updates} updates, {(updates > 0 ? waited / updates : 0f):0.00} s apart on average, the longest wait {longest:0.00} s, {late} waits over {Late:0} s, {jumps} jumps, the biggest {biggest:0.0} m";
	}

	public static Lag Minute { get; private set; } = new();
	// Counted from when the player gets onboard
	public static Lag Ride { get; private set; } = new();
	private static ZDOID rideLoco = ZDOID.None;

	private static readonly Dictionary<ZDOID, Copy> copies = new();
	private static readonly HashSet<ZDOID> lost = new();

	// Clear the copies when the world is loaded, so one saved in another world is not
	// used where its lines are not connected
	public static void Reset()
	{
		copies.Clear();
		lost.Clear();
		Minute = new Lag();
		StartRide(ZDOID.None);
	}

	public static void Window()
	{
		Minute = new Lag();
	}

	// Called by the locomotive, with nothing when its driver gets off
	public static void StartRide(ZDOID loco)
	{
		rideLoco = loco;
		Ride = new Lag();
	}

	// How old a locomotive's data is and when its copy last jumped
	public static string Now(ZDOID loco)
	{
		// Null for a locomotive that has no copy yet
		if (!copies.TryGetValue(loco, out var copy)) return null;

		var text = $"its data {Time.time - copy.receivedAt:0.00} s old";
		if (copy.jumpedAt >= 0f)
			text += $", the last jump {Time.time - copy.jumpedAt:0.00} s ago, {Mathf.Abs(copy.jump):0.0} m {(copy.jump < 0 ? "back" : "ahead")}";
		return text;
	}

	public static void Forget(ZDOID loco)
	{
		copies.Remove(loco);
	}

	public static bool Step(ZDO loco, float dt)
	{
		if (!Train.Load(loco, out var owner))
		{
			// The copy is dropped so a fresh one is made from the owner's data when the track is
			// known again
			copies.Remove(loco.m_uid);

			// A moving train on track this game does not know is drawn from its data.
			// Told once, and once again when the track is known again
			if (loco.GetFloat("bf_speed", 0f) != 0f && lost.Add(loco.m_uid))
				RailPlugin.Log.LogInfo($"rail: the train {loco.m_uid} at {RailAsk.Spot(loco.GetPosition())} is on track this game does not know, it is drawn from its data");
			return false;
		}

		if (lost.Remove(loco.m_uid))
			RailPlugin.Log.LogInfo($"rail: the train {loco.m_uid} at {RailAsk.Spot(loco.GetPosition())} is on track this game knows again");

		// A copy whose line has gone from the graph is started again from the owner
		if (!copies.TryGetValue(loco.m_uid, out var copy) || Graph.Find(copy.cursor.line.Id) == null)
		{
			copy = new Copy { cursor = owner, revision = loco.DataRevision, receivedAt = Time.time };
			copies[loco.m_uid] = copy;
		}

		var speed = loco.GetFloat("bf_speed", 0f);

		// Counted once when an update lands, with the whole gap since the last one,
		// but only while the train was moving
		if (loco.DataRevision != copy.revision)
		{
			// Gaps while standing are not counted, as a standing train sends few updates
			if (copy.moving)
			{
				var waited = Time.time - copy.receivedAt;
				Minute.Wait(waited);
				if (loco.m_uid == rideLoco) Ride.Wait(waited);
			}

			copy.revision = loco.DataRevision;
			copy.receivedAt = Time.time;
			// Taken after the gap is counted, so the gap that ends a run is still counted
			copy.moving = speed != 0f;
		}

		// The lines the locomotive is routed onto, and the lines behind the train
		var route = Saved.Lines(loco, "bf_route");
		var trail = Saved.Lines(loco, "bf_trail");

		// Where the owner's data puts the locomotive now, walked on by its speed for
		// no more than 0.5 s of age, following the track around the corners
		var moved = owner;
		// For example, data 0.3 s old at 10 m/s walks the locomotive 3 m on; data 2 s old walks it
		// only 5 m
		var age = Mathf.Min(Time.time - copy.receivedAt, MaxAge);

		// Going back, a train moving the other way without a driver follows its route,
		// any other train the lines behind it
		var rear = loco.GetBool("bf_moving", false) && loco.GetLong("bf_driver", 0L) == 0L && loco.GetInt("bf_way", 1) < 0 ? route : trail;

		moved.Walk(speed * age, (steps, backward) => Choose(steps, backward, moved, route, rear, owner.line));

		// How far the copy is from there, and whether it faces the other way
		var gap = moved.Position - copy.cursor.Position;
		var inverted = Vector3.Dot(moved.Forward, copy.cursor.Forward) < 0f;

		// Beyond 6 m, or when the copy faces against the owner's way, easing back would take too
		// long
		if (gap.sqrMagnitude > Snap * Snap | inverted)
		{
			// Too far off or turned round: the copy jumps to where the owner has it
			copy.jumpedAt = Time.time;
			// Signed by the speed, so a positive jump is always ahead in the way the train moves
			copy.jump = Vector3.Dot(gap, copy.cursor.Forward) * Mathf.Sign(speed);
			Minute.Jump(copy.jump);
			if (loco.m_uid == rideLoco) Ride.Jump(copy.jump);
			Jumped(loco, copy, gap.magnitude, inverted, speed);
			copy.cursor = moved;
		}
		else
		{
			// Otherwise it moves by its own speed and is pulled towards where the owner
			// has it
			var drift = Vector3.Dot(gap, copy.cursor.Forward);
			// Along the track only; at 60 frames a second and a 1 m drift this adds about 3 cm on
			// top of the train's own move
			var pull = speed * dt + drift * Mathf.Min(1f, Pull * dt);

			var pulled = copy.cursor;
			pulled.Walk(pull, (steps, backward) => Choose(steps, backward, pulled, route, rear, owner.line));
			copy.cursor = pulled;
		}

		// Front to back, leader first
		var tail = new List<LineId>(trail);
		if (copy.cursor.line != owner.line)
		{
			// When the copy has moved onto the first line behind, it is dropped so it is not laid
			// twice
			if (tail.Count > 0 && copy.cursor.line.Matches(tail[0])) tail.RemoveAt(0);
			else tail.Insert(0, owner.line.Id);
		}
		// Going forward the carriages are laid out along the route, going back without it
		var ahead = Train.GoesForward(loco) ? route : null;
		var layout = Train.Layout(loco, copy.cursor, tail, ahead, out var lines);

		Train.Draw(layout);

		// The carriages this game owns are saved where they were laid out
		foreach (var wagon in layout.Skip(1))
		{
			var body = ZDOMan.instance.GetZDO(wagon.id);
			// Only this game's own carriages are written; the others are left to their owners
			if (body == null || !body.IsOwner()) continue;

			body.SetPosition(wagon.position);
			body.SetRotation(wagon.Facing);
			Train.Save(body, wagon.cursor);
			Mend.Mark(body);
		}
		return true;
	}

	// Told at most once every so often, and the jumps in between counted in the
	// next line
	private static void Jumped(ZDO loco, Copy copy, float gap, bool turned, float speed)
	{
		// Within ten seconds of the last line the jump is only counted
		if (Time.time - copy.toldAt < TellEvery)
		{
			copy.untold++;
			return;
		}

		var more = copy.untold > 0 ? $", {copy.untold} more jumps since the last line" : "";
		RailPlugin.Log.LogInfo($"rail: the train {loco.m_uid} at {RailAsk.Spot(loco.GetPosition())} was drawn {gap:0.0} m off{(turned ? " and facing the other way" : "")}, it jumps to where {RailAsk.Who(loco.GetOwner())} has it, data {Time.time - copy.receivedAt:0.00} s old, {speed:0.0} m/s{more}");
		copy.toldAt = Time.time;
		copy.untold = 0;
	}

	// What a train does about a fork. Going back it follows the lines given for its
	// rear. Going forward it takes the owner's line or one on the route, and where
	// neither is there it keeps going as straight on as it can
	private static Step? Choose(List<Step> steps, bool backward, TrackCursor at, IReadOnlyList<LineId> route, IReadOnlyList<LineId> trail, Line ownerLine)
	{
		if (backward)
		{
			var back = new LineQueue(trail);
			// Built fresh each call, so each fork starts from the head of the rear lines
			return Train.FromTrail(steps, ref back, at.Forward);
		}

		foreach (var step in steps)
			if (step.line == ownerLine || route.Any(id => step.line.Matches(id))) return step;

		return TrackCursor.Straightest(steps, at.Forward);
	}
}
