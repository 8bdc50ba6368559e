/*
 * Paints one rounded toast pill on a full-screen overlay that lets input pass through, centred
 * horizontally above a bottom margin, with an optional icon before the text. PillRect sizes the
 * pill from the measured text and the icon width, and _Draw uses that rect to paint the pill and
 * to place an invisible flat button over it whose press calls InfoToast.Tap. The button is created
 * in _Ready, which also applies any OnTap value set before it existed.
 */
using System;
using Godot;

namespace ArrowFlow.UI;

// The toast: a rounded pill floating above the bottom margin, with an optional icon. Text that
// doesn't fit on one line wraps across several.
internal sealed partial class InfoToastPill : Control
{
    private const float PillHeight = 76f;
    private const float PillPadX = 40f;
    private const float BottomMargin = 96f;
    private const float IconGapPx = 16f;
    private const float MaxPillWidth = 624f;
    public string Text { get; set; } = "";
    public string IconName { get; set; } = "";

    // Invisible hit area over the pill, shown only while OnTap is set; pressing it calls
    // InfoToast.Tap.
    private Action _onTap;
    private Button _tapButton;

    public Action OnTap
    {
        get => _onTap;
        set
        {
            _onTap = value;
            // The button is null until _Ready runs, so an earlier OnTap value is kept in _onTap
            // and applied there.
            if (_tapButton != null) _tapButton.Visible = value != null;
        }
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks fall through the full-rect overlay, so only the tap button can catch
        // input.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        _tapButton = new Button { Name = "UnlockTapBtn", Visible = _onTap != null };
        var flat = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            _tapButton.AddThemeStyleboxOverride(state, flat);
        _tapButton.Pressed += InfoToast.Tap;
        AddChild(_tapButton);
    }

    private float IconWidth => IconName.Length > 0 ? 42 + 24 : 0;
    /// <summary>
    /// For example, a width of 720 gives Min(624, 688) = 624, and with an icon 624 - 66 - 80 = 478
    /// px are left for text; a zero width is treated as 720.
    /// </summary>
    private float MaxTextWidth => Mathf.Min(MaxPillWidth, (Size.X > 0 ? Size.X : 720) - 32) - IconWidth - 80;

    private Vector2 TextSize()
    {
        var f = UiType.SemiBold;
        var single = f.GetStringSize(Text, fontSize: UiType.Heading);
        if (single.X <= MaxTextWidth) return single;
        return f.GetMultilineStringSize(Text, HorizontalAlignment.Left, MaxTextWidth, UiType.Heading);
    }

    private bool Wraps => UiType.SemiBold.GetStringSize(Text, fontSize: UiType.Heading).X > MaxTextWidth;

    private const float WrapPadY = 18;

    internal Rect2 PillRect()
    {
        var text = TextSize();
        // Wrapped text grows the pill to the text height plus padding, while a single line keeps
        // the fixed 76 px height.
        var h = Wraps ? text.Y + 2 * WrapPadY : PillHeight;
        var w = text.X + IconWidth + 2 * PillPadX;
        return new Rect2((Size.X - w) / 2, Size.Y - BottomMargin - h, w, h);
    }

    public override void _Draw()
    {
        var rect = PillRect();
        _tapButton.Position = rect.Position;
        _tapButton.Size = rect.Size;
        // Capping at PillHeight gives tall wrapped pills 38 px corners instead of half their
        // height.
        DrawRoundedRect(rect, Mathf.Min(PillHeight, rect.Size.Y) / 2, RouteStyle.TooltipFill);
        var cy = rect.Position.Y + rect.Size.Y / 2;
        var x = rect.Position.X + PillPadX;
        if (IconName.Length > 0)
        {
            var c = new Vector2(x + 25, cy);
            if (IconName == "voice:mic") VoiceArt.DrawMic(this, c, 50, RouteStyle.TooltipInk);
            else if (IconName.StartsWith("frame:", StringComparison.Ordinal))
                AvatarFrames.DrawToastIcon(this, IconName, c, 50);
            else Icons.Draw(this, IconName, c, 50, RouteStyle.TooltipInk);
            // This advance equals IconWidth, so the text starts after the icon and its gap, as
            // measured in PillRect.
            x += 42 + 24;
        }
        if (Wraps)
        {
            var f = UiType.SemiBold;
            // The first baseline sits one ascent below the top padding, which places the wrapped
            // block inside the pill.
            DrawMultilineString(f, new Vector2(x, rect.Position.Y + WrapPadY + f.GetAscent(UiType.Heading)),
                Text, HorizontalAlignment.Left, MaxTextWidth, UiType.Heading,
                modulate: RouteStyle.TooltipInk);
        }
        else
        {
            DrawString(UiType.SemiBold, new Vector2(x, cy + 12), Text,
                fontSize: UiType.Heading,
                modulate: RouteStyle.TooltipInk);
        }
    }

    private void DrawRoundedRect(Rect2 rect, float radius, Color color)
    {
        var sb = new StyleBoxFlat { BgColor = color };
        sb.SetCornerRadiusAll((int)radius);
        DrawStyleBox(sb, rect);
    }
}
