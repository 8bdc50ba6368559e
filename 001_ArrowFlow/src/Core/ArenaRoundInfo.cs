namespace ArrowFlow.Core;

/// <summary>
/// One duel round from the local player's side; elapsed times and YouWon stay null until known, and
/// Tie is set instead of YouWon on a tie.
/// </summary>
public sealed record ArenaRoundInfo(
    int LevelId,
    bool YouSubmitted,
    bool OpponentSubmitted,
    long? YourElapsedMs,
    long? OpponentElapsedMs,
    bool? YouWon,
    bool YouForfeit = false,
    bool OpponentForfeit = false,
    long? LimitMs = null,
    long? UsedMs = null,
    bool Tie = false)
{
    /// <summary>The round is settled: someone won it, or it was a tie.</summary>
    public bool IsDecided => YouWon.HasValue || Tie;
}

/// <summary>
/// Turns server winner strings into the local player's view; any string not listed here yields
/// null, meaning not decided.
/// </summary>
internal static class ArenaWinnerParser
{
    /// <summary>True when a decided round was a tie (no winner).</summary>
    public static bool IsTie(string roundWinner) => roundWinner == "tie";

    /// <summary>
    /// A drawn duel has no winner, so ParseDuelWinner returns null for it and this check tells a
    /// draw apart from an unsettled duel.
    /// </summary>
    public static bool IsDraw(string duelWinner) => duelWinner == "draw";

    /// <summary>Round winner relative to the local user, if decided.</summary>
    public static bool? ParseRoundWinner(string winner)
    {
        return winner switch
        {
            "you" => true,
            "opponent" => false,
            _ => null
        };
    }

    /// <summary>Duel winner relative to the local user, if settled.</summary>
    public static bool? ParseDuelWinner(string winner, bool isCreator)
    {
        // The server names the duel winner by role, so the result flips on whether the local
        // player created the duel.
        return winner switch
        {
            "creator" => isCreator,
            "opponent" => !isCreator,
            _ => null
        };
    }
}
