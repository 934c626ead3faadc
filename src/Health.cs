using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.Profiling;

namespace Belvodex;

/// <summary>
///     Writes <c>BepInEx/rail-health.log</c> every minute: the frame rate, the memory, the objects of the world and the time each part of the rail work took.
///     Also logs long frames, the rides of the player on a train, the machine and the patched methods shared with other mods.
///     OFF, the default <see cref="Settings.HealthLines"/>, nothing here is recorded and the file is removed.
/// </summary>
public static class Health
{
    /// <summary>The file the lines go in.</summary>
    public const string FileName = "rail-health.log";

    /// <summary>
    ///     Set per run in the app domain, not in any static, so the file does not roll over when the assembly is loaded again.
    /// </summary>
    private const string RotatedKey = "belvodex.health.rotated";
    private const string RunMark = "=== ";
    /// <summary>The runs kept when the game starts, the new run included.</summary>
    private const int KeepRuns = 3;
    /// <summary>The most characters a run writes into the file, 160 KB.</summary>
    private const int MaxRunChars = 160 * 1024;

    /// <summary>How often a measuring window closes, sixty seconds.</summary>
    private const float Every = 60f;
    /// <summary>A frame longer than this is counted as slow.</summary>
    private const float SlowFrame = 0.1f;
    /// <summary>A frame longer than this is a hitch.</summary>
    private const float HitchFrame = 0.25f;
    /// <summary>Hitches closer together than this are counted, not logged.</summary>
    private const float HitchGap = 10f;
    /// <summary>No hitch is logged this long after the player entered the world.</summary>
    private const float Settle = 10f;
    /// <summary>The least a ride must cover before it is named in a line.</summary>
    private const float RideFrom = 20f;
    /// <summary>The ride ends after this long off every train.</summary>
    private const float RideGap = 3f;
    /// <summary>A step faster than this, in metres a second, is a jump of the player, not a move.</summary>
    private const float Jump = 50f;

    /// <summary>The parts of the rail work that are timed, in the order of <see cref="PartNames"/>.</summary>
    public enum Part
    {
        Graph,
        Flatbed,
        Map,
        Server,
        Bodies,
        Trains,
        Follow,
        Support
    }
    private static readonly string[] PartNames = { "graph", "flatbed", "map", "server", "bodies", "trains", "follow", "support" };
    private static readonly long[] partTicks = new long[PartNames.Length];
    private static readonly long[] partLongest = new long[PartNames.Length];
    private static readonly int[] partCalls = new int[PartNames.Length];

    private static GameObject runner;
    /// <summary>
    ///     The file all of <see cref="Settings.HealthLines" /> go into, null while the lines stay in the log alone.
    /// </summary>
    private static string path;
    private static bool machineWritten;
    /// <summary>Characters written into this run so far.</summary>
    private static int runChars;
    /// <summary>The run has reached <see cref="MaxRunChars"/>.</summary>
    private static bool full;
    /// <summary>The patched methods shared with other mods have been written.</summary>
    private static bool sharedTold;
    private static float windowStart;
    private static int frames;
    private static float worst;
    private static int slow;

    /// <summary>Hitches before this moment are counted, not logged.</summary>
    private static float nextHitch;
    /// <summary>Hitches of this window that were not logged.</summary>
    private static int hitchesLeftOut;
    private static int gcAtStart;
    private static float moved;
    /// <summary>Where the player was a frame before.</summary>
    private static Vector3 lastPlace;
    private static bool hasPlace;
    /// <summary>When the player entered the world, -1 off it.</summary>
    private static float enteredAt = -1f;
    private static long lastAllocated;
    private static int lastGc;
    private static Ride ride;

