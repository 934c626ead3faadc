using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Splatform;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex {
  // Pole supports under track and stations, in wood, core wood or iron:
  // planned from the placement ghost, shown as ghosts while placing, paid
  // for and spawned with the piece.
  public static class Legs {
    // --- THE SPANS -------------------------------------------------

    // A post, every this many metres of track.
    const float Every = 8f;

    // A post already standing within this, along the track, covers a spot.
    const float Near = 7.5f;

    // The centres of the two rails, this much either side of the centreline.
    const float Rail = 0.7f;

    // Ground this far below the track has it resting on that ground.
    const float Touch = 0.12f;

    // How far a post reaches into soil below the ground.
    const float Sink = 0.3f;

    const float Clear = 0.3f;

    // Posts and knees stop this far below the track.
    const float Gap = 0.02f;

    /// <summary>
    /// The least support the top pole of a post must keep, and the floor for iron's minimum in
    /// Vanilla.
    /// </summary>
    const float TopSupport = 20f;
    /// <summary>
    /// The tallest a post may be, in metres: the pole count is capped at floor(Highest / pole
    /// length).
    /// </summary>
    const float Highest = 64f;

    // How far in from a station's snap points its legs stand.
    const float Apart = 1.4f;

    // --- THE POLES ----------------------------------------------------------

    // The poles, the 45 degree beams and the names for each kind, by `Kind`.
    static readonly string[] Poles = { null, "wood_pole2", "wood_pole_log", "woodiron_pole" };
    /// <summary>
    /// Index 0 is None and has no prefab; Names.Length sets how many kinds the switch key cycles
    /// through.
    /// </summary>
    static readonly string[] Slant = { null, "wood_beam_45", "wood_log_45", "woodiron_beam_45" };
    static readonly string[] Names = { "none", "wood", "core wood", "iron" };
    static readonly string[] NameKeys = { "poles_none", "poles_wood", "poles_corewood", "poles_iron" };

    /// <summary>
    /// The order matters: it indexes Poles, Slant, Names and NameKeys, is saved as an int on every
    /// leg, and Reach steps through it up to Iron.
    /// </summary>
    public enum Kind { None, Wood, CoreWood, Iron }

    /// <summary>
    /// Saved as an int; a piece read without the key comes back as Post, since its default is 0.
    /// </summary>
    enum Part { Post = 0, Knee = 5 }

    // Saved on each spawned piece: its kind, whether it was free, and which part it is.
    public static readonly int Key = "bf_leg".GetStableHashCode();
    /// <summary>
    /// Stable hashes keep these keys the same across runs, so saved legs keep being recognised. Key
    /// must be above 0 for IsLeg to see a leg.
    /// </summary>
    static readonly int FreeKey = "bf_leg_free".GetStableHashCode();
    static readonly int PartKey = "bf_leg_part".GetStableHashCode();

    class Beam {
      public GameObject prefab;
      public Vector3 middle;
      public Vector3 axis;
      public float length;
      public float thick;
    }

    class Kit {
      public Beam pole;   // the round pole
      public Beam slant;  // the 45 degree beam every knee is
      public float high;  // of the pole above its origin
      public float low;   // of the pole below its origin
      public int most;    // of the poles a post stacks
    }

    static readonly Dictionary<Kind, Kit> kits = new Dictionary<Kind, Kit>();

    // What a piece's poles build: its posts and knees, and what they stand on.

    class Plan {
      public readonly List<(GameObject, Vector3, Quaternion, Part)> parts = new();
      public readonly Dictionary<string, int> under = new();
      public int tooHigh;
    }

    // The ghosts shown while placing, and the inactive parent they are made under.
    static GameObject shown;
    static GameObject templates;
    static readonly Dictionary<GameObject, List<GameObject>> pool =
      new Dictionary<GameObject, List<GameObject>>();

    // The last plan made for the ghost, and what it was made for.
    static Plan last;
    static Vector3 lastAt;
    static Quaternion lastTurn;
    static Kind lastKind;
    static string lastPrefab;
    static float lastTime;

    const string PlusName = "bf_plus";
    static Vector2[] homes;
    static Hud homesOf;
    static readonly List<GameObject> addedSlots = new List<GameObject>();

    static Piece placing;
    static bool spawning;

    public static Kind Chosen {
      get => Settings.LegsKind;
      set => Settings.SetLegs(value);
    }

    static string PoleName(Kind kind) => Text.Get(NameKeys[(int)kind]);

    static Kit KitOf(Kind kind) {
      if (kind is Kind.None || ZNetScene.instance == null) return null;
      // A kit whose prefab Unity has destroyed is rebuilt instead of reused.
      if (kits.TryGetValue(kind, out var ready) && ready.pole.prefab != null)
        return ready;
      var pole = BeamOf(Poles[(int)kind]);
      var slant = BeamOf(Slant[(int)kind]);
      if (pole == null || slant == null) return null;

      // How many poles a post stacks before the game's support falls below
      // what it needs.

      var wear = pole.prefab.GetComponent<WearNTear>();
      // Floored at 0.5 m so a tiny or missing collider cannot make the division and the log blow
      // up.
      var alongside = Mathf.Max(pole.length, 0.5f);
      // A material not listed in Vanilla gives zeros, so fall is 1 and only Highest limits the
      // post.
      Vanilla(wear.m_materialType, out var full, out var minimum, out _, out var vertical);
      float fall = 1f - vertical * (alongside + 0.1f);
      float short_ = Mathf.Max(TopSupport, 1.5f * minimum);
      int most = Mathf.FloorToInt(Highest / alongside);
      // Posts a pole's support can carry: the top pole of n keeps full·fall^(n−1), which must stay
      // at least short_, and the count is capped by Highest. For a 2 m wood pole: fall = 1 −
      // 0.125·2.1 = 0.7375, short_ = max(20, 15) = 20, 1 + floor(ln(0.2)/ln(0.7375)) = 1 +
      // floor(5.28) = 6, under the cap floor(64/2) = 32.
      int nets = fall >= 1f ? most :
        fall <= 0f || full <= short_ ? 1 :
        Mathf.Min(most, 1 + Mathf.FloorToInt(Mathf.Log(short_ / full) / Mathf.Log(fall)));

      var span = Measure(pole.prefab);

      var kit = kits[kind] = new Kit {
        pole = pole, slant = slant, high = span.max.y, low = span.min.y, most = nets
      };
      foreach (var beam in new[] { pole, slant })
        RailPlugin.Log.LogInfo(
          $"rail poles: {beam.prefab.name} is {beam.length:0.00} m long and {beam.thick:0.00} m thick, rising {Mathf.Asin(Mathf.Clamp01(beam.axis.y)) * Mathf.Rad2Deg:0} degrees");
      RailPlugin.Log.LogInfo(
        $"rail poles: {pole.prefab.name} support {full:0} losing {vertical:0.###} per m, at most {nets} in a post, {nets * alongside:0.#} m");
      return kit;
    }

    // Which way a prefab runs, how long and thick it is, and where its middle
    // is, from its longest box collider.

    static Beam BeamOf(string name) {
      var prefab = ZNetScene.instance.GetPrefab(name);
      if (prefab == null || prefab.GetComponent<Piece>() == null ||
          prefab.GetComponent<WearNTear>() == null) {
        RailPlugin.Log.LogError($"rail poles: no {name} in the game");
        return null;
      }

      var span = Measure(prefab);
      var beam = new Beam {
        prefab = prefab, middle = span.center, axis = Vector3.up,
        length = span.size.y, thick = Mathf.Min(span.size.x, span.size.z)
      };

      // Collider sizes are taken into prefab space, so child scale and rotation count.
      var floor = prefab.transform.worldToLocalMatrix;
      var best = 0f;
      // The longest edge of any box sets the axis, length and thickness. With no box, the beam
      // runs straight up for the height of Measure's bounds.
      foreach (var box in prefab.GetComponentsInChildren<BoxCollider>(true)) {
        var part = floor * box.transform.localToWorldMatrix;
        var ways = new[] {
          part.MultiplyVector(Vector3.right * box.size.x),
          part.MultiplyVector(Vector3.up * box.size.y),
          part.MultiplyVector(Vector3.forward * box.size.z)
        };
        var longest = ways.OrderByDescending(w => w.magnitude).First();
        if (longest.magnitude <= best) continue;
        best = longest.magnitude;
        // Flipped to point upward so Put and the angle in the log can rely on a non-negative y.
        beam.axis = (longest.y < 0 ? -longest : longest).normalized;
        beam.length = longest.magnitude;
        beam.thick = ways.Min(w => w.magnitude);
      }

      return beam;
    }

    // The bounds of every box, capsule and mesh collider in a prefab, in its
    // own space.

    static Bounds Measure(GameObject prefab) {
      var done = false;
      var box = new Bounds();
      var floor = prefab.transform.worldToLocalMatrix;
      foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) {
        Bounds facet;
        switch (collider) {
          case BoxCollider cube:
            facet = new Bounds(cube.center, cube.size);
            break;
          case CapsuleCollider tube:
            var size = Vector3.one * tube.radius * 2;
            // A capsule shorter than its diameter is a sphere, so the length along its direction
            // is at least the diameter.
            size[tube.direction] = Mathf.Max(tube.height, tube.radius * 2);
            facet = new Bounds(tube.center, size);
            break;
          case MeshCollider poly when poly.sharedMesh != null:
            facet = poly.sharedMesh.bounds;
            break;
          default:
            continue;
        }
        var part = floor * collider.transform.localToWorldMatrix;
        // All eight corners are carried over so a rotated child still gives axis-aligned bounds in
        // prefab space.
        for (var i = 0; i < 8; i++) {
          var corner = part.MultiplyPoint3x4(facet.center +
            Vector3.Scale(facet.extents,
              new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                (i & 4) == 0 ? -1 : 1)));
          // The first corner seeds the bounds; a default Bounds would drag in the origin.
          if (!done) { box = new Bounds(corner, Vector3.zero); done = true; }
          box.Encapsulate(corner);
        }
      }
      // With no usable collider, a 0.2 m wide box from 0 to 2 m high.
      return done ? box : new Bounds(Vector3.up, new Vector3(0.2f, 2f, 0.2f));
    }

    // What gets poles: the rails, and the stations that are not signs.
    static bool Takes(Piece piece) => piece != null &&
      (piece.GetComponent<RailTrack>() != null ||
       (piece.GetComponent<Station>() is var station && station != null && !station.m_sign));

    // --- PLANNING -------------------------------------------------------

    static readonly int GroundMask = LayerMask.GetMask("piece", "Default",
      "static_solid", "Default_small", "terrain");
    /// <summary>
    /// Shared buffers: hits past 64, or colliders past 1024, are dropped.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[64];
    static readonly int terrainLayer = LayerMask.NameToLayer("terrain");
    static readonly Collider[] found = new Collider[1024];

    // How high up the ground under a point is, whether it is soil, and what it is.

    static float Ground(Vector3 point, float top, out bool soil, out string on) {
      var soil_ = ZoneSystem.instance.GetGroundHeight(point);
      soil = true;
      on = "terrain";
      // At or below the terrain, the terrain itself is the ground.
      if (top <= soil_) return soil_;

      // Above the terrain: the highest supporting piece that is not track
      // or a station.

      var count = Physics.RaycastNonAlloc(new Vector3(point.x, top, point.z),
        Vector3.down, hits, top - soil_ + 0.1f, GroundMask, QueryTriggerInteraction.Ignore);
      var ground = soil_;
      for (var i = 0; i < count; i++) {
        var hit = hits[i].collider;
        // Only hits above the best so far count, so the highest surface wins whatever order the
        // hits come in. Moving bodies and terrain are skipped.
        if (hits[i].point.y <= ground || hit.attachedRigidbody != null ||
            hit.gameObject.layer == terrainLayer)
          continue;
        var wear = hit.GetComponentInParent<WearNTear>();
        // Posts never stand on non-supporting pieces, track or stations.
        if (wear != null && (!wear.m_supports ||
            wear.GetComponent<RailTrack>() != null || wear.GetComponent<Station>() != null))
          continue;
        ground = hits[i].point.y;
        soil = false;
        // The prefab's name from its ZNetView where there is one.
        var zdo = hit.GetComponentInParent<ZNetView>();
        on = zdo != null ? Utils.GetPrefabName(zdo.gameObject) : hit.gameObject.name;
      }
      return ground;
    }

    // Kit's poles stacked down to reach the ground, rounded up, never fewer than one.

    static int PoleCount(Kit kit, float top, float ground, bool soil)
      => Mathf.Max(1, Mathf.CeilToInt((top - ground + (soil ? Sink : 0f))
        / kit.pole.length));

    static Plan Make(GameObject piece, Kind kind) {
      var plan = new Plan();
      var kit = KitOf(kind);
      if (kit == null) return plan;
      var at = piece.transform;

      // A station stands on a leg just inside each of its snap points.

      if (piece.GetComponent<Station>() != null) {
        foreach (var snap in Models.Load("station").snaps) {
          // Moves Apart from the snap toward the station's middle along its z axis; the leg stands
          // midway between that spot and the snap.
          var spot = snap - Vector3.forward * Mathf.Sign(snap.z) * Apart;
          var from = at.TransformPoint(spot);
          var to = at.TransformPoint(snap);
          var reach = new Vector3(to.x - from.x, 0f, to.z - from.z);
          var forward = reach.normalized;
          // Gap is added here because Build takes it off again, leaving the level at the
          // midpoint's height.
          Build(plan, kit, (from + to) / 2 + Vector3.up * Gap, forward, at.right,
            point => OnDeck(at, point) ? point.y : (float?)null);
        }
        return plan;
      }

      var track = piece.GetComponent<RailTrack>();

      // Track gets a leg every so often along each of its lines, except where
      // a post already stands.

      var world = Matrix4x4.TRS(at.position, at.rotation, Vector3.one);
      // Posts already spawned within 40 m count as cover, so new track does not double up beside
      // them.
      var posts = Placed(at.position).Where(p => p.Item2 == Part.Post)
        .Select(p => p.Item1).ToList();
      foreach (var line in track.Lines) {
        var across = new Line(ZDOID.None,
          line.Select(p => world.MultiplyPoint3x4(p)).ToArray());
        var reach = kit.slant.length *
          Mathf.Sqrt(1 - kit.slant.axis.y * kit.slant.axis.y);
        var spots = new List<float>();
        // A line shorter than two knee reaches gets a single spot at its middle.
        if (across.Length < 2 * reach) spots.Add(across.Length / 2);
        else {
          // Spots start and end one knee reach in, so knees fit along the line. A 20 m line with
          // 1.4 m reach gives 1.4, 9.4 and 17.4, then 18.6, which Covered drops as it lies within
          // Near of 17.4.
          for (var at_ = reach; at_ <= across.Length - reach; at_ += Every) spots.Add(at_);
          spots.Add(across.Length - reach);
        }

        var drawn = new List<Vector3>();
        foreach (var at_ in spots) {
          across.At(at_, out var spot, out var trend);
          var forward = new Vector3(trend.x, 0, trend.z).normalized;
          // A vertical tangent gives no horizontal direction, and that spot is skipped.
          if (forward == Vector3.zero || Covered(spot, forward, drawn) ||
              Covered(spot, forward, posts)) continue;
          // Added before Build, so a spot where the track rests on the ground still keeps later
          // spots within Near away from it.
          drawn.Add(spot);
          var across_ = Vector3.Cross(Vector3.up, forward);
          if (Build(plan, kit, spot, across_, forward,
              point => TrackHeight(across, point))) {
            // Successful posts join the standing ones so the piece's other lines do not put posts
            // beside them.
            posts.Add(spot - across_ * Rail);
            posts.Add(spot + across_ * Rail);
          }
        }
      }
      return plan;
    }

    // The height of the track closest under a point, from this line, or from
    // the nearest other line when this one is not there.

    static float? TrackHeight(Line line, Vector3 point) {
      // Starting at 1 means only samples within 1 m sideways count, and only within 3 m up or
      // down.
      var nearest = 1f;
      float? height = null;
      // Samples every 0.25 m; the 0.01 slack takes in the line's end.
      for (var along = 0f; along <= line.Length + 0.01f; along += 0.25f) {
        line.At(Mathf.Min(along, line.Length), out var here, out _);
        var apart = new Vector2(here.x - point.x, here.z - point.z).sqrMagnitude;
        if (apart >= nearest || Mathf.Abs(here.y - point.y) >= 3f) continue;
        nearest = apart;
        height = here.y;
      }
      // The fallback searches 2.5 m out but keeps a height only within 1 m sideways.
      if (height is null && Graph.Nearest(point, 2.5f, out var road, out var at)) {
        road.At(at, out var spot, out _);
        if (new Vector2(spot.x - point.x, spot.z - point.z).sqrMagnitude < 1f)
          height = spot.y;
      }
      return height;
    }

    // Whether a point is on a station's deck.
    static bool OnDeck(Transform station, Vector3 point) {
      var local = station.InverseTransformPoint(point);
      return local.x >= 1.25f && local.x <= 3.85f &&
        Mathf.Abs(local.z) <= 4f;
    }

    // One leg: the posts under both rails at a spot, and a knee from each
    // post, both ways along the track, up to wherever the track is above it.
    // False where the track rests on the ground or would need too many poles.

    static bool Build(Plan plan, Kit kit, Vector3 point, Vector3 across,
        Vector3 forward, Func<Vector3, float?> over) {
      var level = point.y - Gap;
      var ends = new[] { point - across * Rail, point + across * Rail };

      // Each end's own ground: a post reaches down to whatever is under it.

      var grounds = new List<(float, bool)>();
      var owners = new List<string>();
      foreach (var at in ends) {
        grounds.Add((Ground(at, level, out var soil, out var on), soil));
        owners.Add(on);
      }

      // The higher of the two ends decides: within Touch of the track there is no leg, and the
      // caller counts the spot as drawn.
      if (level - Mathf.Max(grounds[0].Item1, grounds[1].Item1) <= Touch)
        return false;

      var counts = new[] { PoleCount(kit, level, grounds[0].Item1, grounds[0].Item2),
        PoleCount(kit, level, grounds[1].Item1, grounds[1].Item2) };
      // A leg that needs more poles than the kit allows is counted, not built; any count blocks
      // placement and charging.
      if (Mathf.Max(counts[0], counts[1]) > kit.most) {
        plan.tooHigh++;
        return false;
      }

      foreach (var ground in new[] { owners[0], owners[1] }) {
        plan.under.TryGetValue(ground, out var took);
        plan.under[ground] = took + 1;
      }

      var up = Vector3.up;
      var turn = Quaternion.LookRotation(forward, up);
      foreach (var (at, count, foot, soil) in new[] {
        (ends[0], counts[0], grounds[0].Item1, grounds[0].Item2),
        (ends[1], counts[1], grounds[1].Item1, grounds[1].Item2) })
        for (var n = 0; n < count; n++) {
          // Pole n has its top one pole length below pole n−1's, and the first pole's top at the
          // track level.
          var top = level - n * kit.pole.length - kit.high;
          // Off soil, the bottom pole is raised so its lowest point sits on the surface found
          // rather than sinking into it, but never above the top pole's place, so it may overlap
          // the pole above.
          if (!soil && n == count - 1)
            top = Mathf.Min(Mathf.Max(top, foot - kit.low), level - kit.high);
          plan.parts.Add((kit.pole.prefab, new Vector3(at.x, top, at.z), turn, Part.Post));
        }

      var slope = kit.slant.axis.y;
      var js = Mathf.Sqrt(1 - slope * slope);
      var reach = kit.slant.length * js;

      // A knee goes in only where there is track above its top end and its
      // foot stays clear of the ground and below the track.

      foreach (var (at, foot) in new[] { (ends[0], grounds[0].Item1),
          (ends[1], grounds[1].Item1) })
        foreach (var pitch in new[] { forward, -forward }) {
          // The point one knee's horizontal reach away, at track height; the knee is skipped where
          // no track lies over it.
          var above = new Vector3(at.x, point.y, at.z) + pitch * reach;
          var slants = over(above);
          if (slants is null) continue;

          // The knee's direction: the slant's horizontal share along the pitch plus its rise, so
          // the beam keeps its own angle. For a 45 degree beam both are about 0.707.
          var fall = pitch * js + up * slope;
          var high = new Vector3(above.x, slants.Value - Gap, above.z);
          var low = high - fall * kit.slant.length;
          // The knee's foot must stay Sink above its post's ground and no higher than the post's
          // top.
          if (low.y < foot + Sink || low.y > level) continue;
          Put(plan, kit.slant, (low + high) / 2, fall, Part.Knee);
        }
      return true;
    }

    // A beam with its centre at a point, turned to run along a direction.

    static void Put(Plan plan, Beam beam, Vector3 center, Vector3 way, Part part) {
      // Flipped upward to match beam.axis, which always has y ≥ 0.
      if (way.y < 0) way = -way;
      var top = Vector3.ProjectOnPlane(Vector3.up, beam.axis);
      if (top.sqrMagnitude < 0.0001f)
        top = Vector3.ProjectOnPlane(Vector3.forward, beam.axis);
      var side = Vector3.ProjectOnPlane(Vector3.up, way);
      if (side.sqrMagnitude < 0.0001f) side = Vector3.forward;

      // Turns the beam's axis onto the direction and its top toward world up.
      var turn = Quaternion.LookRotation(way, side) *
        Quaternion.Inverse(Quaternion.LookRotation(beam.axis, top));
      // Shifted so the collider's middle, not the prefab's origin, lands on the centre.
      plan.parts.Add((beam.prefab, center - turn * beam.middle, turn, part));
    }

    // Whether one of these posts already stands near enough along the track,
    // and close enough in height, to carry a spot.

    static bool Covered(Vector3 spot, Vector3 forward, IEnumerable<Vector3> posts) {
      foreach (var post in posts) {
        var apart = post - spot;
        var flat = new Vector3(apart.x, 0f, apart.z);
        var along = Vector3.Dot(flat, forward);
        var aside = (flat - forward * along).magnitude;
        // The height window widens with distance along: at 4 m along, a post may stand up to 3 m
        // above the spot or 5 m below it.
        var slack = 0.5f * Mathf.Abs(along);
        // 1.2 m sideways takes in either rail's post, which stands 0.7 m off the spot.
        if (Mathf.Abs(along) < Near && aside < 1.2f &&
            apart.y < 1f + slack && apart.y > -3f - slack)
          return true;
      }
      return false;
    }

    // The spawned leg pieces already standing around a point.

    static List<(Vector3, Part)> Placed(Vector3 around) {
      var placed = new List<(Vector3, Part)>();
      var count = Physics.OverlapSphereNonAlloc(around, 40f, found, LayerMask.GetMask("piece"));
      var seen = new HashSet<ZNetView>();
      for (var i = 0; i < count; i++) {
        var view = found[i].GetComponentInParent<ZNetView>();
        if (view != null && seen.Add(view) && IsLeg(view))
          placed.Add((view.transform.position, (Part)view.GetZDO().GetInt(PartKey, 0)));
      }
      return placed;
    }

    // A report of the leg pieces within a radius, nearest first.

    public static string Around(Vector3 at, float radius) {
      var near = ZDOMan.instance.m_objectsByID.Values
        .Where(z => z.IsValid() && z.GetInt(Key, 0) > 0 &&
          new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).sqrMagnitude <= radius * radius)
        .OrderBy(z => new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).sqrMagnitude)
        .ToList();
      var lines = new List<string> {
        $"{near.Count} bent pieces within {radius:0} m of {at.x:0.0} {at.z:0.0}"
      };
      foreach (var zdo in near.Take(200)) {
        var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        var spot = zdo.GetPosition();
        var turn = zdo.GetRotation().eulerAngles;
        var name = prefab != null ? prefab.name : zdo.GetPrefab().ToString();
        lines.Add($"{name} {(Part)zdo.GetInt(PartKey, 0)} {(Kind)zdo.GetInt(Key, 0)} at {spot.x:0.00} {spot.y:0.00} {spot.z:0.00} turned {turn.x:0} {turn.y:0} {turn.z:0}, support {zdo.GetFloat(ZDOVars.s_support, -1f):0.#}");
      }
      return string.Join("\n", lines);
    }

    public static bool IsLeg(ZNetView view) =>
      view != null && view.IsValid() && view.GetZDO().GetInt(Key, 0) > 0;

    // --- THE GHOSTS ---------------------------------------------------------

    // The index-th ghost of a prefab, made when there are not that many yet.

    static GameObject Ghost(GameObject prefab, int index) {
      if (!pool.TryGetValue(prefab, out var list)) {
        list = new List<GameObject>();
        pool[prefab] = list;
      }
      // One copy per planned part of a prefab, kept and reused from then on.
      while (list.Count <= index) {
        if (shown == null) {
          shown = new GameObject("BelvodexLegGhosts");
          // The ghost parent outlives scene loads, so Unload destroys it.
          UnityEngine.Object.DontDestroyOnLoad(shown);
          templates = new GameObject("templates");
          templates.SetActive(false);
          templates.transform.SetParent(shown.transform, false);
        }
        // Made under the inactive parent so the copy's scripts do not start before Strip; it is
        // then moved under the visible parent.
        var copy = UnityEngine.Object.Instantiate(prefab, templates.transform, false);
        Pieces.Strip(copy, false);
        var layer = LayerMask.NameToLayer("ghost");
        foreach (var part in copy.GetComponentsInChildren<Transform>(true))
          part.gameObject.layer = layer;
        copy.transform.SetParent(shown.transform, false);
        list.Add(copy);
      }
      return list[index];
    }

    static void HideAll() {
      foreach (var list in pool.Values)
        for (var i = 0; i < list.Count; i++)
          if (list[i] != null && list[i].activeSelf)
            list[i].SetActive(false);
    }

    // Whether a menu or a text field has the keyboard.
    internal static bool Typing() =>
      Console.IsVisible() || TextInput.IsVisible() ||
      (Chat.instance != null && Chat.instance.HasFocus()) ||
      Menu.IsVisible() || InventoryGui.IsVisible();

    // The plan for the ghost, made again when it moved, turned, changed or
    // is half a second old.

    static Plan Current(GameObject ghost, Piece piece) {
      var at = ghost.transform;
      // The plan is made again after half a second, a move over 1 cm, a turn over 0.1 degrees, or
      // a change of kind or piece.
      if (last == null || lastKind != Chosen || lastPrefab != piece.name ||
          Time.time - lastTime > 0.5f ||
          (at.position - lastAt).sqrMagnitude > 0.0001f ||
          Quaternion.Angle(at.rotation, lastTurn) > 0.1f) {
        last = Make(ghost, Chosen);
        lastAt = at.position;
        lastTurn = at.rotation;
        lastKind = Chosen;
        lastPrefab = piece.name;
        lastTime = Time.time;
      }
      return last;
    }

    // The last plan, if it was made for this piece with the chosen poles.

    static Plan PlanOf(Piece piece) {
      if (piece == null || Chosen == Kind.None || last == null || lastKind != Chosen ||
          lastPrefab == null || !lastPrefab.StartsWith(piece.name))
        return null;
      return last;
    }

    // --- THE PRICE ----------------------------------------------------------

    // What the planned poles cost, nothing when they are free or too high.

    static Dictionary<ItemDrop, int> PoleCost(Piece piece) {
      var cost = new Dictionary<ItemDrop, int>();
      var plan = PlanOf(piece);
      if (plan == null || plan.tooHigh > 0 || Settings.FreeSupports) return cost;
      foreach (var (prefab, count) in Counts(plan))
        foreach (var need in prefab.GetComponent<Piece>().m_resources
            .Where(r => r.m_resItem != null))
          cost[need.m_resItem] = (cost.TryGetValue(need.m_resItem, out var had) ? had : 0) +
            need.m_amount * count;
      return cost;
    }

    // Adds slots to the game's price row until it holds this many, laid out
    // like its first two where the row has no layout group.

    static void Grow(Hud hud, int count) {
      var row = hud.m_requirementItems;
      if (row == null || row.Length < 2) return;
      var parent = row[0].transform.parent;
      var laid = parent.GetComponent<LayoutGroup>() != null;
      if (homesOf != hud) {
        homesOf = hud;
        // The original slot places are taken once per hud, before any slots are added.
        homes = row.Select(s => ((RectTransform)s.transform).anchoredPosition).ToArray();
        RailPlugin.Log.LogInfo(
          $"rail poles: the price row {parent.name} has {row.Length} slots, {(laid ? "a layout group" : "fixed places")}, the first 2 at {homes[0]} and {homes[1]}");
      }
      while (hud.m_requirementItems.Length < count) {
        var slot = UnityEngine.Object.Instantiate(row[0], parent, false);
        slot.name = $"bf_price{addedSlots.Count}";
        addedSlots.Add(slot);
        var index = hud.m_requirementItems.Length;
        if (!laid)
          ((RectTransform)slot.transform).anchoredPosition = homes[0] + (homes[1] - homes[0]) * index;
        hud.m_requirementItems = hud.m_requirementItems.Append(slot).ToArray();
      }
    }

    // Whether the last price shown was more than the player has.
    internal static bool PriceShort;

    // The poles' cost after the piece's own in the price row, behind a "+",
    // blinking red where the player has too little.

    static void PriceIcons(Hud hud, Piece piece) {
      var row = hud.m_requirementItems;
      if (row is not { Length: >= 2 } || piece == null) return;

      // Every "+" is hidden first, since slots are reused for other pieces.
      foreach (var slot in row) {
        var gap = slot.transform.Find(PlusName);
        if (gap != null) gap.gameObject.SetActive(false);
      }

      var cost = PoleCost(piece);
      PriceShort = false;
      if (cost.Count == 0 || !Takes(piece)) return;

      // The first free slot after the piece's own materials and its crafting station.
      var first = piece.m_resources.Length +
        (piece.m_craftingStation != null ? 1 : 0);
      Grow(hud, first + 1 + cost.Count);
      row = hud.m_requirementItems;

      // This slot shows only the "+"; HideRequirement clears its item.
      var joiner = row[first];
      joiner.SetActive(true);
      InventoryGui.HideRequirement(joiner.transform);
      var cord = joiner.transform.Find(PlusName);
      if (cord == null) {
        var amount = joiner.transform.Find("res_amount").GetComponent<TMP_Text>();
        var copy = UnityEngine.Object.Instantiate(amount.gameObject, joiner.transform, false);
        copy.name = PlusName;
        var words = (RectTransform)copy.transform;
        words.pivot = words.anchorMax = words.anchorMin = new Vector2(0.5f, 0.5f);
        words.anchoredPosition = Vector2.zero;
        var sign = copy.GetComponent<TMP_Text>();
        sign.text = "+";
        sign.fontSize = amount.fontSize * 2;
        sign.alignment = TextAlignmentOptions.Center;
        sign.color = Color.white;
        cord = copy.transform;
      }
      cord.gameObject.SetActive(true);

      var player = Player.m_localPlayer;
      var flat = ZoneSystem.instance != null &&
        ZoneSystem.instance.GetGlobalKey((GlobalKeys)24);
      var index = first + 1;
      foreach (var item in cost) {
        var chip = row[index++];
        chip.SetActive(true);
        InventoryGui.SetupRequirement(chip.transform,
          new Piece.Requirement { m_resItem = item.Key, m_amount = item.Value },
          player, false, 0, 1);
        // The piece's own amount of the same item counts too, since both are paid together.
        var need = item.Value + piece.m_resources.Where(r => r.m_resItem == item.Key)
          .Sum(r => r.m_amount);
        var short_ = Timber.Have(player, item.Key.name) < need && !flat;
        PriceShort |= short_;
        var amount = chip.transform.Find("res_amount").GetComponent<TMP_Text>();
        // Blinks red about 1.6 times a second, on while the sine is positive.
        amount.color = short_ && Mathf.Sin(Time.time * 10f) > 0f
          ? Color.red : Color.white;
      }
    }

    // Whether this builds for free: the no-cost cheat or the piece's free
    // build key.

    static bool Free(Player player, Piece piece) =>
      player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

    // The planned parts grouped by the prefab to spawn each as, with how many.
    static IEnumerable<(GameObject, int)> Counts(Plan plan)
      => plan.parts.GroupBy(p => p.Item1)
        .Select(g => (g.Key, g.Count()));

    // The first kind after the chosen one whose poles reach the ground here.

    static string Reach(GameObject ghost) {
      // Each kind tried builds a whole plan for the ghost.
      for (var kind = Chosen + 1; kind <= Kind.Iron; kind++)
        if (Make(ghost, kind).tooHigh == 0) {
          var whose = PoleName(kind);
          return Text.Get("poles_reach", ("kind", char.ToUpper(whose[0]) + whose[1..]), ("key", Settings.LegsKey));
        }
      return Text.Get("poles_none_reach");
    }

    // One part, made and saved the way player-built ones are.

    static void Spawn(GameObject prefab, Vector3 at, Quaternion turn,
        Part part, Player player) {
      var made = UnityEngine.Object.Instantiate(prefab, at, turn);
      var zdo = made.GetComponent<ZNetView>().GetZDO();
      // Chosen is never None here, so Key is above 0 and IsLeg sees the piece.
      zdo.Set(Key, (int)Chosen);
      zdo.Set(PartKey, (int)part);
      if (Settings.FreeSupports) zdo.Set(FreeKey, true);
      var fresh = made.GetComponent<Piece>();
      Calm(fresh);

      fresh.SetCreator(player.GetPlayerID(),
        Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
    }

    // A leg is no target for enemies.

    static void Calm(Piece piece) {
      piece.m_randomTarget = false;
      piece.m_primaryTarget = false;
    }

    // The game's support values for a material: the most, the least before
    // a piece breaks, and what it loses per metre each way.

    static bool Vanilla(WearNTear.MaterialType type, out float max,
        out float min, out float horizontal, out float vertical) {
      switch (type) {
        case WearNTear.MaterialType.Wood:
          max = 100f; min = 10f; vertical = 0.125f; horizontal = 0.2f; return true;
        case WearNTear.MaterialType.HardWood:
          max = 140f; min = 10f; vertical = 0.1f; horizontal = 1f / 6f; return true;
        case WearNTear.MaterialType.Iron:
          max = 1500f; min = TopSupport; vertical = 1f / 13f; horizontal = 1f / 13f; return true;
        default:
          max = 0f; min = 0f; vertical = 0f; horizontal = 0f; return false;
      }
    }

    // Takes out the added price slots, the "+" signs and the ghosts.

    public static void Unload() {
      // Added slots are taken out of the hud's row before they are destroyed, and the "+" on the
      // game's own slots goes too.
      if (homesOf != null) {
        homesOf.m_requirementItems = homesOf.m_requirementItems
          .Where(s => !addedSlots.Contains(s)).ToArray();
        foreach (var slot in homesOf.m_requirementItems) {
          var plus = slot != null ? slot.transform.Find(PlusName) : null;
          if (plus != null) UnityEngine.Object.Destroy(plus.gameObject);
        }
      }
      foreach (var slot in addedSlots)
        if (slot != null) UnityEngine.Object.Destroy(slot);
      addedSlots.Clear();
      homesOf = null;
      homes = null;
      if (shown != null) {
        UnityEngine.Object.Destroy(shown);
        shown = null;
      }
      templates = null;
      pool.Clear();
      // Kits are dropped so they are measured again from the prefabs next time.
      kits.Clear();
      last = null;
      placing = null;
    }

    // --- THE PATCHES --------------------------------------------------------

    // Shows the planned poles under the ghost, and refuses a ghost whose
    // poles cannot reach the ground.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    static class Preview {
      /// <summary>
      /// Low priority runs this after other postfixes, so it reads the placement status they leave.
      /// </summary>
      [HarmonyPriority(Priority.Low)]
      static void Postfix(Player __instance) {
        if (__instance != Player.m_localPlayer) return;
        var ghost = __instance.m_placementGhost;
        var piece = ghost != null && ghost.activeSelf ? ghost.GetComponent<Piece>() : null;
        if (!Takes(piece)) {
          HideAll();
          return;
        }
        // The ghost's own "legs" child stays hidden on every piece that takes poles.
        var legs = ghost.transform.Find("legs");
        if (legs != null && legs.gameObject.activeSelf)
          legs.gameObject.SetActive(false);
        if (Chosen == Kind.None || __instance.m_placementStatus != Player.PlacementStatus.Valid) {
          HideAll();
          return;
        }
        var plan = Current(ghost, piece);
        HideAll();
        // A ghost with legs too high is marked invalid, but its poles are still shown.
        if (plan.tooHigh > 0) {
          __instance.m_placementStatus = Player.PlacementStatus.Invalid;
          __instance.SetPlacementGhostValid(false);
        }
        var used = new Dictionary<GameObject, int>();
        foreach (var (prefab, at, turn, _) in plan.parts) {
          // Counts per prefab so each planned part gets its own ghost copy.
          used.TryGetValue(prefab, out var index);
          used[prefab] = index + 1;
          var copy = Ghost(prefab, index);
          copy.transform.SetPositionAndRotation(at, turn);
          copy.SetActive(true);
        }
      }
    }

    // The key or button that steps through the pole kinds while placing.
    [HarmonyPatch(typeof(Hud), "Update")]
    static class Switch {
      static void Postfix() {
        var player = Player.m_localPlayer;
        KeyboardShortcut key = Settings.LegsKey;
        var pressed = key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey, false) &&
          key.Modifiers.All(m => ZInput.GetKey(m, false));
        var button = Settings.PolesButton.Length > 0 && ZInput.GetButtonDown(Settings.PolesButton);
        if (player == null || !player.InPlaceMode() || !Takes(player.GetSelectedPiece()) ||
            !pressed && !button)
          return;
        var which = pressed ? key.ToString() : Settings.PolesButton;
        if (Typing()) {
          RailPlugin.Log.LogInfo($"rail poles: {which} ignored, a menu or a text field is open");
          return;
        }
        // Cycles None, wood, core wood, iron and back to None.
        Chosen = (Kind)(((int)Chosen + 1) % Names.Length);
        player.Message(MessageHud.MessageType.Center,
          Text.Get("msg_poles", ("kind", PoleName(Chosen))));
        // Refreshes the description and price row for the new kind.
        Hud.instance.SetupPieceInfo(player.GetSelectedPiece());
        RailPlugin.Log.LogInfo($"rail poles: {which} picks {Names[(int)Chosen]}");
      }
    }

    // The chosen poles in the piece's description and their cost in its
    // price row.
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    static class Info {
      static void Prefix(Hud __instance, Piece piece) {
        // Before the game fills the row, it gets at least one slot per own material and the
        // station.
        if (piece != null)
          Grow(__instance, piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0));
      }

      static void Postfix(Hud __instance, Piece piece) {
        if (Takes(piece)) {
          var deep = PlanOf(piece)?.tooHigh > 0;
          var text = __instance.m_pieceDescription;
          text.text = text.text + "\n" +
            Text.Get("poles_info", ("kind", PoleName(Chosen)), ("key", Settings.LegsKey)) +
            (deep ? "\n" + Text.Get("poles_info_deep") : "");
        }
        PriceIcons(__instance, piece);
      }
    }

    // Refuses a piece whose poles are too high, or whose poles and own cost
    // together are more than the player has.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    static class Pay {
      static bool Prefix(Player __instance, Piece piece, ref bool __result) {
        placing = null;
        if (__instance != Player.m_localPlayer || !Takes(piece)) return true;
        // Marks this placement for the SetCreator patch, which runs inside TryPlacePiece.
        placing = piece;
        var ghost = __instance.m_placementGhost;
        if (Chosen == Kind.None || ghost == null) return true;

        // A fresh plan, not the cached one, so the check matches the spot placed on.
        var plan = Make(ghost, Chosen);
        var kit = KitOf(Chosen);
        if (kit != null && plan.tooHigh > 0) {
          __instance.Message(MessageHud.MessageType.Center, Text.Get("poles_too_deep",
            ("kind", PoleName(Chosen)),
            ("meters", (kit.most * kit.pole.length).ToString("0")),
            ("reach", Reach(ghost))));
          placing = null;
          __result = false;
          return false;
        }
        if (Settings.FreeSupports || Free(__instance, piece) || plan.parts.Count == 0)
          return true;

        // The piece's own cost and the poles' are added together so the player must have both.
        var need = new Dictionary<ItemDrop, int>();
        foreach (var own in piece.m_resources.Where(r => r.m_resItem != null))
          need[own.m_resItem] = need.TryGetValue(own.m_resItem, out var had)
            ? had + own.m_amount : own.m_amount;
        foreach (var (prefab, count) in Counts(plan))
          foreach (var res in prefab.GetComponent<Piece>().m_resources
              .Where(r => r.m_resItem != null)) {
            var amount = res.m_amount * count;
            need[res.m_resItem] = need.TryGetValue(res.m_resItem, out var had)
              ? had + amount : amount;
          }

        var missing = need.Where(p => Timber.Have(__instance, p.Key.name) < p.Value).ToList();
        var lines = missing.Select(p =>
          $"{p.Value} {Localization.instance.Localize(p.Key.m_itemData.m_shared.m_name)}").ToList();
        // With everything at hand, the game places the piece and charges its own cost; Place
        // charges the poles.
        if (lines.Count == 0) return true;

        var detail = string.Join(", ", missing.Select(p =>
          $"{p.Key.name} needs {p.Value}, has {Timber.Have(__instance, p.Key.name)}, {Timber.InBackpack(__instance, p.Key.name)} of it in the backpack"));
        RailPlugin.Log.LogInfo(
          $"rail poles: {Utils.GetPrefabName(piece.gameObject)} on {Chosen} poles refused, {detail}, counted from {Timber.Source()}");
        __instance.Message(MessageHud.MessageType.Center, Text.Get("poles_need",
          ("count", plan.parts.Count),
          ("kind", PoleName(Chosen)),
          ("missing", string.Join(", ", lines))));
        placing = null;
        __result = false;
        return false;
      }

      /// <summary>
      /// Clears the mark after TryPlacePiece however it ends, so a later SetCreator elsewhere
      /// builds no poles.
      /// </summary>
      static void Finalizer() {
        placing = null;
      }
    }

    // Builds and charges the poles under a piece the player just placed.
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    static class Place {
      static void Postfix(Piece __instance) {
        var player = Player.m_localPlayer;
        if (spawning || placing == null || player == null || !Takes(__instance) ||
            __instance.m_nview == null || !__instance.m_nview.IsValid())
          return;
        // Cleared at once so only the first SetCreator of this placement builds poles.
        var placed = placing;
        placing = null;
        if (__instance.GetComponent<Station>() != null)
          __instance.m_nview.GetZDO().Set(Station.Bare, true);
        if (Chosen == Kind.None) return;

        // Made again from the placed piece, which can differ from the ghost; legs too high are
        // left out and reported while the rest are built.
        var plan = Make(__instance.gameObject, Chosen);
        var kit = KitOf(Chosen);
        if (kit == null) return;
        if (plan.tooHigh > 0)
          player.Message(MessageHud.MessageType.Center, Text.Get("poles_left_out",
            ("count", plan.tooHigh),
            ("kind", PoleName(Chosen)),
            ("meters", (kit.most * kit.pole.length).ToString("0"))));
        if (plan.parts.Count == 0) return;

        // Charged once per prefab, multiplied by how many of it are spawned.
        if (!Settings.FreeSupports && !Free(player, placed))
          foreach (var (prefab, count) in Counts(plan))
            player.ConsumeResources(prefab.GetComponent<Piece>().m_resources, 0, -1, count);

        // The spawned pieces' own SetCreator calls run the Place patch again; the flag stops it
        // from planning poles under poles.
        spawning = true;
        try {
          foreach (var (prefab, at, turn, part) in plan.parts)
            Spawn(prefab, at, turn, part, player);
        } finally {
          spawning = false;
        }

        var made = string.Join(", ", plan.parts.GroupBy(p => p.Item4)
          .Select(g => $"{g.Count()} {g.Key}"));
        var under = string.Join(", ", plan.under.Select(u => $"{u.Key} {u.Value}"));
        RailPlugin.Log.LogInfo(
          $"rail poles: {Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position} stands on {Names[(int)Chosen]} poles: {made}, the posts stand on {under}");
      }
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    static class Loaded {
      static void Postfix(Piece __instance) {
        // The target flags are set on the component, not saved, so every loaded leg gets them
        // again.
        if (IsLeg(__instance.m_nview)) Calm(__instance);
      }
    }

    // A free leg gives nothing back when it is taken down.
    [HarmonyPatch(typeof(Piece), "DropResources")]
    static class NothingBack {
      /// <summary>
      /// Skips the drop only for legs spawned while supports were free.
      /// </summary>
      static bool Prefix(Piece __instance) =>
        !IsLeg(__instance.m_nview) || !__instance.m_nview.GetZDO().GetBool(FreeKey, false);
    }

    // Legs take no damage.
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    static class NoHits {
      /// <summary>
      /// Every leg, free or paid, skips the damage call.
      /// </summary>
      static bool Prefix(WearNTear __instance) => !IsLeg(__instance.m_nview);
    }
  }
}
