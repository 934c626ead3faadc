/*
 * Plans, previews, charges for and spawns support legs under track pieces and under the decks of
 * stations that are not signs. Each frame, the Preview postfix gets a cached plan of prefab,
 * position, rotation and part from Current, which builds it through Make, KitOf, Build and Put,
 * and lays pooled ghost copies over it. The Info and Switch patches read that cached plan to add
 * the pole cost to the hud, while Pay builds a fresh plan at TryPlacePiece and refuses the
 * placement when posts are too high or items are short. Pay then leaves the piece in `placing` for
 * the Place postfix on SetCreator, which charges and spawns the legs; `spawning` keeps the legs'
 * own SetCreator calls from re-entering Place. Spawned legs carry ZDO keys that later patches use
 * to keep them from being targeted, damaged or, when free, giving resources back, and Unload
 * undoes the hud slots, ghosts and caches.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex;

/// <summary>
/// Support poles under raised track and station decks: wood, core wood or
/// iron posts with 45-degree struts. The poles are previewed with the
/// placement ghost, added to the shown build cost, charged on placing and
/// spawned as real pieces marked as legs.
/// </summary>
public static class Legs
{
    /// <summary>
    /// The values index Poles, Slant, Names and NameKeys, so the order must match those arrays;
    /// None is 0 and plans nothing.
    /// </summary>
    public enum Kind { None, Wood, CoreWood, Iron }
    /// <summary>
    /// Stored in the ZDO under PartKey; Post is 0, which is also the GetInt default, so a leg with
    /// no part key reads as Post.
    /// </summary>
    enum Part { Post = 0, Knee = 5 }

    /// <summary>
    /// Spacing in meters between support marks along a track line.
    /// </summary>
    const float Every = 8f;
    /// <summary>
    /// A placed post closer than this along the track covers a new spot, so that spot gets no post
    /// (see Covered).
    /// </summary>
    const float Near = 7.5f;
    /// <summary>
    /// Each support point gets two towers, this far to each side across the track.
    /// </summary>
    const float Rail = 0.7f;
    /// <summary>
    /// A rail underside no more than this above the higher ground under the two towers gets no legs
    /// at all.
    /// </summary>
    const float Touch = 0.12f;
    /// <summary>
    /// Extra depth added when counting poles, and the least height above a tower's ground that a
    /// strut's bottom may have.
    /// </summary>
    const float Sink = 0.3f;
    const float Clear = 0.3f;
    // the pole reaches this far into the rail
    const float Gap = 0.02f;

    /// <summary>
    /// Lower bound on the support the top pole must still have when KitOf computes the most poles
    /// in one post; also Iron's minimum in Vanilla.
    /// </summary>
    const float TopSupport = 20f;

    // the tallest climb there is to carry
    const float Highest = 64f;
    /// <summary>
    /// On a station, the support sits between each snap point and a point this far from it toward
    /// the deck's middle along local z.
    /// </summary>
    const float Apart = 1.4f;
    /// <summary>
    /// Child name of the "+" label inside a price slot, used to find it again, hide it and destroy
    /// it on unload.
    /// </summary>
    const string PlusName = "bf_plus";

    /// <summary>
    /// ZDO int holding the Kind a leg was built with; any value above 0 marks the object as a leg.
    /// </summary>
    public static readonly int Key = "bf_leg".GetStableHashCode();
    /// <summary>
    /// ZDO bool set on legs spawned while FreeSupports is on; NothingBack reads it.
    /// </summary>
    static readonly int FreeKey = "bf_leg_free".GetStableHashCode();
    static readonly int PartKey = "bf_leg_part".GetStableHashCode();
    /// <summary>
    /// Pole prefab per Kind; the None entry is null because KitOf returns before using it.
    /// </summary>
    static readonly string[] Poles =
        { null, "wood_pole2", "wood_pole_log", "woodiron_pole" };
    /// <summary>
    /// The matching 45-degree strut prefab per Kind.
    /// </summary>
    static readonly string[] Slant =
        { null, "wood_beam_45", "wood_log_45", "woodiron_beam_45" };
    static readonly string[] Names = { "none", "wood", "core wood", "iron" };
    static readonly string[] NameKeys =
    {
        "poles_none", "poles_wood", "poles_corewood", "poles_iron"
    };

    /// <summary>
    /// Localized display name of a kind, used in messages and the piece description.
    /// </summary>
    static string PoleName(Kind kind) => Text.Get(NameKeys[(int)kind]);

    /// <summary>
    /// Kept in Settings, so the choice is read back from there on every access.
    /// </summary>
    public static Kind Chosen
    {
        get => Settings.LegsKind;
        set => Settings.SetLegs(value);
    }

    /// <summary>
    /// A prefab's measured shape in its own local frame: middle is the collider bounds' center,
    /// axis a unit direction along the longest box edge with y never below 0, length the extent
    /// along it, thick the smallest extent.
    /// </summary>
    class Beam
    {
        public GameObject prefab;
        public Vector3 middle;
        public Vector3 axis;
        public float length;
        public float thick;
    }

    /// <summary>
    /// Pole and strut for one kind; high is the top of the pole's bounds in local y, used to hang
    /// each pole from the rail, and most is how many poles one tower may stack.
    /// </summary>
    class Kit
    {
        public Beam pole;
        public Beam slant;
        public float high;
        public int most;
    }

    /// <summary>
    /// One Kit per kind, built on first use and cleared on Unload.
    /// </summary>
    static readonly Dictionary<Kind, Kit> kits = new();

    /// <summary>
    /// Returns null for None or before ZNetScene exists. A cached kit is reused only while its pole
    /// prefab still exists; otherwise both beams are measured again.
    /// </summary>
    static Kit KitOf(Kind kind)
    {
        if (kind == Kind.None || ZNetScene.instance == null) return null;
        if (kits.TryGetValue(kind, out var s) && s.pole.prefab != null) return s;
        var pole = BeamOf(Poles[(int)kind]);
        var slant = BeamOf(Slant[(int)kind]);
        if (pole == null || slant == null) return null;
        var wear = pole.prefab.GetComponent<WearNTear>();
        // The span is kept at 0.5 m or more so the log and the division below stay finite.
        var span = Mathf.Max(pole.length, 0.5f);
        float support, lost, floor;
        Vanilla(wear.m_materialType, out support, out floor, out _, out lost);
        // Fraction of support left after one pole: with Wood, loss 0.125 per m and a 2 m pole, 1 -
        // 0.125 × 2.1 = 0.7375.
        var bare = 1f - lost * (span + 0.1f);
        // With Wood's minimum of 10 this is max(20, 15) = 20.
        var floors = Mathf.Max(TopSupport, 1.5f * floor);
        // With a 2 m pole, floor(64 / 2) = 32.
        var vessels = Mathf.FloorToInt(Highest / span);
        // Count of poles before support falls to the floor: ln(20/100) / ln(0.7375) = 5.28, so 1 +
        // 5 = 6, capped at 32. A material missing from Vanilla gives a loss of 0, so bare is 1 and
        // only Highest limits it; support at or below the floor allows 1.
        var most = bare >= 1f ? vessels :
            bare <= 0f || support <= floors ? 1 :
            Mathf.Min(vessels, 1 + Mathf.FloorToInt(
                Mathf.Log(floors / support) / Mathf.Log(bare)));
        s = new Kit { pole = pole, slant = slant, most = most,
            high = Measure(pole.prefab).max.y };
        kits[kind] = s;
        foreach (var part in new[] { pole, slant })
            RailPlugin.Log.LogInfo(
                $"rail poles: {part.prefab.name} is {part.length:0.00} m long and {part.thick:0.00} m thick, " +
                $"rising {Mathf.Asin(Mathf.Clamp01(part.axis.y)) * Mathf.Rad2Deg:0} degrees");
        RailPlugin.Log.LogInfo(
            $"rail poles: {pole.prefab.name} support {support:0} losing {lost:0.###} per m, " +
            $"at most {most} in a post, {most * span:0.#} m");
        return s;
    }

    /// <summary>
    /// Returns null, with an error in the log, if the prefab is missing or lacks Piece or
    /// WearNTear.
    /// </summary>
    static Beam BeamOf(string name)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null || prefab.GetComponent<Piece>() == null ||
            prefab.GetComponent<WearNTear>() == null)
        {
            RailPlugin.Log.LogError("rail poles: no " + name + " in the game");
            return null;
        }
        // The overall bounds give an upright first guess; it stays when the prefab has no
        // BoxCollider.
        var bounds = Measure(prefab);
        var beam = new Beam
        {
            prefab = prefab,
            middle = bounds.center,
            axis = Vector3.up,
            length = bounds.size.y,
            thick = Mathf.Min(bounds.size.x, bounds.size.z)
        };
        // Each box collider's own matrix is brought into the prefab root's frame, so nested and
        // rotated children measure in one frame.
        var toLocal = prefab.transform.worldToLocalMatrix;
        var longest = 0f;
        // measured from the colliders: a slanted beam's long extent runs
        // along a diagonal
        foreach (var col in prefab.GetComponentsInChildren<BoxCollider>(true))
        {
            var m = toLocal * col.transform.localToWorldMatrix;
            var extents = new[]
            {
                m.MultiplyVector(Vector3.right * col.size.x),
                m.MultiplyVector(Vector3.up * col.size.y),
                m.MultiplyVector(Vector3.forward * col.size.z)
            };
            // The longest of the box's three edge vectors is taken as its run; across all boxes
            // the longest such edge wins.
            var along = extents.OrderByDescending(v => v.magnitude).First();
            if (along.magnitude <= longest) continue;
            longest = along.magnitude;
            // Flipped to point upward, since Build and Put take axis.y as the rise and assume it
            // is not negative.
            beam.axis = along.y < 0f ? -along.normalized : along.normalized;
            beam.length = along.magnitude;
            beam.thick = extents.Min(v => v.magnitude);
        }
        return beam;
    }

    /// <summary>
    /// Unions every collider's box, in the prefab root's frame, by moving all eight corners, so
    /// rotated children are fully enclosed. Colliders that are not box, capsule or mesh (with a
    /// mesh) are skipped.
    /// </summary>
    static Bounds Measure(GameObject prefab)
    {
        var total = default(Bounds);
        var first = false;
        var toLocal = prefab.transform.worldToLocalMatrix;
        foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
        {
            Bounds b;
            switch (col)
            {
                case BoxCollider box:
                    b = new Bounds(box.center, box.size);
                    break;
                case CapsuleCollider cap:
                    var size = Vector3.one * cap.radius * 2f;
                    // The capsule's direction (0, 1 or 2 for x, y, z) gets its height, at least
                    // one diameter; the other two axes get the diameter.
                    size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                    b = new Bounds(cap.center, size);
                    break;
                case MeshCollider mesh when mesh.sharedMesh != null:
                    b = mesh.sharedMesh.bounds;
                    break;
                default:
                    continue;
            }
            var m = toLocal * col.transform.localToWorldMatrix;
            // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, so the loop visits
            // all eight corners.
            for (var i = 0; i < 8; i++)
            {
                var corner = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                // The first corner starts a zero-size box, so the default box at the origin is
                // never part of the union.
                if (!first) { total = new Bounds(corner, Vector3.zero); first = true; }
                total.Encapsulate(corner);
            }
        }
        // With no usable collider, falls back to a 0.2 × 2 × 0.2 box spanning y 0 to 2.
        return first ? total : new Bounds(Vector3.up, new Vector3(0.2f, 2f, 0.2f));
    }

    /// <summary>
    /// Null gives false; a piece qualifies by having a RailTrack, or a Station whose m_sign is
    /// false.
    /// </summary>
    static bool Takes(Piece piece)
    {
        var station = piece != null ? piece.GetComponent<Station>() : null;
        return piece != null && (piece.GetComponent<RailTrack>() != null ||
            (station != null && !station.m_sign));
    }

    static float Ground(Vector3 point) => ZoneSystem.instance.GetGroundHeight(point);

    /// <summary>
    /// tooHigh counts support points dropped because a tower would need more than the kit's most
    /// poles; any count above 0 blocks placement in Pay.
    /// </summary>
    class Plan
    {
        public readonly List<(GameObject, Vector3, Quaternion, Part)> parts = new();
        public int tooHigh;
    }

    /// <summary>
    /// Returns an empty plan when no kit can be made. Stations and tracks take different paths, and
    /// only the track path checks against posts already in the world.
    /// </summary>
    static Plan Make(GameObject piece, Kind kind)
    {
        var plan = new Plan();
        var kit = KitOf(kind);
        if (kit == null) return plan;
        var at = piece.transform;
        List<Vector3> taken;
        if (piece.GetComponent<Station>() != null)
        {
            // the deck under each rail
            var latter = Models.Load("station");
            foreach (var snap in latter.snaps)
            {
                // The inner point lies Apart toward z = 0: a snap at z = 5 gives an inner point at
                // z = 3.6 and a support midpoint at z = 4.3.
                var inner = snap - Vector3.forward * Mathf.Sign(snap.z) * Apart;
                var center = at.TransformPoint(inner);
                var outer = at.TransformPoint(snap);
                var across = new Vector3(outer.x - center.x, 0f, outer.z - center.z).normalized;
                // Struts on a station only anchor on the deck area OnDeck accepts, at the height
                // of the point passed in.
                Build(plan, kit, (center + outer) / 2f + Vector3.up * Gap, across,
                    at.right, p => OnDeck(at, p) ? p.y : (float?)null);
            }
            return plan;
        }
        var rail = piece.GetComponent<RailTrack>();
        // the track's lines are in local space, the ground and the placed
        // posts are in the world
        var world = Matrix4x4.TRS(at.position, at.rotation, Vector3.one);
        // Posts of legs already placed within 40 m, so a new track next to old legs does not stack
        // posts on them.
        taken = Placed(at.position).Where(p => p.Item2 == Part.Post).Select(p => p.Item1).ToList();
        foreach (var part in rail.Lines)
        {
            var line = new Line(ZDOID.None, part.Select(p => world.MultiplyPoint3x4(p)).ToArray());
            // every anchor stays a strut's reach clear of both ends
            var keep = kit.slant.length * Mathf.Sqrt(
                1f - kit.slant.axis.y * kit.slant.axis.y);
            var marks = new List<float>();
            // Example with keep 1.4 m on a 20 m line: marks at 1.4, 9.4 and 17.4, then 18.6 m,
            // which Covered then drops because it is only 1.2 m past the post at 17.4.
            if (line.Length < 2f * keep) marks.Add(line.Length / 2f);
            else
            {
                for (var at2 = keep; at2 <= line.Length - keep; at2 += Every)
                    marks.Add(at2);
                marks.Add(line.Length - keep);
            }
            var posts = new List<Vector3>();
            foreach (var to in marks)
            {
                line.At(to, out var spot, out var ahead);
                var flat = new Vector3(ahead.x, 0f, ahead.z);
                var forward = flat.normalized;
                // A purely vertical direction leaves no horizontal forward, so that mark is
                // skipped.
                if (forward == Vector3.zero || Covered(spot, forward, posts) ||
                    Covered(spot, forward, taken)) continue;
                // Recorded before Build, so even a spot Build refuses still blocks close marks on
                // this line.
                posts.Add(spot);
                var across = Vector3.Cross(Vector3.up, forward);
                var stood = Build(plan, kit, spot, across, forward,
                    p => TrackHeight(line, p));
                if (!stood) continue;
                // Only points that got towers add them to taken, where later lines of the same
                // piece check against them.
                taken.Add(spot - across * Rail);
                taken.Add(spot + across * Rail);
            }
        }
        return plan;
    }

    /// <summary>
    /// Gives the rail height a strut end can reach, or null when no track is there. Samples this
    /// line every 0.25 m and keeps the sample nearest horizontally, within 1 m (squared distance
    /// under 1) and within 3 m in height.
    /// </summary>
    static float? TrackHeight(Line line, Vector3 point)
    {
        // the nearest point of this line first, then any other track
        var best = 1f;
        float? height = null;
        for (var mark = 0f; mark <= line.Length + 0.01f; mark += 0.25f)
        {
            line.At(Mathf.Min(mark, line.Length), out var over, out _);
            var sq = new Vector2(over.x - point.x, over.z - point.z).sqrMagnitude;
            if (sq >= best || Mathf.Abs(over.y - point.y) >= 3f) continue;
            best = sq;
            height = over.y;
        }
        // Only when this line has no such sample, the nearest other track within 2.5 m is tried,
        // with the same 1 m horizontal limit.
        if (height == null && Graph.Nearest(point, 2.5f, out var track, out var where))
        {
            track.At(where, out var over, out _);
            if (new Vector2(over.x - point.x, over.z - point.z).sqrMagnitude < 1f)
                height = over.y;
        }
        return height;
    }

    static bool OnDeck(Transform station, Vector3 point)
    {
        // The deck is the band from x 1.25 to 3.85 and z within ±4 in the station's local frame.
        var inside = station.InverseTransformPoint(point);
        return inside.x >= 1.25f && inside.x <= 3.85f && Mathf.Abs(inside.z) <= 4f;
    }

    /// <summary>
    /// Collects the posts and struts under one rail point. Returns false when
    /// the point is too close to the ground or the posts would be too high.
    /// </summary>
    static bool Build(Plan plan, Kit kit, Vector3 point, Vector3 across,
        Vector3 forward, Func<Vector3, float?> over)
    {
        var up = Vector3.up;
        // Despite its name this is the rail underside, Gap below the point, where the tops of the
        // posts go.
        var ground = point.y - Gap;
        var left = point - across * Rail;
        var right = point + across * Rail;
        var standLeft = Ground(left);
        var standRight = Ground(right);
        // Returns false here without counting tooHigh, because the rail is already close to the
        // ground.
        if (ground - Mathf.Max(standLeft, standRight) <= Touch) return false;
        var count = new[] { left, right }
            .Select(p => Mathf.CeilToInt((ground - Ground(p) + Sink) / kit.pole.length));
        var steps = count.Max();
        // The taller tower decides; if it is over the limit both towers are dropped and tooHigh
        // rises.
        if (steps > kit.most)
        {
            plan.tooHigh++;
            return false;
        }
        var rise = up;
        var turn = Quaternion.LookRotation(forward, rise);
        var goal = ground;
        // Pole i of a tower is set so its top, kit.high above its pivot, sits at goal - i ×
        // length, stacking downward from the rail.
        foreach (var (tower, high) in new[] { (left, count.ElementAt(0)), (right, count.ElementAt(1)) })
            for (var i = 0; i < high; i++)
                plan.parts.Add((kit.pole.prefab,
                    new Vector3(tower.x, goal - i * kit.pole.length - kit.high, tower.z),
                    turn, Part.Post));

        // The strut's rise and run are the sine and cosine of its angle, taken from the measured
        // axis.
        var lift = kit.slant.axis.y;
        var run = Mathf.Sqrt(1f - lift * lift);
        var pull = kit.slant.length * run;
        foreach (var (tower, height) in new[] { (left, standLeft), (right, standRight) })
            // one strut each way along the rail, where there is track to hold
            foreach (var to in new[] { forward, -forward })
            {
                // The strut's upper end lies a strut's run away from the tower, so its lower end
                // comes back over the tower's own spot.
                var end = new Vector3(tower.x, point.y, tower.z) + to * pull;
                var wanted = over(end);
                if (wanted == null) continue;
                var way = to * run + up * lift;
                var anchor = new Vector3(end.x, wanted.Value - Gap, end.z);
                var bottom = anchor - way * kit.slant.length;
                // A strut is kept only if its bottom stays at least Sink above the tower's ground
                // and no higher than the rail underside at this point.
                if (bottom.y >= height + Sink && bottom.y <= goal)
                    Put(plan, kit.slant, (bottom + anchor) / 2f, way, Part.Knee);
            }
        return true;
    }

    /// <summary>
    /// Turns the beam's measured axis onto way and its own up (twist) toward world up, so the beam
    /// is not rolled about its length. The position subtracts the rotated middle, so the prefab's
    /// bounds center lands on center.
    /// </summary>
    static void Put(Plan plan, Beam beam, Vector3 center, Vector3 way, Part part)
    {
        // The way is turned upward to match the beam axis, which always points up.
        if (way.y < 0f) way = -way;
        var twist = Vector3.ProjectOnPlane(Vector3.up, beam.axis);
        // A vertical beam axis has no up to project, so its forward is used instead; the aim below
        // falls back the same way.
        if (twist.sqrMagnitude < 1e-4f) twist = Vector3.ProjectOnPlane(Vector3.forward, beam.axis);
        var aim = Vector3.ProjectOnPlane(Vector3.up, way);
        if (aim.sqrMagnitude < 1e-4f) aim = Vector3.forward;
        var turn = Quaternion.LookRotation(way, aim) *
            Quaternion.Inverse(Quaternion.LookRotation(beam.axis, twist));
        plan.parts.Add((beam.prefab, center - turn * beam.middle, turn, part));
    }

    /// <summary>
    /// A post covers the spot when it is within Near along the track and 1.2 m across. Its height
    /// must lie in a window that widens by half the along distance: at 4 m along, from 5 m below to
    /// 3 m above.
    /// </summary>
    static bool Covered(Vector3 spot, Vector3 forward, IEnumerable<Vector3> posts)
    {
        foreach (var pole in posts)
        {
            var away = pole - spot;
            var flat = new Vector3(away.x, 0f, away.z);
            var along = Vector3.Dot(flat, forward);
            var across = (flat - forward * along).magnitude;
            var reach = 0.5f * Mathf.Abs(along);
            if (Mathf.Abs(along) < Near && across < 1.2f &&
                away.y < 1f + reach && away.y > -3f - reach) return true;
        }
        return false;
    }

    /// <summary>
    /// Shared hit buffer for Placed; a sphere query keeps at most 1024 colliders in it.
    /// </summary>
    static readonly Collider[] found = new Collider[1024];

    /// <summary>Every leg near a point, one line each.</summary>
    public static string Around(Vector3 at, float radius)
    {
        // Scans every ZDO the ZDOMan holds, not just loaded objects, keeping legs within the
        // radius in x and z, nearest first.
        var legs = ZDOMan.instance.m_objectsByID.Values
            .Where(z => z.IsValid() && z.GetInt(Key, 0) > 0 &&
                new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).sqrMagnitude <= radius * radius)
            .OrderBy(z => new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).sqrMagnitude)
            .ToList();
        // The header counts every leg found, but only the nearest 200 get a line each; support
        // shows -1 when the ZDO has none set.
        var lines = new List<string> { legs.Count + " bent pieces within " + radius.ToString("0") +
            " m of " + at.x.ToString("0.0") + " " + at.z.ToString("0.0") };
        foreach (var z in legs.Take(200))
        {
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            var pos = z.GetPosition();
            var euler = z.GetRotation().eulerAngles;
            lines.Add($"{(prefab != null ? prefab.name : z.GetPrefab().ToString())} " +
                $"{(Part)z.GetInt(PartKey, 0)} {(Kind)z.GetInt(Key, 0)} " +
                $"at {pos.x:0.00} {pos.y:0.00} {pos.z:0.00} turned " +
                $"{euler.x:0} {euler.y:0} {euler.z:0}, " +
                $"support {z.GetFloat(ZDOVars.s_support, -1f):0.#}");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// False for a null or invalid view; a leg is any object whose ZDO has Key above 0.
    /// </summary>
    public static bool IsLeg(ZNetView view) => view != null && view.IsValid() &&
        view.GetZDO().GetInt(Key, 0) > 0;

    /// <summary>A stripped preview copy of a leg prefab, one per prefab and
    /// slot, kept across frames.</summary>
    static GameObject Ghost(GameObject prefab, int index)
    {
        // Index is the nth use of this prefab in the current plan, so each copy keeps its slot
        // from frame to frame and the pool grows only to the largest count seen.
        if (!pool.TryGetValue(prefab, out var list)) pool[prefab] = list = new();
        while (list.Count <= index)
        {
            if (shown == null)
            {
                shown = new GameObject("BelvodexLegGhosts");
                UnityEngine.Object.DontDestroyOnLoad(shown);
                // copies are made under an inactive root, so they never show
                // before they are moved
                templates = new GameObject("templates");
                templates.SetActive(false);
                templates.transform.SetParent(shown.transform, false);
            }
            var copy = UnityEngine.Object.Instantiate(prefab, templates.transform, false);
            // Every child is moved to the ghost layer so the copies are drawn like the build
            // ghost.
            Pieces.Strip(copy);
            var unbuilt = LayerMask.NameToLayer("ghost");
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = unbuilt;
            copy.transform.SetParent(shown.transform, false);
            list.Add(copy);
        }
        return list[index];
    }

    /// <summary>
    /// Deactivates every pooled copy; Preview calls it each frame before turning on just the copies
    /// the plan uses.
    /// </summary>
    static void HideAll()
    {
        foreach (var list in pool.Values)
            for (var i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].activeSelf) list[i].SetActive(false);
    }

    /// <summary>Whether a text field, a menu or the inventory is open, so
    /// the poles key does not act there.</summary>
    internal static bool Typing() =>
        Console.IsVisible() || TextInput.IsVisible() ||
        (Chat.instance != null && Chat.instance.HasFocus()) ||
        Menu.IsVisible() || InventoryGui.IsVisible();

    /// <summary>
    /// Rebuilds the plan only when none is cached, or the kind or prefab changed, it is over 0.5 s
    /// old, or the ghost moved more than 1 cm (squared 1e-4) or turned more than 0.1°; otherwise
    /// the cached plan is returned.
    /// </summary>
    static Plan Current(GameObject ghost, Piece piece)
    {
        var at = ghost.transform;
        var posed = last == null || lastKind != Chosen || lastPrefab != piece.name ||
            Time.time - lastTime > 0.5f || (at.position - lastAt).sqrMagnitude > 1e-4f ||
            Quaternion.Angle(at.rotation, lastTurn) > 0.1f;
        if (posed)
        {
            last = Make(ghost, Chosen);
            (lastAt, lastTurn, lastKind, lastPrefab, lastTime) =
                (at.position, at.rotation, Chosen, piece.name, Time.time);
        }
        return last;
    }

    /// <summary>The last preview plan, if it belongs to this piece and the
    /// chosen kind.</summary>
    static Plan PlanOf(Piece piece)
    {
        // The prefix test lets a stored name with a suffix, such as a copy's, still match the
        // piece's own name.
        if (piece == null || (int)Chosen == 0 || last == null || lastKind != Chosen ||
            lastPrefab == null || !lastPrefab.StartsWith(piece.name)) return null;
        return last;
    }

    /// <summary>
    /// What the planned poles cost, summed per item.
    /// </summary>
    static Dictionary<ItemDrop, int> PoleCost(Piece piece)
    {
        var cost = new Dictionary<ItemDrop, int>();
        var plan = PlanOf(piece);
        // No cost is shown when posts are too high or supports are free.
        if (plan == null || plan.tooHigh > 0 || Settings.FreeSupports) return cost;
        // Each requirement is multiplied by the number of copies: a pole needing 2 of an item,
        // used 6 times, adds 12.
        foreach (var (prefab, n) in Counts(plan))
            foreach (var r in prefab.GetComponent<Piece>().m_resources)
                if (r.m_resItem != null)
                    cost[r.m_resItem] = cost.TryGetValue(r.m_resItem, out var c)
                        ? c + r.m_amount * n : r.m_amount * n;
        return cost;
    }

    /// <summary>
    /// Grows the hud's requirement row to at least this many slots.
    /// </summary>
    static void Grow(Hud hud, int count)
    {
        var rows = hud.m_requirementItems;
        // At least two slots are needed, one to clone and two to measure the step between slots.
        if (rows == null || rows.Length < 2) return;
        var parent = rows[0].transform.parent;
        // with no layout group the new slots are placed by hand
        var grids = parent.GetComponent<LayoutGroup>() != null;
        // The original slot positions are read once per Hud and kept until Unload.
        if (homesOf != hud)
        {
            homesOf = hud;
            homes = rows.Select(s => ((RectTransform)s.transform).anchoredPosition).ToArray();
            RailPlugin.Log.LogInfo($"rail poles: the price row {parent.name} has {rows.Length} slots, " +
                $"{(grids ? "a layout group" : "fixed places")}, the first 2 at {homes[0]} and {homes[1]}");
        }
        while (hud.m_requirementItems.Length < count)
        {
            var copy = UnityEngine.Object.Instantiate(rows[0], parent, false);
            copy.name = "bf_price" + addedSlots.Count;
            addedSlots.Add(copy);
            var place = hud.m_requirementItems.Length;
            // Without a layout group each new slot continues the spacing of the first two: with
            // slots at (0,0) and (60,0), slot 5 goes to (300,0).
            if (!grids) ((RectTransform)copy.transform).anchoredPosition = homes[0] + (homes[1] - homes[0]) * place;
            hud.m_requirementItems = hud.m_requirementItems.Append(copy).ToArray();
        }
    }

    /// <summary>
    /// Shows the pole cost after the piece's own requirements, behind a "+",
    /// and flags the items the player is short of.
    /// </summary>
    static void PriceIcons(Hud hud, Piece piece)
    {
        // The "+" labels are hidden first, so a piece with no pole cost shows its plain
        // requirements.
        var rows = hud.m_requirementItems;
        if (rows == null || rows.Length < 2 || piece == null) return;

        foreach (var slot in rows)
        {
            var mark = slot.transform.Find(PlusName);
            if (mark != null) mark.gameObject.SetActive(false);
        }
        var cost = PoleCost(piece);
        // Cleared on every call and set again only if some item is short.
        PriceShort = false;
        if (cost.Count == 0 || !Takes(piece)) return;

        // The piece's own requirements fill the first slots, plus one more when it shows a
        // crafting station; the "+" takes the next slot and the pole items follow.
        var slots = piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0);
        Grow(hud, slots + 1 + cost.Count);
        rows = hud.m_requirementItems;

        var mark2 = rows[slots];
        mark2.SetActive(true);
        // HideRequirement clears the slot, so only the "+" label shows there.
        InventoryGui.HideRequirement(mark2.transform);
        var plus = mark2.transform.Find(PlusName);
        if (plus == null)
        {
            // a plus drawn the way the slot's own amount is
            var shown = mark2.transform.Find("res_amount").GetComponent<TMP_Text>();
            var tag = UnityEngine.Object.Instantiate(shown.gameObject, mark2.transform, false);
            tag.name = PlusName;
            var at = (RectTransform)tag.transform;
            at.pivot = at.anchorMin = at.anchorMax = new Vector2(0.5f, 0.5f);
            at.anchoredPosition = Vector2.zero;
            var text = tag.GetComponent<TMP_Text>();
            text.text = "+";
            text.fontSize = shown.fontSize * 2f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            plus = tag.transform;
        }
        plus.gameObject.SetActive(true);

        var player = Player.m_localPlayer;
        // While this global key is set, no item is flagged as short.
        var endless = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey((GlobalKeys)24);
        var next = slots + 1;
        foreach (var entry in cost)
        {
            var slot = rows[next++];
            slot.SetActive(true);
            InventoryGui.SetupRequirement(slot.transform,
                new Piece.Requirement { m_resItem = entry.Key, m_amount = entry.Value }, player, false, 0, 1);
            // the piece's own need of the same item counts too
            var need = entry.Value + piece.m_resources
                .Where(r => r.m_resItem == entry.Key).Sum(r => r.m_amount);
            // The player is flagged short when holding less than the poles' need plus the piece's
            // own need of that item.
            var short_ = Timber.Have(player, entry.Key.name) < need && !endless;
            PriceShort |= short_;
            slot.transform.Find("res_amount").GetComponent<TMP_Text>().color =
                short_ && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
        }
    }

    /// <summary>
    /// True under the no-cost cheat or while the piece's free-build global key is set.
    /// </summary>
    static bool Free(Player player, Piece piece) =>
        player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

    /// <summary>Every placed leg near a point, with its part.</summary>
    static List<(Vector3 point, Part kind)> Placed(Vector3 around)
    {
        var list = new List<(Vector3, Part)>();
        // Only colliders on the "piece" layer within 40 m are looked at.
        var hits = Physics.OverlapSphereNonAlloc(around, 40f, found,
            LayerMask.GetMask("piece"));
        var seen = new HashSet<ZNetView>();
        for (var i = 0; i < hits; i++)
        {
            var view = found[i].GetComponentInParent<ZNetView>();
            // A leg with several colliders is listed once, at its root's position.
            if (view == null || !seen.Add(view) || !IsLeg(view)) continue;
            list.Add((view.transform.position, (Part)view.GetZDO().GetInt(PartKey, 0)));
        }
        return list;
    }

    /// <summary>
    /// Pairs each prefab in the plan with how many times it occurs, the multiplier for costs.
    /// </summary>
    static IEnumerable<(GameObject, int)> Counts(Plan plan) => plan.parts
        .GroupBy(p => p.Item1).Select(g => (g.Key, g.Count()));

    /// <summary>
    /// The next pole kind up from the chosen one that reaches the ground
    /// under this ghost, or a note that none does.
    /// </summary>
    static string Reach(GameObject ghost)
    {
        // Tries each kind after the chosen one in enum order, building a full plan each time, and
        // names the first whose posts all fit.
        for (var at = Chosen + 1; at <= Kind.Iron; at++)
            if (Make(ghost, at).tooHigh == 0)
            {
                var down = PoleName(at);
                return Text.Get("poles_reach",
                    ("kind", char.ToUpper(down[0]) + down.Substring(1)),
                    ("key", Settings.LegsKey));
            }
        return Text.Get("poles_none_reach");
    }

    /// <summary>
    /// Marks the new object as a leg of the currently chosen kind with its part, then calms it and
    /// sets its creator; that SetCreator call reaches the Place postfix, which skips it while
    /// spawning is set.
    /// </summary>
    static void Spawn(GameObject prefab, Vector3 at, Quaternion turn, Part part, Player player)
    {
        var view = UnityEngine.Object.Instantiate(prefab, at, turn)
            .GetComponent<ZNetView>();
        var zdo = view.GetZDO();
        zdo.Set(Key, (int)Chosen);
        zdo.Set(PartKey, (int)part);
        // built for free, so nothing drops when it is removed
        if (Settings.FreeSupports) zdo.Set(FreeKey, true);
        var piece = view.GetComponent<Piece>();
        Calm(piece);
        piece.SetCreator(player.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
    }

    /// <summary>Legs are no target for monsters.</summary>
    static void Calm(Piece piece)
    {
        piece.m_randomTarget = false;
        piece.m_primaryTarget = false;
    }

    /// <summary>
    /// Structural values per material: max and min support and the loss per meter horizontally and
    /// vertically. Other materials give zeros and false, and KitOf uses only max, min and vertical.
    /// </summary>
    static bool Vanilla(WearNTear.MaterialType type, out float max, out float min,
        out float horizontal, out float vertical)
    {
        switch (type)
        {
            case WearNTear.MaterialType.Wood:
                max = 100; min = 10; vertical = 0.125f; horizontal = 0.2f; return true;
            case WearNTear.MaterialType.HardWood:
                max = 140; min = 10; vertical = 0.1f; horizontal = 0.1666667f; return true;
            case WearNTear.MaterialType.Iron:
                max = 1500; min = TopSupport; vertical = 1 / 13f; horizontal = 1 / 13f; return true;
            default:
                max = min = vertical = horizontal = 0; return false;
        }
    }

    /// <summary>
    /// The added slots are taken back out of the hud's array, so it returns to its first length
    /// before they are destroyed.
    /// </summary>
    public static void Unload()
    {
        if (homesOf != null)
        {
            homesOf.m_requirementItems = homesOf.m_requirementItems
                .Where(s => !addedSlots.Contains(s)).ToArray();
            foreach (var slot in homesOf.m_requirementItems)
            {
                var mark = slot != null ? slot.transform.Find(PlusName) : null;
                if (mark != null) UnityEngine.Object.Destroy(mark.gameObject);
            }
        }
        foreach (var slot in addedSlots)
            if (slot != null) UnityEngine.Object.Destroy(slot);
        addedSlots.Clear();
        homesOf = null;
        homes = null;
        // Destroying the root also removes every ghost copy under it, so the pool is just cleared.
        if (shown != null)
        {
            UnityEngine.Object.Destroy(shown);
            shown = null;
        }
        templates = null;
        pool.Clear();
        kits.Clear();
        last = null;
        placing = null;
    }

    /// <summary>
    /// Root of all ghost copies; it survives scene loads until Unload.
    /// </summary>
    static GameObject shown;
    // the inactive root new preview copies are made under
    static GameObject templates;
    // preview copies, one per prefab and slot
    static readonly Dictionary<GameObject, List<GameObject>> pool = new();
    /// <summary>
    /// The cached preview plan and, below it, the ghost pose, kind, prefab name and time it was
    /// built from.
    /// </summary>
    static Plan last;
    static Vector3 lastAt;
    static Quaternion lastTurn;
    static Kind lastKind;
    static string lastPrefab;
    static float lastTime;

    /// <summary>
    /// Anchored positions of the hud's original slots, used to place added slots by hand.
    /// </summary>
    static Vector2[] homes;
    /// <summary>
    /// The Hud those slots belong to; Unload restores its array.
    /// </summary>
    static Hud homesOf;
    /// <summary>The requirement slots added to the hud, removed again on
    /// unload.</summary>
    static readonly List<GameObject> addedSlots = new();

    /// <summary>
    /// Set by PriceIcons when the player is short of any pole or piece item.
    /// </summary>
    internal static bool PriceShort;

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    static class Preview
    {
        /// <summary>
        /// Priority 200 is below Harmony's normal 400, so this postfix runs after postfixes of
        /// normal priority.
        /// </summary>
        [HarmonyPriority(200)]
        static void Postfix(Player __instance)
        {
            // the preview is the local player's only
            if (__instance != Player.m_localPlayer) return;
            var ghost = __instance.m_placementGhost;
            var piece = ghost != null && ghost.activeSelf ? ghost.GetComponent<Piece>() : null;

            // Leaving a piece that takes legs hides the copies at once.
            if (!Takes(piece)) { HideAll(); return; }
            var vanilla = ghost.transform.Find("legs");
            // The ghost's own "legs" child is hidden whenever this preview applies.
            if (vanilla != null && vanilla.gameObject.activeSelf) vanilla.gameObject.SetActive(false);

            // No preview without a chosen kind or while the placement is already invalid.
            if ((int)Chosen == 0 || __instance.m_placementStatus != Player.PlacementStatus.Valid)
            {
                HideAll();
                return;
            }

            var plan = Current(ghost, piece);
            // All copies are hidden before the plan's own are turned back on, so copies from a
            // larger earlier plan disappear.
            HideAll();
            // posts past their reach make the placement invalid
            if (plan.tooHigh > 0)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }
            var used = new Dictionary<GameObject, int>();
            foreach (var (prefab, at, turn, _) in plan.parts)
            {
                // Counts uses per prefab, so the nth pole in the plan takes the nth pooled copy of
                // that prefab.
                used.TryGetValue(prefab, out var index);
                used[prefab] = index + 1;
                var copy = Ghost(prefab, index);
                copy.transform.SetPositionAndRotation(at, turn);
                copy.SetActive(true);
            }
        }
    }

    /// <summary>One key or one game button switches the pole kind while
    /// placing a piece that takes legs.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    static class Switch
    {
        /// <summary>
        /// The key needs its main key pressed this frame with all its modifiers held; the button is
        /// used only when one is set.
        /// </summary>
        static void Postfix()
        {
            var player = Player.m_localPlayer;
            var key = Settings.LegsKey;
            var typed = key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey) &&
                key.Modifiers.All(m => ZInput.GetKey(m));
            var button = Settings.PolesButton.Length > 0 &&
                ZInput.GetButtonDown(Settings.PolesButton);
            if (player == null || !player.InPlaceMode() || !Takes(player.GetSelectedPiece()) ||
                (!typed && !button)) return;
            var which = typed ? key.ToString() : Settings.PolesButton;
            if (Typing())
            {
                RailPlugin.Log.LogInfo("rail poles: " + which + " ignored, a menu or a text field is open");
                return;
            }
            // Cycles None, Wood, CoreWood, Iron and wraps back to None.
            Chosen = (Kind)(((int)Chosen + 1) % Names.Length);
            player.Message(MessageHud.MessageType.Center,
                Text.Get("msg_poles", ("kind", PoleName(Chosen))));
            // Refreshing the piece info redraws the description and the pole cost for the new
            // kind.
            Hud.instance.SetupPieceInfo(player.GetSelectedPiece());
            RailPlugin.Log.LogInfo("rail poles: " + which + " picks " + Names[(int)Chosen]);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    static class Info
    {
        /// <summary>
        /// Grows the row before the original method fills it, so there is a slot for each
        /// requirement and for the crafting station.
        /// </summary>
        static void Prefix(Hud __instance, Piece piece)
        {
            if (piece != null)
                Grow(__instance, piece.m_resources.Length +
                    (piece.m_craftingStation != null ? 1 : 0));
        }

        static void Postfix(Hud __instance, Piece piece)
        {
            if (Takes(piece))
            {
                // A missing plan gives false here, so the too-deep note shows only for a cached
                // plan over the limit.
                var deep = PlanOf(piece)?.tooHigh > 0;
                __instance.m_pieceDescription.text += "\n" +
                    Text.Get("poles_info", ("kind", PoleName(Chosen)), ("key", Settings.LegsKey)) +
                    (deep ? "\n" + Text.Get("poles_info_deep") : "");
            }
            // Runs for every piece, so the "+" labels are hidden again for pieces that take no
            // legs.
            PriceIcons(__instance, piece);
        }
    }

    /// <summary>
    /// The piece being placed, from Pay's prefix until SetCreator in Place or the finalizer clears
    /// it.
    /// </summary>
    static Piece placing;
    /// <summary>
    /// True while legs are spawned, so their own SetCreator calls are ignored by Place.
    /// </summary>
    static bool spawning;

    /// <summary>
    /// Refuses the placement when the posts cannot reach the ground or the
    /// player lacks what the piece and its poles cost together.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    static class Pay
    {
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Cleared on every call, so only a placement that passes here can spawn legs.
            placing = null;
            if (__instance != Player.m_localPlayer || !Takes(piece)) return true;
            placing = piece;
            var ghost = __instance.m_placementGhost;
            if ((int)Chosen == 0 || ghost == null) return true;
            // A fresh plan from the ghost, not the cached preview, decides here.
            var plan = Make(ghost, Chosen);
            var kit = KitOf(Chosen);
            if (kit != null && plan.tooHigh > 0)
            {
                __instance.Message(MessageHud.MessageType.Center, Text.Get("poles_too_deep",
                    ("kind", PoleName(Chosen)),
                    ("meters", (kit.most * kit.pole.length).ToString("0")),
                    ("reach", Reach(ghost))));
                placing = null;
                __result = false;
                return false;
            }
            // When nothing is charged or no legs are planned, the original runs with placing still
            // set.
            if (Settings.FreeSupports || Free(__instance, piece) || plan.parts.Count == 0) return true;
            // Sums the piece's own needs with those of all its poles per item, so an item both use
            // is checked once against the total.
            var needed = new Dictionary<ItemDrop, int>();
            foreach (var r in piece.m_resources.Where(r => r.m_resItem != null))
                needed[r.m_resItem] = needed.TryGetValue(r.m_resItem, out var n)
                    ? n + r.m_amount : r.m_amount;
            foreach (var (prefab, n) in Counts(plan))
                foreach (var r in prefab.GetComponent<Piece>().m_resources.Where(r => r.m_resItem != null))
                {
                    var each = r.m_amount * n;
                    needed[r.m_resItem] = needed.TryGetValue(r.m_resItem, out var c) ? c + each : each;
                }
            var missing = needed.Where(p => Timber.Have(__instance, p.Key.name) < p.Value).ToList();
            var bill = missing.Select(p => $"{p.Value} {Localization.instance.Localize(p.Key.m_itemData.m_shared.m_name)}").ToList();
            if (bill.Count == 0) return true;
            var need = string.Join(", ", missing.Select(p => $"{p.Key.name} needs {p.Value}, has {Timber.Have(__instance, p.Key.name)}, {Timber.InBackpack(__instance, p.Key.name)} of it in the backpack"));
            RailPlugin.Log.LogInfo($"rail poles: {Utils.GetPrefabName(piece.gameObject)} on {Chosen} poles refused, {need}, counted from {Timber.Source()}");
            __instance.Message(MessageHud.MessageType.Center,
                Text.Get("poles_need", ("count", plan.parts.Count), ("kind", PoleName(Chosen)),
                    ("missing", string.Join(", ", bill))));
            placing = null;
            __result = false;
            return false;
        }

        /// <summary>
        /// Runs after TryPlacePiece ends, even on an exception, so a placing value never lasts into
        /// a later call.
        /// </summary>
        static void Finalizer()
        {
            placing = null;
        }
    }

    /// <summary>Charges for and spawns the legs of a piece the local player
    /// just placed.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class Place
    {
        static void Postfix(Piece __instance)
        {
            // Acts only on the first SetCreator after a passed Pay, for the local player, on a
            // valid piece that takes legs.
            if (spawning || placing == null || Player.m_localPlayer == null ||
                !Takes(__instance) || __instance.m_nview == null ||
                !__instance.m_nview.IsValid()) return;
            var piece = placing;
            placing = null;
            var player = Player.m_localPlayer;
            if (__instance.GetComponent<Station>() != null)
                __instance.m_nview.GetZDO().Set(Station.Bare, true);
            if (Chosen == Kind.None) return;
            // The plan is made again from the placed piece itself, not from the ghost.
            var plan = Make(__instance.gameObject, Chosen);
            var kit = KitOf(Chosen);
            if (kit == null) return;
            if (plan.tooHigh > 0)
                player.Message(MessageHud.MessageType.Center, Text.Get("poles_left_out",
                    ("count", plan.tooHigh), ("kind", PoleName(Chosen)),
                    ("meters", (kit.most * kit.pole.length).ToString("0"))));
            // Points left out are reported before this, even if nothing else is planned.
            if (plan.parts.Count == 0) return;

            // Each pole prefab's recipe is charged once in one call with its copy count, unless
            // supports are free or the piece builds free.
            if (!Settings.FreeSupports && !Free(player, piece))
                foreach (var (prefab, n) in Counts(plan))
                    player.ConsumeResources(prefab.GetComponent<Piece>().m_resources, 0, -1, n);

            spawning = true;
            try
            {
                foreach (var (prefab, at, turn, part) in plan.parts)
                    Spawn(prefab, at, turn, part, player);
            }
            finally { spawning = false; }
            // The log line counts parts by kind, such as posts and knees.
            var count = string.Join(", ", plan.parts
                .GroupBy(p => p.Item4)
                .Select(g => $"{g.Count()} {g.Key}"));
            RailPlugin.Log.LogInfo($"rail poles: {Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position} " +
                $"stands on {Names[(int)Chosen]} poles: {count}");
        }
    }

    /// <summary>Loaded legs are no target for monsters either.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
    static class Loaded
    {
        static void Postfix(Piece __instance)
        {
            // Runs on every piece's Awake, so legs loaded from saved or received data are calmed
            // as well as new ones.
            if (IsLeg(__instance.m_nview)) Calm(__instance);
        }
    }

    /// <summary>Nothing comes back for a build nobody was charged for.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    static class NothingBack
    {
        /// <summary>
        /// Drops are skipped only for legs flagged free; other legs and every other piece drop as
        /// usual.
        /// </summary>
        static bool Prefix(Piece __instance) =>
            !IsLeg(__instance.m_nview) || !__instance.m_nview.GetZDO().GetBool(FreeKey);
    }

    /// <summary>Legs take no damage.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    static class NoHits
    {
        /// <summary>
        /// Skipping the original drops all damage sent to a leg, while other pieces are hit as
        /// usual.
        /// </summary>
        static bool Prefix(WearNTear __instance) => !IsLeg(__instance.m_nview);
    }
}
