// Stand-in for the game's creatures' AI, beds, portals, fires and stations, effects, hits, terrain, wards and small world pieces (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A creature's brain: each frame the owner runs UpdateAI, which walks, wanders or flees through MoveTo.</summary>
public class BaseAI : MonoBehaviour {
    public static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public float m_fleeRange = 25f;
    public Character m_character;
    public ZNetView m_nview;
    public bool m_alerted;
    protected Vector3 m_spawnPoint;
    protected Vector3 m_randomMoveTarget;
    protected float m_randomMoveTimer;

    protected virtual void Awake() {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy() { s_instances.Remove(this); }

    protected virtual void Update() {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        if (m_character != null && m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt) => m_character != null;

    public void SetAlerted(bool alert) { m_alerted = alert; }

    public void StopMoving() {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    protected void MoveTowards(Vector3 dir, bool run) {
        if (m_character == null) return;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) { StopMoving(); return; }
        dir.Normalize();
        m_character.m_run = run;
        m_character.SetLookDir(dir);
        m_character.SetMoveDir(dir);
    }

    /// <summary>Walks toward a point; true once within the distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run) {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= Mathf.Max(0.2f, dist)) { StopMoving(); return true; }
        MoveTowards(delta, run);
        return false;
    }

    /// <summary>Runs away from a point; true once far enough from it.</summary>
    public bool Flee(float dt, Vector3 from) {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.magnitude >= m_fleeRange) { StopMoving(); return true; }
        if (away.sqrMagnitude < 1e-4f) away = transform.forward;
        MoveTowards(away, true);
        return false;
    }

    /// <summary>Wanders around where it was born, a new spot now and then.</summary>
    public void IdleMovement(float dt) {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer >= m_randomMoveInterval) {
            m_randomMoveTimer = 0f;
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }
}

/// <summary>A hostile creature: goes for its target, else wanders.</summary>
public class MonsterAI : BaseAI {
    public Character m_targetCreature;
    public float m_attackRange = 1.5f;

    public override bool UpdateAI(float dt) {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
            m_targetCreature = null;
        if (m_targetCreature == null && m_alerted) {
            Player near = Player.GetClosestPlayer(transform.position, m_viewRange);
            if (near != null && !near.IsDead()) m_targetCreature = near;
        }
        if (m_targetCreature != null) MoveTo(dt, m_targetCreature.transform.position, m_attackRange, true);
        else IdleMovement(dt);
        return true;
    }
}

/// <summary>A shy animal: runs from players close by, else wanders.</summary>
public class AnimalAI : BaseAI {
    public float m_afraidRange = 8f;

    public override bool UpdateAI(float dt) {
        if (!base.UpdateAI(dt)) return false;
        Player near = m_character != null && !m_character.IsTamed() ? Player.GetClosestPlayer(transform.position, m_afraidRange) : null;
        if (near != null || m_alerted) {
            if (near != null) m_alerted = true;
            Vector3 from = near != null ? near.transform.position : transform.position - transform.forward;
            if (Flee(dt, from)) m_alerted = false;
        } else IdleMovement(dt);
        return true;
    }
}

public class Tameable : MonoBehaviour {
    public Character m_character;
    void Awake() { m_character = GetComponent<Character>(); }
    /// <summary>
    /// Tame here only sets the character's tamed flag. There are no effects and no taming progress
    /// from feeding, unlike the game's Tameable.
    /// </summary>
    public void Tame() { if (m_character != null) m_character.m_tamed = true; }
}

/// <summary>A bed: whose it is, and the spawn point it sets in its owner's profile.</summary>
public class Bed : MonoBehaviour, Hoverable, Interactable {
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner", 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up * 0.5f;

    public string GetHoverText() => "$piece_bed" + (GetOwner() != 0L ? " ( " + GetOwnerName() + " )" : " ( $piece_bed_unclaimed )") + "\n[$KEY_Use] $piece_bed_setspawn";
    public string GetHoverName() => "$piece_bed";

