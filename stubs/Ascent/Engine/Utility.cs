// Stand-in for the game (Ascent): engine helpers (map/world space, strings, facing, scenes, camera).
using System;
using Godot;

namespace Ascent.Engine;

/// <summary>One world unit per tile; tile (x, y, z) is centred on world (x, y, z).</summary>
public static partial class VectorExtensions
{
    public static Vector3I ToMapSpace(this Vector3 v) =>
        new((int)Math.Floor(v.X + 0.5f), (int)Math.Floor(v.Y + 0.5f), (int)Math.Floor(v.Z + 0.5f));

    public static Vector3 ToWorldSpace(this Vector3I v) => new(v.X, v.Y, v.Z);
}

public static partial class StringExtensions
{
    public static string CapitalizeFirst(this string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
}

public static partial class MathUtility
{
    /// <summary>The Y rotation that makes a node at <paramref name="from"/> face <paramref name="to"/> (-Z forward).</summary>
    public static float CalculateFacingTo(Vector3 from, Vector3 to) => MathF.Atan2(-(to.X - from.X), -(to.Z - from.Z));
}

public static partial class SceneUtility
{
    /// <summary>The mesh of the first MeshInstance3D in a scene, or null.</summary>
    public static Mesh GetMeshInstanceFrom(PackedScene scene)
    {
        var root = scene?.Instantiate();
        var mesh = Find(root)?.Mesh;
        root?.Free();
        return mesh;
    }

    private static MeshInstance3D Find(Node n)
    {
        if (n == null || n is MeshInstance3D) return n as MeshInstance3D;
        foreach (var c in n.GetChildren(false))
            if (Find(c) is { } found) return found;
        return null;
    }
}

public static partial class GameRoot
{
    /// <summary>The node the game's scene hangs under; set at boot.</summary>
    public static Node MainNode;
}

public static partial class CameraManager
{
    public static Vector3 Position, Rotation;

    public static void OverridePositionAndRotation(Vector3 position, Vector3 rotationDegrees, float speed, bool hold)
    {
        Position = position;
        Rotation = rotationDegrees;
    }
}

public partial struct FloatRange
{
    public float Min, Max;

    public FloatRange(float min, float max) { Min = min; Max = max; }
}
