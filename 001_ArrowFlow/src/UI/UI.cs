/*
 * Builds a shared button theme and the app's type scale. Every UiType size is computed on read
 * from TextScale, so a caller sets the scale through SetTextScale and listens to Changed to
 * rebuild sizes. The fit and ellipsis helpers measure with Font.GetStringSize at the requested
 * size. Fonts load in static initializers, so a missing font resource makes the first use of
 * UiType fail.
 */
using System;
using Godot;

namespace ArrowFlow.UI;

public static class UiStyle
{
    /// <summary>
    /// Every state uses the text color at rising alpha: background 0.05 normal, 0.1 hover and 0.16
    /// pressed. The font size is read once here, so the theme does not follow later changes to
    /// TextScale.
    /// </summary>
    public static Theme MakeButtonTheme(Color text, Color accent)
    {
        var theme = new Theme();
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(text.R, text.G, text.B, 0.05f),
            BorderColor = new Color(text.R, text.G, text.B, 0.18f),
            ContentMarginLeft = 24f, ContentMarginRight = 24f,
            ContentMarginTop = 10f, ContentMarginBottom = 10f
        };
        normal.BorderWidthTop = 1;
        normal.BorderWidthBottom = 1;
        normal.BorderWidthLeft = 1;
        normal.BorderWidthRight = 1;
        normal.CornerRadiusTopLeft = 12;
        normal.CornerRadiusTopRight = 12;
        normal.CornerRadiusBottomLeft = 12;
        normal.CornerRadiusBottomRight = 12;

        // Duplicate keeps hover and pressed edits off the normal box; pressed keeps the normal
        // 0.18 border.
        var hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(text.R, text.G, text.B, 0.1f);
        hover.BorderColor = new Color(text.R, text.G, text.B, 0.3f);

        var pressed = (StyleBoxFlat)normal.Duplicate();
        pressed.BgColor = new Color(text.R, text.G, text.B, 0.16f);

        theme.SetStylebox("normal", "Button", normal);
        theme.SetStylebox("hover", "Button", hover);
        theme.SetStylebox("pressed", "Button", pressed);
        // An empty focus box means focused buttons draw no ring.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetColor("font_color", "Button", text);
        theme.SetColor("font_hover_color", "Button", accent);
        theme.SetColor("font_pressed_color", "Button", accent);
        theme.SetColor("font_focus_color", "Button", text);
        theme.SetFontSize("font_size", "Button", UiType.Body);
        return theme;
    }
}

/// Type scale: base sizes multiplied by the current text scale, plus the bundled font weights.
public static class UiType
{
    public const int CaptionBase = 16;
    public const int BodyBase = 20;
    public const int HeadingBase = 26;
    public const int TitleBase = 34;
    public const int HeadlineBase = 40;
    public const int DisplayBase = 48;
    public const int HeroBase = 60;
    public const int CursiveTitleBase = 72;

    public const int MinTextNotch = 1;
    public const int MaxTextNotch = 5;
    public const int DesktopTextNotch = 2;
    public const int PhoneTextNotch = 3;

    /// OpenType 'wght' axis tag.
    private const int WghtAxisTag = 2003265652;

    /// <summary>
    /// Index is notch - 1, so notch 3 (the phone default) gives 1.15.
    /// </summary>
    private static readonly float[] Stops = { 0.9f, 1f, 1.15f, 1.3f, 1.4f };

    public static float TextScale { get; private set; } = 1f;

    private static readonly FontFile BaseFont = LoadFont("res://assets/fonts/InterVariable.ttf");
    private static readonly FontFile CursiveBaseFont = LoadFont("res://assets/fonts/Caveat.ttf");

    /// <summary>
    /// Static fields initialize in text order, so these must stay below BaseFont and
    /// CursiveBaseFont or they would wrap null.
    /// </summary>
    public static readonly Font Medium = Make(BaseFont, 500);
    public static readonly Font SemiBold = Make(BaseFont, 600);
    public static readonly Font Bold = Make(BaseFont, 700);
    public static readonly Font ExtraBold = Make(BaseFont, 800);
    public static readonly Font Cursive = Make(CursiveBaseFont, 700);

