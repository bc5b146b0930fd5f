// Stand-in for the game (Ascent): a colonist works a bill: fetches its ingredients, loads the station, crafts.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;

namespace Ascent.AI;

/// <summary>The first bill a colonist can craft, at a station no one else holds, whose ingredients lie about.</summary>
public partial class TaskWorker_Craft : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent is not Human human || human.Map == null) return false;
        foreach (var station in human.Map.GetSpawnedEntities<CraftingStation>().Where(s => !ReservationManager.IsReservedBySomeoneElse(s, agent)))
            foreach (var bill in station.Bills.ToList())
                if (bill.CanBeCraftedBy(human) && TaskCraft.FindIngredients(agent, bill.OutputItem.Recipe) is { } found)
                {
                    task = new TaskCraft(agent, bill, found);
                    return true;
                }
        return false;
    }
}

public partial class TaskCraft : Task
{
    public readonly CraftingBill Bill;
    private readonly List<(Item Item, int Count)> ingredients;

    public TaskCraft(Agent agent, CraftingBill bill, List<(Item, int)> ingredients) : base(agent)
    {
        Bill = bill;
        this.ingredients = ingredients;
    }

    protected override IEnumerable<Toil> MakeToils()
    {
        var station = Bill.Station;
        ReservationManager.Reserve(station, Agent);
        foreach (var (item, _) in ingredients) ReservationManager.Reserve(item, Agent);
        Bill.Worker = Agent as Human;
        foreach (var (item, count) in ingredients)
        {
            yield return new ToilGoTo(Agent, item.PositionWorld);
            ReservationManager.Release(item);
            TaskPickUp.Take(Agent, item, count, true);
        }
        station.TryGetInteractionSpot(out var spot);
        yield return new ToilGoTo(Agent, spot);
        yield return new ToilDepositCraftingMaterial(Agent, station, Bill) { Materials = ingredients.Select(i => (i.Item.ItemDec, i.Count)).ToList() };
        yield return new ToilCraft(Agent, Bill);
        Bill.Worker = null;
        ReservationManager.Release(station);
    }

    /// <summary>What a recipe takes, as stacks to fetch and how many of each; null when there is not enough.</summary>
    public static List<(Item, int)> FindIngredients(Agent agent, Recipe recipe)
    {
        var found = new List<(Item, int)>();
        var needs = recipe.IngredientsByCategory.Select(kv => (kv.Key, (float)kv.Value, false))
            .Concat(recipe.IngredientsByNutrition.Select(kv => (kv.Key, kv.Value, true)));
        foreach (var (category, need, byNutrition) in needs)
        {
            var kinds = category.GetAllItemsRecursive().ToHashSet();
            float left = need;
            foreach (var item in EntitySelector.GetSpawnedOrStoredItems(i => kinds.Contains(i.ItemDec) && !ReservationManager.IsReservedBySomeoneElse(i, agent))
                         .Where(i => found.All(f => f.Item1 != i)).OrderBy(i => i.PositionWorld.DistanceSquaredTo(agent.PositionWorld)))
            {
                float each = byNutrition ? item.ItemDec.Components.OfType<EdibleProps>().FirstOrDefault()?.Nutrition ?? 0f : 1f;
                if (each <= 0f) continue;
                int n = Math.Min(item.StackCount, (int)Math.Ceiling(left / each - 1e-4f));
                found.Add((item, n));
                if ((left -= n * each) <= 1e-4f) break;
            }
            if (left > 1e-4f) return null;
        }
        return found;
    }
}

public partial class ToilDepositCraftingMaterial
{
    /// <summary>What goes into the station: these leave the worker's inventory, and the hands, once the deposit is done.</summary>
    public List<(ItemDec Dec, int Count)> Materials = new();

    private void Deposit()
    {
        var inventory = Agent.Inventory;
        foreach (var (dec, count) in Materials)
        {
            int left = count;
            foreach (var stack in inventory.StoredItems.Where(i => !i.IsDestroyed && i.ItemDec == dec).ToList())
            {
                int n = Math.Min(left, stack.StackCount);
                if (n == stack.StackCount) stack.Destroy(); else stack.StackCount -= n;
                if ((left -= n) <= 0) break;
            }
        }
        inventory.RecalculateValues();
        Agent.Haul.HauledItem = null;
    }

    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, station.PositionWorld);
}

public partial class ToilCraft
{
    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, bill.Station.PositionWorld);

    /// <summary>The bill is done: its item is made and lands at the station's spot (next frame), and the bill leaves the station.</summary>
    private void Finish()
    {
        var station = bill.Station;
        var made = bill.OutputItem.MakeEntity();
        Output = new List<Entity> { made };
        station.TryGetInteractionSpot(out var spot);
        made.Spawn(station.Map, spot, true);
        station.Bills.Remove(bill);
    }
}
