using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

// The Wagon portal piece: a portal carried on a wagon, whose looks are copied
// from the hammer's portal_wood.
//
//   - with a tag typed onto it, the server pairs it with a portal of the same
//     tag (ServerPair);
//   - stepping through asks the server first, which refuses while the train
//     under the portal is moving (OnAsk, OnGo);
//   - wagons that stand still are listed to every client as portals, so
//     vanilla portals can be connected to them (ServerOpen, Listed).
public class RailPortal : MonoBehaviour
{
    private const ZDOExtraData.ConnectionType Link = ZDOExtraData.ConnectionType.Portal;

    private const float GlowRange = 5f;
    private const float PairEvery = 3f;   // how often the server pairs waiting portals
    private const float AskEvery = 2f;    // how often a client may ask to travel
    private const float OpenEvery = 10f;  // the least time between two open-lists of standing wagons

    // how far a vanilla portal puts a player from its exit point
    private const float ExitOffset = 1.4142f;

    private static float nextPair;
    private static float nextAsk;
    private static float nextOpen;

    // set while this script teleports the player itself
    private static bool passing;

    public GameObject? m_glow;
    private TeleportWorld? m_world;
    private ZNetView? m_nview;
    private float m_nextLook;

    // The standing wagons, the number of checks each has stood still for,
    // and the spots they were listed at; nothing survives a local game.
    public static void Reset()
    {
        open = new HashSet<ZDOID>();
        stood = new Dictionary<ZDOID, int>();
        shown.Clear();
        nextOpen = 0f;
    }

    private static HashSet<ZDOID> open = new();
    private static Dictionary<ZDOID, int> stood = new();
    private static readonly Dictionary<ZDOID, List<Vector3>> shown = new();

    // Inside the pillars, where the portal is set on the wagon.
    public static readonly Vector3 At = new Vector3(-0.62f, 1.3f, 0f);

    // where arriving at a wagon portal lands, relative to the wagon
    private static readonly Vector3 Landing = new Vector3(0.6f, 1.45f, 0f);

