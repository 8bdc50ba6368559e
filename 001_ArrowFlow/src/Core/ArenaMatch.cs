using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Core;

/// <summary>
/// The arena duel this device is playing, seen from the local player's side. The server owns
/// the duel and its judgement; the match keeps the last state it sent (see
/// <see cref="ApplyServerState"/>) plus what only this device knows: the round being played,
/// rounds submitted but not yet confirmed, and the Ready nudges sent and seen.
/// </summary>
public sealed class ArenaMatch
{
    /// <summary>The match being played, or null when no duel is in hand.</summary>
    public static ArenaMatch? Active { get; private set; }

    /// <summary>
    /// The host's least-arrows floors and the lowest level each one may draw from: every board
    /// from that level up to 999 has at least that many arrows, and the level below has fewer.
    /// The first floor is the one Auto stands for.
    /// </summary>
    public static readonly (int Floor, int FromLevel)[] MinArrowsLowestLevel =
    {
        (8, 7),
        (10, 9),
        (12, 16),
        (15, 20),
        (20, 41),
        (25, 192),
        (30, 592),
    };

    /// <summary>The lobby's least-arrows pills: Auto (0), then every floor in the table.</summary>
    public static readonly int[] MinArrowsChoices =
        [0, .. MinArrowsLowestLevel.Select(pair => pair.Floor)];

    // The first player's time cap: 75 s plus 5 s a level, never above 240 s.
    private const long CapBaseMs = 75_000;
    private const long CapPerLevelMs = 5_000;
    private const long CapMaxMs = 240_000;

    // A lost round decided by this little or less reads as a close loss.
    private const long CloseLossMs = 1_000;

    public string DuelId { get; }
    public string Code { get; private set; }
    public int BestOf { get; private set; }
    public bool IsCreator { get; }

    public ArenaDuelStatus Status { get; private set; } = ArenaDuelStatus.Active;
    public int MinArrows { get; private set; }
    public IReadOnlyList<int> RoundLevelIds => _roundLevelIds;
    public IReadOnlyList<ArenaRoundInfo> Rounds => _rounds;
    public int YourWins { get; private set; }
    public int OpponentWins { get; private set; }

    public string? YouName { get; private set; }
    public string? YouCountry { get; private set; }
    public string? OpponentName { get; private set; }
    public string? OpponentCountry { get; private set; }
    public string? OpponentAvatarUrl { get; private set; }
    public string? OpponentFriendId { get; private set; }

    /// <summary>The opponent's friend id is only sent for a friend.</summary>
    public bool OpponentIsFriend => !string.IsNullOrEmpty(OpponentFriendId);

    /// <summary>The opponent's rounds come from a recorded run rather than a live player.</summary>
    public bool OpponentRecorded { get; private set; }

    public int? OpponentPlayingRound { get; private set; }
    public int? OpponentReadyRound { get; private set; }

    /// <summary>The round this device is playing or has just played.</summary>
    public int RoundIndexInProgress { get; private set; }

    private List<int> _roundLevelIds = new();
    private List<ArenaRoundInfo> _rounds = new();
    private string? _winner;
    private bool? _opponentHere;
    private string? _opponentRematchCode;
    private readonly HashSet<int> _submittedLocally = new();
    private readonly HashSet<int> _readySent = new();
    private readonly HashSet<int> _readySeen = new();

    private ArenaMatch(string duelId, string code, int bestOf, bool isCreator, string? opponentName,
        bool? opponentHere)
    {
        DuelId = duelId;
        Code = code;
        BestOf = bestOf;
        IsCreator = isCreator;
        OpponentName = opponentName;
        _opponentHere = opponentHere;
    }

    /// <summary>
    /// Starts a match and makes it the active one, replacing any other. The opponent's presence
    /// holds until the server's first state says otherwise.
    /// </summary>
    public static ArenaMatch Begin(string duelId, string code, int best, bool isCreator = false,
        string? opponentName = null, bool? opponentHere = null)
    {
        Active = new ArenaMatch(duelId, code, best, isCreator, opponentName, opponentHere);
        return Active;
    }

    /// <summary>Drops the active match; the server duel itself is left as it is.</summary>
    public static void Cancel() => Active = null;

    public static long FirstPlayerCapMs(int levelId)
        => Math.Min(CapMaxMs, CapBaseMs + CapPerLevelMs * levelId);

    /// <summary>Rounds past the best-of count are the sudden-death rounds that ties add.</summary>
    public static bool IsSuddenDeathRound(int roundIndex, int bestOf) => roundIndex >= bestOf;

