using System;
using System.Globalization;
using System.Linq;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>What an Arena duel is, and how the tickets pay for it.</summary>
internal sealed partial class ArenaRulesSheet : InfoModal
{
    /// <summary>Exact strings shown on the sheet.</summary>
    internal const string SheetTitle = "Arena Rules";

    internal const string Lead = "Race another player on the same boards. The faster clear wins.";

    internal const string GotItLabel = "Got it";

    /// <summary>One per rule, title and detail every time. <paramref name="winCoins"/>
    /// is the payout for a win.</summary>
    internal static (string Title, string Detail)[] Rules(int winCoins) =>
    [
        ("Every duel costs 1 ticket.",
            $"You get 3 free every day. Buy more for 20 coins "
            + $"each, or in packs of {Packs}. If nobody joins your duel in time, your ticket comes back. "
            + "Cancel a search and nothing is spent."),
        ("Best of 3, 5 or 7.",
            "Win the most rounds to win the duel. Both players get the same boards."),
        ("Find a match or play a friend.",
            "Find a match pairs you with another player. With a friend, share your 4-digit code or QR, "
            + "or type theirs."),
        ("Mind the clock.",
            $"An open duel waits {Hours(8)} for someone to join. Once they do, "
            + $"you both have {Hours(12)} to play every round. When time runs out, "
            + "a round only one of you played goes to that player."),
        ("Coins, not League points.",
            $"A win pays {Number(winCoins)} coins, a draw {Number(Math.Max(1, winCoins / 2))}, a loss "
            + $"{Number(1)}. Arena duels never add or take League points."),
    ];

    internal static readonly string[] Tips =
    [
        "Tip: Restarting a round does not restart its clock.",
        "Tip: Leaving a round gives it to your opponent.",
        "Tip: Once your opponent has a time, you have that time plus 30 seconds.",
        "Tip: Bought tickets never expire.",
        "Tip: Free tickets refill at midnight Eastern.",
        "Tip: With a friend, pick a higher Arrows number for boards with more arrows.",
        "Tip: The badge on My Duels counts the duels waiting on you.",
    ];

    /// <summary>One per open, drawn without immediate repeat.</summary>
    private static int _lastTip = -1;

    internal static int NextTip()
    {
        // Exclude what was shown last.
        int i = Random.Shared.Next(_lastTip < 0 ? Tips.Length : Tips.Length - 1);
        if (_lastTip >= 0 && i >= _lastTip) i++;
        // Stores and returns the pick in one step, so the next call excludes it.
        return _lastTip = i;
    }

    /// <summary>The packs as one phrase, each as its count for its coins, joined by
    /// "or". Derived from one list, so a third pack updates this line too.</summary>
    private static string Packs => string.Join(" or ",
        ArenaTickets.Packs.Select(p => Number(p.Tickets) + " for " + Number(p.Coins)));

    /// <summary>
    /// Formatted with the invariant culture, so digits in the rules read the same under every
    /// locale.
    /// </summary>
    private static string Hours(int hours) => hours == 1 ? "1 hour" : Number(hours) + " hours";

    private static string Number(int n) => n.ToString(CultureInfo.InvariantCulture);

    internal int WinCoins { get; }

    internal string Tip { get; }

    public ArenaRulesSheet(int winCoins)
    {
        WinCoins = winCoins;
        // Each new sheet takes the next tip, so two sheets opened in a row never show the same
        // one.
        Tip = Tips[NextTip()];
        NodeName = nameof(ArenaRulesSheet);
        Title = SheetTitle;
    }

    /// <summary>Godot builds a node from its type name through this constructor,
    /// never the one above.</summary>
    public ArenaRulesSheet() : this(ArenaTickets.WinCoins(grind: false)) { }

    protected override string ActionLabel => GotItLabel;

    protected override Control MakeBody(float width) => new ArenaRulesView(this, width);

    internal ArenaRulesView RulesView => (ArenaRulesView)FindChild("Body", recursive: true, owned: false);
}
