// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: Color.
using System;
using System.Globalization;

namespace Godot;

/// <summary>An RGBA colour with float channels (0..1).</summary>
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1.0f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1.0f) { R = c.R; G = c.G; B = c.B; A = a; }

    /// <summary>From a 32-bit RGBA value (0xRRGGBBAA).</summary>
    public Color(uint rgba)
    {
        A = (rgba & 0xFF) / 255.0f; rgba >>= 8;
        B = (rgba & 0xFF) / 255.0f; rgba >>= 8;
        G = (rgba & 0xFF) / 255.0f; rgba >>= 8;
        R = (rgba & 0xFF) / 255.0f;
    }

    /// <summary>From a 64-bit RGBA value (16 bits a channel).</summary>
    public Color(ulong rgba)
    {
        A = (rgba & 0xFFFF) / 65535.0f; rgba >>= 16;
        B = (rgba & 0xFFFF) / 65535.0f; rgba >>= 16;
        G = (rgba & 0xFFFF) / 65535.0f; rgba >>= 16;
        R = (rgba & 0xFFFF) / 65535.0f;
    }

    /// <summary>From an HTML code ("#rgb", "#rgba", "#rrggbb", "#rrggbbaa", '#' optional) or a colour name.</summary>
    public Color(string code)
    {
        if (HtmlIsValid(code)) this = FromHtml(code);
        else this = Named(code);
    }

    public Color(string code, float alpha) : this(code) { A = alpha; }

    public int R8 { readonly get => (int)MathF.Round(R * 255.0f); set => R = value / 255.0f; }
    public int G8 { readonly get => (int)MathF.Round(G * 255.0f); set => G = value / 255.0f; }
    public int B8 { readonly get => (int)MathF.Round(B * 255.0f); set => B = value / 255.0f; }
    public int A8 { readonly get => (int)MathF.Round(A * 255.0f); set => A = value / 255.0f; }

    public float H
    {
        readonly get
        {
            float max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            float delta = max - min;
            if (delta == 0) return 0;
            float h;
            if (R == max) h = (G - B) / delta;
            else if (G == max) h = 2 + (B - R) / delta;
            else h = 4 + (R - G) / delta;
            h /= 6.0f;
            if (h < 0) h += 1.0f;
            return h;
        }
        set => this = FromHsv(value, S, V, A);
    }

    public float S
    {
        readonly get
        {
            float max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            return max != 0 ? (max - min) / max : 0;
        }
        set => this = FromHsv(H, value, V, A);
    }

    public float V
    {
        readonly get => Math.Max(R, Math.Max(G, B));
        set => this = FromHsv(H, S, value, A);
    }

    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public float this[int index]
    {
        readonly get => index switch { 0 => R, 1 => G, 2 => B, 3 => A, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { switch (index) { case 0: R = value; break; case 1: G = value; break; case 2: B = value; break; case 3: A = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
    }

    public readonly Color Blend(Color over)
    {
        Color res;
        float sa = 1.0f - over.A;
        res.A = A * sa + over.A;
        if (res.A == 0) return new Color(0, 0, 0, 0);
        res.R = (R * A * sa + over.R * over.A) / res.A;
        res.G = (G * A * sa + over.G * over.A) / res.A;
        res.B = (B * A * sa + over.B * over.A) / res.A;
        return res;
    }

    public readonly Color Clamp(Color? min = null, Color? max = null)
    {
        Color mn = min ?? new Color(0, 0, 0, 0), mx = max ?? new Color(1, 1, 1, 1);
        return new Color(Mathf.Clamp(R, mn.R, mx.R), Mathf.Clamp(G, mn.G, mx.G), Mathf.Clamp(B, mn.B, mx.B), Mathf.Clamp(A, mn.A, mx.A));
    }

    public readonly Color Darkened(float amount) => new(R * (1.0f - amount), G * (1.0f - amount), B * (1.0f - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1.0f - R) * amount, G + (1.0f - G) * amount, B + (1.0f - B) * amount, A);
    public readonly Color Inverted() => new(1.0f - R, 1.0f - G, 1.0f - B, A);
    public readonly Color Lerp(Color to, float weight)
        => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly Color LinearToSrgb() => new(
        R < 0.0031308f ? 12.92f * R : 1.055f * MathF.Pow(R, 1.0f / 2.4f) - 0.055f,
        G < 0.0031308f ? 12.92f * G : 1.055f * MathF.Pow(G, 1.0f / 2.4f) - 0.055f,
        B < 0.0031308f ? 12.92f * B : 1.055f * MathF.Pow(B, 1.0f / 2.4f) - 0.055f, A);

    public readonly Color SrgbToLinear() => new(
        R < 0.04045f ? R * (1.0f / 12.92f) : MathF.Pow((R + 0.055f) * (1.0f / (1 + 0.055f)), 2.4f),
        G < 0.04045f ? G * (1.0f / 12.92f) : MathF.Pow((G + 0.055f) * (1.0f / (1 + 0.055f)), 2.4f),
        B < 0.04045f ? B * (1.0f / 12.92f) : MathF.Pow((B + 0.055f) * (1.0f / (1 + 0.055f)), 2.4f), A);

    private static uint Byte(float c) => (uint)Math.Clamp((int)MathF.Round(c * 255.0f), 0, 255);
    public readonly uint ToRgba32() => (Byte(R) << 24) | (Byte(G) << 16) | (Byte(B) << 8) | Byte(A);
    public readonly uint ToArgb32() => (Byte(A) << 24) | (Byte(R) << 16) | (Byte(G) << 8) | Byte(B);
    public readonly uint ToAbgr32() => (Byte(A) << 24) | (Byte(B) << 16) | (Byte(G) << 8) | Byte(R);

    public readonly string ToHtml(bool includeAlpha = true)
    {
        string s = Byte(R).ToString("x2") + Byte(G).ToString("x2") + Byte(B).ToString("x2");
        if (includeAlpha) s += Byte(A).ToString("x2");
        return s;
    }

    public readonly void ToHsv(out float hue, out float saturation, out float value) { hue = H; saturation = S; value = V; }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1.0f)
    {
        if (saturation == 0) return new Color(value, value, value, alpha);
        hue *= 6.0f;
        hue %= 6f;
        if (hue < 0) hue += 6f;
        int i = (int)hue;
        float f = hue - i;
        float p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    public static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        if (color.Length > 0 && color[0] == '#') color = color[1..];
        if (color.Length != 3 && color.Length != 4 && color.Length != 6 && color.Length != 8) return false;
        foreach (char c in color) if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (rgba.Length > 0 && rgba[0] == '#') rgba = rgba[1..];
        if (!HtmlIsValid(rgba)) throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code: {rgba.ToString()}");
        bool shortForm = rgba.Length < 5;
        bool alpha = rgba.Length == 4 || rgba.Length == 8;
        // A span can't be captured by the local function below, so it reads a copy.
        string code = rgba.ToString();
        float Part(int i)
        {
            ReadOnlySpan<char> rgba = code;
            if (shortForm)
            {
                int v = Convert.ToInt32(rgba.Slice(i, 1).ToString(), 16);
                return (v * 17) / 255.0f;
            }
            return int.Parse(rgba.Slice(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0f;
        }
        return new Color(Part(0), Part(1), Part(2), alpha ? Part(3) : 1.0f);
    }

    public static Color FromString(string str, Color @default)
    {
        if (HtmlIsValid(str)) return FromHtml(str);
        return Colors.TryNamed(str, out var c) ? c : @default;
    }

    /// <summary>
    /// Only names in the stub's Colors table resolve, and that table holds far fewer names than
    /// Godot's. A name Godot accepts, such as darkblue, throws here, and FromString returns the
    /// default for it.
    /// </summary>
    private static Color Named(string name)
        => Colors.TryNamed(name, out var c) ? c : throw new ArgumentOutOfRangeException(nameof(name), $"Invalid Color Name: {name}");

    public readonly bool IsEqualApprox(Color other)
        => Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);

    public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);
    public static Color operator -(Color left, Color right) => new(left.R - right.R, left.G - right.G, left.B - right.B, left.A - right.A);
    public static Color operator -(Color color) => Colors.White - color;
    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(float scale, Color color) => color * scale;
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static Color operator /(Color color, float scale) => new(color.R / scale, color.G / scale, color.B / scale, color.A / scale);
    public static Color operator /(Color left, Color right) => new(left.R / right.R, left.G / right.G, left.B / right.B, left.A / right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString()
        => $"({R.ToString(CultureInfo.InvariantCulture)}, {G.ToString(CultureInfo.InvariantCulture)}, {B.ToString(CultureInfo.InvariantCulture)}, {A.ToString(CultureInfo.InvariantCulture)})";
}
