using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using static ArrowFlow.Core.Consumable;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Full-screen panel shown when the player runs out of droplets.
/// When <see cref="HardcoreBankEmpty"/> is set, also prompts for coin refill when broke.
/// </summary>
public partial class OutOfHeartsModal : Control
{
    public event Action? RestartPressed;
    public event Action? HomePressed;
    public event Action? RefillPressed;

    public bool HardcoreBankEmpty { get; set; } = false;
    public RunMode Mode { get; set; } = RunMode.Hardcore;
    public string? EncouragementLine { get; set; } = null;
    public bool LeaguePenalty { get; set; } = false;
    public string SecondaryLabel { get; set; } = "Home";

    /// <summary>
    /// The League −5 LP penalty applies only to a Hardcore loss on a real
    /// (non-daily) level. Free-mode Easy/Medium failures, daily losses, and
    /// the Easy front-door tiers never move LP — the game is easy, losses are
    /// learning. The front door is level ids &lt; 10.
    /// </summary>
    internal const int LeagueLossPoints = 5;
    /// <summary>
    /// Front-door levels are ids 0 to 9. Level 10 in Hardcore, not daily, costs LP; level 9 never
    /// does.
    /// </summary>
    internal static bool LeaguePenaltyApplies(RunMode mode, bool daily, int levelId)
        => mode == RunMode.Hardcore && !daily && levelId >= 10;
    internal static readonly string PenaltyLine = $"−{LeagueLossPoints} League points";

    private const float FadeSec = 4f;
    private double _time;
    private bool _fadeDone;
    private CoinIcon? _coinBadgeIcon;
    private const float CoinBadgeMargin = 24f;
    /// <summary>
    /// This row's centre is lined up with the close button's centre at 69.5.
    /// </summary>
    private const float CoinBadgeRowCenterY = CoinBadgeMargin + 45.5f; // close button center (69.5)
    private const float CoinBadgeW = 116f;
    private const float CoinBadgeH = 58f;
    private const float CoinBadgeIconX = 30f;
    private static Vector2 CoinBadgeIconCenter => new(CoinBadgeMargin + 30f, CoinBadgeRowCenterY);

    // Geometry matches design/reference.html (720 logical units wide).
    private const float CenterX    = 360f;
    private const float BurstCenterY = 320f;
    private const float CardWidth  = 520f;
    private const float CardX      = 100f;  // (720 - 520) / 2
    private const float CardTop    = 400f;
    private const float CardRadius = 32f;
    private const float InsetX     = 24f;
    private const float TitleBaseline = 72f;
    private const float EmblemCenterY = 138f;
    private const float SubtitleBaseline = 200f;
    private const float SubtitleExtraLine = 26f; // vertical offset per subtitle line after the first
    private const float ButtonsTop = 236f;
    private const float ButtonH    = 96f;
    private const float ButtonGap  = 20f;
    private const float CardPadBottom = 32f;
    private const float RestartTop = 636f;
    private const float HomeTop    = 752f;
    private const float CardHeight = 480f;

    /// <summary>
    /// Each subtitle line past the first adds 26 units. Penalty plus empty bank plus encouragement
    /// gives 4 lines, so TopShift is 78.
    /// </summary>
    private float TopShift => (SubtitleLines - 1) * SubtitleExtraLine;

    /// <summary>
    /// The first subtitle line: the per-story encouragement when the Game
    /// populates one, otherwise a mode-specific retry line; null when the
    /// bank is empty and no encouragement is set.
    /// </summary>
    internal string? FirstLine => EncouragementLine ?? (HardcoreBankEmpty
        ? null
        : (Mode != RunMode.Hardcore
            ? "Take a breath and try this route again."
            : "Every mistake is a lesson. Ready to try again?"));

