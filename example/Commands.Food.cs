// Food: storing, pocketing, reserving and eating, and what a container or a pocket holds.
using System;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Godot;

namespace Example;

public static partial class Commands
{
    /// <summary>store X Z BX BZ [COUNT]: the item on a tile (COUNT of it) goes into the container on another.</summary>
    private static void Store(string[] a)
    {
        var item = (Item)EntityAt(a[0], a[1]);
        var box = (StorageContainer)EntityAt(a[2], a[3]);
        if (a.Length > 4) item = item.TakeQuantity(I(a[4]));
        box.TryStore(item);
    }

    /// <summary>pocket COLONIST X Z [COUNT]: a colonist takes the item on a tile (COUNT of it) into the pocket.</summary>
    private static void Pocket(string[] a) =>
        Colonist(a[0]).Inventory.TryAddToInventory((Item)EntityAt(a[1], a[2]), a.Length > 3 ? I(a[3]) : -1);

    /// <summary>reserve COLONIST X Z: the colonist reserves the entity on a tile.</summary>
    private static void Reserve(string[] a) => ReservationManager.Reserve(EntityAt(a[1], a[2]), Colonist(a[0]));

    /// <summary>hunger COLONIST LEVEL: sets a colonist's food need (0 empty, 1 full).</summary>
    private static void Hunger(string[] a)
    {
        var who = Colonist(a[0]);
        who.Needs.AddValue(NeedDecOf.Food, (float)D(a[1]) - who.Needs.GetNormalizedValue(NeedDecOf.Food));
    }

    /// <summary>holds X Z | holds COLONIST: each stack a container or a colonist holds, with its info readout.</summary>
    private static void Holds(string[] a)
    {
        var items = a.Length > 1 ? ((StorageContainer)EntityAt(a[0], a[1])).GetContents() : Colonist(a[0]).Inventory.StoredItems.Where(i => !i.IsDestroyed);
        foreach (var item in items.ToList())
        {
            var panel = new BoxContainer();
            item.MakeInfoReadout(panel);
            Console.WriteLine($"  {item.Dec?.DecName} x{item.StackCount}: " + string.Join("; ", panel.GetChildren().OfType<Label>().Select(l => l.Text)));
            panel.Free();
        }
    }

    /// <summary>notices: the notices on the game's UI.</summary>
    private static void Notices(string[] a)
    {
        foreach (var l in Ascent.UI.GameUI.Instance.GetChildren().OfType<Label>()) Console.WriteLine("  notice: " + l.Text);
    }

    /// <summary>items [DEC]: the stacks lying on the map (of one dec), with their tile and count.</summary>
    private static void Items(string[] a)
    {
        foreach (var i in Here.GetSpawnedEntities<Item>().Where(i => a.Length == 0 || i.Dec?.DecName == a[0]))
            Console.WriteLine($"  {i.Dec?.DecName} x{i.StackCount} at {i.PositionWorld.X:0},{i.PositionWorld.Z:0}");
    }
}
