using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The app's design tokens — palette, strokes, easing, motion timings — and the
/// theme switch. The one place to tune the look: <c>RouteStyleLight</c>,
/// <c>RouteStyleDark</c> and the shared constants.
/// </summary>
public static class RouteStyle
{
    // ---- Theme ---------------------------------------------------------------
    // The active palette. Screens and components read these members — they never
    // reference RouteStyleLight / RouteStyleDark directly — so flipping the theme
    // (ApplyPalette) restyles them on their next redraw. These look like constants;
    // treat them as immutable and change gradients/text in RouteStyleDark or
    // RouteStyleLight.

    /// <summary>Whether <see cref="ApplyPalette"/> last applied the dark palette.</summary>
    public static bool IsDark { get; private set; } = false;

    /// <summary>
    /// Raised after <see cref="ApplyPalette"/> swaps the palette, before the tree is
    /// queued for redraw.
    /// </summary>
    public static event System.Action PaletteChanged;

    /// <summary>
    /// Applies one palette: swaps every palette colour, sets the renderer's clear
    /// colour to the new background, raises <see cref="PaletteChanged"/> and queues
    /// a redraw on every canvas item currently in the tree.
    /// </summary>
    public static void ApplyPalette(bool dark)
    {
        // Every palette colour must be assigned here before the clear colour, the event and the
        // redraw below, so handlers and redrawn nodes read the new values. A colour added to
        // RouteStyleLight and RouteStyleDark but left out of this list stays on its light value
        // after switching to dark.
        IsDark = dark;
        Background = dark ? RouteStyleDark.Background : RouteStyleLight.Background;
        TitleWarm = dark ? RouteStyleDark.TitleWarm : RouteStyleLight.TitleWarm;
        TextDark = dark ? RouteStyleDark.TextDark : RouteStyleLight.TextDark;
        Stroke = dark ? RouteStyleDark.Stroke : RouteStyleLight.Stroke;
        AccentPurple = dark ? RouteStyleDark.AccentPurple : RouteStyleLight.AccentPurple;
        AccentPurpleHighlight = dark ? RouteStyleDark.AccentPurpleHighlight : RouteStyleLight.AccentPurpleHighlight;
        AccentOrange = dark ? RouteStyleDark.AccentOrange : RouteStyleLight.AccentOrange;
        AccentOrangeHighlight = dark ? RouteStyleDark.AccentOrangeHighlight : RouteStyleLight.AccentOrangeHighlight;
        TrackPale = dark ? RouteStyleDark.TrackPale : RouteStyleLight.TrackPale;
        TrackGlow = dark ? RouteStyleDark.TrackGlow : RouteStyleLight.TrackGlow;
        TrackAhead = dark ? RouteStyleDark.TrackAhead : RouteStyleLight.TrackAhead;
        Droplet = dark ? RouteStyleDark.Droplet : RouteStyleLight.Droplet;
        DropletEmpty = dark ? RouteStyleDark.DropletEmpty : RouteStyleLight.DropletEmpty;
        FireBase = dark ? RouteStyleDark.FireBase : RouteStyleLight.FireBase;
        FireMid = dark ? RouteStyleDark.FireMid : RouteStyleLight.FireMid;
        FireCore = dark ? RouteStyleDark.FireCore : RouteStyleLight.FireCore;
        LockedPiece = dark ? RouteStyleDark.LockedPiece : RouteStyleLight.LockedPiece;
        Blocked = dark ? RouteStyleDark.Blocked : RouteStyleLight.Blocked;
        GuidanceArrow = dark ? RouteStyleDark.GuidanceArrow : RouteStyleLight.GuidanceArrow;
        ShieldAegis = dark ? RouteStyleDark.ShieldAegis : RouteStyleLight.ShieldAegis;
        ShieldGuardian = dark ? RouteStyleDark.ShieldGuardian : RouteStyleLight.ShieldGuardian;
        ShieldGuardianRim = dark ? RouteStyleDark.ShieldGuardianRim : RouteStyleLight.ShieldGuardianRim;
        CtaTitle = dark ? RouteStyleDark.CtaTitle : RouteStyleLight.CtaTitle;
        CtaSubtitle = dark ? RouteStyleDark.CtaSubtitle : RouteStyleLight.CtaSubtitle;
        CardGoldTop = dark ? RouteStyleDark.CardGoldTop : RouteStyleLight.CardGoldTop;
        CardGoldBottom = dark ? RouteStyleDark.CardGoldBottom : RouteStyleLight.CardGoldBottom;
        CardRustTop = dark ? RouteStyleDark.CardRustTop : RouteStyleLight.CardRustTop;
        CardRustBottom = dark ? RouteStyleDark.CardRustBottom : RouteStyleLight.CardRustBottom;
        CardPillDark = dark ? RouteStyleDark.CardPillDark : RouteStyleLight.CardPillDark;
        CardMossTop = dark ? RouteStyleDark.CardMossTop : RouteStyleLight.CardMossTop;
        CardMossBottom = dark ? RouteStyleDark.CardMossBottom : RouteStyleLight.CardMossBottom;
        CardClayTop = dark ? RouteStyleDark.CardClayTop : RouteStyleLight.CardClayTop;
        CardClayBottom = dark ? RouteStyleDark.CardClayBottom : RouteStyleLight.CardClayBottom;
        TooltipFill = dark ? RouteStyleDark.TooltipFill : RouteStyleLight.TooltipFill;
        TooltipInk = dark ? RouteStyleDark.TooltipInk : RouteStyleLight.TooltipInk;
        CardScrimText = dark ? RouteStyleDark.CardScrimText : RouteStyleLight.CardScrimText;
        PanelCream = dark ? RouteStyleDark.PanelCream : RouteStyleLight.PanelCream;
        PanelInset = dark ? RouteStyleDark.PanelInset : RouteStyleLight.PanelInset;
        BackdropInner = dark ? RouteStyleDark.BackdropInner : RouteStyleLight.BackdropInner;
        BackdropOuter = dark ? RouteStyleDark.BackdropOuter : RouteStyleLight.BackdropOuter;
        StarHighlight = dark ? RouteStyleDark.StarHighlight : RouteStyleLight.StarHighlight;
        StarShadow = dark ? RouteStyleDark.StarShadow : RouteStyleLight.StarShadow;
        TrailDot = dark ? RouteStyleDark.TrailDot : RouteStyleLight.TrailDot;
        LeagueBronze = dark ? RouteStyleDark.LeagueBronze : RouteStyleLight.LeagueBronze;
        LeagueSilver = dark ? RouteStyleDark.LeagueSilver : RouteStyleLight.LeagueSilver;
        LeagueGold = dark ? RouteStyleDark.LeagueGold : RouteStyleLight.LeagueGold;
        LeagueGrandmaster = dark ? RouteStyleDark.LeagueGrandmaster : RouteStyleLight.LeagueGrandmaster;
        TextGold = dark ? RouteStyleDark.TextGold : RouteStyleLight.TextGold;

        // The clear colour is what shows wherever no node draws, including letterbox bands, so it
        // is kept equal to Background.
        RenderingServer.SetDefaultClearColor(Background);
        // Raised after every colour is swapped and before any redraw is queued. Subscribers that
        // rebuild cached styles therefore see the new palette, and their rebuilt state is what
        // gets drawn.
        PaletteChanged?.Invoke();
        // When the main loop is not a SceneTree there is no tree to redraw. Only the static
        // colours change, and nodes pick them up on their next draw.
        if (Engine.GetMainLoop() is SceneTree tree)
        {
            // Starting at the root covers every screen currently in the tree. Nodes added later
            // draw with the new colours anyway, since they read these properties when drawing.
            QueueRedrawRecursive(tree.Root);
        }
    }