    public static int Caption => S(CaptionBase);
    public static int Body => S(BodyBase);
    public static int Heading => S(HeadingBase);
    public static int Title => S(TitleBase);
    public static int Headline => S(HeadlineBase);
    public static int Display => S(DisplayBase);
    public static int Hero => S(HeroBase);
    public static int CursiveTitle => S(CursiveTitleBase);

    public static float ScaleForNotch(int notch)
    {
        // Any notch outside 1..5, such as 0 or 6, falls back to 1.0 instead of indexing out of
        // range.
        if (notch < MinTextNotch || notch > MaxTextNotch) return 1f;
        return Stops[notch - 1];
    }

    public static int DefaultTextNotch(bool phone) => phone ? PhoneTextNotch : DesktopTextNotch;

    public static bool IsPhone
    {
        get
        {
            string os = OS.GetName();
            return os == "iOS" || os == "Android" || OS.HasFeature("mobile");
        }
    }

    public static event Action? Changed;

    public static void SetTextScale(float scale)
    {
        // A nearly equal value changes nothing and raises no Changed.
        if (Mathf.IsEqualApprox(scale, TextScale)) return;
        TextScale = scale;
        Changed?.Invoke();
    }

    /// <summary>
    /// Example: Body 20 at scale 1.15 gives 23.
    /// </summary>
    public static int S(int baseSize) => Mathf.RoundToInt(baseSize * TextScale);

    public static float ScaleCapped(float maxScale) => Mathf.Min(TextScale, maxScale);

    /// Largest size (stepping down by 2) at which the text fits the width, never below minSize.
    public static int FitSize(Font font, string text, int maxSize, int minSize, float maxWidth)
    {
        // Steps of 2 can skip below minSize; for example max 23 and min 20 try 23, 21, then 19,
        // and Max lifts the result back to 20. When maxSize is already at or below minSize,
        // minSize is returned.
        int size = maxSize;
        while (size > minSize && font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X > maxWidth)
            size -= 2;
        return Mathf.Max(size, minSize);
    }

    public static int FitScaled(Font font, string text, int baseSize, float maxWidth)
    {
        int scaled = S(baseSize);
        // The floor is the smaller of base and scaled size, so large scales may shrink back to the
        // base size but no lower; at scale 0.9 floor and start are equal, so no shrinking happens.
        return FitSize(font, text, scaled, Mathf.Min(baseSize, scaled), maxWidth);
    }

    public static string Ellipsize(Font font, string text, int size, float maxWidth)
    {
        if (font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X <= maxWidth) return text;
        // Prefixes are tried longest first, trimming trailing whitespace before the ellipsis,
        // which costs up to one measure per character. When none fits, a lone ellipsis is returned
        // even if it overflows.
        for (int len = text.Length - 1; len > 0; len--)
        {
            string candidate = text.Substring(0, len).TrimEnd() + "…";
            if (font.GetStringSize(candidate, HorizontalAlignment.Left, -1f, size).X <= maxWidth)
                return candidate;
        }
        return "…";
    }

    private static Font Make(FontFile baseFont, int weight)
    {
        var variation = new FontVariation { BaseFont = baseFont };
        var axes = new Godot.Collections.Dictionary();
        // The weight goes on the OpenType weight axis of the variable base font.
        axes[WghtAxisTag] = weight;
        variation.VariationOpentype = axes;
        return variation;
    }

    private static FontFile LoadFont(string path)
    {
        var font = ResourceLoader.Load<FontFile>(path);
        if (font == null)
            throw new InvalidOperationException("UiType: bundled font failed to load: " + path
                + ". Run the Godot import step (godot --headless --import) before building.");
        return font;
    }
}
