// Stand-in for the game's world classes: the hover/use interfaces, characters, humanoids, the player and its controller and profile (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public interface Hoverable {
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable {
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver {
    string GetText();
    void SetText(string text);
}

/// <summary>Something a player steers while using it (a seat, a handle): it gets the player's move input.</summary>
public interface IDoodadController {
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

/// <summary>A living thing: health, movement on its rigidbody, ground contact, damage, messages.</summary>
public class Character : MonoBehaviour, Hoverable {
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_runStaminaDrain = 10f;
    public float m_radius = 0.5f;
    public float m_height = 1.8f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Transform m_eye;

    public Rigidbody m_body;
    public ZNetView m_nview;
    public Rigidbody m_lastGroundBody;
    public Collider m_lastGroundCollider;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public bool m_onGround;
    public float m_staggerTimer;
    protected float m_currentHealth = -1f;
    protected bool m_dead;
    protected readonly SEMan m_seman = new SEMan();

    protected virtual void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_eye == null) m_eye = transform.Find("EyePos");
        if (m_eye == null) {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, m_height * 0.9f, 0f);
        }
        m_seman.m_character = this;
        if (m_currentHealth < 0f) m_currentHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool InPlaceMode() => false;
    public virtual bool IsAttached() => false;
    public SEMan GetSEMan() => m_seman;
    public float GetRadius() => m_radius;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public Vector3 GetMoveDir() => m_moveDir;
    public bool IsOnGround() => m_onGround;
    public float GetMaxHealth() => m_health;

    public float GetHealth() {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat("health", m_currentHealth);
        return m_currentHealth;
    }

    public void SetHealth(float health) {
        m_currentHealth = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }

    /// <summary>Aims the look (and the eye) along a direction; the body turns to its flat part.</summary>
    public void SetLookDir(Vector3 dir) {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
    }

    /// <summary>A hit: damage taken off the health by the owner, a push, a stagger, the hit effects.</summary>
    public virtual void Damage(HitData hit) {
        // The hit is applied here on whichever peer calls this, and raw total damage is taken off
        // health with no resistances or blocking; the game's Character.Damage instead sends the
        // hit to the owner over the network.
        if (hit == null || m_dead) return;
        float damage = hit.GetTotalDamage();
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform, 1f);
        if (m_body != null && hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f)
            m_body.velocity += hit.m_dir.normalized * (hit.m_pushForce / Mathf.Max(1f, m_body.mass));
        if (hit.m_staggerMultiplier > 0f && damage * hit.m_staggerMultiplier > m_health * 0.4f) Stagger(hit.m_dir);
        if (IsOwner() && damage > 0f) SetHealth(GetHealth() - damage);
    }

    /// <summary>
    /// forceDirection is ignored in this stub, which only sets a one-second timer that FixedUpdate
    /// counts down and that zeroes the wanted move; the game's Stagger sends the direction over the
    /// network.
    /// </summary>
    public void Stagger(Vector3 forceDirection) { m_staggerTimer = 1f; }

    protected virtual void OnDeath() {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, null, 1f);
        if (IsPlayer()) return;
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool inChat = false) { }

    public void Jump() {
        if (!m_onGround || m_body == null) return;
        Vector3 v = m_body.velocity;
        v.y = m_jumpForce;
        m_body.velocity = v;
    }

    /// <summary>The ground under the feet, with what it belongs to.</summary>
    protected void UpdateGroundContact() {
        m_onGround = false;
        m_lastGroundCollider = null;
        m_lastGroundBody = null;
        Vector3 from = transform.position + Vector3.up * 0.3f;
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 0.45f).OrderBy(h => h.distance)) {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
            m_onGround = true;
            m_lastGroundCollider = hit.collider;
            m_lastGroundBody = hit.collider.attachedRigidbody;
            m_lastGroundNormal = hit.normal;
            return;
        }
        if (Heightmap.GetGroundHeight(transform.position, out float h) && transform.position.y - h < 0.15f) m_onGround = true;
    }

    const float Grip = 20f;

    protected virtual void FixedUpdate() {
        float dt = Time.fixedDeltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_seman.Update(dt);
        UpdateGroundContact();
        if (IsAttached() || m_dead) return;
        float speed = m_run ? m_runSpeed : m_speed;
        Vector3 want = m_staggerTimer > 0f ? Vector3.zero : m_moveDir * speed;
        if (m_body != null && !m_body.isKinematic) {
            // The feet take hold by so much a second, so the push of a hit fades and is not undone at once
            Vector3 v = m_body.velocity;
            Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), want, Grip * dt);
            if (m_onGround || want.sqrMagnitude > 0f) { v.x = flat.x; v.z = flat.z; }
            m_body.velocity = v;
        } else if (want.sqrMagnitude > 0f) {
            transform.position += want * dt;
        }
        // Nothing falls through the ground the heightmaps give.
        if (Heightmap.GetGroundHeight(transform.position, out float ground) && transform.position.y < ground) {
            Vector3 p = transform.position;
            p.y = ground;
            transform.position = p;
            if (m_body != null && m_body.velocity.y < 0f) { Vector3 v = m_body.velocity; v.y = 0f; m_body.velocity = v; }
        }
    }
}

/// <summary>A character with an inventory and items in its hands.</summary>
public class Humanoid : Character {
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public GameObject[] m_defaultItems = new GameObject[0];

    protected override void Awake() {
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        base.Awake();
        foreach (GameObject item in m_defaultItems) if (item != null) m_inventory.AddItem(item, 1);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    /// <summary>
    /// Shields go to the left hand and every other type to the right, and triggerEquipEffects is
    /// ignored; the game's EquipItem also handles armour, two-handed weapons and utility items.
    /// </summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { m_leftItem = item; item.m_equipped = true; return true; }
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }

    /// <summary>
    /// animation is ignored in this stub, while the game's version plays the hiding animation when
    /// it is true.
    /// </summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true) {
        if (m_rightItem != null) { m_hiddenRightItem = m_rightItem; UnequipItem(m_rightItem); }
        if (!onlyRightHand && m_leftItem != null) { m_hiddenLeftItem = m_leftItem; UnequipItem(m_leftItem); }
    }

    /// <summary>Uses an item from the inventory on what is hovered, if it takes it.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui, GameObject hovering) {
        Interactable target = hovering != null ? hovering.GetComponentInParent<Interactable>() : null;
        return target != null && target.UseItem(this, item);
    }

    /// <summary>Drops a stack (or part of it) from the inventory in front of the feet.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount) {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = Mathf.Min(amount, item.m_stack);
        inventory.RemoveItem(item, part.m_stack);
        ItemDrop.DropItem(part, part.m_stack, transform.position + transform.forward * 0.7f + Vector3.up * 0.5f, transform.rotation);
        return true;
    }
}
