/*
 * Builds board surface textures from the surface's base color and pattern noise, and caches them
 * so a repeated request returns the same texture. Get clamps the size and checks the cache; on a
 * miss, Generate runs a pixel routine picked by the surface Id for every pixel. Each routine
 * layers Fbm noise, which sums several ValueNoise lookups built from Hash2, and turns the result
 * into a brightness factor. The seed comes from hashing the surface Id, so a given surface and
 * size always gives the same grain.
 */
using System.Collections.Generic;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Board surface material art — procedural value-noise grain baked into an <see cref="ImageTexture"/>, cached per surface and size.</summary>
public static class BoardSurfaceArt
{
    /// <summary>
    /// Keyed by surface Id plus the clamped width and height, so each size of a surface is baked
    /// only once.
    /// </summary>
    private static readonly Dictionary<(string, int, int), Texture2D> Cache = new();

    public static Texture2D Get(BoardSurface surface, int width, int height)
    {
        // Zero or negative sizes are raised to 1, e.g. a 0×40 request becomes 1×40 and shares a
        // cache entry with any other 1×40 request.
        width = Mathf.Max(1, width);
        height = Mathf.Max(1, height);
        var key = (surface.Id, width, height);
        if (Cache.TryGetValue(key, out var cached))
            return cached;
        var texture = ImageTexture.CreateFromImage(Generate(surface, width, height));
        Cache[key] = texture;
        return texture;
    }

    private static Godot.Image Generate(BoardSurface surface, int w, int h)
    {
        var bytes = new byte[w * h * 4];
        var baseColor = (surface.BaseColor.R8, surface.BaseColor.G8, surface.BaseColor.B8);
        var seed = HashString(surface.Id);
        for (int yi = 0; yi < h; yi++)
            for (int xi = 0; xi < w; xi++)
            {
                float x = xi, y = yi;
                // An Id without a pattern routine gets flat base color with no grain.
                var (r, gc, b) = surface.Id switch
                {
                    "oak" => OakPixel(x, y, baseColor, seed),
                    "slate" => SlatePixel(x, y, baseColor, seed),
                    "marble" => MarblePixel(x, y, baseColor, seed),
                    "obsidian" => ObsidianPixel(x, y, baseColor, seed),
                    "gilded" => GildedPixel(x, y, baseColor, seed),
                    _ => ((byte)baseColor.R8, (byte)baseColor.G8, (byte)baseColor.B8),
                };
                // RGBA8 row-major offset, e.g. pixel (2,1) in a 4-wide image starts at byte
                // (1*4+2)*4 = 24.
                int i = (yi * w + xi) * 4;
                bytes[i] = r;
                bytes[i + 1] = gc;
                bytes[i + 2] = b;
                bytes[i + 3] = 255;
            }
        return Godot.Image.CreateFromData(w, h, false, Image.Format.Rgba8, bytes);
    }

    private static (byte, byte, byte) OakPixel(float x, float y, (int R, int G, int B) rgb, uint seed)
    {
        // A much higher x frequency than y stretches the noise along y, giving grain lines; each
        // layer adds a fixed offset to the seed so the layers differ.
        float main = Fbm(x * 0.055f, y * 0.004f, 3, seed);
        float overstory = Fbm(x * 0.012f, y * 0.0015f, 2, seed + 101u);
        float knots = Fbm(x * 0.11f, y * 0.05f, 2, seed + 211u);
        float shade = (main - 0.5f) * 0.16f + (overstory - 0.5f) * 0.1f;
        // Only knot values above 0.72 darken, scaled to at most -0.1, e.g. knots 0.86 gives
        // -0.1*0.14/0.28 = -0.05.
        shade += knots > 0.72f ? -0.1f * (knots - 0.72f) / 0.28f : 0f;
        return Shade(rgb, shade);
    }

    private static (byte, byte, byte) SlatePixel(float x, float y, (int R, int G, int B) rgb, uint seed)
    {
        float speckle = Fbm(x * 0.45f, y * 0.45f, 2, seed);
        float cloud = Fbm(x * 0.006f, y * 0.09f, 3, seed + 317u);
        float shade = (speckle - 0.5f) * 0.07f + (cloud - 0.5f) * 0.13f;
        return Shade(rgb, shade);
    }

    private static (byte, byte, byte) MarblePixel(float x, float y, (int R, int G, int B) rgb, uint seed)
    {
        float warpX = Fbm(x * 0.03f, y * 0.03f, 2, seed + 421u) - 0.5f;
        float turbulence = Fbm(x * 0.02f + warpX * 1.6f, y * 0.02f, 4, seed);
        // Vein is 1 where turbulence is within 0.004 of 0.5 and fades to 0 beyond 0.028, so veins
        // trace thin lines where the noise crosses its midpoint.
        float vein = 1f - Mathf.SmoothStep(0.004f, 0.028f, Mathf.Abs(turbulence - 0.5f));
        float shade = (Fbm(x * 0.014f, y * 0.014f, 2, seed + 571u) - 0.5f) * 0.05f - vein * 0.13f;
        return Shade(rgb, shade);
    }

