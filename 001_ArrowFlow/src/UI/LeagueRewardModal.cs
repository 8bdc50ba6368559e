using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// The post-resolution "last week" card (`design/design_handoff/designs/leagues.md` §14):
/// a "hot" burst behind a cream card with a warm-orange palm-tree badge, the title, a two-row
/// inset (rank / coins) and a full-width ORANGE "Okay" card. The coin credit happens when the
/// reward is detected; this modal only shows it. Closing runs the optional callback.
/// Logic is independent and pure-testable.
/// </summary>
public partial class LeagueRewardModal : Control
{
    /// <summary>Called when the modal closes (Okay, tap-outside, Esc, or any other removal) so the
    /// caller can show the next thing in the chain.</summary>
    private System.Action? Dismissed;
    /// <summary>
    /// Set on the first tree exit so the Dismissed callback runs at most once.
    /// </summary>
    private bool _closed;

    // ----- layout (handoff coords, centered on the 720pt design width) -----
    private const float BurstCenterY = 380f;
    private const float MaxCardWidth = 560f;
    private const float SideMargin = 24f;

    private const float CardTop = 420f;
    private const float CardRadius = 32f;
    private const float BadgeRadius = 46f;
    private const float BadgeIconSize = 56f;
    private const float TitleBaseline = 112f;
    private const float SubtitleBaseline = 148f;

    private const float InsetTop = 180f;
    private const float InsetPad = 16f;
    private const float InsetX = 24f;
    private const float InsetRowH = 56f;
    private const int InsetRows = 2;

    private const float GapAfterInset = 30f;
    private const float OkayH = 96f;
    private const float CardPadBottom = 32f;

    internal const string Title = "Weekly reward";

    /// <summary>Inset height: 16pt pad → two 56pt rows → 16pt pad.</summary>
    private const float InsetHeight = InsetPad * 2f + InsetRows * InsetRowH;
    /// <summary>Card height: inset top (180) → inset (144) → gap 30 → okay (96) → bottom pad 32.</summary>
    private const float CardHeight = InsetTop + InsetHeight + GapAfterInset + OkayH + CardPadBottom;

    private const float FadeSec = 0.25f;

    private LiveLeagueReward _reward;
    private bool _configured;
    private double _time;
    private bool _fadeDone;
    private Button? _okayButton;

    /// <summary>Shows the reward card at most once per league cycle
    /// (`design/design_handoff/designs/leagues.md` §14).</summary>
    public static void ShowOnce(Node host, LiveLeagueReward? reward, System.Action? onDismissed = null)
    {
        // A null reward shows nothing; TryMarkRewardShown is only reached for a real reward, so a
        // cycle is marked shown before the modal exists and a second call for the same cycle
        // returns without adding anything.
        if (reward is not { } r || !LeagueProgress.Instance.TryMarkRewardShown(r.Cycle)) return;

        var modal = new LeagueRewardModal();
        modal.Configure(r);
        modal.Dismissed = onDismissed;
        host.AddChild(modal);
    }

    public void Configure(LiveLeagueReward reward)
    {
        _reward = reward;
        _configured = true;
        QueueRedraw();
    }

    // Text helpers (`design/design_handoff/designs/leagues.md` §14) — testable without a scene.

    internal static string Subtitle(LiveLeagueReward reward) =>
        $"You finished #{reward.Rank} in {LeagueTierInfo.DisplayName(reward.Tier)} last week";

    /// <summary>The inset's value texts for the rank and coins rows.</summary>
    internal static string RankValue(LiveLeagueReward reward) => $"#{reward.Rank}";
    internal static string CoinsValue(LiveLeagueReward reward) => $"+{reward.Coins}";