    /// <summary>
    /// Walks the whole subtree depth-first, one call per node. Non-canvas nodes are still descended
    /// into because canvas items can sit beneath them.
    /// </summary>
    private static void QueueRedrawRecursive(Node node)
    {
        if (node is CanvasItem item)
        {
            // QueueRedraw only schedules a redraw, so each item redraws at most once per frame no
            // matter how many times this runs.
            item.QueueRedraw();
        }

        foreach (var child in node.GetChildren())
        {
            QueueRedrawRecursive(child);
        }
    }

    /// <summary>
    /// Themed backdrop.
    /// </summary>
    public static Color Background { get; private set; } = RouteStyleLight.Background;
    /// <summary>
    /// Each themed property starts on its light value, matching IsDark starting false, so the light
    /// palette is active before ApplyPalette is first called.
    /// </summary>
    public static Color TitleWarm { get; private set; } = RouteStyleLight.TitleWarm;
    /// <summary>
    /// Body text ink.
    /// </summary>
    public static Color TextDark { get; private set; } = RouteStyleLight.TextDark;

    /// <summary>
    /// Hairline card stroke and the pill border.
    /// </summary>
    public static Color Stroke { get; private set; } = RouteStyleLight.Stroke;
    /// <summary>
    /// Has no setter outside this class. Only ApplyPalette changes these values.
    /// </summary>
    public static Color AccentPurple { get; private set; } = RouteStyleLight.AccentPurple;
    public static Color AccentPurpleHighlight { get; private set; } = RouteStyleLight.AccentPurpleHighlight;
    public static Color AccentOrange { get; private set; } = RouteStyleLight.AccentOrange;
    /// <summary>
    /// Orange's lighter peak — the primary-button gradient's bright end.
    /// </summary>
    public static Color AccentOrangeHighlight { get; private set; } = RouteStyleLight.AccentOrangeHighlight;

