// Stand-in for the game (Ascent): entity decs, which make entities (items, plants, stations, agents...).
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.UI;
using Dec;
using Godot;

namespace Ascent.Entities;

public partial class EntityDec : Dec.Dec
{
    public string Label;
    /// <summary>The entity class made; null takes the dec type's default.</summary>
    public Type EntityClass;
    public List<IComponentProps> Components = new();
    public IRendererProps Renderer;
    /// <summary>From the entity's position to the middle of its mesh, unturned.</summary>
    public Vector3 MeshOffset;

    protected virtual Type DefaultEntityClass => typeof(Entity);

    /// <summary>A new, unspawned entity of this dec, with one component per entry of Components.</summary>
    public Entity MakeEntity()
    {
        var entity = (Entity)Activator.CreateInstance(EntityClass ?? DefaultEntityClass);
        entity.Dec = this;
        foreach (var props in Components)
            if (props?.MakeComponent(entity) is { } c) entity.Components.Add(c);
        entity.Renderer = Renderer?.MakeRenderer(entity);
        return entity;
    }
}

public partial class StaticEntityDec : EntityDec
{
    /// <summary>Where an agent stands to use it, in tiles from its position (turned with it).</summary>
    public Vector3I InteractionSpot = new(0, 0, 1);

    protected override Type DefaultEntityClass => typeof(StaticEntity);
}

public partial class ItemDec : EntityDec
{
    public bool CanStack = true;
    public int MaxStackCount = 75;
    public ItemCategoryDec Category;
    public Recipe Recipe;

    protected override Type DefaultEntityClass => typeof(Item);
}

public partial class ItemCategoryDec : Dec.Dec
{
    public string Label;
    public ItemCategoryDec ParentCategory;
    public ItemDec[] Items;

    /// <summary>This category's items and those of every category under it.</summary>
    public IEnumerable<ItemDec> GetAllItemsRecursive() =>
        (Items ?? Array.Empty<ItemDec>()).Concat(Database<ItemCategoryDec>.List
            .Where(c => c.ParentCategory == this).SelectMany(c => c.GetAllItemsRecursive()));
}

public partial class PlantDec : StaticEntityDec
{
    public float DaysToGrow = 5f;
    public ItemDec Harvest;
    public int HarvestAmount;
    public ResearchDec Research;
    /// <summary>Sown in grow zones.</summary>
    public bool IsCrop;

    protected override Type DefaultEntityClass => typeof(Plant);

    /// <summary>The rows of the plant's info dialog.</summary>
    public IEnumerable<InfoDialog.InfoRow> GetInfoReadout() => new List<InfoDialog.InfoRow>
    {
        new() { Label = "Growing time", Value = $"{DaysToGrow:0.#} days", Category = StatCategoryDecOf.Plant },
    };
}

public partial class CraftingStationDec : StaticEntityDec
{
    public List<ItemDec> Craftables = new();

    protected override Type DefaultEntityClass => typeof(CraftingStation);
}

public partial class PowerGeneratorDec : StaticEntityDec
{
    /// <summary>Watts at full output.</summary>
    public int Output;
}

public partial class BuildSiteFurnitureDec : StaticEntityDec
{
    /// <summary>What the site becomes once built.</summary>
    public EntityDec Building;

    protected override Type DefaultEntityClass => typeof(BuildSite_Furniture);
}

public partial class AgentDec : EntityDec
{
    public Dictionary<NeedDec, NeedSettings> Needs = new();
    public ComplexHealthProps Health = new();

    protected override Type DefaultEntityClass => typeof(Agent);
}

public partial class LootTableDec : Dec.Dec
{
    public LootCollection[] Loot;

    public partial class LootCollection
    {
        public LootItem[] Items;
        public int NumRolls = 1;
        public float Probability = 1f;
    }

    public partial class LootItem
    {
        public ItemDec Item;
        public int MinCount = 1, MaxCount = 1;
    }
}
