namespace ArrowFlow.Core;

/// <summary>The wake-trail archetypes; each maps to its own WakeRenderer subclass.</summary>
public enum WakeKind
{
    /// <summary>A clean, steady glowing line: the Arrow/Whisper style.</summary>
    Line = 0,

    /// <summary>Lantern Tiles: lantern plates laid down at a coarser cadence, the trail held still.</summary>
    Tiles = 1,

    /// <summary>Breadcrumbs: little crumb pieces shed at a steady cadence.</summary>
    Crumbs = 2,

    /// <summary>Prism Thread: a line whose hue slides around the colour wheel, stamped per cell and over time.</summary>
    Prism = 3,
}

/// <summary>A trail wake look: how long and how big it glows behind the leader.</summary>
public sealed record WakeStyle(float Cells, float MaxAlpha, float CoreWidth, float GlowWidth, float GlowAlpha, float FadeSec)
{
    /// <summary>Which renderer/behaviour this style drives.</summary>
    public WakeKind Kind { get; init; }

    /// <summary>Standard arrow silhouette: a clean, steady glowing line.</summary>
    public static readonly WakeStyle Glow = new(2.6f, 0.78f, 1f, 2.8f, 0.32f, 0.22f);

    /// <summary>Soft, faint line.</summary>
    public static readonly WakeStyle Whisper = new(1.7f, 0.31f, 0.38f, 1f, 0f, 0.16f);

    /// <summary>Lantern plates dropped at a coarser rhythm, the picture held still.</summary>
    public static readonly WakeStyle Lantern = new(2.2f, 0.22f, 0.84f, 0.62f, 0f, 0.40f) { Kind = WakeKind.Tiles };

    /// <summary>Tiny crumbs left behind you.</summary>
    public static readonly WakeStyle Crumbs = new(2.6f, 0.80f, 0.9f, 0.50f, 0f, 0.35f) { Kind = WakeKind.Crumbs };

    /// <summary>Crumb step width, in cells.</summary>
    public const float CrumbStepCells = 0.5f;

    /// <summary>A saturated line that slides around the colour wheel along its own length and over time.</summary>
    public static readonly WakeStyle Prism = new(2.4f, 0.90f, 0.7f, 1f, 0f, 0.25f) { Kind = WakeKind.Prism };

    /// <summary>How far the hue drifts per cell, in turns of the full wheel.</summary>
    public const float PrismHuePerCell = 0.15277778f;

    /// <summary>How fast the whole pattern creeps along with elapsed time, in turns per second.</summary>
    public const float PrismHuePerSec = 0.097222224f;
}

/// <summary>An arrow's trail wake look. The renderers decide how it's drawn; the ids are the save + wire form.</summary>
public sealed record ArrowEffect(string Id, string Name, int PriceCoins)
{
    /// <summary>Bare: no trail is the default every arrow ships with.</summary>
    public static readonly ArrowEffect Default = new(DefaultId, "None", 0);

    /// <summary>The stored/wire id of the bare trail.</summary>
    public const string DefaultId = "none";

    /// <summary>
    /// These ids are stored in saves and sent over the wire, so renaming one orphans every player
    /// who owns that effect.
    /// </summary>
    public const string TrailId = "arrow-trail";
    public const string WhisperId = "whisper-trail";
    public const string DropletId = "droplet-splash";
    public const string ChampagneId = "champagne-sparkle";
    public const string EmberId = "ember";
    public const string SolarCrownId = "solar-crown";

    /// <summary>Whisper Trail's unlock level: a progression gift.</summary>
    public const int WhisperUnlockLevel = 15;

    /// <summary>How this one draws its wake, if it has one.</summary>
    public WakeStyle? Wake { get; init; }

    /// <summary>How it draws its exit trail.</summary>
    public ExitTrailStyle Trail { get; init; }

    /// <summary>Minimum level cleared before it shows as acquired, 0 for none.</summary>
    public int UnlockLevel { get; init; }

    /// <summary>Acquired through a progression gift, not bought in the shop.</summary>
    public bool IsGift => PriceCoins == 0 && UnlockLevel > 0;

    /// <summary>Renders on grid wakes only.</summary>
    public bool GridOnly { get; init; }

    /// <summary>
    /// Shop category these effects are listed under.
    /// </summary>
    private const string EffectsCategory = "Effects";

    /// <summary>True once the given highest cleared level reaches the unlock level.</summary>
    public bool IsUnlockedAt(int highestClearedLevel) => highestClearedLevel >= UnlockLevel;

    /// <summary>
    /// Exposed read-only so callers cannot alter the shared array that Resolve and Find search.
    /// </summary>
    public static IReadOnlyList<ArrowEffect> Catalog => All;
    public static string Category => EffectsCategory;

    /// <summary>Every shipped effect, in catalog order.</summary>
    private static readonly ArrowEffect[] All =
    [
        Default,
        new(TrailId, "Arrow Trail", 400) { Wake = WakeStyle.Glow },
        new(WhisperId, "Whisper Trail", 0) { Wake = WakeStyle.Whisper, UnlockLevel = WhisperUnlockLevel },
        new("lantern-tiles", "Lantern Tiles", 400) { Wake = WakeStyle.Lantern },
        new("breadcrumbs", "Breadcrumbs", 400) { Wake = WakeStyle.Crumbs },
        new("prism-thread", "Prism Thread", 400) { Wake = WakeStyle.Prism },
        new(DropletId, "Droplet Splash", 500) { Trail = ExitTrailStyle.Droplet },
        new(ChampagneId, "Champagne Sparkle", 500) { Trail = ExitTrailStyle.Champagne },
        new(EmberId, "Ember", 500) { Trail = ExitTrailStyle.Ember },
        new("fireworks", "Fireworks", 500) { Trail = ExitTrailStyle.Fireworks },
        new("coin-shower", "Coin Shower", 500) { Trail = ExitTrailStyle.Coins },
        new("cash-trail", "Cash Trail", 750) { Trail = ExitTrailStyle.Cash },
        new("blue-comet", "Blue Comet", 500) { Trail = ExitTrailStyle.Comet },
        new("pixel-dust", "Pixel Dust", 500) { Trail = ExitTrailStyle.Pixel },
        new("confetti-pop", "Confetti Pop", 500) { Trail = ExitTrailStyle.Confetti },
        new("bubbles", "Bubbles", 500) { Trail = ExitTrailStyle.Bubbles },
        new("rose-petals", "Rose Petals", 500) { Trail = ExitTrailStyle.Petals },
        new("frost", "Frost", 500) { Trail = ExitTrailStyle.Frost },
        new(SolarCrownId, "Solar Crown", 1200) { Trail = ExitTrailStyle.Crown, GridOnly = true },
    ];

    /// <summary>Looks an id up, Default for unknown/null: single compare point.</summary>
    public static ArrowEffect Resolve(string id)
    {
        // The first match in catalog order wins, so ids must stay unique; an unknown id, null or
        // "none" all resolve to the bare Default with no wake.
        return Array.Find(All, e => e.Id == id) ?? Default;
    }

    /// <summary>Looks an id up, null if unknown (quest rewards can name cosmetics we no longer ship).</summary>
    public static ArrowEffect? Find(string id)
    {
        // Unlike Resolve, this keeps an unknown id distinguishable from an owned bare trail, so a
        // reward naming a dropped cosmetic can be skipped.
        return Array.Find(All, e => e.Id == id);
    }
}
