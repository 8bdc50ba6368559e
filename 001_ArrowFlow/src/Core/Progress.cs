using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// The player's progress and wallet: each cleared level's best stars and time, the highest level
/// cleared, the Daily claims, and the cached server wallet (coins, hearts, shields and the other
/// consumables) and streak. Coins are never granted here: the server pays, and its wallet is
/// applied. Everything persists to one small local JSON file, and <see cref="Changed"/> fires on
/// each change.
/// </summary>
public partial class Progress : Node
{
    /// <summary>The single shared instance, set when the node becomes ready.</summary>
    public static Progress Instance { get; private set; } = null!;

    private static readonly string SavePath = UserPath.For("progress.json");

    /// <summary>The bank holds at most 3 hearts; a new account starts full.</summary>
    private const int HeartCap = 3;

    /// <summary>Free hearts refill only up to 2, so no countdown runs from 2 hearts up.</summary>
    private const int FreeHeartCap = 2;

    /// <summary>The Shop opens once level 10 is reached, i.e. level 9 is cleared.</summary>
    private const int ShopUnlockLevel = 10;

    /// <summary>Raised after any change to progress, the wallet or the streak.</summary>
    public event Action? Changed;

    /// <summary>Raised with the new count when a wallet read shows more hearts than the last one
    /// did (a free refill, not a purchase).</summary>
    public event Action<int>? HeartRefilled;

    private readonly Dictionary<int, int> _bestStars = new();
    private readonly Dictionary<int, int> _coinsEarned = new();
    private readonly Dictionary<int, double> _bestTimes = new();
    private readonly HashSet<string> _dailyClaims = new();
    private string? _shieldOfferDay;

    /// <summary>Best stars per cleared level id.</summary>
    public IReadOnlyDictionary<int, int> BestStars => _bestStars;

    public int HighestClearedLevel { get; private set; }

    /// <summary>The level after the highest one cleared, never past the last authored id.</summary>
    public int NextLevelId => Math.Min(HighestClearedLevel + 1, AuthoredLevels.LastId);

    /// <summary>Whether payouts are in the grind (half pay).</summary>
    public bool InGrind => Rewards.InGrind(HighestClearedLevel);

    public bool ShopUnlocked => HighestClearedLevel + 1 >= ShopUnlockLevel;

    public int Coins { get; private set; }

    /// <summary>Hearts in the bank, as the server last reported them.</summary>
    public int BankDroplets { get; private set; } = HeartCap;

    public int ShieldCount { get; private set; }

    /// <summary>The server's time to the next free heart at the last wallet read; 0 for none.</summary>
    public long NextHeartInMs { get; private set; }

    /// <summary>When the wallet was last read from the server; default when never.</summary>
    public DateTime WalletSyncedUtc { get; private set; }

    public int NameChangeCount { get; private set; }
    public int GuidancePlusCount { get; private set; }
    public int ParFreezeCount { get; private set; }
    public int MistakeEraserCount { get; private set; }

    public int StreakCurrent { get; private set; }
    public int StreakBest { get; private set; }
    public bool StreakCountedToday { get; private set; }

    /// <summary>The newest shield-saved streak day already seen ("yyyy-MM-dd"), or null.</summary>
    public string? StreakSaveSeenDay { get; private set; }

    /// <summary>Headless runs neither read nor write the save file.</summary>
    private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";

