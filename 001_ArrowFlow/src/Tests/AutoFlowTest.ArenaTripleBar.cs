/*
 * Tests for the arena duel screens, run against real scene nodes: the board stays hidden through
 * the 3-2-1 countdown, the opponent-finished pill appears, the My Duels history pages and cancels,
 * and the Record / Rules / My Duels bar works. Each check moves time by calling _Process with
 * fixed deltas. Network calls go through the OnlineEconomy.RpcForTest and
 * OnlineRuns.TokenRequestForTest hooks, and every result is reported through Check. Arena state,
 * the duel store, motion settings, tickets and the hooks are all static. Each check saves or
 * resets them in a finally block so the next check starts clean. CheckArenaTripleBar passes its
 * own lobby to CheckMyDuelsCancelAndOlder.
 */
using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	/// <summary>
	/// Runs the same countdown twice on one LevelScene, first with reduced motion off and then on.
	/// It is async because the fade case waits on a real SceneTree timer instead of stepping
	/// _Process.
	/// </summary>
	private async System.Threading.Tasks.Task CheckArenaBoardHiddenUntilGo()
	{
		var gm = GameManager.Instance;
		// Saved so the finally block can put the global setting back whatever the loop leaves
		// behind.
		bool reducedBefore = ArrowFlow.UI.MotionSettings.ReducedMotion;
		var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(level);
		try
		{
			// The duel id "d-tie" here must match the id that StartCasual gets below; that pairing
			// is what the countdown checks depend on.
			ArenaMatch.Begin("d-tie", "0077", 3, true);
			// The token request is swallowed and never answered, so no run token is finished
			// during these frames.
			OnlineRuns.TokenRequestForTest = _ => { }; // no submit call in this test's frames

			foreach (bool reduced in new[] { false, true })
			{
				ArrowFlow.UI.MotionSettings.ReducedMotion = reduced;
				// A fresh start on each pass, so the reduced-motion pass does not inherit the
				// reveal from the first pass.
				gm.StartCasual(6, RunMode.Softcore, ("d-tie", 0));
				level.RefreshGrid();
				Check(level.IsCountingDown && level.BoardAlpha == 0f,
					$"arena reveal: nothing of the board shows during 3-2-1 (alpha {level.BoardAlpha}, reduced {reduced})");
				// 2.9 s is just short of the 3 s countdown, so the board must still have alpha 0.
				level._Process(2.9);
				Check(level.BoardAlpha == 0f, "arena reveal: still hidden at 2.9 s");
				// 2.9 + 0.11 = 3.01 s in total, which crosses Go, the same point the pill test
				// reaches with a single 3.01 step.
				level._Process(0.11);
				if (reduced)
				{
					Check(level.BoardAlpha == 1f, "arena reveal: with Reduced Motion the board appears at once at Go");
				}
				else
				{
					Check(level.BoardAlpha < 1f, "arena reveal: at Go the board starts fading in");
					// The fade runs on real time rather than _Process deltas, so the test waits
					// the fade length plus a 0.2 s margin before it expects full alpha.
					await ToSignal(GetTree().CreateTimer(LevelScene.RevealFadeSeconds + 0.2), Timer.SignalName.Timeout);
					Check(level.BoardAlpha == 1f, $"arena reveal: the fade is done after {LevelScene.RevealFadeSeconds} s (alpha {level.BoardAlpha})");
				}
			}

			// The match is cancelled and the hook cleared before a plain casual start, which must
			// have no countdown and show the board at alpha 1 straight away.
			ArenaMatch.Cancel();
			OnlineRuns.TokenRequestForTest = null;
			gm.StartCasual(6, RunMode.Softcore);
			level.RefreshGrid();
			Check(level.Countdown == null && level.BoardAlpha == 1f,
				"arena reveal: a casual board shows at once");
		}
		finally
		{
			// These restores also run if a Check or await throws, so later checks see the original
			// motion setting, no hook and a plain game.
			ArrowFlow.UI.MotionSettings.ReducedMotion = reducedBefore;
			OnlineRuns.TokenRequestForTest = null;
			gm.StartCasual(6, RunMode.Softcore);
			// The level is taken out of the tree right away; QueueFree only deletes it at the end
			// of the frame.
			RemoveChild(level);
			level.QueueFree();
		}
	}

	/// <summary>The advantage pill on the board: with an arena match open,
	/// while the opponent's side shows them finished and you have not.</summary>
	private void CheckOpponentFinishedPill()
	{
		var gm = GameManager.Instance;
		var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(level);
		try
		{
			// "Rival" is the opponent name that the pill text is expected to show.
			ArenaMatch.Begin("d-tie", "0077", 3, true, "Rival");
			// The first level start submits a run token (a network call on a device, the seam in a test).
			RunRecord? requested = null;
			OnlineRuns.TokenRequestForTest = run => requested = run;
			gm.StartCasual(6, RunMode.Softcore, ("d-tie", 0));
			level.RefreshGrid();
			// The duel poll body: three rounds on levels 7, 8 and 9, with the opponent already
			// submitted on the first round. The Replace calls below flip only that flag.
			const string playing = "{\"duel_id\":\"d-tie\",\"status\":\"active\",\"best_of\":3,"
				+ "\"round_level_ids\":[7,8,9],\"rounds\":[{\"level_id\":7,\"opponent_submitted\":true},"
				+ "{\"level_id\":8},{\"level_id\":9}]}";
			// The first poll arrives while the countdown is still running, so no pill may appear
			// even though the opponent has finished.
			level.OnDuelPolledForTest(ArenaDuels.ParseDuel(playing));
			Check(level.OpponentFinishedPill == null, "arena pill: nothing during the countdown");

			// The countdown ends and the run token request is answered.
			level._Process(3.01);
			// Answers the captured request with token "tok-pill", as the server reply would.
			OnlineRuns.FinishTokenRequest(requested, "tok-pill");
			level._Process(0.016); // let the queued call-out run
			// The same duel, but the opponent has not submitted, so there is still no pill.
			level.OnDuelPolledForTest(ArenaDuels.ParseDuel(playing.Replace("\"opponent_submitted\":true",
				"\"opponent_submitted\":false")));
			Check(level.OpponentFinishedPill == null, "arena pill: nothing while the opponent has not finished");

			level.OnDuelPolledForTest(ArenaDuels.ParseDuel(playing));
			var pill = level.OpponentFinishedPill;
			Check(pill != null && pill.Text == "Rival finished",
				$"arena pill: \"Rival finished\" while you are still playing ({pill?.Text})");
			// The pill's rectangle must fit within x from 0 to 720 and its bottom must be at or
			// above y 314.
			Check(pill != null && pill.Position.Y + pill.Size.Y <= 314f
				&& pill.Position.X >= 0f && pill.Position.X + pill.Size.X <= 720f,
				"arena pill: it sits in the header, never over the board");
			// A null name falls back to the generic text, and the text may hold no '.' or ':' that
			// a time or score would bring.
			Check(LevelScene.OpponentFinishedText(null) == "Your opponent finished"
				&& !pill.Text.Contains('.') && !pill.Text.Contains(':'),
				"arena pill: no time and no result, only who finished");

			// Not on a plain level.
			ArenaMatch.Cancel();
			// This LevelScene is built with new and never added to the tree, and no arena match is
			// open. Since it is outside the tree, Free is called at once rather than QueueFree.
			var plain = new LevelScene();
			plain.OnDuelPolledForTest(ArenaDuels.ParseDuel(playing));
			Check(plain.OpponentFinishedPill == null, "arena pill: not on a plain level");
			plain.Free();
		}
		finally
		{
			OnlineRuns.TokenRequestForTest = null;
			ArenaMatch.Cancel();
			gm.StartCasual(6, RunMode.Softcore);
			RemoveChild(level);
			level.QueueFree();
		}
	}

	/// <summary>My Duels row state: the finished history shows the newest 30 (Show older
	/// brings the rest back, no extra call) and Cancel on your open duel asks
	/// the server once, refunds the row to "Expired · ticket refunded" and updates the tickets.</summary>
	private void CheckMyDuelsCancelAndOlder(ArrowFlow.UI.ArenaLobbyScreen lobby)
	{
		// The previous hook is kept so the caller's arena_record_get handler is back in place
		// after this check.
		var previousRpc = OnlineEconomy.RpcForTest;
		var cancels = new System.Collections.Generic.List<string>();
		try
		{
			ArenaDuelStore.ResetForTest();
			// Thirty-two finished duels, fin31 down to fin0, with codes padded to three digits
			// (for example i = 5 gives "fin5" and "1005"). The open duel "mine" below makes 33
			// rows in total.
			for (int i = 31; i >= 0; i--) ArenaDuelStore.Remember($"fin{i}", $"1{i:000}", ArenaDuelRole.Creator);
			ArenaDuelStore.Remember("mine", "4242", ArenaDuelRole.Creator);
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// Cancel goes through arena_create_duel with a cancel_duel_id. The reply is the duel
			// marked expired with 3 tickets, and every cancel payload is recorded so the test can
			// count requests.
			OnlineEconomy.RpcForTest = (rpc, payload, done) =>
			{
				if (rpc == "arena_create_duel" && payload.Contains("cancel_duel_id"))
				{
					cancels.Add(payload);
					done(new NakamaResponse(NakamaFailure.None,
						"{\"duel_id\":\"mine\",\"code\":\"4242\",\"best_of\":3,\"status\":\"expired\","
						+ "\"creator_wins\":0,\"opponent_wins\":0,\"expires_at\":" + now + ",\"rounds\":[{\"level_id\":4}],\"tickets\":3}"));
					return true;
				}
				// Any RPC that is neither a cancel nor arena_get_duel is not handled here, and the
				// handler returns false.
				if (rpc != "arena_get_duel") return false;
				// For a payload such as {"duel_id":"fin5"}, splitting on '"' gives "{", "duel_id",
				// ":", "fin5", so index 3 is the duel id.
				string id = payload.Contains("\"mine\"") ? "mine" : payload.Split('"')[3];
				// "mine" comes back waiting for an opponent with the opponent-name entry removed.
				// Every other duel comes back complete, 2–0, won by the creator.
				done(new NakamaResponse(NakamaFailure.None, id == "mine"
					? MyDuelJson("mine", "4242", "waiting_for_opponent", 0, 0, null).Replace("\"opponent_name\":\"Ada\",", "")
					: MyDuelJson(id, "1000", "complete", 2, 0, "creator")));
				return true;
			};

			var sheet = OpenMyDuelsSheet(lobby);
			// The row is found by its button name, so the test does not depend on the order the
			// sheet sorts rows in.
			int mineRow = System.Linq.Enumerable.First(System.Linq.Enumerable.Range(0, sheet.RowCount),
				i => sheet.RowButton(i).Name.ToString() == "Duelmine");
			// Thirty of the 32 finished duels plus the open one make 31 rows shown, with 2 held
			// back.
			Check(sheet.OlderHidden == 2 && sheet.OlderButton.Visible && sheet.ShownCount == 31,
				$"my duels: 32 finished duels show the newest 30 and a Show older row ({sheet.OlderHidden} held back, {sheet.ShownCount} rows)");
			sheet.OlderButton.EmitSignal(Button.SignalName.Pressed);
			Check(sheet.OlderHidden == 0 && !sheet.OlderButton.Visible && sheet.ShownCount == 33,
				"my duels: Show older reveals the rest, no extra call");

			Button cancel = sheet.RowCancelButton(mineRow);
			Check(cancel != null && cancel.Visible && sheet.RowStatus(mineRow) == "Waiting for someone to join",
				"my duels: your open duel shows a Cancel pill");
			// The toast is cleared so that CurrentText can only come from the cancel.
			ArrowFlow.UI.InfoToast.ResetForTest();
			cancel?.EmitSignal(Button.SignalName.Pressed);
			// Exactly one cancel payload must name "mine". The ticket count of 3 comes from the
			// cancel reply, and the sheet must stay open after cancelling.
			Check(cancels.Count == 1 && cancels[0].Contains("\"cancel_duel_id\":\"mine\"")
				&& sheet.RowStatus(mineRow) == "Expired"
				&& sheet.RowSubline(mineRow).Contains("Expired · ticket refunded")
				&& !cancel.Visible
				&& OnlineEconomy.Tickets == 3
				&& ArrowFlow.UI.InfoToast.CurrentText == "Duel cancelled · ticket back" && !sheet.IsQueuedForDeletion(),
				$"my duels: Cancel asks the server once; the row turns \"Expired · ticket refunded\" and the tickets follow ({sheet.RowSubline(mineRow)})");
			// Closed here so the caller can go on to open the Record drawer on the same lobby.
			CloseMyDuelsSheet(sheet);
		}
		finally
		{
			OnlineEconomy.RpcForTest = previousRpc;
			ArenaDuelStore.ResetForTest();
		}
	}

	/// <summary>The Record / Rules / My Duels bar: three equal pills laid over one card width with the first
	/// pill's left edge and the last one's right edge where the friend card sits, under the With a friend card;
	/// Record reads from the server, the badge "your turn + open" and the tickets follow the reply,
	/// Rules read ArenaTickets and never repeat the last tip, both sheets are drawers, Esc closes them,
	/// the badge hides at zero / reads "9+" above nine, and the Record and Rules drawers allocate nothing
	/// while resting.</summary>
	private async System.Threading.Tasks.Task CheckArenaTripleBar()
	{
		// Drawers queued for deletion by earlier fixtures are freed at the end of this frame.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // let the fixture drawers queue-delete

		// Zero and negative counts give an empty badge, and any count from 10 up reads "9+".
		Check(ArrowFlow.UI.ArenaLobbyScreen.BadgeText(0) == "" && ArrowFlow.UI.ArenaLobbyScreen.BadgeText(3) == "3"
			&& ArrowFlow.UI.ArenaLobbyScreen.BadgeText(9) == "9" && ArrowFlow.UI.ArenaLobbyScreen.BadgeText(10) == "9+"
			&& ArrowFlow.UI.ArenaLobbyScreen.BadgeText(-1) == "",
			"triple bar: the badge hides at 0 and reads 9+ above 9");
		var body = System.Text.Json.JsonSerializer.Deserialize(RecordJson,
			ArenaJsonContext.Default.ArenaRecordBody);
		// The expected 67% matches 12 wins out of 18 duels (12 + 5 + 1), which is 66.7 rounded,
		// and 18 is the duels-played chip below.
		Check(body != null && body.BadgeCount == 2 && body.Tickets == 2 && body.Record != null && body.Record.Wins == 12
			&& body.Record.Losses == 5 && body.Record.Draws == 1 && body.Record.WinRatePercent == 67
			&& body.Record.BestWinStreak == 5,
			$"triple bar: arena_record_get parses (badge {body?.BadgeCount}, win rate {body?.Record.WinRatePercent}%)");
		Check(new ArenaRecordStats().WinRatePercent == 0, "triple bar: no duels played is a 0% win rate, never a divide by zero");

		// The hook, motion setting and tickets are all captured here and restored in finally.
		var rpcBefore = OnlineEconomy.RpcForTest;
		bool reducedBefore = ArrowFlow.UI.MotionSettings.ReducedMotion;
		int? ticketsBefore = OnlineEconomy.Tickets;
		var lobby = new ArrowFlow.UI.ArenaLobbyScreen();
		int recordCalls = 0;
		try
		{
			ArrowFlow.UI.MotionSettings.ReducedMotion = true;
			ArenaDuels.ResetRecordForTest();
			ArenaDuelStore.ResetForTest();
			// Only arena_record_get is answered, and each call is counted so the test can check
			// when the lobby polls.
			OnlineEconomy.RpcForTest = (rpc, _, done) =>
			{
				if (rpc != "arena_record_get") return false;
				recordCalls++;
				done(new NakamaResponse(NakamaFailure.None, RecordJson));
				return true;
			};
			// A frame passes and one _Process runs before Size is read, so the width reflects the
			// settled layout.
			AddChild(lobby);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			lobby._Process(0.016); // layout settle
			float width = lobby.Size.X;
			// The three bar pills are computed for the real width. The friend card rectangle at y
			// 0 gives the edges and the bottom that the pills must line up with.
			var segments = System.Linq.Enumerable.Range(0, 3)
				.Select(i => ArrowFlow.UI.ArenaLobbyScreen.BarSegmentRect(width, i)).ToArray();
			var friendCard = ArrowFlow.UI.ArenaLobbyScreen.FriendCardRect(width, 0f);
			Check(System.Linq.Enumerable.All(segments, r => Mathf.IsEqualApprox(r.Size.X, segments[0].Size.X)
					&& r.Position.Y >= friendCard.End.Y)
				&& segments[0].End.X < segments[1].Position.X && segments[1].End.X < segments[2].Position.X
				&& Mathf.IsEqualApprox(segments[0].Position.X, friendCard.Position.X)
				&& Mathf.IsEqualApprox(segments[2].End.X, friendCard.End.X),
				"triple bar: three equal pills, as wide as the cards together, under the With a friend card");
			Check(recordCalls == 1 && lobby.BadgeCountForTest == 2 && lobby.BadgeTextForTest == "2"
				&& OnlineEconomy.Tickets == 2,
				$"triple bar: the strip's first poll on opening reads arena_record_get once; badge = your turn + open ({lobby.BadgeTextForTest}), tickets follow it");
			// Five frames with no strip poll must leave the count at 1.
			for (int i = 0; i < 5; i++) lobby._Process(0.016);
			Check(recordCalls == 1,
				$"triple bar: no clock of its own: frames without a strip poll send nothing ({recordCalls} calls)");

			// My Duels opens the My Duels drawer.
			lobby.PressMyDuelsForTest();
			var mine = lobby.MyDuelsSheetForTest;
			Check(mine != null && lobby.IsChooseForTest, "triple bar: My Duels opens the My Duels drawer");
			if (mine != null) CloseMyDuelsSheet(mine);

			// Reuses this lobby. The check swaps the RPC hook and then restores the record handler
			// installed above.
			CheckMyDuelsCancelAndOlder(lobby);

			// Record: a drawer with the big numbers, the chips in order, reads the server again.
			lobby.PressRecordForTest();
			var sheet = lobby.RecordSheetForTest;
			Check(sheet != null && recordCalls == 2 && sheet.Stats is { Wins: 12 } && sheet.RecordBody.Note == null
				&& ArrowFlow.UI.ArenaRecordSheet.Score(sheet.Stats) == "12 – 5"
				&& ArrowFlow.UI.ArenaRecordSheet.ScoreLabel(sheet.Stats) == "Wins – Losses · 1 draw",
				"triple bar: Record opens a drawer with the big wins – losses (and draws), and reads the record again");
			if (sheet != null)
			{
				// Each chip is a tuple: Item1 is the shown text and Item3 is the icon name.
				var chips = ArrowFlow.UI.ArenaRecordSheet.Chips(sheet.Stats);
				Check(System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(chips, c => c.Item1),
						new[] { "67%", "18", "3", "5" }) && chips[2].Item3 == "flame" && chips[3].Item3 == "trophy",
					"triple bar: the chips are win rate, duels played, current streak (flame) and best streak (trophy)");
				// Its resting frames allocate nothing.
				SettleDrawer(sheet);
				for (int i = 0; i < 100; i++) sheet._Process(0.016);
				long hot = System.GC.GetAllocatedBytesForCurrentThread();
				for (int i = 0; i < 2000; i++) sheet._Process(0.016);
				long allocated = System.GC.GetAllocatedBytesForCurrentThread() - hot;
				Check(allocated == 0,
					$"record sheet perf: 2000 resting frames allocate {allocated} B (must be 0)");
				// A second Record press while one is open does not stack a second drawer.
				lobby.PressRecordForTest();
				Check(System.Linq.Enumerable.Count(lobby.GetChildren(false).OfType<ArrowFlow.UI.ArenaRecordSheet>()) == 1,
					"triple bar: a second Record press does not stack another drawer");
				// An empty record.
				sheet.SetStats(new ArenaRecordStats());
				Check(sheet.RecordBody.Note == "Play your first duel to start your record."
					&& sheet.RecordBody.CustomMinimumSize.Y > 0f,
					"triple bar: no duels yet reads \"Play your first duel to start your record.\"");
				// Esc closes the drawer (through its own input handler).
				sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
				CloseDrawer(sheet);
			}

			// A sheet with no record.
			var fake = new ArrowFlow.UI.ArenaRecordSheet(null);
			AddChild(fake);
			Check(fake.RecordBody.Note == "Your record shows here when you are online.",
				"triple bar: with no record yet the sheet says it shows when online");
			fake.QueueFree();

			// Rules: a drawer that reads the windows, rewards and prices, and a tip.
			lobby.PressRulesForTest();
			var rules = lobby.RulesSheetForTest;
			Check(rules != null, "triple bar: Rules opens a drawer");
			if (rules != null)
			{
				var view = rules.RulesView;
				string all = string.Join(" ", System.Linq.Enumerable.Select(view.Rules, r => r.Item1 + " " + r.Item2));
				// There must be exactly five rules. None may mention 24, since the windows are 8 h
				// and 12 h.
				Check(view.Rules.Length == 5 && all.Contains("8 hours") && all.Contains("12 hours")
					&& all.Contains("3 free") && all.Contains("20 coins")
					&& all.Contains("5 for 90") && all.Contains("League points")
					&& !all.Contains("24"),
					"triple bar: the rules read the windows, tickets and packs from ArenaTickets (8 h / 12 h)");
				Check(ArrowFlow.UI.ArenaRulesSheet.Tips.Contains(view.Tip)
					&& System.Linq.Enumerable.All(ArrowFlow.UI.ArenaRulesSheet.Tips, t => t.StartsWith("Tip: ")),
					"triple bar: one tip from the pool");
				// Two calls in a row must return different tips.
				int first = ArrowFlow.UI.ArenaRulesSheet.NextTip();
				int second = ArrowFlow.UI.ArenaRulesSheet.NextTip();
				Check(first != second, "triple bar: a tip never repeats on the next open");
				SettleDrawer(rules);
				// The same zero-allocation check as the Record drawer, taken once the Rules drawer
				// is settled.
				long restBefore = System.GC.GetAllocatedBytesForCurrentThread();
				for (int i = 0; i < 2000; i++) rules._Process(0.016);
				long restAllocated = System.GC.GetAllocatedBytesForCurrentThread() - restBefore;
				Check(restAllocated == 0,
					$"rules sheet perf: 2000 resting frames allocate {restAllocated} B (must be 0)");
				rules._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
				CloseDrawer(rules);
			}
		}
		finally
		{
			// The lobby is queued for deletion, then the hook, tickets (possibly null), motion
			// setting and both stores are restored or reset.
			lobby.QueueFree();
			OnlineEconomy.RpcForTest = rpcBefore;
			OnlineEconomy.SetTickets(ticketsBefore);
			ArrowFlow.UI.MotionSettings.ReducedMotion = reducedBefore;
			ArenaDuels.ResetRecordForTest();
			ArenaDuelStore.ResetForTest();
		}
	}

	// ---- helpers ----

	private static ArrowVisual TrailPiece(ArrowEffect effectOverride) =>
		new(new ArrowPath(0, new[] { new GridPos(2, 1), new GridPos(3, 1), new GridPos(3, 2) }),
			cellSize: 64f, origin: new Vector2(160, 96), gridWidth: 6, gridHeight: 3, effect: effectOverride);
}
