// Stand-in for the game (Ascent): growing work: an empty grow-zone tile is sown with the zone's crop, a grown crop is cut.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.AI;

public partial class TaskWorker_Plant
{
    /// <summary>The first tile of the agent's grow zones with work on it.</summary>
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        foreach (var zone in agent.Map?.Zones.OfType<GrowZone>().Where(z => z.Crop != null) ?? Enumerable.Empty<GrowZone>())
            foreach (var pos in zone.Positions)
                if (!Claimed(agent, pos) && TryGetTaskForTile(agent, pos, zone.Crop, ref task) && task != null) return true;
        task = null;
        return false;
    }

    /// <summary>Another agent is already sowing or cutting there.</summary>
    private static bool Claimed(Agent agent, Vector3I pos) => agent.Map.GetSpawnedEntities<Agent>()
        .Any(a => a != agent && (a.ActiveTask is TaskSowPlant s && s.Tile == pos || a.ActiveTask is TaskCutPlant c && c.Plant.PositionWorld.ToMapSpace() == pos));
}

/// <summary>Walk to the tile, work the soil, and the crop stands there.</summary>
public partial class TaskSowPlant : Task
{
    public const float Seconds = 2f;
    public readonly PlantDec Crop;
    public readonly Vector3I Tile;

    public TaskSowPlant(Agent agent, PlantDec crop, Vector3I tile) : base(agent) { Crop = crop; Tile = tile; }

    protected override IEnumerable<Toil> MakeToils()
    {
        yield return new ToilGoTo(Agent, Tile.ToWorldSpace());
        yield return new ToilWait(Agent, Seconds);
        var tile = Agent.Map?.GetTileAt(Tile);
        if (tile != null && !tile.EntitiesOnTile.OfType<Plant>().Any()) Crop.MakeEntity().Spawn(Agent.Map, Tile.ToWorldSpace());
    }
}

/// <summary>Walk to the plant, cut it: the plant's Harvest gives the yield.</summary>
public partial class TaskCutPlant : Task
{
    public const float Seconds = 2f;
    public readonly Plant Plant;

    public TaskCutPlant(Agent agent, Plant plant) : base(agent) { Plant = plant; }

    protected override IEnumerable<Toil> MakeToils()
    {
        yield return new ToilGoTo(Agent, Plant.PositionWorld);
        yield return new ToilWait(Agent, Seconds);
        Plant.Harvest(Agent);
    }
}
