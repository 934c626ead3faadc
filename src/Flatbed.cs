// The flat bed wagon. Anything that can be built can be loaded on it.
//
// Loaded pieces live in their own ZDO with the deck's key on them, and
// keep where they sit relative to the deck, so the deck carries them.
namespace Belvodex;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

public static class Flatbed {
  public const string Prefab = "bf_wagon_flat";
  // ZDO keys: the deck's key on the wagon, and the other three on every piece.
  public const string Key = "bf_deck_key";
  public const string On = "bf_deck";
  public const string Pos = "bf_deck_pos";
  public const string Rot = "bf_deck_rot";

  // Half the deck's width and length, and the floor's height.
  public const float HalfWidth = 2f, HalfLength = 3f;
  public const float Floor = 1.5f;
  public const float Cover = 0.02f;
  // How far a piece may rise above the allowed height, and sink below the
  // floor, and still be on the deck.
  const float Top = 0.5f, Sunk = 0.35f;
  // How far the deck moves before its pieces are told where it is again.
  const float SyncEvery = 8f;

  public static readonly int Hash = Prefab.GetStableHashCode();
  static readonly int KeyHash = Key.GetStableHashCode();
  static readonly int OnHash = On.GetStableHashCode();
  static readonly int PosHash = Pos.GetStableHashCode();
  static readonly int RotHash = Rot.GetStableHashCode();

  // -------- What rides here, indexed once. --------
  static ZDOMan seeded;
  static readonly Dictionary<long, HashSet<ZDOID>> riders = new();
  static readonly Dictionary<ZDOID, long> deckOf = new();

  static readonly Dictionary<long, ZDO> wagons = new();

  // Where each deck last told its pieces it was, and whether it stood still.
  static readonly Dictionary<long, (Vector3 pos, Quaternion rot, bool still)> synced = new();

  static readonly List<ZDOID> gone = new();

  static long aim; static Transform aimAt;
  static bool trying;
  static bool removing;
  static bool failed;
  static Piece onWood;

  public static void Reset() {
    riders.Clear(); deckOf.Clear(); wagons.Clear(); synced.Clear();
    seeded = null;
    aim = 0; aimAt = null; refusal = null; placing = 0; placingAt = null; trying = false;
    FlatbedDeck.Clear();
  }

  // Leaving the world: drop the decks as well as the index.
  public static void Unload() {
    FlatbedDeck.Release();
    Reset();
  }

  // The riders finding their parent again, once the world has loaded.
  public static void Restore() {
    if (ZNetScene.instance == null) return;
    // This iterates a copy, not the live collection, while Attach reparents views.
    foreach (ZNetView view in ZNetScene.instance.m_instances.Values.ToList())
      if (view != null && view.GetZDO() != null
          && view.GetZDO().GetLong(OnHash, 0) != 0) Attach(view);
  }

  // Whenever a ZDOMan different from the one seeded last pass is active: a
  // world swap, or the main menu's.
  public static void Update() {
    ZDOMan mine = ZDOMan.instance;
    // The index is rebuilt only when the active ZDOMan changes; wagons and synced are not cleared
    // here.
    if (mine == null || seeded == mine) return;
    riders.Clear(); deckOf.Clear();
    foreach (ZDO zdo in mine.m_objectsByID.Values) Index(zdo);
    seeded = mine;
    if (deckOf.Count > 0)
      RailPlugin.Log.LogInfo($"rail flatbeds: {deckOf.Count} pieces ride on {riders.Count} of them");
  }

  // A file filed under the deck it says it rides on, if any.
  static void Index(ZDO zdo) {
    long now = zdo.GetLong(OnHash, 0);
    // A key that has not changed is left alone. A changed one is forgotten first, so a piece is
    // never in two decks' sets.
    if (deckOf.TryGetValue(zdo.m_uid, out long kept)) {
      if (kept == now) return;
      Forget(zdo.m_uid);
    }
    if (now == 0) return;
    deckOf[zdo.m_uid] = now;
    if (!riders.TryGetValue(now, out HashSet<ZDOID> set)) riders[now] = set = new HashSet<ZDOID>();
    set.Add(zdo.m_uid);
  }

