// Stand-in for the game's session and scene of networked objects (ZNet, ZNetPeer, ZNetView, ZNetScene); the game is the host, written from the mod's callers only.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Imitates a listen server for the mod to run against. CreateListenServer fills the static start
/// fields, then builds one inactive object holding ZNet, ZoneSystem and ZNetScene; once it is
/// switched on, their Awake methods read those fields and register the instances. AddPeer pushes a
/// peer through OnNewConnection and RPC_PeerInfo into the routed RPC and the ZDO manager and gives
/// it a character ZDO, while RemovePeer undoes these steps and destroys that ZDO. A ZNetView takes
/// the ZDO that ZNetScene.CreateObject parks in the static m_initZDO, or else makes a new one, and
/// records itself in the scene's ZDO-to-view map. Each ZNetScene frame first tears down instances
/// whose ZDO is gone or out of range, then builds instances for ZDOs near the reference position.
/// SaveWorld and LoadWorld write and read the same versioned binary layout of world name, world
/// uid, time, global keys and ZDOs.
/// </summary>
public interface ISocket
{
    bool IsConnected();
    string GetHostName();
    int GetSendQueueSize();
}

/// <summary>The connection of a peer the host added: always up, never queues.</summary>
public class ZSocket2 : ISocket
{
    readonly string m_host;
    public ZSocket2(string host) => m_host = host;
    public bool IsConnected() => true;
    public string GetHostName() => m_host;
    public int GetSendQueueSize() => 0;
}

public class ZRpc
{
    readonly ISocket m_socket;
    public ZRpc(ISocket socket) => m_socket = socket;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos = true;
    public bool m_server;
    public ISocket m_socket;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    /// <summary>Host-facing: how the next ZNet starts (read by Awake).</summary>
    public static bool s_startAsServer = true, s_startDedicated;
    public static long s_startUID;
    public static string s_startWorldName = "World";

    public bool m_isServer = true, m_isDedicated;
    public string m_worldName = "World";
    public long m_worldUID;
    public long m_uid;
    public double m_netTime = 2040;
    public Vector3 m_referencePosition;
    public readonly List<ZNetPeer> m_peers = new();
    public readonly List<string> m_adminList = new();
    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;

    void Awake()
    {
        instance = this;
        m_isServer = s_startAsServer;
        m_isDedicated = s_startDedicated;
        m_worldName = s_startWorldName;
        m_uid = s_startUID != 0L ? s_startUID : NewUID();
        m_worldUID = NewUID();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(m_uid);
        m_zdoMan = new ZDOMan(m_uid);
    }

    static long NewUID()
    {
        var r = new System.Random(Guid.NewGuid().GetHashCode());
        return ((long)r.Next(1, int.MaxValue) << 31) | (long)r.Next();
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
        m_zdoMan?.Update(Time.deltaTime);
    }

