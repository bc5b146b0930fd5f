// Stand-in for the engine's C# API (Godot): meshes (Mesh, ArrayMesh, QuadMesh) and SurfaceTool.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Mesh : Resource
{
    public enum ArrayType { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Custom0, Custom1, Custom2, Custom3, Bones, Weights, Index, Max }

    public enum PrimitiveType { Points, Lines, LineStrip, Triangles, TriangleStrip }

    // The box round the mesh's vertices (the zero box when it has none).
    public virtual Aabb GetAabb() => default;
}

// Surfaces are kept as given: one object per ArrayType slot, the vertices a Vector3[].
public partial class ArrayMesh : Mesh
{
    private List<(PrimitiveType Primitive, object[] Arrays)> _surfaces = new();

    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays)
    {
        if (arrays == null || arrays.Count != (int)ArrayType.Max)
            throw new ArgumentException($"a surface needs {(int)ArrayType.Max} slots, one per Mesh.ArrayType", nameof(arrays));
        if (arrays[(int)ArrayType.Vertex] is not Vector3[])
            throw new ArgumentException("a surface needs a Vector3[] in the Vertex slot", nameof(arrays));
        _surfaces.Add((primitive, arrays.ToArray()));
    }

    public override Aabb GetAabb() => Aabb.Enclosing(_surfaces.SelectMany(s => (Vector3[])s.Arrays[(int)ArrayType.Vertex]));

    internal override void CopyOwnState() => _surfaces = new(_surfaces);
}

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}

// A quad in the XY plane, facing +Z, centred on the origin.
public partial class QuadMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(1, 1);

    public override Aabb GetAabb() => new(new Vector3(-Size.X / 2, -Size.Y / 2, 0), new Vector3(Size.X, Size.Y, 0));
}

// The normal and UV set last go with each vertex added.
public partial class SurfaceTool : GodotObject
{
    private Mesh.PrimitiveType _primitive;
    private readonly List<Vector3> _vertices = new(), _normals = new();
    private readonly List<Vector2> _uvs = new();
    private Vector3? _normal;
    private Vector2? _uv;

    public void Begin(Mesh.PrimitiveType primitive)
    {
        _primitive = primitive;
        _vertices.Clear(); _normals.Clear(); _uvs.Clear();
        _normal = null; _uv = null;
    }

    public void SetNormal(Vector3 normal) => _normal = normal;
    public void SetUV(Vector2 uv) => _uv = uv;

    public void AddVertex(Vector3 vertex)
    {
        _vertices.Add(vertex);
        if (_normal is { } n) _normals.Add(n);
        if (_uv is { } uv) _uvs.Add(uv);
    }

    public ArrayMesh Commit()
    {
        var arrays = new Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
        if (_normals.Count == _vertices.Count && _normals.Count > 0) arrays[(int)Mesh.ArrayType.Normal] = _normals.ToArray();
        if (_uvs.Count == _vertices.Count && _uvs.Count > 0) arrays[(int)Mesh.ArrayType.TexUV] = _uvs.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(_primitive, arrays);
        return mesh;
    }
}
