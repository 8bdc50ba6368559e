using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Procedurally drawn flag avatar tiles. Every mark is a handful of draw calls on a 128 unit design square that is
/// scaled to the target rect, so one code path serves every tile size without art assets.
///
/// All ink is clipped to a rounded 120 unit square: a polygon that is not fully inside it is cut against the tile
/// outline (Sutherland-Hodgman against a convex polygon), and stripes are drawn as flush, slightly overlapping bands
/// so no seam shows.
///
/// Motion is slow and made of independent phases (nudges, spins, twinkles, climbs, waves) plus an occasional sheen
/// band crossing the tile. With reduced motion on, the clock is held at t = 0.
/// </summary>
public static class FlagAvatarArt
{
    // ---- Tile geometry ---------------------------------------------------------------------------------------------

    /// <summary>The tile is drawn on a 128 unit design square and scaled to the rect.</summary>
    private const float Design = 128f;

    /// <summary>A rect smaller than this draws nothing.</summary>
    private const float TileMin = 4f;

    ///<summary>The visible square (design units).</summary>
    private const float TileSide = 120f;

    ///<summary>Corner radius of that square.</summary>
    private const float TileRadius = 30f;

    /// <summary>Segments per rounded corner of the tile outline.</summary>
    private const int CornerSteps = 8;

    /// <summary>Segments per stroke end cap.</summary>
    private const int CapSteps = 8;

    /// <summary>Segments on the outside of a stroke joint.</summary>
    private const int JoinSteps = 6;

    ///<summary>Facets on a disc drawn as a polygon.</summary>
    private const int CircleSteps = 16;

    ///<summary>The transform state of the shape being drawn; reset before and after every flag.</summary>
    private static Vector2 _origin = Vector2.Zero;
    private static Vector2 _pivot = Vector2.Zero;
    private static Vector2 _shift = Vector2.Zero;
    private static float _sin = 0f;

    /// <summary>The visible square's screen bounds, used to skip shapes that cannot touch the tile.</summary>
    private static Rect2 _tileBox = new Rect2(Vector2.Zero, Vector2.One);

    private const int MaxPoints = 128;
    /// <summary>
    /// 128 / 13 gives thirteen stripes exactly filling the design height, and seven of them the
    /// canton.
    /// </summary>
    private const float StripeH = 9.846154f;
    private const float CantonW = 64f;
    private const float WaveSteps = 8f;

    public static void Draw(CanvasItem ci, FlagAvatar flag, Rect2 rect, double t, float alpha = 1f)
    {
        float scale = Mathf.Min(rect.Size.X, rect.Size.Y);
        // Tiles under 4 px, and fully transparent draws, return before any static state is
        // touched.
        if (scale < TileMin || alpha <= 0f)
        {
            return;
        }
        if (MotionSettings.ReducedMotion)
        {
            // Pinning t at 0 freezes every phase at its rest frame rather than at whatever moment
            // the setting changed.
            t = 0.0;
        }
        _ci = ci;
        _k = scale / Design;
        // The design square is centred in the rect on its shorter side, so a 200 x 100 rect draws
        // a 100 px tile, offset 50 px horizontally.
        _origin = rect.GetCenter() - new Vector2(scale, scale) * 0.5f;
        _alpha = alpha;
        // The transform is reset before drawing, because a flag that throws or forgets ResetXf
        // would otherwise leak its rotation or shift into the next tile.
        ResetXf();
        for (var i = 0; i < TileShape.Length; i++)
        {
            Tile[i] = TileLoop[i] = _origin + TileShape[i] * _k;
        }
        // Repeats the first point so the outline polyline closes.
        TileLoop[TileShape.Length] = Tile[0];
        // The tile occupies design (4, 4) to (124, 124); this box is used to cull shapes that
        // cannot touch it.
        _tileBox = new Rect2(_origin + new Vector2(4f, 4f) * _k, new Vector2(TileSide, TileSide) * _k); // design (4, 4)-(124, 124)

        FlagsDrawn++;
        var drawn = DrawFlag(flag.Number, t);
        // The sheen must cross the tile unrotated and unshifted, whatever the flag left behind.
        ResetXf();
        DrawSheen(t, drawn.seed);
        // the tile's outline in the flag's darker back colour
        _ci.DrawPolyline((ReadOnlySpan<Vector2>)TileLoop, Fade(drawn.back, 0.55f), Mathf.Max(1f, 3f * _k), true);
    }

    /// <summary>How many flags have been drawn.</summary>
    internal static int FlagsDrawn { get; private set; }

    // ---- Motion ----------------------------------------------------------------------------------------------------

    ///<summary>False when reduced motion holds the clock still.</summary>
    public static bool Animates => !MotionSettings.ReducedMotion;

    /// <summary>0..1 through a loop that starts at `begin` (negative before it).</summary>
    private static float Phase(double t, double dur, double begin = 0.0)
    {
        // The -1 sentinel before `begin` lets callers choose a resting value; Spin and the stripe
        // scroll clamp it to 0.
        if (t < begin)
        {
            return -1f;
        }
        // Keeps only the fractional part, so t = 7.5 with dur = 3 and begin = 0 gives 0.5.
        var pos = (t - begin) / dur;
        return (float)(pos - Math.Floor(pos));
    }

    /// <summary>
    /// Easing through cubic-bezier(x1, y1, x2, y2), solved by a guarded Newton's method on x(s) = u.
    /// </summary>
    private static float Bezier(float u, float x1, float y1, float x2, float y2)
    {
        if (u <= 0f)
        {
            return 0f;
        }
        if (u >= 1f)
        {
            return 1f;
        }
        // u itself is the first guess because x(s) stays close to s for these gentle control
        // points.
        var s = u;
        for (var i = 0; i < 6; i++)
        {
            var error = Cubic(s, x1, x2) - u;
            var slope = CubicSlope(s, x1, x2);
            // Stops once within 1e-4 of u, or before dividing by a nearly flat slope.
            if (Mathf.Abs(error) < 1e-4f || Mathf.Abs(slope) < 1e-5f)
            {
                break;
            }
            // Clamping keeps each Newton step on the curve's own [0, 1] parameter range.
            s = Mathf.Clamp(s - error / slope, 0f, 1f);
        }
        return Cubic(s, y1, y2);
    }

    private static float Cubic(float s, float a, float b)
    {
        // The Bezier polynomial with its end points fixed at 0 and 1, so only the two control
        // values are passed.
        return (3f * (1f - s) * (1f - s) * s * a) + (3f * (1f - s) * s * s * b) + (s * s * s);
    }

    private static float CubicSlope(float s, float a, float b)
    {
        return (3f * (1f - s) * (1f - s) * a) + (6f * (1f - s) * s * (b - a)) + (3f * s * s * (1f - b));
    }

    /// <summary>ease-in-out there and back: 0 -> 1 -> 0 across `phase` in [0, 1).</summary>
    private static float ThereAndBack(float phase)
    {
        if (phase < 0f)
        {
            return 0f;
        }
        // Each half runs the same ease over twice the speed; phase 0.25 maps to Bezier(0.5) on the
        // way out, and 0.75 to 1 minus the same value on the way back.
        return phase < 0.5f ? Bezier(phase * 2f, 0.45f, 0f, 0.55f, 1f) : 1f - Bezier((phase - 0.5f) * 2f, 0.45f, 0f, 0.55f, 1f);
    }

    ///<summary>An offset that goes out and back once per cadence.</summary>
    private static Vector2 Nudge(double t, float dx, float dy, double dur = 3.2)
    {
        return new Vector2(dx, dy) * ThereAndBack(Phase(t, dur));
    }

    ///<summary>Full, dim briefly, back (1 -> 0.72 -> 1).</summary>
    private static float Breathe(double t, double dur = 4.0)
    {
        return 1f - (0.28f * ThereAndBack(Phase(t, dur)));
    }

    ///<summary>0.35..1 twinkle, resting at 0.9 until its start time.</summary>
    private static float Twinkle(double t, double begin, double dur)
    {
        var p = Phase(t, dur, begin);
        // Shown brightness dips from 1 down to 0.35 and back within each cycle.
        return p < 0f ? 0.9f : 0.35f + (0.65f * (1f - ThereAndBack(p)));
    }

    ///<summary>Rises from `low` to 1 at `peak`, settles back to `low` by `settle`, then idles until the next cycle.</summary>
    private static float Pulse(double t, double dur, double begin, float low, float peak, float settle)
    {
        var p = Phase(t, dur, begin);
        // Before `begin` the value rests at `low`, so staggered pulses start dim rather than
        // bright.
        if (p < 0f || p >= settle)
        {
            return low;
        }
        // With low 0.55, peak 0.2 and settle 0.45, p = 0.1 gives 0.775, p = 0.2 gives 1, and from
        // p = 0.45 the value rests at 0.55.
        return p < peak ? Mathf.Lerp(low, 1f, p / peak) : Mathf.Lerp(1f, low, (p - peak) / (settle - peak));
    }

