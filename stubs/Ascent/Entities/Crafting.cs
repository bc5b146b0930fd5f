// Stand-in for the game (Ascent): crafting stations, bills and recipes.
using System.Collections.Generic;

namespace Ascent.Entities;

public partial class CraftingStation : StaticEntity
{
    public readonly List<CraftingBill> Bills = new();

    public CraftingStationDec CraftingStationDec => Dec as CraftingStationDec;
}

/// <summary>An order at a station for one item.</summary>
public partial class CraftingBill
{
    public CraftingStation Station;
    public ItemDec OutputItem;
    /// <summary>The colonist working the bill, if any.</summary>
    public Human Worker;

    public CraftingBill(CraftingStation station, ItemDec outputItem)
    {
        Station = station;
        OutputItem = outputItem;
    }

    public bool CanBeCraftedBy(Human human) =>
        human != null && !human.IsDestroyed && Station != null && Station.IsSpawned && OutputItem?.Recipe != null;
}

/// <summary>Dec data: what an item is made from and how long it takes.</summary>
public partial class Recipe
{
    public Dictionary<ItemCategoryDec, float> IngredientsByNutrition = new();
    public Dictionary<ItemCategoryDec, int> IngredientsByCategory = new();
    /// <summary>The stat that speeds the work (work seconds per second).</summary>
    public StatDec CraftingStat;
    /// <summary>Seconds of work at a stat of 1.</summary>
    public float WorkAmount = 10f;
}
