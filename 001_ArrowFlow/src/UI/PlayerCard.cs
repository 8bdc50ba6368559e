using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A tile flip with a real edge: the horizontal scale narrows to its edge at the midpoint, where the
/// faces swap. Only horizontal scale moves, so the card's height is solid through the turn.
/// </summary>
internal struct TileFlip
{
    internal const float Duration = 0.28f;

    internal bool Back; // the face the tile ends on
    internal float Left; // seconds of turn remaining; 0 is at rest

    internal readonly bool Moving => Left > 0f;
    /// <summary>
    /// The faces swap at the midpoint: during the first half the old face still shows.
    /// </summary>
    internal readonly bool ShowsBack => Left > Duration / 2f ? !Back : Back;

    /// <summary>
    /// The cosine runs from 1 through 0 at the midpoint back to 1 in magnitude, so the width
    /// shrinks to the edge and widens again. The 0.02 floor keeps a sliver visible at the edge.
    /// Example: halfway, Left = 0.14, cos(pi * 0.5) = 0, drawn at 0.02.
    /// </summary>
    internal readonly float ScaleX => Moving
        ? Mathf.Max(0.02f, Mathf.Abs(Mathf.Cos(Mathf.Pi * (1f - Left / Duration))))
        : 1f;

    internal void Turn(bool instant)
    {
        Back = !Back;
        // Reversing mid-turn restarts from the mirrored point, so the width continues from where
        // it is. Example: with 0.08 s left, the reverse turn gets 0.20 s and its width matches.
        Left = instant ? 0f : Moving ? Duration - Left : Duration;
    }

    internal bool Step(float delta)
    {
        // Clamped at zero so Moving goes false exactly once the turn ends.
        Left = Mathf.Max(0f, Left - delta);
        return Moving;
    }
}

/// <summary>
/// Another player's face: the seat's avatar, or its initial on a tinted circle, with its frame and an
/// online dot when they're here (informational only; friends don't promise connectivity). A Godot
/// node so the card can keep it alive, which is how an animated avatar or frame moves.
/// </summary>
internal sealed partial class PlayerCardAvatar : Control
{
    private Color _tint;
    private bool _online;
    internal int AvatarId { get; private set; }
    internal int FrameId { get; private set; }

    // Counts repaints forced while the avatar or its frame animates.
    internal int MotionRedraws { get; private set; }

    internal bool Online => _online;

    // The seat's initial, cached at Set so _Draw formats nothing.
    private string _initial = "?";

    public PlayerCardAvatar()
    {
        // A face in a list passes its clicks to the row beneath; the card takes its own.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    // Whether this face is alive on its own: an animated avatar or an animated frame. Polled each
    // frame rather than cached at Set, so a change of art reaches an open card.
    internal bool Moves => AvatarArt.Animates(AvatarId) || AvatarFrames.Animates(FrameId, 120f);

    internal void Set(int avatarId, int frameId, string name, bool online)
    {
        AvatarId = avatarId;
        FrameId = frameId;
        _initial = LeagueRow.InitialFor(name);
        _tint = LeagueRow.AvatarColorFor(name);
        _online = online;
        QueueRedraw();
    }

    // Repaints every frame only while something on this face moves and it is visible.
    public override void _Process(double delta)
    {
        if (!Moves || !IsVisibleInTree())
        {
            return;
        }

        MotionRedraws++;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The art is laid out on a 180-unit face with a 120-unit avatar, so the avatar takes two
        // thirds of the control's width, centred.
        float scale = Size.X * 120f / 180f;
        var rect = new Rect2((Size - Vector2.One * scale) / 2f, Vector2.One * scale);
        // An avatar id of 0 falls back to the tinted initial.
        if (AvatarId != 0)
        {
            AvatarArt.DrawLive(this, AvatarId, rect, 1f);
        }
        else
        {
            DrawCircle(rect.GetCenter(), rect.Size.X / 2f, _tint);
            LeagueArt.TextCentered(
                this, UiType.Bold, _initial, rect.GetCenter(), UiType.Display, RouteStyle.PanelCream);
        }

        AvatarArt.DrawFrame(this, FrameId, rect, 1f);

        if (_online)
        {
            float r = rect.Size.X / 2f;
            // At 0.72 of the radius on both axes the dot lands just inside the circle's lower
            // right edge (0.72 * sqrt 2 is about 1.02).
            Vector2 dot = rect.GetCenter() + new Vector2(r * 0.72f, r * 0.72f);
            // A cream ring 4 px wider is drawn first so the dot stands apart from the avatar and
            // frame.
            DrawCircle(dot, 14f, RouteStyle.PanelCream, true, -1f, true);
            DrawCircle(dot, 10f, LeagueRow.OnlineDot, true, -1f, true);
        }
    }
}

/// <summary>Shared presentation for the card's two overlays: the panel, and taps that close it.</summary>
internal abstract partial class PlayerCardOverlay : Control
{
    protected readonly StyleBoxFlat PanelBox = new();
    internal abstract Rect2 Panel { get; }

    protected PlayerCardOverlay()
    {
        // The overlay catches input: tapping outside the panel closes it.
        MouseFilter = MouseFilterEnum.Stop;
        PanelBox.SetCornerRadiusAll(28);
        PanelBox.ShadowColor = new Color(0f, 0f, 0f, 0.35f);
        PanelBox.ShadowSize = 24;
        PanelBox.ShadowOffset = new Vector2(0f, 8f);
        PanelBox.SetBorderWidthAll(1);
    }

    // Whether a tap inside the panel closes the overlay as well.
    protected virtual bool CloseOnAnyTap => false;