    /// <summary>Claims an unowned bed and makes the user's own bed the spawn point.</summary>
    public bool Interact(Humanoid human, bool repeat, bool alt) {
        if (repeat || !(human is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        long owner = GetOwner();
        if (owner == 0L) {
            if (m_nview.IsOwner()) RPC_SetOwner(0L, player.GetPlayerID(), player.GetPlayerName());
            else m_nview.InvokeRPC("SetOwner", player.GetPlayerID(), player.GetPlayerName());
            owner = player.GetPlayerID();
        }
        if (owner != player.GetPlayerID()) { human.Message(MessageHud.MessageType.Center, "$msg_bedtaken"); return false; }
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return false;
        profile.SetCustomSpawnPoint(GetSpawnPoint());
        human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    void RPC_SetOwner(long sender, long uid, string name) {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("owner", uid);
        m_nview.GetZDO().Set("ownerName", name);
    }
}

/// <summary>A portal: its tag, its link to the far portal, and sending a player through.</summary>
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver {
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Color m_colorUnconnected = Color.white;
    public Color m_colorTargetfound = new Color(1f, 0.5f, 0f);
    public GameObject m_target_found;
    public MeshRenderer m_model;
    public EffectList m_connected = new EffectList();
    public bool m_hadTarget;
    public ZNetView m_nview;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("SetTag", RPC_SetTag);
    }

    void Update() {
        bool found = TargetFound();
        if (m_target_found != null && m_target_found.activeSelf != found) m_target_found.SetActive(found);
        if (found && !m_hadTarget) m_connected.Create(transform.position, transform.rotation, null, 1f);
        m_hadTarget = found;
    }

    public string GetHoverText() => "$piece_portal $piece_portal_tag: \"" + GetText() + "\"\n[$KEY_Use] $piece_portal_settag";
    public string GetHoverName() => "$piece_portal";

    public bool Interact(Humanoid human, bool hold, bool alt) {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) { human.Message(MessageHud.MessageType.Center, "$piece_noaccess"); return true; }
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text) {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_SetTag(0L, text);
        else m_nview.InvokeRPC("SetTag", text);
    }

    void RPC_SetTag(long sender, string tag) {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || GetText() == tag) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_tag, tag ?? "");
    }

    public ZDOID Target() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
    public bool HaveTarget() => !Target().IsNone();
    public bool TargetFound() => HaveTarget() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(Target()) != null;

    /// <summary>Sends a player to the linked portal, in front of it.</summary>
    public void Teleport(Player player) {
        if (player == null) return;
        if (!TargetFound()) { player.Message(MessageHud.MessageType.Center, "$msg_portal_notconnected"); return; }
        if (!player.IsTeleportable(m_allowAllItems)) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        ZDO target = ZDOMan.instance.GetZDO(Target());
        Quaternion rot = target.GetRotation();
        Vector3 pos = target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(pos, rot, true);
    }
}

/// <summary>The portal's trigger: a local player stepping in is sent through.</summary>
public class TeleportWorldTrigger : MonoBehaviour {
    public TeleportWorld m_teleportWorld;

    void Awake() {
        if (m_teleportWorld == null) m_teleportWorld = GetComponentInParent<TeleportWorld>();
    }

    public void OnTriggerEnter(Collider colliderIn) {
        Player player = colliderIn != null ? colliderIn.GetComponentInParent<Player>() : null;
        if (player == null || player != Player.m_localPlayer || m_teleportWorld == null) return;
        m_teleportWorld.Teleport(player);
    }
}

/// <summary>A fire or torch: fuel in its ZDO, burnt over time, added from the inventory.</summary>
public class Fireplace : MonoBehaviour, Hoverable, Interactable {
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;
    float m_lastTime = -1f;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    void Update() {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel) {
            float now = Time.time;
            if (m_lastTime >= 0f) {
                float fuel = GetFuel();
                if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - (now - m_lastTime) / Mathf.Max(0.01f, m_secPerFuel)));
            }
            m_lastTime = now;
        }
        if (m_enabledObject != null && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public string GetHoverText() => m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + (int)m_maxFuel + " )";
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || m_fuelItem == null || m_nview == null || !m_nview.IsValid()) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel); return false; }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuel); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        if (m_nview.IsOwner()) RPC_AddFuel(0L); else m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        if (item == null || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, false);
    }

    void RPC_AddFuel(long sender) {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation, null, 1f);
    }
}

