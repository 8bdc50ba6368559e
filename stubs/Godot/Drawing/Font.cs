// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Font, FontFile,
// SystemFont, FontVariation. Every font measures text with one fixed plain metric: a character is 0.6 of the font
// size wide, a line 1.2 of it high (ascent 0.95, descent 0.25); text wraps at spaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Godot;

public abstract partial class Font : Resource
{
    internal const float WidthFactor = 0.6f;
    internal const float AscentFactor = 0.95f;
    internal const float DescentFactor = 0.25f;

    internal static float CharWidth(long fontSize) => WidthFactor * fontSize;
    internal static float LineHeight(long fontSize) => (AscentFactor + DescentFactor) * fontSize;

    internal static int Count(string text) => text.EnumerateRunes().Count();

    internal static Vector2 Measure(string text, long fontSize) => new(Count(text) * CharWidth(fontSize), LineHeight(fontSize));

    public Collections.Array<Font> Fallbacks { get; set; } = new();
    public void SetFallbacks(Collections.Array<Font> fallbacks) => Fallbacks = fallbacks;
    public Collections.Array<Font> GetFallbacks() => Fallbacks;

    /// <summary>Extra width this font adds per character and per space (FontVariation spacing).</summary>
    internal virtual (float Glyph, float Space) Spacing => (0, 0);

    private float LineWidth(string line, int fontSize)
    {
        var (g, s) = Spacing;
        int n = Count(line);
        return n * (CharWidth(fontSize) + g) + line.Count(c => c == ' ') * s;
    }

    /// <summary>
    /// Each call makes a new Rid and ignores the fallbacks, so two calls never give the same list,
    /// unlike Godot, which returns the RIDs of the font's own data and its fallbacks.
    /// </summary>
    public Collections.Array<Rid> GetRids() => new() { Rid.New() };
    /// <summary>
    /// Ignores every argument and gives a new Rid on each call, where Godot finds or creates a
    /// cached variation for these coordinates and spacings.
    /// </summary>
    public Rid FindVariation(Collections.Dictionary variationCoordinates, int faceIndex = 0, float strength = 0f, Transform2D? transform = null, int spacingTop = 0, int spacingBottom = 0, int spacingSpace = 0, int spacingGlyph = 0, float baselineOffset = 0f) => Rid.New();

