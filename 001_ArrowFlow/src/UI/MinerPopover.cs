/*
 * Shows a hover card for a miner row: the miner's avatar, name and flag, a stats line, and a "View
 * online" link that opens the player's page. Set or Update must run before Place, drawing or the
 * Url property, because each of these reads _miner.Name. Place sets the card above or below the
 * row, computes the arrow triangle and moves the link button over the drawn label. FadeIn then
 * starts an eased fade and scale that _Process advances frame by frame. _Draw paints everything
 * except the invisible button.
 */
using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Hover card for a monthly-miner row.</summary>
internal sealed partial class MinerPopover : Control
{
    internal const float Width = 520f, BubbleHeight = 184f, ArrowH = 14f;
    private const float ArrowW = 28f;
    private const float Radius = 20f;
    private const float Pad = 22f;
    private const float AvatarSize = 64f;
    private const float FlagH = 22f;
    private const float RowGap = 2f;
    private const float ArrowAnchorX = 90f;
    internal const float FadeSec = 0.12f;
    private const float StartScale = 0.92f;
    internal const string LinkLabel = "View online";
    private const float ArrowGlyph = 14f;
    private const float LineBaseline = 120f;
    private const float LinkBaseline = 160f;

    private readonly Button _link;
    private HalvingMiner _miner;
    private PlayerCard _card;
    private bool _loading;
    private readonly StyleBoxFlat _box = new StyleBoxFlat();
    private readonly StyleBoxFlat _focusBox = new StyleBoxFlat { BgColor = Colors.Transparent };
    /// <summary>
    /// The arrow's three corners, in local coordinates; Place fills them and _Draw reads them.
    /// </summary>
    private readonly Vector2[] _arrow = new Vector2[3];
    private bool _below = true;
    private float _arrowX = 50f;
    /// <summary>
    /// Starting at FadeSec means a card shown without calling FadeIn is drawn fully opaque and at
    /// full size.
    /// </summary>
    private float _fade = FadeSec;

    public MinerPopover()
    {
        // Stop keeps clicks and hovers on the card from reaching the rows underneath it.
        MouseFilter = MouseFilterEnum.Stop;
        _box.ShadowColor = new Color(0f, 0f, 0f, 0.28f);
        _box.ShadowSize = 18;
        _box.ShadowOffset = new Vector2(0f, 6f);
        _box.SetCornerRadiusAll((int)Radius);
        _focusBox.SetBorderWidthAll(2);
        _focusBox.SetCornerRadiusAll(10);

        _link = new Button { Name = "LinkBtn", MouseFilter = MouseFilterEnum.Stop };
        var empty = new StyleBoxEmpty();
        // Every visual state gets an empty style, so the button draws nothing and works only as a
        // hit area over the label painted in _Draw; only focus shows a border.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            _link.AddThemeStyleboxOverride(state, empty);
        _link.AddThemeStyleboxOverride("focus", _focusBox);
        _link.Pressed += () =>
        {
            HapticFeedback.Selection();
            AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
            ShopPanel.OpenUrl(Url);
        };
        AddChild(_link);
        SetProcess(false);
    }

    /// <summary>
    /// Escaping keeps the name inside one path segment, so "a b" becomes "a%20b" and a slash cannot
    /// add a segment.
    /// </summary>
    internal static string UrlFor(string name) =>
        "https://players.example/p/" + Uri.EscapeDataString(name);

    internal static string StatsLine(HalvingMiner miner, PlayerCard card, bool loading)
    {
        string clears = HalvingClient.FormatCount(miner.Clears) + " "
            + (miner.Clears == 1 ? "level" : "levels") + " this era";
        // With no card the line is the clear count alone, or "Loading… · " followed by that count
        // while a fetch is pending.
        if (card == null)
            return loading ? "Loading… · " + clears : clears;
        // A level or rank of zero or less is left out, so a card with rank 0 shows just the tier
        // name.
        string level = card.Level > 0 ? $"Level {card.Level} · " : "";
        string tier = LeagueTierInfo.DisplayName(LiveLeague.ParseTier(card.Tier));
        string rank = card.Rank > 0 ? $"{tier} #{card.Rank} · " : tier + " · ";
        return level + rank + clears;
    }

    internal string Url => UrlFor(_miner.Name);
    internal string Line => StatsLine(_miner, _card, _loading);
    internal string PlayerName => _miner.Name;
    internal long Clears => _miner.Clears;
    internal PlayerCard Card => _card;
    internal bool Loading => _loading;
    internal bool Below => _below;
    internal Button LinkButton => _link;

    /// <summary>
    /// Below the row, the arrow takes the top ArrowH pixels and the bubble moves down; above the
    /// row, the arrow hangs under the bubble.
    /// </summary>
    internal Rect2 BubbleRect => new Rect2(0f, _below ? ArrowH : 0f, Width, BubbleHeight);