    /// <summary>The arrowhead's fly-out: out by `dx`, flipped to the other side in an instant, then back in, idle for the rest of the cycle.</summary>
    private static float Fly(double t, float dx, double dur)
    {
        var p = Phase(t, dur);
        // The arrow sits at rest for 35 percent of the cycle before leaving and for 20 percent
        // after it returns.
        if (p < 0.35f || p >= 0.8f)
        {
            return 0f;
        }
        if (p < 0.55f)
        {
            return dx * Bezier((p - 0.35f) / 0.2f, 0.55f, 0f, 0.9f, 0.6f);
        }
        // The 0.0001-wide lerp jumps from +dx to -dx, so an arrow that left one side reappears on
        // the other; dx = 140 is more than a tile width, so the jump happens off screen.
        return p < 0.5501f
            ? Mathf.Lerp(dx, -dx, (p - 0.55f) / 0.0001f)
            : -dx + (dx * Bezier((p - 0.5501f) / 0.2499f, 0.1f, 0.4f, 0.45f, 1f));
    }

    /// <summary>A clockwise turn of `degrees` each `dur`, in radians.</summary>
    private static float Spin(double t, double dur, float degrees = 360f)
    {
        // Degrees below 360 give a partial turn that snaps back each cycle; 72 fits a five-pointed
        // star and 45 an eight-ray sun, so the snap cannot be seen.
        return Mathf.DegToRad(degrees * Mathf.Max(0f, Phase(t, dur)));
    }

    // ---- The one transform every shape goes through --------------------------------------------------------------

    private static void ResetXf()
    {
        _pivot = _shift = Vector2.Zero;
        _cos = 1f;
        _sin = 0f;
    }

    /// <summary>Every point through Map turns around (cx, cy) by `radians` (design units).</summary>
    private static void Rotate(float radians, float cx = Design * 0.5f, float cy = Design * 0.5f)
    {
        _pivot = new Vector2(cx, cy);
        _cos = MathF.Cos(radians);
        _sin = MathF.Sin(radians);
    }

    private static Vector2 Map(Vector2 p)
    {
        var q = p - _pivot;
        // Rotates about the pivot, then adds the shift, both in design units, before scaling to
        // screen.
        q = new Vector2((q.X * _cos) - (q.Y * _sin), (q.X * _sin) + (q.Y * _cos)) + _pivot + _shift;
        return _origin + (q * _k);
    }

    private static Vector2 Map(float x, float y)
    {
        return Map(new Vector2(x, y));
    }

    /// <summary>The screen colour of `c` at `a`, riding the tile's fade on top of its own alpha.</summary>
    private static Color Fade(Color c, float a = 1f)
    {
        // Multiplies, so a colour already dimmed by With fades further with the whole tile.
        return new Color(c.R, c.G, c.B, c.A * a * _alpha);
    }

    private static Color With(Color c, float a)
    {
        return new Color(c.R, c.G, c.B, c.A * a);
    }

    // ---- Drawing: one polygon fill, reused buffers, clipped only when a shape reaches past the tile ---------------

    ///<summary>
    /// The one place filled polygons in BufA land: skipped when they miss the tile, clipped to the rounded tile unless
    /// they lie fully inside it, and dropped when degenerate.
    /// </summary>
    private static void FillScreen(int n, Color color)
    {
        // Also guards Bounds, which reads points[0] and would see stale data for an empty buffer.
        if (n < 3 || color.A <= 0.002f)
        {
            return;
        }
        var box = Bounds(BufA, n);
        // A shape whose screen box misses the tile cannot show, so it is skipped before any
        // clipping work.
        if (!box.Intersects(_tileBox))
        {
            return;
        }
        // Only shapes reaching past the tile pay for clipping; a box with every corner inside
        // draws as is.
        n = InsideTile(box) ? n : ClipToTile(n, false);
        // Clipping can leave a sliver or a single edge; anything under a quarter square pixel of
        // area is dropped.
        if (n < 3 || Mathf.Abs(SignedArea(BufA, n)) < 0.25f)
        {
            return;
        }
        _ci.DrawColoredPolygon(BufA[..n], color);
    }

    ///<summary>Fill a polygon already in design units, through whatever transform is live.</summary>
    private static void Fill(ReadOnlySpan<Vector2> points, Color color)
    {
        for (var i = 0; i < points.Length; i++)
        {
            BufA[i] = Map(points[i]);
        }
        FillScreen(points.Length, Fade(color));
    }

    ///<summary>Fill a polygon in its own coordinates, drawn at (x, y) scaled by `scale` (stars, suns, the maple leaf).</summary>
    private static void Fill(ReadOnlySpan<Vector2> points, float x, float y, float scale, Color color)
    {
        for (var i = 0; i < points.Length; i++)
        {
            BufA[i] = Map(x + (points[i].X * scale), y + (points[i].Y * scale));
        }
        FillScreen(points.Length, Fade(color));
    }

    private static void Rect(float x, float y, float w, float h, Color color)
    {
        BufA[0] = Map(x, y);
        BufA[1] = Map(x + w, y);
        BufA[2] = Map(x + w, y + h);
        BufA[3] = Map(x, y + h);
        FillScreen(4, Fade(color));
    }

    ///<summary>Fills the whole rounded tile.</summary>
    private static void Background(Color color)
    {
        _ci.DrawColoredPolygon(Tile, Fade(color));
    }

    ///<summary>A filled disc: Godot's own circle when it lies fully inside the tile, otherwise a clipped polygon.</summary>
    private static void Circle(float x, float y, float r, Color color)
    {
        var d = Map(x, y);
        var radius = r * _k;
        // Godot's circle is used only when no clipping is needed; otherwise a 16-facet polygon
        // goes through FillScreen.
        if (InsideTile(new Rect2(d - (new Vector2(radius, radius)), new Vector2(radius, radius) * 2f)))
        {
            _ci.DrawCircle(d, radius, Fade(color), true, -1f, true);
            return;
        }
        for (var i = 0; i < CircleSteps; i++)
        {
            BufA[i] = d + (UnitCircle[i] * radius);
        }
        FillScreen(CircleSteps, Fade(color));
    }

    /// <summary>A circle outline of the given width.</summary>
    private static void RingStroke(float x, float y, float r, float width, Color color)
    {
        _ci.DrawArc(Map(x, y), r * _k, 0f, Mathf.Tau, 48, Fade(color), width * _k, true);
    }

    ///<summary>One five pointed star: 10 vertices alternating full and 0.45 radius, first ray straight up.</summary>
    private static void Star(float x, float y, float r, Color color)
    {
        Fill(UnitStar, x, y, r, color);
    }

    ///<summary>Three horizontal thirds, each padded half a unit into the next so no seam shows.</summary>
    private static void HBands(Color a, Color b, Color c)
    {
        var s = Design / 3f;
        Rect(0f, 0f, Design, s + 0.5f, a);
        Rect(0f, s, Design, s + 0.5f, b);
        Rect(0f, 2f * s, Design, s + 0.5f, c);
    }

    ///<summary>Three vertical thirds, padded like HBands.</summary>
    private static void VBands(Color a, Color b, Color c)
    {
        var s = Design / 3f;
        Rect(0f, 0f, s + 0.5f, Design, a);
        Rect(s, 0f, s + 0.5f, Design, b);
        Rect(2f * s, 0f, s + 0.5f, Design, c);
    }

    ///<summary>
    /// A round-capped stroke: its prebuilt outline as one fill when it sits fully inside the tile, otherwise a disc at
    /// every point joined by a quad per segment, each clipped to the tile.
    /// </summary>
    private static void DrawStroke(Stroke stroke, Color color)
    {
        var outline = stroke.Outline;
        for (var i = 0; i < outline.Length; i++)
        {
            BufA[i] = Map(outline[i]);
        }
        var box = Bounds(BufA, outline.Length);
        if (!box.Intersects(_tileBox))
        {
            return;
        }
        if (InsideTile(box))
        {
            // The whole outline draws as one polygon only when it needs no clipping; a
            // self-overlapping outline would show seams if clipped as a whole.
            _ci.DrawColoredPolygon(BufA[..outline.Length], Fade(color));
            return;
        }
        // Past the tile edge, the stroke is rebuilt from convex pieces, a disc at each point and a
        // quad per segment, because Sutherland-Hodgman only handles convex subjects.
        var half = stroke.Width / 2f * _k;
        var points = stroke.Points;
        for (var i = 0; i < points.Length; i++)
        {
            var c = Map(points[i]);
            for (var s = 0; s < CircleSteps; s++)
            {
                BufA[s] = c + (UnitCircle[s] * half);
            }
            FillScreen(CircleSteps, Fade(color));
            if (i > 0)
            {
                var from = Map(points[i - 1]);
                var f = c - from;
                // Two equal consecutive points would give a zero direction; the stroke data never
                // repeats a point.
                f = f.Normalized();
                var o = f.Orthogonal() * half;
                BufA[0] = from + o;
                BufA[1] = c + o;
                BufA[2] = c - o;
                BufA[3] = from - o;
                FillScreen(4, Fade(color));
            }
        }
    }

