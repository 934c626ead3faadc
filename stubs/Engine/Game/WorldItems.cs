// Stand-in for the game's items: ItemDrop and its item data, Inventory, Container, ObjectDB, Recipe, ItemStand (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>An item lying in the world, and the data of an item wherever it is.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable {
    /// <summary>One stack of an item: how many, where in the grid, its shared description.</summary>
    [Serializable]
    public class ItemData {
        public enum ItemType {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        /// <summary>What every stack of one item has in common.</summary>
        [Serializable]
        public class SharedData {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Rigidbody m_body;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name));
        if (m_nview != null && m_nview.GetZDO() != null) {
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems")) {
                SetStack(m_itemData.m_stack);
                m_nview.GetZDO().Set("addedDefaultItems", true);
            }
            Load();
            m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        }
        s_instances.Add(this);
    }

    void OnDestroy() { s_instances.Remove(this); }

    public static string GetPrefabName(string name) {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[$KEY_Use] $inventory_pickup";
    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt) {
        if (repeat) return false;
        return Pickup(character);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>Into the picker's inventory: the whole stack, or what fits; the rest stays on the ground.</summary>
    public bool Pickup(Humanoid character) {
        if (character == null || m_nview == null || !m_nview.IsValid()) return false;
        Load();
        Inventory inventory = character.GetInventory();
        int fits = Mathf.Min(m_itemData.m_stack, inventory.FindFreeStackSpace(m_itemData.m_shared.m_name, m_itemData.m_worldLevel) + inventory.GetEmptySlots() * Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (fits <= 0) { character.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        ItemData taken = m_itemData.Clone();
        taken.m_stack = fits;
        taken.m_pickedUp = true;
        inventory.AddItem(taken);
        character.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, fits, m_itemData.GetIcon());
        if (fits >= m_itemData.m_stack) {
            m_nview.ClaimOwnership();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
        } else SetStack(m_itemData.m_stack - fits);
        return true;
    }

    void RPC_RequestOwn(long uid) {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    public void SetStack(int stack) {
        m_itemData.m_stack = Mathf.Max(1, stack);
        Save();
    }

    public void Save() {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("pickedUp", m_itemData.m_pickedUp);
    }

    public void Load() {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString("crafterName", m_itemData.m_crafterName);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        m_itemData.m_pickedUp = zdo.GetBool("pickedUp", m_itemData.m_pickedUp);
    }

    /// <summary>Puts a stack of an item into the world as its drop prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation) {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null)
            prefab = ObjectDB.instance.m_items.FirstOrDefault(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (prefab == null) return null;
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>A grid of item stacks: adding, stacking, counting, removing, moving between inventories, saving.</summary>
public class Inventory {
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    public float SlotsUsedPercentage() => (float)m_inventory.Count / Mathf.Max(1, m_width * m_height) * 100f;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
    public void Changed() { m_onChanged?.Invoke(); }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// matchWorldLevel is ignored here, so stacks of every world level are counted; the game's
    /// CountItems uses it to compare world levels.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>
    /// matchWorldLevel is ignored here as well, and any stack with the name counts.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public void GetAllPieceTables(List<PieceTable> tables) {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
    }

    /// <summary>Room left on stacks of this item that are not full.</summary>
    public int FindFreeStackSpace(string name, float worldLevel) {
        // worldLevel is ignored in this stub, so room on any stack with the same name counts,
        // while the game's version counts only stacks of that world level.
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize) room += item.m_shared.m_maxStackSize - item.m_stack;
        return room;
    }

    /// <summary>
    /// topFirst is ignored and rows are always searched from the top; the game's version searches
    /// from the bottom row when it is false.
    /// </summary>
    Vector2i? FindEmptySlot(bool topFirst = true) {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) {
        if (stack <= 0) stack = item.m_stack;
        int size = Mathf.Max(1, item.m_shared.m_maxStackSize);
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * size >= stack;
    }

    /// <summary>Adds a stack: onto stacks of the same item first, then into empty slots. False when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item) {
        if (item == null) return false;
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        int size = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData stack in m_inventory.ToList()) {
            if (left <= 0) break;
            if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality || stack.m_stack >= size) continue;
            int put = Mathf.Min(left, size - stack.m_stack);
            stack.m_stack += put;
            left -= put;
        }
        bool first = true;
        while (left > 0) {
            Vector2i? slot = FindEmptySlot();
            if (slot == null) break;
            ItemDrop.ItemData part = first && left <= size ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, size);
            part.m_gridPos = slot.Value;
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>Puts a stack at a grid slot: onto the same item there, or into the empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y) {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null) {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality) return false;
            int put = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (put <= 0) return false;
            there.m_stack += put;
        } else {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>A new stack of an item by its prefab; null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount) {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize) * Mathf.Max(1, m_width * m_height));
        item.m_pickedUp = true;
        return AddItem(item) ? item : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0) {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevel;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    /// <summary>Takes an amount of an item by name, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true) {
        // worldLevelBased is ignored in this stub, so stacks of every world level are taken from.
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList()) {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item) {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>The whole stack from another inventory into this one, wherever it fits.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item) {
        if (item == null || fromInventory == null || !fromInventory.ContainsItem(item)) return;
        ItemDrop.ItemData copy = item.Clone();
        copy.m_equipped = false;
        if (AddItem(copy)) fromInventory.RemoveItem(item);
    }

    /// <summary>Part of a stack from another inventory to a slot of this one.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) {
        if (item == null || fromInventory == null || !fromInventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData copy = item.Clone();
        copy.m_equipped = false;
        if (!AddItem(copy, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void Save(ZPackage pkg) {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    /// <summary>
    /// The leading version number is read and dropped, so each package is read in the one layout
    /// Save writes; the game's Load branches on that version to read older layouts.
    /// </summary>
    public void Load(ZPackage pkg) {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++) {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = data;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>A chest (or a wagon's storage): its inventory kept in its ZDO, opened by a use.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable {
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public EffectList m_openEffects = new EffectList();

    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    uint m_lastRevision = uint.MaxValue;
    bool m_loading;
    bool m_inUse;

    void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null) {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
            Load();
        }
    }

    void Update() {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverText() {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return text + "\n[$KEY_Use] $piece_container_open";
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt) {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        if (!(character is Player player)) return false;
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_nview.IsOwner()) RPC_RequestOpen(ZDOMan.GetSessionID(), player.GetPlayerID());
        else m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    void RPC_RequestOpen(long uid, long playerID) {
        if (!m_nview.IsOwner()) return;
        bool free = !IsInUse() || Player.m_localPlayer == null || uid != ZDOMan.GetSessionID();
        if (uid == ZDOMan.GetSessionID()) RPC_OpenRespons(uid, true);
        else m_nview.InvokeRPC(uid, "OpenRespons", free);
    }

    void RPC_OpenRespons(long uid, bool granted) {
        if (Player.m_localPlayer == null) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        SetInUse(true);
        m_openEffects.Create(transform.position, transform.rotation, null, 1f);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    public bool IsInUse() => m_inUse || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1);

    public void SetInUse(bool inUse) {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>Moves a stack from this inventory into a user's (host-facing).</summary>
    public bool Take(Humanoid user, ItemDrop.ItemData item) {
        if (user == null || item == null || !m_inventory.ContainsItem(item)) return false;
        int before = user.GetInventory().NrOfItemsIncludingStacks();
        user.GetInventory().MoveItemToThis(m_inventory, item);
        return user.GetInventory().NrOfItemsIncludingStacks() > before;
    }

    void OnContainerChanged() {
        if (m_loading) return;
        Save();
    }

    public void Save() {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public void Load() {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }
}

/// <summary>How an item is crafted.</summary>
public class Recipe : ScriptableObject {
}

/// <summary>The database of items, recipes and status effects.</summary>
public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake() {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Takes another database's items, recipes and effects (a fresh database from the menu's).</summary>
    public void CopyOtherDB(ObjectDB other) {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters() {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }
}

/// <summary>A stand that shows one item (a trophy), kept in its ZDO, dropped when taken down.</summary>
public class ItemStand : MonoBehaviour, Hoverable, Interactable {
    public enum OrientationType { Horizontal, Vertical }

    public ZNetView m_netViewOverride;
    public string m_name = "";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public OrientationType m_orientationType;
    public float m_hoverOffset;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();

    public ZNetView m_nview;
    GameObject m_visualItem;
    string m_visualName = "";

    void Awake() {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponentInParent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        WearNTear wear = GetComponentInParent<WearNTear>();
        if (wear != null && m_netViewOverride == null) wear.m_onDestroyed += OnDestroyed;
        m_nview.Register("DropItem", RPC_DropItem);
        m_nview.Register<string>("SetVisualItem", RPC_SetVisualItem);
    }

    string Key => m_netViewOverride != null ? name + "_item" : "item";

    public string GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(Key, "") : "";
    public bool HaveAttachment() => GetAttachedItem() != "";

    public string GetHoverText() => m_name + (HaveAttachment() ? " (" + GetAttachedItem() + ")" : "") + "\n[$KEY_Use] $piece_itemstand_attach";
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        if (m_nview.IsOwner()) RPC_DropItem(0L); else m_nview.InvokeRPC("DropItem");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        if (item == null || HaveAttachment() || !CanAttach(item) || item.m_dropPrefab == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        if (m_nview.IsOwner()) RPC_SetVisualItem(0L, item.m_dropPrefab.name); else m_nview.InvokeRPC("SetVisualItem", item.m_dropPrefab.name);
        m_effects.Create(transform.position, transform.rotation, null, 1f);
        return true;
    }

    public bool CanAttach(ItemDrop.ItemData item) {
        if (m_unsupportedItems.Any(i => i != null && i.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Any(i => i != null && i.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        return m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    void RPC_SetVisualItem(long sender, string item) {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(Key, item);
    }

    void RPC_DropItem(long sender) {
        if (!m_nview.IsOwner()) return;
        DropItem();
    }

    public void DropItem() {
        string item = GetAttachedItem();
        if (item == "") return;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        if (prefab != null) {
            Transform at = m_dropSpawnPoint != null ? m_dropSpawnPoint : transform;
            Instantiate(prefab, at.position, at.rotation);
        }
        m_nview.GetZDO().Set(Key, "");
    }

    /// <summary>What it holds falls out when what carries it breaks.</summary>
    public void OnDestroyed() {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) DropItem();
    }

    void Update() {
        string item = GetAttachedItem();
        if (item == m_visualName) return;
        m_visualName = item;
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = null;
        GameObject prefab = item != "" && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        if (prefab == null) return;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_visualItem = Instantiate(prefab, m_attachOther != null ? m_attachOther : transform); }
        finally { ZNetView.m_forceDisableInit = was; }
        foreach (Collider c in m_visualItem.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (Rigidbody b in m_visualItem.GetComponentsInChildren<Rigidbody>(true)) b.isKinematic = true;
        foreach (ItemDrop d in m_visualItem.GetComponentsInChildren<ItemDrop>(true)) d.enabled = false;
    }
}
