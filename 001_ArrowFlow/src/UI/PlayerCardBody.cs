/*
 * Lays out and draws the whole body of a player card as one Godot control. Set turns a profile
 * into display strings. Relayout turns those strings and the sheet's flags into cached rects and
 * font sizes, and _Draw paints only from that cache, so Relayout must run after Set before new
 * text reaches the tiles. The optional rows (action buttons, reminder, hint, head-to-head) stack
 * upward from the bottom edge, and the fixed block from the avatar down to the played line fits
 * into the space left above them. Four of the five tiles can flip between a current face and an
 * all-time face; _Process steps those flips and moves the streak flame child along with them.
 */
using System;
using System.Globalization;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Everything inside a player card, drawn as one control.
/// </summary>
internal sealed partial class PlayerCardBody : Control
{
    // ------------------------------------------------------------------ geometry

    internal const float AvatarSize = 120f;

    /// <summary>
    /// The avatar's full side. Relayout may shrink it when space is short, but never below 157.5.
    /// </summary>
    internal const float AvatarBox = 180f;

    /// <summary>
    /// The smallest size the name steps down to; a name still too wide at this size is ellipsized.
    /// </summary>
    internal const int NameMinSize = 30;

    /// Tile labels, front and back.
    static readonly string[] TileLabels = { "Level", "This week", "Day streak", "Coins this week", "Spent this week" };

    /// <summary>
    /// Index-aligned with TileLabels. Entry 0 matches the front because the level tile never turns.
    /// </summary>
    static readonly string[] BackLabels = { "Level", "Best ever", "Best streak", "Lifetime coins", "Lifetime spent" };

    /// <summary>
    /// Left and Width bound the content column from x 40 to 680, and every row is placed or centred
    /// inside it.
    /// </summary>
    const float Left = 40f;

    const float Width = 640f;

    const float TopBandY = 36f;

    /// <summary>
    /// The menu and web buttons sit at y 36 and are 64 tall, so the top band ends at 100
    /// (TopBandEnd).
    /// </summary>
    const float TopButton = 64f;

    const float TopBandEnd = 100f;

    /// <summary>
    /// The block's top when there is room to centre it. When space is short the block may rise as
    /// high as TopBandEnd instead.
    /// </summary>
    const float BlockTopMin = 116f;

    const float BlockGaps = 40f;

    const float ButtonGap = 16f;

    const float H2hHeight = 48f;

    const float HintHeight = 40f;

    const float RemindHeight = 56f;

    const float NameLine = 56f;

    const float ChipHeight = 36f;

    const float ChipGap = 10f;

    const float TileHeight = 88f;

    const float TileGap = 12f;

    const float LabelLine = 40f;

    const float GearHeight = 108f;

    const float PlayedLine = 48f;

    /// The game's flag: wider than tall, drawn at the name block's metrics.
    const float FlagH = 30f;

    const float FlagW = 40f;

    /// <summary>
    /// When a flag texture exists, Relayout takes FlagW plus this gap off the width the name may
    /// use.
    /// </summary>
    const float FlagGap = 14f;

    /// An icon's slot at a tile's left edge.
    const float IconSlot = 40f;

    /// <summary>
    /// Tile values step down by two from UiType.Title to this size, then are ellipsized.
    /// </summary>
    const int ValueMinSize = 24;

    // ------------------------------------------------------------------ state

    readonly PlayerCardSheet _sheet;

    /// <summary>
    /// A child control that Relayout moves onto AvatarRect; _Draw does not paint it.
    /// </summary>
    internal PlayerCardAvatar Avatar { get; }

    /// <summary>
    /// Also a child control, so PlaceFlame has to move and squeeze it by hand during a flip.
    /// </summary>
    internal StreakFlame Flame { get; }

    /// Everything the card is bound to.
    internal string PlayerName = "";

    internal string Country;

    internal string LevelText = "—";

    internal string TierText = "—";

    internal Color TierInk;

    internal string RankText = "—";

    internal string StreakText = "—";

    internal string CoinsWeekText = "—";

    internal string CoinsLifetimeText = "—";

    internal string SpentWeekText = "—";

    internal string SpentLifetimeText = "—";

    internal string BestStreakText = "—";

    /// <summary>
    /// Null when the profile has no best tier. The tier tile's back face then repeats its front.
    /// </summary>
    internal string BestFinishText;

    internal Color BestInk;

    /// <summary>
    /// Null means no founder chip. A non-null value also makes Relayout reserve the chip row.
    /// </summary>
    internal string FounderText;

    internal bool FriendsChip;

    internal int FrameId;

    internal string FrameName = "—";

    internal string SkinName = "—";

    /// <summary>
    /// Kept so DrawGear can resolve the skin again at draw time for its stroke colour.
    /// </summary>
    internal string SkinId = "default";

    internal string TrailName = "—";

    internal bool TrailOn;

    /// <summary>
    /// Null until a card is bound; the bottom line then falls back to Status.
    /// </summary>
    internal string PlayedText;

    internal string Status;

    internal long H2hWins;

    internal long H2hLosses;

    internal Rect2 MenuRect;

    internal Rect2 WebRect;

    internal Rect2 AvatarRect;

    internal float NameBaseline;

    internal int NameSize = UiType.Headline;

