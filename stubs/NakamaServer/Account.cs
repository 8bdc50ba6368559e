// Part of the plain stand-in for the game's server: one player's stored state, in memory only.
// Other areas add their own state in their own files: `internal sealed partial class Account { ... }`.
using System.Text.Json.Nodes;

namespace NakamaServer;

/// <summary>
/// An account: the Nakama user record (id, device, username, avatar, metadata) and the game's
/// state the core RPCs keep for it (wallet, runs, best stars, streak).
/// </summary>
internal sealed partial class Account
{
    public const int HeartCap = 3;

    /// <summary>How long one heart takes to come back; the game's server rule is not known
    /// here, so this is a plain half hour.</summary>
    public static readonly TimeSpan HeartRefill = TimeSpan.FromMinutes(30);

    public Account(string id, string deviceId, string username, DateTime nowUtc)
    {
        Id = id;
        DeviceId = deviceId;
        Username = username;
        CreatedUtc = nowUtc;
        UpdatedUtc = nowUtc;
        HeartClockUtc = nowUtc;
    }

    public string Id { get; }
    public string DeviceId { get; }
    public string Username { get; set; }
    public string AvatarUrl { get; set; } = "";
    /// <summary>Sent to the game as the user's metadata JSON string.</summary>
    public JsonObject Metadata { get; } = new();
    public DateTime CreatedUtc { get; }
    public DateTime UpdatedUtc { get; set; }

    // The wallet. A new account starts with full hearts, the server's start coins and nothing else.
    private long _coins;

    /// <summary>The coins held. A rise counts as coins earned, a fall as coins spent (the player
    /// card's totals); Refund and Withhold change them without counting either.</summary>
    public long Coins
    {
        get => _coins;
        set
        {
            Tally(Math.Max(0, value - _coins), Math.Max(0, _coins - value));
            _coins = value;
        }
    }

    /// <summary>A new account's coins: held, not earned.</summary>
    public long StartingCoins { init => _coins = value; }

    // Coins earned and spent, over the account's life and in the league week CoinWeek.
    public long CoinsEarned { get; private set; }
    public long CoinsSpent { get; private set; }
    public long CoinsEarnedWeek { get; private set; }
    public long CoinsSpentWeek { get; private set; }
    public DateTime CoinWeek { get; private set; }

    /// <summary>Coins back for a spend undone (a sell-back): the spend no longer counts.</summary>
    public void Refund(long coins)
    {
        _coins += coins;
        Tally(0, -coins);
    }

    /// <summary>Coins taken back out of a reward just paid (a clear paid at a halving era).</summary>
    public void Withhold(long coins)
    {
        _coins -= coins;
        Tally(-coins, 0);
    }

    private void Tally(long earned, long spent)
    {
        var week = Server.LeagueWeekStart(Server.Now);
        if (CoinWeek != week)
            (CoinWeek, CoinsEarnedWeek, CoinsSpentWeek) = (week, 0, 0);
        CoinsEarned += earned;
        CoinsEarnedWeek += earned;
        CoinsSpent += spent;
        CoinsSpentWeek += spent;
    }

    public long Hearts { get; set; } = HeartCap;
    public long Shields { get; set; }
    public long NameChanges { get; set; }
    public long GuidancePlus { get; set; }
    public long ParFreeze { get; set; }
    public long MistakeEraser { get; set; }
    /// <summary>Null until the account holds a ticket balance; the wallet leaves it out until
    /// then.</summary>
    public long? Tickets { get; set; }
    /// <summary>When the current refill began counting; only meaningful below the cap.</summary>
    public DateTime HeartClockUtc { get; set; }

    /// <summary>Owned items as the wallet lists them: kind, item_id, purchased_at,
    /// refundable_until.</summary>
    public List<JsonObject> Owned { get; } = new();

    /// <summary>Runs started and not yet submitted or left, by run token.</summary>
    public Dictionary<string, Run> Runs { get; } = new();
    /// <summary>Replies already given to submitted runs, so a resend gets the same answer.</summary>
    public Dictionary<string, JsonObject> RunReceipts { get; } = new();
    public string? ActiveHardcoreToken { get; set; }

    public Dictionary<int, int> BestStars { get; } = new();
    public int HighestCleared { get; set; }
    /// <summary>The time of the runs validated, from each start_level to its submit.</summary>
    public TimeSpan Playtime { get; set; }
    /// <summary>The game day whose Daily Challenge reward was paid.</summary>
    public DateTime? DailyPaidDay { get; set; }

    // The daily streak: consecutive game days with a clear (a level or a Daily; not a duel round).
    public int StreakCurrent { get; set; }
    public int StreakBest { get; set; }
    public DateTime? StreakDay { get; set; }
    /// <summary>The last game day a shield kept the streak over; null until one did.</summary>
    public DateTime? StreakSavedDay { get; set; }

    /// <summary>Adds the hearts the refill clock has earned since it started.</summary>
    public void SettleHearts(DateTime nowUtc)
    {
        if (Hearts >= HeartCap)
        {
            HeartClockUtc = nowUtc;
            return;
        }
        var earned = (long)((nowUtc - HeartClockUtc) / HeartRefill);
        if (earned <= 0)
            return;
        Hearts = Math.Min(HeartCap, Hearts + earned);
        HeartClockUtc = Hearts >= HeartCap ? nowUtc : HeartClockUtc + HeartRefill * earned;
    }

    /// <summary>Milliseconds until the next heart; 0 at the cap.</summary>
    public long NextHeartInMs(DateTime nowUtc) =>
        Hearts >= HeartCap ? 0 : (long)Math.Max(0, (HeartClockUtc + HeartRefill - nowUtc).TotalMilliseconds);

    /// <summary>Takes hearts out of the wallet; the refill starts counting when the wallet
    /// leaves the cap.</summary>
    public void TakeHearts(long count, DateTime nowUtc)
    {
        SettleHearts(nowUtc);
        Hearts -= count;
    }

    /// <summary>Puts hearts back, never above the cap.</summary>
    public void ReturnHearts(long count, DateTime nowUtc)
    {
        SettleHearts(nowUtc);
        Hearts = Math.Min(HeartCap, Hearts + count);
        if (Hearts >= HeartCap)
            HeartClockUtc = nowUtc;
    }
}
