// Stand-in for the engine's C# API (Godot): rotations and transforms (Quaternion, Basis, Transform3D, Aabb).
using System;
using System.Collections.Generic;

namespace Godot;

public partial struct Quaternion
{
    public float X, Y, Z, W;

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    internal Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle / 2);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle / 2);
    }

    // Euler angles in radians, applied in Godot's YXZ order: q = qY * qX * qZ.
    public static Quaternion FromEuler(Vector3 euler) =>
        new Quaternion(new Vector3(0, 1, 0), euler.Y) * new Quaternion(new Vector3(1, 0, 0), euler.X) * new Quaternion(new Vector3(0, 0, 1), euler.Z);

    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.X, q.Y, q.Z);
        var uv = u.Cross(v);
        return v + (uv * q.W + u.Cross(uv)) * 2;
    }
}

// X, Y and Z are the columns: the images of the local axes.
public partial struct Basis
{
    public Vector3 X, Y, Z;

    internal Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }

    // A rotation by angle (radians, counterclockwise looking down the axis) round a unit axis.
    internal Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle);
        Vector3 Col(Vector3 e) => e * c + axis.Cross(e) * s + axis * (axis.Dot(e) * (1 - c));
        X = Col(new Vector3(1, 0, 0)); Y = Col(new Vector3(0, 1, 0)); Z = Col(new Vector3(0, 0, 1));
    }

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    internal static Basis FromEuler(Vector3 e) =>
        new Basis(new Vector3(0, 1, 0), e.Y) * new Basis(new Vector3(1, 0, 0), e.X) * new Basis(new Vector3(0, 0, 1), e.Z);

    internal readonly float Determinant() => X.Dot(Y.Cross(Z));
    internal readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));
    // Rows of the inverse are (Y x Z, Z x X, X x Y) / det.
    internal readonly Basis Inverse() { float d = Determinant(); return new Basis(Y.Cross(Z) / d, Z.Cross(X) / d, X.Cross(Y) / d).Transposed(); }
    internal readonly Basis ScaledLocal(Vector3 s) => new(X * s.X, Y * s.Y, Z * s.Z);

    internal readonly Vector3 GetScale() => new Vector3(X.Length(), Y.Length(), Z.Length()) * MathF.Sign(Determinant());

    // The rotation part (Gram-Schmidt, reflection removed) as YXZ Euler angles.
    internal readonly Vector3 GetRotationEuler()
    {
        var x = X.Normalized();
        var y = (Y - x * x.Dot(Y)).Normalized();
        var z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        var m = new Basis(x, y, z);
        if (m.Determinant() < 0) m = new Basis(-x, -y, -z);
        return m.GetEuler();
    }

    // For R = Ry * Rx * Rz: m12 = -sin x, m02 / m22 = tan y, m10 / m11 = tan z (m[row][col]).
    internal readonly Vector3 GetEuler()
    {
        float m00 = X.X, m01 = Y.X, m02 = Z.X, m10 = X.Y, m11 = Y.Y, m12 = Z.Y, m20 = X.Z, m22 = Z.Z;
        const float eps = 1e-5f;
        if (m12 >= 1 - eps) return new Vector3(-MathF.PI / 2, -MathF.Atan2(m01, m00), 0);
        if (m12 <= -(1 - eps)) return new Vector3(MathF.PI / 2, MathF.Atan2(m01, m00), 0);
        if (m10 == 0 && m01 == 0 && m02 == 0 && m20 == 0 && m00 == 1) return new Vector3(MathF.Atan2(-m12, m11), 0, 0);
        return new Vector3(MathF.Asin(-m12), MathF.Atan2(m02, m22), MathF.Atan2(m10, m11));
    }

    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
}

public partial struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    internal static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    internal readonly Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, inv * -Origin); }

    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
}

public partial struct Aabb
{
    public Vector3 Position, Size;

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    public readonly Vector3 GetCenter() => Position + Size / 2;

    // The smallest box holding every point; an empty set gives the zero box.
    internal static Aabb Enclosing(IEnumerable<Vector3> points)
    {
        bool any = false;
        Vector3 lo = default, hi = default;
        foreach (var p in points)
        {
            if (!any) { lo = hi = p; any = true; continue; }
            lo = new(MathF.Min(lo.X, p.X), MathF.Min(lo.Y, p.Y), MathF.Min(lo.Z, p.Z));
            hi = new(MathF.Max(hi.X, p.X), MathF.Max(hi.Y, p.Y), MathF.Max(hi.Z, p.Z));
        }
        return new Aabb(lo, hi - lo);
    }
}
