using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	private async Task CheckAvatarCallers(UserSettings settings)
	{
		// A flag avatar animates the avatar button, an emblem does not, and Reduced Motion stops it.
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = UkFlagId }));
		Check(ProfileAvatar.AvatarMoving && ProfileAvatar.Animating, "animated avatars: an own flag avatar makes the avatar button animate");
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = 3 }));
		Check(!ProfileAvatar.AvatarMoving && !ProfileAvatar.Animating, "animated avatars: an emblem does not (offline, nothing else moves)");
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = UkFlagId }));
		MotionSettings.ReducedMotion = true;
		Check(!ProfileAvatar.AvatarMoving && !ProfileAvatar.Animating, "animated avatars: Reduced Motion rests the avatar button");
		MotionSettings.ReducedMotion = false;

		// The top bar, shown on a live screen.
		var host = new Control { Size = new Vector2(720f, 1280f) };
		AddChild(host);
		var bar = new TopBar { ShowProfile = true };
		host.AddChild(bar);
		// Three frames let the bar enter the tree and lay out before the Draw handler is attached.
		await WaitFrames(3);
		int draws = 0;
		System.Action countBar = () => draws++;
		bar.Draw += countBar;
		int flags = FlagAvatarArt.FlagsDrawn;
		await WaitFrames(8);
		// At least 6 out of 8 frames leaves slack for frames the engine skips or merges.
		Check(draws >= 6 && FlagAvatarArt.FlagsDrawn - flags >= 6,
			$"animated avatars: the top bar redraws every frame and draws the flag while it is shown ({draws} draws)");
		// Hidden: the motion layer asks for nothing, so nothing is drawn.
		bar.Visible = false;
		await WaitFrames(2);
		draws = 0;
		flags = FlagAvatarArt.FlagsDrawn;
		await WaitFrames(8);
		Check(draws == 0 && FlagAvatarArt.FlagsDrawn == flags,
			"animated avatars: a hidden top bar asks for no redraw");
		bar.Visible = true;
		// An emblem avatar: the top bar draws once when shown and nothing keeps it animated.
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = 3 }));
		// Switching avatars may queue one redraw; the wait lets it happen before counting, so the
		// check then wants zero further draws.
		await WaitFrames(2);
		draws = 0;
		flags = FlagAvatarArt.FlagsDrawn;
		await WaitFrames(8);
		Check(draws == 0 && FlagAvatarArt.FlagsDrawn == flags,
			"animated avatars: a still avatar draws the top bar once and leaves it");
		// Reduced Motion with an own flag stops the button too.
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = UkFlagId }));
		await WaitFrames(2);
		// The flag is applied first and given two frames, so the test sees Reduced Motion stop an
		// animation that was running.
		MotionSettings.ReducedMotion = true;
		await WaitFrames(2);
		draws = 0;
		await WaitFrames(8);
		Check(draws == 0, "animated avatars: Reduced Motion, the top bar draws nothing more");
		MotionSettings.ReducedMotion = false;
		bar.Draw -= countBar;
		bar.Visible = false;

		// The profile popup animates the name row's avatar the same way.
		ProfilePopup.Toggle(host, 600f);
		ProfilePopup open = ProfilePopup.Open;
		await WaitFrames(3);
		draws = 0;
		open.Draw += () => draws++;
		flags = FlagAvatarArt.FlagsDrawn;
		await WaitFrames(8);
		Check(draws >= 6 && FlagAvatarArt.FlagsDrawn - flags >= 6,
			$"animated avatars: the profile popup animates the name row's avatar ({draws} draws)");
		// Hidden but still open, so the check is on visibility stopping redraws, not on the popup
		// being closed.
		open.Visible = false;
		await WaitFrames(2);
		draws = 0;
		await WaitFrames(8);
		// Visible and in-tree state go into the message because a parent can hide the popup while
		// its own Visible stays true.
		Check(draws == 0, $"animated avatars: a hidden profile popup asks for no redraw ({draws} draws, visible {open.Visible} in tree {open.IsVisibleInTree()})");
		// Closed only after the hidden check, then the host is freed; the extra frames let queued
		// frees finish before the next check.
		open.Close();
		await WaitFrames(2);
		host.QueueFree();
		await WaitFrames(1);
	}

	private async Task CheckLeagueAnimatedAvatars(UserSettings settings)
	{
		// A League screen: the header avatar animates beside the League name, and every row
		// wearing a flag avatar animates the flag inside it.
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = UkFlagId }));
		MotionSettings.ReducedMotion = false;
		var screen = new LeagueScreen();
		AddChild(screen);
		await WaitFrames(2);
		// Silver tier with 20 entries gives enough rows to overflow the scroll area.
		screen.InjectForTest(LiveLeague.Parse(LeagueTierJson("silver", 20, 0)), null);
		await WaitFrames(3);

		// Twenty rivals each carrying a flag avatar, applied to the visible rows.
		var flagIds = FlagAvatar.Catalog.Select(f => f.AvatarId).ToArray();
		var avatars = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		for (int i = 1; i <= 20; i++)
		{
			// i % Length spreads the flags over the catalog and wraps when it holds fewer than
			// twenty; keys are matched ignoring case.
			avatars["P" + i] = flagIds[i % flagIds.Length];
		}
		var rows = Descendants<LeagueRow>(screen).Where(r => r.IsVisibleInTree()).ToList();
		foreach (var row in rows)
		{
			row.ApplyAvatars(avatars, null);
		}
		await WaitFrames(3);
		// Every visible row gets a flag, so all of them must report motion.
		var movingRows = rows.Where(r => LeagueRow.AvatarMoves(r.Entry)).ToList();
		Check(rows.Count >= 20 && movingRows.Count == rows.Count,
			$"league avatars: all {rows.Count} rows wear a flag and animate (moving {movingRows.Count})");

		// The rows' motion layers repaint the flags, and a layer asks for nothing once its row
		// has left the visible band.
		var layers = Descendants<RowMotionLayer>(screen).Where(l => l.IsVisibleInTree() && !l.IsSticky).ToList();
		int flagsBefore = FlagAvatarArt.FlagsDrawn;
		int requests = screen.MotionRedrawRequests;
		await WaitSeconds(0.4);
		int flagsDrawn = FlagAvatarArt.FlagsDrawn - flagsBefore;
		Check(flagsDrawn >= layers.Count && screen.MotionRedrawRequests > requests,
			$"league avatars: the rows' flags are repainted by the motion layers ({flagsDrawn} flags in 0.4 s for {layers.Count} layers)");
		var scroll = screen.GetChildren().OfType<ScrollContainer>().First(s => s.IsVisibleInTree());
		var view = scroll.GetGlobalRect();
		var inView = layers.FirstOrDefault(l => l.GetGlobalRect().Intersects(view));
		var outOfView = layers.FirstOrDefault(l => !l.GetGlobalRect().Intersects(view));
		// If every layer happens to overlap the view, scroll to the bottom so the top rows leave
		// it; twenty rows at row height are expected not to fit.
		if (outOfView is null)
		{
			scroll.ScrollVertical = (int)scroll.GetVScrollBar().MaxValue;
			await WaitFrames(3);
			// The scroll rect is read again after the scroll; layer rects moved, so both searches
			// are repeated.
			view = scroll.GetGlobalRect();
			inView = layers.FirstOrDefault(l => l.GetGlobalRect().Intersects(view));
			outOfView = layers.FirstOrDefault(l => !l.GetGlobalRect().Intersects(view));
		}
		Check(inView is not null && outOfView is not null,
			"league avatars: twenty rows do not all fit on screen, so some are scrolled away");
		if (inView is not null && outOfView is not null)
		{
			int inDraws = 0, outDraws = 0;
			inView.Draw += () => inDraws++;
			outOfView.Draw += () => outDraws++;
			await WaitSeconds(0.4);
			// Over 0.4 s a row in view should draw several times; a row outside the band must draw
			// zero times, not merely fewer.
			Check(inDraws > 3 && outDraws == 0,
				$"league avatars: a row in view repaints, a row scrolled away does not ({inDraws} / {outDraws})");
		}

		// The header avatar beside the League name is animated by its own layer too.
		var header = screen.AvatarLayer;
		// The header layer keeps its own counter, separate from the screen's row total, so the
		// header must keep animating by itself.
		int headerRequests = header.RedrawRequests;
		await WaitFrames(8);
		Check(header.RedrawRequests - headerRequests >= 6,
			$"league avatars: the header avatar repaints alone while animated ({header.RedrawRequests - headerRequests} requests in 8 frames)");

		// Hidden: neither the header nor any row layer asks for anything, and nothing is drawn.
		screen.Visible = false;
		await WaitFrames(2);
		int layerRequests = header.RedrawRequests;
		requests = screen.MotionRedrawRequests;
		flagsBefore = FlagAvatarArt.FlagsDrawn;
		await WaitSeconds(0.3);
		Check(header.RedrawRequests == layerRequests
			&& screen.MotionRedrawRequests == requests
			&& FlagAvatarArt.FlagsDrawn == flagsBefore,
			"league avatars: a hidden League asks for no avatar redraw");
		screen.Visible = true;

		// Reduced Motion: the rows and the header stay on their still frame.
		MotionSettings.ReducedMotion = true;
		await WaitFrames(3);
		layerRequests = header.RedrawRequests;
		requests = screen.MotionRedrawRequests;
		await WaitSeconds(0.3);
		Check(header.RedrawRequests == layerRequests && screen.MotionRedrawRequests == requests
			&& !LeagueRow.AvatarMoves(movingRows[0].Entry),
			"league avatars: Reduced Motion, the rows and the header stay on their still frame");
		MotionSettings.ReducedMotion = false;

		// An emblem avatar stays on the still path; then the flag is put back.
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = 3 }));
		// Entry with avatar 0 and IsPlayer true: with an emblem as own avatar the player's row
		// must not move.
		Check(!LeagueRow.AvatarMoves(new LiveLeagueEntry(1, "x", 5, true, 0, 0, 0, false)) && !ProfileAvatar.AvatarMoving,
			"league avatars: an emblem stays on the still path");
		settings.ApplySerializedForTest(JsonSerializer.Serialize(new { AvatarId = UkFlagId }));

		// Per-frame allocation: after warm-up passes, repaint all twenty rows 30 times each and
		// count the managed allocations inside those Draw calls.
		var probe = new LeagueDrawProbe { Size = new Vector2(720, 1200) };
		AddChild(probe);
		var entries = new List<LiveLeagueEntry>();
		for (int i = 1; i <= 20; i++)
		{
			entries.Add(new LiveLeagueEntry(i, "P" + i, 500 - i, i == 2, 0, flagIds[i % flagIds.Length],
				i % 3 == 0 ? 1 : 0, i % 2 == 0));
		}
		var entryArray = entries.ToArray();
		// Starts at -1 so a Body that never ran fails the zero check even if Ran were not looked
		// at.
		long allocated = -1;
		probe.Body = ci =>
		{
			var rect = new Rect2(20f, 0f, 44f, 44f);
			for (int warm = 0; warm < 3; warm++)
			{
				for (int i = 0; i < entryArray.Length; i++)
				{
					// Warm-up draws every entry, moving or not, so any lazy setup a still or
					// moving avatar needs is done before counting starts.
					LeagueRow.DrawAvatar(ci, entryArray[i], rect with { Position = new Vector2(20f, i * 56f) }, entryArray[i].IsPlayer);
				}
			}
			// Baseline is taken only after three warm-up passes, so one-time costs such as caches
			// filled by the first DrawAvatar call fall outside the measured window; only
			// steady-state repaints count.
			long before = GC.GetAllocatedBytesForCurrentThread();
			for (int repaint = 0; repaint < 30; repaint++)
			{
				for (int i = 0; i < entryArray.Length; i++)
				{
					// Only moving rows repaint, as the motion layers do; a still row would not be
					// redrawn each frame.
					if (LeagueRow.AvatarMoves(entryArray[i]))
					{
						LeagueRow.DrawAvatar(ci, entryArray[i], rect with { Position = new Vector2(20f, i * 56f) }, entryArray[i].IsPlayer);
					}
				}
			}
			// GC.GetAllocatedBytesForCurrentThread counts this thread only, and Draw runs on the
			// main thread, so the figure covers just these 600 DrawAvatar calls (20 rows × 30
			// repaints).
			allocated = GC.GetAllocatedBytesForCurrentThread() - before;
		};
		probe.QueueRedraw();
		await WaitFrames(3);
		// Checked after three frames so the queued redraw has had a frame to run Body.
		Check(probe.Ran && allocated == 0, $"league avatars: 20 animated rows, 30 repaints each, allocate nothing (allocated {allocated} bytes)");
		probe.QueueFree();
		screen.QueueFree();
		await WaitFrames(2);
	}

	private static ArrowPath Route(int id, params (int X, int Y)[] cells)
	{
		return new ArrowPath(id, cells.Select(c => new GridPos(c.X, c.Y)).ToList());
	}

	/// <summary>A key press at its physical position, whatever the keyboard layout calls it.</summary>
	private static InputEventKey KeyPress(Key physical, bool ctrl = false, bool pressed = true)
	{
		// PhysicalKeycode matches bindings by key position, so WASD checks hold on any layout.
		return new InputEventKey { PhysicalKeycode = physical, Pressed = pressed, CtrlPressed = ctrl };
	}

	/// <summary>An arcade pad button, pressed or released.</summary>
	private static InputEventJoypadButton PadPress(JoyButton button, bool pressed = true)
	{
		return new InputEventJoypadButton { ButtonIndex = button, Pressed = pressed };
	}

	/// <summary>A stick axis moved to the given value.</summary>
	private static InputEventJoypadMotion Stick(JoyAxis axis, float value)
	{
		return new InputEventJoypadMotion { Axis = axis, AxisValue = value };
	}

	private void CheckArcadeActionMap()
	{
		// Every cursor action is defined.
		foreach (string action in BoardCursor.AllActions)
		{
			Check(InputMap.HasAction(action), "arcade: InputMap has " + action);
		}

		(string, Key, Key, JoyButton, JoyAxis, float)[] directions =
		{
			("af_up", Key.W, Key.Up, JoyButton.DpadUp, JoyAxis.LeftY, -1.0f),
			("af_down", Key.S, Key.Down, JoyButton.DpadDown, JoyAxis.LeftY, 1.0f),
			("af_left", Key.A, Key.Left, JoyButton.DpadLeft, JoyAxis.LeftX, -1.0f),
			("af_right", Key.D, Key.Right, JoyButton.DpadRight, JoyAxis.LeftX, 1.0f),
		};
		foreach (var (action, key, arrow, dpad, axis, sign) in directions)
		{
			Check(Has<InputEventKey>(action, k => k.PhysicalKeycode == key)
				&& Has<InputEventKey>(action, k => k.PhysicalKeycode == arrow),
				$"arcade: {action} has both the WASD key and the arrow key");
			Check(Has<InputEventJoypadButton>(action, b => b.ButtonIndex == dpad),
				$"arcade: {action} has the d-pad");
			// Only the axis sign is compared, so any deadzone or magnitude in the binding still
			// matches.
			Check(Has<InputEventJoypadMotion>(action, m => m.Axis == axis && Mathf.Sign(m.AxisValue) == sign),
				$"arcade: {action} has the left stick");
		}

		// Fire takes the pad's button 1 on top of its two keys.
		Check(Has<InputEventKey>("af_fire", k => k.PhysicalKeycode == Key.Enter)
			&& Has<InputEventKey>("af_fire", k => k.PhysicalKeycode == Key.Space)
			&& Has<InputEventJoypadButton>("af_fire", b => b.ButtonIndex == JoyButton.A),
			"arcade: fire is Enter, Space and the pad's A (an arcade stick's button 1)");
		Check(Has<InputEventKey>("af_back", k => k.PhysicalKeycode == Key.Escape)
			&& Has<InputEventJoypadButton>("af_back", b => b.ButtonIndex == JoyButton.B),
			"arcade: back is Esc and the pad's B");
		Check(Has<InputEventKey>("af_hint", k => k.PhysicalKeycode == Key.H)
			&& Has<InputEventJoypadButton>("af_hint", b => b.ButtonIndex == JoyButton.Y),
			"arcade: hint is H and the pad's Y");

		// The events really resolve to the actions.
		Check(InputMap.EventIsAction(KeyPress(Key.D), "af_right")
			&& InputMap.EventIsAction(PadPress(JoyButton.A), "af_fire"),
			"arcade: a real key and a real pad button resolve to their actions");
	}

	/// <summary>The CursorGrid layout used by several checks: A in the middle, B to its right,
	/// C to its left, D above, E below and F in the far corner.</summary>
	private static Grid CursorGrid()
	{
		// 12 by 6 cells; the first cell of each route is the arrowhead.
		var grid = new Grid(12, 6);
		grid.TryAdd(Route(1, (4, 3), (3, 3)));  // A: the arrowhead at (4,3) points right
		grid.TryAdd(Route(2, (8, 3), (7, 3)));  // B: to the right of A
		grid.TryAdd(Route(3, (1, 3), (0, 3)));  // C: to the left of A
		grid.TryAdd(Route(4, (4, 0), (4, 1)));  // D: above A, pointing up (head at row 0)
		grid.TryAdd(Route(5, (4, 5), (4, 4)));  // E: below A, pointing down (head at row 5)
		grid.TryAdd(Route(6, (11, 0), (10, 0)));// F: the far corner
		return grid;
	}

	private void CheckCursorTargeting()
	{
		var grid = CursorGrid();

		// The four compass directions from A reach their own neighbour.
		Check(BoardCursor.Nearest(grid, 1, Direction.Right) == 2, "cursor: right from A finds the arrow straight ahead (B)");
		Check(BoardCursor.Nearest(grid, 1, Direction.Left) == 3, "cursor: left from A finds C");
		Check(BoardCursor.Nearest(grid, 1, Direction.Up) == 4, "cursor: up from A finds D");
		Check(BoardCursor.Nearest(grid, 1, Direction.Down) == 5, "cursor: down from A finds E");

		// With nothing in the cone ahead, the half-plane search still reaches a far arrow, so
		// nothing on the board is unreachable.
		Check(BoardCursor.Nearest(grid, 2, Direction.Right) == 6, "cursor: with nothing in the cone, the half-plane still reaches the far arrow (nothing is unreachable)");
		// Nothing beyond the last arrow that way.
		Check(BoardCursor.Nearest(grid, 3, Direction.Left) == null, "cursor: nothing further left of C, so it stays put");
		// An arrow that is not on the board has no neighbours.
		Check(BoardCursor.Nearest(grid, 99, Direction.Up) == null, "cursor: an arrow that is not on the board has no neighbours");

		// Straight ahead wins over a nearer arrow off to the side.
		var ahead = new Grid(12, 6);
		ahead.TryAdd(Route(1, (2, 3), (1, 3)));
		ahead.TryAdd(Route(2, (7, 3), (6, 3)));
		ahead.TryAdd(Route(3, (4, 0), (3, 0)));
		Check(BoardCursor.Nearest(ahead, 1, Direction.Right) == 2, "cursor: dead ahead beats a nearer arrow off to the side");

		// A cleared arrow drops out of the neighbourhood.
		grid.Remove(2);
		Check(BoardCursor.Nearest(grid, 1, Direction.Right) == 6, "cursor: a cleared arrow is skipped");

		// Focus after a clear: the arrow nearest the cleared arrow's cells.
		var focus = BoardCursor.NearestTo(grid, (8, 3));
		// A's head at (4,3) and F at (11,0) are both candidates after B leaves (8,3), so either is
		// accepted.
		Check(focus == 1 || focus == 6, "cursor: after a clear the nearest remaining arrow is picked");
		Check(BoardCursor.NearestTo(new Grid(3, 3), (1, 1)) == null, "cursor: an empty board has nothing to focus");

		// A long arrow below is reachable from above its far end.
		var long3 = new Grid(12, 6);
		long3.TryAdd(Route(1, (0, 0), (1, 0)));
		long3.TryAdd(Route(2, (5, 2), (4, 2), (3, 2), (2, 2), (1, 2)));
		Check(BoardCursor.Nearest(long3, 1, Direction.Down) == 2, "cursor: a long arrow below is reachable from above its far end");
	}

	/// <summary>True when the action has an event of type T that matches.</summary>
	private static bool Has<T>(string action, Func<T, bool> match) where T : InputEvent =>
		InputMap.ActionGetEvents(action).OfType<T>().Any(match);
}
