using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Composes ONE Play-listing frame — used by the live crawl-and-shoot itself (the
/// home-screen and track frames it needs are real game surfaces, so they can't be
/// generated ahead of the device run; this is the piece that can).
///
/// A frame is the branded band wrapped around a real gameplay screenshot:
///
///     +--------------------------+
///     |     band: orange rule,   |   dark panel above the card
///     |     headline, subline    |
///     |  +--------------------+  |   screenshot on a white card
///     |  |  the game, real    |  |   drawn at its own size, clipped
///     |  +--------------------+  |
///     +--------------------------+
///
/// Everything is derived from the canvas width, so the same code produces the iOS
/// 6.9" (1290x2796) and the new-rules Play (1080x1920) frames.
/// </summary>
internal static partial class StoreShotFrame
{
    internal static readonly Color BrandOrange = new("#CF4520");

    /// <summary>The dark panel the band and the card sit on: the game's dark page.</summary>
    internal static readonly Color Backdrop = RouteStyleDark.Background;

    /// <summary>
    /// Every surface scales from the canvas WIDTH and nothing reads the height, so a
    /// 1080x1920 and an 1800x3200 frame differ ONLY by resolution — same layout,
    /// same typography, just more pixels. That is what lets one approved frame
    /// (from crawl/shoot.App/) be re-rendered at the next size without the two
    /// drifting apart.
    /// </summary>
    internal readonly record struct Layout(int Width, int Height, int Margin, int CardW, int CardH, int Band, int Radius)
    {
        /// <summary>
        /// Margin, card width and radius come only from the width. Height only decides how tall the
        /// band is, so a canvas too short for the card gives a zero or negative band.
        /// </summary>
        internal static Layout For(int width, int height)
        {
            int margin = (int)Math.Round(width * 0.055);
            int cardW = width - margin * 2;
            // Example: width 1080 gives margin 59, card 962 wide and 1710 tall, so a 1920-tall
            // canvas leaves a band of 151.
            int cardH = (int)Math.Round(cardW * (1280.0 / 720.0)); // the game's own portrait aspect
            int band = height - cardH - margin;

            return new Layout(width, height, margin, cardW, cardH, band,
                Radius: (int)Math.Round(width * 0.046));
        }

        /// <summary>
        /// Headline ceiling about 8.8% of the width, 95 at 1080; subline about 4%, 43 at 1080.
        /// </summary>
        internal int HeadlineMax { get => (int)Math.Round(Width * 0.088); }
        internal int SublineSize { get => (int)Math.Round(Width * 0.040); }
        internal float TextWidth => Width * 0.86f;
    }

    /// <summary>
    /// One headline size for EVERY frame in a set.
    ///
    /// Each frame fits its OWN headline to the width, so a long headline fits smaller
    /// than a short one. Side by side that reads as a typography bug: the same
    /// sentence on the same canvas at two sizes. The set is one family, so the whole
    /// set uses the SMALLEST fit any member needs. Only ever shrinks, never grows — it
    /// can still never widen past the column.
    ///
    /// Has to be a pass over the full set rather than something threaded through here,
    /// because a frame is composed the moment its screenshot lands — before the next
    /// one's headline is even known.
    /// </summary>
    internal static int HeadlineSize(Layout layout, IEnumerable<string> headlines)
    {
        // Starts at the ceiling and can only drop, so an empty set returns HeadlineMax. 24 is the
        // floor handed to FitSize for each headline.
        int size = layout.HeadlineMax;
        foreach (string h in headlines)
        {
            size = Math.Min(size, UiType.FitSize(UiType.ExtraBold, h, layout.HeadlineMax, 24, layout.TextWidth));
        }

        return size;
    }

    /// <summary>
    /// Renders the frame through a SubViewport using EXACTLY the UI type system and
    /// route palette the app ships with — so a frame is the game's own design
    /// language rather than a second, drifting copy of it.
    /// </summary>
    internal static async Task<Image> Compose(Node owner, Image screen, string headline, string subline, Layout layout, int headlineSize)
    {
        var sub = new SubViewport
        {
            Size = new Vector2I(layout.Width, layout.Height),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            TransparentBg = false,
        };
        owner.AddChild(sub);

        // --- band -------------------------------------------------------------------

        sub.AddChild(new ColorRect { Color = Backdrop, Size = new Vector2(layout.Width, layout.Height) });

        // A short orange rule over the headline, rounded into a pill.
        Font font = UiType.ExtraBold;
        Font sublineFont = UiType.Medium;

        // The rule's thickness and length scale with the width; its gap is tied to the headline
        // size, so the gap shrinks along with a smaller shared headline.
        float rule = Mathf.Round(layout.Width * 0.008f);
        float ruleW = Mathf.Round(layout.Width * 0.075f);
        float ruleGap = headlineSize * 0.42f;
        float sublineGap = layout.SublineSize * 0.55f;
        float headlineH = font.GetHeight(headlineSize);
        // An empty subline adds neither its height nor its gap, so the block recenters on the
        // headline alone.
        float sublineH = subline.Length > 0 ? sublineFont.GetHeight(layout.SublineSize) : 0f;
        float contentH = rule + ruleGap + headlineH + (subline.Length > 0 ? sublineGap + sublineH : 0f);

        // Set a touch below the vertical middle of the band.
        float top = Mathf.Round((layout.Band - contentH) / 2f + layout.Margin * 0.25f);

        var mark = new Panel { Position = new Vector2((layout.Width - ruleW) / 2f, top), Size = new Vector2(ruleW, rule) };
        mark.AddThemeStyleboxOverride("panel", Rounded(BrandOrange, (int)(rule / 2f)));
        sub.AddChild(mark);

        top += rule + ruleGap;
        // Each line is a full-width label centred inside its own height, so horizontal centring
        // needs no measuring.
        sub.AddChild(Line(headline, font, headlineSize, RouteStyleDark.TextDark, top, headlineH, layout.Width));

        // The position moves past the subline gap even when there is no subline; nothing is placed
        // after it.
        top += headlineH + sublineGap;
        if (subline.Length > 0)
        {
            sub.AddChild(Line(subline, sublineFont, layout.SublineSize, RouteStyleDark.TitleWarm, top, sublineH, layout.Width));
        }

        // --- screenshot -------------------------------------------------------------

        var card = new Rect2(layout.Margin, layout.Band, layout.CardW, layout.CardH);
        // ClipChildren Only clips the screenshot to the card's rounded corners without drawing the
        // panel itself over it.
        var cardPanel = new Panel { Position = card.Position, Size = card.Size, ClipChildren = CanvasItem.ClipChildrenMode.Only };
        cardPanel.AddThemeStyleboxOverride("panel", Rounded(Colors.White, layout.Radius));
        cardPanel.AddChild(new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(screen),
            Size = card.Size,
            StretchMode = TextureRect.StretchModeEnum.Keep,
        });
        sub.AddChild(cardPanel);

        // The rim is a separate panel added after the card, so its border draws on top of the
        // clipped screenshot.
        var rim = new Panel { Position = card.Position, Size = card.Size };
        StyleBoxFlat rimBox = Rounded(new Color(RouteStyleDark.TitleWarm, 0.28f), layout.Radius);
        rimBox.DrawCenter = false;
        // Border width grows with the canvas but never drops below 2px: 2 at 1080, 2 at 1290.
        rimBox.SetBorderWidthAll(Math.Max(2, layout.Width / 600));
        rim.AddThemeStyleboxOverride("panel", rimBox);
        sub.AddChild(rim);

        // Four frames in, then read back: a fresh viewport needs a beat or the image
        // can land on a still-blank texture.
        for (int i = 0; i < 4; i++)
        {
            await owner.ToSignal(owner.GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        Image image = sub.GetTexture().GetImage();
        // Converted to Rgb8 so frames match the contact sheet's format and carry no alpha.
        image.Convert(Image.Format.Rgb8);
        // Freed only after the read-back; the image is a copy and stays valid.
        sub.QueueFree();
        return image;
    }

    /// <summary>
    /// ONE image holding every frame small-enough-to-judge: the actual asset row,
    /// so a bad combination is visible as it will ship.
    /// </summary>
    internal static Image ContactSheet(IReadOnlyList<Image> frames, int thumbW)
    {
        const int perRow = 4;
        const int margin = 40;
        const int gap = 28;

        // Every thumbnail uses the first frame's aspect, so frames of a different aspect are
        // squashed to it. An empty list throws here.
        int thumbH = (int)Math.Round(thumbW * (double)frames[0].GetHeight() / frames[0].GetWidth());
        // Rounds the row count up: 5 frames make 2 rows.
        int rows = (frames.Count + perRow - 1) / perRow;

        // The width always allows for four columns even when fewer frames exist. Example: thumbW
        // 300 gives 80 + 1200 + 84 = 1364.
        Image sheet = Image.CreateEmpty(
            margin * 2 + perRow * thumbW + (perRow - 1) * gap,
            margin * 2 + rows * thumbH + (rows - 1) * gap,
            false,
            Image.Format.Rgb8);
        sheet.Fill(Backdrop);

        for (int i = 0; i < frames.Count; i++)
        {
            Image thumb = (Image)frames[i].Duplicate();
            thumb.Convert(Image.Format.Rgb8);           // BlitRect needs the destination's own format
            thumb.Resize(thumbW, thumbH, Image.Interpolation.Lanczos);
            sheet.BlitRect(
                thumb,
                new Rect2I(0, 0, thumbW, thumbH),
                new Vector2I(margin + (i % perRow) * (thumbW + gap), margin + (i / perRow) * (thumbH + gap)));
        }

        return sheet;
    }

    private static StyleBoxFlat Rounded(Color color, int radius)
    {
        var box = new StyleBoxFlat
        {
            BgColor = color,
            AntiAliasing = true,
            AntiAliasingSize = 1.2f,
        };
        box.SetCornerRadiusAll(radius);
        // Extra corner segments keep large radii smooth at high resolutions.
        box.CornerDetail = 16;
        return box;
    }

    private static Label Line(string text, Font font, int size, Color color, float top, float height, int width)
    {
        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Position = new Vector2(0, top),
            Size = new Vector2(width, height),
        };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }
}
