// Stand-in for the engine's C# API (Godot): nodes, the 3D nodes and their transforms.
using System;
using System.Collections.Generic;
using GArray = Godot.Collections.Array<Godot.Node>;

namespace Godot;

public partial class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private Node _parent;
    private bool _queued;

    public string Name { get; set; } = "";

    // A nameless child, or one whose name a sibling has, is renamed "@Name@id" as the engine does.
    public void AddChild(Node node)
    {
        if (node is null) throw new ArgumentNullException(nameof(node));
        if (!IsInstanceValid(node) || !IsInstanceValid(this)) throw new InvalidOperationException("AddChild on a freed node");
        if (node._parent != null || node == this) throw new InvalidOperationException($"'{node.Name}' already has a parent");
        if (node.Name == "" || _children.Exists(c => c.Name == node.Name))
            node.Name = "@" + (node.Name == "" ? node.GetClass() : node.Name) + "@" + node.GetInstanceId();
        node._parent = this;
        _children.Add(node);
    }

    public GArray GetChildren(bool includeInternal = false) => new(_children);

    public Node GetParent() => _parent;

    // A relative path of child names ("A/B"), with "." and "..".
    public T GetNodeOrNull<T>(string path) where T : class
    {
        Node n = this;
        foreach (var part in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            n = part == "." ? n : part == ".." ? n._parent : n._children.Find(c => c.Name == part);
            if (n == null) return null;
        }
        return n as T;
    }

    // Depth first, in child order; the pattern may hold * and ?. Ownership is not modelled, so owned is ignored.
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
        {
            if (Match(c.Name, 0, pattern, 0)) return c;
            if (recursive && c.FindChild(pattern, true, owned) is { } found) return found;
        }
        return null;
    }

    private static bool Match(string s, int i, string p, int j)
    {
        if (j == p.Length) return i == s.Length;
        if (p[j] == '*') return Match(s, i, p, j + 1) || (i < s.Length && Match(s, i + 1, p, j));
        return i < s.Length && (p[j] == '?' || p[j] == s[i]) && Match(s, i + 1, p, j + 1);
    }

    // Freed when the scene tree ends the current frame (SceneTree.RunFrame).
    public void QueueFree()
    {
        if (_queued || !IsInstanceValid(this)) return;
        _queued = true;
        SceneTree.FreeQueue.Add(this);
    }

    public Tween CreateTween() => new(this);

    internal override void OnFree()
    {
        foreach (var c in _children.ToArray()) c.Free();
        _parent?._children.Remove(this);
        _parent = null;
    }
}

// Position, Rotation (YXZ Euler radians) and Scale are stored; the transforms are made from them.
public partial class Node3D : Node
{
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public Vector3 Scale { get; set; } = new(1, 1, 1);
    public bool Visible { get; set; } = true;

    public Transform3D Transform
    {
        get => new(Basis.FromEuler(Rotation).ScaledLocal(Scale), Position);
        set { Position = value.Origin; Scale = value.Basis.GetScale(); Rotation = value.Basis.GetRotationEuler(); }
    }

    // Relative to the parent when the parent is a Node3D, otherwise the node's own transform.
    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D p ? p.GlobalTransform * Transform : Transform;
        set => Transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
    }

    // Round the parent's Y axis.
    public void RotateY(float angle)
    {
        var t = Transform;
        t.Basis = new Basis(Vector3.Up, angle) * t.Basis;
        Transform = t;
    }

    // Round an axis of the node's own frame.
    public void RotateObjectLocal(Vector3 axis, float angle)
    {
        var t = Transform;
        t.Basis = t.Basis * new Basis(axis.Normalized(), angle);
        Transform = t;
    }
}

public partial class VisualInstance3D : Node3D { }

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1;
    public bool LocalCoords { get; set; }
    public Material ProcessMaterial { get; set; }
    public Mesh DrawPass1 { get; set; }
}

public partial class Light3D : VisualInstance3D
{
    public float LightEnergy { get; set; } = 1;
    public Color LightColor { get; set; } = new(1, 1, 1);
    public bool ShadowEnabled { get; set; }
}

public partial class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5;
}

// Bones are flat (no parents): a bone's global pose is the pose it was given.
public partial class Skeleton3D : Node3D
{
    private readonly List<(string Name, Transform3D Pose)> _bones = new();

    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);

    public Transform3D GetBoneGlobalPose(int boneIdx) => _bones[boneIdx].Pose;

    // For the game's stand-in: builds the rig.
    internal int AddBone(string name) { _bones.Add((name, Transform3D.Identity)); return _bones.Count - 1; }
    internal void SetBoneGlobalPose(int boneIdx, Transform3D pose) => _bones[boneIdx] = (_bones[boneIdx].Name, pose);
}
