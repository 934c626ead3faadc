// Stand-in for the game's building pieces: Piece, PieceTable, WearNTear (health, support, wear), CraftingStation (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A buildable piece: its name, cost, placing rules, snap points, creator, and what it gives back.</summary>
public class Piece : MonoBehaviour {
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Flags]
    public enum UsageTagFlags {
        None = 0, Crafting = 1, Building = 2, Furniture = 4, Lighting = 8, Storage = 16, Defense = 32,
        Decoration = 64, Transport = 128, Platform = 256, Misc = 512
    }

    /// <summary>What a piece costs, item by item.</summary>
    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    static readonly List<Piece> s_tempPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public new bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public UsageTagFlags m_usageTags = UsageTagFlags.None;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_groundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnFloor;
    public bool m_onlyInTeleportArea;
    public bool m_canBeRemoved = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public float m_extraPlacementDistance;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    public ZNetView m_nview;
    long m_creator;
    bool m_invalidPlacement;

    public void Awake() {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    void OnDestroy() { s_allPieces.Remove(this); }


    /// <summary>Marks who built it: the id goes into the piece's ZDO.</summary>
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID = default) {
        if (m_nview == null || !m_nview.IsValid()) { m_creator = uid; return; }
        if (m_nview.IsOwner()) {
            m_creator = uid;
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    /// <summary>The world key under which this piece costs nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
    public float GetRadius() => 1f;

    public void SetInvalidPlacementHeightlight(bool enabled) { m_invalidPlacement = enabled; }

    /// <summary>Gives back the recoverable part of what it cost, dropped as items where it stood.</summary>
    public void DropResources(HitData hitData = null) {
        foreach (Requirement req in m_resources ?? new Requirement[0]) {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            GameObject prefab = req.m_resItem.gameObject;
            int left = req.m_amount;
            while (left > 0) {
                int stack = Mathf.Min(left, Mathf.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize));
                left -= stack;
                Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop drop = ItemDrop.DropItem(req.m_resItem.m_itemData.Clone(), stack, at, Quaternion.identity);
                if (drop == null) Debug.LogWarning("piece " + name + " could not drop " + prefab.name);
            }
        }
    }

    /// <summary>The direct children that mark where it snaps: named "_snappoint" or tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points) {
        for (int i = 0; i < transform.childCount; i++) {
            Transform child = transform.GetChild(i);
            // Children named _snappoint count here as well as those tagged snappoint; the game's
            // piece takes only the tagged children.
            if (child.name == "_snappoint" || child.CompareTag("snappoint")) points.Add(child);
        }
    }

    /// <summary>The snap points of the pieces around a point, and those pieces.</summary>
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces) {
        s_tempPieces.Clear();
        GetAllPiecesInRadius(point, radius, s_tempPieces);
        foreach (Piece piece in s_tempPieces) {
            if (piece.m_nview == null || !piece.m_nview.IsValid()) continue;
            piece.GetSnapPoints(points);
            pieces?.Add(piece);
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

/// <summary>A tool's list of buildable pieces and which one is selected.</summary>
public class PieceTable : MonoBehaviour {
    public List<GameObject> m_pieces = new List<GameObject>();
    public Piece.PieceCategory m_selectedCategory;
    public int m_selectedPiece;
    public List<Piece> m_availablePieces = new List<Piece>();

    /// <summary>The pieces a player may choose now: the known ones, or every one building for free.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost) {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces) {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            // hideUnavailable and player are ignored in this stub, so every known enabled piece is
            // offered; the game, with hideUnavailable set, also leaves out pieces whose materials
            // the player does not have.
            if (noPlacementCost || knownRecipies.Contains(piece.m_name)) m_availablePieces.Add(piece);
        }
    }

    public List<Piece> GetPieces() => m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>()).Where(p => p != null).ToList();

    public Piece GetSelectedPiece() {
        List<Piece> pieces = GetPieces();
        if (pieces.Count == 0) return null;
        return pieces[Mathf.Clamp(m_selectedPiece, 0, pieces.Count - 1)];
    }

    public void SetSelectedPiece(Piece piece) {
        int i = GetPieces().FindIndex(p => p == piece || p.name == piece.name);
        if (i >= 0) { m_selectedPiece = i; m_selectedCategory = piece.m_category; }
    }
}

