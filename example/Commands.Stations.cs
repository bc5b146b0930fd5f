// The stations' commands: bills, rooms, rain, a rack's bundles, and a colonist watched at work.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Example;

public static partial class Commands
{
    /// <summary>bill X Z ITEM [N]: N bills for ITEM at the station on a tile, if its dec lists ITEM in Craftables.</summary>
    private static void Bill(string[] a)
    {
        var station = Here.GetSpawnedEntities<CraftingStation>().FirstOrDefault(s => s.PositionWorld.ToMapSpace() == new Vector3I(I(a[0]), 0, I(a[1])))
            ?? throw new ArgumentException($"no station at {a[0]} {a[1]}");
        var item = DecOf<ItemDec>(a[2]);
        if (!station.CraftingStationDec.Craftables.Contains(item)) throw new ArgumentException($"the {station.Label} does not make {a[2]}");
        for (int i = a.Length > 3 ? I(a[3]) : 1; i > 0; i--) station.Bills.Add(new CraftingBill(station, item));
        Console.WriteLine($"  {station.Bills.Count} bills at the {station.Label}");
    }

    /// <summary>room X Z X2 Z2: the tiles become an enclosed room.</summary>
    private static void Room(string[] a) => Here.RoomManager.MakeRoom(Area(a, 0));

    /// <summary>rain P: the weather mod publishes its weather, rain of P (0..1).</summary>
    private static void Rain(string[] a)
    {
        var weather = new Dictionary<string, object> { ["Precip"] = D(a[0]) };
        var shared = (Dictionary<string, Func<object>>)AppDomain.CurrentDomain.GetData("renrimex.nativekit.shared");
        lock (shared) shared["renrimex.world/weather/1"] = () => weather;
    }

    /// <summary>bundles X Z: the bundles on a rack's render node, shown or not, and their tint.</summary>
    private static void Bundles(string[] a)
    {
        var node = ((MeshRenderer)EntityAt(a[0], a[1]).Renderer).Node;
        foreach (var b in node.GetChildren().OfType<MeshInstance3D>().Where(b => b.Name.ToString().StartsWith("Bundle")))
            Console.WriteLine($"    {b.Name}: shown {b.Visible}, tint {(b.MaterialOverride as StandardMaterial3D)?.AlbedoColor}");
    }

    /// <summary>watch COLONIST FRAMES: runs frames, printing the colonist's task, clip, tool and what its rig holds whenever they change.</summary>
    private static void Watch(string[] a)
    {
        var who = Colonist(a[0]);
        string last = null;
        for (int f = 1; f <= I(a[1]); f++)
        {
            Game.Frame();
            var task = who.ActiveTask;
            var hand = (who.Renderer as RigRenderer)?.Node?.Attachments.HauledItem;
            var line = $"{task?.GetType().Name ?? "idle"}, clip {task?.CurrentAnimation?.DecName ?? "-"}, tool {task?.HeldTool?.DecName ?? "-"}, hand {hand?.Dec?.DecName ?? "-"}";
            if (line != last) Console.WriteLine($"  frame {f}: {line} (progress {task?.CurrentAnimationProgress ?? 0:0.00}) at {who.PositionWorld.ToMapSpace()}");
            last = line;
        }
    }
}
