using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// Whether the trains in the world are really there. Scan keeps the raw bodies; only the
/// lists handed out here are thinned on a client, the server sees every body as current.
public static class RailObjects
{
    /// <summary>
    /// The order of checks in TrustOf decides the result: ownership comes first, then the server,
    /// then left, doubted and far. An owned body therefore counts as Mine even while its id sits in
    /// a set.
    /// </summary>
    public enum Trust
    {
        Mine,
        Current,
        Far,
        Left,
        Doubted
    }

    public readonly struct Obstacle
    {
        public readonly ZDOID Id;
        public readonly Vector3 Center;
        public readonly int Prefab;

        public Obstacle(ZDOID id, Vector3 center, int prefab)
        {
            Id = id;
            Center = center;
            Prefab = prefab;
        }
    }

    private const float AskEvery = 2f;

    /// <summary>
    /// Bodies the game marked as having left this client's area. Hearing of them again brings them back.
    /// </summary>
    private static readonly HashSet<ZDOID> left = new();

    /// <summary>
    /// Bodies this client was told are not where it has them. Hearing of them again brings them back.
    /// </summary>
    private static readonly HashSet<ZDOID> doubted = new();

    /// <summary>
    /// When a body was last asked for, so the ask is not repeated while the answer is on the way.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> asked = new();
    /// <summary>
    /// Raised on every change to left or doubted. Build compares it with builtMarks, so a change
    /// rebuilds the lists within the same frame.
    /// </summary>
    private static int marks;
    private static int builtFrame = -1;
    private static int builtPass = -1;
    private static int builtMarks = -1;
    private static List<ZDO> knownLocos = new();
    private static List<ZDO> knownWagons = new();
    private static List<ZDO> currentLocos = new();
    private static List<ZDO> currentWagons = new();

    /// <summary>
    /// With no ZNet instance, as when there is no network, this counts as the server, and no list
    /// is thinned.
    /// </summary>
    private static bool OnServer => ZNet.instance == null || ZNet.instance.IsServer();

    public static Trust TrustOf(ZDO zdo)
    {
        if (zdo.IsOwner()) return Trust.Mine;
        if (OnServer) return Trust.Current;
        if (left.Contains(zdo.m_uid)) return Trust.Left;
        if (doubted.Contains(zdo.m_uid)) return Trust.Doubted;
        if (ZNet.instance != null && !ZNetScene.InActiveArea(zdo.GetPosition(), ZNet.instance.GetReferencePosition()))
            return Trust.Far;
        return Trust.Current;
    }

    /// Bodies not known to have left or been doubted, near or far.
    public static List<ZDO> Locomotives() { Build(); return knownLocos; }
    public static List<ZDO> Wagons() { Build(); return knownWagons; }

    /// Bodies not known to have left or been doubted and within the active area.
    public static List<ZDO> CurrentLocomotives() { Build(); return currentLocos; }
    public static List<ZDO> CurrentWagons() { Build(); return currentWagons; }

    /// Every body of the kind, without any thinning.
    public static List<ZDO> HeardLocomotives() => Scan.RawLocomotives;
    public static List<ZDO> HeardWagons() => Scan.RawWagons;

    /// Known trains within a radius of a spot, the ids in <paramref name="own"/> excepted.
    public static List<Obstacle> InTheWay(Vector3 at, float radius, ICollection<ZDOID> own)
    {
        Build();
        List<Obstacle> found = new();
        // Squared radius with a strict compare below. With radius 5 the bound is 25, so a body
        // exactly 5 away is not in the way.
        var most = radius * radius;
        Add(found, knownLocos, at, most, own);
        Add(found, knownWagons, at, most, own);
        return found;
    }

    private static void Add(List<Obstacle> found, List<ZDO> bodies, Vector3 at, float most, ICollection<ZDOID> own)
    {
        foreach (var zdo in bodies)
        {
            if (!zdo.IsValid() || own.Contains(zdo.m_uid)) continue;
            var where = zdo.GetPosition();
            if ((where - at).sqrMagnitude >= most) continue;
            found.Add(new Obstacle(zdo.m_uid, where, zdo.GetPrefab()));
        }
    }