  static void Forget(ZDOID id) {
    if (deckOf.TryGetValue(id, out long key)) {
      deckOf.Remove(id);
      if (riders.TryGetValue(key, out HashSet<ZDOID> set)
          && set.Remove(id) && set.Count == 0) riders.Remove(key);
    }
  }

  public static IEnumerable<ZDOID> Riders(long key) =>
    key != 0 && riders.TryGetValue(key, out HashSet<ZDOID> set) ? set : Enumerable.Empty<ZDOID>();

  public static int Count(long key) {
    if (key == 0 || !riders.TryGetValue(key, out HashSet<ZDOID> set)) return 0;
    // Pieces whose ZDO is gone or now names another deck are pruned before counting. gone is
    // shared with Sync, and each clears it before use.
    gone.Clear();
    foreach (ZDOID id in set) {
      ZDO zdo = ZDOMan.instance.GetZDO(id);
      if (zdo == null || zdo.GetLong(OnHash, 0) != key) gone.Add(id);
    }
    foreach (ZDOID id in gone) Forget(id);
    // Forget may have removed the whole set, so it is looked up again.
    return riders.TryGetValue(key, out HashSet<ZDOID> live) ? live.Count : 0;
  }

  // -------- Which deck a piece belongs to. --------

  public static long KeyOf(ZDO flatbed) => flatbed == null ? 0 : flatbed.GetLong(KeyHash, 0);

  // Wagons found are remembered against the deck's key rather than searched
  // for again.
  public static ZDO Find(long key) {
    if (key == 0) return null;
    // A cached ZDO that is no longer valid or carries another key is dropped, and the wagons are
    // scanned again.
    if (wagons.TryGetValue(key, out ZDO cached) && cached.IsValid()
        && cached.GetLong(KeyHash, 0) == key) return cached;
    wagons.Remove(key);
    foreach (ZDO zdo in Scan.Wagons)
      if (zdo.GetPrefab() == Hash && zdo.GetLong(KeyHash, 0) == key) {
        wagons[key] = zdo; return zdo;
      }
    return null;
  }

  // A wagon's owner gives it a key once.
  public static void GiveKey(ZDO flatbed) {
    if (flatbed == null || !flatbed.IsOwner() || flatbed.GetLong(KeyHash, 0) != 0) return;
    // The key is the first 8 bytes of a new GUID. 0 means no key, so a zero result is stored as 1.
    long key = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
    flatbed.Set(Key, key == 0 ? 1 : key);
  }

  public static void ServerTick() {
    foreach (ZDO zdo in Scan.Wagons)
      if (zdo.GetPrefab() == Hash) GiveKey(zdo);
  }

  // Whether whoever is pulling this wagon is going anywhere.
  static bool Moving(ZDOID wagon) {
    ZDO locomotive = Train.Pulling(wagon);
    // Any speed over 0.01 in either direction counts as moving.
    return locomotive != null && Mathf.Abs(locomotive.GetFloat("bf_speed", 0)) > 0.01f;
  }