    /// <summary>
    /// Track stroke colour.
    /// </summary>
    public static Color TrackPale { get; private set; } = RouteStyleLight.TrackPale;

    /// <summary>
    /// Pale-glow ring drawn behind each track.
    /// </summary>
    public static Color TrackGlow { get; private set; } = RouteStyleLight.TrackGlow;
    public static Color TrackAhead { get; private set; } = RouteStyleLight.TrackAhead;
    public static Color Droplet { get; private set; } = RouteStyleLight.Droplet;
    public static Color DropletEmpty { get; private set; } = RouteStyleLight.DropletEmpty;
    public static Color FireBase { get; private set; } = RouteStyleLight.FireBase;
    public static Color FireMid { get; private set; } = RouteStyleLight.FireMid;
    public static Color FireCore { get; private set; } = RouteStyleLight.FireCore;
    public static Color LockedPiece { get; private set; } = RouteStyleLight.LockedPiece;
    public static Color Blocked { get; private set; } = RouteStyleLight.Blocked;
    public static Color GuidanceArrow { get; private set; } = RouteStyleLight.GuidanceArrow;
    public static Color ShieldAegis { get; private set; } = RouteStyleLight.ShieldAegis;
    public static Color ShieldGuardian { get; private set; } = RouteStyleLight.ShieldGuardian;
    public static Color ShieldGuardianRim { get; private set; } = RouteStyleLight.ShieldGuardianRim;
    /// <summary>
    /// Start CTA title — near-white on the plum gradient.
    /// </summary>
    public static Color CtaTitle { get; private set; } = RouteStyleLight.CtaTitle;

    /// <summary>
    /// Start CTA subtitle — lavender.
    /// </summary>
    public static Color CtaSubtitle { get; private set; } = RouteStyleLight.CtaSubtitle;
    public static Color CardGoldTop { get; private set; } = RouteStyleLight.CardGoldTop;
    public static Color CardGoldBottom { get; private set; } = RouteStyleLight.CardGoldBottom;
    public static Color CardRustTop { get; private set; } = RouteStyleLight.CardRustTop;
    public static Color CardRustBottom { get; private set; } = RouteStyleLight.CardRustBottom;
    /// <summary>
    /// Featured-pill fill.
    /// </summary>
    public static Color CardPillDark { get; private set; } = RouteStyleLight.CardPillDark;
    public static Color CardMossTop { get; private set; } = RouteStyleLight.CardMossTop;
    public static Color CardMossBottom { get; private set; } = RouteStyleLight.CardMossBottom;
    public static Color CardClayTop { get; private set; } = RouteStyleLight.CardClayTop;
    public static Color CardClayBottom { get; private set; } = RouteStyleLight.CardClayBottom;

    /// <summary>
    /// Pack-card scrim gradient stops (position, alpha).
    /// </summary>
    public static readonly System.ValueTuple<float, float>[] CardScrimStops =
    {
        (0.00f, 0.00f), (0.35f, 0.05f), (0.58f, 0.25f), (0.78f, 0.52f), (1.00f, 0.68f),
    };
    /// <summary>
    /// Shape of the revealed pack's info strip ON TOP of the shared scrim.
    /// </summary>
    public static readonly System.ValueTuple<float, float>[] CardInfoBlockScrimStops =
    {
        (0.00f, 0.00f), (0.55f, 0.00f), (0.62f, 0.42f), (0.80f, 0.70f), (1.00f, 0.87f),
    };
    /// <summary>
    /// "NEW" tooltip fill.
    /// </summary>
    public static Color TooltipFill { get; private set; } = RouteStyleLight.TooltipFill;

    /// <summary>
    /// Tooltip ink — burnt clay: the tooltip's triangle-point and its "NEW" letters.
    /// Same in both themes.
    /// </summary>
    public static Color TooltipInk { get; private set; } = RouteStyleLight.TooltipInk;

    /// <summary>
    /// Pack-card caption ink.
    /// </summary>
    public static Color CardScrimText { get; private set; } = RouteStyleLight.CardScrimText;

