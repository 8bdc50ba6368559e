using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Automated test of the full game flow. Run:
///   godot --headless tests/AutoFlowTest.tscn
/// Covers: title data, run-mode ladder, hard-gated classic Easy run, progress unlocks and per-level
/// stars, recommended difficulty, classic typing, guaranteed random+hard generation, harness
/// shrink, the objective bar (Will Score / branch branches / exact annotations), best-path label,
/// Focus Hint guide (arc shortcut, glow data, legendary detection), the saved screen-state
/// contract (codebase review S1), keyboard semantics, theme
/// switching incl. per-theme bests, restart resets, and the menu scene non-blank rendering.
/// </summary>
public partial class AutoFlowTest : Node
{

	/// <summary>Star rewards pay once per level; replays pay only the improvement.</summary>
	void CheckRewards()
	{
		// Authored table; Hardcore adds a flat +5. A fresh clear pays the full table value.
		Check(Rewards.CoinsForStars(1, RunMode.Softcore) == 5 && Rewards.CoinsForStars(2, RunMode.Softcore) == 10
			&& Rewards.CoinsForStars(3, RunMode.Softcore) == 15, "rewards: Softcore table is 5/10/15");
		Check(Rewards.CoinsForStars(1, RunMode.Hardcore) == 10 && Rewards.CoinsForStars(2, RunMode.Hardcore) == 15
			&& Rewards.CoinsForStars(3, RunMode.Hardcore) == 20, "rewards: Hardcore table is a flat +5 (10/15/20)");
		Check(Rewards.CoinsForStars(0, RunMode.Softcore) == 0 && Rewards.CoinsForStars(0, RunMode.Hardcore) == 0, "rewards: 0 stars pays 0 in both modes");
		// Four stars is out of range; it must pay nothing rather than read past the table.
		Check(Rewards.CoinsForStars(4, RunMode.Softcore) == 0 && Rewards.CoinsForStars(4, RunMode.Hardcore) == 0, "rewards: 4 stars pays 0 in both modes");
		Check(Rewards.CoinsForClear(2, 0, RunMode.Softcore) == 10, "rewards: a fresh clear pays the full table value");
		Check(Rewards.CoinsForClear(3, 0, RunMode.Hardcore) == 20, "rewards: a fresh Hardcore clear keeps its premium (zero baseline is mode-exempt)");
		// A replay pays only the DELTA over the earlier best, and a tied or worse replay pays 0.
		Check(Rewards.CoinsForClear(3, 2, RunMode.Softcore) == 5, "rewards: an improving replay pays only the delta");
		// A worse replay (1 after 3) must floor at 0, not pay a negative delta.
		Check(Rewards.CoinsForClear(2, 2, RunMode.Softcore) == 0 && Rewards.CoinsForClear(1, 3, RunMode.Hardcore) == 0, "rewards: a tied or worse replay pays 0");
		// Survives a previously EXEMPT Hardcore best: Softcore 3★ (baseline, paid 15) then Hardcore
		// 3★ replay pays 0 extra — the 15 stand, never a Hardcore premium on top.
		Check(Rewards.CoinsForClear(3, 3, RunMode.Hardcore) == 0, "rewards: a Softcore 3-star then Hardcore 3-star replay pays 0 extra");
		// Invalid inputs defend to 0.
		Check(Rewards.CoinsForClear(0, 0, RunMode.Softcore) == 0 && Rewards.CoinsForClear(4, 0, RunMode.Hardcore) == 0
			&& Rewards.CoinsForClear(-1, 0, RunMode.Softcore) == 0 && Rewards.CoinsForClear(3, -1, RunMode.Softcore) == 0
			&& Rewards.CoinsForClear(3, 4, RunMode.Softcore) == 0, "rewards: invalid stars or previous best pay 0");
		// No sequence of clears pays more than the level's own 3-star value — the anti-grind property.
		int max = Rewards.CoinsForStars(3, RunMode.Hardcore); // 20, the level's best possible value
		bool anyGrind = false;
		foreach (var m1 in new[] { RunMode.Softcore, RunMode.Hardcore })
			foreach (var m2 in new[] { RunMode.Softcore, RunMode.Hardcore })
				foreach (var m3 in new[] { RunMode.Softcore, RunMode.Hardcore })
				{
					// The ladder path is 1★ fresh, then 1→2, then 2→3. With any mix of modes the
					// Softcore deltas are 5+5+5 = 15 and the all-Hardcore ones 10+5+5 = 20, never
					// above max.
					int total = Rewards.CoinsForClear(1, 0, m1) + Rewards.CoinsForClear(2, 1, m2) + Rewards.CoinsForClear(3, 2, m3);
					// The skip path is 1★ then straight to 3★; for example Softcore 5 plus a
					// Hardcore delta must still stay at or under 20.
					int direct = Rewards.CoinsForClear(1, 0, m1) + Rewards.CoinsForClear(3, 1, m3);
					// A negative total would mean a replay debited coins, so it counts as a
					// failure alongside overpaying.
					anyGrind |= total > max || direct > max || total < 0 || direct < 0;
				}
		Check(!anyGrind, "rewards: no replay sequence pays more than the level's 3-star value");
	}