    /// <summary>
    /// Number of subtitle lines drawn under the title — FirstLine (story
    /// encouragement) + the LeaguePenalty line + HardcoreBankEmpty (two
    /// lines: the hearts-are-hardcore-attempts line plus the countdown line).
    /// DrawCard spaces these lines SubtitleExtraLine apart, so TopShift only
    /// has to shift the card and buttons by how much taller it has gotten.
    /// </summary>
    private int SubtitleLines
        => (FirstLine != null ? 1 : 0) + (LeaguePenalty ? 1 : 0) + (HardcoreBankEmpty ? 2 : 0);

    // Card and button rects, positioned directly from the absolute Y constants
    // (CardTop/RestartTop/HomeTop) plus TopShift.
    private static Rect2 CardRect(float height)
        => new(CardX, CardTop, CardWidth, height);

    /// <summary>
    /// Card height grows by TopShift so the extra subtitle lines fit. With no first line, no
    /// penalty and a non-empty bank, SubtitleLines is 0 and TopShift is -26, so the card shrinks to
    /// 454 and both buttons move up 26.
    /// </summary>
    private Rect2 CardRect()   => CardRect(CardHeight + TopShift);
    private Rect2 PrimaryRect() => new(124f, RestartTop + TopShift, 472f, ButtonH);
    private Rect2 SecondaryRect() => new(124f, HomeTop + TopShift, 472f, ButtonH);

    public override void _Ready()
    {
        Name = "OutOfHeartsModal";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        SceneTransition.Instance.HideFixedWordmark(this);

        // Coin totals are drawn from Progress on every repaint, so a wallet change has to queue a
        // redraw. _ExitTree removes this handler so the static source does not keep calling a
        // freed node.
        Progress.Instance.Changed += OnWalletChanged;

        // The 50×50 icon is centred on CoinBadgeIconCenter by offsetting half its size: x
        // 54-25=29, y 69.5-25=44.5.
        _coinBadgeIcon = new CoinIcon
        {
            Position = CoinBadgeIconCenter - new Vector2(50f, 50f) / 2f,
            Size = new Vector2(50f, 50f),
        };
        AddChild(_coinBadgeIcon);

        // The hit area matches the rect DrawCoinBadge paints. If either one changes, the other
        // must change with it, or taps and visuals drift apart.
        var closeRect = new Rect2(CoinBadgeMargin, CoinBadgeRowCenterY - CoinBadgeH / 2f, CoinBadgeW, CoinBadgeH);
        MakeInvisibleButton("CoinBadgeBtn", closeRect).Pressed += () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            ShopPanel.Toggle(this);
        };

        var primary = MakeInvisibleButton("PrimaryBtn", PrimaryRect());
        primary.Pressed += OnPrimaryPressed;

