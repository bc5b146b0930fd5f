// Machines: selecting, placing furniture, a render node's pieces, and the light on a tile.
using System;
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace Example;

public static partial class Commands
{
    /// <summary>select X Z [DEC] | select none: the player clicks an entity (or clears the selection).</summary>
    private static void Select(string[] a) => Selection.Select(a[0] == "none" ? null : EntityAt(a[0], a[1], a.Length > 2 ? a[2] : null));

    /// <summary>place DEC X Z | place none: the player picks furniture to build; its preview shows over the tile.</summary>
    private static void Place(string[] a)
    {
        (Mouse.ActiveMode as MouseModePlaceFurniture)?.Exit();
        Mouse.ActiveMode = a[0] == "none" ? null
            : new MouseModePlaceFurniture(new BuildSiteFurnitureSpawner(DecOf<EntityDec>(a[0]), new Vector3(I(a[1]), 0, I(a[2]))));
    }

    /// <summary>parts X Z [DEC]: the pieces of an entity's render node (a colonist's rig too), with glow and light.</summary>
    private static void Parts(string[] a)
    {
        var e = EntityAt(a[0], a[1], a.Length > 2 ? a[2] : null);
        var node = (e.Renderer as MeshRenderer)?.Node ?? (Node3D)(e.Renderer as RigRenderer)?.Node
            ?? throw new ArgumentException("no render node");
        Console.WriteLine($"  {e.Dec?.DecName} node at {node.Position}");
        foreach (var c in node.GetChildren())
            Console.WriteLine($"    {c.Name}" + c switch
            {
                OmniLight3D l => $": light {l.LightEnergy:0.00}",
                MeshInstance3D m => $": shown {m.Visible}" + (m.MaterialOverride is StandardMaterial3D s && s.EmissionEnabled ? $", glow {s.EmissionEnergyMultiplier:0.00}" : ""),
                _ => "",
            });
    }

    /// <summary>light X Z: the map's light on a ground tile now.</summary>
    private static void Light(string[] a) =>
        Console.WriteLine($"  light at {a[0]} {a[1]}: {Here.Lighting.GetLightDataAt(new Vector3I(I(a[0]), 0, I(a[1]))):0.00}");
}
