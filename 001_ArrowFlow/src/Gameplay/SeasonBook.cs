using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Result of a season claim: whether it succeeded, a message, the rewards granted and the
/// season as it stands after the claim.
/// </summary>
internal readonly record struct SeasonClaimResult(bool Ok, string Message, List<SeasonRewardBody> Granted, SeasonBody? Season);

// Wire shapes: the season book and its rpc papers.
// OwnedItemBody (the outfit ledger an outfit lane can grant)
// lives in NakamaWire.cs.
internal sealed class SeasonBody
{
    [JsonPropertyName("season")] public SeasonMetaBody? Season { get; set; }
    [JsonPropertyName("xp")] public int Xp { get; set; }
    [JsonPropertyName("tier")] public int Tier { get; set; }
    /// <summary>
    /// Tier, Xp and XpPerTier come from the server; the client should show Tier as sent rather than
    /// recompute it from Xp.
    /// </summary>
    [JsonPropertyName("xp_per_tier")] public int XpPerTier { get; set; }
    [JsonPropertyName("tiers")] public int Tiers { get; set; }
    [JsonPropertyName("premium")] public bool Premium { get; set; }
    [JsonPropertyName("founder")] public bool Founder { get; set; }
    [JsonPropertyName("price_tier")] public string PriceTier { get; set; } = "";
    [JsonPropertyName("track")] public List<SeasonTierBody> Track { get; set; } = new();
    [JsonPropertyName("quests")] public List<SeasonQuestBody> Quests { get; set; } = new();
    /// <summary>
    /// The season's weekly chests.
    /// </summary>
    [JsonPropertyName("chests")] public List<SeasonChestBody> Chests { get; set; } = new();
}

internal sealed class SeasonTierBody
{
    [JsonPropertyName("tier")] public int Tier { get; set; }
    [JsonPropertyName("xp")] public int Xp { get; set; }
    [JsonPropertyName("free")] public SeasonLaneBody Free { get; set; } = new();
    [JsonPropertyName("premium")] public SeasonLaneBody Premium { get; set; } = new();
}

internal sealed class SeasonLaneBody
{
    [JsonPropertyName("reward")] public SeasonRewardBody Reward { get; set; } = new();
    // locked, unlocked, or the claimed date (YYYY-MM-DD)
    [JsonPropertyName("state")] public string State { get; set; } = "";
}

/// <summary>
/// One weekly chest: the rewards of its free and premium lanes and the state of each lane.
/// </summary>
internal sealed class SeasonChestBody
{
    [JsonPropertyName("week")] public int Week { get; set; }
    [JsonPropertyName("free")] public List<SeasonRewardBody> Free { get; set; } = new();
    [JsonPropertyName("premium")] public List<SeasonRewardBody> Premium { get; set; } = new();
    /// <summary>
    /// Uses the same states as SeasonLaneBody.State: locked, unlocked or a claimed date.
    /// </summary>
    [JsonPropertyName("free_state")] public string FreeState { get; set; } = "";
    [JsonPropertyName("premium_state")] public string PremiumState { get; set; } = "";
}

internal sealed class SeasonClaimResponseBody
{
    // Normally one prize; the crate grants its contents together.
    [JsonPropertyName("granted")] public List<SeasonRewardBody>? Granted { get; set; }
    [JsonPropertyName("wallet")] public WalletBody? Wallet { get; set; }
    // Present only when an outfit (or the crate holding one) was granted.
    [JsonPropertyName("owned")] public List<OwnedItemBody>? Owned { get; set; }
    /// <summary>
    /// The whole season after the claim, so the book can be replaced from it instead of patched
    /// lane by lane.
    /// </summary>
    [JsonPropertyName("season")] public SeasonBody? Season { get; set; }
}

internal sealed class SeasonClaimBody
{
    [JsonPropertyName("tier")] public int Tier { get; set; }
    /// <summary>
    /// Names which lane of the tier to claim, matching the free and premium keys of SeasonTierBody.
    /// </summary>
    [JsonPropertyName("lane")] public string Lane { get; set; } = "";
}

internal sealed class SeasonChestClaimBody
{
    /// <summary>
    /// Chests are claimed by week alone; the lane comes from the chest's own states rather than
    /// from this request.
    /// </summary>
    [JsonPropertyName("week")] public int Week { get; set; }
}
