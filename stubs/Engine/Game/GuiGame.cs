// Stand-in for the game's Game class: the session's profile, spawning, the server's portal links and logout (the game is the host; written from the mod's callers only).
using System.Collections.Generic;
using UnityEngine;

public enum PlayerStatType { Deaths, Builds, PortalsUsed }

/// <summary>The running game: the local profile, the portal prefabs, the player's spawn (asked of
/// FindSpawnPoint each frame while a respawn is requested) and logout.</summary>
public class Game : MonoBehaviour {
    public static Game instance;

    public static int m_worldLevel;
    public static float m_moveStaminaRate = 1f;

    public PlayerProfile m_playerProfile;
    public bool m_respawnAfterDeath;
    public bool m_requestRespawn;
    public bool m_shuttingDown;
    /// <summary>Where a player spawns without a bed: the world's start.</summary>
    public Vector3 m_spawnPoint;
    /// <summary>Host-facing: where the player last spawned.</summary>
    public Vector3 m_lastSpawnPoint;
    public readonly HashSet<int> PortalPrefabHash = new HashSet<int>();
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    float m_portalTimer;

    private void Awake() {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = new PlayerProfile();
    }

    private void Start() {
        if (ZNetScene.instance == null) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) PortalPrefabHash.Add(prefab.name.GetStableHashCode());
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Host-facing: asks for the local player to spawn (again, after a death when afterDeath).</summary>
    public void RequestRespawn(bool afterDeath) {
        m_respawnAfterDeath = afterDeath;
        m_requestRespawn = true;
    }

    private void Update() {
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null && (m_portalTimer += Time.deltaTime) >= 5f) {
            m_portalTimer = 0f;
            ConnectPortals();
        }
        if (!m_requestRespawn || m_shuttingDown) return;
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) return;
        m_requestRespawn = false;
        SpawnPlayer(point);
    }

    /// <summary>The custom spawn point (a bed) when the profile has one and a bed still stands there, else the
    /// world's start, the point dropped. False while the point is not known yet.</summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt) {
        usedLogoutPoint = false;
        if (m_playerProfile != null && m_playerProfile.HaveCustomSpawnPoint()) {
            point = m_playerProfile.GetCustomSpawnPoint();
            foreach (Bed bed in FindObjectsOfType<Bed>()) if (Vector3.Distance(bed.GetSpawnPoint(), point) < 1f) return true;
            m_playerProfile.ClearCustomSpawnPoint();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_beddestroyed");
        }
        point = m_spawnPoint;
        return true;
    }

    private void SpawnPlayer(Vector3 point) {
        m_lastSpawnPoint = point;
        Player player = Player.m_localPlayer;
        if (player == null) {
            Player.Spawn(point, m_playerProfile);
            return;
        }
        player.transform.position = point;
        player.OnSpawned(false);
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) {
        m_playerStats.TryGetValue(stat, out float had);
        m_playerStats[stat] = had + amount;
    }

    /// <summary>Links a portal's ZDO to its target, or unlinks it with ZDOID.None.</summary>
    public void SetConnection(ZDO portal, ZDOID target, bool ignoreOwnership = false) {
        if (portal == null || (!ignoreOwnership && !portal.IsOwner())) return;
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
    }

    /// <summary>The server's pass over the listed portals: one whose far end is gone or carries another tag lets go,
    /// and an unlinked tagged one links both ways with another unlinked one of the same tag.</summary>
    void ConnectPortals() {
        const ZDOExtraData.ConnectionType Portal = ZDOExtraData.ConnectionType.Portal;
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO portal in portals) {
            ZDOID far = portal.GetConnectionZDOID(Portal);
            if (far.IsNone()) continue;
            ZDO target = ZDOMan.instance.GetZDO(far);
            if (target == null || target.GetString(ZDOVars.s_tag, "") != portal.GetString(ZDOVars.s_tag, "")) SetConnection(portal, ZDOID.None, true);
        }
        foreach (ZDO portal in portals) {
            string tag = portal.GetString(ZDOVars.s_tag, "");
            if (tag.Length == 0 || !portal.GetConnectionZDOID(Portal).IsNone()) continue;
            ZDO other = portals.Find(p => p != portal && p.GetString(ZDOVars.s_tag, "") == tag && p.GetConnectionZDOID(Portal).IsNone());
            if (other == null) continue;
            SetConnection(portal, other.m_uid, true);
            SetConnection(other, portal.m_uid, true);
        }
    }

    public void Logout() {
        m_shuttingDown = true;
    }
}