    internal Rect2 GlobalBounds => new Rect2(Position, Size);

    internal void Set(HalvingMiner miner, PlayerCard card, bool loading)
    {
        _miner = miner;
        _card = card;
        _loading = loading;
        QueueRedraw();
    }

    internal void Update(HalvingMiner miner)
    {
        _miner = miner;
        QueueRedraw();
    }

    internal void Place(Rect2 row, Rect2 bounds)
    {
        float total = BubbleHeight + ArrowH;
        // The Max keeps the clamp valid when bounds are narrower than Width; the card is then
        // pinned to the left edge.
        float x = Mathf.Clamp(row.Position.X + Pad, bounds.Position.X,
            Mathf.Max(bounds.Position.X, bounds.End.X - Width));
        float belowY = row.End.Y + RowGap;
        float aboveY = row.Position.Y - RowGap - total;
        bool fitsBelow = belowY + total <= bounds.End.Y;
        bool fitsAbove = aboveY >= bounds.Position.Y;
        // Below wins if it fits, otherwise above if that fits; if neither fits, the side with more
        // room wins, and a tie goes below. For example, with bounds 0–800 and a row at 700–740,
        // below needs 742+198=940, which is over 800, and above starts at 500, so the card goes
        // above.
        _below = fitsBelow
            || !fitsAbove && bounds.End.Y - row.End.Y >= row.Position.Y - bounds.Position.Y;
        // When neither side fits, this clamp can push the card over the row itself.
        float y = Mathf.Clamp(_below ? belowY : aboveY, bounds.Position.Y,
            Mathf.Max(bounds.Position.Y, bounds.End.Y - total));
        Position = new Vector2(x, y);
        Size = new Vector2(Width, total);

        // The tip aims 90 px right of the row's left edge and stays between 34 and 486 px, clear
        // of the rounded corners. For a row at x=100 with the card at x=122, the tip lands at 68.
        _arrowX = Mathf.Clamp(row.Position.X + ArrowAnchorX - x,
            Radius + ArrowW / 2f, Width - Radius - ArrowW / 2f);
        // Placing the pivot at the arrow tip makes the scale-in grow out of the pointer.
        PivotOffset = new Vector2(_arrowX, _below ? 0f : total);
        float tipY = _below ? 0f : total;
        // The triangle's base reaches 1 px into the bubble so no seam shows between the two
        // shapes.
        float baseY = _below ? ArrowH + 1f : BubbleHeight - 1f;
        _arrow[0] = new Vector2(_arrowX, tipY);
        _arrow[1] = new Vector2(_arrowX - ArrowW / 2f, baseY);
        _arrow[2] = new Vector2(_arrowX + ArrowW / 2f, baseY);

        Rect2 link = LinkRect();
        _link.Position = link.Position;
        _link.Size = link.Size;
        QueueRedraw();
    }

    internal void FadeIn()
    {
        // With reduced motion the card jumps straight to its end state and no per-frame work runs.
        if (MotionSettings.ReducedMotion)
        {
            _fade = FadeSec;
            ApplyFade();
            SetProcess(false);
            return;
        }
        _fade = 0f;
        ApplyFade();
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        _fade += (float)delta;
        ApplyFade();
        if (_fade >= FadeSec)
            SetProcess(false);
    }

    private void ApplyFade()
    {
        float t = Mathf.Clamp(_fade / FadeSec, 0f, 1f);
        float inv = 1f - t;
        // Cubic ease-out. At t=0.5, inv is 0.5, so eased is 0.875, alpha is 0.875 and scale is
        // 0.92+0.08×0.875=0.99.
        float eased = 1f - inv * inv * inv;
        Modulate = new Color(1f, 1f, 1f, eased);
        Scale = Vector2.One * Mathf.Lerp(StartScale, 1f, eased);
    }

    private Rect2 LinkRect()
    {
        // Measures the label width plus the 12 px gap and the glyph. The hit rect then starts 8 px
        // left of the text, is 16 px wider and 44 px tall, and its top sits 30 px above the
        // baseline.
        float w = UiType.SemiBold.GetStringSize(LinkLabel, fontSize: UiType.Body).X + 12f + ArrowGlyph;
        Rect2 r = BubbleRect;
        return new Rect2(Pad - 8f, r.Position.Y + LinkBaseline - 30f, w + 16f, 44f);
    }

