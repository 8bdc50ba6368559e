/*
 * Draws the app's custom canvas visuals directly onto a CanvasItem: rounded rectangles (flat,
 * vertical gradient or texture-filled), the orange primary button, a chevron, a radial backdrop
 * with drifting translucent orbs, stacked gradient scrims and layered card shadows. Every rounded
 * shape is built by RoundedRectOutline, which returns matching point and vertex-color arrays that
 * the public helpers pass to DrawPolygon. Colors come from RouteStyle and fonts and sizes from
 * UiType. Callers must invoke these from a CanvasItem's draw pass, since they issue immediate draw
 * commands.
 */
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// Custom canvas drawing helpers (gradients, shadows, branded buttons) used by Route screens. Pulled out of
    /// Routes.cs so the screen class file stays focused on screen state and routing.
    /// </summary>
    public static class CanvasDrawing
    {
        // ---- Branded button drawing ---------------------------------------------------------------------------------------------

        public const float PrimaryButtonHeight = 96f;
        public const float PrimaryButtonRadius = 20f;
        public const float PrimaryButtonMarginX = 75f;

        // Pressed-state darken is framework motion math, so it stays in code. The colors it darkens are
        // RouteStyle tokens.
        private const float PrimaryPressedDarken = 0.12f;
        private const float PrimaryDisabledAlpha = 0.5f;

        /// <summary>
        /// Uniform-radius shorthand for the four-radius overload below.
        /// </summary>
        private static (Vector2[] pts, Color[] cols) RoundedRectOutline(Rect2 rect, Color top, Color bottom, float radius) =>
            RoundedRectOutline(rect, top, bottom, radius, radius, radius, radius);

        /// <summary>
        /// Traces the outline clockwise on screen (y down) from the left end of the top-left arc,
        /// giving 11 points per rounded corner at 9° steps; the top corners take the top color and
        /// the bottom corners the bottom color, so DrawPolygon interpolates a vertical gradient.
        /// Example: a 100x40 rect with radius 30 is clamped to 20, and the right-side and left-side
        /// seam points coincide, so 44 candidate points become 42.
        /// </summary>
        private static (Vector2[] pts, Color[] cols) RoundedRectOutline(Rect2 rect, Color top, Color bottom,
            float radiusTopLeft, float radiusTopRight, float radiusBottomRight, float radiusBottomLeft)
        {
            // Radii are capped at half the shorter side so opposite arcs never cross; the cap
            // turns an oversized radius into a full pill.
            var maxRadius = Mathf.Min(rect.Size.X, rect.Size.Y) / 2f;
            radiusTopLeft = Mathf.Min(radiusTopLeft, maxRadius);
            radiusTopRight = Mathf.Min(radiusTopRight, maxRadius);
            radiusBottomRight = Mathf.Min(radiusBottomRight, maxRadius);
            radiusBottomLeft = Mathf.Min(radiusBottomLeft, maxRadius);
            var points = new List<Vector2>();
            var cols = new List<Color>();
            void AddCorner(Vector2 corner, Vector2 inward, float radius, float startDeg, Color color)
            {
                // A square corner contributes its single corner point, skipped if it repeats the
                // previous point.
                if (radius <= 0.01f)
                {
                    if (points.Count > 0 && corner.DistanceSquaredTo(points[^1]) < 0.01f) return;
                    points.Add(corner);
                    cols.Add(color);
                    return;
                }
                var center = corner + inward * radius;
                for (var i = 0; i <= 10; i++)
                {
                    var angle = Mathf.DegToRad(startDeg + i * 9f);
                    var p = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                    // Points within 0.1 px of the previous one (squared distance under 0.01) are
                    // dropped, so meeting arcs don't leave duplicate polygon vertices.
                    if (points.Count > 0 && p.DistanceSquaredTo(points[^1]) < 0.01f) continue;
                    points.Add(p);
                    cols.Add(color);
                }
            }
            AddCorner(rect.Position, new Vector2(1, 1), radiusTopLeft, 180, top);
            AddCorner(new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y), new Vector2(-1, 1), radiusTopRight, 270, top);
            AddCorner(rect.Position + rect.Size, new Vector2(-1, -1), radiusBottomRight, 0, bottom);
            AddCorner(new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y), new Vector2(1, -1), radiusBottomLeft, 90, bottom);
            // Removes a last point that repeats the first, which happens when the bottom-left arc
            // ends where the top-left arc began.
            if (points.Count > 1 && points[^1].DistanceSquaredTo(points[0]) < 0.01f)
            {
                points.RemoveAt(points.Count - 1);
                cols.RemoveAt(cols.Count - 1);
            }
            return (points.ToArray(), cols.ToArray());
        }

        /// <summary>
        /// An open right-pointing arrowhead 16 px wide and 28 px tall, stroked 4 px and
        /// antialiased.
        /// </summary>
        public static void DrawChevronRight(CanvasItem ci, Vector2 center, Color tint)
        {
            ci.DrawPolyline(new[]
            {
                center + new Vector2(-8, -14),
                center + new Vector2(8, 0),
                center + new Vector2(-8, 14),
            }, tint, 4f, true);
        }

        public static void DrawRoundedFlatRect(CanvasItem ci, Rect2 rect, Color color, float radius)
        {
            var (pts, cols) = RoundedRectOutline(rect, color, color, radius);
            ci.DrawPolygon(pts, cols);
        }

        public static int PrimaryButtonFontSize => UiType.Headline;

        /// <summary>
        /// Bottom-anchored and full-width minus the side margins: viewWidth 1080 and bottom 1800
        /// give a rect at (75, 1704) sized 930x96.
        /// </summary>
        public static Rect2 PrimaryButtonRect(float viewWidth, float bottom) =>
            new Rect2(PrimaryButtonMarginX, bottom - PrimaryButtonHeight, viewWidth - PrimaryButtonMarginX * 2, PrimaryButtonHeight);

        public static Color PrimaryButtonFill(bool pressed, bool disabled)
        {
            // Pressed darkening is skipped for a disabled button, so disabled always shows the
            // undarkened accent.
            var fill = pressed && !disabled ? RouteStyle.AccentOrange.Darkened(PrimaryPressedDarken) : RouteStyle.AccentOrange;
            // Disabled multiplies the fill's existing alpha by 0.5, whereas the ink below has its
            // alpha set to 0.5 outright.
            return disabled ? new Color(fill, fill.A * PrimaryDisabledAlpha) : fill;
        }

        public static Color PrimaryButtonInk(bool disabled) =>
            disabled ? new Color(RouteStyle.CtaTitle, PrimaryDisabledAlpha) : RouteStyle.CtaTitle;

        public static void DrawPrimaryButton(CanvasItem ci, Rect2 rect, string label, bool pressed = false, bool disabled = false, bool quiet = false)
        {
            // quiet: the same pill at low emphasis so a non-empty selection doesn't shout.
            var fill = quiet ? RouteStyle.PanelInset : PrimaryButtonFill(pressed, disabled);
            if (quiet && pressed) fill = fill.Darkened(PrimaryPressedDarken);
            DrawRoundedFlatRect(ci, rect, fill, PrimaryButtonRadius);
            var ink = quiet ? RouteStyle.TextDark : PrimaryButtonInk(disabled);
            var font = UiType.Bold;
            // Measured width centers the label horizontally; the baseline is placed 0.35 of the
            // font size below the rect's middle to approximate vertical centering.
            var textW = font.GetStringSize(label, HorizontalAlignment.Left, -1f, PrimaryButtonFontSize).X;
            ci.DrawString(font, new Vector2(rect.GetCenter().X - textW / 2f, rect.GetCenter().Y + PrimaryButtonFontSize * 0.35f),
                label, HorizontalAlignment.Left, -1f, PrimaryButtonFontSize, ink);
        }

        public static void DrawRoundedGradientRect(CanvasItem ci, Rect2 rect, Color top, Color bottom, float radius)
        {
            var (pts, cols) = RoundedRectOutline(rect, top, bottom, radius);
            ci.DrawPolygon(pts, cols);
        }

        public static void DrawRoundedTexturedRect(CanvasItem ci, Rect2 rect, Texture2D texture, float radius)
        {
            // White vertex colors leave the texture untinted.
            var (pts, cols) = RoundedRectOutline(rect, Colors.White, Colors.White, radius);
            var textureSize = texture.GetSize();
            var rectAspect = rect.Size.X / rect.Size.Y;
            var textureAspect = textureSize.X / textureSize.Y;
            // Cover-style crop in normalized UVs: the texture's overflowing axis is trimmed
            // equally on both sides. A 200x100 rect over a square texture takes the else branch,
            // giving a source rect starting at y 0.25 with height 0.5, the middle half.
            var sourceRect = textureAspect > rectAspect
                ? new Rect2((1f - rectAspect / textureAspect) / 2f, 0f, rectAspect / textureAspect, 1f)
                : new Rect2(0f, (1f - textureAspect / rectAspect) / 2f, 1f, textureAspect / rectAspect);
            var uvs = new Vector2[pts.Length];
            for (var i = 0; i < pts.Length; i++)
            {
                // Each outline point is mapped to 0..1 within the rect, then into the cropped
                // source rect, so the rounded corners clip the image.
                var local = (pts[i] - rect.Position) / rect.Size;
                uvs[i] = sourceRect.Position + local * sourceRect.Size;
            }
            ci.DrawPolygon(pts, cols, uvs, texture);
        }

        // ---- Ambient motion -----------------------------------------------------------------------------------------------------
        // Orb motion is CPU trig; the orbs are drawn as concentric circles each frame.

        // Three orbs at distinct frequencies so the field never visibly loops.
        private static readonly (Color tint, float maxRadius, float ampX, float ampY, float fx, float fy, float phase, float alpha)[] AmbientOrbs =
        {
            (RouteStyle.AccentOrangeHighlight, 220f, 140f, 90f, 0.280f, 0.190f, 0.0f, 0.14f),
            (RouteStyle.AccentPurpleHighlight, 190f, 110f, 130f, 0.160f, 0.240f, 2.1f, 0.12f),
            (RouteStyle.StarHighlight, 250f, 150f, 100f, 0.210f, 0.140f, 4.4f, 0.10f),
        };

        /// <summary>
        /// Dark layered backdrop with three soft drifting color orbs (no flat black). Orb alpha decays
        /// nonlinearly over eight rings so there is no opaque plate or banded edge.
        /// </summary>
        public static void DrawAuraBackdrop(CanvasItem ci, Vector2 center, double time, bool animated)
        {
            // Draws 37 filled circles from radius 1100 down to 0, largest first, so each smaller
            // circle covers the previous one; the color runs from BackdropOuter at the edge to
            // BackdropInner at the center.
            for (var i = 36; i >= 0; i--)
            {
                var t = i / 36f;
                var c = RouteStyle.BackdropInner.Lerp(RouteStyle.BackdropOuter, t);
                ci.DrawCircle(center, 1100f * t, c);
            }
            if (animated)
            {
                DrawAmbientOrbs(ci, center, time);
            }
        }

        private static void DrawAmbientOrbs(CanvasItem ci, Vector2 center, double time)
        {
            foreach (var (tint, maxRadius, ampX, ampY, fx, fy, phase, alpha) in AmbientOrbs)
            {
                // Each orb wanders on a Lissajous path around the center with its own amplitudes,
                // frequencies and phase.
                var c = center + new Vector2(
                    ampX * Mathf.Sin((float)time * fx + phase),
                    ampY * Mathf.Cos((float)time * fy + phase));
                const int rings = 8;
                for (var i = rings; i >= 1; i--)
                {
                    var t = i / (float)rings;
                    // Quadratic falloff: the outermost ring (t = 1) has alpha 0 and is skipped;
                    // for the first orb, ring 4 (t = 0.5) gets 0.14 × 0.25 = 0.035. Smaller rings
                    // stack on the larger translucent ones, so opacity builds toward the orb's
                    // center.
                    var ringAlpha = alpha * (1f - t) * (1f - t);
                    if (ringAlpha <= 0.002f)
                    {
                        continue;
                    }
                    ci.DrawCircle(c, maxRadius * t, new Color(tint, ringAlpha));
                }
            }
        }

        /// <summary>
        /// Rounded-corner vertical-gradient scrim drawing. <paramref name="stops"/> is (normalized y, alpha) pairs
        /// from the top to the bottom of <paramref name="rect"/>; each band is its own rounded rect in a single
        /// color family so the seams between bands stay on the same rounded outline.
        /// </summary>
        public static void DrawVerticalGradientScrim(CanvasItem ci, Rect2 rect, (float y, float a)[] stops,
            Color tint, float radius, bool roundTop = true, bool roundBottom = true)
        {
            // Each consecutive pair of stops forms one band, so fewer than two stops draw nothing.
            // Example: stops (0,0), (0.5,0.3), (1,0.6) on a 200 px rect give a 100 px band fading
            // 0 to 0.3 and another fading 0.3 to 0.6.
            for (var i = 0; i < stops.Length - 1; i++)
            {
                var (y1, a1) = stops[i];
                var (y2, a2) = stops[i + 1];
                // Fully transparent bands are skipped; if that band is the first or last, its
                // corner rounding is not drawn anywhere.
                if (a1 <= 0.001f && a2 <= 0.001f)
                {
                    continue;
                }
                var bandRect = new Rect2(rect.Position.X, rect.Position.Y + y1 * rect.Size.Y, rect.Size.X, (y2 - y1) * rect.Size.Y);
                // Only the first band's top and the last band's bottom are rounded, so inner seams
                // stay square and the bands join edge to edge.
                var topRadius = i == 0 && roundTop ? radius : 0f;
                var bottomRadius = i == stops.Length - 2 && roundBottom ? radius : 0f;
                var (pts, cols) = RoundedRectOutline(bandRect, new Color(tint.R, tint.G, tint.B, a1), new Color(tint.R, tint.G, tint.B, a2),
                    topRadius, topRadius, bottomRadius, bottomRadius);
                ci.DrawPolygon(pts, cols);
            }
        }

        /// <summary>
        /// Layered drop-shadow behind a rounded panel. <paramref name="liftT"/> in [0,1] deepens the shadow
        /// (focus/hover state); 0 = resting state.
        /// </summary>
        public static void DrawCardShadow(CanvasItem ci, Rect2 rect, float radius, float liftT)
        {
            // liftT outside 0..1 is clamped; the shadow's deepest offset grows from 6 px at rest
            // to 14 px fully lifted.
            var lift = Mathf.Clamp(liftT, 0f, 1f);
            var maxOffset = Mathf.Lerp(6f, 14f, lift);
            const int layers = 10;
            // Same-size copies of the panel are shifted down and drawn farthest first. Alpha is
            // 0.16 × (1 − t)², so layers 10 and 9 fall at or below the 0.002 cutoff and are
            // skipped; at full lift, layer 1 sits 1.4 px down with alpha about 0.13.
            for (var i = layers; i >= 1; i--)
            {
                var t = i / (float)layers;
                var offset = maxOffset * t;
                var alpha = 0.16f * (1f - t) * (1f - t);
                if (alpha <= 0.002f)
                {
                    continue;
                }
                var shadowRect = new Rect2(rect.Position + new Vector2(0f, offset), rect.Size);
                DrawRoundedFlatRect(ci, shadowRect, new Color(RouteStyle.Stroke.R, RouteStyle.Stroke.G, RouteStyle.Stroke.B, alpha), radius);
            }
        }
    }
}
