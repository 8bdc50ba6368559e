using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArrowFlow.Core;

public partial class LeagueProgress : Node
{
	// Compute UTC threshold: next Wednesday 15:00 UTC
	internal const DayOfWeek CycleResetDay = DayOfWeek.Wednesday;
	internal const int CycleResetHourUtc = 15;
	internal const long CycleSeconds = 7 * 24 * 60 * 60;  // one league week, the step between the server's reward cycles

	internal static DateTime NextCycleEndUtc(DateTime utcNow)
	{
		// The +7 keeps the sum non-negative before the modulo. From a Friday (5) it gives (3 - 5 +
		// 7) % 7 = 2 days.
		int daysUntilWed = ((int)CycleResetDay - (int)utcNow.DayOfWeek + 7) % 7;
		var candidate = DateTime.SpecifyKind(utcNow.Date, DateTimeKind.Utc).AddDays(daysUntilWed).AddHours(CycleResetHourUtc);
		// On a Wednesday at or after 15:00 the same-day candidate has passed, so the end moves a
		// full week ahead. Exactly 15:00 counts as passed.
		return candidate > utcNow ? candidate : candidate.AddDays(7);
	}

	public static LeagueProgress Instance { get; private set; } = null!;

	public LeagueTier CurrentTier { get; private set; } = LeagueTier.Bronze;
	public DateTime CycleEndUtc { get; private set; }
	public event Action? Changed;
	private int _cycleSeed;
	public bool LadderJoined { get; private set; }
	public bool UnlockCelebrated { get; private set; }

	// One-time explanations: hints shown once per install.
	public bool GoldArrowsExplained { get; private set; }
	public bool EagleEyeExplained { get; private set; }
	// Last cycle for which the results popup was displayed. 0 = never seen.
	public long RewardShownCycle { get; private set; }

	/// <summary>Mark Ladder as joined. Returns true on the first call.</summary>
	public bool TryMarkLadderJoined()
	{
		if (LadderJoined) return false;
		LadderJoined = true;
		if (DiskIoEnabled) Save();
		return true;
	}

	/// <summary>Mark tier unlock as shown. Returns true on the first call.</summary>
	public bool TryMarkUnlockCelebrated()
	{
		if (UnlockCelebrated) return false;
		UnlockCelebrated = true;
		if (DiskIoEnabled) Save();
		return true;
	}

	/// <summary>Mark Gold Arrows hint as shown. Returns true on the first call.</summary>
	public bool TryMarkGoldArrowsExplained()
	{
		if (GoldArrowsExplained) return false;
		GoldArrowsExplained = true;
		if (DiskIoEnabled) Save();
		return true;
	}

	/// <summary>Mark Eagle Eye hint as shown. Returns true on the first call.</summary>
	public bool TryMarkEagleEyeExplained()
	{
		if (EagleEyeExplained) return false;
		EagleEyeExplained = true;
		if (DiskIoEnabled) Save();
		return true;
	}

	/// <summary>Mark the results popup as shown for this cycle. Returns true on the first call.</summary>
	public bool TryMarkRewardShown(long cycle)
	{
		// Cycles only move forward, so an older or equal cycle is refused. A cycle of 0 can never
		// be marked.
		if (cycle <= RewardShownCycle) return false;
		RewardShownCycle = cycle;
		if (DiskIoEnabled) Save();
		return true;
	}

	/// <summary>Test-only: clear one-time flags without re-reading from disk.</summary>
	internal void ResetOneTimeFlagsForTest()
	{
		LadderJoined = false;
		UnlockCelebrated = false;
		GoldArrowsExplained = false;
		EagleEyeExplained = false;
		RewardShownCycle = 0;
	}

	private static readonly string SavePath = UserPath.For("league.json");

	// Headless (--headless) only matters in test/CI contexts where disk persistence
	// would corrupt the user's real save: every production-flag mutation calls this,
	// plus Load() on startup.
	private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";

	public override void _Ready()
	{
		Instance = this;
		if (DiskIoEnabled) Load();

		// With no usable save, CycleEndUtc stays default and a fresh cycle starts.
		if (CycleEndUtc == default)
			StartNewCycle();

		// A loaded cycle that has already ended rolls over here.
		CheckCycleRollover();
	}

	public bool IsUnlocked(LeagueTier tier) => tier == LeagueTier.Bronze
		? Progress.Instance.HighestClearedLevel + 1 >= 10
		: tier <= CurrentTier;

	public static int PlayerScore => Progress.Instance.BestStars.Values.Sum();

