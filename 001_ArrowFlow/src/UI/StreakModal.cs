using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Daily Streak modal: renders the current and best streak on a card over the aura
/// backdrop, with the lit streak flame as its badge. Confirmation modal with a single
/// orange Okay button; a tap outside the card or Escape also dismisses it.
/// </summary>
public partial class StreakModal : Control
{
    // --- Geometry (control.md "StreakModal") -------------------------------------
    private const float CenterX = 360f;
    private const float BurstCenterY = 320f; // aura center
    private const float CardWidth = 520f; // (100,400)-(620,878)
    private const float CardX = (720f - CardWidth) / 2f;
    private const float CardTop = 400f;
    private const float CardRadius = 32f;
    private const float BadgeRadius = 46f; // (360,400) r46 paper bg, line stroke
    private const float BadgeIconSize = 56f;
    private const float TitleBaseline = 112f; // offset from the card top
    private const float SubtitleBaseline = 146f; // offset from the card top
    private const float InsetTop = 176f; // (124,576,472,144) paper_inset r18
    private const float InsetPad = 16f; // row height = (144-32)/2 = 56
    private const float InsetX = 24f; // label at x+24, value ends x+448
    private const float InsetRowH = 56f;
    private const int InsetRows = 2;
    private const float GapAfterInset = 30f;
    private const float OkayH = 96f; // (124,750,472,96) accent_orange r24
    private const float CardPadBottom = 32f;
    private const float InsetHeight = InsetRows * InsetRowH + 2 * InsetPad; // 144
    private const float OkayTop = CardTop + InsetTop + InsetHeight + GapAfterInset; // 750
    private const float CardHeight = (OkayTop + OkayH + CardPadBottom) - CardTop; // 478 so card bottom = 878 ≤ 880
    private const float FadeSec = 0.25f; // opacity 0->1 over 250 ms on mount

    private int _current;
    private int _best;
    private bool _configured;
    private double _time;
    private bool _fadeDone;
    private bool _restoreWordmark;
    private bool _dismissed;
    private bool _closed;

    public void Configure(int currentStreak, int bestStreak, int dailyBonus = 0)
    {
        _current = currentStreak;
        _best = bestStreak;
        // Zero or negative bonuses fall back to the keep-it-lit line.
        _subtitle = Subtitle(dailyBonus);
        _configured = true;
        QueueRedraw();
    }

    // The subtitle tells the player the reward being credited: the day's
    // Daily Level completion adds its coins.
    internal static string Subtitle(int dailyBonus) =>
        dailyBonus > 0
            ? $"Today's Daily adds +{dailyBonus} streak coins"
            : "Clear a level each day to keep it lit";
    private string _subtitle = Subtitle(0);

    public override void _Ready()
    {
        Name = "StreakModal";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Captured before hiding, so _ExitTree shows the wordmark again only if it was visible
        // when the modal opened.
        _restoreWordmark = SceneTransition.Instance.FixedWordmarkVisible;
        SceneTransition.Instance.HideFixedWordmark(); // persistent wordmark yields to modals
        MakeInvisibleButton("OkayBtn", OkayRect()).Pressed += Dismiss;
        if (MotionSettings.ReducedMotion) _fadeDone = true;
    }

    /// <summary>Acknowledge the reward flow: play the selection feedback and tear the modal down.</summary>
    private void Dismiss()
    {
        // QueueFree is deferred, so Okay, Escape and an outside tap can all reach this before the
        // node leaves; the flag keeps the haptic and sound to a single play.
        if (_dismissed) return;
        _dismissed = true;
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
        QueueFree();
    }