    internal float NameMaxWidth;

    internal string NameShown = "";

    /// <summary>
    /// The top of the chip row. Relayout reserves the row's height only when a chip will be drawn.
    /// </summary>
    internal float ChipsTop;

    /// Level, tier and rank, streak, coins this week and spent this week: each tile's face.
    internal readonly Rect2[] TileRects = new Rect2[5];

    /// <summary>
    /// These hold fitted text, which may be ellipsized. Relayout rebuilds them from the bound
    /// strings on every pass, so shortening never compounds.
    /// </summary>
    internal readonly string[] TileValues = new string[5];

    internal readonly int[] TileSizes = new int[5];

    /// Each tile's other face.
    internal readonly string[] BackValues = new string[5];

    internal readonly int[] BackSizes = new int[5];

    /// <summary>
    /// Index 0, the level tile, is never turned.
    /// </summary>
    internal readonly TileFlip[] Flips = new TileFlip[5];

    /// <summary>
    /// The flame's centre x for each face, computed in Relayout because the two faces' values
    /// differ in width.
    /// </summary>
    float _flameFrontX;

    float _flameBackX;

    float _flameY;

    /// <summary>
    /// In order: frame, skin, trail.
    /// </summary>
    internal readonly Rect2[] GearRects = new Rect2[3];

    internal float EquipLabelBaseline;

    internal Rect2 PlayedRect;

    /// <summary>
    /// A zero-width rect means the row is hidden. Relayout clears these optional rects on each
    /// pass, and _Draw skips any rect of zero width.
    /// </summary>
    internal Rect2 H2hRect;

    internal Rect2 HintRect;

    internal string HintShown = "";

    internal Rect2 RemindRect;

    internal Rect2 DuelRect;

    internal Rect2 RightRect;

    /// <summary>
    /// One style box is reused for every fill, so Box sets the colour and radius before each draw.
    /// </summary>
    readonly StyleBoxFlat _box = new();

    /// <summary>
    /// A transparent fill leaves only the outline. The web button, flag and chips share this box;
    /// each sets the colour and radius it needs, and DrawName alone narrows the border to 1 and
    /// then restores 2.
    /// </summary>
    readonly StyleBoxFlat _border = new() { BgColor = new Color(0f, 0f, 0f, 0f) };

    public PlayerCardBody(PlayerCardSheet sheet)
    {
        _sheet = sheet;
        // Ignore lets mouse events pass through the body to whatever lies under it.
        MouseFilter = MouseFilterEnum.Ignore;

        Avatar = new PlayerCardAvatar { Name = "Avatar" };
        AddChild(Avatar);
        // The 50 px flame at scale 0.72 covers 36 px; PlaceFlame rewrites the scale on every call.
        Flame = new StreakFlame { Name = "StreakFlame", Size = Vector2.One * 50f, Scale = Vector2.One * 0.72f };
        AddChild(Flame);
        _border.SetBorderWidthAll(2);
        _border.SetCornerRadiusAll(4);

        // Until a profile is bound every face is the fallback.
        for (int i = 0; i < TileValues.Length; i++)
            TileValues[i] = BackValues[i] = "—";

        // No flip is running yet; FlipTile switches processing on when one starts.
        SetProcess(false);
    }

    /// <summary>
    /// Colours such as Muted are read at draw time, so a palette change only needs a redraw.
    /// _ExitTree removes the handler, so a card outside the tree is not called.
    /// </summary>
    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;

    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    // ------------------------------------------------------------------ binding

    internal static Color Muted => RouteStyle.TextDark.Lerp(RouteStyle.PanelCream, 0.3f);

