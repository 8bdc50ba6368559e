using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// Declarative arrow skin: a fixed stroke colour or a gradient, optionally
/// with a glow.
/// </summary>
public sealed record ArrowSkin(
    string Id,
    string Name,
    int PriceCoins,
    Color? FixedStroke,
    string Category,
    bool Exclusive = false,
    SkinGlow? Glow = null,
    bool GridOnly = false,
    Color[]? Gradient = null)
{
    /// <summary>No-op baseline — everything else is relative to this.</summary>
    public static readonly ArrowSkin Default = new(DefaultId, "Default", 0, null, ArrowSkinsCategory);

    public static IReadOnlyList<ArrowSkin> Catalog => All;

    /// <summary>
    /// Unknown ids fall back to Default, so a stale saved id still renders.
    /// </summary>
    public static ArrowSkin Resolve(string id) =>
        Array.Find(All, s => s.Id == id) ?? Default;

    /// <summary>
    /// Returns null when the id is not listed.
    /// </summary>
    public static ArrowSkin Find(string id) => Array.Find(All, s => s.Id == id);

    /// <summary>
    /// The arrow's stroke colour at parameter t (0 = tail … 1 = tip). A
    /// gradient skin interpolates its stops; otherwise the stroke is the
    /// fixed colour (white if neither is set).
    /// </summary>
    public Color ColorAt(float t)
    {
        // Zero or one stop cannot interpolate, so such a gradient is ignored in favour of the
        // fixed colour.
        if (Gradient is not { Length: > 1 })
            return FixedStroke ?? Colors.White;

        // With three stops, t = 0.75 scales to 1.5, which is halfway between stop 1 and stop 2.
        float scaled = Mathf.Clamp(t, 0f, 1f) * (Gradient.Length - 1);
        // At t = 1 the scaled value equals Length - 1, so i is capped to keep i + 1 in range and
        // the fraction becomes 1, giving the last stop exactly.
        int i = Math.Min((int)scaled, Gradient.Length - 2);
        return Gradient[i].Lerp(Gradient[i + 1], scaled - i);
    }

    /// <summary>The default skin id.</summary>
    public const string DefaultId = "default";

    /// <summary>
    /// Ids of the premium skins.
    /// </summary>
    public static readonly string[] PremiumSkinIds = { "gold", "rose", "ocean", "moss" };

    private const string ArrowSkinsCategory = "Arrow Skins";

    public const string NeonPinkId = "neon-pink";

    public const string AuroraId = "aurora";

    /// <summary>
    /// Must stay below Default, because static fields initialise in textual order.
    /// </summary>
    private static readonly ArrowSkin[] All =
    {
        Default,
        new("ember", "Ember", 40, new Color("#D94F3D"), ArrowSkinsCategory),
        new("teal", "Teal", 40, new Color("#2E9C8F"), ArrowSkinsCategory),
        new("violet", "Violet", 40, new Color("#7C5CC4"), ArrowSkinsCategory),
        new("gold", "Gold", 400, new Color("#E0B84C"), ArrowSkinsCategory),
        new("rose", "Rose", 400, new Color("#D66A8B"), ArrowSkinsCategory),
        new("ocean", "Ocean", 400, new Color("#3E7CB1"), ArrowSkinsCategory),
        new("moss", "Moss", 400, new Color("#7C9A54"), ArrowSkinsCategory),
        // Exclusive skin with a neon glow.
        new(NeonPinkId, "Neon Pink", 0, new Color("#FF2E88"),
            ArrowSkinsCategory, Exclusive: true, Glow: SkinGlow.Neon),
        // Grid-only gradient skin.
        new(AuroraId, "Aurora", 1200, new Color("#3E7CD6"), ArrowSkinsCategory,
            GridOnly: true,
            Gradient: new[] { new Color("#2BB3A3"), new Color("#3E7CD6"), new Color("#8A5CD6") }),
    };
}

/// <summary>
/// Declarative aura for a skin — purely additional drawing around the shaft,
/// additive blend, nothing replaced.
/// </summary>
public sealed record SkinGlow(
    float[] HaloWidths,
    float[] HaloAlphas,
    float CoreWidth,
    float CoreLighten,
    float BreathDepth,
    float BreathPeriodSec)
{
    /// <summary>
    /// The halo widths and alphas pair by index, so both arrays must keep the same length.
    /// </summary>
    public static readonly SkinGlow Neon = new(
        HaloWidths: new[] { 4.6f, 3.2f, 2.1f },
        HaloAlphas: new[] { 0.05f, 0.09f, 0.15f },
        CoreWidth: 0.4f, CoreLighten: 0.35f,
        BreathDepth: 0.1f, BreathPeriodSec: 3.5f);

    /// <summary>Stepped, not smooth: the breath is quantised to discrete
    /// levels.</summary>
    private const int BreathSteps = 5;

    /// <summary>
    /// The skin's breath at <paramref name="timeSec"/>: the halo swells by up
    /// to BreathDepth around its resting 1.0 on a BreathPeriodSec cycle, held
    /// steady at 1.0 when reducedMotion is on.
    /// </summary>
    public float Breath(double timeSec, bool reducedMotion = false)
    {
        if (reducedMotion)
            return 1f;

        // One full sine cycle takes BreathPeriodSec, so the period must be non-zero.
        float s = MathF.Sin((float)(timeSec / BreathPeriodSec * Math.PI * 2.0));
        // Rounding to fifths gives 11 levels. For example, s = 0.3 rounds to 2/5, which gives 1.04
        // with the 0.1 depth, and the peak is 1.1.
        return 1f + BreathDepth * MathF.Round(s * BreathSteps) / BreathSteps;
    }
}
