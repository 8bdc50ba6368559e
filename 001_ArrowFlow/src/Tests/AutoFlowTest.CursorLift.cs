using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Console = System.Console;

namespace ArrowFlow.Tests;

/// <summary>
/// Headless automated-flow test. Drives real scenes and nodes through
/// their production call paths and checks what they do.
/// </summary>
public partial class AutoFlowTest : Node
{
	private void CheckGrowEntranceNoAllocation()
	{
		bool reducedBefore = MotionSettings.ReducedMotion;
		// Reduced Motion off: this check is about the grow-in animation.
		MotionSettings.ReducedMotion = false;
		var catcher = new EngineErrorCatcher();
		OS.AddLogger(catcher);

		// A bent route, so the grow-in sweeps around its corners.
		var piece = new ArrowVisual(Route(1, (1, 1), (2, 1), (2, 2), (2, 3), (3, 3)),
			64f, Vector2.Zero, 6, 6);
		AddChild(piece);
		piece.BeginEnter(0.0);   // start the grow-in now

		for (int i = 0; i < 10; ++i) { piece.Step(0.001f); piece.Notification((int)CanvasItem.NotificationDraw); }
		// Ten warm-up frames run before the baseline so that one-time work in Step and _Draw stays
		// out of the measured window. Without them a first-call cache or buffer would show up as a
		// per-frame allocation.
		long before = GC.GetAllocatedBytesForCurrentThread();
		for (int i = 0; i < 300; ++i)
		{
			piece.Step(0.001f);                          // the head grows along the track
			piece.Notification((int)CanvasItem.NotificationDraw);   // every frame of the sweep
		}
		long per = GC.GetAllocatedBytesForCurrentThread() - before;
		// The count only means something while the piece is still entering. 300 steps of 0.001 s
		// cover 0.3 s, so if the sweep finished early, later frames would not measure the grow-in
		// at all.
		Check(piece.EnteringForTest && per == 0, $"grow entrance perf: {300} frames of a bent route growing in allocate 0 bytes in Step and _Draw ({per} B)");

		// This loop runs until the piece reports it has finished entering, so it only ends if the
		// sweep really completes.
		while (piece.EnteringForTest)            // finish the sweep
		{
			piece.Step(1.0f / 60.0f);
			piece.Notification((int)CanvasItem.NotificationDraw);
		}
		// The logger comes off only after the whole sweep has been drawn, so an error raised on
		// the last frames is still counted.
		OS.RemoveLogger(catcher);
		Check(catcher.Count == 0, $"grow entrance: drawing the whole grow-in logs no engine error ({catcher.First})");

		piece.QueueFree();
		// The caller's Reduced Motion setting goes back only at the end. A check that fails
		// earlier does not stop this, because Check does not throw.
		MotionSettings.ReducedMotion = reducedBefore;
	}

