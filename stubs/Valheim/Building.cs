// Stand-in for the game's building and world types (see README.md): Piece, WearNTear, HitData, EffectList, flat world, water.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's hit, effect, building-piece, destructible, terrain, world-shape and water
/// types on a flat world. A hit on a WearNTear goes by RPC to the ZDO owner. The owner lowers the
/// health stored in the ZDO until Destroy runs the m_onDestroyed handlers, drops the Piece's
/// resources, plays the destroyed effect and removes the object. ZoneSystem.Awake sets the physics'
/// lower ground from SeaFromZ on, so the sea in Floating.GetLiquidLevel and Ocean in
/// WorldGenerator.GetBiome appear only once a ZoneSystem has woken. Floating's static list of round
/// water areas adds more water, shared by every floating body.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost
            + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public DamageTypes Clone() => this;
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public HitType m_hitType;

    public HitData() { }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public override string ToString() => $"{m_hitType} {GetTotalDamage():0.#} at {m_point}";
}

// Effect prefabs made where something happens.
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Transform parent = baseParent;
            Vector3 pos = basePos;
            Quaternion rot = baseRot;
            if (!string.IsNullOrEmpty(e.m_childTransform) && baseParent != null)
            {
                Transform child = baseParent.Find(e.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    pos = child.position;
                }
            }
            if (e.m_inheritParentRotation && parent != null) rot = parent.rotation;
            if (e.m_randomRotation) rot = UnityEngine.Random.rotation;
            GameObject go = Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale)
                go.transform.localScale = (parent != null && e.m_inheritParentScale ? parent.localScale : Vector3.one) * scale;
            else if (e.m_inheritParentScale && parent != null)
                go.transform.localScale = parent.localScale;
            if (e.m_attach && parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Ends its object after m_timeout seconds (the game's effects carry one).
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private ZNetView m_nview;
    private float m_left = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => m_left = m_timeout;

    private void Update()
    {
        if (m_left < 0f) return;
        m_left -= Time.deltaTime;
        if (m_left > 0f) return;
        m_left = -1f;
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }
        else Object.Destroy(gameObject);
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_groundOnly;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_allowedInDungeons;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public long GetCreator() => m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // A piece holding a container can go only once the container is empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        Container container = GetComponentInChildren<Container>(true);
        if (container != null) return container.CanBeRemoved();
        return true;
    }

    // The resources it was built from come back as loose items: all of them for a piece a player built, a third
    // (at least one of each) for one that wasn't.
    public void DropResources(HitData hitData = null)
    {
        if (m_resources == null) return;
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover) continue;
            GameObject prefab = req.m_resItem.gameObject;
            int amount = req.m_amount;
            if (!IsPlacedByPlayer()) amount = Mathf.Max(1, amount / 3);
            int guard = 0;
            while (amount > 0 && guard++ < 1000)
            {
                Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.4f;
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                ItemDrop drop = Object.Instantiate(prefab, pos, rot).GetComponent<ItemDrop>();
                if (drop == null) break;
                int stack = Mathf.Min(amount, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                drop.m_itemData.m_stack = stack;
                drop.Save();
                amount -= stack;
            }
        }
    }
}

// A building piece's health and breaking. Health lives in the ZDO (ZDOVars.s_health, m_health when unset).
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public Action m_onDestroyed;
    public Action m_onDamaged;

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_staticPosition;
    public bool m_ashDamageResist;
    public bool m_burnable = true;
    public bool m_snowDamageImmune;
    public float m_health = 100f;
    public float m_minDamageTreshold;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_triggerPrivateArea = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public bool m_autoCreateFragments = true;

    private ZNetView m_nview;
    private Piece m_piece;
    private int m_visualState = -1;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_WNTDamage", RPC_Damage);
            m_nview.Register<bool>("RPC_Remove", RPC_Remove);
            m_nview.Register("RPC_Repair", RPC_Repair);
            m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        }
        s_allInstances.Add(this);
        UpdateVisual(false);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    // A hit goes to the owner, whose RPC_Damage takes it off the health.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_WNTDamage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) <= 0f) return;
        // The total of all damage types comes off as it is; the game's WearNTear first scales each
        // type by the piece's damage modifiers, which this stub does not have.
        float damage = hit.GetTotalDamage();
        if (damage <= 0f || damage < m_minDamageTreshold) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        ApplyDamage(damage, hit);
        m_onDamaged?.Invoke();
    }

    // Takes damage straight off the health; at zero the piece breaks. False when it was already broken.
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return false;
        health -= damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData);
        else m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        return true;
    }

    // Back to full health; false when there was nothing to repair.
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealthPercentage() >= 1f) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", m_health);
    }

    private void RPC_HealthChanged(long sender, float health) => UpdateVisual(true);

    public void Remove(bool blockDrop = false)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    // Breaking: the handlers (a container's contents go to its loot prefab there), the piece's resources, the
    // effect, then the object through ZNetScene.
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        m_onDestroyed?.Invoke();
        if (m_piece != null && !blockDrop) m_piece.DropResources(hitData);
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    // New, worn or broken look, with the switch effect when it changes (only on pieces that have those looks).
    private void UpdateVisual(bool triggerEffects)
    {
        if (m_new == null && m_worn == null && m_broken == null) return;
        float p = GetHealthPercentage();
        int state = p > 0.75f ? 0 : p > 0.25f ? 1 : 2;
        if (m_new != null) m_new.SetActive(state == 0);
        if (m_worn != null) m_worn.SetActive(state == 1);
        if (m_broken != null) m_broken.SetActive(state == 2);
        if (triggerEffects && m_visualState >= 0 && state != m_visualState)
            m_switchEffect.Create(transform.position, transform.rotation, transform);
        m_visualState = state;
    }
}

