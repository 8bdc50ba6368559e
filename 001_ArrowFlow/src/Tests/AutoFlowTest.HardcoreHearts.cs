using System;
using System.IO.Compression;
using System.Linq;
using Godot;
using System.Reflection;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Automated UI flow harness: a step runner inside the GAME process that drives the
/// real game logic and UI nodes and reports every result through Check.
/// </summary>
public partial class AutoFlowTest : Node
{
    private void CheckDifficultySetting()
    {
        // Difficulty slice (Feature.md §7): a 2-state "Do you want to play HARDCORE MODE?"
        // toggle. Offline Hardcore is disabled, so switching it on is refused locally while
        // switching it off works offline and never changes a run in progress.
        var probe = new ModeChangeProbe();
        var probeSettings = new UserSettings();
        Check(probeSettings.SelectedRunMode == RunMode.Hardcore, "difficulty: a fresh profile defaults to Hardcore");

        // Force Casual first so the switch to Hardcore below is a real change and has to raise
        // RunModeChanged.
        var liveSettings = UserSettings.Instance;
        liveSettings.SetRunMode(RunMode.Softcore);

        // Zero the counter before subscribing so the two counts below measure only this step's
        // switches.
        probe.changeEvents = 0;
        liveSettings.RunModeChanged += probe.OnRunModeChanged;
        liveSettings.SetRunMode(RunMode.Hardcore);
        Check(liveSettings.SelectedRunMode == RunMode.Hardcore, "difficulty: switching to Hardcore persists in-memory");
        Check(probe.changeEvents == 1, "difficulty: RunModeChanged fired exactly once for the switch");
        // Selecting the mode that is already set must not raise the event, so the count stays at
        // 1.
        liveSettings.SetRunMode(RunMode.Hardcore);
        Check(probe.changeEvents == 1, "difficulty: re-selecting the same mode is a no-op (no extra event)");
        // 9 is cast into RunMode without being one of the modes these checks use; the stored mode
        // must stay Hardcore.
        liveSettings.SetRunMode((RunMode)9);
        Check(liveSettings.SelectedRunMode == RunMode.Hardcore, "difficulty: an invalid mode value is rejected");

        // A run started now carries the player's selected mode into its GameState setup —
        // Hardcore runs with one droplet that stacks to three, and a fatal mistake pays the bank.
        var manager = GameManager.Instance;
        // The run takes the mode from the live settings, which the checks above left on Hardcore.
        manager.StartCasual(1, liveSettings.SelectedRunMode);
        Check(manager.CurrentMode == RunMode.Hardcore, "difficulty: StartCasual carries the selected mode into the run");
        Check(manager.CurrentState is not null && manager.CurrentState.RunMode == RunMode.Hardcore, "difficulty: the run's GameState setup is Hardcore (single droplet, fatal mistake pays the bank)");

        // Offline toggle: Hardcore → Casual works (persists, never changes the run already
        // in progress), but Casual → Hardcore is refused — no server, no authoritative bank.
        Check(
            SettingsContent.ToggleHardcore() && (byte)liveSettings.SelectedRunMode == (byte)RunMode.Softcore
                && manager.CurrentMode == RunMode.Hardcore,
            "hardcore toggle: switching off works offline and never changes the run in progress");
        // The first toggle left the setting on Casual, so this call tries the Casual → Hardcore
        // direction and must return false.
        Check(
            !SettingsContent.ToggleHardcore() && liveSettings.SelectedRunMode == RunMode.Softcore,
            "hardcore toggle: disabled offline — turning Hardcore on is refused");
        // The two-argument overload is checked for its off, on and offline captions, so a wording
        // change breaks this check.
        Check(
            SettingsContent.DifficultyCaption(RunMode.Softcore, true) == "Hardcore needs a connection"
                && SettingsContent.DifficultyCaption(RunMode.Softcore, false) == "Softcore — relaxed, plays offline"
                && SettingsContent.DifficultyCaption(RunMode.Hardcore, false).StartsWith("Hardcore — climb the league"),
            "hardcore toggle: captions for off, on (competitive) and offline");

        // Unsubscribe the probe so later switches do not add to its counter. The step then leaves
        // the live profile on Casual.
        liveSettings.RunModeChanged -= probe.OnRunModeChanged;
        liveSettings.SetRunMode(RunMode.Softcore);
    }