    public override void _Ready()
    {
        Name = "LeagueRewardModal";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        SceneTransition.Instance.HideFixedWordmark(this);

        _okayButton = MakeInvisibleButton("OkayBtn");
        _okayButton.Pressed += Dismiss;

        // The button is a separate invisible control over the drawn "Okay" card, so its rectangle
        // must be re-synced whenever the view width changes the card's X.
        Resized += PlaceOkayButton;
        PlaceOkayButton();
        AddChild(new KeyNav(true, _okayButton, _okayButton));

        // Reduced motion skips the fade, which also lets tap-outside dismiss immediately.
        if (MotionSettings.ReducedMotion) _fadeDone = true;
        QueueRedraw();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Echo: false } key && key.Keycode == Key.Escape)
        {
            // Same handling as the sheets: Esc closes this card, nothing underneath.
            Dismiss();
            // Marks the key handled so Escape does not also reach whatever sits under this card.
            GetViewport().SetInputAsHandled();
        }
    }

    private void Dismiss()
    {
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        QueueFree();
    }

    /// <summary>
    /// Dismissed fires from tree exit, not from Dismiss, so any removal of the modal (including the
    /// host being freed) still notifies the caller; _closed keeps it to one call if the node leaves
    /// the tree again.
    /// </summary>
    public override void _ExitTree()
    {
        if (_closed) return;
        _closed = true;
        Dismissed?.Invoke();
    }

    /// <summary>
    /// Falls back to the 720pt design width before the first layout pass gives a size.
    /// </summary>
    private float ViewWidth => Size.X > 0 ? Size.X : 720f;
    /// <summary>
    /// Keeps 24pt on each side on narrow views, e.g. a 500pt view gives a 452pt card; on wide views
    /// the card stops at 560pt.
    /// </summary>
    internal float CardWidth => Mathf.Min(MaxCardWidth, ViewWidth - 48f);
    private float CardX => (ViewWidth - CardWidth) / 2f;

    internal Rect2 CardRect() => new(CardX, CardTop, CardWidth, CardHeight);

    private Rect2 InsetRect() => new(CardX + InsetX, CardTop + InsetTop, CardWidth - 2 * InsetX, InsetHeight);
    /// <summary>
    /// The Okay card is inset 24pt on each side and sits 30pt below the inset, matching
    /// CardHeight's stacking.
    /// </summary>
    private Rect2 OkayRect() => new(CardX + 24f, InsetRect().End.Y + GapAfterInset, CardWidth - 48f, OkayH);

    private void PlaceOkayButton()
    {
        var r = OkayRect();
        _okayButton!.Position = r.Position;
        _okayButton.Size = r.Size;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb) return;
        // Taps outside the card are ignored until the fade reaches full opacity, so a tap meant
        // for the screen underneath while the modal is still appearing does not close it at once.
        if (!_fadeDone) return;
        // Taps on the card itself, including the badge area that overlaps its top edge only within
        // the card rectangle, never dismiss.
        if (CardRect().HasPoint(mb.Position)) return;
        Dismiss();
    }

    private Button MakeInvisibleButton(string name)
    {
        var button = new Button { Name = name };
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        AddChild(button);
        return button;
    }

    public override void _Process(double delta)
    {
        if (!_configured) return;
        _time += delta;
        if (!_fadeDone)
        {
            // Alpha ramps linearly over FadeSec from the first configured frame, e.g. 0.1s elapsed
            // gives 0.4 opacity.
            float alpha = Mathf.Clamp((float)_time / FadeSec, 0f, 1f);
            Modulate = new Color(1f, 1f, 1f, alpha);
            if (alpha >= 1f) _fadeDone = true;
            QueueRedraw();
            return;
        }
        // After the fade, redraws continue every frame only to animate the backdrop and coin from
        // _time; with reduced motion the last frame stays.
        if (MotionSettings.ReducedMotion) return;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_configured) return;

        // Drawn first so the card and badge paint over the burst.
        CanvasDrawing.DrawAuraBackdrop(this, new Vector2(ViewWidth / 2f, BurstCenterY), _time, animated: true);

        DrawCard();
        // Drawn after the card so the badge covers the card's top edge where it straddles it.
        DrawBadge();
    }

    private void DrawCard()
    {
        var card = CardRect();
        float cx = card.GetCenter().X;
        DrawRoundedFlatRect(card, RouteStyle.PanelCream, CardRadius);

        // Title: semibold, y=112 baseline, centered.
        var titleSize = UiType.SemiBold.GetStringSize(Title, fontSize: (int)UiType.Display);
        DrawString(UiType.SemiBold, new Vector2(cx - titleSize.X / 2f, CardTop + TitleBaseline),
            Title, HorizontalAlignment.Left, -1, UiType.Display, RouteStyle.TextDark);

        string subtitle = Subtitle(_reward);
        var subSize = UiType.Medium.GetStringSize(subtitle, fontSize: (int)UiType.Body);
        DrawString(UiType.Medium, new Vector2(cx - subSize.X / 2f, CardTop + SubtitleBaseline),
            subtitle, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);

        // Inset: cream-soft sunken panel with two stat rows.
        var inset = InsetRect();
        DrawRoundedFlatRect(inset, RouteStyle.PanelInset, radius: 18f);
        DrawStatRow(inset, 0, "Final rank", RankValue(_reward));
        DrawStatRow(inset, 1, "Coins won", CoinsValue(_reward));

        // Full-width ORANGE "Okay" card (NOT interactive-blue — blue would read as tappable).
        var okay = OkayRect();
        DrawRoundedFlatRect(okay, RouteStyle.AccentOrange, radius: 24f);
        var okaySize = UiType.SemiBold.GetStringSize("Okay", fontSize: (int)UiType.Title);
        // Same centering idea for the Okay label, using a third of the font size as the baseline
        // offset.
        DrawString(UiType.SemiBold, new Vector2(cx - okaySize.X / 2f, okay.Position.Y + OkayH / 2f + UiType.Title / 3f),
            "Okay", HorizontalAlignment.Left, -1, UiType.Title, RouteStyle.PanelCream);
    }

    private void DrawStatRow(Rect2 inset, int index, string label, string value)
    {
        // Baseline sits in the vertical middle of the row, nudged down by a fraction of the font
        // size so the text looks centered; row 0 is rank, row 1 is coins.
        float y = inset.Position.Y + InsetPad + index * InsetRowH + InsetRowH / 2f + UiType.Heading / 2.8f;
        DrawString(UiType.Medium, new Vector2(inset.Position.X + InsetX, y),
            label, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TitleWarm);
        var valSize = UiType.SemiBold.GetStringSize(value, fontSize: (int)UiType.Heading);
        DrawString(UiType.SemiBold, new Vector2(inset.Position.X + inset.Size.X - InsetX - valSize.X, y),
            value, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
    }

    private void DrawBadge()
    {
        var card = CardRect();
        // Center straddling the card's top edge (y=420 in the card group).
        var center = new Vector2(card.GetCenter().X, CardTop);
        DrawCircle(center, BadgeRadius, RouteStyle.PanelCream);
        DrawArc(center, BadgeRadius, 0f, Mathf.Tau, 48, LeagueTierInfo.AccentColor(_reward.Tier), 2f);
        // Passing 0 instead of _time freezes the coin's animation under reduced motion.
        CoinIcon.DrawCoin(this, center, BadgeIconSize, MotionSettings.ReducedMotion ? 0 : _time);
    }

    private void DrawRoundedFlatRect(Rect2 rect, Color color, float radius)
    {
        var box = new StyleBoxFlat { BgColor = color };
        box.SetCornerRadiusAll((int)radius);
        DrawStyleBox(box, rect);
    }
}
