/*
 * Paints a rounded home-screen mode card entirely in _Draw, reading only the public fields its
 * owner sets. Layers go back to front: shadow, then artwork or a gradient, two bottom scrims, a
 * dim overlay for non-available states, a fallback icon, the footer, the title, corner badges, the
 * hover edge, the celebration effect and the notification dot. The footer's measured position
 * decides where the title sits, so the footer is laid out before the title. Later draws paint over
 * earlier ones.
 */
using System;
using Godot;

namespace ArrowFlow.UI;

internal partial class HomeModeCardVisual : Control
{
    public string Title = "";
    public string FooterLabel = "";
    public string IconName = "";
    /// <summary>
    /// Any value other than Available tints the card and lets a non-empty footer show.
    /// </summary>
    public HomeModeCardState State;
    public Color TopColor;
    public Color BottomColor;
    public Texture2D BackgroundTexture;

    /// <summary>
    /// Scales the card shadow and the alpha of the cream hover edge, which is skipped at or below
    /// 0.01.
    /// </summary>
    public float HoverAmount;
    public string CornerLabel = "";
    public string CornerIconName = "";
    public bool ShowInfoIcon;          // draws a small circled "i" at the top-right
    public bool AlwaysShowFooter;      // keeps the footer label visible on available cards
    public bool ShowNotificationDot;   // compact red dot at the top-right

    // Non-negative values drive the amber pulse border and the sparkle burst.
    public float CelebrateT = -1f;

    // Thin spinner + "Preparing…" replaces the footer label.
    public bool Preparing;

    /// <summary>
    /// Shared by the shadow, background, scrims and border boxes so every layer clips to the same
    /// rounding; style boxes take it as an int.
    /// </summary>
    private const float Radius = 24f;

    // The burst's sparkle shapes fanned around the card centre (unit coords).
    private static readonly Vector2[] SparkleSpots =
    {
        new(0.14f, 0.10f), new(0.86f, 0.16f), new(0.50f, 0.06f), new(0.10f, 0.52f), new(0.90f, 0.46f),
    };