    /// <summary>
    /// Settings panel platform rows: mobile hides Hotkeys (PC only) and shows
    /// Vibration; the mobile toggle card must be desktop-high (7 rows) so the
    /// cards below keep their desktop coordinates.
    /// </summary>
    private async System.Threading.Tasks.Task CheckSettingsPlatformRows()
    {
        try
        {
            // Forcing desktop first keeps the card tops available for the mobile comparison below.
            SettingsPanel.MobileOverrideForTest = false;
            var desktopCards = SettingsPanel.BuildCards();
            Check(desktopCards[1].RowCount == 7, "settings: desktop layout has 7 toggle rows (Hotkeys, no vibration)");
            // The row buttons are read asynchronously, so this step has to stay awaited.
            var (desktopHotkeys, desktopTips) = await ReadRowButtons();
            Check(desktopHotkeys && desktopTips, "settings: desktop keeps the Hotkeys row (and Tips)");

            SettingsPanel.MobileOverrideForTest = true;
            var mobileCards = SettingsPanel.BuildCards();
            Check(mobileCards[1].RowCount == 7, "settings: mobile layout has 7 toggle rows (vibration, no Hotkeys)");
            // Gaps between card tops are compared instead of absolute positions, and the last card
            // must land at the same top. A mobile toggle card of a different height would shift
            // every card below it.
            Check(
                mobileCards[2].Top - mobileCards[1].Top == desktopCards[2].Top - desktopCards[1].Top
                    && mobileCards[^1].Top == desktopCards[^1].Top,
                "settings: mobile toggle card height matches desktop's 7 rows, cards below follow");
            var (mobileHotkeys, mobileTips) = await ReadRowButtons();
            Check(!mobileHotkeys && mobileTips, "settings: mobile has no HotkeysRowBtn (Tips row still there)");
        }
        finally
        {
            // Runs even when a check or await throws, so later steps see the real platform again
            // and not a forced layout.
            SettingsPanel.MobileOverrideForTest = null;
        }
    }

    /// <summary>Vibration haptics — PuzzleTap and other haptic feedback test.</summary>
    private void CheckVibrationAndHaptics()
    {
        // A new UserSettings instance shows the built-in default, whatever the live profile holds.
        var cleanSettings = new UserSettings();
        Check(cleanSettings.VibrationEnabled, "vibration: fresh profile defaults VibrationEnabled to true");

        // Use the test override via SetVibrationEnabled (persists to real profile — restore after)
        var liveSettings = UserSettings.Instance;
        // This writes to the real profile, so the step switches vibration back on before it ends.
        liveSettings.SetVibrationEnabled(true);
        Check(liveSettings.VibrationEnabled, "vibration: UserSettings.VibrationEnabled is true");

        // The callback records the duration of each haptic call and how many calls there were.
        // Each check below expects the count to rise by exactly one.
        var lastDuration = 0;
        var callCount = 0;
        HapticFeedback.TestVibrationCallback = ms =>
        {
            lastDuration = ms;
            callCount++;
        };

        HapticFeedback.Selection();
        Check(callCount == 1 && lastDuration == 25, "haptics: Selection fires light duration");

        HapticFeedback.PuzzleTap();
        Check(callCount == 2 && lastDuration == 40, "haptics: PuzzleTap fires medium duration");

        HapticFeedback.Error();
        Check(callCount == 3 && lastDuration == 65, "haptics: Error fires heavy duration");

        // Disable vibration and verify all feedback is suppressed
        liveSettings.SetVibrationEnabled(false);
        Check(!liveSettings.VibrationEnabled, "vibration: SetVibrationEnabled(false) persists");

        // Take a snapshot before the disabled calls, so any haptic that still fires shows up as a
        // higher count.
        var countAfterDisable = callCount;
        HapticFeedback.Selection();
        HapticFeedback.PuzzleTap();
        HapticFeedback.Error();
        Check(callCount == countAfterDisable, "haptics: all haptic feedback suppressed when VibrationEnabled is false");

        // Re-enable to verify restoration
        liveSettings.SetVibrationEnabled(true);
        HapticFeedback.Selection();
        // The count rises by exactly one: only the Selection call after re-enabling may reach the
        // callback.
        Check(callCount == countAfterDisable + 1, "haptics: feedback resumes when VibrationEnabled is true");

        // Clean up: remove the test vibration callback
        HapticFeedback.TestVibrationCallback = null;
    }

