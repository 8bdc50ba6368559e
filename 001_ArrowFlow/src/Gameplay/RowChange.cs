using System;

namespace ArrowFlow.Gameplay;

/// <summary>One row's change between two leaderboard polls.</summary>
public readonly record struct RowChange(
    int OldIndex,
    int NewIndex,
    LiveLeagueEntry Old,
    LiveLeagueEntry New)
{
    /// <summary>True when the row wasn't on the previous page.</summary>
    public bool IsNew => OldIndex < 0;

    /// <summary>Score gained since the previous poll; zero for new rows or
    /// when the score dropped.</summary>
    public long ScoreGain => IsNew ? 0 : Math.Max(0, New.Score - Old.Score);

    /// <summary>True when the live score in this row ticked.</summary>
    public bool ScoreChanged => !IsNew && New.Score != Old.Score;

    /// <summary>True when the avatar swapped (or its frame changed).</summary>
    public bool AvatarChanged => !IsNew
        && (New.AvatarId != Old.AvatarId || New.FrameId != Old.FrameId);

    /// <summary>True when online presence flipped.</summary>
    public bool OnlineChanged => !IsNew && New.Online != Old.Online;

    /// <summary>True when the row's rank or its position on the page
    /// changed.</summary>
    public bool Moved => !IsNew && (New.Rank != Old.Rank || NewIndex != OldIndex);
}