    /// <summary>
    /// The locomotive pulling a wagon, by the wagon lists of the locomotives, current ones first.
    /// </summary>
    public static ZDO PullerOf(ZDOID wagon)
    {
        Build();
        // The first match wins. A locomotive within the active area is preferred over a far one
        // that lists the same wagon.
        foreach (var loco in currentLocos)
            if (Train.WagonIds(loco).Contains(wagon)) return loco;
        foreach (var loco in knownLocos)
            if (Train.WagonIds(loco).Contains(wagon)) return loco;
        return null;
    }

    /// <summary>
    /// Asks the server for a body that holds a train on this client, and for the locomotive
    /// pulling it if it is a wagon. Not repeated within a couple of seconds.
    /// </summary>
    public static void Ask(ZDOID blocker)
    {
        if (OnServer || blocker.IsNone() || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
        var zdo = ZDOMan.instance.GetZDO(blocker);
        if (zdo == null || zdo.IsOwner() || !Scan.IsVehicle(zdo.GetPrefab())) return;

        // before is true only for an id already asked. It stays true until Forget or Reset, so the
        // log below appears once per body.
        var before = asked.TryGetValue(blocker, out var last);
        if (before && Time.time - last < AskEvery) return;

        asked[blocker] = Time.time;
        ZDOMan.instance.RequestZDO(blocker);

        // A locomotive or handcart pulls itself, so only a wagon needs its puller asked for as
        // well.
        var loco = zdo.GetPrefab() == Train.LocomotiveHash || zdo.GetPrefab() == Handcart.Hash
            ? null : PullerOf(blocker);
        if (loco != null && !loco.IsOwner()) ZDOMan.instance.RequestZDO(loco.m_uid);

        if (!before)
            RailPlugin.Log.LogInfo($"rail: {RailAsk.Kind(blocker)} {blocker} at {RailAsk.Spot(zdo.GetPosition())} holds a train here, asked the server for it{(loco != null ? $" and its locomotive {loco.m_uid}" : "")}");
    }

    /// <summary>
    /// Called on a client told that a train body is not where it has it. The body, its
    /// locomotive and that locomotive's wagons are left out of the lists till they are heard of again.
    /// </summary>
    public static void Doubt(ZDOID id, string why)
    {
        if (OnServer || ZDOMan.instance == null) return;
        var body = ZDOMan.instance.GetZDO(id);
        if (body == null || body.IsOwner()) return;

        // The whole train is doubted, not just the named body. Otherwise the rest of the train
        // would still stand in the lists.
        var ids = new List<ZDOID> { id };
        var loco = body.GetPrefab() == Train.LocomotiveHash || body.GetPrefab() == Handcart.Hash
            ? body
            : PullerOf(id);
        if (loco != null)
        {
            ids.Add(loco.m_uid);
            ids.AddRange(Train.WagonIds(loco));
        }

        foreach (var one in ids)
        {
            var zdo = ZDOMan.instance.GetZDO(one);
            // Owned bodies are never doubted. HashSet.Add skips duplicates, so marks rises only
            // for bodies that are really new.
            if (zdo != null && !zdo.IsOwner() && doubted.Add(one)) marks++;
        }
        RailPlugin.Log.LogInfo($"rail: {RailAsk.Kind(id)} {id} at {RailAsk.Spot(body.GetPosition())} is not there, {why}, {ids.Count} bodies are left out of the way until new data comes");
    }

    /// <summary>
    /// Data came in for a body, so it is neither left nor doubted any more.
    /// </summary>
    public static void Heard(ZDOID id)
    {
        // The non-short-circuit | makes both sets lose the id even when the first removal
        // succeeds.
        if (left.Remove(id) | doubted.Remove(id)) marks++;
    }

    public static void Forget(ZDOID id)
    {
        asked.Remove(id);
        Heard(id);
    }

    /// <summary>
    /// Clears everything known about left, doubted and asked bodies.
    /// </summary>
    public static void Reset()
    {
        left.Clear();
        doubted.Clear();
        asked.Clear();
        marks++;
        // Resetting builtFrame forces a rebuild even in the frame that already built.
        builtFrame = -1;
    }

    /// <summary>
    /// Marks as left those of the given bodies the game flags as outside the zones.
    /// </summary>
    public static void Seed(IEnumerable<ZDO> bodies)
    {
        if (OnServer) return;
        var n = 0;
        try
        {
            foreach (var zdo in bodies)
            {
                if (zdo.IsOwner() || !OutsideZones(zdo)) continue;
                left.Add(zdo.m_uid);
                n++;
            }
        }
        catch (System.Exception error)
        {
            RailPlugin.Log.LogWarning("rail objects: the flag of the game for objects that left the area cannot be read, only new events count " + error.Message);
        }
        // Raised even after an exception, so the bodies added before it still reach the lists.
        marks++;
        if (n > 0)
            RailPlugin.Log.LogInfo($"rail objects: {n} locomotives and wagons left the area of this game before, their data is old");
    }

    private static bool OutsideZones(ZDO zdo) => zdo.OutsideZones;

    /// <summary>
    /// A train body another peer owns whose sector is invalidated counts as left.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.InvalidateSector))]
    private static class Invalidated
    {
        private static void Postfix(ZDO __instance)
        {
            // Only bodies another peer owns are marked. Owned bodies never count as left.
            if (OnServer || __instance.IsOwner() || !Scan.IsVehicle(__instance.GetPrefab())) return;
            if (left.Add(__instance.m_uid)) marks++;
        }
    }

    /// <summary>
    /// New data for a train body came in from its owner, so it counts again.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static class Arrived
    {
        private static void Postfix(ZDO __instance)
        {
            if (Scan.IsVehicle(__instance.GetPrefab())) Heard(__instance.m_uid);
        }
    }

    /// <summary>
    /// A train body that is destroyed is asked for and doubted no more.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    private static class Destroyed
    {
        private static void Prefix(ZDOMan __instance, ZDOID uid)
        {
            var zdo = __instance.GetZDO(uid);
            if (zdo != null && Scan.IsVehicle(zdo.GetPrefab())) Forget(uid);
        }
    }

    /// <summary>
    /// Rebuilds the lists once per frame, scan pass and change of the sets.
    /// </summary>
    private static void Build()
    {
        var pass = Scan.Pass;
        // The lists stay cached only while the frame, the scan pass and marks all match.
        if (builtFrame == Time.frameCount && builtPass == pass && builtMarks == marks) return;
        builtFrame = Time.frameCount;
        builtPass = pass;
        builtMarks = marks;

        var locos = Scan.RawLocomotives;
        var wagons = Scan.RawWagons;

        if (OnServer)
        {
            // On the server the lists handed out are Scan's raw lists themselves, so anything a
            // caller changes in them changes Scan's.
            knownLocos = currentLocos = locos;
            knownWagons = currentWagons = wagons;
            return;
        }

        // New lists each time, so lists handed out before keep their old contents and are not
        // changed under the caller.
        knownLocos = new();
        knownWagons = new();
        currentLocos = new();
        currentWagons = new();
        Sort(locos, knownLocos, currentLocos);
        Sort(wagons, knownWagons, currentWagons);
    }

    private static void Sort(List<ZDO> all, List<ZDO> known, List<ZDO> current)
    {
        foreach (var zdo in all)
        {
            var trust = TrustOf(zdo);
            if (trust == Trust.Left || trust == Trust.Doubted) continue;
            known.Add(zdo);
            // A Far body is still known and can block, but it is not current.
            if (trust != Trust.Far) current.Add(zdo);
        }
    }
}
