using Godot;
using System;
using System.Collections.Generic;

namespace ArrowFlow.UI;

/// <summary>
/// Split-flap counter digits — rectangular alphanumeric display digit transitions
/// that move DOWNWARD: each changed position folds from its current digit to the new
/// one over two stages while the static lower half shows the incoming digit.
/// This node owns the reveal strip and only lives while a flip is running;
/// once it stops it is invisible and inert.
/// </summary>
internal sealed partial class FlipDigits : Control
{
    // --- clocks and pacing (calibration) ---------------------------------------------------
    internal const double DigitSec = 0.28;     // one split-flap completion
    internal const double StaggerSec = 0.045;  // delay between adjacent digits
    internal const double FadeSec = 0.15;      // reduced-motion replacement fade
    internal const int MaxCells = 12;          // enough for any long campaign payout

    // Digits 0..9 plus index 10 = blank.
    private static readonly string[] Glyphs =
        ["0","1","2","3","4","5","6","7","8","9"," "];
    /// <summary>
    /// Swappable clock in seconds; every start time, the end time and the draw phase are read from
    /// it, so replacing it moves the whole animation together.
    /// </summary>
    internal static Func<double> NowSec = () => Time.GetTicksMsec() / 1000.0;

    private const int Blank = 10;

    // Per-cell state, fixed at Start and read by both half views.
    private readonly int[] _old = new int[MaxCells];
    private readonly int[] _new = new int[MaxCells];
    private readonly float[] _cellX = new float[MaxCells];
    private readonly float[] _cellW = new float[MaxCells];
    private readonly float[] _oldX = new float[MaxCells];
    private readonly float[] _newX = new float[MaxCells];
    private readonly double[] _start = new double[MaxCells];
    private int _cells;
    private double _end;
    private bool _fade;
    private float _cy;
    private float _half;
    private Font _font;
    private int _size;
    private Color _ink;
    private Color _card;
    private readonly FlipHalf _top;
    private readonly FlipHalf _bottom;

    internal bool Running { get; private set; }
    internal bool FadeMode => _fade;
    internal int ActiveCells { get; private set; }
    internal int RedrawRequests { get; private set; }

    internal Func<bool> CanDraw;