  // The deck moving its pieces. Nothing is written until the deck has moved
  // far enough, or has come to a stand that was not written yet. A piece in
  // use by someone else is left alone, and the stand is written again later.
  public static void Sync(ZDO flatbed, Vector3 position, Quaternion rotation, bool standing) {
    long key = flatbed.GetLong(KeyHash, 0);
    if (key == 0 || !riders.TryGetValue(key, out HashSet<ZDOID> set) || set.Count == 0) return;
    // Nothing is written while the deck stays within 8 units of the last written place, unless it
    // has come to a stand that was not yet written. A deck moving again after a stand is marked
    // not still, so its next stand is written: written standing at x=0, moving at x=5 is skipped,
    // then standing at x=6 is written.
    if (synced.TryGetValue(key, out var last)
        && (last.pos - position).sqrMagnitude <= SyncEvery * SyncEvery
        && (!standing || last.still)) {
      if (!standing && last.still)
        synced[key] = (last.pos, last.rot, false);
      return;
    }

    // This session takes ownership of pieces it has to move.
    long ours = ZDOMan.GetSessionID();
    bool owned = true;
    gone.Clear();
    foreach (ZDOID id in set) {
      ZDO rider = ZDOMan.instance.GetZDO(id);
      if (rider == null || rider.GetLong(OnHash, 0) != key) { gone.Add(id); continue; }
      var (where, turn) = Place(rider, position, rotation);

      // A piece already within 0.01 units and 0.1 degrees of its place is skipped, so ownership is
      // not taken for nothing.
      if ((rider.GetPosition() - where).sqrMagnitude < 0.0001f
          && Quaternion.Angle(rider.GetRotation(), turn) < 0.1f) continue;
      if (!rider.IsOwner()) {
        // A piece in use by someone else is not taken over; it catches up on a later write.
        if (rider.GetInt(ZDOVars.s_inUse, 0) != 0) { owned = false; continue; }
        rider.SetOwner(ours);
      }
      rider.SetPosition(where);
      rider.SetRotation(turn);
    }
    foreach (ZDOID id in gone) Forget(id);
    // The stand counts as written only if every piece could be moved. A piece in use elsewhere
    // leaves it unwritten, so the next standing call tries again.
    synced[key] = (position, rotation, standing && owned);
  }

  // Where a piece goes for the flatbed having moved: its saved bearing from
  // the deck, carried through whatever the deck's own turn is.
  public static (Vector3 position, Quaternion rotation) Place(
      ZDO piece, Vector3 position, Quaternion rotation)
    => (position + rotation * piece.GetVec3(PosHash, Vector3.zero),
        rotation * piece.GetQuaternion(RotHash, Quaternion.identity));

  // The wagon a piece rides on.
  public static ZDO Carrier(ZDO piece) =>
    piece == null ? null : Find(piece.GetLong(OnHash, 0));

  public static void Follow() => FlatbedDeck.FollowAll();

  // A loaded piece taken on by its deck as a child, at its saved place.
  static void Attach(ZNetView view) {
    ZDO zdo = view.GetZDO();
    long key = zdo.GetLong(OnHash, 0);
    if (key == 0) return;
    Index(zdo);
    Vector3 place = zdo.GetVec3(PosHash, Vector3.zero);
    Quaternion turn = zdo.GetQuaternion(RotHash, Quaternion.identity);
    FlatbedDeck deck = FlatbedDeck.Get(key);

    // A deck that cannot be placed from its wagon yet is placed from its
    // first piece.
    if (!deck.Place() && deck.transform.childCount == 0) {
      Quaternion heading = view.transform.rotation * Quaternion.Inverse(turn);
      deck.transform.SetPositionAndRotation(
        view.transform.position - heading * place, heading);
    }

    // The parent is set without keeping the world pose, and the saved local place is applied
    // straight after.
    view.transform.SetParent(deck.transform, false);
    view.transform.localPosition = place;
    view.transform.localRotation  = turn;

    var wear = view.GetComponent<WearNTear>();
    // The piece moves with the deck, so it is not treated as fixed in place.
    if (wear != null) wear.m_staticPosition = false;

    deck.Burns(view);

    // A dedicated server skips the material swap.
    if (!ZNet.instance.IsDedicated()) Still(view);
  }

  // Materials with ripples swapped for ones that do not move, one substitute
  // per material.
  static readonly Dictionary<Material, Material> still = new();

  static void Still(ZNetView view) {
    foreach (Renderer renderer in view.GetComponentsInChildren<Renderer>(true)) {
      if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
      Material[] materials = renderer.sharedMaterials;
      bool changed = false;
      for (int i = 0; i < materials.Length; i++) {
        Material material = materials[i];
        if (material == null || material.name.EndsWith(" moving")) continue;
        if (!material.HasProperty("_RippleDistance")
            && !material.HasProperty("_ValueNoise")) continue;
        // A substitute that has since been destroyed is made again.
        if (!still.TryGetValue(material, out Material off) || off == null)
          still[material] = off = Pieces.Moveable(material);
        materials[i] = off;
        changed = true;
      }
      if (changed) renderer.sharedMaterials = materials;
    }
  }