/// <summary>A piece's health, its support from what it rests on, its wear, and its breaking.</summary>
public class WearNTear : MonoBehaviour {
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public struct BoundData {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public static int s_rayMask;
    public static float s_updateInterval = 1f;
    static readonly Collider[] s_tempColliders = new Collider[128];

    public float m_health = 100f;
    public MaterialType m_materialType = MaterialType.Wood;
    public bool m_supports = true;
    /// <summary>A piece that never moves (its support may be kept); false for pieces riding something.</summary>
    public bool m_staticPosition = true;
    public Vector3 m_comOffset = Vector3.zero;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;

    public ZNetView m_nview;
    public Piece m_piece;
    public Collider[] m_colliders;
    public List<BoundData> m_bounds;
    public float m_support = 100f;
    float m_updateTimer;

    void Awake() {
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        GetMaterialProperties(out float maxSupport, out _, out _, out _);
        m_support = maxSupport;
        if (m_nview != null && m_nview.GetZDO() != null) {
            m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) => RPC_Damage(sender, HitData.Read(pkg)));
            m_nview.Register("RPC_Remove", RPC_Remove);
        }
        m_updateTimer = UnityEngine.Random.Range(0f, s_updateInterval);
        s_allInstances.Add(this);
    }

    void OnDestroy() { s_allInstances.Remove(this); }

    /// <summary>Wear and support are looked at every s_updateInterval seconds.</summary>
    void Update() {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < s_updateInterval) return;
        m_updateTimer = 0f;
        UpdateWear();
    }

    public void UpdateWear() {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_supports) UpdateSupport();
        if (!HaveSupport()) ApplyDamage(GetMaxHealth());
    }

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public float GetSupport() {
        if (m_nview == null || !m_nview.IsValid()) return m_support;
        return m_nview.IsOwner() ? m_support : m_nview.GetZDO().GetFloat(ZDOVars.s_support, m_support);
    }

    public bool HaveSupport() {
        if (!m_supports) return true;
        GetMaterialProperties(out _, out float minSupport, out _, out _);
        return GetSupport() >= minSupport;
    }

    public Vector3 GetCOM() => transform.position + transform.rotation * m_comOffset;

    /// <summary>How much support a material carries, the least it needs, and how much it loses per metre sideways and up.</summary>
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss) {
        switch (m_materialType) {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.1f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.08f; verticalLoss = 0.08f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.1f; verticalLoss = 0.07f; break;
            case MaterialType.Marble: maxSupport = 1500f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.1f; break;
            case MaterialType.Ashstone: maxSupport = 2000f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.1f; break;
            case MaterialType.Ancient: maxSupport = 5000f; minSupport = 100f; horizontalLoss = 0.3f; verticalLoss = 0.05f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f; break;
        }
    }

    /// <summary>The colliders of the piece and the boxes around them that support is looked for in.</summary>
    public void SetupColliders() {
        m_colliders = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        m_bounds = new List<BoundData>();
        foreach (Collider collider in m_colliders) {
            BoundData bound = new BoundData();
            if (collider is BoxCollider box) {
                bound.m_pos = box.transform.TransformPoint(box.center);
                bound.m_rot = box.transform.rotation;
                Vector3 lossy = box.transform.lossyScale;
                bound.m_size = new Vector3(lossy.x * box.size.x, lossy.y * box.size.y, lossy.z * box.size.z) * 0.5f;
            } else {
                bound.m_pos = collider.bounds.center;
                bound.m_rot = Quaternion.identity;
                bound.m_size = collider.bounds.extents;
            }
            bound.m_size += Vector3.one * 0.15f;
            m_bounds.Add(bound);
        }
    }

    /// <summary>Support from what the piece touches: the ground or anything that is no piece holds it fully; another piece
    /// passes on its own support less the loss over the distance.</summary>
    public void UpdateSupport() {
        if (m_colliders == null) SetupColliders();
        GetMaterialProperties(out float maxSupport, out _, out float horizontalLoss, out float verticalLoss);
        Vector3 com = GetCOM();
        float best = 0f;
        foreach (BoundData bound in m_bounds) {
            int n = Physics.OverlapBoxNonAlloc(bound.m_pos, bound.m_size, s_tempColliders, bound.m_rot, s_rayMask);
            for (int i = 0; i < n; i++) {
                Collider hit = s_tempColliders[i];
                if (hit == null || hit.isTrigger || Array.IndexOf(m_colliders, hit) >= 0) continue;
                if (hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic) continue;
                WearNTear other = hit.GetComponentInParent<WearNTear>();
                if (other == this) continue;
                if (other == null) {
                    if (hit.GetComponentInParent<Piece>() == null) { best = maxSupport; break; }
                    continue;
                }
                if (!other.m_supports) continue;
                float theirs = other.GetSupport();
                Vector3 point = FindSupportPoint(com, other, hit);
                Vector3 delta = com - point;
                float flat = new Vector3(delta.x, 0f, delta.z).magnitude;
                float up = Mathf.Max(0f, delta.y);
                float support = theirs - theirs * (horizontalLoss * flat + verticalLoss * up);
                best = Mathf.Max(best, Mathf.Min(support, theirs));
            }
            if (best >= maxSupport) break;
        }
        if (Heightmap.GetGroundHeight(com, out float ground) && m_bounds.Any(b => b.m_pos.y - b.m_size.y <= ground + 0.05f)) best = maxSupport;
        // A piece with no solid shape rests on nothing that could give way.
        if (m_bounds.Count == 0) best = maxSupport;
        best = Mathf.Min(best, maxSupport);
        m_support = best;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_support, best);
    }

    public static Vector3 FindSupportPoint(Vector3 com, WearNTear wnt, Collider otherCollider) {
        if (otherCollider == null) return wnt != null ? wnt.GetCOM() : com;
        return otherCollider.ClosestPoint(com);
    }

    /// <summary>A hit: sent to the owner, who takes it off the health.</summary>
    public bool Damage(HitData hit) {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (ZRoutedRpc.instance != null) m_nview.InvokeRPC("RPC_Damage", hit.Write());
        else if (m_nview.IsOwner()) RPC_Damage(ZDOMan.GetSessionID(), hit);
        return true;
    }

    public void RPC_Damage(long sender, HitData hit) {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        if (GetHealth() <= 0f) return;
        float damage = hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f);
        if (damage <= 0f) return;
        ApplyDamage(damage, hit);
        m_onDamaged?.Invoke();
    }

    public bool ApplyDamage(float damage, HitData hitData = null) {
        if (m_nview == null || !m_nview.IsValid()) return false;
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    /// <summary>Taken down by a player: the owner gives back the cost and destroys it.</summary>
    public void Remove(bool repairMode = false) {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (ZRoutedRpc.instance != null) m_nview.InvokeRPC("RPC_Remove");
        else if (m_nview.IsOwner()) RPC_Remove(ZDOMan.GetSessionID());
    }

    void RPC_Remove(long sender) {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Destroy(null, true);
    }

    /// <summary>Broken or removed: the cost dropped, the effects, the object destroyed everywhere.</summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false) {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_onDestroyed?.Invoke();
        if (m_piece != null) m_piece.DropResources(hitData);
        m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A workbench or other station pieces need near them.</summary>
public class CraftingStation : MonoBehaviour, Hoverable {
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;

    void Awake() { s_allStations.Add(this); }
    void OnDestroy() { s_allStations.Remove(this); }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public static bool HaveBuildStationInRange(string name, Vector3 point) => FindClosestStationInRange(name, point, 0f) != null;

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range) {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation station in s_allStations) {
            if (station == null || station.m_name != name) continue;
            float d = Vector3.Distance(station.transform.position, point);
            if (d < Mathf.Max(range, station.m_rangeBuild) && d < bestDistance) { bestDistance = d; best = station; }
        }
        return best;
    }
}