    /// <summary>
    /// Reads CelebrateT as the animation time t, with the pulse and each sparkle eased through a
    /// sine. At t = 0.5 the pulse is 1, so the rings are 3, 6 and 9 px wide with alphas 0.55, 0.38
    /// and 0.21, the widest being faintest.
    /// </summary>
    private void DrawCelebration(Rect2 rect)
    {
        float t = CelebrateT;
        float pulse = Mathf.Sin(t * Mathf.Pi); // 0 at both ends, peaks mid-ramp
        for (int i = 0; i < 3; i++)            // three concentric border passes (the amber pulse)
        {
            var ring = new StyleBoxFlat
            {
                BgColor = Colors.Transparent,
                BorderColor = new Color(RouteStyle.LeagueGold, pulse * (0.55f - i * 0.17f)),
            };
            ring.SetBorderWidthAll(3 + i * 3);
            ring.SetCornerRadiusAll((int)Radius);
            DrawStyleBox(ring, rect);
        }
        if (MotionSettings.ReducedMotion)
        {
            return; // static border flash only
        }
        for (int i = 0; i < SparkleSpots.Length; i++)
        {
            // Each sparkle starts 0.075 later in t than the previous one and runs over 0.625 of t.
            // Sparkle 4 starts at t = 0.3 and ends at t = 0.925. At t = 0.5, sparkle 0 has life
            // 0.8 and alpha about 0.59.
            float life = Mathf.Clamp(t * 1.6f - i * 0.12f, 0f, 1f);
            float alpha = Mathf.Sin(life * Mathf.Pi);
            // Sparkles that have not started or have finished have zero alpha and draw nothing.
            if (alpha <= 0f)
            {
                continue;
            }
            Vector2 c = rect.Position + SparkleSpots[i] * rect.Size;
            float s = 9f * alpha;
            var col = new Color(RouteStyle.PanelCream, 0.9f * alpha);
            // Two thin diamonds, one vertical and one horizontal, with a waist 0.28 of their
            // half-length, form a four-pointed star.
            DrawColoredPolygon(new[] { c + new Vector2(0, -s), c + new Vector2(s * 0.28f, 0), c + new Vector2(0, s), c + new Vector2(-s * 0.28f, 0) }, col);
            DrawColoredPolygon(new[] { c + new Vector2(-s, 0), c + new Vector2(0, s * 0.28f), c + new Vector2(s, 0), c + new Vector2(0, -s * 0.28f) }, col);
        }
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var font = GetThemeDefaultFont();
        CanvasDrawing.DrawCardShadow(this, rect, Radius, HoverAmount);
        if (BackgroundTexture != null)
        {
            CanvasDrawing.DrawRoundedTexturedRect(this, rect, BackgroundTexture, Radius);
        }
        else
        {
            CanvasDrawing.DrawRoundedGradientRect(this, rect, TopColor, BottomColor, Radius);
        }
        // Legibility scrim: charcoal ramp from the bottom so the title and footer hold
        // their contrast over bright artwork (clipped to the card rounding).
        CanvasDrawing.DrawVerticalGradientScrim(this, rect, RouteStyle.CardScrimStops,
            RouteStyle.Stroke, Radius);
        // Info-block underlay: a black ramp behind the text block for extra contrast.
        CanvasDrawing.DrawVerticalGradientScrim(this, rect, RouteStyle.CardInfoBlockScrimStops,
            Colors.Black, Radius);
        // Without this overlay, locked or otherwise unavailable cards would look identical to
        // available ones.
        if (State != HomeModeCardState.Available)
        {
            DrawRect(rect, new Color(RouteStyle.Background.R, RouteStyle.Background.G,
                RouteStyle.Background.B, 0.12f));
        }

        // The icon is only a fallback for cards with no artwork. It sits just above the vertical
        // middle.
        if (BackgroundTexture == null)
        {
            var iconCenter = rect.Position + new Vector2(rect.Size.X / 2f, rect.Size.Y * 0.48f);
            Icons.Draw(this, IconName, iconCenter, 50f, RouteStyle.TitleWarm);
        }
        // Preparing forces the footer on even with an empty label. An available card hides its
        // label unless AlwaysShowFooter is set.
        bool showFooter = Preparing ||
            (!string.IsNullOrEmpty(FooterLabel) && (State != HomeModeCardState.Available || AlwaysShowFooter));
        string footer = Preparing ? "Preparing…" : FooterLabel;
        int headlineSize = UiType.Headline;
        int headingSize = UiType.Heading;
        // Splits at the first space only, so "Daily Challenge Mode" becomes "Daily" over
        // "Challenge Mode".
        var titleParts = Title.IndexOf(' ') >= 0
            ? new[] { Title[..Title.IndexOf(' ')], Title[(Title.IndexOf(' ') + 1)..] }
            : new[] { Title };
        float titleDescent = UiType.Bold.GetDescent(headlineSize);
        float titleLineHeight = UiType.Bold.GetHeight(headlineSize) * 0.88f;
        float titleBottom;
        if (showFooter)
        {
            float footerAscent = UiType.Bold.GetAscent(headingSize);
            float footerDescent = UiType.Bold.GetDescent(headingSize);
            // The footer baseline is placed so its descenders end 18 px above the card's bottom
            // edge.
            float footerBaseline = rect.Position.Y + rect.Size.Y - 18f - footerDescent;
            var footerExtent = UiType.Bold.GetStringSize(footer, HorizontalAlignment.Center,
                -1f, headingSize);
            float footerX = rect.Position.X + (rect.Size.X - footerExtent.X) / 2f;
            if (Preparing)
            {
                // Text shifts right 16 px to make room for a radius-10 spinner centred 22 px left
                // of the text, level with the glyphs' middle.
                footerX += 16f;
                var spinnerCenter = new Vector2(
                    footerX - 12f - 10f,
                    footerBaseline - footerAscent / 2f + footerDescent / 2f);
                // Turns one full revolution per second of engine time, but only moves when the
                // control is redrawn.
                float phase = (float)(Time.GetTicksMsec() / 1000.0 * Mathf.Tau);
                DrawArc(spinnerCenter, 10f, phase, phase + (float)(Math.PI * 1.4), 20, RouteStyle.CardScrimText, 3f, true);
            }
            DrawString(UiType.Bold, new Vector2(footerX, footerBaseline), footer,
                HorizontalAlignment.Left, -1f, headingSize, RouteStyle.CardScrimText);
            // Keeps a 6 px gap between the title's descenders and the top of the footer glyphs.
            titleBottom = footerBaseline - footerAscent - 6f - titleDescent;
        }
        else
        {
            titleBottom = rect.Position.Y + rect.Size.Y - 18f - titleDescent;
        }
        // A two-line title puts its last baseline at titleBottom. A one-line title drops half a
        // line so it centres in the same slot. With a 40 px line height, two lines sit at
        // bottom−40 and bottom, and one line sits at bottom−20.
        float firstLine = titleBottom - titleLineHeight + (2 - titleParts.Length) * titleLineHeight / 2f;
        for (int li = 0; li < titleParts.Length; li++)
        {
            float y = firstLine + li * titleLineHeight;
            var lineExtent = UiType.Bold.GetStringSize(titleParts[li], HorizontalAlignment.Center,
                -1f, headlineSize);
            DrawString(UiType.Bold, new Vector2(rect.Position.X + (rect.Size.X - lineExtent.X) / 2f, y),
                titleParts[li], HorizontalAlignment.Left, -1f, headlineSize, RouteStyle.CardScrimText);
        }

        if (CornerLabel.Length > 0)
        {
            float cornerY = 30f;
            var cornerExtent = UiType.Bold.GetStringSize(CornerLabel,
                HorizontalAlignment.Left, -1f, UiType.Body);
            // The left margin is 14 px. A 26 px icon centred 13 px in pushes the label a further
            // 32 px right.
            float dotX = 14f;
            if (CornerIconName.Length > 0)
            {
                var dotCenter = new Vector2(dotX + 13f, cornerY);
                if (CornerIconName == "ticket")
                {
                    TicketGlyph.Draw(this, dotCenter, 26f, false, 0.0);
                }
                else
                {
                    Icons.Draw(this, CornerIconName, dotCenter, 26f, RouteStyle.CardScrimText);
                }
                dotX += 32f;
            }
            // Adding a third of the text height roughly centres the glyphs on the y = 30 row.
            DrawString(UiType.Bold, new Vector2(dotX, cornerY + cornerExtent.Y / 3f),
                CornerLabel, HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.CardScrimText);
        }

        if (ShowInfoIcon)
        {
            // A 16 px circle 14 px from the right edge shares the corner label's row.
            var infoCenter = new Vector2(rect.Size.X - 14f - 16f, 30f);
            DrawCircle(infoCenter, 16f, RouteStyle.PanelInset);
            var infoExtent = UiType.Bold.GetStringSize("i", HorizontalAlignment.Center, -1f, UiType.Body);
            DrawString(UiType.Bold, new Vector2(infoCenter.X - infoExtent.X / 2f,
                infoCenter.Y + infoExtent.Y / 3f), "i", HorizontalAlignment.Left, -1f, UiType.Body,
                RouteStyle.CardScrimText);
        }

        // Cream 2px edge that fades in with the hover amount.
        if (HoverAmount > 0.01f)
        {
            var stroke = new StyleBoxFlat
            {
                BgColor = Colors.Transparent,
                BorderColor = new Color(RouteStyle.PanelCream.R, RouteStyle.PanelCream.G,
                    RouteStyle.PanelCream.B, 0.35f * HoverAmount),
                BorderWidthTop = 2, BorderWidthBottom = 2,
                BorderWidthLeft = 2, BorderWidthRight = 2,
            };
            stroke.SetCornerRadiusAll((int)Radius);
            DrawStyleBox(stroke, rect);
        }
        // Drawn after the hover edge so the pulse border stays on top.
        if (CelebrateT >= 0f)
        {
            DrawCelebration(rect);
        }
        if (ShowNotificationDot)
        {
            var dotCenter = rect.Position + new Vector2(rect.Size.X - 20f, 20f);
            DrawCircle(dotCenter, 8f, new Color(0.92f, 0.26f, 0.21f));
        }
    }
}