  // The deck a collider belongs to: its Rigidbody is either a flatbed wagon
  // or a deck.
  static long DeckOf(Collider collider, out Transform deck) {
    deck = null;
    Rigidbody body = collider != null ? collider.attachedRigidbody : null;
    if (body == null) return 0;
    RailFlatbed wagon = body.GetComponent<RailFlatbed>();
    if (wagon != null) { deck = wagon.transform; return wagon.DeckKey; }
    FlatbedDeck loose = body.GetComponent<FlatbedDeck>();
    if (loose != null) { deck = loose.transform; return loose.Key; }
    return 0;
  }

  // -------- Turning a piece to the wagon's bearing. --------
  //
  // The game's own rotation is still Euler(x, y, z); while the ray is on a
  // deck it is turned with the deck.

  public static Quaternion GhostTurn(float x, float y, float z) {
    Quaternion turn = Quaternion.Euler(x, y, z);
    // aimAt is set only while the ray is on a deck; otherwise the game's own turn stands.
    return aimAt != null ? aimAt.rotation * turn : turn;
  }

  // ---- What the deck will not take. ----
  static string refusal;

  /// <summary>
  /// This returns null when the piece is accepted. Component checks come first, then the wagon, its
  /// movement, the count and last the fit.
  /// </summary>
  static string Refusal(GameObject ghost) {
    if (ghost.GetComponent<RailPiece>() != null)
      return Text.Get("deck_no_rail");
    if (ghost.GetComponentInChildren<TeleportWorld>(true) != null && !RailPortal.On)
      return Text.Get("deck_no_portal");
    if (ghost.GetComponentInChildren<Bed>(true) != null && !Settings.DeckBeds)
      return Text.Get("deck_no_bed");
    if (ghost.GetComponent<Rigidbody>() != null || ghost.GetComponent<ZSyncTransform>() != null)
      return Text.Get("deck_no_ride");
    ZDO wagon = Find(aim);
    if (wagon == null) return Text.Get("deck_not_ready");
    if (Moving(wagon.m_uid)) return Text.Get("msg_moving");
    // Count prunes stale pieces before it is compared.
    if (Count(aim) >= Settings.MaxDeckPieces)
      return Text.Get("deck_full", ("max", Settings.MaxDeckPieces));
    if (!Settings.DeckSmelters && IsSmelter(ghost))
      return Text.Get("deck_no_smelters");
    if (!Settings.DeckFires && IsFire(ghost))
      return Text.Get("deck_no_fires");
    if (Settings.DeckNoStorage && ghost.GetComponentInChildren<Container>(true) != null)
      return Text.Get("deck_no_storage");
    // Whether it fits on the floor at all: each collider's corners against
    // the deck.
    switch (InBox(ghost, aimAt)) {
      case Fit.Inside: return null;
      case Fit.TooHigh:
        return Text.Get("deck_too_high", ("height", Settings.DeckHeight.ToString("0.##")));
      default: return Text.Get("deck_past");
    }
  }

  static bool IsSmelter(GameObject ghost) =>
    ghost.GetComponentInChildren<Smelter>(true) != null
    || ghost.GetComponentInChildren<Incinerator>(true) != null;

  // A fireplace with an area that heats or burns.
  static bool IsFire(GameObject ghost) {
    if (ghost.GetComponentInChildren<Fireplace>(true) == null) return false;
    foreach (EffectArea area in ghost.GetComponentsInChildren<EffectArea>(true))
      if ((area.m_type & (EffectArea.Type.Heat | EffectArea.Type.Burning)) != 0)
        return true;
    return false;
  }

  enum Fit { Inside, Past, TooHigh }