/// <summary>A cooking station: raw items on its slots turn cooked over time, then burnt; fuel when it uses fuel.</summary>
public class CookingStation : MonoBehaviour, Hoverable, Interactable {
    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public List<ItemDrop> m_incompatibleItems = new List<ItemDrop>();
    public bool m_canOvercookItems = true;
    public ItemDrop m_overCookedItem;
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public bool m_canGiveBonusYield;
    public string m_cookStat = "";
    public string m_burntStat = "";
    public string m_bonusStat = "";
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public EffectList m_addFuelEffects = new EffectList();
    public string m_addItemTooltip = "$piece_cstand_cook";
    public string m_noCookableItemsMessage = "$msg_nocookitems";
    public string m_fullyCookedTooltip = "";
    public float m_spawnForce = 5f;
    public ParticleSystem[] m_donePS = new ParticleSystem[0];
    public ParticleSystem[] m_burntPS = new ParticleSystem[0];
    public bool m_requireFire = true;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public Switch m_addFoodSwitch;
    public GameObject m_haveFireObject;
    public ZNetView m_nview;
    float m_lastTime = -1f;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        WireSwitch();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    void Start() { WireSwitch(); }

    /// <summary>The add-food switch puts food on (a use) or the used item (an item used on it).</summary>
    void WireSwitch() {
        if (m_addFoodSwitch == null) return;
        m_addFoodSwitch.m_onUse = (caller, user, item) => item != null ? UseItem(user, item) : Interact(user, false, false);
        m_addFoodSwitch.m_onHover = () => GetHoverText();
    }