    /// <summary>
    /// Invariant culture groups with commas whatever the device locale: 1234567 gives "1,234,567".
    /// </summary>
    internal static string Thousands(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// The largest size, stepping down by two, at which the text fits the width; below the
    /// minimum size the text is ellipsized instead.
    internal static (int Size, string Shown) Fit(Font font, string text, int max, int min, float width)
    {
        // With max 40 and min 24 it tries 40, 38 and so on down to 24, returning the first size
        // that fits. Empty text measures zero and returns at max.
        for (int size = max; size >= min; size -= 2)
            if (font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X <= width)
                return (size, text);
        // Nothing fitted, so the minimum size is returned with the text shortened to the width.
        return (min, UiType.Ellipsize(font, text, min, width));
    }

    internal static string PlayedLineText(long playtimeS, long joinedAt)
    {
        // Under an hour, whole minutes are shown, truncated: 3599 s gives "Played 59 min". Hours
        // are also truncated and comma-grouped: 7200 s gives "Played 2 h".
        string play = playtimeS < 3600 ? $"Played {playtimeS / 60} min" : $"Played {Thousands(playtimeS / 3600)} h";
        // A join time of zero or less is treated as absent, and only the playtime is shown.
        if (joinedAt <= 0L)
            return play;
        // joinedAt is in Unix seconds, shown as an abbreviated month name and year in the
        // invariant culture.
        return play + " · since " + DateTimeOffset.FromUnixTimeSeconds(joinedAt).ToString("MMM yyyy", CultureInfo.InvariantCulture);
    }

    internal void Set(string name, string country, PlayerCard card,
        LeagueTier? tier, long rank, string status)
    {
        // Only stores strings and state; nothing is measured or placed until Relayout runs.
        PlayerName = name;
        Country = country;
        // A missing card or a level of zero or below shows the dash.
        LevelText = card != null && card.Level > 0 ? Thousands(card.Level) : "—";
        // The dash is also used when the tier's display name comes back null.
        TierText = (tier is { } t ? LeagueTierInfo.DisplayName(t) : null) ?? "—";
        TierInk = tier is { } t2 ? LeagueTierInfo.AccentColor(t2) : RouteStyle.TextDark;
        RankText = rank > 0 ? $"#{rank}" : "—";
        StreakText = card != null ? Thousands(card.Streak) : "—";
        // With a null card the lifted comparison null > 0 is false, so the flame shows as
        // inactive.
        Flame.StreakActive = card?.Streak > 0;
        CoinsWeekText = card != null ? Thousands(card.CoinsWeek) : "—";
        CoinsLifetimeText = card != null ? Thousands(card.CoinsLifetime) : "—";
        SpentWeekText = card != null ? Thousands(card.CoinsSpentWeek) : "—";
        SpentLifetimeText = card != null ? Thousands(card.CoinsSpentLifetime) : "—";
        // The shown best is never below the current streak: best 4 with current 6 gives "6".
        BestStreakText = card != null ? Thousands(Math.Max(card.BestStreak, card.Streak)) : "—";
        LeagueTier? best = string.IsNullOrEmpty(card?.BestTier) ? null : LiveLeague.ParseTier(card.BestTier);
        // A best rank of 0 or below drops the "#n" suffix and shows the tier name alone.
        BestFinishText = best is { } tt ? LeagueTierInfo.DisplayName(tt) + (card.BestRank > 0 ? $" #{card.BestRank}" : "") : null;
        BestInk = best is { } tt2 ? LeagueTierInfo.AccentColor(tt2) : TierInk;
        // A founder whose number is 0 or below gets the plain "FOUNDER" chip.
        FounderText = card?.Founder == true ? card.FounderNo > 0 ? $"FOUNDER #{card.FounderNo}" : "FOUNDER" : null;
        // With a null card, the gear, played-line and head-to-head fields keep whatever they held
        // before.
        if (card != null)
        {
            FrameId = AvatarFrames.FromKey(card.EquippedFrame);
            FrameName = AvatarFrames.Name(FrameId);
            var skin = ArrowSkin.Resolve(card.EquippedSkin);
            SkinId = skin.Id;
            SkinName = skin.Name;
            var trail = ArrowEffect.Resolve(card.EquippedTrail);
            TrailName = trail.Name;
            // A trail whose id is "none" makes DrawGear paint the sparkles muted.
            TrailOn = trail.Id != "none";
            PlayedText = PlayedLineText(card.PlaytimeS, card.JoinedAt);
            H2hWins = card.H2hWins;
            H2hLosses = card.H2hLosses;
        }
        Status = status;
    }

    /// Every rect and every responsive size, with the vertical budget decided before any rect
    /// is placed.
    internal void Relayout()
    {
        float bottom = Size.Y;
        // Recomputed on each pass, because the sheet's right action can change between layouts.
        FriendsChip = _sheet.RightAction == PlayerCardAction.Friends;
        MenuRect = new Rect2(Left, TopBandY, TopButton, TopButton);
        // The button is made wide enough for the label plus the padding and the outward arrow
        // drawn in DrawTopBand.
        float webWidth = 56f
            + UiType.SemiBold.GetStringSize("View online", HorizontalAlignment.Left, -1f, UiType.Body).X + ChipGap + 18f;
        WebRect = new Rect2(Left + Width - webWidth, TopBandY, webWidth, TopButton);

        // The lowest y the stack may use, 36 above the bottom edge. Each optional row below moves
        // it up.
        float blockBottom = bottom - TopBandY;
        // Cleared on every pass so that a row switched off since the last layout disappears.
        H2hRect = HintRect = RemindRect = RightRect = DuelRect = default;

        // Upward from the bottom edge.
        if (_sheet.RightAction != PlayerCardAction.None || _sheet.ShowsEdit)
        {
            blockBottom -= 88f;
            if (_sheet.ShowsDuel)
            {
                // half = round((640 - 16) / 2) = 312, so Duel spans x 40 to 352 and the right
                // button spans 368 to 680.
                float half = Mathf.Round((Width - ButtonGap) * 0.5f);
                DuelRect = new Rect2(Left, blockBottom, half, 88f);
                RightRect = new Rect2(Left + half + ButtonGap, blockBottom, half, 88f);
            }
            else
                RightRect = new Rect2(Left, blockBottom, Width, 88f);
            blockBottom -= ButtonGap;
        }

        if (_sheet.ShowsRemind)
        {
            string label = _sheet.BumpSent ? "Reminder sent" : "Remind them";
            // 64 of horizontal padding around the label; the button is centred in the column.
            float remindWidth = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1f, UiType.Body).X + 64f;
            blockBottom -= 56f;
            RemindRect = new Rect2(Left + (Width - remindWidth) / 2f, blockBottom, remindWidth, 56f);
        }

        if (_sheet.ShowsHint)
        {
            blockBottom -= 40f;
            HintRect = new Rect2(Left, blockBottom, Width, 40f);
            // The hint for another player embeds their name, which HintFor fits to the width.
            HintShown = _sheet.IsSelf ? "This is how others see you" : HintFor(PlayerName);
        }

        if (_sheet.ShowsH2h)
        {
            blockBottom -= 48f;
            H2hRect = new Rect2(Left, blockBottom, Width, 48f);
            // An extra 4 separates the head-to-head row from the block above it.
            blockBottom -= 4f;
        }

        bool chips = FounderText != null || FriendsChip;
        // 236 is the 180 avatar plus the 56 name line. 46 is the chip row (36 + 10). 176 + 12 is
        // the two tile rows. Then come the 40 EQUIPPED label, 108 of gear, 8, and the 48 played
        // line. The total is 660 without chips and 706 with them.
        float cellSum = 236f + (chips ? 46f : 0f) + ButtonGap + 176f + TileGap + ButtonGap
            + 40f + GearHeight + 8f + 48f;

        // Centred in the room below the top band when it fits; otherwise the gaps shed up to
        // 20 first, then the avatar shrinks, and the block hangs from its lowest part.
        float room = blockBottom - TileGap - BlockTopMin;
        float gapScale = 1f;
        float avatar = AvatarBox;
        float top;
        if (room >= cellSum)
            top = BlockTopMin + (room - cellSum) / 2f;
        else
        {
            // Measured against TopBandEnd rather than BlockTopMin, so the block first climbs into
            // that 16 px margin before anything shrinks.
            float over = cellSum - (blockBottom - TileGap - TopBandEnd);
            if (over > 0f)
            {
                float shed = Mathf.Min(over, 20f);
                // The scaled gaps total 40 (two 16 gaps and the 8 after the gear), so gapScale = 1
                // - shed/40 removes exactly shed. Shed is capped at 20, so gapScale never drops
                // below 0.5.
                gapScale = 1f - shed / 40f;
                // The avatar absorbs what the gaps cannot, at most 22.5. Example: Size.Y 928 with
                // an action row and chips gives blockBottom 788 and over 30; shed is 20, gapScale
                // 0.5, the avatar 170, cellSum 676, and top = max(100, 776 - 676) = 100.
                avatar = Mathf.Max(157.5f, AvatarBox - (over - shed));
                cellSum -= shed + (AvatarBox - avatar);
            }
            // If the block still does not fit, it is pinned at 100 and runs past the bottom
            // instead.
            top = Mathf.Max(TopBandEnd, blockBottom - TileGap - cellSum);
        }
        AvatarRect = new Rect2(Left + (Width - avatar) / 2f, top, avatar, avatar);
        Avatar.Position = AvatarRect.Position;
        Avatar.Size = AvatarRect.Size;
        top += avatar;

        // The baseline sits 42 into the 56 px name line.
        NameBaseline = top + 42f;
        // Reserves the same flag room that DrawName later leaves beside the name.
        NameMaxWidth = Width - (ArenaRoundResultPanel.FlagTexture(Country) != null ? FlagW + FlagGap : 0f);
        (int size, string shown) = Fit(UiType.Bold, PlayerName, UiType.Headline, NameMinSize, NameMaxWidth);
        NameSize = size;
        NameShown = shown;
        top += NameLine;
        ChipsTop = top;
        if (chips)
            top += ChipHeight + ChipGap;
        // This gap and the one after the tiles shrink together with the 8 below the gear.
        top += ButtonGap * gapScale;

        // Three tiles of 205.333 with two 12 gaps fill 640; two wide tiles of 314 with one gap
        // also fill 640.
        const float tileWidth = 205.33333f;
        const float wideWidth = 314f;
        for (int i = 0; i < 3; i++)
            TileRects[i] = new Rect2(Left + i * (tileWidth + TileGap), top, tileWidth, TileHeight);
        // The first row's step of 100 equals TileHeight 88 plus TileGap 12.
        top += TopBandEnd;
        for (int i = 0; i < 2; i++)
            TileRects[3 + i] = new Rect2(Left + i * (wideWidth + TileGap), top, wideWidth, TileHeight);
        top += TileHeight + ButtonGap * gapScale;

        TileValues[0] = LevelText;
        // The rank follows the tier after a space; without a rank the tier text stands alone.
        TileValues[1] = RankText == "—" ? TierText : TierText + " " + RankText;
        TileValues[2] = StreakText;
        TileValues[3] = CoinsWeekText;
        TileValues[4] = SpentWeekText;
        BackValues[0] = LevelText;
        BackValues[1] = BestFinishText ?? TileValues[1];
        BackValues[2] = BestStreakText;
        BackValues[3] = CoinsLifetimeText;
        BackValues[4] = SpentLifetimeText;
        // Value widths available: 181.33 on the level and tier tiles, 141.33 on the streak tile,
        // and 250 on each coin tile.
        for (int i = 0; i < TileValues.Length; i++)
        {
            // The coin and flame draw at the same x as the value, so the value's slot narrows
            // by them: a comma-grouped coin count is the widest thing a tile can carry, and
            // measured into the full tile it overran the coin drawn at the left edge.
            float available = TileRects[i].Size.X - 24f - (HasIcon(i) ? IconSlot : 0f);
            (TileSizes[i], TileValues[i]) = Fit(UiType.Bold, TileValues[i], UiType.Title, ValueMinSize, available);
            (BackSizes[i], BackValues[i]) = Fit(UiType.Bold, BackValues[i], UiType.Title, ValueMinSize, available);
        }

        Rect2 streakTile = TileRects[2];
        _flameFrontX = FlameX(streakTile, TileValues[2], TileSizes[2]);
        _flameBackX = FlameX(streakTile, BackValues[2], BackSizes[2]);
        // The flame centre sits 34 below the tile top, the same height at which DrawTile draws the
        // coins.
        _flameY = streakTile.Position.Y + IconSlot / 2f + 14f;
        PlaceFlame();

        EquipLabelBaseline = top + 28f;
        top += 40f;
        for (int i = 0; i < 3; i++)
            GearRects[i] = new Rect2(Left + i * (tileWidth + TileGap), top, tileWidth, GearHeight);
        top += GearHeight + 8f * gapScale;

        // The same choice as in _Draw: played text first, then Status, otherwise nothing.
        string line = PlayedText ?? Status ?? "";
        float lineWidth = UiType.Medium.GetStringSize(line, HorizontalAlignment.Left, -1f, UiType.Body).X + 40f;
        // The text width plus 40, centred in the column.
        PlayedRect = new Rect2(Left + (Width - lineWidth) / 2f, top, lineWidth, 48f);
    }

