// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Theme and ThemeDB. The
// default theme holds only what the plain layout uses (container separations, widget content margins).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Theme : Resource
{
    public enum DataType : long { Color = 0, Constant = 1, Font = 2, FontSize = 3, Icon = 4, Stylebox = 5, Max = 6 }

    private readonly Dictionary<(DataType, string, string), Variant> _items = new();

    public float DefaultBaseScale { get; set; }
    public Font? DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public bool HasDefaultFont() => DefaultFont != null;
    public bool HasDefaultFontSize() => DefaultFontSize > 0;
    public bool HasDefaultBaseScale() => DefaultBaseScale > 0;

    private void SetItem(DataType t, StringName name, StringName themeType, Variant value)
    {
        _items[(t, name, themeType)] = value;
        EmitChanged();
    }

    internal bool TryGet(DataType t, string name, string themeType, out Variant value) => _items.TryGetValue((t, name, themeType), out value);

    public void SetThemeItem(DataType dataType, StringName name, StringName themeType, Variant value) => SetItem(dataType, name, themeType, value);
    public Variant GetThemeItem(DataType dataType, StringName name, StringName themeType) => _items.TryGetValue((dataType, name, themeType), out var v) ? v : default;
    public bool HasThemeItem(DataType dataType, StringName name, StringName themeType) => _items.ContainsKey((dataType, name, themeType));
    public void ClearThemeItem(DataType dataType, StringName name, StringName themeType) => _items.Remove((dataType, name, themeType));

    public void SetColor(StringName name, StringName themeType, Color color) => SetItem(DataType.Color, name, themeType, color);
    public Color GetColor(StringName name, StringName themeType) => TryGet(DataType.Color, name, themeType, out var v) ? v.AsColor() : new Color(0, 0, 0, 1);
    public bool HasColor(StringName name, StringName themeType) => _items.ContainsKey((DataType.Color, name, themeType));
    public void ClearColor(StringName name, StringName themeType) => _items.Remove((DataType.Color, name, themeType));

    public void SetConstant(StringName name, StringName themeType, int constant) => SetItem(DataType.Constant, name, themeType, constant);
    public int GetConstant(StringName name, StringName themeType) => TryGet(DataType.Constant, name, themeType, out var v) ? v.AsInt32() : 0;
    public bool HasConstant(StringName name, StringName themeType) => _items.ContainsKey((DataType.Constant, name, themeType));
    public void ClearConstant(StringName name, StringName themeType) => _items.Remove((DataType.Constant, name, themeType));

    public void SetFont(StringName name, StringName themeType, Font font) => SetItem(DataType.Font, name, themeType, font);
    public Font? GetFont(StringName name, StringName themeType) => TryGet(DataType.Font, name, themeType, out var v) ? v.Obj as Font : DefaultFont ?? ThemeDB.FallbackFont;
    public bool HasFont(StringName name, StringName themeType) => _items.ContainsKey((DataType.Font, name, themeType));
    public void ClearFont(StringName name, StringName themeType) => _items.Remove((DataType.Font, name, themeType));

    public void SetFontSize(StringName name, StringName themeType, int fontSize) => SetItem(DataType.FontSize, name, themeType, fontSize);
    public int GetFontSize(StringName name, StringName themeType) => TryGet(DataType.FontSize, name, themeType, out var v) ? v.AsInt32() : DefaultFontSize > 0 ? DefaultFontSize : ThemeDB.FallbackFontSize;
    public bool HasFontSize(StringName name, StringName themeType) => _items.ContainsKey((DataType.FontSize, name, themeType));
    public void ClearFontSize(StringName name, StringName themeType) => _items.Remove((DataType.FontSize, name, themeType));

    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => SetItem(DataType.Icon, name, themeType, texture);
    public Texture2D? GetIcon(StringName name, StringName themeType) => TryGet(DataType.Icon, name, themeType, out var v) ? v.Obj as Texture2D : null;
    public bool HasIcon(StringName name, StringName themeType) => _items.ContainsKey((DataType.Icon, name, themeType));
    public void ClearIcon(StringName name, StringName themeType) => _items.Remove((DataType.Icon, name, themeType));

    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => SetItem(DataType.Stylebox, name, themeType, texture);
    public StyleBox? GetStylebox(StringName name, StringName themeType) => TryGet(DataType.Stylebox, name, themeType, out var v) ? v.Obj as StyleBox : null;
    public bool HasStylebox(StringName name, StringName themeType) => _items.ContainsKey((DataType.Stylebox, name, themeType));
    public void ClearStylebox(StringName name, StringName themeType) => _items.Remove((DataType.Stylebox, name, themeType));

    public string[] GetTypeList() => _items.Keys.Select(k => k.Item3).Distinct().ToArray();
    public void Clear() => _items.Clear();
    public void MergeWith(Theme other)
    {
        foreach (var kv in other._items) _items[kv.Key] = kv.Value;
    }
}

public static partial class ThemeDB
{
    private static Theme? _default;
    private static Font? _fallbackFont;

    public static float FallbackBaseScale { get; set; } = 1;
    public static Font FallbackFont { get => _fallbackFont ??= new SystemFont(); set => _fallbackFont = value; }
    public static int FallbackFontSize { get; set; } = 16;
    public static Texture2D? FallbackIcon { get; set; }
    public static StyleBox FallbackStylebox { get; set; } = new StyleBoxEmpty();

    public static Theme GetProjectTheme() => null!;

    public static Theme GetDefaultTheme() => _default ??= MakeDefault();

    private static StyleBox Margins(float m)
    {
        var s = new StyleBoxEmpty();
        s.SetContentMarginAll(m);
        return s;
    }

    private static Theme MakeDefault()
    {
        var t = new Theme();
        foreach (var box in new[] { "BoxContainer", "HBoxContainer", "VBoxContainer", "FlowContainer", "HFlowContainer", "VFlowContainer" })
            t.SetConstant("separation", box, 4);
        t.SetConstant("h_separation", "GridContainer", 4);
        t.SetConstant("v_separation", "GridContainer", 4);
        foreach (var side in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            t.SetConstant(side, "MarginContainer", 0);
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus", "hover_pressed" })
            t.SetStylebox(state, "Button", Margins(4));
        t.SetConstant("h_separation", "Button", 4);
        t.SetStylebox("normal", "Label", new StyleBoxEmpty());
        t.SetConstant("line_spacing", "Label", 3);
        t.SetStylebox("normal", "LineEdit", Margins(4));
        t.SetStylebox("read_only", "LineEdit", Margins(4));
        t.SetStylebox("focus", "LineEdit", Margins(4));
        t.SetConstant("minimum_character_width", "LineEdit", 4);
        t.SetStylebox("normal", "TextEdit", Margins(4));
        t.SetStylebox("read_only", "TextEdit", Margins(4));
        t.SetConstant("line_spacing", "TextEdit", 4);
        t.SetStylebox("normal", "RichTextLabel", new StyleBoxEmpty());
        t.SetConstant("line_separation", "RichTextLabel", 0);
        t.SetStylebox("panel", "PanelContainer", new StyleBoxEmpty());
        t.SetStylebox("panel", "Panel", new StyleBoxEmpty());
        t.SetStylebox("panel", "ScrollContainer", new StyleBoxEmpty());
        t.SetColor("font_color", "Label", new Color(1, 1, 1, 1));
        t.SetColor("font_color", "Button", new Color(0.875f, 0.875f, 0.875f, 1));
        t.SetColor("font_color", "LineEdit", new Color(0.875f, 0.875f, 0.875f, 1));
        return t;
    }
}
