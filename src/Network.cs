using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

/// <summary>The session of a world and every routed call of the railway: who the server is, who owns a
/// body, and the calls sent toward them.</summary>
public static class Network
{
    // A call passed on this many times is dropped, so two peers that each take the other for the
    // owner do not send it round for ever
    private const int MaxHops = 4;
    // A train this close to its stop already stands there
    private const float HereWithin = 1f;
    // A point this close to a station is at it
    private const float AtStation = 50f;

    private static GameObject session;
    private static readonly List<string> registered = new List<string>();

    /// <summary>Whether this game is the server of the world.</summary>
    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>The server's peer; on the server its own session, so a call to it runs here.</summary>
    public static long Server => ZNet.instance == null ? 0L : IsServer ? ZDOMan.GetSessionID()
        : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    /// <summary>Carries the Simulation while a world runs, null outside one.</summary>
    public static GameObject Session => session;

    // A world starts with the game; a module loaded into a running game starts it from its catch-up
    [HarmonyPatch(typeof(Game), "Start")]
    private static class Starts
    {
        private static void Postfix() => StartSession();
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    private static class Ends
    {
        private static void Prefix() => EndSession();
    }

    /// <summary>Starts the railway once a world: clears what the last world kept and registers the routed calls.</summary>
    public static void StartSession()
    {
        // Once a world; both the game's start and the catch-up of a module may ask
        if (session != null || ZNet.instance == null || ZRoutedRpc.instance == null) return;
        // A session whose object went with its scene unannounced is ended first
        if (registered.Count > 0) EndSession();
        Settings.Load();
        // The pieces came onto the hammer before the file was read: its prices and switches count from this world
        if (IsServer) Settings.Applied();
        // Nothing kept from the last world counts in this one
        Mend.NewSession();
        FarTrack.NewSession();
        Scan.Reset();
        Follow.Reset();
        Carry.Reset();
        Riders.Reset();
        Heavy.Reset();
        Halts.Reset();
        Watch.Reset();
        Bodies.Reset();
        Handcart.Reset();
        Flatbed.Reset();
        DeckBed.Reset();
        TrainName.Reset();
        RailMap.Reset();
        Referee.Reset();
        Horn.NewSession();
        RailObjects.Reset();
        RailPortal.Reset();
        Impact.Clear();

        session = new GameObject("bf_rail_session");
        session.AddComponent<Simulation>();
        Register(ZRoutedRpc.instance);
        ZRoutedRpc.instance.m_onNewPeer += Joined;
        // The bodies that left this game's area before this module was here
        RailObjects.Seed(Scan.RawLocomotives.Concat(Scan.RawWagons));
        // This player's own whistle, told to the server of this world
        Horn.Reload();
        RailPlugin.Log.LogInfo($"rail session: {(IsServer ? "the server" : "a client")} of {ZNet.instance.GetWorldName()}, {registered.Count} routed calls");
    }

    /// <summary>Ends the session: takes out its routed calls and destroys its object.</summary>
    public static void EndSession()
    {
        if (session == null && registered.Count == 0) return;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.m_onNewPeer -= Joined;
        RailPlugin.Host?.UnregisterRpc(registered);
        registered.Clear();
        RailMap.Unload();
        if (session != null) Object.Destroy(session);
        session = null;
        RailPlugin.Log.LogInfo("rail session: ended");
    }

