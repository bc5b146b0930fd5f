// Stand-in for the game (Ascent): items, stacks and storage containers.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities;

public partial class Item : Entity
{
    public int StackCount { get; set; } = 1;
    /// <summary>Set while the item is in an agent's inventory.</summary>
    public Inventory Inventory;
    /// <summary>Set while the item is in a storage container.</summary>
    public StorageContainer StorageContainer;

    public ItemDec ItemDec => Dec as ItemDec;
    public bool InInventory => Inventory != null;
    public bool InContainer => StorageContainer != null;
    public bool IsStored => InInventory || InContainer;

    public bool CanStackWith(Item other) =>
        other != null && other != this && ItemDec != null && ItemDec.CanStack && other.ItemDec == ItemDec;

    /// <summary>Moves as much of <paramref name="other"/> into this stack as fits.</summary>
    public void MergeQuantity(Item other)
    {
        if (!CanStackWith(other)) return;
        int n = Math.Min(other.StackCount, ItemDec.MaxStackCount - StackCount);
        if (n <= 0) return;
        StackCount += n;
        other.StackCount -= n;
        if (other.StackCount <= 0) other.Destroy();
    }

    /// <summary>Splits off <paramref name="count"/> as a new item (this item itself when it is the whole stack).</summary>
    public Item TakeQuantity(int count)
    {
        if (count >= StackCount || ItemDec == null) return this;
        var part = (Item)ItemDec.MakeEntity();
        part.StackCount = count;
        part.PositionWorld = PositionWorld;
        StackCount -= count;
        return part;
    }

    public override void Spawn(Map map, Vector3 pos, Vector3 rotation, bool deferred) =>
        base.Spawn(map, pos, rotation, deferred);
}

public partial class StorageContainer : StaticEntity
{
    private readonly List<Item> contents = new();

    public IEnumerable<Item> GetContents() => contents.Where(i => !i.IsDestroyed && i.StorageContainer == this);

    /// <summary>Puts an item in: it joins a stack of its kind where one has room, else lies here on its own.</summary>
    public bool TryStore(Item item)
    {
        if (item == null || item.IsDestroyed) return false;
        item.Despawn();
        foreach (var stack in GetContents().Where(x => x.CanStackWith(item)).ToList())
        {
            stack.MergeQuantity(item);
            if (item.IsDestroyed) return true;
        }
        item.StorageContainer = this;
        item.PositionWorld = PositionWorld;
        contents.Add(item);
        return true;
    }

    /// <summary>Takes <paramref name="count"/> of a stored item out; null when it is not stored here.</summary>
    public Item Collect(Item item, int count)
    {
        if (item == null || !contents.Contains(item) || count <= 0) return null;
        var taken = item.TakeQuantity(count);
        if (taken == item)
        {
            contents.Remove(item);
            item.StorageContainer = null;
        }
        return taken;
    }
}