    /// <summary>Host-facing: one object with ZNet, ZoneSystem and ZNetScene, as a listen server (or a dedicated one);
    /// the scene gets the prefabs before its Awake runs, so the patches on ZNetScene.Awake see them.</summary>
    public static ZNet CreateListenServer(string worldName = "World", IEnumerable<GameObject> prefabs = null, bool dedicated = false, long uid = 0L)
    {
        s_startAsServer = true; s_startDedicated = dedicated; s_startWorldName = worldName; s_startUID = uid;
        var root = new GameObject("_NetScene");
        root.SetActive(false);
        root.AddComponent<ZNet>();
        root.AddComponent<ZoneSystem>();
        var scene = root.AddComponent<ZNetScene>();
        if (prefabs != null) scene.m_prefabs.AddRange(prefabs);
        root.SetActive(true);
        return instance;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public Vector3 GetReferencePosition() => m_referencePosition;
    public int GetSyncedSimulationDistance() => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
    public bool IsConnected(long uid) => uid == m_uid || GetPeer(uid) != null;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public bool ListContainsId(List<string> list, string id) => list.Contains(id);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var me = Player.m_localPlayer;
        if (!m_isDedicated && me != null)
            list.Add(new PlayerInfo { m_name = me.GetPlayerName(), m_host = "", m_characterID = me.GetZDOID(), m_publicPosition = true, m_position = me.transform.position });
        foreach (var peer in m_peers)
            if (peer.IsReady() && !peer.m_server)
                list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket?.GetHostName() ?? "", m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos });
        return list;
    }

    /// <summary>Host-facing: a remote player joins where it stands. The peer comes in through OnNewConnection and
    /// RPC_PeerInfo (which hands it to ZRoutedRpc.AddPeer, whose m_onNewPeer fires, and to ZDOMan.AddPeer), then its
    /// character's object with its player id (the peer's uid here), as a real join does.</summary>
    public ZNetPeer AddPeer(long uid, string name, Vector3 refPos)
    {
        var peer = new ZNetPeer(new ZSocket2(name), false);
        OnNewConnection(peer);
        var info = new ZPackage();
        info.Write(uid); info.Write(name); info.Write(refPos);
        info.SetPos(0);
        RPC_PeerInfo(peer.m_rpc, info);
        var character = m_zdoMan.CreateNewZDO(new ZDOID(uid, 1), refPos, "Player".GetStableHashCode());
        character.SetOwnerInternal(uid);
        character.Set(ZDOVars.s_playerID, uid);
        character.Set(ZDOVars.s_playerName, name);
        peer.m_characterID = character.m_uid;
        return peer;
    }

    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        m_routedRpc.AddPeer(peer);
        m_zdoMan.AddPeer(peer);
    }

    /// <summary>Host-facing: a remote player leaves.</summary>
    public void RemovePeer(long uid)
    {
        var peer = GetPeer(uid);
        if (peer == null) return;
        m_peers.Remove(peer);
        m_routedRpc.RemovePeer(peer);
        m_zdoMan.RemovePeer(peer);
        m_zdoMan.HandleDestroyedZDO(peer.m_characterID);
    }

    // ---- host-facing world save and load
    public const int WorldVersion = 1;

    public void SaveWorld(string path)
    {
        using var file = File.Create(path);
        using var writer = new BinaryWriter(file);
        writer.Write(WorldVersion);
        writer.Write(m_worldName ?? "");
        writer.Write(m_worldUID);
        writer.Write(m_netTime);
        var keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
        writer.Write(keys.Count);
        foreach (var k in keys) writer.Write(k);
        m_zdoMan.Save(writer);
    }

    public void LoadWorld(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        int version = reader.ReadInt32();
        m_worldName = reader.ReadString();
        m_worldUID = reader.ReadInt64();
        m_netTime = reader.ReadDouble();
        var keys = new List<string>();
        for (int n = reader.ReadInt32(); n > 0; n--) keys.Add(reader.ReadString());
        ZoneSystem.instance?.ResetGlobalKeys(keys);
        m_zdoMan.Load(reader, version);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Handed in by ZNetScene.CreateObject for the instance being built.</summary>
    public static ZDO m_initZDO;
    /// <summary>Set around the creation of ghosts and templates: their Awake makes no ZDO.</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent, m_distant, m_syncInitialScale;
    public ZDO.ObjectType m_type;
    [NonSerialized] public ZDO m_zdo;
    readonly Dictionary<int, RoutedMethodBase> m_functions = new();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
        }
        else
        {
            int hash = GetPrefabName().GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, hash);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetPrefab(hash);
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        m_zdo.Created = true;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => ZNetScene.PrefabName(gameObject.name);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    /// <summary>Takes the object and its ZDO away, as the game does.</summary>
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);

    /// <summary>To the ZDO's owner (everybody when it has none).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public RoutedMethodBase GetFunction(int hash) => m_functions.TryGetValue(hash, out var f) ? f : null;

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out var f)) f.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();
    readonly List<ZDO> m_near = new(), m_distant = new();

    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (var prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static string PrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        var view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var had) && (had == view || had == null)) { m_instances.Remove(zdo); zdo.Created = false; }
    }

    /// <summary>Takes an object down and destroys its ZDO when this machine owns it.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() || !zdo.HasOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Builds the instance of a ZDO from its prefab, handing the ZDO to the new ZNetView.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
        zdo.Created = true;
        return go;
    }

    /// <summary>The zone an object is in: where its instance stands when this machine owns it (its ZDO may not be synced yet), else its ZDO's sector.</summary>
    public Vector2i ZoneOf(ZDO zdo)
    {
        if (zdo.IsOwner() && m_instances.TryGetValue(zdo, out var view) && view != null) return ZoneSystem.GetZone(view.transform.position);
        return zdo.GetSector();
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint), false);
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone, bool distant)
    {
        var zs = ZoneSystem.instance;
        int r = (zs != null ? zs.m_activeArea : 2) - 1 + (distant ? (zs != null ? zs.m_activeDistantArea : 1) : 0);
        return Math.Abs(zone.x - refCenterZone.x) <= r && Math.Abs(zone.y - refCenterZone.y) <= r;
    }

    /// <summary>Each frame: instances for the ZDOs in the area, and down with those whose ZDO is gone or out of it.</summary>
    void Update()
    {
        if (ZDOMan.instance == null) return;
        RemoveObjects();
        CreateObjects();
    }

    public void CreateObjects()
    {
        var refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        m_near.Clear(); m_distant.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(refPos), ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2, m_near, m_distant);
        foreach (var list in new[] { m_near, m_distant })
            foreach (var zdo in list)
                if (!zdo.Created && zdo.IsValid() && FindInstance(zdo) == null) CreateObject(zdo);
    }

    public void RemoveObjects()
    {
        var refZone = ZoneSystem.GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        foreach (var kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = kv.Key; ZNetView view = kv.Value;
            if (view == null) { m_instances.Remove(zdo); zdo.Created = false; continue; }
            bool gone = !zdo.IsValid() || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo;
            if (!gone && InActiveArea(ZoneOf(zdo), refZone, zdo.Distant)) continue;
            if (!gone && !zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
            m_instances.Remove(zdo);
            zdo.Created = false;
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
