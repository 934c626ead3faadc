// Stand-in for the game's Player, PlayerController and PlayerProfile: building (ghost, snapping, costs, placing and removing), hovering and using, attaching, teleporting, known pieces (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public class Player : Humanoid {
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public int m_placeRayMask;
    public int m_placeWaterRayMask;
    public int m_removeRayMask;
    public int m_interactMask;
    public bool m_noPlacementCost;

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    /// <summary>The ghost's turn about y in degrees (m_placeRotation steps, or a turn the host gives).</summary>
    public float m_placeYaw;
    public int m_manualSnapPoint = -1;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public RaycastHit[] m_raycastHoverHits = new RaycastHit[0];

    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public bool m_attached;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public bool m_attachedToShip;
    public bool m_sleeping;
    public IDoodadController m_doodadController;

    public bool m_teleporting;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public bool m_distantTeleport;

    public long m_playerID;
    public string m_playerName = "";
    /// <summary>Whether the last press of the use key used something (host-facing).</summary>
    public bool m_used;
    /// <summary>Every message this player was told, newest last (host-facing).</summary>
    public readonly List<string> m_messages = new List<string>();

    readonly List<Piece> m_tempPieces = new List<Piece>();
    readonly List<Transform> m_tempSnapPoints1 = new List<Transform>();
    readonly List<Transform> m_tempSnapPoints2 = new List<Transform>();
    GameObject m_ghostOf;
    GameObject m_lastPlaced;
    int m_comfortLevel;
    float m_knownTimer;
    float m_useHoldTimer;

    public Player() { m_health = 25f; }

    protected override void Awake() {
        m_faction = Faction.Players;
        base.Awake();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "Water");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        m_inventory.m_onChanged += OnInventoryChanged;
        s_players.Add(this);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Creates a player in the world at a point (host-facing): a ZNetView, a rigidbody, a capsule on the
    /// character layer, the Player and its PlayerController; as the local player it takes the profile's name,
    /// id and custom data and is told it spawned.</summary>
    public static Player Spawn(Vector3 position, PlayerProfile profile = null, bool local = true) {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 50f;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        go.AddComponent<ZSyncTransform>();
        go.SetActive(true);
        if (profile != null) {
            player.m_playerID = profile.GetPlayerID();
            player.m_playerName = profile.GetName();
            player.m_customData = profile.m_customData;
        }
        if (player.m_nview != null && player.m_nview.IsValid()) {
            player.m_nview.GetZDO().Set(ZDOVars.s_playerID, player.m_playerID);
            player.m_nview.GetZDO().Set("playerName", player.m_playerName);
        }
        if (local) SetLocalPlayer(player);
        player.OnSpawned(false);
        return player;
    }

    public static void SetLocalPlayer(Player player) { m_localPlayer = player; }

    public void OnSpawned(bool spawnValkyrie) {
        m_dead = false;
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        UpdateKnownRecipesList();
    }

    public override bool IsPlayer() => true;
    public override string GetHoverName() => GetPlayerName();
    public override string GetHoverText() => GetPlayerName();
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) {
        Player best = null;
        float bestDistance = float.MaxValue;
        foreach (Player p in s_players) {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance && d < maxRange) { bestDistance = d; best = p; }
        }
        return best;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool inChat = false) {
        m_messages.Add(msg);
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- stamina and skills ----
    public bool HaveStamina(float amount = 0f) => m_stamina > amount || m_noPlacementCost;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    /// <summary>
    /// Always 0 in this stub; the game's player reads the factor from its own skills.
    /// </summary>
    public float GetSkillFactor(Skills.SkillType skill) => 0f;

    // ---- the frame ----

    /// <summary>Whether the player takes keys now: no chat, console, menu, text field or inventory is open.</summary>
    public bool TakeInput() {
        bool chat = Chat.instance != null && Chat.instance.HasFocus();
        return !chat && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    public void Update() {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        if (this != m_localPlayer) return;
        bool takeInput = TakeInput();
        UpdateHover();
        // The use key works with the hammer in hand too; a steered doodad is let go of first
        if (takeInput) {
            bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltKeys");
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) {
                m_useHoldTimer = 0f;
                if (m_doodadController != null) { StopDoodadControl(); m_used = true; }
                else if (m_hovering != null) m_used = Interact(m_hovering, false, alt);
                else if (IsAttached()) { AttachStop(); m_used = true; }
                else m_used = false;
            } else if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) {
                m_useHoldTimer += dt;
                if (m_useHoldTimer > 0.2f && m_hovering != null) { m_useHoldTimer = 0f; m_used = Interact(m_hovering, true, alt); }
            }
        }
        UpdatePlacement(takeInput, dt);
        UpdateTeleport(dt);
        m_knownTimer += dt;
        if (m_knownTimer >= 1f) {
            m_knownTimer = 0f;
            UpdateKnownRecipesList();
            m_comfortLevel = SE_Rested.CalculateComfortLevel(this);
        }
    }

    protected void LateUpdate() {
        if (m_attached) {
            if (m_attachPoint == null) { AttachStop(); return; }
            // The body sits as the attach point does; the eye keeps looking where it looked
            Quaternion look = m_eye.rotation;
            transform.position = m_attachPoint.position;
            transform.rotation = m_attachPoint.rotation;
            m_eye.rotation = look;
            if (m_body != null) m_body.velocity = Vector3.zero;
        }
    }

    /// <summary>The controls of a frame: move, attack, jump... A steered doodad gets the moves instead.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false) {
        if (m_doodadController != null) {
            if (!m_doodadController.IsValid()) StopDoodadControl();
            else {
                m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
                if (jump) { StopDoodadControl(); if (IsAttached()) AttachStop(); }
                m_moveDir = Vector3.zero;
                return;
            }
        }
        if (IsAttached()) {
            if (jump || movedir.sqrMagnitude > 0.01f) AttachStop();
            m_moveDir = Vector3.zero;
            return;
        }
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        Quaternion yaw = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : transform.rotation;
        m_moveDir = movedir.sqrMagnitude > 1f ? (yaw * movedir).normalized : yaw * movedir;
        m_run = run && HaveStamina();
        if (jump) Jump();
    }

    // ---- hovering and using ----

    /// <summary>Where the player aims: from the camera when there is one, else from the eye.</summary>
    public Ray AimRay() {
        if (GameCamera.instance != null) return new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
        return new Ray(m_eye.position, m_eye.forward);
    }

    public void UpdateHover() {
        FindHoverObject(out GameObject hover, out Character hoverCreature);
        m_hovering = hover;
        m_hoveringCreature = hoverCreature;
    }

    public GameObject GetHoverObject() => m_hovering;

    public void FindHoverObject(out GameObject hover, out Character hoverCreature) {
        hover = null;
        hoverCreature = null;
        Ray ray = AimRay();
        m_raycastHoverHits = Physics.RaycastAll(ray.origin, ray.direction, 50f, m_interactMask).OrderBy(h => h.distance).ToArray();
        foreach (RaycastHit hit in m_raycastHoverHits) {
            Collider collider = hit.collider;
            if (collider == null || collider.transform.IsChildOf(transform)) continue;
            if (collider.isTrigger && collider.GetComponent<Hoverable>() == null) continue;
            if (m_placementGhost != null && collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == gameObject) continue;
            if (hoverCreature == null) {
                Character c = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<Character>() : collider.GetComponentInParent<Character>();
                if (c != null && !c.IsDead()) hoverCreature = c;
            }
            if (Vector3.Distance(m_eye.position, hit.point) < m_maxInteractDistance) {
                if (collider.GetComponent<Hoverable>() != null) hover = collider.gameObject;
                else if (collider.attachedRigidbody != null) hover = collider.attachedRigidbody.gameObject;
                else hover = collider.gameObject;
            }
            break;
        }
    }

    public bool Interact(GameObject go, bool hold, bool alt) {
        if (go == null || IsDead()) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    /// <summary>Turns the eye (and the camera) toward a point, first stepping within reach of it unless seated (host-facing).</summary>
    public void Aim(Vector3 point, float reach) {
        Vector3 away = m_eye.position - point;
        away.y = 0f;
        if (away.sqrMagnitude < 1e-4f) away = -transform.forward;
        if (Vector3.Distance(m_eye.position, point) > reach && !IsAttached()) Step(point, away, reach * 0.5f);
        SetLookDir(point - m_eye.position);
        if (GameCamera.instance != null) GameCamera.instance.transform.SetPositionAndRotation(m_eye.position, m_eye.rotation);
    }

    /// <summary>Stands so far from a point along a flat way, a little lower than it where the ground allows; turned
    /// about the point 45 degrees at a time where the eye would be inside something.</summary>
    void Step(Vector3 point, Vector3 away, float distance) {
        Vector3 feet = transform.position;
        for (int turn = 0; turn < 8; turn++) {
            feet = point + Quaternion.Euler(0f, (turn % 2 == 0 ? 45f : -45f) * ((turn + 1) / 2), 0f) * away.normalized * distance;
            feet.y = point.y;
            if (Heightmap.GetGroundHeight(feet, out float ground) && ground > feet.y - 3f) feet.y = Mathf.Max(ground, point.y - 1f);
            if (!Physics.OverlapSphere(feet + m_eye.localPosition, 0.2f, m_removeRayMask & ~LayerMask.GetMask("terrain")).Any(c => !c.isTrigger)) break;
        }
        transform.position = feet;
        if (m_body != null) m_body.velocity = Vector3.zero;
    }

    static Vector3 AimPoint(GameObject target) {
        Collider collider = target.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger);
        return collider != null ? collider.bounds.center : target.transform.position;
    }

    /// <summary>Looks at an object and hovers what the aim finds there (host-facing); returns the hovered object.</summary>
    public GameObject Hover(GameObject target) {
        if (target != null) Aim(AimPoint(target), m_maxInteractDistance * 0.6f);
        UpdateHover();
        return m_hovering;
    }

    /// <summary>Looks at an object and uses an item of the inventory on what is hovered there (host-facing).</summary>
    public bool UseItemOn(GameObject target, ItemDrop.ItemData item) {
        GameObject hovered = Hover(target);
        return hovered != null && item != null && UseItem(m_inventory, item, false, hovered);
    }

    // ---- attaching and steering ----

    public override bool IsAttached() => m_attached || m_attachedToShip;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null) {
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachedToShip = false;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_sleeping = isBed;
        if (hideWeapons) HideHandItems();
        // A seated eye sits lower than a standing one
        m_eye.localPosition = new Vector3(0f, m_height * (isBed ? 0.2f : 0.6f), 0f);
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
        if (m_body != null) { m_body.velocity = Vector3.zero; m_body.isKinematic = true; }
        m_moveDir = Vector3.zero;
    }

    public void AttachStop() {
        if (!m_attached) return;
        m_attached = false;
        m_sleeping = false;
        Transform point = m_attachPoint;
        m_attachPoint = null;
        m_eye.localPosition = new Vector3(0f, m_height * 0.9f, 0f);
        if (point != null) transform.position = point.position + point.rotation * m_detachOffset;
        if (m_body != null) { m_body.isKinematic = false; m_body.velocity = Vector3.zero; }
        StopDoodadControl();
    }

    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }

    public void StopDoodadControl() {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
    }

    // ---- teleporting ----

    public bool IsTeleporting() => m_teleporting;

    public bool IsTeleportable(bool allItemsAllowed = false) => allItemsAllowed || m_inventory.IsTeleportable();

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) {
        if (IsTeleporting()) return false;
        if (IsAttached()) AttachStop();
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    void UpdateTeleport(float dt) {
        if (!m_teleporting) return;
        // The move is made at once on the next frame in this stub; the game holds the player for a
        // while first and, for a distant teleport, waits for the target area to load.
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_lookDir = m_teleportTargetRot * Vector3.forward;
        if (m_body != null) m_body.velocity = Vector3.zero;
        m_teleporting = false;
    }

    // ---- known pieces ----

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    void OnInventoryChanged() {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    /// <summary>Learns the pieces of every build table in the inventory whose materials are known.</summary>
    public void UpdateKnownRecipesList() {
        OnInventoryChanged();
        List<PieceTable> tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        if (m_buildPieces != null && !tables.Contains(m_buildPieces)) tables.Add(m_buildPieces);
        foreach (PieceTable table in tables) {
            foreach (GameObject prefab in table.m_pieces) {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null || !piece.m_enabled || m_knownRecipes.Contains(piece.m_name)) continue;
                if (HaveRequirements(piece, RequirementMode.IsKnown)) AddKnownPiece(piece);
            }
        }
    }

    public void AddKnownPiece(Piece piece) {
        if (m_knownRecipes.Add(piece.m_name) && this == m_localPlayer)
            Message(MessageHud.MessageType.TopLeft, "$msg_newpiece: " + piece.m_name, 0, piece.m_icon);
    }

    // ---- building ----

    public bool NoCostCheat() => m_noPlacementCost;

    public override bool InPlaceMode() => m_buildPieces != null;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item == m_rightItem) SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        bool right = item != null && item == m_rightItem;
        base.UnequipItem(item, triggerEquipEffects);
        if (right) SetPlaceMode(null);
    }

    public void SetPlaceMode(PieceTable buildPieces) {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
        SetupPlacementGhost();
    }

    public void UpdateAvailablePiecesList() {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public PieceTable GetBuildPieces() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public void SetSelectedPiece(Piece piece) {
        if (m_buildPieces == null || piece == null) return;
        m_buildPieces.SetSelectedPiece(piece);
        SetupPlacementGhost();
    }

    /// <summary>A fresh ghost of the selected piece: its own network view off, colliders off, bodies still.</summary>
    public void SetupPlacementGhost() {
        Piece selected = GetSelectedPiece();
        GameObject prefab = selected != null ? selected.gameObject : null;
        if (m_placementGhost != null && m_ghostOf == prefab) return;
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        m_ghostOf = prefab;
        if (prefab == null) return;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = was; }
        m_placementGhost.name = prefab.name;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) if (ghostLayer >= 0) t.gameObject.layer = ghostLayer;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (Rigidbody b in m_placementGhost.GetComponentsInChildren<Rigidbody>(true)) { b.isKinematic = true; b.useGravity = false; }
        m_placementGhost.SetActive(false);
    }

    /// <summary>Shows the ghost; a ghost woken only now still makes no ZDO.</summary>
    void ShowGhost() {
        if (m_placementGhost.activeSelf) return;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost.SetActive(true); }
        finally { ZNetView.m_forceDisableInit = was; }
    }

    public void SetPlacementGhostValid(bool valid) {
        if (m_placementGhost == null) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (piece != null) piece.SetInvalidPlacementHeightlight(!valid);
    }

    /// <summary>Build mode each frame: the ghost follows the aim; attack places, remove takes down.</summary>
    public void UpdatePlacement(bool takeInput, float dt) {
        if (!InPlaceMode()) {
            if (m_placementGhost != null) m_placementGhost.SetActive(false);
            return;
        }
        SetupPlacementGhost();
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Remove") || ZInput.GetButtonDown("JoyRemove")) RemovePiece();
        if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")) {
            Piece selected = GetSelectedPiece();
            if (selected != null) TryPlacePiece(selected);
        }
        float scroll = ZInput.GetMouseScrollWheel();
        if (ZInput.GetButtonDown("JoyRotate") || scroll != 0f) {
            m_placeRotation += scroll < 0f ? -1 : 1;
            m_placeYaw = m_placeRotation * m_placeRotationDegrees;
        }
    }

    public void UpdatePlacementGhost(bool flashGuardStone) {
        if (m_placementGhost == null) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        bool water = piece != null && piece.m_waterPiece;
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider waterSurface, water)) {
            m_placementStatus = PlacementStatus.Invalid;
            m_placementGhost.SetActive(false);
            SetPlacementGhostValid(false);
            return;
        }
        m_placementStatus = PlacementStatus.Valid;
        ShowGhost();
        Quaternion turn = Quaternion.Euler(0f, m_placeYaw, 0f);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = turn;

        if (piece != null) {
            m_tempPieces.Clear();
            if (FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out Transform a, out Transform b, m_tempPieces))
                m_placementGhost.transform.position += b.position - a.position;
            if (piece.m_groundOnly && heightmap == null) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_waterPiece && waterSurface == null) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_noInWater && waterSurface != null) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_notOnWood && hitPiece != null) {
                WearNTear wear = hitPiece.GetComponent<WearNTear>();
                if (wear != null && (wear.m_materialType == WearNTear.MaterialType.Wood || wear.m_materialType == WearNTear.MaterialType.HardWood))
                    m_placementStatus = PlacementStatus.Invalid;
            }
            if (piece.m_notOnFloor && hitPiece != null) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_onlyInTeleportArea && !EffectArea.IsPointInsideArea(m_placementGhost.transform.position, EffectArea.Type.Teleport, 0f))
                m_placementStatus = PlacementStatus.NoTeleportArea;
            if (m_placementStatus == PlacementStatus.Valid && !PrivateArea.CheckAccess(m_placementGhost.transform.position, piece.GetRadius(), flashGuardStone))
                m_placementStatus = PlacementStatus.PrivateZone;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>The aim ray against what may be built on, within reach: the point, its normal, the piece, the terrain or water hit.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water) {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Ray ray = AimRay();
        int mask = water ? m_placeWaterRayMask : m_placeRayMask;
        int waterLayer = LayerMask.NameToLayer("Water");
        foreach (RaycastHit hit in Physics.RaycastAll(ray.origin, ray.direction, 50f, mask).OrderBy(h => h.distance)) {
            Collider collider = hit.collider;
            if (collider == null || collider.isTrigger || collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            // As the game: nothing is built on a body physics moves (a vehicle), the mod's patches answer for those
            if (collider.attachedRigidbody != null || Vector3.Distance(m_eye.position, hit.point) >= m_maxPlaceDistance) return false;
            point = hit.point;
            normal = hit.normal;
            piece = collider.GetComponentInParent<Piece>();
            heightmap = collider.GetComponent<Heightmap>();
            // On the ground, at the ground's own height
            if (heightmap != null && Heightmap.GetGroundHeight(point, out float ground)) point.y = ground;
            waterSurface = collider.gameObject.layer == waterLayer ? collider : null;
            return true;
        }
        return false;
    }

    /// <summary>The closest pair of the ghost's snap points and the snap points of pieces near it.</summary>
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces) {
        a = null;
        b = null;
        Piece own = ghost.GetComponent<Piece>();
        if (own == null) return false;
        m_tempSnapPoints1.Clear();
        own.GetSnapPoints(m_tempSnapPoints1);
        m_tempSnapPoints2.Clear();
        Piece.GetSnapPoints(ghost.position, 10f, m_tempSnapPoints2, pieces);
        float best = float.MaxValue;
        for (int i = 0; i < m_tempSnapPoints1.Count; i++) {
            if (m_manualSnapPoint >= 0 && i != m_manualSnapPoint) continue;
            Transform mine = m_tempSnapPoints1[i];
            foreach (Transform other in m_tempSnapPoints2) {
                if (other.IsChildOf(ghost)) continue;
                float d = Vector3.Distance(mine.position, other.position);
                if (d < maxSnapDistance && d < best) { best = d; a = mine; b = other; }
            }
        }
        return a != null;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode) {
        if (piece == null) return false;
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild && !m_noPlacementCost
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        if (mode == RequirementMode.CanBuild && m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0]) {
            if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            switch (mode) {
                case RequirementMode.IsKnown: if (!m_knownMaterial.Contains(name)) return false; break;
                case RequirementMode.CanAlmostBuild: if (!m_inventory.HaveItem(name)) return false; break;
                default: if (m_inventory.CountItems(name) < req.m_amount) return false; break;
            }
        }
        return true;
    }

    /// <summary>Places the piece where the ghost stands when the placement is valid and the cost is at hand.</summary>
    public bool TryPlacePiece(Piece piece) {
        if (piece == null || m_placementGhost == null) return false;
        // As the game: the ghost is brought up to date (and the guard stones flash) before the status is read
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid) {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.PrivateZone ? "$msg_privatezone" : "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    void PlacePiece(Piece piece, Vector3 pos, Quaternion rot) {
        GameObject built = Instantiate(piece.gameObject, pos, rot);
        if (!built.activeSelf) built.SetActive(true);
        m_lastPlaced = built;
        Piece placed = built.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, built.transform, 1f);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel = 0, int itemQuality = -1, int multiplier = 1) {
        if (requirements == null) return;
        foreach (Piece.Requirement req in requirements) {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>Takes down the piece under the aim when it may be removed.</summary>
    public bool RemovePiece() {
        Ray ray = AimRay();
        foreach (RaycastHit hit in Physics.RaycastAll(ray.origin, ray.direction, 50f, m_removeRayMask).OrderBy(h => h.distance)) {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            return piece != null && RemoveThis(piece);
        }
        return false;
    }

    bool RemoveThis(Piece piece) {
        if (!piece.m_canBeRemoved) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        if (!CheckCanRemovePiece(piece)) return false;
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else {
            nview.ClaimOwnership();
            piece.DropResources();
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject); else Destroy(piece.gameObject);
        }
        return true;
    }

    public bool CheckCanRemovePiece(Piece piece) {
        if (m_noPlacementCost || piece.m_craftingStation == null) return true;
        if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return true;
    }

    // ---- host-facing building helpers ----

    /// <summary>Gives the player items by prefab name and equips the first hammer-like tool found (host-facing).</summary>
    public ItemDrop.ItemData Give(string prefabName, int amount = 1) {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = m_inventory.AddItem(prefab, amount);
        OnInventoryChanged();
        return item;
    }

    /// <summary>Equips the first item in the inventory that carries build pieces (the hammer), entering build mode (host-facing).</summary>
    public bool EquipHammer() {
        ItemDrop.ItemData tool = m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
        return tool != null && (tool == m_rightItem || EquipItem(tool));
    }

    /// <summary>Builds a piece the way a player does (host-facing): selects it on the hammer, aims the ghost at the
    /// point with the given turn, runs the ghost update and the placement. Returns the placed object or null.</summary>
    public GameObject PlacePiece(GameObject prefab, Vector3 pos, Quaternion rot) {
        if (prefab == null) return null;
        if (!InPlaceMode()) EquipHammer();
        if (!InPlaceMode()) { Message(MessageHud.MessageType.Center, "$msg_nohammer"); return null; }
        Piece piece = m_buildPieces.m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>())
            .FirstOrDefault(p => p != null && (p.gameObject == prefab || p.name == prefab.name));
        if (piece == null) { Message(MessageHud.MessageType.Center, "$msg_notonhammer"); return null; }
        UpdateKnownRecipesList();
        if (!m_noPlacementCost && !m_knownRecipes.Contains(piece.m_name)) { Message(MessageHud.MessageType.Center, "$msg_unknownpiece"); return null; }
        SetSelectedPiece(piece);
        m_placeYaw = rot.eulerAngles.y;
        Aim(pos, m_maxPlaceDistance * 0.6f);
        UpdatePlacementGhost(false);
        m_lastPlaced = null;
        if (!TryPlacePiece(piece)) return null;
        // The builder steps aside, to the piece's left, out of what now stands where it stood
        Vector3 feet = transform.position;
        if (Physics.OverlapCapsule(feet + Vector3.up * 0.4f, feet + Vector3.up * 1.4f, 0.4f)
                .Any(c => !c.isTrigger && c.transform.IsChildOf(m_lastPlaced.transform)))
            Step(m_lastPlaced.transform.position, m_lastPlaced.transform.rotation * Vector3.left, m_maxPlaceDistance * 0.4f);
        return m_lastPlaced;
    }

    /// <summary>Takes a placed piece down the way a player does (host-facing): aims at it and removes what the aim hits.</summary>
    public bool Remove(GameObject piece) {
        if (piece == null) return false;
        if (!InPlaceMode()) EquipHammer();
        Aim(AimPoint(piece), m_maxPlaceDistance * 0.6f);
        return RemovePiece();
    }
}