	public readonly record struct LeagueEntry(int Rank, string Name, int Score, bool IsPlayer);

	public List<LeagueEntry> GetStandings() => ComputeStandings(_cycleSeed);

	public void CheckCycleRollover()
	{
		if (DateTime.UtcNow >= CycleEndUtc)
			StartNewCycle();
	}

	/// <summary>Apply tier from server response (wins/losses). Emits Changed and saves only when tier differs.</summary>
	public void ApplyServerTier(LeagueTier tier)
	{
		if (tier == CurrentTier) return;
		CurrentTier = tier;
		if (DiskIoEnabled) Save();
		Changed?.Invoke();
	}

	internal void ExpireCycleForTest()
	{
		CycleEndUtc = DateTime.UtcNow.AddSeconds(-1);
	}

	private void StartNewCycle()
	{
		CycleEndUtc = NextCycleEndUtc(DateTime.UtcNow);
		// The seed is fixed for the whole cycle so standings stay the same between calls. Headless
		// runs never save it, so each launch gets a new one.
		_cycleSeed = new Random().Next();
		if (DiskIoEnabled) Save();
		Changed?.Invoke();
	}

	private static readonly string[] BotNamePool =
	[
		"gamer_x", "swift_paws", "tiny_bear", "Amelia_", "Jameson", "night_owl",
		"puzzle_pro", "quick_fox", "star_gazer", "route_runner", "arrow_ace",
		"moss_wanderer", "cloud_hopper", "brave_otter", "lucky_finch"
	];

	private static List<LeagueEntry> ComputeStandings(int seed)
	{
		var rng = new Random(seed);
		var playerScore = PlayerScore;

		return BotNamePool
			.OrderBy(_ => rng.Next())
			.Take(9)
			.Select(name => new LeagueEntry(0, name, Math.Max(0, playerScore + rng.Next(-20, 25)), false))
			.Append(new LeagueEntry(0, "You", playerScore, true))
			.OrderByDescending(e => e.Score)
			.Select((e, i) => e with { Rank = i + 1 })
			.ToList();
	}

	private void Load()
	{
		LoadFrom(SavePath);
	}

	private void Save()
	{
		SaveTo(SavePath);
	}

	internal void LoadFrom(string path)
	{
		var json = SafeFile.ReadTextWithRecovery(path, IsParseable);
		if (json is null)
			return;

		LeagueData? data;
		try { data = JsonSerializer.Deserialize(json, ArrowFlowJsonContext.Default.LeagueData); }
		catch (JsonException) { return; }
		if (data == null)
			return;

		CurrentTier = data.CurrentTier;
		// Ticks carry no Kind, so UTC is restored explicitly.
		CycleEndUtc = new DateTime(data.CycleEndUtcTicks, DateTimeKind.Utc);
		_cycleSeed = data.CycleSeed;
		LadderJoined = data.LadderJoined;
		UnlockCelebrated = data.UnlockCelebrated;
		GoldArrowsExplained = data.GoldArrowsExplained;
		EagleEyeExplained = data.EagleEyeExplained;
		RewardShownCycle = data.RewardShownCycle;
	}

	internal void SaveTo(string path)
	{
		var data = new LeagueData
		{
			CurrentTier = CurrentTier,
			CycleEndUtcTicks = CycleEndUtc.Ticks,
			CycleSeed = _cycleSeed,
			LadderJoined = LadderJoined,
			UnlockCelebrated = UnlockCelebrated,
			GoldArrowsExplained = GoldArrowsExplained,
			EagleEyeExplained = EagleEyeExplained,
			RewardShownCycle = RewardShownCycle
		};
		SafeFile.WriteAtomicText(path, JsonSerializer.Serialize(data, ArrowFlowJsonContext.Default.LeagueData));
	}

	private static bool IsParseable(string json)
	{
		try { return JsonSerializer.Deserialize(json, ArrowFlowJsonContext.Default.LeagueData) is not null; }
		catch (JsonException) { return false; }
	}

	/// <summary>
	/// Property names form the file format. A renamed property loads as its default from older
	/// saves.
	/// </summary>
	internal sealed class LeagueData
	{
		public LeagueTier CurrentTier { get; set; }
		public long CycleEndUtcTicks { get; set; }
		public int CycleSeed { get; set; }
		public bool LadderJoined { get; set; }
		public bool UnlockCelebrated { get; set; }
		public bool GoldArrowsExplained { get; set; }
		public bool EagleEyeExplained { get; set; }
		public long RewardShownCycle { get; set; }
	}
}