    ///<summary>Strokes an arrow, over its shadow drawn 2 design units lower when one is given.</summary>
    private static void Arrow(Stroke[] shadow, Stroke[] arrow, Color color)
    {
        if (shadow.Length != 0)
        {
            // The shift is saved and restored, so a nudge or fly offset already set by the flag
            // carries into both the shadow and the arrow.
            var rest = _shift;
            _shift += new Vector2(0f, 2f);
            foreach (var s in shadow)
            {
                DrawStroke(s, Shadow);
            }
            _shift = rest;
        }
        foreach (var a in arrow)
        {
            DrawStroke(a, color);
        }
    }

    /// <summary>One stroke per polyline, built once at class load, so a frame allocates no outlines.</summary>
    private static Stroke[] Arrow(float width, params float[][] lines)
    {
        return Array.ConvertAll(lines, xy => new Stroke(width, xy));
    }

    ///<summary>An open antialiased polyline through Line[..n].</summary>
    private static void Polyline(int n, Color color, float width)
    {
        _ci.DrawPolyline((ReadOnlySpan<Vector2>)Line[..n], Fade(color), width * _k, true);
    }

    // ---- The sheen ---------------------------------------------------------------------------------------------

    ///<summary>A faint white band that crosses the tile once per cycle (6 + seed % 3 seconds, offset by the seed) and is gone after 45 percent of it.</summary>
    private static void DrawSheen(double t, int seed)
    {
        // The seed sets both the period (6 to 8 s) and the start delay (0 to 4 s), so neighbouring
        // tiles do not sweep in step.
        var p = Phase(t, 6 + (seed % 3), (seed * 0.7) % 4.0);
        if (p < 0f || p >= 0.45f)
        {
            return;
        }

        // The left edge moves from -90 to 190 across the visible 45 percent, so the 60 unit band
        // with its 20 degree skew starts and ends fully off the tile.
        var l = -90f + (280f * (p / 0.45f)); // the band's left edge along the top, design units
        var trans = Fade(Godot.Colors.White, 0f);
        var bar = Fade(Godot.Colors.White, 0.22f);
        for (var i = 0; i < 2; i++)
        {
            var a = l + (30f * i);
            var b = a + 30f;
            BufA[0] = Map(a, 0f);
            BufA[1] = Map(b, 0f);
            BufA[2] = Map(b - (SkewTan * Design), Design);
            BufA[3] = Map(a - (SkewTan * Design), Design);
            // Each half ramps between clear and 0.22 white in opposite directions, giving a band
            // that is brightest in the middle and fades at both sides.
            ColA[0] = ColA[3] = i == 0 ? trans : bar;
            ColA[1] = ColA[2] = i == 0 ? bar : trans;
            var box = Bounds(BufA, 4);
            if (!box.Intersects(_tileBox))
            {
                continue;
            }
            // The sheen is always clipped, never drawn unclipped, because its quads always reach
            // past the tile.
            var m = ClipToTile(4, true);
            if (m < 3 || Mathf.Abs(SignedArea(BufA, m)) < 0.25f)
            {
                continue;
            }
            _ci.DrawPolygon(BufA[..m], ColA[..m]);
        }
    }

    // ---- The flags -------------------------------------------------------------------------------------------------

    private static (Color back, int seed) DrawFlag(int number, double t)
    {
        switch (number)
        {
            case 2:
                Liberty(t);
                return (Navy2, 0);
            case 3:
                RedWhiteBlueClimb(t);
                return (Cream3, 1);
            case 4:
                StarSpark(t);
                return (Navy2, 2);
            case 8:
                Japan(t);
                return (Cream8, 3);
            case 9:
                Brazil(t);
                return (Green9, 11);
            case 10:
                Germany(t);
                return (Godot.Colors.Black, 9);
            case 12:
                Italy(t);
                return (Green12, 10);
            case 13:
                Mexico(t);
                return (Green13, 12);
            case 16:
                Australia(t);
                return (Navy16, 5);
            case 22:
                Poland(t);
                return (Red22, 13);
            case 23:
                China(t);
                return (Red23, 6);
            case 24:
                UsaWavingStripes(t);
                return (Red24, 7);
            case 27:
                SouthKorea(t);
                return (Cream27, 14);
            case 31:
                UnitedKingdom(t);
                return (Navy31, 15);
            case 33:
                France(t);
                return (Navy33, 17);
            case 35:
                Canada(t);
                return (Red35, 19);
            case 37:
                Spain(t);
                return (Red37, 21);
            case 38:
                UsaStarsAndStripes(t);
                return (Red38, 4);
            case 39:
                India(t);
                return (Saffron39, 8);
            case 40:
                Netherlands(t);
                return (Red40, 16);
            case 41:
                Sweden(t);
                return (Blue41, 18);
            case 42:
                Argentina(t);
                return (Blue42, 20);
            case 43:
                Philippines(t);
                return (Blue43, 22);
            case 44:
                Turkey(t);
                return (Red44, 23);
            default:
                Background(Cream);
                // Unknown numbers draw a plain cream tile with seed 0 rather than failing.
                return (Cream8, 0);
        }
    }

    // #2: navy ground, an ivory pill with red bands scrolling up through it, and a breathing star above.
    private static void Liberty(double t)
    {
        Background(FlagNavy);
        Fill(LibertyPill, Ivory);
        for (var i = 0; i < LibertyPill.Length; i++)
        {
            LibertyClip[i] = Map(LibertyPill[i]);
        }
        // one cycle moves the bands by a full band pair, so the loop is seamless
        var crest = -14f * Mathf.Max(0f, Phase(t, 2.8));
        for (var s = 42f + crest; s < 104f; s += 14f)
        {
            BufA[0] = Map(55f, s);
            BufA[1] = Map(73f, s);
            BufA[2] = Map(73f, s + 7f);
            BufA[3] = Map(55f, s + 7f);
            // The bands are clipped to the pill rather than the tile; the pill is convex and lies
            // well inside, so no second clip is needed.
            var m = Clip(4, LibertyClip, LibertyClip.Length, TileOrientation, false);
            if (m < 3 || Mathf.Abs(SignedArea(BufA, m)) < 0.25f)
            {
                continue;
            }
            _ci.DrawColoredPolygon(BufA[..m], Fade(FlagRed));
        }
        Star(CantonW, 40f, 22f, With(Ivory, Breathe(t, 3.6)));
    }

    // #3: three stacked chevrons (navy, grey, red) pulsing in turn on a cream ground.
    private static void RedWhiteBlueClimb(double t)
    {
        Background(HexF3EBDD);
        for (var i = 0; i < 3; i++)
        {
            // Each chevron starts half a second after the previous one on a shared 3 s cycle, so
            // they light in turn.
            DrawStroke(ClimbChevrons[i], With(ClimbColors[i], Pulse(t, 3.0, i * 0.5, 0.55f, 0.2f, 0.45f)));
        }
    }

    // #4: navy ground, a breathing red ring and an ivory star turning a fifth of a turn.
    private static void StarSpark(double t)
    {
        Background(FlagNavy);
        RingStroke(CantonW, CantonW, 38f + (4f * ThereAndBack(Phase(t, 4.0))), 4f, FlagRed);
        // The ring is drawn before the rotation, since it is round and turning it would change
        // nothing.
        Rotate(Spin(t, 6.0, 72f), CantonW, CantonW);
        Star(CantonW, CantonW, 26f, Ivory);
        ResetXf();
    }

    ///<summary>An arc around (cx, cy) from `from` to `to` (radians, clockwise on screen) turned by `spin`, with a round cap at its start.</summary>
    private static void OrbitArc(float cx, float cy, float r, float from, float to, Color color, float width, float spin)
    {
        var c = Map(cx, cy);
        var col = Fade(color);
        // The arc is drawn on screen and so bypasses Map; its angle is offset by the spin to match
        // the head, which does go through Map.
        _ci.DrawArc(c, r * _k, from + spin, to + spin, 24, col, width * _k, true);
        var cap = width * 0.5f * _k;
        _ci.DrawCircle(c + (new Vector2(MathF.Cos(from + spin), MathF.Sin(from + spin)) * r * _k), cap, col, true, -1f, true);
    }

    // #8: cream ground, red disc, and a red arrow orbiting it once every 12 s.
    private static void Japan(double t)
    {
        Background(Cream);
        Circle(CantonW, CantonW, 26f, JapanRed);
        var spin = Spin(t, 12.0);
        Rotate(spin, CantonW, CantonW);
        // The arc ends at the head's angle, atan2(-12, 40), so arc and head meet as one arrow.
        OrbitArc(CantonW, CantonW, 42f, -MathF.PI * 0.5f, MathF.Atan2(-12f, 40f), JapanRed, 6f, spin);
        DrawStroke(JapanHead, JapanRed);
        ResetXf();
    }

    // #9: green ground, yellow diamond, blue disc, and a white curved band ending in an arrowhead, turning once every 14 s.
    private static void Brazil(double t)
    {
        Background(Hex1E9A48);
        Fill(BrazilDiamond, HexFEDD00);
        Circle(CantonW, CantonW, 24f, Hex1F3A8A);
        Rotate(Spin(t, 14.0), CantonW, CantonW);
        for (var i = 0; i < BrazilBand.Length; i++)
        {
            Line[i] = Map(BrazilBand[i]);
        }
        Polyline(BrazilBand.Length, BrazilWhite, 6f);
        var cap = 3f * _k;
        _ci.DrawCircle(Line[0], cap, Fade(BrazilWhite), true, -1f, true);
        DrawStroke(BrazilHead, BrazilWhite);
        ResetXf();
    }

