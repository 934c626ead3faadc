using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;

namespace Belvodex;

// The railway's pieces, known as they load and as they are destroyed instead of
// searched for every time the lists are asked for
public static class Scan
{
	private enum Kind { Track, Locomotive, Wagon, Station }

	// Sorted when something is added or destroyed, not when the lists are asked for, which is every frame
	private static readonly Dictionary<ZDOID, (ZDO obj, Kind kind)> known = new();

	/// <summary>
	/// Each of these may sort before returning, so a list taken earlier can be replaced by a new
	/// one
	/// </summary>
	public static List<ZDO> Tracks { get { Update(); return tracks; } }
	public static List<ZDO> Locomotives { get { Update(); return locomotives; } }
	public static List<ZDO> Wagons { get { Update(); return wagons; } }
	public static List<ZDO> Stations { get { Update(); return stations; } }

	// The same lists as they are kept, before RailObjects thins them
	public static List<ZDO> RawLocomotives => Locomotives;
	public static List<ZDO> RawWagons => Wagons;

	// A locomotive, handcart or any wagon
	public static bool IsVehicle(int prefabHash) => KindOf(prefabHash, out var kind) && (kind == Kind.Locomotive || kind == Kind.Wagon);

	private static List<ZDO> tracks = new(), locomotives = new(), wagons = new(), stations = new();
	private static Dictionary<int, Kind> kinds;
	private static ZDOMan seeded;
	private static bool dirty;
	/// <summary>
	/// Raised whenever the lists are made again or cleared, so a change in it means they are new
	/// </summary>
	public static int Pass;

	public static void Reset()
	{
		known.Clear();
		seeded = null;
		tracks = new List<ZDO>();
		locomotives = new List<ZDO>();
		wagons = new List<ZDO>();
		stations = new List<ZDO>();
		dirty = false;
		Pass++;
	}

	// Gone through all the objects the game has loaded once for each object manager,
	// and sorted again only when something has changed since
	public static void Update()
	{
		var man = ZDOMan.instance;
		if (man == null) return;

		// A new object manager means a new world or load, so everything is gathered again
		if (!ReferenceEquals(seeded, man)) Seed(man);
		if (dirty) Split();
	}

	private static bool KindOf(int prefab, out Kind kind)
	{
		if (kinds == null)
		{
			// Built once on first use, from the piece specs whose model starts with track_
			kinds = Pieces.Specs.Where(s => s.model.StartsWith("track_")).ToDictionary(s => s.prefab.GetStableHashCode(), s => Kind.Track);
			kinds[Train.LocomotiveHash] = Kind.Locomotive;
			kinds[Handcart.Hash] = Kind.Locomotive;
			kinds[Train.WagonHash] = Kind.Wagon;
			kinds[Train.RestaurantHash] = Kind.Wagon;
			kinds[RailPortal.Hash] = Kind.Wagon;
			kinds[Flatbed.Hash] = Kind.Wagon;
			kinds[Station.Hash] = Kind.Station;
			kinds[Station.SignHash] = Kind.Station;
		}
		return kinds.TryGetValue(prefab, out kind);
	}

	private static void Seed(ZDOMan man)
	{
		var watch = Stopwatch.StartNew();
		known.Clear();
		foreach (var obj in man.m_objectsByID.Values)
			if (KindOf(obj.GetPrefab(), out var kind)) known[obj.m_uid] = (obj, kind);

		seeded = man;
		Split();
		RailPlugin.Log.LogInfo($"rail objects: {known.Count} of {man.m_objectsByID.Count} in {watch.ElapsedMilliseconds} ms");
	}

	private static void Split()
	{
		// Cleared first; changes made while sorting mark it again
		dirty = false;

		var newTracks = new List<ZDO>(); var newLocomotives = new List<ZDO>(); var newWagons = new List<ZDO>(); var newStations = new List<ZDO>();
		foreach (var (obj, kind) in known.Values)
			switch (kind)
			{
				case Kind.Track: newTracks.Add(obj); break;
				case Kind.Locomotive: newLocomotives.Add(obj); break;
				case Kind.Wagon: newWagons.Add(obj); break;
				default: newStations.Add(obj); break;
			}

		// The lists are replaced, not filled in place, so one already handed out stays as it was
		tracks = newTracks; locomotives = newLocomotives; wagons = newWagons; stations = newStations;
		Pass++;
	}

	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddIfPortal))]
	private static class Added
	{
		private static void Postfix(ZDOMan __instance, ZDO zdo, int prefabHash)
		{
			// Changes in any other object manager are ignored
			if (!ReferenceEquals(__instance, seeded) || !KindOf(prefabHash, out var kind)) return;
			// The same object seen again changes nothing and causes no new sort
			if (known.TryGetValue(zdo.m_uid, out var was) && ReferenceEquals(was.obj, zdo)) return;

			known[zdo.m_uid] = (zdo, kind);
			dirty = true;
		}
	}

	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
	private static class Destroyed
	{
		private static void Prefix(ZDOMan __instance, ZDOID uid)
		{
			// Only marked when a kept object was removed
			if (!ReferenceEquals(__instance, seeded) || !known.Remove(uid)) return;
			dirty = true;
		}
	}

	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
	private static class Loaded
	{
		/// <summary>
		/// After a load everything is gathered again at the next ask
		/// </summary>
		private static void Postfix() => seeded = null;
	}

	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks))]
	private static class LoadedChunks
	{
		private static void Postfix() => seeded = null;
	}
}
