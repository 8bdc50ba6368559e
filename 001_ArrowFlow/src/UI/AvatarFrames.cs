/*
 * Draws decorative rings around a profile avatar on a Godot CanvasItem and decides which of them
 * the player may wear. DrawAt is the hub. It takes the smaller side of the avatar rect as the size
 * s, picks a Tier from it, pins time to 0 under ReducedMotion, and hands off to one drawer per
 * frame id. Every drawer scales its geometry by s around the rect's centre and branches on the
 * tier. The drawers share static scratch arrays, each refilled before it is handed to the canvas,
 * so drawing relies on one call running at a time. The lower half maps ids to names and keys,
 * reads unlock state from the Progress, Cosmetics and UserSettings singletons, and builds the
 * progress and toast text.
 */
using System;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Picture frames around a profile avatar. 0 None, 1 Arrow Orbit (a directional
/// arrow circuiting the loop), 2 Halving Ring and 3 Neon Pink are earned; 4 Deco,
/// 5 Synthwave, 6 Laurel, 7 Aurora, 8 Ember, 9 Frost, 10 Pixel and 11 Chess are
/// bought. All drawn, none of them art.
///
/// The avatar's size decides the tier, and with it how much of a frame is drawn:
/// small avatars get one plain ring, mid-sized ones the static frame, and full-size
/// ones the whole frame with its animation. ReducedMotion freezes every one of them.
/// </summary>
public static partial class AvatarFrames
{
    /// <summary>
    /// How far along a laurel leaf its widest point falls.
    /// </summary>
    public const float ReachFraction = 0.3f;

    /// <summary>Avatars up to this size get the Small tier; larger ones are Full and may animate.</summary>
    public const float SmallMax = 44f;

    /// <summary>Avatars up to this size get the Tiny tier: one plain ring.</summary>
    public const float TinyMax = 32f;

    /// <summary>One lap of the orbit in seconds.</summary>
    public const float OrbitLapSec = 9f;

    /// <summary>
    /// Number of straight pieces DrawLoop uses to approximate the rounded square. Loop holds one
    /// more point so the last can repeat the first and close the outline.
    /// </summary>
    private const int LoopSegments = 96;
    private const float OrbitRingGrow = 0.1f;
    /// <summary>
    /// Number of static dots, spaced evenly by arc length, round the orbit loop on the Full tier.
    /// </summary>
    private const int OrbitDots = 44;

    /// <summary>
    /// Bracket geometry in units of the avatar size s, built for the top-right corner and turned
    /// for the others. The bracket's outer edge lies 0.66 s from centre, its corner is rounded with
    /// radius 0.15 s, and each leg runs 0.111 s past the arc.
    /// </summary>
    private const float BracketHalf = 0.66f;
    private const float BracketRadius = 0.15f;
    private const float BracketLeg = 0.111f;

    /// <summary>
    /// Chevron depth along the edge and half-spread across it, in units of s. The chevron sits on
    /// each bracket's vertical leg and points clockwise.
    /// </summary>
    private const float ChevronBack = 0.093f;
    private const float ChevronSide = 0.074f;
    /// <summary>
    /// Segments in each bracket's quarter arc. Bracket and BracketTurned hold these segments'
    /// points plus the two leg ends.
    /// </summary>
    private const int BracketArcSteps = 6;
    /// <summary>
    /// Number of ticks spaced evenly round the Halving Ring, the first at the top.
    /// </summary>
    public const int HalvingTicks = 21;
    /// <summary>
    /// Ring radius and track width as fractions of s. At s = 100 the ring sits at 66 px with an 8
    /// px track.
    /// </summary>
    private const float HalvingRadius = 0.66f;
    private const float HalvingStroke = 0.08f;
    /// <summary>
    /// Badge disc radius as a fraction of s; the rim extends 22 % beyond it.
    /// </summary>
    private const float BadgeRadius = 0.11f;
    /// <summary>
    /// Fraction of s used for the orbit head's inner glow disc and its arrowhead length; the neon
    /// drawer does not read it.
    /// </summary>
    private const float NeonGrow = 0.09f;
    /// <summary>
    /// Base neon stroke on the Full tier as a fraction of s, floored at 1.5 px. The halos and the
    /// core are multiples of it.
    /// </summary>
    private const float NeonStroke = 0.046f;
    // Deco's glint: one light mark racing the outer ring, 11 seconds a lap.
    public const float DecoGlintLapSec = 11f;
    /// <summary>
    /// Points sampled along the glint's tail; DecoGlintLine is sized to match.
    /// </summary>
    private const int DecoGlintPoints = 10;
    // Synthwave's floor lines march towards the bottom, one row each lap.
    public const float SynthDriftSec = 2.8f;
    /// <summary>
    /// Floor rows on screen at once. Each moves one row spacing per SynthDriftSec.
    /// </summary>
    private const int SynthRows = 4;
    // Laurel's branches: one arc up each side, from and to these angles.
    private const float LaurelRadius = 0.655f;
    /// <summary>
    /// Start and end angles, in radians, of one branch. The other branch mirrors them through pi
    /// minus the angle.
    /// </summary>
    private const float LaurelFrom = 1.8221238f;
    private const float LaurelTo = 4.4610615f;
    // Aurora's ribbon is a closed loop: a full turn at the avatar's ring.
    private const int RibbonSegments = 64;
    // Ember's sparks climb on their own laps, each offset by about the golden ratio
    // so the twelve stagger instead of bursting together, and wobble as they rise.
    public const float SparkRiseSec = 5f;
    /// <summary>
    /// Number of sparks. Their launch angles are spread 2 pi / 12 apart from the top.
    /// </summary>
    private const int Sparks = 12;
    // Frost's highlight sweeps once round the shards in this many seconds.
    public const float FrostShimmerSec = 18f;
    // Frost's ring is cut shards alternating big and small.
    private const int Shards = 16;
    // Pixel's lit cell runs clockwise round the border at this many cells a second.
    public const float PixelStepsPerSec = 5f;
    /// <summary>
    /// Period of one full up-and-down cycle of the chess crown on the Full tier.
    /// </summary>
    public const float CrownBobSec = 3.5f;

    /// <summary>
    /// Frame ids. Earned frames are 1 to 3 and paid ones run from FirstPaid to Count - 1. Count
    /// sizes the Keys and Names tables, and Sanitize folds anything outside 0 to Count - 1 into
    /// None.
    /// </summary>
    public const int None = 0;
    public const int ArrowOrbit = 1;
    public const int HalvingRing = 2;
    public const int NeonPink = 3;
    /// <summary>
    /// FirstPaid and Deco share the value 4, so paid catalog entry i maps to frame id 4 + i.
    /// </summary>
    public const int FirstPaid = 4;
    public const int Deco = 4;
    public const int Synthwave = 5;
    public const int Laurel = 6;
    public const int Aurora = 7;
    public const int Ember = 8;
    public const int Frost = 9;
    public const int Pixel = 10;
    public const int Chess = 11;
    public const int Count = 12;
    /// <summary>
    /// Display name for id 0, placed first in Names.
    /// </summary>
    public const string NoneLabel = "None";
    /// <summary>
    /// Highest cleared level at which Arrow Orbit unlocks; it is also quoted in that frame's
    /// progress line.
    /// </summary>
    public const int OrbitUnlockLevel = 50;
    internal const string RedeemAddress = "frames-redeem.example/redeem";
    internal const string TapToPreviewHint = "Tap a locked frame to preview it";
    /// <summary>
    /// Prefix of the icon string that AnnounceNewlyUnlocked passes to the toast. DrawToastIcon
    /// strips it and looks up the rest with FromKey.
    /// </summary>
    internal const string ToastIconPrefix = "frame:";

    /// <summary>
    /// Scratch outline refilled by every DrawLoop call.
    /// </summary>
    private static readonly Vector2[] Loop = new Vector2[LoopSegments + 1];

    private static readonly Color OrbitLineDark = new("#E9A063");
    private static readonly Color OrbitLineLight = new("#C46A2C");
    private static readonly Color OrbitDotsDark = new("#D9803F");
    private static readonly Color OrbitHeadDark = new("#FFD9A8");
    private static readonly Color OrbitHeadLight = new("#E08A3A");
    private static readonly Color OrbitGlowDark = new("#FF9A3C");

    /// <summary>
    /// Bracket and Chevron hold the top-right shapes in units of s. The Turned arrays receive each
    /// rotated and scaled copy before it is drawn.
    /// </summary>
    private static readonly Vector2[] Bracket = new Vector2[BracketArcSteps + 3];
    private static readonly Vector2[] Chevron = new Vector2[3];
    /// <summary>
    /// The three corners of the orbit arrowhead.
    /// </summary>
    private static readonly Vector2[] Head = new Vector2[3];
    private static readonly Vector2[] BracketTurned = new Vector2[BracketArcSteps + 3];
    private static readonly Vector2[] ChevronTurned = new Vector2[3];

    private static readonly Color BtcLight = new("#FFB347");
    private static readonly Color BtcDeep = new("#E2740C");
    private static readonly Color BtcTrackDark = new("#3A2A1D");
    private static readonly Color BtcTrackLight = new("#D8B98D");
    private static readonly Color BtcBadgeRim = new("#1F1B17");

    // The bitcoin glyph's bowls on a 30-unit box, drawn only when the badge is big
    // enough to carry the glyph.
    private static readonly Vector2[] GlyphBowlTop = BowlPoints(-5, -8, 2, -1);
    /// <summary>
    /// Each bowl is an open eight-point polyline on the glyph grid. GlyphScratch has the same
    /// length, so DrawGlyph can map one onto the other point for point.
    /// </summary>
    private static readonly Vector2[] GlyphBowlBottom = BowlPoints(-5, -1, 3, 6);
    private static readonly Vector2[] GlyphScratch = new Vector2[8];

    private static readonly Color NeonDark = new("#FF2E88");
    private static readonly Color NeonLight = new("#E81C78");

    private static readonly Color DecoGoldDark = new("#E6C36A");
    private static readonly Color DecoGoldLight = new("#A87B1E");
    private static readonly Color DecoDeepDark = new("#A8843A");
    private static readonly Color DecoDeepLight = new("#7A5814");
    private static readonly Color DecoGlint = new("#FFF7DC");
    private static readonly Vector2[] DecoGlintLine = new Vector2[DecoGlintPoints];
    /// <summary>
    /// Four-corner scratch shared by the Deco diamonds and the Frost shards.
    /// </summary>
    private static readonly Vector2[] Quad = new Vector2[4];

    private static readonly Color SynthPinkDark = new("#FF3EA5");
    private static readonly Color SynthPinkLight = new("#D0157A");
    private static readonly Color SynthCyanDark = new("#35E4FF");
    private static readonly Color SynthCyanLight = new("#0A8FB0");
    private static readonly Color SynthSunTop = new("#FFC247");
    private static readonly Color SynthSunLow = new("#FF5C8A");

    private static readonly Color LaurelLeafDark = new("#E4B84C");
    private static readonly Color LaurelLeafLight = new("#A7781A");
    private static readonly Color LaurelStemDark = new("#B38A34");
    private static readonly Color LaurelStemLight = new("#7E5A12");
    private static readonly Color LaurelBow = new("#C23A2E");
    /// <summary>
    /// Six-point scratch for one laurel leaf, and a three-point scratch for DrawTri.
    /// </summary>
    private static readonly Vector2[] Leaf = new Vector2[6];
    private static readonly Vector2[] Tri = new Vector2[3];

    private static readonly Color AuroraGreenDark = new("#48F2A9");
    private static readonly Color AuroraTealDark = new("#3ECFE3");
    private static readonly Color AuroraVioletDark = new("#A97CFF");
    private static readonly Color AuroraGreenLight = new("#12A56A");
    private static readonly Color AuroraTealLight = new("#1391A8");
    private static readonly Color AuroraVioletLight = new("#7449DC");
    /// <summary>
    /// Shared by Aurora and Ember: the ribbon's points, per-point colour and per-point brightness.
    /// Each array is one longer than RibbonSegments so the last point can repeat the first.
    /// </summary>
    private static readonly Vector2[] Ribbon = new Vector2[RibbonSegments + 1];
    private static readonly Color[] RibbonColors = new Color[RibbonSegments + 1];
    private static readonly float[] RibbonGlow = new float[RibbonSegments + 1];
    /// <summary>
    /// Per-pass colours that DrawRibbonPass builds from RibbonColors and RibbonGlow.
    /// </summary>
    private static readonly Color[] ScratchColors = new Color[RibbonSegments + 1];

    private static readonly Color EmberHotDark = new("#FFA640");
    private static readonly Color EmberDeepDark = new("#C9420E");
    private static readonly Color EmberHotLight = new("#E86A12");
    private static readonly Color EmberDeepLight = new("#9A300A");
    private static readonly Color SparkDark = new("#FFD27A");
    private static readonly Color SparkLight = new("#F0801E");

    private static readonly Color IceDark = new("#BDEBFF");
    private static readonly Color IceLight = new("#5AAED8");
    private static readonly Color IceDeepDark = new("#6FC2EE");
    private static readonly Color IceDeepLight = new("#2A6E98");
    /// <summary>
    /// Closed shard outline: four corners and then the first corner again.
    /// </summary>
    private static readonly Vector2[] ShardOutline = new Vector2[5];

    private static readonly Color PixelBlueDark = new("#4F7DFF");
    private static readonly Color PixelVioletDark = new("#8C5CFF");
    private static readonly Color PixelBlueLight = new("#2E55D4");
    private static readonly Color PixelVioletLight = new("#6A3FD6");
    private static readonly Color PixelCoinDark = new("#FFD23F");
    private static readonly Color PixelCoinLight = new("#D99A00");

    private static readonly Color IvoryDark = new("#F1E6CC");
    private static readonly Color IvoryLight = new("#FBF3E0");
    private static readonly Color EbonyDark = new("#2B2420");
    private static readonly Color EbonyLight = new("#3B312B");
    private static readonly Color ChessGoldDark = new("#E0B654");
    private static readonly Color ChessGoldLight = new("#A97E1C");
    private static readonly Color CrownJewel = new("#D0423A");

    /// <summary>
    /// Lookup key for each id. FromKey searches from index 1, so id 0 is reached only when nothing
    /// matches.
    /// </summary>
    private static readonly string[] Keys = BuildWords(frame => frame.Id, "", "orbit", "halving", "neon");

    /// <summary>
    /// Display name for each id, built the same way as Keys from the catalog entries' names.
    /// </summary>
    private static readonly string[] Names =
        BuildWords(frame => frame.Name, NoneLabel, "Arrow Orbit", "Halving Ring", "Neon Pink");

    /// <summary>Screen time in seconds, for the frames that move.</summary>
    public static double Clock => Time.GetTicksMsec() / 1000.0;

    /// <summary>Frames drawn since start.</summary>
    internal static int FramesDrawn { get; private set; }

    /// <summary>Whether a frame of this kind on this avatar would move each frame, so
    /// a repaint loop is only wanted where something moves.</summary>
    public static bool Animates(int frameId, float size)
    {
        // Only the Full tier animates, and ReducedMotion stops every frame. This matches DrawAt,
        // which pins t to 0 in that case.
        if (MotionSettings.ReducedMotion || TierFor(size) != Tier.Full) return false;
        // Among ids in range, only None and Halving Ring return false. The Halving drawer takes no
        // time argument, while each of the other drawers reads t on the Full tier.
        return frameId is ArrowOrbit or NeonPink || IsPaid(frameId);
    }

    /// <summary>
    /// How lavish a frame may be at this size: one plain ring, the static frame, or
    /// the whole frame with its animation.
    /// </summary>
    public enum Tier
    {
        Tiny,
        Small,
        Full,
    }

    /// <summary>The tier for an avatar of this size.</summary>
    public static Tier TierFor(float size)
    {
        // Thresholds are inclusive with a 0.01 slack, so a size that lands a hair above 32 or 44
        // through float arithmetic keeps the lower tier. Examples: 32.005 is Tiny, 33 is Small, 44
        // is Small and 45 is Full.
        if (size <= TinyMax + 0.01f) return Tier.Tiny;
        if (size <= SmallMax + 0.01f) return Tier.Small;
        return Tier.Full;
    }

    /// <summary>
    /// Draw frame frameId around avatarRect (the avatar sprite's own rect, so the
    /// rim sits against it). alpha scales every stroke, so a locked preview can fade
    /// the same drawing it equips. frameId 0 draws nothing.
    /// </summary>
    public static void Draw(CanvasItem ci, int frameId, Rect2 avatarRect, float alpha = 1f)
        => DrawAt(ci, frameId, avatarRect, Clock, alpha);

    /// <param name="dark">Theme to draw in; null asks the live RouteStyle.IsDark.</param>
    public static void DrawAt(CanvasItem ci, int frameId, Rect2 avatarRect, double t, float alpha = 1f,
        bool? dark = null)
    {
        // Every drawer scales by this short side, so a non-square rect gets a frame fitted to its
        // short side and centred on the rect.
        var s = Mathf.Min(avatarRect.Size.X, avatarRect.Size.Y);
        // Nothing is drawn for None, for avatars under 4 px, or when fully faded.
        if (frameId == None || s < 4f || alpha <= 0f) return;
        // Every animated drawer reads t, so pinning it to 0 shows each frame's resting pose.
        if (MotionSettings.ReducedMotion) t = 0;
        // Counts every call that passes the checks above. An out-of-range id is counted too,
        // although Sanitize turns it into None and no case draws it.
        FramesDrawn++;
        var c = avatarRect.GetCenter();
        // A given theme lets callers draw in a fixed theme regardless of the live one.
        var d = dark ?? RouteStyle.IsDark;
        var tier = TierFor(s);
        // Halving Ring takes no time value. None, and any id Sanitize folds to None, match no
        // case.
        switch (Sanitize(frameId))
        {
            case ArrowOrbit: DrawOrbit(ci, c, s, tier, t, alpha, d); break;
            case HalvingRing: DrawHalving(ci, c, s, tier, alpha, d); break;
            case NeonPink: DrawNeon(ci, c, s, tier, t, alpha, d); break;
            case Deco: DrawDeco(ci, c, s, tier, t, alpha, d); break;
            case Synthwave: DrawSynthwave(ci, c, s, tier, t, alpha, d); break;
            case Laurel: DrawLaurel(ci, c, s, tier, t, alpha, d); break;
            case Aurora: DrawAurora(ci, c, s, tier, t, alpha, d); break;
            case Ember: DrawEmber(ci, c, s, tier, t, alpha, d); break;
            case Frost: DrawFrost(ci, c, s, tier, t, alpha, d); break;
            case Pixel: DrawPixel(ci, c, s, tier, t, alpha, d); break;
            case Chess: DrawChess(ci, c, s, tier, t, alpha, d); break;
        }
    }

    /// <summary>
    /// Multiplies the colour's own alpha rather than replacing it, so a colour that is already
    /// translucent stays relatively fainter.
    /// </summary>
    private static Color Fade(Color color, float alpha)
        => new(color.R, color.G, color.B, color.A * alpha);

    /// <summary>The length of the rounded-square loop.</summary>
    private static float Perimeter(float half, float radius)
        => 8f * (half - radius) + 2f * Mathf.Pi * radius;

    /// <summary>
    /// Where arc-length d sits on the rounded loop, starting at the middle of the
    /// top edge and running clockwise, so the same speed holds all the way round.
    /// </summary>
    private static Vector2 RoundedPoint(Vector2 c, float half, float radius, float d)
    {
        // Each quarter of the loop is one straight side followed by the quarter arc after it.
        // Example: half 60 and radius 35 (s = 100) give straight 50, arc about 54.98, period about
        // 104.98 and perimeter about 419.9.
        var straight = 2f * (half - radius);
        var arc = Mathf.Pi * radius / 2f;
        var period = straight + arc;
        var perimeter = 4f * period;
        // Shifting by half a straight moves the start from the left end of the top edge to its
        // middle. In the example, d = 0 becomes 25, which is side 0 at offset 25, so the point is
        // (c.X, c.Y - 60).
        d = (d + straight / 2f) % perimeter;
        // C# % keeps the sign of the dividend, so a negative distance, such as the orbit head's
        // sample half a pixel behind a lap start, is wrapped back into range here.
        if (d < 0) d += perimeter;
        // side picks the quarter: 0 is the top edge then the top-right corner, 1 the right edge
        // then bottom-right, 2 the bottom then bottom-left, and 3 the left then top-left.
        var side = (int)(d / period);
        var offset = d - side * period;
        var edge = half - radius;
        switch (side)
        {
            case 0:
                if (offset <= straight) return new Vector2(c.X - straight / 2f + offset, c.Y - half);
                // Past the straight, the remaining arc length divided by the radius is the angle
                // swept from the corner arc's start. Equal distances therefore give equal spacing
                // on arcs and straights alike.
                return Arc(new Vector2(c.X + edge, c.Y - edge), radius, -Mathf.Pi / 2 + (offset - straight) / radius);
            case 1:
                if (offset <= straight) return new Vector2(c.X + half, c.Y - straight / 2f + offset);
                return Arc(new Vector2(c.X + edge, c.Y + edge), radius, (offset - straight) / radius);
            case 2:
                if (offset <= straight) return new Vector2(c.X + straight / 2f - offset, c.Y + half);
                return Arc(new Vector2(c.X - edge, c.Y + edge), radius, Mathf.Pi / 2 + (offset - straight) / radius);
            default:
                if (offset <= straight) return new Vector2(c.X - half, c.Y + straight / 2f - offset);
                return Arc(new Vector2(c.X - edge, c.Y - edge), radius, Mathf.Pi + (offset - straight) / radius);
        }
    }

    /// <summary>
    /// Point at angle on a circle. Angles grow clockwise on screen because y points down.
    /// </summary>
    private static Vector2 Arc(Vector2 center, float radius, float angle)
        => new(center.X + radius * MathF.Cos(angle), center.Y + radius * MathF.Sin(angle));

    /// <summary>The rounded-square loop at half-extent half and corner radius
    /// radius.</summary>
    private static void DrawLoop(CanvasItem ci, Vector2 c, float half, float radius, Color color, float width)
    {
        // Sampling by arc length rather than by angle spaces the 96 points evenly round corners
        // and straights.
        var step = Perimeter(half, radius) / LoopSegments;
        for (var i = 0; i < LoopSegments; i++) Loop[i] = RoundedPoint(c, half, radius, i * step);
        // Repeating the first point closes the outline.
        Loop[LoopSegments] = Loop[0];
        ci.DrawPolyline(Loop, color, width, true);
    }

    private static void DrawOrbit(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var line = Fade(dark ? OrbitLineDark : OrbitLineLight, alpha);
        // The straight runs of the orbit loop are half minus radius, 0.25 s, from the middle of
        // each side. The Tiny loop below keeps the same 0.25 s while shrinking half and radius by
        // 0.0025 s, and uses one thick stroke with no dots, brackets or head.
        var half = s * 0.6f;
        var radius = s * 0.35f;
        if (tier == Tier.Tiny)
        {
            DrawLoop(ci, c, s * 0.5975f, s * 0.3475f, line, s * 0.13f);
            return;
        }

        // Dots sit at 44 even arc-length steps with a radius of at least 0.8 px, and are toned
        // down more in the dark theme.
        if (tier == Tier.Full)
        {
            var dots = Fade(dark ? OrbitDotsDark : OrbitLineLight, alpha * (dark ? 0.7f : 0.8f));
            var step = Perimeter(half, radius) / OrbitDots;
            var dot = Mathf.Max(0.8f, s * 0.0145f);
            for (var i = 0; i < OrbitDots; i++)
                ci.DrawCircle(RoundedPoint(c, half, radius, i * step), dot, dots, true, -1f, true);
        }

        // Bracket width is floored at 1.5 px on Full; on Small it scales with s at a heavier 0.075
        // s.
        DrawBrackets(ci, c, s, line, tier == Tier.Full ? Mathf.Max(1.5f, s * 0.055f) : s * 0.075f);
        // The lap is the fraction of OrbitLapSec elapsed. At t = 13.5 it is 0.5, half the
        // perimeter from the top middle, which is the middle of the bottom edge.
        if (tier == Tier.Full) DrawOrbitHead(ci, c, s, half, radius, (float)((t / OrbitLapSec) % 1.0), dark, alpha);
    }

    private static void DrawBrackets(CanvasItem ci, Vector2 c, float s, Color color, float width)
    {
        // a is the distance from centre to the corner arc's centre along each axis: 0.66 - 0.15 =
        // 0.51, in units of s.
        float a = BracketHalf - BracketRadius, r = BracketRadius, l = BracketLeg;
        // The shape starts on the top edge at x = 0.399, sweeps the quarter arc from straight up
        // to straight right around (0.51, -0.51), and ends on the right edge at y = -0.399.
        Bracket[0] = new Vector2(a - l, -BracketHalf);
        for (var i = 0; i <= BracketArcSteps; i++)
        {
            var angle = -Mathf.Pi / 2 + Mathf.Pi / 2 * i / BracketArcSteps;
            Bracket[1 + i] = new Vector2(a + r * MathF.Cos(angle), -a + r * MathF.Sin(angle));
        }
        Bracket[BracketArcSteps + 2] = new Vector2(BracketHalf, -a + l);
        // The chevron's tip sits 0.02 below the bracket's lower end on the right edge, with its
        // arms 0.093 above the tip, so it points down that edge, which is clockwise.
        var tip = -a + l + 0.02f;
        Chevron[0] = new Vector2(BracketHalf - ChevronSide, tip - ChevronBack);
        Chevron[1] = new Vector2(BracketHalf, tip);
        Chevron[2] = new Vector2(BracketHalf + ChevronSide, tip - ChevronBack);

        // Zero to three quarter turns give all four corners from one shape.
        for (var quarters = 0; quarters < 4; quarters++)
        {
            DrawTurned(ci, c, s, Bracket, BracketTurned, quarters, color, width);
            DrawTurned(ci, c, s, Chevron, ChevronTurned, quarters, color, width);
        }
    }

    private static void DrawTurned(CanvasItem ci, Vector2 c, float s, Vector2[] shape, Vector2[] into,
        int quarters, Color color, float width)
    {
        for (var i = 0; i < shape.Length; i++)
        {
            var p = shape[i];
            // The map (x, y) to (-y, x) turns a point a quarter clockwise on screen. It is applied
            // in unit space before scaling, so the turn is exact about the centre. Example: the
            // bracket start (0.399, -0.66) becomes (0.66, 0.399), the start of the bottom-right
            // bracket.
            for (var q = 0; q < quarters; q++) p = new Vector2(-p.Y, p.X);
            into[i] = c + p * s;
        }
        ci.DrawPolyline(into, color, width, true);
    }

    private static void DrawOrbitHead(CanvasItem ci, Vector2 c, float s, float half, float radius, float lap,
        bool dark, float alpha)
    {
        // Position on the loop for this lap. The points half a pixel ahead and behind give the
        // travel direction, even on a corner arc.
        var position = RoundedPoint(c, half, radius, lap * Perimeter(half, radius));
        var ahead = RoundedPoint(c, half, radius, lap * Perimeter(half, radius) + 0.5f);
        var behind = RoundedPoint(c, half, radius, lap * Perimeter(half, radius) - 0.5f);
        var forward = (ahead - behind).Normalized();
        // Perpendicular to the travel direction, used for the arrowhead's wings.
        var side = new Vector2(-forward.Y, forward.X);

        var line = dark ? OrbitHeadDark : OrbitHeadLight;
        var glow = dark ? OrbitGlowDark : OrbitLineLight;
        // Two translucent discs under the head make its glow; the light theme reuses the line
        // colour for the glow.
        ci.DrawCircle(position, s * 0.14f, Fade(glow, alpha * 0.16f), true, -1f, true);
        ci.DrawCircle(position, s * NeonGrow, Fade(glow, alpha * 0.3f), true, -1f, true);

        var length = s * NeonGrow;
        var wing = s * 0.058f;
        // The tip lies ahead of the position, and the wings lie 0.6 of that length behind it and
        // 0.058 s to each side. At s = 100 that is a tip 9 px ahead and wings 5.4 px back and 5.8
        // px out.
        Head[0] = position + forward * length;
        Head[1] = position - forward * (length * 0.6f) + side * wing;
        Head[2] = position - forward * (length * 0.6f) - side * wing;
        ci.DrawColoredPolygon(Head, Fade(line, alpha));
    }

    /// <summary>
    /// Builds an open D shape. It runs along the top from left to right, then through four points
    /// on a half circle of radius half the height centred at (right, middle), then along the bottom
    /// back to left. The half circle's own ends are the points (right, top) and (right, bottom), so
    /// its inner points use angles from -0.3 pi to 0.3 pi. Example: (-5, -8, 2, -1) gives middle
    /// -4.5 and a bulge of 3.5.
    /// </summary>
    private static Vector2[] BowlPoints(float left, float top, float right, float bottom)
    {
        var points = new Vector2[8];
        points[0] = new Vector2(left, top);
        points[1] = new Vector2(right, top);
        var middle = (top + bottom) / 2;
        var extent = (bottom - top) / 2;
        for (var i = 0; i < 4; i++)
        {
            var angle = -Mathf.Pi / 2 + Mathf.Pi * (i + 1) / 5;
            points[2 + i] = new Vector2(right + extent * MathF.Cos(angle), middle + extent * MathF.Sin(angle));
        }
        points[6] = new Vector2(right, bottom);
        points[7] = new Vector2(left, bottom);
        return points;
    }

    /// <summary>The bitcoin badge at center: rim, orange disc and highlight. The glyph
    /// (unit = radius / 15) goes in when asked for and the badge is big enough to
    /// carry it.</summary>
    private static void DrawBadge(CanvasItem ci, Vector2 center, float radius, bool glyph, float alpha)
    {
        // A rim disc 22 % larger sits under the main disc, with a lighter disc shifted up and left
        // on top as the highlight.
        ci.DrawCircle(center, radius * 1.22f, Fade(BtcBadgeRim, alpha * 0.85f), true, -1f, true);
        ci.DrawCircle(center, radius, Fade(BtcDeep, alpha), true, -1f, true);
        ci.DrawCircle(center - new Vector2(radius * 0.2f, radius * 0.25f), radius * 0.72f, Fade(BtcLight, alpha * 0.55f),
            true, -1f, true);
        // Below a 6 px radius, or when the glyph isn't requested, the badge stays a plain disc.
        if (!glyph || radius < 6f) return;

        // The glyph grid uses radius / 15 per unit. At s = 100 on Full the badge radius is 11, the
        // unit about 0.73 and the stroke about 1.47, above its 1.2 floor.
        var unit = radius / 15f;
        var width = Mathf.Max(1.2f, 2f * unit);
        var white = Fade(Colors.White, alpha);
        DrawGlyph(ci, center, unit, GlyphBowlTop, white, width);
        DrawGlyph(ci, center, unit, GlyphBowlBottom, white, width);
        // A vertical spine at x = -3 from -8 to 6, then four short strokes at x = -2 and 2 above
        // and below it.
        DrawStroke(ci, center, unit, -3, -8, -3, 6, white, width);
        DrawStroke(ci, center, unit, -2, -11, -2, -8, white, width);
        DrawStroke(ci, center, unit, 2, -11, 2, -8, white, width);
        DrawStroke(ci, center, unit, -2, 6, -2, 9, white, width);
        DrawStroke(ci, center, unit, 2, 6, 2, 9, white, width);
    }

    private static void DrawGlyph(CanvasItem ci, Vector2 center, float unit, Vector2[] shape, Color color, float width)
    {
        // Maps grid units onto the badge point for point; shape must not be longer than the
        // eight-point scratch.
        for (var i = 0; i < shape.Length; i++) GlyphScratch[i] = center + shape[i] * unit;
        ci.DrawPolyline(GlyphScratch, color, width, true);
    }

    private static void DrawStroke(CanvasItem ci, Vector2 center, float unit, float x0, float y0, float x1, float y1,
        Color color, float width)
        => ci.DrawLine(center + new Vector2(x0, y0) * unit, center + new Vector2(x1, y1) * unit, color, width, true);

    /// <summary>The Halving Ring: a bitcoin-orange ring on its track with one tick per halving,
    /// and the bitcoin badge at its foot. It never moves.</summary>
    private static void DrawHalving(CanvasItem ci, Vector2 c, float s, Tier tier, float alpha, bool dark)
    {
        var radius = s * HalvingRadius;
        if (tier == Tier.Tiny)
        {
            // Tiny draws only a plain ring in the deep orange, with no track, ticks or badge.
            ci.DrawArc(c, s * 0.6f, 0f, 2f * Mathf.Pi, 40, Fade(BtcDeep, alpha), s * 0.13f, true);
            return;
        }

        var full = tier == Tier.Full;
        // Track width is 0.08 s, at least 1.5 px. The orange ring over it takes 55 % of that
        // width, so the track shows on both sides.
        var stroke = Stroke(s, HalvingStroke);
        ci.DrawArc(c, radius, 0f, 2f * Mathf.Pi, 64, Fade(dark ? BtcTrackDark : BtcTrackLight, alpha), stroke, true);
        ci.DrawArc(c, radius, 0f, 2f * Mathf.Pi, 64, Fade(BtcDeep, alpha), stroke * 0.55f, true);
        // The ticks start at the top and run clockwise, each across the whole track.
        var tick = Fade(dark ? BtcLight : BtcDeep.Lerp(Colors.White, 0.35f), alpha);
        for (var i = 0; i < HalvingTicks; i++)
        {
            // Ticks start at the top and step 2 pi / 21 clockwise. Each spans exactly the track's
            // width, from its inner edge to its outer edge.
            var angle = -Mathf.Pi / 2 + i * 2 * Mathf.Pi / HalvingTicks;
            var outward = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            ci.DrawLine(c + outward * (radius - stroke / 2f), c + outward * (radius + stroke / 2f), tick,
                Mathf.Max(1f, s * 0.012f), true);
        }
        // The glyph only goes in on the Full tier; smaller badges are the plain disc.
        DrawBadge(ci, c + new Vector2(0f, radius), s * BadgeRadius, full, alpha);
    }

    private static void DrawNeon(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var ring = dark ? NeonDark : NeonLight;
        var half = s * 0.59f;
        var radius = s * 0.34f;
        if (tier == Tier.Tiny)
        {
            // Tiny keeps the main loop's 0.25 s straight runs and uses one thick stroke.
            DrawLoop(ci, c, s * 0.5575f, s * 0.3075f, Fade(ring, alpha), s * 0.11f);
            return;
        }

        var glow = SkinGlow.Neon;
        // Full strokes scale with s and never drop below 1.5 px; Small uses a heavier 0.075 s.
        var stroke = tier == Tier.Full ? Mathf.Max(1.5f, s * NeonStroke) : s * 0.075f;
        // Only Full breathes; Small holds a steady factor of 1.
        var breath = tier == Tier.Full ? glow.Breath(t, MotionSettings.ReducedMotion) : 1f;
        // Halo strength; the light theme dims halos to 75 %.
        var overall = alpha * breath * (dark ? 1f : 0.75f);
        // One loop per halo layer, with widths and alphas taken from the glow style at matching
        // positions, so HaloAlphas must be at least as long as HaloWidths. The solid ring at full
        // alpha and a thinner lightened core follow on top.
        for (var i = 0; i < glow.HaloWidths.Length; i++)
            DrawLoop(ci, c, half, radius, Fade(ring, glow.HaloAlphas[i] * overall), stroke * glow.HaloWidths[i]);
        DrawLoop(ci, c, half, radius, Fade(ring, alpha), stroke);
        DrawLoop(ci, c, half, radius, Fade(ring.Lerp(Colors.White, glow.CoreLighten), alpha), stroke * glow.CoreWidth);
    }

    /// <summary>0 to 1: the fractional part of x.</summary>
    private static float Frac(double x) => (float)(x - Math.Floor(x));

    /// <summary>A stroke width at a fraction of s, never thinner than 1.5 px.</summary>
    private static float Stroke(float s, float fraction) => Mathf.Max(1.5f, s * fraction);

    private static void DrawDeco(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var gold = Fade(dark ? DecoGoldDark : DecoGoldLight, alpha);
        if (tier == Tier.Tiny)
        {
            DrawLoop(ci, c, s * 0.5975f, s * 0.3475f, gold, s * 0.13f);
            return;
        }

        // Full strokes are thinner relative to s than Small strokes; both are floored at 1.5 px.
        var stroke = Stroke(s, tier == Tier.Full ? 0.026f : 0.04f);
        var h = s * 0.62f;
        var r = s * 0.31f;
        // A double track with a diamond at each cardinal point, fanned by rays on
        // the Full tier.
        DrawLoop(ci, c, h, r, gold, stroke * 1.3f);
        // An inner track, about 0.065 s further in, in the deeper gold.
        DrawLoop(ci, c, s * 0.555f, s * 0.265f, Fade(dark ? DecoDeepDark : DecoDeepLight, alpha), stroke * 0.7f);
        for (var i = 0; i < 4; i++)
        {
            // Up is (0, -1) on Godot's screen axes, so the diamonds go top, right, bottom, left.
            // Each is centred on the outer loop's edge at distance h.
            var outward = i switch { 0 => Vector2.Up, 1 => Vector2.Right, 2 => Vector2.Down, _ => Vector2.Left };
            var side = new Vector2(-outward.Y, outward.X);
            var centre = c + outward * h;
            if (tier == Tier.Full)
            {
                // Five rays per point, 0.34 rad apart, starting 0.045 s out. The middle ray
                // reaches 0.16 s and the others 0.115 s.
                for (var bead = -2; bead <= 2; bead++)
                {
                    var spoke = outward.Rotated(bead * 0.34f);
                    ci.DrawLine(centre + spoke * (s * 0.045f), centre + spoke * (s * (bead == 0 ? 0.16f : 0.115f)),
                        gold, stroke * 0.75f, true);
                }
            }
            // Diamond half-length along the outward axis and half-width across it; both are larger
            // relative to s on Small.
            var across = s * (tier == Tier.Full ? 0.05f : 0.07f);
            var along = s * (tier == Tier.Full ? 0.032f : 0.05f);
            Quad[0] = centre - outward * across;
            Quad[1] = centre + side * along;
            Quad[2] = centre + outward * across;
            Quad[3] = centre - side * along;
            ci.DrawColoredPolygon(Quad, gold);
        }

        if (tier != Tier.Full) return;
        // One glint racing the ring, 11 seconds a lap.
        var perimeter = Perimeter(h, r);
        // lap is where the glint starts along the outer loop, and the tail runs 9 % of the
        // perimeter ahead of it. At s = 100 the perimeter is 8·31 + 2π·31 ≈ 442.8, so the tail
        // covers about 39.9 px over 10 points.
        var lap = Frac(t / DecoGlintLapSec) * perimeter;
        var tail = perimeter * 0.09f;
        for (var i = 0; i < DecoGlintPoints; i++)
            DecoGlintLine[i] = RoundedPoint(c, h, r, lap + tail * i / (DecoGlintPoints - 1));
        // A wide faint pass, then a narrower and brighter pass over the same points.
        ci.DrawPolyline(DecoGlintLine, Fade(DecoGlint, alpha * (dark ? 0.35f : 0.5f)), stroke * 3f, true);
        ci.DrawPolyline(DecoGlintLine, Fade(dark ? DecoGlint : DecoGoldDark, alpha * 0.9f), stroke * 1.2f, true);
    }

    private static void DrawSynthwave(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var pink = dark ? SynthPinkDark : SynthPinkLight;
        var cyan = dark ? SynthCyanDark : SynthCyanLight;
        if (tier == Tier.Tiny)
        {
            DrawLoop(ci, c, s * 0.5975f, s * 0.3475f, Fade(pink, alpha), s * 0.13f);
            return;
        }

        var full = tier == Tier.Full;
        var stroke = Stroke(s, full ? 0.03f : 0.045f);
        // A half sun above the track and a perspective floor below it.
        var center = c + new Vector2(0, -s * 0.6f);
        var radius = s * 0.15f;
        // An arc of radius R/2 stroked R wide fills a half disc of radius R. The angles pi to 2 pi
        // take the upper half, since screen y points down.
        ci.DrawArc(center, radius * 0.5f, Mathf.Pi, 2f * Mathf.Pi, 20, Fade(SynthSunLow, alpha * 0.9f), radius, true);
        // A second, narrower band of the sun in the upper colour, drawn over the first.
        ci.DrawArc(center, radius * 0.62f, 3.76991f, 5.65487f, 14, Fade(SynthSunTop, alpha * 0.85f), radius * 0.55f,
            true);
        var h = s * 0.6f;
        var r = s * 0.32f;
        if (full)
            DrawLoop(ci, c, h, r, Fade(pink, alpha * (dark ? 0.22f : 0.12f)), stroke * 3f);
        DrawLoop(ci, c, h, r, Fade(pink, alpha), stroke);
        DrawLoop(ci, c, s * 0.555f, s * 0.285f, Fade(cyan, alpha * 0.7f), stroke * 0.45f);
        // The horizon line sits 0.665 s below centre, just under the loop's bottom edge at 0.6 s.
        // The floor extends 0.125 s further down.
        var bottom = c.Y + s * 0.665f;
        var rise = s * 0.125f;
        var faint = Fade(cyan, alpha * 0.55f);
        ci.DrawLine(new Vector2(c.X - s * 0.38f, bottom), new Vector2(c.X + s * 0.38f, bottom),
            Fade(cyan, alpha * 0.9f), stroke * 0.8f, true);
        // Seven lines fan out from the horizon, from x = j·0.12 s at the top to j·0.2 s at the
        // bottom.
        for (var j = -3; j <= 3; j++)
            ci.DrawLine(new Vector2(c.X + j * s * 0.12f, bottom), new Vector2(c.X + j * s * 0.2f, bottom + rise),
                faint, stroke * 0.5f, true);
        // Drift carries each row one spacing down per SynthDriftSec. Small freezes drift halfway,
        // giving f = 0.125, 0.375, 0.625 and 0.875.
        var drift = full ? Frac(t / SynthDriftSec) : 0.5f;
        for (var i = 0; i < SynthRows; i++)
        {
            // f runs from 0 towards 1, and squaring it bunches rows near the horizon and spreads
            // them lower down. When drift wraps from 1 to 0, row i jumps to where row i + 1 was,
            // so the pattern stays continuous.
            var f = (i + drift) / SynthRows;
            var depth = f * f;
            var y = bottom + rise * depth;
            var halfWidth = s * (0.36f + 0.24f * depth);
            // Alpha follows sin(pi f), which is 0 at f = 0 and falls towards 0 as f nears 1. Rows
            // therefore fade in at the horizon and out at the bottom instead of popping.
            ci.DrawLine(new Vector2(c.X - halfWidth, y), new Vector2(c.X + halfWidth, y),
                Fade(pink, alpha * 0.85f * Mathf.Sin(Mathf.Pi * f)), stroke * 0.55f, true);
        }
    }

    private static void DrawLaurel(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var leaf = Fade(dark ? LaurelLeafDark : LaurelLeafLight, alpha);
        // The branch radius in pixels, 0.655 s.
        var center = LaurelRadius * s;
        if (tier == Tier.Tiny)
        {
            // Tiny draws a single plain ring in the leaf colour.
            ci.DrawArc(c, s * 0.64f, 0f, 2f * Mathf.Pi, 40, leaf, s * 0.14f, true);
            return;
        }

        var full = tier == Tier.Full;
        var stem = Fade(dark ? LaurelStemDark : LaurelStemLight, alpha);
        var stroke = Stroke(s, full ? 0.022f : 0.035f);
        ci.DrawArc(c, center, LaurelFrom, LaurelTo, 24, stem, stroke, true);
        // Pi minus each angle mirrors the first branch across the vertical axis; the bounds are
        // swapped so the sweep still increases.
        ci.DrawArc(c, center, Mathf.Pi - LaurelTo, Mathf.Pi - LaurelFrom, 24, stem, stroke, true);
        // Leaves along both branches, alternately leaning out and in, swaying on the
        // Full tier.
        var leaves = full ? 8 : 5;
        for (var side = 0; side < 2; side++)
        {
            for (var i = 0; i < leaves; i++)
            {
                // The 0.6 offset keeps leaves off the branch's first end. With 8 leaves the
                // fractions run from 0.075 to 0.95.
                var frac = (i + 0.6f) / leaves;
                var angle = side == 0 ? Mathf.Lerp(LaurelFrom, LaurelTo, frac) : Mathf.Pi - Mathf.Lerp(LaurelFrom, LaurelTo, frac);
                var radial = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // Tangent along the branch, flipped on the mirrored side so both sets of leaves
                // point the same way along their own branch.
                var along = side == 0 ? new Vector2(-radial.Y, radial.X) : new Vector2(radial.Y, -radial.X);
                // Sway of up to 0.1 rad, phased per leaf and per side so that neighbours move out
                // of step.
                var fan = full ? 0.1f * MathF.Sin((float)(t * 0.9) + i * 0.7f + side * 1.3f) : 0f;
                // On Full each leaf is 0.005 s shorter than the one before: 0.13 s for the first
                // and 0.095 s for the eighth.
                var reach = s * (full ? 0.13f - 0.005f * i : 0.15f);
                // Even leaves lean outward and odd ones inward, by mixing the radial direction
                // into the tangent before normalising.
                var direction = along + radial * (i % 2 == 0 ? 0.62f : -0.45f);
                DrawLeaf(ci, c + radial * center, (direction.Normalized()).Rotated(fan), reach, leaf);
            }
        }
        // The bottom bow, still.
        var knot = c + new Vector2(0, center);
        // The knot sits at the bottom of the branch circle, straight below centre.
        var ribbon = Fade(LaurelBow, alpha);
        // The bow is drawn 1.2 times larger relative to s on Small.
        var size = s * (full ? 1f : 1.2f);
        // side is -1 and then 1. Each side gets a loop triangle pointing outward and a tail
        // triangle hanging down.
        for (var side = -1; side <= 1; side += 2)
        {
            DrawTri(ci, knot, knot + new Vector2(side * 0.085f, -0.045f) * size,
                knot + new Vector2(side * 0.085f, 0.045f) * size, ribbon);
            DrawTri(ci, knot, knot + new Vector2(side * 0.06f, 0.11f) * size,
                knot + new Vector2(side * 0.015f, 0.105f) * size, ribbon);
        }
        ci.DrawCircle(knot, size * 0.028f, ribbon, true, -1f, true);
    }

    private static void DrawLeaf(CanvasItem ci, Vector2 at, Vector2 dir, float length, Color color)
    {
        // The leaf's half-width at its widest, a fifth of its length.
        var side = new Vector2(-dir.Y, dir.X) * (length * 0.2f);
        var end = dir * length;
        // The polygon runs from the base to the widest point at ReachFraction of the length, then
        // a narrower shoulder at 70 %, the tip, and back down the other side.
        Leaf[0] = at;
        Leaf[1] = at + end * ReachFraction + side;
        Leaf[2] = at + end * 0.7f + side * 0.85f;
        Leaf[3] = at + end;
        Leaf[4] = at + end * 0.7f - side * 0.85f;
        Leaf[5] = at + end * ReachFraction - side;
        ci.DrawColoredPolygon(Leaf, color);
    }

    private static void DrawTri(CanvasItem ci, Vector2 a, Vector2 b, Vector2 c, Color color)
    {
        Tri[0] = a;
        Tri[1] = b;
        Tri[2] = c;
        ci.DrawColoredPolygon(Tri, color);
    }

    private static void DrawAurora(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var green = dark ? AuroraGreenDark : AuroraGreenLight;
        var teal = dark ? AuroraTealDark : AuroraTealLight;
        var violet = dark ? AuroraVioletDark : AuroraVioletLight;
        if (tier == Tier.Tiny)
        {
            // The cycle's middle colour.
            ci.DrawArc(c, s * 0.64f, 0f, 2f * Mathf.Pi, 40, Fade(teal, alpha), s * 0.14f, true);
            return;
        }

        var full = tier == Tier.Full;
        // phase is time in seconds on Full and 0 otherwise, so Small shows a fixed pose.
        var phase = full ? (float)t : 0f;
        for (var i = 0; i <= RibbonSegments; i++)
        {
            // The loop starts at the top, and the last index returns to it, closing the ribbon.
            var angle = 2f * Mathf.Pi * i / RibbonSegments - Mathf.Pi / 2;
            // Three bulges of 0.028 s sit round the loop and drift with phase.
            var r = s * (0.64f + (full ? 0.028f * MathF.Sin(3 * angle + phase * 0.45f) : 0f));
            Ribbon[i] = c + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * r;
            // Hue runs from 0 to 1 as a sine of the angle. Below 0.5 it blends green to teal,
            // above it teal to violet. Example: at the top, with angle -pi/2 and phase 0, the hue
            // is 0, pure green.
            var hue = 0.5f + 0.5f * MathF.Sin(angle + phase * 0.25f);
            RibbonColors[i] = hue < 0.5f ? green.Lerp(teal, hue * 2f) : teal.Lerp(violet, hue * 2f - 1f);
            // Brightness lies between 0.35 and 1, with two crests round the loop that move against
            // the colour drift.
            RibbonGlow[i] = 0.35f + 0.65f * (0.5f + 0.5f * MathF.Sin(2 * angle - phase * 0.6f));
        }
        // The halo is drawn only on Full, then the body, then a core that is lightened only in the
        // dark theme.
        if (full) DrawRibbonPass(ci, s * 0.15f, alpha * (dark ? 0.20f : 0.14f), 0f);
        DrawRibbonPass(ci, s * (full ? 0.065f : 0.09f), alpha * 0.5f, 0f);
        DrawRibbonPass(ci, Stroke(s, full ? 0.022f : 0.035f), alpha * 0.95f, dark ? 0.35f : 0f);
    }

    /// <summary>One polyline pass over the ribbon's scratch: halo, body or lit core.</summary>
    private static void DrawRibbonPass(CanvasItem ci, float width, float gain, float lighten)
    {
        for (var i = 0; i <= RibbonSegments; i++)
        {
            // The pass replaces the colour's alpha rather than multiplying it, setting it to gain
            // times the point's brightness.
            var color = lighten > 0f ? RibbonColors[i].Lerp(Colors.White, lighten) : RibbonColors[i];
            color.A = gain * RibbonGlow[i];
            ScratchColors[i] = color;
        }
        // Per-point colours let a single polyline carry the whole gradient.
        ci.DrawPolylineColors(Ribbon, ScratchColors, width, true);
    }

    private static void DrawEmber(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var hot = dark ? EmberHotDark : EmberHotLight;
        var deep = dark ? EmberDeepDark : EmberDeepLight;
        var radius = s * 0.64f;
        if (tier == Tier.Tiny)
        {
            // Tiny draws a single ring in a blend of the two ember colours.
            ci.DrawArc(c, radius, 0f, 2f * Mathf.Pi, 40, Fade(hot.Lerp(deep, 0.4f), alpha), s * 0.14f, true);
            return;
        }

        var full = tier == Tier.Full;
        for (var i = 0; i <= RibbonSegments; i++)
        {
            // Starts at angle 0, on the right; the last index repeats it to close the ring.
            var angle = 2f * Mathf.Pi * i / RibbonSegments;
            Ribbon[i] = c + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
            // sin is +1 at the bottom on screen, so the ring is hottest at the bottom and deepest
            // at the top.
            RibbonColors[i] = deep.Lerp(hot, 0.5f + 0.5f * MathF.Sin(angle));
            // Brightness is uniform here, so alpha comes only from each pass's gain.
            RibbonGlow[i] = 1f;
        }
        // Passes as in Aurora, but the core is lightened in both themes, more so in dark.
        if (full) DrawRibbonPass(ci, s * 0.14f, alpha * (dark ? 0.16f : 0.10f), 0f);
        DrawRibbonPass(ci, s * (full ? 0.06f : 0.085f), alpha, 0f);
        DrawRibbonPass(ci, Stroke(s, full ? 0.018f : 0.03f), alpha * 0.9f, dark ? 0.45f : 0.2f);

        if (!full) return;
        // Sparks: twelve marks climbing off the ring, each on its own lap offset by
        // about the golden ratio, each wobbling as it rises.
        var spark = dark ? SparkDark : SparkLight;
        for (var i = 0; i < Sparks; i++)
        {
            // Launches sit 2 pi / 12 apart starting from the top, each nudged by up to 0.2 rad.
            var launch = -Mathf.Pi / 2 + i * (2 * Mathf.Pi / Sparks) + 0.2f * MathF.Sin(i * 1.7f);
            // Each spark's own lap fraction; an offset of 0.618 per spark spreads the start times.
            // At t = 0, spark 1 is at 0.618 and spark 2 at about 0.236.
            var progress = Frac(t / SparkRiseSec + i * 0.618);
            // From its launch point on the ring, a spark sways 0.02 s side to side once per lap
            // and climbs up to 0.13 s.
            var at = c + new Vector2(MathF.Cos(launch), MathF.Sin(launch)) * radius
                   + new Vector2(s * 0.02f * MathF.Sin(progress * 2 * Mathf.Pi + i), -s * 0.13f * progress);
            // Fades in and out with sin(pi progress), so it is invisible at launch and at the top
            // of its climb.
            var life = alpha * 0.9f * MathF.Sin(Mathf.Pi * progress);
            // Shrinks to half size as it rises, but never below 0.8 px.
            var mote = Mathf.Max(0.8f, s * 0.017f * (1f - 0.5f * progress));
            ci.DrawCircle(at, mote * 2.2f, Fade(spark, life * 0.25f), true, -1f, true);
            ci.DrawCircle(at, mote, Fade(spark, life), true, -1f, true);
        }
    }

    private static void DrawFrost(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var ice = dark ? IceDark : IceLight;
        var deep = dark ? IceDeepDark : IceDeepLight;
        if (tier == Tier.Tiny)
        {
            // Tiny draws a single ring in the ice colour.
            ci.DrawArc(c, s * 0.64f, 0f, 2f * Mathf.Pi, 40, Fade(ice, alpha), s * 0.14f, true);
            return;
        }

        var full = tier == Tier.Full;
        // Base ring in the deep colour, under the shards.
        ci.DrawArc(c, s * 0.61f, 0f, 2f * Mathf.Pi, 48, Fade(deep, alpha * 0.85f), Stroke(s, full ? 0.03f : 0.045f),
            true);
        // The angle the highlight points at. On Full it starts at the top and turns once per
        // FrostShimmerSec; on Small it rests at the upper left.
        var shimmer = full ? Frac(t / FrostShimmerSec) * 2 * Mathf.Pi - Mathf.Pi / 2 : -3 * Mathf.Pi / 4;
        // Small draws only even indices, which are the big shards, so 8 of the 16.
        var step = full ? 1 : 2;
        for (var i = 0; i < Shards; i += step)
        {
            var angle = -Mathf.Pi / 2 + i * 2 * Mathf.Pi / Shards;
            var outward = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            var beside = new Vector2(-outward.Y, outward.X);
            // Even shards are long (0.165 s reach) and odd ones short (0.1 s); on Small the width
            // is scaled by 1.3.
            var reach = s * (i % 2 == 0 ? 0.165f : 0.1f);
            var halfWidth = s * (i % 2 == 0 ? 0.036f : 0.028f) * (full ? 1f : 1.3f);
            // Highlight strength is 1 on the shard facing the shimmer angle and falls off steeply.
            // A shard 60 degrees away gets 0.5 to the sixth, about 0.016, and shards facing away
            // get 0.
            var lit = MathF.Pow(Mathf.Max(0f, MathF.Cos(angle - shimmer)), 6f);
            var blade = Fade(ice.Lerp(Colors.White, (dark ? 0.2f : 0.1f) + 0.6f * lit), alpha * (0.8f + 0.2f * lit));
            // A kite from an inner point at 0.575 s, through two side points at 0.635 s, to a tip
            // at 0.63 s plus reach. At s = 100 a big shard's tip is at 79.5 px.
            var rootInner = c + outward * (s * 0.575f);
            var rootOuter = c + outward * (s * 0.63f + reach);
            var rootSide = c + outward * (s * 0.635f) + beside * halfWidth;
            var rootOther = c + outward * (s * 0.635f) - beside * halfWidth;
            Quad[0] = rootInner;
            Quad[1] = rootSide;
            Quad[2] = rootOuter;
            Quad[3] = rootOther;
            ci.DrawColoredPolygon(Quad, blade);
            // A white facet over one half of the kite, stronger where the highlight falls.
            DrawTri(ci, rootInner, rootSide, rootOuter, Fade(Colors.White, alpha * (dark ? 0.35f : 0.3f) * (0.5f + lit)));
            // Outlines are drawn only on Full.
            if (!full) continue;
            ShardOutline[0] = rootInner;
            ShardOutline[1] = rootSide;
            ShardOutline[2] = rootOuter;
            ShardOutline[3] = rootOther;
            ShardOutline[4] = rootInner;
            ci.DrawPolyline(ShardOutline, Fade(deep, alpha * 0.7f), Mathf.Max(1f, s * 0.008f), true);
        }
    }

    private static void DrawPixel(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var blue = dark ? PixelBlueDark : PixelBlueLight;
        var violet = dark ? PixelVioletDark : PixelVioletLight;
        if (tier == Tier.Tiny)
        {
            // Tiny draws a plain square outline in blue.
            var edge = s * 0.6f;
            ci.DrawRect(new Rect2(c.X - edge, c.Y - edge, 2 * edge, 2 * edge), Fade(blue, alpha), false, s * 0.13f);
            return;
        }

        var full = tier == Tier.Full;
        // Cells per side: 16 on Full, reusing the shard count, and 10 on Small.
        var n = full ? Shards : 10;
        var half = s * 0.66f;
        // pitch spaces the cell centres, and each cell is 82 % of it, leaving a gap. At s = 100 on
        // Full: half 66, pitch 8.25, cell about 6.77, and 64 cells round.
        var pitch = 2 * half / n;
        var cell = pitch * 0.82f;
        var cells = 4 * n;
        // Index of the head cell. It advances PixelStepsPerSec cells a second, starts two cells
        // in, and wraps round the border.
        var head = ((int)(t * PixelStepsPerSec) + 2) % cells;
        var coin = dark ? PixelCoinDark : PixelCoinLight;
        // Two colours alternating round the border, with a coin-coloured head and a
        // two-cell fading trail marching clockwise on the Full tier.
        for (var k = 0; k < cells; k++)
        {
            // Indices that are multiples of n fall on CellCenter's four corner positions and are
            // skipped here.
            if (k % n != 0)
            {
                // Distance behind the head: 0 is the head, and 1 and 2 are its trail. Off Full,
                // cells is at least 40, so the value is never 0, 1 or 2 and every cell takes its
                // plain colour.
                var from = full ? (head - k + cells) % cells : cells;
                // The trail blends further towards blue the further back it is. All other cells
                // alternate blue and violet by index parity.
                var colour = from switch { 2 => coin.Lerp(blue, 0.75f), 1 => coin.Lerp(blue, 0.45f), 0 => coin,
                    _ => k % 2 == 0 ? blue : violet };
                DrawCell(ci, CellCenter(c, half, pitch, n, k), cell, Fade(colour, alpha));
            }
        }
        // The corner squares, always filled, at (±(half-pitch), ±(half-pitch)).
        var corner = half - pitch;
        DrawCell(ci, c + new Vector2(-corner, -corner), cell, Fade(violet, alpha));
        DrawCell(ci, c + new Vector2(corner, -corner), cell, Fade(violet, alpha));
        DrawCell(ci, c + new Vector2(corner, corner), cell, Fade(violet, alpha));
        DrawCell(ci, c + new Vector2(-corner, corner), cell, Fade(violet, alpha));
    }

    /// <summary>Chess King: a checkered ivory and ebony border between two gold lines, and a
    /// jewelled crown on its top edge that bobs on the Full tier.</summary>
    private static void DrawChess(CanvasItem ci, Vector2 c, float s, Tier tier, double t, float alpha, bool dark)
    {
        var gold = Fade(dark ? ChessGoldDark : ChessGoldLight, alpha);
        var half = s * 0.66f;
        if (tier == Tier.Tiny)
        {
            var edge = s * 0.6f;
            // Tiny draws a plain gold square outline.
            ci.DrawRect(new Rect2(c.X - edge, c.Y - edge, 2 * edge, 2 * edge), gold, false, s * 0.13f);
            return;
        }

        var full = tier == Tier.Full;
        // The same cell counts as Pixel's border, with no gap between cells so they read as a
        // board.
        var n = full ? Shards : 10;
        // Each cell is a full pitch wide, so neighbours touch.
        var pitch = 2 * half / n;
        var ivory = Fade(dark ? IvoryDark : IvoryLight, alpha);
        var ebony = Fade(dark ? EbonyDark : EbonyLight, alpha);
        // All 4n cells are drawn, corners included, alternating by index parity. 4n is even, so
        // the colours keep alternating where k wraps back to 0.
        for (var k = 0; k < 4 * n; k++)
            DrawCell(ci, CellCenter(c, half, pitch, n, k), pitch, k % 2 == 0 ? ivory : ebony);
        var line = Mathf.Max(1f, s * 0.012f);
        // The gold lines bound the cell band exactly, at half plus and minus half a pitch.
        var outer = half + pitch / 2;
        var inner = half - pitch / 2;
        ci.DrawRect(new Rect2(c.X - outer, c.Y - outer, 2 * outer, 2 * outer), gold, false, line);
        ci.DrawRect(new Rect2(c.X - inner, c.Y - inner, 2 * inner, 2 * inner), gold, false, line);

        // The crown stands on the top edge; on the Full tier it bobs once every CrownBobSec.
        var bob = full ? MathF.Sin((float)(Frac(t / CrownBobSec) * 2 * Mathf.Pi)) * s * 0.015f : 0f;
        // The crown stands on the outer gold line and moves up to 0.015 s up and down.
        var baseAt = c + new Vector2(0f, -outer + bob);
        DrawCrown(ci, baseAt, s, gold);
        // The jewel is centred on the crown's band, which runs from the base up to 0.04 s above
        // it.
        ci.DrawCircle(baseAt + new Vector2(0f, -0.02f * s), 0.022f * s, Fade(CrownJewel, alpha), true, -1f, true);
    }

    /// <summary>Border cell k: clockwise from the top-left, n cells a side.</summary>
    private static Vector2 CellCenter(Vector2 c, float half, float pitch, int n, int k)
    {
        // The side is k / n and the position along it k % n. Side 0 runs along the top from the
        // top-left corner, then the right, bottom and left sides each start at their own corner,
        // so k = 0, n, 2n and 3n are the four corners. Example with n = 16: k = 17 is one pitch
        // down the right edge.
        var along = k % n;
        return (k / n) switch
        {
            0 => c + new Vector2(-half + along * pitch, -half),
            1 => c + new Vector2(half, -half + along * pitch),
            2 => c + new Vector2(half - along * pitch, half),
            _ => c + new Vector2(-half, half - along * pitch),
        };
    }

    /// <summary>
    /// A filled square of the given side centred on center.
    /// </summary>
    private static void DrawCell(CanvasItem ci, Vector2 center, float side, Color color)
        => ci.DrawRect(new Rect2(center.X - side / 2, center.Y - side / 2, side, side), color);

    /// <summary>A three-pointed crown standing on baseAt, scaled by u.</summary>
    private static void DrawCrown(CanvasItem ci, Vector2 baseAt, float u, Color color)
    {
        // A band 0.22 u wide and 0.04 u tall sits above the base. Three points rise from just
        // inside its top, the middle one highest at 0.14 u and the outer ones at 0.115 u; each
        // outer tip is capped with a ball.
        ci.DrawRect(new Rect2(baseAt.X - 0.11f * u, baseAt.Y - 0.04f * u, 0.22f * u, 0.04f * u), color);
        DrawTri(ci, baseAt + new Vector2(-0.11f * u, -0.035f * u), baseAt + new Vector2(-0.03f * u, -0.035f * u),
            baseAt + new Vector2(-0.1f * u, -0.115f * u), color);
        DrawTri(ci, baseAt + new Vector2(-0.055f * u, -0.035f * u), baseAt + new Vector2(0.055f * u, -0.035f * u),
            baseAt + new Vector2(0f, -0.14f * u), color);
        DrawTri(ci, baseAt + new Vector2(0.03f * u, -0.035f * u), baseAt + new Vector2(0.11f * u, -0.035f * u),
            baseAt + new Vector2(0.1f * u, -0.115f * u), color);
        ci.DrawCircle(baseAt + new Vector2(-0.1f * u, -0.115f * u), 0.017f * u, color, true, -1f, true);
        ci.DrawCircle(baseAt + new Vector2(0.1f * u, -0.115f * u), 0.017f * u, color, true, -1f, true);
    }

    /// <summary>One word per frame id: the earned frames' as given, then one per paid
    /// frame from the catalog.</summary>
    private static string[] BuildWords(Func<PaidFrame, string> word, params string[] unlockFrames)
    {
        // unlockFrames fill from index 0 and the catalog from FirstPaid. The catalog must have no
        // more than Count - FirstPaid entries; any ids it doesn't reach stay null.
        var words = new string[Count];
        unlockFrames.CopyTo(words, 0);
        for (var i = 0; i < PaidFrame.Catalog.Count; i++) words[FirstPaid + i] = word(PaidFrame.Catalog[i]);
        return words;
    }

    /// <summary>
    /// Any id outside 0 to Count - 1 becomes None, so the table lookups never index out of range.
    /// </summary>
    public static int Sanitize(int id) => id < 0 || id >= Count ? None : id;

    public static bool IsPaid(int id) => id >= FirstPaid && id < Count;

    /// <summary>
    /// Returns null for every id outside the paid range.
    /// </summary>
    public static PaidFrame Paid(int id) => IsPaid(id) ? PaidFrame.Catalog[id - FirstPaid] : null;

    /// <summary>
    /// Out-of-range ids read as None's entry.
    /// </summary>
    public static string Name(int id) => Names[Sanitize(id)];

    public static string Key(int id) => Keys[Sanitize(id)];

    /// <summary>The frame id stored under key, or None when no frame has it.</summary>
    public static int FromKey(ReadOnlySpan<char> key)
    {
        // Ordinal, case-sensitive match. Starting at 1 means id 0 is returned only as the no-match
        // result. Example: "orbit" gives 1.
        for (var id = 1; id < Count; id++)
            if (key.Equals(Keys[id], StringComparison.Ordinal)) return id;
        return None;
    }

    /// <summary>
    /// None is always wearable. Arrow Orbit needs the level, Neon Pink the skin and Halving Ring
    /// the top-miner flag, while every paid id shares the single ownsPaid flag. Out-of-range ids
    /// are sanitized to None, so they count as unlocked.
    /// </summary>
    public static bool IsUnlocked(int id, int highestClearedLevel, bool ownsNeonSkin = false, bool topMiner = false,
        bool ownsPaid = false)
        => Sanitize(id) switch
        {
            None => true,
            ArrowOrbit => highestClearedLevel >= OrbitUnlockLevel,
            NeonPink => ownsNeonSkin,
            HalvingRing => topMiner,
            _ => ownsPaid,
        };

    /// <summary>
    /// A missing singleton counts as level 0, no skin, not a top miner and not owned.
    /// </summary>
    public static bool IsUnlocked(int id)
        => IsUnlocked(id, HighestCleared(), OwnsNeonSkin(), UserSettings.Instance?.TopMiner ?? false, OwnsPaid(id));

    private static int HighestCleared() => Progress.Instance?.HighestClearedLevel ?? 0;

    private static bool OwnsNeonSkin() => Cosmetics.Instance?.IsOwned("neon-pink") ?? false;

    private static bool OwnsPaid(int id)
    {
        // Ownership is looked up by the catalog entry's Id, not by the frame number.
        if (Paid(id) is { } frame) return Cosmetics.Instance?.IsFrameOwned(frame.Id) ?? false;
        return false;
    }

    /// <summary>The player's chosen frame, or None while it isn't unlocked.</summary>
    public static int Equipped
    {
        get
        {
            // A stored id that IsUnlocked rejects reads as None. Losing ownership or progress
            // therefore unequips the frame on the next read, without changing the stored setting.
            var id = UserSettings.Instance?.FrameId ?? None;
            if (id == None || !IsUnlocked(id)) return None;
            return id;
        }
    }

    /// <summary>One line on how far the player is from a frame, or that it's unlocked.</summary>
    public static string ProgressLine(int id, int highestClearedLevel, bool unlocked)
    {
        var sanitized = Sanitize(id);
        // None and out-of-range ids give an empty line.
        if (sanitized == None) return "";
        if (unlocked) return Name(id) + " · unlocked";
        // Each earned frame gets its own hint; paid ids quote the price from their catalog entry.
        return sanitized switch
        {
            ArrowOrbit => $"{Name(ArrowOrbit)} · clear level {OrbitUnlockLevel} · you're at {highestClearedLevel}",
            NeonPink => Name(NeonPink) + " · redeem a Neon code at " + RedeemAddress,
            HalvingRing => Name(HalvingRing) + " · be a Top miner in a Halving era",
            _ => IsPaid(id) ? $"{Name(id)} · {Paid(id).PriceCoins} coins, or all with the Frame Pack" : "",
        };
    }

    /// <summary>
    /// Reads the level and unlock state at the moment of the call.
    /// </summary>
    public static string ProgressLine(int id) => ProgressLine(id, HighestCleared(), IsUnlocked(id));

    internal static string UnlockedToast(int id) => "New frame unlocked: " + Name(id);

    /// <summary>Toasts each earned frame the first time it is found unlocked.</summary>
    public static void AnnounceNewlyUnlocked()
    {
        var settings = UserSettings.Instance;
        // With no settings there is nowhere to record announcements, so nothing is toasted.
        if (settings == null) return;
        // Covers only the earned ids, 1 to 3; paid frames are not announced here.
        for (var id = ArrowOrbit; id < FirstPaid; id++)
        {
            // && short-circuits, so a frame is marked as announced only once it is unlocked, and a
            // toast follows only when TryMarkFrameAnnounced returns true. The icon string is the
            // prefix plus the frame's key, which DrawToastIcon reads back.
            if (IsUnlocked(id) && settings.TryMarkFrameAnnounced(id))
                InfoToast.ShowUnlock(UnlockedToast(id), ToastIconPrefix + Key(id), EditProfileScreen.OpenOnFrameTab);
        }
    }

    /// <summary>The player's avatar wearing the frame named in icon, for a toast.</summary>
    internal static void DrawToastIcon(CanvasItem ci, string icon, Vector2 center, float size)
    {
        // Drops the prefix by its length and looks up the rest. "frame:orbit" yields Arrow Orbit;
        // an unknown key yields None, which leaves the bare avatar.
        var id = FromKey(icon.AsSpan(ToastIconPrefix.Length));
        // The avatar fills 80 % of the icon size, centred, leaving room for the frame's rim
        // outside it.
        var box = size * 0.8f;
        var rect = new Rect2(center - Vector2.One * box / 2f, Vector2.One * box);
        AvatarArt.Draw(ci, UserSettings.Instance?.AvatarId ?? 0, rect, 1f);
        // The frame is drawn after the avatar so it sits on top, in the light theme and at full
        // alpha.
        DrawAt(ci, id, rect, Clock, 1f, false);
    }

    /// <summary>
    /// Wording for a bought frame; earned frames use UnlockedToast instead.
    /// </summary>
    internal static string BoughtToast(int id) => Name(id) + " frame unlocked";
}
