// Stand-in for the engine's C# API (Godot): Color, Colors and Mathf.
using System;
using System.Globalization;

namespace Godot;

public partial struct Color
{
    public float R, G, B, A;

    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public Color(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static partial class Colors
{
    public static Color White => new(1, 1, 1, 1);
}

public static partial class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2;

    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    // Halves round to even, like MathF.Round.
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float RadToDeg(float rad) => rad * (180f / MathF.PI);
    // 20 * log10(linear); 0 gives negative infinity.
    public static float LinearToDb(float linear) => MathF.Log10(linear) * 20f;
}
