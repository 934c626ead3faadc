using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Belvodex;

/// <summary>A train's state, kept on its locomotive's ZDO, and the step its owner takes with it.</summary>
public static class Train
{
    /// <summary>The prefab hash of the locomotive.</summary>
    public static readonly int LocomotiveHash = "bf_locomotive".GetStableHashCode();
    /// <summary>The prefab hash of the plain wagon.</summary>
    public static readonly int WagonHash = "bf_wagon".GetStableHashCode();
    /// <summary>The prefab hash of the restaurant wagon.</summary>
    public static readonly int RestaurantHash = "bf_wagon_restaurant".GetStableHashCode();

    // How far each car reaches ahead of its middle and behind it, to where it couples, as its model's couplers stand
    private static readonly Dictionary<int, (float front, float back)> Ends = new Dictionary<int, (float, float)>
    {
        [LocomotiveHash] = (3f, 3.2f),
        [Handcart.Hash] = (1.5f, 1.5f),
        [WagonHash] = (2.05f, 2.05f),
        [RestaurantHash] = (3.7f, 3.7f),
        [Flatbed.Hash] = (3.3f, 3.3f),
        [RailPortal.Hash] = (2.6f, 2.6f),
    };

    // A body never moved is put on the line it was placed on, if one is this near
    private const float OnTrack = 1f;
    // What a train keeps free before a body or a raised bridge
    private const float Keep = 0.5f;
    // The least speed a sent train keeps till it reaches its stop, so it gets there
    private const float Creep = 0.5f;
    // Closer than this to its stop, a train is there
    private const float There = 0.01f;
    // How fine the way ahead is looked along for bodies
    private const float Probe = 0.25f;
    // Half the width and the height a body stands in the way with
    private const float Wide = 1.3f, High = 3f;
    // The lines kept behind a train, beyond those its wagons stand on
    private const int MostTrail = 64;

    private static readonly IReadOnlyList<LineId> None = new LineId[0];

    // The coal burnt since the last whole one, by train
    private static readonly Dictionary<ZDOID, float> burnt = new Dictionary<ZDOID, float>();

    /// <summary>One car of a train as it is laid out on the track.</summary>
    public class Body
    {
        /// <summary>The car's id.</summary>
        public ZDOID id;
        /// <summary>Coupled the other way round, its front to the back of the train.</summary>
        public bool flipped;
        /// <summary>Where the car stands along its line.</summary>
        public TrackCursor cursor;
        /// <summary>Where the car stands in the world.</summary>
        public Vector3 position;
        /// <summary>The way the track runs where the car stands.</summary>
        public Quaternion rotation;

        /// <summary>The way the car's own front looks.</summary>
        public Quaternion Facing => flipped ? rotation * Quaternion.Euler(0f, 180f, 0f) : rotation;
    }

    /// <summary>The driver's pull and gear, by train.</summary>
    public static readonly Dictionary<ZDOID, (float, int)> Controls = new Dictionary<ZDOID, (float, int)>();

    /// <summary>The metres one coal lasts at a burn rate of 1, none while coal is free.</summary>
    public static float MetersPerCoal => Settings.FreeCoal ? 0f : 100f / Settings.CoalPer100;

    /// <summary>The wagons coupled to a locomotive, the first behind it first.</summary>
    public static IReadOnlyList<ZDOID> WagonIds(ZDO loco) => Saved.Ids(loco, "bf_wagons");

    /// <summary>Locomotives and handcarts.</summary>
    public static List<ZDO> Trains() => Scan.Locomotives;

    /// <summary>The locomotive pulling a wagon, null when none does.</summary>
    public static ZDO Pulling(ZDOID wagon)
    {
        foreach (ZDO loco in Scan.Locomotives)
            if (loco.IsValid() && WagonIds(loco).Contains(wagon)) return loco;
        return null;
    }

