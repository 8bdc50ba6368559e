using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Scripted end-to-end checks for the main flow, level scene and core rules.
/// Headless scene checks are intentionally thin; actual mobile touch passes are
/// still required before release.
/// </summary>
public partial class AutoFlowTest : Godot.Node
{
    /// <summary>
    /// Godot calls this once when the node enters the tree. The AUTOFLOW_ONLY environment variable
    /// picks at most one named lane. Each lane runs its checks, prints one result line tagged with
    /// the lane name, and quits. Any other value, including unset, falls through to the full run at
    /// the bottom.
    /// </summary>
    public override async void _Ready()
    {
        // This is stamped before any check runs, so the verdict compares the pending-runs file
        // against its state before the tests touched it. It must stay ahead of every check.
        _queueFileAtStart = UserFileStamp(OnlineRuns.PendingRunsPath);
        // Checks that write the hardcore save mutate its bank: keep a start stamp
        // so the verdict can prove no test run ever clobbers the player's bank.
        _hardcoreSaveAtStart = UserFileStamp(HardcoreRuns.SavePath);

        // Welcome onboarding is first-launch only; tests force a seen profile so
        // scene checks never open the modal. CheckWelcomeSheet opens it itself.
        UserSettings.Instance.MarkWelcomeSeen();

        // The variable is read afresh for each branch. Each matching branch ends in return, so a
        // value never runs two lanes and never falls into the full run.
        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "arena-round-card")
        {
            await CheckArenaRoundCard();
            CheckArenaRoundResultPanelStates();
            CheckArenaPanelLayout();
            await CheckArenaGhostRound();
            await CheckDuelEnd();
            await CheckArenaTieReveal();
            CheckArenaFlags();
            await CheckFriends();
            await CheckVoiceClips();
            // Every lane prints the same "AUTOFLOW RESULT:" prefix so one log pattern reads any
            // lane. The bracketed lane name tells a partial pass apart from the full one.
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (arena-round-card only)");
            // Exit status is 1 on any failure and 0 otherwise, so a calling script can gate on it.
            // Quit only takes effect at the end of the frame. Without the return below, execution
            // would continue into the next branches and the full run.
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "duel-add-friend")
        {
            // A single-check lane. The same check also runs near the end of the full run.
            await CheckDuelAddFriend();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (duel-add-friend only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "quick-actions")
        {
            // The HUD quick-actions tray plus the two Settings toggles it shipped
            // with. See CheckQuickActions for what it pins down.
            await CheckQuickActions();
            await CheckAppIconSetting();
            await CheckSettingsPolish();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (quick-actions only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "welcome-sheet")
        {
            // First-launch welcome sheet + platform paragraphs for the two help
            // rows. See CheckWelcomeSheet for the full matrix.
            await CheckWelcomeSheet();
            await CheckSettingsPlatformRows();
            await CheckVolumeBarDrag();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (welcome-sheet only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "consumables")
        {
            // Offline checks for Guidance+ / Par Freeze / Mistake Eraser:
            // prices, SKU contract, owned-slot style rows, backdrop redirect,
            // and the par-freeze clock state machine (progress gate, stop/
            // resume accounting, new-level re-collapse, restart + re-enter
            // dismantle, expiry with the clock still running). See each checker.
            await CheckGuidancePlus();
            await CheckParFreeze();
            await CheckMistakeEraser();
            // CheckStarParity and CheckConsumables are synchronous, so they run without await
            // between the awaited scene checks.
            CheckStarParity();
            await CheckShopRows();
            CheckConsumables();
            CheckShieldCap();
            await CheckHintGating();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (consumables only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "volume-drag")
        {
            // The volume bars moved into the Settings modal. CheckVolumeBarDrag
            // runs in the everything lane too; this branch keeps the fast iteration loop.
            await CheckScrollSurfacesAcceptTouch();
            await CheckVolumeBarDrag();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (volume-drag only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "season-pass")
        {
            // Local Season Pass state + contract, its level-complete XP hook,
            // the toast, and the shield arithmetic. See CheckSeasonPass.
            await CheckSeasonPass();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (season-pass only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "hotkeys")
        {
            await CheckHotkeysEverywhere();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (hotkeys only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "music-packs")
        {
            // Offline Music Packs checks. Start with the pure catalog + SKU
            // contracts, then the real shop rows, then a READ-ONLY UI pass.
            CheckMusicCatalog();
            // The shop row hit rects are checked before CheckMusicPacks, so the read-only UI pass
            // sees rows already verified.
            await CheckShopRowHitRects();
            CheckBoughtTrackPlaysNow();
            await CheckMusicPacks();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (music-packs only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "golden-entrance")
        {
            await CheckGoldEntrance();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (golden-entrance only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "tap-sounds")
        {
            await CheckTapSounds();
            await CheckLookDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (tap-sounds only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "tap-sound-buy")
        {
            // Tap sound slot: Stock row access by default, persistence through
            // Defaults, and the Ticket-layout preview contract.
            await CheckTapSounds();
            await CheckTapSoundBuy();
            await CheckLookDrawer();
            await CheckLookDrawerTidy();
            await CheckCoinTopUp();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (tap-sound-buy only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "new-effects")
        {
            // The new preview effects, renamed arrow trails, and the per-route
            // pathway restyle. See CheckNewEffects / CheckArrowTrail.
            await CheckNewEffects();
            // CheckArrowTrail, CheckWhisperTrail and CheckExitTrails are synchronous and need no
            // scene frame.
            CheckArrowTrail();
            CheckWhisperTrail();
            CheckExitTrails();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (new-effects only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "trim-builds")
        {
            // Build-size metadata: uncompressed Ogg (the audio was 63% of an
            // Android delta), a dedicated lean file-share AAB, and not packing
            // tests/scaffold into the shipped pck. Offline and fast.
            CheckExportFilters();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (trim-builds only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "royal-climb-music")
        {
            await CheckRoyalClimbMusic();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (royal-climb-music only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "board-pan-hold")
        {
            // Board panning paused for a held cell. Offline, no scene loads (headless
            // lanes cannot open the Board).
            CheckBoardPanHold();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (board-pan-hold only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "share-my-profile")
        {
            await CheckShareMyProfile();
            await CheckNameFieldShortcut();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (share-my-profile only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "name-change")
        {
            // Edit Profile: the 20-character upper cap, the one-time-harder Sweep
            // prices, and the no-bonus-twice rule.
            await CheckNameChange();
            await CheckEditProfileCtaPinned();
            await CheckPrimaryButtons();
            // The consumable and shield-cap checks ride along with the name-change lane, so the
            // shared price rules are checked together with the Edit Profile prices.
            CheckConsumables();
            CheckShieldCap();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (name-change only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "look-drawer-tidy")
        {
            // The Look drawer's new flat order and the twinkle still reaching both
            // waymarks. The tap-sound and gold suites run together because the tidy
            // placed both sections inside the window together with Look's own rows.
            await CheckGoldEntrance();
            await CheckTapSounds();
            await CheckLookDrawer();
            await CheckLookDrawerTidy();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (look-drawer-tidy only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "start-hearts")
        {
            // Casual-start policy: the ready gate checks hearts, starts spend one,
            // each pips start fresh, hearts regenerate over time, and a refused
            // start never takes a heart. Offline (fixture-backed wallet).
            CheckBankSemantics();
            CheckHardcoreHearts();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (start-hearts only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "add-friend")
        {
            await CheckFriends();
            await CheckFriendsDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (add-friend only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "shop-single-page")
        {
            // Catches both a reintroduced "Shop" drawer and the pre-redesign store:
            // the store is now three sections inside the Look & Feel drawer whose
            // rows keep the shared Buy x4 / Preview x2 / Owned rhythm (see
            // CheckShopSinglePage + CheckLookDrawer for the real assertions).
            await CheckShopSinglePage();
            // ...but everything still hanging off of it: routing through the shared
            // target strip, per-item preview reaching WinCard and the Shop state, the
            // Royal Climb no-op exception, the Frames consistency guard, the CoinPill
            // refresh on a real currency timeline, and the flowing shop backdrop.
            // Rows, color, and effect coverage ride along: they all preview through
            // the same container.
            if (OS.GetEnvironment("AUTOFLOW_SHOP_ALL") == "1")
            {
                CheckShopPurchaseFlow();
                await CheckShopRowHitRects();
                await CheckVaultWithStore();
                CheckPreviewComposition();
                CheckArrowTrail();
                CheckWhisperTrail();
                await CheckNewEffects();
                await CheckShopRows();
                await CheckExitTrailShop();
                await CheckLookDrawer();
                await CheckNeonPink();
                await CheckShopGrid();
                CheckArrowForms();
                CheckRoutePalettes();
                CheckConsumables();
                await CheckNameChange();
                await CheckMusicPacks();
                await CheckGuidancePlus();
                await CheckParFreeze();
                await CheckMistakeEraser();
                await CheckShopBackdrop();
                await CheckLookDrawerTidy();
                await CheckTextSize();
                await CheckFrames();
                await CheckFlagAvatars();
                await CheckCoinTopUp();
                await CheckStarterPack();
                // The default catalog marks Shield Molt + September + Avalanche
                // founder-exclusive; with no founder identity reconciled these rows
                // are locked, so a Preview tap changes no selection.
                await CheckShopLock();
                await CheckFounderChip();
            }
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (shop-single-page only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "shop-grid")
        {
            // Store grid tiles only (the full store path runs shop-single-page).
            // CheckNeonPink is home of the class of bug where an appended trail
            // never received Preview's action map pulse and added tiles dropped off
            // a full-store frame.
            await CheckShopGrid();
            await CheckNeonPink();
            CheckExitTrails();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (shop-grid only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "shop-order")
        {
            // Rows-before-grid section order as its own fast iteration lane.
            await CheckShopRowHitRects();
            await CheckFlagAvatars();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (shop-order only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "native-share")
        {
            await CheckNativeShare();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (native-share only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "look-drawer")
        {
            CheckExitTrails();
            await CheckLookDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (look-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "reduce-motion")
        {
            await CheckReduceMotionSetting();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (reduce-motion only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "text-size")
        {
            // Text size setting, default-small-preserving scale sets, and the
            // post-splash boot order (apply after window settings + music + gate).
            await CheckTextSize();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (text-size only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "dropdown-ripple")
        {
            await CheckDropdownRipple();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (dropdown-ripple only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "friends-strip")
        {
            // The Duel sheet's friends strip, its challenge popup, and the invite
            // pill. Runs CheckInviteFriend too, so the share chain is pinned down.
            await CheckFriendsStrip();
            await CheckChallengePopup();
            await CheckInviteFriend();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (friends-strip only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "eagle-eye")
        {
            // Both the learned explainer and the seen-flag persistence.
            CheckEagleEyeExplainer();
            CheckEagleEyeTuning();
            await CheckEagleEye();
            // The explainer and tuning checks are synchronous and run before the awaited scene
            // check.
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (eagle-eye only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "drawers-info")
        {
            // Casino pawns, the boards' branded centre, the info icon's real
            // explainer rows, and the streak milestone icons. See
            // CheckDrawersInfo for the full matrix.
            await CheckDrawersInfo();
            // ...and the cohesion pass: the three stacked drawers must share one
            // gutter at rest, under a swipe, and around a real Claim. See
            // CheckDrawerGutter for what the measurements are defended against.
            await CheckDrawerGutter();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (drawers-info only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "drawer-gutter")
        {
            // The drawer-cohesion pass on its own: one 16px gutter for all three
            // drawers, with the Hotkeys & Tips answer panel measurably not
            // widening the drawer itself. See CheckDrawerGutter for the full matrix.
            await CheckDrawerGutter();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (drawer-gutter only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "economy-v2")
        {
            // Economy-v2 economics and catalog: single source, reliable -21
            // defeats, post-hint star preserve, panel reconciliation,
            // deterministic audit. Fully offline.
            CheckEconomyV2();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (economy-v2 only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "duel-end")
        {
            // The ghost round through a real level run, and the match's end screens
            // plus the result sheet's challenge-back controls.
            CheckArenaClientLogic();
            await CheckArenaGhostRound();
            await CheckDuelEnd();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (duel-end only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "starter-pack")
        {
            await CheckStarterPack();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (starter-pack only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "fail-shield")
        {
            CheckFailShieldOffer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (fail-shield only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "coin-topup")
        {
            await CheckCoinTopUp();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (coin-topup only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "ticket-coins")
        {
            // CheckEconomyV2 supplies the panel ticket costs these selectors test.
            CheckEconomyV2();
            await CheckTicketSheetCoins();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (ticket-coins only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "duel-qr")
        {
            await CheckDuelQr();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (duel-qr only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "arena-match")
        {
            await CheckArenaMatchmaking();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (arena-match only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "edit-profile-scroll")
        {
            // The Edit Profile sheet must still reach Save and share at the
            // 18-flag catalog (375x812, bottom gesture inset).
            await CheckEditProfileScroll();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (edit-profile-scroll only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "level-line-notes")
        {
            // The unlock celebration now trails a Royal Climb walkthrough; lead
            // with the broken-pair learner so the wording is guided, then the
            // line language, the notes layout, and the advice wording.
            CheckEagleEyeExplainer();
            await CheckEagleEye();
            CheckLevelLineFlash();
            CheckToastWordRule();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (level-line-notes only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "ticket-chip-align")
        {
            CheckTicketChipAlign();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (ticket-chip-align only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "arena-drawer-pill")
        {
            await CheckArenaDrawerPill();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (arena-drawer-pill only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "friends-drawer")
        {
            await CheckFriendsDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (friends-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "invite-friend")
        {
            await CheckInviteFriend();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (invite-friend only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "miners-popover")
        {
            // The League miners explanation: friend-gap copy, the never-rank line,
            // backdrop/Escape close, and the outside-click discipline.
            await CheckMinersPopover();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (miners-popover only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "ticket-glyph")
        {
            await CheckTicketGlyph();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (ticket-glyph only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "shield-guardian")
        {
            // The Shield Pal buy row and its in-run summon: a live SummonGuardian(),
            // not a read of a recorded counter.
            await CheckShieldGuardian();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (shield-guardian only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "founder-chip")
        {
            await CheckFounderChip();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (founder-chip only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "hearts-caption")
        {
            // The swipe deck's wallet cache (shield count included) and the
            // parked-run resume card that replaced the in-run pips.
            CheckWalletCache();
            await CheckActiveRunResume();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (hearts-caption only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "wordmark")
        {
            await CheckWordmarkNeverOnLevel();
            await CheckWordmarkHiddenUnderHomeOverlays();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (wordmark only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "shop-lock")
        {
            await CheckShopLock();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (shop-lock only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "topbar-band")
        {
            await CheckTopBarBand();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (topbar-band only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "toolbar-size")
        {
            await CheckToolbarSizeMatch();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (toolbar-size only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "topbar-mobile")
        {
            await CheckTopBarMobile();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (topbar-mobile only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "link-drawer")
        {
            await CheckDeviceLink();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (link-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "league-intro")
        {
            // Also reached through its everything-lane placement; this lane is
            // the fast iteration loop.
            await CheckTipCard();
            await CheckTipsSettingsList();
            CheckTipsLibraryContent();
            await CheckLeagueIntro();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (league-intro only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "music-drawer")
        {
            await CheckMusicDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (music-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "animated-avatars")
        {
            await CheckAnimatedAvatars();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (animated-avatars only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "league-medal-twinkle")
        {
            await CheckLeagueMedalTwinkle();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (league-medal-twinkle only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "slowmo-pitch")
        {
            await CheckSlowmoPitch();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (slowmo-pitch only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        // Each lands on a level, which leases the game clock, so they must share
        // one process.
        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "cursor")
        {
            // CheckCursorTargeting is the only synchronous step here. The four awaited checks that
            // follow each reach a level, which is why they share this process.
            CheckCursorTargeting();
            await CheckCursorInput();
            await CheckCursorFireEqualsTap();
            await CheckCursorWinCardKeys();
            await CheckCursorLift();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (cursor only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        // CheckKeyNavPopups plays real fires and leases the game clock whenever a
        // popup's own suspend edge loses it to a run in progress, so like the other
        // level-touching suites it gets a clean process.
        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "key-nav")
        {
            await CheckKeyNavPopups();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (key-nav only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "arena-triple-bar")
        {
            await CheckArenaTripleBar();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (arena-triple-bar only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "my-duels")
        {
            await CheckMyDuelsDrawer();
            CheckArenaBackdropAndMyDuels();
            CheckDuelTimeText();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (my-duels only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "inbox")
        {
            await CheckInbox();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (inbox only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "friends")
        {
            await CheckFriends();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (friends only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "voice-clips")
        {
            await CheckVoiceClips();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (voice-clips only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "player-card-v2")
        {
            await CheckPlayerCardV2();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (player-card-v2 only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "inbox-readable")
        {
            await CheckInboxReadable();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (inbox-readable only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "card-tap-sfx")
        {
            await CheckCardTapSfx();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (card-tap-sfx only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "self-card")
        {
            await CheckSelfCard();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (self-card only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "drawer-consistency")
        {
            await CheckDrawerConsistency();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (drawer-consistency only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "no-placeholders")
        {
            await CheckFacebookOnlyHidden();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (no-placeholders only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "ios-leftovers")
        {
            CheckSupportContact();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (ios-leftovers only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "dev-mode-pin")
        {
            // The shipped admin PIN (offline) and the dev-build-relocated Dev mode
            // toggle. See CheckDevModePin.
            await CheckDevModePin();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (dev-mode-pin only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "streak-drawer")
        {
            await CheckStreakDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (streak-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "hotkeys-tips-drawer")
        {
            await CheckHotkeysTipsDrawer();
            await CheckFeedbackDrawer();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (hotkeys-tips-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "profile-nav")
        {
            await CheckProfileNav();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (profile-nav only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "hardcore-penalty")
        {
            await CheckHardcorePenalty();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (hardcore-penalty only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "live-ladder")
        {
            await CheckLiveLadder();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (live-ladder only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "league-header-tidy")
        {
            await CheckLeagueHeaderTidy();
            await CheckLiveLadderRepeatedGains();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (league-header-tidy only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        if (OS.GetEnvironment("AUTOFLOW_ONLY") == "crash-drawer")
        {
            // The product-visible Crash catcher: local capture, the QA Report
            // drawer, the feedback drawer's public-post rules, the heuristic
            // summary, the Send Report sheet, the Home auto-send bridge, and the
            // Settings auto-send toggle/persist.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // This lane omits CheckCrashReportCapture, which the full run includes.
            CheckCrashReportContent();
            CheckFeedbackPostReply();
            CheckCrashReportSummary();
            await CheckCrashReportSheet();
            await CheckCrashReportOnHome();
            await CheckCrashAutoSend();
            await CheckCrashSettingsToggle();
            GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES") + " (crash-drawer only)");
            GetTree().Quit(_failures != 0 ? 1 : 0);
            return;
        }

        // Full run. Synchronous rule checks come first, then scene checks. Some later checks rely
        // on state left by earlier ones (see the Daily Quiver auto-open note), so reordering can
        // change results.
        CheckCoreRouteRules();
        CheckFormatElapsed();
        CheckWordmarkLetterOffsets();
        CheckBrandRename();
        CheckUserDataFolderPinned();
        CheckSiteUrlSingleSource();
        CheckGuideSpan();
        CheckGeneratorInvariants();
        CheckGeneratorShapes();
        CheckGeneratorV2();
        CheckGeneratorV3();
        CheckGenerateFromMask();
        CheckGeneratorV4();
        CheckGenerateFromMaskV4();
        CheckDifficultyCurve();
        CheckBoardFingerprints();
        CheckProgressCore();
        // The atomic file write is checked before the progress save that builds on it.
        CheckSafeFileAtomicWrite();
        CheckProgressAtomicSave();
        CheckRewards();
        CheckLadderArrows();
        CheckDailyChallenge();
        CheckGameDay();
        CheckStreakCache();
        CheckCosmetics();
        CheckShopPurchaseFlow();
        // The shop checks below run in the same order as the AUTOFLOW_SHOP_ALL block, so a failure
        // shows up in the same neighbourhood in both lanes.
        await CheckShopRowHitRects();
        await CheckVaultWithStore();
        await CheckCoinPill();
        CheckPreviewComposition();
        CheckArrowTrail();
        CheckWhisperTrail();
        await CheckNewEffects();
        await CheckShopRows();
        CheckExitTrails();
        await CheckExitTrailShop();
        CheckSupportContact();
        await CheckFacebookOnlyHidden();
        await CheckLookDrawer();
        await CheckNeonPink();
        await CheckShopGrid();
        await CheckShopSinglePage();
        await CheckNoPromoCodes();
        CheckArrowForms();
        CheckRoutePalettes();
        await CheckPreviewCloseAndContrast();
        CheckRefundWindow();
        CheckMusicCatalog();
        await CheckToastPill();
        CheckBoardSurfaces();
        CheckConsumables();
        CheckShieldCap();
        await CheckNameChange();
        await CheckNameFieldShortcut();
        await CheckEditProfileCtaPinned();
        CheckShieldedHearts();
        await CheckShieldGuardian();
        await CheckHeartsGestures();
        CheckInRunPurchase();
        CheckLevelTrackWindow();
        await CheckLevelTrackInput();
        await CheckLevelFlow();
        CheckTapRipple();
        CheckWindowFit();
        CheckMisclickTolerance();
        CheckGrowEntranceNoAllocation();
        CheckBoughtTrackPlaysNow();
        await CheckMusicPacks();
        await CheckHotkeysEverywhere();
        CheckEagleEyeExplainer();
        await CheckUnlockToastDismissedByCard();
        CheckDailyBoardSyncPath();

        // Hint and consumable checks run as a group, after the level flow checks above.
        await CheckHintGating();
        await CheckGuidancePlus();
        await CheckParFreeze();
        await CheckMistakeEraser();
        CheckStarParity();
        CheckHintCost();
        CheckDifficultySetting();
        await CheckSettingsPlatformRows();
        CheckMobileStarsPacked();
        CheckMobileStarsRender();
        CheckUiStringFontCoverage();
        CheckTipsQueue();
        CheckOneTimeFlagsPersist();
        CheckToastWordRule();
        CheckPreemptedUnlockDoesNotResurface();
        await CheckTipCard();
        await CheckTipsSettingsList();
        CheckTipsLibraryContent();
        await CheckLeagueIntro();
        await CheckWelcomeSheet();
        CheckWinCardRewardLine();

        CheckVibrationAndHaptics();
        // Bank semantics are checked before the resume card and hardcore hearts checks, matching
        // the start-hearts lane order.
        CheckBankSemantics();
        await CheckActiveRunResume();
        CheckHardcoreHearts();
        CheckOutOfHeartsModal();
        CheckOnlineSetting();
        CheckDarkDefault();
        await CheckAndroidBack();
        await CheckRoyalClimbMusic();
        CheckBoardPanHold();
        await CheckSafeArea();
        CheckOnlineIdentityOffline();
        CheckNakamaParsing();
        CheckOnlineConfigTransport();
        CheckSignInRetryGate();
        CheckDeviceIdFile();
        CheckAccountDeletionTransport();
        CheckUserPathProfiles();
        CheckDailyClaimSfx();
        CheckRunRecording();
        CheckRunPayloadsAndQueue();
        CheckRunTokenHold();
        CheckWalletCache();
        CheckSpendIdempotency();
        CheckHardcoreRunPersistence();
        CheckLeaveRunConfirm();
        CheckLeaveGrace();
        CheckDevGrant();
        // Dev mode PIN is the last check of the offline identity and run-queue group.
        await CheckDevModePin();

        // Server-value and queue-replay checks start the store and IAP group.
        CheckWinCardServerValues();
        CheckQueueReplay();
        CheckIapFlow();
        await CheckSandboxStore();
        await CheckHomeHeartsGroup();
        CheckResumeCardHidesWordmark();
        await CheckResumeCardKeyboard();
        // Offline popover checks: theme header row and the shipped row order.
        CheckProfilePopupThemeRow();
        await CheckProfilePopupRowOrder();
        // Scene-level Escape guards for settings sub-screens and game overlays.
        await CheckSettingsSubScreenEscape();
        await CheckOverlayEscape();
        // 33 stylized avatars in four categories + Edit Profile's category chips
        // and per-category selection band.
        await CheckAvatars();
        await CheckSettingsSubScreenParent();
        await CheckSettingsDeleteAccount();
        CheckPrivacyText();
        CheckIosPrivacyPreset();
        CheckIapExportPresets();
        await CheckBackScreenHeaders();
        await CheckFeedbackNoEmail();
        await CheckFeedbackPolish();
        await CheckScrollSurfacesAcceptTouch();
        await CheckVolumeBarDrag();
        CheckSplashSkip();
        await CheckWinCardRows();
        await CheckLevelEscapeExit();
        // The arcade action map is checked before the cursor checks that fire through it.
        CheckArcadeActionMap();
        CheckCursorTargeting();
        await CheckCursorInput();
        await CheckCursorFireEqualsTap();
        await CheckCursorWinCardKeys();
        await CheckKeyNavPopups();
        await CheckWordmarkNeverOnLevel();
        await CheckWordmarkHiddenUnderHomeOverlays();
        // Cursor lift runs after the wordmark checks here but last in the cursor lane. Each check
        // therefore has to bring its own level state.
        await CheckCursorLift();
        await CheckSlowmoPitch();
        await CheckEagleEye();
        CheckEagleEyeTuning();
        CheckLevelLineFlash();
        CheckHeartsCentring();
        CheckLiveLeagueParsing();
        CheckWeeklyRewardModal();
        CheckDailyBoardCache();
        CheckDailyDoneCard();
        CheckDailyClaimDate();
        await CheckDailyRulesInfo();
        await CheckHomeWeeklyReward();
        await CheckRewardModalRestore();
        CheckLeagueNoClientPromotion();
        await CheckLeagueOnlineStates();
        await CheckLeagueRedesign();
        await CheckLadderAvatars();
        await CheckLiveLadder();
        await CheckLeagueHeaderTidy();
        await CheckHardcorePenalty();
        CheckLeaguePrizesAndOwnName();
        await CheckUnlockToastsAndQueue();
        // The arena group starts with the release-build hidden check, before any arena screen is
        // opened.
        CheckArenaHiddenInRelease();
        CheckArenaLobbyCreateJoin();
        CheckEconomyV2();
        await CheckTicketSheetCoins();
        await CheckTicketGlyph();
        await CheckDuelQr();
        await CheckArenaDrawerPill();
        CheckTicketChipAlign();
        await CheckEditProfileScroll();
        await CheckArenaMinArrows();
        // Victory/loss sheet headline agrees with the suppressed soft disclosure
        // when a round scores the minimum level-up pip anyway (login block +
        // no-session local guard).
        CheckArenaRoundResultPanelStates();
        // Legibility guards for the arena-early-wave polish pass: no-DNS pane
        // line, bottom-anchored Waiting sheet (hidden stakes line), fit-all
        // two-way arrows, and persistent opponent-left/away states.
        CheckArenaPanelLayout();
        // Countdown MM:SS unit wording (offline, sheet formatter + time text).
        CheckArenaCountdownUnit();
        // Arenas-over-Friends countdown gate: the client view must not render
        // the round clock before the server's round_ends_at exists.
        CheckArenaCountdownGate();
        // Client logic runs after the sheet formatter checks and before the second arena pass.
        CheckArenaClientLogic();
        // Second arena client pass: local outcome predictor, disconnect
        // label, capped follow state, per-action Arena blocker, client netpacks.
        CheckArenaPolish2();
        await CheckArenaGhostRound();
        await CheckArenaMatchmaking();
        await CheckDuelEnd();
        await CheckArenaRoundCard();
        await CheckDuelAddFriend();
        await CheckFriendsStrip();
        await CheckChallengePopup();
        await CheckArenaTieReveal();
        CheckArenaFlags();
        await CheckBackdrops();
        await CheckMyDuelsDrawer();
        await CheckArenaTripleBar();
        await CheckOnlineToastHold();
        CheckLeaguePointsLine();
        await CheckLeagueUnlockCelebration();
        await CheckDailyQuiverCard();
        await CheckDailyQuiverModalClaimFlow();
        await CheckDailyQuiverLockedDay();
        await CheckDailyQuiverOffline();
        // Local auto-open rule, then the actual Home composition after CheckDailyQuiverModalClaimFlow
        // has fixed the shared same-day catalog.
        CheckDailyQuiverAutoOpenRule();
        await CheckDailyQuiverAutoOpenOnHome();
        await CheckDailyQuiverLayout();
        await CheckQuiverSeasons();
        await CheckPawnPolish();
        await CheckAmbientMotion();
        await CheckShopBackdrop();

        // Crash report checks run late so the earlier checks have already exercised the Main
        // scene. CheckCrashReportCapture runs only here, not in the crash-drawer lane.
        CheckCrashReportContent();
        await CheckCrashReportCapture();
        CheckFeedbackPostReply();
        CheckCrashReportSummary();
        await CheckCrashReportSheet();
        await CheckCrashReportOnHome();
        await CheckCrashAutoSend();
        await CheckCrashSettingsToggle();
        await CheckExitSpeed();
        await CheckLevelSceneGuards();
        await CheckGoldEntrance();
        await CheckTapSounds();
        await CheckTapSoundBuy();
        // Export filter metadata is checked offline, between scene checks.
        CheckExportFilters();
        await CheckLookDrawerTidy();
        await CheckSettingsPolish();
        await CheckQuickActions();
        await CheckAppIconSetting();
        await CheckDropdownRipple();
        await CheckReduceMotionSetting();
        CheckSliderSnap();
        await CheckTextSize();
        await CheckHalving();
        await CheckMinersPopover();
        await CheckInviteFriend();
        await CheckShareMyProfile();
        await CheckFriendsDrawer();
        await CheckNativeShare();
        await CheckFrames();
        await CheckFlagAvatars();
        await CheckFramesWave2();
        await CheckCoinTopUp();
        CheckFailShieldOffer();
        await CheckStarterPack();
        await CheckAnimatedAvatars();
        await CheckLeagueMedalTwinkle();
        await CheckMusicDrawer();
        await CheckDrawerGutter();
        await CheckDrawersInfo();
        await CheckShopLock();
        await CheckFounderChip();
        await CheckInbox();
        await CheckInboxReadable();
        await CheckFriends();
        await CheckPlayerCardV2();
        await CheckSelfCard();
        await CheckCardTapSfx();
        await CheckVoiceClips();
        await CheckProfileNav();
        await CheckStreakDrawer();
        await CheckSeasonPass();
        await CheckDrawerConsistency();
        await CheckHotkeysTipsDrawer();
        await CheckFeedbackDrawer();
        await CheckSettingsAvatar();
        await CheckTopBarMobile();
        await CheckToolbarSizeMatch();
        await CheckTopBarBand();
        await CheckDeviceLink();
        // The network guard is the last awaited check before the toast wrap rule.
        await CheckNetworkGuard();
        // The held-toast word-boundary wrap rule: no text is ever elided to its
        // pill's last sentence. Runs after every *Check that fires toasts, while
        // the Main scene is live.
        CheckToastWordRuleHeld();
        // The full run prints no lane suffix. That tells it apart from every AUTOFLOW_ONLY lane.
        GD.Print("AUTOFLOW RESULT: " + (_failures == 0 ? "ALL PASS" : $"{_failures} FAILURES"));
        // The exit status follows the same rule as the lanes: 1 if any check failed, 0 if none
        // did.
        GetTree().Quit(_failures != 0 ? 1 : 0);
    }
}