    private static (byte, byte, byte) ObsidianPixel(float x, float y, (int R, int G, int B) rgb, uint seed)
    {
        float wisps = Fbm(x * 0.02f, y * 0.02f, 3, seed);
        // Per-pixel hash over 0.9993 marks a rare bright speck, about 0.07% of pixels.
        float spark = Hash2((int)x, (int)y, seed + 937u) > 0.9993f ? 0.35f : 0f;
        float shade = (wisps - 0.5f) * 0.16f + spark;
        return Shade(rgb, shade);
    }

    private static (byte, byte, byte) GildedPixel(float x, float y, (int R, int G, int B) rgb, uint seed)
    {
        float warpX = Fbm(x * 0.03f, y * 0.03f, 2, seed + 421u) - 0.5f;
        float turbulence = Fbm(x * 0.02f + warpX * 1.6f, y * 0.02f, 4, seed);
        float vein = 1f - Mathf.SmoothStep(0.004f, 0.03f, Mathf.Abs(turbulence - 0.5f));
        float shade = (Fbm(x * 0.014f, y * 0.014f, 2, seed + 571u) - 0.5f) * 0.05f;
        float sparkle = Hash2((int)x, (int)y, seed + 937u) > 0.9994f ? 0.3f : 0f;
        float gold = vein * 0.85f;
        float k = 1f + shade;
        // Vein pixels are blended up to 85% toward a fixed gold color, then scaled by the shade
        // factor.
        byte rr = (byte)Mathf.Clamp(Mathf.Lerp(rgb.R, 212f, gold) * k, 0f, 255f);
        byte gg = (byte)Mathf.Clamp(Mathf.Lerp(rgb.G, 175f, gold) * k, 0f, 255f);
        byte bb = (byte)Mathf.Clamp(Mathf.Lerp(rgb.B, 55f, gold) * k, 0f, 255f);
        // Sparkle adds 0.3*255 ≈ 76 to every channel, clamped at 255.
        return ((byte)Mathf.Clamp(rr + sparkle * 255f, 0f, 255f),
            (byte)Mathf.Clamp(gg + sparkle * 255f, 0f, 255f),
            (byte)Mathf.Clamp(bb + sparkle * 255f, 0f, 255f));
    }

    private static (byte, byte, byte) Shade((int R, int G, int B) rgb, float shade)
    {
        // Shade is a relative change, e.g. channel 200 with shade 0.1 becomes 220; results are
        // clamped to 0–255.
        float k = 1f + shade;
        byte r = (byte)Mathf.Clamp(rgb.R * k, 0f, 255f);
        byte g = (byte)Mathf.Clamp(rgb.G * k, 0f, 255f);
        byte b = (byte)Mathf.Clamp(rgb.B * k, 0f, 255f);
        return (r, g, b);
    }

    private static float Fbm(float x, float y, int octaves, uint seed)
    {
        // Each octave has half the weight and 2.02 times the frequency of the one before, and the
        // sum is divided by the total weight. For 3 octaves the weights are 1, 0.5 and 0.25, so
        // the sum is divided by 1.75 and stays in 0–1.
        float sum = 0f, amp = 1f, ampSum = 0f;
        for (int o = 0; o < octaves; o++)
        {
            sum += ValueNoise(x, y, seed + (uint)(o * 101)) * amp;
            ampSum += amp;
            amp *= 0.5f;
            x *= 2.02f;
            y *= 2.02f;
        }
        return sum / ampSum;
    }

    private static float ValueNoise(float x, float y, uint seed)
    {
        int xi = (int)Mathf.Floor(x), yi = (int)Mathf.Floor(y);
        float fx = x - xi, fy = y - yi;
        // The smoothstep weight 3f²−2f³ eases blending between lattice corners, e.g. f = 0.5 gives
        // 0.5 and f = 0.25 gives 0.15625.
        float u = fx * fx * (3f - 2f * fx);
        float v = fy * fy * (3f - 2f * fy);
        float a = Hash2(xi, yi, seed);
        float b = Hash2(xi + 1, yi, seed);
        float c = Hash2(xi, yi + 1, seed);
        float d = Hash2(xi + 1, yi + 1, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
    }

    /// <summary>Integer hash — i32 overflow is part of the recipe (unchecked).</summary>
    private static float Hash2(int x, int y, uint seed)
    {
        unchecked
        {
            int h = (int)seed ^ (x * -1640531535) ^ (y * -2048144777);
            int h2 = (h ^ (int)((uint)h >> 15)) * 625341585;
            // The low 24 bits are divided by 16777215, so the result lies in 0–1.
            return ((h2 ^ (int)((uint)h2 >> 13)) & 0xFFFFFF) / 16777215f;
        }
    }

    private static uint HashString(string s)
    {
        unchecked
        {
            // XORs in each character and then multiplies, wrapping in 32 bits.
            uint h = 2166136261u;
            foreach (char ch in s)
            {
                h ^= ch;
                h *= 16777619u;
            }
            return h;
        }
    }
}