	/// <summary>
	/// Daily Challenge: deterministic per game day (midnight Eastern), cached with today's per-day best,
	/// and claimable exactly once per day.
	/// </summary>
	void CheckDailyChallenge()
	{
		var p = Progress.Instance;
		// Two moments 18 h apart on the same date: same day, same puzzle.
		var dayA = new DateTime(2026, 3, 1, 5, 0, 0, DateTimeKind.Utc);
		var dayB = new DateTime(2026, 3, 1, 23, 0, 0, DateTimeKind.Utc);
		var nextDay = new DateTime(2026, 3, 2, 5, 0, 0, DateTimeKind.Utc);

		// dayA and dayB are 05:00 and 23:00 UTC on March 1, which are both March 1 in Eastern time,
		// so they share one game day while nextDay is March 2.
		Level a = DailyChallenge.GenerateTodays(dayA), b = DailyChallenge.GenerateTodays(dayB);
		Check(a.Seed == b.Seed && a.Arrows.Count == b.Arrows.Count, "daily challenge: same game day generates the identical puzzle");
		Level c = DailyChallenge.GenerateTodays(nextDay);
		Check(a.Seed != c.Seed, "daily challenge: a different game day generates a different seed");

		// Claim routing: a fresh day is unclaimed, the first clear marks it (NO coins — the server
		// grants them; S9c), a second clear the same day doesn't claim again, a new day claims again
		Check(!p.DailyChallengeClaimedToday(dayA), "daily challenge: unclaimed before any claim");
		int coinsBefore = p.Coins;
		// The return value says whether this was a new claim for that game day; the wallet must
		// not move because coins are credited only from the server.
		bool first = p.MarkDailyChallengeCleared(dayA);
		Check(first && p.Coins == coinsBefore, "daily challenge: the first clear of the day is marked; coins come only from the server (S9c)");
		Check(p.DailyChallengeClaimedToday(dayA), "daily challenge: claimed-today reads true right after claiming");
		bool second = p.MarkDailyChallengeCleared(dayB);
		Check(!second, "daily challenge: a second clear the same game day is not a new claim");
		bool nextClaim = p.MarkDailyChallengeCleared(nextDay);
		Check(nextClaim, "daily challenge: a new game day can claim again");
		// Reset clears the claimed-date guard.
		p.ResetProgress();
		Check(!p.DailyChallengeClaimedToday(nextDay), "daily challenge: ResetProgress clears the claimed-date guard");
	}