    public float GetHeight(int fontSize = 16) => LineHeight(fontSize);
    public float GetAscent(int fontSize = 16) => AscentFactor * fontSize;
    public float GetDescent(int fontSize = 16) => DescentFactor * fontSize;
    public float GetUnderlinePosition(int fontSize = 16) => 0.1f * fontSize;
    public float GetUnderlineThickness(int fontSize = 16) => Math.Max(1f, 0.05f * fontSize);
    public virtual string GetFontName() => "";
    public string GetFontStyleName() => "";
    public Collections.Dictionary GetOtNameStrings() => new();
    public TextServer.FontStyle GetFontStyle() => 0;
    public virtual int GetFontWeight() => 400;
    public int GetFontStretch() => 100;
    /// <summary>
    /// Always 0 in this stub, even on a FontVariation after SetSpacing, since this method is not
    /// virtual and is not overridden; in Godot a FontVariation returns the spacing it holds.
    /// </summary>
    public int GetSpacing(TextServer.SpacingType spacing) => 0;
    public Collections.Dictionary GetOpentypeFeatures() => new();
    public void SetCacheCapacity(int singleLine, int multiLine) { }

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        float w = LineWidth(text ?? "", fontSize);
        if (alignment == HorizontalAlignment.Fill && width > 0) w = width;
        return new Vector2(w, LineHeight(fontSize));
    }

    /// <summary>The lines text breaks into at <paramref name="width"/> (at newlines, and at spaces when it is wider).</summary>
    internal List<string> WrapLines(string text, float width, int fontSize, bool wordWrap = true)
    {
        var lines = new List<string>();
        foreach (string para in (text ?? "").Split('\n'))
        {
            if (!wordWrap || width <= 0 || LineWidth(para, fontSize) <= width) { lines.Add(para); continue; }
            var current = new StringBuilder();
            foreach (string word in para.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && LineWidth(candidate, fontSize) > width)
                {
                    lines.Add(current.ToString());
                    current.Clear().Append(word);
                }
                else
                {
                    current.Clear().Append(candidate);
                }
                while (LineWidth(current.ToString(), fontSize) > width && Count(current.ToString()) > 1)
                {
                    string s = current.ToString();
                    int fit = Math.Max(1, (int)(width / (CharWidth(fontSize) + Spacing.Glyph)));
                    lines.Add(s[..Math.Min(fit, s.Length)]);
                    current.Clear().Append(s[Math.Min(fit, s.Length)..]);
                }
            }
            lines.Add(current.ToString());
        }
        return lines;
    }

    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1,
        TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        // Newlines always break a line here, whether or not Mandatory is set, and GraphemeBound
        // still breaks at spaces, whereas Godot breaks between graphemes under that flag.
        bool wrap = (brkFlags & (TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.GraphemeBound)) != 0;
        var lines = WrapLines(text, width, fontSize, wrap);
        if (maxLines > 0 && lines.Count > maxLines) lines = lines.Take(maxLines).ToList();
        float w = lines.Count == 0 ? 0 : lines.Max(l => LineWidth(l, fontSize));
        if (alignment == HorizontalAlignment.Fill && width > 0) w = width;
        return new Vector2(w, lines.Count * LineHeight(fontSize));
    }

    /// <summary>
    /// The three draw methods have empty bodies and put nothing on the canvas item, where Godot
    /// renders the text there.
    /// </summary>
    public void DrawString(Rid canvasItem, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = 0, TextServer.Orientation orientation = 0, float oversampling = 0f) { }
    public void DrawMultilineString(Rid canvasItem, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1, Color? modulate = null, TextServer.LineBreakFlag brkFlags = (TextServer.LineBreakFlag)3, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = 0, TextServer.Orientation orientation = 0, float oversampling = 0f) { }
    public void DrawStringOutline(Rid canvasItem, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = 0, TextServer.Orientation orientation = 0, float oversampling = 0f) { }

    public Vector2 GetCharSize(long @char, int fontSize) => new(CharWidth(fontSize) + Spacing.Glyph + (@char == ' ' ? Spacing.Space : 0), LineHeight(fontSize));
    public float DrawChar(Rid canvasItem, Vector2 pos, long @char, int fontSize, Color? modulate = null, float oversampling = 0f) => GetCharSize(@char, fontSize).X;
    public float DrawCharOutline(Rid canvasItem, Vector2 pos, long @char, int fontSize, int size = -1, Color? modulate = null, float oversampling = 0f) => GetCharSize(@char, fontSize).X;
    /// <summary>
    /// Every character counts as present, where Godot checks the font data and its fallbacks for a
    /// glyph.
    /// </summary>
    public bool HasChar(long @char) => true;
    public string GetSupportedChars() => "";
    public bool IsLanguageSupported(string language) => true;
    public bool IsScriptSupported(string script) => true;
    public Collections.Dictionary GetSupportedFeatureList() => new();
    public Collections.Dictionary GetSupportedVariationList() => new();
    public long GetFaceCount() => 1;
}