    private static void Register(ZRoutedRpc rpc)
    {
        Net.Register(rpc);
        RailMap.Register(rpc);
        registered.AddRange(new[] { "bf_ping", "bf_pong", "bf_rail_map", "bf_rail_trains" });
        On<ZDOID, long, bool>(rpc, Owners.AllowRpc, Owners.OnAllow);
        On<ZDOID, string>(rpc, Owners.ListRpc, Owners.OnList);
        On(rpc, "bf_rail_values_ask", Settings.OnAskValues);
        On<string, string>(rpc, "bf_rail_set", Settings.OnSet);
        On<ZPackage>(rpc, "bf_rail_values", DebugMenu.OnValues);
        On<ZPackage>(rpc, "bf_rail_settings", Settings.OnSettings);
        On<string, Vector3>(rpc, "bf_coal_low", LowCoal.OnLow);
        On<ZDOID, long, int, int, int>(rpc, "bf_pump", Handcart.OnPump);
        On<ZDOID, float>(rpc, "bf_pump_work", Handcart.OnWork);
        On<ZDOID, ZDOID, Vector3>(rpc, "bf_not_there", Referee.OnNotThere);
        On<ZDOID>(rpc, "bf_portal_ask", RailPortal.OnAsk);
        On<ZDOID, bool, Vector3, Quaternion>(rpc, "bf_portal_go", RailPortal.OnGo);
        On<ZDOID, string, int>(rpc, "bf_portal_tag", RailPortal.OnTag);
        On<ZPackage>(rpc, "bf_portal_open", RailPortal.OnOpen);
        On<ZDOID, string>(rpc, "bf_whistle", Horn.OnWhistle);
        On<ZDOID, string, Vector3>(rpc, "bf_whistle_far", Horn.OnWhistleFar);
        On<string, string, int>(rpc, "bf_horn_have", Horn.OnHave);
        On<string>(rpc, "bf_horn_send", Horn.OnSend);
        On<string>(rpc, "bf_horn_want", Horn.OnWant);
        On<string, string, int, int, ZPackage>(rpc, "bf_horn_chunk", Horn.OnChunk);
        On<long>(rpc, "bf_bed_ask", DeckBed.OnAsk);
        On<long, bool, Vector3, Quaternion>(rpc, "bf_bed_at", DeckBed.OnAt);
        On<string>(rpc, "bf_tell", OnTell);
        On<ZDOID>(rpc, "bf_list", OnList);
        On<ZDOID, ZPackage>(rpc, "bf_stations", OnStations);
        On<ZDOID>(rpc, "bf_calls", OnCalls);
        On<ZDOID, ZPackage>(rpc, "bf_trains", OnTrains);
        On<ZDOID, ZDOID>(rpc, "bf_request", (sender, loco, station) => Send(sender, loco, station, "bf_request"));
        On<ZDOID, ZDOID>(rpc, "bf_call", (sender, loco, station) => Send(sender, loco, station, "bf_call"));
        On<ZDOID, long, bool, int>(rpc, "bf_drive", OnDrive);
        On<ZDOID, ZDOID, bool, int>(rpc, "bf_couple", OnCouple);
        On<ZDOID, ZDOID, int>(rpc, "bf_uncouple", OnUncouple);
        On<ZDOID, int, int, long, int>(rpc, "bf_coal", OnCoal);
        On<ZDOID, int>(rpc, "bf_coal_back", OnCoalBack);
    }

    // Each call is kept by name, so the end of the session takes out what it put in
    private static void On(ZRoutedRpc rpc, string name, System.Action<long> f) { rpc.Register(name, f); registered.Add(name); }
    private static void On<T>(ZRoutedRpc rpc, string name, System.Action<long, T> f) { rpc.Register(name, f); registered.Add(name); }
    private static void On<T, U>(ZRoutedRpc rpc, string name, System.Action<long, T, U> f) { rpc.Register(name, f); registered.Add(name); }
    private static void On<T, U, V>(ZRoutedRpc rpc, string name, System.Action<long, T, U, V> f) { rpc.Register(name, f); registered.Add(name); }
    private static void On<T, U, V, B>(ZRoutedRpc rpc, string name, System.Action<long, T, U, V, B> f) { rpc.Register(name, f); registered.Add(name); }
    private static void On<T, U, V, B, K>(ZRoutedRpc rpc, string name, System.Action<long, T, U, V, B, K> f) { rpc.Register(name, f); registered.Add(name); }