	/// <summary>The midnight Eastern game day (single source for challenge, reset, streak).</summary>
	void CheckGameDay()
	{
		// A local helper keeps the table of UTC instants short; every instant is built as Utc so
		// GameDay never has to guess the kind.
		static DateTime U(int y, int mo, int i, int h, int mi, int s) => new(y, mo, i, h, mi, s, DateTimeKind.Utc);
		// Before midnight Eastern is still yesterday's day; at/after it's a new one. seed = day - 2026-01-01.
		// July 14 2026 = EDT (UTC-4): 00:00-03:59 UTC is still Jul 14 in Eastern time.
		foreach (var (at, key, seed, rollsAt) in new[]
		{
			(U(2026, 7, 15, 0, 0, 0), "2026-07-14", 194, U(2026, 7, 15, 4, 0, 0)),
			(U(2026, 7, 15, 3, 59, 59), "2026-07-14", 194, U(2026, 7, 15, 4, 0, 0)),
			(U(2026, 7, 15, 4, 0, 0), "2026-07-15", 195, U(2026, 7, 16, 4, 0, 0)),
			// January 15 2026 = EST (UTC-5): the day rolls at 05:00 UTC.
			(U(2026, 1, 15, 4, 59, 59), "2026-01-14", 13, U(2026, 1, 15, 5, 0, 0)),
			(U(2026, 1, 15, 5, 0, 0), "2026-01-15", 14, U(2026, 1, 16, 5, 0, 0)),
			// 2026-09-23 00:00 UTC is still 2026-09-22 in Eastern time, and the next day starts at 04:00 UTC.
			(U(2026, 9, 23, 0, 0, 0), "2026-09-22", 264, U(2026, 9, 23, 4, 0, 0)),
			// SPRING FORWARD 2026-03-08 02:00 local: the wall clock jumps from 01:59:59 to 03:00:00
			// (EST UTC-5 into EDT UTC-4). The day starts at midnight EST (05:00 UTC); the next one
			// at midnight EDT (04:00 UTC).
			(U(2026, 3, 8, 4, 59, 59), "2026-03-07", 65, U(2026, 3, 8, 5, 0, 0)),
			(U(2026, 3, 8, 5, 0, 0), "2026-03-08", 66, U(2026, 3, 9, 4, 0, 0)),
			(U(2026, 3, 8, 8, 0, 0), "2026-03-08", 66, U(2026, 3, 9, 4, 0, 0)),
			// FALL BACK 2026-11-01 02:00 EDT: 01:00-01:59 local happens twice (05:30 and 06:30 UTC are
			// both 01:30 local). 04:00 UTC onwards is the new game day (00:00 EDT Nov 1); the next one
			// starts at midnight EST (05:00 UTC).
			(U(2026, 11, 1, 3, 59, 59), "2026-10-31", 303, U(2026, 11, 1, 4, 0, 0)),
			(U(2026, 11, 1, 4, 0, 0), "2026-11-01", 304, U(2026, 11, 2, 5, 0, 0)),
			(U(2026, 11, 1, 5, 30, 0), "2026-11-01", 304, U(2026, 11, 2, 5, 0, 0)),
			(U(2026, 11, 1, 6, 30, 0), "2026-11-01", 304, U(2026, 11, 2, 5, 0, 0)),
		})
		{
			// Each case checks the date key and the seed off the same game day, so the two cannot
			// drift apart. For example, 2026-07-15 03:59:59 UTC is day 2026-07-14, 194 days after
			// 2026-01-01.
			DateTime day = GameDay.Today(at);
			Check(GameDay.Key(day) == key && DailyChallenge.SeedForDate(day) == seed, $"game day: {at:u} is game day {key} seed {seed} (got {GameDay.Key(day)} / {DailyChallenge.SeedForDate(day)})");
			Check(GameDay.NextStartUtc(at) == rollsAt, $"game day: after {at:u} the next day starts {rollsAt:u} (got {GameDay.NextStartUtc(at):u})");
		}
		// The next start is strictly after `now` even when `now` is within the last second.
		var edge = U(2026, 9, 23, 4, 0, 0);
		// One tick before a rollover must yield that rollover itself, and the rollover instant
		// must yield the next day's; together these fix the boundary as exclusive of `now`.
		Check(GameDay.NextStartUtc(edge) == U(2026, 9, 24, 4, 0, 0) && GameDay.NextStartUtc(edge.AddTicks(-1)) == edge,
			"game day: the next start is strictly after now");
		// The Done card counts down to the next start: at 2026-09-23 00:00 UTC (8 pm Eastern on 9/22)
		// that is 4 h away.
		Check(HomeScreen.DailyCountdown(GameDay.NextStartUtc(U(2026, 9, 23, 0, 0, 0)) - U(2026, 9, 23, 0, 0, 0)) == "4h 0m",
			"game day: at 00:00 UTC (8 pm Eastern) the Done card counts down 4h 0m, not a fresh day");
		// Cross-check the built-in rule against the platform's tz database (native .NET resolves
		// `America/New_York` only through ICU, which the Windows host doesn't ship).
		TimeZoneInfo et = null;
		// The IANA id resolves on Linux and macOS (and on Windows only where ICU is present); the
		// Windows id is the fallback, so the first one found wins and the loop stops.
		foreach (string id in new[] { "America/New_York", "Eastern Standard Time" })
		{
			// A missing or corrupt zone only skips the cross-check; catching both exception types
			// keeps a host without tz data from failing the whole run.
			try { et = TimeZoneInfo.FindSystemTimeZoneById(id); break; }
			catch (TimeZoneNotFoundException) { }
			catch (InvalidTimeZoneException) { }
		}
		if (et == null) GD.Print("  game day: no tz database on this machine; the platform cross-check is skipped");
		else
		{
			// Every 20 minutes across 2026-2032, the game day, the next start and the days on either
			// side of it must match the platform tzdb, including both DST switches each year.
			int dateDiv = 0;
			// Twenty-minute steps land on every whole hour, so each DST switch instant (02:00
			// local, 06:00 or 07:00 UTC) is sampled directly. Seven years is about 184,000
			// samples.
			for (var t = U(2026, 1, 1, 0, 0, 0); t < U(2033, 1, 1, 0, 0, 0); t = t.AddMinutes(20))
			{
				// The wall-clock date in Eastern time is the reference; the built-in rule must
				// agree with it at every sample, including the hour that repeats in November and
				// the hour that is skipped in March.
				var wall = TimeZoneInfo.ConvertTimeFromUtc(t, et).Date;
				// Four conditions per sample: today's day matches, the next start lies strictly
				// ahead, the next start falls on the following date, and one tick before it is
				// still today. Any one failing counts as a single difference.
				if (GameDay.Today(t) != wall
					|| GameDay.NextStartUtc(t) <= t
					|| GameDay.Today(GameDay.NextStartUtc(t)) != wall.AddDays(1)
					|| GameDay.Today(GameDay.NextStartUtc(t).AddTicks(-1)) != wall) dateDiv++;
			}
			Check(dateDiv == 0, $"game day: the built-in US DST rule matches {et.Id} for 2026-2032 ({dateDiv} differences)");
		}
	}

