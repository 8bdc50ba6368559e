using Godot;
using ArrowFlow.UI;

namespace ArrowFlow.Core;

/// <summary>
/// Display metadata for the league tiers: the player-facing name and its chrome accent.
/// </summary>
public static class LeagueTierInfo
{
    /// <summary>
    /// Shown code only declares this value; nothing here reads it, so its meaning rests with
    /// callers.
    /// </summary>
    public const int BronzeUnlockLevel = 10;

    /// <summary>
    /// Tiers outside the four named ones fall back to the enum's own name rather than throwing.
    /// </summary>
    public static string DisplayName(this LeagueTier tier) => tier switch
    {
        LeagueTier.Bronze      => "Bronze",
        LeagueTier.Silver      => "Silver",
        LeagueTier.Gold        => "Gold",
        LeagueTier.Grandmaster => "Grandmaster",
        _                      => tier.ToString(),
    };

    /// <summary>Chrome accent for the tier.</summary>
    public static Color AccentColor(this LeagueTier tier) => tier switch
    {
        LeagueTier.Bronze      => RouteStyle.LeagueBronze,
        LeagueTier.Silver      => RouteStyle.LeagueSilver,
        LeagueTier.Gold        => RouteStyle.LeagueGold,
        LeagueTier.Grandmaster => RouteStyle.LeagueGrandmaster,
        _                      => RouteStyle.LeagueBronze,
    };
}