    /// The streak tile carries the flame, the two coin tiles a coin.
    static bool HasIcon(int tile) => tile >= 2;

    /// Where the flame's centre sits when the icon and the value are centred together.
    static float FlameX(Rect2 tile, string value, int size) =>
        tile.GetCenter().X
        - (IconSlot + UiType.Bold.GetStringSize(value, HorizontalAlignment.Left, -1f, size).X) / 2f
        + IconSlot / 2f - 4f;

    /// The flame is a child control, so it follows the streak tile's flip by hand.
    void PlaceFlame()
    {
        // This is the streak tile's flip, which PlaceFlame mirrors.
        TileFlip flip = Flips[2];
        float centre = TileRects[2].GetCenter().X;
        float squeeze = flip.ScaleX;
        // Mirrors DrawTile's squeeze about the tile's centre line: with ScaleX 0.5, centre 577 and
        // flame x 543, the flame moves to 560.
        var at = new Vector2(centre + ((flip.ShowsBack ? _flameBackX : _flameFrontX) - centre) * squeeze, _flameY);
        // Only x is squeezed, so the flame narrows with the tile while keeping its height.
        Flame.Scale = new Vector2(0.72f * squeeze, 0.72f);
        // Position is the top-left corner, so subtracting half the scaled size centres the flame
        // on "at".
        Flame.Position = at - Flame.Size * Flame.Scale / 2f;
    }

