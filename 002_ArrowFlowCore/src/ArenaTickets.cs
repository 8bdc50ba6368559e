using System;

namespace ArrowFlow.Core;

/// <summary>
/// Arena ticket shop rules. Tickets are an entry resource: they are bought
/// with coins, singly or in packs, and a few free tickets are granted daily.
/// </summary>
public static class ArenaTickets
{
    /// <summary>Free tickets granted each device-local day.</summary>
    public const int FreePerDay = 3;

    /// <summary>Coins per single ticket.</summary>
    public const int PriceCoins = 20;

    /// <summary>Most tickets a single purchase may buy.</summary>
    public const int MaxPerPurchase = 50;

    /// <summary>Purchase kind recorded for ticket packs.</summary>
    public const string PackKind = "ticket_pack";

    /// <summary>Hours a newly opened arena gives each participant to join.</summary>
    public const int JoinWindowHours = 8;

    /// <summary>Hours a participant has to play once qualified.</summary>
    public const int PlayWindowHours = 12;

    /// <summary>Coins awarded for a lost arena.</summary>
    public const int LossCoins = 1;

    /// <summary>Win reward: the softcore daily clear reward, grind-cut on a Grind arena.</summary>
    public static int WinCoins(bool grind) =>
        DailyChallenge.RewardCoinsFor(RunMode.Softcore, grind);

    /// <summary>Purchase quantities the dedicated overlay offers.</summary>
    public static readonly int[] QuantityChoices = { 1, 5, 10 };

    /// <summary>Bulk packs: (tickets, total coins).</summary>
    public static readonly (int Tickets, int Coins)[] Packs =
    {
        (5, 90),
        (12, 200),
    };

    /// <summary>Coins a pack totals at the unit price (the "regular" cost).</summary>
    public static int TotalCoins(int quantity) => quantity * PriceCoins;

    /// <summary>Percentage a pack saves versus buying the tickets one by one.</summary>
    public static int SavingPercent(int tickets, int coins) =>
        (int)Math.Round(100.0 * (1.0 - coins / (double)TotalCoins(tickets)));
}