    public override void _Draw()
    {
        Rect2 r = BubbleRect;
        // Both colors are assigned on every draw, so the latest RouteStyle values are used.
        _focusBox.BorderColor = RouteStyle.AccentOrange;
        _box.BgColor = RouteStyle.PanelInset;
        DrawStyleBox(_box, r);
        DrawColoredPolygon(_arrow, RouteStyle.PanelInset);

        var avatar = new Rect2(r.Position.X + Pad + 10f, r.Position.Y + Pad + 4f, AvatarSize, AvatarSize);
        // Rows with a player card show its server avatar; rows without
        // one, and any unrecognised server value, fall back to the
        // deterministic initials avatar.
        var pick = _card != null ? AvatarArt.ParseServerValue(_card.AvatarUrl) : (0, 0);
        int selection = AvatarArt.Sanitize(pick.Item1);
        if (selection != 0)
            AvatarArt.DrawLive(this, selection, avatar, 1f);
        else
        {
            DrawCircle(avatar.GetCenter(), avatar.Size.X / 2f, LeagueRow.AvatarColorFor(_miner.Name));
            LeagueArt.TextCentered(this, UiType.Bold, LeagueRow.InitialFor(_miner.Name),
                avatar.GetCenter(), UiType.Heading, RouteStyle.PanelCream);
        }
        // The frame is drawn in both avatar branches and takes the second value of the parsed
        // pick.
        AvatarArt.DrawFrame(this, AvatarFrames.Sanitize(pick.Item2), avatar, 1f);
        if (_card?.Online == true)
        {
            // Sets the online dot at 0.72 of the radius along the diagonal toward the bottom
            // right, 23.04 px on each axis for a 64 px avatar. A 10 px panel-colored ring sits
            // under the 7 px dot.
            var c = avatar.GetCenter() + Vector2.One * (avatar.Size.X / 2f * 0.72f);
            DrawCircle(c, 10f, RouteStyle.PanelInset, antialiased: true);
            DrawCircle(c, 7f, LeagueRow.OnlineDot, antialiased: true);
        }

        float textX = avatar.End.X + 26f;
        // Country flag after the name, not after the level line: the
        // level never flows that far, and the name is the anchor a
        // viewer's eye already has.
        Texture2D flag = ArenaRoundResultPanel.FlagTexture(
            _card != null ? _card.Country : _miner.Flag);
        // Reserves room for a 4:3 flag at FlagH plus its gap, about 39.3 px, so the ellipsized
        // name never runs under the flag.
        float nameWidth = flag != null ? FlagH * 4f / 3f + 10f : 0f;
        string name = UiType.Ellipsize(UiType.Bold, _miner.Name, UiType.Heading,
            r.End.X - Pad - textX - nameWidth);
        float nameW = UiType.Bold.GetStringSize(name, fontSize: UiType.Heading).X;
        // Lowering the baseline by 0.35 of the font size roughly centers the heading on the
        // avatar's middle.
        float line1Y = avatar.GetCenter().Y + UiType.Heading * 0.35f;
        DrawString(UiType.Bold, new Vector2(textX, line1Y), name,
            fontSize: UiType.Heading, modulate: RouteStyle.TextDark);
        if (flag != null)
            DrawTextureRect(flag, new Rect2(textX + nameW + 10f,
                avatar.GetCenter().Y - FlagH / 2f, FlagH * 4f / 3f, FlagH), tile: false);

        string line = UiType.Ellipsize(UiType.Medium, StatsLine(_miner, _card, _loading),
            UiType.Body, r.Size.X - 2 * Pad);
        DrawString(UiType.Medium, new Vector2(r.Position.X + Pad, r.Position.Y + LineBaseline),
            line, fontSize: UiType.Body, modulate: RouteStyle.TitleWarm);

        float baseY = r.Position.Y + LinkBaseline;
        DrawString(UiType.SemiBold, new Vector2(r.Position.X + Pad, baseY),
            LinkLabel, fontSize: UiType.Body, modulate: RouteStyle.AccentOrange);
        // The glyph starts 8 px after the label. The three lines draw a diagonal shaft ending at
        // the tip (gx+14, gy), a horizontal arm back to gx+2.8 and a vertical arm down to gy+11.2,
        // forming an up-right arrow.
        float gx = r.Position.X + Pad + UiType.SemiBold.GetStringSize(LinkLabel, fontSize: UiType.Body).X + 8f;
        float gy = baseY - UiType.Body * 0.72f;
        Color orange = RouteStyle.AccentOrange;
        DrawLine(new Vector2(gx, gy + ArrowGlyph), new Vector2(gx + ArrowGlyph, gy), orange, 2.4f, true);
        DrawLine(new Vector2(gx + 2.8f, gy), new Vector2(gx + ArrowGlyph, gy), orange, 2.4f, true);
        DrawLine(new Vector2(gx + ArrowGlyph, gy), new Vector2(gx + ArrowGlyph, gy + 11.2f), orange, 2.4f, true);
    }
}
