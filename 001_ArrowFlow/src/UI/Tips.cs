using System.Collections.Generic;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>
/// Every tip the game can show, listed group by group in <see cref="Groups"/> order. Some are
/// raised by the game the moment they matter (<see cref="Contextual"/>) and wait in
/// <see cref="TipsQueue"/> for Home; the Tips list offers all of them.
/// </summary>
public static class Tips
{
    /// <summary>The Tips list's groups, in list order.</summary>
    public static readonly string[] Groups = { "Playing", "League", "Arena" };

    /// <summary>Tips the game raises when they come up, rather than library reading.</summary>
    public static readonly string[] Contextual = { "hint-price", "eagle-eye", "gold-arrows", "bronze-league" };

    public static readonly IReadOnlyList<Tip> All = new Tip[]
    {
        new("hint-price", "Hints", ["A hint costs a heart, or uses a shield when you hold one."],
            "guidance-bulb", "Playing"),
        new("eagle-eye", "Eagle eye", InfoModal.EagleEyeRules, "sparkles", "Playing"),
        new("exit-trails", "Trails",
            [$"Clear level {ArrowEffect.WhisperUnlockLevel} for a free Whisper Trail. More trails wait in the Shop."],
            "sparkles", "Playing"),
        new("hardcore-points", "Hardcore", [InfoModal.HardcoreLossRule], "heart-broken", "League"),
        new("gold-arrows", "Gold arrows",
            ["Gold arrows climb the ladder. Clear them in Hardcore.",
             "Clearing a gold arrow on a Hardcore board earns 10 league points. Each board's gold arrows pay once."],
            "trophy", "League"),
        new("bronze-league", "Bronze League", [InfoModal.LeagueRules[0]], "trophy", "League"),
        new("arena-tickets", "Arena tickets",
            [$"You get {ArenaTickets.FreePerDay} free tickets a day, refilled at midnight Eastern. Bought tickets never expire."],
            "ticket", "Arena"),
    };

    /// <summary>The tip with this id, or null.</summary>
    public static Tip? Find(string id)
    {
        foreach (var tip in All)
            if (tip.Id == id) return tip;
        return null;
    }
}
