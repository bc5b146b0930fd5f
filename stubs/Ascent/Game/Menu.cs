// Stand-in for the game (Ascent): the developer menu and the player's command menu, as buttons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.UI;

public sealed partial class Menu
{
    public static readonly Menu Developer = new(), Commands = new();

    public sealed class Button
    {
        public string Category;
        public string Label;
        public Action OnClick;
    }

    private readonly List<Button> _buttons = new();

    public IReadOnlyList<Button> Buttons => _buttons;

    public void AddButton(string category, string label, Action onClick) =>
        _buttons.Add(new Button { Category = category, Label = label, OnClick = onClick });

    /// <summary>Clicks the first button with this label; false when there is none.</summary>
    public bool Click(string label)
    {
        var b = _buttons.FirstOrDefault(x => x.Label == label);
        b?.OnClick?.Invoke();
        return b != null;
    }
}
