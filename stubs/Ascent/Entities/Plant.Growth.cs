// Stand-in for the game (Ascent): a plant grows (and a grown fruiting plant its fruit) over time, and is cut.
using System;

namespace Ascent.Entities;

public partial class Plant
{
    /// <summary>Game minutes a plant gathers between two steps of growth, so each step stays far above a float's resolution.</summary>
    private const double GrowEveryMinutes = 1;
    private double sinceGrown;

    /// <summary>Entity.Update first; then, once a game minute, a growing plant gains the time gathered / DaysToGrow
    /// x SoilFertility, and a grown plant with a fruit carrier grows its fruit the same way over DaysToFruit.</summary>
    public override void Update(double deltaTime)
    {
        base.Update(deltaTime);
        var dec = PlantDec;
        if (dec == null || !IsSpawned || (sinceGrown += deltaTime) < GrowEveryMinutes) return;
        float days = (float)(sinceGrown / (60 * 24)) * SoilFertility;
        sinceGrown = 0;
        if (growth < 1f)
        {
            if (dec.DaysToGrow > 0) Growth = Math.Min(1f, growth + days / dec.DaysToGrow);
        }
        else if (TryGetComponent(out FruitCarrierComp fruit) && fruit.FruitGrowth < 1f && fruit.Props is FruitCarrierProps p && p.DaysToFruit > 0)
            fruit.FruitGrowth = Math.Min(1f, fruit.FruitGrowth + days / p.DaysToFruit);
    }

    /// <summary>Cuts the plant: its yield is queued at its spot (EntitySpawner's spawn queue, spawned next
    /// frame) and the plant goes with the same queues.</summary>
    public void Harvest(Agent harvester)
    {
        if (!IsSpawned || IsDestroyed) return;
        if (PlantDec?.Harvest is { } yield && PlantDec.HarvestAmount > 0)
        {
            var item = (Item)yield.MakeEntity();
            item.StackCount = PlantDec.HarvestAmount;
            item.Spawn(Map, PositionWorld, true);
        }
        EntitySpawner.DestroyDeferred(this);
    }
}
