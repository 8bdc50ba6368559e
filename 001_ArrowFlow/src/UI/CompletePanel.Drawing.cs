/*
 * Paints the level-complete overlay each frame from state kept on the panel, such as _time, _duel,
 * _stars, the sync state and the coin flights, and routes confirm and back input to the primary
 * and home actions. _Draw is the single entry point: it gates on _configured and then paints back
 * to front, so later layers cover earlier ones. That order is backdrop, back confetti, card,
 * stars, status line, CTAs, the optional duel countdown, front confetti, and finally the top-bar
 * badges and flying coins. Star art is rasterized from an SVG on demand, recoloured for unearned
 * stars, and cached per pixel size and earned state in StarTextures.
 */
using System.Globalization;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Level-complete celebration overlay: burst rays, confetti, the level / time / moves / coins
/// result card, three stars, the league/sync status line, and the Home + Next CTAs.
/// </summary>
public partial class CompletePanel : Control
{
    /// <summary>
    /// Input is ignored until _time reaches 0.35 s, while the shop is open, or while a
    /// FeedbackScreen child exists. Fire is accepted from any device, but back only from a joypad
    /// button. Both use exact matching without echo, so held keys do not repeat.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (_time < 0.35f || ShopPanel.IsOpen || HasFeedbackOpen()) return;
        if (@event.IsActionPressed("af_fire", false, true))
        {
            // The event is marked handled before the action runs, so no other node's
            // unhandled-input pass acts on the same press.
            GetViewport().SetInputAsHandled();
            ActivatePrimary();
        }
        else if (@event is InputEventJoypadButton && @event.IsActionPressed("af_back", false, true))
        {
            GetViewport().SetInputAsHandled();
            ActivateHome();
        }
    }

    /// <summary>
    /// Only direct children are scanned, so a FeedbackScreen parented deeper in the tree is not
    /// detected.
    /// </summary>
    private bool HasFeedbackOpen()
    {
        foreach (var child in GetChildren())
            if (child is FeedbackScreen) return true;
        return false;
    }

    /// <summary>
    /// Builds a hit area that draws nothing: every stylebox state is replaced by StyleBoxEmpty, and
    /// the visuals are painted by this panel's _Draw. It is added as a child so TopIconState can
    /// read its hover and pressed state.
    /// </summary>
    private Button MakeInvisibleButton(string name, Rect2 rect)
    {
        var button = new Button { Name = name, Position = rect.Position, Size = rect.Size };
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        button.AddThemeStyleboxOverride("disabled", empty);
        AddChild(button);
        return button;
    }

    public override void _Draw()
    {
        if (!_configured) return;
        DrawBackdrop();
        DrawConfetti(inFront: false);
        DrawCard();
        DrawStars();
        DrawLeagueLine();
        DrawCta();
        if (_duel != null) DrawDuelCountdown();
        DrawConfetti(inFront: true);
        DrawCoinBadge();
        DrawFeedbackBadge();
        DrawCoinFlights();
    }

    // ---- Top bar ----

    /// <summary>
    /// Glow and alpha for a top-bar icon button: a warm glow on hover, a stronger
    /// glow and dimmed icon while pressed.
    /// </summary>
    internal static (float Glow, float Fade) TopIconState(bool hovered, bool pressed)
    {
        // Pressed is tested first, so a button that is both hovered and pressed gets the pressed
        // look (stronger glow, 0.7 alpha).
        if (pressed) return (0.18f, 0.7f);
        if (hovered) return (0.1f, 1f);
        return (0f, 1f);
    }

    private static (float Glow, float Fade) TopIconState(Button button)
    {
        // A null button reads as idle, giving (0, 1). Both the Pressed and HoverPressed draw modes
        // count as pressed.
        bool hovered = button?.IsHovered() ?? false;
        bool pressed = button != null
            && button.GetDrawMode() is BaseButton.DrawMode.Pressed or BaseButton.DrawMode.HoverPressed;
        return TopIconState(hovered, pressed);
    }

    private void DrawTopIcon(string icon, Vector2 center, Button button)
    {
        var (glow, fade) = TopIconState(button);
        // The loop is skipped entirely when glow is 0. Otherwise it draws three rings, at radii
        // 1.01, 0.84 and 0.67 of TopIconGlowR, each at glow/3 alpha, so the centre covered by all
        // three is brightest.
        for (int ring = 3; ring >= 1 && glow > 0f; ring--)
        {
            DrawCircle(center, TopIconGlowR * (0.5f + ring * 0.17f),
                Card(new Color(RouteStyle.TextGold, glow / 3f)));
        }
        Icons.Draw(this, icon, center, TopBar.IconPx, Card(new Color(RouteStyle.TitleWarm, fade)));
    }

    private void DrawCoinBadge()
    {
        // Only the fade is used here. The coin icon is a separate node, so it is faded through
        // Modulate rather than redrawn, and the pill and number are faded to match.
        var (_, fade) = TopIconState(_coinBadgeBtn);
        _coinBadgeIcon.Modulate = new Color(1f, 1f, 1f, fade);
        var pill = CoinBadgeRect;
        // The corner radius is half the pill height, which gives fully round ends. Dividing the
        // font size by 2.8 is this file's recurring baseline offset for centring text on a row.
        CanvasDrawing.DrawRoundedFlatRect(this, pill,
            new Color(CoinBadgeFill, CoinBadgeFill.A * fade), pill.Size.Y / 2f);
        DrawString(CoinFont,
            new Vector2(CoinBadgeMargin + CoinBadgeTextStartX,
                CoinBadgeRowCenterY + CoinFontPx / 2.8f),
            _displayedCoins.ToString(), HorizontalAlignment.Left, -1, CoinFontPx,
            new Color(CoinTextColor, fade));
    }

    /// <summary>
    /// Falls back to a 720 px width while Size.X is still 0, before layout has run.
    /// </summary>
    private void DrawTopBand() =>
        TopBar.DrawBand(this, Size.X > 0 ? Size.X : 720f);

    private void DrawFeedbackBadge()
    {
        DrawTopIcon("message-2", FeedbackBadgeRect.GetCenter(), _feedbackBtn);
        DrawTopIcon("home", HomeBadgeRect.GetCenter(), _homeBtn);
    }

    private void DrawCoinFlights()
    {
        foreach (var flight in _coinFlights)
        {
            // Each flight is invisible before its StartTime and after its Duration. In between,
            // its position follows a quadratic Bézier from Start through Control to End, driven by
            // a cubic ease-out. For example, at t 0.5 eased is 0.875, giving weights 0.016, 0.219
            // and 0.766.
            float elapsed = (float)_time - flight.StartTime;
            if (elapsed < 0f) continue;
            float t = elapsed / flight.Duration;
            if (t >= 1f) continue;
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float inv = 1f - eased;
            var pos = inv * inv * flight.Start + 2f * inv * eased * flight.Control + eased * eased * flight.End;
            // The coin pops from 0 to full size over the first 15% of the flight, shrinks towards
            // 55% as it lands, and fades over the last 15%. At t 0.5 it is 50 × 1 × 0.606, about
            // 30 px.
            float pop = Mathf.Clamp(t / 0.15f, 0f, 1f);
            float sizeCurve = Mathf.Lerp(1f, 0.55f, eased);
            float fade = t > 0.85f ? Mathf.Clamp((1f - t) / 0.15f, 0f, 1f) : 1f;
            CoinIcon.DrawCoin(this, pos, 50f * pop * sizeCurve, _time, fade);
        }
    }

    /// <summary>
    /// Animated backdrop: aura and rays around the burst center. Duel defeat dims the screen.
    /// </summary>
    private void DrawBackdrop()
    {
        var center = new Vector2(CenterX, BurstCenterY);
        CanvasDrawing.DrawAuraBackdrop(this, center, _time, !MotionSettings.ReducedMotion);
        DrawRays(center);
        // The loss dim only appears when a duel was lost. The top band is drawn after it, so the
        // band stays undimmed.
        if (_duel != null && !_duelWon)
        {
            DrawRect(new Rect2(0, 0, 720f, ScreenH), LossDim);
        }
        DrawTopBand();
    }

    /// <summary>Alternating burst slices behind the card.</summary>
    private void DrawRays(Vector2 center)
    {
        // The rays turn at 8° per second of _time. Of the 24 slots, only the even ones are filled,
        // giving 12 wedges of 15° each. Each wedge runs from 70 px to 1000 px out, leaving a clear
        // disc around the burst centre.
        float turn = Mathf.DegToRad((float)(_time * 8d));
        for (int i = 0; i < 24; i += 2)
        {
            float a0 = turn + Mathf.Tau * i / 24;
            float a1 = turn + Mathf.Tau * (i + 1) / 24;
            var poly = new[]
            {
                center + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 70,
                center + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 1000,
                center + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 1000,
                center + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 70,
            };
            DrawColoredPolygon(poly, new Color(RouteStyle.PanelCream, 0.05f));
        }
    }

    private void DrawConfetti(bool inFront)
    {
        // Confetti is drawn in two passes, filtered by InFront, so some pieces fall behind the
        // card and others in front of it. Each piece sways horizontally on a sine around BaseX,
        // using its own phase, frequency and amplitude.
        foreach (var pc in _confetti)
        {
            if (pc.InFront != inFront) continue;
            var pos = new Vector2(
                pc.BaseX + System.MathF.Sin(pc.Phase + (float)_time * pc.SwayFreq) * pc.SwayAmp, pc.Y);
            float rot = Mathf.DegToRad(pc.RotDeg);
            float cosv = Mathf.Cos(rot), sinv = Mathf.Sin(rot);
            // Rotates each corner offset by RotDeg with a 2D rotation matrix, then places the
            // rectangle's four corners around the swayed centre.
            Vector2 Rot(Vector2 v) => new(v.X * cosv - v.Y * sinv, v.X * sinv + v.Y * cosv);
            float hw = pc.W / 2f, hh = pc.H / 2f;
            var poly = new[]
            {
                pos + Rot(new Vector2(-hw, -hh)),
                pos + Rot(new Vector2(hw, -hh)),
                pos + Rot(new Vector2(hw, hh)),
                pos + Rot(new Vector2(-hw, hh)),
            };
            DrawColoredPolygon(poly, pc.Color);
        }
    }

    private void DrawCard()
    {
        var rect = new Rect2(CardX, CardTop, CardWidth, CardHeight);
        DrawRoundedFlatRect(rect, Card(RouteStyle.PanelCream), CardRadius);
        DrawTitleTypewriter();

        var inset = InsetRect();
        DrawRoundedFlatRect(inset, Card(RouteStyle.PanelInset), 18f);
        // While the sync is Checking or Pending, the Coins cell dims its coin icon to 0.55. Only
        // Pending also adds the "pending" sub-label.
        bool syncPending = Sync is SyncState.Checking or SyncState.Pending;
        float shift = GridShiftY();
        // In a duel, the duel card replaces the stat grid, league row and stat strip, so none of
        // those are drawn.
        if (_duel != null)
        {
            DrawDuelCard(inset, shift);
            return;
        }
        DrawStatCell(GridCellRect(inset, 0, 0, shift), "Level", _levelId.ToString(), RouteStyle.TextDark);
        // The Time cell's sub-label is NewBestLabel on a gold pill when this run is a new best.
        // Otherwise it is the previous best, in plain text.
        DrawStatCell(GridCellRect(inset, 1, 0, shift), "Time", ArrowFlow.Core.GameState.FormatElapsed(_elapsedSeconds), RouteStyle.TextDark,
            _timeCue.NewBest ? NewBestLabel : _timeCue.Best, _timeCue.NewBest);
        DrawStatCell(GridCellRect(inset, 0, 1, shift), "Moves", _moves.ToString(), RouteStyle.TextDark);
        DrawStatCell(GridCellRect(inset, 1, 1, shift), "Coins", CoinsValue, RouteStyle.TextGold,
            Sync == SyncState.Pending ? "pending" : "", false, syncPending ? 0.55f : 1f);
        DrawGridHairline(inset, shift);

        if (ShowsLeagueRow)
        {
            DrawLeagueRow(inset, LeagueMix());
        }

        var strip = StripRect();
        DrawRoundedFlatRect(strip, Card(RouteStyle.PanelInset), 18f);
        DrawStatStrip(strip);
    }

    /// <summary>Whether a league row shows under the stat grid.</summary>
    internal bool ShowsLeagueRow => LeagueLine.Length > 0 || _liveLine.Length > 0;

    /// <summary>The stat grid's inset rect, draw-time.</summary>
    internal static Rect2 InsetRect() =>
        new(124f, CardHeight, 472f, 264f);

    /// <summary>Smoothstep 0→1 over 0.25s once the league row shows.</summary>
    private float LeagueMix()
    {
        // Smoothstep of time since _leagueShownAt over 0.25 s. At 0.125 s, u is 0.5, which gives
        // 0.25 × 2 = 0.5. Under reduced motion it jumps straight to 1.
        if (!ShowsLeagueRow) return 0f;
        float u = MotionSettings.ReducedMotion
            ? 1f
            : Mathf.Clamp((float)((_time - _leagueShownAt) / 0.25), 0f, 1f);
        return u * u * (3f - 2f * u);
    }

    /// <summary>
    /// With no league row (mix 0), the grid drops 22 px, which is half the 44 px row, and slides
    /// back up as the row fades in.
    /// </summary>
    private float GridShiftY() => (1f - LeagueMix()) * 44f / 2f;

    /// <summary>One cell of the 2x2 grid, draw-time coordinates. <paramref name="shiftY"/>
    /// centers the grid in the inset while the league row is not shown.</summary>
    internal static Rect2 GridCellRect(Rect2 insetRect, int col, int row, float shiftY = 0)
    {
        // Example: an inset at x 124 and 472 wide gives 236 px cells. Column 1, row 0, with a
        // shift of 22, starts at x 360, 42 px below the inset top.
        float cellW = insetRect.Size.X / 2f;
        return new Rect2(insetRect.Position.X + col * cellW,
            insetRect.Position.Y + 20f + shiftY + row * GridRowH,
            cellW, GridRowH);
    }

    /// <summary>Widest a grid value can run.</summary>
    internal static float CellValueWidth =>
        InsetRect().Size.X / 2f - CardRadius;

    /// <summary>Largest SemiBold size, from the scaled 34 down to 20, at which the text fits.</summary>
    internal static int ValueSize(string text, float maxWidth) =>
        UiType.FitSize(UiType.SemiBold, text, Mathf.RoundToInt(34f * CellScale), 20, maxWidth);

    /// <summary>Coins awarded for the level, "+"-prefixed with group separators.</summary>
    internal string CoinsValue => "+" + _coinsAwarded.ToString("N0", CultureInfo.InvariantCulture);

    private void DrawStatCell(Rect2 cell, string label, string value, Color valueColor,
        string sub = "", bool subGold = false, float coinAlpha = 0)
    {
        float cx = cell.GetCenter().X;
        int labelSize = Mathf.RoundToInt(20f * CellScale);
        int subSize = Mathf.RoundToInt(16f * CellScale);
        DrawString(UiType.Medium, new Vector2(cell.Position.X, cell.Position.Y + CellY(CellLabelY)),
            label, HorizontalAlignment.Center, cell.Size.X, labelSize, Card(RouteStyle.TitleWarm));

        // A positive coinAlpha reserves a 30 px coin plus an 8 px gap. The value is fitted into
        // the cell width minus that reserve.
        float iconWH = coinAlpha > 0 ? 30.000002f : 0;
        float iconGap = iconWH > 0 ? iconWH + 8f : 0;
        int valueSize = ValueSize(value, CellValueWidth - iconGap);
        float textWidth = UiType.SemiBold.GetStringSize(value, HorizontalAlignment.Left, -1, valueSize).X;
        // Icon and text are centred as one unit. With 100 px of text and a 38 px reserve, the run
        // starts 69 px left of centre and the text starts 31 px left of centre.
        float valueX = cx - (iconGap + textWidth) / 2;
        float valueY = cell.Position.Y + CellY(CellValueY);
        DrawString(UiType.SemiBold, new Vector2(valueX + iconGap, valueY),
            value, HorizontalAlignment.Left, -1, valueSize, Card(valueColor));
        // The coin sits just left of the text, raised to about mid-glyph height. Its alpha is
        // multiplied by _cardAlpha, so it fades with the card.
        if (iconWH > 0)
            CoinIcon.DrawCoin(this, new Vector2(valueX + iconWH / 2, valueY - valueSize * 0.36f),
                iconWH, 0, coinAlpha * _cardAlpha);

        if (sub.Length == 0) return;
        float subTop = cell.Position.Y + CellY(CellSubTop);
        float subh = 20f * CellScale;
        // A gold sub-label gets a rounded pill 20 px wider than its text, behind the text itself.
        if (subGold)
        {
            float w = UiType.SemiBold.GetStringSize(sub, HorizontalAlignment.Left, -1, subSize).X + 20f;
            DrawRoundedFlatRect(new Rect2(cx - w / 2, subTop, w, subh),
                Card(new Color(RouteStyle.TextGold, 0.16f)), subh / 2);
        }
        DrawString(UiType.SemiBold, new Vector2(cell.Position.X, subTop + subh / 2 + subSize / 2.8f),
            sub, HorizontalAlignment.Center, cell.Size.X, subSize,
            Card(subGold ? RouteStyle.TextGold : new Color(RouteStyle.TitleWarm, 0.85f)));
    }

    /// <summary>Vertical hairline between the two grid columns, shifted with the rows.</summary>
    private void DrawGridHairline(Rect2 insetRect, float shiftY)
    {
        float midX = insetRect.GetCenter().X;
        float rowsTop = insetRect.Position.Y + 20f + shiftY;
        // The line is inset 14 px from both ends of the 180 px row block, and uses the same shift
        // as the grid cells so it moves with them.
        DrawLine(new Vector2(midX, rowsTop + 14f),
            new Vector2(midX, rowsTop + 180f - 14f),
            Card(new Color(RouteStyle.TitleWarm, 0.3f)), 2f, false);
    }

    /// <summary>The stat strip's draw-time rect, below the stat grid.</summary>
    internal static Rect2 StripRect()
    {
        // CardHeight is the inset's top, and 40 + 224 equals the inset's 264 px height, so the
        // strip starts 20 px below the inset's bottom edge.
        float stripTop = CardHeight + 40f + 224f + 20f;
        return new Rect2(124f, stripTop, 472f, StripH);
    }

    /// <summary>One third of the draw-time strip.</summary>
    internal static Rect2 StripCellRect(int index)
    {
        var strip = StripRect();
        // The strip is split into three equal cells; for a 472 px strip, each is about 157.3 px
        // wide.
        float cellW = strip.Size.X / 3f;
        return new Rect2(strip.Position.X + cellW * index, strip.Position.Y, cellW, strip.Size.Y);
    }

    /// <summary>Whether the typed title has finished revealing.</summary>
    private bool TitleFullyRevealed =>
        (float)_time - TitleRevealDelaySec
            >= (_titlePhrase.Text.Length - 1) * TitleCharIntervalSec;

    private void DrawTitleTypewriter()
    {
        if (_duel != null)
        {
            DrawDuelTitle();
            return;
        }
        // The English translation is drawn whole and centred, with no typing or pop.
        if (_showTranslation)
        {
            string english = _titlePhrase.English;
            var size = UiType.SemiBold.GetStringSize(english, HorizontalAlignment.Center, -1, UiType.Display);
            DrawString(UiType.SemiBold, new Vector2(CenterX - size.X / 2, TitleY), english,
                HorizontalAlignment.Left, -1, UiType.Display, Card(RouteStyle.TextDark));
            return;
        }
        string full = _titlePhrase.Text;
        string prefix = full[..^1];
        string last = full[^1..];
        float elapsed = (float)_time - TitleRevealDelaySec;
        // All but the last character are revealed one per TitleCharIntervalSec after
        // TitleRevealDelaySec. The count is clamped at zero before the delay and at the prefix
        // length afterwards.
        int count = elapsed <= 0 ? 0
            : Mathf.Min(prefix.Length, Mathf.FloorToInt(elapsed / TitleCharIntervalSec));
        string revealed = prefix[..count];

        // The left edge is measured from the full phrase, so the partly typed text stays put
        // instead of re-centring as it grows.
        var measure = UiType.Cursive.GetStringSize(full, HorizontalAlignment.Center, -1, UiType.CursiveTitle);
        float left = CenterX - measure.X / 2;
        DrawString(UiType.Cursive, new Vector2(left, TitleY), revealed,
            HorizontalAlignment.Left, -1, UiType.CursiveTitle, Card(RouteStyle.TextDark));
        if (count < prefix.Length) return;

        float prefixWidth = UiType.Cursive.GetStringSize(prefix, HorizontalAlignment.Left, -1, UiType.CursiveTitle).X;
        // The last character pops from 1.8× scale down to 1× over 0.15 s. When 0.075 s has passed,
        // popT is 0.5 and the scale is 1 + 0.25 × 0.8 = 1.2. The scale origin is the glyph's left
        // baseline.
        float popT = Mathf.Clamp((elapsed - prefix.Length * TitleCharIntervalSec) / 0.15f, 0f, 1f);
        float scale = 1f + (1f - popT) * (1f - popT) * 0.8f; // ease-out
        DrawSetTransform(new Vector2(left + prefixWidth, TitleY), 0, new Vector2(scale, scale));
        DrawString(UiType.Cursive, Vector2.Zero, last, HorizontalAlignment.Left, -1,
            UiType.CursiveTitle, Card(RouteStyle.TextDark));
        // Resets the canvas transform. Without this, every later draw call this frame, stars
        // included, would inherit the offset and scale.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>
    /// The league line under the stat grid, centered on one or two lines, in gold at the given alpha.
    /// </summary>
    private void DrawLeagueRow(Rect2 insetRect, float alpha)
    {
        // The row starts below the two 90 px-per-row block (20 + 180). The text counts as wrapped
        // when its measured height exceeds 1.6× the body size, and it is then centred vertically
        // in the 44 px row, capped at two lines.
        float rowTop = insetRect.Position.Y + 20f + 180f;
        float maxWidth = insetRect.Size.X - 48f;
        bool twoLine = UiType.SemiBold.GetMultilineStringSize(LeagueLine,
            HorizontalAlignment.Center, maxWidth, UiType.Body).Y > UiType.Body * 1.6f;
        float rowH = (twoLine ? 2 : 1) * UiType.Body * 1.25f;
        float baseline = rowTop + (44f - rowH) / 2 + UiType.Body;
        DrawMultilineString(UiType.SemiBold,
            new Vector2(insetRect.Position.X + CoinBadgeMargin, baseline), LeagueLine,
            HorizontalAlignment.Center, maxWidth, UiType.Body, 2,
            Card(new Color(RouteStyle.TextGold, alpha)));
    }

    /// <summary>
    /// Bottom statistic strip: accuracy, mistakes and guidance uses, with dividers between the cells.
    /// </summary>
    private void DrawStatStrip(Rect2 rect)
    {
        // Example: 20 moves with 3 mistakes gives 85%. No moves gives 100%, and the clamp keeps
        // more mistakes than moves at 0%.
        int accuracy = _moves > 0
            ? Mathf.Clamp(Mathf.RoundToInt((_moves - _mistakes) / (float)_moves * 100f), 0, 100)
            : 100;
        DrawStripCell(rect, 0, (c) => DrawTargetGlyph(c, 16f, Card(RouteStyle.AccentOrange)), $"{accuracy}%");
        DrawStripCell(rect, 1, (c) => DrawXGlyph(c, 12f, Card(RouteStyle.LockedPiece)), _mistakes.ToString());
        DrawStripCell(rect, 2, (c) => Icons.Draw(this, "guidance-bulb", c, 50f, Card(RouteStyle.TitleWarm)), _guidanceUses.ToString());
        if (HintCostThirdStar)
        {
            float cell = rect.Size.X / 3f;
            DrawString(UiType.Medium, new Vector2(rect.Position.X + cell * 2, rect.Position.Y + rect.Size.Y - 8f),
                HintUsedLabel, HorizontalAlignment.Center, cell, UiType.Caption, Card(RouteStyle.TitleWarm));
        }
        // Two dividers, at one and two thirds of the width, each inset 18 px from top and bottom.
        for (int i = 1; i < 3; i++)
        {
            float sx = rect.Position.X + rect.Size.X / 3 * i;
            DrawLine(new Vector2(sx, rect.Position.Y + 18f), new Vector2(sx, rect.Position.Y + rect.Size.Y - 18f),
                Card(new Color(RouteStyle.TitleWarm, 0.3f)), 2f, false);
        }
    }

    private void DrawStripCell(Rect2 rect, int index, System.Action<Vector2> drawIcon, string value)
    {
        float cellW = rect.Size.X / 3f;
        // The icon is centred 30 px left of the slot centre, and the value starts 6 px left of it.
        // The value is fitted to half the cell width minus 4 px, which is about 74.7 px for a
        // 157.3 px cell.
        float slotCx = rect.Position.X + cellW * (index + 0.5f);
        float yMid = rect.Position.Y + rect.Size.Y / 2f;
        drawIcon(new Vector2(slotCx - 30f, yMid));
        int valueSize = UiType.FitScaled(UiType.SemiBold, value, 26, cellW / 2f + 6f - 10f);
        DrawString(UiType.SemiBold,
            new Vector2(slotCx - 6f, yMid + valueSize / 2.8f),
            value, HorizontalAlignment.Left, -1, valueSize, Card(RouteStyle.TextDark));
    }

    private void DrawTargetGlyph(Vector2 center, float r, Color color)
    {
        DrawArc(center, r, 0f, Mathf.Tau, 24, color, 3f);
        DrawArc(center, r * 0.55f, 0f, Mathf.Tau, 20, color, 3f);
        DrawCircle(center, 3f, color);
    }

    private void DrawXGlyph(Vector2 center, float r, Color color)
    {
        DrawLine(center + new Vector2(-r, -r), center + new Vector2(r, r), color, 4f, true);
        DrawLine(center + new Vector2(-r, r), center + new Vector2(r, -r), color, 4f, true);
    }

    private void DrawStars()
    {
        // Star 1 is the centre star; stars 2 and 3 sit to its left and right. Each side star also
        // passes its own index so its breathing and glint are staggered.
        bool s1 = _stars >= 1;
        bool s2 = _stars >= 2;
        bool s3 = _stars >= 3;
        // Side stars sit 30 px below the centre star and are smaller (52 vs 72 radius).
        DrawStar(new Vector2(268, 396), 52f, s2, 1);
        bool trophyDrawn = false;
        // On a duel win, the crown texture replaces the centre star if it loads. If it returns
        // null, the normal centre star is drawn instead.
        if (_duel != null && _duelWon)
        {
            var trophy = CrownTexture();
            if (trophy != null)
            {
                DrawStarGlow(new Vector2(CenterX, 366), 72f);
                // The crown breathes like star index 0, in a 150 px box centred 6 px above the
                // glow's centre.
                float box = 150f * StarBreath(_time, 0);
                DrawTextureRect(trophy, new Rect2(new Vector2(CenterX, 360f) - new Vector2(box, box) / 2f,
                    box, box), false, Card(Colors.White));
                trophyDrawn = true;
            }
        }
        if (!trophyDrawn) DrawStar(new Vector2(CenterX, 366), 72f, s1, 0);
        DrawStar(new Vector2(452, 396), 52f, s3, 2);
    }

    /// <summary>Gentle scale pulse for an earned star, staggered by index; steady under reduced motion.</summary>
    internal static float StarBreath(double time, int index) =>
        MotionSettings.ReducedMotion ? 1f
            : 1f + 0.025f * Mathf.Sin((float)(time * Mathf.Tau / 2.8f) + index * 2.1f);

    /// <summary>0 between passes, else a 0.45s sine arc, staggered per star.</summary>
    internal static float StarGlint(double time, int index)
    {
        if (MotionSettings.ReducedMotion) return 0f;
        // Each star's cycle starts 1.2 s after the previous one. Within the first 0.45 s of a
        // cycle, k rises and falls as a sine: at phase 0.225 it peaks at 1, and after 0.45 it is
        // 0.
        float phase = Mathf.PosMod((float)time - index * 1.1999999f, StarGlintPeriod);
        if (phase >= 0.45f) return 0f;
        return Mathf.Sin(phase / 0.45f * Mathf.Pi);
    }

    /// <summary>Concentric translucent circles as a soft glow behind a star.</summary>
    private void DrawStarGlow(Vector2 center, float outerR)
    {
        // Four faint rings at 1.11, 0.97, 0.83 and 0.69 of outerR. Their overlaps make the glow
        // strongest near the centre.
        for (int ring = 4; ring >= 1; ring--)
            DrawCircle(center, outerR * (0.55f + ring * 0.14f),
                Card(new Color(1f, 0.78f, 0.35f, 0.045f)));
    }

    /// <summary>Four-point sparkle drawn as two thin diamonds, sized and faded by <paramref name="k"/>.</summary>
    private void DrawGlint(Vector2 at, float size, float k)
    {
        var c = Card(new Color(1f, 0.98f, 0.9f, 0.9f * k));
        // The half-length grows from 60% to 100% of size as k rises, and each diamond is 16% as
        // thick as it is long.
        float half = size * (0.6f + 0.4f * k);
        DrawColoredPolygon(new[] { at + new Vector2(0, -half), at + new Vector2(half * 0.16f, 0), at + new Vector2(0, half), at + new Vector2(-half * 0.16f, 0) }, c);
        DrawColoredPolygon(new[] { at + new Vector2(-half, 0), at + new Vector2(0, half * 0.16f), at + new Vector2(half, 0), at + new Vector2(0, -half * 0.16f) }, c);
    }

    // Star art in its slot: breathing, glowing and glinting when earned, faded when not.
    private void DrawStar(Vector2 center, float outerR, bool filled, int index)
    {
        // The slot is 2.2 × outerR, and the art is rasterized at twice the slot, rounded up. A 72
        // radius gives a 158.4 px slot and 317 px art; 52 gives 114.4 and 229.
        float slot = outerR * 2.2f;
        var tex = StarTexture(Mathf.CeilToInt(slot * 2), filled);
        if (tex == null) return;
        // Unearned stars stay at the fixed slot size, with no glow and no glint, drawn at
        // UnearnedStarAlpha.
        float size = filled ? slot * StarBreath(_time, index) : slot;
        if (filled) DrawStarGlow(center, outerR);
        var rect = new Rect2(center - new Vector2(size, size) / 2, size, size);
        DrawTextureRect(tex, rect, false, Card(new Color(1, 1, 1, filled ? 1f : UnearnedStarAlpha)));
        float glintK = filled ? StarGlint(_time, index) : 0f;
        if (glintK > 0f)
        {
            // The glint sits at −18° (up and to the right), 78% of the way out to the star's
            // radius.
            var at = center + new Vector2(Mathf.Cos(-0.31415927f), Mathf.Sin(-0.31415927f)) * outerR * 0.78f;
            DrawGlint(at, outerR * 0.32f, glintK);
        }
    }

    /// <summary>Rasterize the star art at its displayed size, once per size and state.</summary>
    internal static Texture2D StarTexture(int px, bool earned)
    {
        // The cache is keyed by (px, earned). A failed open or render is not cached, so later
        // calls try again and warn again.
        if (StarTextures.TryGetValue((px, earned), out var cached)) return cached;
        using var file = FileAccess.Open(StarSvgPath, FileAccess.ModeFlags.Read);
        if (file == null)
        {
            GD.PushWarning($"Star art not found: {StarSvgPath}");
            return null;
        }
        string svg = file.GetAsText();
        // Muting runs before sealing, so the added seam strokes copy the already muted fill
        // colours.
        if (!earned) svg = MutedStarSvg(svg);
        svg = SealFacetSeams(svg);
        var image = new Image();
        // The scale is px/500, so a source 500 units wide comes out px pixels wide.
        if (image.LoadSvgFromString(svg, px / 500f) != Error.Ok)
        {
            GD.PushWarning($"Star art failed to render: {StarSvgPath}");
            return null;
        }
        image.FixAlphaEdges();
        image.GenerateMipmaps();
        var texture = ImageTexture.CreateFromImage(image);
        StarTextures[(px, earned)] = texture;
        return texture;
    }

    /// <summary>
    /// Stroke each facet in its own fill colour so no seams show between adjacent faces.
    /// </summary>
    internal static string SealFacetSeams(string svg) =>
        System.Text.RegularExpressions.Regex.Replace(svg, @"{fill:(#[0-9A-Fa-f]{6})}",
            (m) => "{fill:" + m.Groups[1].Value
                + ";stroke:" + m.Groups[1].Value
                + ";stroke-width:3;stroke-linejoin:round}");

    /// <summary>
    /// Recolor each facet colour of the star to its muted unearned tone.
    /// </summary>
    internal static string MutedStarSvg(string svg) =>
        System.Text.RegularExpressions.Regex.Replace(
            svg, "#[0-9A-Fa-f]{6}", (m) => HueOf(m.Value.ToUpperInvariant()) switch
        {
            Star.GoldHue => StarUnearnedMuteGold, Star.AmberHue => StarUnearnedMuteAmber, Star.PinkHue => StarUnearnedMutePink, Star.RedHue => StarUnearnedMuteRed, Star.RoseHue => StarUnearnedMuteRose,
            Star.PurpleHue => StarUnearnedMutePurple, Star.BlueHue => StarUnearnedMuteBlue, Star.SkyHue => StarUnearnedMuteSky, Star.CyanHue => StarUnearnedMuteCyan, Star.RustHue => StarUnearnedMuteRust,
            Star.SeafoamHue => StarUnearnedMuteSeafoam, Star.GreenHue => StarUnearnedMuteGreen, Star.StrokeHue => StarUnearnedMuteStroke,
            _ => throw new System.Exception("unmapped star facet hue " + m.Value),
        });

    // The unearned tone of each facet family: the family's hue pulled most of the way to the
    // card's warm grey, so an unearned star reads as the same art, quieted.
    internal const string StarUnearnedMuteGold = "#D9CFB8";
    internal const string StarUnearnedMuteAmber = "#D6C9B4";
    internal const string StarUnearnedMuteRust = "#CDBFB3";
    internal const string StarUnearnedMuteRed = "#CFBDB8";
    internal const string StarUnearnedMuteRose = "#D2BFC0";
    internal const string StarUnearnedMutePink = "#D3C1C8";
    internal const string StarUnearnedMutePurple = "#C8C0CF";
    internal const string StarUnearnedMuteBlue = "#BDC3CF";
    internal const string StarUnearnedMuteSky = "#BFC9D1";
    internal const string StarUnearnedMuteCyan = "#BCCCCD";
    internal const string StarUnearnedMuteSeafoam = "#BDCBC4";
    internal const string StarUnearnedMuteGreen = "#C2CBBB";
    internal const string StarUnearnedMuteStroke = "#9A9286";

    /// <summary>
    /// The facet family of a "#RRGGBB" colour: grey or dark ink is the outline stroke, anything
    /// else is sorted by its hue angle.
    /// </summary>
    internal static Star HueOf(string hex)
    {
        // Low saturation or low value wins before hue is checked. Example: #FF0000 has hue 0,
        // which falls below 12 and maps to red. A hue of 355° falls through every band to the
        // default arm, which is also red.
        var color = new Color(hex);
        if (color.S < 0.2f || color.V < 0.3f) return Star.StrokeHue;
        return (color.H * 360f) switch
        {
            < 12f => Star.RedHue,
            < 28f => Star.RustHue,
            < 40f => Star.AmberHue,
            < 60f => Star.GoldHue,
            < 140f => Star.GreenHue,
            < 170f => Star.SeafoamHue,
            < 190f => Star.CyanHue,
            < 210f => Star.SkyHue,
            < 255f => Star.BlueHue,
            < 300f => Star.PurpleHue,
            < 335f => Star.PinkHue,
            < 350f => Star.RoseHue,
            _ => Star.RedHue,
        };
    }

    /// <summary>
    /// The status line under the card, dimmed while the sync is checking or pending.
    /// Nothing is drawn when there is no status.
    /// </summary>
    private void DrawLeagueLine()
    {
        // The line is centred by its measured width on a fixed baseline near y 1002. It is dimmed
        // to 0.55 alpha while the sync is Checking or Pending.
        string line = StatusLine;
        if (line.Length == 0) return;
        bool active = Sync is SyncState.Checking or SyncState.Pending;
        var textSize = UiType.SemiBold.GetStringSize(line, HorizontalAlignment.Left, -1, UiType.Body);
        float y = 1002f + UiType.Body / 2.8f;
        DrawString(UiType.SemiBold, new Vector2(CenterX - textSize.X / 2, y), line,
            HorizontalAlignment.Left, -1, UiType.Body,
            Card(new Color(RouteStyle.TextDark, active ? 0.55f : 1f)));
    }
}