    string SlotKey(int i) => "slot" + i;
    string SlotTimeKey(int i) => "slot" + i + "_time";
    public string GetSlot(int i) => m_nview.GetZDO().GetString(SlotKey(i), "");
    public float GetSlotTime(int i) => m_nview.GetZDO().GetFloat(SlotTimeKey(i), 0f);
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    ItemConversion ConversionFrom(string prefab) => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == prefab);
    ItemConversion ConversionTo(string prefab) => m_conversion.FirstOrDefault(c => c.m_to != null && c.m_to.gameObject.name == prefab);
    bool Lit() => (!m_useFuel || GetFuel() > 0f) && (!m_requireFire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0.5f) != null);

    /// <summary>The owner cooks: each slot's time grows while the station is lit; raw turns cooked, cooked turns burnt.</summary>
    void Update() {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float now = Time.time;
        float dt = m_lastTime < 0f ? 0f : now - m_lastTime;
        m_lastTime = now;
        bool lit = Lit();
        if (m_haveFireObject != null && m_haveFireObject.activeSelf != lit) m_haveFireObject.SetActive(lit);
        if (dt <= 0f || !lit) return;
        ZDO zdo = m_nview.GetZDO();
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++) {
            string item = GetSlot(i);
            if (item == "" || (m_overCookedItem != null && item == m_overCookedItem.name)) continue;
            cooking = true;
            float time = GetSlotTime(i) + dt;
            zdo.Set(SlotTimeKey(i), time);
            ItemConversion raw = ConversionFrom(item);
            if (raw != null && time > raw.m_cookTime) {
                zdo.Set(SlotKey(i), raw.m_to.gameObject.name);
                zdo.Set(SlotTimeKey(i), 0f);
                m_doneEffect.Create(m_slots[i].position, Quaternion.identity, null, 1f);
                continue;
            }
            ItemConversion done = ConversionTo(item);
            if (done != null && m_canOvercookItems && m_overCookedItem != null && time > done.m_cookTime) {
                zdo.Set(SlotKey(i), m_overCookedItem.gameObject.name);
                m_overcookedEffect.Create(m_slots[i].position, Quaternion.identity, null, 1f);
            }
        }
        if (m_useFuel && (cooking || m_useFueldWhileEmpty)) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / Mathf.Max(0.01f, m_secPerFuel)));
    }

    public string GetHoverText() => m_name + "\n[$KEY_Use] " + m_addItemTooltip;
    public string GetHoverName() => m_name;

    /// <summary>Takes a done item off, else puts the first cookable item of the inventory on a free slot.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        for (int i = 0; i < m_slots.Length; i++) {
            string item = GetSlot(i);
            if (item != "" && ConversionFrom(item) == null) {
                if (m_nview.IsOwner()) RPC_RemoveDoneItem(0L, i); else m_nview.InvokeRPC("RPC_RemoveDoneItem", i);
                return true;
            }
        }
        ItemDrop.ItemData cookable = user.GetInventory().GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && ConversionFrom(it.m_dropPrefab.name) != null);
        if (cookable == null) { user.Message(MessageHud.MessageType.Center, m_noCookableItemsMessage); return false; }
        return UseItem(user, cookable);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        if (item == null || item.m_dropPrefab == null || ConversionFrom(item.m_dropPrefab.name) == null) return false;
        if (m_requireFire && !Lit()) { user.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        if (m_useFuel && GetFuel() <= 0f) { user.Message(MessageHud.MessageType.Center, "$msg_nofuel"); return false; }
        if (Enumerable.Range(0, m_slots.Length).All(i => GetSlot(i) != "")) { user.Message(MessageHud.MessageType.Center, "$msg_nocookroom"); return false; }
        user.GetInventory().RemoveItem(item, 1);
        if (m_nview.IsOwner()) RPC_AddItem(0L, item.m_dropPrefab.name); else m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    void RPC_AddItem(long sender, string item) {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++) {
            if (GetSlot(i) != "") continue;
            m_nview.GetZDO().Set(SlotKey(i), item);
            m_nview.GetZDO().Set(SlotTimeKey(i), 0f);
            m_addEffect.Create(m_slots[i].position, Quaternion.identity, null, 1f);
            return;
        }
    }

    void RPC_AddFuel(long sender) {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_addFuelEffects.Create(transform.position, transform.rotation, null, 1f);
    }

    void RPC_RemoveDoneItem(long sender, int slot) {
        if (!m_nview.IsOwner() || slot < 0 || slot >= m_slots.Length) return;
        string item = GetSlot(slot);
        if (item == "") return;
        m_nview.GetZDO().Set(SlotKey(slot), "");
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        Transform at = m_spawnPoint != null ? m_spawnPoint : m_slots[slot];
        if (prefab != null) Instantiate(prefab, at.position, at.rotation);
        m_pickEffector.Create(at.position, Quaternion.identity, null, 1f);
    }
}

/// <summary>A hover box that hands its use to whoever set m_onUse (a station's add-food spot).</summary>
public class Switch : MonoBehaviour, Hoverable, Interactable {
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public string m_name = "";
    public string m_hoverText = "";
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
}

/// <summary>A puff of smoke that fades after its time; the game keeps count of them.</summary>
public class Smoke : MonoBehaviour {
    static readonly List<Smoke> s_smoke = new List<Smoke>();
    public float m_ttl = 10f;
    float m_time;
    bool m_fading;

    void Awake() { s_smoke.Add(this); }
    void OnDestroy() { s_smoke.Remove(this); }

    void Update() {
        m_time += Time.deltaTime;
        if (m_time > m_ttl || m_fading) Destroy(gameObject);
    }

    public void StartFadeOut() { m_fading = true; }
    public static int GetTotalSmoke() => s_smoke.Count;
    public static void FadeOldest() {
        Smoke oldest = s_smoke.FirstOrDefault(s => s != null && !s.m_fading);
        if (oldest != null) oldest.StartFadeOut();
    }
}

/// <summary>Burns what is put in it.</summary>
public class Incinerator : MonoBehaviour {
    /// <summary>
    /// The stub holds only its network view and burns nothing. The game's incinerator destroys the
    /// items in its container when it is used.
    /// </summary>
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
}

