/*
 * Paints the particles of one exit-trail effect onto a Godot CanvasItem, using only circles, arcs,
 * lines and rectangles. Tints turns a trail style, a skin colour and the light/dark theme into a
 * main and an accent colour, which the caller then passes to Draw along with the current cell
 * pitch. Draw reads each particle's position, age, size, phase and velocity from the effect, works
 * out its normalised age and alpha, and draws it according to its shape. Several shapes draw
 * inside a local transform and put the identity transform back afterwards. When the effect's
 * Reduced flag is set, most time-driven motion is replaced by fixed values.
 */
using System;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Draws one exit trail's particles — pure procedural shapes, zero image assets. Sizes that
/// depend on the board are taken from the live cell pitch the caller passes in.
/// </summary>
internal static class ExitTrailPainter
{
    /// <summary>
    /// Two fixed extra tints used only by confetti, which can show four colours while a style
    /// supplies just two.
    /// </summary>
    private static readonly Color ConfettiMint = new(0x5FC88AFF);
    private static readonly Color ConfettiViolet = new(0xA768D9FF);

    /// <summary>The two tints a trail paints with per theme: main = the style's body colour
    /// nudged toward the skin colour; accent from the style.
    /// </summary>
    public static (Color Main, Color Accent) Tints(ExitTrailStyle style, Color skin, bool dark)
    {
        // The style keeps its colour as 24-bit RGB. Shifting it left 8 and OR-ing in 0xFF makes
        // the RGBA32 value Godot's Color(uint) expects, so 0x112233 becomes 0x112233FF with full
        // alpha. It is then blended 20% toward the skin colour, whose alpha is forced to 1.
        var main = new Color((dark ? style.DarkRgb : style.LightRgb) << 8 | 0xFF)
            .Lerp(new Color(skin, 1f), 0.2f);
        // The accent gets the same RGBA packing but no skin blend.
        var accent = new Color((dark ? style.DarkAccent : style.LightAccent) << 8 | 0xFF);
        return (main, accent);
    }