// Things in the world that break when hit enough: health in the ZDO, gone at zero.
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;

    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public virtual void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        ZDO zdo = m_nview.GetZDO();
        // The whole total comes off with no tool-tier check or damage modifiers, unlike the game's
        // Destructible, which has both.
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (m_spawnWhenDestroyed != null) Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public class MineRock5 : Destructible { }

public class TreeBase : Destructible { }

public class TreeLog : Destructible { }

public class Pickable : MonoBehaviour { }

public class Fireplace : MonoBehaviour { }

public class SmokeSpawner : MonoBehaviour { }

public class StaticTarget : MonoBehaviour { }

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation
    }
}

// One change to the terrain, applied once when it starts; the ground here is a flat plane that every level, smooth
// and paint already leaves as it is, so the op only ends itself.
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();

    private void Start() => Object.Destroy(gameObject);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }
}

// The world's shape: flat meadows at Physics.GroundHeight, and from SeaFromZ on along +z the open sea, its flat floor
// SeaDepth under the sea level (the engine's lower ground); Ocean wherever water stands over the ground.
public class WorldGenerator
{
    public const float SeaFromZ = 2000f;
    public const float SeaDepth = 6f;

    private static WorldGenerator s_instance;

    public static WorldGenerator instance => s_instance ??= new WorldGenerator();

    public static void Initialize(World world) => s_instance = new WorldGenerator();

    public float GetHeight(float wx, float wy) => Physics.GroundHeightAt(wx, wy);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float water = Floating.GetLiquidLevel(new Vector3(wx, GetHeight(wx, wy), wy), 1f, LiquidType.Water);
        return water > GetHeight(wx, wy) ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }
}

// The zones: all loaded. The sea level m_waterLevel stands 5 m under the land (the game has 30 over its sea floor), so
// the sea fills only the world's sea; other water is where Floating.SetWater put it.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = -5f;

    private void Awake()
    {
        instance = this;
        Physics.LowGroundFromZ = WorldGenerator.SeaFromZ;
        Physics.LowGroundHeight = m_waterLevel - WorldGenerator.SeaDepth;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10
}

// Keeps a body at the water surface (plus m_waterLevelOffset). Water is the sea (ZoneSystem.m_waterLevel, where that is
// above the ground) and the stand-in-only areas: SetWater/AddWater put a level over a round area (x/z distance from its
// centre), ClearWater takes them away.
public class Floating : MonoBehaviour
{
    private struct WaterArea
    {
        public float Level;
        public Vector3 Center;
        public float Radius;
    }

    private static readonly List<WaterArea> s_water = new List<WaterArea>();

    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_damping = 0.05f;

    private Rigidbody m_body;

    // Stand-in only: the water is this one area.
    public static void SetWater(float level, Vector3 center, float radius)
    {
        s_water.Clear();
        AddWater(level, center, radius);
    }

    // Stand-in only: one more area of water.
    public static void AddWater(float level, Vector3 center, float radius) =>
        s_water.Add(new WaterArea { Level = level, Center = center, Radius = radius });

    // Stand-in only: no water anywhere.
    public static void ClearWater() => s_water.Clear();

    // The surface over p, or -10000 where there is no water.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar) return -10000f;
        float level = -10000f;
        // The sea, where it stands over the ground.
        if (ZoneSystem.instance != null && ZoneSystem.instance.m_waterLevel > WorldGenerator.instance.GetHeight(p.x, p.z))
            level = ZoneSystem.instance.m_waterLevel;
        foreach (WaterArea w in s_water)
        {
            float dx = p.x - w.Center.x;
            float dz = p.z - w.Center.z;
            if (dx * dx + dz * dz <= w.Radius * w.Radius) level = Mathf.Max(level, w.Level);
        }
        return level;
    }

    private void Awake() => m_body = GetComponent<Rigidbody>();

    private void FixedUpdate()
    {
        if (m_body == null || m_body.isKinematic) return;
        float depth = GetLiquidLevel(transform.position) - (transform.position.y + m_waterLevelOffset);
        if (depth <= 0f) return;
        float dt = Time.fixedDeltaTime;
        Vector3 v = m_body.linearVelocity;
        // Lifts against gravity, more the deeper it is, and damps the bobbing.
        v.y += -Physics.gravity.y * (1f + Mathf.Clamp01(depth / Mathf.Max(0.01f, m_forceDistance))) * dt;
        v *= Mathf.Clamp01(1f - m_damping * 20f * dt);
        m_body.linearVelocity = v;
    }
}