  // Every collider's own box, corner by corner, against the deck. A piece
  // beyond the floor at any corner is refused as past; one only too tall is
  // refused as too high.
  static Fit InBox(GameObject ghost, Transform deck) {
    Fit verdict = Fit.Inside;
    bool any = false;
    foreach (Collider collider in ghost.GetComponentsInChildren<Collider>()) {
      // Triggers and disabled colliders neither count nor make any true.
      if (collider.isTrigger || !collider.enabled) continue;
      any = true;
      Transform through; Bounds bounds;
      if (collider is BoxCollider box) {
        through = box.transform; bounds = new Bounds(box.center, box.size);
      } else
        // A mesh's own box in its own space; else the collider's world box.
        if (collider is MeshCollider mesh && mesh.sharedMesh != null) {
          through = mesh.transform; bounds = mesh.sharedMesh.bounds;
        } else {
          // Other colliders' world bounds are already in world space, so their corners are used as
          // they are.
          through = null; bounds = collider.bounds;
        }

      Vector3 lo = bounds.min, hi = bounds.max;
      // The three bits of i choose min or max on each axis: i=5 (101) is hi.x, lo.y, hi.z.
      for (int i = 0; i < 8; i++) {
        Vector3 local = new(
          (i & 1) == 0 ? lo.x : hi.x,
          (i & 2) == 0 ? lo.y : hi.y,
          (i & 4) == 0 ? lo.z : hi.z);
        Fit fit = Inside(deck.InverseTransformPoint(
          through != null ? through.TransformPoint(local) : local));
        // Past returns at once, while TooHigh is only noted, so past outranks too high.
        if (fit == Fit.Past) return Fit.Past;
        if (fit == Fit.TooHigh) verdict = Fit.TooHigh;
      }
    }
    // A ghost without colliders: its centre is all there is to test.
    if (!any) return Inside(deck.InverseTransformPoint(ghost.transform.position));
    return verdict;
  }

  /// <summary>
  /// The lowest allowed point is Floor − Sunk = 1.15. The highest is Floor + DeckHeight + 0.5, so a
  /// DeckHeight of 3 gives 5.0. Sideways, a reach of 0 refuses |x| &gt; 2.
  /// </summary>
  static Fit Inside(Vector3 local) {
    if (Mathf.Abs(local.x) > HalfWidth  + Settings.DeckReachLeftRight ||
        Mathf.Abs(local.z) > HalfLength + Settings.DeckReachFrontBack ||
        local.y < Floor - Sunk)
      return Fit.Past;
    if (local.y > Floor + Settings.DeckHeight + Top) return Fit.TooHigh;
    return Fit.Inside;
  }

  // Remembered while the local player places a piece, and read back the
  // moment the piece's file appears.
  static long placing; static Transform placingAt;

  static void Take(Vector3 pos) {
    // Cleared first, so a position off the deck leaves nothing remembered.
    placing = 0; placingAt = null;
    if (aim == 0 || aimAt == null) return;
    Vector3 local = aimAt.InverseTransformPoint(pos);
    // This test is looser than Inside: 0.01 more reach, and anything down to a height of 0.5.
    if (Mathf.Abs(local.x) > HalfWidth  + Settings.DeckReachLeftRight + 0.01f ||
        Mathf.Abs(local.z) > HalfLength + Settings.DeckReachFrontBack + 0.01f ||
        local.y < 0.5f ||
        local.y > Floor + Settings.DeckHeight + Top) return;
    placing     = aim;
    placingAt   = aimAt;
  }