    /// <summary>
    /// The panel paper — the win panel's interior and the league panels' body.
    /// Swaps with the theme.
    /// </summary>
    public static Color PanelCream { get; private set; } = RouteStyleLight.PanelCream;

    /// <summary>
    /// The panels' recessed inset slab.
    /// </summary>
    public static Color PanelInset { get; private set; } = RouteStyleLight.PanelInset;

    /// <summary>
    /// The win-burst backdrop's two ends.
    /// </summary>
    public static Color BackdropInner { get; private set; } = RouteStyleLight.BackdropInner;
    public static Color BackdropOuter { get; private set; } = RouteStyleLight.BackdropOuter;
    /// <summary>
    /// WinStar's fill and shadow.
    /// </summary>
    public static Color StarHighlight { get; private set; } = RouteStyleLight.StarHighlight;
    public static Color StarShadow { get; private set; } = RouteStyleLight.StarShadow;

    /// <summary>
    /// TrailDot's fill.
    /// </summary>
    public static Color TrailDot { get; private set; } = RouteStyleLight.TrailDot;

    /// <summary>
    /// League tier colours — bronze, silver, gold and grandmaster.
    /// </summary>
    public static Color LeagueBronze { get; private set; } = RouteStyleLight.LeagueBronze;
    public static Color LeagueSilver { get; private set; } = RouteStyleLight.LeagueSilver;
    public static Color LeagueGold { get; private set; } = RouteStyleLight.LeagueGold;
    public static Color LeagueGrandmaster { get; private set; } = RouteStyleLight.LeagueGrandmaster;
    /// <summary>
    /// Gold text ink.
    /// </summary>
    public static Color TextGold { get; private set; } = RouteStyleLight.TextGold;

    // ---- Toolbar ---------------------------------------------------------------

    public const float IconSizePx = 50f;
    public const float MobileTopBarScale = 1.12f;
    public const float ToolbarIconGapPx = 6f;
    public const float LeagueTrophyIconPx = 34f;

    /// <summary>
    /// Alpha of a disabled toolbar icon.
    /// </summary>
    public const float DisabledIconAlpha = 0.55f;

    /// <summary>
    /// Pip's diameter.
    /// </summary>
    public const float ToolbarPipSizePx = 24f;

    /// <summary>
    /// Minimum quiet between guidance cues, so they never feel like a nag.
    /// </summary>
    public const double GuidanceCooldownSec = 5.0;

    /// <summary>
    /// Window within which a second ESC press exits the board.
    /// </summary>
    public const double EscapeExitWindowSec = 1.5;

    // ---- Eagle eye -------------------------------------------------------------

    public const int EagleEyeThirdFromLevel = 100;
    public const double EagleEyeMinGapSec = 8.0;
    public const double EagleEyeLongestCalloutSec = 2.1;
    public const int EagleEyeMinFreed = 3;
    public const int EagleEyeMinClearedBefore = 5;
    public const int EagleEyeNeedleMinFreed = 2;
    public const int EagleEyeNeedleMaxMovable = 2;
    public const double EagleEyeNeedleMinClearedFraction = 0.5;
    public const int EagleEyeSmallBoardBelow = 26;
    public const int EagleEyeBigBoardFrom = 40;
    public const int EagleConfettiPerSide = 9;
    public const float EagleConfettiOriginY = 0.45f;
    public const float EagleConfettiOriginJitter = 40f;
    public const double EagleConfettiRightDelay = 0.12;
    public const float EagleConfettiAngleMin = 15f;
    public const float EagleConfettiAngleMax = 50f;
    public const float EagleConfettiSpeedMin = 260f;
    public const float EagleConfettiSpeedMax = 380f;
    public const float EagleConfettiDrag = 3f;
    public const float EagleConfettiGravity = 380f;
    public const float EagleConfettiLifetime = 1f;
    public const float EagleConfettiMaxAlpha = 0.55f;
    public const float EagleConfettiFadeFrom = 0.4f;
    public const float EagleConfettiW = 3f;
    public const float EagleConfettiH = 7f;

    // ---- Pack cards ------------------------------------------------------------

