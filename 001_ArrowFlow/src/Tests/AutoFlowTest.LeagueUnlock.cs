using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// <summary>The League unlock glow plays exactly once, on the first Home
    /// visit after the League unlocks: shown before unlock, fired once when
    /// unlocked, never again after. The same Home then checks that the streak
    /// pill is gone (the count lives in the profile popup), the streak sheet's
    /// Escape / Okay dismiss, the profile popup's layout, and that the Daily
    /// card starts a Softcore Daily with the toggle on Hardcore.</summary>
    private async Task CheckLeagueUnlockCelebration()
    {
        var p = Progress.Instance;
        var lp = LeagueProgress.Instance;
        // Start from empty progress with the one-time flag cleared, so earlier tests cannot have
        // unlocked or celebrated the League already.
        p.ResetProgress();
        lp.ResetOneTimeFlagsForTest();

        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Calling this while the League is still locked must neither glow nor set the one-time
        // flag, or the real unlock would never get its glow.
        home.CelebrateLeagueUnlockOnce();
        Check(!home.LeagueCard.IsCelebrating && !lp.UnlockCelebrated,
              "league unlock glow: nothing while the League is locked");

        // Report a completion for levels 1 through 9 in Softcore to unlock the League.
        for (int w = 1; w <= 9; w++)
            p.ReportCompletion(w, 1, RunMode.Softcore);

        home.CelebrateLeagueUnlockOnce();
        Check(home.LeagueCard.IsCelebrating && lp.UnlockCelebrated,
              "league unlock glow: plays once the League unlocks and records it");

        // "Next visit": a fresh Home must not repeat the glow.
        home.QueueFree();
        var home2 = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home2);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        home2.CelebrateLeagueUnlockOnce();
        Check(!home2.LeagueCard.IsCelebrating,
              "league unlock glow: never repeats on a later Home visit");

        Check(home2.GetNodeOrNull<Button>("StreakPillBtn") == null
              && home2.GetChildren(false).OfType<StreakFlame>().Count() == 0
              && ProfilePopup.StreakLine(0) == "0 days" && ProfilePopup.StreakLine(1) == "1 day"
              && ProfilePopup.StreakLine(3) == "3 days",
              "streak: Home's toolbar no longer carries the streak pill; the profile popup formats the count (0 days / 1 day / 3 days)");

        var esc = new InputEventKey { Keycode = Key.Escape, Pressed = true };
        // Keep the caller's motion setting; reduced motion lets the sheets close without an
        // animation, so one frame is enough before checking they are gone.
        bool savedMotion = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = true;
        // Escape on the card is the keyboard twin of Android Back: it must
        // back out and leave the wordmark exactly as the opener had it. The
        // first pass opens with the wordmark up, the second with it hidden.
        foreach (bool openerWordmark in new[] { true, false })
        {
            // Both starting states are needed: a card that always showed the wordmark on close
            // would pass a single pass that opens with it up.
            if (openerWordmark)
                SceneTransition.Instance.ShowFixedWordmark();
            else
                SceneTransition.Instance.HideFixedWordmark();
            StreakSheet escSheet = StreakSheet.Open(home2, currentStreak: 3, bestStreak: 5);
            Check(!SceneTransition.Instance.FixedWordmarkVisible,
                  $"streak esc: the card hides the wordmark while open (was visible: {openerWordmark})");
            // Two presses in a row: the card must still close cleanly.
            escSheet._UnhandledKeyInput(esc);
            // A second Escape reaches a card that is already queued for deletion; it must not
            // throw or undo the close.
            escSheet._UnhandledKeyInput(esc);
            Check(escSheet.IsQueuedForDeletion(),
                  "streak esc: Escape dismisses the card");
            // QueueFree only takes effect at the end of the frame, so wait before testing
            // IsInstanceValid and the restored wordmark.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(!GodotObject.IsInstanceValid(escSheet)
                  && SceneTransition.Instance.FixedWordmarkVisible == openerWordmark,
                  $"streak esc: the wordmark returns to what it was (visible: {openerWordmark})");
        }

        // Start with the wordmark shown so that restoring it after Okay can be told apart from
        // leaving it hidden.
        SceneTransition.Instance.ShowFixedWordmark();
        StreakSheet sheet = StreakSheet.Open(home2, currentStreak: 3, bestStreak: 5);
        sheet.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Restore the motion setting only after the frame has passed, so the close ran under
        // reduced motion.
        MotionSettings.ReducedMotion = savedMotion;
        Check(!GodotObject.IsInstanceValid(sheet) && SceneTransition.Instance.FixedWordmarkVisible,
              "streak esc: Okay still closes the card and restores the wordmark");

        // The profile avatar opens the popup; the streak row then opens
        // the streak sheet (and closes the popup).
        var profileBtn = home2.GetNode<Button>("TopBar/ProfileBtn");
        profileBtn.EmitSignal(BaseButton.SignalName.Pressed);
        Check(ProfilePopup.Open is not null && ProfilePopup.Open.GetParent() == home2,
              "profile: the Home top bar avatar opens the profile popup");
        // Both card edges are checked against the Home width, so a card that is too wide fails on
        // either side.
        Check(ProfilePopup.Open.CardRect().Position.X >= 0
              && ProfilePopup.Open.CardRect().End.X <= home2.Size.X,
              "profile: the popup card stays inside the view");
        Check(ProfilePopup.StatusText(true, OnlineState.Offline, "", null) == "Offline"
              && ProfilePopup.StatusText(false, OnlineState.Disabled, "ava", null) == "Online features are off",
              "profile: status line reads Offline / Online features are off");
        // Row layout: Name, Inbox, League, Dark Mode, Voice, Streak.
        var nameRow = ProfilePopup.Open.GetNode<Button>("EditNameBtn");
        var inboxRow = ProfilePopup.Open.GetNode<Button>("InboxBtn");
        var leagueRow = ProfilePopup.Open.GetNode<Button>("LeagueBtn");
        var streakRow = ProfilePopup.Open.GetNode<Button>("StreakBtn");
        var themeRow = ProfilePopup.Open.GetNode<Button>("ThemeToggleBtn");
        var card = ProfilePopup.Open.CardRect();
        var voiceRow = ProfilePopup.Open.GetNode<Button>("VoiceToggleBtn");
        Check(nameRow.Position.Y < inboxRow.Position.Y
              && inboxRow.Position.Y < leagueRow.Position.Y
              && leagueRow.Position.Y < themeRow.Position.Y
              && themeRow.Position.Y < voiceRow.Position.Y
              && voiceRow.Position.Y < streakRow.Position.Y,
              "profile: rows run Name → Inbox → League → Theme → Voice → Streak");
        Check(ProfilePopup.Open.GetNodeOrNull<Button>("LinkBtn") == null
              && ProfilePopup.Open.GetNodeOrNull<Button>("HaveCodeBtn") == null
              && ProfilePopup.Open.GetNodeOrNull<Button>("SignOutOthersBtn") == null,
              "profile: no device-link rows in the popup");
        // Friends flush between Inbox and League; Theme flush after League; Streak's own
        // hit rect inside the card.
        var friendsRow = ProfilePopup.Open.GetNode<Button>("FriendsBtn");
        // IsEqualApprox allows for float layout rounding; each row's bottom must equal the next
        // row's top, so there is no gap or overlap between hit rects.
        Check(Mathf.IsEqualApprox(inboxRow.Position.Y + inboxRow.Size.Y, friendsRow.Position.Y)
              && Mathf.IsEqualApprox(friendsRow.Position.Y + friendsRow.Size.Y, leagueRow.Position.Y)
              && Mathf.IsEqualApprox(leagueRow.Position.Y + leagueRow.Size.Y, themeRow.Position.Y)
              && card.Encloses(new Rect2(inboxRow.Position, inboxRow.Size))
              && card.Encloses(new Rect2(streakRow.Position, streakRow.Size)),
              "profile: Inbox, Friends, League and Dark Mode hit rects stack flush inside the card, Streak inside it too");
        Check(ProfilePopup.Open.GetNodeOrNull<Button>("OnlineToggleBtn") == null
              && ProfilePopup.Open.GetNodeOrNull<Button>("ConfirmGoOfflineBtn") == null,
              "profile: no Online features row or go-offline confirm in the popup (the switch lives in Settings)");
        // With Online features off, the status line that only restated the
        // toggle is gone.
        float cardHeightBefore = card.Size.Y;
        float leagueYBefore = ProfilePopup.Open.GetNode<Button>("LeagueBtn").Position.Y;
        UserSettings.Instance.SetOnlineEnabled(false);
        // The status row disappears, so the card must get shorter and every row below it, League
        // included, must move up.
        Check(ProfilePopup.Open.CardRect().Size.Y < cardHeightBefore
              && ProfilePopup.Open.GetNode<Button>("LeagueBtn").Position.Y < leagueYBefore
              && !ProfilePopup.Open.GetNode<Button>("RetryBtn").Visible,
              "profile: with Online features off the status row that only restates the toggle is gone");
        // Turn online features back on before closing, so later tests see the default.
        UserSettings.Instance.SetOnlineEnabled(true);
        ProfilePopup.Open.Close();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Reopen it and follow the streak button through.
        profileBtn.EmitSignal(BaseButton.SignalName.Pressed);
        var streakBtn = ProfilePopup.Open.GetNode<Button>("StreakBtn");
        streakBtn.EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The sheet is looked up by node name under home2, so the Streak row must open it there
        // and not on the popup.
        var opened = home2.GetNodeOrNull<StreakSheet>("StreakSheet");
        Check(opened is not null && ProfilePopup.Open is null,
              "profile: the Streak row opens the streak card and closes the popup");
        // Let the sheet go down quickly, then leave the harness clean.
        MotionSettings.ReducedMotion = true;
        opened?.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        MotionSettings.ReducedMotion = savedMotion;

        // From the League screen the same top-bar avatar slot opens the SAME
        // shared popup.
        var leagueScreen = new LeagueScreen();
        home2.AddChild(leagueScreen);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        leagueScreen.GetNode<Button>("ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
        // The popup attaches to whichever screen opened it, so here its parent must be the League
        // screen.
        Check(ProfilePopup.Open is not null && ProfilePopup.Open.GetParent() == leagueScreen,
              "profile: the League header avatar opens the same popup");
        ProfilePopup.Open.Close();
        leagueScreen.QueueFree();

        // The in-level top bar stays avatar-free.
        var topBar = new TopBar();
        AddChild(topBar);
        Check(topBar.GetNodeOrNull("ProfileBtn") == null,
              "profile: the in-level top bar shows no avatar");
        topBar.QueueFree();

        // With the toggle on Hardcore, the Daily card starts a Softcore Daily
        // and never asks the economy for a Hardcore start.
        var settings = UserSettings.Instance;
        RunMode savedMode = settings.SelectedRunMode;
        settings.SetRunMode(RunMode.Hardcore);
        // Clear any earlier toast so the empty-text checks only see what this step raises.
        InfoToast.ResetForTest();
        // Zero hearts and an empty wallet mean a paid Hardcore start could not succeed here; the
        // fake records every call so a stray start_level request is still caught.
        using (var economy = new FakeEconomy { Hearts = 0L })
        {
            // Empty the local wallet too, so the Daily cannot fall back on cached currency.
            Progress.Instance.ApplyWallet(0, 0, 0, 0L, default(DateTime), false);
            bool dailyEntered = false;
            // Replace the real scene change with a flag so the Daily start can be observed without
            // leaving the test scene.
            HomeScreen.EnterLevelSceneForTest = () => dailyEntered = true;
            home2.OpenDailyChallenge();
            // Poll up to 1200 frames because the Daily start is asynchronous; the loop exits as
            // soon as the test hook fires, so a hang fails the check instead of blocking the
            // harness.
            for (int frame = 0; frame < 1200 && !dailyEntered; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            HomeScreen.EnterLevelSceneForTest = null;
            Check(dailyEntered && GameManager.Instance.IsDailyChallenge
                  && GameManager.Instance.CurrentMode == RunMode.Softcore && InfoToast.CurrentText == "",
                  $"daily mode: with the toggle on Hardcore the Daily card starts a Softcore Daily (toast \"{InfoToast.CurrentText}\")");
            Check(!economy.Calls.Any(c => c.Item1 == "start_level" && c.Item2.Contains("\"hardcore\"")),
                  "daily mode: and it makes no Hardcore start_level call");
        }
        // The fake economy is disposed by now; clear anything cached from it before later tests
        // run.
        ResetEconomyCaches();
        // Put GameManager back on a plain casual level so the Daily flag set above does not leak
        // into later tests.
        GameManager.Instance.StartCasual(1, RunMode.Softcore, null);
        settings.SetRunMode(savedMode);

        InfoToast.ResetForTest();
        // Tapping the Daily card before its board has loaded must show the Preparing spinner and
        // raise no toast.
        home2.WaitForDailyBoard();
        Check(home2.DailyCard.Preparing && InfoToast.CurrentText == "",
              "daily loading: an early tap marks the Daily card Preparing (spinner) instead of a toast");

        home2.QueueFree();
        // Undo the unlock and clear progress so later tests start with the League locked, and show
        // the wordmark again as the default state.
        lp.ResetOneTimeFlagsForTest();
        p.ResetProgress();
        SceneTransition.Instance.ShowFixedWordmark();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