    public override void _ExitTree()
    {
        // Guards the restore so ShowFixedWordmark runs at most once per modal.
        if (_closed) return;
        _closed = true;
        if (_restoreWordmark) SceneTransition.Instance.ShowFixedWordmark();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Echo is excluded so holding Escape does not repeat the dismissal.
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Dismiss(); // Escape = window back affordance
            // Marks Escape handled so other nodes do not also act on it.
            GetViewport().SetInputAsHandled();
        }
    }

    private static Rect2 CardRect() => new(CardX, CardTop, CardWidth, CardHeight);
    /// <summary>
    /// x 124 = CardX 100 + 24, matching the inset's left edge.
    /// </summary>
    private static Rect2 OkayRect() => new(124f, OkayTop, 472f, OkayH);

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            // Outside taps are ignored until the 250 ms fade finishes, so a stray tap cannot close
            // a barely visible modal. The Okay button is a separate child and works during the
            // fade. Under reduced motion _fadeDone is already true.
            if (!_fadeDone) return;
            // Taps on the card never dismiss; only the Okay child button acts inside it.
            if (CardRect().HasPoint(mb.Position)) return; // inside the card, buttons eat
            Dismiss();
        }
    }

    /// <summary>Invisible tappable regions over each draw-only glyph button.</summary>
    private Button MakeInvisibleButton(string name, Rect2 rect)
    {
        Button b = new() { Name = name, Position = rect.Position, Size = rect.Size };
        StyleBoxEmpty empty = new();
        b.AddThemeStyleboxOverride("normal", empty);
        b.AddThemeStyleboxOverride("hover", empty);
        b.AddThemeStyleboxOverride("pressed", empty);
        b.AddThemeStyleboxOverride("focus", empty);
        AddChild(b);
        return b;
    }

    public override void _Process(double delta)
    {
        // _time starts only after Configure, so the fade begins when content exists rather than at
        // _Ready.
        if (!_configured) return;
        _time += delta;
        if (_fadeDone)
        {
            // After the fade, redraw every frame only when motion is allowed; under reduced motion
            // the frame stays static.
            if (!MotionSettings.ReducedMotion) QueueRedraw(); // flame + aura keep animating
            return;
        }
        // Example: at _time 0.1 s, a = 0.1 / 0.25 = 0.4. The clamp caps a at 1 once frames
        // overshoot 0.25 s.
        float a = Mathf.Clamp((float)_time / FadeSec, 0f, 1f);
        Modulate = new Color(1f, 1f, 1f, a);
        if (a >= 1f) _fadeDone = true;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_configured) return;
        Font font = GetThemeDefaultFont();
        // Order matters: the badge is drawn last so it overlaps the card's top edge.
        DrawBackdrop();
        DrawCard(font);
        DrawBadge();
    }

    // Aura centered at (360,320), shared with the completion screen
    // (CanvasDrawing.DrawAuraBackdrop).
    private void DrawBackdrop()
    {
        CanvasDrawing.DrawAuraBackdrop(this, new Vector2(CenterX, BurstCenterY), _time, true);
    }

    private void DrawCard(Font font)
    {
        Rect2 card = CardRect();
        DrawRoundedFlatRect(card, RouteStyle.PanelCream, CardRadius);

        // Title "Daily Streak" SemiBold 48, centered on x360, baseline 512.
        Vector2 titleSize = UiType.SemiBold.GetStringSize("Daily Streak", HorizontalAlignment.Center, -1f, 48);
        // 512 is CardTop + TitleBaseline written as a literal, so it does not follow changes to
        // CardTop.
        DrawString(UiType.SemiBold, new Vector2(CenterX - titleSize.X / 2f, 512f), "Daily Streak", HorizontalAlignment.Left, -1f, 48, RouteStyle.TextDark);

        // Subtitle Medium 20, centered on x360, baseline 546.
        string sub = _subtitle;
        Vector2 subSize = UiType.Medium.GetStringSize(sub, HorizontalAlignment.Center, -1f, 20);
        DrawString(UiType.Medium, new Vector2(CenterX - subSize.X / 2f, SubtitleBaseline + 400f), sub, HorizontalAlignment.Left, -1f, 20, RouteStyle.TitleWarm);

        // Paper inset — two rows: Current and Best.
        Rect2 inset = new(124f, InsetTop + 400f, 472f, InsetHeight);
        DrawRoundedFlatRect(inset, RouteStyle.PanelInset, 18f);
        DrawStatRow(inset, 0, "Current record", _current.ToString());
        DrawStatRow(inset, 1, "Best record", _best.ToString());

        // Orange Okay button.
        Rect2 okay = OkayRect();
        DrawRoundedFlatRect(okay, RouteStyle.AccentOrange, 24f); // SemiBold 34 paper centered
        Vector2 okaySize = UiType.SemiBold.GetStringSize("Okay", HorizontalAlignment.Center, -1f, 34);
        float okayBaseline = OkayTop + 59.3333f; // baseline 809.333
        DrawString(UiType.SemiBold, new Vector2(CenterX - okaySize.X / 2f, okayBaseline), "Okay", HorizontalAlignment.Left, -1f, 34, RouteStyle.PanelCream);
    }

    private void DrawStatRow(Rect2 insetRect, int index, string label, string value)
    {
        const float labelSize = 26f;
        const float valueSize = 26f;
        const float rowH = InsetRowH;
        const float pad = InsetPad;
        float rowTop = insetRect.Position.Y + pad + index * rowH;
        // Text block centered vertically in the row: baseline sits below the row center.
        float rowCenter = rowTop + rowH / 2f;
        // Row 0: rowTop = 576 + 16 = 592, center 620, baseline ≈ 629.29. Row 1: center 676,
        // baseline ≈ 685.29.
        float baseline = rowCenter + 9.285714f;

        DrawString(UiType.Medium, new Vector2(insetRect.Position.X + InsetX, baseline), label, HorizontalAlignment.Left, -1f, (int)labelSize, RouteStyle.TitleWarm);

        Vector2 valueSize2 = UiType.SemiBold.GetStringSize(value, HorizontalAlignment.Left, -1f, (int)valueSize);
        // value right edge padded by 24 from the inset right
        DrawString(UiType.SemiBold, new Vector2(insetRect.Position.X + insetRect.Size.X - InsetX - valueSize2.X, baseline), value, HorizontalAlignment.Left, -1f, (int)valueSize, RouteStyle.TextDark);
    }

    private void DrawBadge()
    {
        // Paper circle r46 filled PanelCream, 2px TitleWarm stroke at (360,400).
        Vector2 badge = new(CenterX, CardTop);
        DrawCircle(badge, BadgeRadius, RouteStyle.PanelCream);
        DrawArc(badge, BadgeRadius, 0f, Mathf.Tau, 48, RouteStyle.TitleWarm, 2f);
        // The badge shows the streak flame, lit while the current streak is positive.
        StreakFlame.DrawFlame(this, badge, 56f, _current > 0, 0.0);
    }

    private void DrawRoundedFlatRect(Rect2 rect, Color color, float radius)
    {
        StyleBoxFlat styleBox = new() { BgColor = color };
        // The radius is truncated to whole pixels.
        styleBox.SetCornerRadiusAll((int)radius);
        DrawStyleBox(styleBox, rect);
    }
}
