using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The marker / paint category bars (MARKERS / RAINBOW PAINT) as pale pills —
/// a category label on the left edge and optional right-aligned actions
/// (e.g. the Everything button). Text is drawn by hand and positioned by plain
/// helpers (<see cref="ActionRect"/>); the actions are flat, invisible buttons.
/// </summary>
internal sealed partial class ShopSectionHeader : Control
{
    /// <summary>The category label on the left.</summary>
    public string Category = "";

    /// <summary>Right inset shared by the label and the actions (the shop column edge).</summary>
    private const float ActionRightInset = 24f;

    private readonly List<(string Label, Button Button)> _actions = new();

    public ShopSectionHeader()
    {
        // Pure pill chrome — clicks belong to the row styles.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>A right-aligned text action (e.g. the Everything button).</summary>
    public void AddAction(string label, string buttonName, Action onPressed)
    {
        var btn = new Button
        {
            Name = buttonName,
            MouseFilter = MouseFilterEnum.Pass,
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
        // One empty style for every state keeps the button invisible while the text is drawn in
        // _Draw.
        var flat = new StyleBoxEmpty();
        foreach (var look in new[] { "normal", "hover", "pressed", "focus" })
            btn.AddThemeStyleboxOverride(look, flat);
        btn.Pressed += onPressed;
        AddChild(btn);
        // Subscribes only once, on the first action; later actions reuse the same handler to avoid
        // repeated relayouts.
        if (_actions.Count == 0)
            Resized += PlaceActions;
        _actions.Add((label, btn));
        // Re-lays all actions, since each one's position depends on the widths before it.
        PlaceActions();
    }

    /// <summary>Rect of the index'th action, counting from the right edge.</summary>
    internal Rect2 ActionRect(int index = 0)
    {
        // The extra 12 pushes the first action's rect 12 px past the inset so its 12 px left text
        // offset plus 24 px padding centres the text, e.g. width 800 gives right = 788.
        float right = Size.X - ActionRightInset + 12f;
        // Each earlier action shifts the right edge left by its full measured width, so actions
        // stack leftward with no gap.
        for (int i = 0; i < index; i++)
            right -= ActionWidth(i);
        var w = ActionWidth(index);
        return new Rect2(right - w, 0, w, Size.Y);
    }

    /// <summary>Measured width of one action, padding included.</summary>
    private float ActionWidth(int index)
    {
        // Padding equals the inset, so a 60 px label yields a 84 px wide action.
        return UiType.SemiBold.GetStringSize(
            _actions[index].Label, HorizontalAlignment.Left, -1, UiType.Body).X + ActionRightInset;
    }

    /// <summary>Lay the action buttons into place after (re)measurement.</summary>
    private void PlaceActions()
    {
        for (int i = 0; i < _actions.Count; i++)
        {
            var rect = ActionRect(i);
            _actions[i].Button.Position = rect.Position;
            _actions[i].Button.Size = rect.Size;
        }
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);

        // Pale pill with rounded corners.
        var style = new StyleBoxFlat { BgColor = RouteStyle.TrackPale };
        style.SetCornerRadiusAll(14);
        DrawStyleBox(style, rect);

        var label = UiType.SemiBold.GetStringSize(Category, HorizontalAlignment.Left, -1, UiType.Heading);
        // The y of one third of the text height down from centre places the baseline so the
        // heading sits visually centred.
        DrawString(UiType.SemiBold, new Vector2(ActionRightInset, rect.Size.Y / 2 + label.Y / 3), Category,
            HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        for (int i = 0; i < _actions.Count; i++)
        {
            var bounds = ActionRect(i);
            DrawString(UiType.SemiBold, new Vector2(bounds.Position.X + 12f, rect.Size.Y / 2 + UiType.Body / 2.8f),
                _actions[i].Label, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
        }
    }
}