    public const float CardFloatMinPx = 3f;
    public const float CardFloatMaxPx = 6f;
    public const float CardTiltMaxDeg = 1.5f;
    public const float CardCycleMinSec = 2.5f;
    public const float CardCycleMaxSec = 4.5f;
    public const float CardHoverLiftPx = 10f;
    public const float CardHoverScale = 1.03f;
    public const float CardPressScale = 0.97f;
    public const float CardHoverDurationSec = 0.15f;
    public const float CardHoverBorderAlpha = 0.35f;
    public const float CardShadowOffsetIdlePx = 6f;
    public const float CardShadowOffsetLiftPx = 14f;
    public const float CardShadowAlpha = 0.16f;
    public const float CardTopPaddingPx = 20f;
    public const float CardBottomPaddingPx = 12f;
    public const float CardSidePaddingPx = 16f;
    public const float CardLockedDimAlpha = 0.12f;
    public const float CardInfoGapPx = 18f;
    public const float CardTitleStatusGapPx = 6f;
    public const float CardTitleLineSpacingScale = 0.88f;
    public const float CardCarouselSpeedPxPerSec = 36f;
    public const float CardCarouselResumeDelaySec = 2f;
    public const float CardFocusScrollEaseRate = 8f;
    public const float CardDragThresholdPx = 12f;

    // ---- Board -----------------------------------------------------------------

    public const float PathStrokeRatio = 0.08f;
    public const float ArrowHeadLengthRatio = 0.34f;
    public const float ArrowHeadHalfWidthRatio = 0.2f;
    public const float BendRadiusPx = 5f;
    public const double PressDurationSec = 0.09;
    public const float ExitDurationSec = 0.26f;
    public const float ExitMaxDurationSec = 0.52f;
    public const float ShakeDurationSec = 0.28f;
    public const float ExitEdgeMarginCells = 0.25f;
    public const float ExitFadeTravelCells = 2f;
    public const float TrailDotRadiusRatio = 0.06f;
    public const float GuideLineWidthRatio = 0.08f;
    public const float GuideFadeInSec = 0.06f;
    public const float GuideFadeOutSec = 1.5f;
    public const double PressHoldSec = 0.5;
    public const double EnterBaseSec = 0.36;
    public const double EnterPerCellSec = 0.18;
    public const double EnterMinSec = 0.44;
    public const double EnterMaxSec = 1.8;
    public const double EnterStaggerSec = 0.05;
    public const double EnterFadeInSec = 0.12;
    public const double GoldEnterStaggerSec = 0.3;
    public const double GoldEnterTeleportSec = 0.7;
    public const double GoldEnterInkDrawSec = 0.8;
    public const double GoldEnterShootingStarSec = 1.0;
    public const double GoldEnterRailSwooshSec = 0.6;
    public const double GoldEnterCoinMintSec = 1.05;
    public const float GoldEnterChimeVolume = 0.3f;

    // ---- Camera ----------------------------------------------------------------

    public const float CamIntroZoom = 1.35f;
    public const double CamSettleSec = 0.9;
    public const float CamZoomMin = 1f;
    public const float CamZoomMax = 2.5f;
    public const float CamZoomStep = 1.12f;
    public const float CamWheelPanPx = 60f;
    public const float CamPanClampFrac = 1f;
    public const double CamPanHoldSec = 0.5;
    public const double CamResetSec = 0.25;
    public const double TapResetWindowSec = 0.35;
    public const float TapResetMaxDistPx = 30f;

    /// <summary>
    /// Eagle-eye callouts allowed on a level: 2, or 3 from
    /// <see cref="EagleEyeThirdFromLevel"/> on.
    /// </summary>
    public static int EagleEyeMaxFor(int levelNumber) => levelNumber >= EagleEyeThirdFromLevel ? 3 : 2;

    /// <summary>
    /// Arrows that must be freed for an eagle-eye callout, scaled by board size.
    /// </summary>
    public static int EagleEyeFreedNeeded(int totalArrows) => totalArrows < EagleEyeSmallBoardBelow ? 2 : totalArrows < EagleEyeBigBoardFrom ? 3 : 4;
}

/// <summary>
/// Must declare exactly the same members as RouteStyleLight. ApplyPalette reads each one by name
/// from both classes.
/// </summary>
public static class RouteStyleDark
{
    /// <summary>
    /// Themed backdrop.
    /// </summary>
    public static readonly Color Background = new("#211C15");
    public static readonly Color TitleWarm = new("#B8A98D");
    public static readonly Color TextDark = new("#F0E6D2");
    public static readonly Color Stroke = new("#C9986B");
    public static readonly Color AccentPurple = new("#A768D9");
    public static readonly Color AccentPurpleHighlight = new("#C48AF0");
    public static readonly Color AccentOrange = new("#E0954A");
    public static readonly Color AccentOrangeHighlight = new("#F0AD72");
    public static readonly Color TrackPale = new("#3A3226");
    public static readonly Color TrackGlow = new("#4A3A24");
    public static readonly Color TrackAhead = new("#5A4530");
    public static readonly Color Droplet = new("#4FC3FF");
    public static readonly Color DropletEmpty = new("#5A5850");
    public static readonly Color FireBase = new("#E8590C");
    public static readonly Color FireMid = new("#FF922B");
    public static readonly Color FireCore = new("#FFE066");
    public static readonly Color LockedPiece = new("#E05A48");
    public static readonly Color Blocked = new("#D97373");
    public static readonly Color GuidanceArrow = new("#7FC93A");
    public static readonly Color ShieldAegis = new("#38BDF8");
    public static readonly Color ShieldGuardian = new("#E39A2B");
    public static readonly Color ShieldGuardianRim = new("#3A2408");
    /// <summary>
    /// Start CTA title — cream-soft.
    /// </summary>
    public static readonly Color CtaTitle = new("#FFF7E7");