    /// <summary>Whether a wagon of the train is coupled the other way round.</summary>
    public static bool Flipped(ZDO loco, ZDOID wagon) => Saved.Ids(loco, "bf_flips").Contains(wagon);

    /// <summary>Half the length of a car.</summary>
    public static float Half(ZDOID car)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(car);
        // A car not loaded here counts as a wagon
        return FrontOf(zdo != null ? zdo.GetPrefab() : WagonHash);
    }

    /// <summary>How far a car of this prefab reaches ahead of its middle, to where it couples.</summary>
    public static float FrontOf(int prefab) => Ends.TryGetValue(prefab, out var ends) ? ends.front : Ends[WagonHash].front;

    /// <summary>How far a car of this prefab reaches behind its middle, to where it couples.</summary>
    public static float BackOf(int prefab) => Ends.TryGetValue(prefab, out var ends) ? ends.back : Ends[WagonHash].back;

    /// <summary>Where a body stands on the track, false when its line is not known here.</summary>
    public static bool Load(ZDO body, out TrackCursor cursor)
    {
        cursor = default;
        IReadOnlyList<LineId> saved = Saved.Lines(body, "bf_line");
        Line line;
        if (saved.Count > 0)
        {
            line = Graph.Find(saved[0]);
            if (line == null) return false;
            cursor = new TrackCursor { line = line, s = Mathf.Clamp(body.GetFloat("bf_at", 0f), 0f, line.Length), dir = body.GetInt("bf_dir", 1) < 0 ? -1 : 1 };
            return true;
        }
        // Never moved: on the line it was placed on, facing the way it was turned
        if (!Graph.Nearest(body.GetPosition(), OnTrack, out line, out float s)) return false;
        line.At(s, out _, out Vector3 along);
        cursor = new TrackCursor { line = line, s = s, dir = Vector3.Dot(body.GetRotation() * Vector3.forward, along) < 0f ? -1 : 1 };
        return true;
    }

    /// <summary>Writes where a body stands on the track, for Load to read.</summary>
    public static void Save(ZDO body, TrackCursor cursor)
    {
        Saved.SetLines(body, "bf_line", new[] { cursor.line.Id });
        body.Set("bf_at", cursor.s);
        body.Set("bf_dir", cursor.dir);
    }

    /// <summary>The cars from the head back, along the lines behind it, or ahead when backing up.</summary>
    public static List<Body> Layout(ZDO loco, TrackCursor head, IReadOnlyList<LineId> trail, IReadOnlyList<LineId> ahead, out LineQueue rest)
        => Lay(loco, head, trail, ahead, loco.GetInt("bf_switch", 0), out rest, null);

    // Each wagon half its own length and half the one before behind the last; entered gets the lines the rake runs onto
    private static List<Body> Lay(ZDO loco, TrackCursor head, IReadOnlyList<LineId> trail, IReadOnlyList<LineId> ahead, int side, out LineQueue rest, List<LineId> entered)
    {
        List<Body> bodies = new List<Body> { Place(loco.m_uid, head, false) };
        LineQueue queue = new LineQueue(trail);
        TrackCursor at = head;
        float back = BackOf(loco.GetPrefab());
        foreach (ZDOID id in WagonIds(loco))
        {
            float half = Half(id);
            // Where the track ends the rest stand at its end
            at.Walk(-(back + half), (steps, backward) => Behind(steps, ref queue, ahead, at.Forward, side), (from, backward) => entered?.Add(at.line.Id));
            bodies.Add(Place(id, at, Flipped(loco, id)));
            back = half;
        }
        rest = queue;
        return bodies;
    }

    private static Body Place(ZDOID id, TrackCursor at, bool flipped)
    {
        Vector3 forward = at.Forward;
        return new Body
        {
            id = id, flipped = flipped, cursor = at, position = at.Position,
            rotation = forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward, Vector3.up) : Quaternion.identity
        };
    }

    /// <summary>Moves the cars loaded here to where they stand, and aims their couplers.</summary>
    public static void Draw(List<Body> bodies)
    {
        if (ZNetScene.instance == null) return;
        foreach (Body body in bodies)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(body.id);
            ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null) view.transform.SetPositionAndRotation(body.position, body.Facing);
        }
        RailCouplers.Aim(bodies);
    }

    /// <summary>The way at a fork the lines behind the train take.</summary>
    public static Step? FromTrail(List<Step> steps, ref LineQueue trail, Vector3 forward, int side = 0)
    {
        LineQueue look = trail;
        while (look.Count > 0)
        {
            Step? step = Onto(steps, look.Dequeue());
            if (step != null) { trail = look; return step; }
        }
        // Past the lines behind, the switch decides, as the train's own front sees it
        trail = look;
        return steps.Count == 0 ? null : TrackCursor.Straightest(steps, -forward, -side);
    }

    /// <summary>The step at a fork that goes onto the given line, null when none does.</summary>
    public static Step? Onto(List<Step> steps, LineId line)
    {
        foreach (Step step in steps)
            if (step.line.Matches(line)) return step;
        return null;
    }

    private static Step? OntoAny(List<Step> steps, IReadOnlyList<LineId> lines)
    {
        foreach (Step step in steps)
            if (lines.Any(id => step.line.Matches(id))) return step;
        return null;
    }

    // Behind the train: the lines ahead of a train backing up lead, then the lines behind it
    private static Step? Behind(List<Step> steps, ref LineQueue trail, IReadOnlyList<LineId> ahead, Vector3 forward, int side)
    {
        Step? take = ahead == null ? null : OntoAny(steps, ahead);
        if (take == null) return FromTrail(steps, ref trail, forward, side);
        // Off the lines behind, the rest of them no longer follows
        LineQueue look = trail;
        while (look.Count > 0 && !take.Value.line.Matches(look.Dequeue())) { }
        trail = look;
        return take;
    }

    // On ahead: a trip keeps to its lines and stops where they break; past them, or driven, the switch decides
    private static Step? Onward(List<Step> steps, Vector3 heading, IReadOnlyList<LineId> lines, int side)
        => OntoAny(steps, lines) ?? (lines.Count > 0 ? null : TrackCursor.Straightest(steps, heading, side));

    // A train on a trip that nobody drives
    private static bool Sent(ZDO loco) => loco.GetBool("bf_moving", false) && loco.GetLong("bf_driver", 0L) == 0L;

    /// <summary>Going on along its route: the rake backing up before it follows the route's lines.</summary>
    public static bool GoesForward(ZDO loco) => Sent(loco);

    // The way it goes along its own front: its trip's, else the way it rolls, else its gear's
    private static int Way(ZDO loco, float speed, int gear)
        => Sent(loco) ? (loco.GetInt("bf_way", 1) < 0 ? -1 : 1) : Mathf.Abs(speed) > 0.01f ? (speed < 0f ? -1 : 1) : gear < 0 ? -1 : 1;

    // The lines a trip drives this leg, and those its rake or front enters past the stop
    private static List<LineId> Lines(ZDO loco) => Sent(loco) ? Saved.Lines(loco, "bf_route").Concat(Saved.Lines(loco, "bf_after")).ToList() : new List<LineId>();

    /// <summary>The metres free in front of the train, and what stands there.</summary>
    public static float FreeAhead(ZDO loco, out ZDOID blocker)
    {
        blocker = ZDOID.None;
        if (!Load(loco, out TrackCursor head)) return 0f;
        float speed = loco.GetFloat("bf_speed", 0f);
        int side = loco.GetInt("bf_switch", 0);
        List<LineId> lines = Lines(loco);
        List<Body> bodies = Lay(loco, head, Saved.Lines(loco, "bf_trail"), GoesForward(loco) ? lines : null, side, out LineQueue rest, null);
        return Free(loco, bodies, rest, lines, Way(loco, speed, loco.GetInt("bf_gear", 0)), side, Look(Mathf.Abs(speed), Brake(loco)), out blocker);
    }

    private static float Brake(ZDO loco) => Handcart.Is(loco) ? Heavy.WeakestBrake(loco) : 4f * Upgrades.BrakeRate(loco);

    // Far enough to stop in, and a little more
    private static float Look(float speed, float brake) => 8f + speed * speed / (2f * Mathf.Max(brake, 0.1f));

    // Walked from the wheels at the leading end: a body or a raised bridge counts past the end's overhang, the end of
    // the track from the wheels
    private static float Free(ZDO loco, List<Body> bodies, LineQueue rest, IReadOnlyList<LineId> lines, int way, int side, float look, out ZDOID blocker)
    {
        blocker = ZDOID.None;
        bool back = way < 0;
        Body end = back ? bodies[bodies.Count - 1] : bodies[0];
        float overhang = !back ? FrontOf(loco.GetPrefab()) : bodies.Count == 1 ? BackOf(loco.GetPrefab()) : Half(end.id);
        HashSet<ZDOID> own = new HashSet<ZDOID>(WagonIds(loco)) { loco.m_uid };
        List<RailObjects.Obstacle> near = RailObjects.InTheWay(end.position, look + overhang + 8f, own);
        TrackCursor at = end.cursor;
        if (Drawbridge.Holds(at.line)) { blocker = at.line.piece; return 0f; }
        float gone = 0f;
        while (gone < look + overhang)
        {
            Line was = at.line;
            float cut = at.Walk(back ? -Probe : Probe, (steps, backward) => back
                ? Behind(steps, ref rest, GoesForward(loco) ? lines : null, at.Forward, side)
                : Onward(steps, at.Forward, lines, side));
            if (cut > 0.0001f) return Mathf.Max(0f, gone + Probe - cut);
            if (at.line != was && Drawbridge.Holds(at.line)) { blocker = at.line.piece; return Mathf.Max(0f, gone - overhang); }
            gone += Probe;
            Vector3 point = at.Position;
            foreach (RailObjects.Obstacle body in near)
                if (Stands(body, point)) { blocker = body.Id; return Mathf.Max(0f, gone - Probe - overhang); }
        }
        // Free as far as it looks
        return float.MaxValue;
    }

    // Whether a point is within a body, in its own frame
    private static bool Stands(RailObjects.Obstacle body, Vector3 point)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(body.Id);
        if (zdo == null) return false;
        Vector3 local = Quaternion.Inverse(zdo.GetRotation()) * (point - body.Center);
        return Mathf.Abs(local.x) < Wide && Mathf.Abs(local.y) < High && local.z < FrontOf(body.Prefab) && local.z > -BackOf(body.Prefab);
    }

    /// <summary>The metres left to the stop of this leg.</summary>
    public static float Left(ZDO loco)
        => Load(loco, out TrackCursor at) ? Left(at, loco.GetInt("bf_way", 1) < 0 ? -1 : 1, Saved.Lines(loco, "bf_route"), loco.GetFloat("bf_stop", 0f), out _) : 0f;

    // Along the route from the end the train heads for: the stop is on its last line, or on this one when none is left.
    // Where the route breaks, what was counted up to there, and whole is false
    private static float Left(TrackCursor at, int way, IReadOnlyList<LineId> route, float stop, out bool whole)
    {
        whole = true;
        Line line = at.line;
        int travel = at.dir * way;
        if (route.Count == 0) return Mathf.Max(0f, travel > 0 ? stop - at.s : at.s - stop);
        float left = travel > 0 ? line.Length - at.s : at.s;
        for (int i = 0; i < route.Count; i++)
        {
            Step? step = Onto(Graph.Next(line, travel > 0), route[i]);
            whole = step != null;
            if (!whole) return left;
            line = step.Value.line;
            travel = step.Value.fromA ? 1 : -1;
            left += i < route.Count - 1 ? line.Length : step.Value.fromA ? stop : line.Length - stop;
        }
        return left;
    }

    /// <summary>The legs of the trip after this one, empty when there are none.</summary>
    public static IReadOnlyList<Leg> LaterLegs(ZDO loco)
    {
        byte[] bytes = loco.GetByteArray("bf_legs");
        return bytes == null || bytes.Length == 0 ? new List<Leg>() : Trip.Read(new ZPackage(bytes));
    }

    /// <summary>On a trip, even while held, or still rolling.</summary>
    public static bool Rolling(ZDO loco) => loco.GetBool("bf_moving", false) || Mathf.Abs(loco.GetFloat("bf_speed", 0f)) > 0.01f;

    /// <summary>Whether it has coal and burns it.</summary>
    public static bool Fired(ZDO loco)
        => !Handcart.Is(loco) && (Settings.FreeCoal || loco.GetInt("bf_coal", 0) > 0)
           && (loco.GetBool("bf_moving", false) || loco.GetLong("bf_driver", 0L) != 0L);

    /// <summary>The top speed of a locomotive with its engine upgrade, or of a handcart pumped by two.</summary>
    public static float TopSpeedOf(ZDO loco) => Handcart.Is(loco) ? Settings.HandcartTopSpeedTwo : Settings.TopSpeed * Upgrades.SpeedRate(loco);

    /// <summary>Where a locomotive and so many wagons would stand behind a head.</summary>
    public static List<(Vector3, Quaternion)> Ghost(TrackCursor head, int wagons)
    {
        List<(Vector3, Quaternion)> poses = new List<(Vector3, Quaternion)>();
        TrackCursor at = head;
        Body body = Place(ZDOID.None, at, false);
        poses.Add((body.position, body.rotation));
        float back = BackOf(LocomotiveHash), half = FrontOf(WagonHash);
        for (int i = 0; i < wagons; i++)
        {
            if (at.Walk(-(back + half), (steps, backward) => TrackCursor.Straightest(steps, -at.Forward)) > 0.0001f) break;
            body = Place(ZDOID.None, at, false);
            poses.Add((body.position, body.rotation));
            back = half;
        }
        return poses;
    }

    /// <summary>The owner's step: the speed from the trip or the driver, the walk along the track, the coal it burns, the stop it
    /// reaches, and the cars laid out behind. Null when the train stands on no track known here.</summary>
    public static List<Body> Step(ZDO loco, float dt)
    {
        if (!Load(loco, out TrackCursor head)) return null;
        ZDOID id = loco.m_uid;
        bool cart = Handcart.Is(loco);
        long me = ZDOMan.GetSessionID();
        long driver = loco.GetLong("bf_driver", 0L);
        // A driver who takes the lever ends the trip
        if (driver != 0L && loco.GetBool("bf_moving", false)) End(loco, "a driver took it over");
        bool sent = Sent(loco);
        if (!cart) Heavy.Weigh(loco);

        // The controls of a driver at this game, else as written
        int gear = loco.GetInt("bf_gear", 0), side = loco.GetInt("bf_switch", 0);
        if (driver == me)
        {
            if (!Controls.TryGetValue(id, out var controls)) controls = (cart ? 1f : 0f, side);
            gear = Mathf.RoundToInt(controls.Item1);
            side = controls.Item2;
        }
        float speed = loco.GetFloat("bf_speed", 0f);
        int way = Way(loco, speed, gear);
        List<LineId> route = Saved.Lines(loco, "bf_route").ToList(), trail = Saved.Lines(loco, "bf_trail").ToList();
        List<LineId> lines = Lines(loco);
        float stop = loco.GetFloat("bf_stop", 0f);

        // What it may do: its engine's pull, or the pumping; then what slows it
        Heavy.Feel feel = cart ? new Heavy.Feel { brake = Heavy.WeakestBrake(loco) } : Heavy.At(loco, head, way);
        int coal = loco.GetInt("bf_coal", 0);
        bool fuel = cart || Settings.FreeCoal || coal > 0;
        float target, rate;
        if (cart) Handcart.Drive(loco, speed, driver != 0L, gear, dt, out target, out rate);
        else
        {
            float top = TopSpeedOf(loco) * feel.hold;
            target = !fuel ? 0f : sent ? way * top : driver != 0L ? gear * top : 0f;
            rate = Mathf.Abs(target) > Mathf.Abs(speed) && target * speed >= 0f ? feel.accel : feel.brake;
        }

        // Slowed in time for the stop and for what stands ahead
        List<Body> bodies = Lay(loco, head, trail, sent ? lines : null, side, out LineQueue rest, null);
        float free = Free(loco, bodies, rest, lines, way, side, Look(Mathf.Abs(speed), feel.brake), out ZDOID blocker);
        float room = blocker.IsNone() ? free : free - Keep;
        bool whole = true;
        float left = sent ? Left(head, way, route, stop, out whole) : float.MaxValue;
        float most = Mathf.Sqrt(2f * feel.brake * Mathf.Max(0f, Mathf.Min(room, left)));
        if (sent && whole && left <= room) most = Mathf.Max(most, Creep);
        if (target * way > most)
        {
            target = way * most;
            rate = Mathf.Max(rate, feel.brake);
        }
        speed = Mathf.MoveTowards(speed, target, rate * dt);

        // The walk, no further than the room and the stop
        float distance = speed * dt;
        if (distance * way > 0f) distance = way * Mathf.Min(Mathf.Abs(distance), Mathf.Max(0f, room), left);
        TrackCursor at = head;
        float cut = at.Walk(distance, (steps, back) =>
        {
            if (!back || sent) return Onward(steps, back ? -at.Forward : at.Forward, lines, back ? -side : side);
            LineQueue behind = new LineQueue(trail);
            return FromTrail(steps, ref behind, at.Forward, side);
        }, (was, back) => Entered(at.line, was, back, sent, route, trail));
        float moved = Mathf.Abs(distance) - cut;
        // Off the end of the track, or where the trip's lines break
        if (cut > 0.0001f) speed = 0f;

        if (!cart && moved > 0f) Burn(loco, moved, coal, sent);

        // The stop of this leg: on to the next one, or there; where the route breaks it stands
        left = sent ? Left(at, way, route, stop, out whole) : float.MaxValue;
        bool there = sent && whole && left <= There;
        if (sent && left <= There) speed = 0f;
        if (there) Arrive(loco, route);
        else if (sent) Saved.SetLines(loco, "bf_route", route);

        // Where it stands, for everyone else
        Save(loco, at);
        loco.SetPosition(at.Position);
        loco.SetRotation(Place(id, at, false).rotation);
        loco.Set("bf_speed", speed);
        if (driver == me)
        {
            loco.Set("bf_gear", gear);
            loco.Set("bf_switch", side);
        }

        // Why it stands, for the log, the server and whoever sent it
        bool held = !blocker.IsNone() && free < 1f;
        int kind = there || Mathf.Abs(speed) >= 0.01f ? Halts.None : !fuel ? Halts.NoCoal : held ? Halts.Body
            : cut > 0.0001f || !whole || blocker.IsNone() && free < There ? Halts.Gap : Halts.None;
        if (sent) Halts.Note(loco, kind, blocker, at, new LineQueue(route), moved > 0f);
        Referee.Write(loco, held ? blocker : ZDOID.None);
        Drawbridge.Note(loco, sent, blocker, free);
        if (held) RailObjects.Ask(blocker);

        // The cars behind, drawn and written; the lines they stand on are the trail
        List<LineId> under = new List<LineId>();
        bodies = Lay(loco, at, trail, GoesForward(loco) ? Lines(loco) : null, side, out rest, under);
        under.AddRange(rest.Rest());
        Saved.SetLines(loco, "bf_trail", under.Take(MostTrail).ToList());
        Draw(bodies);
        foreach (Body body in bodies.Skip(1))
        {
            ZDO wagon = ZDOMan.instance.GetZDO(body.id);
            if (wagon == null) continue;
            // The train's owner moves its wagons, unless one is in use elsewhere
            if (!wagon.IsOwner() && wagon.GetInt(ZDOVars.s_inUse, 0) == 0) wagon.SetOwner(me);
            if (!wagon.IsOwner()) continue;
            wagon.SetPosition(body.position);
            wagon.SetRotation(body.Facing);
            Save(wagon, body.cursor);
            Mend.Mark(wagon);
            if (wagon.GetPrefab() == Flatbed.Hash) Flatbed.Sync(wagon, body.position, body.Facing, Mathf.Abs(speed) < 0.01f);
        }
        return bodies;
    }

    // A line entered: going on, the one left joins the trail; backing onto the trail, it leaves it. A trip drops the
    // lines of its route up to the one entered
    private static void Entered(Line now, Line was, bool back, bool sent, List<LineId> route, List<LineId> trail)
    {
        if (!back) trail.Insert(0, was.Id);
        else
        {
            int i = trail.FindIndex(id => now.Matches(id));
            trail.RemoveRange(0, i >= 0 ? i + 1 : trail.Count);
        }
        int r = sent ? route.FindIndex(id => now.Matches(id)) : -1;
        if (r >= 0) route.RemoveRange(0, r + 1);
    }

    // Coal goes by the metre, at the trip's rate when sent
    private static void Burn(ZDO loco, float metres, int coal, bool sent)
    {
        if (Settings.FreeCoal || MetersPerCoal <= 0f) return;
        burnt.TryGetValue(loco.m_uid, out float part);
        part += metres * Heavy.BurnRate(loco, sent) / MetersPerCoal;
        int whole = Mathf.Min(Mathf.FloorToInt(part), coal);
        burnt[loco.m_uid] = part - Mathf.FloorToInt(part);
        if (whole <= 0) return;
        loco.Set("bf_coal", coal - whole);
        LowCoal.Burned(loco, coal, coal - whole, sent);
    }

    // At the stop of a leg: the next leg starts from here, or the trip is over
    private static void Arrive(ZDO loco, List<LineId> route)
    {
        List<Leg> legs = LaterLegs(loco).ToList();
        if (legs.Count == 0)
        {
            End(loco, "it is at " + loco.GetString("bf_dest", ""));
            return;
        }
        Leg leg = legs[0];
        loco.Set("bf_way", leg.way);
        route.Clear();
        route.AddRange(leg.lines);
        Saved.SetLines(loco, "bf_route", leg.lines);
        loco.Set("bf_stop", leg.stop);
        Saved.SetLines(loco, "bf_after", leg.after);
        ZPackage later = new ZPackage();
        Trip.Write(later, legs.Skip(1).ToList());
        loco.Set("bf_legs", later.GetArray());
        RailPlugin.Log.LogInfo($"rail: the train {loco.m_uid} to {loco.GetString("bf_dest", "")} turns at {RailAsk.Spot(loco.GetPosition())}, {(leg.way < 0 ? "backing up" : "forward")}, {legs.Count - 1} legs after this one");
    }

    private static void End(ZDO loco, string why)
    {
        loco.Set("bf_moving", false);
        Saved.SetLines(loco, "bf_route", None);
        Saved.SetLines(loco, "bf_after", None);
        loco.Set("bf_legs", new byte[0]);
        Halts.Forget(loco.m_uid);
        RailPlugin.Log.LogInfo($"rail: the trip of the train {loco.m_uid} ends, {why}");
    }
}