    private void CheckBankSemantics()
    {
        var progress = Progress.Instance;
        var manager = GameManager.Instance;
        // A reset gives a known bank, so heartsBefore is a stable baseline for both the Softcore
        // and the Hardcore checks.
        progress.ResetProgress();

        // A 3-path level on a 5x5 grid.
        ArrowPath BankPath(int id, params GridPos[] cells) => new(id, cells);
        var bankLevel = new Level(-2, 0, 5, 5, GameMode.Casual, new[]
        {
            BankPath(0, new GridPos(2, 2), new GridPos(3, 2), new GridPos(4, 2)),
            BankPath(1, new GridPos(4, 4), new GridPos(3, 4), new GridPos(2, 4), new GridPos(1, 4)),
            BankPath(2, new GridPos(0, 2), new GridPos(0, 1), new GridPos(0, 0)),
        });

        // Casual: a Softcore run gets a fixed 3-droplet pool, and its mistakes never
        // touch the bank (Feature_droplets_bank.md §7, Feature_hardcode_autosync.md §2.2/§4.3).
        manager.StartLevel(bankLevel, RunMode.Softcore);
        var casualState = manager.CurrentState!;
        Check(casualState.Droplets == 3 && casualState.DropletCap == 3, "bank: Softcore starts the fixed 3-droplet ephemeral pool");
        // This baseline is also used after the Hardcore death below. Neither mode may move the
        // bank.
        var heartsBefore = progress.BankDroplets;
        // Cell (2,2) is the head of path 0, which these checks treat as a mistake tap.
        Check(TapAt(casualState, 2, 2) == TapResult.DropletLost, "bank: an unshielded Softcore mistake costs its pool");
        Check(casualState.Droplets == 2, "bank: ...exactly one droplet from the pool");
        Check(progress.BankDroplets == heartsBefore, "bank: Softcore mistakes never touch the persistent bank");

        // Hardcore: start-gated on the bank; an unshielded mistake ends the run and
        // leaves the cached bank to the server.
        manager.StartLevel(bankLevel, RunMode.Hardcore, 1);
        var hardcoreState = manager.CurrentState!;
        // The Hardcore start used 1 as its extra argument, and the bank is read after the start.
        Check(manager.CanStartHardcore && progress.BankDroplets > 0, "bank: Hardcore startable with hearts in the bank");
        Check(TapAt(hardcoreState, 2, 2) == TapResult.GameOver, "bank: an unshielded Hardcore mistake still ends the run");
        Check(progress.BankDroplets == heartsBefore, "bank: a Hardcore death leaves the cached bank to the server");
        // Syncing an empty bank must make CanStartHardcore return false.
        progress.ApplyWallet(0, 0, 0, 1_200_000L, DateTime.UtcNow);
        Check(!manager.CanStartHardcore, "bank: Hardcore refuses at an empty (synced) bank");

        // Intraday refill countdown (Feature_hardcode_autosync.md): the server's
        // next_heart_in_ms wins and counts down with the wall clock. A clock jump
        // larger than what elapsed ends the local estimate until the next read.
        // Full bank or never synced → no countdown.
        var probeT = new DateTime(2026, 9, 15, 12, 0, 0, DateTimeKind.Utc);
        // For example, 754,000 ms is 754 s at the read moment. 54 s later it reads 700. A day
        // later far more time has passed than 754 s, so the estimate ends and the result is null.
        Check(
            Progress.HeartCountdownSeconds(0, 754_000L, probeT, probeT) == 754
                && Progress.HeartCountdownSeconds(0, 754_000L, probeT, probeT.AddSeconds(54)) == 700
                && Progress.HeartCountdownSeconds(0, 754_000L, probeT, probeT.AddDays(1)) is null
                && Progress.HeartCountdownSeconds(3, 0L, probeT, probeT) is null
                && Progress.HeartCountdownSeconds(2, 754_000L, probeT, probeT) is null
                && Progress.HeartCountdownSeconds(2, 754_000L, default, probeT) is null,
            "refill countdown: ticks down from next_heart_in_ms; a clock jump ends the estimate (hearts stay); full or never synced → none");
        // 754 s is 12 min 34 s, so the result is "12:34". Values under a minute keep the leading
        // "00:".
        Check(Progress.FormatCountdown(754) == "12:34" && Progress.FormatCountdown(59) == "00:59",
            "refill countdown: mm:ss, h:mm:ss from an hour");
        // No-refill-UI rule (2026-09-05 server sync): the client applies no
        // elapsed-deltas between server reads — a read with frame_index = 0 and
        // no next_heart_in_ms leaves the bank unchanged, however much time has
        // passed; only the real read moments move it.
        progress.ApplyWallet(0, 0, 0, 1_200_000L, DateTime.UtcNow.AddDays(-1));
        Check(progress.BankDroplets == 0 && progress.SecondsUntilNextHeart(DateTime.UtcNow) is null,
            "refill countdown: a day later with no server read, the bank is still empty (no local refill)");
        // Put the wallet back to the seeded frame so the reset below starts from a known state.
        progress.ApplyWallet(0, 3, 0, 0L, default); // back to the seeded frame

        progress.ResetProgress();
    }

