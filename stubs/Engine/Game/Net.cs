// Stand-in for the game's object data and its store (ZDO, ZDOID, ZDOMan, ZDOExtraData, ZDOVars); the game is the host, written from the mod's callers only.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The game's deterministic string hash (32 bits, FNV-1a here).</summary>
public static class StringExtensionMethods
{
    /// <summary>
    /// The summary's FNV-1a differs from the formula behind the game's own GetStableHashCode, so a
    /// name hashed here does not give the hash the game computes for it. Every key from ZDOVars,
    /// ZDO.H and method names registered in ZRoutedRpc comes out different from the game's.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

/// <summary>Integer zone / sector coordinates.</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
}

/// <summary>The game's shared key hashes.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = ZDO.H("creator"), s_fuel = ZDO.H("fuel"), s_inUse = ZDO.H("inUse"), s_items = ZDO.H("items"),
        s_playerID = ZDO.H("playerID"), s_playerName = ZDO.H("playerName"), s_support = ZDO.H("support"), s_tag = ZDO.H("tag"),
        s_health = ZDO.H("health"), s_text = ZDO.H("text"), s_scaleHash = ZDO.H("scale"), s_relPos = ZDO.H("relPos"),
        s_relRot = ZDO.H("relRot"), s_velHash = ZDO.H("vel"), s_attachJoint = ZDO.H("attachJoint");
}

