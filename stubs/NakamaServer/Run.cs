// Part of the plain stand-in for the game's server.
using ArrowFlow.Core;

namespace NakamaServer;

/// <summary>
/// A level run between start_level and its submit or leave: which board, the mode, when it
/// started, and for Hardcore the hearts it holds (other handlers may add hearts bought during
/// the run).
/// </summary>
internal sealed class Run
{
    public Run(string token, int levelId, RunMode mode, DateTime? dailyDay, bool offline, DateTime startedUtc)
    {
        Token = token;
        LevelId = levelId;
        Mode = mode;
        DailyDay = dailyDay;
        Offline = offline;
        StartedUtc = startedUtc;
    }

    public string Token { get; }
    public int LevelId { get; }
    public RunMode Mode { get; }
    /// <summary>The game day of a Daily Challenge run; null for a level run.</summary>
    public DateTime? DailyDay { get; }
    /// <summary>Asked for after the run was played offline.</summary>
    public bool Offline { get; }
    public DateTime StartedUtc { get; }
    public int Hearts { get; set; }
    /// <summary>Duel round context as start_level sent it; null outside a duel.</summary>
    public (string DuelId, int RoundIndex)? DuelRound { get; set; }

    public bool Daily => DailyDay is not null;
}
