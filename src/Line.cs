using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

// A line known by the two ends of its rail
public readonly struct LineId : IEquatable<LineId>
{
	/// <summary>
	/// The first and last points of the rail, in that order
	/// </summary>
	public readonly Vector3 a, b;

	public LineId(Vector3 a, Vector3 b) { this.a = a; this.b = b; }

	/// <summary>
	/// Exact; Matches allows for small differences
	/// </summary>
	public bool Equals(LineId other) => a.Equals(other.a) && b.Equals(other.b);
	public override bool Equals(object other) => other is LineId l && Equals(l);

	/// <summary>
	/// The ends are ordered, so a line given reversed has another key
	/// </summary>
	public override int GetHashCode() => a.GetHashCode() * 397 ^ b.GetHashCode();

	public override string ToString() => $"{a}-{b}";
}

// One piece of track as points along its rail, and where a train can continue
// from either end
public class Line
{
	public readonly ZDOID piece;

	// The middle of the rail along the line
	public readonly Vector3[] points;

	// How far along the line each point is
	public readonly float[] along;

	public readonly LineId Id;

	public Vector3 A => points[0];
	/// <summary>
	/// At least two points are needed, or the ends and Leaving have no stretch to read
	/// </summary>
	public Vector3 B => points[^1];

	// How long the line is, along its bends
	public float Length => along[^1];

	// What a train runs onto past A
	internal List<Step> nextAtA = new();

	// Past B
	internal List<Step> nextAtB = new();

	public Line(ZDOID piece, Vector3[] points)
	{
		this.piece = piece;
		this.points = points;

		along = new float[points.Length];
		// For example, points 3 m then 4 m apart give 0, 3 and 7
		for (var i = 1; i < points.Length; i++)
			along[i] = along[i - 1] + Vector3.Distance(points[i - 1], points[i]);

		Id = new LineId(A, B);
	}

	// Somewhere on the line, and which way it faces there
	public void At(float s, out Vector3 position, out Vector3 forward)
	{
		// Out of range gives the nearest end
		s = Mathf.Clamp(s, 0f, Length);

		var i = 1;
		while (i < points.Length - 1 && along[i] < s) i++;

		// Two points in the same place would otherwise divide by zero
		var span = Mathf.Max(along[i] - along[i - 1], 1e-6f);
		position = Vector3.Lerp(points[i - 1], points[i], (s - along[i - 1]) / span);
		forward = (points[i] - points[i - 1]).normalized;
	}

	// The way a train leaves the line at one end, taken from the last stretch there
	public Vector3 Leaving(bool atB)
	{
		var n = points.Length;
		// At A it points from the second point back out past the first
		return atB ? (points[n - 1] - points[n - 2]).normalized : (points[0] - points[1]).normalized;
	}

	/// <summary>
	/// Each end may be off by up to 0.3 m, as 0.09 is 0.3 squared
	/// </summary>
	public bool Matches(LineId id) => Id.Equals(id) || (A - id.a).sqrMagnitude < 0.09f && (B - id.b).sqrMagnitude < 0.09f;
}
