// Stand-in for the game (Ascent): an agent's inventory and loadout.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.Entities;

public partial class Inventory
{
    public readonly Agent Owner;
    /// <summary>The stacks carried. Destroyed stacks stay listed until RecalculateValues prunes them.</summary>
    public readonly List<Item> StoredItems = new();

    public Inventory(Agent owner) { Owner = owner; }

    public int GetStoredQuantity(ItemDec dec) =>
        StoredItems.Where(i => !i.IsDestroyed && i.ItemDec == dec).Sum(i => i.StackCount);

    /// <summary>How many more of <paramref name="dec"/> fit.</summary>
    public int GetStorableQuantity(ItemDec dec) => dec == null ? 0 : Math.Max(0, dec.MaxStackCount - GetStoredQuantity(dec));

    /// <summary>Takes an item in: it joins the first stack of its kind, else becomes a stack of its own.</summary>
    public bool TryAddToInventory(Item item, int count = -1)
    {
        if (item == null || item.IsDestroyed) return false;
        if (count > 0 && count < item.StackCount) item = item.TakeQuantity(count);
        var stack = StoredItems.FirstOrDefault(x => !x.IsDestroyed && x.CanStackWith(item));
        if (stack != null)
        {
            stack.StackCount += item.StackCount;
            item.StackCount = 0;
            item.Destroy();
        }
        else
        {
            item.Despawn();
            item.Inventory = this;
            StoredItems.Add(item);
        }
        RecalculateValues();
        return true;
    }

    /// <summary>Drops <paramref name="count"/> of a carried item at the owner's feet.</summary>
    public bool TryDropItem(Item item, int count, out Item dropped)
    {
        dropped = null;
        return TryDropItem(item, count, ref dropped, true);
    }

    /// <summary>Takes <paramref name="count"/> of a carried item out; it is laid on the map when <paramref name="spawn"/>.</summary>
    public bool TryDropItem(Item item, int count, ref Item dropped, bool spawn = false, bool force = false)
    {
        if (item == null || item.IsDestroyed || !StoredItems.Contains(item) || count <= 0) return false;
        dropped = item.TakeQuantity(count);
        if (dropped == item) StoredItems.Remove(item);
        dropped.Inventory = null;
        if (spawn && Owner?.Map != null) dropped.Spawn(Owner.Map, Owner.PositionWorld);
        RecalculateValues();
        return true;
    }

    public bool TryDropItem(Item item, bool spawn, bool force)
    {
        Item dropped = null;
        return TryDropItem(item, item?.StackCount ?? 0, ref dropped, spawn, force);
    }

    /// <summary>Prunes destroyed and empty stacks (weights and values are later work).</summary>
    public void RecalculateValues() => StoredItems.RemoveAll(i => i.IsDestroyed || i.StackCount <= 0);
}

public partial class Loadout
{
    public readonly Dictionary<ItemDec, int> ItemCounts = new();

    public void UpdateItemCount(ItemDec dec, int count)
    {
        if (dec != null) ItemCounts[dec] = count;
    }
}
