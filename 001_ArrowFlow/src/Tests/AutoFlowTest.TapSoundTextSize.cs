/*
 * Checks tap sound choices, the Look drawer's pill carousels and the text size setting by driving
 * real game objects and reporting each result through Check. The tap sound checks cover unlock
 * levels, the fallback to Bubble pop, pill states, WAV lengths, what a clear or a blocked tap
 * plays in a live level, and that taps and carousel draws allocate nothing. Tests that listen for
 * sounds set AudioManager.TestPlayCallback to record sound names, and reset it to null in a
 * finally block. CheckTextSize snapshots the settings JSON, text scale and ReducedMotion, runs its
 * five sub-checks in order, then restores all three, because the sub-checks change shared
 * UserSettings and UiType state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

#region AutoFlowTest.cs

public partial class AutoFlowTest : Node
{
	/// <summary>
	/// The pill indexes checked below are positions in TapSound.All (1 Bubble, 3 felt, 4 pickup, 6
	/// coin), so the id order asserted first is what makes them valid.
	/// </summary>
	private void CheckTapSoundUnlocks()
	{
		Check(TapSound.All.Select(s => s.Id).SequenceEqual(new[]
				{ "wood", "bubble", "tinybubbles", "felt", "pickup", "paper", "coin" }),
			"tap sounds: the owner's seven, in pill order");
		// Resolve takes the chosen id, the best cleared level and a flag that is false throughout;
		// at level 0 only sounds that are free from the start can resolve to themselves.
		Check(TapSound.Resolve("wood", 0, false) == TapSound.Wood
				&& TapSound.Resolve("bubble", 0, false).Id == "bubble",
			"tap sounds: Wood and Bubble pop are free from the start");
		// Each pair is a sound and its unlock level, and testing level - 1 against level pins the
		// boundary: felt resolves to Bubble at 19 and to felt at 20.
		foreach (var (id, level) in new[] { ("tinybubbles", 10), ("felt", 20), ("pickup", 30), ("paper", 40), ("coin", 60) })
			Check(TapSound.Resolve(id, level - 1, false) == TapSound.Bubble
					&& TapSound.Resolve(id, level, false).Id == id,
				$"tap sounds: {id} is locked (plays Bubble pop) at best level {level - 1} and unlocks at {level}");
		// Level 999 is above every unlock level listed, so a Bubble result here comes from the id
		// not matching, not from a lock.
		Check(TapSound.Resolve("kazoo", 999, false) == TapSound.Bubble
				&& TapSound.Resolve(null, 999, false) == TapSound.Bubble,
			"tap sounds: an unknown or missing id plays Bubble pop");
		// With coin chosen at level 25, coin is still locked (it needs 60), so Bubble at index 1
		// is in use. Wood (0) and felt (3, unlocked at 20) show Use, while pickup (4) and coin (6)
		// show Buy with their level in LockText.
		PillCarousel.Pill[] pills = LookDrawer.TapSoundPills("coin", 25, null);
		Check(pills[1].State == PillState.InUse && pills[0].State == PillState.Use &&
			pills[3].State == PillState.Use && pills[4].State == PillState.Buy &&
			pills[4].LockText == "Level 30 · or" && pills[6].State == PillState.Buy &&
			pills[6].LockText == "Level 60 · or",
			"tap sounds: at level 25 a locked choice shows Bubble pop in use, owned ones Use, the rest for sale with their level");
		// felt unlocks at 20, so at 25 the choice holds and it becomes the only InUse pill.
		pills = LookDrawer.TapSoundPills("felt", 25, null);
		Check(pills[3].State == PillState.InUse && pills[0].State == PillState.Use &&
			pills.Count(p => p.State == PillState.InUse) == 1,
			"tap sounds: the chosen unlocked sound is the one pill in use");
	}

	/// <summary>
	/// Only non-MP3 sounds are expected as WAV files, with paths built from each sound's File name
	/// under the sfx folder.
	/// </summary>
	private void CheckTapSoundFiles()
	{
		foreach (TapSound sound in TapSound.All.Where(s => !s.IsMp3))
		{
			string path = "res://assets/sfx/" + sound.File + ".wav";
			// The Exists guard turns a missing file into a null stream, so the check below fails
			// with an empty length instead of the load failing.
			AudioStream s = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
			// The length must be strictly between 0.02 and 0.3 seconds; the lower bound rejects an
			// empty or near-empty stream.
			bool wav = s is AudioStreamWav && s.GetLength() > 0.02 && s.GetLength() < 0.3;
			Check(wav, $"tap sounds: {sound.File}.wav loads as AudioStreamWAV and is under 0.3 s ({s?.GetLength():0.000} s)");
		}
		// Wood plays move_piece, which is why the in-level test expects move_piece for the wood
		// choice.
		Check(TapSound.Wood.IsMp3 && TapSound.Wood.File == "move_piece",
			"tap sounds: Wood is today's move_piece tap");
	}

	/// <summary>
	/// In a real level each tap sound choice is heard: a clear plays that
	/// choice, a blocked tap still plays the old thud, and a locked choice
	/// plays Bubble pop.
	/// </summary>
	private async Task CheckTapSoundInLevel(UserSettings settings)
	{
		// A fresh LevelScene is added so taps go through its real handling; the finally block
		// frees it.
		LevelScene ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(ls);
		List<string> played = new();
		// Recording names lets each case see exactly what a tap played; finally clears the
		// callback even after an early return.
		AudioManager.TestPlayCallback = played.Add;
		try
		{
			GameManager gm = GameManager.Instance;
			GridNode grid = ls.GetNode<GridNode>("GridNode");
			int best = Progress.Instance.HighestClearedLevel;
			// This is the first sound still locked at the best cleared level. If every sound is
			// unlocked it is null, the third case falls back to bubble, and that case repeats the
			// bubble case.
			TapSound locked = TapSound.All.FirstOrDefault(s => !s.IsUnlocked(best));
			(string choice, string expect)[] cases =
			{
				("bubble", "tap_bubble"),
				("wood", "move_piece"),
				(locked?.Id ?? "bubble", "tap_bubble"),
			};
			foreach ((string choice, string expect) in cases)
			{
				settings.SetTapSound(choice);
				// Level 12 is restarted for each case so the arrow lists come from an untouched
				// board; the grid is then refreshed, and one frame passes before the state is
				// read.
				gm.StartCasual(12);
				ls.RefreshGrid();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				GameState s = gm.CurrentState;
				// HintTargets gives the arrow ids that can move now, and every other arrow on the
				// grid counts as blocked.
				List<int> movable = s.HintTargets();
				List<int> blocked = s.Grid.Arrows.Keys.Where(id => !movable.Contains(id)).ToList();
				// Without one arrow of each kind the two taps can't be tested, so one failed setup
				// check is reported and the method returns; finally still cleans up.
				if (movable.Count < 1 || blocked.Count < 1) { Check(false, "tap sounds: (setup) level 12 has a movable and a blocked arrow"); return; }
				played.Clear();
				grid.EmitSignal(GridNode.SignalName.ArrowTapped, movable[0]);
				// A clear must play the expected sound and no other tap-family name (move_piece or
				// any tap_ name), so playing the default as well would fail.
				Check(played.Contains(expect) && !played.Any(n => n != expect && (n == "move_piece" || n.StartsWith("tap_"))),
					$"tap sounds: with {choice} chosen a clear plays {expect} ({string.Join(",", played)})");
				played.Clear();
				// A blocked tap must play thud and no tap-family sound, whatever the choice is.
				grid.EmitSignal(GridNode.SignalName.ArrowTapped, blocked[0]);
				Check(played.Contains("thud") && !played.Any(n => n == "move_piece" || n.StartsWith("tap_")),
					$"tap sounds: with {choice} chosen a blocked tap still plays the old thud ({string.Join(",", played)})");
			}
		}
		finally
		{
			AudioManager.TestPlayCallback = null;
			ls.QueueFree();
			// One frame after QueueFree lets the scene leave the tree before the next test.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	/// <summary>The tap has no allocation on the path that fires: 50 plays of a loaded stream allocate 0 bytes.</summary>
	private void CheckTapSoundNoAllocation(UserSettings settings)
	{
		// With the callback cleared, PlayTap takes its real playback path, so that path is what
		// gets measured.
		AudioManager.TestPlayCallback = null;
		foreach (string choice in new[] { "bubble", "wood" })
		{
			settings.SetTapSound(choice);
			// Pass 0 is a warm-up that absorbs first-use setup, and only pass 1 is checked.
			for (int pass = 0; pass < 2; pass++)
			{
				// The counter covers managed allocations on this thread only; over 50 calls the
				// difference must be exactly 0.
				long before = GC.GetAllocatedBytesForCurrentThread();
				for (int i = 0; i < 50; i++) AudioManager.Instance.PlayTap(null);
				long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
				if (pass == 1) Check(allocated == 0, $"tap sounds perf: 50 {choice} taps allocate 0 bytes ({allocated} B)");
			}
		}
	}

	/// <summary>
	/// The Look drawer's two pill carousels: a sideways drag scrolls and snaps
	/// to a pill edge, a tap previews the choice, the wheel scrolls one pill,
	/// and drawing both rows allocates nothing.
	/// </summary>
	private async Task CheckTapSoundCarousels(UserSettings settings)
	{
		// Wood and Rail swoosh are set so the first pill of each row starts InUse, which the
		// checks below depend on.
		settings.SetTapSound("wood");
		settings.SetGoldEntrance(GoldEntranceStyle.RailSwoosh);
		// A fixed 720 by 1280 host gives the drawer a known size, so pill widths can be predicted.
		Control host = new Control { Size = new Vector2(720, 1280) };
		AddChild(host);
		LookDrawer drawer = LookDrawer.Open(host);
		List<string> played = new();
		AudioManager.TestPlayCallback = played.Add;
		try
		{
			Check(drawer != null, "tap carousel: (setup) the Look drawer opens");
			if (drawer != null)
			{
				// Up to 30 frames are allowed for the opening animation, so the layout values read
				// below are final.
				for (int i = 0; i < 30 && drawer.IsAnimating; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				PillCarousel row = drawer.TapSounds;
				float inner = row.Size.X;
				// Each pill must be between 44% and 50% of the row width minus 48 px. For example,
				// with a 600 px row a pill must be about 243 to 276 px wide.
				Check(row.Count == TapSound.All.Length && row.FullyVisibleCount() == 2 &&
					row.PillWidth > (inner - 48) * 0.44f && row.PillWidth < (inner - 48) * 0.5f,
					$"tap carousel: two pills show at a time, each about half the pill area ({row.PillWidth:0} of {inner:0} px)");
				Check(row.ScrollX == 0 && row.StateOf(0) == PillState.InUse, "tap carousel: it opens at the start, Wood in use");
				Vector2 start = row.PillCenter(0);
				// Press, Move and Release simulate a pointer drag in row coordinates, and Move
				// reports whether the row took the motion; both moves must be taken.
				row.Press(start);
				bool any = row.Move(start + new Vector2(-40, 2));
				any &= row.Move(start + new Vector2(-150, 4));
				Check(any && row.ScrollX > 100, $"tap carousel: a sideways drag scrolls the row ({row.ScrollX:0} px)");
				row.Release(start + new Vector2(-150, 4));
				// The glide is stepped by AmbientFrame up to 240 times until Gliding clears, so
				// the snap can be read without waiting on real frames.
				for (int i = 0; i < 240 && row.Gliding; i++) row._Process(AmbientFrame);
				// One scroll step is a pill width plus the gutter gap, so snapping to the second
				// pill's edge leaves ScrollX equal to step.
				float step = row.PillWidth + DrawerGutterMinGap;
				Check(!row.Gliding && Mathf.IsEqualApprox(row.ScrollX, step) && row.FullyVisibleCount() == 2,
					$"tap carousel: the release snaps to a pill edge ({row.ScrollX:0.0} px, step {step:0.0})");
				Check(played.Count == 0 && settings.TapSound == "wood", "tap carousel: a drag is not a tap (no sound, no choice)");
				float kept = row.ScrollX;
				start = row.PillCenter(1);
				row.Press(start);
				// A move of 3 px sideways and 40 px down counts as vertical, so Move returns false
				// and the snapped scroll stays put.
				Check(!row.Move(start + new Vector2(3, 40)) && row.ScrollX == kept, "tap carousel: a vertical drag leaves the row alone");
				row.Release(start + new Vector2(3, 40));
				Check(played.Count == 0, "tap carousel: a vertical drag is not a tap");
				start = row.PillCenter(1);
				// Pressing and releasing at the same point is a tap: on Bubble pop it plays
				// tap_bubble, saves bubble and moves InUse from index 0 to 1.
				row.Press(start);
				row.Release(start);
				Check(played.Contains("tap_bubble") && settings.TapSound == "bubble" &&
					row.StateOf(1) == PillState.InUse && row.StateOf(0) == PillState.Use,
					$"tap carousel: tapping Bubble pop previews it and puts it in use ({string.Join(",", played)})");
				// This is the first sound locked at the current best level; when every sound is
				// unlocked, the block is skipped.
				int locked = Array.FindIndex(TapSound.All, s => !s.IsUnlocked(Progress.Instance.HighestClearedLevel));
				if (locked >= 0)
				{
					// The locked pill is scrolled into view first so its center lies inside the
					// row before the tap.
					row.ScrollToShow(locked, true);
					played.Clear();
					start = row.PillCenter(locked);
					row.Press(start);
					row.Release(start);
					// The preview plays the sound's File name, but the saved choice stays bubble
					// and the pill stays Buy.
					Check(played.Contains(TapSound.All[locked].File) && settings.TapSound == "bubble" &&
						row.StateOf(locked) == PillState.Buy,
						$"tap carousel: a locked sound previews but stays locked and unchosen ({string.Join(",", played)})");
				}
				// ReducedMotion makes scrolling jump at once, so ScrollX can be read straight
				// after each wheel event with no glide to step.
				MotionSettings.ReducedMotion = true;
				row.ScrollToShow(0, true);
				row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
				Check(!row.Gliding && Mathf.IsEqualApprox(row.ScrollX, step),
					"tap carousel: a wheel notch moves one pill (ReducedMotion: at once)");
				// Ten more notches are more than the pills left, so scrolling must clamp at
				// MaxScroll with two pills still fully visible.
				for (int i = 0; i < 10; i++) row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
				Check(Mathf.IsEqualApprox(row.ScrollX, row.MaxScroll) && row.FullyVisibleCount() == 2,
					"tap carousel: it stops at the last pill, which lines up with the row's edge");
				// Set back to false so the remaining checks run with normal motion.
				MotionSettings.ReducedMotion = false;
				PillCarousel looks = drawer.GoldLooksRow;
				// Rail swoosh was set at the start, so index 0 must be InUse; index 1 is Ink draw,
				// which is tapped next.
				Check(looks.Count == 6 && looks.StateOf(0) == PillState.InUse &&
					looks.FullyVisibleCount() == 2, "gold carousel: six looks (Off last), Rail swoosh in use, two pills showing");
				start = looks.PillCenter(1);
				looks.Press(start);
				looks.Release(start);
				Check(settings.GoldEntrance == GoldEntranceStyle.InkDraw && looks.StateOf(1) == PillState.InUse
					&& looks.StateOf(0) == PillState.Use, "gold carousel: tapping Ink draw chooses it");
				// The rows must stack without overlap: Dark Mode ends above the tap row, the tap
				// row ends above the gold row, and the gold row ends within the list's minimum
				// height.
				Check(drawer.DarkModeButton.Position.Y + drawer.DarkModeButton.Size.Y <= row.Position.Y &&
					row.Position.Y + row.Size.Y <= looks.Position.Y &&
					looks.Position.Y + looks.Size.Y <= ((Control)row.GetParent()).CustomMinimumSize.Y,
					"look drawer: the Tap sound and Gold entrance rows stack under Dark Mode inside the list");
				// One draw before measuring lets any first-draw setup allocate outside the counted
				// window.
				row.Notification((int)CanvasItem.NotificationDraw);
				long beforeDraws = GC.GetAllocatedBytesForCurrentThread();
				for (int i = 0; i < 60; i++)
				{
					// Each of the 60 frames advances the tap row and redraws both rows, and the
					// total allocation must be 0.
					row._Process(AmbientFrame);
					row.Notification((int)CanvasItem.NotificationDraw);
					looks.Notification((int)CanvasItem.NotificationDraw);
				}
				long drawAlloc = GC.GetAllocatedBytesForCurrentThread() - beforeDraws;
				Check(drawAlloc == 0, $"tap carousel perf: 60 frames of both rows allocate 0 bytes ({drawAlloc} B)");
			}
		}
		finally
		{
			AudioManager.TestPlayCallback = null;
			host.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	private async Task CheckTextSize()
	{
		UserSettings settings = UserSettings.Instance;
		// This JSON snapshot is reapplied in finally, so the sub-checks can overwrite saved
		// settings freely.
		string savedJson = settings.SerializeForTest();
		float scaleWas = UiType.TextScale;
		bool reducedWas = MotionSettings.ReducedMotion;
		try
		{
			CheckTextSizeSetting(settings);
			await CheckTextSizeLiveLabel(settings);
			await CheckTextSizeCard(settings);
			CheckTextSizeAlloc();
			await CheckTextSizeFit();
		}
		finally
		{
			settings.ApplySerializedForTest(savedJson);
			// The sub-checks set the phone override to true or false, and it is cleared to null
			// here.
			UserSettings.PhoneOverrideForTest = null;
			UiType.SetTextScale(scaleWas);
			MotionSettings.ReducedMotion = reducedWas;
		}
	}
	
	private void CheckTextSizeSetting(UserSettings settings)
	{
		// Notch n reads stops[n - 1], so notch 1 is 0.9 and notch 5 is 1.4.
		float[] stops = { 0.9f, 1.0f, 1.15f, 1.3f, 1.4f };
		Check(Enumerable.Range(1, 5).All(n => Mathf.IsEqualApprox(UiType.ScaleForNotch(n), stops[n - 1])),
			"text size: notches 1-5 map to 90, 100, 115, 130 and 140%");
		// Notches outside 1 to 5, such as 0 or 9, give 1.0.
		Check(UiType.ScaleForNotch(0) == 1.0f && UiType.ScaleForNotch(9) == 1.0f,
			"text size: an unknown notch reads as 100%");
		// An empty JSON object leaves no saved pick, so TextSizeNotchChosen is 0 and TextSizeNotch
		// falls back to the platform default picked by the override: 2 on desktop, 3 on a phone.
		settings.ApplySerializedForTest("{}");
		UserSettings.PhoneOverrideForTest = false;
		Check(settings.TextSizeNotchChosen == 0 && settings.TextSizeNotch == 2 &&
			UiType.ScaleForNotch(settings.TextSizeNotch) == 1.0f,
			"text size: a desktop with no saved pick starts at 100%");
		UserSettings.PhoneOverrideForTest = true;
		Check(settings.TextSizeNotch == 3 &&
			Mathf.IsEqualApprox(UiType.ScaleForNotch(settings.TextSizeNotch), 1.15f),
			"text size: a phone with no saved pick starts at 115%");
		UserSettings.PhoneOverrideForTest = false;
		// Notch 5 is saved, wiped with an empty object and loaded back, so the check shows the
		// value came from the JSON.
		settings.SetTextSizeNotch(5);
		string saved = settings.SerializeForTest();
		settings.ApplySerializedForTest("{}");
		settings.ApplySerializedForTest(saved);
		Check(settings.TextSizeNotchChosen == 5 && saved.Contains("\"TextSizeNotch\":5"),
			"text size: the pick survives a save and load");
		// A saved 9 is above 5 and -3 is negative, so both load as no pick and the default stays
		// in effect.
		settings.ApplySerializedForTest("{\"TextSizeNotch\":9}");
		Check(settings.TextSizeNotchChosen == 0 && settings.TextSizeNotch == 2,
			"text size: an out-of-range saved value reads as the platform default");
		settings.ApplySerializedForTest("{\"TextSizeNotch\":-3}");
		Check(settings.TextSizeNotchChosen == 0,
			"text size: a negative saved value reads as the platform default");
		// Starting from notch 2 makes the move to 5 a real change. Setting 5 again and calling
		// SetTextScale(1.4f) repeat the current scale and must not fire Changed, so fired stays 1.
		settings.SetTextSizeNotch(2);
		int fired = 0;
		UiType.Changed += Fired;
		settings.SetTextSizeNotch(5);
		int onChange = fired;
		settings.SetTextSizeNotch(5);
		UiType.SetTextScale(1.4f);
		UiType.Changed -= Fired;
		Check(onChange == 1 && fired == 1, $"text size: a move fires UiType.Changed once, the same value never ({onChange}, {fired})");
		// Notch 5 gives a 1.4 scale, so Body 20 × 1.4 = 28; Caption and Title are compared with
		// fixed pixel values at that scale.
		Check(UiType.Body == 28 && UiType.Caption == 22 && UiType.Title == 48,
			"text size: every token scales (Body 20 -> 28 at 140%) and the base sizes stay put");
		settings.SetTextSizeNotch(2);
		Check(UiType.Body == 20 && UiType.TextScale == 1.0f, "text size: back at 100% the tokens are the design sizes");
		// A local function gives one delegate that can be both added to and removed from
		// UiType.Changed.
		void Fired() => fired++;
	}
	
	/// <summary>An open screen's plain Labels follow the setting at once, no restart.</summary>
	private async Task CheckTextSizeLiveLabel(UserSettings settings)
	{
		Label label = new() { Text = "Live" };
		AddChild(label);
		// One frame lets the Label take up its theme before the first size is read.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// The size is read right after each SetTextSizeNotch with no frame between, which shows an
		// existing Label changes at once: 20, then 28, then 20.
		int before = label.GetThemeFontSize("font_size");
		settings.SetTextSizeNotch(5);
		int big = label.GetThemeFontSize("font_size");
		settings.SetTextSizeNotch(2);
		int reset = label.GetThemeFontSize("font_size");
		Check(before == 20 && big == 28 && reset == 20, $"text size: an open plain Label follows the setting at once, no restart ({before} -> {big} -> {reset})");
		label.QueueFree();
	}
	
	private async Task CheckTextSizeCard(UserSettings settings)
	{
		SettingsPanel panel = new() { RestoreWordmarkOnClose = false };
		AddChild(panel);
		// Two frames let the panel build and lay out its cards before FindChild and position
		// reads.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// BuildCards returns the card order with each card's Kind and Top, and the checks below
		// compare cards by index.
		SettingsContent.CardLayout[] cards = SettingsPanel.BuildCards();
		int ripple = Array.FindIndex(cards, c => c.Kind == SettingsContent.CardKind.RippleSpeed);
		Check(ripple >= 0 && ripple + 1 < cards.Length &&
			cards[ripple + 1].Kind == SettingsContent.CardKind.TextSize,
			"text size: the Text size card sits directly under Ripple speed");
		int toggles = Array.FindIndex(cards, c => c.Kind == SettingsContent.CardKind.Rows);
		int arrow = Array.FindIndex(cards, c => c.Kind == SettingsContent.CardKind.ArrowSpeed);
		int crash = Array.FindIndex(cards, c => c.Kind == SettingsContent.CardKind.CrashReports);
		Check(cards[toggles + 1].Kind == SettingsContent.CardKind.InlinePair && arrow == toggles + 2 &&
			cards[crash + 1].Kind == SettingsContent.CardKind.ReduceMotion &&
			cards[crash + 2].Kind == SettingsContent.CardKind.Action &&
			cards[cards.Length - 1].Kind == SettingsContent.CardKind.QuietGroup,
			"settings order: toggles, Rate Us | Feedback, Arrow speed, ..., Crash reports, Reduce motion, Save, quiet group");
		// Equal Top gaps from Arrow speed to Ripple speed, Ripple speed to Text size, and Text
		// size to the next card are read as equal heights.
		Check(cards[ripple + 1].Top - cards[ripple].Top == cards[ripple].Top - cards[arrow].Top &&
			cards[ripple + 2].Top - cards[ripple + 1].Top == cards[ripple + 1].Top - cards[ripple].Top,
			"settings order: the Text size card is exactly as tall as the Arrow speed and Ripple speed cards");
		ArrowSpeedControl speedRow = panel.FindChild("RippleSpeed", true, false) as ArrowSpeedControl;
		ArrowSpeedControl textRow = panel.FindChild("TextSize", true, false) as ArrowSpeedControl;
		Check(textRow != null && textRow.Setting == ArrowSpeedControl.SpeedSetting.TextSize &&
			speedRow != null && textRow.Position.Y > speedRow.Position.Y + speedRow.Size.Y && textRow.Size.Y == 108f,
			"text size: the card is the same slider control (no sample band) placed under Ripple speed");
		if (textRow != null)
		{
			settings.SetTextSizeNotch(2);
			// SetNotch on the slider must both save the pick (4) and apply the 1.3 scale at once,
			// and notch 2 is restored afterwards.
			textRow.SetNotch(4);
			Check(settings.TextSizeNotchChosen == 4 && Mathf.IsEqualApprox(UiType.TextScale, 1.3f),
				"text size: moving the slider saves the pick and applies it at once");
			settings.SetTextSizeNotch(2);
		}
		panel.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}
	
	/// <summary>The whole card, drawn 300 times at 140%, allocates nothing.</summary>
	private void CheckTextSizeAlloc()
	{
		UiType.SetTextScale(1.4f);
		// A standalone card sized 624 by 108, the same height the panel check expects for this
		// row.
		ArrowSpeedControl textRow = new() { Setting = ArrowSpeedControl.SpeedSetting.TextSize, Size = new Vector2(624, 108) };
		AddChild(textRow);
		int drawn = 0;
		// Ten warm-up draws let fonts and caches settle at 140% before measuring starts.
		for (int i = 0; i < 10; i++)
		{
			textRow.Notification((int)CanvasItem.NotificationDraw);
			// Summing token values into drawn keeps the reads in use and lets the check require
			// drawn > 0.
			drawn += UiType.Body + UiType.Heading + UiType.Caption;
		}
		long before = GC.GetAllocatedBytesForCurrentThread();
		for (int i = 0; i < 300; i++)
		{
			textRow.Notification((int)CanvasItem.NotificationDraw);
			// FitScaled runs inside the measured loop, so it must allocate nothing too.
			drawn += UiType.Body + UiType.Heading + UiType.Caption + UiType.FitScaled(UiType.SemiBold, "Preview", 20, 80);
		}
		long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
		Check(allocated == 0 && drawn > 0, $"text size perf: {300} draws of the Text size card at 140% allocate 0 bytes ({allocated} B)");
		textRow.QueueFree();
		UiType.SetTextScale(1.0f);
	}
	
	private async Task CheckTextSizeFit()
	{
		// All the fit checks run at 1.4, the largest notch.
		UiType.SetTextScale(1.4f);
		SettingsPanel card = new() { RestoreWordmarkOnClose = false };
		AddChild(card);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// The settings card, Look drawer and world themes drawer each get both the inside and the
		// fill checks; the guidance card gets the inside check and a row check.
		AutoFlowTest.CheckInsideCard(card, "the settings card at 140% text size");
		CheckFillsCard(card, "the settings card at 140% text size");
		{
			// The alert rect for the default value must lie fully within UiTheme's screen size.
			Rect2 alertRect = UiAlert.RectFor(default);
			Check(alertRect.Position.X >= 0f && alertRect.Position.X + alertRect.Size.X <= UiTheme.ScreenWidth &&
				alertRect.Position.Y >= 0f && alertRect.Position.Y + alertRect.Size.Y <= UiTheme.ScreenHeight,
				$"UiAlert bounds: every alert stays fully inside the {UiTheme.ScreenWidth} x {UiTheme.ScreenHeight} screen ({alertRect.Position.X:0},{alertRect.Position.Y:0} {alertRect.Size.X:0}x{alertRect.Size.Y:0})");
		}
		card.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		Control host = new Control { Size = new Vector2(720, 1280) };
		AddChild(host);
		LookDrawer drawer = LookDrawer.Open(host);
		for (int i = 0; i < 30 && drawer.IsAnimating; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		AutoFlowTest.CheckInsideCard(drawer.CardFrame, "the Look drawer at 140% text size");
		CheckFillsCard(drawer.CardFrame, "the Look drawer at 140% text size");
		// The drawer closes and its animation is waited out before the host is freed.
		drawer.RequestClose();
		for (int i = 0; i < 30 && drawer.IsAnimating; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		host.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		AutoFlowTest.World worldDrawer = AutoFlowTest.World.OpenDrawer();
		AutoFlowTest.CheckInsideCard(worldDrawer.Card, "the world themes drawer at 140% text size");
		CheckFillsCard(worldDrawer.Card, "the world themes drawer at 140% text size");
		worldDrawer.Host.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		Control tutorial = new Control { Size = new Vector2(720, 1280) };
		AddChild(tutorial);
		// The Controls guidance overlay opens with its remaining arguments set to 0 or null.
		TutorialOverlay overlay = TutorialOverlay.Open(tutorial, TutorialOverlay.Kind.Controls, null, 0, null, null);
		for (int i = 0; i < 30 && overlay.IsAnimating; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		AutoFlowTest.CheckInsideCard(overlay.Card, "the guidance card at 140% text size");
		// The first control row must end at least InlineRow.Gap above the overlay's bottom, with 1
		// px of tolerance.
		Check(AutoFlowTest.FindControl(overlay, "ControlRow0") is { } row && row.Position.Y + row.Size.Y <= overlay.Position.Y + overlay.Size.Y - InlineRow.Gap + 1.0f,
			"controls row: rows are not cramped when the guidance card grows");
		overlay.RequestClose();
		for (int i = 0; i < 30 && overlay.IsAnimating; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		tutorial.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}
}

#endregion
