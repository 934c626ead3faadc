using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

// The track as lines, and where each line goes on at its ends
public static class Graph
{
    public static IEnumerable<Line> Lines => Enumerable.Empty<Line>();

    // Raised whenever the lines are made again
    public static int Version { get; private set; }

    // What a train runs onto past one end of a line, never null
    public static List<Step> Next(Line line, bool atB) => atB ? line.nextAtB : line.nextAtA;

    // The line nearest a point, within so many metres, and how far along it
    public static bool Nearest(Vector3 point, float within, out Line line, out float s)
    {
        line = null;
        s = 0f;
        return false;
    }

    // Makes the lines again when the track has changed
    public static void Update()
    {
    }

    public static void Rebuild()
    {
    }

    public static Line Find(LineId id) => null;

    // Whether a line is part of a junction piece, and which
    public static bool Junction(Line line, out string model)
    {
        model = null;
        return false;
    }

    public static float Distance(Line line, Vector3 point) => 0f;

    // Where the lines cross the way from one point to another
    public static IEnumerable<(Line line, float s)> Crossed(Vector3 from, Vector3 to, float side, float height) => Enumerable.Empty<(Line, float)>();

    // What a track piece is and how it was placed
    public static bool Placed(ZDOID piece, out string kind, out Vector3 at, out Quaternion rot)
    {
        kind = null;
        at = default;
        rot = Quaternion.identity;
        return false;
    }
}
