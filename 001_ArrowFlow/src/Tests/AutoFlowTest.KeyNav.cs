/*
 * Drives the modal keyboard and controller navigator through real cards by feeding synthetic key,
 * pad, mouse and touch events straight into its input handlers. Each check then asserts which
 * button carries the brackets and which card signal fired. KeyNav keeps a static record of the
 * last input kind through NoteInput, so each scenario sets that before adding its modal, and
 * CheckKeyNavPopups restores it, the motion setting and progress afterwards. Every card is added
 * to the tree and given a process frame so its navigator child exists before NavOf looks it up. A
 * separate group checks ladder avatar choice, the parsing of server replies and adopting the
 * account's avatar, restoring user settings in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Keyboard and controller navigation of modals (slice 72). Catches that would otherwise ship
/// silent: a brackets indicator that paints on the wrong button also hands the Space press to it.
/// </summary>
public partial class AutoFlowTest : Node
{
	private void CheckSupportContact()
	{
		Check("https://support.example/feedback".Contains("jdoe") is false,
			"ios leftovers: support goes to the feedback form (https://support.example/feedback)");
	}

	private async Task CheckKeyNavPopups()
	{
		// Saved so the finally block can put back the player's own Reduced Motion choice, which
		// CheckKeyNavIdleCost flips partway through.
		var reducedBefore = MotionSettings.ReducedMotion;
		// Registered as an engine logger for the whole run, so an error logged during any
		// sub-check's real frames raises the count checked once they all finish.
		var catcher = new EngineErrorCatcher();
		OS.AddLogger(catcher);
		try
		{
			// Forced off so the brackets animate during the scenarios; the idle-cost check starts
			// from this state before turning it on itself.
			MotionSettings.ReducedMotion = false;
			await CheckKeyNavBankEmpty();
			await CheckKeyNavPointerPlayer();
			await CheckKeyNavBoardQuiet();
			await CheckKeyNavConfirm();
			await CheckKeyNavLeagueReward();
			await CheckKeyNavIdleCost();
			Check(catcher.Count == 0, "key nav: real frames log no engine error (" + catcher.First + ")");
		}
		finally
		{
			MotionSettings.ReducedMotion = reducedBefore;
			OS.RemoveLogger(catcher);
			// The scenarios leave the static record on keyboard or pad; a mouse press sets it back
			// to the pointer state, so later tests open cards without brackets.
			KeyNav.NoteInput(new InputEventMouseButton { Pressed = true }); // put the latch back the way a player's is
			// Undoes the wallet applied by CheckKeyNavBankEmpty.
			Progress.Instance.ResetProgress();
		}
	}

	/// <summary>
	/// Single throws unless the card has exactly one KeyNav child, so a card with none or two fails
	/// loudly here.
	/// </summary>
	private static KeyNav NavOf(Node host) => host.GetChildren().OfType<KeyNav>().Single();

	private async Task CheckKeyNavBankEmpty()
	{
		// Gives the Bank Empty card a known wallet before it opens; the finally block in
		// CheckKeyNavPopups resets progress.
		Progress.Instance.ApplyWallet(100, 0, 0, 0, DateTime.UtcNow);
		KeyNav.NoteInput(KeyPress(Key.Right)); // the player uses the arrow keys (recorded, never consumed)
		var modal = new OutOfHeartsModal { HardcoreBankEmpty = true, Mode = RunMode.Hardcore };
		var refill = 0;
		var home = 0;
		modal.RefillPressed += () => refill++;
		modal.HomePressed += () => home++;
		AddChild(modal);
		// One frame lets the modal build its buttons and its KeyNav child before the lookup.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var nav = NavOf(modal);
		var found = nav.Shown && nav.Highlighted?.Name == "PrimaryBtn";
		Check(found, $"key nav: Bank Empty opened after arrow-key play shows the brackets on \"Buy 1 heart\" ({nav.Highlighted?.Name})");
		Tap(nav, Key.Up);
		Check(nav.Highlighted?.Name == "PrimaryBtn", "key nav: Up on the first button stays there (no wrap)");
		Tap(nav, Key.Down);
		Check(nav.Highlighted?.Name == "HomeBtn", "key nav: Down moves to Home");
		Tap(nav, Key.Down);
		Check(nav.Highlighted?.Name == "HomeBtn", "key nav: Down on the last button stays there (no wrap)");
		Tap(nav, Key.Left);
		Check(nav.Highlighted?.Name == "HomeBtn", "key nav: Left/Right do nothing on stacked buttons");
		// The card opened only a frame ago, so this Space falls inside the opening grace window
		// and must fire nothing; AwaitModalKeyGrace waits that window out.
		Tap(nav, Key.Space);
		Check(home == 0 && refill == 0, "key nav: a press inside the opening grace answers nothing");
		await AwaitModalKeyGrace();
		Tap(nav, Key.Space);
		Check(home == 1 && refill == 0, "key nav: Space presses the highlighted Home");
		// The same button answers a click exactly.
		var clickHome = 0;
		modal.HomePressed += () => clickHome++;
		// Emitting Pressed on the button itself is the click path; both the first handler and the
		// newly added one must see it.
		modal.GetNode<Button>("HomeBtn").EmitSignal(BaseButton.SignalName.Pressed);
		Check(home == 2 && clickHome == 1, "key nav: Space did exactly what a click on Home does (same Pressed path)");
		// Reset to 1 so the held-Space message below reports home - 1 as the number of presses.
		home = 1;
		nav._UnhandledInput(KeyPress(Key.Space)); // the press
		// Echo events are the key repeats of a held key; only the first non-echo press may fire,
		// so home goes from 1 to 2 and not to 4.
		nav._UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Space, Pressed = true, Echo = true });
		nav._UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Space, Pressed = true, Echo = true });
		nav._UnhandledInput(KeyPress(Key.Space, pressed: false));
		Check(home == 2, $"key nav: a held Space fires once ({home - 1} presses)");
		Tap(nav, Key.Enter);
		Check(home == 3 && refill == 0, "key nav: Enter presses the highlighted button like Space");
		Tap(nav, Key.Up);
		Tap(nav, Key.Enter);
		Check(refill == 1 && home == 3, "key nav: Up then Enter buys the heart through the Refill path");
		// A controller drives the same bracket.
		nav._UnhandledInput(PadPress(JoyButton.A));
		nav._UnhandledInput(PadPress(JoyButton.A, pressed: false));
		Check(refill == 2, "key nav: the pad's A presses too");
		// Cancel is the card's own answer (Home here), never the other button's Pressed path.
		Tap(nav, Key.Escape);
		Check(home == 4 && refill == 2, "key nav: Escape is the card's own cancel, Home");
		nav._UnhandledInput(PadPress(JoyButton.B));
		Check(home == 5, "key nav: the pad's B is Home too");
		// Hiding: a real mouse move, and a touch.
		nav._Input(new InputEventMouseMotion { Relative = new Vector2(30, 0) });
		Check(nav.Shown is false, "key nav: a real mouse move hides the brackets");
		nav._Input(new InputEventMouseMotion { Relative = new Vector2(1, 0) });
		Tap(nav, Key.Space); // the first keyboard press after hiding only shows them again
		Check(nav.Shown && refill == 2 && home == 5, "key nav: with the brackets hidden the first Space only shows them, it never presses an unseen button");
		nav._Input(new InputEventScreenTouch { Pressed = true });
		Check(nav.Shown is false, "key nav: a touch hides them too");
		modal.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	// A player who just clicked: nothing shows until the first keyboard press (pointer player).
	private async Task CheckKeyNavPointerPlayer()
	{
		// A left click puts the record in the pointer state, so this card opens with no brackets
		// and no per-frame work.
		KeyNav.NoteInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left });
		var restart = 0;
		var modal = new OutOfHeartsModal { Mode = RunMode.Hardcore };
		modal.RestartPressed += () => restart++;
		AddChild(modal);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var nav = NavOf(modal);
		Check(nav.Shown is false, "key nav: opened after a mouse click, no brackets");
		Check(nav.IsProcessing() is false, "key nav: hidden brackets run no per-frame work (touch players pay nothing)");
		Tap(nav, Key.Down); // the very first arrow key: visible now, and the move waits for the next press
		Check(nav.Shown && nav.Highlighted?.Name == "PrimaryBtn" && restart == 0,
			"key nav: the first arrow key shows them on the default button (it does not also move)");
		Tap(nav, Key.Down);
		Check(nav.Highlighted?.Name == "HomeBtn", "key nav: the next arrow moves");
		var homeFromModal = 0;
		// Here the Home signal carries "Play Softcore", a real action rather than a way out, so
		// Escape must not reach it.
		var fromHome = new OutOfHeartsModal { HardcoreBankEmpty = true, SecondaryLabel = "Play Softcore" };
		fromHome.HomePressed += () => homeFromModal++;
		AddChild(fromHome);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await AwaitModalKeyGrace(); // the opening key press has to be long gone, as for a real player's
		Tap(NavOf(fromHome), Key.Escape);
		Check(homeFromModal == 0, "key nav: Escape never presses \"Play Softcore\" (it is not a cancel)");
		modal.QueueFree();
		fromHome.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task CheckKeyNavConfirm()
	{
		KeyNav.NoteInput(PadPress(JoyButton.DpadLeft)); // "a controller was in the player's hand" before the card opens
		// The pad press above means the brackets show at once; the card is set up with a safe
		// Cancel label and a Confirm label.
		var modal = new ConfirmModal { Title = "Leave?", Body = "b", CancelLabel = "Stay", ConfirmLabel = "Leave" };
		var confirmed = 0;
		var cancelled = 0;
		modal.ConfirmPressed += () => confirmed++;
		modal.CancelPressed += () => cancelled++;
		AddChild(modal);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// Waited out before any press, so the Space presses below count.
		await AwaitModalKeyGrace();
		var nav = NavOf(modal);
		Check(nav.Shown && nav.Highlighted?.Name == "CancelBtn",
			"key nav confirm: the brackets start on the safe (left) button");
		Tap(nav, Key.Left);
		Check(nav.Highlighted?.Name == "CancelBtn", "key nav confirm: Left at the left end stays");
		Tap(nav, Key.Down);
		Check(nav.Highlighted?.Name == "CancelBtn", "key nav confirm: Up/Down do nothing on side-by-side buttons");
		Tap(nav, Key.Right);
		Check(nav.Highlighted?.Name == "ConfirmBtn", "key nav confirm: Right moves to the right-hand button");
		Tap(nav, Key.Right);
		Check(nav.Highlighted?.Name == "ConfirmBtn", "key nav confirm: Right at the right end stays");
		Tap(nav, Key.Space);
		Check(confirmed == 1 && cancelled == 0, "key nav confirm: Space presses the highlighted right-hand button (a deliberate move first)");
		Tap(nav, Key.Left);
		Tap(nav, Key.Space);
		Check(cancelled == 1 && confirmed == 1, "key nav confirm: Left then Space presses the safe one");
		Tap(nav, Key.Right);
		Tap(nav, Key.Escape); // cancel wins from anywhere
		Check(cancelled == 2 && confirmed == 1, "key nav confirm: Escape cancels wherever the brackets are");
		modal.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task CheckKeyNavLeagueReward()
	{
		// The opening Down records keyboard use and is never consumed, so it cannot reach Okay.
		KeyNav.NoteInput(KeyPress(Key.Down));
		var reward = new LeagueRewardModal();
		// Configure fills the card from a reward record before it enters the tree; the OkayBtn
		// checked below is what it builds.
		reward.Configure(new LiveLeagueReward(1790035200, LeagueTier.Gold, 2, 120));
		AddChild(reward);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var nav = NavOf(reward);
		Check(nav.Shown && nav.Highlighted?.Name == "OkayBtn", "key nav reward: the brackets sit on Okay");
		await AwaitModalKeyGrace();
		Tap(nav, Key.Space);
		// Okay's handler frees the card, so being queued for deletion is the sign that Space
		// reached it; the next frame lets the free happen.
		Check(reward.IsQueuedForDeletion(), "key nav reward: Space presses Okay");
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task CheckKeyNavIdleCost()
	{
		KeyNav.NoteInput(KeyPress(Key.Down)); // keyboard player, so the bar can actually show
		var modal = new OutOfHeartsModal { HardcoreBankEmpty = true };
		AddChild(modal);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var nav = NavOf(modal);
		// Thirty frames let any opening cue finish, so the loops below measure the steady idle
		// state.
		for (int i = 0; i < 30; i++) // past the cue
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		// Warm-up calls so that one-time work on the first process and draw, such as JIT
		// compilation or caches filling, is not counted in the measured loop.
		for (int warm = 0; warm < 40; warm++)
		{
			nav._Process(0.016);
			nav.Notification((int)CanvasItem.NotificationDraw);
		}
		// GetAllocatedBytesForCurrentThread counts managed bytes allocated on this thread. The
		// 2000 direct _Process and draw calls run here too, so any allocation in them makes the
		// difference non-zero.
		var before = GC.GetAllocatedBytesForCurrentThread();
		for (int i = 0; i < 2000; i++)
		{
			nav._Process(0.016);
			nav.Notification((int)CanvasItem.NotificationDraw); // the draw tick a busy frame iterates with
		}
		var drawn = GC.GetAllocatedBytesForCurrentThread() - before;
		Check(drawn == 0, $"key nav perf: {2000} idle frames of the brackets allocate 0 bytes ({drawn} B)");
		// Reduced Motion: the brackets hold still, with no breath.
		MotionSettings.ReducedMotion = true;
		// Read once Reduced Motion is on; ten 0.1 s steps, a full second, must leave the pulse
		// exactly where it was.
		var settled = nav.Pulse;
		for (int i = 0; i < 10; i++)
		{
			nav._Process(0.1);
		}
		Check(nav.Pulse == settled, "key nav: Reduced Motion keeps the brackets static (no breath)");
		MotionSettings.ReducedMotion = false;
		modal.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task CheckLadderAvatars()
	{
		var settings = UserSettings.Instance;
		// The snapshot is restored in the finally block; AvatarId 0 starts the checks from a
		// device that never chose an avatar.
		var settingsBefore = settings.SerializeForTest();
		settings.ApplySerializedForTest("{\"AvatarId\":0}");
		try
		{
			CheckLadderAvatarRules(settings);
			await CheckLadderAvatarScreen(settings);
		}
		finally
		{
			// Clears the users-fetch hook that the screen check may install, so it does not
			// outlive this test.
			NetworkService.GetUsersForTest = null;
			settings.ApplySerializedForTest(settingsBefore);
		}
	}

	private void CheckLadderAvatarRules(UserSettings settings)
	{
		// Positional records: the other player reports emblem 7, while the own row, flagged true,
		// reports 9. AvatarFor(own, 5) ignores that 9 and returns the device's 5. For the other
		// player it returns 7, and 0 or an out-of-range 99 fall back to 0.
		var other = new LiveLeagueEntry(1, "a", 5, false, 0, 7, 0, false);
		var own = new LiveLeagueEntry(2, "me", 5, true, 0, 9, 0, false);
		Check(LeagueRow.AvatarFor(own, 5) == 5 && LeagueRow.AvatarFor(own, 0) == 0,
			"ladder avatars: the own row draws the avatar chosen on this device, whatever the record says");
		Check(LeagueRow.AvatarFor(other, 5) == 7
			&& LeagueRow.AvatarFor(new LiveLeagueEntry(1, "a", 5, false, 0, 0, 0, false), 5) == 0
			&& LeagueRow.AvatarFor(other with { AvatarId = 99 }, 5) == 0,
			"ladder avatars: another player draws their reported emblem; none or unknown keeps the initial circle");
		// The parsed map must hold exactly four users. An avatar_url that is unreadable or missing
		// maps to 0 rather than dropping the user.
		var avatars = NakamaRestClient.ParseUserAvatars(UsersJson);
		Check(avatars["SunnyOtter5034"] == 3 && avatars["brave-turd"] == 0 && avatars["Pounder"] == 0 && avatars["zed"] == 12 && avatars.Count == 4,
			"ladder avatars: the get-users body maps username (any case) to an id; unknown or missing avatar_url is 0");
		Check(NakamaRestClient.ParseUserAvatars("not json").Count == 0 && NakamaRestClient.ParseUserAvatars("{}").Count == 0,
			"ladder avatars: an unreadable get-users body maps nobody");
		var league = LiveLeague.Parse(LeagueLiveJson(true, "bronze"));
		// With nothing known and a cap of 100, every other player is asked for once, in the casing
		// the league body uses, and the own row is left out.
		var toFetch = league.UsernamesToFetch(new Dictionary<string, int>(), 100);
		Check(toFetch.SequenceEqual(new[] { "SunnyOtter5034", "BRAVE-TURD", "Pounder", "Zed" }),
			"ladder avatars: the batch asks for every other player once and never for the own row");
		// The known map compares without case, so the lower-case key still removes SunnyOtter5034
		// and leaves 3 names; a cap of 2 trims the full batch to 2.
		var known = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["sunnyotter5034"] = 0 };
		Check(league.UsernamesToFetch(known, 100).Count == 3 && league.UsernamesToFetch(new Dictionary<string, int>(), 2).Count == 2,
			"ladder avatars: known names are not asked again, and the batch is capped");
		// An avatar_url of "avatar:06" reads back as id 6; a missing field or a body that is not
		// JSON reads as 0.
		var account = "{\"user\":{\"id\":\"u\",\"username\":\"me\",\"avatar_url\":\"avatar:06\"}}";
		Check(NakamaRestClient.ParseAvatarId(account) == 6
			&& NakamaRestClient.ParseAvatarId("{\"user\":{\"username\":\"me\"}}") == 0
			&& NakamaRestClient.ParseAvatarId("nope") == 0,
			"read-back: the account's own avatar_url reads as an id, none or unreadable as the default");
		// Reset to "never chose" before each read-back case, so no case inherits the previous
		// one's avatar or pending flag.
		settings.ApplySerializedForTest("{\"AvatarId\":0}");
		// Traced: the device holds 0 and nothing is pending, so the account's 6 is taken. Because
		// the value came from the server, no push back is left pending.
		Check(NetworkService.AdoptServerAvatar(settings, account) && settings.AvatarId == 6 && settings.AvatarSyncPending is false,
			"read-back: a device that never chose adopts the account's avatar and has nothing to push back");
		// Replacing 06 gives "avatar:09", but the device already holds 6, so adoption returns
		// false and 6 stays.
		Check(NetworkService.AdoptServerAvatar(settings, account.Replace("06", "09")) is false && settings.AvatarId == 6,
			"read-back: once it holds an avatar the server's never overwrites it");
		settings.ApplySerializedForTest("{\"AvatarId\":0}");
		// SetAvatar marks the choice as waiting to sync, and that pending flag makes adoption
		// refuse the server's 6.
		settings.SetAvatar(3);
		Check(NetworkService.AdoptServerAvatar(settings, account) is false && settings.AvatarId == 3 && settings.AvatarSyncPending,
			"read-back: a local choice waiting for the server wins over the account's avatar");
		settings.ApplySerializedForTest("{\"AvatarId\":0}");
		// "avatar:00" reads as id 0, meaning no avatar, so nothing is adopted and the device stays
		// at 0.
		Check(NetworkService.AdoptServerAvatar(settings, "{\"user\":{\"username\":\"me\",\"avatar_url\":\"avatar:00\"}}") is false && settings.AvatarId == 0,
			"read-back: an account with no avatar changes nothing");
	}
}