    /// The level tile reads the same on both faces, so it never turns.
    internal void FlipTile(int i)
    {
        // Index 0 and out-of-range indices do nothing.
        if (i < 1 || i >= Flips.Length)
            return;
        Flips[i].Turn(MotionSettings.ReducedMotion);
        PlaceFlame();
        QueueRedraw();
        // Stays on while any other tile is still turning. A turn that has already stopped does not
        // switch processing off here.
        SetProcess(Flips[i].Moving || IsProcessing());
    }

    /// <summary>
    /// Picks the text of the face currently showing; the drawn text itself comes from DrawTile.
    /// </summary>
    internal string ShownValue(int i) => Flips[i].ShowsBack ? BackValues[i] : TileValues[i];

    internal string ShownLabel(int i) => Flips[i].ShowsBack ? BackLabels[i] : TileLabels[i];

    public override void _Process(double delta)
    {
        bool moving = false;
        // Starts at 1 because tile 0 never turns. |= runs every Step even once one reports motion,
        // so all moving tiles advance.
        for (int i = 1; i < Flips.Length; i++)
            moving |= Flips[i].Step((float)delta);
        PlaceFlame();
        QueueRedraw();
        // Once no tile reports motion, processing stops until FlipTile starts another turn.
        if (!moving)
            SetProcess(false);
    }

    static string HintFor(string name)
    {
        // Measures the hint's wording around an empty name; the name gets the rest of Width, and
        // at least 60.
        float frame = UiType.Medium.GetStringSize(PlayerCardSheet.AddBackHint(""), HorizontalAlignment.Left, -1f, UiType.Body).X;
        return PlayerCardSheet.AddBackHint(UiType.Ellipsize(UiType.Medium, name, UiType.Body, Mathf.Max(60f, Width - frame)));
    }

    // ------------------------------------------------------------------ drawing