  // A piece riding a deck, while the setting protects them.
  static bool Safe(WearNTear wear) => Settings.DeckPiecesIndestructible
    && wear.m_nview != null && wear.m_nview.IsValid() && wear.m_nview.GetZDO().GetLong(OnHash, 0) != 0;

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddIfPortal))]
  static class Added {
    static void Postfix(ZDOMan __instance, ZDO zdo) {
      // The index is kept up only for the ZDOMan it was built from.
      if (__instance == seeded) Index(zdo);
    }
  }

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
  static class Destroyed {
    static void Prefix(ZDOMan __instance, ZDOID uid) {
      if (__instance == seeded) Forget(uid);
    }
  }

  // A landing surface the game's own read of the ray misses: a deck.
  [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
  static class AimAtDeck {
    static void Postfix(
        Player __instance, ref bool __result,
        ref Vector3 point, ref Vector3 normal, ref Piece piece,
        ref Heightmap heightmap, ref Collider waterSurface, bool water) {
      // Cleared on every ray test, so a deck aimed at earlier never lingers.
      aim = 0; aimAt = null;
      // Only the local player's own ray, and only where nothing else has
      // already answered it.
      if (__result || __instance != Player.m_localPlayer
          || GameCamera.instance == null) return;

      Ray ray = Vr.PlaceRay();
      int mask = water ? __instance.m_placeWaterRayMask : __instance.m_placeRayMask;
      if (!Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, 50, mask)) return;

      long key = DeckOf(hit.collider, out Transform deck);
      if (key == 0) return;

      // Same distance test as any other object, including the extra the
      // piece being placed gives.
      float reach = __instance.m_maxPlaceDistance;
      if (__instance.m_placementGhost != null
          && __instance.m_placementGhost.GetComponent<Piece>() is Piece placing)
        reach += placing.m_extraPlacementDistance;
      // A hit at exactly the reach is refused.
      if (Vector3.Distance(__instance.m_eye.position, hit.point) >= reach) return;

      point = hit.point;
      normal = hit.normal;
      piece = hit.collider.GetComponentInParent<Piece>();
      // With no heightmap or water surface, the hit is not taken as terrain or water.
      heightmap = null;
      waterSurface = null;
      aim = key; aimAt = deck;
      __result = true;
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
  static class TurnWithDeck {
    // The ghost's Quaternion.Euler turned with the deck.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      var euler = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler),
        new[] { typeof(float), typeof(float), typeof(float) });
      var turn = AccessTools.Method(typeof(Flatbed), nameof(GhostTurn));
      foreach (var code in instructions) {
        // Every Quaternion.Euler(float, float, float) call is pointed at GhostTurn. That method is
        // static with the same parameters, so the stack is unchanged.
        if (code.Calls(euler)) code.operand = turn;
        yield return code;
      }
    }

    // Smelters and fires allowed on the deck may stand on its wood; the
    // piece's own setting is put back once it is no longer aimed at one.
    static void Prefix(Player __instance) {
      var ghost = __instance.m_placementGhost;
      var piece = ghost != null ? ghost.GetComponent<Piece>() : null;
      bool smelter = piece != null && aim != 0 && (
        (Settings.DeckSmelters && IsSmelter(ghost))
        || (Settings.DeckFires && IsFire(ghost)));
      // onWood keeps the one piece whose flag was cleared, so only that piece gets it back.
      if (smelter && piece.m_notOnWood) { piece.m_notOnWood = false; onWood = piece; }
      else if (!smelter && onWood != null && onWood == piece) {
        piece.m_notOnWood = true; onWood = null;
      }
    }

    /// <summary>
    /// This runs after normal-priority postfixes, so its invalid status is applied after theirs.
    /// </summary>
    [HarmonyPriority(Priority.LowerThanNormal)]
    static void Postfix(Player __instance) {
      refusal = null;
      var ghost = __instance.m_placementGhost;
      if (aim == 0 || aimAt == null || ghost == null || !ghost.activeSelf) return;

      refusal = Refusal(ghost);
      if (refusal != null) {
        __instance.m_placementStatus = Player.PlacementStatus.Invalid;
        __instance.SetPlacementGhostValid(false);
      } else if (trying && __instance == Player.m_localPlayer)
        Take(ghost.transform.position);
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
  static class SayWhy {
    static void Postfix(Player __instance, bool __result) {
      if (!__result && refusal != null && aim != 0)
        __instance.Message(MessageHud.MessageType.Center, refusal);
    }
  }

  // Whether the place attempt under way is the local player's.
  [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
  static class Placed {
    static void Prefix(Player __instance) {
      placing = 0; placingAt = null;
      trying = __instance == Player.m_localPlayer;
    }
    /// <summary>
    /// The finalizer runs even if placing throws, so the flags never outlive the attempt.
    /// </summary>
    static void Finalizer() { trying = false; placing = 0; placingAt = null; }
  }

  [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
  static class Arrived {
    static void Postfix(ZNetView __instance) {
      ZDO zdo = __instance.m_zdo;
      if (zdo == null) return;
      try {
        // The remembered deck goes to the first view that wakes and is cleared at once, so no
        // later view can take it. It is only written by the owner onto something with a Piece.
        if (placing != 0) {
          long key = placing; Transform deck = placingAt;
          placing = 0; placingAt = null;
          if (deck != null && zdo.IsOwner() && __instance.GetComponent<Piece>() != null) {
            zdo.Set(On,  key);
            // These are the inverse of Place: the position in the deck's space and the turn
            // relative to the deck. Place on the same deck gives back this exact pose.
            zdo.Set(Pos, deck.InverseTransformPoint(__instance.transform.position));
            zdo.Set(Rot, Quaternion.Inverse(deck.rotation) * __instance.transform.rotation);
          }
        }
        if (zdo.GetLong(OnHash, 0) != 0) Attach(__instance);
      } catch (Exception e) {
        // Only the first failure is logged.
        if (!failed) {
          failed = true;
          RailPlugin.Log.LogWarning($"rail flatbed: a piece could not be put on its deck: {e}");
        }
      }
    }
  }

  // The hover on a deck put back on the piece the ray actually hit.
  [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
  static class UseWhatRides {
    static void Postfix(Player __instance, ref GameObject hover) {
      if (hover == null || hover.GetComponent<FlatbedDeck>() == null) return;
      foreach (RaycastHit hit in __instance.m_raycastHoverHits) {
        Collider collider = hit.collider;
        if (collider != null && collider.attachedRigidbody != null
            && collider.attachedRigidbody.gameObject == hover) { hover = collider.gameObject; return; }
      }
    }
  }

  // The same for both hands' hovers with VR controls.
  [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
  static class UseWhatRidesByHand {
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Player __instance, ref GameObject hover) {
      if (__instance != Player.m_localPlayer || !Vr.Controls) return;
      hover = Vr.Riding(__instance, hover, false);

      var left = Vr.LeftHover;
      var riding = Vr.Riding(__instance, left, true);
      if (riding != left) Vr.LeftHover = riding;
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
  static class Removing {
    static void Prefix() { removing = true; }
    static void Finalizer() { removing = false; }
  }

  // A wagon whose deck has pieces on it will not come apart.
  [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
  static class KeepLoaded {
    static void Postfix(Player __instance, Piece piece, ref bool __result) {
      // Only while RemovePiece is running, and only when removal was otherwise allowed.
      if (!removing || !__result || piece == null) return;
      var flatbed = piece.GetComponent<RailFlatbed>();
      if (flatbed != null && Count(flatbed.DeckKey) > 0) {
        __instance.Message(MessageHud.MessageType.Center,
          Text.Get("deck_remove_first"));
        __result = false;
      }
    }
  }

  // Hits on a protected piece are refused.
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
  static class NoHits {
    /// <summary>
    /// Returning false skips the game's RPC_Damage.
    /// </summary>
    static bool Prefix(WearNTear __instance) => !Safe(__instance);
  }

  // ...and it is never worn down, unless its wear comes with no support.
  static WearNTear wearing;

  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
  static class Wearing {
    static void Prefix(WearNTear __instance) => wearing = __instance;
    static void Finalizer() => wearing = null;
  }

  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
  static class NoWear {
    static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result) {
      // Only damage without HitData, which is wear, is handled here; hits are refused in NoHits.
      if (hitData != null || !Safe(__instance)) return true;
      // Wear still goes through during UpdateWear for a protected piece that has no support.
      if (wearing == __instance && !__instance.HaveSupport()) return true;
      // The damage is refused and reported as not applied.
      __result = false;
      return false;
    }
  }

  // A piece on a deck takes its support from the deck and the pieces on it.
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
  static class OnDeck {
    static bool Prefix(WearNTear __instance) {
      long begun = Health.Begin();
      // Run's result decides whether the game's own UpdateSupport runs.
      bool go = Run(__instance);
      Health.End(Health.Part.Support, begun);
      return go;
    }

    static bool Run(WearNTear __instance) {
      var deck = __instance.transform.parent != null
        ? __instance.transform.parent.GetComponent<FlatbedDeck>() : null;
      // A piece not parented to a deck keeps the game's own support.
      if (deck == null) return true;
      // A non-owner returns false, so the game's own update is skipped and the support stays as it
      // is.
      if (__instance.m_nview == null || !__instance.m_nview.IsValid()
          || !__instance.m_nview.IsOwner()) return false;
      __instance.GetMaterialProperties(out float maxSupport, out _,
        out float horizontalLoss, out float verticalLoss);
      Set(__instance, Support(__instance, deck, maxSupport, horizontalLoss, verticalLoss));
      return false;
    }

    static void Set(WearNTear wear, float support) {
      // The ZDO is written only when the value changes.
      if (!wear.m_support.Equals(support)) {
        wear.m_support = support;
        wear.m_nview.GetZDO().Set(ZDOVars.s_support, support);
      }
    }

    /// <summary>
    /// The buffer is shared; overlaps beyond 128 are not seen.
    /// </summary>
    static readonly Collider[] found = new Collider[128];

    // The game's own support over the box around a piece, counting only what
    // rides on the same deck. Touching the wagon itself is full support; a
    // deck whose wagon is not loaded holds everything up.
    static float Support(WearNTear wear, FlatbedDeck deck, float maxSupport,
                         float horizontalLoss, float verticalLoss) {
      ZDO zdo = Find(deck.Key);
      // A wagon not found, or not in the scene, holds everything up at full support.
      if (zdo == null || ZNetScene.instance.FindInstance(zdo) == null) return maxSupport;

      if (wear.m_colliders == null) wear.SetupColliders();
      Vector3 origin = wear.GetCOM();
      float support = 0;

      foreach (Collider collider in wear.m_colliders) {
        if (collider == null || collider.isTrigger) continue;
        Vector3 center; Vector3 halfSize; Quaternion rotation;
        if (collider is BoxCollider box) {
          Vector3 lossy = box.transform.lossyScale;
          rotation = box.transform.rotation;
          center = box.transform.TransformPoint(box.center);
          // A box is measured in its own turn and scaled by lossyScale. Any other collider uses
          // its world bounds with no turn.
          halfSize = new Vector3(lossy.x * box.size.x, lossy.y * box.size.y, lossy.z * box.size.z);
        } else {
          rotation = Quaternion.identity;
          center = collider.bounds.center;
          halfSize = collider.bounds.size;
        }
        // halfSize holds the full size until here. It is padded by 0.3 and halved, so a size of 2
        // becomes 1.15.
        halfSize = (halfSize + Vector3.one * 0.3f) * 0.5f;

        int seen = Physics.OverlapBoxNonAlloc(center, halfSize, found, rotation, WearNTear.s_rayMask);
        for (int i = 0; i < seen; i++) {
          Collider hit = found[i];
          // Its own colliders are skipped, as is anything belonging to another deck or to none.
          if (hit.isTrigger || Array.IndexOf(wear.m_colliders, hit) >= 0
              || DeckOf(hit, out _) != deck.Key) continue;
          WearNTear behind = hit.GetComponentInParent<WearNTear>();
          if (behind == null || behind == wear) continue;
          // Touching the wagon itself gives full support at once.
          if (behind.GetComponent<RailFlatbed>() != null) return maxSupport;
          if (!behind.m_supports) continue;

          float distance = Mathf.Min(Vector3.Distance(origin, behind.GetCOM()),
            Vector3.Distance(origin, behind.transform.position)) + 0.1f;
          float theirs = behind.GetSupport();
          support = Mathf.Max(support, theirs - horizontalLoss * distance * theirs);

          // Resting on something below loses less, the steeper it is.
          Vector3 point = WearNTear.FindSupportPoint(origin, behind, hit);
          // Only a point below the centre, with 0.05 of slack, counts as resting on it.
          if (point.y < origin.y + 0.05f) {
            Vector3 down = (point - origin).normalized;
            if (down.y < 0) {
              // steep runs from 0 for a flat direction to 1 for straight down. |y|=1 gives
              // acos(0)/(π/2)=1, so the loss is verticalLoss; |y|=0 gives 0, so it is
              // horizontalLoss.
              float steep = Mathf.Acos(1f - Mathf.Abs(down.y)) / (Mathf.PI / 2f);
              float loss = Mathf.Lerp(horizontalLoss, verticalLoss, steep);
              support = Mathf.Max(support, theirs - loss * distance * theirs);
            }
          }
        }
      }
      // Support never exceeds the material's maximum.
      return Mathf.Min(support, maxSupport);
    }
  }
}
