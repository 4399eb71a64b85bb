using UnityEngine;

namespace MotorMod;

/// <summary>Fuel on a bike.</summary>
/// <remarks>
/// <para>
/// Fuel is kept as metres of range in the bike's ZDO under its own hash ("mm_fuel").
/// </para>
/// <para>
/// Only the owner burns fuel; filling claims ownership first.
/// </para>
/// </remarks>
public class BikeFuel : MonoBehaviour
{
    private ZNetView m_nview;
    private MotorcycleController m_bike;

    /// <summary>
    /// A stable hash so every client reads the same ZDO slot.
    /// </summary>
    private static readonly int s_fuelHash = "mm_fuel".GetStableHashCode();

    /// <summary>
    /// With no config entry bound yet, fuel counts as on.
    /// </summary>
    public static bool Enabled => MotorModPlugin.FuelEnabled == null || MotorModPlugin.FuelEnabled.Value;
    /// <summary>
    /// Tank kilometres are turned into metres, never below 100 m; 2 km gives 2000 m.
    /// </summary>
    public static float Capacity => Mathf.Max(100f, MotorModPlugin.TankKm.Value * 1000f);
    public float Metres => m_nview != null && m_nview.IsValid()
        ? m_nview.GetZDO().GetFloat(s_fuelHash, 0f) : 0f;
    /// <summary>
    /// With fuel off the tank always reads full.
    /// </summary>
    public float Fraction => Enabled ? Mathf.Clamp01(Metres / Capacity) : 1f;
    /// <summary>
    /// Under 0.01 m counts as empty to absorb float remainders; with fuel off it is never empty.
    /// </summary>
    public bool Empty => Enabled && Metres <= 0.01f;
    /// <summary>Rounded up.</summary>
    public string Percent => $"{Mathf.CeilToInt(Fraction * 100f)}%";

    private BikeDefinition Definition => m_bike != null ? m_bike.m_definition : null;
    public string FuelItem => Definition?.FuelItem;
    /// <summary>Display name of the bike's fuel, resolved at hover time rather than cached so
    /// localization switches and re-registered prefabs read correctly.</summary>
    public string FuelName
    {
        get
        {
            var prefab = FuelItem != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(FuelItem) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "fuel";
        }
    }
    public string FillHint => "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Fill tank (" + FuelName + ")";
    public string HotbarHint => "\n[<color=yellow><b>1-8</b></color>] Add " + FuelName;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bike = GetComponent<MotorcycleController>();
    }

    /// <summary>Fuel added by one item of the given prefab: 0 for anything the bike does not take.</summary>
    public float MetresPer(string prefabName) => Definition != null && prefabName == Definition.FuelItem ? Definition.FuelMetres : 0f;

    public void Burn(float metres)
    {
        if (!Enabled || metres <= 0f || !m_nview.IsOwner()) return;
        float before = Metres;
        // Never goes below zero however much is burned.
        float after = Mathf.Max(0f, before - metres);
        m_nview.GetZDO().Set(s_fuelHash, after);
        // One-shot messages at the 20 % and 10 % crossings.
        float cap = Capacity;
        // The else-if means one large burn crossing both marks shows only the 20 % warning.
        if (before > 0.2f * cap && after <= 0.2f * cap) m_bike.RiderMessage(MessageHud.MessageType.Center, "Fuel low: 20 %");
        else if (before > 0.1f * cap && after <= 0.1f * cap) m_bike.RiderMessage(MessageHud.MessageType.Center, "Fuel very low: 10 %");
    }

    /// <summary>Pour as much fuel as fits from the player's inventory, then from the
    /// saddlebags, into the tank.</summary>
    public void Fill(Player player)
    {
        if (!CanFill(player)) return;
        var item = FuelItem;
        if (item == null) return;
        var bags = m_bike.Storage;
        int taken = Pour(player, player.GetInventory(), item);
        // The player's own inventory is drained before the saddlebags.
        int bagged = bags != null ? Pour(player, bags.GetInventory(), item) : 0;
        string name = FuelName.ToLowerInvariant();
        if (taken + bagged == 0)
        {
            player.Message(MessageHud.MessageType.Center,
                Metres >= Capacity - 1f ? "The tank is full" : "No " + name + " in your bag or the saddlebags");
            return;
        }
        player.Message(MessageHud.MessageType.Center,
            $"Fuel {Percent} ({taken + bagged} {name}{(bagged > 0 ? $", {bagged} from the saddlebags" : "")})");
    }

    /// <summary>A fuel item used on the bike. True when the item was handled, so the caller
    /// stops there.</summary>
    public bool UseItem(Player player, ItemDrop.ItemData item)
    {
        string drop = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (drop == null || MetresPer(drop) <= 0f) return false;
        // Returns true even when filling is refused, so the item use is still treated as handled.
        if (!CanFill(player)) return true;
        int taken = Pour(player, player.GetInventory(), drop);
        player.Message(MessageHud.MessageType.Center, taken == 0
            ? "The tank is full"
            : $"Fuel {Percent} ({taken} {Localization.instance.Localize(item.m_shared.m_name).ToLowerInvariant()})");
        return true;
    }

    private bool CanFill(Player player)
    {
        if (!Enabled) { player.Message(MessageHud.MessageType.Center, "Fuel is switched off on this world"); return false; }
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_bike.HasRider) { player.Message(MessageHud.MessageType.Center, "Someone is riding it"); return false; }
        if (!m_bike.Standing) { player.Message(MessageHud.MessageType.Center, "Stop the bike before filling the tank"); return false; }
        if (m_bike.BagsOpen) { player.Message(MessageHud.MessageType.Center, "Someone has the saddlebags open"); return false; }
        // Ownership is claimed before any ZDO write, since only the owner's writes should change
        // fuel.
        m_nview.ClaimOwnership();
        return true;
    }

    // Takes as many items as the space left in the tank needs, rounded up.
    private int Pour(Player player, Inventory inventory, string prefabName)
    {
        float each = MetresPer(prefabName);
        float space = Capacity - Metres;
        if (each <= 0f || space < 1f || inventory == null) return 0;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return 0;
        string shared = drop.m_itemData.m_shared.m_name;
        // Rounding up may waste part of one item; at 1334 m each with 1500 m free, 2 items are
        // taken and the tank caps at capacity.
        int taken = Mathf.Min(inventory.CountItems(shared, -1, true), Mathf.CeilToInt(space / each));
        if (taken <= 0) return 0;
        // Items are counted and removed by shared name, so any item with that name counts.
        inventory.RemoveItem(shared, taken, -1, true);
        m_nview.GetZDO().Set(s_fuelHash, Mathf.Min(Capacity, Metres + taken * each));
        MotorModPlugin.Log.LogInfo($"{name}: {player.GetPlayerName()} added {taken} {prefabName}, fuel {Metres:0} m of {Capacity:0}");
        return taken;
    }

    /// <summary>Sets the tank to a fraction of its capacity; skipped while another client
    /// owns the bike and someone rides it.</summary>
    public void SetFraction(float f)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner())
        {
            if (m_bike.HasRider) return;
            m_nview.ClaimOwnership();
        }
        // Input is clamped, so values outside 0..1 give an empty or full tank.
        m_nview.GetZDO().Set(s_fuelHash, Mathf.Clamp01(f) * Capacity);
    }
}