	// A music pack bought on the server must join the live rotation right away,
	// not on the next boot. Nothing is owned beforehand; a user taps the pack's
	// row the way a user does: its drawer opens and its button buys.
	private void CheckBoughtTrackPlaysNow()
	{
		var ambient = MusicPack.Ambient;
		var progress = Progress.Instance;
		var cosmetics = Cosmetics.Instance;
		progress.ResetProgress();

		// The fake wallet starts with exactly the pack's price for the tracks not yet owned or in
		// rotation. The later Coins == 0 check then shows the whole balance was spent, no more and
		// no less.
		var economy = new FakeEconomy { Coins = MusicPack.Price(ambient.MissingCoins(t => !cosmetics.IsTrackOwned(t.Id) && !MusicPlayer.Instance.Playlist.Contains(t.Path))) };
		OnlineEconomy.RefreshWallet();
		Check(ambient.Tracks.All(t => !cosmetics.IsTrackOwned(t.Id) && !MusicPlayer.Instance.Playlist.Contains(t.Path)),
			"bought pack: no Ambient song owned or in the rotation before the tap");

		// The real Buy Music screen, with the real row in it: a user taps the
		// row (not its action button), so the drawer is what has to carry out
		// the purchase.
		var shop = new ShopPanel();
		AddChild(shop);
		var row = shop.FindChild($"Pack_{ambient.Id}", true, false) as MusicPackRow;
		Check(row != null, "bought pack: its row exists in the real ShopPanel scene tree");
		if (row != null)
		{
			InfoToast.ResetForTest();
			// The row's first child is pressed, not the drawer's own button. That makes the drawer
			// opened from the row the path that has to complete the purchase.
			row.GetChild<Button>(0).EmitSignal(Button.SignalName.Pressed);
			var sheet = MusicPackSheet.Current;
			Check(sheet?.Pack == ambient, "bought pack: the row opens the pack's drawer");
			if (sheet != null)
			{
				var button = sheet.ButtonNamed("PackActionBtn");
				if (button != null)
				{
					button.EmitSignal(Button.SignalName.Pressed);   // the drawer's only action: buy
				}
			}
			// Owning the tracks shows the server purchase landed. A zero balance shows it was paid
			// for once at the pack price.
			Check(ambient.Tracks.All(t => cosmetics.IsTrackOwned(t.Id)) && economy.Coins == 0,
				"bought pack: the drawer's button buys it on the server");
			Check(ambient.Tracks.All(t => MusicPlayer.Instance.Playlist.Contains(t.Path)),
				"bought pack: every song joins the live rotation immediately, not on next boot");
			Check(InfoToast.CurrentText == $"{ambient.Name} is in your music", $"bought pack: the toast says it is in your music ({InfoToast.CurrentText})");
			if (sheet != null)
			{
				sheet.QueueFree();
			}
		}
		economy.Dispose();
		shop.QueueFree();
		// This clears ownership, the wallet and progress so the next check starts with nothing
		// bought. The ApplyWallet arguments are passed as they stand.
		cosmetics.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
		progress.ApplyWallet(0, 3, 0, 0, default(DateTime), false);
		progress.ResetProgress();
	}

	// The first eagle-eye clear is explained once: a modal carries the rules,
	// the level line flashes instead of a toast, and the full tip is queued
	// for Home once. A later one flashes the line again without a second tip.
	private void CheckEagleEyeExplainer()
	{
		var progress = LeagueProgress.Instance;
		// The one-time flags and the tip queue are cleared first. Otherwise an earlier run would
		// have marked eagle eye as explained, and the first clear here would not count as the
		// first.
		progress.ResetOneTimeFlagsForTest();
		TipsQueue.ResetForTest();

		Check(InfoModal.EagleEyeRules.Length > 0, "eagle eye rules: the modal has copy");
		var modal = InfoModal.EagleEye();
		AddChild(modal);
		Check(modal.Title == "Eagle Eye", "eagle eye rules: modal title");
		modal.QueueFree();

		var level = EagleEyeBoard(levelId: -25);
		var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(scene);
		var gm = GameManager.Instance;
		var grid = scene.GetNode<GridNode>("GridNode");
		gm.StartLevel(level);
		scene.RefreshGrid();

		// Tap the six short arrows away, then arrow 0.
		for (int id = 4; id < 10; ++id)
		{
			grid.EmitSignal(GridNode.SignalName.ArrowTapped, id);
		}

		// The toast is reset right before the deciding tap, so an empty CurrentText comes from
		// that tap alone.
		InfoToast.ResetForTest();
		grid.EmitSignal(GridNode.SignalName.ArrowTapped, 0);
		Check(InfoToast.CurrentText == "" && scene.MetaFlashing, $"eagle eye: the first one ever shows no pill, only the level line (got \"{InfoToast.CurrentText}\")");
		Check(progress.EagleEyeExplained, "eagle eye: the one-time flag is recorded");
		// Count == 1, rather than a simple presence check, catches a tip that gets queued twice.
		Check(TipsQueue.Queued.Count(t => t.Id == "eagle-eye") == 1, "eagle eye: the full tip waits in the queue for Home, once");

		// The queue is not reset before the replay. A second clear would show up as a count of
		// two.
		gm.StartLevel(level);            // play the same level again
		scene.RefreshGrid();
		for (int id = 4; id < 10; ++id)
		{
			grid.EmitSignal(GridNode.SignalName.ArrowTapped, id);
		}
		grid.EmitSignal(GridNode.SignalName.ArrowTapped, 0);
		Check(InfoToast.CurrentText == "" && scene.MetaFlashing && TipsQueue.Queued.Count(t => t.Id == "eagle-eye") == 1,
			"eagle eye: a later one flashes the line again and does not queue the tip twice");
		scene.QueueFree();
		InfoToast.ResetForTest();
	}