    public override void _Draw()
    {
        // Read once and passed to the duel and right buttons, which draw dimmed until it is true.
        bool ready = _sheet.ButtonsReady;
        DrawTopBand();
        DrawName();
        DrawChips();
        for (int i = 0; i < TileRects.Length; i++)
            DrawTile(i);
        DrawString(UiType.Bold, new Vector2(Left + 4f, EquipLabelBaseline), "EQUIPPED", HorizontalAlignment.Left, -1f, UiType.Caption, Muted);
        DrawGear(GearRects[0], FrameName, 0);
        DrawGear(GearRects[1], SkinName, 1);
        DrawGear(GearRects[2], TrailName, 2);

        // Recentred here from the measured width rather than taken from PlayedRect's padded width.
        string line = PlayedText ?? Status ?? "";
        if (line.Length > 0)
        {
            float width = UiType.Medium.GetStringSize(line, HorizontalAlignment.Left, -1f, UiType.Body).X;
            float x = PlayedRect.GetCenter().X - width / 2f;
            float baseline = PlayedRect.Position.Y + 30f;
            DrawString(UiType.Medium, new Vector2(x, baseline), line, HorizontalAlignment.Left, -1f, UiType.Body, Muted);
            // Only the played line is underlined with dashes; a status line is not.
            if (PlayedText != null)
                DrawDashedLine(new Vector2(x, baseline + 7f), new Vector2(x + width, baseline + 7f), new Color(Muted, 0.6f), 2f, 5f, true, false);
        }

        if (H2hRect.Size.X > 0f)
            DrawH2h();

        if (HintRect.Size.X > 0f)
            DrawCentered(UiType.Medium, UiType.Body, HintShown, HintRect.GetCenter().X, HintRect.Position.Y + 28f, Muted);

        if (RemindRect.Size.X > 0f)
        {
            bool sent = _sheet.BumpSent;
            // Same labels as in Relayout, so the text fits the rect measured there.
            DrawCentered(UiType.SemiBold, UiType.Body, sent ? "Reminder sent" : "Remind them",
                RemindRect.GetCenter().X, RemindRect.Position.Y + 36f, sent ? Muted : RouteStyle.AccentOrange);
        }

        if (DuelRect.Size.X > 0f)
        {
            Box(DuelRect, RouteStyle.PanelInset, 24);
            Color ink = ready ? RouteStyle.TextDark : new Color(RouteStyle.TextDark, 0.5f);
            float labelWidth = UiType.SemiBold.GetStringSize("Duel", HorizontalAlignment.Left, -1f, UiType.Title).X;
            // The swords icon's 44 px slot and the label are centred together.
            float x = DuelRect.GetCenter().X - (labelWidth + 44f) / 2f;
            Icons.Draw(this, "swords", new Vector2(x + 16f, DuelRect.GetCenter().Y), 32f, ink);
            DrawString(UiType.SemiBold, new Vector2(x + 44f, DuelRect.GetCenter().Y + UiType.Title / 3f), "Duel",
                HorizontalAlignment.Left, -1f, UiType.Title, ink);
        }

        if (RightRect.Size.X > 0f)
            DrawRight(ready);
    }

    void DrawTopBand()
    {
        // A round button holding three dots 11 apart.
        if (_sheet.ShowsMenu)
        {
            DrawCircle(MenuRect.GetCenter(), 32f, RouteStyle.PanelInset, true, -1f, true);
            for (int dot = -1; dot <= 1; dot++)
                DrawCircle(MenuRect.GetCenter() + new Vector2(dot * 11f, 0f), 3.5f, RouteStyle.TextDark, true, -1f, true);
        }
        // With no name bound the web button is not drawn, though Relayout still places WebRect.
        if (PlayerName.Length == 0)
            return;

        Box(WebRect, RouteStyle.PanelInset, 32);
        // The shared border's colour and radius are set here because other helpers change them.
        _border.BorderColor = new Color(RouteStyle.TitleWarm, 0.35f);
        _border.SetCornerRadiusAll(32);
        DrawStyleBox(_border, WebRect);
        float x = WebRect.Position.X + 28f;
        float centreY = WebRect.GetCenter().Y;
        DrawString(UiType.SemiBold, new Vector2(x, centreY + 7f), "View online", HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);

        // The outward arrow at the button's right end.
        var tail = new Vector2(WebRect.End.X - 28f - 16f, centreY + 8f);
        // The tail is at the lower left and the tip at the upper right; two 10 px strokes running
        // left and down from the tip form the head.
        var tip = new Vector2(WebRect.End.X - 28f, centreY - 8f);
        DrawLine(tail, tip, RouteStyle.TextDark, 2.5f, true);
        DrawLine(tip, tip + new Vector2(-10f, 0f), RouteStyle.TextDark, 2.5f, true);
        DrawLine(tip, tip + new Vector2(0f, 10f), RouteStyle.TextDark, 2.5f, true);
    }

    void DrawName()
    {
        Texture2D flag = ArenaRoundResultPanel.FlagTexture(Country);
        float width = UiType.Bold.GetStringSize(NameShown, HorizontalAlignment.Left, -1f, NameSize).X;
        float flagRoom = flag != null ? FlagW + FlagGap : 0f;
        // The name and the flag are centred together as one group.
        float x = Left + (Width - width - flagRoom) / 2f;
        DrawString(UiType.Bold, new Vector2(x, NameBaseline), NameShown, HorizontalAlignment.Left, -1f, NameSize, RouteStyle.TextDark);
        if (flag == null)
            return;

        // The flag is centred vertically on a point 0.36 of the font size above the baseline.
        var rect = new Rect2(x + width + FlagGap, NameBaseline - NameSize * 0.36f - FlagH / 2f, FlagW, FlagH);
        DrawTextureRect(flag, rect, false);
        _border.BorderColor = new Color(Muted, 0.35f);
        _border.SetCornerRadiusAll(4);
        // A thinner outline for the flag; the default width of 2 is restored right after.
        _border.SetBorderWidthAll(1);
        DrawStyleBox(_border, rect);
        _border.SetBorderWidthAll(2);
    }

