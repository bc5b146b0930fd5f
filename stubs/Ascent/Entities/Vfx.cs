// Stand-in for the game (Ascent): its campfire effect scene (Fire, Sparks and Smoke particles), built in code.
using Godot;

namespace Ascent.Entities;

public partial class CampfireVfx : PackedScene
{
    public CampfireVfx() => Build = () =>
    {
        var root = new Node3D { Name = "CampfireVfx" };
        foreach (var name in new[] { "Fire", "Sparks", "Smoke" }) root.AddChild(new GpuParticles3D { Name = name });
        return root;
    };
}