/// <summary>A font from a file (its bytes are kept; measuring uses the plain metric).</summary>
public partial class FontFile : Font
{
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public bool GenerateMipmaps { get; set; }
    public bool DisableEmbeddedBitmaps { get; set; } = true;
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public string FontName { get; set; } = "";
    public string StyleName { get; set; } = "";
    public TextServer.FontStyle FontStyle { get; set; }
    public int FontWeight { get; set; } = 400;
    public int FontStretch { get; set; } = 100;
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
    public bool KeepRoundingRemainders { get; set; } = true;
    public bool MultichannelSignedDistanceField { get; set; }
    public int MsdfPixelRange { get; set; } = 16;
    public int MsdfSize { get; set; } = 48;
    public bool AllowSystemFallback { get; set; } = true;
    public bool ForceAutohinter { get; set; }
    public bool ModulateColorGlyphs { get; set; }
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public int FixedSize { get; set; }
    public Collections.Dictionary OpentypeFeatureOverrides { get; set; } = new();
    public float Oversampling { get; set; }

    public override string GetFontName() => FontName;
    public override int GetFontWeight() => FontWeight;

    /// <summary>
    /// Only reads the raw bytes and takes the file name without its extension as the font name;
    /// Godot parses the font and takes its name from the font data.
    /// </summary>
    public Error LoadDynamicFont(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        if (!System.IO.File.Exists(full)) return Error.FileNotFound;
        Data = System.IO.File.ReadAllBytes(full);
        FontName = System.IO.Path.GetFileNameWithoutExtension(full);
        return Error.Ok;
    }

    /// <summary>
    /// Loads the bytes exactly as LoadDynamicFont does and does not parse a bitmap font description
    /// as Godot does.
    /// </summary>
    public Error LoadBitmapFont(string path) => LoadDynamicFont(path);
}

/// <summary>A font the system provides, by name.</summary>
public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = System.Array.Empty<string>();
    public bool FontItalic { get; set; }
    public int FontWeight { get; set; } = 400;
    public int FontStretch { get; set; } = 100;
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public bool GenerateMipmaps { get; set; }
    public bool DisableEmbeddedBitmaps { get; set; } = true;
    public bool AllowSystemFallback { get; set; } = true;
    public bool ForceAutohinter { get; set; }
    public bool ModulateColorGlyphs { get; set; }
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
    public bool KeepRoundingRemainders { get; set; } = true;
    public bool MultichannelSignedDistanceField { get; set; }
    public int MsdfPixelRange { get; set; } = 16;
    public int MsdfSize { get; set; } = 48;
    public float Oversampling { get; set; }

    /// <summary>
    /// Gives the first requested name as it was set, without asking the system which installed font
    /// matches.
    /// </summary>
    public override string GetFontName() => FontNames.Length > 0 ? FontNames[0] : "";
    public override int GetFontWeight() => FontWeight;
}

/// <summary>A variation of another font (weight, spacing...): spacing is added to the plain metric.</summary>
public partial class FontVariation : Font
{
    public Font? BaseFont { get; set; }
    public Collections.Dictionary VariationOpentype { get; set; } = new();
    public int VariationFaceIndex { get; set; }
    public float VariationEmbolden { get; set; }
    public Transform2D VariationTransform { get; set; } = Transform2D.Identity;
    public Collections.Dictionary OpentypeFeatures { get; set; } = new();
    public int SpacingGlyph { get; set; }
    public int SpacingSpace { get; set; }
    public int SpacingTop { get; set; }
    public int SpacingBottom { get; set; }
    public float BaselineOffset { get; set; }

    /// <summary>
    /// Only glyph and space spacing widen the measured width; SpacingTop, SpacingBottom and the
    /// base font's own metrics do not change GetHeight or the line height here, unlike Godot.
    /// </summary>
    internal override (float Glyph, float Space) Spacing => (SpacingGlyph, SpacingSpace);

    public override string GetFontName() => BaseFont?.GetFontName() ?? "";
    public void SetSpacing(TextServer.SpacingType spacing, int value)
    {
        switch (spacing)
        {
            case TextServer.SpacingType.Glyph: SpacingGlyph = value; break;
            case TextServer.SpacingType.Space: SpacingSpace = value; break;
            case TextServer.SpacingType.Top: SpacingTop = value; break;
            case TextServer.SpacingType.Bottom: SpacingBottom = value; break;
        }
    }
}