    /// <summary>ArrowFlow_hearts §Tests: the heart logic, the settlement summary and the heart UI.</summary>
    private void CheckHardcoreHearts()
    {
        var progress = Progress.Instance;
        progress.ResetProgress();

        // 1) SERVER ORDER (hearts Feature.md §3.1/§8.1): Hardcore's final star count
        // is server arithmetic using the server's bank truth — 1 star 10, +5 for 2
        // (15), +5 for 3 (20) — a flat +5, NOT Casual's ×2 on your first 3-star
        // clear of the difficulty. The client awards nothing until the order lands.
        Check(progress.ReportCompletion(1, 3, RunMode.Hardcore) == 20 && progress.Coins == 0,
            "hearts: a fresh Hardcore 3-star clear expects 20 (flat +5, not ×2); coins wait for the server grant");

        // 2) STACKING AND LOSING (hearts Feature.md §2): one heart to start; in-run
        // buys stack to HeartStackCap (3); a non-lethal mistake while stacked spends
        // one heart; non-fatal mistakes never touch the bank.
        progress.ResetProgress();
        // The bank is taken as a baseline to prove that mistakes inside the run never touch it.
        var heartsBefore = progress.BankDroplets;

        // The 6-path level from the rehearsal test case.
        static ArrowPath HeartsPath(int id, params GridPos[] cells) => new(id, cells);
        var heartsLevel = new Level(-5, 0, 5, 5, GameMode.Casual, new[]
        {
            HeartsPath(0, new GridPos(2, 2), new GridPos(3, 2), new GridPos(4, 2)),
            HeartsPath(1, new GridPos(4, 4), new GridPos(3, 4), new GridPos(2, 4), new GridPos(1, 4)),
            HeartsPath(2, new GridPos(0, 0), new GridPos(0, 1), new GridPos(0, 2), new GridPos(0, 3)),
            HeartsPath(3, new GridPos(2, 0), new GridPos(3, 0), new GridPos(4, 0)),
            HeartsPath(4, new GridPos(2, 1), new GridPos(3, 1), new GridPos(4, 1)),
            HeartsPath(5, new GridPos(2, 3), new GridPos(3, 3), new GridPos(4, 3)),
        });
        // The state is built straight from a RunSetup with one heart and a cap of three, without
        // going through GameManager.
        var fullState = new GameState(heartsLevel, new RunSetup(RunMode.Hardcore, 1, 3));
        Check(fullState.Droplets == 1 && fullState.DropletCap == 3, "hearts: Hardcore starts with one heart, stacking to three");
        // Cell (4,4) clears path 1. LastMove here is what starts the clock.
        Check(TapAt(fullState, 4, 4) == TapResult.Cleared, "hearts: setup clear starts the clock");
        fullState.Tick(20.1);
        // Together the two ticks come to about 620 s of idling. The heart count must still be 1.
        fullState.Tick(600.0);
        Check(fullState.Droplets == 1, "hearts: no regen during a level, however long the run idles");
        // AddDroplet returns false once the cap is reached, so this loop always ends at the cap.
        while (fullState.AddDroplet()) { }
        Check(fullState.Droplets == 3, "hearts: in-run buys stack to the cap and stop");
        Check(TapAt(fullState, 2, 2) == TapResult.DropletLost && fullState.Droplets == 2 && !fullState.IsFailed,
            "hearts: a stacked mistake costs one heart, run survives");
        // A single frame tick after a loss shows the lost heart does not regrow toward the cap.
        fullState.Tick(0.016);
        Check(fullState.Droplets == 2, "hearts: no rubber-band refill after losing one at the cap");
        Check(progress.BankDroplets == heartsBefore, "hearts: non-fatal mistakes never touch the bank");
        // Cell (2,0) is the head of path 3. From 2 hearts, this mistake leaves 1.
        Check(TapAt(fullState, 2, 0) == TapResult.DropletLost && fullState.Droplets == 1,
            "hearts: the second stacked mistake costs another heart");
        // The refill on-board buy: +1 heart below the cap, refused at the cap.
        Check(fullState.AddDroplet() && fullState.Droplets == 2, "hearts: a refill buy stacks +1 below the cap");
        while (fullState.AddDroplet()) { }
        Check(fullState.Droplets == 3, "hearts: AddDroplet tops out at the cap");
        Check(!fullState.AddDroplet(), "hearts: AddDroplet refuses at the cap (a maxed player can't pay for nothing)");

        // 3) RESERVOIR START (server health v4, 2026-09-05). A Hardcore run starts
        // with the escrowed hearts; a never-synced profile shows the 3-heart
        // new-account rule.
        progress.ResetProgress();
        // After a reset, a never-synced profile shows 3 hearts. The escrow run below relies on
        // that.
        Check(progress.BankDroplets == 3, "reservoir: a never-synced profile shows the 3 new-account hearts");
        var manager = GameManager.Instance;
        // The escrow chain end-to-end: token → escrowed count → the run's seed.
        manager.StartHardcoreRun(1, false, "tok-escrow", 3);
        Check(manager.CurrentState!.Droplets == 3, "reservoir: a Hardcore run starts with the escrowed hearts");
        // Clear the token so a later step cannot pick up this escrowed run.
        HardcoreRuns.Clear("tok-escrow");
        progress.ResetProgress(); // back to the new-account 3-heart baseline for the steps below
    }
    private void CheckOutOfHeartsModal()
    {
        // Softcore variant: free Restart.
        var casualScene = new OutOfHeartsModal { Mode = RunMode.Softcore };
        AddChild(casualScene);
        var casualSoftcoreRestartFired = false;
        casualScene.RestartPressed += () => casualSoftcoreRestartFired = true;
        // Emitting Pressed on PrimaryBtn stands in for a tap. The modal has to be in the tree
        // first so its child button exists.
        casualScene.GetNode<Button>("PrimaryBtn").EmitSignal(Godot.Button.SignalName.Pressed);
        Check(casualSoftcoreRestartFired && casualScene.PrimaryBadgeText == "Free",
            "modal: Softcore OutOfHeartsModal restarts immediately and for free");
        casualScene.QueueFree();

        // Hardcore restart is plain and free — no
        // coin cost and no rescue badge.
        Progress.Instance.ApplyWallet(20, 2, 0, 0L, DateTime.UtcNow);
        var modal = new OutOfHeartsModal { Mode = RunMode.Hardcore };
        AddChild(modal);
        var hcRestartFired = false;
        modal.RestartPressed += () => hcRestartFired = true;
        modal.GetNode<Button>("PrimaryBtn").EmitSignal(Godot.Button.SignalName.Pressed);
        Check(hcRestartFired && Progress.Instance.Coins == 20 && modal.PrimaryBadgeText == "",
            "rescue removed: a Hardcore restart costs no coins and shows no \"10 Coins\" / \"Free Rescue\" badge");
        modal.QueueFree();
        // This check uses reflection, so adding a public field named HardcoreRestartCost would
        // fail it.
        Check(typeof(OutOfHeartsModal).GetField("HardcoreRestartCost") is null,
            "rescue removed: the client has no 10-coin restart branch");

        // Intraday countdown (Feature_hardcode_autosync.md §9.4): the bank-empty badge
        // counts down to the server's next heart; without one it shows the static label.
        Progress.Instance.ApplyWallet(0, 0, 0, 754_000L, DateTime.UtcNow);
        // 14,399 s is 3 h 59 min 59 s, so from an hour up the format gains an hour field. A null
        // value means there is no countdown, and the static label is shown.
        Check(OutOfHeartsModal.CountdownBadgeText(754) == "Free in 12:34"
                && OutOfHeartsModal.CountdownBadgeText(null) == "+1 every 4 h"
                && OutOfHeartsModal.CountdownBadgeText(14_399) == "Free in 3:59:59",
            "modal: the bank-empty badge counts down to the server's next heart");
        Progress.Instance.ApplyWallet(0, 3, 0, 0L, default); // back to the seeded frame

        // Only a Hardcore level offers the bank
        // refill. Casual never takes the path.
        Check(LevelScene.OffersBankRefill(RunMode.Hardcore, false, 0)
                && !LevelScene.OffersBankRefill(RunMode.Hardcore, true, 0)
                && !LevelScene.OffersBankRefill(RunMode.Hardcore, false, 1)
                && !LevelScene.OffersBankRefill(RunMode.Softcore, false, 0),
            "modal: an empty bank offers Refill after a Hardcore level, plain Restart after a legacy Hardcore Daily");
        var offerModal = new OutOfHeartsModal { HardcoreBankEmpty = true, Mode = RunMode.Hardcore };
        AddChild(offerModal);
        var refillFired = false;
        offerModal.RefillPressed += () => refillFired = true;
        // The player is given 100 coins so the refill button is not blocked for lack of funds.
        Progress.Instance.ApplyWallet(100, 0, 0, 0L, DateTime.UtcNow);
        offerModal.GetNode<Button>("PrimaryBtn").EmitSignal(Godot.Button.SignalName.Pressed);
        Check(refillFired, "modal: HardcoreBankEmpty modal primary button triggers RefillPressed");
        offerModal.QueueFree();
        // Reset so the steps that follow start from the seeded baseline.
        Progress.Instance.ResetProgress(); // restore the seeded baseline for the steps below
    }

