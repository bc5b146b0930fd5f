// Stand-in for the game (Ascent): plants, their growth and fruit.
using Godot;

namespace Ascent.Entities;

public enum GrowthStage { Seedling, Growing, Mature }

public partial class Plant : StaticEntity
{
    /// <summary>0 sown, 1 fully grown.</summary>
    private float growth;

    public PlantDec PlantDec => Dec as PlantDec;

    public float Growth
    {
        get => growth;
        set => growth = value;
    }

    /// <summary>The fertility of the ground under the plant.</summary>
    public float SoilFertility
    {
        get => Map?.GetTileAt(PositionWorld)?.CurrentTerrain?.Fertility ?? 0f;
    }

    public GrowthStage GetGrowthStage() =>
        growth >= 1f ? GrowthStage.Mature : growth > 0f ? GrowthStage.Growing : GrowthStage.Seedling;

    public override void MakeInfoReadout(Control parent)
    {
        base.MakeInfoReadout(parent);
        Ascent.UI.WidgetMaker.MakeText("Growth", $"Growth {growth:P0}", parent);
    }
}

public partial class FruitCarrierProps : IComponentProps
{
    public float DaysToFruit = 1f;

    public Component MakeComponent(Entity entity) => new FruitCarrierComp(this, entity);
}

/// <summary>A plant's fruit, growing 0..1 beside the plant's own growth.</summary>
public partial class FruitCarrierComp : Component
{
    private float fruitGrowth;

    public FruitCarrierComp(IComponentProps props, Entity entity) : base(props, entity) { }

    public float FruitGrowth
    {
        get => fruitGrowth;
        set => fruitGrowth = value;
    }
}
