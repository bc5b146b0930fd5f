// Station motion and sounds: a render node's pieces with their state, and the sounds heard meanwhile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.Entities;
using Godot;

namespace Example;

public static partial class Commands
{
    /// <summary>motion X Z [DEC]: every piece under an entity's render node: turn, shown, emitting, light, glow, sound.</summary>
    private static void Motion(string[] a)
    {
        var e = EntityAt(a[0], a[1], a.Length > 2 ? a[2] : null);
        var node = (e.Renderer as MeshRenderer)?.Node
            ?? throw new ArgumentException("no render node");
        Console.WriteLine($"  {e.Dec.DecName}:");
        Tree(node, "    ");
        static void Tree(Node n, string pad)
        {
            foreach (var c in n.GetChildren())
            {
                var s = c is Node3D d ? FormattableString.Invariant($"{(d.Visible ? "shown" : "hidden")}, turn ({d.Rotation.X:0.00}, {d.Rotation.Y:0.00}, {d.Rotation.Z:0.00})") : "";
                s += c switch
                {
                    GpuParticles3D p => $", emitting {p.Emitting}",
                    OmniLight3D l => FormattableString.Invariant($", light {l.LightEnergy:0.00}"),
                    AudioStreamPlayer3D p => FormattableString.Invariant($", playing {p.Playing} at {p.VolumeDb:0.0} dB"),
                    MeshInstance3D { MaterialOverride: StandardMaterial3D m } => FormattableString.Invariant(
                        $"{(m.EmissionEnabled ? $", glow {m.EmissionEnergyMultiplier:0.00}" : "")}{(m.Uv1Offset.X != 0 ? $", belt at {m.Uv1Offset.X:0.00}" : "")}"),
                    _ => "",
                };
                Console.WriteLine($"{pad}{c.Name} ({c.GetType().Name}): {s}");
                Tree(c, pad + "  ");
            }
        }
    }

    /// <summary>listen S: runs S real seconds, then tells the one-off sounds started meanwhile and the sound ids the mod noted.</summary>
    private static void Listen(string[] a)
    {
        var log = Path.Combine(Path.GetTempPath(), "renrimex_sounds.log");
        long from = File.Exists(log) ? new FileInfo(log).Length : 0;
        var seen = new HashSet<Node>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < D(a[0]))
        {
            Game.Frame();
            seen.UnionWith(Game.Tree.Root.GetChildren().OfType<AudioStreamPlayer3D>().Where(p => p.Playing));
            System.Threading.Thread.Sleep(15);
        }
        Console.WriteLine($"  {seen.Count} one-off sounds");
        if (File.Exists(log))
            using (var f = File.OpenRead(log)) { f.Position = from; foreach (var l in new StreamReader(f).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("    noted " + l); }
    }
}
