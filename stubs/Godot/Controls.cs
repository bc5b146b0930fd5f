// Stand-in for the engine's C# API (Godot): UI nodes (CanvasItem, Control, Label, BoxContainer) and text enums.
using System.Collections.Generic;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }

public partial class TextServer : GodotObject
{
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
}

public partial class CanvasItem : Node
{
    public Color Modulate { get; set; } = new(1, 1, 1);
}

// No layout is computed: presets are accepted and theme overrides are only kept.
public partial class Control : CanvasItem
{
    public enum LayoutPreset
    {
        TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom,
        Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect,
    }

    public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }

    private readonly Dictionary<string, object> _themeOverrides = new();

    public Vector2 Position { get; set; }

    /// <summary>
    /// The preset, resize mode and margin are all ignored; in Godot this call sets the anchors to
    /// the preset and moves the offsets to fit it.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) { }

    public void AddThemeFontSizeOverride(string name, int fontSize) => _themeOverrides["font_size:" + name] = fontSize;
    public void AddThemeColorOverride(string name, Color color) => _themeOverrides["color:" + name] = color;
    public void AddThemeConstantOverride(string name, int constant) => _themeOverrides["constant:" + name] = constant;
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
}

public partial class Container : Control { }

public partial class BoxContainer : Container { }