    public FlipDigits()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        _top = new FlipHalf(this, top: true);
        _bottom = new FlipHalf(this, top: false);
        AddChild(_top);
        AddChild(_bottom);
        SetProcess(false);
    }

    /// <summary>
    /// Plan the per-cell flips. Returns false (and starts nothing) when the values are
    /// negative, equal, or too long — the caller hard-snaps in that case. A leading top-up
    /// that adds a new digit renders with the fresh cell hidden until its turn begins.
    /// </summary>
    internal bool Start(long oldValue, long newValue, float textX, float centerY,
        Font font, int size, Color ink, Color card, bool reducedMotion)
    {
        if (oldValue < 0 || newValue < 0 || oldValue == newValue) return false;
        string oldStr = oldValue.ToString();
        string newStr = newValue.ToString();
        // The per-cell arrays hold MaxCells entries, so a longer value is refused instead of
        // overrunning them.
        if (newStr.Length > MaxCells) return false;
        double now = NowSec();

        // Right-align the new digits over the old ones by string offset.
        int changed = 0;
        for (int i = 0; i < newStr.Length; i++)
        {
            // Right-aligns by string offset. For 95 to 105, cell 0 gets o = -1 and becomes Blank,
            // cell 1 pairs 0 with 9, and cell 2 pairs 5 with 5.
            int o = oldStr.Length - (newStr.Length - i);
            _new[i] = newStr[i] - '0';
            _old[i] = o >= 0 ? oldStr[o] - '0' : Blank;
            _start[i] = -1;
            // The cell's left edge is textX plus the width of every new character before it, so
            // cells follow the font's real advances.
            _cellX[i] = textX + LeagueArt.Width(font, newStr.Remove(i), size);
            _cellW[i] = LeagueArt.Width(font, Glyphs[_new[i]], size);
            _newX[i] = _cellX[i];
            _oldX[i] = _old[i] == Blank ? _cellX[i]
                : _cellX[i] + (_cellW[i] - LeagueArt.Width(font, Glyphs[_old[i]], size)) * 0.5f;
            if (_old[i] != _new[i]) changed++;
        }
        // This can still be zero when only leading digits are dropped, as with 105 to 5.
        if (changed == 0) return false;

        _cells = newStr.Length;
        // Stagger order is right..left so the rightmost digit moves first.
        int order = 0;
        for (int i = _cells - 1; i >= 0; i--)
        {
            // With reduced motion every changed cell starts at now, so all the fades run together.
            if (_old[i] != _new[i]) _start[i] = now + (order++) * (reducedMotion ? 0 : StaggerSec);
        }
        _fade = reducedMotion;
        double last = now + (changed - 1) * (reducedMotion ? 0 : StaggerSec);
        // For example, 3 changed cells give now + 2 × 0.045 + 0.28 = now + 0.37 s.
        _end = last + (reducedMotion ? FadeSec : DigitSec);

        _font = font; _size = size; _ink = ink; _card = card;
        _cy = centerY;
        // Each half is 0.625 × size tall, so the two halves together cover 1.25 × size around the
        // divide.
        _half = size * 0.625f;
        ActiveCells = changed;
        RedrawRequests = 0;

        // The halves span every cell plus a small margin on each side.
        float width = _cellX[_cells - 1] + _cellW[_cells - 1] - textX + 4f;
        _top.Position = new Vector2(textX - 2f, _cy - _half);
        _top.Size = new Vector2(width, _half);
        _bottom.Position = new Vector2(textX - 2f, _cy);
        _bottom.Size = new Vector2(width, _half);

        Running = true;
        Visible = true;
        SetProcess(true);
        Redraw();
        return true;
    }

    public override void _Process(double delta)
    {
        // Once the last cell's flip has finished, the node hides and stops processing.
        if (NowSec() >= _end) { Stop(); return; }
        // With no CanDraw callback set, it redraws every frame.
        if (CanDraw?.Invoke() ?? true) Redraw();
    }

    internal void Stop()
    {
        Running = false;
        ActiveCells = 0;
        Visible = false;
        SetProcess(false);
    }

    private void Redraw()
    {
        _top.QueueRedraw();
        _bottom.QueueRedraw();
        RedrawRequests++;
    }

    /// <summary>
    /// Draw one half of every running cell. Coordinates are in this node's space; the half
    /// passes its own position as origin, which is subtracted before drawing.
    /// </summary>
    internal void DrawHalf(CanvasItem ci, bool top, Vector2 origin, double now)
    {
        if (_font == null) return;
        float hh = _half;
        // The halves pass their own position, and subtracting it lets the cell coordinates stay in
        // this node's space.
        ci.DrawSetTransform(-origin);
        for (int i = 0; i < _cells; i++)
        {
            // Unchanged cells keep start = -1 and draw nothing, not even their card.
            if (_start[i] < 0) continue;
            float x = _cellX[i] - 1f, w = _cellW[i] + 2f;
            // Cells still waiting for their stagger turn clamp to t = 0 and show the old top with
            // no fold.
            double t = Math.Clamp((now - _start[i]) / (_fade ? FadeSec : DigitSec), 0.0, 1.0);
            ci.DrawRect(new Rect2(x, top ? _cy - hh : _cy, w, hh), _card);
            if (_fade)
            {
                // Reduced motion: hard-swap via a quick crossfade, no fold geometry.
                DrawGlyph(ci, _old[i], _oldX[i], 1f - (float)t);
                DrawGlyph(ci, _new[i], _newX[i], (float)t);
                continue;
            }
            float eased = (float)(t * t * (3 - 2 * t)); // smoothstep for the fold
            // The phase runs from 0 to π. While cos > 0 the old top flap is falling; after that,
            // the new bottom flap unfolds.
            float phase = Mathf.Tau * 0.5f * eased;
            float cos = Mathf.Cos(phase), sin = Mathf.Sin(phase);

            if (!top) // Bottom: old digit stays shaded until the new flap falls past the divide.
            {
                DrawGlyph(ci, _old[i], _oldX[i], 1f);
                if (cos > 0f)
                    ci.DrawRect(new Rect2(x, _cy, w, hh), new Color(_ink, 0.16f * sin));
                else
                {
                    // Falling flap glyph, same flip transform as its top half.
                    float bs = -cos;
                    // bs rises from 0 to 1 as cos goes from 0 to -1, so the new lower flap grows
                    // down from the divide.
                    ci.DrawRect(new Rect2(x, _cy, w, hh * bs), _card);
                    DrawFlapGlyph(ci, origin, _new[i], _newX[i], bs);
                    ci.DrawRect(new Rect2(x, _cy, w, hh * bs), new Color(_ink, 0.16f * (1 - bs)));
                }
                ci.DrawLine(new Vector2(x, _cy), new Vector2(x + w, _cy), new Color(_ink, 0.22f * sin));
                continue;
            }

            // Top half: incoming digit static underneath, then the displaced old top arcs
            // downward as it shears flat (its glyph compresses with cos).
            DrawGlyph(ci, _new[i], _newX[i], 1f);
            if (cos > 0f)
            {
                // Shadow over the part of the top half the shrinking flap has uncovered; it fades
                // as the flap flattens.
                ci.DrawRect(new Rect2(x, _cy - hh, w, hh - hh * cos),
                    new Color(_ink, 0.14f * cos));
                ci.DrawRect(new Rect2(x, _cy - hh * cos, w, hh * cos), _card);
                DrawFlapGlyph(ci, origin, _old[i], _oldX[i], cos);
            }
            ci.DrawLine(new Vector2(x, _cy), new Vector2(x + w, _cy), new Color(_ink, 0.22f * sin));
        }
        ci.DrawSetTransform(Vector2.Zero);
    }

    private void DrawGlyph(CanvasItem ci, int digit, float x, float alpha)
    {
        if (digit == Blank || alpha <= 0f) return;
        ci.DrawString(_font, new Vector2(x, _cy + _size * 0.35f), Glyphs[digit],
            HorizontalAlignment.Left, -1, _size, new Color(_ink, alpha));
    }

    // Compress a glyph vertically about the divide so it looks like a folding flap.
    private void DrawFlapGlyph(CanvasItem ci, Vector2 origin, int digit, float x, float scale)
    {
        // A near-flat flap is skipped so that no zero-height glyph is drawn.
        if (scale < 0.02f) return;
        // Maps y to scale·y + _cy·(1 − scale), so the divide line at _cy stays fixed while the
        // glyph squashes toward it.
        ci.DrawSetTransform(new Vector2(-origin.X, _cy - scale * _cy - origin.Y), 0f,
            new Vector2(1f, scale));
        DrawGlyph(ci, digit, x, 1f);
        ci.DrawSetTransform(-origin);
    }

    /// <summary>Half view — paints its slice of the parent node's current flip frame.</summary>
    private sealed partial class FlipHalf : Control
    {
        private readonly FlipDigits _owner;
        private readonly bool _top;

        public FlipHalf(FlipDigits owner, bool top)
        {
            _owner = owner; _top = top;
            // Clipping keeps each half's drawing inside its own slice of the divide.
            ClipContents = true;
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // Skips drawing after Stop, since the cell data from the last Start may still be
            // present.
            if (_owner.Running)
                _owner.DrawHalf(this, _top, Position, NowSec());
        }
    }
}
