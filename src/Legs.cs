/*
 * Plans, previews, charges for and spawns support poles under rail tracks and under stations that
 * are not signs. The Harmony patches drive it: Preview asks Current for a cached plan each frame
 * and shows pooled translucent copies, Info and PriceIcons add the poles' price to the hud, and
 * Pay refuses a placement that cannot reach the ground or cannot be paid. Place charges for and
 * spawns the planned parts, but only on a SetCreator call that comes while Pay has set placing
 * during the same TryPlacePiece call. Make turns a piece into a Plan: it samples points along the
 * track, finds the ground under each with Ground, stacks posts with Stack and adds knees with Put,
 * using a per-kind Kit measured once from the prefab colliders. Every spawned leg carries its
 * kind, part and payment on its ZDO, and Loaded, GiveBack and NoHits read these back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Belvodex;

/// Which kind of pole holds the track up. The plan is worked out from the shape of the track or station
/// being placed; posts are stacked from the track down to the ground, and the wood kinds add slanted knees.
public static class Legs
{
    /// <summary>
    /// The numeric values index Poles, Slant, Names and NameKeys and are stored on each leg's ZDO,
    /// so their order must match those arrays. None must stay zero, because IsLeg treats a stored
    /// value above zero as a leg.
    /// </summary>
    public enum Kind
    {
        None,
        Wood,
        CoreWood,
        Iron,
        DarkWood,
        Ashwood,
        Stone,
        Marble,
    }

    /// <summary>
    /// Stored as an int under PartKey on each spawned leg; Make reads it back through Placed to
    /// find the posts that already stand.
    /// </summary>
    private enum Part
    {
        /// <summary>A pole standing on the ground or on a piece below, stacked up to the track.</summary>
        Post,

        /// <summary>A slanted beam running from the track down beside a post.</summary>
        Knee = 5,
    }

    /// <summary>
    /// Measured once per prefab by BeamOf. Put uses middle and axis to place and turn the model,
    /// and Make uses length and thick for spacing.
    /// </summary>
    private sealed class Beam
    {
        /// <summary>The prefab, taken from <see cref="ZNetScene"/>.</summary>
        public GameObject prefab;

        /// <summary>The middle of the model's colliders, which is not the origin.</summary>
        public Vector3 middle;

        /// <summary>The way the model lies along in its own frame, pointing up.</summary>
        public Vector3 axis;

        /// <summary>
        /// Length of the longest box collider edge, or the height of the collider bounds when the
        /// model has no box collider.
        /// </summary>
        public float length;

        /// <summary>The narrower of the sides across its length.</summary>
        public float thick;
    }

    /// <summary>The pole and slanted beam of one kind, with how far a stack of its poles reaches.</summary>
    private sealed class Kit
    {
        public Beam pole;
        public Beam slant;
        /// <summary>
        /// high and low are the pole's collider top and bottom in its own frame; Stack subtracts
        /// high so that each post's top sits where it is wanted.
        /// </summary>
        public float high, low;

        /// <summary>Most poles that can stand on each other at once.</summary>
        public int most;

        /// <summary>Height of one planted post.</summary>
        public float step;

        /// <summary>How high the highest post can reach.</summary>
        public float Reach => most * step;
    }

    /// <summary>
    /// One planned set of legs: the parts to spawn in order, plus counts of legs left out and of
    /// what the posts stand on. Make builds a fresh Plan each time, and nothing changes it after
    /// Make returns.
    /// </summary>
    private sealed class Plan
    {
        /// <summary>
        /// Legs dropped because their stack would need more than Kit.most posts. Above zero,
        /// Preview marks the ghost invalid and Pay refuses the placement.
        /// </summary>
        public int tooHigh;
        /// <summary>
        /// Legs dropped because a rail graph line runs beneath them; these only show up in the log.
        /// </summary>
        public int overTrack;
        public readonly List<(GameObject prefab, Vector3 at, Quaternion turn, Part part)> parts = new();
        /// <summary>
        /// Keyed by the name Ground reports for the surface under each post, with one count per
        /// post.
        /// </summary>
        public readonly Dictionary<string, int> under = new();
    }

    /// <summary>
    /// Indexed by (int)Kind, and None has no pole. Slant below uses the same index; a null slant
    /// makes the kind a plain post kind with no knees.
    /// </summary>
    private static readonly string[] Poles = { null, "wood_pole2", "wood_pole_log", "woodiron_pole", "darkwood_pole", "ashwood_pole_2m", "stone_pillar", "blackmarble_column_1" };

    /// <summary>The slanted beam that goes with each pole, where there is one.</summary>
    private static readonly string[] Slant = { null, "wood_beam_45", "wood_log_45", "woodiron_beam_45", "darkwood_beam_45", "ashwood_wall_beam_45", null, null };

    /// <summary>Plain names for the log lines.</summary>
    private static readonly string[] Names = { "none", "wood", "core wood", "iron", "dark wood", "ashwood", "stone", "black marble" };

    /// <summary>Text keys, one per name above.</summary>
    private static readonly string[] NameKeys =
    {
        "poles_none", "poles_wood", "poles_corewood", "poles_iron", "poles_darkwood", "poles_ashwood",
        "poles_stone", "poles_marble"
    };

    /// <summary>Written on every leg: the kind, stored on the ZDO.</summary>
    public static readonly int Key = "bf_leg".GetStableHashCode();

    /// <summary>Set on a leg that was placed for free, so removing it gives nothing back.</summary>
    private static readonly int FreeKey = "bf_leg_free".GetStableHashCode();

    /// <summary>Which of its parts a leg is, stored on the ZDO.</summary>
    private static readonly int PartKey = "bf_leg_part".GetStableHashCode();

    /// <summary>
    /// Filled lazily by KitOf and cleared by Unload.
    /// </summary>
    private static readonly Dictionary<Kind, Kit> kits = new();

    /// <summary>
    /// Layers that Ground casts down through. Terrain colliders are still skipped hit by hit, so
    /// the terrain height always comes from GetGroundHeight.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
    /// <summary>
    /// Shared buffers reused by every call: Ground reads at most 64 hits per cast, and Placed reads
    /// at most 1024 colliders.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[64];
    private static readonly int terrainLayer = LayerMask.NameToLayer("terrain");
    private static readonly Collider[] found = new Collider[1024];

    /// <summary>Legs closer than this along the track to an existing one are not added.</summary>
    private const float Near = 7.5f;

    /// <summary>Half the track: points across it to ground each leg from.</summary>
    private const float Rail = 0.7f;

    /// <summary>Leg and ground within this, nothing is made.</summary>
    private const float Touch = 0.12f;

    private const float Sink = 0.3f;

    /// <summary>How deep the lowest post reaches into soil.</summary>
    private const float Clear = 0.3f;

    /// <summary>Room left between the top of the posts and the track.</summary>
    private const float Gap = 0.02f;

    /// <summary>The least support the highest post keeps.</summary>
    private const float TopSupport = 20f;

    /// <summary>Tallest a stack of posts is worked out to.</summary>
    private const float Highest = 64f;

    /// <summary>How far in from a station's corner its slanted legs start.</summary>
    private const float Apart = 1.4f;

    /// <summary>The station's deck, in its own frame: from <see cref="DeckNear"/> to <see cref="DeckFar"/> across, and <see cref="DeckHalf"/> either way along.</summary>
    private const float DeckNear = 1.25f;
    private const float DeckFar = 3.85f;
    private const float DeckHalf = 4f;

    /// <summary>Space between the two columns under a station corner.</summary>
    private const float ColumnGap = 0.4f;

    /// <summary>
    /// Used twice: Most multiplies the material's minimum support by it, and OverTrack adds it to
    /// the height kept clear above a track below.
    /// </summary>
    private const float Below = 1.5f;

    /// <summary>
    /// Price slots created by Grow; Unload takes them out of the hud and destroys them.
    /// </summary>
    private static readonly List<GameObject> addedSlots = new();

    /// <summary>
    /// Root of all preview copies, kept across scene loads. templates is an inactive child under
    /// which copies are made, so Pieces.Strip runs before a copy ever becomes active.
    /// </summary>
    private static GameObject shown;
    private static GameObject templates;

    /// <summary>The way, kind and start of what <see cref="Make"/> last returned, so that running it every frame costs nothing.</summary>
    private static Plan last;
    private static Vector3 lastAt;
    private static Quaternion lastTurn;
    private static Kind lastKind;
    private static string lastPrefab;
    private static float lastTime;

    /// <summary>Spacing along the track between legs.</summary>
    private const float Every = 8f;

    /// <summary>Translucent copies of each prefab, kept between frames for the preview.</summary>
    private static readonly Dictionary<GameObject, List<GameObject>> pool = new();

    /// <summary>
    /// The hud whose original slot positions are saved in homes. Grow lines new slots up from
    /// these, and Unload uses the hud to restore the price row.
    /// </summary>
    private static Hud homesOf;
    private static UnityEngine.Vector2[] homes;

    /// <summary>True when the player has too little material for the piece and its legs.</summary>
    internal static bool PriceShort;

    /// <summary>Name of the "+" label put between the piece's own price and the legs' price.</summary>
    private const string PlusName = "bf_plus";

    /// <summary>
    /// Set by Pay to the piece being placed and cleared by its Finalizer, so Place acts only on a
    /// SetCreator call made during the local player's TryPlacePiece.
    /// </summary>
    private static Piece placing;

    /// <summary>Set while our own legs are spawned, so they are not handed to <see cref="Place"/> again.</summary>
    private static bool spawning;

    /// <summary>
    /// Every kind's pole prefab and any slanting piece that goes with it.
    /// </summary>
    public static IEnumerable<string> Prefabs => Poles.Concat(Slant).Where(p => p != null);

    public static int KindCount => Names.Length;

    private static string PoleName(Kind kind) => Text.Get(NameKeys[(int)kind]);

    /// <summary>
    /// The choice is kept in Settings; Current and PlanOf compare it with lastKind to notice a
    /// change.
    /// </summary>
    public static Kind Chosen
    {
        get => Settings.LegsKind;
        set => Settings.SetLegs(value);
    }

    /// <summary>
    /// A cached kit is reused until its prefab has been destroyed, as Unity's null check reports,
    /// and then it is measured again. When a needed prefab is missing, nothing is cached, so the
    /// next call tries again.
    /// </summary>
    private static Kit KitOf(Kind kind)
    {
        if (kind == Kind.None || ZNetScene.instance == null) return null;
        if (kits.TryGetValue(kind, out var kit) && kit.pole.prefab != null) return kit;

        var pole = BeamOf(Poles[(int)kind]);
        var slant = Slant[(int)kind] != null ? BeamOf(Slant[(int)kind]) : null;
        if (pole == null || Slant[(int)kind] != null && slant == null) return null;

        var measured = Measure(pole.prefab);
        // Plain post kinds stack by their whole collider height; kinds with knees stack by the
        // pole's longest box edge.
        var step = slant == null ? measured.size.y : pole.length;
        var most = Most(pole.prefab, step);
        kit = new Kit
        {
            pole = pole, slant = slant, high = measured.max.y, low = measured.min.y, most = most, step = step
        };
        kits[kind] = kit;

        foreach (var beam in new[] { pole, slant }.Where(b => b != null))
        {
            RailPlugin.Log.LogInfo($"rail poles: {beam.prefab.name} is {beam.length:0.00} m long and {beam.thick:0.00} m thick, rising {Mathf.Asin(Mathf.Clamp01(beam.axis.y)) * Mathf.Rad2Deg:0} degrees");
        }

        RailPlugin.Log.LogInfo($"rail poles: {Names[(int)kind]} reaches {kit.Reach:0.#} m, at most {most} in a post");
        return kit;
    }

    /// <summary>How many of a pole can stand on each other under the game's support rule for its material, capped at <see cref="Highest"/> metres.</summary>
    private static int Most(GameObject prefab, float height)
    {
        // Treats the stack as identical poles whose support is multiplied by sag once per pole,
        // starting from the material's max support, and counts poles until the support would fall
        // below top. Example for wood with a 2 m pole: sag = 1 - 0.125 × 2.1 = 0.7375, top =
        // max(20, 1.5 × 10) = 20, and 1 + floor(ln(0.2) / ln(0.7375)) = 1 + floor(5.28) = 6 poles,
        // which reach 12 m.
        var wear = prefab.GetComponent<WearNTear>();
        // A pole shorter than half a metre counts as half a metre, so Highest / per is never more
        // than 128.
        var per = Mathf.Max(height, 0.5f);
        Vanilla(wear.m_materialType, out var max, out var min, out _, out var fall);
        var sag = 1f - fall * (per + 0.1f);
        var top = Mathf.Max(TopSupport, Below * min);
        var most = Mathf.FloorToInt(Highest / per);
        // A material that Vanilla does not know gives fall 0, so sag is 1 and only Highest caps
        // the count. A material whose max support is no more than top gets a single pole.
        var count = sag >= 1 ? most : sag <= 0 || max <= top ? 1 : Mathf.Min(most, 1 + Mathf.FloorToInt(Mathf.Log(top / max) / Mathf.Log(sag)));
        RailPlugin.Log.LogInfo($"rail poles: {prefab.name} support {max:0} losing {fall:0.###} per m, at most {count} on each other, {count * per:0.#} m");
        return count;
    }

    /// <summary>
    /// Requires both Piece and WearNTear, because the cost and support rules read those components
    /// later.
    /// </summary>
    private static GameObject PrefabOf(string name)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null || prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() == null)
        {
            RailPlugin.Log.LogError($"rail poles: no {name} in the game");
            return null;
        }
        return prefab;
    }

    /// <summary>
    /// Starts from the overall collider bounds. It then takes the single longest edge among all box
    /// colliders as the beam's axis and length, and the shortest edge of that box as its thickness.
    /// </summary>
    private static Beam BeamOf(string name)
    {
        var prefab = PrefabOf(name);
        if (prefab == null) return null;
        var covered = Measure(prefab);
        var beam = new Beam { prefab = prefab, middle = covered.center, axis = Vector3.up, length = covered.size.y, thick = Mathf.Min(covered.size.x, covered.size.z) };
        var local = prefab.transform.worldToLocalMatrix;
        var longest = 0f;
        foreach (var box in prefab.GetComponentsInChildren<BoxCollider>(true))
        {
            var matrix = local * box.transform.localToWorldMatrix;
            var sizes = new[] { matrix.MultiplyVector(Vector3.right * box.size.x), matrix.MultiplyVector(Vector3.up * box.size.y), matrix.MultiplyVector(Vector3.forward * box.size.z) };
            var side = sizes.OrderByDescending(s => s.magnitude).First();
            if (side.magnitude > longest)
            {
                longest = side.magnitude;
                // The axis is flipped to point upward, so axis.y is never negative and later
                // serves as the sine of the beam's rise.
                beam.axis = side.y < 0 ? -side.normalized : side.normalized;
                beam.length = side.magnitude;
                beam.thick = sizes.Min(s => s.magnitude);
            }
        }
        return beam;
    }

    /// <summary>The model's collider bounds in its own frame. Boxes, capsules and meshes; a model with none reads as a
    /// 0.2 x 2 x 0.2 post.</summary>
    private static Bounds Measure(GameObject prefab)
    {
        // Each collider's local box is carried into the prefab's frame corner by corner, so
        // rotated or offset children still widen the bounds.
        var covered = new Bounds();
        var any = false;
        var local = prefab.transform.worldToLocalMatrix;
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            Bounds box;
            switch (collider)
            {
                case BoxCollider one:
                    box = new Bounds(one.center, one.size);
                    break;
                case CapsuleCollider one:
                    var side = Vector3.one * one.radius * 2;
                    // The capsule's long side runs along its direction axis and is never shorter
                    // than its diameter.
                    side[one.direction] = Mathf.Max(one.height, one.radius * 2);
                    box = new Bounds(one.center, side);
                    break;
                case MeshCollider { sharedMesh: { } mesh }:
                    box = mesh.bounds;
                    break;
                default:
                    continue;
            }
            var matrix = local * collider.transform.localToWorldMatrix;
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick the minus or plus side on x, y and z, so the loop
                // visits all eight corners.
                var point = matrix.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                if (!any)
                {
                    covered = new Bounds(point, Vector3.zero);
                    any = true;
                }
                covered.Encapsulate(point);
            }
        }
        return any ? covered : new Bounds(Vector3.up, new Vector3(0.2f, 2, 0.2f));
    }

    /// <returns>true when the piece is a rail or a station that is not a sign.</returns>
    private static bool Takes(Piece piece) =>
        piece != null && (piece.GetComponent<RailTrack>() != null || piece.GetComponent<Station>() is { m_sign: false });

    /// <summary>The highest ground or supporting piece under a point, below <paramref name="top"/>; rails, stations and pieces that carry nothing are skipped.</summary>
    private static float Ground(Vector3 point, float top, out bool soil, out string on)
    {
        // Starts from the terrain height. Pieces hit by the downward cast replace it, and on names
        // what was found, for the log.
        var ground = ZoneSystem.instance.GetGroundHeight(point);
        soil = true;
        on = "terrain";
        // When the top is at or below the terrain, no cast is made.
        if (top <= ground) return ground;
        // The cast runs from the top to just under the terrain, so only things between the two are
        // seen.
        var count = Physics.RaycastNonAlloc(new Vector3(point.x, top, point.z), Vector3.down, hits, top - ground + 0.1f, GroundMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            var there = hits[i].collider;
            // Hits at or below the terrain, loose physics objects and terrain colliders are
            // ignored.
            if (hits[i].point.y <= ground || there.attachedRigidbody != null || there.gameObject.layer == terrainLayer) continue;
            var piece = there.GetComponentInParent<WearNTear>();
            // Pieces that carry no support, and other rails and stations, are never stood upon.
            if (piece && (!piece.m_supports || piece.GetComponent<RailTrack>() || piece.GetComponent<Station>())) continue;
            ground = hits[i].point.y;
            soil = false;
            var view = there.GetComponentInParent<ZNetView>();
            on = view ? Utils.GetPrefabName(view.gameObject) : there.gameObject.name;
        }

        return ground;
    }

    /// <summary>How many posts stand between a track at <paramref name="top"/> and the ground at <paramref name="ground"/>, reaching <see cref="Clear"/> into soil.</summary>
    private static int PoleCount(Kit kit, float top, float ground, bool soil) =>
        Mathf.Max(1, Mathf.CeilToInt((top - ground + (soil ? Clear : 0)) / kit.step));

    /// <summary>
    /// Returns an empty plan when the kind has no kit. Stations get legs at every corner snap of
    /// the station model. Tracks get a row of leg pairs spaced along each of the track's lines,
    /// skipping spots where a leg already stands.
    /// </summary>
    private static Plan Make(GameObject piece, Kind kind)
    {
        var plan = new Plan();
        var kit = KitOf(kind);
        if (kit == null) return plan;

        var at = piece.transform;
        if (piece.GetComponent<Station>())
        {
            foreach (var corner in Models.Load("station").snaps)
            {
                if (kit.slant == null)
                {
                    // Plain post kinds put two columns under each corner.
                    Columns(plan, kit, at, corner);
                }
                else
                {
                    // Kinds with knees build one leg pair centred between the corner and a point
                    // Apart metres in toward the middle along the station's length. The pair's
                    // posts spread along that line, and its knees run along the station's right.
                    var inner = at.TransformPoint(corner - Vector3.forward * Mathf.Sign(corner.z) * Apart);
                    var outer = at.TransformPoint(corner);
                    var way = new Vector3(outer.x - inner.x, 0, outer.z - inner.z).normalized;
                    // The point is raised by Gap because Build takes Gap off again, which leaves
                    // the posts' top at the corner's height. Knees may land only where OnDeck
                    // finds the deck.
                    Build(plan, kit, (inner + outer) / 2 + Vector3.up * Gap, way, at.right, 0, p => OnDeck(at, p) ? p.y : default(float?));
                }
            }
            return plan;
        }

        var track = piece.GetComponent<RailTrack>();
        // Track lines are stored in the piece's frame; this matrix carries them into world space
        // without scale.
        var world = Matrix4x4.TRS(at.position, at.rotation, Vector3.one);
        // Posts left by earlier placements near the piece are gathered once, so a new leg does not
        // stand beside an old one.
        var posts = Placed(at.position).Where(p => p.Item2 == Part.Post).Select(p => p.Item1).ToList();
        foreach (var centre in track.Lines)
        {
            var line = new Line(ZDOID.None, centre.Select(p => world.MultiplyPoint3x4(p)).ToArray());
            // How far a leg reaches along the track from its centre: half a pole for plain posts,
            // or the knee's level span for kinds with knees. Rungs stay this far inside each end
            // of the line.
            var radius = kit.slant == null ? kit.pole.thick / 2 : kit.slant.length * Mathf.Sqrt(1 - kit.slant.axis.y * kit.slant.axis.y);
            var rungs = new List<float>();
            // Example with radius 0.5 and Every 8: a 20 m line gives rungs at 0.5, 8.5, 16.5 and
            // 19.5, while a line shorter than 1 m gets one rung at its middle.
            if (line.Length < 2 * radius)
            {
                rungs.Add(line.Length / 2);
            }
            else
            {
                for (var rung = radius; rung <= line.Length - radius; rung += Every) rungs.Add(rung);
                rungs.Add(line.Length - radius);
            }

            var standing = new List<Vector3>();
            foreach (var along in rungs)
            {
                line.At(along, out var point, out var way);
                var flat = new Vector3(way.x, 0, way.z);
                var forward = flat.normalized;
                // A rung on a vertical tangent has no level direction and is skipped. So is a rung
                // near a leg already planned on this piece or standing from before, such as an end
                // rung within Near of the rung before it.
                if (forward == Vector3.zero || Covered(point, forward, standing) || Covered(point, forward, posts)) continue;
                // The rung is marked as standing even when Build later fails, so no other rung on
                // this piece lands beside it.
                standing.Add(point);
                var across = Vector3.Cross(Vector3.up, forward);
                // Rise over run of the track at this spot, with the run kept at least 0.01 so the
                // division never uses zero.
                var slope = Mathf.Abs(way.y) / Mathf.Max(new Vector2(way.x, way.z).magnitude, 0.01f);
                if (Build(plan, kit, point, across, forward, slope, p => TrackHeight(line, p)))
                {
                    // Only legs that were actually built count as existing posts for the piece's
                    // other lines.
                    posts.Add(point - across * Rail);
                    posts.Add(point + across * Rail);
                }
            }
        }

        return plan;
    }

    /// <summary>The track's height beside a point, from this way or else from the rail graph, or null where there is none within a metre.</summary>
    private static float? TrackHeight(Line line, Vector3 point)
    {
        // Samples the line every quarter metre and keeps the sample nearest the point in plan
        // view. The sample must be within 1 m across (squared distance below 1) and within 3 m up
        // or down.
        var least = 1f;
        float? height = null;
        for (float along = 0; along <= line.Length + 0.01f; along += .25f)
        {
            line.At(Mathf.Min(along, line.Length), out var ahead, out _);
            var across = new Vector2(ahead.x - point.x, ahead.z - point.z).sqrMagnitude;
            if (across < least && Mathf.Abs(ahead.y - point.y) < 3)
            {
                least = across;
                height = ahead.y;
            }
        }

        // Where this line gives nothing, the nearest rail graph line within 2.5 m is tried, with
        // the same 1 m limit across.
        if (height == null && Graph.Nearest(point, 2.5f, out var near, out var edge))
        {
            near.At(edge, out var there, out _);
            if (new Vector2(there.x - point.x, there.z - point.z).sqrMagnitude < 1)
                height = there.y;
        }

        return height;
    }

    /// <summary>Whether a point lies over the station's deck.</summary>
    private static bool OnDeck(Transform station, Vector3 point)
    {
        // Example: a point 2 m to the station's right and 3 m along it lies on the deck, since
        // 1.25 ≤ 2 ≤ 3.85 and 3 ≤ 4.
        var local = station.InverseTransformPoint(point);
        return local.x >= DeckNear && local.x <= DeckFar && Mathf.Abs(local.z) <= DeckHalf;
    }

    /// <summary>Two posts under a station's corner, kept inside the deck.</summary>
    private static void Columns(Plan plan, Kit kit, Transform station, Vector3 corner)
    {
        // The corner is pulled inside the deck by half the pole's thickness on each side. The
        // second column sits one thickness plus ColumnGap further toward the middle along z.
        var half = kit.pole.thick / 2;
        var sign = Mathf.Sign(corner.z);
        var outer = new Vector3(Mathf.Clamp(corner.x, DeckNear + half, DeckFar - half), corner.y, sign * Mathf.Min(Mathf.Abs(corner.z), DeckHalf - half));
        var inner = outer - Vector3.forward * sign * (kit.pole.thick + ColumnGap);
        // Both columns face the station's right.
        var turn = Quaternion.LookRotation(station.right);
        foreach (var point in new[] { outer, inner })
        {
            var at = station.TransformPoint(point);
            var ground = Ground(at, at.y, out var soil, out var on);
            if (at.y - ground <= Touch) continue;
            // The width kept clear of tracks below is 2 m plus the deck reach setting plus half a
            // pole.
            if (OverTrack(new[] { at }, 2f + Settings.DeckReachLeftRight + half, at.y, ground)) { plan.overTrack++; continue; }
            var count = PoleCount(kit, at.y, ground, soil);
            if (count > kit.most) { plan.tooHigh++; continue; }
            plan.under.TryGetValue(on, out var had);
            plan.under[on] = had + 1;
            Stack(plan, kit.pole.prefab, at, turn, at.y, ground, soil, count, kit.step, kit.high, kit.low);
        }
    }

    /// <summary>Posts from <paramref name="top"/> down to the ground; on a piece rather than soil, the last one is raised to stand on it but never above the top.</summary>
    private static void Stack(Plan plan, GameObject prefab, Vector3 at, Quaternion turn, float top, float ground, bool soil, int count, float height, float high, float low)
    {
        // Post i hangs i steps below the top, and subtracting high puts each post's collider top
        // at its spot, so the first post meets the top. Example with top 10, step 2 and high 2:
        // the lifts are 8, 6 and 4. On a piece, the last post is raised until its bottom (lift +
        // low) is no lower than the ground, but never above the first post.
        for (var i = 0; i < count; i++)
        {
            var lift = top - i * height - high;
            if (!soil && i == count - 1) lift = Mathf.Min(Mathf.Max(lift, ground - low), top - high);
            plan.parts.Add((prefab, new Vector3(at.x, lift, at.z), turn, Part.Post));
        }
    }

    /// <param name="over">The track's height at a point beside this one, or null where there is none.</param>
    private static bool Build(Plan plan, Kit kit, Vector3 point, Vector3 across, Vector3 forward, float slope, Func<Vector3, float?> over)
    {
        // Plain post kinds lower their top by the slope times half a pole, so a post on a rising
        // track does not reach into it. Example: a slope of 0.1 and a 0.4 m pole lower it by 0.02
        // m.
        var top = point.y - Gap - (kit.slant == null ? slope * kit.pole.thick / 2 : 0);
        // The two posts stand Rail metres to either side of the track centre, across the track.
        var a = point - across * Rail;
        var b = point + across * Rail;
        var groundA = Ground(a, top, out var soilA, out var onA);
        var groundB = Ground(b, top, out var soilB, out var onB);
        // The pair is skipped when the higher of the two grounds is within Touch of the top.
        if (top - Mathf.Max(groundA, groundB) <= Touch) return false;
        // The knee's level span. The ends of the knees are checked for tracks below together with
        // the posts.
        var reach = kit.slant == null ? 0f : kit.slant.length * Mathf.Sqrt(1 - kit.slant.axis.y * kit.slant.axis.y);

        // No leg is put down over another track below, checked at both posts and the ends of their knees.
        if (OverTrack(new[] { a, b, a + forward * reach, a - forward * reach, b + forward * reach, b - forward * reach }, 2f + Settings.DeckReachLeftRight + kit.pole.thick / 2, top, Mathf.Min(groundA, groundB)))
        {
            plan.overTrack++;
            return false;
        }

        // Example: top 10, soil at 3 and step 2 give ceil((7 + 0.3) / 2) = 4 posts. The pair is
        // refused when either side needs more posts than the kit allows.
        var countA = PoleCount(kit, top, groundA, soilA);
        var countB = PoleCount(kit, top, groundB, soilB);
        if (Mathf.Max(countA, countB) > kit.most) { plan.tooHigh++; return false; }
        // Both posts are counted under what they stand on, but only once the pair has been
        // accepted.
        foreach (var on in new[] { onA, onB })
        {
            plan.under.TryGetValue(on, out var had);
            plan.under[on] = had + 1;
        }

        var up = Vector3.up;
        var turn = Quaternion.LookRotation(forward, up);
        foreach (var (leg, count, ground, soil) in new[] { (a, countA, groundA, soilA), (b, countB, groundB, soilB) })
        {
            Stack(plan, kit.pole.prefab, leg, turn, top, ground, soil, count, kit.step, kit.high, kit.low);
        }

        if (kit.slant == null) return true;

        // axis.y is the sine of the knee's rise and level is its cosine. For a 2 m beam at 45
        // degrees, span = 2 × 0.707 = 1.41 m.
        var tilt = kit.slant.axis.y;
        var level = Mathf.Sqrt(1 - tilt * tilt);
        var span = kit.slant.length * level;
        foreach (var (leg, ground) in new[] { (a, groundA), (b, groundB) })
        {
            foreach (var forwards in new[] { forward, -forward })
            {
                // Up to four knees per pair: one each way along the track from each post, each
                // ending span metres out at the track's height.
                var ahead = new Vector3(leg.x, point.y, leg.z) + forwards * span;
                // No knee is placed where over gives no track or deck height at that spot.
                var there = over(ahead);
                if (there == null) continue;
                var descent = forwards * level + up * tilt;
                // atBottom is the knee's end under the track, Gap below it. atTop is found by
                // going back the beam's length down toward the post, which is 1.41 m in and 1.41 m
                // down in the example above.
                var atBottom = new Vector3(ahead.x, there.Value - Gap, ahead.z);
                var atTop = atBottom - descent * kit.slant.length;
                // A knee is left out when its end by the post would be under ground plus Clear or
                // above the posts' top.
                if (atTop.y < ground + Clear || atTop.y > top) continue;
                Put(plan, kit.slant, (atTop + atBottom) / 2, descent, Part.Knee);
            }
        }

        return true;
    }

    /// <summary>Whether any line of the rail graph comes within <paramref name="wide"/> of any of <paramref name="points"/> at a height between <paramref name="ground"/> and <paramref name="top"/>.</summary>
    private static bool OverTrack(Vector3[] points, float wide, float top, float ground)
    {
        // A track counts when it runs at least this far under the top, but no more than this far
        // under the ground.
        var below = Below + Settings.DeckHeight + Clear;
        var middle = points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Length;

        // Lines whose first point is far beyond the points are skipped.
        var wide2 = wide * wide;
        // The squared cutoff comes from wide, plus the widest spread of the points from their
        // middle, plus a 40 m margin. Example: wide 3 and a spread of 1 give 44 m.
        var cutoff = (wide + points.Max(p => new Vector2(p.x - middle.x, p.z - middle.z).magnitude) + 40) * (wide + points.Max(p => new Vector2(p.x - middle.x, p.z - middle.z).magnitude) + 40);
        foreach (var line in Graph.Lines)
        {
            var end = line.points[0];
            if (new Vector2(end.x - middle.x, end.z - middle.z).sqrMagnitude > cutoff) continue;
            for (var at = 0; at + 1 < line.points.Length; at++)
            {
                var one = line.points[at];
                var two = line.points[at + 1];
                var bend = new Vector2(two.x - one.x, two.z - one.z);
                foreach (var ours in points)
                {
                    var spot = new Vector2(ours.x - one.x, ours.z - one.z);
                    // Projects each point onto the segment in plan view, clamped to the segment's
                    // ends, and interpolates the track height at that spot.
                    var along = Mathf.Clamp01(Vector2.Dot(spot, bend) / Mathf.Max(bend.sqrMagnitude, 1e-6f));
                    var heightHere = Mathf.Lerp(one.y, two.y, along);
                    if ((spot - bend * along).sqrMagnitude < wide2 && heightHere < top - below && heightHere + below > ground) return true;
                }
            }
        }

        return false;
    }

    private static void Put(Plan plan, Beam part, Vector3 center, Vector3 way, Part kind)
    {
        // The wanted way is flipped to point upward, the same way as the stored axis.
        if (way.y < 0) way = -way;

        // Turns the beam's own axis onto the wanted way, keeping its up side up.
        var model = Vector3.ProjectOnPlane(Vector3.up, part.axis);
        // When the beam's axis is vertical, up has no part across it, so forward serves as the
        // model's reference side instead; the wanted way is handled the same way.
        if (model.sqrMagnitude < 1e-4f) model = Vector3.ProjectOnPlane(Vector3.forward, part.axis);
        var want = Vector3.ProjectOnPlane(Vector3.up, way);
        if (want.sqrMagnitude < 1e-4f) want = Vector3.forward;
        // The inverse turn takes the model's axis to forward and its reference side to up; the
        // second turn then takes those to the wanted way and its up.
        var turn = Quaternion.LookRotation(way, want) * Quaternion.Inverse(Quaternion.LookRotation(part.axis, model));
        // The model's collider middle, not its origin, is placed at center.
        plan.parts.Add((part.prefab, center - turn * part.middle, turn, kind));
    }

    /// <returns>true when a post already stands near enough to this spot.</returns>
    private static bool Covered(Vector3 spot, Vector3 forward, IEnumerable<Vector3> posts)
    {
        foreach (var near in posts)
        {
            // Measures the other post's offset along and across the track. That post covers the
            // spot when it is within Near along, within 1.2 m across, and inside a height window
            // that widens by half a metre per metre along; at the spot itself the window runs from
            // 3 m below to 1 m above.
            var away = near - spot;
            var flat = new Vector3(away.x, 0, away.z);
            var along = Vector3.Dot(flat, forward);
            var side = (flat - forward * along).magnitude;
            if (Mathf.Abs(along) < Near && side < 1.2f && away.y < 1 + Mathf.Abs(along) * 0.5f && away.y > -3 - Mathf.Abs(along) * 0.5f)
                return true;
        }

        return false;
    }

    /// <summary>Every leg within 40 m, with its position and which part it is.</summary>
    private static List<(Vector3, Part)> Placed(Vector3 around)
    {
        // Many colliders share one view, so each view is counted once, and only objects with a
        // stored leg kind count.
        var posts = new List<(Vector3, Part)>();
        var got = Physics.OverlapSphereNonAlloc(around, 40, found, LayerMask.GetMask("piece"));
        var earlier = new HashSet<ZNetView>();
        for (var i = 0; i < got; i++)
        {
            var view = found[i].GetComponentInParent<ZNetView>();
            if (view == null || !earlier.Add(view) || !IsLeg(view)) continue;
            posts.Add((view.transform.position, (Part)view.GetZDO().GetInt(PartKey)));
        }
        return posts;
    }

    /// <summary>A text listing of the legs within a distance of a point.</summary>
    public static string Around(Vector3 at, float radius)
    {
        // Reads the ZDOs this client holds rather than scene objects, and measures distance in
        // plan view only.
        var found = ZDOMan.instance.m_objectsByID.Values
            .Where(z => z.IsValid() && z.GetInt(Key) > 0 && new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).sqrMagnitude <= radius * radius)
            .OrderBy(z => new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).sqrMagnitude)
            .ToList();
        var lines = new List<string> { $"{found.Count} bent pieces within {radius:0} m of {at.x:0.0} {at.z:0.0}" };
        foreach (var zdo in found.Take(200))
        {
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var spot = zdo.GetPosition();
            var turn = zdo.GetRotation().eulerAngles;
            // Support prints as -1 when the ZDO has none stored.
            lines.Add($"{(prefab != null ? prefab.name : zdo.GetPrefab().ToString())} {(Part)zdo.GetInt(PartKey)} {(Kind)zdo.GetInt(Key)} at {spot.x:0.00} {spot.y:0.00} {spot.z:0.00} turned {turn.x:0} {turn.y:0} {turn.z:0}, support {zdo.GetFloat(ZDOVars.s_support, -1):0.#}");
        }

        return string.Join("\n", lines);
    }

    public static bool IsLeg(ZNetView view) => view != null && view.IsValid() && view.GetZDO().GetInt(Key) > 0;

    /// <summary>The index-th translucent copy of a prefab, kept between frames.</summary>
    private static GameObject Ghost(GameObject prefab, int index)
    {
        // Copies are made on demand up to the needed index and reused after that. Preview asks for
        // index n of a prefab when it needs the (n+1)th copy of that prefab in one plan.
        if (!pool.TryGetValue(prefab, out var spare)) pool[prefab] = spare = new List<GameObject>();
        while (spare.Count <= index)
        {
            if (shown == null)
            {
                shown = new GameObject("BelvodexLegGhosts");
                UnityEngine.Object.DontDestroyOnLoad(shown);
                templates = new GameObject("templates");
                templates.SetActive(false);
                templates.transform.SetParent(shown.transform, false);
            }

            // Made under the inactive templates object so the copy does not wake before
            // Pieces.Strip runs, and then moved under the shown root.
            var copy = UnityEngine.Object.Instantiate(prefab, templates.transform, false);
            Pieces.Strip(copy);
            var ghostLayer = LayerMask.NameToLayer("ghost");
            // Every child goes on the ghost layer.
            foreach (var there in copy.GetComponentsInChildren<Transform>(true)) there.gameObject.layer = ghostLayer;
            copy.transform.SetParent(shown.transform, false);
            spare.Add(copy);
        }

        return spare[index];
    }

    /// <summary>
    /// Deactivates every pooled copy. Preview calls it before showing the current plan, so copies
    /// beyond the plan's count stay hidden.
    /// </summary>
    private static void HideAll()
    {
        foreach (var spare in pool.Values)
            for (var i = 0; i < spare.Count; i++)
                if (spare[i] != null && spare[i].activeSelf) spare[i].SetActive(false);
    }

    /// <summary>
    /// True while the console, a text input, chat, a menu or the inventory is up; Switch then
    /// ignores the key.
    /// </summary>
    internal static bool Typing() =>
        Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
        Menu.IsVisible() || InventoryGui.IsVisible();


    /// <returns>the plan for the ghost as it stands, worked out again only when it moved, the kind changed or half a second passed.</returns>
    private static Plan Current(GameObject ghost, Piece piece)
    {
        // The plan is made again when there is none, when the chosen kind or the piece name
        // changed, or when half a second has passed. It is also made again when the ghost moved
        // more than 1 cm (squared distance 0.0001) or turned more than 0.1 degrees. The timer
        // means that changes under a ghost that has not moved are still picked up within half a
        // second.
        var at = ghost.transform;
        if (last == null || lastKind != Chosen || lastPrefab != piece.name || Time.time - lastTime > 0.5f ||
            (at.position - lastAt).sqrMagnitude > 0.0001f || Quaternion.Angle(at.rotation, lastTurn) > 0.1f)
        {
            last = Make(ghost, Chosen);
            lastAt = at.position;
            lastTurn = at.rotation;
            lastKind = Chosen;
            lastPrefab = piece.name;
            lastTime = Time.time;
        }

        return last;
    }

    /// <returns>the last plan, when it was made for this piece and the chosen kind; else null.</returns>
    private static Plan PlanOf(Piece piece) =>
        piece != null && Chosen != Kind.None && last != null && lastKind == Chosen && lastPrefab != null && lastPrefab.StartsWith(piece.name) ? last : null;

    /// <returns>what <see cref="PlanOf"/> costs the player; empty when there is no plan or it reaches too deep.</returns>
    private static Dictionary<ItemDrop, int> PoleCost(Piece piece)
    {
        // A plan that reaches too deep costs nothing here, so the price row shows no pole prices
        // for it.
        var plan = PlanOf(piece);
        return plan == null || plan.tooHigh > 0 ? new Dictionary<ItemDrop, int>() : PlanCost(plan);
    }

    /// <summary>
    /// A support cost of zero or less makes every leg free: legs are marked free when spawned and
    /// every charge is skipped.
    /// </summary>
    private static bool FreeParts => Settings.SupportCost <= 0;

    /// <returns>what the plan's pieces cost in the game's own recipes.</returns>
    private static Dictionary<ItemDrop, int> VanillaCost(Plan plan)
    {
        // Multiplies each prefab's recipe by how many of that prefab the plan spawns, and sums per
        // material.
        var need = new Dictionary<ItemDrop, int>();
        foreach (var (spawn, count) in Counts(plan))
            foreach (var part in spawn.GetComponent<Piece>().m_resources.Where(r => r.m_resItem != null && r.m_amount > 0))
                need[part.m_resItem] = (need.TryGetValue(part.m_resItem, out var had) ? had : 0) + part.m_amount * count;
        return need;
    }

    /// <returns>the server's support cost percent of <see cref="VanillaCost"/>, at least 1 of each material; empty when free.</returns>
    private static Dictionary<ItemDrop, int> PlanCost(Plan plan)
    {
        if (FreeParts) return new Dictionary<ItemDrop, int>();
        // Example: at 50 percent, 7 wood becomes round(3.5) = 4, since Mathf.RoundToInt rounds
        // halves to even. 1 wood at 10 percent rounds to 0 and is raised to 1.
        return VanillaCost(plan).ToDictionary(p => p.Key, p => Mathf.Max(1, Mathf.RoundToInt(p.Value * Settings.SupportCost / 100f)));
    }

    /// <returns>what each of the plan's parts was paid with, to be stored on it; null when the cost is the full or no price.</returns>
    private static string[] Shares(Plan plan)
    {
        // Spreads the charged amount over the parts in order, using running totals so that the
        // amounts per part add up exactly to the charge. Example: 3 posts of 2 wood each at 50
        // percent are charged 3 wood; running totals of 2, 4 and 6 out of 6 give round(1),
        // round(2) and round(3), so each post stores 1. A part that got nothing stores "-".
        if (Settings.SupportCost == 100 || FreeParts) return null;
        var spends = VanillaCost(plan);
        var gets = PlanCost(plan);
        var kept = new Dictionary<ItemDrop, int>();
        var stored = new string[plan.parts.Count];
        for (var i = 0; i < plan.parts.Count; i++)
        {
            var pieces = new List<string>();
            foreach (var part in plan.parts[i].prefab.GetComponent<Piece>().m_resources.Where(r => r.m_resItem != null && r.m_amount > 0))
            {
                var had = kept.TryGetValue(part.m_resItem, out var count) ? count : 0;
                var now = had + part.m_amount;
                kept[part.m_resItem] = now;
                var amount = Mathf.RoundToInt(gets[part.m_resItem] * (float)now / spends[part.m_resItem]) -
                          Mathf.RoundToInt(gets[part.m_resItem] * (float)had / spends[part.m_resItem]);
                if (amount > 0) pieces.Add($"{part.m_resItem.name} {amount}");
            }

            stored[i] = pieces.Count > 0 ? string.Join(", ", pieces) : "-";
        }
        return stored;
    }

    /// <summary>Adds slots to the hud's price row until it has <paramref name="count"/>; without a layout group they are placed on from the first two.</summary>
    private static void Grow(Hud hud, int count)
    {
        // Needs at least two slots, because the gap between the first two is the step for new
        // ones.
        var stock = hud.m_requirementItems;
        if (stock is not { Length: > 1 }) return;
        var row = stock[0].transform.parent;

        // With a layout group, the row arranges new slots itself. Otherwise each new slot goes at
        // the first slot's position plus its index times that first step.
        var packed = row.GetComponent<LayoutGroup>() != null;
        // Original positions are read once per hud, before any slot is added.
        if (homesOf != hud)
        {
            homesOf = hud;
            homes = stock.Select(s => ((RectTransform)s.transform).anchoredPosition).ToArray();
            RailPlugin.Log.LogInfo($"rail poles: the price row {row.name} has {stock.Length} slots, {(packed ? "a layout group" : "fixed places")}, the first 2 at {homes[0]} and {homes[1]}");
        }

        while (hud.m_requirementItems.Length < count)
        {
            // New slots are copies of the first slot and are remembered so that Unload can take
            // them out again.
            var added = UnityEngine.Object.Instantiate(stock[0], row, false);
            added.name = $"bf_price{addedSlots.Count}";
            addedSlots.Add(added);
            var slot = hud.m_requirementItems.Length;
            if (!packed)
            {
                ((RectTransform)added.transform).anchoredPosition = homes[0] + (homes[1] - homes[0]) * slot;
            }

            hud.m_requirementItems = hud.m_requirementItems.Append(added).ToArray();
        }
    }

    /// <summary>Shows the poles' prices in the row after the piece's own: a "+" slot first, then each material.</summary>
    private static void PriceIcons(Hud hud, Piece piece)
    {
        var stock = hud.m_requirementItems;
        if (stock is not { Length: >= 2 } || piece == null) return;

        // Plus labels left from an earlier piece are hidden first, so a piece without pole prices
        // shows none.
        foreach (var slot in stock)
        {
            var label = slot.transform.Find(PlusName);
            if (label != null) label.gameObject.SetActive(false);
        }

        var need = PoleCost(piece);
        // PriceShort is reset on every refresh and set again only for a material that falls short.
        PriceShort = false;
        if (need.Count == 0 || !Takes(piece)) return;

        // The piece's own price fills one slot per resource plus one for a crafting station, so
        // the plus slot comes right after those.
        var own = piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0);
        Grow(hud, own + 1 + need.Count);
        stock = hud.m_requirementItems;

        var plusSlot = stock[own];
        plusSlot.SetActive(true);
        // The plus slot shows no item, only the "+" label made below.
        InventoryGui.HideRequirement(plusSlot.transform);

        // The label is made once per slot by copying the amount text, centred and doubled in size,
        // and is reused after that.
        if (plusSlot.transform.Find(PlusName) is not { } plus)
        {
            var amount = plusSlot.transform.Find("res_amount").GetComponent<TextMeshProUGUI>();
            var label = UnityEngine.Object.Instantiate(amount.gameObject, plusSlot.transform, false);
            label.name = PlusName;
            var box = (RectTransform)label.transform;
            box.pivot = box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;
            var text = label.GetComponent<TextMeshProUGUI>();
            text.text = "+";
            text.fontSize = amount.fontSize * 2;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            plus = label.transform;
        }
        plus.gameObject.SetActive(true);

        var player = Player.m_localPlayer;
        // With the no-build-cost world key set, no material counts as short.
        var free = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
        var at = own + 1;
        foreach (var material in need)
        {
            var slot = stock[at++];
            slot.SetActive(true);
            InventoryGui.SetupRequirement(slot.transform, new Piece.Requirement { m_resItem = material.Key, m_amount = material.Value }, player, false, 0, 1);

            // A material counts as short against the piece's own need for it plus the poles' need,
            // since both are paid from the same stock.
            var total = material.Value + piece.m_resources.Where(r => r.m_resItem == material.Key).Sum(r => r.m_amount);
            var isShort = Timber.Have(player, material.Key.name) < total && !free;
            PriceShort |= isShort;
            // Short amounts blink red about 1.6 times a second, following the sign of a sine at 10
            // radians per second.
            slot.transform.Find("res_amount").GetComponent<TextMeshProUGUI>().color = isShort && Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
        }
    }

    /// <summary>Whether the player builds this piece for free.</summary>
    private static bool Free(Player player, Piece piece) =>
        player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

    /// <summary>How many of each prefab a plan spawns.</summary>
    private static IEnumerable<(GameObject prefab, int count)> Counts(Plan plan) =>
        plan.parts.GroupBy(p => p.prefab).Select(g => (g.Key, g.Count()));

    /// <returns>a hint naming the first known kind that reaches the ground here, or that none does.</returns>
    private static string Reach(GameObject ghost)
    {
        // Tries only kinds the player knows that reach further than the chosen one, shortest reach
        // first, and names the first whose plan leaves no leg out. Make builds a full plan for
        // each kind, and this runs only when Pay refuses a placement.
        var now = KitOf(Chosen)?.Reach ?? 0;

        foreach (var kind in Enumerable.Range(1, KindCount - 1).Select(k => (Kind)k).Where(k => Known(k) && KitOf(k) != null && KitOf(k).Reach > now).OrderBy(k => KitOf(k).Reach))
        {
            if (Make(ghost, kind).tooHigh == 0)
            {
                var name = PoleName(kind);
                // The kind's name gets a capital first letter.
                return Text.Get("poles_reach", ("kind", char.ToUpper(name[0]) + name[1..]), ("key", Settings.LegsKey));
            }
        }

        return Text.Get("poles_none_reach");
    }

    /// <returns>whether the local player can build this kind's pieces.</returns>
    internal static bool Known(Kind kind)
    {
        // With no player or scene yet, or with building free, every kind counts as known.
        // Otherwise the recipes for both the pole and the slant must be known.
        var player = Player.m_localPlayer;
        if (kind == Kind.None || player == null || ZNetScene.instance == null) return true;
        if (player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return true;
        foreach (var name in new[] { Poles[(int)kind], Slant[(int)kind] })
        {
            var piece = name != null ? ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>() : null;
            if (name != null && (piece == null || !player.IsRecipeKnown(piece.m_name))) return false;
        }

        return true;
    }

    /// <returns>the cost of legs of <paramref name="kind"/> under the ghost as it is; null when they cannot reach; empty without a ghost.</returns>
    internal static Dictionary<ItemDrop, int> CostHere(Kind kind)
    {
        var ghost = Player.m_localPlayer?.m_placementGhost;
        // Unlike the preview, this builds a fresh plan on every call.
        if (kind == Kind.None || ghost == null || !ghost.activeSelf) return new Dictionary<ItemDrop, int>();
        var plan = Make(ghost, kind);
        return plan.tooHigh > 0 ? null : PlanCost(plan);
    }

    /// <returns>how high <paramref name="kind"/> can reach, in metres; 0 when it has no kit.</returns>
    internal static float ReachOf(Kind kind) => KitOf(kind)?.Reach ?? 0;

    /// <returns>the pole's icon, null while it is not loaded.</returns>
    internal static Sprite IconOf(Kind kind)
    {
        var name = Poles[(int)kind];
        return name != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>()?.m_icon : null;
    }

    internal static string NameOf(Kind kind) => PoleName(kind);

    /// <summary>Chooses the kind, tells the player and refreshes the piece info.</summary>
    internal static void Pick(Kind kind, string by)
    {
        Chosen = kind;
        var player = Player.m_localPlayer;
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center, Text.Get("msg_poles", ("kind", PoleName(Chosen))));
            // Rebuilding the piece info runs the Info patch again, so the description and the
            // price row show the new kind.
            Hud.instance.SetupPieceInfo(player.GetSelectedPiece());
        }

        RailPlugin.Log.LogInfo($"rail poles: {by} picks {Names[(int)Chosen]}");
    }

    private static void Spawn(GameObject prefab, Vector3 at, Quaternion turn, Part part, Player player, string paid)
    {
        // The stored kind is Chosen, the same kind Place planned with. The SetCreator call at the
        // end reaches the Place patch again, and the spawning flag stops it there.
        var spawned = UnityEngine.Object.Instantiate(prefab, at, turn);
        var zdo = spawned.GetComponent<ZNetView>().GetZDO();
        zdo.Set(Key, (int)Chosen);
        zdo.Set(PartKey, (int)part);
        // Free legs refund nothing. Paid legs store their share as text for GiveBack. Legs at full
        // price store neither, so GiveBack leaves their recipe as it is.
        if (FreeParts) zdo.Set(FreeKey, true);
        else if (paid != null) zdo.Set(Timber.PaidItems, paid);
        var piece = spawned.GetComponent<Piece>();
        Calm(piece);
        piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
    }

    /// <summary>A leg is never a target for enemies.</summary>
    private static void Calm(Piece piece)
    {
        // Both flags are plain fields on the component, so Loaded sets them again each time a leg
        // wakes.
        piece.m_randomTarget = false;
        piece.m_primaryTarget = false;
    }

    /// <returns>the game's support values for a material; false for one it does not know.</returns>
    private static bool Vanilla(WearNTear.MaterialType type, out float max, out float min, out float horizontal, out float vertical)
    {
        // Most reads only max, min and vertical. Iron's min is TopSupport.
        switch (type)
        {
            case WearNTear.MaterialType.Wood:      max = 100; min = 10;  vertical = 0.125f; horizontal = 0.2f;           return true;
            case WearNTear.MaterialType.HardWood:  max = 140; min = 10;  vertical = 0.1f;   horizontal = 0.16666667f;    return true;
            case WearNTear.MaterialType.Stone:     max = 1000; min = 100; vertical = 0.125f; horizontal = 1;             return true;
            case WearNTear.MaterialType.Iron:      max = 1500; min = TopSupport; vertical = 0.07692308f; horizontal = 0.07692308f; return true;
            case WearNTear.MaterialType.Marble:    max = 1500; min = 100; vertical = 0.125f; horizontal = 0.5f;           return true;
            default:                               max = 0;   min = 0;   vertical = 0;      horizontal = 0;             return false;
        }
    }

    public static void Unload()
    {
        // The hud's slot array is first trimmed back to its original slots, and then any plus
        // labels left on those slots are destroyed.
        if (homesOf != null)
        {
            homesOf.m_requirementItems = homesOf.m_requirementItems.Where(s => !addedSlots.Contains(s)).ToArray();
            foreach (var slot in homesOf.m_requirementItems)
            {
                var plus = slot != null ? slot.transform.Find(PlusName) : null;
                if (plus != null) UnityEngine.Object.Destroy(plus.gameObject);
            }
        }

        foreach (var added in addedSlots)
            if (added != null) UnityEngine.Object.Destroy(added);
        addedSlots.Clear();
        homesOf = null;
        homes = null;

        // Destroying the root removes every pooled copy and the templates object along with it.
        if (shown != null) UnityEngine.Object.Destroy(shown);
        shown = null;
        templates = null;
        pool.Clear();
        // Clearing the kits and the cached plan makes the next use measure and plan again.
        kits.Clear();
        last = null;
        placing = null;
    }

    /// <summary>Shows the planned legs beside the placement ghost, and marks the ghost invalid when they cannot reach the ground.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static class Preview
    {
        /// <summary>
        /// Low priority lets other postfixes settle the placement status first, since this one only
        /// acts on a Valid ghost.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            var ghost = __instance.m_placementGhost;
            var piece = ghost != null && ghost.activeSelf ? ghost.GetComponent<Piece>() : null;
            if (!Takes(piece)) { HideAll(); return; }

            // A child named legs on the ghost is always hidden for tracks and stations.
            var spot = ghost.transform.Find("legs");
            if (spot != null && spot.gameObject.activeSelf) spot.gameObject.SetActive(false);

            if (Chosen == Kind.None || __instance.m_placementStatus != Player.PlacementStatus.Valid) { HideAll(); return; }

            var plan = Current(ghost, piece);
            HideAll();
            // A plan that reaches too deep makes the ghost invalid, yet its reachable legs are
            // still shown.
            if (plan.tooHigh > 0)
            {
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }

            // Counts copies per prefab, so each part takes the next pooled copy of its prefab.
            var used = new Dictionary<GameObject, int>();
            foreach (var (prefab, pos, turn, _) in plan.parts)
            {
                used.TryGetValue(prefab, out var had);
                used[prefab] = had + 1;
                var there = Ghost(prefab, had);
                there.transform.SetPositionAndRotation(pos, turn);
                there.SetActive(true);
            }
        }
    }

    /// <summary>Opens or closes the pole picker on the legs key or button while a rail or station is selected in build mode.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    private static class Switch
    {
        private static void Postfix()
        {
            var player = Player.m_localPlayer;
            var chord = Settings.LegsKey;
            // The chord fires on a press of its main key while all its modifiers are held; a
            // button name that is not empty acts as a second trigger.
            var pressed = chord.MainKey != KeyCode.None && ZInput.GetKeyDown(chord.MainKey) && chord.Modifiers.All(m => ZInput.GetKey(m));
            var buttonDown = Settings.PolesButton.Length > 0 && ZInput.GetButtonDown(Settings.PolesButton);
            if (player == null || !player.InPlaceMode() || !Takes(player.GetSelectedPiece()) || (!pressed && !buttonDown)) return;

            var key = pressed ? chord.ToString() : Settings.PolesButton;
            // A press while the picker is open closes it before any other check, so the picker can
            // always be shut.
            if (PolesPicker.IsOpen) { PolesPicker.Close(true); return; }

            if (Typing() || StationMenu.Blocks) { RailPlugin.Log.LogInfo($"rail poles: {key} ignored, a menu or a text field is open"); return; }

            PolesPicker.Open(key);
        }
    }

    /// <summary>Adds the chosen pole kind to the piece description and the poles' prices to the price row.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    private static class Info
    {
        /// <summary>
        /// Before the game fills the price row, slots are added until each of the piece's own
        /// requirements has one.
        /// </summary>
        private static void Prefix(Hud __instance, Piece piece)
        {
            if (piece != null) Grow(__instance, piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0));
        }

        private static void Postfix(Hud __instance, Piece piece)
        {
            if (Takes(piece))
            {
                // Uses the cached plan only, so the too-deep note appears only when the preview
                // last planned this piece with the chosen kind.
                var deep = PlanOf(piece)?.tooHigh > 0;
                __instance.m_pieceDescription.text += "\n" + Text.Get("poles_info", ("kind", PoleName(Chosen)), ("key", Settings.LegsKey)) +
                                                      (deep ? "\n" + Text.Get("poles_info_deep") : "");
            }

            // Runs for every piece, so the pole prices and plus label from an earlier piece are
            // cleared.
            PriceIcons(__instance, piece);
        }
    }

    /// <summary>Refuses the placement when the poles cannot reach or the player cannot pay for the piece and its poles.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class Pay
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // placing is cleared on entry and set only for the local player's rails and stations.
            // Every refusal clears it again, and the Finalizer clears it when the call ends.
            placing = null;
            if (__instance != Player.m_localPlayer || !Takes(piece)) return true;
            placing = piece;

            var ghost = __instance.m_placementGhost;
            if (Chosen == Kind.None || ghost == null) return true;

            // Plans afresh from the ghost rather than using the preview's cached plan.
            var plan = Make(ghost, Chosen);
            var kit = KitOf(Chosen);
            if (kit != null && plan.tooHigh > 0)
            {
                __instance.Message(MessageHud.MessageType.Center,
                    Text.Get("poles_too_deep", ("kind", PoleName(Chosen)), ("meters", kit.Reach.ToString("0")), ("reach", Reach(ghost))));
                placing = null;
                // Returning false with a false result skips the game's placement and reports it as
                // failed.
                __result = false;
                return false;
            }

            // No check is made when legs are free, when the player builds for free, or when there
            // are no parts to spawn.
            if (FreeParts || Free(__instance, piece) || plan.parts.Count == 0) return true;

            // The piece's own cost plus the poles' cost.
            var spent = new Dictionary<ItemDrop, int>();
            foreach (var part in piece.m_resources.Where(r => r.m_resItem != null))
                spent[part.m_resItem] = spent.TryGetValue(part.m_resItem, out var had) ? had + part.m_amount : part.m_amount;
            foreach (var bill in PlanCost(plan))
                spent[bill.Key] = spent.TryGetValue(bill.Key, out var had) ? had + bill.Value : bill.Value;
            // Each material is checked against the combined need, so a player who can pay for the
            // piece or for the poles, but not both, is refused.
            var lacking = spent.Where(pair => Timber.Have(__instance, pair.Key.name) < pair.Value).ToList();
            if (lacking.Count == 0) return true;
            var list = lacking.Select(pair => $"{pair.Value} {Localization.instance.Localize(pair.Key.m_itemData.m_shared.m_name)}").ToList();
            var shortages = string.Join(", ", lacking.Select(pair => $"{pair.Key.name} needs {pair.Value}, has {Timber.Have(__instance, pair.Key.name)}, {Timber.InBackpack(__instance, pair.Key.name)} of it in the backpack").ToList());
            RailPlugin.Log.LogInfo($"rail poles: {Utils.GetPrefabName(piece.gameObject)} on {Chosen} poles refused, {shortages}, counted from {Timber.Source()}");
            __instance.Message(MessageHud.MessageType.Center, Text.Get("poles_need", ("count", plan.parts.Count), ("kind", PoleName(Chosen)), ("missing", string.Join(", ", list))));
            placing = null;
            __result = false;
            return false;
        }

        /// <summary>
        /// Harmony runs the finalizer after the call even when the call throws.
        /// </summary>
        private static void Finalizer() => placing = null;
    }

    /// <summary>Once the rail or station has been placed, takes the poles' cost and spawns them.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Place
    {
        private static void Postfix(Piece __instance)
        {
            var player = Player.m_localPlayer;
            // spawning keeps this from running for the legs that Spawn creates, which call
            // SetCreator too.
            if (spawning || placing == null || player == null || !Takes(__instance) || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;

            // placing is taken only once, so a second SetCreator in the same placement does
            // nothing.
            var piece = placing;
            placing = null;

            // Stations placed by the local player get the Bare flag even when no pole kind is
            // chosen.
            if (__instance.GetComponent<Station>()) __instance.m_nview.GetZDO().Set(Station.Bare, true);
            if (Chosen == Kind.None) return;

            // Plans from the placed piece's own transform, not from the ghost.
            var plan = Make(__instance.gameObject, Chosen);
            var kit = KitOf(Chosen);
            if (kit == null) return;
            // Legs that are too deep are left out, and the rest are still spawned.
            if (plan.tooHigh > 0)
                player.Message(MessageHud.MessageType.Center, Text.Get("poles_left_out", ("count", plan.tooHigh), ("kind", PoleName(Chosen)), ("meters", kit.Reach.ToString("0"))));
            if (plan.parts.Count == 0)
            {
                if (plan.overTrack > 0)
                    RailPlugin.Log.LogInfo($"rail poles: {Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position} gets no poles, {plan.overTrack} left out over a track below");
                return;
            }

            string[] shares = null;
            if (!FreeParts && !Free(player, piece))
            {
                // Resources are taken before spawning. The shares come from the same plan, so each
                // part stores its portion of what was taken.
                player.ConsumeResources(PlanCost(plan).Select(p => new Piece.Requirement { m_resItem = p.Key, m_amount = p.Value }).ToArray());
                shares = Shares(plan);
            }

            // spawning is reset in finally, so a failed spawn does not leave Place switched off.
            spawning = true;
            try
            {
                for (var i = 0; i < plan.parts.Count; i++)
                {
                    var (prefab, at, turn, kind) = plan.parts[i];
                    Spawn(prefab, at, turn, kind, player, shares?[i]);
                }
            }
            finally
            {
                spawning = false;
            }

            var list = string.Join(", ", plan.parts.GroupBy(p => p.part).Select(g => $"{g.Count()} {g.Key}"));
            RailPlugin.Log.LogInfo($"rail poles: {Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position} stands on {Names[(int)Chosen]} poles: {list}, the posts stand on {string.Join(", ", plan.under.Select(u => $"{u.Key} {u.Value}"))}{(plan.overTrack > 0 ? $", {plan.overTrack} left out over a track below" : "")}");
        }
    }

    /// <summary>Legs loaded from the world are made no target again.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
    private static class Loaded
    {
        private static void Postfix(Piece __instance)
        {
            if (IsLeg(__instance.m_nview)) Calm(__instance);
        }
    }

    /// <summary>A removed leg gives back what it was paid with, and nothing when it was free.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    private static class GiveBack
    {
        private static bool Prefix(Piece __instance)
        {
            if (!IsLeg(__instance.m_nview)) return true;
            var zdo = __instance.m_nview.GetZDO();
            // Returning false skips the game's drop, so a free leg refunds nothing.
            if (zdo.GetBool(FreeKey)) return false;

            var spent = zdo.GetString(Timber.PaidItems);
            // A stored share replaces this piece's resources with what was paid for it; with no
            // share stored, the prefab's own recipe is dropped.
            if (spent.Length > 0 && ObjectDB.instance != null) __instance.m_resources = Timber.PaidList(spent);
            return true;
        }
    }

    /// <summary>Legs take no damage.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static class NoHits
    {
        /// <summary>
        /// Returning false skips the damage handler for every leg, whatever the hit.
        /// </summary>
        private static bool Prefix(WearNTear __instance) => !IsLeg(__instance.m_nview);
    }
}
