using System;
using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>The player's lifetime duel record, as arena_record_get sends it.</summary>
public sealed class ArenaRecordStats
{
    [JsonPropertyName("wins")] public int Wins { get; set; }
    [JsonPropertyName("losses")] public int Losses { get; set; }
    [JsonPropertyName("draws")] public int Draws { get; set; }
    [JsonPropertyName("current_win_streak")] public int CurrentWinStreak { get; set; }
    [JsonPropertyName("best_win_streak")] public int BestWinStreak { get; set; }
    [JsonPropertyName("duels_played")] public int DuelsPlayed { get; set; }

    /// <summary>Wins over duels played, rounded to a whole percent; 0 before the first duel.</summary>
    public int WinRatePercent => DuelsPlayed > 0 ? (int)Math.Round(100.0 * Wins / DuelsPlayed) : 0;
}
