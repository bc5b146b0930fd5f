// Stand-in for the game (Ascent): a hungry colonist finds food, walks to it and eats it; reservations.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;

namespace Ascent.AI;

public partial class TaskWorker_Eat
{
    /// <summary>Below this food level an idle colonist goes to eat.</summary>
    public const float HungryBelow = 0.3f;

    /// <summary>Food in the pocket first, else the nearest edible lying or stored on the map that no one else has reserved.</summary>
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent.Needs.GetNormalizedValue(NeedDecOf.Food) >= HungryBelow) return false;
        var food = agent.Inventory.StoredItems.FirstOrDefault(i => !i.IsDestroyed && i.HasComponent<EdibleComponent>())
            ?? EntitySelector.GetSpawnedOrStoredItems(i => i.HasComponent<EdibleComponent>() && !ReservationManager.IsReservedBySomeoneElse(i, agent))
                .OrderBy(i => i.PositionWorld.DistanceSquaredTo(agent.PositionWorld)).FirstOrDefault();
        if (food == null) return false;
        task = new TaskEat(agent, food);
        return true;
    }
}

public partial class TaskEat
{
    private readonly Item food;

    public TaskEat(Agent agent, Item food) : base(agent) { this.food = food; }

    protected override IEnumerable<Toil> MakeToils()
    {
        if (food == null) yield break;
        if (!food.InInventory) yield return new ToilGoTo(Agent, food.PositionWorld);
        var bite = TakeOne();
        if (bite != null) yield return new ToilEat(Agent, bite);
    }

    /// <summary>One of the stack, out of the pocket, the container or off the ground.</summary>
    private Item TakeOne()
    {
        if (food.IsDestroyed) return null;
        if (food.InContainer) return food.StorageContainer.Collect(food, 1);
        if (food.InInventory)
        {
            Item bite = null;
            return Agent.Inventory.TryDropItem(food, 1, ref bite) ? bite : null;
        }
        if (!food.IsSpawned) return null;
        var one = food.TakeQuantity(1);
        if (one == food) food.Despawn();
        return one;
    }
}

public partial class ToilEat
{
    /// <summary>The edible is eaten: the food need fills by its nutrition and it is gone.</summary>
    private void Consume()
    {
        if (edible == null || edible.IsDestroyed) return;
        if (edible.TryGetComponent(out EdibleComponent e)) Agent?.Needs.AddValue(NeedDecOf.Food, e.EdibleProps?.Nutrition ?? 0f);
        edible.Destroy();
    }
}

public static partial class ReservationManager
{
    public static void Reserve(Entity entity, Agent agent)
    {
        if (entity != null) reservations[entity] = agent;
    }

    public static void Release(Entity entity)
    {
        if (entity != null) reservations.Remove(entity);
    }
}