        var homeBtn = MakeInvisibleButton("HomeBtn", SecondaryRect());
        homeBtn.Pressed += () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            HomePressed?.Invoke();
        };

        // Arrow nav over the primary and secondary buttons.
        AddChild(new KeyNav(true,
            SecondaryLabel == "Home" ? homeBtn : null, primary, homeBtn));

        // With reduced motion the fade is skipped, and _Process never touches Modulate, so the
        // panel stays at whatever alpha it started with.
        if (MotionSettings.ReducedMotion)
        {
            _fadeDone = true;
        }

        QueueRedraw();
    }

    /// <summary>
    /// With the bank empty, the accent button buys one heart when the wallet
    /// can afford it; when it can't, the top-up drawer opens instead.
    /// </summary>
    private void OnPrimaryPressed()
    {
        if (HardcoreBankEmpty)
        {
            // When coins are short, the top-up drawer opens and RefillPressed is not raised.
            // Listeners only hear about a refill the wallet can pay for.
            if (Progress.Instance.Coins < DropletRefill.PriceCoins)
            {
                HapticFeedback.Selection();
                TopUpDrawer.Open(this, DropletRefill.Name, DropletRefill.PriceCoins, null);
                return;
            }

            AudioManager.Instance?.PlaySfx("ui_open");
            RefillPressed?.Invoke();
        }
        else
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            RestartPressed?.Invoke();
        }
    }

    private Button MakeInvisibleButton(string name, Rect2 rect)
    {
        var btn = new Button
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
        };

        var emptyStyle = new StyleBoxEmpty();
        btn.AddThemeStyleboxOverride("normal", emptyStyle);
        btn.AddThemeStyleboxOverride("hover", emptyStyle);
        btn.AddThemeStyleboxOverride("pressed", emptyStyle);
        btn.AddThemeStyleboxOverride("focus", emptyStyle);

        AddChild(btn);
        return btn;
    }

    internal int WalletRepaints { get; private set; }
    private void OnWalletChanged() { WalletRepaints++; QueueRedraw(); }

    public override void _ExitTree()
    {
        Progress.Instance.Changed -= OnWalletChanged;
    }

    public override void _Process(double delta)
    {
        _time += delta;
        // The fade-in raises alpha linearly over FadeSec. At _time 1 s, alpha is 0.25.
        if (!_fadeDone)
        {
            float t = Mathf.Clamp((float)_time / FadeSec, 0f, 1f);
            Modulate = new Color(1f, 1f, 1f, t);
            if (t >= 1f) _fadeDone = true;
            QueueRedraw();
        }
        else
        {
            // The backdrop animates with _time and the countdown text ticks,
            // so _Draw keeps getting called after the fade-in. With reduced
            // motion only the bank-empty countdown still needs repaints.
            if (MotionSettings.ReducedMotion && !HardcoreBankEmpty)
            {
                return;
            }
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        DrawBackdrop();
        DrawCard();
        DrawCoinBadge();
    }

    private void DrawCoinBadge()
    {
        var closeRect = new Rect2(CoinBadgeMargin, CoinBadgeRowCenterY - CoinBadgeH / 2f, CoinBadgeW, CoinBadgeH);
        CanvasDrawing.DrawRoundedFlatRect(this, closeRect, RouteStyle.PanelInset, 29f);

        string total = Progress.Instance.Coins.ToString();
        var totalSize = UiType.SemiBold.GetStringSize(total, HorizontalAlignment.Left, -1, UiType.Heading);
        // The number is centred between the right side of the icon (x 24+30+25+6=85) and the
        // badge's inner right edge (24+116-10=130).
        float rowLeft = closeRect.Position.X + CoinBadgeIconX + 25f + 6f;
        float rightEdge = closeRect.Position.X + CoinBadgeW - 10f; // normal badge-right padding
        DrawString(UiType.SemiBold,
            new Vector2((rowLeft + rightEdge - totalSize.X) / 2f, closeRect.Position.Y + 29f + UiType.Heading / 2.8f),
            total,
            HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TitleWarm);
    }

    private void DrawBackdrop()
    {
        CanvasDrawing.DrawAuraBackdrop(
            this,
            new Vector2(CenterX, BurstCenterY),
            _time,
            !MotionSettings.ReducedMotion);
    }

    private void DrawCard()
    {
        Rect2 card = CardRect();
        CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, CardRadius);

        // The heading depends on the bank first and the mode second. An empty bank always reads
        // "Bank Empty" whatever the mode.
        string heading = HardcoreBankEmpty
            ? "Bank Empty"
            : (Mode == RunMode.Hardcore ? "Level Failed" : "Out of Droplets");
        var headingSize = UiType.SemiBold.GetStringSize(heading, HorizontalAlignment.Center, -1, UiType.Display);
        DrawString(UiType.SemiBold,
            new Vector2(CenterX - headingSize.X / 2f, CardTop + TitleBaseline),
            heading, HorizontalAlignment.Left, -1, UiType.Display, RouteStyle.TextDark);

        DrawShatteredEmblem();

        float nextBaseline = SubtitleBaseline;
        // Lines stack from SubtitleBaseline, and each drawn line pushes the next one down. The
        // order is first line, then penalty, then the empty-bank pair.
        if (FirstLine is { } first)
        {
            DrawSubtitleLine(first, nextBaseline);
            nextBaseline += SubtitleExtraLine;
        }
        if (LeaguePenalty)
        {
            DrawSubtitleLine(PenaltyLine, nextBaseline, new Color(RouteStyle.LockedPiece, 0.8f));
            nextBaseline += SubtitleExtraLine;
        }
        if (HardcoreBankEmpty)
        {
            // "hearts" read as a vague resource; new players need to know
            // losing them ends a Hardcore attempt before the refill prompt
            // makes sense.
            DrawSubtitleLine("Your hearts are Hardcore attempts.", nextBaseline);
            // A null result still gets a countdown line ("soon") below. This keeps the line count
            // at two, matching the 2 that SubtitleLines reserves for the empty bank.
            int? heartSeconds = Progress.Instance.SecondsUntilNextHeart(DateTime.UtcNow);
            if (heartSeconds.HasValue)
                DrawSubtitleLine("or wait — free heart in " + Progress.FormatCountdown(heartSeconds.Value),
                    nextBaseline + SubtitleExtraLine);
            else
                DrawSubtitleLine("or wait — free heart soon", nextBaseline + SubtitleExtraLine);
        }

        DrawPrimaryButton();
        DrawSecondaryButton();
    }

    private void DrawSubtitleLine(string text, float baseline)
        => DrawSubtitleLine(text, baseline, RouteStyle.TitleWarm);

    private void DrawSubtitleLine(string text, float baseline, Color color)
    {
        var size = UiType.Medium.GetStringSize(text, HorizontalAlignment.Center, -1, UiType.Body);
        DrawString(UiType.Medium,
            new Vector2(CenterX - size.X / 2f, CardTop + baseline),
            text, HorizontalAlignment.Left, -1, UiType.Body, color);
    }

    private void DrawShatteredEmblem()
    {
        var center = new Vector2(CenterX, CardTop + EmblemCenterY);
        DrawCircle(center, 40f, new Color(RouteStyle.LockedPiece, 0.14f));
        DrawCircle(center, 32f, RouteStyle.PanelInset);
        DrawArc(center, 32f, 0f, Mathf.Tau, 36, new Color(RouteStyle.LockedPiece, 0.45f), 2.5f, true);
        Icons.Draw(this, "heart-broken", center, 40f, RouteStyle.LockedPiece);
    }

    private void DrawPrimaryButton()
    {
        Rect2 r = PrimaryRect();

        if (HardcoreBankEmpty)
        {
            // Uses the same affordability test as OnPrimaryPressed, so the orange fill shows
            // exactly when a press would buy instead of opening the top-up.
            bool affordable = Progress.Instance.Coins >= DropletRefill.PriceCoins;
            CanvasDrawing.DrawRoundedFlatRect(this, r, affordable ? RouteStyle.AccentOrange : RouteStyle.PanelInset, 24f);

            const string label = "Buy 1 heart";
            var labelSize = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1, UiType.Title);
            string costText = DropletRefill.PriceCoins.ToString();
            var costSize = UiType.SemiBold.GetStringSize(costText, HorizontalAlignment.Left, -1, UiType.Title);
            const float coinR = 14f;
            const float gap = 10f;
            const float pad = 16f;

            // The label, coin and price are measured as one row so the whole group can be centred
            // on CenterX.
            float pairWidth = labelSize.X + pad + coinR * 2f + gap + costSize.X;
            float pairLeft = CenterX - pairWidth / 2f; // center the pair in its available width
            var textColor = affordable ? RouteStyle.PanelCream : new Color(RouteStyle.TextDark, 0.5f);
            DrawString(UiType.SemiBold,
                new Vector2(pairLeft, r.Position.Y + 48f + UiType.Title / 3.5f),
                label, HorizontalAlignment.Left, -1, UiType.Title, textColor);
            // The coin's centre sits one radius past the label and its padding. The price starts
            // one radius plus the gap past that centre.
            float coinCx = pairLeft + labelSize.X + pad + coinR;
            CoinIcon.DrawCoin(this, new Vector2(coinCx, r.Position.Y + 48f), coinR);
            DrawString(UiType.SemiBold,
                new Vector2(coinCx + coinR + gap, r.Position.Y + 48f + UiType.Title / 3.5f),
                costText, HorizontalAlignment.Left, -1, UiType.Title, textColor);

            return;
        }

        CanvasDrawing.DrawRoundedFlatRect(this, r, RouteStyle.AccentOrange, 24f);
        const string restart = "Restart";
        var s = UiType.SemiBold.GetStringSize(restart, HorizontalAlignment.Center, -1, UiType.Title);
        DrawString(UiType.SemiBold,
            new Vector2(CenterX - s.X / 2f, r.Position.Y + 48f + UiType.Title / 3.5f),
            restart, HorizontalAlignment.Left, -1, UiType.Title, RouteStyle.PanelCream);

        string badgeText = PrimaryBadgeText;
        // An empty badge text means a Hardcore restart, which shows no badge.
        if (badgeText.Length > 0)
            DrawBadge(r, badgeText, RouteStyle.GuidanceArrow, RouteStyle.CardScrimText);
    }

    private const float FreeBadgeW = 84f;
    private const float FreeBadgeH = 38f;

    /// <summary>
    /// The badge text the primary button promises: "Free" for a restart
    /// outside Hardcore, nothing for a Hardcore restart, and the next-heart
    /// countdown once the bank is empty.
    /// </summary>
    internal string PrimaryBadgeText
    {
        get
        {
            // The "Free" badge appears only outside Hardcore while the bank still has hearts.
            if (!HardcoreBankEmpty)
                return Mode == RunMode.Hardcore ? "" : "Free";

            return CountdownBadgeText(Progress.Instance
                .SecondsUntilNextHeart(DateTime.UtcNow));
        }
    }

    /// <summary>
    /// A null seconds value means no countdown is known, so the badge falls back to a fixed
    /// refill-rate text.
    /// </summary>
    internal static string CountdownBadgeText(int? seconds)
        => seconds is { } s
            ? "Free in " + Progress.FormatCountdown(s)
            : "+1 every 4 h";

    private void DrawBadge(Rect2 buttonRect, string label, Color bgColor, Color textColor)
    {
        var labelSize = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Center, -1, UiType.Body);
        // The badge is at least FreeBadgeW wide and grows with its label plus 12 units of padding
        // each side. It sits 12 units past the button's right edge and straddles the button's top
        // edge.
        float badgeW = Mathf.Max(FreeBadgeW, labelSize.X + 24f);
        var badgeRect = new Rect2(
            buttonRect.End.X - badgeW + 12f,
            buttonRect.Position.Y - FreeBadgeH / 2f,
            badgeW, FreeBadgeH);
        CanvasDrawing.DrawRoundedFlatRect(this, badgeRect, bgColor, FreeBadgeH / 2f);
        DrawString(UiType.SemiBold,
            new Vector2(badgeRect.Position.X + (badgeW - labelSize.X) / 2f,
                badgeRect.Position.Y + FreeBadgeH / 2f + UiType.Body / 3f),
            label, HorizontalAlignment.Left, -1, UiType.Body, textColor);
    }

    private void DrawSecondaryButton()
    {
        Rect2 r = SecondaryRect();
        CanvasDrawing.DrawRoundedFlatRect(this, r, RouteStyle.AccentPurple, 24f);
        string label = SecondaryLabel;
        var s = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Center, -1, UiType.Title);
        DrawString(UiType.SemiBold,
            new Vector2(CenterX - s.X / 2f, r.Position.Y + 48f + UiType.Title / 3f),
            label, HorizontalAlignment.Left, -1, UiType.Title, RouteStyle.PanelCream);
    }
}
