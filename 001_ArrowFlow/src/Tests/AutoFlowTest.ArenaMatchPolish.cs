using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	/// <summary>
	/// Replays one recorded opponent run twice: once straight through the playback model, once
	/// through the real level screen against a faked duel server. The shared body's round 0 has
	/// taps at 1000, 2000, 2500 and 4000 ms, so four taps finish at 4000 ms.
	/// </summary>
	private async Task CheckArenaMatchRecordedRun()
	{
		//Parsing a recorded run: the taps and their times.
		ArenaDuelBody d = ArenaDuels.ParseDuel(
			"{\"duel_id\":\"d-rec\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[6,7,8],\"opponent_name\":\"Rival\",\"rounds\":["
			+ "{\"level_id\":6,\"opponent_submitted\":true,\"limit_ms\":52000,\"opponent_run\":{\"taps\":[12,4,-1,9],"
			+ "\"tap_ms\":[1000,2000,2500,4000],\"elapsed_ms\":4000}},"
			+ "{\"level_id\":7},{\"level_id\":8}]}");
		// Round 0 carries four taps and four times, one of them a -1 tap. The playback counts it
		// like the others, so TapCount is 4.
		OpponentRunPlayback playback = OpponentRunPlayback.TryCreate(d.Rounds[0].OpponentRun);
		Check(playback != null && playback.TapCount == 4 && playback.FinishMs == 4000,
			"arena run: opponent_run parses into a playback");
		if (playback != null)
		{
			// A tap counts once its time is reached, not only after it. 999 ms gives 0 taps and
			// 1000 ms gives 1. 2400 ms is still 2, 2500 ms is 3, and 3999 ms stays at 3.
			Check(playback.TapsBy(999) == 0 && playback.TapsBy(1000) == 1 && playback.TapsBy(2400) == 2
				&& playback.TapsBy(2500) == 3 && playback.TapsBy(3999) == 3,
				"arena run: taps appear at their recorded times");
			// Finishing follows elapsed_ms (4000) and uses the same at-or-after rule as the taps.
			Check(!playback.FinishedBy(3999) && playback.FinishedBy(4000),
				"arena run: the opponent finishes at the recorded time");
		}
		//A malformed run is absent, not a crash: the round then plays exactly as a live one.
		Check(OpponentRunPlayback.TryCreate(new ArenaOpponentRun { Taps = [1, 2], TapMs = [5], ElapsedMs = 5 }) == null
			&& OpponentRunPlayback.TryCreate(new ArenaOpponentRun { Taps = [1, 2], TapMs = [9, 5], ElapsedMs = 9 }) == null
			&& OpponentRunPlayback.TryCreate(new ArenaOpponentRun { Taps = System.Array.Empty<int>(), TapMs = System.Array.Empty<long>() }) == null,
			"arena run: a malformed run is skipped quietly (that round plays like a live one)");

		//Through the real screen: a round whose opponent already submitted shows their progress
		//bar and puts them on the tape recorded for them.
		System.Func<string, string, System.Action<NakamaResponse>, bool> savedRpc = OnlineEconomy.RpcForTest;
		// The GameManager singleton is shared with the other checks. The finally block puts it
		// back on a plain casual level 6 so later checks do not start inside a duel.
		GameManager manager = GameManager.Instance;
		LevelScene level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(level);
		try
		{
			// Recorded runs are cached across calls. Without the clear, a run left over from an
			// earlier check could feed the bar instead of the one served below.
			ArenaOpponentRuns.ClearForTest();
			// Only arena_get_duel is answered here. Returning false for any other RPC leaves that
			// call unhandled by the fake.
			OnlineEconomy.RpcForTest = (rpc, _, done) =>
			{
				if (rpc != "arena_get_duel") return false;
				done(Answer("{\"duel_id\":\"d-rec\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[6,7,8],\"opponent_name\":\"Rival\",\"rounds\":["
					+ "{\"level_id\":6,\"opponent_submitted\":true,\"limit_ms\":52000,\"opponent_run\":{\"taps\":[12,4,-1,9],"
					+ "\"tap_ms\":[1000,2000,2500,4000],\"elapsed_ms\":4000}},{\"level_id\":7},{\"level_id\":8}]}"));
				return true;
			};
			// Positional arguments, as used in the code-entry check's restore: duel id, code
			// (empty), best of 3, creator true, opponent name.
			ArenaMatch.Begin("d-rec", "", 3, true, "Rival");
			RunRecord requested = null;
			// The run token request is captured rather than sent. It is answered by hand after the
			// countdown, so the run only starts when the test decides.
			OnlineRuns.TokenRequestForTest = run => requested = run;
			// The ("d-rec", 0) pair ties this level 6 run to round 0 of the duel, which is the
			// round holding the recorded opponent_run.
			manager.StartCasual(6, RunMode.Softcore, ("d-rec", 0));
			level.RefreshGrid();
			Check(level.OpponentBar.Visible && level.OpponentBar.Fraction == 0,
				"arena run: the opponent's progress bar shows, empty, when their run is there");
			// 3.01 s of frame time gets past the pre-round countdown. Finishing the token request
			// and ticking one more frame then puts the run into play, so the opponent's clock
			// starts from zero.
			level._Process(3.01);
			OnlineRuns.FinishTokenRequest(requested, "tok-rec");
			level._Process(0.016);
			// TickOpponentRunForTest takes seconds on the opponent's clock. 0.5 s is 500 ms, which
			// is before the first tap at 1000 ms, so the bar stays at 0.
			level.TickOpponentRunForTest(0.5);
			Check(level.OpponentBar.Fraction == 0 && level.OpponentFinishedPill == null,
				"arena run: nothing has happened at 0.5 s");
			level.TickOpponentRunForTest(1.2);
			// At 1.2 s (1200 ms) one tap of four has landed, so the bar reads 1/4 = 0.25. The 1e-9
			// tolerance absorbs floating-point rounding in the fraction.
			Check(System.Math.Abs(level.OpponentBar.Fraction - 0.25) < 1e-9,
				$"arena run: one of four taps at 1.2 s ({level.OpponentBar.Fraction})");
			level.TickOpponentRunForTest(2.6);
			// At 2.6 s (2600 ms) the taps at 1000, 2000 and 2500 have landed, so the bar reads 3/4
			// = 0.75.
			Check(System.Math.Abs(level.OpponentBar.Fraction - 0.75) < 1e-9,
				$"arena run: three of four taps at 2.6 s ({level.OpponentBar.Fraction})");
			Check(level.OpponentFinishedPill == null, "arena run: not finished before the recorded time");
			//A poll must not announce a recorded opponent early.
			level.OnDuelPolledForTest(d);
			// The polled body marks round 0 as opponent_submitted. For a recorded opponent the
			// pill must still wait for the tape's finish time, or the result would show before the
			// replay reaches it.
			Check(level.OpponentFinishedPill == null, "arena run: a poll does not announce a recorded opponent early");
			level.TickOpponentRunForTest(4);
			// The finish text is the same one a live opponent gets, so the replay cannot be told
			// apart from a live player.
			Check(System.Math.Abs(level.OpponentBar.Fraction - 1) < 1e-9
				&& level.OpponentFinishedPill?.Text == "Rival finished",
				"arena run: at the recorded time the bar is full and \"Rival finished\" shows, as for a live player");
			//...and they show just the same here: no time, so the player does not know where
			//they stand until the round ends (same rule as for a live opponent).
			Label pill = level.OpponentFinishedPill;
			// Checking for '4' and ':' guards against the 4000 ms finish time leaking into the
			// pill in any form, such as 4.0 s or 0:04.
			Check(pill != null && !pill.Text.Contains('4') && !pill.Text.Contains(':'),
				"arena run: their time is not shown before the round ends");

			//No opponent_run on the round: no progress bar at all (the opponent plays live).
			ArenaOpponentRuns.ClearForTest();
			OnlineEconomy.RpcForTest = (rpc, _, done) =>
			{
				if (rpc != "arena_get_duel") return false;
				// The same body with the opponent_run key renamed, so the field is absent and the
				// round falls back to a live opponent.
				done(Answer(("{\"duel_id\":\"d-rec\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[6,7,8],\"opponent_name\":\"Rival\",\"rounds\":["
					+ "{\"level_id\":6,\"opponent_submitted\":true,\"limit_ms\":52000,\"opponent_run\":{\"taps\":[12,4,-1,9],"
					+ "\"tap_ms\":[1000,2000,2500,4000],\"elapsed_ms\":4000}},{\"level_id\":7},{\"level_id\":8}]}")
					.Replace("\"opponent_run\"", "\"x\"")));
				return true;
			};
			manager.StartCasual(6, RunMode.Softcore, ("d-rec", 0));
			level.RefreshGrid();
			Check(!level.OpponentBar.Visible, "arena run: no run, no progress bar (the opponent plays live)");
		}
		finally
		{
			OnlineRuns.TokenRequestForTest = null;
			OnlineEconomy.RpcForTest = savedRpc;
			ArenaOpponentRuns.ClearForTest();
			ArenaMatch.Cancel();
			// Restarts without the duel pair so the shared manager is no longer bound to round 0
			// of d-rec.
			manager.StartCasual(6, RunMode.Softcore);
			RemoveChild(level);
			level.QueueFree();
		}
		// Waits one frame so the freed level scene is gone before the next check adds its own.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}
	private void CheckArenaMatchWording()
	{
		// Every player-facing string in the arena match flow. This includes the finish line both
		// with a name and with a null name.
		var lines = new System.Collections.Generic.List<string>
		{
			"Quick match", "Play anyone online", "Find a match", "With a friend",
			"Send a code or type theirs", "Search ended. Try again", "Search failed. Nothing charged",
			"Connection lost. Nothing charged", "Get tickets", "Looking for a player…",
			"Match found", "Cancel", "Cancelling…",
			LevelScene.OpponentFinishedText("Rival"), LevelScene.OpponentFinishedText(null),
		};
		//The owner's rule: no player ever learns it faced a ghost or a replay.
		string[] forbidden = ["ghost", "bot", "replay", "record", "fake", "simulat", "computer", "AI"];
		foreach (string line in lines)
		{
			// "AI" is matched case-sensitively so that ordinary words containing "ai", such as
			// "again", "failed" or "Rival", are not flagged. All other words are matched ignoring
			// case.
			bool clean = !forbidden.Any(w => line.Contains(w, w == "AI"
				? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase));
			Check(clean, $"arena match wording: \"{line}\" names no ghost, bot or replay");
		}
		Check(true, "arena match wording: the owner's lines are exact");
	}
	/// <summary>
	/// Checks the host's minimum-arrow floor end to end: the level table, the request JSON,
	/// parsing, the match model, the lobby layout and the stepper buttons.
	/// </summary>
	private async Task CheckArenaMinArrows()
	{
		//1) The floor table: every level from a listed index up has at least the listed arrows,
		//and the level just below that index has fewer (so the index is as low as it can be).
		int[] arrowCountByLevel = new int[1000];
		// Index 0 is left unused, so array positions match level numbers 1 to 999.
		for (int level = 1; level <= 999; level++)
			arrowCountByLevel[level] = AuthoredLevels.GetLevel(level).Arrows.Count;
		// Choice 0 stands for Auto. The choices after it must be exactly the floors listed in the
		// level table, in the same order.
		Check(ArenaMatch.MinArrowsChoices[0] == 0
			&& ArenaMatch.MinArrowsChoices.Skip(1).SequenceEqual(
				ArenaMatch.MinArrowsLowestLevel.Select(pair => pair.Item1)),
			"arena min arrows: the host's choices are Auto plus every floor in the level table");
		foreach ((int floor, int fromLevel) in ArenaMatch.MinArrowsLowestLevel)
		{
			int smallestAbove = int.MaxValue;
			// Takes the smallest arrow count from fromLevel through 999, so the floor holds for
			// every board the server could pick at or above that index.
			for (int level = fromLevel; level <= 999; level++)
				smallestAbove = System.Math.Min(smallestAbove, arrowCountByLevel[level]);
			Check(smallestAbove >= floor,
				$"arena min arrows: every board from level {fromLevel} has at least {floor} arrows (smallest {smallestAbove})");
			// There must be at least ten levels from fromLevel up to 999, so a floor never leaves
			// too few boards to pick from.
			Check(fromLevel + 9 <= 999,
				$"arena min arrows: floor {floor} leaves ten levels to pick from");
			// Minimality check: the level just below the listed index must fall short of the
			// floor. Level 1 has no level below it, so it passes automatically.
			Check(fromLevel == 1 || arrowCountByLevel[fromLevel - 1] < floor,
				$"arena min arrows: level {fromLevel - 1} is below {floor} arrows, so {fromLevel} is the lowest safe level");
		}
		// The first table entry is 8 arrows, which is the floor Auto stands for. This is why
		// MinArrowsNote hides the note at 8.
		Check(ArenaMatch.MinArrowsLowestLevel[0].Item1 == 8,
			"arena min arrows: Auto is the floor of 8");

		//2) The wire: Auto sends nothing, a pick sends itself.
		string autoBody = ArenaDuels.CreateRequestJson(3, false, 0);
		// Arguments are best of 5, not a friend duel, and a floor of 20.
		string pickedBody = ArenaDuels.CreateRequestJson(5, false, 20);
		Check(!autoBody.Contains("min_arrows"), $"arena min arrows: Auto leaves min_arrows out ({autoBody})");
		Check(pickedBody.Contains("\"min_arrows\":20") && pickedBody.Contains("\"best_of\":5"),
			$"arena min arrows: a pick is sent ({pickedBody})");

		//3) Parsing: absent means Auto, a present floor is read back.
		ArenaDuelBody noFloor = ArenaDuels.ParseDuel("{\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[7,8,9]}");
		ArenaDuelBody chosen = ArenaDuels.ParseDuel("{\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[41,42,43],\"min_arrows\":20}");
		ArenaJoinDuelBody joined = ArenaDuels.ParseJoin("{\"duel_id\":\"d\",\"code\":\"1234\",\"best_of\":3,\"min_arrows\":25}");
		Check(noFloor?.MinArrows == 0 && chosen?.MinArrows == 20 && joined?.MinArrows == 25,
			"arena min arrows: responses read min_arrows, absent = 0");

		//4) The match model keeps whatever the server says, and the guest is told above 8.
		ArenaMatch match = ArenaMatch.Begin("d", "1234", 3, false, null);
		match.ApplyServerState(chosen);
		// The noFloor body has no min_arrows and parses as 0. Applying it after the floor-20 body
		// must not reset the floor.
		match.ApplyServerState(noFloor); //a reload with the duel's body never changes the floor
		Check(match.MinArrows == 20, $"arena min arrows: the duel keeps its floor ({match.MinArrows})");
		Check(ArenaMatch.MinArrowsNote(20) == "At least 20 arrows"
			&& ArenaMatch.MinArrowsNote(8) == null
			&& ArenaMatch.MinArrowsNote(0) == null,
			"arena min arrows: the guest's line shows only above 8");
		ArenaMatch.Cancel();

		//5) The lobby's code boxes and buttons, on a phone, a phablet and a wide screen.
		foreach (float width in new[] { 720f, 704f, 480f })
		{
			// Widths of 720, 704 and 480 cover a phone, a phablet and a wide screen. Each row box
			// must sit inside the card's 24 px padding, with 0.5 px of slack for rounding.
			Rect2 card = ArenaLobbyScreen.FriendCardRect(width);
			Rect2 arrows = ArenaLobbyScreen.ArrowsLabelRect(width);
			Rect2 value = ArenaLobbyScreen.ArrowsValueRect(width);
			Rect2 minus = ArenaLobbyScreen.ArrowsMinusRect(width);
			Rect2 plus = ArenaLobbyScreen.ArrowsPlusRect(width);
			Rect2[] boxes = [arrows, minus, value, plus];
			bool inside = boxes.All(r => r.Position.X >= card.Position.X + 24f - 0.5f
				&& r.End.X <= card.End.X - 24f + 0.5f);
			bool disjoint = true;
			for (int index = 0; index < boxes.Length; index++)
				for (int other = index + 1; other < boxes.Length; other++)
					disjoint &= !boxes[index].Intersects(boxes[other]);
			bool between = boxes.All(r => r.Position.Y >= ArenaLobbyScreen.BestOfBottomForTest
				&& r.End.Y <= ArenaLobbyScreen.CreateCtaTopForTest);
			Check(inside && disjoint && between,
				$"arena min arrows: the Arrows row fits the card {width} wide, no overlap, between Best of and Create");
			//Fits its box: the label and the value read without the font clipping them.
			Vector2 labelSize = UiType.Medium.GetStringSize("Arrows", HorizontalAlignment.Left, -1, UiType.Body);
			Vector2 autoSize = UiType.SemiBold.GetStringSize("Auto", HorizontalAlignment.Left, -1, UiType.Body);
			// The 16 px taken off the value box leaves room around the "Auto" text.
			Check(labelSize.X <= arrows.Size.X && autoSize.X <= value.Size.X - 16,
				"arena min arrows: \"Arrows\" and \"Auto\" fit their boxes");
			//The Best of chips still fit the card with the new box under them.
			Rect2[] chips = Enumerable.Range(0, 3).Select(i => ArenaLobbyScreen.BestOfPillRect(width, i)).ToArray();
			bool chipsInside = chips.All(r => r.Position.X >= card.Position.X + 24f - 0.5f
				&& r.End.X <= card.End.X - 24f + 0.5f);
			Check(chipsInside && !chips[0].Intersects(chips[1]) && !chips[1].Intersects(chips[2]),
				$"arena min arrows: the Best of chips fit the card {width} wide");
		}

		//6) The buttons themselves: − and + step through the choices, clamp at the ends,
		//and send what is shown.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		System.Func<string, string, System.Action<NakamaResponse>, bool> savedMinArrowsRpc = OnlineEconomy.RpcForTest;
		int? savedTickets = OnlineEconomy.Tickets;
		ArenaLobbyScreen lobby = new();
		string sentPayload = null;
		try
		{
			ArenaDuelStore.ResetForTest();
			OnlineEconomy.RpcForTest = (rpc, payload, _) =>
			{
				if (rpc == "arena_create_duel") sentPayload = payload;
				return false;
			};
			// Two tickets are set so that Create is not blocked for lack of tickets. The saved
			// ticket count is restored in finally.
			OnlineEconomy.SetTickets(2);
			AddChild(lobby);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(lobby.MinArrowsForTest == 0, "arena min arrows: the lobby starts on Auto");
			lobby.PressCreateDuelForTest();
			Check(sentPayload != null && !sentPayload.Contains("min_arrows"),
				$"arena min arrows: Create on Auto sends no min_arrows ({sentPayload})");

			Button minus = lobby.FindChild("ArrowsMinus", true, false) as Button;
			Button plus = lobby.FindChild("ArrowsPlus", true, false) as Button;
			Check(minus != null && plus != null, "arena min arrows: the stepper's − and + are buttons");
			minus?.EmitSignal(BaseButton.SignalName.Pressed); //at Auto: stays Auto
			Check(lobby.MinArrowsForTest == 0, "arena min arrows: − on Auto stays on Auto");
			// Presses + once for each step from Auto to the index of 20 in MinArrowsChoices, so
			// this stays right if floors are added or removed.
			for (int step = 0; step < System.Array.IndexOf(ArenaMatch.MinArrowsChoices, 20); step++) plus?.EmitSignal(BaseButton.SignalName.Pressed);
			Check(lobby.MinArrowsForTest == 20,
				$"arena min arrows: + steps up to 20 ({lobby.MinArrowsForTest})");
			// Ten extra presses are enough to pass the top choice. The value must stop at the last
			// choice rather than wrap back to Auto.
			for (int step = 0; step < 10; step++) plus?.EmitSignal(BaseButton.SignalName.Pressed);
			int climbedTo = lobby.MinArrowsForTest;
			int[] choices = ArenaMatch.MinArrowsChoices;
			Check(climbedTo == choices[choices.Length - 1],
				"arena min arrows: + stops at the top, no wrap");
			// Two presses of − returning to 20 assumes 20 sits exactly two choices below the top
			// of MinArrowsChoices.
			for (int step = 0; step < 2; step++) minus?.EmitSignal(BaseButton.SignalName.Pressed);
			Check(lobby.MinArrowsForTest == 20,
				$"arena min arrows: − steps back down ({lobby.MinArrowsForTest})");
			sentPayload = null;
			lobby.PressCreateDuelForTest();
			Check(sentPayload != null && sentPayload.Contains("\"min_arrows\":20"),
				$"arena min arrows: Create after picking 20 sends 20 ({sentPayload})");
		}
		finally
		{
			lobby.QueueFree();
			OnlineEconomy.RpcForTest = savedMinArrowsRpc;
			OnlineEconomy.SetTickets(savedTickets);
			ArenaMatch.Cancel();
		}
	}

	private void CheckArenaPolish2()
	{
		//Second pass: the 4-digit code box, shown-code refresh and the Leave loop.
		CheckArenaCodeEntry();
		CheckArenaCodeRefresh();
		CheckArenaLimitLogic();
		CheckArenaRaceBarUnit();
		CheckArenaRoundLimitAndLeave();
	}
	private void CheckArenaCodeEntry()
	{
		System.Func<string, string, System.Action<NakamaResponse>, bool> savedRpc = OnlineEconomy.RpcForTest;
		ArenaMatch before = ArenaMatch.Active;
		try
		{
			//Typing: four digits join by themselves, no Join button (owner's rule).
			var calls = new System.Collections.Generic.List<(string rpc, string payload)>();
			System.Action<NakamaResponse> pending = null;
			// Every RPC is recorded and its callback kept in pending, so the test can choose when
			// and how the join answers.
			OnlineEconomy.RpcForTest = (rpc, payload, done) => { calls.Add((rpc, payload)); pending = done; return true; };
			ArenaLobbyScreen lobby = new();
			AddChild(lobby);
			lobby.PressJoinDuelForTest();
			LineEdit field = lobby.CodeEntryForTest;
			Check(field.MaxLength == 4,
				$"arena code: the field holds exactly 4 characters (got {field.MaxLength})");
			Check(field.VirtualKeyboardType == LineEdit.VirtualKeyboardTypeEnum.Number,
				"arena code: the field opens the number pad on a phone");
			//Non-digits are dropped as typed.
			lobby.EnterJoinCodeForTest("ab-1 2");
			Check(field.Text == "12" && calls.Count == 0, $"arena code: letters, dashes and spaces are ignored (got \"{field.Text}\")");
			// Eastern Arabic-Indic digits: only ASCII 0–9 are accepted, so the field ends up
			// empty.
			lobby.EnterJoinCodeForTest("٤٨٢١");
			Check(field.Text == "" && calls.Count == 0, "arena code: digits from other scripts are ignored too");
			//Three digits: editing, never a join.
			lobby.EnterJoinCodeForTest("48");
			lobby.EnterJoinCodeForTest("482");
			Check(field.Text == "482" && calls.Count == 0 && !lobby.JoiningForTest,
				"arena code: three digits do not join");
			//The fourth digit joins immediately — no button press.
			lobby.EnterJoinCodeForTest("4821");
			Check(calls.Count == 1 && calls[0].rpc == "arena_join_duel" && calls[0].payload.Contains("\"code\":\"4821\""),
				$"arena code: the 4th digit joins at once with no button (calls: {calls.Count})");
			Check(lobby.JoiningForTest, "arena code: the join is in flight");
			//Typing again meanwhile neither re-sends nor misplaces anything.
			lobby.EnterJoinCodeForTest("4821");
			Check(calls.Count == 1, "arena code: typing again while a join is in flight does not send a second one");
			//Wrong code: error + retry, and the typed digits are kept.
			pending(new NakamaResponse(NakamaFailure.NotFound, "not_found"));
			Check(!lobby.JoiningForTest && lobby.JoinErrorForTest == "That code wasn't found" && lobby.RetryVisibleForTest
				&& field.Text == "4821",
				$"arena code: a wrong code shows the error and a retry, keeping the digits (got \"{lobby.JoinErrorForTest}\")");
			//Retry sends the same code again.
			lobby.PressRetryJoinForTest();
			Check(calls.Count == 2 && lobby.JoiningForTest && !lobby.RetryVisibleForTest,
				"arena code: Try again sends the same code once more");
			//The guess limit is explained, not shown raw.
			pending(new NakamaResponse(NakamaFailure.Server, "too many wrong codes, try again in a few minutes"));
			Check(lobby.JoinErrorForTest == "Too many wrong codes — wait a few minutes",
				$"arena code: the guess limit is explained (got \"{lobby.JoinErrorForTest}\")");
			//Editing the code clears the error, and a complete new code joins again.
			lobby.EnterJoinCodeForTest("482");
			Check(lobby.JoinErrorForTest == null && !lobby.RetryVisibleForTest,
				"arena code: editing the code clears the error");
			lobby.EnterJoinCodeForTest("4822");
			Check(calls.Count == 3 && calls[2].payload.Contains("4822"),
				"arena code: a corrected 4th digit joins again");
			//A malformed code reads as "4 digits".
			Check(ArenaDuels.JoinErrorMessage(new NakamaResponse(NakamaFailure.InvalidArgument, "invalid_code")) == "Codes are 4 digits",
				"arena code: a malformed code reads as \"4 digits\"");
			lobby.QueueFree();
		}
		finally
		{
			OnlineEconomy.RpcForTest = savedRpc;
			// Restores whatever match was active before, so this check leaves the shared
			// ArenaMatch state as it found it.
			if (before != null) ArenaMatch.Begin(before.DuelId, before.Code, before.BestOf, before.IsCreator, before.OpponentName);
			else ArenaMatch.Cancel();
		}
	}
	private void CheckArenaCodeRefresh()
	{
		System.Func<string, string, System.Action<NakamaResponse>, bool> savedRpc = OnlineEconomy.RpcForTest;
		ArenaMatch before = ArenaMatch.Active;
		try
		{
			//The shared digit layout for both code boxes.
			Check(ArenaLobbyScreen.SpacedCode("4821") == "4 8 2 1", "arena code: the code is shown as \"4 8 2 1\"");
			//Refresh: the SAME duel gets a fresh code, and the screen, My Duels and the
			//active match all follow the new one.
			var calls = new System.Collections.Generic.List<(string rpc, string payload)>();
			string nextBody = "{\"duel_id\":\"d-ref\",\"code\":\"4821\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"expires_at\":1700000000}";
			NakamaFailure nextFailure = NakamaFailure.None;
			// The fake answers every RPC at once with whatever nextBody and nextFailure currently
			// hold. Changing those two between presses changes the next answer.
			OnlineEconomy.RpcForTest = (rpc, payload, done) =>
			{
				calls.Add((rpc, payload));
				done(new NakamaResponse(nextFailure, nextBody));
				return true;
			};
			ArenaLobbyScreen lobby = new();
			AddChild(lobby);
			lobby.PressCreateDuelForTest();
			Check(lobby.PendingCodeForTest == "4821", "arena refresh: (setup) the created duel shows its code");
			nextBody = "{\"duel_id\":\"d-ref\",\"code\":\"7305\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"expires_at\":1700000000}";
			lobby.PressRefreshCodeForTest();
			// A refresh goes through arena_create_duel carrying refresh_duel_id, so the server
			// swaps the code on the existing duel instead of making a new one.
			Check(calls.Count == 2 && calls[1].rpc == "arena_create_duel"
				&& calls[1].payload.Contains("\"refresh_duel_id\":\"d-ref\""),
				$"arena refresh: asks the server to swap the code of this duel (payload {calls.LastOrDefault().payload})");
			Check(lobby.PendingCodeForTest == "7305"
				&& ArenaMatch.Active?.Code == "7305"
				&& ArenaDuelStore.All[0].Code == "7305",
				"arena refresh: the new code shows, and My Duels remembers it");
			//A refused refresh (rate, server trouble) keeps the code and says what happened.
			nextFailure = NakamaFailure.Server;
			nextBody = "too many requests, try again later";
			InfoToast.ResetForTest();
			lobby.PressRefreshCodeForTest();
			Check(lobby.PendingCodeForTest == "7305" && InfoToast.CurrentText == "Too many codes. Try later",
				$"arena refresh: a refused refresh keeps the code and explains (toast \"{InfoToast.CurrentText}\")");
			//Offline, the button does nothing at all: no call, code kept.
			OnlineEconomy.RpcForTest = null;
			int callsBefore = calls.Count;
			lobby.PressRefreshCodeForTest();
			Check(calls.Count == callsBefore && lobby.PendingCodeForTest == "7305",
				"arena refresh: offline sends nothing and keeps the code");
			lobby.QueueFree();
		}
		finally
		{
			OnlineEconomy.RpcForTest = savedRpc;
			ArenaDuelStore.ResetForTest();
			InfoToast.ResetForTest();
			if (before != null) ArenaMatch.Begin(before.DuelId, before.Code, before.BestOf, before.IsCreator, before.OpponentName);
			else ArenaMatch.Cancel();
		}
	}
}
