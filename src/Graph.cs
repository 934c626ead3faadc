using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>The track as lines, and where each line goes on at its ends.</summary>
public static class Graph
{
    // Two ends join when they are this close and the way on turns less than Sharpest,
    // as RailAsk.Break tells the player
    private const float Gap = 0.3f;
    private const float Sharpest = 60f;

    private static readonly int FitHash = RailFit.Prefab.GetStableHashCode();

    private static List<Line> lines = new List<Line>();
    // Each line's box, so a search skips the lines far from its point
    private static readonly Dictionary<Line, Bounds> boxes = new Dictionary<Line, Bounds>();
    // The ends of the lines by the metre cell they fall in
    private static readonly Dictionary<Vector3Int, List<(Line line, bool atB)>> ends = new Dictionary<Vector3Int, List<(Line, bool)>>();
    // The pieces with more than one line, and their model
    private static readonly Dictionary<ZDOID, string> junctions = new Dictionary<ZDOID, string>();
    // The track list the lines were made from
    private static List<ZDO> built;
    private static HashSet<ZDO> builtSet = new HashSet<ZDO>();

    /// <summary>Every line of the track known here.</summary>
    public static IEnumerable<Line> Lines => lines;

    /// <summary>Raised whenever the lines are made again.</summary>
    public static int Version { get; private set; }

    /// <summary>What a train runs onto past one end of a line, never null.</summary>
    public static List<Step> Next(Line line, bool atB) => atB ? line.nextAtB : line.nextAtA;

    /// <summary>The line nearest a point, within so many metres, and how far along it.</summary>
    public static bool Nearest(Vector3 point, float within, out Line line, out float s)
    {
        line = null;
        s = 0f;
        var best = within * within;
        foreach (var each in lines)
        {
            if (boxes[each].SqrDistance(point) > best) continue;
            var sqr = Closest(each, point, out var at);
            if (sqr > best) continue;
            best = sqr;
            line = each;
            s = at;
        }
        return line != null;
    }

    /// <summary>Makes the lines again when the track has changed.</summary>
    public static void Update()
    {
        var tracks = Scan.Tracks;
        if (ReferenceEquals(tracks, built)) return;
        // Scan makes new lists when any of its kinds changes; the same pieces need no new lines
        if (tracks.Count == builtSet.Count && tracks.All(builtSet.Contains))
        {
            built = tracks;
            return;
        }
        Rebuild();
    }

    /// <summary>Makes the lines again from every track piece, changed or not, and joins their ends.</summary>
    public static void Rebuild()
    {
        built = Scan.Tracks;
        builtSet = new HashSet<ZDO>(built);
        var models = new Dictionary<int, string>();
        foreach (var spec in Pieces.Specs) models[spec.prefab.GetStableHashCode()] = spec.model;

        var made = new List<Line>();
        boxes.Clear();
        ends.Clear();
        junctions.Clear();
        foreach (var zdo in built)
        {
            if (!zdo.IsValid()) continue;
            List<Vector3[]> shapes = null;
            // Fitted track keeps its own shape, already in the world
            if (zdo.GetPrefab() == FitHash) shapes = RailFit.Lines(zdo);
            else if (models.TryGetValue(zdo.GetPrefab(), out var model))
            {
                var pos = zdo.GetPosition();
                var rot = zdo.GetRotation();
                shapes = Models.Load(model).lines.Select(l => l.Select(p => pos + rot * p).ToArray()).ToList();
                if (shapes.Count > 1) junctions[zdo.m_uid] = model;
            }
            if (shapes == null) continue;
            foreach (var points in shapes.Where(p => p.Length >= 2))
                made.Add(new Line(zdo.m_uid, points));
        }

        foreach (var line in made)
        {
            var box = new Bounds(line.A, Vector3.zero);
            foreach (var p in line.points) box.Encapsulate(p);
            boxes[line] = box;
            foreach (var atB in new[] { false, true })
            {
                var cell = Cell(atB ? line.B : line.A);
                if (!ends.TryGetValue(cell, out var here)) ends[cell] = here = new List<(Line, bool)>();
                here.Add((line, atB));
            }
        }

        // Every end takes the ends near it that run on the way it leaves, its own included
        // when a line comes back to where it began
        foreach (var line in made)
            foreach (var atB in new[] { false, true })
            {
                var next = Next(line, atB);
                next.Clear();
                var end = atB ? line.B : line.A;
                var leaving = line.Leaving(atB);
                foreach (var (other, oB) in Near(end))
                {
                    if (other == line && oB == atB) continue;
                    if (((oB ? other.B : other.A) - end).sqrMagnitude > Gap * Gap) continue;
                    if (Vector3.Angle(leaving, -other.Leaving(oB)) >= Sharpest) continue;
                    // Entering by its A end, the train runs on toward B
                    next.Add(new Step { line = other, fromA = !oB });
                }
            }

        lines = made;
        Version++;
    }