    void DrawChips()
    {
        // 58 is 16 of left padding, the 18 px icon, an 8 gap and 16 of right padding around the
        // caption.
        float founderWidth = FounderText != null
            ? 58f + UiType.Bold.GetStringSize(FounderText, HorizontalAlignment.Left, -1f, UiType.Caption).X
            : 0f;
        float friendsWidth = FriendsChip
            ? 58f + UiType.Bold.GetStringSize("FRIENDS", HorizontalAlignment.Left, -1f, UiType.Caption).X
            : 0f;
        // TileGap separates the chips only when both are shown.
        float total = founderWidth + friendsWidth + (founderWidth > 0f && friendsWidth > 0f ? TileGap : 0f);
        if (total <= 0f)
            return;

        float x = Left + (Width - total) / 2f;
        if (FounderText != null)
        {
            DrawChip(new Rect2(x, ChipsTop, founderWidth, ChipHeight), RouteStyle.LeagueGold, FounderText, true);
            x += founderWidth + TileGap;
        }
        if (FriendsChip)
            DrawChip(new Rect2(x, ChipsTop, friendsWidth, ChipHeight), LeagueRow.OnlineDot, "FRIENDS", false);
    }

    void DrawChip(Rect2 rect, Color ink, string text, bool founder)
    {
        // The fill is the chip's ink at 12% and the outline the same ink at 45%.
        Box(rect, new Color(ink, 0.12f), 18);
        _border.BorderColor = new Color(ink, 0.45f);
        _border.SetCornerRadiusAll(18);
        DrawStyleBox(_border, rect);
        var icon = new Vector2(rect.Position.X + 16f + 9f, rect.GetCenter().Y);
        if (founder)
            Icons.Draw(this, "star", icon, 18f, ink);
        else
            DrawCheck(this, icon + new Vector2(-8f, 0f), 16f, ink, 2.5f);
        DrawString(UiType.Bold, new Vector2(rect.Position.X + 16f + 18f + 8f, rect.GetCenter().Y + 6f), text,
            HorizontalAlignment.Left, -1f, UiType.Caption, ink);
    }

    void DrawTile(int i)
    {
        Rect2 rect = TileRects[i];
        TileFlip flip = Flips[i];
        bool back = flip.ShowsBack;
        float centreX = rect.GetCenter().X;

        // Mid-turn the tile is squeezed about its own centre line.
        if (flip.Moving)
            DrawSetTransformMatrix(new Transform2D(new Vector2(flip.ScaleX, 0f), Vector2.Down, new Vector2(centreX * (1f - flip.ScaleX), 0f)));

        // Under the transform, x becomes ScaleX*x + centreX*(1 - ScaleX). With centre 100 and
        // ScaleX 0.5, x 60 lands at 80 and the centre stays at 100.
        Box(rect, RouteStyle.PanelInset, 20);
        // Only the tier tile is tinted: current tier ink on the front and best-tier ink on the
        // back.
        Color ink = i == 1 ? (back ? BestInk : TierInk) : RouteStyle.TextDark;
        string value = back ? BackValues[i] : TileValues[i];
        int size = back ? BackSizes[i] : TileSizes[i];
        float icon = HasIcon(i) ? IconSlot : 0f;
        float width = UiType.Bold.GetStringSize(value, HorizontalAlignment.Left, -1f, size).X;
        // The icon slot and the value are centred together, matching FlameX.
        float x = centreX - (icon + width) / 2f;
        float baseline = rect.Position.Y + 46f;
        // Only the coin tiles draw their icon here; the streak flame is a separate child control.
        if (i >= 3)
            CoinIcon.DrawCoin(this, new Vector2(x + IconSlot / 2f - 4f, rect.Position.Y + 34f), 30f, 0d, 1f);
        DrawString(UiType.Bold, new Vector2(x + icon, baseline), value, HorizontalAlignment.Left, -1f, size, ink);
        DrawCentered(UiType.Medium, UiType.Caption, back ? BackLabels[i] : TileLabels[i], centreX, rect.Position.Y + 74f, Muted);

        if (flip.Moving)
            DrawSetTransformMatrix(Transform2D.Identity);
    }

    void DrawGear(Rect2 rect, string name, int kind)
    {
        Box(rect, RouteStyle.PanelInset, 20);
        var centre = new Vector2(rect.GetCenter().X, rect.Position.Y + 40f);
        switch (kind)
        {
            case 0:
                var frameRect = new Rect2(centre - Vector2.One * 18f, Vector2.One * 36f);
                // The frame is drawn over a disc coloured for the player's name.
                DrawCircle(centre, 18f, LeagueRow.AvatarColorFor(PlayerName), true, -1f, true);
                AvatarArt.DrawFrame(this, FrameId, frameRect, 1f);
                break;
            case 1:
                ArrowSkin skin = ArrowSkin.Resolve(SkinId);
                // A skin with no fixed stroke falls back to the palette's stroke colour.
                Icons.Draw(this, "circle-open-arrow-up", centre, 40f, skin.FixedStroke ?? RouteStyle.Stroke);
                break;
            default:
                Icons.Draw(this, "sparkles", centre, 38f, TrailOn ? RouteStyle.AccentOrange : Muted);
                break;
        }
        // Ellipsized on every draw to the gear width less 16; the result is not cached.
        string shown = UiType.Ellipsize(UiType.Medium, name, UiType.Caption, rect.Size.X - 16f);
        DrawCentered(UiType.Medium, UiType.Caption, shown, rect.GetCenter().X, rect.Position.Y + 88f, Muted);
    }

