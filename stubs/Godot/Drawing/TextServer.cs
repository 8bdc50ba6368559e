// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: TextServer (plain shaping:
// one glyph a character, advancing by the fixed font metric).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class TextServer : RefCounted
{
    [System.Flags]
    public enum JustificationFlag : long
    {
        None = 0,
        Kashida = 1,
        WordBound = 2,
        TrimEdgeSpaces = 4,
        AfterLastTab = 8,
        ConstrainEllipsis = 16,
        SkipLastLine = 32,
        SkipLastLineWithVisibleChars = 64,
        DoNotSkipSingleLine = 128,
    }
    [System.Flags]
    public enum LineBreakFlag : long
    {
        None = 0,
        Mandatory = 1,
        WordBound = 2,
        GraphemeBound = 4,
        Adaptive = 8,
        TrimEdgeSpaces = 16,
        TrimIndent = 32,
        TrimStartEdgeSpaces = 64,
        TrimEndEdgeSpaces = 128,
    }
    public enum Direction : long
    {
        Auto = 0,
        Ltr = 1,
        Rtl = 2,
        Inherited = 3,
    }
    public enum Orientation : long
    {
        Horizontal = 0,
        Vertical = 1,
    }
    public enum AutowrapMode : long
    {
        Off = 0,
        Arbitrary = 1,
        Word = 2,
        WordSmart = 3,
    }
    public enum OverrunBehavior : long
    {
        NoTrimming = 0,
        TrimChar = 1,
        TrimWord = 2,
        TrimEllipsis = 3,
        TrimWordEllipsis = 4,
        TrimEllipsisForce = 5,
        TrimWordEllipsisForce = 6,
    }
    [System.Flags]
    public enum FontStyle : long
    {
        Bold = 1,
        Italic = 2,
        FixedWidth = 4,
    }
    public enum SpacingType : long
    {
        Glyph = 0,
        Space = 1,
        Top = 2,
        Bottom = 3,
        Max = 4,
    }
    public enum FontAntialiasing : long
    {
        None = 0,
        Gray = 1,
        Lcd = 2,
    }
    public enum Hinting : long
    {
        None = 0,
        Light = 1,
        Normal = 2,
    }
    public enum SubpixelPositioning : long
    {
        Disabled = 0,
        Auto = 1,
        OneHalf = 2,
        OneQuarter = 3,
        OneHalfMaxSize = 20,
        OneQuarterMaxSize = 16,
    }
    public enum StructuredTextParser : long
    {
        Default = 0,
        Uri = 1,
        File = 2,
        Email = 3,
        List = 4,
        Gdscript = 5,
        Custom = 6,
    }
    [System.Flags]
    public enum GraphemeFlag : long
    {
        Valid = 1,
        Rtl = 2,
        Virtual = 4,
        Space = 8,
        BreakHard = 16,
        BreakSoft = 32,
        Tab = 64,
        Elongation = 128,
        Punctuation = 256,
        Underscore = 512,
        Connected = 1024,
        SafeToInsertTatweel = 2048,
        EmbeddedObject = 4096,
        SoftHyphen = 8192,
    }
    [System.Flags]
    public enum TextOverrunFlag : long
    {
        NoTrim = 0,
        Trim = 1,
        TrimWordOnly = 2,
        AddEllipsis = 4,
        EnforceEllipsis = 8,
        JustificationAware = 16,
        ShortStringEllipsis = 32,
    }
    public enum FixedSizeScaleMode : long
    {
        Disable = 0,
        IntegerOnly = 1,
        Enabled = 2,
    }

    public enum VisibleCharactersBehavior : long
    {
        CharsBeforeShaping = 0,
        CharsAfterShaping = 1,
        GlyphsAuto = 2,
        GlyphsLtr = 3,
        GlyphsRtl = 4,
    }

    private sealed class Shaped
    {
        public readonly List<(string Text, long Size, FontVariation? Font)> Spans = new();
    }

    private readonly Dictionary<Rid, Shaped> _shaped = new();

    public string GetName() => "Plain";

    public Rid CreateShapedText(Direction direction = Direction.Auto, Orientation orientation = Orientation.Horizontal)
    {
        var rid = Rid.New();
        _shaped[rid] = new Shaped();
        return rid;
    }

    public void FreeRid(Rid rid) => _shaped.Remove(rid);
    public bool HasRid(Rid rid) => _shaped.ContainsKey(rid);

    /// <summary>
    /// Keeps only the text and size; the fonts, OpenType features, language and meta are ignored,
    /// so every glyph is later measured with the plain metric and not with the given fonts as in
    /// Godot.
    /// </summary>
    public bool ShapedTextAddString(Rid shaped, string text, Collections.Array<Rid> fonts, long size, Collections.Dictionary? opentypeFeatures = null, string language = "", Variant meta = default)
    {
        if (!_shaped.TryGetValue(shaped, out var s)) return false;
        s.Spans.Add((text, size, null));
        return true;
    }

    /// <summary>
    /// Shapes nothing and only reports whether the Rid is known.
    /// </summary>
    public bool ShapedTextShape(Rid shaped) => _shaped.ContainsKey(shaped);

    public Collections.Array<Collections.Dictionary> ShapedTextGetGlyphs(Rid shaped)
    {
        var result = new Collections.Array<Collections.Dictionary>();
        if (!_shaped.TryGetValue(shaped, out var s)) return result;
        int offset = 0;
        foreach (var (text, size, _) in s.Spans)
        {
            for (int i = 0; i < text.Length;)
            {
                int len = char.IsSurrogatePair(text, i) ? 2 : 1;
                result.Add(new Collections.Dictionary
                {
                    ["start"] = offset + i,
                    ["end"] = offset + i + len,
                    ["repeat"] = 1,
                    ["count"] = 1,
                    ["flags"] = 1,
                    ["offset"] = Vector2.Zero,
                    ["advance"] = (double)Font.CharWidth(size),
                    ["font_rid"] = default(Rid),
                    ["font_size"] = size,
                    ["index"] = char.ConvertToUtf32(text, i),
                });
                i += len;
            }
            offset += text.Length;
        }
        return result;
    }

    public Vector2 ShapedTextGetSize(Rid shaped)
    {
        if (!_shaped.TryGetValue(shaped, out var s) || s.Spans.Count == 0) return Vector2.Zero;
        // Spans are summed on one line with no breaking, and FontVariation spacing is not applied,
        // since the spans keep no font.
        float w = s.Spans.Sum(sp => Font.Measure(sp.Text, sp.Size).X);
        float h = s.Spans.Max(sp => Font.LineHeight(sp.Size));
        return new Vector2(w, h);
    }

    public double ShapedTextGetWidth(Rid shaped) => ShapedTextGetSize(shaped).X;
}

public static partial class TextServerManager
{
    private static readonly TextServer Primary = new();
    public static TextServer GetPrimaryInterface() => Primary;
    public static int GetInterfaceCount() => 1;
    /// <summary>
    /// Any index, even one out of range, gives the one server, where Godot reports an error for an
    /// index out of range.
    /// </summary>
    public static TextServer GetInterface(int idx) => Primary;
}
