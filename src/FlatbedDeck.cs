/*
 * Gives each flatbed, known by its key, one deck object that can carry pieces and follow the
 * flatbed. Get creates the deck the first time a key is asked for, with a kinematic Rigidbody, and
 * keeps it in a static table. Each FollowAll call drops decks that are destroyed or carry nothing,
 * moves the others to their flatbed and then refreshes their burning areas. Burns collects burning
 * areas, and Rekindle rewrites their shared entries after the deck moves. Release unparents all
 * children and destroys the decks, while Clear only forgets them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

public class FlatbedDeck : MonoBehaviour
{
	public long Key;

	private readonly List<EffectArea> burning = new();

	private static readonly Dictionary<long, FlatbedDeck> all = new();
	/// <summary>
	/// Keys are gathered here and removed after the loop, because removing from the table while
	/// going through it would throw.
	/// </summary>
	private static readonly List<long> gone = new();

	private Vector3 burntAt;
	private Quaternion burntTurn;

	public void Burns(ZNetView view)
	{
		foreach (var fire in view.GetComponentsInChildren<EffectArea>(true))
			if ((fire.m_type & EffectArea.Type.Burning) != 0 && !burning.Contains(fire))
				burning.Add(fire);
	}

	// The places of the burning areas are updated only when the deck has moved or turned
	private void Rekindle()
	{
		if (burning.Count == 0 || (transform.position == burntAt && transform.rotation == burntTurn))
			return;

		burntAt = transform.position;
		burntTurn = transform.rotation;

		// Goes backwards so that RemoveAt does not skip the next area.
		for (var a = burning.Count - 1; a >= 0; a--)
		{
			var fire = burning[a];
			if (fire == null) { burning.RemoveAt(a); continue; }

			// Only an area whose entry is already in the shared list is rewritten, and in its own
			// slot.
			var i = EffectArea.s_BurningAreas.IndexOf(fire.burnCloseToArea);
			var shape = fire.GetComponent<Collider>();
			if (i < 0 || shape == null) continue;

			var fit = Box(shape);
			// Expand adds to the whole size, so 0.25 gives 0.125 m more on each side.
			fit.Expand(new Vector3(0.25f, 0.25f, 0.25f));

			fire.burnCloseToArea = new KeyValuePair<Bounds, EffectArea>(fit, fire);
			EffectArea.s_BurningAreas[i] = fire.burnCloseToArea;
		}
	}

	// The shape of the area, tilted or not, as one box around all its corners
	private static Bounds Box(Collider shape)
	{
		var tr = shape.transform;
		var s = tr.lossyScale;

		if (shape is SphereCollider sp)
		{
			// Scaled by the largest axis, so radius 1 at scale (1, 2, 1) gives a box 4 m wide.
			var r = sp.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
			return new Bounds(tr.TransformPoint(sp.center), Vector3.one * r * 2f);
		}

		Vector3 center, size;
		if (shape is BoxCollider bx)
		{
			center = bx.center;
			size = bx.size * 0.5f;
		}
		else if (shape is CapsuleCollider cap)
		{
			center = cap.center;
			size = Vector3.one * cap.radius;
			// The capsule's own axis is at least the radius, so height 1 and radius 1 give a
			// half-length of 1.
			size[cap.direction] = Mathf.Max(cap.height * 0.5f, cap.radius);
		}
		else
		{
			return shape.bounds;
		}

		// The corners, not the centres of the sides, so the box hugs the shape even
		// when it is tilted
		var box = new Bounds(tr.TransformPoint(center), Vector3.zero);
		// Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight corners.
		for (var i = 0; i < 8; i++)
			box.Encapsulate(tr.TransformPoint(center + new Vector3(
				(i & 1) == 0 ? -size.x : size.x,
				(i & 2) == 0 ? -size.y : size.y,
				(i & 4) == 0 ? -size.z : size.z)));
		return box;
	}

	public static FlatbedDeck Get(long key)
	{
		// A destroyed deck left in the table compares to null and is replaced with a new one.
		if (all.TryGetValue(key, out var deck) && deck != null) return deck;
		var go = new GameObject("bf_deck");
		deck = go.AddComponent<FlatbedDeck>();
		deck.Key = key;
		var body = go.AddComponent<Rigidbody>();
		body.isKinematic = true;
		all[key] = deck;
		return deck;
	}

	public bool Place()
	{
		var flatbed = Flatbed.Find(Key);
		if (flatbed == null) return false;

		// Where the flatbed is loaded, its live object is followed, and otherwise its saved
		// position.
		var real = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(flatbed) : null;
		if (real != null) transform.SetPositionAndRotation(real.transform.position, real.transform.rotation);
		else transform.SetPositionAndRotation(flatbed.GetPosition(), flatbed.GetRotation());
		return true;
	}

	public static void FollowAll()
	{
		gone.Clear();
		foreach (var pair in all)
		{
			if (pair.Value == null) { gone.Add(pair.Key); continue; }

			// A deck with nothing on it has no reason to be moved or kept
			if (pair.Value.transform.childCount == 0)
			{
				Destroy(pair.Value.gameObject);
				gone.Add(pair.Key);
				continue;
			}

			pair.Value.Place();
			pair.Value.Rekindle();
		}
		foreach (var key in gone) all.Remove(key);
	}

	public static void Release()
	{
		foreach (var deck in all.Values)
		{
			if (deck == null) continue;
			// Backwards because each SetParent removes the child from the list, and true keeps its
			// world position.
			for (var a = deck.transform.childCount - 1; a >= 0; a--)
				deck.transform.GetChild(a).SetParent(null, true);
			Destroy(deck.gameObject);
		}
		all.Clear();
	}

	/// <summary>
	/// Decks are not destroyed here, only forgotten.
	/// </summary>
	public static void Clear() => all.Clear();
}
