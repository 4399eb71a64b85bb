// Stand-in for the game's characters (see README.md): Character, Humanoid, Player, PlayerController, BaseAI, SEMan,
// StatusEffect, VisEquipment, IDoodadController and ZInput (the keyboard, played by whoever sets the keys).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// Something a player can steer while using it (a ship's rudder, a mount, the plug-in's bike).
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public float m_time;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public void ResetTime() => m_time = 0f;
}

// The status effects on one character. Fire damage sets "Burning" for a few seconds; nothing else adds any.
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// The constructor drops both arguments, unlike the game's SEMan, which keeps the character and
    /// its view for the effects it manages.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect have = m_statusEffects.FirstOrDefault(s => s != null && s.name == statusEffect.name);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        // The object passed in is stored itself, not a copy, and its clock is reset, so a later
        // change to the argument changes the active effect; the game's SEMan adds a copy set up
        // for the character instead.
        StatusEffect se = statusEffect;
        se.ResetTime();
        m_statusEffects.Add(se);
        return se;
    }

    public bool HaveStatusEffect(string name) => m_statusEffects.Any(s => s != null && s.name == name);

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

// A creature's brain. The stand-in's creatures stand still; the plug-in only switches it on and off.
public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();
}

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_maxHealthHash = "max_health".GetStableHashCode();
    private static readonly int s_tamedHash = "tamed".GetStableHashCode();

    public string m_name = "";
    // The most health the character has (the current health is kept in its ZDO).
    public float m_health = 10f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimDepth = 1.4f;
    public Transform m_eye;
    public Transform m_head;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Collider m_collider;
    protected Vector3 m_lookDir = Vector3.forward;
    private float m_localHealth = float.NaN;
    private float m_maxHealthOverride = float.NaN;
    private bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<Collider>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        m_seman?.Update(Time.deltaTime);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default(ZDOID);

    public virtual bool IsPlayer() => false;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid())
            return m_nview.GetZDO().GetFloat(s_maxHealthHash, m_health);
        return float.IsNaN(m_maxHealthOverride) ? m_health : m_maxHealthOverride;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealthOverride = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_maxHealthHash, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return float.IsNaN(m_localHealth) ? GetMaxHealth() : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_localHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) OnDeath();
        else m_dead = false;
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public virtual bool IsDead() => m_dead || GetHealth() <= 0f;

    public virtual bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_tamedHash, false);

    // Stand-in only: tames (or frees) the creature, as a Tameable would.
    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_tamedHash, tamed);
    }

    public virtual bool InGodMode() => false;

    // Applies the hit's damage at once (the game routes it through an RPC to the owner). Fire sets "Burning".
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead() || InGodMode()) return;
        HitData.DamageTypes d = hit.m_damage;
        // Every damage type counts in full here, with no armour, blocking, resistance or damage
        // modifier lowering it, unlike the game, which reduces the hit before it touches health.
        float total = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        if (d.m_fire > 0f) AddBurning();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
    }

    private void AddBurning()
    {
        if (m_seman == null || m_seman.HaveStatusEffect("Burning")) return;
        StatusEffect burning = ScriptableObject.CreateInstance<StatusEffect>();
        burning.name = "Burning";
        burning.m_ttl = 5f;
        m_seman.AddStatusEffect(burning);
    }

    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (IsPlayer()) return;
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    public SEMan GetSEMan() => m_seman;

    public virtual bool IsSwimming()
    {
        float level = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
        return level - transform.position.y > m_swimDepth - 0.01f;
    }

    public Vector3 GetCenterPoint()
    {
        if (m_collider != null) return m_collider.bounds.center;
        return transform.position + Vector3.up * 0.5f;
    }

    public Vector3 GetHeadPoint()
    {
        if (m_head != null) return m_head.position;
        if (m_collider != null) { Bounds b = m_collider.bounds; return new Vector3(b.center.x, b.max.y, b.center.z); }
        return transform.position + Vector3.up;
    }

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : GetHeadPoint();

    public float GetRadius()
    {
        if (m_collider is CapsuleCollider capsule) return capsule.radius;
        if (m_collider != null) { Vector3 e = m_collider.bounds.extents; return Mathf.Max(e.x, e.z); }
        return 0.5f;
    }

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_lookDir;
    // Only the local player's messages reach the screen.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected string m_beardItem = "";
    protected string m_hairItem = "";

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);

    // Puts the item in its slot by its type, taking off what was there. Items that can't be worn give false.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is not used here, whereas the game's Humanoid plays equip effects
        // when it is true.
        if (!IsEquipable(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                TakeOff(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest:
                TakeOff(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs:
                TakeOff(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                TakeOff(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility:
                TakeOff(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo:
                TakeOff(m_ammoItem); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                TakeOff(m_rightItem);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) TakeOff(m_leftItem);
                m_rightItem = item; m_hiddenRightItem = null; break;
            case ItemDrop.ItemData.ItemType.Shield:
                TakeOff(m_leftItem);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) TakeOff(m_rightItem);
                m_leftItem = item; m_hiddenLeftItem = null; break;
            case ItemDrop.ItemData.ItemType.Bow:
                TakeOff(m_leftItem); TakeOff(m_rightItem);
                m_leftItem = item; m_hiddenLeftItem = null; m_hiddenRightItem = null; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                TakeOff(m_leftItem); TakeOff(m_rightItem);
                m_rightItem = item; m_hiddenLeftItem = null; m_hiddenRightItem = null; break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    private void TakeOff(ItemDrop.ItemData item)
    {
        if (item != null) UnequipItem(item, false);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    // Sheathes what the hands hold: the items go to the hidden slots and are no longer equipped.
    public void HideHandItems(bool onlyRightHand = false, bool animateHandFade = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return;
        ItemDrop.ItemData right = m_rightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        if (!onlyRightHand) m_hiddenLeftItem = left;
        SetupVisEquipment();
    }

    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(ItemName(m_rightItem));
        m_visEquipment.SetLeftItem(ItemName(m_leftItem));
        m_visEquipment.SetHelmetItem(ItemName(m_helmetItem));
        m_visEquipment.SetBackItems(ItemName(m_hiddenRightItem), ItemName(m_hiddenLeftItem));
        bool hideHair = m_helmetItem != null && m_helmetItem.m_shared.m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Hidden;
        bool hideBeard = m_helmetItem != null && m_helmetItem.m_shared.m_helmetHideBeard == ItemDrop.ItemData.HelmetHairType.Hidden;
        m_visEquipment.SetHairItem(hideHair ? "" : m_hairItem);
        m_visEquipment.SetBeardItem(hideBeard ? "" : m_beardItem);
    }

    private static string ItemName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    // Uses an item (from the hotbar) on what the humanoid aims at; else wears or takes it off.
    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        GameObject hover = GetHoverObjectForUse();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (IsEquipable(item)) ToggleEquipped(item);
        else if (target != null) Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }

    public static bool IsEquipable(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                return true;
            default:
                return false;
        }
    }

    protected virtual GameObject GetHoverObjectForUse() => null;
}

// The parts of the body that show what is worn: items from ObjectDB are put under the attach points.
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backMelee;
    public Transform m_backShield;
    public Transform m_hairAttach;
    public Transform m_beardAttach;

    private string m_rightItem = "", m_leftItem = "", m_helmetItem = "", m_backRight = "", m_backLeft = "", m_hair = "", m_beard = "";
    private GameObject m_rightInstance, m_leftInstance, m_helmetInstance, m_backRightInstance, m_backLeftInstance, m_hairInstance, m_beardInstance;

    public GameObject GetHelmetInstance() => m_helmetInstance;

    public void SetRightItem(string name) => Swap(ref m_rightItem, ref m_rightInstance, name, m_rightHand);
    public void SetLeftItem(string name) => Swap(ref m_leftItem, ref m_leftInstance, name, m_leftHand);
    public void SetHelmetItem(string name) => Swap(ref m_helmetItem, ref m_helmetInstance, name, m_helmet);
    public void SetHairItem(string name) => Swap(ref m_hair, ref m_hairInstance, name, m_hairAttach);
    public void SetBeardItem(string name) => Swap(ref m_beard, ref m_beardInstance, name, m_beardAttach);

    public void SetBackItems(string right, string left)
    {
        Swap(ref m_backRight, ref m_backRightInstance, right, m_backMelee);
        Swap(ref m_backLeft, ref m_backLeftInstance, left, m_backShield);
    }

    private static void Swap(ref string current, ref GameObject instance, string name, Transform joint)
    {
        name ??= "";
        if (current == name && (name.Length == 0 || instance != null)) return;
        current = name;
        if (instance != null) Object.Destroy(instance);
        instance = null;
        if (name.Length == 0 || joint == null || ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return;
        // The item's "attach" part is what is worn; a prefab without one is worn whole.
        Transform attach = prefab.transform.Find("attach");
        instance = Object.Instantiate(attach != null ? attach.gameObject : prefab, joint, false);
        instance.name = attach != null ? "attach" : prefab.name;
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        foreach (Collider c in instance.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static bool m_enableAutoPickup = true;

    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;

    private bool m_crouchToggled;
    private float m_lookPitch;
    private Quaternion m_lookYaw = Quaternion.identity;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_intro;
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private bool m_attached;
    private string m_attachAnimation = "";
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private Collider[] m_attachColliders = new Collider[0];
    private IDoodadController m_doodadController;
    private GameObject m_hovering;
    private GameObject m_forcedHover;
    private Piece m_hoveringPiece;
    private float m_lastHoverInteractTime;
    private float m_fallSpeed;
    private string m_playerName = "";
    private readonly Dictionary<ItemDrop, float> m_seenDrops = new Dictionary<ItemDrop, float>();

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
        m_lookYaw = Quaternion.LookRotation(FlatForward(transform.forward));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>
    /// playerID is ignored and only the name is kept; the game's Player stores the ID as well.
    /// </summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerName = name;
    }

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;

    public bool InIntro() => m_intro;

    public bool IsTeleporting() => m_teleporting;

    public void SetGodMode(bool godMode) => m_godMode = godMode;

    public override bool InGodMode() => m_godMode;

    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;

    public bool IsCrouching() => m_crouchToggled;

    public GameObject GetHoverObject() => m_hovering;

    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;

    // Stand-in only: makes the player aim at this object until SetHover(null) gives the aim back.
    public void SetHover(GameObject go)
    {
        m_forcedHover = go;
        UpdateHover();
    }

    // A tool with build pieces (the hammer) in the right hand puts the player in place mode.
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;

    protected override GameObject GetHoverObjectForUse() => m_hovering;

    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        base.SetLookDir(dir, transitionTime);
        m_lookYaw = Quaternion.LookRotation(FlatForward(m_lookDir));
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(m_lookDir.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    private Vector3 FlatForward(Vector3 dir)
    {
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        return flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Moves the player at once; it counts as teleporting until the next frame.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is not used here, whereas the game's Player acts on it when it moves the
        // player far away.
        if (IsTeleporting()) return false;
        if (m_doodadController != null) StopDoodadControl();
        if (m_attached) AttachStop();
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        transform.SetPositionAndRotation(pos, rot);
        m_fallSpeed = 0f;
        return true;
    }

    public bool IsAttached() => m_attached;

    public string GetAttachAnimation() => m_attachAnimation;

    public Transform GetAttachPoint() => m_attachPoint;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // isBed, onShip and cameraPos go unused here, while the game's Player keeps and acts on
        // them.
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_fallSpeed = 0f;
        // What the player sits on does not collide with them.
        if (colliderRoot != null && m_collider != null)
        {
            m_attachColliders = colliderRoot.GetComponentsInChildren<Collider>();
            foreach (Collider c in m_attachColliders) Physics.IgnoreCollision(m_collider, c, true);
        }
        if (hideWeapons) HideHandItems();
        if (attachPoint != null) transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        m_attachAnimation = "";
        foreach (Collider c in m_attachColliders) Physics.IgnoreCollision(m_collider, c, false);
        m_attachColliders = new Collider[0];
        m_fallSpeed = 0f;
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    // Whether the local player's keys count: not while typing, in a menu or a window, dead or teleporting.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        if (this != m_localPlayer) return false;
        if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible()
            || TextInput.IsVisible() || InventoryGui.IsVisible())
            return false;
        return !IsDead() && !IsTeleporting() && !InIntro();
    }

    // The controls of one frame (PlayerController reads the keys). A steered doodad gets the controls instead of the body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Attack, secondary attack, block and dodge have no effect here, and jump only ends a
        // seat; the game's Player acts on all of them. Movement is written straight to the
        // transform rather than driven through the physics body as in the game.
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (movedir.magnitude > 1f) movedir = movedir.normalized;
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            return;
        }
        if (m_attached)
        {
            if (movedir.sqrMagnitude < 1e-6f && !jump) return;
            AttachStop();
        }
        Vector3 world = m_lookYaw * new Vector3(movedir.x, 0f, movedir.z);
        if (world.sqrMagnitude < 1e-6f) return;
        float speed = m_crouchToggled ? m_crouchSpeed : run ? m_runSpeed : m_speed;
        transform.position += world * speed * Time.deltaTime;
        transform.rotation = Quaternion.LookRotation(world.normalized);
    }

    protected override void Update()
    {
        base.Update();
        if (m_teleporting)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleporting = false;
        }
        if (m_doodadController != null && !m_doodadController.IsValid()) m_doodadController = null;
        if (m_attached && m_attachPoint == null) AttachStop();
        if (this != m_localPlayer) return;
        UpdateHover();
        if (TakeInput()) UpdateInteractionKeys();
        AutoPickup();
    }

    protected virtual void FixedUpdate()
    {
        if (m_attached || m_teleporting) return;
        // Fall to what is under the feet (the ground or a collider), or float with the head out of water.
        float dt = Time.fixedDeltaTime;
        Vector3 p = transform.position;
        float floor = FloorUnder(p);
        float water = Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
        if (water > floor + m_swimDepth) floor = Mathf.Max(floor, water - m_swimDepth);
        if (p.y > floor + 0.001f)
        {
            m_fallSpeed += 9.81f * dt;
            p.y = Mathf.Max(floor, p.y - m_fallSpeed * dt);
        }
        else
        {
            p.y = floor;
            m_fallSpeed = 0f;
        }
        transform.position = p;
    }

    private float FloorUnder(Vector3 p)
    {
        float best = float.NegativeInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.down, 1000f))
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.point.y > best) best = hit.point.y;
        }
        return float.IsNegativeInfinity(best) ? Physics.GroundHeightAt(p.x, p.z) : best;
    }

    protected virtual void LateUpdate()
    {
        if (m_attached && m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    private void UpdateInteractionKeys()
    {
        bool alt = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
        if (ZInput.GetKeyDown(KeyCode.E) || ZInput.GetButtonDown("Use"))
        {
            // E while steering or seated gets up; otherwise it uses what the player aims at (Shift: the other use).
            if (m_doodadController != null) StopDoodadControl();
            else if (m_attached) AttachStop();
            else if (m_hovering != null)
            {
                Interact(m_hovering, false, alt);
                m_lastHoverInteractTime = Time.time;
            }
        }
        else if ((ZInput.GetKey(KeyCode.E) || ZInput.GetButton("Use")) && m_hovering != null && m_doodadController == null
                 && Time.time - m_lastHoverInteractTime > 0.2f)
        {
            Interact(m_hovering, true, alt);
            m_lastHoverInteractTime = Time.time;
        }
        for (int i = 0; i < 8; i++)
            if (ZInput.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i + 1);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Hotbar slot 1..8 is the first inventory row.
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetAllItems().FirstOrDefault(i => i.m_gridPos.x == index - 1 && i.m_gridPos.y == 0);
        if (item != null) UseItem(null, item, false);
    }

    // What the player aims at: the first collider along the look direction from the eye within reach (its rigidbody's
    // object, else the collider's), when it carries something to hover or use; else the nearest hoverable or usable
    // object within 3 m whose direction is within about 45 degrees of the look direction.
    private void UpdateHover()
    {
        if (m_forcedHover != null)
        {
            m_hovering = m_forcedHover;
            m_hoveringPiece = m_forcedHover.GetComponentInParent<Piece>();
            return;
        }
        m_forcedHover = null;
        m_hovering = null;
        m_hoveringPiece = null;
        Vector3 eye = GetEyePoint();
        Vector3 dir = m_lookDir.sqrMagnitude > 1e-6f ? m_lookDir.normalized : transform.forward;
        foreach (RaycastHit hit in Physics.RaycastAll(eye, dir, 50f).OrderBy(h => h.distance))
        {
            Collider c = hit.collider;
            if (c == null || c.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(hit.point, eye) > m_maxInteractDistance) break;
            GameObject go = c.attachedRigidbody != null ? c.attachedRigidbody.gameObject : c.gameObject;
            m_hoveringPiece = c.GetComponentInParent<Piece>();
            if (go.GetComponentInParent<Hoverable>() != null || go.GetComponentInParent<Interactable>() != null
                || c.GetComponentInParent<Hoverable>() != null || c.GetComponentInParent<Interactable>() != null)
                m_hovering = go;
            break;
        }
        if (m_hovering != null) return;
        float best = 3f;
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(mb is Hoverable || mb is Interactable) || mb is Character || mb.transform.IsChildOf(transform)) continue;
            Vector3 to = mb.transform.position - eye;
            float d = to.magnitude;
            if (d >= best || d < 1e-3f || Vector3.Dot(to / d, dir) < 0.7f) continue;
            best = d;
            m_hovering = mb.gameObject;
        }
        if (m_hovering != null && m_hoveringPiece == null) m_hoveringPiece = m_hovering.GetComponentInParent<Piece>();
    }

    // Items lying within reach for a second go into the inventory (while Player.m_enableAutoPickup is on).
    private void AutoPickup()
    {
        if (!m_enableAutoPickup || IsDead() || IsTeleporting() || m_inventory == null) return;
        foreach (ItemDrop drop in m_seenDrops.Keys.ToList())
            if (drop == null) m_seenDrops.Remove(drop);
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop == null || !drop.m_autoPickup || drop.m_itemData == null || drop.transform.parent != null) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!m_seenDrops.TryGetValue(drop, out float since)) { m_seenDrops[drop] = Time.time; continue; }
            if (Time.time - since < 1f) continue;
            if (drop.Interact(this, false, false)) m_seenDrops.Remove(drop);
        }
    }
}

