// Stand-in for the game (Ascent): UI widgets, info dialogs, context buttons and the game's UI root.
using System;
using Ascent.Entities;
using Godot;

namespace Ascent.UI;

public static partial class WidgetMaker
{
    /// <summary>A named line of text under <paramref name="parent"/>.</summary>
    public static Label MakeText(string name, string text, Control parent,
        TextServer.OverrunBehavior overrun = TextServer.OverrunBehavior.TrimEllipsis)
    {
        var label = new Label { Name = name, Text = text };
        parent?.AddChild(label);
        return label;
    }

    /// <summary>A line whose text comes from <paramref name="text"/> (re-read on refresh: later work).</summary>
    public static Label MakeText(string name, Func<string> text, Control parent,
        TextServer.OverrunBehavior overrun = TextServer.OverrunBehavior.TrimEllipsis) =>
        MakeText(name, text?.Invoke(), parent, overrun);
}

public partial class InfoDialog
{
    public partial struct InfoRow
    {
        public string Label;
        public string Value;
        public string Description;
        public StatCategoryDec Category;
    }
}

/// <summary>A button of a context menu.</summary>
public partial class ButtonData
{
    public string Label;
    public Action OnClick;
}

/// <summary>The root of the game's UI.</summary>
public partial class GameUI : Control
{
    public static GameUI Instance;
}