    // #10: black, red and gold horizontal thirds with a right arrow nudging right.
    private static void Germany(double t)
    {
        HBands(Hex1b1b1b, HexDD0000, HexFFCE00);
        _shift = Nudge(t, 5f, 0f, 3.2);
        Arrow(RightArrowShadow, RightArrow, ArrowCream);
        ResetXf();
    }

    // #12: green, white and red vertical thirds with an up arrow nudging up.
    private static void Italy(double t)
    {
        VBands(Hex009246, Cream, HexCE2B37);
        _shift = Nudge(t, 0f, -5f, 3.2);
        Arrow([], UpArrow, Hex2b2b2b);
        ResetXf();
    }

    // #13: green, white and red vertical thirds with a brown arrow orbiting the centre once every 10 s.
    private static void Mexico(double t)
    {
        VBands(Hex006847, Cream, HexCE1126);
        var spin = Spin(t, 10.0);
        Rotate(spin, CantonW, CantonW);
        var from = MathF.Atan2(-14f, 24.3f);
        OrbitArc(CantonW, CantonW, 28f, from, from + (MathF.PI * 1.5f), MexicoBrown, 8f, spin);
        DrawStroke(MexicoHead, MexicoBrown);
        ResetXf();
    }

    // #16: blue ground, five twinkling stars and a diagonal arrow with its shadow.
    private static void Australia(double t)
    {
        Background(Hex00247D);
        for (var i = 0; i < CrossStars.Length; i += 4)
        {
            Star(CrossStars[i], CrossStars[i + 1], CrossStars[i + 2], With(Ivory, Twinkle(t, CrossStars[i + 3], 6.0)));
        }
        Arrow(DiagArrow16Shadow, DiagArrow16, ArrowCream);
    }

    // #22: white over red, a breathing gold crown, and two pulsing chevrons.
    private static void Poland(double t)
    {
        Rect(0f, 0f, Design, 64.5f, Cream);
        Rect(0f, CantonW, Design, CantonW, PolandRed);
        Fill(PolandCrown, With(Gold, Breathe(t, 3.5)));
        DrawStroke(PolandChevrons[0], With(Cream, Pulse(t, 3.0, 0.0, 0.6f, 0.2f, 0.45f)));
        DrawStroke(PolandChevrons[1], With(PolandRed, Pulse(t, 3.0, 0.6, 0.6f, 0.2f, 0.45f)));
    }

    // #23: red ground, a large breathing gold star, four twinkling small ones, and a gold arrow nudging right.
    private static void China(double t)
    {
        Background(HexDE2910);
        Star(36f, 40f, 18f, With(ChinaGold, Breathe(t, 4.0)));
        for (var i = 0; i < ChinaStars.Length; i += 3)
        {
            Star(ChinaStars[i], ChinaStars[i + 1], 5f, With(ChinaGold, Twinkle(t, ChinaStars[i + 2], 4d)));
        }
        _shift = Nudge(t, 4f, 0f, 3.2);
        Arrow([], ChinaArrow, ChinaGold);
        ResetXf();
    }

    // #24: ivory ground with wide red stripes marching down, and a navy diagonal arrow.
    private static void UsaWavingStripes(double t)
    {
        Background(Ivory);
        // one cycle moves the stripes by one stripe pair, so t = 0 is the rest frame
        var s = 36.6f * Mathf.Max(0f, Phase(t, 5.0)) - 36.6f;
        for (; s < Design; s += 36.6f)
        {
            Rect(0f, s, Design, 18.3f, FlagRed);
        }
        Arrow([], DiagArrow, FlagNavy);
    }

    // #27: cream field, the tilted Taegeuk, and the four corner trigrams pulsing in turn.
    private static void SouthKorea(double t)
    {
        Background(Cream);
        Rotate(Mathf.DegToRad(33.7f), CantonW, CantonW);
        Circle(CantonW, CantonW, 22f, KoreaBlue);
        Fill(TaegeukRed, KoreaRed);
        Trigram(t, 27f, 27f, -45f, Heaven, 0);
        Trigram(t, 101f, 27f, 45f, Water, 1);
        Trigram(t, 101f, 101f, -45f, Earth, 2);
        Trigram(t, 27f, 101f, 45f, Fire, 3);
        ResetXf();
    }

    ///<summary>
    /// One trigram centred on (cx, cy) and turned by `degrees`: three bars, top bar first from the bits of `solid`
    /// (4, 2, 1), each drawn whole when its bit is set and split in two otherwise, pulsing in its own turn.
    /// </summary>
    private static void Trigram(double t, float cx, float cy, float degrees, int solid, int order)
    {
        Rotate(Mathf.DegToRad(degrees), cx, cy);
        var a = With(TrigramInk, Pulse(t, 4.0, order, 0.6f, 0.15f, 0.3f));
        for (var i = 0; i < 3; i++)
        {
            // Bars sit 7 units apart around cy, the middle one with its top at cy - 2.
            var top = cy + ((i - 1) * 7f) - 2f;
            // Bit 4 is the top bar, then 2, then 1, so Heaven (7) draws three whole bars and Earth
            // (0) six half bars.
            if ((solid & (4 >> i)) != 0)
            {
                Rect(cx - 12f, top, 24f, 4.5f, a);
            }
            else
            {
                Rect(cx - 12f, top, 10.5f, 4.5f, a);
                Rect(cx + 1.5f, top, 10.5f, 4.5f, a);
            }
        }
    }

    // #31: navy field, white and red saltires and cross, with an arrow that flies out and back.
    private static void UnitedKingdom(double t)
    {
        Background(UkBlue);
        Band(0f, 0f, Design, Design, 22f, Ivory);
        Band(Design, 0f, 0f, Design, 22f, Ivory);
        Band(0f, 0f, Design, Design, 8f, FlagRed);
        Band(Design, 0f, 0f, Design, 8f, FlagRed);
        Rect(49f, 0f, TileRadius, Design, Ivory);
        Rect(0f, 49f, Design, TileRadius, Ivory);
        Rect(56f, 0f, 16f, Design, FlagRed);
        Rect(0f, 56f, Design, 16f, FlagRed);
        _shift = new Vector2(Fly(t, 140f, 6.0), 0f);
        Arrow(UkArrowShadow, UkArrow, ArrowCream);
        ResetXf();
    }

    ///<summary>A straight band with square ends, built as a quad on the segment.</summary>
    private static void Band(float x0, float y0, float x1, float y1, float width, Color color)
    {
        var a = new Vector2(x0, y0);
        var b = new Vector2(x1, y1);
        Vector2 o;
        var f = b - a;
        f = f.Normalized();
        o = f.Orthogonal() * (width / 2f);
        BufA[0] = Map(a + o);
        BufA[1] = Map(b + o);
        BufA[2] = Map(b - o);
        BufA[3] = Map(a - o);
        FillScreen(4, Fade(color));
    }

    // #33: blue, white and red vertical thirds with a faint Eiffel outline and a flying arrow.
    private static void France(double t)
    {
        VBands(Hex002395, Cream, HexED2939);
        for (var i = 0; i < Eiffel.Length; i++)
        {
            Line[i] = Map(Eiffel[i]);
        }
        Polyline(Eiffel.Length, With(FranceInk, 0.28f), 2f);
        Line[0] = Map(58f, 66f);
        Line[1] = Map(70f, 66f);
        Polyline(2, With(FranceInk, 0.28f), 2f); // upper platform
        Line[0] = Map(55f, 82f);
        Line[1] = Map(73f, 82f);
        Polyline(2, With(FranceInk, 0.28f), 2f); // lower platform
        _shift = new Vector2(Fly(t, 140f, 7.0), 0f);
        Arrow([], FranceArrow, FranceInk);
        ResetXf();
    }

    // #35: cream field, red side bars, and a maple leaf rocking gently.
    private static void Canada(double t)
    {
        Background(Cream);
        Rect(0f, 0f, 32f, Design, CanadaRed);
        Rect(96f, 0f, 32f, Design, CanadaRed);
        Rotate(Mathf.DegToRad(-4f + (8f * ThereAndBack(Phase(t, 5.0)))), CantonW, 90f);
        Fill(Maple, CantonW, 62f, 0.9f, CanadaRed);
        ResetXf();
    }

    // #37: gold field with red top and bottom bands, a faint castle, and a flying red arrow.
    private static void Spain(double t)
    {
        Background(HexF1BF00);
        Rect(0f, 0f, Design, 32.5f, SpainRed);
        Rect(0f, 96f, Design, 32f, SpainRed);
        Fill(Castle, With(SpainRed, 0.55f));
        _shift = new Vector2(Fly(t, 140f, 6.0), 0f);
        Arrow([], SpainArrow, SpainRed);
        ResetXf();
    }