    /// <summary>The joiner's note about the host's floor; none at or below the Auto floor.</summary>
    public static string? MinArrowsNote(int minArrows)
        => minArrows > MinArrowsLowestLevel[0].Floor ? $"At least {minArrows} arrows" : null;

    /// <summary>
    /// Takes the server's word for the duel. Live fields (status, score, winner, rounds, the
    /// opponent's presence) follow each body; names, flags, the level list and the arrow floor
    /// are kept when a body leaves them out.
    /// </summary>
    public void ApplyServerState(ArenaDuelBody body)
    {
        Status = ArenaDuelStatusParser.Parse(body.Status);
        if (body.BestOf > 0) BestOf = body.BestOf;
        if (body.MinArrows > 0) MinArrows = body.MinArrows;
        if (body.RoundLevelIds != null) _roundLevelIds = new List<int>(body.RoundLevelIds);
        if (body.Rounds != null)
        {
            _rounds = body.Rounds.Select(ToRoundInfo).ToList();
            OpponentRecorded = body.Rounds.Any(r => r.OpponentRun != null);
        }
        YourWins = IsCreator ? body.CreatorWins : body.OpponentWins;
        OpponentWins = IsCreator ? body.OpponentWins : body.CreatorWins;
        _winner = body.Winner;
        YouName = body.YouName ?? YouName;
        YouCountry = body.YouCountry ?? YouCountry;
        OpponentName = string.IsNullOrWhiteSpace(body.OpponentName) ? OpponentName : body.OpponentName;
        OpponentCountry = body.OpponentCountry ?? OpponentCountry;
        OpponentAvatarUrl = body.OpponentAvatarUrl ?? OpponentAvatarUrl;
        OpponentFriendId = body.OpponentFriendId ?? OpponentFriendId;
        _opponentHere = body.OpponentHere;
        OpponentPlayingRound = body.OpponentPlayingRound;
        OpponentReadyRound = body.OpponentReadyRound;
        _opponentRematchCode = body.OpponentRematchCode;
    }

    private static ArenaRoundInfo ToRoundInfo(ArenaRoundBody round) => new(
        round.LevelId,
        round.YouSubmitted,
        round.OpponentSubmitted,
        round.YourElapsedMs,
        round.OpponentElapsedMs,
        ArenaWinnerParser.ParseRoundWinner(round.Winner ?? ""),
        round.YouForfeit,
        round.OpponentForfeit,
        round.LimitMs,
        round.UsedMs,
        ArenaWinnerParser.IsTie(round.Winner ?? ""));

    public void SetCode(string code) => Code = code;

    public void SetRoundInProgress(int roundIndex) => RoundIndexInProgress = roundIndex;

    /// <summary>This device sent the round's result; the server has not said so yet.</summary>
    public void MarkRoundSubmittedLocally(int roundIndex) => _submittedLocally.Add(roundIndex);

    public ArenaRoundInfo? RoundAt(int roundIndex)
        => roundIndex >= 0 && roundIndex < _rounds.Count ? _rounds[roundIndex] : null;

    /// <summary>
    /// The first round still open to this player in a running duel: not submitted (here or on
    /// the server) and not already decided, e.g. by the other side's forfeit win. Null when none
    /// is left or the duel is not running.
    /// </summary>
    public int? NextUnplayedRoundIndex
    {
        get
        {
            if (Status != ArenaDuelStatus.Active) return null;
            for (int i = 0; i < _roundLevelIds.Count; i++)
            {
                if (_submittedLocally.Contains(i)) continue;
                var round = RoundAt(i);
                if (round == null || (!round.YouSubmitted && !round.IsDecided)) return i;
            }
            return null;
        }
    }

    /// <summary>The server's limit for the round when it sent one, else the first player's cap.</summary>
    public double RoundLimitSeconds(int roundIndex)
    {
        if (RoundAt(roundIndex)?.LimitMs is { } limitMs) return limitMs / 1000.0;
        return roundIndex >= 0 && roundIndex < _roundLevelIds.Count
            ? FirstPlayerCapMs(_roundLevelIds[roundIndex]) / 1000.0
            : 0;
    }

    /// <summary>A tie in a regular round adds a sudden-death round; a sudden-death tie adds none.</summary>
    public bool TieAddedRound(int roundIndex)
        => !IsSuddenDeathRound(roundIndex, BestOf) && RoundAt(roundIndex) is { Tie: true };