/// <summary>The game's sound mixer groups.</summary>
public class AudioMan : MonoBehaviour {
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>A smelter: its fuel item is what the mod reads.</summary>
public class Smelter : MonoBehaviour {
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
}

/// <summary>A cart: its rigidbodies, and whether someone pulls it.</summary>
public class Vagon : MonoBehaviour {
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public Rigidbody m_body;
    public Rigidbody[] m_bodies = new Rigidbody[0];
    public ZNetView m_nview;
    public Character m_attachedTo;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_bodies = GetComponentsInChildren<Rigidbody>();
        m_instances.Add(this);
    }

    void OnDestroy() { m_instances.Remove(this); }
    public bool IsAttached() => m_attachedTo != null;
}

public class Ship : MonoBehaviour {
    public Rigidbody m_body;
    public ZNetView m_nview;
    void Awake() { m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); }
}

/// <summary>A door: open or shut in its ZDO, with the effects of each.</summary>
public class Door : MonoBehaviour, Hoverable, Interactable {
    public string m_name = "door";
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("state", 0) : 0;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.ClaimOwnership();
        // This stub's door state is only ever 0 or 1, and it needs no key. The game's door can
        // also open to -1, swinging away from the user, and can require a key item.
        int open = GetState() == 0 ? 1 : 0;
        m_nview.GetZDO().Set("state", open);
        (open != 0 ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation, null, 1f);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A sign with text.</summary>
public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver {
    public string m_name = "sign";
    public int m_characterLimit = 50;
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) { m_nview.ClaimOwnership(); m_nview.GetZDO().Set(ZDOVars.s_text, text ?? ""); } }
    public string GetHoverText() => "\"" + GetText() + "\"";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) {
        if (hold) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A fallen log: hits take it down, and it is gone at no health.</summary>
public class TreeLog : MonoBehaviour {
    public float m_health = 60f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void Damage(HitData hit) {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f);
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, null, 1f);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

/// <summary>A ward: only its permitted players may build or open things within its radius.</summary>
public class PrivateArea : MonoBehaviour {
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    public ZNetView m_nview;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() => m_nview == null || !m_nview.IsValid() ? m_enabledByDefault : m_nview.GetZDO().GetBool("enabled", m_enabledByDefault);
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    public bool IsPermitted(long playerID) {
        if (playerID == GetCreator()) return true;
        string list = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("permitted", "") : "";
        return list.Split(',').Contains(playerID.ToString());
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the local player may act at a point: no enabled ward that does not permit them covers it.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) {
        Player player = Player.m_localPlayer;
        long me = player != null ? player.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas) {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (!area.IsPermitted(me)) return false;
        }
        return true;
    }
}

/// <summary>An area with effects (heat, fire, a base, no monsters...), the box of its collider.</summary>
public class EffectArea : MonoBehaviour {
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public static readonly List<KeyValuePair<Bounds, EffectArea>> s_BurningAreas = new List<KeyValuePair<Bounds, EffectArea>>();

    public Type m_type = Type.None;
    public KeyValuePair<Bounds, EffectArea> burnCloseToArea;
    Collider m_collider;

    void Awake() {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
        if ((m_type & Type.Burning) != 0 && m_collider != null) {
            burnCloseToArea = new KeyValuePair<Bounds, EffectArea>(m_collider.bounds, this);
            s_BurningAreas.Add(burnCloseToArea);
        }
    }

    void OnDestroy() {
        s_allAreas.Remove(this);
        s_BurningAreas.Remove(burnCloseToArea);
    }

    bool Covers(Vector3 point, float radius) {
        if (m_collider == null) m_collider = GetComponent<Collider>();
        if (m_collider == null) return Vector3.Distance(transform.position, point) <= radius;
        Bounds b = m_collider.bounds;
        b.Expand(radius * 2f);
        return b.Contains(point);
    }

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(a => a != null && a.isActiveAndEnabled && (a.m_type & type) != 0 && a.Covers(point, radius));
}

/// <summary>A list of effect prefabs made together at a place.</summary>
[Serializable]
public class EffectList {
    [Serializable]
    public class EffectData {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);