// Reads the local player's keys each frame and hands them to Player.SetControls (zero controls when input is off).
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) && !Menu.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetKey(KeyCode.W) || ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetKey(KeyCode.S) || ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetKey(KeyCode.D) || ZInput.GetButton("Right")) move.x += 1f;
        if (ZInput.GetKey(KeyCode.A) || ZInput.GetButton("Left")) move.x -= 1f;
        bool attack = ZInput.GetKeyDown(KeyCode.Mouse0);
        bool attackHold = ZInput.GetKey(KeyCode.Mouse0);
        bool secondaryAttack = ZInput.GetKeyDown(KeyCode.Mouse2);
        bool secondaryAttackHold = ZInput.GetKey(KeyCode.Mouse2);
        bool block = ZInput.GetKeyDown(KeyCode.Mouse1) || ZInput.GetButtonDown("Block");
        bool blockHold = ZInput.GetKey(KeyCode.Mouse1) || ZInput.GetButton("Block");
        bool jump = ZInput.GetKeyDown(KeyCode.Space) || ZInput.GetButtonDown("Jump");
        bool crouch = ZInput.GetKeyDown(KeyCode.LeftControl) || ZInput.GetButtonDown("Crouch");
        bool run = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetButton("Run");
        // Dodge and auto-run are always passed as false here; the game's controller reads both
        // from the keys.
        bool dodge = false;
        m_character.SetControls(move, attack, attackHold, secondaryAttack, secondaryAttackHold, block, blockHold, jump, crouch, run, false, dodge);
    }
}

