/*
 * Answers questions about trains, stations and track from a question file polled by Tick or from
 * the railask console command, which goes through Run. Both paths call Answer, which takes the
 * first word, rebuilds the Graph and hands the rest to Trains, Stations, Describe, Track, Route or
 * Legs.Around. Every answer names the machine that computed it, through Machine, because the ZDOs
 * it reads are only what that machine knows. Tick shares folder, looked and lookedAt across calls:
 * it finds the folder once from the environment, then looks at most every quarter second and swaps
 * the answer file in whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// Answers questions about the trains, stations and track, asked in a file next to
/// the server status file or with the railask console command.
///
/// The trains live in the world, on whichever machine has the area loaded,
/// not on the admin's machine, so every answer tells which machine gave it.
/// </summary>
public static class RailAsk
{
    private const string QuestionFile = "belvodex-rail-ask.txt";
    private const string AnswerFile = "belvodex-answer.txt";
    /// <summary>
    /// Seconds of real time between two looks for a question file, compared against
    /// Time.realtimeSinceStartup in Tick.
    /// </summary>
    private const float Every = 0.25f;
    /// <summary>
    /// Cap on how many route lines or dead ends are listed; anything past it is summed up as "and N
    /// more".
    /// </summary>
    private const int Most = 40;
    /// <summary>
    /// The same bound splits the header count in Track: a gap of exactly 3 m still counts as next
    /// to another end.
    /// </summary>
    private const float Suspect = 3f; // ends further apart than this count as real ends of the track

    /// <summary>
    /// Returned by Answer when a question has no words, no world is up, or the first word is not
    /// one it dispatches.
    /// </summary>
    private const string Help = """
trains: every train with its place, owner, wagons, coal, driver, trip, and why it stands
train <who>: the train nearest to a player or a point, with the lines of its route
stations: every station with its place and whether it stands on track
track <who> [radius]: the ends of track within the radius that lead nowhere, 100 m when left out, gaps first
route <who> <part of a station name>: the trip the nearest train would get to that station, and what holds its track
poles <who> [radius]: every pole and beam of the pillars within the radius, 20 m when left out, with its part, its place, its turn and its support
clear <player>: only on Test, removes every track piece, station, train and bent piece that player built, see RailTest
give <player> <item> <count>: only on Test, puts that many of an item, by its prefab name, into the inventory of that player
weather <player> <name>: only on Test, the game of that player keeps that weather, like Clear for sun, or off for the weather of the world
<who> is a part of a player name, or a point as: x z. In the game of a player it can be left out and means that player
""";

    /// <summary>The folder of the server status file, looked up once on every run.</summary>
    private static string folder;
    /// <summary>
    /// Set on the first look so the environment is read once; when folder stays null, every later
    /// Tick returns early.
    /// </summary>
    private static bool looked;
    /// <summary>
    /// Real time of the last look; it starts at 0, so the first look comes once 0.25 s of real time
    /// have passed.
    /// </summary>
    private static float lookedAt;

    /// <summary>Where a question typed from the in-game console is written.</summary>
    private static string ReportFile => Path.Combine(Paths.BepInExRootPath, "rail-ask.txt");

    /// <summary>Called from Update: looks in the folder of the server status file for a question.</summary>
    public static void Tick()
    {
        // Polling the disk every frame is avoided; at most four looks a second.
        if (Time.realtimeSinceStartup - lookedAt < Every)
        {
            return;
        }
        lookedAt = Time.realtimeSinceStartup;

        if (!looked)
        {
            // not set on a game, and the game has no server status file either, so a game never asks
            looked = true;
            string status = Environment.GetEnvironmentVariable("BELVODEX_STATUS_FILE");
            // Only the folder of the status file is kept, e.g. /srv/status.json gives /srv, and
            // both question and answer files live there.
            folder = string.IsNullOrEmpty(status) ? null : Path.GetDirectoryName(status);
            RailPlugin.Log.LogInfo(folder == null
                ? "rail ask: BELVODEX_STATUS_FILE is not set, the server takes no rail questions"
                : "rail ask: questions go into " + Path.Combine(folder, QuestionFile));
        }
        if (folder == null)
        {
            return;
        }

        // No file means no question, the common case on almost every tick.
        string asking = Path.Combine(folder, QuestionFile);
        if (!File.Exists(asking))
        {
            return;
        }
        string question = "";
        string answer;
        try
        {
            // The question is deleted before it is answered, so a question whose answer throws is
            // not taken up again every quarter second.
            question = File.ReadAllText(asking).Trim();
            File.Delete(asking);
            answer = Answer(question);
        }
        catch (Exception e)
        {
            // The asker still gets an answer file, holding the message of the failure.
            answer = "the question failed: " + e.Message;
            RailPlugin.Log.LogWarning($"rail ask: {question}: {e}");
        }
        try
        {
            // The answer is written beside the real name and moved into place, so whoever waits
            // for the answer file never reads half of it; the old answer is deleted first because
            // File.Move does not overwrite.
            string part = Path.Combine(folder, "belvodex-answer.txt.part");
            File.WriteAllText(part, answer + "\n");
            string done = Path.Combine(folder, AnswerFile);
            File.Delete(done);
            File.Move(part, done);
            RailPlugin.Log.LogInfo($"rail ask: {question}: {answer.Length} characters back");
        }
        catch (Exception e)
        {
            RailPlugin.Log.LogWarning($"rail ask: the answer to {question} could not be written: {e.Message}");
        }
    }

    /// <summary>The console form of a question, returns the answer and writes it to <see cref="ReportFile"/>.</summary>
    public static string Run(string question)
    {
        // Unlike Tick, this writes straight to the report file, overwriting any earlier answer.
        string answer;
        try
        {
            answer = Answer(question);
            File.WriteAllText(ReportFile, answer + "\n");
            RailPlugin.Log.LogInfo($"rail ask: {question}: {answer.Length} characters written to {ReportFile}");
        }
        catch (Exception e)
        {
            // The error text goes back to the console as the answer instead of throwing out of the
            // command.
            answer = "the question failed: " + e.Message;
            RailPlugin.Log.LogWarning($"rail ask: {question}: {e}");
        }
        return answer;
    }

    /// <summary>
    /// Registers railask; isCheat is false, so it works without cheats.
    /// </summary>
    public static void AddCommands()
    {
        new Terminal.ConsoleCommand("railask",
            "what the trains do and why one stands: railask trains | train | stations | track [radius] | route <station>, also written to BepInEx/rail-ask.txt",
            args =>
            {
                // args.Args[0] is the command itself, the rest is the question
                foreach (string line in Run(string.Join(" ", args.Args.Skip(1))).Split('\n'))
                {
                    // Answers span several lines and each is added to the console on its own; with
                    // no context the answer only reaches the report file.
                    args.Context?.AddString(line);
                }
            }, isCheat: false);
    }

    /// <summary>Answers a question, told apart by its first word; anything unknown gets the help.</summary>
    public static string Answer(string question)
    {
        // Spaces and tabs both split, empty entries are dropped: "  train \t 5 7" gives train, 5,
        // 7.
        List<string> words = question.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // With no world loaded there are no ZDOs to ask about.
        if (words.Count == 0 || ZNet.instance == null || ZDOMan.instance == null)
        {
            return Help;
        }
        // The keyword is matched in any case, "Trains" works like "trains".
        string ask = words[0].ToLowerInvariant();
        // Only the arguments remain, and Where and Number take them from the front in that order.
        words.RemoveAt(0);
        if (ask != "trains" && ask != "stations" && ask != "train" && ask != "track" && ask != "route" && ask != "poles")
        {
            return Help;
        }

        // Rebuilt on every question, so answers follow track placed or removed since the last one.
        Graph.Rebuild();
        if (ask == "trains")
        {
            return Trains();
        }
        if (ask == "stations")
        {
            return Stations();
        }

        // every other question takes a point, a player, or nothing, meaning the player this machine plays
        if (!Where(words, out Vector3 at, out string unknown))
        {
            return unknown;
        }
        switch (ask)
        {
            case "train":
                ZDO train = Nearest(at);
                if (train == null)
                {
                    return "no train is known on " + Machine();
                }
                return string.Join("\n", Describe(train, detail: true));
            case "track":
                // The radius is read after the place: "track 10 20 50" looks 50 m around x 10 z
                // 20; "track 50" matches no player named 50, falls back to the local player and
                // takes 50 as radius.
                return Track(at, Number(words, 100f));
            case "poles":
                return Legs.Around(at, Number(words, 20f));
            default:
                // Whatever words are left, joined by spaces, are the part of a station name.
                return Route(at, string.Join(" ", words));
        }
    }

    /// <summary>Which machine computed the answer.</summary>
    private static string Machine()
    {
        // On the server it is always "the server", even if a player plays there too.
        if (Network.IsServer)
        {
            return "the server";
        }
        Player me = Player.m_localPlayer;
        return me != null ? "the game of " + me.GetPlayerName() : "this game";
    }

    /// <summary>The player or machine behind a uid.</summary>
    public static string Who(long uid)
    {
        // A uid of 0 marks no owner or no driver.
        if (uid == 0)
        {
            return "nobody";
        }
        if (ZNet.instance == null)
        {
            return uid.ToString(CultureInfo.InvariantCulture);
        }
        // The own session id is reported as this machine.
        if (uid == ZDOMan.GetSessionID())
        {
            return Machine();
        }
        // A client knows the uid of the server and names it.
        if (!Network.IsServer && uid == Network.Server)
        {
            return "the server";
        }
        // A connected peer gives the name first, the player list second, by the UserID of its
        // character.
        ZNetPeer online = ZNet.instance.GetPeer(uid);
        if (online != null && !string.IsNullOrEmpty(online.m_playerName))
        {
            return online.m_playerName;
        }
        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
        {
            if (player.m_characterID.UserID == uid)
            {
                return player.m_name;
            }
        }
        return "the machine " + uid.ToString(CultureInfo.InvariantCulture) + ", which is not on";
    }

    /// <summary>What a ZDO is, by what the game calls it: Cart_wagon, rail_straight_L, rail_bent_r8_L...</summary>
    public static string Kind(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        if (zdo == null)
        {
            return "an object this machine does not know";
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        // Without a known prefab, the prefab hash number is shown instead.
        return prefab != null ? prefab.name : zdo.GetPrefab().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Whole metres on every axis and the height the game keeps for the ZDO, enough to place a point on the map.</summary>
    private static string Point(Vector3 p)
        => string.Format(CultureInfo.InvariantCulture, "x {0:0} z {1:0} height {2:0}", p.x, p.z, p.y);

    /// <summary>A point, and the place of the world it falls in.</summary>
    public static string Spot(Vector3 p) => Point(p) + ", " + Text.English(Network.Place(p));

    /// <summary>Who keeps a train loaded and moving with it, by name and by where they stand against the train.</summary>
    public static string Owner(ZDO loco)
    {
        // Only the server knows where every peer stands; a client knows only its own reference
        // point, so any other owner is given by name alone.
        long uid = loco.GetOwner();
        string who = Who(uid);
        Vector3? driver;
        if (Network.IsServer)
        {
            ZNetPeer peer = uid != 0 ? ZNet.instance.GetPeer(uid) : null;
            if (peer == null)
            {
                return who;
            }
            driver = peer.m_refPos;
        }
        else if (uid == ZDOMan.GetSessionID())
        {
            driver = ZNet.instance.GetReferencePosition();
        }
        else
        {
            return who;
        }
        // Compares the train against the area that the owning game keeps loaded around its
        // reference point, height left out for the distance.
        bool loaded = ZNetScene.InActiveArea(loco.GetPosition(), driver.Value);
        return $"{who}, who is {Utils.DistanceXZ(driver.Value, loco.GetPosition()):0} m from the train, the train is {(loaded ? "inside" : "outside")} the area that game keeps loaded";
    }

    /// <summary>Where a route runs out: the end of a line leads no further, or the next line of the route is not on this machine.</summary>
    public static string Break(Line line, int travel, LineId? wanted)
    {
        // A positive travel runs towards the B end of the line, a negative one towards A.
        Vector3 end = travel > 0 ? line.B : line.A;
        int ways = Graph.Next(line, travel > 0).Count;
        // ways is the count of lines the graph joins at that end, on this machine.
        string where = $"at {Point(end)}, where {ways} lines join on {Machine()}";
        if (wanted == null)
        {
            return "the track ends " + where + ", and its route has no line left";
        }
        Line next = Graph.Find(wanted.Value);
        if (next == null)
        {
            return $"the track of its route breaks {where}: the next line of the route, {wanted.Value}, is not known here, its piece is gone or was never sent to this machine";
        }
        // True when the B end of the next line lies nearer; the gap and the way out are both taken
        // at that nearer end, passed as the B flag of Leaving.
        bool atA = (next.B - end).sqrMagnitude < (next.A - end).sqrMagnitude;
        float gap = Vector3.Distance(atA ? next.B : next.A, end);
        // The way on this line against the reversed way out of the next: 0 degrees means the two
        // run straight on, 180 means they turn back.
        float turn = Vector3.Angle(line.Leaving(travel > 0), -next.Leaving(atA));
        return $"the track of its route breaks {where}: the next line of the route, {wanted.Value}, is known here but does not join, its nearer end is {gap.ToString("0.00", CultureInfo.InvariantCulture)} m away and its way on is {turn.ToString("0.0", CultureInfo.InvariantCulture)} degrees off, from {PieceOf(line.piece)} onto {PieceOf(next.piece)}";
    }

    /// <summary>A piece of track, what it is, where it stands and which way it points.</summary>
    private static string PieceOf(ZDOID id)
        => Graph.Placed(id, out string kind, out Vector3 at, out Quaternion rot)
            ? $"{kind} {id} at {Point(at)} turned {rot.eulerAngles.y.ToString("0.00", CultureInfo.InvariantCulture)} degrees"
            : $"the piece {id}, which this machine does not know";

    /// <summary>Why a train stands: somebody drives it, it has no trip, its line or the track of its route is not known here, it has no coal, or something is in its way.</summary>
    public static string Why(ZDO loco)
    {
        // The checks run in order and the first that holds is the answer, so a driven train is
        // reported as driven even without coal.
        long driver = loco.GetLong("bf_driver", 0);
        if (driver != 0)
        {
            return $"{Who(driver)} drives it, the speed lever is at {loco.GetInt("bf_gear", 0)}";
        }
        if (!loco.GetBool("bf_moving", false))
        {
            return "it has no trip";
        }
        if (!Train.Load(loco, out TrackCursor at))
        {
            return "the line it stands on is not known on " + Machine();
        }
        if (loco.GetInt("bf_coal", 0) <= 0)
        {
            return "it has no coal";
        }
        // The direction on the line times the way of the trip: facing A (-1) and backing up (-1)
        // gives +1, towards the B end.
        int travel = at.dir * loco.GetInt("bf_way", 1);
        Line line = at.line;
        // Metres to the end of the current line: length 50, at 20, heading B gives 30; heading A
        // gives 20.
        float left = travel > 0 ? line.Length - at.s : at.s;

        // Walks the saved route: each wanted line must be one of those joined at the current end,
        // else the route breaks there. Left grows by whole lines, so a break after a 40 m second
        // line reads "70 m ahead" from the 30 m above.
        foreach (LineId wanted in Saved.Lines(loco, "bf_route"))
        {
            Step? step = Train.Onto(Graph.Next(line, travel > 0), wanted);
            if (step == null)
            {
                return $"{left:0} m ahead {Break(line, travel, wanted)}";
            }
            line = step.Value.line;
            travel = step.Value.fromA ? +1 : -1;
            left += line.Length;
        }
        // Less than a metre of free track ahead counts as blocked, and spot names what blocks it.
        if (Train.FreeAhead(loco, out ZDOID spot) < 1.0f)
        {
            return $"{Kind(spot)} {spot} stands in its way";
        }
        long owner = loco.GetOwner();
        // The owner moves the train, so another owner may see a cause this machine cannot.
        if (owner != ZDOMan.GetSessionID())
        {
            return $"nothing holds it as {Machine()} sees it: its route is whole here, nothing stands in its way and it has coal. Its owner {Who(owner)} moves it, the cause is in the log of that machine, the line `the train {loco.m_uid} to ... stands`";
        }
        return "nothing holds it on " + Machine() + ", which moves it: its route is whole, nothing stands in its way and it has coal";
    }

    /// <summary>One train, its place, its trip, and, with <paramref name="detail"/>, every line it holds and every line behind it.</summary>
    private static List<string> Describe(ZDO loco, bool detail)
    {
        List<string> lines = new();
        lines.Add($"train {loco.m_uid} at {Spot(loco.GetPosition())}");
        lines.Add("  owner " + Owner(loco));

        IReadOnlyList<ZDOID> wagons = Train.WagonIds(loco);
        lines.Add($"  {wagons.Count} wagons{(wagons.Count > 0 ? ": " + string.Join(", ", wagons.Select(Kind)) : "")}");

        long driver = loco.GetLong("bf_driver", 0);
        float speed = loco.GetFloat("bf_speed", 0f);
        lines.Add($"  coal {loco.GetInt("bf_coal", 0)}, speed {speed.ToString("0.0", CultureInfo.InvariantCulture)}, driver {Who(driver)}, speed lever {loco.GetInt("bf_gear", 0)}, switch lever {loco.GetInt("bf_switch", 0)}, trips taken {loco.GetInt("bf_trips", 0)}");

        IReadOnlyList<LineId> lineOf = Saved.Lines(loco, "bf_line");
        // Only the outcome is kept; the cursor is not needed here.
        if (!Train.Load(loco, out TrackCursor _))
        {
            // With a saved line that will not load, its id is shown; with none saved, the train
            // never had a line.
            lines.Add(lineOf.Count > 0
                ? $"  the line it stands on, {lineOf[0]}, is not known on {Machine()}"
                : "  it never took a line of track");
        }

        IReadOnlyList<LineId> route = Saved.Lines(loco, "bf_route");
        if (loco.GetBool("bf_moving", false))
        {
            // Route lines this machine has not got in its graph, counted to show how much of the
            // trip it can follow.
            int unknown = route.Count(id => Graph.Find(id) == null);
            string notes = unknown > 0 ? $", {unknown} of them not known on {Machine()}" : ", all known here";
            lines.Add($"  trip to {loco.GetString("bf_dest", "")}, {(loco.GetInt("bf_way", 1) < 0 ? "backing up" : "forward")}, {Train.Left(loco):0} m to its stop on this leg, {route.Count} lines ahead{(route.Count > 0 ? notes : "")}, {Train.LaterLegs(loco).Count} more legs");
            // A zero speed while on a trip means the train stands, and Why says what holds it.
            lines.Add(speed != 0 ? "  it moves" : "  it stands: " + Why(loco));
        }
        else
        {
            lines.Add(driver != 0 ? "  no trip, " + Who(driver) + " drives it" : "  no trip");
        }

        // Only the server keeps the waiting notes of trains.
        string waiting = Network.IsServer ? Network.Waiting(loco.m_uid) : null;
        if (waiting != null)
        {
            lines.Add("  " + waiting);
        }

        if (detail)
        {
            if (lineOf.Count > 0)
            {
                lines.Add($"  on the line {lineOf[0]} at {loco.GetFloat("bf_at", 0f).ToString("0.0", CultureInfo.InvariantCulture)} m, facing {(loco.GetInt("bf_dir", 1) > 0 ? "its B end" : "its A end")}");
            }
            lines.Add($"  {Saved.Lines(loco, "bf_trail").Count} lines behind it");
            // At most 40 route lines are listed: with 55, 40 are shown and "and 15 more lines"
            // follows.
            foreach (LineId id in route.Take(Most))
            {
                lines.Add($"  route {id}{(Graph.Find(id) == null ? ", not known here" : "")}");
            }
            if (route.Count > Most)
            {
                lines.Add($"  and {route.Count - Most} more lines");
            }
        }
        return lines;
    }

    private static string Trains()
    {
        // Sorted by uid, user first, then id, so the list keeps the same order between questions.
        List<ZDO> trains = Train.Trains().Where(z => z.IsValid()).OrderBy(z => z.m_uid.UserID).ThenBy(z => z.m_uid.ID).ToList();
        List<string> lines = new()
        {
            $"{trains.Count} trains, {Graph.Lines.Count()} track lines and {Station.All().Count()} stations known on {Machine()}, rail {RailPlugin.Host.Version}"
        };
        foreach (ZDO loco in trains)
        {
            lines.AddRange(Describe(loco, detail: false));
        }
        return string.Join("\n", lines);
    }

    private static string Stations()
    {
        List<string> lines = new();
        // Sorted by name in any case; trains with no name come first, as an empty name sorts
        // before all.
        IEnumerable<ZDO> stations = Station.All().OrderBy(s => s.GetString("bf_name", ""), StringComparer.InvariantCultureIgnoreCase);
        foreach (ZDO station in stations)
        {
            string name = station.GetString("bf_name", "");
            string what = Station.IsSign(station) ? "sign" : "station";
            // A station whose stop has no track gets no point and cannot be a destination.
            string stop = Station.StopPoint(station, out Vector3 point)
                ? "stops trains at " + Point(point)
                : "no track at its stop, no train can be sent there";
            lines.Add((string.IsNullOrEmpty(name) ? "a " + what + " with no name" : name) + $", a {what} at " + Point(station.GetPosition()) + ", " + stop);
        }
        return lines.Count > 0 ? string.Join("\n", lines) : "no station is known on " + Machine();
    }

    /// <summary>Ends of track near a point that lead nowhere, with the nearest other end and why it does not join.</summary>
    private static string Track(Vector3 at, float radius)
    {
        // Copied into a list because it is walked again for each open end.
        List<Line> all = Graph.Lines.ToList();
        List<(float gap, string text)> deadEnds = new();
        int inside = 0;
        foreach (Line line in all)
        {
            // A line counts once as inside, even if both its ends lie in the radius.
            bool counted = false;
            foreach (bool atB in new[] { false, true })
            {
                Vector3 end = atB ? line.B : line.A;
                // The radius is measured flat, height left out.
                if (Utils.DistanceXZ(end, at) > radius)
                {
                    continue;
                }
                if (!counted)
                {
                    counted = true;
                    inside++;
                }
                // An end the graph joins to any line is not a dead end.
                if (Graph.Next(line, atB).Count > 0)
                {
                    continue;
                }
                Vector3 leaving = line.Leaving(atB);
                float gap = float.MaxValue;
                string beside = null;
                float turn = 0;
                // The nearest other end is looked for over all lines, not just those in the
                // radius, and lines of the same piece are skipped.
                foreach (Line other in all)
                {
                    if (other.piece == line.piece)
                    {
                        continue;
                    }
                    foreach (bool oB in new[] { false, true })
                    {
                        // Unlike the radius, this gap is measured in full, height included.
                        float d = ((oB ? other.B : other.A) - end).magnitude;
                        if (d < gap)
                        {
                            gap = d;
                            beside = Kind(other.piece);
                            turn = Vector3.Angle(leaving, -other.Leaving(oB));
                        }
                    }
                }
                // A gap over 3 m is taken as the true end of the track; a gap of at most 0.3 m
                // that still did not join is put down to the turn, e.g. 0.25 m, and a larger gap
                // such as 1.2 m to the distance.
                string why = gap > Suspect
                    ? $"nothing near, a real end of the track"
                    : $"the end of a {beside} is {gap.ToString("0.00", CultureInfo.InvariantCulture)} m away and turned {turn:0} degrees, {(gap <= 0.3f ? "too sharp to join, the limit is 60 degrees" : "too far to join, the limit is 0.3 m")}";
                deadEnds.Add((gap, Point(end) + " of a " + Kind(line.piece) + ": " + why));
            }
        }
        int nearby = deadEnds.Count(o => o.gap <= Suspect);
        List<string> lines = new()
        {
            $"{inside} track lines within {radius:0} m of {Point(at)} on {Machine()}, {deadEnds.Count} ends lead nowhere, {nearby} of them next to another end"
        };
        // Smallest gaps first, so near misses come before the real ends.
        lines.AddRange(deadEnds.OrderBy(o => o.gap).Take(Most).Select(o => o.text));
        if (deadEnds.Count > Most)
        {
            lines.Add($"and {deadEnds.Count - Most} more ends");
        }
        return string.Join("\n", lines);
    }

    /// <summary>The trip the train nearest to the point would get to a station, and what holds the track of it if it has none.</summary>
    private static string Route(Vector3 at, string part)
    {
        // The train is the one nearest the point, flat distance, whatever station is asked for.
        ZDO loco = Nearest(at);
        if (loco == null)
        {
            return "no train is known on " + Machine();
        }
        List<ZDO> named = Station.All().Where(s => !string.IsNullOrEmpty(s.GetString("bf_name", ""))).ToList();
        // A part of the name in any case; an empty part matches no station.
        List<ZDO> chosen = named.Where(s => part.Length > 0 && s.GetString("bf_name", "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // A name equal to the part wins when it is the only one, even if other names hold it too.
        List<ZDO> exact = chosen.Where(s => string.Equals(s.GetString("bf_name", ""), part, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
        {
            chosen = exact; // one station named exactly, "Iron" is not the other one that has Iron in its name
        }
        // With none or several matching, the answer lists every named station so the asker can say
        // more.
        if (chosen.Count != 1)
        {
            return (chosen.Count == 0 ? "no" : "more than 1") + " station has " + (part.Length > 0 ? part : "nothing") + " in the name, the stations are: " + string.Join(", ", named.Select(s => s.GetString("bf_name", "")));
        }
        ZDO station = chosen[0];
        string name = station.GetString("bf_name", "");
        string from = "the train " + loco.m_uid + " at " + Spot(loco.GetPosition());
        // With no trip the reason is guessed in order: the train's own line first, then the
        // station's stop, otherwise no track joins them.
        Trip trip = Network.Plan(loco, station);
        if (trip == null)
        {
            string why = !Train.Load(loco, out _)
                ? "the line the train stands on is not known here"
                : !Station.StopOf(station, out _, out _)
                    ? "the station has no track at its stop"
                    : "no track leads there";
            return "no trip from " + from + " to " + name + " on " + Machine() + ": " + why;
        }
        List<string> lines = new()
        {
            $"{from} to {name}: {trip.length:0} m in {trip.legs.Count} legs, {Network.Cost(trip.length, loco)} coal, the train has {loco.GetInt("bf_coal", 0)}"
        };
        for (int i = 0; i < trip.legs.Count; i++)
        {
            Leg leg = trip.legs[i];
            // A leg stops on its last line, at leg.stop along it; a leg with no lines or an
            // unknown last line gets no stop point.
            Line end = leg.lines.Count > 0 ? Graph.Find(leg.lines[leg.lines.Count - 1]) : null;
            string stop = "";
            if (end != null)
            {
                end.At(leg.stop, out Vector3 point, out _);
                stop = ", it stops at " + Point(point);
            }
            lines.Add($"  leg {i + 1}: {(leg.way < 0 ? "backing up" : "forward")} over {leg.lines.Count} lines{stop}");
        }
        // Each hold on the track of the trip gets its own line; with none, the track is reported
        // free.
        List<string> held = Network.Holders(loco, trip);
        lines.AddRange((held.Count > 0 ? held.Select(h => "  held: " + h) : new[] { "  its track is free" }));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Flat distance to the point; null when no valid train is known.
    /// </summary>
    private static ZDO Nearest(Vector3 at)
        => Train.Trains().Where(z => z.IsValid()).OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)).FirstOrDefault();

    /// <summary>Takes a point, a player by a part of its name, or nothing and the player this machine plays, from the front of the words it takes them out of.</summary>
    private static bool Where(List<string> words, out Vector3 at, out string unknown)
    {
        // Two numbers first are a point, x then z, at height 0: "route 100 -250 Iron" looks at x
        // 100 z -250 and leaves Iron.
        at = default;
        unknown = null;
        if (words.Count >= 2 && Parse(words[0], out float x) && Parse(words[1], out float z))
        {
            words.RemoveRange(0, 2);
            at = new Vector3(x, 0, z);
            return true;
        }
        if (words.Count > 0)
        {
            string name = words[0];
            // The word counts as a player only when exactly one ready peer has it in the name;
            // with none or several it stays for the words after it.
            List<ZNetPeer> matches = ZNet.instance.GetPeers().Where(p => p.IsReady() && !string.IsNullOrEmpty(p.m_playerName) && p.m_playerName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (matches.Count == 1)
            {
                words.RemoveAt(0);
                at = matches[0].m_refPos;
                return true;
            }
        }
        // Falls back to the local player; a server with no player of its own has none and must be
        // told who.
        if (Player.m_localPlayer != null)
        {
            at = Player.m_localPlayer.transform.position;
            return true;
        }
        // The names of ready players are listed to help the asker pick a part that matches one of
        // them.
        string on = string.Join(", ", ZNet.instance.GetPeers().Where(p => p.IsReady() && !string.IsNullOrEmpty(p.m_playerName)).Select(p => p.m_playerName));
        unknown = "say who: a part of the name of 1 player who is on, or a point as x z. On now: " + (on.Length > 0 ? on : "nobody");
        return false;
    }

    /// <summary>
    /// Invariant culture, so 12.5 reads with a point on any locale; Float also takes a sign and an
    /// exponent.
    /// </summary>
    private static bool Parse(string word, out float number) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    /// <summary>A number that says where to look, taken from the front of the words it takes from, or <paramref name="fallback"/>.</summary>
    private static float Number(List<string> words, float fallback)
    {
        // A word that is not a number stays in the list and the fallback is used.
        if (words.Count > 0 && Parse(words[0], out float number))
        {
            words.RemoveAt(0);
            return number;
        }
        return fallback;
    }
}
