// Stand-in for the game (Ascent): hauling: picking an item up, dropping what is carried.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace Ascent.AI;

public partial class TaskPickUp
{
    protected override IEnumerable<Toil> MakeToils()
    {
        ReservationManager.Reserve(item, Agent);
        yield return new ToilGoTo(Agent, item.PositionWorld);
        ReservationManager.Release(item);
        Take(Agent, item, count, Haul);
    }

    /// <summary>Takes <paramref name="count"/> of an item lying here or stored in a container into the inventory; the hauled one goes in hand.</summary>
    public static void Take(Agent agent, Item item, int count, bool haul)
    {
        if (item == null || item.IsDestroyed || !(item.IsSpawned || item.InContainer)) return;
        var taken = item.InContainer ? item.StorageContainer.Collect(item, count) : item;
        if (!agent.Inventory.TryAddToInventory(taken, count)) return;
        if (haul) agent.Haul.HauledItem = agent.Inventory.StoredItems.FirstOrDefault(i => !i.IsDestroyed && i.ItemDec == item.ItemDec);
    }
}

public partial class TaskDropInventoryItem
{
    protected override IEnumerable<Toil> MakeToils()
    {
        var ahead = Agent.PositionWorld + Quaternion.FromEuler(Agent.Rotation) * Vector3.Forward;
        var drop = new ToilDropItem(Agent, ahead, item, count, spawn);
        drop.FailConditions.Add(new FailOnMissingInventoryItem(Agent, item));
        yield return drop;
        if (Agent.Haul.HauledItem is { } held && (held.IsDestroyed || held.Inventory != Agent.Inventory)) Agent.Haul.HauledItem = null;
    }
}