// The keyboard. The stand-in has no device: SetKey holds a key down or lets it go. A key is "down" (GetKeyDown)
// during the first frame after it was pressed; buttons are named keys (Use = E, Block = right mouse, ...).
public static class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
    {
        { "Use", KeyCode.E }, { "Block", KeyCode.Mouse1 }, { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 },
        { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift }, { "AltPlace", KeyCode.LeftShift }, { "Jump", KeyCode.Space },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
    };

    static ZInput()
    {
        EngineLoop.BeforeFrame += OnFrameStart;
    }

    private static void OnFrameStart()
    {
        s_downFrame.Clear();
        foreach (KeyCode key in s_pendingDown) s_downFrame[key] = Time.frameCount;
        s_pendingDown.Clear();
        s_pendingUp.Clear();
    }

    // Stand-in only: presses (true) or releases (false) a key. The press shows in GetKeyDown during the next frame.
    public static void SetKey(KeyCode key, bool down)
    {
        if (down)
        {
            if (s_held.Add(key)) s_pendingDown.Add(key);
        }
        else if (s_held.Remove(key))
        {
            s_pendingUp.Add(key);
        }
    }

    // Stand-in only: lets every key go.
    public static void ReleaseAll()
    {
        foreach (KeyCode key in s_held.ToList()) SetKey(key, false);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        s_downFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && GetKey(key);

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && GetKeyDown(key);}

