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

  private const float Longest = 32f;

  private const float Shortest = 0.5f;

  private const float LineStep = 0.25f;

  private const float TightestRadius = 6f;

  private const float SteepestGrade = 0.5f;

  private const float SmallTurn = 22.5f;

  private const float TightestSmallTurn = 2f;

  private const float EndReach = 4f;

  private const float LossPerMeter = 0.04f;

  private const float LeastSupport = 0.1f;

  private const float OnGround = 0.4f;

  private const float DeckWidth = 2.2f;

  private const float DeckHeight = 0.34f;

  private static readonly int End = "bf_fit_end".GetStableHashCode();

  private static readonly int StartWay = "bf_fit_way_a".GetStableHashCode();

  private static readonly int EndWay = "bf_fit_way_b".GetStableHashCode();

  private static readonly bool[] BothEnds = [false, true];

  private Mesh mesh;

  private static bool anchored;

  private static Vector3 anchor;

  private static Vector3 anchorLeaving;

  private static float anchorNeighbor;

  private static string refusal;

  private static bool onAnchor;

  private static bool hovered;

  private static Vector3 hoveredPoint;

  private static Vector3 hoveredLeaving;

  private static float hoveredNeighbor;

  private static Vector3 shownEnd;

  private static Vector3 shownWay;

  private static bool shown;

  private static Vector3 buildEnd;

  private static Vector3 buildWay;

  private static Piece priced;

  private static Piece.Requirement[] perMeter;

  private static int pricedMeters;

  public static List<Vector3[]> Lines(ZDO zdo)
  {
    if (!zdo.GetVec3(End, out var end))
    {
      return null;
    }
    Vector3 vec = zdo.GetVec3(StartWay, Vector3.forward);
    Vector3 vec2 = zdo.GetVec3(EndWay, Vector3.forward);
    if (!Sane(end, vec, vec2))
    {
      return null;
    }
    Vector3 start = zdo.GetPosition();
    return new List<Vector3[]>
    {
      Path(end, vec, vec2).Select((Vector3 p) => start + p).ToArray()
    };
  }

  private static bool Sane(Vector3 end, Vector3 startWay, Vector3 endWay)
  {
    // 33 is one metre above Longest, so any saved shape that passes Refusal also passes this
    // check. Way vectors are expected to be unit length within a wide margin, and anything else is
    // treated as corrupt data.
    return end.magnitude <= 33f && WayLength(startWay) && WayLength(endWay);
  }

  private static bool WayLength(Vector3 way)
  {
    return way.magnitude >= 0.5f && way.magnitude <= 1.5f;
  }

  private static Vector3[] Path(Vector3 end, Vector3 startWay, Vector3 endWay)
  {
    float num = end.magnitude;
    Vector3[] array = new Vector3[257];
    float num2 = 0f;
    for (int i = 0; i <= 256; i++)
    {
      float num3 = (float)i / 256f;
      // Cubic Hermite curve from the origin to end, with tangents startWay and endWay scaled by
      // the chord length. At t=0 it gives the origin, at t=1 it gives end, so the piece always
      // starts at the object's own position.
      array[i] = num3 * num3 * (3f - 2f * num3) * end + num3 * (num3 - 1f) * (num3 - 1f) * num * startWay + num3 * num3 * (num3 - 1f) * num * endWay;
      if (i > 0)
      {
        num2 += Vector3.Distance(array[i - 1], array[i]);
      }
    }
    // Resamples the dense curve to even spacing of about LineStep along its arc. Example: an arc
    // of 10.1 m gives ceil(40.4)+1 = 42 points. At least 2 points are always kept, so a
    // zero-length curve still forms a line.
    int num4 = Mathf.Max(2, Mathf.CeilToInt(num2 / 0.25f) + 1);
    Line line = new Line(ZDOID.None, array);
    Vector3[] array2 = new Vector3[num4];
    for (int j = 0; j < num4; j++)
    {
      line.At(line.Length * j / (num4 - 1), out array2[j], out var _);
    }
    // Pins the last point exactly to end, so arc-length rounding cannot leave a gap at the joint
    // with the neighboring track.
    array2[num4 - 1] = end;
    return array2;
  }

  private static string Refusal(Vector3[] points)
  {
    Line line = new Line(ZDOID.None, points);
    if (line.Length > 32f)
    {
      return Text.Get("fit_too_long", ("meters", line.Length.ToString("0.#")), ("most", 32f.ToString("0")));
    }
    if (line.Length < 0.5f)
    {
      return Text.Get("fit_too_short");
    }
    Vector3 vector = Flat(points[1] - points[0]);
    float num = 0f;
    float num2 = float.MaxValue;
    for (int i = 1; i + 1 < points.Length; i++)
    {
      Vector3 vector2 = Flat(points[i] - points[i - 1]);
      Vector3 vector3 = Flat(points[i + 1] - points[i]);
      if (vector2 == Vector3.zero || vector3 == Vector3.zero)
      {
        continue;
      }
      float magnitude = vector2.magnitude;
      // The steepness limit is 0.52 rather than SteepestGrade (0.5), which leaves a little slack
      // for resampling noise. The 0.0001 floor keeps a purely vertical step from dividing by zero.
      if (Mathf.Abs(points[i + 1].y - points[i].y) / Mathf.Max(vector3.magnitude, 0.0001f) > 0.52f)
      {
        return Text.Get("fit_too_steep");
      }
      // Radius is estimated as segment length divided by turn angle. Example: 0.25 m with a 2.4
      // degree turn (0.0419 rad) gives a radius of about 6 m. Straight steps add nothing.
      float num3 = Vector3.Angle(vector2, vector3) * (System.MathF.PI / 180f);
      if (num3 > 0.0001f)
      {
        num2 = Mathf.Min(num2, magnitude / num3);
      }
      // Tracks the largest heading change measured against the first segment. If the whole piece
      // turns no more than SmallTurn, only the looser TightestSmallTurn limit applies.
      num = Mathf.Max(num, Vector3.Angle(vector, vector3));
    }
    // A piece that turns only a little can have short tight kinks, while one that turns sharply
    // must keep TightestRadius throughout.
    float num4 = ((num <= 22.5f) ? 2f : 6f);
    if (num2 < num4)
    {
      return Text.Get("fit_too_sharp", ("radius", num2.ToString("0.#")), ("most", num4.ToString("0")));
    }
    return null;
  }

  private static Vector3 Flat(Vector3 v)
  {
    v.y = 0f;
    return v;
  }

  private void Awake()
  {
    ZNetView component = GetComponent<ZNetView>();
    ZDO zDO = ((component != null) ? component.GetZDO() : null);
    if (zDO != null && zDO.GetVec3(End, out var end))
    {
      Vector3 vec = zDO.GetVec3(StartWay, Vector3.forward);
      Vector3 vec2 = zDO.GetVec3(EndWay, Vector3.forward);
      if (Sane(end, vec, vec2))
      {
        Show(Path(end, vec, vec2), placed: true);
      }
      else
      {
        RailPlugin.Log.LogWarning($"rail: the fitted track {zDO.m_uid} has a shape no game builds, it has no lines");
      }
    }
  }

  private void OnDestroy()
  {
    if (mesh != null)
    {
      Object.Destroy(mesh);
    }
  }

  private void Show(Vector3[] points, bool placed)
  {
    GetComponent<RailTrack>().m_lines = new List<Vector3[]> { points };
    Line line = new Line(ZDOID.None, points);
    Models.Model model = Models.Load("track_straight_1");
    Vector3[] vertices = model.mesh.vertices;
    Vector3[] normals = model.mesh.normals;
    Vector2[] uv = model.mesh.uv;
    // The straight model, one unit long, is repeated about once per metre, and each copy is
    // stretched by num2 so the copies exactly fill the arc. Example: 7.4 m gives 7 copies of about
    // 1.057 m each.
    int num = Mathf.Max(1, Mathf.RoundToInt(line.Length));
    float num2 = line.Length / (float)num;
    List<Vector3> list = new List<Vector3>(vertices.Length * num);
    List<Vector3> list2 = new List<Vector3>(vertices.Length * num);
    List<Vector2> list3 = new List<Vector2>(vertices.Length * num);
    for (int i = 0; i < num; i++)
    {
      for (int j = 0; j < vertices.Length; j++)
      {
        // Each vertex's model z, in the range 0..1, becomes a distance along the curve, and x and
        // y are laid out in the curve's local side and up frame. Because the frame is built from
        // world up, banking is never applied.
        line.At(((float)i + vertices[j].z) * num2, out var pos, out var fwd);
        Vector3 vector = Vector3.Cross(Vector3.up, fwd).normalized;
        Vector3 vector2 = Vector3.Cross(fwd, vector);
        list.Add(pos + vector * vertices[j].x + vector2 * vertices[j].y);
        list2.Add(vector * normals[j].x + vector2 * normals[j].y + fwd * normals[j].z);
        list3.Add(uv[j]);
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
    mesh.SetVertices(list);
    mesh.SetNormals(list2);
    mesh.SetUVs(0, list3);
    mesh.SetColors(Enumerable.Repeat(Color.white, list.Count).ToList());
    mesh.subMeshCount = model.mesh.subMeshCount;
    for (int k = 0; k < model.mesh.subMeshCount; k++)
    {
      int[] triangles = model.mesh.GetTriangles(k);
      List<int> list4 = new List<int>(triangles.Length * num);
      for (int l = 0; l < num; l++)
      {
        // Each copy's triangle indices are shifted by its vertex block, so copies never share
        // vertices.
        list4.AddRange(triangles.Select((int t) => t + l * vertices.Length));
      }
      mesh.SetTriangles(list4, k);
    }
    mesh.RecalculateBounds();
    mesh.RecalculateTangents();
    MeshFilter componentInChildren = GetComponentInChildren<MeshFilter>();
    componentInChildren.sharedMesh = mesh;
    MeshRenderer component = ((Component)componentInChildren).GetComponent<MeshRenderer>();
    string[] array = Models.Load("track_fit").slots;
    // The renderer's materials are ordered for the track_fit model's slots. When that slot list
    // differs from the straight model's, they are reordered to match the submeshes just copied
    // from the straight model.
    if (component.sharedMaterials.Length == array.Length && array.Length != model.slots.Length)
    {
      Material[] all = component.sharedMaterials;
      component.sharedMaterials = model.slots.Select((string slot) => all[System.Array.IndexOf(array, slot)]).ToArray();
    }
    if (placed)
    {
      Solid(line);
    }
  }

  private void Solid(Line line)
  {
    // Old colliders and snap points are removed first, so calling Solid again does not stack them.
    foreach (Transform item in (from c in base.transform.Cast<Transform>()
                                where ((Object)c).name == "collider" || ((Object)c).name == "_snappoint"
                                select c).ToList())
    {
      Object.DestroyImmediate((Object)((Component)item).gameObject);
    }
    int layer = base.gameObject.layer;
    // One box is placed about every 2 m. Each box is lifted by half of DeckHeight so its bottom
    // rests on the curve.
    int num = Mathf.Max(1, Mathf.RoundToInt(line.Length / 2f));
    for (int i = 0; i < num; i++)
    {
      line.At(line.Length * i / num, out var pos, out var _);
      line.At(line.Length * (i + 1) / num, out var pos2, out var _);
      GameObject obj = new GameObject("collider")
      {
        layer = layer
      };
      obj.transform.SetParent(base.transform, worldPositionStays: false);
      obj.transform.localPosition = (pos + pos2) / 2f + Vector3.up * 0.17f;
      obj.transform.localRotation = Quaternion.LookRotation(pos2 - pos, Vector3.up);
      obj.AddComponent<BoxCollider>().size = new Vector3(2.2f, 0.34f, Vector3.Distance(pos, pos2));
    }
    Vector3[] array = [line.A, line.B];
    foreach (Vector3 position in array)
    {
      GameObject obj2 = new GameObject("_snappoint")
      {
        tag = "snappoint",
        layer = layer
      };
      obj2.transform.SetParent(base.transform, worldPositionStays: false);
      obj2.transform.localPosition = position;
    }
    WearNTear component = GetComponent<WearNTear>();
    if (component != null)
    {
      line.At(line.Length / 2f, out var pos3, out var _);
      component.m_comOffset = pos3;
      // The collider cache is reset so that WearNTear picks up the new boxes.
      component.m_colliders = null;
      component.SetupColliders();
    }
  }

  private static bool WouldBreak(Vector3 start, Vector3[] points, float neighborA, float neighborB)
  {
    if (Legs.Chosen != 0)
    {
      return false;
    }
    Vector3[] array = points;
    foreach (Vector3 vector in array)
    {
      Vector3 vector2 = start + vector;
      // If any point is within OnGround of the terrain, the piece counts as resting on the ground
      // and never breaks.
      if (vector2.y - ZoneSystem.instance.GetGroundHeight(vector2) < 0.4f)
      {
        return false;
      }
    }
    float num = new Line(ZDOID.None, points).Length / 2f;
    // Support drops by LossPerMeter over half the piece plus half the shorter neighbor. Example:
    // 20 m with a 4 m neighbor gives 1 - 0.04 * 12 = 0.52, which passes. It fails only when the
    // span term exceeds 22.5 m.
    return 1f - (0.04f * (num + Mathf.Min(neighborA, neighborB) / 2f)) < 0.1f;
  }

  private static bool FindEnd(Vector3 near, out Vector3 point, out Vector3 leaving, out float neighbor)
  {
    point = Vector3.zero;
    leaving = Vector3.forward;
    neighbor = 0f;
    // 16 is EndReach squared, because the comparison uses squared distances.
    float num = 16f;
    bool flag = false;
    foreach (Line line in Graph.Lines)
    {
      bool[] bothEnds = BothEnds;
      foreach (bool flag2 in bothEnds)
      {
        Vector3 vector = (flag2 ? line.B : line.A);
        float sqrMagnitude = (vector - near).sqrMagnitude;
        // Only track ends with nothing connected beyond them are offered.
        if (sqrMagnitude < num && Graph.Next(line, flag2).Count == 0)
        {
          num = sqrMagnitude;
          point = vector;
          leaving = line.Leaving(flag2);
          neighbor = line.Length;
          flag = true;
        }
      }
    }
    return flag;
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

  private static void Price(Piece piece, int meters)
  {
    // The base per-metre requirements are restored before a different piece is priced or pricing
    // stops, so the shared prefab never keeps a multiplied cost.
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
    // Requirements are rebuilt only when the length changes, and always from the saved per-metre
    // list rather than from an already multiplied one.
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

  private static bool Aim(Player player, out Vector3 aim)
  {
    if (!Vr.Headset)
    {
      return player.PieceRayTest(out aim, out var _, out var _, out var _, out var _, false);
    }
    Ray ray = Vr.PlaceRay();
    bool flag = Physics.Raycast(ray.origin, ray.direction, out var hitInfo, 50f, player.m_placeRayMask);
    aim = hitInfo.point;
    if (flag)
    {
      return Vector3.Distance(((Character)player).m_eye.position, hitInfo.point) < player.m_maxPlaceDistance;
    }
    return false;
  }

  [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
  private static class Ghost
  {
    [HarmonyPriority(300)]
    private static void Postfix(Player __instance)
    {
      if (__instance != Player.m_localPlayer)
      {
        return;
      }
      Piece piece = (((Character)__instance).InPlaceMode() ? __instance.GetSelectedPiece() : null);
      if (piece == null || ((Object)piece).name != "bf_track_fit")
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
      // Hovering within 0.1 m of the anchor counts as pointing at it. Confirming there drops the
      // anchor.
      RailFit.onAnchor = RailFit.hovered && RailFit.anchored && (RailFit.hoveredPoint - RailFit.anchor).sqrMagnitude < 0.01f;
      Vector3 vector = (RailFit.anchored ? RailFit.anchor : (RailFit.hovered ? RailFit.hoveredPoint : aim));
      Vector3 vector2 = (RailFit.anchored ? RailFit.anchorLeaving : (RailFit.hovered ? RailFit.hoveredLeaving : RailFit.Flat(((Component)__instance).transform.forward).normalized));
      Vector3 vector3;
      Vector3 vector4;
      if (!RailFit.anchored)
      {
        // Before an anchor is chosen, a 2 m stub shows which way the track would leave.
        vector3 = vector2 * 2f;
        vector4 = vector2;
        RailFit.refusal = (RailFit.hovered ? null : Text.Get("fit_pick_end"));
      }
      else if (RailFit.hovered && !RailFit.onAnchor)
      {
        vector3 = RailFit.hoveredPoint - RailFit.anchor;
        // The way at the far end is reversed, so the curve arrives heading into the hovered end
        // rather than away from it.
        vector4 = -RailFit.hoveredLeaving;
        RailFit.refusal = null;
      }
      else
      {
        vector3 = (RailFit.onAnchor ? (RailFit.anchorLeaving * 2f) : (aim - RailFit.anchor));
        vector4 = ((RailFit.onAnchor || vector3 == Vector3.zero) ? RailFit.anchorLeaving : vector3.normalized);
        RailFit.refusal = (RailFit.onAnchor ? null : Text.Get("fit_pick_end"));
      }
      placementGhost.transform.SetPositionAndRotation(vector, Quaternion.identity);
      // The mesh is rebuilt only when the shape changes by more than 1 cm, or when the ghost has
      // lost its lines.
      if (!RailFit.shown || (vector3 - RailFit.shownEnd).sqrMagnitude > 0.0001f || (vector4 - RailFit.shownWay).sqrMagnitude > 0.0001f || !placementGhost.GetComponent<RailTrack>().HasOwnLines)
      {
        RailFit.shown = true;
        RailFit.shownEnd = vector3;
        RailFit.shownWay = vector4;
        placementGhost.GetComponent<RailFit>().Show(RailFit.Path(vector3, vector2, vector4), placed: false);
      }
      if (RailFit.anchored && !RailFit.onAnchor)
      {
        Vector3[] points = placementGhost.GetComponent<RailTrack>().Lines[0];
        RailFit.refusal = RailFit.refusal ?? RailFit.Refusal(points);
        if (RailFit.refusal == null && RailFit.WouldBreak(RailFit.anchor, points, RailFit.anchorNeighbor, RailFit.hoveredNeighbor))
        {
          RailFit.refusal = Text.Get("fit_needs_support", ("key", Settings.LegsKey));
        }
        RailFit.Price(piece, Mathf.CeilToInt(new Line(ZDOID.None, points).Length));
        RailFit.buildEnd = vector3;
        RailFit.buildWay = vector4;
      }
      else
      {
        RailFit.Price(null, 0);
      }
      Player.PlacementStatus placementStatus = __instance.m_placementStatus;
      if (RailFit.refusal == null)
      {
        // Other statuses set by the game are kept, and the ghost is marked invalid.
        if (placementStatus != Player.PlacementStatus.Valid && placementStatus != Player.PlacementStatus.Invalid)
        {
          __instance.SetPlacementGhostValid(valid: false);
          return;
        }
        // Both endpoints must be buildable. Points in between are not checked.
        if (!PrivateArea.CheckAccess(vector, 0f, flash: false) || !PrivateArea.CheckAccess(vector + vector3, 0f, flash: false))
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
    [HarmonyPriority(800)]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
      if (__instance != Player.m_localPlayer || piece == null || ((Object)piece).name != "bf_track_fit")
      {
        return true;
      }
      if (RailFit.refusal != null)
      {
        ((Character)__instance).Message(MessageHud.MessageType.Center, RailFit.refusal);
        __result = false;
        return false;
      }
      // Only a fully chosen pair of ends falls through to the game's normal placement. Every other
      // press only changes the anchor state.
      if (RailFit.anchored && !RailFit.onAnchor)
      {
        return true;
      }
      __result = false;
      if (RailFit.onAnchor)
      {
        RailFit.Clear();
        ((Character)__instance).Message(MessageHud.MessageType.Center, Text.Get("fit_cleared"));
        RailPlugin.Log.LogInfo("rail fit: the first end is dropped");
        return false;
      }
      RailFit.anchored = true;
      RailFit.anchor = RailFit.hoveredPoint;
      RailFit.anchorLeaving = RailFit.hoveredLeaving;
      RailFit.anchorNeighbor = RailFit.hoveredNeighbor;
      RailFit.shown = false;
      ((Character)__instance).Message(MessageHud.MessageType.Center, Text.Get("fit_first"));
      RailPlugin.Log.LogInfo("rail fit: the first end is " + RailAsk.Spot(RailFit.anchor));
      return false;
    }

    private static void Postfix(Piece piece, bool __result)
    {
      if (__result && piece != null && ((Object)piece).name == "bf_track_fit")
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
      RailFit component = ((Component)__instance).GetComponent<RailFit>();
      ZNetView nview = __instance.m_nview;
      // The shape comes from the static ghost state, so this runs only for the local owner while
      // an anchor exists. The shape must be written to the ZDO before Graph.Rebuild so that Lines
      // can read it.
      if (!(component == null) && RailFit.anchored && !(nview == null) && nview.IsValid() && nview.IsOwner())
      {
        ZDO zDO = nview.GetZDO();
        zDO.Set(RailFit.End, RailFit.buildEnd);
        zDO.Set(RailFit.StartWay, RailFit.anchorLeaving);
        zDO.Set(RailFit.EndWay, RailFit.buildWay);
        component.Show(RailFit.Path(RailFit.buildEnd, RailFit.anchorLeaving, RailFit.buildWay), placed: true);
        Graph.Rebuild();
        // The logged cost is read before Press.Postfix clears pricedMeters.
        RailPlugin.Log.LogInfo($"rail fit: built from {RailAsk.Spot(RailFit.anchor)} to {RailAsk.Spot(RailFit.anchor + RailFit.buildEnd)}, {RailFit.pricedMeters} m paid");
      }
    }
  }
}