    // The panel reads the live palette, so a theme change repaints an open overlay.
    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    /// <summary>
    /// Unsubscribed on exit so a freed overlay isn't called back by a later palette change.
    /// </summary>
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    internal void Close()
    {
        // A second tap in the same frame would otherwise free the node twice.
        if (!IsQueuedForDeletion())
        {
            QueueFree();
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only the left-button press counts; releases and other buttons pass through. The event is
        // accepted so the tap doesn't also reach whatever is under the overlay.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mouse
            && (CloseOnAnyTap || !Panel.HasPoint(mouse.Position)))
        {
            AcceptEvent();
            Close();
        }
    }

    protected void DrawPanel()
    {
        PanelBox.BgColor = RouteStyle.PanelCream.Lerp(RouteStyle.PanelInset, 0.5f);
        PanelBox.BorderColor = new Color(RouteStyle.TitleWarm, 0.3f);
        DrawStyleBox(PanelBox, Panel);
    }

    /// <summary>
    /// A transparent button over a region: focus off, the tap sound on, whatever it does afterwards.
    /// </summary>
    protected Button MakeButton(string name, Rect2 rect, Action pressed)
    {
        var button = new Button { Name = name, Position = rect.Position, Size = rect.Size, FocusMode = FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        // Every state is overridden with an empty box so the button stays invisible over the text
        // drawn beneath it.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
        {
            button.AddThemeStyleboxOverride(state, empty);
        }

        button.Pressed += () =>
        {
            // The sound plays before the action, which may close and free the overlay.
            AudioManager.Instance?.PlaySfx("ui_open");
            pressed();
        };
        AddChild(button);
        return button;
    }
}

/// <summary>Tooltip explaining how play time is counted. Tapping anywhere closes it.</summary>
internal sealed partial class PlayerCardTip : PlayerCardOverlay
{
    private const float TipWidth = 560f;
    private const float Pad = 24f;
    private readonly Rect2 _anchor;

    public PlayerCardTip(Rect2 anchor)
    {
        _anchor = anchor;
    }

    protected override bool CloseOnAnyTap => true;

    /// <summary>
    /// Measured with the same string, width and size as _Draw so the panel fits the text exactly;
    /// the two copies must change together.
    /// </summary>
    private static float TextHeight => UiType.Medium.GetMultilineStringSize(
        "Time spent solving levels, up to 10 minutes each. Idle or paused time doesn't count. No idle farming.",
        HorizontalAlignment.Left,
        TipWidth - 2f * Pad,
        UiType.Body).Y;

    /// <summary>
    /// Sits 16 px above the anchor. Its height is the wrapped text plus padding on both sides, so
    /// the bottom edge stays fixed however tall the text wraps.
    /// </summary>
    internal override Rect2 Panel => new(
        _anchor.Position.X,
        _anchor.Position.Y - 16f - TextHeight - 2f * Pad,
        TipWidth,
        TextHeight + 2f * Pad);

    public override void _Draw()
    {
        DrawPanel();
        DrawMultilineString(
            UiType.Medium,
            Panel.Position + new Vector2(Pad, Pad),
            "Time spent solving levels, up to 10 minutes each. Idle or paused time doesn't count. No idle farming.",
            HorizontalAlignment.Left,
            TipWidth - 2f * Pad,
            UiType.Body,
            -1,
            RouteStyle.TextDark);
    }
}

/// <summary>Own-player menu: one row per item, each a button.</summary>
internal sealed partial class PlayerCardMenu : PlayerCardOverlay
{
    private const float MenuWidth = 320f;
    private const float RowHeight = 72f;
    private const float Pad = 8f;

    private readonly Rect2 _panel;
    private readonly List<string> _labels = new();

    public PlayerCardMenu(Rect2 anchor, IReadOnlyList<(string, Action)> items)
    {
        // Opens 10 px below the anchor, with one row per item plus padding on top and bottom. With
        // no items it is just 16 px of padding and has no buttons.
        _panel = new Rect2(
            anchor.Position.X,
            anchor.End.Y + 10f,
            MenuWidth,
            2f * Pad + RowHeight * items.Count);

        for (int i = 0; i < items.Count; i++)
        {
            _labels.Add(items[i].Item1);
            // Buttons are named by index so Item can find them; the labels list keeps the same
            // order.
            MakeButton($"Item{i}", new Rect2(_panel.Position.X, _panel.Position.Y + Pad + i * RowHeight, MenuWidth, RowHeight), items[i].Item2);
        }
    }

    internal IReadOnlyList<string> Labels => _labels;
    internal Button Item(string label)
    {
        // With duplicate labels this returns the first match's button. It returns null when there
        // is no match.
        int i = _labels.IndexOf(label);
        return i < 0 ? null : GetNode<Button>($"Item{i}");
    }

    internal override Rect2 Panel => _panel;

    public override void _Draw()
    {
        DrawPanel();
        for (int i = 0; i < _labels.Count; i++)
        {
            float top = _panel.Position.Y + Pad + i * RowHeight;
            DrawString(
                UiType.Medium,
                new Vector2(_panel.Position.X + 28f, top + RowHeight * 0.5f + 11f),
                _labels[i],
                HorizontalAlignment.Left,
                MenuWidth - 56f,
                UiType.Body,
                RouteStyle.TextDark);
            // No divider under the last row.
            if (i < _labels.Count - 1)
            {
                DrawLine(
                    new Vector2(_panel.Position.X + 16f, top + RowHeight),
                    new Vector2(_panel.End.X - 16f, top + RowHeight),
                    new Color(RouteStyle.TitleWarm, 0.3f));
            }
        }
    }
}
