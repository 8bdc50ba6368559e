/*
 * Draws a horizontally scrolling row of rounded pills, sized so two fit side by side with a slice
 * of the next peeking in, between chevron gutters, with edge fades and page dots below. The scroll
 * offset `_scroll` moves in one of two ways: a drag sets it directly, or GlideTo sets `_target`
 * and turns on `_Process`, which eases toward that target frame by frame. `_GuiInput` sends mouse
 * events to Press, Move and Release, which tell a horizontal drag from a vertical one, a chevron
 * tap and a pill tap. Release raises PillTapped, or PriceTapped when a Buy pill is tapped on its
 * price chip. `_Draw` lays out each pill according to its PillState.
 */
using System;
using Godot;

namespace ArrowFlow.UI;

public partial class PillCarousel : Control
{
    public readonly record struct Pill(string Name, PillState State, string LockText = "", string PriceText = "");

    /// <summary>
    /// RowHeight reserves the pill row plus the strip for the page dots beneath it.
    /// </summary>
    internal const float Gap = 12f, PillHeight = 46f, RowHeight = PillHeight + DotsH, ChevronW = 24f;

    private const float DotsH = 14f, PadX = 18f,
        ChipH = 30f, ChipPadX = 14f, PeekPx = 40f, FadeW = 40f,
        FadeEdgeAlpha = 0.6f, ChevronHit = 44f,
        ChevronHalfH = 7f, ChevronDepth = 5f,
        DotR = 3f, DotGap = 12f, LockSize = 16f,
        BuyLineOffset = 10f, PriceChipH = 30f, PriceChipPadX = 10f, CoinSize = 18f, CoinGap = 5f;

    internal const string UseText = "Use";
    internal const string InUseText = "In use";

    private const string LockSvg = """<svg xmlns="http://www.w3.org/2000/svg" width="24" height="24" viewBox="0 0 24 24" fill="none" stroke="#FFFFFF" stroke-width="2" stroke-linecap="round" stroke-linejoin="round"><path d="M5 13a2 2 0 0 1 2 -2h10a2 2 0 0 1 2 2v6a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-6z"/><path d="M11 16a1 1 0 1 0 2 0a1 1 0 0 0 -2 0"/><path d="M8 11v-4a4 4 0 1 1 8 0v4"/></svg>""";

    /// <summary>
    /// Replaced wholesale by SetPills, and every geometry property reads its length.
    /// </summary>
    private Pill[] _pills = Array.Empty<Pill>();
    private readonly StyleBoxFlat _box = new();
    private float _scroll;
    /// <summary>
    /// Non-null only while a glide is running; `_Process` clears it when it arrives, and a drag
    /// clears it when it takes over.
    /// </summary>
    private float? _target;
    /// <summary>
    /// Gesture state: `_held` runs from press to release, `_dragging` is set once a horizontal move
    /// passes the dead zone, and `_cancelled` marks a vertical gesture that the carousel ignores
    /// until release.
    /// </summary>
    private bool _held, _dragging, _cancelled;
    private Vector2 _press;
    private float _pressScroll;
    /// <summary>
    /// Scratch buffers for DrawFade, reused on every call instead of allocated.
    /// </summary>
    private readonly Vector2[] _fadePoints = new Vector2[4];
    private readonly Color[] _fadeColors = new Color[4];

    public PillCarousel()
    {
        // Pass lets unaccepted events, such as a cancelled vertical drag, also reach the parent.
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = true;
        CustomMinimumSize = new Vector2(0, RowHeight);
    }