    void DrawH2h()
    {
        Rect2 rect = H2hRect;
        float baseline = rect.Position.Y + 30f;
        string you = $"You {H2hWins}";
        string them = $"{H2hLosses} Them";
        float youWidth = UiType.SemiBold.GetStringSize(you, HorizontalAlignment.Left, -1f, UiType.Body).X;
        float themWidth = UiType.SemiBold.GetStringSize(them, HorizontalAlignment.Left, -1f, UiType.Body).X;
        DrawString(UiType.SemiBold, new Vector2(rect.Position.X, baseline), you, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);
        DrawString(UiType.SemiBold, new Vector2(rect.End.X - themWidth, baseline), them, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);

        // The bar between the two scores, filled by the share of wins.
        float barLeft = rect.Position.X + youWidth + 16f;
        float barRight = rect.End.X - themWidth - 16f;
        // Clamped at zero so long score texts cannot give the bar a negative width.
        var bar = new Rect2(barLeft, baseline - 12f, Mathf.Max(0f, barRight - barLeft), 8f);
        Box(bar, new Color(RouteStyle.AccentPurple, 0.3f), 4);
        // With 0-0 the divisor is 1 and nothing fills; 3 wins and 1 loss fill 0.75 of the bar.
        float share = H2hWins / Mathf.Max(1f, (float)(H2hWins + H2hLosses));
        if (share > 0f)
            Box(new Rect2(bar.Position, new Vector2(bar.Size.X * share, bar.Size.Y)), RouteStyle.AccentPurple, 4);
    }

    void DrawRight(bool ready)
    {
        float centreX = RightRect.GetCenter().X;
        float centreY = RightRect.GetCenter().Y;
        // Edit takes precedence over any right action.
        if (_sheet.ShowsEdit)
        {
            Box(RightRect, RouteStyle.PanelInset, 24);
            DrawCentered(UiType.SemiBold, UiType.Heading, "Edit profile", centreX, centreY + UiType.Heading / 3f, RouteStyle.TextDark);
            return;
        }

        PlayerCardAction action = _sheet.RightAction;
        string label = PlayerCardSheet.LabelFor(action);
        bool live = action is PlayerCardAction.Add or PlayerCardAction.AddBack;
        // Only Add and AddBack are shown as the filled orange button, and only once the buttons
        // are ready.
        if (live & ready)
        {
            Box(RightRect, RouteStyle.AccentOrange, 24);
            DrawCentered(UiType.SemiBold, UiType.Title, label, centreX, centreY + UiType.Title / 3f, RouteStyle.PanelCream);
            return;
        }

        Box(RightRect, RouteStyle.PanelInset, 24);
        // Add and AddBack that are not yet ready are dimmed at Title size; other actions read
        // muted at Heading size.
        Color ink = live ? new Color(RouteStyle.TextDark, 0.5f) : Muted;
        int size = live ? UiType.Title : UiType.Heading;
        if (!label.StartsWith("✓ ", StringComparison.Ordinal))
        {
            DrawCentered(UiType.SemiBold, size, label, centreX, centreY + size / 3f, ink);
            return;
        }

        // A done state: the tick is drawn, not typed.
        string text = label.Substring(2);
        float width = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
        // 34 is the 22 px tick plus the 12 gap before the text.
        float x = centreX - (34f + width) / 2f;
        DrawCheck(this, new Vector2(x, centreY), 22f, ink, 3f);
        DrawString(UiType.SemiBold, new Vector2(x + 22f + TileGap, centreY + size / 3f), text, HorizontalAlignment.Left, -1f, size, ink);
    }

    internal static void DrawCheck(CanvasItem ci, Vector2 left, float size, Color color, float width)
    {
        // For size 16 the elbow sits at (6.08, 5.76) from the start and the long stroke ends at
        // (16, -6.72).
        Vector2 elbow = left + new Vector2(size * 0.38f, size * 0.36f);
        ci.DrawLine(left, elbow, color, width, true);
        ci.DrawLine(elbow, left + new Vector2(size, -size * 0.42f), color, width, true);
    }

    void DrawCentered(Font font, int size, string text, float cx, float baseline, Color color)
    {
        // Measures first so that the string's middle lands on cx.
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
        DrawString(font, new Vector2(cx - width / 2f, baseline), text, HorizontalAlignment.Left, -1f, size, color);
    }

    void Box(Rect2 rect, Color color, int radius)
    {
        _box.BgColor = color;
        // The radius is set on every call because the same box serves different corner radii.
        _box.SetCornerRadiusAll(radius);
        DrawStyleBox(_box, rect);
    }
}