    /// <summary>
    /// Start CTA subtitle — lavender-pink tint.
    /// </summary>
    public static readonly Color CtaSubtitle = new("#D2B8E8");
    /// <summary>
    /// Pack card gradient stops.
    /// </summary>
    public static readonly Color CardGoldTop = new("#C08F52");
    public static readonly Color CardGoldBottom = new("#6B3F18");
    public static readonly Color CardRustTop = new("#C57F58");
    public static readonly Color CardRustBottom = new("#6B3A1E");
    public static readonly Color CardPillDark = new("#5C3A16");
    public static readonly Color CardMossTop = new("#B8A34C");
    public static readonly Color CardMossBottom = new("#544619");
    public static readonly Color CardClayTop = new("#C56A4C");
    public static readonly Color CardClayBottom = new("#5C2A1C");
    /// <summary>
    /// "NEW" tooltip fill — cream-light.
    /// </summary>
    public static readonly Color TooltipFill = new("#F0E6D2");

    /// <summary>
    /// Tooltip ink — burnt clay: the tooltip's triangle-point and its "NEW" letters.
    /// Same in both themes.
    /// </summary>
    public static readonly Color TooltipInk = new("#BD7531");

    /// <summary>
    /// Pack-card caption ink — warm cream, both themes.
    /// </summary>
    public static readonly Color CardScrimText = new("#FFF7E7");

    /// <summary>
    /// The panel paper — cream-light / cream-dark per theme.
    /// </summary>
    public static readonly Color PanelCream = new("#2A241B");

    /// <summary>
    /// The panels' recessed inset slab — parchment-pale / inset-dark per theme.
    /// </summary>
    public static readonly Color PanelInset = new("#332A1E");

    /// <summary>
    /// The win-burst backdrop's two ends.
    /// </summary>
    public static readonly Color BackdropInner = new("#8A4A28");
    public static readonly Color BackdropOuter = new("#3A2A1C");
    /// <summary>
    /// WinStar's fill and shadow.
    /// </summary>
    public static readonly Color StarHighlight = new("#FFF3B5");
    /// <summary>
    /// The highlight matches the light theme, and only the shadow changes.
    /// </summary>
    public static readonly Color StarShadow = new("#D99A1E");

    /// <summary>
    /// TrailDot's fill.
    /// </summary>
    public static readonly Color TrailDot = new("#4A4030");

    /// <summary>
    /// League tier colours, dark-mode variants — bronze, silver, gold and
    /// grandmaster violet.
    /// </summary>
    public static readonly Color LeagueBronze = new("#C58259");
    public static readonly Color LeagueSilver = new("#A3AEBC");
    public static readonly Color LeagueGold = new("#E0B85A");
    public static readonly Color LeagueGrandmaster = new("#A768D9");

    /// <summary>
    /// Gold text ink.
    /// </summary>
    public static readonly Color TextGold = new("#E0B85A");
}