    /// <summary>What the kernel counts of the game, <see href="https://learn.microsoft.com/en-us/windows/win32/api/psapi/ns-psapi-process_memory_counters"/>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryCounters
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
    }

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
    private static extern bool GetProcessMemoryInfo(IntPtr process, out MemoryCounters counters, uint size);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>
    ///     A journey, the player riding one train.
    /// </summary>
    private class Ride
    {
        public float start;
        public Vector3 from;
        public Vector3 to;
        /// <summary>What the player rides on when it began, <see cref="OnTrain"/>.</summary>
        public string vehicle;
        public float distance;
        public float worst;
        public int hitches;
        public long most;
        public bool told;
        public float offSince = -1f;
        /// <summary>The loco of the train at the start, None where the train cannot be read.</summary>
        public ZDOID loco = ZDOID.None;
    }

    /// <summary>The object that calls <see cref="Frame"/> every frame.</summary>
    private class Runner : MonoBehaviour
    {
        private void Update() => Frame();
    }

    /// <summary>Called from Awake, after the settings.</summary>
    public static void Load()
    {
        path = Path.Combine(Paths.BepInExRootPath, FileName);
        /* With the lines off the file of an earlier run is removed. A file that cannot be removed stays. */
        if (!Settings.HealthLines)
        {
            try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { RailPlugin.Log.LogWarning("rail health: " + FileName + " was not deleted: " + e.Message); }
            path = null;
            return;
        }
        Rotate();
        Window();
        try
        {
            Write(Machine(true));
            machineWritten = true;
        }
        catch (InvalidOperationException) { }

        runner = new GameObject("bf_rail_health");
        UnityEngine.Object.DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();
    }

    /// <summary>Called from OnDestroy.</summary>
    public static void Unload()
    {
        if (runner != null)
        {
            UnityEngine.Object.Destroy(runner);
            runner = null;
        }
    }

    public static long Begin() => Stopwatch.GetTimestamp();

    /// <summary>Credits a part of the work with the ticks it took, Stopwatch.Frequency a second.</summary>
    public static void End(Part part, long begun)
    {
        long took = Stopwatch.GetTimestamp() - begun;
        int i = (int)part;
        // The three arrays are indexed by the enum value, so Part and PartNames must keep the same
        // order and length.
        partTicks[i] += took;
        partCalls[i]++;
        if (took > partLongest[i]) partLongest[i] = took;
    }

    private static void Frame()
    {
        if (!Settings.HealthLines) return;
        // The machine line waits for the start screen or the network to exist; until then the
        // graphics settings can throw and Load skips it.
        if (!machineWritten && (FejdStartup.instance != null || ZNet.instance != null))
        {
            // Set before writing, so a failing write is not tried again every frame.
            machineWritten = true;
            try { Write(Machine(true)); }
            catch (InvalidOperationException e) { Write(Machine(false) + ", no graphics settings: " + e.Message); }
        }

        float dt = Time.unscaledDeltaTime;
        float now = Time.unscaledTime;
        long allocated = Profiler.GetTotalAllocatedMemoryLong();
        int gc = GC.CollectionCount(0);
        Player player = Player.m_localPlayer;

        /* Off the world, or on a client without a player, nothing is measured and everything starts again once the world is entered */
        if (ZNet.instance == null || (!ZNet.instance.IsDedicated() && player == null))
        {
            if (ride != null && ride.told) Write("rail ride: ended as the world closed, " + Ridden(ride));
            ride = null;
            hasPlace = false;
            enteredAt = -1f;
            // Leaving the world opens a fresh window, so the next minute line starts counting from
            // the moment the world is entered again.
            Window();
            Net.Reset();
            // Kept current off the world too, so the first hitch after entering compares against
            // the last frame, not a stale value.
            lastAllocated = allocated;
            lastGc = gc;
            return;
        }
        if (enteredAt < 0f)
        {
            enteredAt = now;
            // Entering the world opens a new window, so the frames spent loading are not averaged
            // into the first minute.
            Window();
        }
        if (!sharedTold)
        {
            // The shared patches are written once per load, the first time a world is entered,
            // when the other mods have patched too.
            sharedTold = true;
            Write(Shared());
        }

        Net.Tick();

        frames++;
        worst = Mathf.Max(worst, dt);
        if (dt > SlowFrame) slow++;
        /* A step faster than Jump is a jump of the player, not counted as moved and not as a ride. */
        Vector3 place = player != null ? player.transform.position : Vector3.zero;
        float step = 0f;
        bool jump = false;
        if (player != null)
        {
            float d = new Vector2(place.x - lastPlace.x, place.z - lastPlace.z).magnitude;
            // The limit scales with the frame, with 20 ms at the least: at 50 m/s a 10 ms frame
            // allows 1 m, a 0.1 s frame 5 m.
            jump = hasPlace && d > Jump * Mathf.Max(dt, 0.02f);
            step = hasPlace && !jump ? d : 0f;
            moved += step;
            // The place is kept even on a jump, so the next step is measured from where the player
            // landed.
            lastPlace = place;
            hasPlace = true;
        }
        // A jump frame skips the ride, so a teleport neither adds distance nor ends or starts a
        // ride.
        if (!jump) Rides(player, place, step, dt, allocated);

        /* A long frame is logged with what was allocated in it and a frame before, and the GC runs in it. */
        if (dt > HitchFrame && now - enteredAt > Settle) Hitch(player, place, step, dt, allocated, gc);

        // Set after Hitch, which needs the values of the frame before.
        lastAllocated = allocated;
        lastGc = gc;

        // The window closes on the first frame at or past sixty seconds, so a line covers a little
        // more than a minute.
        if (now - windowStart >= Every)
        {
            Write(Line(player));
            Window();
        }
    }

    /// <summary>Opens a new measuring window.</summary>
    private static void Window()
    {
        windowStart = Time.unscaledTime;
        frames = 0;
        worst = 0f;
        slow = 0;
        hitchesLeftOut = 0;
        moved = 0f;
        gcAtStart = GC.CollectionCount(0);
        Array.Clear(partTicks, 0, partTicks.Length);
        Array.Clear(partLongest, 0, partLongest.Length);
        Array.Clear(partCalls, 0, partCalls.Length);
        Follow.Window();
        Net.Window();
    }

    private static string Line(Player player)
    {
        // Kept above zero so the rates below never divide by zero.
        float seconds = Mathf.Max(Time.unscaledTime - windowStart, 0.001f);
        StringBuilder sb = new("rail health: ");
        sb.Append($"memory {Used()}, {Mb(Profiler.GetTotalAllocatedMemoryLong())} MB by Unity of {Mb(Profiler.GetTotalReservedMemoryLong())} MB it holds, {Mb(Profiler.GetMonoUsedSizeLong())} MB of scripts, {GC.CollectionCount(0) - gcAtStart} GC runs. ");
        sb.Append($"{frames / seconds:0} fps, worst frame {worst * 1000f:0} ms, {slow} frames over {SlowFrame * 1000f:0} ms");
        if (hitchesLeftOut > 0) sb.Append($", {hitchesLeftOut} more hitches over {HitchFrame * 1000f:0} ms not logged");
        sb.Append(". ");
        if (player != null) sb.Append($"Player at {Point(player.transform.position)}, moved {moved:0} m in {seconds:0} s{(ride != null ? ", on " + ride.vehicle : "")}. ");
        int zdos = ZDOMan.instance != null ? ZDOMan.instance.m_objectsByID.Count : 0;
        int built = ZNetScene.instance != null ? ZNetScene.instance.m_instances.Count : 0;
        int zones = ZoneSystem.instance != null ? ZoneSystem.instance.m_zones.Count : 0;
        sb.Append($"Objects {zdos} known, {built} built, {zones} zones. ");
        if (!Follow.Minute.Empty) sb.Append("Trains of other machines: " + Follow.Minute.Text() + ". ");
        sb.Append(Net.Text());
        // The sum covers only this window, since Window clears the arrays.
        sb.Append($"Rail took {Ms(partTicks.Sum()):0.0} ms in {seconds:0} s");
        for (int i = 0; i < PartNames.Length; i++)
        {
            if (partCalls[i] == 0) continue;
            sb.Append($", {PartNames[i]} {Ms(partTicks[i]):0.0} ms in {partCalls[i]} calls, the longest {Ms(partLongest[i]):0.0} ms");
        }
        return sb.ToString();
    }

    /// <summary>A long frame, what was allocated in it and a frame before, and the GC runs in it.</summary>
    private static void Hitch(Player player, Vector3 place, float step, float dt, long allocated, int gc)
    {
        /* At most one line every HitchGap seconds, the hitches between are counted for the minute. */
        if (Time.unscaledTime < nextHitch)
        {
            hitchesLeftOut++;
            return;
        }
        // The gap runs from the logged hitch; the ones within ten seconds after it are only
        // counted.
        nextHitch = Time.unscaledTime + HitchGap;
        // The speed is the step of this frame over its length; a jump frame gives 0 m/s, as Frame
        // passes a zero step.
        string at = player != null ? $" at {Point(place)}, {step / dt:0.0} m/s{(ride != null ? ", on " + ride.vehicle : "")}" : "";
        Write($"rail hitch: a frame of {dt * 1000f:0} ms{at}, {Mb(allocated)} MB by Unity, {Mb(lastAllocated)} MB a frame before, {gc - lastGc} GC runs in it");
    }

    /// <summary>Follows the player riding a train, a ride is logged once it covers <see cref="RideFrom"/> and ends <see cref="RideGap"/> off the train.</summary>
    private static void Rides(Player player, Vector3 place, float step, float dt, long allocated)
    {
        Transform body = null;
        string vehicle = player != null ? OnTrain(player, out body) : null;
        float now = Time.unscaledTime;
        if (vehicle != null)
        {
            if (ride == null)
            {
                /* The loco of the train the body belongs to, if it can be read. */
                ZDO loco = Carry.TrainOf(body);
                // The loco stays None when the body belongs to no readable train; Mover then says
                // nothing of who moved it.
                ride = new Ride { start = now, from = place, vehicle = vehicle, loco = loco != null ? loco.m_uid : ZDOID.None };
                Follow.StartRide(ride.loco);
            }
            // Back on any train cancels the off time, so a stop shorter than RideGap keeps one
            // ride.
            ride.offSince = -1f;
            ride.to = place;
            // Distance counts from the first frame on the train; the start line is written only
            // once it passes RideFrom.
            ride.distance += step;
            ride.worst = Mathf.Max(ride.worst, dt);
            ride.most = Math.Max(ride.most, allocated);
            if (dt > HitchFrame) ride.hitches++;
            if (!ride.told && ride.distance >= RideFrom)
            {
                ride.told = true;
                Write($"rail ride: started at {Point(ride.from)} on {ride.vehicle}, {Used()}, {Mb(allocated)} MB by Unity");
            }
        }
        else if (ride != null)
        {
            // The first frame off only marks the time; the ride ends RideGap later, so Ridden's
            // length stops at the moment the player stepped off.
            if (ride.offSince < 0f) ride.offSince = now;
            else if (now - ride.offSince >= RideGap)
            {
                // A ride never named at its start is dropped silently at its end too.
                if (ride.told) Write("rail ride: ended at " + Point(ride.to) + ", " + Ridden(ride) + Mover(ride));
                ride = null;
            }
        }
    }

    /// <summary>What the player rides: a flatbed deck, a seat on one, or a rail body named with its object; null off a train or while teleporting.</summary>
    private static string OnTrain(Player player, out Transform body)
    {
        body = null;
        if (player.IsTeleporting()) return null;
        body = Carry.Body;
        Transform seat = player.IsAttached() ? player.m_attachPoint : null;
        // A seat on a rail body or a deck wins over the carried body.
        if (seat != null && (seat.GetComponentInParent<RailBody>() != null || seat.GetComponentInParent<FlatbedDeck>() != null)) body = seat;
        if (body == null) return null;
        if (body.GetComponentInParent<FlatbedDeck>() != null) return seat != null ? "a seat on bf_deck" : "bf_deck";
        ZNetView view = body.GetComponentInParent<ZNetView>();
        if (view == null || !view.IsValid()) return body.name;
        // The name loses its clone suffix and gains the object id, so two trains of the same kind
        // are told apart.
        return $"{view.gameObject.name.Replace("(Clone)", "")} {view.GetZDO().m_uid}";
    }

    /// <summary>Who moved the loco of the ride, and what its data was seen doing. Empty where the loco is not known.</summary>
    private static string Mover(Ride r)
    {
        // The loco is read again at the end; if it is gone from the world nothing is added.
        ZDO zdo = r.loco.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(r.loco);
        if (zdo == null) return "";
        if (!Follow.Ride.Empty) return $", {RailAsk.Who(zdo.GetOwner())} moved the train and its data came with {Follow.Ride.Text()}";
        return zdo.IsOwner() ? ", this game moved the train" : $", {RailAsk.Who(zdo.GetOwner())} moved the train";
    }

    private static string Ridden(Ride r)
    {
        // An ended ride is timed to when the player stepped off, one still going to now; at least
        // a millisecond avoids dividing by zero.
        float seconds = Mathf.Max((r.offSince >= 0f ? r.offSince : Time.unscaledTime) - r.start, 0.001f);
        return $"{r.distance:0} m in {seconds:0} s, {r.distance / seconds:0.0} m/s, the most {Mb(r.most)} MB by Unity, now {Used()}, worst frame {r.worst * 1000f:0} ms, {r.hitches} frames over {HitchFrame * 1000f:0} ms";
    }

    /// <summary>The memory the game uses, as the system counts its working set.</summary>
    private static string Used()
    {
        long working = Working();
        return working >= 0 ? $"{Mb(working)} MB in use by the game" : "the memory of the game unknown";
    }

    /// <summary>The working set of the game in bytes, <see href="https://learn.microsoft.com/en-us/windows/win32/api/psapi/nf-psapi-getprocessmemoryinfo"/> on Windows, VmRSS on Linux, -1 where it cannot be read.</summary>
    private static long Working()
    {
        try
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer)
            {
                // The kernel call needs cb set to the struct size, so the field order and types
                // must match the kernel layout.
                MemoryCounters counters = new() { cb = (uint)Marshal.SizeOf<MemoryCounters>() };
                return GetProcessMemoryInfo(GetCurrentProcess(), out counters, counters.cb) ? (long)counters.WorkingSetSize.ToUInt64() : -1;
            }
            if (Application.platform is RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxServer)
            {
                string line = File.ReadLines("/proc/self/status").FirstOrDefault(l => l.StartsWith("VmRSS:", StringComparison.Ordinal));
                // VmRSS is given in kB, as in "VmRSS:   123456 kB", so the first number times 1024
                // gives bytes.
                return line != null && long.TryParse(line[6..].Trim().Split(' ')[0], out long kb) ? kb * 1024 : -1;
            }
            using Process process = Process.GetCurrentProcess();
            return process.WorkingSet64 > 0 ? process.WorkingSet64 : -1;
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException or Win32Exception)
        {
            return -1;
        }
    }

    /// <summary>
    ///     On the first load of a game run the file keeps its newest two runs and a new run opens, which <see cref="Write" /> keeps filling.
    ///     The mark lives in the app domain, <see href="https://learn.microsoft.com/en-us/dotnet/api/system.appdomain.setdata" />.
    /// </summary>
    private static void Rotate()
    {
        // The app domain outlives a reload of the assembly, so only the first load in a game run
        // rotates the file.
        bool first = AppDomain.CurrentDomain.GetData(RotatedKey) == null;
        AppDomain.CurrentDomain.SetData(RotatedKey, true);
        try
        {
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            if (first)
            {
                List<string> runs = Runs(text);
                // The newest two runs are kept and a new mark is added: with five runs in the
                // file, the last two stay and the new one makes three.
                text = string.Concat(runs.Skip(Math.Max(0, runs.Count - (KeepRuns - 1)))) + $"{RunMark}a run of the game from {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n";
                File.WriteAllText(path, text);
            }
            // On a reload the count resumes from the last mark, so the cap of 160 KB holds for the
            // whole run, not per load.
            int begun = text.LastIndexOf(RunMark, StringComparison.Ordinal);
            runChars = begun < 0 ? 0 : text.Length - begun;
            full = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { RailPlugin.Log.LogWarning($"rail health: {path} cannot be written, the lines go only into the log: {e.Message}"); path = null; }
    }

    /// <summary>
    ///     The runs in a text, a run opens on a line beginning with <see cref="RunMark" />.
    /// </summary>
    private static List<string> Runs(string text)
    {
        List<int> startsAt = new();
        // Each pass moves to the start of the next line; text before the first mark falls out of
        // every run.
        for (int line = 0; line < text.Length; line = text.IndexOf('\n', line) + 1)
        {
            if (string.CompareOrdinal(text, line, RunMark, 0, RunMark.Length) == 0) startsAt.Add(line);
            // The last line has no newline, so the loop stops instead of wrapping back to the
            // start.
            if (text.IndexOf('\n', line) < 0) break;
        }
        List<string> runs = new();
        for (int i = 0; i < startsAt.Count; i++) runs.Add(text[startsAt[i]..(i + 1 < startsAt.Count ? startsAt[i + 1] : text.Length)]);
        return runs;
    }

    /// <summary>Writes a line into the log and, while the run has room, into the file. Off, no line is written.</summary>
    public static void Write(string line)
    {
        if (!Settings.HealthLines) return;
        RailPlugin.Log.LogInfo(line);
        // The log gets every line even when the file is full or cannot be written.
        if (path == null || full) return;
        string stamped = $"{DateTime.Now:HH:mm:ss} [{RailPlugin.Version}] {line}\n";
        // The line that would overflow is swapped for one closing note, which may pass the cap by
        // its own length.
        if (runChars + stamped.Length > MaxRunChars)
        {
            full = true;
            stamped = $"{DateTime.Now:HH:mm:ss} rail health: this run reached {MaxRunChars / 1024} KB, the file takes no more of it, the log still does\n";
        }
        try { File.AppendAllText(path, stamped); runChars += stamped.Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { path = null; RailPlugin.Log.LogWarning("rail health: writing the file failed, the lines go only into the log: " + e.Message); }
    }

    /// <summary>
    ///     The methods this mod patches that other mods patch too, with their owners and the kinds of their patches.
    /// </summary>
    private static string Shared()
    {
        string me = RailPlugin.Host.Harmony.Id;
        List<string> shared = new();
        foreach (MethodBase original in Harmony.GetAllPatchedMethods())
        {
            Patches patches = Harmony.GetPatchInfo(original);
            // Only methods this mod patches are listed; owner ids are compared with this mod's
            // Harmony id.
            if (patches == null || !patches.Owners.Contains(me)) continue;
            /* every other owner with the kinds of its patches */
            List<string> owners = Kinds(patches).Where(p => p.owner != me).GroupBy(p => p.owner).Select(g => g.Key + " " + string.Join(" and ", g.Select(p => p.kind).Distinct())).ToList();
            if (owners.Count > 0) shared.Add(original.DeclaringType?.Name + "." + original.Name + " with " + string.Join(", ", owners));
        }
        return shared.Count > 0 ? $"rail shares {shared.Count} patched methods with other mods: {string.Join(", ", shared)}" : "rail shares no patched method with another mod";
    }

    private static IEnumerable<(string owner, string kind)> Kinds(Patches patches) => patches.Prefixes.Select(p => (p.owner, "prefix"))
        .Concat(patches.Postfixes.Select(p => (p.owner, "postfix")))
        .Concat(patches.Transpilers.Select(p => (p.owner, "transpiler")))
        .Concat(patches.Finalizers.Select(p => (p.owner, "finalizer")));

    /// <summary>The machine, the graphics device and, on a client with settings, the game's own graphics settings.</summary>
    private static string Machine(bool withSettings)
    {
        string version = Version.GetVersionString(false);
        string basic = $"rail machine: {SystemInfo.operatingSystem}, {SystemInfo.systemMemorySize} MB RAM, {SystemInfo.processorType} with {SystemInfo.processorCount} threads, {SystemInfo.graphicsDeviceName} with {SystemInfo.graphicsMemorySize} MB, Valheim {version}";
        /* No graphics settings in batch mode */
        return Application.isBatchMode || !withSettings
            ? basic
            : $"{basic}, screen {Screen.width} x {Screen.height}, {string.Join(", ", new[] { "GraphicsQualityMode", "LodBias", "SimulationDistance", "ClutterQuality", "ShadowQuality", "Lights", "PointLights", "PointLightShadows", "FPSLimit" }.Select(key => $"{key} {PlatformPrefs.GetInt(key, -1)}"))}, RenderScale {PlatformPrefs.GetFloat("RenderScale", -1):0.##}";
    }

    /// <summary>
    /// Whole megabytes, truncated: 1.9 MB shows as 1.
    /// </summary>
    private static long Mb(long bytes) => bytes / (1024 * 1024);

    /// <summary>Stopwatch ticks as milliseconds.</summary>
    private static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    private static string Point(Vector3 p) => $"{p.x:0}, {p.z:0}";
}