// Stand-in only: the placeholder body of a player. A child "Visual" carries a humanoid Animator whose 55 bones are
// blank transforms in a T-pose (hips 1 m up, head about 1.7 m), with the attach points that VisEquipment fills.
public static class PlayerBody
{
    public static void Build(Player player)
    {
        Transform root = player.transform;
        Transform visual = new GameObject("Visual").transform;
        visual.SetParent(root, false);
        Animator anim = visual.gameObject.AddComponent<Animator>();
        Transform armature = Part("Armature", visual, Vector3.zero);

        Transform Add(HumanBodyBones bone, string name, Transform parent, Vector3 local)
        {
            Transform t = Part(name, parent, local);
            anim.SetBone(bone, t);
            return t;
        }

        Transform hips = Add(HumanBodyBones.Hips, "Hips", armature, new Vector3(0f, 1f, 0f));
        Transform spine = Add(HumanBodyBones.Spine, "Spine", hips, new Vector3(0f, 0.1f, 0f));
        Transform chest = Add(HumanBodyBones.Chest, "Spine1", spine, new Vector3(0f, 0.15f, 0f));
        Transform upperChest = Add(HumanBodyBones.UpperChest, "Spine2", chest, new Vector3(0f, 0.15f, 0f));
        Transform neck = Add(HumanBodyBones.Neck, "Neck", upperChest, new Vector3(0f, 0.15f, 0f));
        Transform head = Add(HumanBodyBones.Head, "Head", neck, new Vector3(0f, 0.12f, 0f));
        Add(HumanBodyBones.Jaw, "Jaw", head, new Vector3(0f, -0.03f, 0.06f));
        Transform[] hands = new Transform[2];
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? "Left" : "Right";
            float x = side == 0 ? -1f : 1f;
            HumanBodyBones B(string suffix) => (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), s + suffix);
            Transform upLeg = Add(B("UpperLeg"), s + "UpLeg", hips, new Vector3(0.1f * x, -0.05f, 0f));
            Transform leg = Add(B("LowerLeg"), s + "Leg", upLeg, new Vector3(0f, -0.42f, 0f));
            Transform foot = Add(B("Foot"), s + "Foot", leg, new Vector3(0f, -0.43f, 0f));
            Add(B("Toes"), s + "ToeBase", foot, new Vector3(0f, -0.06f, 0.13f));
            Add(B("Eye"), s + "Eye", head, new Vector3(0.03f * x, 0.08f, 0.09f));
            Transform shoulder = Add(B("Shoulder"), s + "Shoulder", upperChest, new Vector3(0.05f * x, 0.1f, 0f));
            Transform arm = Add(B("UpperArm"), s + "Arm", shoulder, new Vector3(0.12f * x, 0f, 0f));
            Transform foreArm = Add(B("LowerArm"), s + "ForeArm", arm, new Vector3(0.28f * x, 0f, 0f));
            Transform hand = Add(B("Hand"), s + "Hand", foreArm, new Vector3(0.25f * x, 0f, 0f));
            hands[side] = hand;
            (string finger, string part, Vector3 knuckle)[] fingers =
            {
                ("Thumb", "Thumb", new Vector3(0.03f * x, -0.01f, 0.03f)),
                ("Index", "Index", new Vector3(0.09f * x, 0f, 0.03f)),
                ("Middle", "Middle", new Vector3(0.095f * x, 0f, 0.01f)),
                ("Ring", "Ring", new Vector3(0.09f * x, 0f, -0.01f)),
                ("Little", "Pinky", new Vector3(0.08f * x, 0f, -0.03f)),
            };
            foreach (var (finger, part, knuckle) in fingers)
            {
                Transform p1 = Add(B(finger + "Proximal"), s + "Hand" + part + "1", hand, knuckle);
                Transform p2 = Add(B(finger + "Intermediate"), s + "Hand" + part + "2", p1, new Vector3(0.035f * x, 0f, 0f));
                Add(B(finger + "Distal"), s + "Hand" + part + "3", p2, new Vector3(0.025f * x, 0f, 0f));
            }
        }

        VisEquipment vis = player.GetComponent<VisEquipment>();
        if (vis != null)
        {
            vis.m_helmet = Part("Helmet_attach", head, new Vector3(0f, 0.1f, 0f));
            vis.m_hairAttach = Part("Hair_attach", head, new Vector3(0f, 0.1f, 0f));
            vis.m_beardAttach = Part("Beard_attach", head, new Vector3(0f, -0.05f, 0.08f));
            vis.m_leftHand = Part("LeftHand_Attach", hands[0], new Vector3(-0.08f, 0f, 0f));
            vis.m_rightHand = Part("RightHand_Attach", hands[1], new Vector3(0.08f, 0f, 0f));
            vis.m_backMelee = Part("BackMelee_attach", upperChest, new Vector3(0.1f, 0f, -0.15f));
            vis.m_backShield = Part("BackShield_attach", upperChest, new Vector3(-0.1f, 0f, -0.15f));
        }
        player.m_head = head;
        player.m_eye = Part("EyePos", head, new Vector3(0f, 0.08f, 0.1f));
    }

    private static Transform Part(string name, Transform parent, Vector3 local)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }
}
