using System;
using System.Collections.Generic;
using UnityEngine;

namespace Belvodex;

// Walks along the world-space graph one line at a time, crossing the junctions
// as they come - the shared notion of "how far along the track" for everything
// that moves on it.
//
public struct TrackCursor
{
    // the line the cursor is on, and how far along it - 0 to line.Length
    public Line line;
    public float s;

    // the frame's own forward along the line - +1 leaving end 0, -1 leaving end 1
    public int dir;

    public Vector3 Position
    {
        get
        {
            line.At(s, out var position, out _);
            return position;
        }
    }

    public Vector3 Forward
    {
        get
        {
            line.At(s, out _, out var tangent);
            return tangent * dir;
        }
    }

    // Walk distance metres along the track (negative: backwards), letting choose
    // pick the way at each junction. Returns what is left of the distance when the
    // walk stops early, 0 when it gets all the way.

    public float Walk(float distance,                          // metres, signed
                      Func<List<Step>, bool, Step?> choose,    // to follow, or nothing to stop at
                      Action<Line, bool> entered = null)
    {
        bool back = distance < 0f;
        float left = Mathf.Abs(distance);   // what is left to go, metres
        // A backward walk leaves each line against dir.
        int out_ = back ? -dir : dir;       // how the frame leaves a line - +1 or -1
        // At most 64 junctions per call; the loop ends early once under 0.0001 m remain.
        for (int bound = 0; bound < 64 && left > 0.0001f; bound++)
        {
            // to the end this direction points, at most
            float room = out_ > 0 ? line.Length - s : s;
            if (left <= room)   // still on this line
            {
                s += out_ * left;
                return 0f;
            }
            left -= room;       // at the end this direction points
            s = out_ > 0 ? line.Length : 0f;

            var options = Graph.Next(line, out_ > 0);   // what waits there
            // choose is never asked with no options.
            var step = options.Count == 0 ? null : choose(options, back);

            if (step is not Step take)   // out of track, or told not to go on
                return left;
            var was = line;
            line = take.line;
            // The cursor sits on the end it came in by, heading away from it.
            s = take.fromA ? 0f : line.Length;   // starts at the end it enters by
            out_ = take.fromA ? 1 : -1;          // heading away from that end
            // Backwards, the frame's forward stays opposite to travel, as before the junction.
            dir = back ? -out_ : out_;
            // Called after the move, with the line just left.
            entered?.Invoke(was, back);
        }
        // Past 64 junctions the rest is returned; a leftover under 0.0001 comes back as is, not 0.
        return left;
    }

    // the step whose way out points most along heading, or, with side set, the
    // one furthest to that side (positive: right).
    public static Step Straightest(List<Step> steps, Vector3 heading, int side = 0)
    {
        // steps must not be empty. With score starting at MinValue the first is taken unless
        // another scores higher; ties keep the earlier.
        var best = steps[0];   // the first, unless another scores higher
        float bestScore = float.MinValue;
        foreach (var step in steps)
        {
            // the way the step leads away from the junction
            var away = (step.fromA ? step.line.Leaving(false) : step.line.Leaving(true)) * -1f;
            float r = Vector3.Cross(heading, away).y;  // positive when the step bears right
            // Only the sign of side chooses the direction: -1 picks the one furthest left.
            float score = side == 0 ? Vector3.Dot(heading, away) : side * r;
            if (score > bestScore)
            {
                bestScore = score;
                best = step;
            }
        }
        return best;
    }
}