public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public Vector3 m_position;
    /// <summary>Euler angles, as the game keeps them.</summary>
    public Vector3 m_rotation;
    public int m_prefab;
    public bool Persistent, Distant, Created, OutsideZones;
    public ObjectType Type;
    public uint DataRevision, OwnerRevision;
    long m_owner;
    bool m_valid = true;
    Vector2i m_sector;
    internal bool m_inSector;

    readonly Dictionary<int, float> m_floats = new();
    readonly Dictionary<int, Vector3> m_vecs = new();
    readonly Dictionary<int, Quaternion> m_quats = new();
    readonly Dictionary<int, int> m_ints = new();
    readonly Dictionary<int, long> m_longs = new();
    readonly Dictionary<int, string> m_strings = new();
    readonly Dictionary<int, byte[]> m_bytes = new();
    readonly Dictionary<int, ZDOID> m_ids = new();
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    public ZDO() { }
    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; m_sector = ZoneSystem.GetZone(position); }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;
    public void IncreaseDataRevision() => DataRevision++;

    // ---- prefab, place, turn
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        IncreaseDataRevision();
        ZDOMan.instance?.AddIfPortal(this, prefab);
    }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => InternalSetPosition(pos);
    public void InternalSetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        SetSector(ZoneSystem.GetZone(pos));
        IncreaseDataRevision();
    }
    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);
    public void SetRotation(Quaternion rot)
    {
        Vector3 e = rot.eulerAngles;
        if (m_rotation == e) return;
        m_rotation = e;
        IncreaseDataRevision();
    }
    public Vector2i GetSector() => m_sector;
    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.GetSectorIndex(m_position);
    public void SetSector(Vector2i sector)
    {
        if (m_sector == sector && !OutsideZones) return;
        ZDOMan.instance?.MoveSector(this, sector);
        m_sector = sector;
        OutsideZones = false;
    }
    /// <summary>Takes the object out of the sector lists: it left the area this machine keeps.</summary>
    public void InvalidateSector()
    {
        ZDOMan.instance?.RemoveFromSector(this);
        OutsideZones = true;
    }
    public void SetDistant(bool distant) { if (Distant == distant) return; Distant = distant; IncreaseDataRevision(); }

    // ---- owner
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }
    public void SetOwnerInternal(long uid) => m_owner = uid;

    // ---- connections
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => UpdateConnection(type, target);
    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (GetConnectionZDOID(type) == target) return;
        if (target.IsNone()) m_connections.Remove(type); else m_connections[type] = target;
        IncreaseDataRevision();
    }

    // ---- values by key; the names of string keys are remembered for Values()
    static readonly Dictionary<int, string> s_keyNames = new();
    internal static int H(string name)
    {
        int hash = name.GetStableHashCode();
        lock (s_keyNames) s_keyNames[hash] = name;
        return hash;
    }
    static string KeyName(int hash) { lock (s_keyNames) return s_keyNames.TryGetValue(hash, out var n) ? n : hash.ToString(); }

    /// <summary>Host-facing: every value held, by key name (the hash as text where no name is known), sorted by key.</summary>
    public IEnumerable<(string key, object value)> Values()
    {
        var all = new List<(string key, object value)>();
        void Add<T>(Dictionary<int, T> map) { foreach (var kv in map) all.Add((KeyName(kv.Key), kv.Value)); }
        Add(m_floats); Add(m_vecs); Add(m_quats); Add(m_ints); Add(m_longs); Add(m_strings); Add(m_bytes); Add(m_ids);
        foreach (var kv in m_connections) all.Add(("connection " + kv.Key, kv.Value));
        all.Sort((a, b) => string.CompareOrdinal(a.key, b.key));
        return all;
    }
    void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out var had) && EqualityComparer<T>.Default.Equals(had, value)) return;
        map[hash] = value;
        IncreaseDataRevision();
    }
    static T Take<T>(Dictionary<int, T> map, int hash, T fallback) => map.TryGetValue(hash, out var v) ? v : fallback;

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, Vector3 value) => Put(m_vecs, hash, value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, ZDOID value) => Put(m_ids, hash, value);
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(string name, byte[] value) => Set(H(name), value);
    public void Set(string name, ZDOID value) => Set(H(name), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vecs, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_bytes, hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Take(m_ids, hash, ZDOID.None);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(H(name), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(H(name));
    public bool GetVec3(int hash, out Vector3 value) => m_vecs.TryGetValue(hash, out value);

    /// <summary>Drops the key from every kind of value.</summary>
    public bool Remove(int hash)
    {
        bool any = m_floats.Remove(hash) | m_vecs.Remove(hash) | m_quats.Remove(hash) | m_ints.Remove(hash)
            | m_longs.Remove(hash) | m_strings.Remove(hash) | m_bytes.Remove(hash) | m_ids.Remove(hash);
        if (any) IncreaseDataRevision();
        return any;
    }
    public bool Remove(string name) => Remove(H(name));

    // ---- saving and sending
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(Persistent); pkg.Write(Distant); pkg.Write((byte)Type); pkg.Write(DataRevision);
        Serialize(pkg);
    }

    /// <summary>Reads what Save wrote (the world load calls it for every saved object).</summary>
    public void Load(ZPackage pkg, int version)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadVector3();
        Persistent = pkg.ReadBool(); Distant = pkg.ReadBool(); Type = (ObjectType)pkg.ReadByte(); DataRevision = pkg.ReadUInt();
        m_sector = ZoneSystem.GetZone(m_position);
        Deserialize(pkg);
    }

    /// <summary>The values and connections, as they go to another machine.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vecs.Count); foreach (var kv in m_vecs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_bytes.Count); foreach (var kv in m_bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ids.Count); foreach (var kv in m_ids) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_connections.Count); foreach (var kv in m_connections) { pkg.Write((byte)kv.Key); pkg.Write(kv.Value); }
    }

    /// <summary>Takes in the values another machine sent, in place of those held.</summary>
    public void Deserialize(ZPackage pkg)
    {
        m_floats.Clear(); m_vecs.Clear(); m_quats.Clear(); m_ints.Clear(); m_longs.Clear(); m_strings.Clear(); m_bytes.Clear(); m_ids.Clear(); m_connections.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) m_vecs[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) m_bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ids[pkg.ReadInt()] = pkg.ReadZDOID();
        for (int n = pkg.ReadInt(); n > 0; n--) m_connections[(ZDOExtraData.ConnectionType)pkg.ReadByte()] = pkg.ReadZDOID();
    }

    /// <summary>Points a connection that named one object at another, as a load that gave new ids does.</summary>
    internal void Remap(Dictionary<ZDOID, ZDOID> ids)
    {
        foreach (var kv in new List<KeyValuePair<ZDOExtraData.ConnectionType, ZDOID>>(m_connections))
            if (ids.TryGetValue(kv.Value, out var now)) m_connections[kv.Key] = now;
    }

    public override string ToString() => $"ZDO {m_uid} prefab {m_prefab} at {m_position}";
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    public static long GetSessionID() => s_sessionID;

    readonly long m_sessionID;
    uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new();
    public readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new();
    public bool DirtyPortalObjects { get; set; }
    public int m_zdosSentLastSec, m_zdosRecvLastSec;
    /// <summary>Host-facing: the ids asked for with ForceSendZDO, and by whom (0 = every peer).</summary>
    public readonly List<(long peer, ZDOID id)> m_forceSent = new();
    public readonly Dictionary<ZDOID, float> m_deadZDOs = new();
    float m_nextRelease;

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = s_sessionID = sessionID;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var uid = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = CreateNewZDO(uid, position, prefabHash);
        zdo.SetOwnerInternal(m_sessionID);
        return zdo;
    }

    /// <summary>An object under the id another machine gave it.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position) { m_prefab = prefabHash };
        m_objectsByID[uid] = zdo;
        AddToSector(zdo);
        AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    void AddToSector(ZDO zdo)
    {
        if (zdo.m_inSector) return;
        var s = zdo.GetSector();
        if (!m_objectsBySector.TryGetValue(s, out var list)) m_objectsBySector[s] = list = new List<ZDO>();
        list.Add(zdo);
        zdo.m_inSector = true;
    }
    internal void RemoveFromSector(ZDO zdo)
    {
        if (!zdo.m_inSector) return;
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out var list)) list.Remove(zdo);
        zdo.m_inSector = false;
    }
    internal void MoveSector(ZDO zdo, Vector2i to)
    {
        if (!m_objectsByID.TryGetValue(zdo.m_uid, out var known) || known != zdo) return;
        RemoveFromSector(zdo);
        if (!m_objectsBySector.TryGetValue(to, out var list)) m_objectsBySector[to] = list = new List<ZDO>();
        list.Add(zdo);
        zdo.m_inSector = true;
    }

    /// <summary>Files a portal ZDO under its sector; called for every ZDO that gets its prefab.</summary>
    public void AddIfPortal(ZDO zdo, int prefabHash)
    {
        if (Game.instance == null || !Game.instance.PortalPrefabHash.Contains(prefabHash)) return;
        var key = zdo.GetSectorIndex();
        if (!m_portalObjects.TryGetValue(key, out var list)) m_portalObjects[key] = list = new List<ZDO>();
        if (list.Contains(zdo)) return;
        list.Add(zdo);
        DirtyPortalObjects = true;
    }

    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;

    public List<ZDO> GetPortalList()
    {
        var all = new List<ZDO>();
        foreach (var list in GetPortals().Values) all.AddRange(list);
        return all;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        if (zdo.HasOwner() && !zdo.IsOwner() && !(ZNet.instance != null && ZNet.instance.IsServer())) return;
        // The object is only forgotten on this machine. The game's ZDOMan also queues the
        // destroyed id and sends it on to the other peers.
        HandleDestroyedZDO(zdo.m_uid);
    }

    /// <summary>Forgets a destroyed object everywhere; the scene takes its instance down on the next frame.</summary>
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out var zdo)) return;
        m_objectsByID.Remove(uid);
        RemoveFromSector(zdo);
        foreach (var kv in m_portalObjects)
            if (kv.Value.Remove(zdo)) { DirtyPortalObjects = true; if (kv.Value.Count == 0) { m_portalObjects.Remove(kv.Key); break; } }
        zdo.Invalidate();
        m_deadZDOs[uid] = Time.time;
    }

    public void GetAllZDOsWithPrefab(string prefab, List<ZDO> zdos)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var zdo in m_objectsByID.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
    }

    /// <summary>Reads everything in one pass: true means done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        if (index > 0) return true;
        GetAllZDOsWithPrefab(prefab, zdos);
        index = 1;
        return true;
    }

    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int far = area - 1 + (ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1);
        int r = distantSectorObjects != null ? far : area - 1;
        for (int x = sector.x - r; x <= sector.x + r; x++)
            for (int y = sector.y - r; y <= sector.y + r; y++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2i(x, y), out var list)) continue;
                bool near = Math.Abs(x - sector.x) <= area - 1 && Math.Abs(y - sector.y) <= area - 1;
                foreach (var zdo in list)
                {
                    if (near && (!zdo.Distant || distantSectorObjects == null)) sectorObjects.Add(zdo);
                    else if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
                }
            }
    }

    public void ForceSendZDO(ZDOID id) => m_forceSent.Add((0L, id));
    public void ForceSendZDO(long peerID, ZDOID id) => m_forceSent.Add((peerID, id));
    /// <summary>This machine holds every object, so nothing needs asking for.</summary>
    public void RequestZDO(ZDOID id) { }

    /// <summary>
    /// This does nothing in this stub. The game's ZDOMan.AddPeer starts tracking the peer so that
    /// objects are sent to it from then on.
    /// </summary>
    public void AddPeer(ZNetPeer peer) { }

    /// <summary>Objects' data from another machine: each object held here takes in what is newer than its own.</summary>
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var id = pkg.ReadZDOID();
            uint ownerRevision = pkg.ReadUInt(), dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            var position = pkg.ReadVector3();
            var data = pkg.ReadPackage();
            var zdo = GetZDO(id);
            // An id this machine does not hold is skipped here. The game's handler creates a new
            // object under that id and position instead.
            if (zdo == null || dataRevision <= zdo.DataRevision) continue;
            zdo.OwnerRevision = ownerRevision;
            zdo.SetOwnerInternal(owner);
            zdo.InternalSetPosition(position);
            zdo.Deserialize(data);
            zdo.DataRevision = dataRevision;
            m_zdosRecvLastSec++;
        }
    }
    public void RemovePeer(ZNetPeer peer)
    {
        foreach (var zdo in m_objectsByID.Values) if (zdo.GetOwner() == peer.m_uid) zdo.SetOwner(0L);
    }

    /// <summary>Per frame (ZNet.Update): takes unowned objects near this machine, lets go of those far away.</summary>
    public void Update(float dt)
    {
        if (Time.time < m_nextRelease || ZNet.instance == null) return;
        m_nextRelease = Time.time + 0.5f;
        var refZone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        bool server = ZNet.instance.IsServer();
        foreach (var zdo in m_objectsByID.Values)
        {
            bool inArea = ZNetScene.InActiveArea(ZNetScene.instance != null ? ZNetScene.instance.ZoneOf(zdo) : zdo.GetSector(), refZone, zdo.Distant);
            long owner = zdo.GetOwner();
            if (inArea)
            {
                if (owner == 0L || (owner != m_sessionID && !ZNet.instance.IsConnected(owner))) zdo.SetOwner(m_sessionID);
            }
            else if (owner == m_sessionID) zdo.SetOwner(0L);
            else if (!server && !zdo.OutsideZones && owner != m_sessionID) zdo.InvalidateSector();
        }
    }

    // ---- world save and load
    public void Save(BinaryWriter writer)
    {
        var kept = new List<ZDO>();
        foreach (var zdo in m_objectsByID.Values) if (zdo.Persistent) kept.Add(zdo);
        writer.Write(m_sessionID);
        writer.Write(m_nextUid);
        writer.Write(kept.Count);
        foreach (var zdo in kept)
        {
            var pkg = new ZPackage();
            zdo.Save(pkg);
            byte[] data = pkg.GetArray();
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    /// <summary>Replaces every object with those of a saved world.</summary>
    public void Load(BinaryReader reader, int version)
    {
        foreach (var zdo in m_objectsByID.Values) zdo.Invalidate();
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        m_portalObjects.Clear();
        DirtyPortalObjects = true;
        m_nextRelease = 0f;
        reader.ReadInt64();
        uint next = reader.ReadUInt32();
        if (next > m_nextUid) m_nextUid = next;
        int count = reader.ReadInt32();
        LoadChunks(reader, version, count);
    }

    /// <summary>Each saved object comes in with a new id of this session, its connections following it.</summary>
    public void LoadChunks(BinaryReader reader, int version, int count)
    {
        var ids = new Dictionary<ZDOID, ZDOID>();
        for (int i = 0; i < count; i++)
        {
            var zdo = new ZDO();
            zdo.Load(new ZPackage(reader.ReadBytes(reader.ReadInt32())), version);
            ids[zdo.m_uid] = zdo.m_uid = new ZDOID(m_sessionID, m_nextUid++);
            m_objectsByID[zdo.m_uid] = zdo;
            AddToSector(zdo);
            AddIfPortal(zdo, zdo.GetPrefab());
        }
        foreach (var zdo in m_objectsByID.Values) zdo.Remap(ids);
    }
}