    /// <summary>Paints every living particle of <paramref name="fx"/> onto <paramref name="t"/>.
    /// </summary>
    public static void Draw(CanvasItem t, ExitTrailFx fx, Color main, Color accent, float cell)
    {
        // Iterates by readonly reference, so each particle struct is read in place rather than
        // copied.
        foreach (ref readonly var p in fx.Particles.AsSpan())
        {
            // Waiting beats draw nothing (liveness ≠ visibility).
            if (!p.Alive || p.Age < 0f) continue;
            // Normalised age: 0 when the particle starts showing and 1 at the end of its life.
            // Most shapes use it to shrink or fade.
            var u = p.Age / p.Life;
            // The alpha curve depends on the shape, and every colour below is scaled from it.
            var a = ExitTrailFx.AlphaOf(p.Kind, u);
            var c = new Vector2(p.X, p.Y);
            switch (p.Kind)
            {
                case ExitTrailFx.Shape.Bead: // Jelly dust bead: soft dot + tiny glint.
                {
                    // The radius shrinks linearly to 55% of Size by the end of life.
                    var rr = p.Size * (1f - 0.45f * u);
                    t.DrawCircle(c, rr, new Color(main, a * 0.9f), true, -1f, true);
                    t.DrawCircle(c + new Vector2(-rr * 0.3f, -rr * 0.3f), rr * 0.35f,
                        new Color(accent, a * 0.85f), true, -1f, true);
                    break;
                }
                case ExitTrailFx.Shape.Splash: // Ring splash radiating out along the path.
                {
                    // Eases out from 0.18 to 0.62 of a cell. For example, u = 0.5 gives 0.18 +
                    // 0.44 × 0.75 = 0.51. Reduced motion holds it at 0.34.
                    var rr = fx.Reduced ? 0.34f : 0.18f + 0.44f * (1f - (1f - u) * (1f - u));
                    // Rotates the frame to the direction of travel and squeezes x to 0.4, so the
                    // ring is drawn as a narrow ellipse across that direction.
                    t.DrawSetTransform(c, Mathf.Atan2(p.VY, p.VX), new Vector2(0.4f, 1f));
                    t.DrawArc(Vector2.Zero, cell * rr, 0f, Mathf.Tau, 24,
                        new Color(main, a * 0.9f), Mathf.Max(2f, cell * 0.055f), true);
                    // DrawSetTransform stays in force for later draw calls on the same item, so
                    // every transformed shape must reset it or the particles after it would be
                    // drawn in the wrong frame.
                    t.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                    break;
                }
                case ExitTrailFx.Shape.Bubble: // Rising stroked bubble with one pinned glint.
                {
                    var rr = p.Size; // The sim carries the whole rise; the painter just draws it.
                    t.DrawArc(c, rr, 0f, Mathf.Tau, 14, new Color(main, a * 0.9f),
                        Mathf.Max(1.5f, rr * 0.3f), true);
                    t.DrawCircle(c + new Vector2(-rr * 0.35f, -rr * 0.35f), Mathf.Max(0.8f, rr * 0.22f),
                        new Color(accent, a * 0.9f), true, -1f, true);
                    break;
                }
                case ExitTrailFx.Shape.Ember: // Ember: bright core + faint oversized aura.
                {
                    // The core shrinks to 40% of Size. The aura is 2.6 times the core at 16%
                    // alpha, and the innermost dot uses a fixed colour rather than the tints.
                    var rr = p.Size * (1f - 0.6f * u);
                    t.DrawCircle(c, rr * 2.6f, new Color(main, a * 0.16f), true, -1f, true);
                    t.DrawCircle(c, rr, new Color(main, a), true, -1f, true);
                    t.DrawCircle(c, rr * 0.45f, new Color(1f, 0.86f, 0.55f, a), true, -1f, true);
                    break;
                }
                case ExitTrailFx.Shape.Spark: // Running-water spark: a short travelling streak.
                {
                    var dir = new Vector2(p.VX, p.VY);
                    // A near-zero velocity cannot be normalised safely, so it falls back to
                    // pointing up.
                    dir = dir.LengthSquared() > 1e-4f ? dir.Normalized() : Vector2.Up;
                    // The streak is drawn behind the particle, opposite to its velocity.
                    t.DrawLine(c, c - dir * p.Size, new Color(accent, a * 0.7f), 1.5f, true);
                    break;
                }
                case ExitTrailFx.Shape.Glint: // Hit-gem star: four-point twinkle.
                {
                    // The star scales with alpha, from half of Size when transparent to all of
                    // Size when opaque.
                    var rr = p.Size * (0.5f + 0.5f * a);
                    var gem = new Color(accent, a);
                    t.DrawLine(c - new Vector2(rr, 0f), c + new Vector2(rr, 0f), gem, 1.5f, true);
                    t.DrawLine(c - new Vector2(0f, rr), c + new Vector2(0f, rr), gem, 1.5f, true);
                    var d = rr * 0.5f;
                    t.DrawLine(c - new Vector2(d, d), c + new Vector2(d, d), new Color(accent, a * 0.6f), 1f, true);
                    t.DrawLine(c - new Vector2(d, -d), c + new Vector2(d, -d), new Color(accent, a * 0.6f), 1f, true);
                    break;
                }
                case ExitTrailFx.Shape.Burst: // Super-burst: 8 radial dots, an early flash + a lift.
                {
                    // The dots move out on a cubic ease-out. For example, u = 0.5 gives 1 − 0.125
                    // = 0.875 of Size. Reduced motion fixes them at 0.8.
                    var outv = fx.Reduced ? 0.8f : 1f - (1f - u) * (1f - u) * (1f - u);
                    // Adds 0.6 × Size × u² to the dots' y, so the offset grows late in life.
                    // Reduced motion adds nothing.
                    var lift = fx.Reduced ? 0f : p.Size * 0.6f * u * u;
                    var dotR = Mathf.Max(1.2f, cell * 0.045f * (1f - 0.5f * u));
                    for (var k = 0; k < 8; k++)
                    {
                        var ang = p.Phase + k * (Mathf.Tau / 8f);
                        var q = c + new Vector2(Mathf.Cos(ang) * p.Size * outv,
                            Mathf.Sin(ang) * p.Size * outv + lift);
                        // Even-numbered dots take the main colour and odd ones the accent.
                        t.DrawCircle(q, dotR, new Color((k & 1) == 0 ? main : accent, a), true, -1f, true);
                    }

                    // The centre flash shows only in the first quarter of life and fades linearly.
                    // For example, u = 0.125 gives alpha 0.225.
                    if (!fx.Reduced && u < 0.25f)
                        t.DrawCircle(c, p.Size * 0.3f,
                            new Color(accent, 0.45f * (1f - u / 0.25f)), true, -1f, true);
                    break;
                }
                case ExitTrailFx.Shape.Coin: // Coin: a disc rocking about its vertical axis.
                {
                    // Scaling x by |cos| makes the disc look as if it turns edge-on. The 0.18
                    // floor stops it from vanishing at that point.
                    var squash = fx.Reduced
                        ? 0.6f
                        : Mathf.Max(0.18f, Mathf.Abs(Mathf.Cos(p.Phase + p.Age * 11f)));
                    t.DrawSetTransform(c, 0f, new Vector2(squash, 1f));
                    t.DrawCircle(Vector2.Zero, p.Size, new Color(main, a), true, -1f, true);
                    t.DrawArc(Vector2.Zero, p.Size * 0.66f, 0f, Mathf.Tau, 12,
                        new Color(accent, a * 0.85f), Mathf.Max(1f, p.Size * 0.18f), true);
                    t.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                    break;
                }
                case ExitTrailFx.Shape.Bill: // Paper card: tilting and fluttering in flight.
                {
                    // Tilt starts from a per-particle angle set by Phase, and a sine wobble of
                    // ±0.35 rad is added when motion isn't reduced.
                    var tilt = fx.Reduced
                        ? p.Phase * 0.2f - 0.6f
                        : p.Phase * 0.2f - 0.6f + Mathf.Sin(p.Phase + p.Age * 5f) * 0.35f;
                    // Vertical scale moves between 0.55 and 1.0, which makes the card flutter.
                    var flutter = fx.Reduced
                        ? 0.8f
                        : 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(p.Phase + p.Age * 8f));
                    t.DrawSetTransform(c, tilt, new Vector2(1f, flutter));
                    // A 2:1 card centred on the local origin. Its outline is inset by 16% of Size.
                    var card = new Rect2(-p.Size, -p.Size * 0.5f, p.Size * 2f, p.Size);
                    t.DrawRect(card, new Color(main, a), true);
                    t.DrawRect(card.Grow(-p.Size * 0.16f), new Color(accent, a * 0.7f), false,
                        Mathf.Max(1f, p.Size * 0.1f));
                    t.DrawCircle(Vector2.Zero, p.Size * 0.2f, new Color(accent, a * 0.8f), true, -1f, true);
                    t.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                    break;
                }
                case ExitTrailFx.Shape.Flame: // Candle flame: shrinking, drift-stretched.
                {
                    var size = p.Size * (1f - 0.7f * u);
                    var drifting = p.VX * p.VX + p.VY * p.VY > 1e-4f;
                    // A particle with velocity is stretched 1.9 times along that velocity. One
                    // that is at rest stays round and unrotated.
                    t.DrawSetTransform(c, drifting ? Mathf.Atan2(p.VY, p.VX) : 0f,
                        drifting ? new Vector2(1.9f, 1f) : Vector2.One);
                    t.DrawCircle(Vector2.Zero, size, new Color(main, a), true, -1f, true);
                    t.DrawCircle(Vector2.Zero, size * 0.5f, new Color(accent, a), true, -1f, true);
                    t.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                    break;
                }
                case ExitTrailFx.Shape.Pixel: // Retro-pixel: grid-snapped square pixel.
                {
                    var px = Mathf.Round(p.Size);
                    // Snaps the centre to a 3-unit grid, so X = 7.4 gives round(2.47) × 3 = 6.
                    // Together with the rounded size, this keeps pixels from sliding smoothly.
                    var snapped = new Vector2(Mathf.Round(p.X / 3f) * 3f,
                        Mathf.Round(p.Y / 3f) * 3f);
                    t.DrawRect(new Rect2(snapped - new Vector2(px * 0.5f, px * 0.5f),
                        new Vector2(px, px)), new Color(p.Phase < Mathf.Pi ? main : accent, a));
                    break;
                }
                case ExitTrailFx.Shape.Confetti: // Confetti: tiny rotating party strip.
                {
                    // Each quarter-turn of Phase picks a colour. For example, Phase 2.0 gives
                    // int(1.27) = 1, which is the accent. The & 3 wraps any phase of 2π or more
                    // back into 0 to 3.
                    var hue = (int)(p.Phase * (2f / Mathf.Pi)) & 3;
                    var mix = hue switch
                    {
                        0 => main,
                        1 => accent,
                        2 => ConfettiMint,
                        _ => ConfettiViolet,
                    };
                    // Strips in the main or accent colour spin one way and the two fixed tints
                    // spin the other.
                    var spin = fx.Reduced
                        ? p.Phase
                        : p.Phase + p.Age * (hue < 2 ? 7f : -7f);
                    // Flip squashes the strip's height to fake a turn toward the viewer, with a
                    // floor of 0.2.
                    var flip = fx.Reduced ? 1f : Mathf.Max(0.2f, Mathf.Abs(Mathf.Cos(p.Phase * 2f + p.Age * 12f)));
                    t.DrawSetTransform(c, spin, new Vector2(1f, flip));
                    // Width over height, so the strip reads as paper, not a square speck.
                    t.DrawRect(new Rect2(-p.Size, -p.Size * 0.28f, p.Size * 2f, p.Size * 0.56f),
                        new Color(mix, a));
                    t.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                    break;
                }
                case ExitTrailFx.Shape.SoapBubble: // Soap bubble: translucent sphere that pops.
                {
                    var br = p.Size;
                    // The bubble body is drawn for the first 82% of life. Under reduced motion it
                    // never pops.
                    if (fx.Reduced || u < 0.82f)
                    {
                        // Body: faint fill + rim + inner arc highlight + a pinned glint.
                        t.DrawCircle(c, br, new Color(main, a * 0.12f), true, -1f, true);
                        t.DrawArc(c, br, 0f, Mathf.Tau, 18, new Color(main, a * 0.85f),
                            Mathf.Max(1.2f, br * 0.12f), true);
                        // The highlight is a partial arc from 1.9 to 3.3 radians at 74% of the
                        // radius.
                        t.DrawArc(c, br * 0.74f, 1.9f, 3.3f, 8, new Color(accent, a * 0.8f),
                            Mathf.Max(1f, br * 0.1f), true);
                        t.DrawCircle(c + new Vector2(br * 0.34f, -br * 0.38f), Mathf.Max(0.8f, br * 0.16f),
                            new Color(1f, 1f, 1f, a * 0.9f), true, -1f, true);
                    }
                    else
                    {
                        // Pop progress runs from 0 to 1 over the final 18% of life.
                        var pop = (u - 0.82f) / 0.18f;
                        for (var k = 0; k < 4; k++) // pop rays, short travelling streaks
                        {
                            var ang = p.Phase + k * (Mathf.Pi / 2f);
                            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                            // The rays move outward and fade as the pop proceeds. For example, at
                            // u = 0.91 pop is 0.5, so each ray runs from 1.15 to 1.5 radii at half
                            // alpha.
                            t.DrawLine(c + dir * br * (1f + 0.3f * pop),
                                c + dir * br * (1.25f + 0.5f * pop), new Color(main, a * (1f - pop)),
                                1.5f, true);
                        }
                    }

                    break;
                }
                case ExitTrailFx.Shape.Petal: // Sakura petal: a spinning, flipping fleck.
                {
                    // Phase below π spins one way and above π the other, which mixes directions
                    // across a trail.
                    var spin = fx.Reduced ? p.Phase : p.Phase + p.Age * (p.Phase < Mathf.Pi ? 2.4f : -2.4f);
                    // Height is scaled between 0.3 and 0.5, so the petal always reads as a flat
                    // sliver.
                    var flip = fx.Reduced ? 0.45f : 0.3f + 0.2f * Mathf.Abs(Mathf.Sin(p.Phase + p.Age * 4f));
                    t.DrawSetTransform(c, spin, new Vector2(1f, flip));
                    t.DrawCircle(Vector2.Zero, p.Size, new Color(main, a * 0.95f), true, -1f, true);
                    t.DrawCircle(new Vector2(-p.Size * 0.25f, 0f), p.Size * 0.55f,
                        new Color(accent, a * 0.6f), true, -1f, true);
                    t.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                    break;
                }
                case ExitTrailFx.Shape.Flake: // Snowflake: six-arm star, sharpest early, breaking into dust.
                {
                    // The flake starts to break up at u = 0.6 and is fully broken at u = 1. For
                    // example, u = 0.8 gives breakup 0.5, which halves the arms and grows the core
                    // from 0.18 to 0.38 of Size.
                    var breakup = fx.Reduced ? 0f : Mathf.Clamp((u - 0.6f) / 0.4f, 0f, 1f);
                    var arm = p.Size * (1f - breakup);
                    var ang = fx.Reduced ? p.Phase : p.Phase + p.Age * 1.5f;
                    var glint = new Color(main, a);
                    // The stroke width follows the cell pitch, with a minimum of 1.2.
                    var half = Mathf.Max(1.2f, cell * 0.03f);
                    // Three lines through the centre, each turned a further π/3, give the six
                    // arms.
                    for (var k = 0; k < 3; k++)
                    {
                        var arot = ang + k * (Mathf.Pi / 3f);
                        var dir = new Vector2(Mathf.Cos(arot), Mathf.Sin(arot)) * arm;
                        t.DrawLine(c - dir, c + dir, glint, half, true);
                    }

                    t.DrawCircle(c, Mathf.Max(1f, p.Size * (0.18f + 0.2f * breakup)),
                        new Color(accent, a), true, -1f, true); // dust core
                    break;
                }
            }
        }
    }
}
