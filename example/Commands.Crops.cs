// Crops: a colonist's Plants skill, a plant's growth, a grow zone's readout, a crop's info rows and its fruit.
using System;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Example;

public static partial class Commands
{
    /// <summary>skill COLONIST LEVEL: sets a colonist's Plants skill.</summary>
    private static void Skill(string[] a) => Colonist(a[0]).Skills.Levels[SkillDecOf.Plants] = I(a[1]);

    /// <summary>grown X Z [G]: sets the growth of the plant on a tile (1 = grown).</summary>
    private static void Grown(string[] a) => ((Plant)EntityAt(a[0], a[1])).Growth = a.Length > 2 ? (float)D(a[2]) : 1f;

    /// <summary>plants: each plant on the map, its growth and fruit (a fruit carrier's: its fruit growth).</summary>
    private static void Plants(string[] a)
    {
        foreach (var p in Here.GetSpawnedEntities<Plant>())
            Console.WriteLine($"  {p.Dec.DecName} at {p.PositionWorld.ToMapSpace()}: growth {p.Growth:0.0000}, fruit {(p.TryGetComponent(out FruitCarrierComp f) ? $"growth {f.FruitGrowth:0.0000}" : FruitNode(p) == null ? "none" : "shown")}");
    }

    /// <summary>zoneinfo X Z: the readout of the grow zone over a tile.</summary>
    private static void ZoneInfo(string[] a)
    {
        var zone = Here.GetTileAt(new Vector3I(I(a[0]), 0, I(a[1]))).Zones.OfType<GrowZone>().First();
        var panel = new BoxContainer();
        zone.MakeInfoReadout(panel);
        Console.WriteLine($"  {zone.Crop.DecName} zone, {zone.Positions.Count} tiles:");
        foreach (var label in panel.GetChildren().OfType<Label>()) Console.WriteLine("    " + label.Text);
        panel.Free();
    }

    /// <summary>rows DEC: a plant dec's info rows.</summary>
    private static void Rows(string[] a)
    {
        foreach (var r in DecOf<PlantDec>(a[0]).GetInfoReadout()) Console.WriteLine($"    {r.Label}: {r.Value}");
    }

    private static Node FruitNode(Plant p) =>
        (p.Renderer as MeshRenderer)?.Node?.GetNodeOrNull<Node>("FruitVisual");
}