/// <summary>Reads the move keys each physics step and hands them to the player.</summary>
public class PlayerController : MonoBehaviour {
    public Player m_character;
    public ZNetView m_nview;

    void Awake() {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool TakeInput() {
        bool chat = Chat.instance != null && Chat.instance.HasFocus();
        return !chat && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    void FixedUpdate() {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput()) {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        bool attack = ZInput.GetButton("Attack") && !m_character.InPlaceMode();
        bool secondary = ZInput.GetButton("SecondaryAttack") && !m_character.InPlaceMode();
        bool block = ZInput.GetButton("Block");
        m_character.SetControls(move, attack, attack, secondary, secondary, block, block, ZInput.GetButtonDown("Jump"),
            ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false);
    }
}

/// <summary>A player's saved data: name, id, the custom spawn point and custom data, kept in a small file.</summary>
public class PlayerProfile {
    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    public Vector3 m_customSpawnPoint;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_logoutPoint;
    public bool m_haveLogoutPoint;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public PlayerProfile() : this(null) { }

    public PlayerProfile(string filename) {
        m_filename = filename ?? "";
        m_playerName = string.IsNullOrEmpty(filename) ? "Player" : Path.GetFileNameWithoutExtension(filename);
        m_playerID = Math.Abs((long)(uint)Guid.NewGuid().GetHashCode() * 7919L + 1);
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void SetCustomSpawnPoint(Vector3 point) { m_haveCustomSpawnPoint = true; m_customSpawnPoint = point; }
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void ClearCustomSpawnPoint() { m_haveCustomSpawnPoint = false; }
    public bool HaveLogoutPoint() => m_haveLogoutPoint;

    /// <summary>
    /// This stub writes a tab-separated text file; the game keeps profiles in its own binary
    /// format, so the two cannot read each other's files.
    /// </summary>
    public bool Save() {
        if (string.IsNullOrEmpty(m_filename)) return false;
        var lines = new List<string> {
            "name\t" + Escape(m_playerName), "id\t" + m_playerID.ToString(CultureInfo.InvariantCulture),
            "spawn\t" + (m_haveCustomSpawnPoint ? Vec(m_customSpawnPoint) : "-"),
            "logout\t" + (m_haveLogoutPoint ? Vec(m_logoutPoint) : "-")
        };
        foreach (KeyValuePair<string, string> pair in m_customData) lines.Add("data\t" + Escape(pair.Key) + "\t" + Escape(pair.Value));
        string dir = Path.GetDirectoryName(Path.GetFullPath(m_filename));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(m_filename, lines);
        return true;
    }

    public bool Load() {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(m_filename)) return false;
        m_customData.Clear();
        foreach (string line in File.ReadAllLines(m_filename)) {
            string[] f = line.Split('\t');
            switch (f[0]) {
                case "name": m_playerName = Unescape(f[1]); break;
                case "id": long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out m_playerID); break;
                case "spawn": m_haveCustomSpawnPoint = ParseVec(f[1], out m_customSpawnPoint); break;
                case "logout": m_haveLogoutPoint = ParseVec(f[1], out m_logoutPoint); break;
                case "data": if (f.Length >= 3) m_customData[Unescape(f[1])] = Unescape(f[2]); break;
            }
        }
        return true;
    }

    static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
    static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
    static string Vec(Vector3 v) => string.Join(";", new[] { v.x, v.y, v.z }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
    static bool ParseVec(string s, out Vector3 v) {
        v = Vector3.zero;
        string[] p = s.Split(';');
        if (p.Length != 3) return false;
        v = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
        return true;
    }
}
