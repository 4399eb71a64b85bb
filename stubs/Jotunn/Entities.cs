// Replacement of the modding library's entities (Jotunn.Entities): custom prefabs, pieces, items and console commands.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

public abstract class CustomEntity
{
}

public class CustomPrefab : CustomEntity
{
    public GameObject Prefab { get; }
    public bool FixReference { get; set; }

    public CustomPrefab(GameObject prefab, bool fixReference)
    {
        Prefab = prefab;
        FixReference = fixReference;
    }

    public override string ToString() => Prefab != null ? Prefab.name : "(no prefab)";
}

public class CustomPiece : CustomEntity
{
    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    public bool FixReference { get; set; }
    public string PieceTable { get; set; }
    public PieceConfig Config { get; }

    public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
    {
        PiecePrefab = piecePrefab;
        FixReference = fixReference;
        Config = pieceConfig ?? new PieceConfig();
        if (piecePrefab == null)
        {
            JotunnLog.Log.LogError("CustomPiece without a prefab");
            return;
        }
        Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
        PieceTable = Config.PieceTable;
        Config.Apply(piecePrefab);
    }

    public bool IsValid() => PiecePrefab != null && Piece != null && !string.IsNullOrEmpty(PieceTable);
    public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "(no prefab)";
}

public class CustomItem : CustomEntity
{
    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop { get; }
    public CustomRecipe Recipe { get; set; }
    public bool FixReference { get; set; }
    public ItemConfig Config { get; }

    public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
    {
        ItemPrefab = itemPrefab;
        FixReference = fixReference;
        Config = itemConfig ?? new ItemConfig();
        ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        if (ItemDrop == null)
        {
            JotunnLog.Log.LogError($"CustomItem {(itemPrefab != null ? itemPrefab.name : "without a prefab")} has no ItemDrop component");
            return;
        }
        Config.Apply(itemPrefab);
        if (Config.Requirements != null && Config.Requirements.Length > 0)
            Recipe = new CustomRecipe(this);
    }

    public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
}

// The recipe of a custom item; the game's Recipe is built when the item is registered into ObjectDB.
public class CustomRecipe : CustomEntity
{
    public Recipe Recipe { get; internal set; }

    /// <summary>
    /// The item is ignored, so Recipe starts out null. In Jotunn, a CustomRecipe is built from a
    /// Recipe or a RecipeConfig and holds that Recipe from the moment it is constructed.
    /// </summary>
    internal CustomRecipe(CustomItem item) { }
}

public abstract class ConsoleCommand
{
    public abstract string Name { get; }
    public abstract string Help { get; }
    public virtual bool IsCheat => false;

    public abstract void Run(string[] args);
}