    /// <summary>
    /// Processing stays off until GlideTo starts a glide.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    internal int Count => _pills.Length;
    private float InnerW => Mathf.Max(0, Size.X - ChevronW * 2);
    /// <summary>
    /// Two pills and one gap fill the inner width, less the peek. For example, Size.X 400 gives
    /// InnerW 352, PillWidth (352-12-40)/2 = 150 and Step 162.
    /// </summary>
    internal float PillWidth => Mathf.Max(0, (InnerW - Gap - PeekPx) / 2);
    private float Step => PillWidth + Gap;
    /// <summary>
    /// With 5 pills at the widths above, 5*162 - 12 - 352 = 446.
    /// </summary>
    internal float MaxScroll => Mathf.Max(0, _pills.Length * Step - Gap - InnerW);
    /// <summary>
    /// The 0.01 keeps float noise from adding a page. For 446/162 = 2.75, ceil(2.74) + 1 = 4 pages.
    /// </summary>
    internal int PageCount => Step > 0 ? Mathf.CeilToInt(MaxScroll / Step - 0.01f) + 1 : 1;
    internal int Page => Step > 0 ? Mathf.Clamp(Mathf.RoundToInt(_scroll / Step), 0, PageCount - 1) : 0;
    /// <summary>
    /// The 0.5 px tolerance hides a chevron once the scroll is within half a pixel of that end.
    /// </summary>
    internal bool ChevronVisible(int side) => side < 0 ? _scroll > 0.5f : _scroll < MaxScroll - 0.5f;
    internal float ScrollX => _scroll;
    internal bool Gliding => _target != null;
    internal PillState StateOf(int index) => _pills[index].State;
    internal float Peek => PeekPx;

    /// <summary>
    /// Counts pills whose whole width lies inside the area between the gutters, allowing half a
    /// pixel of slack at each edge.
    /// </summary>
    internal int FullyVisibleCount()
    {
        int n = 0;
        for (int i = 0; i < _pills.Length; i++)
        {
            float left = i * Step - _scroll;
            if (left >= -0.5f && left + PillWidth <= InnerW + 0.5f) n++;
        }
        return n;
    }

    public void SetPills(Pill[] pills)
    {
        _pills = pills;
        // Re-clamps because a shorter list can shrink MaxScroll below the current offset.
        _scroll = Mathf.Clamp(_scroll, 0, MaxScroll);
        QueueRedraw();
    }

    /// <summary>
    /// A pill left of the view becomes the first slot, and a pill past the right edge becomes the
    /// second slot. For example, index 3 (left 486) with scroll 0 and InnerW 352 gives a target of
    /// 324.
    /// </summary>
    public void ScrollToShow(int index, bool instant)
    {
        float left = index * Step, target = _scroll;
        if (left < _scroll) target = left;
        else if (left + PillWidth > _scroll + InnerW) target = left - Step;
        GlideTo(target, instant);
    }

