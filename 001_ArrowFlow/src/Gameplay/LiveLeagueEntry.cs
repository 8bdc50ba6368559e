namespace ArrowFlow.Gameplay;

/// <summary>
/// One row of this week's live league standings, as get_league sends it: rank, name, score,
/// whether it is the player's own row, the row's coin prize, the avatar and frame the row
/// wears, and whether the player is online. A value: rows are compared field by field when
/// two polls are diffed, and copied with one field changed.
/// </summary>
public record struct LiveLeagueEntry
{
    public long Rank { get; set; }
    public string Name { get; set; }
    public long Score { get; set; }
    public bool IsPlayer { get; set; }
    public long Prize { get; set; }
    public int AvatarId { get; set; }
    public int FrameId { get; set; }
    public bool Online { get; set; }

    public LiveLeagueEntry(long rank, string name, long score, bool isSelf = false, long prize = 0,
        int avatarId = 0, int frameId = 0, bool online = false)
    {
        Rank = rank;
        Name = name;
        Score = score;
        IsPlayer = isSelf;
        Prize = prize;
        AvatarId = avatarId;
        FrameId = frameId;
        Online = online;
    }
}