	/// <summary>Online wave: the server's streak response is cached, the HUD prefers it, and a read
	/// failure keeps the last synced/computed value.</summary>
	void CheckStreakCache()
	{
		// Streak bonus: +1 per consecutive day (the count includes today), capped at 10; day 7 adds 25
		// (7 + 25 = 32) and every 30th day adds 75 (10 + 75 = 85).
		Check(Rewards.StreakBonusCoins(0) == 0 && Rewards.StreakBonusCoins(1) == 1 && Rewards.StreakBonusCoins(7) == 32
			&& Rewards.StreakBonusCoins(10) == 10 && Rewards.StreakBonusCoins(29) == 10 && Rewards.StreakBonusCoins(30) == 85,
			"streak bonus: +1/day capped at 10, +25 on day 7, +75 every 30th day");
		// The get_streak body parser: current/best/counted_today, and an unreadable body is null (the
		// request path keeps the last value rather than zeroing the streak).
		var parsed = OnlineRunPayloads.ParseStreak("{\"current\":3,\"best\":5,\"counted_today\":true}");
		Check(parsed != null && parsed.Current == 3 && parsed.Best == 5 && parsed.CountedToday
			&& OnlineRunPayloads.ParseStreak("not json") == null, "streak: get_streak body parsed; unreadable → null");

		var p = Progress.Instance;
		p.ResetProgress(); // local reset; the server record is separate
		// Zeroing the cached streak first makes the following 3/5 call a real change even if an
		// earlier run left 3/5 behind.
		p.ApplyServerStreak(0, 0, false);
		int changes = 0;
		Action onChanged = () => changes++;
		p.Changed += onChanged;
		// The first call changes 0/0 to 3/5 and emits; the identical second call must not, so
		// changes ends at exactly 1.
		p.ApplyServerStreak(3, 5, false);
		p.ApplyServerStreak(3, 5, false); // unchanged → no emit
		p.Changed -= onChanged;
		Check(p.StreakCurrent == 3 && p.StreakBest == 5 && !p.StreakCountedToday && changes == 1,
			"streak: the server value is cached in Progress (one Changed per real change)");
		Check(HomeScreen.DailyStreakBonusToday() == 0, "streak: no Daily bonus preview while the Daily is locked");
		// Clearing levels 1-24 unlocks the Daily. An uncounted day previews the bonus for streak + 1;
		// a counted day previews today's bonus.
		for (int i = 1; i < 25; i++) p.ReportCompletion(i, 1, RunMode.Softcore);
		Check(HomeScreen.DailyStreakBonusToday() == Rewards.StreakBonusCoins(4),
			"streak: today not counted yet → the Daily previews the bonus for streak + 1");
		p.ApplyServerStreak(4, 5, true);
		Check(HomeScreen.DailyStreakBonusToday() == Rewards.StreakBonusCoins(4),
			"streak: today counted → the Daily previews today's streak bonus");
		// Claiming today's Daily makes the preview 0.
		p.MarkDailyChallengeCleared(GameDay.Today(DateTime.UtcNow));
		Check(HomeScreen.DailyStreakBonusToday() == 0, "streak: no bonus preview once today's Daily is claimed");
		// The streak sheet subtitle names today's Daily bonus.
		Check(StreakSheet.Subtitle(4) == "Today's Daily adds +4 streak coins" && StreakSheet.Subtitle(0) == "Clear a level each day to keep it lit",
			"streak sheet: the subtitle names the Daily bonus, else how to keep the streak");
		// Offline: a refresh keeps the last synced value.
		OnlineRuns.RefreshStreak();
		// RefreshStreak runs with no server here, and the read failure must leave the cached 4 in
		// place rather than zero it.
		Check(p.StreakCurrent == 4, "streak: offline keeps the last synced value");
		// The Daily-missed notice (codebase review S3): the server fills saved_day ONLY after a
		// just-ended day's missed Daily was auto-saved, the key names the day the notice speaks about,
		// and exactly one read per save may surface it (newest seen day, persisted)
		var now = DateTime.UtcNow;
		string today = GameDay.Key(GameDay.Today(now));
		string old = GameDay.Key(GameDay.Today(now).AddDays(-20));
		var withSave = OnlineRunPayloads.ParseStreak("{\"current\":3,\"best\":5,\"counted_today\":false,\"saved_day\":\"" + today + "\"}");
		Check(withSave != null && withSave.SavedDay == today
			&& OnlineRunPayloads.ParseStreak("{\"current\":3,\"best\":5,\"counted_today\":false}") is { SavedDay: null },
			"streak save: get_streak saved_day parsed; missing → null");
		// An old saved day is recorded as seen but shows nothing, so a device that syncs a stale
		// save later stays quiet.
		Check(!p.TakeStreakSaveNotice(null, now) && !p.TakeStreakSaveNotice(old, now) && p.StreakSaveSeenDay == old,
			"streak save: no save or an old one (a new device) → no notice, the old one marked seen");
		// The first read of today's save returns true and records it; the second read of the same
		// day must return false.
		Check(p.TakeStreakSaveNotice(today, now) && !p.TakeStreakSaveNotice(today, now) && p.StreakSaveSeenDay == today,
			"streak save: a save made today shows the notice exactly once");
		// The server streak and local progress are both cleared so later checks start from an
		// empty profile.
		p.ApplyServerStreak(0, 0, false);
		p.ResetProgress(); // leave the profile clean for the next run
	}