    private void CheckBoardSurfaces()
    {
        var progress = Progress.Instance;
        var cosmetics = Cosmetics.Instance;
        Check(cosmetics.EquippedSurfaceId == "default", "surfaces: Default equipped at start");
        Check(cosmetics.IsSurfaceOwned("default"), "surfaces: Default always owned");
        Check(BoardSurface.Resolve("not-a-real-surface") == BoardSurface.Default, "surfaces: Resolve falls back to Default for an unknown id");
        Check(BoardSurface.Find("not-a-real-surface") is null, "surfaces: Find is strict (null) for an id that isn't for sale");
        Check(BoardSurface.Catalog.Count == 6, "surfaces: catalog is Default + 4 surfaces + the Gilded set bonus");

        // Server-sourced ownership: the boards are a cosmetic product list like the skins.
        progress.ResetProgress();
        // Ownership comes only from the server list. Default is owned even when the list does not
        // name it.
        cosmetics.ApplyServerOwned([new Cosmetics.ServerOwnedItem("surface", "slate", 1, 0)]);
        Check(cosmetics.IsSurfaceOwned("slate") && cosmetics.IsSurfaceOwned("default"), "surfaces: a server-owned surface is owned; Default always is");
        cosmetics.EquipSurface("slate");
        Check(cosmetics.EquippedSurfaceId == "slate", "surfaces: an owned surface equips locally");
        // An empty server list stands in for a resale. The equipped surface must fall back to
        // Default.
        cosmetics.ApplyServerOwned([]); // resale
        Check(cosmetics.EquippedSurfaceId == "default" && !cosmetics.IsSurfaceOwned("slate"),
            "surfaces: a surface the server no longer lists (sold) falls back to Default");

        // Gilded IS the set bonus (client premium set in ArrowSkin.PremiumSkinIds) — full set in
        // the server list → unlocked; equip stays a plain cosmetic equip.
        cosmetics.ApplyServerOwned([.. ArrowSkin.PremiumSkinIds.ToArray().Select(id => new Cosmetics.ServerOwnedItem("skin", id, 1, 0))]);
        Check(cosmetics.IsSetBonusUnlocked, "surfaces: owning the full premium set (server list) unlocks the Gilded bonus");
        cosmetics.ApplyServerOwned([]); // back to an empty list for the steps below

        progress.ResetProgress();
        // Both resets run before the texture check, so it starts from a clean cosmetics state.
        cosmetics.ResetAll();

        // The generated texture caches per surface (per size).
        var slate = BoardSurface.Resolve("slate");
        var art = BoardSurfaceArt.Get(slate, 480, 640);
        // Two calls with the same surface and size must return the same instance. The == here
        // compares references.
        Check(art is not null && art == BoardSurfaceArt.Get(slate, 480, 640), "surfaces: generated texture is cached per (surface, size)");
    }
    /// <summary>
    /// Track-window bound: the prophecy CURRENT track shows at
    /// most BackWindow completed levels behind + AheadWindow locked levels ahead,
    /// anchored on the frontier (next - back .. next + ahead), and stays
    /// horizontally scrollable for the full done-range. Drives the real
    /// LevelTrackNode / LevelTrackRow / TrackContent classes with a seeded
    /// Progress frontier (cleared through 79 → next 80).
    /// </summary>
    private void CheckLevelTrackWindow()
    {
        // A fresh-ish profile: level 80 is the frontier, 70..79 completed.
        var progress = Progress.Instance;
        // Levels are cleared only from the current highest cleared level up to 79. A profile
        // already past 79 skips the loop, and the frontier check below fails.
        for (var id = progress.HighestClearedLevel + 1; id <= 79; id++)
        {
            progress.ReportCompletion(id, 3);
        }
        Check(progress.NextLevelId == 80, $"track setup: frontier at 80 (got {progress.NextLevelId})");

        var track = new LevelTrackRow { Size = new Vector2(672, 70) };
        AddChild(track);
        track.Rebuild();
        var content = track.GetChild<TrackContent>(0);
        // 10 levels behind, plus 5 ahead, plus the current level, makes 16 nodes.
        Check(content.Nodes.Count == 16, $"track: BackWindow(10)+AheadWindow(5)+1 nodes shown (got {content.Nodes.Count})");
        // With next = 80 the window runs from 80 − 10 = 70 to 80 + 5 = 85.
        Check(content.Nodes[0].LevelId == 70 && content.Nodes[^1].LevelId == 85,
            $"track: range is 70..85 for next=80 (got {content.Nodes[0].LevelId}..{content.Nodes[^1].LevelId})");
        Check(content.Nodes.Count(n => n.State == LevelTrackNodeState.Completed) == 10,
            "track: 10 completed levels (70..79) stay scrollable for replay");
        Check(content.Nodes.Single(n => n.LevelId == 80).State == LevelTrackNodeState.Current,
            "track: level 80 (the frontier) is the current node");
        Check(content.Nodes.Count(n => n.State == LevelTrackNodeState.Locked) == 5,
            "track: 5 locked levels (81..85) preview ahead");

        // Free the row so it does not stay in the tree for later steps.
        track.QueueFree();
    }

    /// <summary>Counts the RunModeChanged events it hears.</summary>
    private sealed class ModeChangeProbe
    {
        public int changeEvents;

        internal void OnRunModeChanged() => changeEvents++;
    }
}
