using System;
using System.Collections.Generic;
using UnityEngine;

namespace Belvodex;

public struct TrackCursor
{
    public Line line;
    public float s;
    // +1: walk toward B. -1: walk toward A.
    public int dir;

    // Walks |distance| metres. The sign says forward along the tracks or backward. The chooser
    // is the only thing it asks about a junction; it says what to do and the walk does it.
    // Returns whatever distance it could not use.
    public float Walk(float distance, Func<List<Step>, bool, Step?> choose, Action<Line, bool> entered = null)
    {
        var backward = distance < 0; float left = Mathf.Abs(distance);
        // d is the step direction in the line's own A-to-B sense. Walking backward flips it
        // without changing which way the cursor faces.
        int d = backward ? -dir : dir;
        // Caps the walk at 64 line changes, so a loop of very short lines cannot spin forever. Any
        // distance still left is returned.
        for (int hop = 0; hop < 64 && left > 0.0001f; hop++)
        {
            // Room to the end in the walking direction. For example, with s=3 on a 10 m line and
            // d=+1, room is 7.
            float room = d > 0 ? line.Length - s : s;
            if (left <= room) { s += d * left; return 0; }

            // Parks s exactly at the end before asking for exits, so a dead end returns with the
            // cursor at the end.
            left -= room; s = d > 0 ? line.Length : 0f;
            var steps = Graph.Next(line, d > 0);
            var step = steps.Count > 0 ? choose(steps, backward) : null;
            if (step == null) return left; // end of track, or no way out

            var old = line;
            line = step.Value.line;
            s = step.Value.fromA ? 0f : line.Length;
            d = step.Value.fromA ? 1 : -1;
            // Keeps the cursor's facing consistent across the junction. A backward walk leaves dir
            // opposite to the direction of travel.
            dir = backward ? -d : d;
            entered?.Invoke(old, backward);
        }
        return left;
    }

    public Vector3 Position { get { line.At(s, out var p, out _); return p; } }
    public Vector3 Forward { get { line.At(s, out _, out var f); return f * dir; } }

    // The exit that keeps the way straightest, or with a side given, the one turning most that way.
    public static Step Straightest(List<Step> steps, Vector3 heading, int side)
    {
        // steps must not be empty. Ties keep the earlier exit.
        Step best = steps[0]; float bestSide = float.MinValue;
        foreach (var step in steps)
        {
            var f = step.fromA ? step.line.Leaving(false) * -1f : step.line.Leaving(true) * -1f;
            float turn = Vector3.Cross(heading, f).y;
            // With side 0, the exit most aligned with the heading wins. Otherwise the cross
            // product's y, times side, ranks the turn.
            float key = side == 0 ? Vector3.Dot(heading, f) : side * turn;
            if (key > bestSide) { bestSide = key; best = step; }
        }
        return best;
    }
}
