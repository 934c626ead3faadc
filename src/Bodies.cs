/*
 * Writes a report of every train's locomotive and wagons to a text file, and builds again any rail
 * object whose saved data sits in a loaded zone but has no scene instance. Report lists the trains
 * nearest the player first and hands each part to Describe. Heal runs at most once a second, only
 * on a non-dedicated machine with a local player. It keeps one timer per missing object in
 * missingSince and builds the object once it has stayed missing for MissingFor seconds over
 * back-to-back passes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
namespace Belvodex;
// What the trains look like to this machine, written to a file, and the rail objects the scene
// did not build, built again.
public static class Bodies
{
    /// <summary>
    /// Seconds a rail object must stay without an instance before Heal builds it again.
    /// </summary>
    const float MissingFor = 3f;
    // The locomotive and its wagons.
    static IEnumerable<ZDOID> Parts(ZDO loco) { yield return loco.m_uid; foreach (var id in Train.WagonIds(loco)) yield return id; }
    public static void Report()
    {
        var log = new StringBuilder();
        var me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        var center = ZNet.instance ? ZNet.instance.GetReferencePosition() : me;
        log.Append($"time {Time.time:0.0}, player at {Point(me)}, reference {Point(center)}, session {ZDOMan.GetSessionID()}, rail in sync {RailPlugin.InSync}\n");
        foreach (var loco in Train.Trains().OrderBy(z => (z.GetPosition() - me).sqrMagnitude))
        {
            log.Append($"train {loco.m_uid}, {Train.WagonIds(loco).Count} wagons\n");
            foreach (var id in Parts(loco))
                log.Append($"  {Describe(id, me, center)}\n");
        }
        // Each call replaces the previous report instead of adding to it.
        File.WriteAllText(ReportFile, log.ToString());
    }
    static string ReportFile => Path.Combine(Paths.BepInExRootPath, "rail-bodies.txt");
    public static string Describe(ZDOID id, Vector3 me, Vector3 center)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null) return $"{id}: no saved data on this machine";
        var where = zdo.GetPosition();
        var zone = ZoneSystem.GetZone(where);
        var view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        var instance = "no object";
        if (view != null)
        {
            var renderers = view.GetComponentsInChildren<Renderer>(true);
            // The renderers are gathered with inactive ones included, so the count is how many of
            // all of them are both enabled and in an active hierarchy.
            var seen = renderers.Count(r => r.enabled && r.gameObject.activeInHierarchy);
            instance = $"object at {Point(view.transform.position)}, {Vector3.Distance(view.transform.position, where):0.0} m from saved, " +
                $"active {view.gameObject.activeInHierarchy}, valid {view.IsValid()}, renderers {seen} of {renderers.Length} on";
        }
        // Any prefab that is neither the locomotive nor the hand cart is labelled a wagon.
        var kind = zdo.GetPrefab() == Train.LocomotiveHash ? "locomotive" : zdo.GetPrefab() == Handcart.Hash ? "hand cart" : "wagon";
        return $"{kind} {id}: owner {zdo.GetOwner()}{(zdo.IsOwner() ? " me" : "")}, in use {zdo.GetInt(ZDOVars.s_inUse)}, " +
            $"saved at {Point(where)}, {Vector3.Distance(where, me):0} m from the player, zone {zone.x},{zone.y} " +
            $"active {ZNetScene.InActiveArea(where, center)} loaded {ZoneSystem.instance.IsZoneLoaded(where)}, " +
            $"created {zdo.Created}, {instance}";
    }
    // Rail objects in a loaded zone that have no instance for a few seconds are built again.
    static readonly Dictionary<ZDOID, float> missingSince = [];
    const float HealEvery = 1f;
    static float nextCheck;
    static HashSet<int> railHashes;
    /// <summary>
    /// Clears the timers and lets the next Heal run at once; railHashes stays as first built.
    /// </summary>
    public static void Reset() { missingSince.Clear(); nextCheck = 0f; }
    public static void Heal()
    {
        if (Time.time < nextCheck || !ZNetScene.instance || !ZNet.instance || ZDOMan.instance == null || ZNet.instance.IsDedicated() || !Player.m_localPlayer) return;
        nextCheck = Time.time + HealEvery;
        // Filled once, on the first pass, from the stable hashes of the rail piece prefab names.
        railHashes ??= [.. Pieces.All.Select(prefab => prefab.name.GetStableHashCode())];
        var me = Player.m_localPlayer.transform.position;
        var center = ZNet.instance.GetReferencePosition();
        near.Clear(); distant.Clear();
        // Fills near and distant with the objects around the reference zone within the synced
        // simulation distance.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), ZNet.instance.GetSyncedSimulationDistance(), near, distant);
        var seen = new HashSet<ZDOID>();
        var built = new Dictionary<string, int>();
        foreach (var zdo in near.Concat(distant))
        {
            if (!railHashes.Contains(zdo.GetPrefab())) continue;
            var where = zdo.GetPosition();
            if (!ZoneSystem.instance.IsZoneLoaded(where) || !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            if (ZNetScene.instance.FindInstance(zdo)) continue;
            seen.Add(zdo.m_uid);
            // The first pass that finds an object missing only starts its timer. With passes a
            // second apart, an object first missed at t=10 is skipped at 11 and 12 and built at
            // 13, when 13-10 reaches MissingFor.
            if (!missingSince.TryGetValue(zdo.m_uid, out var since)) { missingSince[zdo.m_uid] = Time.time; continue; }
            if (Time.time - since < MissingFor) continue;
            // A flag that is still on is cleared, so the scene builds the object again.
            if (zdo.Created)
            {
                RailPlugin.Log.LogWarning(
                    $"rail: an object has no instance for {Time.time - since:0} s with its flag on, it is built again: {Describe(zdo.m_uid, me, center)}");
                zdo.Created = false;
            }
            var rebuilt = ZNetScene.instance.CreateObject(zdo);
            // The timer is dropped even when CreateObject returned null, so a failed build waits
            // the full time again.
            missingSince.Remove(zdo.m_uid);
            var kind = rebuilt != null ? rebuilt.name.Replace("(Clone)", "") : $"{zdo.GetPrefab()} not built";
            built[kind] = built.TryGetValue(kind, out var n) ? n + 1 : 1;
        }
        if (built.Count > 0) RailPlugin.Log.LogInfo(
            $"rail: the scene did not build {built.Values.Sum()} rail objects within {MissingFor:0} s, rail built them: {string.Join(", ", built.Select(pair => $"{pair.Value} {pair.Key}"))}");
        // Timers of objects not found missing on this pass are dropped, so the wait must be
        // unbroken.
        foreach (var id in missingSince.Keys.Where(id => !seen.Contains(id)).ToList()) missingSince.Remove(id);   // zone unloaded or object found
    }
    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark whatever the machine's locale.
    /// </summary>
    static string Point(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "{0:0.0} {1:0.0} {2:0.0}", p.x, p.y, p.z);
    /// <summary>
    /// Shared by every Heal call and cleared at the start of each pass.
    /// </summary>
    static readonly List<ZDO> near = [], distant = [];
}