    /// <summary>Makes each enabled effect at the place, attached to the parent where the effect asks.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, Action<GameObject> created = null) {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData effect in m_effectPrefabs) {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform)) parent = Utils.FindChild(baseParent, effect.m_childTransform) ?? baseParent;
            Quaternion rot = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rot);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if ((effect.m_attach || effect.m_follow) && parent != null) {
                go.transform.SetParent(parent, true);
                if (effect.m_inheritParentScale) go.transform.localScale = Vector3.one;
            }
            made.Add(go);
            created?.Invoke(go);
        }
        return made.ToArray();
    }
}

/// <summary>A hit: its damage by kind, where and which way, how hard it pushes, who dealt it.</summary>
public class HitData {
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Boulder }

    [Serializable]
    public struct DamageTypes {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public bool HaveDamage() => m_damage > 0f || m_blunt > 0f || m_slash > 0f || m_pierce > 0f || m_chop > 0f || m_pickaxe > 0f
            || m_fire > 0f || m_frost > 0f || m_lightning > 0f || m_poison > 0f || m_spirit > 0f;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier) {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public HitType m_hitType;
    public byte m_itemWorldLevel;
    public ZDOID m_attacker = ZDOID.None;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();

    /// <summary>The hit packed for a routed call.</summary>
    public ZPackage Write() {
        ZPackage pkg = new ZPackage();
        DamageTypes d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(f);
        pkg.Write(m_toolTier);
        pkg.Write(m_pushForce);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write((int)m_hitType);
        pkg.Write(m_itemWorldLevel);
        pkg.Write(m_attacker);
        return pkg;
    }

    public static HitData Read(ZPackage pkg) {
        HitData hit = new HitData();
        DamageTypes d = new DamageTypes {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(),
            m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        hit.m_damage = d;
        hit.m_toolTier = pkg.ReadShort();
        hit.m_pushForce = pkg.ReadSingle();
        hit.m_staggerMultiplier = pkg.ReadSingle();
        hit.m_point = pkg.ReadVector3();
        hit.m_dir = pkg.ReadVector3();
        hit.m_hitType = (HitType)pkg.ReadInt();
        hit.m_itemWorldLevel = pkg.ReadByte();
        hit.m_attacker = pkg.ReadZDOID();
        return hit;
    }
}

/// <summary>What something does to what it strikes while moving fast (a rolling log).</summary>
public class ImpactEffect : MonoBehaviour {
    public EffectList m_hitEffect = new EffectList();
    public float m_minVelocity;
    public float m_maxVelocity;
    public int m_toolTier;
    public HitData.DamageTypes m_damages;
}

/// <summary>A tile of terrain: flat ground at its height over its square, with a collider on the terrain layer.</summary>
public class Heightmap : MonoBehaviour {
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public float m_height;
    BoxCollider m_collider;

    void Awake() {
        s_heightmaps.Add(this);
        if (gameObject.layer == 0) gameObject.layer = LayerMask.NameToLayer("terrain");
        m_collider = GetComponent<BoxCollider>();
        if (m_collider == null) m_collider = gameObject.AddComponent<BoxCollider>();
        Regenerate();
    }

    void OnDestroy() { s_heightmaps.Remove(this); }

    /// <summary>The collider sized to the tile: its top at the ground height.</summary>
    public void Regenerate() {
        float size = m_width * m_scale;
        m_collider.center = new Vector3(0f, m_height - transform.position.y - 0.5f, 0f);
        m_collider.size = new Vector3(size, 1f, size);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f) {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 p = point - transform.position;
        return Mathf.Abs(p.x) <= half && Mathf.Abs(p.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && h.IsPointInside(point));

    public static bool GetGroundHeight(Vector3 point, out float height) {
        Heightmap h = FindHeightmap(point);
        height = h != null ? h.m_height : 0f;
        return h != null;
    }

    /// <summary>Makes a square of flat ground (host-facing).</summary>
    public static Heightmap CreateGround(Vector3 center, float size, float height) {
        GameObject go = new GameObject("Terrain");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.position = center;
        Heightmap map = go.AddComponent<Heightmap>();
        map.m_scale = 1f;
        map.m_width = Mathf.CeilToInt(size);
        map.m_height = height;
        go.SetActive(true);
        return map;
    }
}

/// <summary>A sound: a random clip of its list, with pitch and volume modifiers.</summary>
public class ZSFX : MonoBehaviour {
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    AudioSource m_audioSource;
    float m_basePitch = 1f;
    float m_baseVolume = 1f;
    float m_pitchModifier = 1f;
    float m_volumeModifier = 1f;

    void Awake() {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null) return;
        if (m_playOnAwake) Play();
    }

    public void Play() {
        if (m_audioSource == null) m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null) return;
        if (m_audioClips != null && m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        m_basePitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        m_baseVolume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        Apply();
        m_audioSource.Play();
    }

    public void Stop() { if (m_audioSource != null) m_audioSource.Stop(); }
    /// <summary>
    /// FadeOut stops the sound at once in this stub, whereas the game's ZSFX lowers the volume over
    /// a fade time before stopping.
    /// </summary>
    public void FadeOut() { Stop(); }
    public void SetPitchModifier(float p) { m_pitchModifier = p; Apply(); }
    public void SetVolumeModifier(float v) { m_volumeModifier = v; Apply(); }

    void Apply() {
        if (m_audioSource == null) return;
        m_audioSource.pitch = m_basePitch * m_pitchModifier;
        m_audioSource.volume = m_baseVolume * m_volumeModifier;
    }
}

/// <summary>Skills: how good a character is at each; nobody here has trained any.</summary>
public class Skills : MonoBehaviour {
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
}

/// <summary>An effect on a character for a while.</summary>
public class StatusEffect : ScriptableObject {
    [Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }

    public float m_ttl;
    public StatusAttribute m_attributes;
    public float m_time;

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

/// <summary>Resting: the comfort of the place counts toward how long it lasts.</summary>
public class SE_Rested : StatusEffect {
    public const float c_ComfortRadius = 10f;

    /// <summary>One, plus the best comfort of each comfort group among the pieces near the player.</summary>
    public static int CalculateComfortLevel(Player player) {
        if (player == null) return 0;
        return CalculateComfortLevel(true, player.transform.position);
    }

    public static int CalculateComfortLevel(bool inShelter, Vector3 position) {
        int comfort = 1;
        if (!inShelter) return comfort;
        var best = new Dictionary<Piece.ComfortGroup, int>();
        int ungrouped = 0;
        foreach (Piece piece in Piece.s_allPieces) {
            if (piece == null || piece.m_comfort <= 0 || Vector3.Distance(piece.transform.position, position) > c_ComfortRadius) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) { ungrouped += piece.m_comfort; continue; }
            best.TryGetValue(piece.m_comfortGroup, out int had);
            best[piece.m_comfortGroup] = Mathf.Max(had, piece.m_comfort);
        }
        return comfort + ungrouped + best.Values.Sum();
    }
}

/// <summary>The status effects on a character.</summary>
public class SEMan {
    public Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => m_statusEffects.Any(s => (s.m_attributes & value) != 0);

    public void Update(float dt) {
        foreach (StatusEffect effect in m_statusEffects.ToList()) {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

/// <summary>The game's version.</summary>
public static class Version {
    /// <summary>
    /// The version string here is a fixed constant, and includeMercurialHash is ignored. The game
    /// builds the string from its current version and appends the build hash when that flag is
    /// true.
    /// </summary>
    public const string Number = "0.0.0-standin";
    public static string GetVersionString(bool includeMercurialHash = false) => Number;
}

/// <summary>Small helpers of the game.</summary>
public static class Utils {
    public static Camera GetMainCamera() {
        if (Camera.main != null) return Camera.main;
        return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1) {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name) {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        return name.Trim();
    }

    /// <summary>A descendant with that name, depth first.</summary>
    public static Transform FindChild(Transform aParent, string aName) {
        if (aParent == null) return null;
        for (int i = 0; i < aParent.childCount; i++) {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform deeper = FindChild(child, aName);
            if (deeper != null) return deeper;
        }
        return null;
    }
}
