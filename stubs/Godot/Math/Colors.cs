// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Colors (named colours).
using System.Collections.Generic;

namespace Godot;

public static class Colors
{
    /// <summary>
    /// The table holds 45 entries, far fewer than Godot's named-colour set. Ten of them
    /// (antiquewhite, aquamarine, azure, beige, bisque, blueviolet, indigo, ivory, maroon,
    /// navyblue) get no static property below, whereas Godot exposes a property for each of its
    /// named colours.
    /// </summary>
    private static readonly Dictionary<string, Color> Names = new()
    {
        ["aliceblue"] = new Color(0xF0F8FFFF), ["antiquewhite"] = new Color(0xFAEBD7FF), ["aqua"] = new Color(0x00FFFFFF),
        ["aquamarine"] = new Color(0x7FFFD4FF), ["azure"] = new Color(0xF0FFFFFF), ["beige"] = new Color(0xF5F5DCFF),
        ["bisque"] = new Color(0xFFE4C4FF), ["black"] = new Color(0x000000FF), ["blue"] = new Color(0x0000FFFF),
        ["blueviolet"] = new Color(0x8A2BE2FF), ["brown"] = new Color(0xA52A2AFF), ["coral"] = new Color(0xFF7F50FF),
        ["crimson"] = new Color(0xDC143CFF), ["cyan"] = new Color(0x00FFFFFF), ["darkgray"] = new Color(0xA9A9A9FF),
        ["darkgreen"] = new Color(0x006400FF), ["darkred"] = new Color(0x8B0000FF), ["dimgray"] = new Color(0x696969FF),
        ["gold"] = new Color(0xFFD700FF), ["gray"] = new Color(0xBEBEBEFF), ["green"] = new Color(0x00FF00FF),
        ["hotpink"] = new Color(0xFF69B4FF), ["indigo"] = new Color(0x4B0082FF), ["ivory"] = new Color(0xFFFFF0FF),
        ["lightgray"] = new Color(0xD3D3D3FF), ["lime"] = new Color(0x00FF00FF), ["magenta"] = new Color(0xFF00FFFF),
        ["maroon"] = new Color(0xB03060FF), ["navyblue"] = new Color(0x000080FF), ["orange"] = new Color(0xFFA500FF),
        ["orangered"] = new Color(0xFF4500FF), ["pink"] = new Color(0xFFC0CBFF), ["purple"] = new Color(0xA020F0FF),
        ["red"] = new Color(0xFF0000FF), ["silver"] = new Color(0xC0C0C0FF), ["skyblue"] = new Color(0x87CEEBFF),
        ["teal"] = new Color(0x008080FF), ["tomato"] = new Color(0xFF6347FF), ["transparent"] = new Color(0xFFFFFF00),
        ["turquoise"] = new Color(0x40E0D0FF), ["violet"] = new Color(0xEE82EEFF), ["webgray"] = new Color(0x808080FF),
        ["white"] = new Color(0xFFFFFFFF), ["yellow"] = new Color(0xFFFF00FF), ["yellowgreen"] = new Color(0x9ACD32FF),
    };

    internal static bool TryNamed(string name, out Color color)
        => Names.TryGetValue(name.Replace(" ", "").Replace("_", "").ToLowerInvariant(), out color);

    public static Color AliceBlue => Names["aliceblue"];
    public static Color Aqua => Names["aqua"];
    public static Color Black => Names["black"];
    public static Color Blue => Names["blue"];
    public static Color Brown => Names["brown"];
    public static Color Coral => Names["coral"];
    public static Color Crimson => Names["crimson"];
    public static Color Cyan => Names["cyan"];
    public static Color DarkGray => Names["darkgray"];
    public static Color DarkGreen => Names["darkgreen"];
    public static Color DarkRed => Names["darkred"];
    public static Color DimGray => Names["dimgray"];
    public static Color Gold => Names["gold"];
    public static Color Gray => Names["gray"];
    public static Color Green => Names["green"];
    public static Color HotPink => Names["hotpink"];
    public static Color LightGray => Names["lightgray"];
    public static Color Lime => Names["lime"];
    public static Color Magenta => Names["magenta"];
    public static Color Orange => Names["orange"];
    public static Color OrangeRed => Names["orangered"];
    public static Color Pink => Names["pink"];
    public static Color Purple => Names["purple"];
    public static Color Red => Names["red"];
    public static Color Silver => Names["silver"];
    public static Color SkyBlue => Names["skyblue"];
    public static Color Teal => Names["teal"];
    public static Color Tomato => Names["tomato"];
    public static Color Transparent => Names["transparent"];
    public static Color Turquoise => Names["turquoise"];
    public static Color Violet => Names["violet"];
    public static Color WebGray => Names["webgray"];
    public static Color White => Names["white"];
    public static Color Yellow => Names["yellow"];
    public static Color YellowGreen => Names["yellowgreen"];
}
