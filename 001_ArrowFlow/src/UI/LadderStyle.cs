namespace ArrowFlow.UI;

using Godot;

/// <summary>
/// Ladder and leaderboard presentation rules. Own CTA colours that stay
/// separate from pre-run-up skins, pre-run-up plaques and 1st-place rewards.
/// </summary>
public static class LadderStyle
{
    // ArrowUp gold pair, and the green pair for skins that would clash with gold.
    public static readonly Color Gold = new("#FFB621");
    public static readonly Color GoldRim = new("#845121");
    public static readonly Color Green = new("#2FA36B");
    public static readonly Color GreenRim = new("#10603C");

    /// <summary>Perceptual distance below which a skin uses the green CTA.</summary>
    public const float FallbackThreshold = 15f;
    public const float SafeDistance = 25f;

    /// <summary>Ladder CTA colours for a skin. ArrowUp gold on all skins except
    /// those whose DeltaE2000 to gold is below <see cref="FallbackThreshold"/>,
    /// which swap to green. The rule applies equally to light and dark skins.
    /// </summary>
    public static (Color Fill, Color Rim) For(Color skinColor) =>
        DeltaE2000(skinColor, Gold) < FallbackThreshold ? (Green, GreenRim) : (Gold, GoldRim);

    /// <summary>CIEDE2000 perceptual colour distance (Sharma).</summary>
    public static float DeltaE2000(Color a, Color b)
    {
        var (L1, A1, B1) = ToLab(a);
        var (L2, A2, B2) = ToLab(b);

        float Cab1 = Mathf.Sqrt(A1 * A1 + B1 * B1);
        float Cab2 = Mathf.Sqrt(A2 * A2 + B2 * B2);
        float pow7 = Mathf.Pow((Cab1 + Cab2) / 2f, 7);
        // The CIEDE2000 constant 25: G reaches 0.5 for neutral pairs and falls toward 0 as mean
        // chroma passes 25.
        float G = 0.5f * (1 - Mathf.Sqrt(pow7 / (pow7 + Mathf.Pow(25f, 7))));

        float ap1 = (1 + G) * A1;
        float ap2 = (1 + G) * A2;
        float C1 = Mathf.Sqrt(ap1 * ap1 + B1 * B1);
        float C2 = Mathf.Sqrt(ap2 * ap2 + B2 * B2);
        float h1 = Hue(ap1, B1, C1);
        float h2 = Hue(ap2, B2, C2);

        float dL = L2 - L1;
        float dC = C2 - C1;
        float dh = 0f;
        // When either chroma is zero the hue is undefined, so the hue difference stays 0 and only
        // lightness and chroma count.
        if (C1 * C2 != 0)
        {
            dh = h2 - h1;
            // Wrap the hue difference into -180..180, so 350 against 10 gives -20 rather than 340.
            if (dh > 180) dh -= 360;
            else if (dh < -180) dh += 360;
        }
        float dH = 2 * Mathf.Sqrt(C1 * C2) * Mathf.Sin(Mathf.DegToRad(dh) / 2);

        float meanL = (L1 + L2) / 2;
        float meanC = (C1 + C2) / 2;
        float meanH;
        // With an achromatic colour the other hue carries the mean alone, because Hue returns 0
        // for zero chroma.
        if (C1 * C2 == 0)
        {
            meanH = h1 + h2;
        }
        else
        {
            meanH = h1 + h2;
            // Hues more than 180 apart average across the 0/360 seam: 350 and 10 sum to 360, do
            // not get the +360, and halve to 180... no shift when the sum is 360 or more; 10 and
            // 300 sum to 310, gain 360, and give 335.
            if (Mathf.Abs(h1 - h2) > 180) meanH += meanH < 360 ? 360 : -360;
            meanH /= 2;
        }

        float T = 1 - 0.17f * Mathf.Cos(Mathf.DegToRad(meanH - 30))
                  + 0.24f * Mathf.Cos(Mathf.DegToRad(2 * meanH))
                  + 0.32f * Mathf.Cos(Mathf.DegToRad(3 * meanH + 6))
                  - 0.2f * Mathf.Cos(Mathf.DegToRad(4 * meanH - 63));
        // Rotation term peaks at 30 degrees near a mean hue of 275 (blue), with a width of 25.
        float dTheta = 30 * Mathf.Exp(-Mathf.Pow((meanH - 275) / 25f, 2));
        float powC = Mathf.Pow(meanC, 7);
        float RC = 2 * Mathf.Sqrt(powC / (powC + Mathf.Pow(25f, 7)));
        float SL = 1 + 0.015f * Mathf.Pow(meanL - 50, 2) / Mathf.Sqrt(20 + Mathf.Pow(meanL - 50, 2));
        float SC = 1 + 0.045f * meanC;
        float SH = 1 + 0.015f * meanC * T;
        // RT couples the chroma and hue terms; it is the only term that can lower the sum.
        float RT = -Mathf.Sin(Mathf.DegToRad(2 * dTheta)) * RC;

        float termL = dL / SL;
        float termC = dC / SC;
        float termH = dH / SH;
        return Mathf.Sqrt(termL * termL + termC * termC + termH * termH + RT * termC * termH);
    }

    private static float Hue(float a, float b, float c)
    {
        // Zero chroma has no angle; returning 0 pairs with the C1 * C2 checks above.
        if (c == 0) return 0;
        float h = Mathf.RadToDeg(Mathf.Atan2(b, a));
        return h < 0 ? h + 360 : h;
    }

    private static (float L, float A, float B) ToLab(Color color)
    {
        float r = Linear(color.R), g = Linear(color.G), b = Linear(color.B);
        // sRGB to XYZ with a D65 white, then each axis divided by the white point so a white skin
        // lands at L 100, a 0, b 0.
        float fx = F((r * 0.4124564f + g * 0.3575761f + b * 0.1804375f) / 0.95047f);
        float fy = F(r * 0.2126729f + g * 0.7151522f + b * 0.0721750f);
        float fz = F((r * 0.0193339f + g * 0.1191920f + b * 0.9503041f) / 1.08883f);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>
    /// Piecewise sRGB transfer: the linear segment below 0.04045 avoids the infinite slope of the
    /// power curve near black.
    /// </summary>
    private static float Linear(float c) => c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
    /// <summary>
    /// Lab companding: cube root above (6/29)^3, otherwise a straight line meeting it there, so
    /// tiny XYZ values stay finite.
    /// </summary>
    private static float F(float t) => t > 0.008856452f ? Mathf.Pow(t, 1f / 3f) : t / 0.12841856f + 0.13793103f;
}