    // A player who joins gets the server's settings, with its own admin flag, and the map the others have
    private static void Joined(long peer)
    {
        if (!IsServer || peer == ZDOMan.GetSessionID()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "bf_rail_settings", Settings.Pack(Settings.IsAdmin(peer)));
        RailMap.SendTo(peer);
        RailPlugin.Log.LogInfo($"rail session: {RailAsk.Who(peer)} joined and got the settings");
    }

    /// <summary>A centre message for a peer, packed as Text.Pack packs it.</summary>
    public static void Tell(long peer, string packed)
    {
        if (peer == ZDOMan.GetSessionID()) Show(packed);
        else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "bf_tell", packed);
    }

    // Only the mod's own texts are shown, whoever sends them
    private static void OnTell(long sender, string packed)
    {
        if (Text.IsRail(packed)) Show(packed);
    }

    private static void Show(string packed) =>
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Text.Show(packed));

    /// <summary>The rail data from the server is still on its way.</summary>
    public static void TellWaiting(Humanoid user)
    {
        user?.Message(MessageHud.MessageType.Center, Text.Get("msg_waiting"));
    }

    /// <summary>A routed call to whoever owns the object, else to the server.</summary>
    public static void ToOwner(ZDOID id, string rpc, params object[] args)
    {
        if (ZRoutedRpc.instance == null) return;
        long owner = ZDOMan.instance?.GetZDO(id)?.GetOwner() ?? 0L;
        ZRoutedRpc.instance.InvokeRoutedRPC(owner != 0 && ZNet.instance.IsConnected(owner) ? owner : Server, rpc, args);
    }

    /// <summary>True where this peer owns the object and should write it; otherwise the call goes on
    /// toward the owner, with forward, and this returns false.</summary>
    public static bool Owned(ZDO zdo, int hops, string rpc, out bool mine, params object[] forward)
    {
        mine = zdo != null && zdo.IsOwner();
        if (zdo == null) return false;
        if (mine) return true;
        long owner = zdo.GetOwner();
        // A body nobody holds, or whose holder has left, is the server's to write
        if (IsServer && (owner == 0 || !ZNet.instance.IsConnected(owner)))
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            return true;
        }
        if (hops >= MaxHops)
        {
            RailPlugin.Log.LogWarning($"rail: {rpc} for {zdo.m_uid} went round {hops} times without reaching its owner {RailAsk.Who(owner)}, it is dropped");
            return false;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(owner != 0 ? owner : Server, rpc, forward);
        return false;
    }

    /// <summary>True when the server sent the call; from anyone else it is logged and refused.</summary>
    public static bool FromServer(long sender, string rpc)
    {
        if (sender == Server && sender != 0) return true;
        RailPlugin.Log.LogWarning($"rail: {RailAsk.Who(sender)} sent {rpc}, which only the server sends, it is refused");
        return false;
    }

    /// <summary>True when the owner of the object sent the call; from anyone else it is logged and refused.</summary>
    public static bool FromOwner(long sender, ZDOID id, string rpc)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo != null && sender != 0 && zdo.GetOwner() == sender) return true;
        RailPlugin.Log.LogWarning($"rail: {RailAsk.Who(sender)} sent {rpc} for {id}, which only its owner sends, it is refused");
        return false;
    }

    /// <summary>The way to a station, null when there is none.</summary>
    public static Trip Plan(ZDO loco, ZDO station) => Reach(Search(loco), station);

    // One search from a train serves every station asked of it
    private static Turns.Paths Search(ZDO loco)
    {
        if (!Train.Load(loco, out TrackCursor start)) return null;
        // The rake behind the loco: its own back, then each wagon coupled half to half
        float rear = Train.BackOf(loco.GetPrefab()) + Train.WagonIds(loco).Sum(id => 2f * Train.Half(id));
        return Turns.Search(start, Saved.Lines(loco, "bf_trail"), rear);
    }

    // The shortest way, unless it backs up or turns back and a way straight on is not much longer (BackUpShare)
    private static Trip Reach(Turns.Paths paths, ZDO station)
    {
        if (paths == null || !Station.StopOf(station, out Line goal, out float stop)) return null;
        Trip best = Turns.Reach(paths, goal, stop);
        if (best != null && best.fits && best.legs.All(leg => leg.way > 0)) return best;
        Trip on = Forward(paths.start, goal, stop);
        if (on == null) return best;
        return best != null && best.fits && best.length <= on.length * Settings.BackUpShare / 100f ? best : on;
    }

    // The way driven forward only, through the switches either way, in one leg
    private static Trip Forward(TrackCursor start, Line goal, float stop)
    {
        float ahead = start.dir > 0 ? stop - start.s : start.s - stop;
        if (goal == start.line && ahead >= 0f) return Leg(ahead, stop, new List<LineId>());
        Dictionary<(Line, bool), float> best = new Dictionary<(Line, bool), float>();
        Dictionary<(Line, bool), (Line, bool)> from = new Dictionary<(Line, bool), (Line, bool)>();
        Heap<(Line line, bool fromA)> open = new Heap<(Line, bool)>();
        void Relax((Line, bool) to, float cost, (Line, bool)? was)
        {
            if (best.TryGetValue(to, out float had) && had <= cost) return;
            best[to] = cost;
            if (was != null) from[to] = was.Value;
            open.Push(to, cost);
        }
        foreach (Step step in Graph.Next(start.line, start.dir > 0))
            Relax((step.line, step.fromA), start.dir > 0 ? start.line.Length - start.s : start.s, null);
        while (open.Count > 0)
        {
            var (key, cost) = open.Pop();
            if (cost > best[key]) continue;
            if (key.line == goal)
            {
                List<LineId> lines = new List<LineId>();
                for ((Line, bool)? at = key; at != null; at = from.TryGetValue(at.Value, out var back) ? back : null) lines.Insert(0, at.Value.Item1.Id);
                return Leg(cost + (key.fromA ? stop : goal.Length - stop), stop, lines);
            }
            foreach (Step step in Graph.Next(key.line, key.fromA)) Relax((step.line, step.fromA), cost + key.line.Length, key);
        }
        return null;
    }

    private static Trip Leg(float length, float stop, List<LineId> lines)
    {
        Trip trip = new Trip { length = length };
        trip.legs.Add(new Leg { way = 1, stop = stop, lines = lines });
        return trip;
    }

    /// <summary>The coal a trip of so many metres burns.</summary>
    public static int Cost(float metres, ZDO loco)
    {
        if (Settings.FreeCoal || Train.MetersPerCoal <= 0f) return 0;
        return Mathf.CeilToInt(metres / Train.MetersPerCoal * Heavy.CoalRate(loco));
    }

    /// <summary>Who holds track along a trip: a drawbridge that is up, or a body of another train on its lines.</summary>
    public static List<string> Holders(ZDO loco, Trip trip)
    {
        List<string> held = new List<string>();
        List<Line> lines = trip.Lines.Select(Graph.Find).Where(line => line != null).Distinct().ToList();
        foreach (Line line in lines.Where(Drawbridge.Holds))
            held.Add($"the drawbridge {line.piece} at {RailAsk.Spot(ZDOMan.instance.GetZDO(line.piece).GetPosition())} is up");
        HashSet<ZDOID> own = new HashSet<ZDOID>(Train.WagonIds(loco)) { loco.m_uid };
        foreach (ZDO body in Scan.Locomotives.Concat(Scan.Wagons))
        {
            IReadOnlyList<LineId> on = Saved.Lines(body, "bf_line");
            if (own.Contains(body.m_uid) || !body.IsValid() || on.Count == 0 || !lines.Any(line => line.Matches(on[0]))) continue;
            held.Add($"{RailAsk.Kind(body.m_uid)} {body.m_uid} at {RailAsk.Spot(body.GetPosition())}, owner {RailAsk.Who(body.GetOwner())}");
        }
        return held;
    }

    /// <summary>Why a train waits, null when it does not: what its owner wrote it holds for, as the server has it.</summary>
    public static string Waiting(ZDOID loco)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(loco);
        ZDOID by = zdo != null ? zdo.GetZDOID(Referee.HaltBy) : ZDOID.None;
        if (by.IsNone()) return null;
        ZDO body = ZDOMan.instance.GetZDO(by);
        string said = RailAsk.Spot(zdo.GetVec3(Referee.HaltAt, Vector3.zero));
        return $"its owner holds it for {RailAsk.Kind(by)} {by} at {said}, which {(body != null ? "the server has at " + RailAsk.Spot(body.GetPosition()) : "the server does not have")}";
    }

    /// <summary>The name of a place, packed: the nearest station with a name, and how far it is.</summary>
    public static string Place(Vector3 point)
    {
        ZDO near = Station.All().Where(s => s.GetString("bf_name", "").Length > 0)
            .OrderBy(s => Utils.DistanceXZ(s.GetPosition(), point)).FirstOrDefault();
        if (near == null) return Text.Pack("place_none");
        float metres = Utils.DistanceXZ(near.GetPosition(), point);
        string name = near.GetString("bf_name", "");
        return metres <= AtStation ? Text.Pack("place_at", ("station", name))
            : Text.Pack("place_near", ("station", name), ("meters", Mathf.RoundToInt(metres)));
    }

    private static ZDO Get(ZDOID id) => ZDOMan.instance?.GetZDO(id);

    private static bool IsLoco(ZDO zdo) => zdo != null && zdo.GetPrefab() == Train.LocomotiveHash;

    // The stations a locomotive can be sent to, from the server
    private static void OnList(long sender, ZDOID locoId)
    {
        ZDO loco = Get(locoId);
        if (!IsServer || !IsLoco(loco)) return;
        Turns.Paths paths = Search(loco);
        List<StationMenu.Row> rows = new List<StationMenu.Row>();
        foreach (ZDO station in Station.All().Where(s => s.GetString("bf_name", "").Length > 0))
        {
            Trip trip = Reach(paths, station);
            rows.Add(new StationMenu.Row
            {
                station = station.m_uid,
                name = station.GetString("bf_name", ""),
                cost = RowCost(trip, loco),
                meters = trip != null ? Mathf.RoundToInt(trip.length) : -1,
                sid = station.GetLong("bf_sid", 0L)
            });
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_stations", locoId, StationMenu.Pack(rows));
    }

    private static int RowCost(Trip trip, ZDO loco) =>
        trip == null ? StationMenu.Unreachable : trip.length < HereWithin ? StationMenu.Here : Cost(trip.length, loco);

    private static void OnStations(long sender, ZDOID loco, ZPackage rows)
    {
        if (FromServer(sender, "bf_stations")) StationMenu.Show(loco, StationMenu.Unpack(rows));
    }

    // The trains that can be called to a station, from the server; one the asker may not use is locked
    private static void OnCalls(long sender, ZDOID stationId)
    {
        ZDO station = Get(stationId);
        if (!IsServer || station == null) return;
        long player = Owners.PlayerOf(sender);
        bool admin = Settings.IsAdmin(sender);
        List<StationMenu.TrainRow> rows = new List<StationMenu.TrainRow>();
        foreach (ZDO loco in Train.Trains().Where(z => z.IsValid() && IsLoco(z)))
        {
            rows.Add(new StationMenu.TrainRow
            {
                loco = loco.m_uid,
                where = Place(loco.GetPosition()),
                wagons = Train.WagonIds(loco).Count,
                cost = RowCost(Plan(loco, station), loco),
                coal = loco.GetInt("bf_coal", 0),
                locked = !Owners.May(loco, player, admin),
                owner = loco.GetString(Owners.NameKey, "")
            });
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_trains", stationId, StationMenu.PackTrains(rows));
    }

    private static void OnTrains(long sender, ZDOID station, ZPackage rows)
    {
        if (FromServer(sender, "bf_trains")) StationMenu.ShowTrains(station, StationMenu.UnpackTrains(rows));
    }

    // A train sent from its menu or called to a station: the server plans the trip, sees that the
    // coal covers it and writes it on the loco as its owner, whose step then drives it there
    private static void Send(long sender, ZDOID locoId, ZDOID stationId, string rpc)
    {
        ZDO loco = Get(locoId), station = Get(stationId);
        if (!IsServer || !IsLoco(loco) || station == null) return;
        string to = station.GetString("bf_name", "");
        Trip trip = Plan(loco, station);
        int cost = trip != null ? Cost(trip.length, loco) : 0;
        if (trip == null || trip.legs.Count == 0 || loco.GetInt("bf_coal", 0) < cost)
        {
            RailPlugin.Log.LogInfo($"rail: {RailAsk.Who(sender)} sent the train {locoId} to {to} with {rpc}, {(trip == null ? "no track leads there" : $"it has {loco.GetInt("bf_coal", 0)} of the {cost} coal it takes")}");
            return;
        }
        if (!loco.IsOwner()) loco.SetOwner(ZDOMan.GetSessionID());
        Leg leg = trip.legs[0];
        loco.Set("bf_dest", to);
        loco.Set("bf_way", leg.way);
        Saved.SetLines(loco, "bf_route", leg.lines);
        loco.Set("bf_stop", leg.stop);
        Saved.SetLines(loco, "bf_after", leg.after);
        ZPackage later = new ZPackage();
        Trip.Write(later, trip.legs.Skip(1).ToList());
        loco.Set("bf_legs", later.GetArray());
        // The burn is fixed at what the trip was priced at
        loco.Set(Heavy.TripCoal, Heavy.CoalRate(loco));
        loco.Set("bf_trips", loco.GetInt("bf_trips", 0) + 1);
        loco.Set(Drawbridge.SentBy, sender);
        // The train whistles with the horn of the player who sent it
        loco.Set(Horn.Key, Horn.SoundOf(sender));
        loco.Set("bf_moving", true);
        Halts.Forget(locoId);
        RailPlugin.Log.LogInfo($"rail: {RailAsk.Who(sender)} sent the train {locoId} to {to}, {trip.length:0} m in {trip.legs.Count} legs, {cost} coal");
    }

    // The locomotive or hand cart a car belongs to
    private static ZDO TrainOf(ZDO car) => Handcart.Is(car) ? car : Owners.TrainOf(car);

    // Taking the controls when nobody has them, or a driver who left; letting go only by that driver
    private static void OnDrive(long sender, ZDOID car, long driver, bool take, int hops)
    {
        ZDO train = TrainOf(Get(car));
        if (!Owned(train, hops, "bf_drive", out _, car, driver, take, hops + 1)) return;
        long now = train.GetLong("bf_driver", 0L);
        if (take && (now == 0 || now == driver || !ZNet.instance.IsConnected(now))) train.Set("bf_driver", driver);
        else if (!take && now == driver) train.Set("bf_driver", 0L);
        else return;
        RailPlugin.Log.LogInfo($"rail: {RailAsk.Who(driver)} {(take ? "drives" : "no longer drives")} the train {train.m_uid}");
    }

    // A wagon standing in the slot behind the last body joins the train, turned as it stands
    private static void OnCouple(long sender, ZDOID locoId, ZDOID wagonId, bool check, int hops)
    {
        ZDO loco = Get(locoId), wagon = Get(wagonId);
        if (wagon == null || !IsLoco(loco) || !Owned(loco, hops, "bf_couple", out _, locoId, wagonId, check, hops + 1)) return;
        List<ZDOID> wagons = Train.WagonIds(loco).ToList();
        bool laid = Coupling.Slot(loco, out TrackCursor slot, Train.Half(wagonId));
        float off = laid ? Vector3.Distance(slot.Position, wagon.GetPosition()) : 0f;
        string refusal = wagons.Contains(wagonId) || Train.Pulling(wagonId) != null ? "it is in a train"
            : wagons.Count >= Upgrades.MaxWagons(loco) ? $"the train has {wagons.Count} of {Upgrades.MaxWagons(loco)} wagons"
            : check && !laid ? "the train stands on no known track"
            : check && off >= Coupling.Reach ? $"it stands {off:0.0} m from the slot"
            : null;
        if (refusal != null)
        {
            RailPlugin.Log.LogInfo($"rail: the wagon {wagonId} does not couple to the train {locoId}, {refusal}");
            return;
        }
        wagons.Add(wagonId);
        Saved.SetIds(loco, "bf_wagons", wagons);
        if (laid && Vector3.Dot(wagon.GetRotation() * Vector3.forward, slot.Forward) < 0f)
            Saved.SetIds(loco, "bf_flips", Saved.Ids(loco, "bf_flips").Append(wagonId).ToList());
        Mend.Mark(wagon);
        RailPlugin.Log.LogInfo($"rail: {RailAsk.Who(sender)} coupled the wagon {wagonId} to the train {locoId}, {wagons.Count} wagons");
    }

    // A wagon leaves the train with every wagon behind it, while the train stands
    private static void OnUncouple(long sender, ZDOID locoId, ZDOID wagonId, int hops)
    {
        ZDO loco = Get(locoId);
        if (!IsLoco(loco) || !Owned(loco, hops, "bf_uncouple", out _, locoId, wagonId, hops + 1)) return;
        List<ZDOID> wagons = Train.WagonIds(loco).ToList();
        int at = wagons.IndexOf(wagonId);
        if (at < 0 || Train.Rolling(loco)) return;
        List<ZDOID> left = wagons.GetRange(at, wagons.Count - at);
        Saved.SetIds(loco, "bf_wagons", wagons.GetRange(0, at));
        Saved.SetIds(loco, "bf_flips", Saved.Ids(loco, "bf_flips").Where(id => !left.Contains(id)).ToList());
        RailPlugin.Log.LogInfo($"rail: {RailAsk.Who(sender)} uncoupled {left.Count} wagons from the train {locoId}");
    }

    // Coal goes in up to the size of the box; what the items paid for does not fit goes back
    private static void OnCoal(long sender, ZDOID locoId, int amount, int paidItems, long from, int hops)
    {
        ZDO loco = Get(locoId);
        if (amount <= 0 || !IsLoco(loco) || !Owned(loco, hops, "bf_coal", out _, locoId, amount, paidItems, from, hops + 1)) return;
        int had = loco.GetInt("bf_coal", 0);
        int added = Mathf.Clamp(Upgrades.MaxCoal(loco) - had, 0, amount);
        if (added > 0) loco.Set("bf_coal", had + added);
        // Paid items over what went in, rounded down: 1 item for 1 coal that did not fit comes back
        int back = paidItems * (amount - added) / amount;
        if (back > 0) ZRoutedRpc.instance.InvokeRoutedRPC(from, "bf_coal_back", locoId, back);
        RailPlugin.Log.LogInfo($"rail: {RailAsk.Who(from)} put {added} of {amount} coal in the train {locoId}, it has {had + added}{(back > 0 ? $", {back} go back" : "")}");
    }

    private static void OnCoalBack(long sender, ZDOID loco, int items)
    {
        Player player = Player.m_localPlayer;
        ItemDrop fuel = Fuel.Prefab != null ? Fuel.Prefab.GetComponent<ItemDrop>() : null;
        if (player == null || fuel == null || items <= 0 || !FromOwner(sender, loco, "bf_coal_back")) return;
        Lights.GiveBack(player, new[] { new Piece.Requirement { m_resItem = fuel, m_amount = items } });
    }
}