    ///<summary>Vertical offset of the flag's wave at `x`: a sine whose amplitude grows from the hoist to 2.2 design units at the fly.</summary>
    private static float Wave(float x, float phase)
    {
        return 2.2f * (0.35f + (0.65f * x / Design)) * MathF.Sin((x * 2f * MathF.PI / Design) - phase);
    }

    ///<summary>One waving rectangle, its top and bottom edges sampled at nine points.</summary>
    private static void WavyRect(float x0, float x1, float y0, float y1, float phase, Color color)
    {
        var n = 0;
        // WaveSteps is a float, so i runs 0 to 8 inclusive, giving nine samples per edge; 18
        // points in total fits MaxPoints.
        for (var i = 0; i <= WaveSteps; i++)
        {
            var x = x0 + ((x1 - x0) * i / WaveSteps);
            BufA[n++] = Map(x, y0 + Wave(x, phase));
        }
        for (var i = (int)WaveSteps; i >= 0; i--)
        {
            var x = x0 + ((x1 - x0) * i / WaveSteps);
            BufA[n++] = Map(x, y1 + Wave(x, phase));
        }
        FillScreen(n, Fade(color));
    }

    // #38: thirteen waving red and ivory stripes with a blue canton of stars (fewer, larger stars on small tiles).
    private static void UsaStarsAndStripes(double t)
    {
        Background(Ivory);
        // A full wave phase of Tau per 5 s cycle makes the stripes loop seamlessly.
        var crest = MathF.Tau * Mathf.Max(0f, Phase(t, 5.0));
        for (var i = 0; i < 13; i += 2)
        {
            WavyRect(0f, Design, i * StripeH, (i + 1) * StripeH, crest, OldGloryRed);
        }
        WavyRect(0f, CantonW, 0f, StripeH * 7f, crest, OldGloryBlue);
        // At 112 px or more the 50 stars are drawn in nine alternating rows of 6 and 5; smaller
        // tiles get 20 larger stars, which stay readable.
        if (_k * Design >= 112f)
        {
            for (var row = 0; row < 9; row++)
            {
                for (var col = 0; col < (row % 2 == 0 ? 6 : 5); col++)
                {
                    var x = (row % 2 == 0 ? 16f : 20.4f) + (col * 8.8f);
                    // Stars ride the same wave as the canton beneath them, so they move with the
                    // cloth.
                    Star(x, 14f + (row * 6.3f) + Wave(x, crest), 2.5f, Cream);
                }
            }
        }
        else
        {
            for (var row = 0; row < 4; row++)
            {
                for (var col = 0; col < 5; col++)
                {
                    var x = 18f + (col * 10f);
                    Star(x, 18f + (row * 14f) + Wave(x, crest), 3.8f, Cream);
                }
            }
        }
    }

    // #39: saffron, white and green thirds with a navy wheel of 24 spokes turning once every 16 s.
    private static void India(double t)
    {
        HBands(IndiaSaffron, Cream, IndiaGreen);
        RingStroke(CantonW, CantonW, 17f, 2.6f, IndiaNavy);
        Circle(CantonW, CantonW, 3.2f, IndiaNavy);
        var detail = _k * Design >= 64f; // below 64 px only every third spoke is drawn, a little thicker
        var ink = Fade(IndiaNavy);
        var width = (detail ? 1.2f : 2f) * _k;
        Rotate(Spin(t, 16.0), CantonW, CantonW);
        // With detail off the step is 3, so 8 of the 24 spokes are drawn.
        for (int i = 0, step = detail ? 1 : 3; i < Spokes.Length; i += step)
        {
            var s = Spokes[i];
            // Spokes are drawn with DrawLine, unclipped; they run from radius 3 to 16.5, well
            // inside the tile.
            _ci.DrawLine(Map(CantonW + (s.X * 3f), CantonW + (s.Y * 3f)), Map(CantonW + (s.X * 16.5f), CantonW + (s.Y * 16.5f)), ink, width, true);
        }
        ResetXf();
    }

    // #40: red, white and blue thirds with a flying blue arrow.
    private static void Netherlands(double t)
    {
        HBands(DutchRed, Cream, DutchBlue);
        _shift = new Vector2(Fly(t, 140f, 6.5), 0f);
        Arrow([], DutchArrow, DutchBlue);
        ResetXf();
    }

    // #41: blue ground, gold cross, and three blue chevrons on the cross arm pulsing in turn.
    private static void Sweden(double t)
    {
        Background(SwedenBlue);
        Rect(36f, 0f, 20f, Design, SwedenGold);
        Rect(0f, 54f, Design, 20f, SwedenGold);
        for (var i = 0; i < SwedenChevrons.Length; i++)
        {
            DrawStroke(SwedenChevrons[i], With(SwedenBlue, Pulse(t, 3.0, i * 0.4, 0.35f, 0.2f, 0.45f)));
        }
    }

    // #42: sky blue, white, sky blue thirds with a sun of sixteen rays turning once every 24 s.
    private static void Argentina(double t)
    {
        HBands(ArgentinaBlue, Cream, ArgentinaBlue);
        Rotate(Spin(t, 24.0), CantonW, CantonW);
        Fill(SolDeMayo, CantonW, CantonW, 1f, SunGold);
        ResetXf();
        // The centre disc and its ring are drawn after ResetXf because they look the same at any
        // angle.
        Circle(CantonW, CantonW, 9.5f, SunGold);
        RingStroke(CantonW, CantonW, 9.5f, 1f, With(SunBrown, 0.6f));
    }

    // #43: blue over red, a white hoist triangle with an eight ray sun turning an eighth of a turn, and three twinkling stars.
    private static void Philippines(double t)
    {
        Rect(0f, 0f, Design, 64.5f, PhilippineBlue);
        Rect(0f, CantonW, Design, CantonW, PhilippineRed);
        Fill(PhilippineTriangle, Cream);
        Rotate(Spin(t, 16.0, 45f), 36f, CantonW);
        Fill(PhilippineSun, 36f, CantonW, 1f, PhilippineGold);
        ResetXf();
        Circle(36f, CantonW, 8f, PhilippineGold);
        for (var i = 0; i < PhilippineStars.Length; i += 3)
        {
            Star(PhilippineStars[i], PhilippineStars[i + 1], 5.5f, With(PhilippineGold, Twinkle(t, PhilippineStars[i + 2], 4.5)));
        }
    }

    // #44: red ground with a rocking white crescent and a breathing star.
    private static void Turkey(double t)
    {
        Background(TurkeyRed);
        Rotate(Mathf.DegToRad(-3f + (6f * ThereAndBack(Phase(t, 5.0)))), CantonW, CantonW);
        Circle(54f, CantonW, 26f, Cream);
        Circle(60.5f, CantonW, 20.8f, TurkeyRed);
        Fill(StarPointingLeft, 87f, CantonW, 12f, With(Cream, Breathe(t, 4.0)));
        ResetXf();
    }

    // ---- Shape data: built once at class load, design units --------------------------------------------------------

    /// <summary>`count` unit vectors evenly spaced around the circle.</summary>
    private static Vector2[] BuildSpokes(int count)
    {
        var spokes = new Vector2[count];
        for (var i = 0; i < count; i++)
        {
            spokes[i] = Polar(MathF.Tau * i / count, 1f);
        }
        return spokes;
    }

    /// <summary>A sun of `rays` points, first ray straight up, alternating long and short rays with inner notches between.</summary>
    private static Vector2[] BuildSun(int rays, float longRay, float shortRay, float inner)
    {
        var pts = new Vector2[rays * 2];
        for (var i = 0; i < pts.Length; i++)
        {
            // Odd indices are notches; even ones alternate long and short because i % 4 picks
            // every other ray.
            var r = i % 2 == 1 ? inner : i % 4 == 0 ? longRay : shortRay;
            pts[i] = Polar(-MathF.PI / 2f + (i * MathF.PI / rays), r);
        }
        return pts;
    }

    /// <summary>The unit star turned a quarter turn so its first ray points left.</summary>
    private static Vector2[] BuildStarPointingLeft()
    {
        var star = BuildStar();
        for (var i = 0; i < star.Length; i++)
        {
            // (x, y) to (y, -x) turns the points a quarter turn, so the upward first ray ends up
            // pointing left.
            star[i] = new Vector2(star[i].Y, -star[i].X);
        }
        return star;
    }