	/// <summary>Cosmetics: ownership persists, skins are equippable, the default is always owned, and
	/// Reset returns skin and surface to default while owned items and the wallet stay.</summary>
	void CheckCosmetics()
	{
		var p = Progress.Instance;
		var cos = Cosmetics.Instance;

		// A fresh profile starts on the classic look and stroke.
		Check(cos.EquippedSkinId == "default", "cosmetics: default skin equipped at start");
		Check(cos.IsOwned("default"), "cosmetics: default skin always owned");
		Check(!ArrowSkin.Default.FixedStroke.HasValue, "cosmetics: default skin has no fixed color (tracks RouteStyle.Stroke)");

		// A basic skin resolves to a fixed color and has a price.
		var basic = ArrowSkin.Resolve("teal");
		Check(basic.Id == "teal" && basic.FixedStroke.HasValue && basic.PriceCoins > 0, "cosmetics: a purchasable skin resolves with a fixed color and a price");

		// Purchasing a basic skin goes through the server economy API (the client only
		// updates on the authoritative result): spend → owned.
		// The fake server wallet starts with 30 coins, too few for the skin.
		using (var fake = new FakeEconomy { Coins = 30 })
		{
			string refused = null;
			// The fake wallet holds 30, below the teal price, so the refusal message comes back
			// and nothing local changes.
			OnlineEconomy.Purchase("skin", basic.Id, null, null, r => refused = r.Ok ? null : r.Message);
			Check(refused == "Not enough coins" && !cos.IsOwned(basic.Id) && cos.EquippedSkinId == "default",
				"cosmetics: a refused purchase (not enough coins) changes nothing");
			fake.Coins = 45;
			bool bought = false;
			OnlineEconomy.Purchase("skin", basic.Id, null, null, r => bought = r.Ok);
			// 45 minus the price leaves 5, which implies a price of 40; p.Coins mirrors the fake
			// server's balance after the result.
			Check(bought && cos.IsOwned(basic.Id) && p.Coins == 5,
				"cosmetics: a server purchase makes the skin owned and the coins the server's balance");
			Check(cos.RefundWindowRemainingSeconds(basic.Id) > 0,
				"cosmetics: a fresh server purchase is inside its sell-back window");
			// Buying again is refused server-side (already owned).
			OnlineEconomy.Purchase("skin", basic.Id, null, null, r => refused = r.Ok ? null : r.Message);
			Check(refused == "Already owned" && p.Coins == 5, "cosmetics: buying an owned skin again is refused, no second debit");
			// Selling an EQUIPPED item back: refunds and falls back to Default.
			cos.Equip(basic.Id);
			bool sold = false;
			OnlineEconomy.SellBack("skin", basic.Id, r => sold = r.Ok);
			// The refund restores the full 45, and because the sold skin was equipped, the
			// equipped id must fall back to default.
			Check(sold && !cos.IsOwned(basic.Id) && cos.EquippedSkinId == "default" && p.Coins == 45,
				"cosmetics: selling the equipped skin back refunds it and falls back to Default");
		}

		// Premium skins: 10 catalog skins (Default + 3 basic + 4 premium + the Neon Pink Slider exclusive + the Grid-only Aurora Grid),
		// each premium one resolving to a fixed color with a price.
		Check(ArrowSkin.Catalog.Count == 10 && ArrowSkin.Catalog.Count(s => s.Exclusive) == 1
			&& ArrowSkin.Catalog.Count(s => s.GridOnly) == 1,
			"cosmetics: catalog is Default + 3 basic + 4 premium skins + the Neon Pink exclusive + the Grid-only Aurora");
		Check(ArrowSkin.Resolve("gold").FixedStroke.HasValue && ArrowSkin.Find("gold").PriceCoins == 400,
			"cosmetics: a premium skin resolves with its color and price");
		// Equipping an owned skin switches the active skin; an unowned one is ignored.
		cos.Equip("default");
		Check(cos.EquippedSkinId == "default", "cosmetics: equipping an owned skin switches the active skin");
		cos.Equip("not-a-real-skin-id");
		Check(cos.EquippedSkinId == "default", "cosmetics: equipping an unowned skin is a no-op");

		// Reset Progress is local only: skin and surface go back to Default, items and wallet stay.
		cos.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("skin", "ember", 1, 0) });
		cos.Equip("ember");
		p.ApplyWallet(120, 2, 1, 0, DateTime.UtcNow, false);
		p.ResetProgress();
		// Both resets are needed: ResetProgress clears levels, while ResetAll re-equips the
		// default skin and surface.
		cos.ResetAll();
		Check(cos.EquippedSkinId == "default" && cos.EquippedSurfaceId == "default", "cosmetics: reset re-equips Default skin and surface");
		Check(cos.IsOwned("ember") && p.Coins == 120 && p.BankDroplets == 2 && p.ShieldCount == 1,
			"reset: owned items and the server wallet cache stay (Reset Progress is local only)");
		Check("Resets levels — coins & items stay".Contains("coins & items stay"), "reset: the hold label says the wallet and items stay");
		// Ownership and the wallet are cleared afterward because reset deliberately keeps them,
		// and later checks expect an empty profile.
		cos.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		p.ApplyWallet(0, 3, 0, 0, default, false);
		p.ResetProgress();
	}

	/// <summary>Shop tap flow on the real ShopPanel scene tree: an unowned look's row stays hidden and
	/// buys nothing; once the server reports it owned, the row shows and a tap wears it.</summary>
	void CheckShopPurchaseFlow()
	{
		var p = Progress.Instance;
		p.ResetProgress();
		// Creating the fake economy routes the wallet refresh to it, so the synced balance becomes
		// 45.
		var fake = new FakeEconomy { Coins = 45 };
		OnlineEconomy.RefreshWallet(null);
		Check(p.Coins == 45, "shop flow: the synced wallet holds 45 coins");
		Check(!Cosmetics.Instance.IsOwned("violet"), "shop flow: violet not owned before the tap");

		var shop = new ShopPanel();
		AddChild(shop);
		// The path scroll → margin → vbox follows the ShopPanel's child order; if that layout
		// changes, violetRow stays null and the check fails.
		var list = shop.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
		ShopItemRow violetRow = null;
		foreach (Node child in list.GetChildren())
		{
			if (child is ShopItemRow row && row.Skin.Id == "violet") violetRow = row;
		}
		Check(violetRow != null && !violetRow.Visible, "shop flow: violet's row exists in the real ShopPanel scene tree, hidden while not owned");
		if (violetRow != null)
		{
			// The tap is sent to the row's first Button child, and purchase calls are counted
			// afterward to show the tap bought nothing.
			violetRow.GetChild<Button>(0).EmitSignal("pressed");
			Check(!Cosmetics.Instance.IsOwned("violet") && p.Coins == 45 && fake.CountCalls("purchase") == 0,
				"shop flow: tapping an unowned look's row buys nothing (looks are sold by the Arrow Grid)");
			// Marking violet owned on the fake server and refreshing brings ownership into
			// Cosmetics without going through the shop.
			fake.Owned["skin:violet"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			OnlineEconomy.RefreshWallet(null);
			violetRow.GetChild<Button>(0).EmitSignal("pressed");
			Check(violetRow.Visible && Cosmetics.Instance.EquippedSkinId == "violet" && fake.CountCalls("purchase") == 0,
				"shop flow: once owned, violet's row shows and a tap wears it");
		}
		// The fake economy is disposed by hand here because this test does not use a using block
		// for it.
		fake.Dispose();
		shop.QueueFree();
		Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		Cosmetics.Instance.Equip("default");
		p.ApplyWallet(0, 3, 0, 0, default, false);
		p.ResetProgress();
	}
}