    /// <summary>The line with the given id, null when it is not known here.</summary>
    public static Line Find(LineId id)
    {
        foreach (var (line, atB) in Near(id.a))
            if (!atB && line.Matches(id)) return line;
        return null;
    }

    /// <summary>Whether a line is part of a junction piece, and which.</summary>
    public static bool Junction(Line line, out string model) => junctions.TryGetValue(line.piece, out model);

    /// <summary>How far a point is from the nearest point of a line.</summary>
    public static float Distance(Line line, Vector3 point) => Mathf.Sqrt(Closest(line, point, out _));

    /// <summary>Where the lines cross the way from one point to another: the nearest point of each line
    /// within side of it across, and height above or below it.</summary>
    public static IEnumerable<(Line line, float s)> Crossed(Vector3 from, Vector3 to, float side, float height)
    {
        var reach = new Bounds(from, Vector3.zero);
        reach.Encapsulate(to);
        reach.Expand(2 * Mathf.Max(side, height));
        var found = new List<(Line, float)>();
        foreach (var line in lines)
        {
            if (!boxes[line].Intersects(reach)) continue;
            var best = side * side;
            var s = -1f;
            for (var i = 0; i + 1 < line.points.Length; i++)
            {
                var a = line.points[i];
                var b = line.points[i + 1];
                Across(Flat(from), Flat(to) - Flat(from), Flat(a), Flat(b) - Flat(a), out var t, out var u);
                var road = Vector3.Lerp(from, to, t);
                var rail = Vector3.Lerp(a, b, u);
                var sqr = (Flat(road) - Flat(rail)).sqrMagnitude;
                if (sqr > best || Mathf.Abs(rail.y - road.y) > height) continue;
                best = sqr;
                s = line.along[i] + u * (line.along[i + 1] - line.along[i]);
            }
            if (s >= 0) found.Add((line, s));
        }
        return found;
    }

    /// <summary>What a track piece is and how it was placed.</summary>
    public static bool Placed(ZDOID piece, out string kind, out Vector3 at, out Quaternion rot)
    {
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(piece) : null;
        var spec = zdo != null ? Pieces.Specs.FirstOrDefault(s => s.prefab.GetStableHashCode() == zdo.GetPrefab() && s.model.StartsWith("track_")) : null;
        kind = spec?.prefab;
        at = zdo != null ? zdo.GetPosition() : default;
        rot = zdo != null ? zdo.GetRotation() : Quaternion.identity;
        return spec != null;
    }

    // The squared distance from a point to a line, and how far along the line its nearest point is
    private static float Closest(Line line, Vector3 point, out float s)
    {
        s = 0f;
        var best = float.MaxValue;
        for (var i = 0; i + 1 < line.points.Length; i++)
        {
            var a = line.points[i];
            var ab = line.points[i + 1] - a;
            var t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
            var sqr = (a + ab * t - point).sqrMagnitude;
            if (sqr >= best) continue;
            best = sqr;
            s = line.along[i] + t * (line.along[i + 1] - line.along[i]);
        }
        return best;
    }

    // The nearest points of two stretches on the ground, as shares of each
    private static void Across(Vector2 p, Vector2 d1, Vector2 q, Vector2 d2, out float t, out float u)
    {
        var r = p - q;
        float a = Vector2.Dot(d1, d1), e = Vector2.Dot(d2, d2), f = Vector2.Dot(d2, r), c = Vector2.Dot(d1, r), b = Vector2.Dot(d1, d2);
        if (a < 1e-8f) { t = 0; u = e < 1e-8f ? 0 : Mathf.Clamp01(f / e); return; }
        if (e < 1e-8f) { u = 0; t = Mathf.Clamp01(-c / a); return; }
        var denom = a * e - b * b;
        // Parallel stretches take the start of the first
        t = denom > 1e-8f ? Mathf.Clamp01((b * f - c * e) / denom) : 0;
        u = (b * t + f) / e;
        if (u < 0) { u = 0; t = Mathf.Clamp01(-c / a); }
        else if (u > 1) { u = 1; t = Mathf.Clamp01((b - c) / a); }
    }

    private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

    private static Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));

    // The ends in the cells around a point, which holds every end within Gap of it
    private static IEnumerable<(Line line, bool atB)> Near(Vector3 point)
    {
        var c = Cell(point);
        for (var x = -1; x <= 1; x++)
            for (var y = -1; y <= 1; y++)
                for (var z = -1; z <= 1; z++)
                    if (ends.TryGetValue(new Vector3Int(c.x + x, c.y + y, c.z + z), out var here))
                        foreach (var end in here) yield return end;
    }
}