    /// <summary>Points from consecutive x, y pairs.</summary>
    private static Vector2[] Points(params float[] xy)
    {
        var pts = new Vector2[xy.Length / 2];
        for (var i = 0; i < pts.Length; i++)
        {
            pts[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
        }
        return pts;
    }

    /// <summary>The unit circle in CircleSteps points.</summary>
    private static Vector2[] BuildCircle()
    {
        var pts = new Vector2[CircleSteps];
        for (var i = 0; i < CircleSteps; i++)
        {
            pts[i] = new Vector2(MathF.Cos(MathF.Tau * i / 16f), MathF.Sin(MathF.Tau * i / 16f));
        }
        return pts;
    }

    /// <summary>The unit five pointed star: 10 vertices alternating radius 1 and 0.45, first ray straight up.</summary>
    private static Vector2[] BuildStar()
    {
        var pts = new Vector2[10];
        for (var i = 0; i < 10; i++)
        {
            var angle = -MathF.PI / 2f + (i * MathF.PI / 5f);
            var r = i % 2 == 1 ? 0.45f : 1f;
            pts[i] = new Vector2(r * MathF.Cos(angle), r * MathF.Sin(angle));
        }
        return pts;
    }

    /// <summary>The rounded 120 unit tile outline, inset 4 units in the design square.</summary>
    private static Vector2[] BuildTile()
    {
        return RoundedRect(4f, 4f, TileSide, TileSide, TileRadius, CornerSteps);
    }

    /// <summary>A rounded rectangle outline, `steps` segments per corner, starting at the top-left corner.</summary>
    private static Vector2[] RoundedRect(float x, float y, float w, float h, float r, int steps)
    {
        var pts = new Vector2[4 * (steps + 1)];
        var centers = new[] { new Vector2(x + r, y + r), new Vector2(x + w - r, y + r), new Vector2(x + w - r, y + h - r), new Vector2(x + r, y + h - r) };
        var n = 0;
        for (var corner = 0; corner < 4; corner++)
        {
            // Corner arcs start at PI (top left) and advance a quarter turn per corner, walking
            // clockwise on screen.
            var start = MathF.PI + (corner * MathF.PI / 2f);
            for (var i = 0; i <= steps; i++)
            {
                var angle = start + (MathF.PI / 2f * i / steps);
                pts[n++] = centers[corner] + (new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * r);
            }
        }
        return pts;
    }

    /// <summary>`steps` + 1 points on the quadratic curve from `a` to `b` through `control`.</summary>
    private static Vector2[] QuadCurve(Vector2 a, Vector2 control, Vector2 b, int steps)
    {
        var pts = new Vector2[steps + 1];
        for (var i = 0; i <= steps; i++)
        {
            var s = (float)i / steps;
            pts[i] = ((1f - s) * (1f - s) * a) + (2f * (1f - s) * s * control) + (s * s * b);
        }
        return pts;
    }

    /// <summary>
    /// The red half of the Taegeuk: a half circle of radius 22 over the centre, then the two small half circles of
    /// radius 11 that form the S-shaped divide, joined into one polygon.
    /// </summary>
    private static Vector2[] BuildTaegeuk()
    {
        var pts = new List<Vector2>();
        for (var i = 0; i <= 20; i++)
        {
            pts.Add(new Vector2(Design * 0.5f, Design * 0.5f) + Polar(MathF.PI + (MathF.PI * i / 20f), 22f));
        }
        for (var i = 1; i <= 10; i++)
        {
            pts.Add(new Vector2(75f, Design * 0.5f) + Polar(MathF.PI * i / 10f, 11f));
        }
        for (var i = 1; i < 10; i++)
        {
            pts.Add(new Vector2(53f, Design * 0.5f) + Polar(-MathF.PI * i / 10f, 11f));
        }
        // Built around the design centre (64, 64); Korea draws it through a rotation about that
        // same point.
        return [.. pts];
    }

    /// <summary>
    /// The Eiffel outline as one open polyline: spire down the right leg, a curved arch between the feet, and up the
    /// left leg back to the spire.
    /// </summary>
    private static Vector2[] BuildEiffel()
    {
        var pts = new List<Vector2>(Points(CantonW, 26f, 67f, 50f, 72f, 78f, 78f, 100f, 71f, 100f));
        // Skips the arch's first point, which repeats the right foot already in the list.
        var arch = QuadCurve(new Vector2(71f, 100f), new Vector2(CantonW, 88f), new Vector2(57f, 100f), JoinSteps + 2);
        for (var i = 1; i < arch.Length; i++)
        {
            pts.Add(arch[i]);
        }
        pts.AddRange(Points(50f, 100f, 56f, 78f, 61f, 50f, CantonW, 26f));
        return [.. pts];
    }

    /// <summary>Point at `angle` (radians) and `r` from the origin, Y down, so PI / 2 is straight down and -PI / 2 straight up.</summary>
    private static Vector2 Polar(float angle, float r)
    {
        return new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
    }

    /// <summary>
    /// A stroke's filled outline in design units for a polyline of two or three points: offset half a width either
    /// side, a mitered inside and a rounded outside at the joint (JoinSteps facets), and a half disc cap at each end
    /// (CapSteps facets).
    /// </summary>
    private static Vector2[] BuildOutline(Vector2[] p, float h)
    {
        var o = new List<Vector2>();
        var dir0 = (p[1] - p[0]).Normalized();
        var n0 = new Vector2(-dir0.Y, dir0.X);
        if (p.Length == 2)
        {
            o.Add(p[0] + (n0 * h));
            o.Add(p[1] + (n0 * h));
            // A two-point stroke outline: offset edge, end cap, other edge, start cap. The last
            // arc point repeats the first vertex and is removed.
            AddArc(o, p[1], n0, dir0, -n0, h, CapSteps);
            o.Add(p[0] - (n0 * h));
            AddArc(o, p[0], -n0, -dir0, n0, h, CapSteps);
            o.RemoveAt(o.Count - 1);
            return [.. o];
        }
        var dir1 = (p[2] - p[1]).Normalized();
        var n1 = new Vector2(-dir1.Y, dir1.X);
        // The outside of the turn gets the rounded join, and the inside gets a single miter point.
        var s = dir0.Cross(dir1) > 0f ? -1f : 1f; // picks the side of the turn that gets the rounded outside
        var nO = n0 * s;
        var nI = n1 * s;
        o.Add(p[0] + (nO * h));
        o.Add(p[1] + (nO * h));
        AddArc(o, p[1], nO, (nO + nI).Normalized(), nI, h, JoinSteps);
        o.Add(p[2] + (nI * h));
        AddArc(o, p[2], nI, dir1, -nI, h, CapSteps);
        // Inside miter: the sum of the two normals scaled by h / (1 + cos) lands on both offset
        // lines; a turn near 180 degrees drives this toward infinity, and no stroke here turns
        // that sharply.
        o.Add(p[1] - ((nO + nI) * (h / (1f + n0.Dot(n1)))));
        o.Add(p[0] - (nO * h));
        AddArc(o, p[0], -nO, -dir0, nO, h, CapSteps);
        o.RemoveAt(o.Count - 1);
        return [.. o];
    }

    /// <summary>Adds `steps` points on the circle of radius h around `c`, from the unit `from` to `to`, turning the way that passes `through`; the last point is exactly on `to`.</summary>
    private static void AddArc(List<Vector2> o, Vector2 c, Vector2 from, Vector2 through, Vector2 to, float h, int steps)
    {
        var start = from.Angle();
        var sense = from.Cross(through) >= 0f ? 1f : -1f;
        // PosMod keeps the span in [0, Tau) going the chosen way; a zero span means from equals to
        // and is read as a full circle.
        var span = Mathf.PosMod(sense * (to.Angle() - start), Mathf.Tau);
        if (span < 1e-4f)
        {
            span = Mathf.Tau;
        }
        for (var i = 1; i < steps; i++)
        {
            o.Add(c + Polar(start + (sense * span * i / steps), h));
        }
        // The final point uses `to` exactly, so joins and caps meet without a gap.
        o.Add(c + (to * h));
    }

    private static Rect2 Bounds(Vector2[] points, int n)
    {
        var min = points[0];
        var max = points[0];
        for (var i = 1; i < n; i++)
        {
            min = new Vector2(Mathf.Min(min.X, points[i].X), Mathf.Min(min.Y, points[i].Y));
            max = new Vector2(Mathf.Max(max.X, points[i].X), Mathf.Max(max.Y, points[i].Y));
        }
        return new Rect2(min, max - min);
    }

    ///<summary>True when every corner of a screen space box is inside the rounded tile.</summary>
    private static bool InsideTile(Rect2 box)
    {
        // Testing the four corners is enough because the tile is convex: if every corner is
        // inside, the whole box is.
        return InsideTile(box.Position) && InsideTile(box.End) && InsideTile(new Vector2(box.Position.X, box.End.Y)) && InsideTile(new Vector2(box.End.X, box.Position.Y));
    }

    ///<summary>Signed distance test of a screen point against the rounded 120 unit tile, with half a design unit of margin.</summary>
    private static bool InsideTile(Vector2 screen)
    {
        var d = (screen - _origin) / _k;
        var qx = Mathf.Abs(d.X - CantonW) - TileRadius;
        var qy = Mathf.Abs(d.Y - CantonW) - TileRadius;
        // Rounded-box distance: the inner square half-side is 60 - 30 = 30 around the centre (64,
        // 64), so a point at design (4, 64) scores 30 - 30 = 0 and fails, since the -0.5 margin
        // requires it to sit half a unit inside the outline.
        return new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).Length() + Mathf.Min(Mathf.Max(qx, qy), 0f) - TileRadius <= -0.5f;
    }

    private static int ClipToTile(int n, bool colored)
    {
        return Clip(n, Tile, Tile.Length, TileOrientation, colored);
    }

