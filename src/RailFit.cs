/*
 * Builds a curved track piece that joins two free track ends. While this piece is selected, the
 * Ghost postfix finds the nearest unconnected end near the aim, previews a cubic curve on the
 * placement ghost and decides whether it may be built. Press turns the first click into an anchor
 * and lets the second click go on to normal placement, and Save then writes the curve into the
 * piece's ZDO. The static fields hold this two-click state for all three patches, so Clear runs
 * whenever the piece is deselected, placed or its anchor is dropped. Awake rebuilds a placed piece
 * from its ZDO, and Lines gives the same curve in world space.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Belvodex;

public class RailFit : MonoBehaviour
{
  public const string Prefab = "bf_track_fit";

  public const string Model = "track_fit";

  /// <summary>
  /// Longest allowed arc in metres. Sane accepts a stored chord up to 33, so a valid 32 m arc is
  /// never rejected on load.
  /// </summary>
  private const float Longest = 32f;

  private const float Shortest = 0.5f;

  private const float LineStep = 0.25f;

  /// <summary>
  /// Smallest allowed turning radius once the curve turns more than SmallTurn degrees overall.
  /// Gentler curves only need TightestSmallTurn.
  /// </summary>
  private const float TightestRadius = 6f;

  private const float SteepestGrade = 0.5f;

  private const float SmallTurn = 22.5f;

  private const float TightestSmallTurn = 2f;

  /// <summary>
  /// Search radius around the aim point for a free track end.
  /// </summary>
  private const float EndReach = 4f;

  /// <summary>
  /// Support model used by WouldBreak: support starts at 1 and drops by this much per metre of
  /// unsupported span, and LeastSupport is the lowest it may reach.
  /// </summary>
  private const float LossPerMeter = 0.04f;

  private const float LeastSupport = 0.1f;

  /// <summary>
  /// A point closer than this to the ground counts as resting on it, so the track needs no support
  /// check.
  /// </summary>
  private const float OnGround = 0.4f;

  private const float DeckWidth = 2.2f;

  private const float DeckHeight = 0.34f;

  /// <summary>
  /// ZDO keys. End is the far end as an offset from the piece position. The two ways are the
  /// curve's direction as it leaves the start and as it arrives at the end.
  /// </summary>
  private static readonly int End = "bf_fit_end".GetStableHashCode();

  private static readonly int StartWay = "bf_fit_way_a".GetStableHashCode();

  private static readonly int EndWay = "bf_fit_way_b".GetStableHashCode();

  private static readonly bool[] BothEnds = [false, true];

  private Mesh mesh;

  /// <summary>
  /// Whether the first click has picked an end. The three fields after it copy that end's position,
  /// leaving direction and the length of the track it belongs to.
  /// </summary>
  private static bool anchored;

  private static Vector3 anchor;

  private static Vector3 anchorLeaving;

  private static float anchorNeighbor;

  /// <summary>
  /// Reason the current preview may not be built, or null when it may. Press shows it instead of
  /// placing.
  /// </summary>
  private static string refusal;

  /// <summary>
  /// True when the hovered end is the anchor itself (within 0.1 m). Clicking there drops the
  /// anchor.
  /// </summary>
  private static bool onAnchor;

  private static bool hovered;

  private static Vector3 hoveredPoint;

  private static Vector3 hoveredLeaving;

  private static float hoveredNeighbor;

  /// <summary>
  /// Last end and end direction drawn on the ghost, so the mesh is rebuilt only when one of them
  /// moves by more than 1 cm.
  /// </summary>
  private static Vector3 shownEnd;

  private static Vector3 shownWay;

  private static bool shown;

  /// <summary>
  /// End offset and end direction of the last buildable preview, which Save writes to the ZDO.
  /// </summary>
  private static Vector3 buildEnd;

  private static Vector3 buildWay;

  /// <summary>
  /// Piece whose m_resources are currently scaled by length. perMeter keeps its original per-metre
  /// list so it can be put back.
  /// </summary>
  private static Piece priced;

  private static Piece.Requirement[] perMeter;

  private static int pricedMeters;

  /// <summary>
  /// Returns null when the ZDO has no end or holds values Sane rejects. Otherwise it returns one
  /// polyline, the local curve moved to the piece position. No rotation is applied, which matches
  /// the ghost being placed with identity rotation.
  /// </summary>
  public static List<Vector3[]> Lines(ZDO zdo)
  {
    if (!zdo.GetVec3(End, out var end))
    {
      return null;
    }
    Vector3 startWay = zdo.GetVec3(StartWay, Vector3.forward);
    Vector3 endWay = zdo.GetVec3(EndWay, Vector3.forward);
    if (!Sane(end, startWay, endWay))
    {
      return null;
    }
    Vector3 start = zdo.GetPosition();
    return new List<Vector3[]>
    {
      Path(end, startWay, endWay).Select((Vector3 p) => start + p).ToArray()
    };
  }

  private static bool Sane(Vector3 end, Vector3 startWay, Vector3 endWay)
  {
    // Both directions are stored unit vectors, so 0.5 to 1.5 allows for rounding while rejecting
    // zero or corrupt values.
    return end.magnitude <= 33f && WayLength(startWay) && WayLength(endWay);
  }

  private static bool WayLength(Vector3 way)
  {
    return way.magnitude >= 0.5f && way.magnitude <= 1.5f;
  }

  /// <summary>
  /// Cubic Hermite curve from the origin to end. The weights are h01 = t²(3−2t) for end, h10 =
  /// t(t−1)² for the start tangent and h11 = t²(t−1) for the end tangent, with both tangents scaled
  /// by the chord length. 257 dense samples give the arc length, and the curve is then resampled at
  /// equal spacing. Example: a 10 m arc gives ceil(10/0.25)+1 = 41 points, 0.25 m apart.
  /// </summary>
  private static Vector3[] Path(Vector3 end, Vector3 startWay, Vector3 endWay)
  {
    float chord = end.magnitude;
    Vector3[] dense = new Vector3[257];
    float arc = 0f;
    for (int i = 0; i <= 256; i++)
    {
      float t = i / 256f;
      dense[i] = t * t * (3f - 2f * t) * end + t * (t - 1f) * (t - 1f) * chord * startWay + t * t * (t - 1f) * chord * endWay;
      if (i > 0)
      {
        arc += Vector3.Distance(dense[i - 1], dense[i]);
      }
    }
    int count = Mathf.Max(2, Mathf.CeilToInt(arc / LineStep) + 1);
    Line line = new Line(ZDOID.None, dense);
    Vector3[] even = new Vector3[count];
    for (int j = 0; j < count; j++)
    {
      line.At(line.Length * j / (count - 1), out even[j], out var _);
    }
    // Sets the last point to exactly end, so the curve meets the other track without a gap from
    // floating-point error.
    even[count - 1] = end;
    return even;
  }

  private static string Refusal(Vector3[] points)
  {
    Line line = new Line(ZDOID.None, points);
    if (line.Length > Longest)
    {
      return Text.Get("fit_too_long", ("meters", line.Length.ToString("0.#")), ("most", Longest.ToString("0")));
    }
    if (line.Length < Shortest)
    {
      return Text.Get("fit_too_short");
    }
    // Points always has at least two entries because Path returns at least two.
    Vector3 first = Flat(points[1] - points[0]);
    float turned = 0f;
    float radius = float.MaxValue;
    // Works on horizontal steps only. A purely vertical step flattens to zero and is skipped,
    // because it has no heading.
    for (int i = 1; i + 1 < points.Length; i++)
    {
      Vector3 step = Flat(points[i] - points[i - 1]);
      Vector3 next = Flat(points[i + 1] - points[i]);
      if (step == Vector3.zero || next == Vector3.zero)
      {
        continue;
      }
      float stepLength = step.magnitude;
      // Grade is rise over horizontal run of the next step. For example, a 0.25 m step rising 0.14
      // m has a grade of 0.56 and is refused.
      if (Mathf.Abs(points[i + 1].y - points[i].y) / Mathf.Max(next.magnitude, 0.0001f) > 0.52f)
      {
        return Text.Get("fit_too_steep");
      }
      float turn = Vector3.Angle(step, next) * (System.MathF.PI / 180f);
      if (turn > 0.0001f)
      {
        // Local radius is approximately the step length divided by the turn angle in radians.
        // Example: 0.25 m steps turning 2.39° (0.0417 rad) give 6 m, the limit for large turns.
        radius = Mathf.Min(radius, stepLength / turn);
      }
      // The largest heading change from the first step decides which radius limit applies. A curve
      // that never turns past 22.5° may bend as tight as 2 m.
      turned = Mathf.Max(turned, Vector3.Angle(first, next));
    }
    float tightest = ((turned <= SmallTurn) ? TightestSmallTurn : TightestRadius);
    if (radius < tightest)
    {
      return Text.Get("fit_too_sharp", ("radius", radius.ToString("0.#")), ("most", tightest.ToString("0")));
    }
    return null;
  }

  private static Vector3 Flat(Vector3 v)
  {
    v.y = 0f;
    return v;
  }

  /// <summary>
  /// Placed pieces restore their curve from the ZDO. Their mesh, colliders and snap points are
  /// built here, because the prefab has none shaped to this curve.
  /// </summary>
  private void Awake()
  {
    ZNetView view = GetComponent<ZNetView>();
    ZDO zdo = ((view != null) ? view.GetZDO() : null);
    if (zdo != null && zdo.GetVec3(End, out var end))
    {
      Vector3 startWay = zdo.GetVec3(StartWay, Vector3.forward);
      Vector3 endWay = zdo.GetVec3(EndWay, Vector3.forward);
      if (Sane(end, startWay, endWay))
      {
        Show(Path(end, startWay, endWay), placed: true);
      }
      else
      {
        RailPlugin.Log.LogWarning($"rail: the fitted track {zdo.m_uid} has a shape no game builds, it has no lines");
      }
    }
  }

  /// <summary>
  /// The mesh is created per instance in Show, so it is destroyed with the component.
  /// </summary>
  private void OnDestroy()
  {
    if (mesh != null)
    {
      Object.Destroy(mesh);
    }
  }

  /// <summary>
  /// Replaces the track's lines with points and bends copies of the one-unit straight model along
  /// them. The model's z runs along the line, x goes sideways and y goes up.
  /// </summary>
  private void Show(Vector3[] points, bool placed)
  {
    GetComponent<RailTrack>().m_lines = new List<Vector3[]> { points };
    Line line = new Line(ZDOID.None, points);
    Models.Model model = Models.Load("track_straight_1");
    Vector3[] vertices = model.mesh.vertices;
    Vector3[] normals = model.mesh.normals;
    Vector2[] uv = model.mesh.uv;
    // The straight model, one unit long, is repeated about once per metre, and each copy is
    // stretched so the copies exactly fill the arc. Example: 7.4 m gives 7 copies of about
    // 1.057 m each.
    int copies = Mathf.Max(1, Mathf.RoundToInt(line.Length));
    float stretch = line.Length / copies;
    List<Vector3> placedVertices = new List<Vector3>(vertices.Length * copies);
    List<Vector3> placedNormals = new List<Vector3>(vertices.Length * copies);
    List<Vector2> placedUv = new List<Vector2>(vertices.Length * copies);
    for (int i = 0; i < copies; i++)
    {
      for (int j = 0; j < vertices.Length; j++)
      {
        // Each vertex's z picks its place on the line. Side and up are built from the line
        // direction there, so the deck stays level across its width on slopes.
        line.At((i + vertices[j].z) * stretch, out var pos, out var fwd);
        Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
        Vector3 up = Vector3.Cross(fwd, side);
        placedVertices.Add(pos + side * vertices[j].x + up * vertices[j].y);
        placedNormals.Add(side * normals[j].x + up * normals[j].y + fwd * normals[j].z);
        placedUv.Add(uv[j]);
      }
    }
    if (mesh == null)
    {
      mesh = new Mesh
      {
        name = "bf_track_fit",
        indexFormat = IndexFormat.UInt32
      };
    }
    mesh.Clear();
    mesh.SetVertices(placedVertices);
    mesh.SetNormals(placedNormals);
    mesh.SetUVs(0, placedUv);
    mesh.SetColors(Enumerable.Repeat(Color.white, placedVertices.Count).ToList());
    mesh.subMeshCount = model.mesh.subMeshCount;
    for (int k = 0; k < model.mesh.subMeshCount; k++)
    {
      int[] triangles = model.mesh.GetTriangles(k);
      List<int> indices = new List<int>(triangles.Length * copies);
      for (int copy = 0; copy < copies; copy++)
      {
        // Each copy's triangles are shifted by that copy's vertex offset, so copy 2 of a
        // 500-vertex model uses indices from 1000.
        indices.AddRange(triangles.Select((int t) => t + copy * vertices.Length));
      }
      mesh.SetTriangles(indices, k);
    }
    mesh.RecalculateBounds();
    mesh.RecalculateTangents();
    MeshFilter filter = GetComponentInChildren<MeshFilter>();
    filter.sharedMesh = mesh;
    MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
    string[] fitSlots = Models.Load("track_fit").slots;
    // When the renderer's materials follow the track_fit slot order and that order differs from
    // the straight model's, the materials are reordered by slot name so each submesh keeps its
    // matching material.
    if (meshRenderer.sharedMaterials.Length == fitSlots.Length && fitSlots.Length != model.slots.Length)
    {
      Material[] all = meshRenderer.sharedMaterials;
      meshRenderer.sharedMaterials = model.slots.Select((string slot) => all[System.Array.IndexOf(fitSlots, slot)]).ToArray();
    }
    // Only placed pieces get colliders and snap points. The ghost gets just the mesh.
    if (placed)
    {
      Solid(line);
    }
  }

  private void Solid(Line line)
  {
    // Old colliders and snap points are removed immediately rather than at frame end, so the
    // rebuild below and WearNTear's setup do not also see them.
    foreach (Transform child in (from c in base.transform.Cast<Transform>()
                                where c.name == "collider" || c.name == "_snappoint"
                                select c).ToList())
    {
      Object.DestroyImmediate(child.gameObject);
    }
    int layer = base.gameObject.layer;
    // Roughly one box every 2 m. Example: 7.4 m gives 4 boxes along 1.85 m chords.
    int boxes = Mathf.Max(1, Mathf.RoundToInt(line.Length / 2f));
    for (int i = 0; i < boxes; i++)
    {
      line.At(line.Length * i / boxes, out var start, out var _);
      line.At(line.Length * (i + 1) / boxes, out var end, out var _);
      GameObject box = new GameObject("collider")
      {
        layer = layer
      };
      box.transform.SetParent(base.transform, worldPositionStays: false);
      // Raised by half the deck height so the box's bottom lies on the line.
      box.transform.localPosition = (start + end) / 2f + Vector3.up * DeckHeight / 2f;
      box.transform.localRotation = Quaternion.LookRotation(end - start, Vector3.up);
      box.AddComponent<BoxCollider>().size = new Vector3(DeckWidth, DeckHeight, Vector3.Distance(start, end));
    }
    Vector3[] ends = [line.A, line.B];
    foreach (Vector3 position in ends)
    {
      GameObject snap = new GameObject("_snappoint")
      {
        tag = "snappoint",
        layer = layer
      };
      snap.transform.SetParent(base.transform, worldPositionStays: false);
      snap.transform.localPosition = position;
    }
    // The centre of mass moves to the curve's midpoint. The cached collider list is cleared and
    // set up again so it covers the new boxes.
    WearNTear wear = GetComponent<WearNTear>();
    if (wear != null)
    {
      line.At(line.Length / 2f, out var middle, out var _);
      wear.m_comOffset = middle;
      wear.m_colliders = null;
      wear.SetupColliders();
    }
  }

  /// <summary>
  /// When legs are chosen, or any point rests within 0.4 m of the ground, the track counts as
  /// supported.
  /// </summary>
  private static bool WouldBreak(Vector3 start, Vector3[] points, float neighborA, float neighborB)
  {
    if (Legs.Chosen != 0)
    {
      return false;
    }
    foreach (Vector3 point in points)
    {
      Vector3 world = start + point;
      if (world.y - ZoneSystem.instance.GetGroundHeight(world) < OnGround)
      {
        return false;
      }
    }
    float half = new Line(ZDOID.None, points).Length / 2f;
    // Support is 1 − 0.04 × (half the arc + half the shorter neighbouring track). The piece breaks
    // when support falls below 0.1, which means that sum is over 22.5 m. Example: a 32 m arc next
    // to an 8 m track gives 16 + 4 = 20, so support is 0.2 and it holds. Next to a 16 m track it
    // gives 24, so support is 0.04 and it is refused.
    return 1f - (LossPerMeter * (half + Mathf.Min(neighborA, neighborB) / 2f)) < LeastSupport;
  }

  /// <summary>
  /// Finds the nearest end within EndReach that no other line continues from. It returns that end,
  /// the direction leaving it and its line's length.
  /// </summary>
  private static bool FindEnd(Vector3 near, out Vector3 point, out Vector3 leaving, out float neighbor)
  {
    point = Vector3.zero;
    leaving = Vector3.forward;
    neighbor = 0f;
    // The limit is EndReach squared, because the comparison uses squared distances.
    float nearest = EndReach * EndReach;
    bool found = false;
    foreach (Line line in Graph.Lines)
    {
      foreach (bool atB in BothEnds)
      {
        Vector3 end = (atB ? line.B : line.A);
        float sqrDistance = (end - near).sqrMagnitude;
        if (sqrDistance < nearest && Graph.Next(line, atB).Count == 0)
        {
          nearest = sqrDistance;
          point = end;
          leaving = line.Leaving(atB);
          neighbor = line.Length;
          found = true;
        }
      }
    }
    return found;
  }

  private static void Clear()
  {
    anchored = false;
    shown = false;
    refusal = null;
    hovered = false;
    Price(null, 0);
  }

  public static void Unload()
  {
    Clear();
  }

  /// <summary>
  /// Piece costs are per metre. The original list is kept in perMeter, and m_resources is replaced
  /// by amounts multiplied by meters. Example: 2 per metre over 13 m shows 26. A different piece or
  /// zero meters restores the original first. An unchanged meter count skips the rebuild.
  /// </summary>
  private static void Price(Piece piece, int meters)
  {
    if (priced != null && (piece != priced || meters == 0))
    {
      priced.m_resources = perMeter;
      priced = null;
      perMeter = null;
      pricedMeters = 0;
      if (Hud.instance != null && Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode())
      {
        Hud.instance.SetupPieceInfo(Player.m_localPlayer.GetSelectedPiece());
      }
    }
    if (!(piece == null) && meters != 0 && meters != pricedMeters)
    {
      if (priced == null)
      {
        priced = piece;
        perMeter = piece.m_resources;
      }
      pricedMeters = meters;
      piece.m_resources = perMeter.Select((Piece.Requirement need) => new Piece.Requirement
      {
        m_resItem = need.m_resItem,
        m_amount = need.m_amount * meters,
        m_recover = need.m_recover
      }).ToArray();
      if (Hud.instance != null)
      {
        Hud.instance.SetupPieceInfo(piece);
      }
    }
  }

  /// <summary>
  /// Outside VR the game's own placement ray is used. In VR a 50 m ray from the controller counts
  /// only when the hit is within the player's normal placement distance.
  /// </summary>
  private static bool Aim(Player player, out Vector3 aim)
  {
    if (!Vr.Headset)
    {
      return player.PieceRayTest(out aim, out var _, out var _, out var _, out var _, false);
    }
    Ray ray = Vr.PlaceRay();
    bool hit = Physics.Raycast(ray.origin, ray.direction, out var hitInfo, 50f, player.m_placeRayMask);
    aim = hitInfo.point;
    if (hit)
    {
      return Vector3.Distance(player.m_eye.position, hitInfo.point) < player.m_maxPlaceDistance;
    }
    return false;
  }

  [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
  private static class Ghost
  {
    /// <summary>
    /// Priority 300 is below Harmony's default of 400, so this postfix runs after default-priority
    /// postfixes and its status wins.
    /// </summary>
    [HarmonyPriority(300)]
    private static void Postfix(Player __instance)
    {
      if (__instance != Player.m_localPlayer)
      {
        return;
      }
      Piece piece = (__instance.InPlaceMode() ? __instance.GetSelectedPiece() : null);
      if (piece == null || piece.name != "bf_track_fit")
      {
        if (RailFit.anchored)
        {
          RailFit.Clear();
        }
        return;
      }
      GameObject placementGhost = __instance.m_placementGhost;
      if (placementGhost == null || !placementGhost.activeSelf || !RailFit.Aim(__instance, out var aim))
      {
        return;
      }
      RailFit.hovered = RailFit.FindEnd(aim, out RailFit.hoveredPoint, out RailFit.hoveredLeaving, out RailFit.hoveredNeighbor);
      RailFit.onAnchor = RailFit.hovered && RailFit.anchored && (RailFit.hoveredPoint - RailFit.anchor).sqrMagnitude < 0.01f;
      // Before anchoring, the preview starts at the hovered end, or at the aim point facing the
      // player's heading. After anchoring, it starts at the anchor.
      Vector3 start = (RailFit.anchored ? RailFit.anchor : (RailFit.hovered ? RailFit.hoveredPoint : aim));
      Vector3 startWay = (RailFit.anchored ? RailFit.anchorLeaving : (RailFit.hovered ? RailFit.hoveredLeaving : RailFit.Flat(__instance.transform.forward).normalized));
      Vector3 end;
      Vector3 endWay;
      if (!RailFit.anchored)
      {
        // Not anchored yet: a 2 m straight stub shows which end and direction would be picked.
        end = startWay * 2f;
        endWay = startWay;
        RailFit.refusal = (RailFit.hovered ? null : Text.Get("fit_pick_end"));
      }
      else if (RailFit.hovered && !RailFit.onAnchor)
      {
        end = RailFit.hoveredPoint - RailFit.anchor;
        // The curve must arrive opposite to the direction leaving the other end, so the two tracks
        // join head-on.
        endWay = -RailFit.hoveredLeaving;
        RailFit.refusal = null;
      }
      else
      {
        // Anchored but not on a free end: the curve follows the aim so it can be seen, but it may
        // not be built. On the anchor itself it falls back to the stub.
        end = (RailFit.onAnchor ? (RailFit.anchorLeaving * 2f) : (aim - RailFit.anchor));
        endWay = ((RailFit.onAnchor || end == Vector3.zero) ? RailFit.anchorLeaving : end.normalized);
        RailFit.refusal = (RailFit.onAnchor ? null : Text.Get("fit_pick_end"));
      }
      placementGhost.transform.SetPositionAndRotation(start, Quaternion.identity);
      // The mesh is rebuilt only on change, or when the ghost track has lost its own lines.
      if (!RailFit.shown || (end - RailFit.shownEnd).sqrMagnitude > 0.0001f || (endWay - RailFit.shownWay).sqrMagnitude > 0.0001f || !placementGhost.GetComponent<RailTrack>().HasOwnLines)
      {
        RailFit.shown = true;
        RailFit.shownEnd = end;
        RailFit.shownWay = endWay;
        placementGhost.GetComponent<RailFit>().Show(RailFit.Path(end, startWay, endWay), placed: false);
      }
      if (RailFit.anchored && !RailFit.onAnchor)
      {
        Vector3[] points = placementGhost.GetComponent<RailTrack>().Lines[0];
        RailFit.refusal = RailFit.refusal ?? RailFit.Refusal(points);
        // Refusal is still null here only in the branch that hovers a second end, so
        // hoveredNeighbor belongs to that end.
        if (RailFit.refusal == null && RailFit.WouldBreak(RailFit.anchor, points, RailFit.anchorNeighbor, RailFit.hoveredNeighbor))
        {
          RailFit.refusal = Text.Get("fit_needs_support", ("key", Settings.LegsKey));
        }
        RailFit.Price(piece, Mathf.CeilToInt(new Line(ZDOID.None, points).Length));
        RailFit.buildEnd = end;
        RailFit.buildWay = endWay;
      }
      else
      {
        RailFit.Price(null, 0);
      }
      Player.PlacementStatus placementStatus = __instance.m_placementStatus;
      if (RailFit.refusal == null)
      {
        // When no refusal applies but the game has already given its own reason, that status is
        // kept and the ghost is just shown invalid.
        if (placementStatus != Player.PlacementStatus.Valid && placementStatus != Player.PlacementStatus.Invalid)
        {
          __instance.SetPlacementGhostValid(valid: false);
          return;
        }
        // Both ends must be in areas the player may build in.
        if (!PrivateArea.CheckAccess(start, 0f, flash: false) || !PrivateArea.CheckAccess(start + end, 0f, flash: false))
        {
          __instance.m_placementStatus = Player.PlacementStatus.PrivateZone;
          __instance.SetPlacementGhostValid(valid: false);
          return;
        }
      }
      __instance.m_placementStatus = ((RailFit.refusal == null) ? Player.PlacementStatus.Valid : Player.PlacementStatus.Invalid);
      __instance.SetPlacementGhostValid(RailFit.refusal == null);
    }
  }

  [HarmonyPatch(typeof(Player), "TryPlacePiece")]
  private static class Press
  {
    /// <summary>
    /// Priority 800 runs this ahead of default-priority prefixes, so the fit piece's clicks are
    /// handled before other patches.
    /// </summary>
    [HarmonyPriority(800)]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
      if (__instance != Player.m_localPlayer || piece == null || piece.name != "bf_track_fit")
      {
        return true;
      }
      if (RailFit.refusal != null)
      {
        __instance.Message(MessageHud.MessageType.Center, RailFit.refusal);
        __result = false;
        return false;
      }
      // Second click on a valid curve: the game places the piece, and Save fills in its shape.
      if (RailFit.anchored && !RailFit.onAnchor)
      {
        return true;
      }
      __result = false;
      if (RailFit.onAnchor)
      {
        RailFit.Clear();
        __instance.Message(MessageHud.MessageType.Center, Text.Get("fit_cleared"));
        RailPlugin.Log.LogInfo("rail fit: the first end is dropped");
        return false;
      }
      // Refusal is null here only when an end was hovered, so hoveredPoint is valid. Resetting
      // shown forces the preview to be redrawn from the new anchor.
      RailFit.anchored = true;
      RailFit.anchor = RailFit.hoveredPoint;
      RailFit.anchorLeaving = RailFit.hoveredLeaving;
      RailFit.anchorNeighbor = RailFit.hoveredNeighbor;
      RailFit.shown = false;
      __instance.Message(MessageHud.MessageType.Center, Text.Get("fit_first"));
      RailPlugin.Log.LogInfo("rail fit: the first end is " + RailAsk.Spot(RailFit.anchor));
      return false;
    }

    /// <summary>
    /// After a successful placement the state is cleared, so the next fit starts again from the
    /// first click.
    /// </summary>
    private static void Postfix(Piece piece, bool __result)
    {
      if (__result && piece != null && piece.name == "bf_track_fit")
      {
        RailFit.Clear();
      }
    }
  }

  [HarmonyPatch(typeof(Piece), "SetCreator")]
  private static class Save
  {
    [HarmonyPriority(800)]
    private static void Postfix(Piece __instance)
    {
      RailFit fit = __instance.GetComponent<RailFit>();
      ZNetView nview = __instance.m_nview;
      // Only the owner writes the ZDO, and only while a fit is anchored, so other pieces with this
      // component are left alone.
      if (!(fit == null) && RailFit.anchored && !(nview == null) && nview.IsValid() && nview.IsOwner())
      {
        ZDO zdo = nview.GetZDO();
        zdo.Set(RailFit.End, RailFit.buildEnd);
        zdo.Set(RailFit.StartWay, RailFit.anchorLeaving);
        zdo.Set(RailFit.EndWay, RailFit.buildWay);
        fit.Show(RailFit.Path(RailFit.buildEnd, RailFit.anchorLeaving, RailFit.buildWay), placed: true);
        // The track graph is rebuilt so the new line connects both ends and they no longer count
        // as free.
        Graph.Rebuild();
        RailPlugin.Log.LogInfo($"rail fit: built from {RailAsk.Spot(RailFit.anchor)} to {RailAsk.Spot(RailFit.anchor + RailFit.buildEnd)}, {RailFit.pricedMeters} m paid");
      }
    }
  }
}