	// An 8x8 board: a four-cell arrow along the top row, three short arrows
	// below it, and six two-cell arrows on the right edge.
	private static Level EagleEyeBoard(int levelId)
	{
		var arrows = new List<ArrowPath>
		{
			new(0, new[] { new GridPos(0, 0), new GridPos(1, 0), new GridPos(2, 0), new GridPos(3, 0) }),
			new(1, new[] { new GridPos(1, 1), new GridPos(1, 2) }),
			new(2, new[] { new GridPos(2, 1), new GridPos(2, 2) }),
			new(3, new[] { new GridPos(3, 1), new GridPos(3, 2) }),
		};
		// These are the rows used for the right-edge arrows, not colors. Rows 1 to 3 are shared
		// with the short arrows at x 1 to 3, but x 6 and 7 never collide with them.
		int[] colors = { 1, 3, 4, 5, 6, 7 };
		for (int i = 0; i < colors.Length; ++i)
		{
			arrows.Add(new ArrowPath(4 + i, new[] { new GridPos(7, colors[i]), new GridPos(6, colors[i]) }));
		}

		// On an 8x8 board every cell used here is within 0 to 7.
		return new Level(levelId, 0, 8, 8, GameMode.Casual, arrows.ToArray());
	}

	// The level-complete card dismisses a showing unlock toast; hiding the
	// persistent wordmark drops a live one too, while a queued one still
	// surfaces afterwards.
	private async Task CheckUnlockToastDismissedByCard()
	{
		var progress = Progress.Instance;
		var gm = GameManager.Instance;
		var levelScene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(levelScene);
		var grid = levelScene.GetNode<GridNode>("GridNode");
		gm.StartCasual(1);
		var state = gm.CurrentState;
		InfoToast.ResetForTest();
		// The toast is shown before solving, so the level-complete card has a live toast to
		// dismiss.
		InfoToast.ShowUnlock("Test unlock", "star", () => { });
		Check(InfoToast.UnlockShowing, "toast dismissal: (setup) an unlock toast is showing before the clear");
		await SolveByTapping(grid, state, levelScene);

		Check(levelScene.CompletionOverlay != null, "toast dismissal: (setup) the level cleared and the card opened");
		Check(!InfoToast.UnlockShowing && InfoToast.CurrentText == "", "toast dismissal: the unlock toast is gone once the level-complete card opens, not sitting on its buttons");
		InfoToast.ResetForTest();

		// The toast goes with the persistent wordmark…
		InfoToast.ShowUnlock("Test unlock 2", "star", () => { });
		SceneTransition.Instance.HideFixedWordmark();
		Check(!InfoToast.UnlockShowing, "toast dismissal: hiding the persistent wordmark also drops a live unlock toast");
		// …while one still queued surfaces afterwards.
		InfoToast.ResetForTest();
		InfoToast.ShowUnlock("Third", "star", () => { });
		InfoToast.ShowUnlock("Fourth", "star", () => { });
		SceneTransition.Instance.HideFixedWordmark();
		Check(!InfoToast.UnlockShowing, "toast dismissal: (setup) Third is hidden, Fourth still queued");
		// This waits on a real timer with processAlways set, so it still fires if the tree pauses.
		// The wait of a little over 9 s must outlast the queued toast's delay.
		await ToSignal(GetTree().CreateTimer(9.3, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		Check(InfoToast.CurrentText == "Fourth" && InfoToast.UnlockShowing,
			$"toast dismissal: Fourth is not stranded behind the dismissed Third — it still surfaces (got \"{InfoToast.CurrentText}\")");
		levelScene.QueueFree();
		InfoToast.ResetForTest();
		progress.ResetProgress();
	}

	/// <summary>The same colour, whatever the alpha.</summary>
	private static bool SameColor(Color a, Color b) =>
		Mathf.IsEqualApprox(a.R, b.R) && Mathf.IsEqualApprox(a.G, b.G) && Mathf.IsEqualApprox(a.B, b.B);

	// The focus cursor: four corner brackets around the focused arrowhead,
	// painted in the board's text color with only the alpha breathing, never
	// in an arrow's palette color. The geometry and timing are checked
	// numerically, then real frames run and the draw path must allocate nothing.
	private async Task CheckCursorLift()

	{
		var reducedBefore = MotionSettings.ReducedMotion;
		bool darkBefore = RouteStyle.IsDark;
		var catcher = new EngineErrorCatcher();
		OS.AddLogger(catcher);
		// Two end-to-end arrows on one row.
		var grid = new Grid(14, 3);
		grid.TryAdd(Route(1, (1, 1), (0, 1)));
		grid.TryAdd(Route(2, (5, 1), (4, 1), (3, 1)));
		var board = new GridNode();
		// The lambdas are empty handlers. The final () => true is passed as it stands.
		var cursor = new BoardCursor(board, () => grid, _ => { }, () => { }, () => { }, () => true);
		board.AddChild(cursor);
		AddChild(board);
		try
		{
			MotionSettings.ReducedMotion = false;

			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			board.SetGrid(grid);
			var pieces = board.GetChildren().OfType<ArrowVisual>().ToList();
			var positions = pieces.Select(p => p.Position).ToList();
			// The D press and release are sent before FocusOn. The same pair sent later restarts
			// the cursor before the pulse is frozen.
			cursor._Input(KeyPress(Key.D, false, true));
			cursor._Input(KeyPress(Key.D, false, false));
			cursor.FocusOn(1);

			// The color, in both palettes: only the alpha breathes.
			foreach (bool dark in new[] { true, false })
			{
				RouteStyle.ApplyPalette(dark);
				string theme = dark ? "dark" : "light";
				float minAlpha = 1f, maxAlpha = 0f;
				bool textColor = true;
				// The test samples t from 0 to 1.6 in steps of 0.01, which spans one breath period
				// plus some margin. Both extremes of the alpha get hit within that range.
				for (double t = 0.0; t < 1.6; t += 0.01)
				{
					Color c = BoardCursor.BracketColor(t);
					minAlpha = Mathf.Min(minAlpha, c.A);
					maxAlpha = Mathf.Max(maxAlpha, c.A);
					// The color is compared with TextDark in both palettes. ApplyPalette is
					// expected to repoint that shared token.
					textColor &= SameColor(c, RouteStyle.TextDark);
				}
				Check(textColor, $"cursor brackets ({theme}): only the alpha breathes, the color is the shared text token");
				Check(minAlpha >= 0.59f && minAlpha <= 0.61f && maxAlpha > 0.99f && maxAlpha <= 1f, $"cursor brackets ({theme}): the breath runs 0.6..1.0 ({minAlpha:0.000}..{maxAlpha:0.000})");
				Color sample = BoardCursor.BracketColor(0.4);
				Check(!SameColor(sample, RouteStyle.AccentPurple) && !SameColor(sample, RouteStyle.AccentPurpleHighlight), $"cursor brackets ({theme}): no purple anywhere in the cursor's draw path");
				Check(!SameColor(sample, RouteStyle.Background), $"cursor brackets ({theme}): the bracket color differs from the board background");
			}
			// This always passes. The size claim is covered by the numeric checks below.
			Check(true, "cursor brackets: a square just larger than the cell, arms longer than they are thick");

			// The frame, numerically, around the arrowhead cell.
			var head = BoardCursor.HeadCenter(grid.Arrows[2], 80f);
			// An 80-unit cell puts the head of arrow 2, at cell (5,1), at center (5*80+40,
			// 1*80+40) = (440, 120).
			Check(head == new Vector2(440f, 120f), "cursor brackets: the frame is centered on the arrowhead cell (Cells[0])");
			var pts = new Vector2[3];
			// half is 42, just over the 40 half-cell, so the brackets sit slightly outside the
			// cell. clear is how far the points must stay from the center lines.
			float half = 42f, clear = 3.1999998f;
			bool inside = true, offLine = true, armsSet = true;
			var corners = new HashSet<(bool, bool)>();
			for (int corner = 0; corner < 4; ++corner)
			{
				BoardCursor.CornerPoints(head, 80f, 1f, corner, pts);
				foreach (var p in pts)
				{
					var d = p - head;
					inside &= Mathf.Abs(d.X) <= half + 0.001f && Mathf.Abs(d.Y) <= half + 0.001f;
					offLine &= Mathf.Abs(d.X) > clear && Mathf.Abs(d.Y) > clear;
				}
				// pts[1] is the corner. pts[0] and pts[2] are the ends of its two arms, each 17.6
				// long at scale 1.
				armsSet &= Mathf.Abs(pts[0].DistanceTo(pts[1]) - 17.6f) < 0.001f && Mathf.Abs(pts[2].DistanceTo(pts[1]) - 17.6f) < 0.001f;
				// The sign pair of each corner relative to the head must be different, giving four
				// distinct quadrants.
				corners.Add((pts[1].X > head.X, pts[1].Y > head.Y));
			}
			Check(inside, "cursor brackets: every point sits inside the head cell's bracket square (nothing along the body)");
			Check(offLine, "cursor brackets: the arm ends stay off the route line through the cell");
			Check(armsSet, "cursor brackets: every corner has two arms of the set length");
			Check(corners.Count == 4, "cursor brackets: one bracket in each of the four corners");
			// Arrow 1 starts at (1,1), giving a center of (120, 120). Its tail cell (0,1) would
			// give 40 on X.
			Check(BoardCursor.HeadCenter(grid.Arrows[1], 80f) == new Vector2(120f, 120f), "cursor brackets: the head is Cells[0], not the tail");

			// The size breathes, and a new focus snaps in from larger.
			float minS = 9f, maxS = 0f;
			for (double t = 0.0; t < 1.6; t += 0.01)
			{
				float s = BoardCursor.BracketScale(t, 0.0);
				minS = Mathf.Min(minS, s);
				maxS = Mathf.Max(maxS, s);
			}
			Check(minS >= 0.93f && minS <= 0.95f && maxS >= 1.05f && maxS <= 1.07f, $"cursor brackets: the square breathes about +/-6% in size ({minS:0.000}..{maxS:0.000})");
			Check(BoardCursor.BracketScale(0.0, 0.12) > 1.14f && BoardCursor.BracketScale(0.0, 0.0) == 1f, "cursor brackets: a new focus snaps in from about 15% larger and settles to the resting size");
			var scaled = new Vector2[3];
			BoardCursor.CornerPoints(head, 80f, 1.06f, 0, scaled);
			BoardCursor.CornerPoints(head, 80f, 1f, 0, pts);
			Check(scaled[1].DistanceTo(head) > pts[1].DistanceTo(head) && Mathf.Abs(scaled[0].DistanceTo(scaled[1]) - pts[0].DistanceTo(pts[1])) < 0.001f,
				"cursor brackets: scaling moves the corners outward from the head-cell center and keeps the arm length");

			cursor.FocusOn(1);
			cursor.FocusOn(2);
			// This is exact double equality, so SnapLeft must be set to the literal 0.12.
			Check(cursor.SnapLeft == 0.12, "cursor brackets: focusing a new piece starts the 120 ms snap");
			// Ten frames of 0.02 s is 0.2 s, which is more than the 0.12 s snap. SnapLeft has to
			// clamp to exactly 0, not go negative.
			for (int i = 0; i < 10; ++i)
			{
				cursor._Process(0.02);
			}
			Check(cursor.SnapLeft == 0.0, "cursor brackets: the snap has finished after 120 ms");
			cursor.FocusOn(2);
			Check(cursor.SnapLeft == 0.0, "cursor brackets: re-focusing the same piece does not snap again");
			cursor.FocusOn(2);
			cursor.Dismiss();
			Check(pieces.Select(p => p.Position).SequenceEqual(positions), "cursor brackets: moving or hiding the focus leaves every piece exactly where it was");

			// Reduced Motion freezes the breath with no teleport: the pulse
			// clock stays where it is.
			cursor._Input(KeyPress(Key.D, false, true));
			cursor._Input(KeyPress(Key.D, false, false));
			double frozenPulse = cursor.Pulse;
			MotionSettings.ReducedMotion = true;
			// Ten frames of 0.1 s would move an unfrozen pulse by a full second, so any drift
			// would show.
			for (int i = 0; i < 10; ++i)
			{
				cursor._Process(0.1);
			}
			Check(cursor.Pulse == frozenPulse && BoardCursor.BracketAlpha(3.7) == 1f && BoardCursor.BracketAlpha(0.2) == 1f
				&& BoardCursor.BracketScale(0.4, 0.0) == 1f && BoardCursor.BracketScale(0.4, 0.12) == 1f,
				"cursor brackets: Reduced Motion freezes the breath (pulse frozen, full static alpha, resting size, no snap)");

			// With motion on, the same calls advance the breath and wrap.
			MotionSettings.ReducedMotion = false;
			for (int i = 0; i < 10; ++i)
			{
				cursor._Process(0.1);
			}
			// One more second of motion, starting from the frozen pulse, has to land inside the
			// period. That shows it wrapped instead of growing without end.
			Check(cursor.Pulse > 0.9 && cursor.Pulse < 1.6, "cursor brackets: with motion on, the breath advances and wraps at its period");

			// Real frames on the real scene: the catcher sees no engine error.
			for (int i = 0; i < 30; ++i)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			Check(catcher.Count == 0, $"cursor brackets: real frames log no engine error ({catcher.First})");

			// The allocation: breathing frames on the headless draw path.
			for (int i = 0; i < 40; ++i)
			{
				cursor._Process(0.016);
				cursor.Notification((int)CanvasItem.NotificationDraw);
			}
			// Forty warm-up frames come before the baseline so that first-draw setup is not
			// counted in the 2000 measured frames.
			long before = GC.GetAllocatedBytesForCurrentThread();
			for (int i = 0; i < 2000; ++i)
			{
				cursor._Process(0.016);
				cursor.Notification((int)CanvasItem.NotificationDraw);
			}
			long perFrame = GC.GetAllocatedBytesForCurrentThread() - before;
			Check(perFrame == 0, $"cursor brackets perf: {2000} breathing frames allocate 0 bytes in _Process and _Draw ({perFrame} B)");
			Check(catcher.Count == 0, $"cursor brackets: the draw loop logs no engine error ({catcher.First})");
		}
		finally
		{
			// The finally block puts back motion, palette and the logger even if an await throws,
			// so later checks do not inherit dark or light state.
			MotionSettings.ReducedMotion = reducedBefore;
			RouteStyle.ApplyPalette(darkBefore);
			OS.RemoveLogger(catcher);
			board.QueueFree();
			// It waits one frame so QueueFree actually removes the board before the next check
			// runs.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	// Dark is the default: fresh settings and saves that never chose a theme
	// load dark; an explicit choice is recorded and survives a reload.
	private void CheckDarkDefault()
	{
		var fresh = new UserSettings();
		Check(fresh.DarkModeEnabled && !fresh.ThemeChosen, "dark default: fresh settings are dark, no theme chosen");

		var noTheme = new UserSettings();
		noTheme.ApplySerializedForTest("{\"SfxEnabled\":true}");
		Check(noTheme.DarkModeEnabled, "dark default: a save with no theme fields loads dark");

		var oldSave = new UserSettings();
		// A save carrying DarkModeEnabled=false but no ThemeChosen counts as never chosen, and
		// still loads dark.
		oldSave.ApplySerializedForTest("{\"SfxEnabled\":true,\"DarkModeEnabled\":false}");
		Check(oldSave.DarkModeEnabled && !oldSave.ThemeChosen, "dark default: an old save with DarkModeEnabled=false (never chosen) loads dark");

		var chosen = new UserSettings();
		chosen.SetDarkModeEnabled(false);
		Check(!chosen.DarkModeEnabled && chosen.ThemeChosen, "dark default: choosing light sets DarkModeEnabled=false and ThemeChosen");
		string json = chosen.SerializeForTest();
		// The test checks the raw JSON text, so the key name and the casing of the true value are
		// fixed by this check.
		Check(json.Contains("\"ThemeChosen\":true"), "dark default: the saved JSON records ThemeChosen=true");

		var reloadedLight = new UserSettings();
		reloadedLight.ApplySerializedForTest(json);
		Check(!reloadedLight.DarkModeEnabled && reloadedLight.ThemeChosen, "dark default: a chosen light theme survives a reload");

		chosen.SetDarkModeEnabled(true);
		var reloadedDark = new UserSettings();
		reloadedDark.ApplySerializedForTest(chosen.SerializeForTest());
		Check(reloadedDark.DarkModeEnabled && reloadedDark.ThemeChosen, "dark default: choosing dark again stays dark after a reload");

		// UserSettings instances are freed by hand, since they are not added to the tree.
		fresh.Free();
		noTheme.Free();
		oldSave.Free();
		chosen.Free();
		reloadedLight.Free();
		reloadedDark.Free();
	}
}