    /// <summary>
    /// Clips BufA[..n] (and ColA when `colored`) against each of the m edges of the convex polygon `clip`
    /// (Sutherland-Hodgman), working through BufB, and returns the new vertex count with the result in BufA.
    /// </summary>
    private static int Clip(int n, Vector2[] clip, int m, float orientation, bool colored)
    {
        var src = BufA;
        var dst = BufB;
        var colorsSrc = ColA;
        var colorsDst = ColB;
        // Stops early once every vertex is gone; n = 0 then flows out and callers drop anything
        // under 3 points.
        for (var e = 0; e < m && n > 0; e++)
        {
            var a = clip[e];
            var ab = clip[(e + 1) % m] - a;
            var inCount = 0;
            for (var i = 0; i < n; i++)
            {
                var p = src[i];
                var q = src[(i + 1) % n];
                // The orientation factor makes "inside" mean the left of each edge for a tile
                // wound one way and the right for the other, so dp >= 0 always keeps the tile's
                // interior whichever way TileShape winds.
                var dp = ab.Cross(p - a) * orientation;
                var dq = ab.Cross(q - a) * orientation;
                if (dp >= 0f)
                {
                    dst[inCount] = p;
                    if (colored)
                    {
                        colorsDst[inCount] = colorsSrc[i];
                    }
                    inCount++;
                }
                // A crossing is emitted only when exactly one end is inside; the inCount guard
                // keeps the write inside the MaxPoints buffers.
                if ((dp >= 0f) != (dq >= 0f) && inCount < MaxPoints)
                {
                    // dp and dq have opposite signs here, so dp - dq is never zero and t lies in
                    // [0, 1].
                    var t = dp / (dp - dq);
                    dst[inCount] = p.Lerp(q, t);
                    if (colored)
                    {
                        colorsDst[inCount] = colorsSrc[i].Lerp(colorsSrc[(i + 1) % n], t);
                    }
                    inCount++;
                }
                // Stops one short of MaxPoints so the crossing written on the next pass still
                // fits; a polygon this large loses its tail vertices rather than overrunning BufA
                // or BufB.
                if (inCount >= MaxPoints - 1)
                {
                    break;
                }
            }
            n = inCount;
            (src, dst) = (dst, src);
            (colorsSrc, colorsDst) = (colorsDst, colorsSrc);
        }
        // After an odd number of edges the result sits in BufB, so it is copied back; callers
        // always read BufA.
        if (src != BufA)
        {
            Array.Copy(src, BufA, n);
            if (colored)
            {
                Array.Copy(colorsSrc, ColA, n);
            }
        }
        return n;
    }

    /// <summary>Shoelace sum / 2 of `points[..n]`; its sign gives the winding, zero when degenerate.</summary>
    private static float SignedArea(Vector2[] points, int n)
    {
        var sum = 0f;
        for (var i = 0; i < n; i++)
        {
            sum += points[i].Cross(points[(i + 1) % n]);
        }
        return sum / 2f;
    }

    // ---- State ----------------------------------------------------------------------------------------------------

    private static CanvasItem? _ci;

    /// <summary>Control pixels per design unit, set per Draw call.</summary>
    private static float _k = 1f;

    ///<summary>Tile fade applied on top of every colour's own alpha.</summary>
    private static float _alpha = 1f;

    private static float _cos = 1f;

    ///<summary>The tile outline in design units, and its screen copies.</summary>
    private static readonly Vector2[] TileShape = BuildTile();

    /// <summary>
    /// The sign of the tile's shoelace area gives its winding, which Clip needs to tell inside from
    /// outside; it is computed once because the tile never changes shape.
    /// </summary>
    private static readonly float TileOrientation = Mathf.Sign(SignedArea(TileShape, TileShape.Length));
    private static readonly Vector2[] Tile = new Vector2[TileShape.Length];
    private static readonly Vector2[] TileLoop = new Vector2[TileShape.Length + 1];
    /// <summary>
    /// Every fill is limited to MaxPoints vertices; the largest source polygon here is the 42-point
    /// Taegeuk, which leaves room for the points clipping can add.
    /// </summary>
    private static readonly Vector2[] BufA = new Vector2[MaxPoints];
    private static readonly Vector2[] BufB = new Vector2[MaxPoints];
    private static readonly Color[] ColA = new Color[MaxPoints];
    private static readonly Color[] ColB = new Color[MaxPoints];
    /// <summary>
    /// Sized for the longest polyline: the Eiffel outline has 5 + 8 + 4 = 17 points, and JoinSteps
    /// * 5 + 2 = 32.
    /// </summary>
    private static readonly Vector2[] Line = new Vector2[JoinSteps * 5 + 2];
    private static readonly Color Shadow = new Color(0f, 0f, 0f, 0.4f);
    private static readonly float SkewTan = MathF.Tan(Mathf.DegToRad(20f));
    private static readonly Color Cream = new Color("#FBF6EE");
    private static readonly Color Ivory = new Color("#F6EFE4");
    private static readonly Color ArrowCream = new Color("#FFF8EC");
    private static readonly Color FlagNavy = new Color("#1F3A68");
    private static readonly Color FlagRed = new Color("#C8322F");
    private static readonly Color Gold = new Color("#D4A017");
    private static readonly Color Navy2 = new Color("#132644");
    private static readonly Color Cream3 = new Color("#d9ccb6");
    private static readonly Color Cream8 = new Color("#e6dccb");
    private static readonly Color Green9 = new Color("#157236");
    private static readonly Color Green12 = new Color("#006e35");
    private static readonly Color Green13 = new Color("#004d35");
    private static readonly Color Navy16 = new Color("#001a5c");
    private static readonly Color Red22 = new Color("#a50f2d");
    private static readonly Color Red23 = new Color("#a51e0b");
    private static readonly Color Red24 = new Color("#8f2422");
    private static readonly Color Cream27 = new Color("#ddd2c0");
    private static readonly Color Navy31 = new Color("#15223f");
    private static readonly Color Navy33 = new Color("#001a70");
    private static readonly Color Red35 = new Color("#a21f16");
    private static readonly Color Red37 = new Color("#7f1014");
    private static readonly Color Red38 = new Color("#7d1a24");
    private static readonly Color Saffron39 = new Color("#b86a1c");
    private static readonly Color Red40 = new Color("#7d141d");
    private static readonly Color Blue41 = new Color("#004a75");
    private static readonly Color Blue42 = new Color("#4f86b5");
    private static readonly Color Blue43 = new Color("#002a7a");
    private static readonly Color Red44 = new Color("#a3070f");
    private static readonly Color Hex002395 = new Color("#002395");
    private static readonly Color Hex00247D = new Color("#00247D");
    private static readonly Color Hex006847 = new Color("#006847");
    private static readonly Color Hex009246 = new Color("#009246");
    private static readonly Color Hex1E9A48 = new Color("#1E9A48");
    private static readonly Color Hex1F3A8A = new Color("#1F3A8A");
    private static readonly Color Hex1b1b1b = new Color("#1b1b1b");
    private static readonly Color Hex2b2b2b = new Color("#2b2b2b");
    private static readonly Color HexCE1126 = new Color("#CE1126");
    private static readonly Color HexCE2B37 = new Color("#CE2B37");
    private static readonly Color HexDD0000 = new Color("#DD0000");
    private static readonly Color HexDE2910 = new Color("#DE2910");
    private static readonly Color HexED2939 = new Color("#ED2939");
    private static readonly Color HexF1BF00 = new Color("#F1BF00");
    private static readonly Color HexF3EBDD = new Color("#F3EBDD");
    private static readonly Color HexFEDD00 = new Color("#FEDD00");
    private static readonly Color HexFFCE00 = new Color("#FFCE00");