/// <summary>
/// This palette is the startup default, because every RouteStyle property is initialised from it.
/// </summary>
public static class RouteStyleLight
{
    /// <summary>
    /// Themed backdrop.
    /// </summary>
    public static readonly Color Background = new("#F7EFDE");
    public static readonly Color TitleWarm = new("#94826B");
    public static readonly Color TextDark = new("#524529");
    public static readonly Color Stroke = new("#6B4A2C");
    public static readonly Color AccentPurple = new("#8445AD");
    public static readonly Color AccentPurpleHighlight = new("#9C55CE");
    public static readonly Color AccentOrange = new("#BD7531");
    public static readonly Color AccentOrangeHighlight = new("#D18A50");
    public static readonly Color TrackPale = new("#F7EBD6");
    public static readonly Color TrackGlow = new("#F7DBBD");
    public static readonly Color TrackAhead = new("#EFCFB5");
    public static readonly Color Droplet = new("#3BADFF");
    public static readonly Color DropletEmpty = new("#9C9A9C");
    public static readonly Color FireBase = new("#E8590C");
    public static readonly Color FireMid = new("#FF922B");
    public static readonly Color FireCore = new("#FFE066");
    public static readonly Color LockedPiece = new("#CE4131");
    public static readonly Color Blocked = new("#C05B5B");
    public static readonly Color GuidanceArrow = new("#63AA00");
    public static readonly Color ShieldAegis = new("#0284C7");
    public static readonly Color ShieldGuardian = new("#B5700F");
    public static readonly Color ShieldGuardianRim = new("#4A2E0A");
    /// <summary>
    /// Start CTA title — near-white on the plum gradient.
    /// </summary>
    public static readonly Color CtaTitle = new("#FFF7E7");

    /// <summary>
    /// Start CTA subtitle — lavender.
    /// </summary>
    public static readonly Color CtaSubtitle = new("#BD9AD6");
    /// <summary>
    /// Pack card gradient stops.
    /// </summary>
    public static readonly Color CardGoldTop = new("#B57D42");
    public static readonly Color CardGoldBottom = new("#845121");
    public static readonly Color CardRustTop = new("#B56D4A");
    public static readonly Color CardRustBottom = new("#844929");
    public static readonly Color CardPillDark = new("#845121");
    public static readonly Color CardMossTop = new("#A6923F");
    public static readonly Color CardMossBottom = new("#6E5D24");
    public static readonly Color CardClayTop = new("#B5573F");
    public static readonly Color CardClayBottom = new("#7A3524");
    /// <summary>
    /// "NEW" tooltip fill — cream-light.
    /// </summary>
    public static readonly Color TooltipFill = new("#EFDBC6");

    /// <summary>
    /// Tooltip ink — burnt clay: the tooltip's triangle-point and its "NEW" letters.
    /// Same in both themes.
    /// </summary>
    public static readonly Color TooltipInk = new("#BD7531");

    /// <summary>
    /// Pack-card caption ink — warm cream, both themes.
    /// </summary>
    public static readonly Color CardScrimText = new("#FFF7E7");

    /// <summary>
    /// The panel paper — cream-light / cream-dark per theme.
    /// </summary>
    public static readonly Color PanelCream = new("#F7F3E7");

    /// <summary>
    /// The panels' recessed inset slab — parchment-pale / inset-dark per theme.
    /// </summary>
    public static readonly Color PanelInset = new("#F7E7D6");

    /// <summary>
    /// The win-burst backdrop's two ends.
    /// </summary>
    public static readonly Color BackdropInner = new("#C67D42");
    public static readonly Color BackdropOuter = new("#F7D7B5");
    /// <summary>
    /// WinStar's fill and shadow.
    /// </summary>
    public static readonly Color StarHighlight = new("#FFF3B5");
    public static readonly Color StarShadow = new("#FFB621");

    /// <summary>
    /// TrailDot's fill.
    /// </summary>
    public static readonly Color TrailDot = new("#E7CBAD");

    /// <summary>
    /// League tier colours — bronze, silver, gold and grandmaster violet.
    /// </summary>
    public static readonly Color LeagueBronze = new("#B5734A");
    public static readonly Color LeagueSilver = new("#8C97A6");
    public static readonly Color LeagueGold = new("#D1A63D");
    public static readonly Color LeagueGrandmaster = new("#8445AD");

    /// <summary>
    /// Gold text ink.
    /// </summary>
    public static readonly Color TextGold = new("#845121");
}

/// <summary>
/// Device safe-area insets, converted to design-pixel space (so the design's
/// numbers stay the design's). Screens that accept the top inset bias their
/// top band down by <see cref="TopChrome"/>; on desktop the insets stay 0.
/// </summary>
public static class SafeArea
{
    /// <summary>
    /// The design resolution the scene is assumed to be fitted into. Compute derives its scale and
    /// letterbox from it, so it must match the scene's design size or the insets come out in the
    /// wrong units.
    /// </summary>
    private static readonly Vector2 Design = new(720f, 1280f);

    // Real-world guard: a device reporting an absurd inset can't push chrome
    // off-screen.
    const float MaxInset = 140;

    /// <summary>
    /// Design-pixel headroom for top chrome: on phones the chrome slides down only
    /// by the inset excess above this.
    /// </summary>
    internal const float TopHeadroom = 40;

