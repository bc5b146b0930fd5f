// Stand-in for the game (Ascent): task workers, which find work for an agent.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace Ascent.AI;

public partial class TaskWorker
{
    public TaskDec TaskDec;

    public virtual bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        return false;
    }

    /// <summary>The buttons this work adds to an entity's context menu.</summary>
    public virtual IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target) => Enumerable.Empty<ButtonData>();
}

public partial class TaskWorker_Plant : TaskWorker
{
    /// <summary>Work for <paramref name="crop"/> on one grow-zone tile: sow it where no plant stands, cut it once grown.</summary>
    public bool TryGetTaskForTile(Agent agent, Vector3I pos, PlantDec crop, ref Task task)
    {
        task = null;
        var tile = agent?.Map?.GetTileAt(pos);
        if (tile == null || crop == null) return false;
        var plant = tile.EntitiesOnTile.OfType<Plant>().FirstOrDefault();
        if (plant == null) task = new TaskSowPlant(agent, crop, pos);
        else if (plant.Dec == crop && plant.GetGrowthStage() == GrowthStage.Mature) task = new TaskCutPlant(agent, plant);
        return task != null;
    }
}

public partial class TaskWorker_Eat : TaskWorker
{
    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target) => new List<ButtonData>();
}