    private static readonly Vector2[] LibertyPill = RoundedRect(55f, 54f, 18f, 50f, 9f, 6);
    private static readonly Vector2[] LibertyClip = new Vector2[LibertyPill.Length];
    private static readonly FlagAvatarArt.Stroke[] ClimbChevrons = new FlagAvatarArt.Stroke[] { new FlagAvatarArt.Stroke(11f, 36f, 96f, 64f, 72f, 92f, 96f), new FlagAvatarArt.Stroke(11f, 36f, 74f, 64f, 50f, 92f, 74f), new FlagAvatarArt.Stroke(11f, 36f, 52f, 64f, 28f, 92f, 52f) };
    private static readonly Color[] ClimbColors = new Color[] { new Color("#1F3A68"), new Color("#9aa6b8"), new Color("#C8322F") };
    private static readonly Color JapanRed = new Color("#BC002D");
    private static readonly FlagAvatarArt.Stroke JapanHead = new FlagAvatarArt.Stroke(6f, 96f, 46f, 104f, 52f, 108f, 42f);
    private static readonly Vector2[] BrazilDiamond = Points(64f, 18f, 112f, 64f, 64f, 110f, 16f, 64f);
    private static readonly Vector2[] BrazilBand = QuadCurve(new Vector2(42f, 70f), new Vector2(64f, 52f), new Vector2(88f, 62f), 12);
    private static readonly FlagAvatarArt.Stroke BrazilHead = new FlagAvatarArt.Stroke(6f, 80f, 54f, 88f, 62f, 78f, 67f);
    private static readonly Color BrazilWhite = new Color("#FBF6EE");
    private static readonly FlagAvatarArt.Stroke[] RightArrow = Arrow(9f, new float[][] { new float[] { 30f, 64f, 96f, 64f }, new float[] { 72f, 40f, 96f, 64f, 72f, 88f } });
    private static readonly FlagAvatarArt.Stroke[] RightArrowShadow = Arrow(12f, new float[][] { new float[] { 30f, 64f, 96f, 64f }, new float[] { 72f, 40f, 96f, 64f, 72f, 88f } });
    private static readonly FlagAvatarArt.Stroke[] UpArrow = Arrow(9f, new float[][] { new float[] { 64f, 98f, 64f, 32f }, new float[] { 40f, 56f, 64f, 32f, 88f, 56f } });
    private static readonly FlagAvatarArt.Stroke MexicoHead = new FlagAvatarArt.Stroke(8f, 36.5f, 36.1f, 50f, 39.8f, 46.4f, 53.3f);
    private static readonly Color MexicoBrown = new Color("#8a5a2b");
    private static readonly FlagAvatarArt.Stroke[] DiagArrow16 = Arrow(9f, new float[][] { new float[] { 30f, 96f, 66f, 60f }, new float[] { 44f, 58f, 66f, 58f, 66f, 80f } });
    private static readonly FlagAvatarArt.Stroke[] DiagArrow16Shadow = Arrow(12f, new float[][] { new float[] { 30f, 96f, 66f, 60f }, new float[] { 44f, 58f, 66f, 58f, 66f, 80f } });
    /// <summary>
    /// Start times spaced 1.2 s apart on a 6 s cycle stagger the five twinkles evenly.
    /// </summary>
    private static readonly float[] CrossStars = new float[] { 96f, 30f, 7f, 0f, 106f, 62f, 6f, 1.2f, 88f, 82f, 7f, 2.4f, 76f, 56f, 4f, 3.6f, 100f, 100f, 5f, 4.8f }; // x, y, r, start
    private static readonly Vector2[] PolandCrown = Points(50f, 30f, 50f, 20f, 57f, 26f, 64f, 16f, 71f, 26f, 78f, 20f, 78f, 30f);
    private static readonly FlagAvatarArt.Stroke[] PolandChevrons = new FlagAvatarArt.Stroke[] { new FlagAvatarArt.Stroke(10f, 38f, 104f, 64f, 82f, 90f, 104f), new FlagAvatarArt.Stroke(10f, 38f, 76f, 64f, 54f, 90f, 76f) };
    private static readonly Color PolandRed = new Color("#DC143C");
    private static readonly float[] ChinaStars = new float[] { 66f, 20f, 0f, 78f, 34f, 0.8f, 78f, 52f, 1.6f, 66f, 66f, 2.4f }; // x, y, start
    private static readonly FlagAvatarArt.Stroke[] ChinaArrow = Arrow(7f, new float[][] { new float[] { 62f, 106f, 104f, 106f }, new float[] { 90f, 92f, 104f, 106f, 90f, 120f } });
    private static readonly Color ChinaGold = new Color("#FFDE00");
    private static readonly FlagAvatarArt.Stroke[] DiagArrow = Arrow(10f, new float[][] { new float[] { 38f, 90f, 90f, 38f }, new float[] { 58f, 38f, 90f, 38f, 90f, 70f } });
    private static readonly Vector2[] TaegeukRed = BuildTaegeuk();
    private static readonly Color KoreaBlue = new Color("#0047A0");
    private static readonly Color KoreaRed = new Color("#CD2E3A");
    private const int Heaven = 7;
    private const int Earth = 0;
    private const int Fire = 5;
    private const int Water = 2;
    private static readonly Color TrigramInk = new Color("#1b1b1b");
    private static readonly FlagAvatarArt.Stroke[] UkArrow = Arrow(8f, new float[][] { new float[] { 34f, 64f, 92f, 64f }, new float[] { 74f, 46f, 92f, 64f, 74f, 82f } });
    private static readonly FlagAvatarArt.Stroke[] UkArrowShadow = Arrow(11f, new float[][] { new float[] { 34f, 64f, 92f, 64f }, new float[] { 74f, 46f, 92f, 64f, 74f, 82f } });
    private static readonly Color UkBlue = new Color("#1E2F5E");
    private static readonly Vector2[] Eiffel = BuildEiffel();
    private static readonly FlagAvatarArt.Stroke[] FranceArrow = Arrow(8f, new float[][] { new float[] { 30f, 64f, 96f, 64f }, new float[] { 72f, 40f, 96f, 64f, 72f, 88f } });
    private static readonly Color FranceInk = new Color("#1b2a55");
    private static readonly Vector2[] Maple = Points(0f, -30f, 6f, -18f, 13f, -21f, 10f, -4f, 22f, -14f, 20f, -8f, 30f, -10f, 26f, 0f, 30f, 4f, 14f, 14f, 17f, 20f, 2f, 18f, 2f, 30f, -2f, 30f, -2f, 18f, -17f, 20f, -14f, 14f, -30f, 4f, -26f, 0f, -30f, -10f, -20f, -8f, -22f, -14f, -10f, -4f, -13f, -21f, -6f, -18f);
    private static readonly Color CanadaRed = new Color("#D52B1E");
    private static readonly Vector2[] Castle = Points(22f, 76f, 22f, 56f, 26f, 56f, 26f, 52f, 30f, 52f, 30f, 56f, 34f, 56f, 34f, 52f, 38f, 52f, 38f, 56f, 42f, 56f, 42f, 76f, 35f, 76f, 35f, 64f, 29f, 64f, 29f, 76f);
    private static readonly FlagAvatarArt.Stroke[] SpainArrow = Arrow(8f, new float[][] { new float[] { 52f, 64f, 100f, 64f }, new float[] { 84f, 48f, 100f, 64f, 84f, 80f } });
    private static readonly Color SpainRed = new Color("#AA151B");
    private static readonly Color OldGloryRed = new Color("#B22234");
    private static readonly Color OldGloryBlue = new Color("#3C3B6E");
    private static readonly Color IndiaSaffron = new Color("#FF9933");
    private static readonly Color IndiaGreen = new Color("#138808");
    private static readonly Color IndiaNavy = new Color("#000080");
    private static readonly Vector2[] Spokes = BuildSpokes(24);

    private static readonly FlagAvatarArt.Stroke[] DutchArrow = Arrow(7f, new float[][] { new float[] { 30f, 64f, 94f, 64f }, new float[] { 80f, 52f, 94f, 64f, 80f, 76f } });
    private static readonly Color DutchRed = new Color("#AE1C28");
    private static readonly Color DutchBlue = new Color("#21468B");
    private static readonly Color SwedenBlue = new Color("#006AA7");
    private static readonly Color SwedenGold = new Color("#FECC02");
    private static readonly FlagAvatarArt.Stroke[] SwedenChevrons = new FlagAvatarArt.Stroke[] { new FlagAvatarArt.Stroke(4f, 78f, 58f, 84f, 64f, 78f, 70f), new FlagAvatarArt.Stroke(4f, 92f, 58f, 98f, 64f, 92f, 70f), new FlagAvatarArt.Stroke(4f, 106f, 58f, 112f, 64f, 106f, 70f) };
    private static readonly Color ArgentinaBlue = new Color("#74ACDF");
    private static readonly Color SunGold = new Color("#F6B40E");
    private static readonly Color SunBrown = new Color("#85340A");

    /// <summary>Sixteen rays, alternating long and short.</summary>
    private static readonly Vector2[] SolDeMayo = BuildSun(16, 20.5f, 16f, 10.5f);

    private static readonly Color PhilippineBlue = new Color("#0038A8");
    private static readonly Color PhilippineRed = new Color("#CE1126");
    private static readonly Color PhilippineGold = new Color("#FCD116");
    /// <summary>
    /// 110.85 is 128 times sqrt(3)/2, which makes the hoist triangle equilateral.
    /// </summary>
    private static readonly Vector2[] PhilippineTriangle = Points(0f, 0f, 110.85f, 64f, 0f, 128f);

    /// <summary>Eight equal rays.</summary>
    private static readonly Vector2[] PhilippineSun = BuildSun(8, 18f, 18f, 7f);

    private static readonly float[] PhilippineStars = new float[] { 16f, 22f, 0f, 16f, 106f, 1.5f, 84f, 64f, 3f }; // x, y, start
    private static readonly Color TurkeyRed = new Color("#E30A17");
    private static readonly Vector2[] StarPointingLeft = BuildStarPointingLeft();
    private static readonly Vector2[] UnitCircle = BuildCircle();
    private static readonly Vector2[] UnitStar = BuildStar();

    private sealed class Stroke
    {
        public readonly Vector2[] Points;
        public readonly float Width;
        public readonly Vector2[] Outline;

        public Stroke(float width, params float[] xy)
        {
            Width = width;
            Points = new Vector2[xy.Length / 2];
            for (var i = 0; i < Points.Length; i++)
            {
                Points[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
            }
            // The outline is built once per stroke at class load; BuildOutline reads p[2] only
            // when there are three points, so strokes have two or three.
            Outline = BuildOutline(Points, width / 2f);
        }
    }
}
