/*
 * Builds the "How leagues work" sheet for one tier. The constructor computes the tier's league
 * lines from LeaguePrizes and takes the first PointsRuleCount of InfoModal.LeagueRules. It keeps
 * those lines and the chest strings, then hands them to a LeagueInfoBody when InfoModal asks
 * MakeBody for content at a width.
 */
namespace ArrowFlow.UI;

using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using Godot;

/// <summary>
/// "How leagues work" info sheet: the league lines for the player's tier,
/// the points rules and the tier's chest reward.
/// </summary>
internal partial class LeagueInfoSheet : InfoModal
{
    internal const string NodeName = "LeagueInfoSheet";
    internal const string HowTitle = "How leagues work";
    internal const string PointsTitle = "Earning points";

    /// <summary>
    /// Take yields fewer lines when LeagueRules has fewer than four.
    /// </summary>
    internal const int PointsRuleCount = 4;

    private readonly LeagueTier _tier;
    private readonly (string Title, string Detail, string Tag) _chest;

    public LeagueInfoSheet(
        LeagueTier tier,
        (string Title, string Detail, string Tag) chest)
    {
        _tier = tier;
        _chest = chest;
        HowLines = LeaguePrizes.HowItWorksLines(tier);
        PointsLines = InfoModal.LeagueRules.Take(PointsRuleCount).ToArray();
        // Fixed node name, so the sheet can be found by NodeName.
        Name = NodeName;
    }

    /// <summary>
    /// Falls back to Bronze with empty chest title, detail and tag.
    /// </summary>
    public LeagueInfoSheet() : this(LeagueTier.Bronze, ("", "", ""))
    {
    }

    protected override Control MakeBody(float width)
    {
        return new LeagueInfoBody(_tier, _chest, HowLines, PointsLines, width);
    }

    internal string ChestTitle => _chest.Title;

    internal string ChestDetail => _chest.Detail;

    internal string ChestTag => _chest.Tag;

    internal IReadOnlyList<string> HowLines { get; }

    internal IReadOnlyList<string> PointsLines { get; }
}