    private void GlideTo(float to, bool instant)
    {
        // Every scroll target goes through this clamp, so drags, nudges and snaps can't overshoot
        // either end.
        to = Mathf.Clamp(to, 0, MaxScroll);
        // With reduced motion, or when asked for an instant move, the offset jumps straight to the
        // target.
        if (instant || MotionSettings.ReducedMotion)
        {
            _scroll = to; _target = null; SetProcess(false);
        }
        else { _target = to; SetProcess(true); }
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_target is not float to) { SetProcess(false); return; }
        // Exponential easing that is independent of frame rate. At 60 fps, delta ≈ 0.0167 moves
        // about 23% of the remaining distance each frame.
        float s = Mathf.Lerp(_scroll, to, 1 - Mathf.Exp(-16 * (float)delta));
        // Snaps to the target once within half a pixel, then stops processing.
        if (Mathf.Abs(to - s) < 0.5f) { s = to; _target = null; SetProcess(false); }
        _scroll = s;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Left-button press and release come first, so the wheel branch below only sees other
        // buttons. Mouse motion counts only while a press is held.
        if (@event is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            if (b.Pressed) Press(b.Position);
            else if (Release(b.Position)) AcceptEvent();
        }
        else if (@event is InputEventMouseMotion m && _held && Move(m.Position)) AcceptEvent();
        else if (@event is InputEventMouseButton w && w.Pressed)
        {
            // Horizontal and vertical wheel ticks both page by one step.
            if (w.ButtonIndex == MouseButton.WheelLeft || w.ButtonIndex == MouseButton.WheelUp) { Nudge(-1); AcceptEvent(); }
            else if (w.ButtonIndex == MouseButton.WheelRight || w.ButtonIndex == MouseButton.WheelDown) { Nudge(1); AcceptEvent(); }
        }
    }

    internal void Press(Vector2 at)
    {
        _held = true; _dragging = false; _cancelled = false;
        // Remembers where the press began and the offset at that moment, so Move can scroll
        // relative to both.
        _press = at; _pressScroll = _scroll;
    }

    internal bool Move(Vector2 at)
    {
        if (!_held || _cancelled) return false;
        var d = at - _press;
        if (!_dragging)
        {
            // A 12 px dead zone on both axes keeps a tap from turning into a drag.
            if (Mathf.Abs(d.X) < 12f && Mathf.Abs(d.Y) < 12f) return false;
            // A move that is mostly vertical gives the whole gesture up, so Move and Release
            // return false and the event isn't accepted.
            if (Mathf.Abs(d.Y) >= Mathf.Abs(d.X)) { _cancelled = true; return false; }
            // Clearing `_target` stops any running glide, so it can't fight the finger.
            _dragging = true; _target = null;
        }
        _scroll = Mathf.Clamp(_pressScroll - d.X, 0, MaxScroll);
        QueueRedraw();
        return true;
    }

    internal bool Release(Vector2 at)
    {
        if (!_held) return false;
        _held = false;
        if (_dragging)
        {
            _dragging = false;
            float frac = _scroll / Step;
            // Snaps to a page according to drag direction. Going forward, passing 20% of a step
            // advances (frac 1.25 → floor(2.05) = 2). Going back, passing 20% retreats (frac 1.75
            // → floor(1.95) = 1).
            float index = _scroll > _pressScroll ? Mathf.Floor(frac + 0.8f) : Mathf.Floor(frac + 0.2f);
            GlideTo(index * Step, false);
            return true;
        }
        if (_cancelled) return false;

        // Chevrons are checked before pills, since their hit zones overlap the pill area.
        int side = ChevronAt(at);
        if (side != 0) { Nudge(side); return true; }
        int hit = HitTest(at);
        // The price chip's tap region reaches 7 px further left than the drawn chip.
        if (hit >= 0 && _pills[hit].State == PillState.Buy &&
            at.X >= PriceChipRect(hit).Position.X - 7f)
            PriceTapped?.Invoke(hit);
        else if (hit >= 0)
            PillTapped?.Invoke(hit);
        // The event is accepted only when a pill was hit.
        return hit >= 0;
    }

    private void Nudge(int direction)
    {
        // Starts from a running glide's target, so repeated nudges add up instead of restarting
        // from the current position.
        float from = _target ?? _scroll;
        GlideTo((Mathf.Round(from / Step) + direction) * Step, false);
    }

    private int ChevronAt(Vector2 at)
    {
        // The hit zone is ChevronHit wide, wider than the drawn gutter, and it works only while
        // that chevron is visible.
        if (at.Y < 0 || at.Y > PillHeight) return 0;
        if (at.X < ChevronHit && ChevronVisible(-1)) return -1;
        if (at.X > Size.X - ChevronHit && ChevronVisible(1)) return 1;
        return 0;
    }

    internal int HitTest(Vector2 at)
    {
        if (at.Y < 0 || at.Y > PillHeight || at.X < ChevronW || at.X > Size.X - ChevronW || Step <= 0) return -1;
        // Turns the point into content coordinates. With Step 162 and PillWidth 150, x = 155 falls
        // in the gap after pill 0 and returns -1.
        float x = at.X - ChevronW + _scroll;
        int i = (int)(x / Step);
        return i >= _pills.Length || x - i * Step > PillWidth ? -1 : i;
    }

    internal Vector2 PillCenter(int index) => new(ChevronW + index * Step - _scroll + PillWidth / 2, PillHeight / 2);
    /// <summary>
    /// Uses the same layout as drawing, so taps match the drawn chip.
    /// </summary>
    internal Rect2 PriceChipRect(int index) => PriceChip(
        new Rect2(ChevronW + index * Step - _scroll, 0, PillWidth, PillHeight), _pills[index].PriceText);

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "RS0030:Do not use banned APIs",
        Justification = "The drawn baseline is measured, and a rect clips its own text.")]
    private static Rect2 PriceChip(Rect2 pill, string priceText)
    {
        float numberW = UiType.SemiBold.GetStringSize(
            priceText, HorizontalAlignment.Left, -1, UiType.Caption).X;
        float width = PriceChipPadX * 2 + CoinSize + CoinGap + numberW;
        // Right-aligns the chip at PadX - 7 px inside the pill's right edge and centres it
        // vertically. Its width follows the measured price text.
        return new Rect2(pill.End.X - PadX + 7f - width,
                         pill.Position.Y + (pill.Size.Y - PriceChipH) / 2, width, PriceChipH);
    }
    internal Vector2 ChevronCenter(int side) => new(side < 0 ? ChevronW / 2 : Size.X - ChevronW / 2, PillHeight / 2);

    public event Action<int>? PillTapped, PriceTapped;

    public override void _Draw()
    {
        float pill = PillWidth;
        for (int i = 0; i < _pills.Length; i++)
        {
            float left = ChevronW + i * Step - _scroll;
            // Skips pills that lie wholly outside the control.
            if (left + pill < 0 || left > Size.X) continue;
            DrawPill(in _pills[i], new Rect2(left, 0, pill, PillHeight));
        }

        // Pills, then fades, then opaque gutters, then chevrons: the gutters cover pill edges
        // scrolled beneath them.
        bool leftOn = ChevronVisible(-1), rightOn = ChevronVisible(1);
        if (leftOn) DrawFade(ChevronW, 1);
        if (rightOn) DrawFade(Size.X - ChevronW, -1);

        var gutter = RouteStyle.PanelCream;
        DrawRect(new Rect2(0, 0, ChevronW, PillHeight), gutter);
        DrawRect(new Rect2(Size.X - ChevronW, 0, ChevronW, PillHeight), gutter);
        if (leftOn) DrawChevron(-1);
        if (rightOn) DrawChevron(1);

        DrawDots();
    }

    private readonly Vector2[] _chevron = new Vector2[3];

    private void DrawChevron(int side)
    {
        Vector2 c = ChevronCenter(side);
        // The tip points outward, toward the scroll direction of that side.
        float tip = c.X + side * ChevronDepth / 2, back = c.X - side * ChevronDepth / 2;
        _chevron[0] = new Vector2(back, c.Y - ChevronHalfH);
        _chevron[1] = new Vector2(tip, c.Y);
        _chevron[2] = new Vector2(back, c.Y + ChevronHalfH);
        DrawPolyline(_chevron, RouteStyle.TitleWarm, 2.5f, true);
    }

    private void DrawDots()
    {
        int pages = PageCount;
        if (pages < 2) return;
        int page = Page;
        // The dot row is centred horizontally. For 4 pages, the first dot sits 1.5 * DotGap = 18
        // px left of centre.
        float y = PillHeight + Gap, left = Size.X / 2 - (pages - 1) * DotGap / 2;
        var faded = new Color(RouteStyle.TitleWarm, 0.4f);
        for (int i = 0; i < pages; i++)
            DrawCircle(new Vector2(left + i * DotGap, y), DotR, i == page ? RouteStyle.TextDark : faded);
    }

    private void DrawPill(in Pill pill, Rect2 rect)
    {
        bool inUse = pill.State == PillState.InUse;
        // `_box` is one shared StyleBoxFlat that the chip drawing below also changes, so each use
        // sets the properties it relies on first.
        _box.BgColor = RouteStyle.PanelInset;
        _box.BorderColor = RouteStyle.AccentOrange;
        _box.SetBorderWidthAll(inUse ? 3 : 0);
        _box.SetCornerRadiusAll((int)(PillHeight / 2));
        DrawStyleBox(_box, rect);

        var font = UiType.SemiBold;
        float midY = rect.Position.Y + rect.Size.Y / 2;
        // Right edge for the action content, shared with PriceChip's alignment.
        float right = rect.End.X - PadX + 7f;

        if (pill.State == PillState.Buy)
        {
            DrawBuyPill(in pill, rect, midY);
            return;
        }

        // Left x of whatever is drawn at the right; the name's width is limited to stop 8 px
        // before it.
        float actionStart;
        switch (pill.State)
        {
            case PillState.Use:
            {
                float useW = font.GetStringSize(UseText, HorizontalAlignment.Left, -1, UiType.Caption).X;
                var chip = new Rect2(right - useW - ChipPadX * 2, midY - ChipH / 2,
                                     useW + ChipPadX * 2, ChipH);
                _box.BgColor = RouteStyle.AccentOrange;
                _box.SetBorderWidthAll(0);
                _box.SetCornerRadiusAll((int)(ChipH / 2));
                DrawStyleBox(_box, chip);
                DrawText(UseText, chip.Position.X + ChipPadX, midY,
                         UiType.Caption, RouteStyle.PanelCream);
                actionStart = chip.Position.X;
                break;
            }
            case PillState.InUse:
            {
                float inUseW = font.GetStringSize(InUseText, HorizontalAlignment.Left, -1, UiType.Caption).X;
                actionStart = right - ChipPadX - inUseW;
                DrawText(InUseText, actionStart, midY, UiType.Caption, RouteStyle.AccentOrange);
                break;
            }
            // Covers Locked and any state other than Buy, Use and InUse: lock text right-aligned,
            // with the lock icon 6 px to its left.
            default:
            {
                float lockW = font.GetStringSize(pill.LockText, HorizontalAlignment.Left, -1, UiType.Caption).X;
                float lockX = right - ChipPadX - lockW;
                DrawText(pill.LockText, lockX, midY, UiType.Caption, RouteStyle.TitleWarm);
                actionStart = lockX - LockSize - 6f;
                var tex = Icons.SvgTexture("lock", LockSvg, 24f, LockSize);
                if (tex != null) Icons.DrawSharp(this, tex, new Vector2(actionStart + LockSize / 2, midY), RouteStyle.TitleWarm);
                break;
            }
        }

        const float textGap = 8f;
        float textWidth = actionStart - textGap - (rect.Position.X + PadX);
        // The name size is fitted between Body and Caption so it fits the width left over.
        int size = UiType.FitSize(font, pill.Name, UiType.Body, UiType.Caption, textWidth);
        DrawText(pill.Name, rect.Position.X + PadX, midY, size,
                 pill.State == PillState.Locked ? RouteStyle.TitleWarm : RouteStyle.TextDark, textWidth);
    }

    private void DrawBuyPill(in Pill pill, Rect2 rect, float midY)
    {
        // Buy pills use two lines: the name above the middle, and the lock icon with LockText
        // below, both to the left of the price chip.
        var chip = PriceChip(rect, pill.PriceText);
        _box.BgColor = RouteStyle.PanelCream;
        _box.BorderColor = RouteStyle.AccentOrange;
        _box.SetBorderWidthAll(2);
        _box.SetCornerRadiusAll((int)(PriceChipH / 2));
        DrawStyleBox(_box, chip);

        float coinX = chip.Position.X + PriceChipPadX + CoinSize / 2;
        CoinIcon.DrawCoin(this, new Vector2(coinX, midY), CoinSize);
        DrawText(pill.PriceText, coinX + CoinSize / 2 + CoinGap, midY, UiType.Caption, RouteStyle.TextDark);

        float left = rect.Position.X + PadX;
        float titleWidth = chip.Position.X - 8f - left;
        int size = UiType.FitSize(UiType.SemiBold, pill.Name,
                                  UiType.Body, UiType.Caption, titleWidth);
        DrawText(pill.Name, left, midY - BuyLineOffset, size, RouteStyle.TitleWarm, titleWidth);

        float lineY = midY + BuyLineOffset;
        var tex = Icons.SvgTexture("lock", LockSvg, 24f, LockSize);
        if (tex != null) Icons.DrawSharp(this, tex, new Vector2(left + LockSize / 2 - 2, lineY), RouteStyle.TitleWarm);
        DrawText(pill.LockText, left + LockSize + 2, lineY, UiType.Caption, RouteStyle.TitleWarm,
                 titleWidth - LockSize - 2);
    }

    private void DrawText(string text, float x, float midY, int size, Color color, float width = -1)
    {
        var font = UiType.SemiBold;
        // Centres the glyphs on midY by placing the baseline halfway across the ascent/descent
        // span. A width of -1 puts no limit on the string's width.
        float baseline = midY + (font.GetAscent(size) - font.GetDescent(size)) / 2;
        DrawString(font, new Vector2(x, baseline), text, HorizontalAlignment.Left, width, size, color);
    }

    private void DrawFade(float edgeX, float inward)
    {
        var solid = new Color(RouteStyle.PanelCream, FadeEdgeAlpha);
        var clear = new Color(solid, 0);
        // `inward` is +1 for the left fade and -1 for the right. The quad fades from partly
        // transparent cream at the edge to clear FadeW px in.
        float innerX = edgeX + inward * FadeW;
        _fadePoints[0] = new Vector2(edgeX, 0);
        _fadePoints[1] = new Vector2(innerX, 0);
        _fadePoints[2] = new Vector2(innerX, PillHeight);
        _fadePoints[3] = new Vector2(edgeX, PillHeight);
        _fadeColors[0] = solid; _fadeColors[1] = clear;
        _fadeColors[2] = clear; _fadeColors[3] = solid;
        DrawPolygon(_fadePoints, _fadeColors);
    }
}
