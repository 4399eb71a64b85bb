// Replacement of the modding library's configs (Jotunn.Configs): what a piece or item registration is made of.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs;

public static class PieceTables
{
    public const string Hammer = "_HammerPieceTable";
}

public static class PieceCategories
{
    public const string Misc = "Misc";
}

public static class CraftingStations
{
    public const string Workbench = "piece_workbench";
    public const string Forge = "forge";
}

public class RequirementConfig
{
    public string Item { get; set; } = "";
    public int Amount { get; set; } = 1;
    public int AmountPerLevel { get; set; }
    // Recovered by default: a removed or broken piece gives its materials back.
    public bool Recover { get; set; } = true;

    public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = true)
    {
        Item = item;
        Amount = amount;
        AmountPerLevel = amountPerLevel;
        Recover = recover;
    }

    public bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);

    // The game's requirement, with the item looked up among the game's items (null when it is not there).
    public Piece.Requirement GetRequirement()
    {
        // The item is looked up right away, and a missing item gives null so the requirement is
        // left out. Jotunn instead builds a mock requirement that is resolved once the game's
        // items are loaded.
        GameObject prefab = Managers.PrefabManager.Instance.GetPrefab(Item);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
    }

    internal static Piece.Requirement[] Resolve(RequirementConfig[] requirements, string owner)
    {
        var list = new List<Piece.Requirement>();
        foreach (RequirementConfig r in requirements ?? new RequirementConfig[0])
        {
            if (r == null || !r.IsValid()) continue;
            Piece.Requirement req = r.GetRequirement();
            if (req == null)
            {
                Managers.JotunnLog.Log.LogWarning($"{owner}: requirement item '{r.Item}' not found, left out");
                continue;
            }
            list.Add(req);
        }
        return list.ToArray();
    }
}

public class PieceConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string PieceTable { get; set; } = "";
    public string Category { get; set; }
    public string CraftingStation { get; set; }
    public Sprite Icon { get; set; }
    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

    public Piece.Requirement[] GetRequirements() => RequirementConfig.Resolve(Requirements, Name);

    // Writes what is known now onto the piece; requirements and station need the game's prefabs and wait for registration.
    public void Apply(GameObject prefab)
    {
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null) return;
        if (Name != null) piece.m_name = Name;
        if (Description != null) piece.m_description = Description;
        if (Icon != null) piece.m_icon = Icon;
        if (!string.IsNullOrEmpty(Category))
        {
            // An unknown category is rejected with a warning in this stub, whereas Jotunn
            // registers it as a new custom category.
            if (System.Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
            else Managers.JotunnLog.Log.LogWarning($"{prefab.name}: unknown piece category '{Category}', kept {piece.m_category}");
        }
    }
}

public class ItemConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string CraftingStation { get; set; }
    public Sprite[] Icons { get; set; }
    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

    public Piece.Requirement[] GetRequirements() => RequirementConfig.Resolve(Requirements, Name);

    public void Apply(GameObject prefab)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        if (Name != null) shared.m_name = Name;
        if (Description != null) shared.m_description = Description;
        if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
    }
}