    /// <summary>Duel winner relative to this player; null while unsettled or drawn.</summary>
    public bool? YouWonDuel => ArenaWinnerParser.ParseDuelWinner(_winner ?? "", IsCreator);

    public bool IsDraw => ArenaWinnerParser.IsDraw(_winner ?? "");

    /// <summary>The duel has a result: a winner or a draw.</summary>
    public bool IsDecided => YouWonDuel.HasValue || IsDraw;

    /// <summary>
    /// Coins the result pays, like the server: a win the daily reward, a draw half of it (at
    /// least one), a loss one coin. Null while the duel is undecided.
    /// </summary>
    public int? PayoutCoins(bool grind)
    {
        if (IsDraw) return Math.Max(1, ArenaTickets.WinCoins(grind) / 2);
        return YouWonDuel switch
        {
            true => ArenaTickets.WinCoins(grind),
            false => ArenaTickets.LossCoins,
            null => null,
        };
    }

    /// <summary>Decided rounds.</summary>
    public int RoundsPlayed => _rounds.Count(r => r.IsDecided);

    /// <summary>This player's times over all rounds, in milliseconds.</summary>
    public long YourTotalMs => _rounds.Sum(r => r.YourElapsedMs ?? 0L);

    /// <summary>
    /// The fastest own time among decided rounds, with the margin over the opponent when this
    /// player was the faster one.
    /// </summary>
    public (long, long?)? BestRound()
    {
        ArenaRoundInfo? best = null;
        foreach (var round in _rounds)
        {
            if (!round.IsDecided || round.YourElapsedMs is not { } yours) continue;
            if (best == null || yours < best.YourElapsedMs) best = round;
        }
        if (best == null) return null;
        long mine = best.YourElapsedMs!.Value;
        long? margin = best.OpponentElapsedMs is { } theirs && theirs > mine ? theirs - mine : null;
        return (mine, margin);
    }

    /// <summary>
    /// In a lost duel, the round lost by the smallest margin when that margin is a second or
    /// less: its index and the margin in milliseconds.
    /// </summary>
    public (int, long)? CloseLoss()
    {
        if (YouWonDuel != false) return null;
        (int, long)? closest = null;
        for (int i = 0; i < _rounds.Count; i++)
        {
            var round = _rounds[i];
            if (round.YouWon != false || round.YourElapsedMs is not { } yours
                || round.OpponentElapsedMs is not { } theirs) continue;
            long margin = yours - theirs;
            if (margin > 0 && margin <= CloseLossMs && (closest == null || margin < closest.Value.Item2))
                closest = (i, margin);
        }
        return closest;
    }

    /// <summary>The opponent's line while the duel runs, from the server's presence fields.</summary>
    public ArenaOpponentLine RoundLine
    {
        get
        {
            if (_opponentHere == false) return ArenaOpponentLine.Left;
            if (_opponentHere == null) return ArenaOpponentLine.None;
            if (OpponentPlayingRound != null) return ArenaOpponentLine.Playing;
            int yours = 0, theirs = 0;
            for (int i = 0; i < _rounds.Count; i++)
            {
                var round = _rounds[i];
                if (round.YouSubmitted || round.YouForfeit || _submittedLocally.Contains(i)) yours++;
                if (round.OpponentSubmitted || round.OpponentForfeit) theirs++;
            }
            return yours > theirs ? ArenaOpponentLine.YouAhead : ArenaOpponentLine.WaitingOnYou;
        }
    }

    /// <summary>The opponent's line once the duel has ended.</summary>
    public ArenaEndLine EndLine => _opponentHere switch
    {
        false => ArenaEndLine.Left,
        true when !string.IsNullOrEmpty(_opponentRematchCode) => ArenaEndLine.WantsRematch,
        true => ArenaEndLine.Here,
        null => ArenaEndLine.None,
    };

    /// <summary>Marks this player's Ready for the round as sent; false when it already was.</summary>
    public bool TryMarkReadySent(int roundIndex) => _readySent.Add(roundIndex);

    /// <summary>Undoes the mark for a Ready that did not go out, so it can be sent again.</summary>
    public void ClearReadySent(int roundIndex) => _readySent.Remove(roundIndex);

    public bool ReadySent(int roundIndex) => _readySent.Contains(roundIndex);

    /// <summary>Marks the opponent's Ready for the round as shown; false when it already was.</summary>
    public bool TryMarkReadySeen(int roundIndex) => _readySeen.Add(roundIndex);
}
