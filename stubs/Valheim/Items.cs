// Stand-in for the game's items (see README.md): ObjectDB, ItemDrop, Inventory, Container, Recipe, CraftingStation, PieceTable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// The item prefabs (ObjectDB.Awake lists the vanilla ones) and the recipes.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject item in Vanilla.Items)
            if (!m_items.Contains(item)) m_items.Add(item);
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    // By prefab name; items added to m_items after the last UpdateRegisters are found too.
    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) && item != null && item.name == name && m_items.Contains(item))
            return item;
        foreach (GameObject i in m_items)
            if (i != null && i.name == name) return i;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

// The pieces a building tool offers (the hammer's is "_HammerPieceTable").
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
            HiddenHat,
            HiddenHood,
            HiddenNeck,
            HiddenScarf
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public bool m_useDurability;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();

        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        // A copy that shares the shared data, as every stack of one item does.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A dropped copy knows its prefab and shares the prefab's shared data.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name)) : null;
        if (prefab == null) return;
        m_itemData.m_dropPrefab = prefab;
        ItemDrop source = prefab.GetComponent<ItemDrop>();
        if (source != null && source != this) m_itemData.m_shared = source.m_itemData.m_shared;
    }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    // A new drop of the item's prefab with a copy of the item (amount > 0 sets the stack).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            Debug.LogWarning("ItemDrop.DropItem: the item has no drop prefab");
            return null;
        }
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // The stack and quality go into the ZDO, so other readers of the object see them.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
    }

    /// <summary>
    /// The autoPickupDelay argument is ignored in this stub, so a new drop can be picked up at
    /// once, while the game blocks auto pickup for a short time after a drop appears. The result is
    /// true whenever there is no ZNetView, and otherwise only while the view is valid.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || m_nview.IsValid();

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    // Picking it up: into the character's inventory when it all fits, then the drop is gone.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null || !CanPickup(false)) return false;
        Inventory inventory = character.GetInventory();
        if (inventory == null || !inventory.CanAddItem(m_itemData)) return false;
        ItemData item = m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name)) : null;
        if (!inventory.AddItem(item)) return false;
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
        else Object.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

// Slots of w x h; items stack up to their shared data's stack size, and are counted and removed by shared name.
public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    /// <summary>
    /// The name and background sprite are ignored in this stub; the game's inventory keeps both.
    /// Negative sizes are clamped to zero here, so such an inventory has no slots.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = Math.Max(0, w);
        m_height = Math.Max(0, h);
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub, so stacks are never told apart by
    /// world level as they are in the game. Only the shared name and the quality filter decide what
    /// counts, with a null name matching every item and a negative quality matching any quality.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    // One item made from the prefab, amount in stacks as large as the item allows.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// The variant, crafterID, crafterName and pickedUp arguments are ignored in this stub, while
    /// the game stores the variant and crafter on the new item. Here a stack or quality below 1 is
    /// raised to 1.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = Mathf.Max(1, quality);
        item.m_stack = Mathf.Max(1, stack);
        return AddItem(item) ? item : null;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item) + GetEmptySlots() * MaxStack(item) >= stack;
    }

    // Whole or not at all: the item fills up matching stacks, then empty slots. False (and nothing added) when it
    // doesn't fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int left = item.m_stack;
        int max = MaxStack(item);
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0) break;
                if (!SameStack(other, item) || other.m_stack >= max) continue;
                int moved = Math.Min(left, max - other.m_stack);
                other.m_stack += moved;
                left -= moved;
            }
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes that many of the items with this shared name, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // The worldLevelBased argument is ignored in this stub, as matchWorldLevel is in
        // CountItems. Asking for more than the matching stacks hold empties them all without
        // failing, and Changed still fires.
        if (amount <= 0) return;
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_stack).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed() => m_onChanged?.Invoke();

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        if (max <= 1) return 0;
        int space = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (SameStack(other, item) && !ReferenceEquals(other, item)) space += Math.Max(0, max - other.m_stack);
        return space;
    }

    // The first free slot, row by row.
    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_inUse;
    private bool m_registered;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        WearNTear wear = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<WearNTear>() : GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        if (m_nview != null)
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
            m_registered = true;
        }
    }

    private void Update()
    {
        // An emptied loot container goes away on its own.
        if (m_autoDestroyEmpty && m_inventory != null && m_inventory.NrOfItems() == 0 && !IsInUse()
            && m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        return m_inventory;
    }

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
        if (inUse) m_openEffects.Create(transform.position, transform.rotation);
        else m_closeEffects.Create(transform.position, transform.rotation);
    }

    // Whether the player may open it: public ones always, private ones only for whoever built them.
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = m_piece != null ? m_piece : (m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<Piece>() : null);
        return piece == null || piece.GetCreator() == 0L || piece.GetCreator() == playerID;
    }

    // A hammer may take it away only when it is empty.
    public bool CanBeRemoved() => GetInventory().NrOfItems() == 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (GetInventory().NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_name;

    // Asks the owner to open it; the answer shows it in the inventory window.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // m_checkGuardStone is never read in this stub, so a ward never blocks opening. The game
        // refuses to open such a container inside a ward the player has no access to.
        if (hold) return false;
        long playerID = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        if (!CheckAccess(playerID))
        {
            if (character != null) character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (m_registered && m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RequestOpen", playerID);
            return true;
        }
        Open();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse() && uid != ZNet.GetUID())
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) Open();
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void Open()
    {
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        else SetInUse(true);
    }

    // What it held goes into loot containers where it stood (or onto the ground when it has none).
    private void OnDestroyed()
    {
        if (m_inventory == null || m_inventory.NrOfItems() == 0) return;
        if (m_destroyedLootPrefab != null) DropAllItems(m_destroyedLootPrefab);
        else DropAllItems();
    }

    public void DropAllItems(GameObject lootContainerPrefab)
    {
        int guard = 0;
        while (m_inventory.NrOfItems() > 0 && guard++ < 100)
        {
            Vector3 pos = transform.position + UnityEngine.Random.insideUnitSphere * 0.3f;
            pos.y = Mathf.Max(pos.y, transform.position.y);
            GameObject loot = Object.Instantiate(lootContainerPrefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Container target = loot.GetComponent<Container>();
            if (target == null)
            {
                DropAllItems();
                return;
            }
            Inventory into = target.GetInventory();
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            {
                ItemDrop.ItemData copy = item.Clone();
                copy.m_equipped = false;
                if (into.AddItem(copy)) m_inventory.RemoveItem(item);
            }
            if (into.NrOfItems() == 0)
            {
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(loot);
                else Object.Destroy(loot);
                break;
            }
        }
        if (m_inventory.NrOfItems() > 0) DropAllItems();
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, 0, pos, Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
    }
}