    public static readonly int Hash = "bf_wagon_portal".GetStableHashCode();

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
    private static class SetTag
    {
        // the tag of a wagon portal is written by the owner of its ZDO
        private static bool Prefix(TeleportWorld __instance, string text)
        {
            // Only wagon portals are taken over; every other portal keeps the vanilla SetText. The
            // tag goes to the owner of the ZDO, so the write happens once, there, and a null text
            // is sent as an empty tag.
            if (!IsWagon(__instance, out ZDO? zdo)) return true;
            Network.ToOwner(zdo!.m_uid, "bf_portal_tag", zdo.m_uid, text ?? "", 0);
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
    private static class StepIn
    {
        // A wagon portal, or a portal riding a flatbed: the local player is
        // told when portal wagons are off or the train is moving.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
        {
            bool wagon = IsWagon(__instance.m_teleportWorld, out ZDO? zdo);
            // Anything that is neither a wagon portal nor a portal on a flatbed is left to vanilla
            // untouched.
            if (!wagon && !Riding(zdo)) return true;
            Player? player = colliderIn.GetComponent<Player>();
            // For a player who is not local, a wagon portal swallows the trigger, while a flatbed
            // portal still lets vanilla handle it.
            if (player == null || player != Player.m_localPlayer) return !wagon;
            if (wagon && !On)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }
            // For a flatbed portal, Moving looks at the train under the flatbed carrying it, not
            // at the portal itself.
            if (Moving(zdo!))
            {
                player.Message(MessageHud.MessageType.Center, Text.Get("msg_moving"));
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class ToWagon
    {
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            // With no ZNetView or ZDO, or for anyone but the local player, this falls back to the
            // vanilla teleport.
            ZDO? own = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
            if (own is null || player != Player.m_localPlayer) return true;

            if (own.GetPrefab() == Hash)
            {
                // A wagon portal is always handled here, never by the vanilla teleport, even when
                // it has no RailPortal script.
                __instance.GetComponent<RailPortal>()?.Enter(player);
                return false;
            }

            // A portal riding a flatbed refuses while its train moves; a
            // portal leading to a wagon, or to a portal on a flatbed, asks
            // the server where to go.
            if (Riding(own) && Moving(own)) { player.Message(MessageHud.MessageType.Center, Text.Get("msg_moving")); return false; }
            ZDOID far = own.GetConnectionZDOID(Link);
            ZDO other = far.IsNone() ? null! : ZDOMan.instance.GetZDO(far);
            // A connection whose ZDO is not loaded here gives null; Riding(null) is false, so
            // vanilla then goes ahead.
            if (other is not null && other.GetPrefab() == Hash || Riding(other))
            {
                // The far end's position on this client may be stale, so the server answers with
                // where it stands now.
                if (Allowed(player, __instance.m_allowAllItems)) Ask(far);
                return false;
            }
            return true;
        }
    }

    private static bool IsWagon(TeleportWorld world, out ZDO? zdo)
    {
        // Null when the view is missing or not valid, so callers see it as no wagon.
        zdo = world != null && world.m_nview != null && world.m_nview.IsValid() ? world.m_nview.GetZDO() : null;
        return zdo is not null && zdo.GetPrefab() == Hash;
    }

    // whether portal wagons are allowed at all in this world
    public static bool On => Settings.PortalWagon && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);

    // the vanilla portal checks: portals off, a boss fight going on, items
    // that may not go through
    private static bool Allowed(Player player, bool allItems)
    {
        if (!On)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return false;
        }
        // Like vanilla, a boss fight blocks portals only while the NoBossPortals key is set.
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals)
            && (RandEventSystem.instance.GetBossEvent() != null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float bosses) && bosses > 0f))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
            return false;
        }
        if (!player.IsTeleportable(allItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        return true;
    }

    // whether a portal sits on a flatbed's deck
    public static bool Riding(ZDO? zdo) =>
        zdo is not null && zdo.GetLong("bf_deck", 0) != 0L && Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());

    // whether the train under it is going anywhere right now
    private static bool Moving(ZDO portal)
    {
        ZDO? body = Body(portal);
        ZDO? train = body is not null ? Train.Pulling(body.m_uid) : null;
        // 0.01 m/s is the threshold for moving, in either direction; a portal with no train
        // pulling it counts as standing.
        return train is not null && Mathf.Abs(train.GetFloat("bf_speed", 0f)) > 0.01f;
    }

    // The wagon under a portal: the flatbed carrying it, or the wagon portal itself.
    private static ZDO? Body(ZDO portal) => portal.GetPrefab() != Hash ? Flatbed.Carrier(portal) : portal;

    // Ask the server to travel to a portal, at most once every AskEvery seconds.
    private static void Ask(ZDOID portal)
    {
        // nextAsk is static, so this limit covers every portal together, not each one on its own.
        if (Time.time < nextAsk) return;
        nextAsk = Time.time + AskEvery;
        ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_portal_ask", portal);
    }

    // Stepping into the wagon portal: to its paired portal, directly when
    // that stands still, through the server when it is a wagon or rides a
    // flatbed.
    public void Enter(Player player)
    {
        if (m_nview == null || !m_nview.IsValid() || player.IsTeleporting()) return;
        ZDO own = m_nview.GetZDO();
        ZDOID far = own.GetConnectionZDOID(Link);
        if (far.IsNone()) return;
        ZDO? other = ZDOMan.instance.GetZDO(far);
        // The far ZDO is not loaded here: it is requested, and the player has to step in again
        // once it arrives.
        if (other is null)
        {
            ZDOMan.instance.RequestZDO(far);
            return;
        }
        if (!Allowed(player, false)) return;
        if (Moving(own))
        {
            player.Message(MessageHud.MessageType.Center, Text.Get("msg_moving"));
            return;
        }
        if (other.GetPrefab() == Hash || Riding(other))
        {
            Ask(far);
            return;
        }
        Quaternion rotation = other.GetRotation();
        // Lands 1 m in front of the far portal and 1 m above it.
        Vector3 point = other.GetPosition() + rotation * Vector3.forward + Vector3.up;
        if (Pass(player, point, rotation)) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }

    private static bool Pass(Player player, Vector3 point, Quaternion rotation)
    {
        // passing keeps OntoDeck from turning this teleport into another server request; finally
        // clears it even when TeleportTo throws.
        passing = true;
        try { return player.TeleportTo(point, rotation, true); }
        finally { passing = false; }
    }

    // The server decides whether a player may go to a wagon or a portal on
    // a flatbed, and where it stands now.
    public static void OnAsk(long sender, ZDOID id)
    {
        if (!Network.IsServer) return;
        ZDO? zdo = ZDOMan.instance.GetZDO(id);
        bool wagon = zdo is not null && zdo.GetPrefab() == Hash;
        bool deck = !wagon && Riding(zdo);
        // For a wagon, Body is the wagon itself; for a deck portal it is the flatbed carrying it,
        // and null when none is found.
        ZDO? body = wagon || deck ? Body(zdo!) : null;
        ZDO? train = body is not null ? Train.Pulling(body.m_uid) : null;
        float speed = train is not null ? train.GetFloat("bf_speed", 0f) : 0f;
        // The first failing check gives the refusal; null means the player may go.
        string? refusal = wagon && !On ? "portal wagons are off"
            : !wagon && !deck ? "the server has no such wagon or portal on a flatbed"
            : body is null ? "the server has no flatbed under it"
            : Mathf.Abs(speed) > 0.01f ? $"its train {train!.m_uid} has a speed of {speed:0.00} m/s, owner {train.GetOwner()}"
            : null;
        bool ok = refusal is null;
        (Vector3, Quaternion) place = !ok ? (Vector3.zero, Quaternion.identity)
            : wagon ? (zdo!.GetPosition(), zdo.GetRotation())
            : Flatbed.Place(zdo!, body!.GetPosition(), body.GetRotation());
        string what = deck ? $"the portal {id} on the flatbed {body?.m_uid}" : $"the wagon {id}";
        RailPlugin.Log.LogInfo(ok ? $"rail portal: {sender} goes to {what} at {place.Item1}" : $"rail portal: {sender} does not go to {what}, {refusal}");
        // A refusal is always answered too, with a zero position, so the client can tell the
        // player.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_portal_go", id, ok, place.Item1, place.Item2);
    }

    // The server's answer: go there, or be told the train is moving.
    public static void OnGo(long sender, ZDOID id, bool ok, Vector3 position, Quaternion rotation)
    {
        // Only answers that come from the server are used.
        if (!Network.FromServer(sender, "bf_portal_go")) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!ok)
        {
            // Every refusal is shown as the moving message, whatever the server's reason was.
            player.Message(MessageHud.MessageType.Center, Text.Get("msg_moving"));
            return;
        }
        ZDO? zdo = ZDOMan.instance.GetZDO(id);
        bool deck = Riding(zdo);
        // A deck portal lands ExitDistance in front of it and 1 m up. A wagon lands at Landing in
        // the wagon's frame and is turned 90 degrees to face out of the pillars.
        Vector3 point = deck ? position + rotation * Vector3.forward * ExitDistance(zdo!) + Vector3.up : position + rotation * Landing;
        if (Pass(player, point, deck ? rotation : rotation * Quaternion.Euler(0f, 90f, 0f))) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }

    // the exit distance of the portal's prefab
    private static float ExitDistance(ZDO portal)
    {
        GameObject? prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(portal.GetPrefab()) : null;
        TeleportWorld? world = prefab != null ? prefab.GetComponent<TeleportWorld>() : null;
        // Falls back to 1 m when the prefab or its TeleportWorld cannot be found.
        return world != null ? world.m_exitDistance : 1f;
    }

    // The spots a wagon was listed at are remembered per wagon, four at most.
    private static void Remember(ZDOID id, Vector3 at)
    {
        if (!shown.TryGetValue(id, out var spots)) shown[id] = spots = [];
        // A spot within 0.1 m of the last one (0.01 squared) is not added again, so a standing
        // wagon fills no slots.
        if (spots.Count > 0 && (spots[^1] - at).sqrMagnitude < 0.01f) return;
        spots.Add(at);
        // Drops the oldest, so the four latest spots are kept.
        if (spots.Count > 4) spots.RemoveAt(0);
    }

    // one wagon's looks: the vanilla portal_wood's model, and a TeleportWorld
    // and trigger of its own
    public static void AddLooks(GameObject root, GameObject? vanilla, RailPortal portal)
    {
        foreach (Transform t in root.transform)
            if (t.name == "collider") t.gameObject.AddComponent<RailPortalBody>();
        if ((vanilla != null ? vanilla.GetComponent<TeleportWorld>() : null) == null)
        {
            RailPlugin.Log.LogWarning("the hammer has no portal_wood, the portal wagon shows no portal");
            return;
        }

        // a copy of the vanilla portal_wood, set between the pillars
        var scene = new GameObject("portal") { layer = root.layer };
        scene.transform.SetParent(root.transform, false);
        scene.transform.localPosition = new Vector3(At.x, At.y, 0f);
        scene.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        var looks = Instantiate(vanilla!, scene.transform, false);
        looks.name = "looks";
        looks.transform.localPosition = Vector3.zero;
        looks.transform.localRotation = Quaternion.identity;
        var original = looks.GetComponent<TeleportWorld>();
        portal.m_glow = original.m_target_found != null ? original.m_target_found.gameObject : null;
        // the vanilla portal's model and settings, taken before the strip below
        var model = original.m_model != null ? original.m_model : looks.GetComponentInChildren<MeshRenderer>(true);
        var colorUnconnected = original.m_colorUnconnected;
        var colorTargetfound = original.m_colorTargetfound;
        var allowAllItems = original.m_allowAllItems;
        var exitDistance = original.m_exitDistance;
        var trigger = looks.GetComponentInChildren<TeleportWorldTrigger>(true);
        int triggerLayer = trigger != null ? trigger.gameObject.layer : root.layer;
        // Values are read from the copy first, because Strip may remove the TeleportWorld and
        // trigger they come from.
        int stripped = Pieces.Strip(looks);
        foreach (MeshRenderer r in looks.GetComponentsInChildren<MeshRenderer>(true))
            r.sharedMaterials = r.sharedMaterials.Select(Pieces.TorchMaterial).ToArray();

        if (model == null)
        {
            RailPlugin.Log.LogWarning($"{vanilla!.name} has no model, nobody goes through the portal wagon");
            return;
        }
        // A TeleportWorld on the root, so the trigger and the SetText and Teleport patches find
        // it.
        var control = root.AddComponent<TeleportWorld>();
        control.m_model = model;
        control.m_colorUnconnected = colorUnconnected;
        control.m_colorTargetfound = colorTargetfound;
        control.m_allowAllItems = allowAllItems;
        control.m_exitDistance = exitDistance;
        var zone = new GameObject("TELEPORT") { layer = triggerLayer };
        zone.transform.SetParent(scene.transform, false);
        zone.transform.localPosition = new Vector3(0f, 1.3f, 0.1f);
        var zoneBox = zone.AddComponent<BoxCollider>();
        zoneBox.isTrigger = true;
        zoneBox.size = new Vector3(1.6f, 2.2f, 0.6f);
        // the trigger finds the TeleportWorld in its parents
        zone.transform.SetParent(root.transform, true);
        zone.AddComponent<TeleportWorldTrigger>();
        var frame = new GameObject("frame") { layer = LayerMask.NameToLayer("piece_nonsolid") };
        frame.transform.SetParent(scene.transform, false);
        frame.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        var box = frame.AddComponent<BoxCollider>();
        box.size = new Vector3(4f, 2.6f, 0.4f);
        RailPlugin.Log.LogInfo($"{root.name} portal from {vanilla!.name}: {stripped} parts left out, glow {portal.m_glow != null}, trigger layer {LayerMask.LayerToName(triggerLayer)}");
    }

    // ---- the portal's own script ----------------------------------------

    // The tag typed onto a wagon portal, written by the owner of its ZDO;
    // a changed tag drops the pair.
    public static void OnTag(long sender, ZDOID id, string tag, int hops)
    {
        ZDO? zdo = ZDOMan.instance.GetZDO(id);
        // Owned forwards the call toward the owner, counting hops, and returns false unless this
        // peer should write.
        if (zdo is null || zdo.GetPrefab() != Hash || !Network.Owned(zdo, hops, "bf_portal_tag", out bool mine, id, tag, hops + 1)) return;
        // Changing the tag clears the connection, and ServerPair pairs the portal again on its
        // next run.
        if (zdo.GetString(ZDOVars.s_tag, "") != tag) { zdo.Set(ZDOVars.s_tag, tag); zdo.UpdateConnection(Link, ZDOID.None); }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_world = GetComponent<TeleportWorld>();
        if (m_glow != null) m_glow.SetActive(false);
    }

    /// <summary>
    /// Without a TeleportWorld, the stored connection is what counts as paired.
    /// </summary>
    private bool Paired(ZDO zdo) => m_world != null ? m_world.HaveTarget() : !zdo.GetConnectionZDOID(Link).IsNone();

    // The glow shows while the portal is paired, the train stands still and
    // a player who may go through is close by.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The glow is checked twice a second, not every frame.
        if (Time.time < m_nextLook) return;
        m_nextLook = Time.time + 0.5f;

        ZDO zdo = m_nview.GetZDO();
        bool paired = Paired(zdo);
        if (m_world != null) m_world.m_hadTarget = paired;
        if (m_glow == null) return;
        bool glow = paired && On && !Moving(zdo);
        if (glow)
        {
            Player player = Player.GetClosestPlayer(transform.TransformPoint(At), GlowRange);
            glow = player != null && player.IsTeleportable(false);
        }
        if (glow && m_world != null) glow = m_world.TargetFound();
        if (m_glow.activeSelf != glow) m_glow.SetActive(glow);
    }

    // the hover text: the tag, whether it is connected, and the actions
    public string BodyText()
    {
        ZDO? zdo = m_nview != null ? m_nview.GetZDO() : null;
        string tag = zdo is not null ? zdo.GetString(ZDOVars.s_tag, "").RemoveRichTextTags() : "";
        string state = zdo is not null && Paired(zdo) ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize(Text.Word("piece_portal") + " $piece_portal_tag:\"" + tag + "\" [" + state + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag\n") + Text.Get("action_couple");
    }

    // Use opens the vanilla tag dialog, alternate use couples the wagon.
    public bool Use(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (alt) return Coupling.Toggle(m_nview, user);
        // Until the plugin is in sync with the server, tagging is held back and the player is told
        // to wait.
        if (!RailPlugin.InSync)
        {
            Network.TellWaiting(user);
            return true;
        }
        return m_world != null && m_world.Interact(user, hold, false);
    }

    // the routed call that lists every standing wagon's portal for everyone
    public static void ServerOpen()
    {
        if (ZDOMan.instance is null || ZRoutedRpc.instance is null) return;
        try
        {
            bool on = On;
            var count = new Dictionary<ZDOID, int>();
            var now = new HashSet<ZDOID>();
            foreach (ZDO z in Scan.Wagons.Where(w => w.GetPrefab() == Hash))
            {
                ZDOID id = z.m_uid;
                // a wagon is listed once it has stood still for two checks
                if (on && !Moving(z))
                {
                    // Only wagons seen in this run are kept in count, so a moving or vanished
                    // wagon starts again at zero.
                    count[id] = stood.TryGetValue(id, out int n) ? n + 1 : 1;
                    if (count[id] >= 2) now.Add(id);
                }
            }
            stood = count;
            bool full = Time.time >= nextOpen;
            // A full run sends every standing wagon's ZDO; in between only newly listed ones go
            // out, so clients can find them.
            foreach (ZDOID id in now.Where(w => full || !open.Contains(w))) ZDOMan.instance.ForceSendZDO(id);
            bool changed = !now.SetEquals(open);
            open = now;
            // The list goes out when its set changes, or at least every OpenEvery seconds.
            if (!changed && !full) return;
            nextOpen = Time.time + OpenEvery;
            var package = new ZPackage();
            package.Write(now.Count);
            foreach (ZDOID id in now) package.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "bf_portal_open", package);
        }
        catch (Exception e) { RailPlugin.Log.LogError($"rail portal: the list of standing wagons failed: {e}"); }
    }

    public static void OnOpen(long sender, ZPackage package)
    {
        // The server keeps its own list; only lists sent by the server are taken.
        if (Network.IsServer || sender != Network.Server) return;
        var now = new HashSet<ZDOID>();
        for (int n = package.ReadInt(); n > 0; --n) now.Add(package.ReadZDOID());
        open = now;
    }

    // The server pairs every tagged wagon portal with a free portal of the
    // same tag, and drops pairs that no longer hold.
    public static void ServerPair()
    {
        if (Time.time < nextPair || Game.instance == null) return;
        nextPair = Time.time + PairEvery;
        try
        {
            List<ZDO>? list = null;
            bool on = On;
            foreach (ZDO w in Scan.Wagons.Where(v => v.GetPrefab() == Hash).ToList())
            {
                string tag = w.GetString(ZDOVars.s_tag, "");
                ZDOID far = w.GetConnectionZDOID(Link);
                // a pair that is still good is left alone
                if (!far.IsNone())
                {
                    ZDO? p = ZDOMan.instance.GetZDO(far);
                    // Kept only when both ends still share a nonempty tag and point at each other,
                    // with portal wagons on.
                    if (on && p is not null && tag.Length > 0 && p.GetString(ZDOVars.s_tag, "") == tag && p.GetConnectionZDOID(Link) == w.m_uid) continue;
                    Game.instance.SetConnection(w, ZDOID.None, true);
                    // with portal wagons off, the far end lets go too
                    if (!on && p is not null && p.GetConnectionZDOID(Link) == w.m_uid) { Game.instance.SetConnection(p, ZDOID.None, true); RailPlugin.Log.LogInfo($"rail portal: portal wagons are off, the wagon {w.m_uid} lets go of the portal {p.m_uid}"); }
                }
                if (tag.Length == 0) continue;
                if (on)
                {
                    list = list ?? ZDOMan.instance.GetPortalList();
                    // The portal list is fetched once per run; after pairing, the matched portal
                    // has its connection set and is no longer free.
                    ZDO? match = list.FirstOrDefault(p => p != w && p.GetString(ZDOVars.s_tag, "") == tag && p.GetConnectionZDOID(Link).IsNone());
                    if (match is not null)
                    {
                        Game.instance.SetConnection(match, w.m_uid, true);
                        Game.instance.SetConnection(w, match.m_uid, true);
                        RailPlugin.Log.LogInfo($"rail portal: the wagon {w.m_uid} is paired with the portal {match.m_uid}, tag {tag}");
                    }
                }
            }
        }
        catch (Exception e) { RailPlugin.Log.LogError($"rail portal: pairing failed: {e}"); }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.InternalSetPosition))]
    private static class Refile
    {
        // A portal that moves to another sector is moved to that sector's
        // list of portals too.
        private static void Prefix(ZDO __instance, Vector3 pos)
        {
            if (ZDOMan.instance is null || Game.instance == null || __instance.m_position == pos) return;
            if (!Game.instance.PortalPrefabHash.Contains(__instance.GetPrefab())) return;
            var inst = ZDOMan.instance;
            var fromKey = __instance.GetSectorIndex();
            // Only ZDOs already in the sector lists are moved. The list is marked dirty even
            // within one sector, so it gets rebuilt.
            if (!inst.m_portalObjects.TryGetValue(fromKey, out var fromList) || !fromList.Contains(__instance)) return;
            inst.DirtyPortalObjects = true;
            var toKey = ZoneSystem.GetSectorIndex(pos);
            if (toKey == fromKey) return; // stays in its sector: nothing to do
            fromList.Remove(__instance);
            // An empty sector list is removed rather than kept.
            if (fromList.Count == 0) inst.m_portalObjects.Remove(fromKey);
            if (!inst.m_portalObjects.TryGetValue(toKey, out var toList)) inst.m_portalObjects[toKey] = toList = new List<ZDO>();
            toList.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.GetPortals))]
    private static class Listed
    {
        // The standing wagons are added to the listing, in their sectors,
        // and the spots they were listed at are remembered.
        private static void Postfix(ZDOMan __instance, ref Dictionary<ZoneSystem.SectorIndex, List<ZDO>>? __result)
        {
            if (open.Count == 0 || __result is null) return;
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>>? copy = null;
            foreach (ZDOID id in open)
            {
                ZDO? own = __instance.GetZDO(id);
                if (own is null || own.GetPrefab() != Hash) continue;
                // The result is copied before any change, and lists are copied too, so the game's
                // own lists are never changed.
                copy ??= new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>(__result);
                var key = own.GetSectorIndex();
                List<ZDO> more;
                if (copy.TryGetValue(key, out var had)) more = new List<ZDO>(had);
                else more = new List<ZDO>();
                more.Add(own);
                copy[key] = more;
                Remember(id, own.GetPosition());
            }
            if (copy is not null) __result = copy;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class OntoDeck
    {
        // A vanilla portal sending the local player next to a spot a wagon
        // was listed at asks the server to go to that wagon instead.
        private static bool Prefix(Player __instance, Vector3 pos, ref bool __result)
        {
            if (passing || shown.Count == 0 || __instance != Player.m_localPlayer || ZRoutedRpc.instance is null || ZDOMan.instance is null) return true;
            // a wagon gone for good stops answering, so its spots go too.
            foreach (ZDOID gone in shown.Keys.Where(id => ZDOMan.instance.GetZDO(id) is null).ToList()) shown.Remove(gone);
            foreach (KeyValuePair<ZDOID, List<Vector3>> pair in shown)
                foreach (Vector3 spot in pair.Value)
                    if (Mathf.Abs(Vector3.Distance(pos, spot) - ExitOffset) <= 0.1f)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(Network.Server, "bf_portal_ask", pair.Key);
                        // Reported as a failed teleport; the server's answer moves the player
                        // instead.
                        __result = false;
                        return false;
                    }
            return true;
        }
    }
}