    // Cap on how far top chrome shifts below its design band.
    const float MaxTopChrome = 24;

    /// <summary>
    /// Current top inset in design pixels — 0 off mobile.
    /// </summary>
    public static float Top { get; private set; }

    /// <summary>
    /// What top chrome shifts by: the part of the top inset beyond
    /// <see cref="TopHeadroom"/>, capped at <see cref="MaxTopChrome"/>.
    /// </summary>
    public static float TopChrome => Mathf.Clamp(Top - TopHeadroom, 0, MaxTopChrome);

    /// <summary>
    /// Current bottom inset in design pixels (home indicator).
    /// </summary>
    public static float Bottom { get; private set; }

    /// <summary>
    /// Fires after insets change — screens subscribe to re-layout.
    /// </summary>
    public static event System.Action Changed;

    /// <summary>
    /// Test seam: when set, this rect is used by <see cref="Refresh"/> instead of
    /// the device safe area, on any platform. Never set outside tests.
    /// </summary>
    internal static Rect2I? FakeRect { get; set; }

    /// <summary>
    /// Recomputes from the engine on mobile; always 0 on desktop unless faked.
    /// </summary>
    public static void Refresh()
    {
        // The window size is re-read on every refresh, so a rotation or resize followed by Refresh
        // uses the current dimensions.
        var window = DisplayServer.WindowGetSize();
        // The test fake wins over even a device notch.
        if (FakeRect is { } fake)
        {
            // The fake is checked first, so tests get the same results on desktop and on a device.
            Set(fake, window);
        }
        else if (OS.HasFeature("mobile"))
        {
            // Only builds with the "mobile" feature query the device safe area.
            Set(DisplayServer.GetDisplaySafeArea(), window);
        }
        else
        {
            // An empty rect makes Compute return (0, 0), which is how desktop insets stay zero.
            Set(new Rect2I(), window);
        }
    }

    // Window px -> the scene's design px: the scene draws scaled by
    // k = min(ww/720, wh/1280) and letterboxed vertically by (wh - 1280k)/2;
    // each inset is clamped for outlier reports.
    internal static void Set(Rect2I safe, Vector2I window)
    {
        // Compute is pure, so the same safe rect and window always give the same insets.
        var (top, bottom) = Compute(safe, window);
        // Returns early when nothing has changed, so repeated Refresh calls such as resize bursts
        // do not raise Changed or trigger re-layouts. The comparison is approximate to absorb
        // float noise from the division.
        if (Mathf.IsEqualApprox(top, Top) && Mathf.IsEqualApprox(bottom, Bottom))
        {
            return;
        }

        // Both insets are stored before Changed is raised, so handlers read a consistent pair.
        Top = top;
        Bottom = bottom;
        Changed?.Invoke();
    }

    internal static (float Top, float Bottom) Compute(Rect2I safe, Vector2I window)
    {
        // A zero or negative window or safe-area size yields no insets. This covers the empty rect
        // passed on desktop and any window queried before it has a size.
        if (window.X <= 0 || window.Y <= 0 || safe.Size.X <= 0 || safe.Size.Y <= 0)
        {
            return (0, 0);
        }

        // k is the uniform fit scale, limited by whichever axis is tighter. Example: for a
        // 1080x1920 window, k = min(1080/720, 1920/1280) = min(1.5, 1.5) = 1.5.
        var k = Mathf.Min((float)window.X / Design.X, (float)window.Y / Design.Y);
        // Vertical letterbox on each side, in window pixels. With a 1080x2400 window, k = min(1.5,
        // 1.875) = 1.5 and offset = (2400 - 1920)/2 = 240. For a window taller than the design,
        // offset is positive.
        var offset = (window.Y - Design.Y * k) / 2;
        // Any part of the inset that falls inside the letterbox costs nothing, so it is subtracted
        // first and the rest is scaled into design pixels. Example: at 1080x1920 with a safe top
        // of 90, the top inset is (90 - 0)/1.5 = 60. At 1080x2400 with a safe top of 120, it is
        // (120 - 240)/1.5 = -80, which clamps to 0. Values run from 0 to MaxInset.
        var top = Mathf.Clamp((safe.Position.Y - offset) / k, 0, MaxInset);
        // The bottom inset is the distance from the safe rect's lower edge to the window bottom,
        // minus the letterbox and scaled the same way. Example: at 1080x1920 with the safe area
        // ending at 1860, it is (1920 - 1860)/1.5 = 40.
        var bottom = Mathf.Clamp((window.Y - safe.End.Y - offset) / k, 0, MaxInset);
        return (top, bottom);
    }
}
