// Stand-in for the engine's C# API (Godot): textures, Image, Gradient and Curve.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Texture2D : Resource { }

public partial class Image : Resource
{
    /// <summary>
    /// CreateEmpty ignores useMipmaps in this stub, while Godot allocates mipmap levels when it is
    /// true.
    /// </summary>
    public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8 }

    private int _width, _height;
    private Format _format;
    private Color[] _pixels = System.Array.Empty<Color>();

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _format = format, _pixels = new Color[width * height] };

    public void SetPixel(int x, int y, Color color)
    {
        // An out-of-range pixel throws ArgumentOutOfRangeException here, unlike Godot, which
        // reports an error and leaves the image unchanged.
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height) throw new ArgumentOutOfRangeException(nameof(x), $"({x}, {y}) is outside the {_width}x{_height} image");
        _pixels[y * _width + x] = color;
    }

    internal override void CopyOwnState() => _pixels = (Color[])_pixels.Clone();
}

public partial class ImageTexture : Texture2D
{
    private Image _image;

    // The texture keeps its own copy of the pixels.
    public static ImageTexture CreateFromImage(Image image) => new() { _image = (Image)image.Duplicate() };
}

// Points are kept in the order added; a new gradient has black at 0 and white at 1.
public partial class Gradient : Resource
{
    private List<(float Offset, Color Color)> _points = new() { (0, new Color(0, 0, 0)), (1, new Color(1, 1, 1)) };

    public void AddPoint(float offset, Color color) => _points.Add((offset, color));
    public void SetColor(int point, Color color) => _points[point] = (_points[point].Offset, color);
    public void SetOffset(int point, float offset) => _points[point] = (offset, _points[point].Color);

    internal override void CopyOwnState() => _points = new(_points);
}

// Points are kept sorted by X; AddPoint returns the new point's index.
public partial class Curve : Resource
{
    private List<(Vector2 Position, float Left, float Right)> _points = new();

    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0)
    {
        int i = _points.FindIndex(p => p.Position.X > position.X);
        if (i < 0) i = _points.Count;
        _points.Insert(i, (position, leftTangent, rightTangent));
        return i;
    }

    internal override void CopyOwnState() => _points = new(_points);
}

public partial class CurveTexture : Texture2D
{
    public Curve Curve { get; set; }
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear, Radial, Square }

    public Gradient Gradient { get; set; }
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
}
