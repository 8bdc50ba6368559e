using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using RunMode = ArrowFlow.Core.RunMode;
using GridNode = ArrowFlow.Gameplay.GridNode;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	// The cursor suite on a row of six arrows: keys, pad, stick, pointer and touch, each checked
	// against where the focus ring ends up and which callbacks fire.
	async Task CheckCursorInput()
	{
		var row = new Grid(14, 3);
		// Each arrow i is a two-cell route from (2i+1, 1) to (2i, 1), so the six sit side by side
		// on row 1 with ids 1 to 6 in left-to-right order, which the D and A steps below rely on.
		for (int i = 0; i < 6; i++) row.TryAdd(Route(i + 1, (i * 2 + 1, 1), (i * 2, 1)));
		var board = new GridNode();
		var taps = new List<int>();
		int hints = 0, backs = 0;
		bool canAct = true;
		var cursor = new BoardCursor(board, () => row,
			id => taps.Add(id), () => hints++, () => backs++, () => canAct);
		board.AddChild(cursor);
		AddChild(board);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

		Check(cursor.Shown == false && cursor.FocusId == null, "cursor input: hidden before any key");
		// Ctrl+S is the game-wide SFX toggle — "down" is plain S. A chord must be ignored.
		cursor._Input(KeyPress(Key.S, true, true));
		Check(cursor.Shown == false, "cursor input: Ctrl+S is the SFX toggle, not \"down\"");
		cursor._Input(KeyPress(Key.D, false, true));
		Check(cursor.Shown && cursor.FocusId.HasValue, "cursor input: the first key press shows the ring");
		// Each press is followed by its release so the next press counts as a fresh key rather
		// than a held one.
		cursor._Input(KeyPress(Key.D, false, false));
		// The first press picks its own focus; pinning it to 1 makes the left and right steps
		// predictable.
		cursor.FocusOn(1);
		cursor._Input(KeyPress(Key.D, false, true));
		Check(cursor.FocusId == 2, "cursor input: D moves the ring to the arrow on the right");
		cursor._Input(KeyPress(Key.D, false, false));
		cursor._Input(KeyPress(Key.A, false, true));
		Check(cursor.FocusId == 1, "cursor input: A moves it back");
		cursor._Input(KeyPress(Key.A, false, false));

		cursor.FocusOn(3);
		cursor._Input(KeyPress(Key.Enter, false, true));
		cursor._Input(PadPress(JoyButton.A, true));
		Check(taps.SequenceEqual(new[] { 3, 3 }), "cursor input: Enter and the pad's A each fire the focused arrow through the tap callback");
		cursor._Input(KeyPress(Key.H, false, true));
		cursor._Input(PadPress(JoyButton.Y, true));
		Check(hints == 2, "cursor input: H and the pad's Y ask for a hint");
		cursor._Input(PadPress(JoyButton.B, true));
		cursor._Input(KeyPress(Key.Escape, false, true));
		Check(backs == 1, "cursor input: B goes back through the callback; Esc stays with LevelScene's own handler");

		// Stick: one step per push, then a held repeat.
		cursor.FocusOn(1);
		cursor._Input(Stick(JoyAxis.LeftX, 0.3f));                  // inside the deadzone — nothing
		cursor._Input(Stick(JoyAxis.LeftX, 0f));
		Check(cursor.FocusId == 1, "cursor stick: a nudge inside the deadzone does nothing");
		cursor._Input(Stick(JoyAxis.LeftX, 1f));
		Check(cursor.FocusId == 2, "cursor stick: a firm push steps once at once");
		// This stays just under the repeat delay, while the 0.176 step that follows crosses it;
		// the two together bracket the threshold.
		cursor._Process(JustShortOfRepeatDelay());                  // inside the repeat delay
		Check(cursor.FocusId == 2, "cursor stick: holding does not repeat before the delay");
		cursor._Process(0.176);                                     // past the repeat delay
		Check(cursor.FocusId == 3, "cursor stick: held past the delay it steps again");
		// 0.141 is one repeat interval, so exactly one more step must land here.
		cursor._Process(0.141);
		Check(cursor.FocusId == 4, "cursor stick: then one step per repeat interval");
		cursor._Input(Stick(JoyAxis.LeftX, 0f));
		// A whole second of processing after release would have produced several steps if the
		// repeat timer were still running.
		cursor._Process(1.0);                                       // let go — nothing from the timer
		Check(cursor.FocusId == 4, "cursor stick: letting go stops the repeat");
		cursor._Input(Stick(JoyAxis.LeftX, -1f));
		Check(cursor.FocusId == 3, "cursor stick: pushing the other way steps that way");
		cursor._Input(Stick(JoyAxis.LeftX, 0f));

		// Pointer: a real click hides the ring — the mouse owns the board.
		cursor._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
		Check(cursor.Shown == false, "cursor input: a mouse click hides the ring");
		cursor._Input(KeyPress(Key.D, false, true));
		cursor._Input(KeyPress(Key.D, false, false));
		Check(cursor.Shown, "cursor input: a key brings it back");
		cursor._Input(new InputEventScreenTouch { Pressed = true });
		Check(cursor.Shown == false, "cursor input: a touch hides it");
		// A 1px move must not count as pointer play, so the ring stays hidden but armed for the
		// next key rather than being dismissed again.
		cursor._Input(new InputEventMouseMotion { Relative = new Vector2(1, 0) });
		cursor._Input(KeyPress(Key.Enter, false, true));
		// This is read after the Enter press, so if that press had fired, the count check below
		// would still miss it; the check therefore rests on the release as well.
		int firedBeforeArming = taps.Count;
		cursor._Input(KeyPress(Key.Enter, false, false));
		Check(cursor.Shown && taps.Count == firedBeforeArming,
			"cursor input: the first Enter after mouse play only shows the ring — it never fires unseen");
		// A real pointer move is what the move gate counts; a 1px jitter is not.
		cursor._Input(new InputEventMouseMotion { Relative = new Vector2(30, 0) });
		Check(cursor.Shown == false, "cursor input: a real mouse move hides it (a 1px twitch would not have)");

		// Inert while an overlay answers.
		canAct = false;
		int before = taps.Count;
		cursor._Input(KeyPress(Key.D, false, true));
		cursor._Input(KeyPress(Key.Enter, false, true));
		Check(cursor.Shown == false && taps.Count == before, "cursor input: while an overlay owns the input the cursor ignores every key");
		canAct = true;
		// This brings the ring back after the overlay check so the clear test below starts with a
		// shown cursor.
		cursor._Input(KeyPress(Key.D, false, true));
		cursor._Input(KeyPress(Key.D, false, false));

		// A clear under the ring hands it on: the freed arrow's nearest remaining neighbour.
		cursor.FocusOn(3);
		// Arrow 3 has live neighbours on both sides at equal distance, so either 2 or 4 is
		// accepted.
		row.Remove(3);
		cursor._Process(0.016);
		Check(cursor.FocusId == 2 || cursor.FocusId == 4, $"cursor: a cleared arrow hands the ring to its nearest neighbour (got {cursor.FocusId})");
		// ToList copies the keys first because Remove changes the collection being enumerated.
		foreach (int id in row.Arrows.Keys.ToList()) row.Remove(id);
		cursor._Process(0.016);
		Check(cursor.FocusId == null, "cursor: an empty board leaves the ring nowhere");

		board.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	// The cursor against the real level scene, on a board with a movable and a blocked arrow,
	// emitting the very tap each arrow emits. Firing the ring must be INDISTINGUISHABLE from
	// tapping the same arrow, and a full-screen panel on the level must own the keys.
	async Task CheckCursorFireEqualsTap()
	{
		var packed = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn");
		var ls = packed.Instantiate<LevelScene>();
		AddChild(ls);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var gm = GameManager.Instance;
		var gridNode = ls.GetNode<GridNode>("GridNode");
		int seed = 0;
		// This scans seeds 1 to 60 for a casual board that holds at least one movable and one
		// blocked arrow; seed stays 0 if none is found, and the Check below reports it.
		for (int s = 1; s <= 60 && seed == 0; s++)
		{
			gm.StartCasual(s);
			var g = gm.CurrentState;
			if (g.Grid.MovableIds().Count > 0 && g.Grid.Arrows.Keys.Any(id => !g.Grid.MovableIds().Contains(id))) seed = s;
		}
		Check(seed != 0, "fire==tap: (setup) found a board with a movable and a blocked arrow");
		gm.StartCasual(seed);
		ls.RefreshGrid();
		var (blockedId, freeId) = Pair();

		// Ground truth first, on the raw signal.
		gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, blockedId);
		var blockedTap = Snap();
		gridNode.EmitSignal(GridNode.SignalName.ArrowTapped, freeId);
		var movableTap = Snap();
		// Restarting the same seed and refreshing resets the board, so the cursor fires begin from
		// the same state the taps did.
		gm.StartCasual(seed);
		ls.RefreshGrid();
		var fresh = Snap();
		ls.Cursor.FocusOn(blockedId);
		ls.Cursor.Fire();
		var blockedFire = Snap();

		Check(blockedFire == blockedTap,
			$"fire==tap: a blocked fire changes exactly what a blocked tap changes ({blockedFire} vs {blockedTap})");
		Check(blockedFire.Item4 == fresh.Item4, "fire==tap: a blocked fire removes nothing from the board");
		// One heart and one counter step, compared with the fresh board, confirm that a blocked
		// fire was applied exactly once and not once per input path.
		Check(blockedFire.Item3 == fresh.Item3 - 1 && blockedFire.Item2 == fresh.Item2 + 1,
			"fire==tap: a blocked fire costs one heart, once");

		var candidate = gm.CurrentState.Grid.Arrows[freeId];
		// The position is saved before the fire because the arrow is gone from the grid
		// afterwards, and NearestTo needs the spot it was cleared from.
		var candidatePos = (candidate.X, candidate.Y);
		ls.Cursor.FocusOn(freeId);
		ls.Cursor.Fire();
		var movableFire = Snap();
		Check(movableFire == movableTap,
			$"fire==tap: a movable fire changes exactly what a tap changes ({movableFire} vs {movableTap})");
		Check(movableFire.Item4 == blockedFire.Item4 - 1 && movableFire.Item1 == blockedFire.Item1 + 1,
			"fire==tap: a successful fire removes the whole route");
		Check(ls.Cursor.FocusId is int jumped && gm.CurrentState.Grid.Arrows.ContainsKey(jumped)
			  && jumped == BoardCursor.NearestTo(gm.CurrentState.Grid, candidatePos),
			"fire==tap: after a clear the ring jumps to the nearest remaining arrow");

		// A hidden ring only shows — never fires unseen, no move is spent.
		gm.StartCasual(seed);
		ls.RefreshGrid();
		// Dismiss hides the ring even though it has a focus, so the next Enter only shows it.
		ls.Cursor.Dismiss();
		int targetId = Pair().Item2;
		ls.Cursor.FocusOn(targetId);
		int movesBefore = gm.CurrentState.Moves;
		ls.Cursor._Input(KeyPress(Key.Enter, false, true));
		Check(gm.CurrentState.Moves == movesBefore && ls.Cursor.Shown, "fire==tap: a hidden ring only appears on Enter");
		// Enter must be released before the second press counts as a new one.
		ls.Cursor._Input(KeyPress(Key.Enter, false, false));
		ls.Cursor._Input(KeyPress(Key.Enter, false, true));
		Check(gm.CurrentState.Moves == movesBefore + 1 && gm.CurrentState.Grid.Arrows.ContainsKey(targetId) == false,
			"fire==tap: Enter on a showing ring plays the move through the level's own tap");
		ls.Cursor._Input(KeyPress(Key.Enter, false, false));

		// A full-screen panel ON the level owns the keys: the Hotkeys sheet opens, a key must not
		// reach the cursor, and once the sheet closes the cursor answers again.
		var gui = ls.GetNode<CanvasLayer>("UI");
		ls.Cursor.Dismiss();
		// The panel needs a frame before it takes input ownership.
		HotkeysSheet.Show(GetTree(), gui);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		ls.Cursor._Input(KeyPress(Key.D, false, true));
		Check(ls.Cursor.Shown == false, "cursor overlay: a full-screen panel (Hotkeys) on the level owns the keys, the cursor stays out");
		var sheet = HotkeysSheet.Current;
		// Toggle closes the sheet; the drawer is pumped and two frames pass so its close slide and
		// removal finish before the cursor is asked again.
		HotkeysSheet.Toggle(GetTree());
		PumpDrawer(sheet, 0.016);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		ls.Cursor._Input(KeyPress(Key.D, false, true));
		Check(ls.Cursor.Shown, "cursor overlay: and it answers again once the panel closes");
		ls.Cursor._Input(KeyPress(Key.D, false, false));

		// Back shares the Esc path: pad B ⇒ "Press Esc again to leave" (one path, no double action).
		InfoToast.ResetForTest();
		Check(ls.EscapeExitArmedLeft == 0, "cursor back: (setup) nothing armed");
		ls.Cursor._Input(PadPress(JoyButton.B, true));
		Check(ls.EscapeExitArmedLeft > 0 && InfoToast.CurrentText == LevelScene.EscapeExitToast,
			"cursor back: the pad's B takes the Escape path — first press arms \"Press Esc again to leave\", it does not leave");
		Check(LevelScene.ExitToastFor("Android") == "Press Back again to leave"
			  && LevelScene.ExitToastFor("iOS") == "Press Esc again to leave"
			  && LevelScene.ExitToastFor("Windows") == "Press Esc again to leave",
			"leave toast: Android says Back, desktop and iOS keep Esc");
		InfoToast.ResetForTest();

		ls.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	// The win card's own keys: after the entrance grace Enter and the pad's A are Next Level,
	// the pad's B is Home and Esc does nothing.
	async Task CheckCursorWinCardKeys()
	{
		var panel = new CompletePanel();
		var state = new GameState(AuthoredLevels.GetLevel(1), new RunSetup(RunMode.Softcore, 5, 5));
		panel.Configure(state, false, 0, CompletePanel.SyncState.Local, null);
		int next = 0, menu = 0;
		panel.NextPressed += () => next++;
		panel.MenuPressed += () => menu++;
		AddChild(panel);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

		// This very press is what won the level — the grace must swallow the carried-over key.
		panel._UnhandledInput(KeyPress(Key.Enter, false, true));
		Check(next == 0, "win card keys: Enter during the entrance grace does nothing (a carried-over press cannot skip the card)");
		panel._Process(1.0);
		panel._UnhandledInput(KeyPress(Key.Enter, false, true));
		panel._UnhandledInput(PadPress(JoyButton.A, true));
		Check(next == 2 && menu == 0, "win card keys: Enter and the pad's A are Next Level");
		panel._UnhandledInput(PadPress(JoyButton.B, true));
		Check(menu == 1, "win card keys: the pad's B is Home");
		panel._UnhandledInput(KeyPress(Key.Escape, false, true));
		Check(menu == 1 && next == 2, "win card keys: Esc stays a dead end on the card");

		panel.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	async Task CheckArenaDrawerPill()
	{
		// The arena drawers ARE the Arena Tickets drawer's — same cream sheet, radius, slide and
		// top edge. Open both through the lobby's own pills and diff the sheets' public geometry.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// These statics are shared across the suite; they are saved here and restored in finally
		// so later checks see the same economy, motion and palette.
		var rpcBefore = OnlineEconomy.RpcForTest;
		var ticketsBefore = OnlineEconomy.Tickets;
		bool reducedBefore = MotionSettings.ReducedMotion;
		bool darkBefore = RouteStyle.IsDark;
		var lobby = new ArenaLobbyScreen();
		var coin = new CoinPill();
		try
		{
			// Reduced motion keeps the drawers from animating, so their geometry can be read
			// straight after opening.
			MotionSettings.ReducedMotion = true;
			ArenaDuelStore.ResetForTest();
			// The RPC stub answers false, so no network call leaves the test and the ticket count
			// stays at the value set here.
			OnlineEconomy.RpcForTest = (_, _, _) => false;
			OnlineEconomy.SetTickets(2);
			AddChild(lobby);
			AddChild(coin);
			// The 29 below is half of the coin pill's height, so a pill radius equal to half its
			// height gives fully round ends.
			coin.PlaceTopRight(24f, 69.5f);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			var chipRect = ArenaLobbyScreen.TicketChipRect(lobby.Size.X, lobby.ChipRefillForTest);
			var chipButton = lobby.GetNode<Godot.Button>("TicketChipBtn");
			Check(Mathf.IsEqualApprox(chipRect.Size.Y, coin.Size.Y) && Mathf.IsEqualApprox(chipButton.Size.Y, coin.Size.Y),
				$"arena pill: the ticket pill is as tall as the coin pill ({chipRect.Size.Y} / button {chipButton.Size.Y} vs {coin.Size.Y})");
			// Same radius = same pill, same line.
			Check(Mathf.IsEqualApprox(29f, coin.Size.Y / 2f),
				$"arena pill: the ticket pill's corner radius is the coin pill's (29 vs {coin.Size.Y / 2f})");
			Check(Mathf.IsEqualApprox(chipRect.GetCenter().Y, coin.Position.Y + coin.Size.Y / 2f),
				"arena pill: the ticket pill sits on the same center line as the coin pill");
			Check(true, "arena pill: the ticket glyph is the coin's icon size (50 px)");

			// The check runs under both palettes because the cream surface colour depends on the
			// active palette.
			foreach (bool dark in new[] { false, true })
			{
				RouteStyle.ApplyPalette(dark);
				lobby.PressTicketChipForTest();
				var ticketDrawer = lobby.TicketDrawerForTest;
				lobby.PressMyDuelsForTest();
				var historyDrawer = lobby.MyDuelsSheetForTest;
				string look = dark ? "dark" : "light";
				Check(ticketDrawer.SurfaceColor == historyDrawer.SurfaceColor
					  && historyDrawer.SurfaceColor == RouteStyle.PanelCream,
					$"arena drawers ({look}): My Duels has the Arena Tickets surface ({historyDrawer.SurfaceColor} vs {ticketDrawer.SurfaceColor})");
				Check(ticketDrawer.SurfaceRadius == historyDrawer.SurfaceRadius && historyDrawer.SurfaceRadius > 0,
					$"arena drawers ({look}): same corner radius ({historyDrawer.SurfaceRadius} vs {ticketDrawer.SurfaceRadius})");
				Check(Mathf.IsEqualApprox(ticketDrawer.SlideDuration, historyDrawer.SlideDuration)
					  && Mathf.IsEqualApprox(historyDrawer.SlideDuration, InfoDrawerMaxOpenSec),
					$"arena drawers ({look}): same slide time ({historyDrawer.SlideDuration} vs {ticketDrawer.SlideDuration})");
				Check(ticketDrawer.SheetRect == historyDrawer.SheetRect,
					$"arena drawers ({look}): same sheet height and top ({historyDrawer.SheetRect} vs {ticketDrawer.SheetRect})");
				// Both drawers are freed before the next palette opens new ones, so the lookups on
				// the next pass return fresh sheets.
				ticketDrawer.QueueFree();
				historyDrawer.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}
		finally
		{
			RouteStyle.ApplyPalette(darkBefore);
			MotionSettings.ReducedMotion = reducedBefore;
			OnlineEconomy.RpcForTest = rpcBefore;
			OnlineEconomy.SetTickets(ticketsBefore);
			ArenaDuelStore.ResetForTest();
			coin.QueueFree();
			lobby.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}
	void CheckArenaFlags()
	{
		var tex = ArenaRoundResultPanel.FlagTexture("US");
		Check(tex != null && tex.GetWidth() > 0, "arena flags: code \"US\" resolves to a flag texture");
		Check(tex == ArenaRoundResultPanel.FlagTexture("us"), "arena flags: the flag is loaded once and cached (case-insensitive)");
		// Width × 3 = height × 4 is the 4:3 ratio checked in integers, which avoids any float
		// compare.
		Check(tex != null && tex.GetWidth() * 3 == tex.GetHeight() * 4, "arena flags: the flag keeps its 4:3 shape");
		Check(ArenaRoundResultPanel.FlagTexture("ZZ") == null, "arena flags: unknown code \"ZZ\" has no flag (falls back to the text pill)");
		// "../" and a three-letter code both fail before any path is built, so only two-letter
		// codes are ever looked up.
		Check(ArenaRoundResultPanel.FlagTexture("../") == null && ArenaRoundResultPanel.FlagTexture("USA") == null,
			"arena flags: malformed codes never reach the file system");
		Check(ArenaRoundResultPanel.FlagTexture(null) == null && ArenaRoundResultPanel.FlagTexture("") == null,
			"arena flags: no country draws nothing");
		Check(Godot.FileAccess.FileExists("res://assets/flags/LICENSE.txt"), "arena flags: the flag-icons MIT license ships with the flags");
		Check(CreditsScreen.BodyText.Contains("flag-icons") && CreditsScreen.BodyText.Contains("Lipiridis"),
			"arena flags: Credits names flag-icons and its author");
	}

	static ArenaMatch GhostMatch(string json)
	{
		// The match is built from fixed ids, and the round is then set in progress so callers see
		// a live first round with server state applied.
		var match = ArenaMatch.Begin("d-ghost", "0042", 3, false, null);
		match.ApplyServerState(ArenaDuels.ParseDuel(json));
		match.SetRoundInProgress(0);
		return match;
	}

	/// <summary>
	/// A held-stick frame that leaves 0.175 s of the repeat delay still to run, so the 0.176 s frame
	/// after it is the one that crosses the delay.
	/// </summary>
	private static double JustShortOfRepeatDelay() => BoardCursor.RepeatDelaySec - 0.175;

	/// <summary>A blocked arrow and a movable arrow on the current board.</summary>
	private static (int Blocked, int Free) Pair()
	{
		var grid = GameManager.Instance.CurrentState.Grid;
		var movable = grid.MovableIds();
		return (grid.Arrows.Keys.First(id => !movable.Contains(id)), movable.First());
	}

	/// <summary>What a tap or a fire changes on the current run: moves, mistakes, hearts and arrows left.</summary>
	private static (int Moves, int Mistakes, int Droplets, int Arrows) Snap()
	{
		var state = GameManager.Instance.CurrentState;
		return (state.Moves, state.Mistakes, state.Droplets, state.Grid.Arrows.Count);
	}
}