    /// <summary>
    /// Instance is published before Load, so a reader during loading sees the new-account
    /// defaults.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        if (DiskIoEnabled) Load();
    }

    public bool IsCompleted(int levelId) => _bestStars.ContainsKey(levelId);

    /// <summary>Coins the level's clears have paid so far.</summary>
    public int CoinsEarnedForLevel(int levelId) => _coinsEarned.GetValueOrDefault(levelId);

    /// <summary>
    /// Records a clear of <paramref name="levelId"/> with <paramref name="stars"/> and returns the
    /// coins it pays: only the improvement over the level's best, cut once in the grind. The
    /// coins are not added to the wallet; the server grants them.
    /// </summary>
    public int ReportCompletion(int levelId, int stars, RunMode mode = RunMode.Softcore)
    {
        int previous = _bestStars.GetValueOrDefault(levelId);
        _bestStars[levelId] = Math.Max(previous, stars);
        HighestClearedLevel = Math.Max(HighestClearedLevel, levelId);
        // The grind is judged after this clear, so the clear that reaches it is already cut.
        int coins = Rewards.GrindCutIf(Rewards.CoinsForClear(stars, previous, mode), InGrind);
        if (coins > 0) _coinsEarned[levelId] = _coinsEarned.GetValueOrDefault(levelId) + coins;
        Commit();
        return coins;
    }

    /// <summary>Records a clear time and returns the level's best before it, or null when
    /// there was none.</summary>
    public double? RecordClearTime(int levelId, double seconds)
    {
        double? previous = _bestTimes.TryGetValue(levelId, out double best) ? best : null;
        if (BeatsBest(previous, seconds) || previous == null)
        {
            _bestTimes[levelId] = seconds;
            Commit();
        }
        return previous;
    }

    /// <summary>Whether <paramref name="seconds"/> is faster than an earlier best; a first
    /// clear has nothing to beat.</summary>
    public static bool BeatsBest(double? previousBest, double seconds) =>
        previousBest is double best && seconds < best;

    /// <summary>Whether the Daily of <paramref name="gameDay"/> (a game date) is claimed.</summary>
    public bool DailyChallengeClaimedToday(DateTime gameDay) => _dailyClaims.Contains(GameDay.Key(gameDay));

    /// <summary>Marks the Daily of <paramref name="gameDay"/> cleared; true when it was not
    /// claimed before. No coins: the server grants them.</summary>
    public bool MarkDailyChallengeCleared(DateTime gameDay)
    {
        if (!_dailyClaims.Add(GameDay.Key(gameDay))) return false;
        Commit();
        return true;
    }

    /// <summary>Whether the fail-shield offer has shown on <paramref name="gameDay"/>.</summary>
    public bool ShieldOfferShownToday(DateTime gameDay) => _shieldOfferDay == GameDay.Key(gameDay);

    public void MarkShieldOfferShown(DateTime gameDay)
    {
        string key = GameDay.Key(gameDay);
        if (_shieldOfferDay == key) return;
        _shieldOfferDay = key;
        Commit();
    }

    /// <summary>
    /// Clears the levels, stars, times and Daily claims on this device. The wallet and the
    /// streak are the server's and stay.
    /// </summary>
    public void ResetProgress()
    {
        _bestStars.Clear();
        _coinsEarned.Clear();
        _bestTimes.Clear();
        _dailyClaims.Clear();
        HighestClearedLevel = 0;
        Commit();
    }

    /// <summary>
    /// Applies a server wallet read at <paramref name="syncedUtc"/>. Hearts and shields above
    /// their caps read as the caps. <paramref name="spend"/> marks a wallet the player's own spend
    /// returned, so a heart it adds was bought, not refilled.
    /// </summary>
    public void ApplyWallet(int coins, int hearts, int shields, long nextHeartInMs, DateTime syncedUtc,
        bool spend = false)
    {
        int previousHearts = BankDroplets;
        // The first read after a never-synced profile only sets the baseline.
        bool seen = WalletSyncedUtc != default;
        hearts = Math.Clamp(hearts, 0, HeartCap);
        shields = Math.Clamp(shields, 0, Consumable.ShieldCap);
        if (Coins == coins && BankDroplets == hearts && ShieldCount == shields
            && NextHeartInMs == nextHeartInMs && WalletSyncedUtc == syncedUtc)
            return;
        Coins = coins;
        BankDroplets = hearts;
        ShieldCount = shields;
        NextHeartInMs = nextHeartInMs;
        WalletSyncedUtc = syncedUtc;
        Commit();
        if (seen && !spend && hearts > previousHearts) HeartRefilled?.Invoke(hearts);
    }

    public void ApplyNameChanges(int count)
    {
        if (NameChangeCount == count) return;
        NameChangeCount = count;
        Commit();
    }

    public void ApplyGuidancePlus(int count)
    {
        if (GuidancePlusCount == count) return;
        GuidancePlusCount = count;
        Commit();
    }

    public void ApplyParFreeze(int count)
    {
        if (ParFreezeCount == count) return;
        ParFreezeCount = count;
        Commit();
    }

    public void ApplyMistakeEraser(int count)
    {
        if (MistakeEraserCount == count) return;
        MistakeEraserCount = count;
        Commit();
    }

    /// <summary>Caches the server's streak; Changed fires only when it differs.</summary>
    public void ApplyServerStreak(int current, int best, bool countedToday)
    {
        if (StreakCurrent == current && StreakBest == best && StreakCountedToday == countedToday) return;
        StreakCurrent = current;
        StreakBest = best;
        StreakCountedToday = countedToday;
        Commit();
    }

    /// <summary>
    /// Whether a shield-saved streak day from the server should be announced: once per day, and
    /// only while it is yesterday's or today's. Any newer day is remembered as seen.
    /// </summary>
    public bool TakeStreakSaveNotice(string? savedDay, DateTime utcNow)
    {
        if (savedDay == null || string.CompareOrdinal(savedDay, StreakSaveSeenDay ?? "") <= 0) return false;
        StreakSaveSeenDay = savedDay;
        Commit();
        string yesterday = GameDay.Key(GameDay.Today(utcNow).AddDays(-1));
        return string.CompareOrdinal(savedDay, yesterday) >= 0;
    }

    /// <summary>Seconds to the next free heart, or null when none is coming.</summary>
    public int? SecondsUntilNextHeart(DateTime utcNow) =>
        HeartCountdownSeconds(BankDroplets, NextHeartInMs, WalletSyncedUtc, utcNow);

    /// <summary>
    /// The server's next-heart time counted down by the wall clock since the read. Null at 2 hearts
    /// or more, with no next heart, before any read, and once the time has run out (the next read
    /// says what happened).
    /// </summary>
    public static int? HeartCountdownSeconds(int hearts, long nextHeartInMs, DateTime syncedUtc, DateTime utcNow)
    {
        if (hearts >= FreeHeartCap || nextHeartInMs <= 0 || syncedUtc == default) return null;
        double left = nextHeartInMs / 1000.0 - (utcNow - syncedUtc).TotalSeconds;
        return left > 0 ? (int)Math.Ceiling(left) : null;
    }

    /// <summary>"mm:ss", or "h:mm:ss" from an hour.</summary>
    public static string FormatCountdown(int seconds)
    {
        int hours = seconds / 3600, minutes = seconds / 60 % 60, rest = seconds % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{rest:00}" : $"{minutes:00}:{rest:00}";
    }

    private void Commit()
    {
        if (DiskIoEnabled) Save();
        Changed?.Invoke();
    }

    // ── Persistence ──────────────────────────────────────────────────────────

    private void Load()
    {
        // IsParseable lets SafeFile reject a damaged file and recover the .tmp copy. Null means no
        // usable save, and the new-account defaults stay.
        string? json = SafeFile.ReadTextWithRecovery(SavePath, IsParseable);
        if (json == null) return;
        ProgressData? data;
        try { data = JsonSerializer.Deserialize(json, ArrowFlowJsonContext.Default.ProgressData); }
        catch (JsonException) { return; }
        if (data == null) return;

        _bestStars.Clear();
        if (data.BestStars != null)
            foreach (var (id, stars) in data.BestStars) _bestStars[id] = stars;
        _coinsEarned.Clear();
        if (data.CoinsEarned != null)
            foreach (var (id, coins) in data.CoinsEarned) _coinsEarned[id] = coins;
        _bestTimes.Clear();
        if (data.BestTimes != null)
            foreach (var (id, seconds) in data.BestTimes) _bestTimes[id] = seconds;
        _dailyClaims.Clear();
        if (data.DailyClaims != null)
            foreach (var day in data.DailyClaims) _dailyClaims.Add(day);
        HighestClearedLevel = data.HighestClearedLevel;
        _shieldOfferDay = data.ShieldOfferDay;
        Coins = data.Coins;
        BankDroplets = Math.Clamp(data.BankDroplets, 0, HeartCap);
        ShieldCount = Math.Clamp(data.ShieldCount, 0, Consumable.ShieldCap);
        NextHeartInMs = data.NextHeartInMs;
        WalletSyncedUtc = data.WalletSyncedUtc;
        NameChangeCount = data.NameChangeCount;
        GuidancePlusCount = data.GuidancePlusCount;
        ParFreezeCount = data.ParFreezeCount;
        MistakeEraserCount = data.MistakeEraserCount;
        StreakCurrent = data.StreakCurrent;
        StreakBest = data.StreakBest;
        StreakCountedToday = data.StreakCountedToday;
        StreakSaveSeenDay = data.StreakSaveSeenDay;
    }

    private void Save()
    {
        var data = new ProgressData
        {
            BestStars = new Dictionary<int, int>(_bestStars),
            CoinsEarned = new Dictionary<int, int>(_coinsEarned),
            BestTimes = new Dictionary<int, double>(_bestTimes),
            DailyClaims = new List<string>(_dailyClaims),
            HighestClearedLevel = HighestClearedLevel,
            ShieldOfferDay = _shieldOfferDay,
            Coins = Coins,
            BankDroplets = BankDroplets,
            ShieldCount = ShieldCount,
            NextHeartInMs = NextHeartInMs,
            WalletSyncedUtc = WalletSyncedUtc,
            NameChangeCount = NameChangeCount,
            GuidancePlusCount = GuidancePlusCount,
            ParFreezeCount = ParFreezeCount,
            MistakeEraserCount = MistakeEraserCount,
            StreakCurrent = StreakCurrent,
            StreakBest = StreakBest,
            StreakCountedToday = StreakCountedToday,
            StreakSaveSeenDay = StreakSaveSeenDay,
        };
        SafeFile.WriteAtomicText(SavePath, JsonSerializer.Serialize(data, ArrowFlowJsonContext.Default.ProgressData));
    }

    /// <summary>Whether <paramref name="json"/> is a complete, parseable save.</summary>
    private static bool IsParseable(string json)
    {
        try { return JsonSerializer.Deserialize(json, ArrowFlowJsonContext.Default.ProgressData) != null; }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Property names form the file format. A missing key loads as its default, and a missing
    /// BankDroplets as the new-account full bank.
    /// </summary>
    internal sealed class ProgressData
    {
        public Dictionary<int, int>? BestStars { get; set; }
        public Dictionary<int, int>? CoinsEarned { get; set; }
        public Dictionary<int, double>? BestTimes { get; set; }
        public List<string>? DailyClaims { get; set; }
        public int HighestClearedLevel { get; set; }
        public string? ShieldOfferDay { get; set; }
        public int Coins { get; set; }
        public int BankDroplets { get; set; } = HeartCap;
        public int ShieldCount { get; set; }
        public long NextHeartInMs { get; set; }
        public DateTime WalletSyncedUtc { get; set; }
        public int NameChangeCount { get; set; }
        public int GuidancePlusCount { get; set; }
        public int ParFreezeCount { get; set; }
        public int MistakeEraserCount { get; set; }
        public int StreakCurrent { get; set; }
        public int StreakBest { get; set; }
        public bool StreakCountedToday { get; set; }
        public string? StreakSaveSeenDay { get; set; }
    }
}
