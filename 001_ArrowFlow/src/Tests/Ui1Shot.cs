/*
 * Drives the game through a scripted tour of its screens and saves a PNG of the whole window at
 * set frame counts, for visual checks in a light or dark palette at a chosen content width.
 * Ui1Shot reads the user command-line arguments, applies the palette and width, then hands control
 * to a Director node added to the root so it survives each scene change. Director runs the groups
 * in a fixed order, each gated by Wants, waits whole frames through Frames and captures through
 * Save, and quits with code 0 when done or prints the exception and quits with 1. The groups share
 * the current scene and singletons such as Progress, UserSettings, Cosmetics and InfoToast, so
 * several reset toasts or one-time flags before shooting and some reload HomeScreen when an
 * earlier group left another scene current. Server-backed states run against a FakeEconomy inside
 * try/finally, and one step wraps OnlineEconomy.RpcForTest to hold back a result submit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using ArrowFlow.Tools.ParityDump;
using System;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// UI-1 visual harness: boots straight into a scene, lets it run a fixed
    /// number of frames, then grabs /root. Options come from user args:
    ///
    ///   theme=dark      dark palette (default light)
    ///   width=1080      content width (default 720, height 1280)
    ///   only=a,b        run only these groups
    ///   out=path        output folder
    ///
    /// Output: user://shots/ui1/
    /// </summary>
    public partial class Ui1Shot : Node
    {
        /// <summary>
        /// Runs once on the boot node, sets up global look and output, and starts the Director; it
        /// takes no screenshots itself.
        /// </summary>
        public override void _Ready()
        {
            // Only "key=value" arguments are kept, and Split with a limit of 2 keeps later '=' in
            // the value, so "out=a=b" maps out to "a=b". A key given twice makes ToDictionary
            // throw before any shot is taken.
            var args = OS.GetCmdlineUserArgs()
                .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            // A missing theme argument yields null here, which compares unequal to "dark", so the
            // light palette is the default.
            bool dark = args.GetValueOrDefault("theme") == "dark";
            // int.Parse throws on a non-numeric width such as "width=wide", and that exception is
            // not caught by the Director's handler because the Director does not exist yet.
            int width = int.Parse(args.GetValueOrDefault("width", "720"));
            string only = args.GetValueOrDefault("only", "");
            // The default output path is globalized so that the absolute-path DirAccess call below
            // and the file writes in Save both receive an operating-system path.
            string outDir = args.GetValueOrDefault("out", ProjectSettings.GlobalizePath("user://shots/ui1"));
            DirAccess.MakeDirRecursiveAbsolute(outDir);

            // The palette is applied before any scene loads, so the first scene already draws with
            // it.
            RouteStyle.ApplyPalette(dark);
            // Only the width changes; the height stays 1280, so width=1080 gives a 1080x1280
            // content area.
            if (width != 720)
                GetTree().Root.ContentScaleSize = new Vector2I(width, 1280);

            // A node that outlives scene changes and drives the whole sequence.
            var director = new Director { OutDir = outDir, Prefix = $"{(dark ? "dark" : "light")}_{width}_" ,
                Only = only };
            // Adding the child is deferred because the root is still setting up its children while
            // this _Ready runs; attaching to the root rather than the current scene keeps the
            // Director alive across ChangeSceneToFile.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, director);
        }

        private partial class Director : Node
        {
            public string OutDir = "";
            /// <summary>
            /// Prepended to every file name, e.g. "dark_1080_" for theme=dark and width=1080.
            /// </summary>
            public string Prefix = "";
            public string Only = "";

            /// <summary>
            /// async void so the engine can call it; the catch turns any failure inside Run into an
            /// error print and a non-zero exit instead of a hung process.
            /// </summary>
            public override async void _Ready()
            {
                try
                {
                    await Run();
                }
                catch (Exception e)
                {
                    GD.PrintErr("UI1 SHOT FAILED: " + e);
                    // Exit code 1 lets a calling script tell a failed run from the success path,
                    // which quits with 0.
                    GetTree().Quit(1);
                }
            }

            /// <summary>
            /// An empty Only selects every group. Names must match exactly after splitting on
            /// commas, so "only=intro, shop" selects intro but not " shop".
            /// </summary>
            private bool Wants(string group) => Only.Length == 0 || Only.Split(',').Contains(group);

            /// <summary>
            /// Steps follow a strict order: each group leaves the app in the state the next one
            /// expects, usually HomeScreen current with overlays closed.
            /// </summary>
            private async Task Run()
            {
                // ---- the full intro, frozen at fixed frames.
                if (Wants("intro"))
                {
                    // ChangeSceneToFile takes effect on a later frame, so nothing reads
                    // CurrentScene until frames have passed.
                    GetTree().ChangeSceneToFile("res://src/UI/SplashScreen.tscn");
                    int waited = 0;
                    // Each target is an absolute frame count since the scene change; subtracting
                    // waited turns them into deltas, so the waits are 30, 60, 60, 50, 30 and 70
                    // frames.
                    foreach (int at in new[] { 30, 90, 150, 200, 230, 300 })
                    {
                        await Frames(at - waited);
                        waited = at;
                        Save($"01_intro_f{at:D3}.png");
                    }
                    // 120 frames are needed for the splash to hand over to HomeScreen before the
                    // cast below.
                    await Frames(120); // let the splash leave
                }
                else
                {
                    // Skipping the intro loads HomeScreen directly and gives it 90 frames to build
                    // and settle.
                    GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                    await Frames(90);
                }
                // If the current scene is not a HomeScreen by now the cast throws, and _Ready's
                // handler exits with code 1.
                var home = (HomeScreen)GetTree().CurrentScene;
                Save("02_home.png");

                // ---- League view, then its info modal.
                if (Wants("league") || Wants("modal"))
                {
                    // Called by name through Godot's Call, so the method is resolved at run time
                    // and a missing name fails there rather than at compile time.
                    home.Call("OpenLeague");
                    await Frames(40);
                    // Last picks the most recently added LeagueScreen in case an earlier one is
                    // still queued for freeing.
                    var league = home.GetChildren().OfType<LeagueScreen>().Last();
                    Save("03_league.png");
                    // Emitting Pressed runs the button's handlers directly, with no mouse input or
                    // hit-testing involved.
                    league.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(40);
                    Save("04_league_info_modal.png");
                    // The sheet is looked up under the league screen and closed through its own
                    // OkayBtn, so the "after modal" shot shows the state the real close leaves
                    // behind.
                    league.GetNode<Control>("LeagueInfoSheet").GetNode<Button>("OkayBtn")
                        .EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(20);
                    Save("05_league_after_modal.png");
                    // Going back returns to home so the next group starts from the same place.
                    league.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(20);
                }

                // ---- Settings panel open.
                if (Wants("settings"))
                {
                    // Toggle opens the panel here and the second call closes it, leaving home as
                    // it was.
                    SettingsPanel.Toggle(home);
                    await Frames(40);
                    Save("06_settings.png");
                    SettingsPanel.Toggle(home);
                    await Frames(10);
                }

                // ---- Shop: owned skins.
                if (Wants("shop"))
                {
                    // Two server-owned skins, one of them equipped.
                    Progress.Instance.ApplyWallet(500, 1, 0, 0, DateTime.UtcNow, false);
                    // Both owned items start at this millisecond timestamp and end 900,000 ms (15
                    // minutes) after it.
                    long expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Cosmetics.Instance.ApplyServerOwned(new[]
                    {
                        new Cosmetics.ServerOwnedItem("skin", "ember", expires, expires + 900_000),
                        new Cosmetics.ServerOwnedItem("skin", "teal", expires, expires + 900_000),
                    });
                    // Equipping teal leaves ember owned but unequipped, which is the row this shot
                    // scrolls to.
                    Cosmetics.Instance.Equip("teal");
                    ShopPanel.Toggle(home);
                    await Frames(5);
                    var panel = home.GetChildren().OfType<ShopPanel>().Last();
                    // First throws if no row for ember exists, which ends the run with exit code
                    // 1.
                    var row = Descendants(panel).OfType<ShopItemRow>()
                        .First(r => r.Skin.Id == "ember");
                    // Owned skins live below the top of the list; scroll one into view.
                    var scroll = panel.GetChildren().OfType<ScrollContainer>().First();
                    await Frames(2); // let the container lay out before scrolling
                    // Position is relative to the row's parent; subtracting 200 leaves the row
                    // about 200 pixels below the top of the visible area.
                    scroll.ScrollVertical = (int)row.Position.Y - 200;
                    await Frames(30);
                    Save("07_shop_owned_sell.png");
                    ShopPanel.Toggle(home);
                    await Frames(10);
                }

                // ---- New surfaces: profile popup, unlock toast, league glow,
                // daily card, coin pack.
                if (Wants("new"))
                {
                    // Profile popup.
                    home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(20);
                    Save("09_profile_popup.png");
                    // ProfilePopup.Open is read as the popup instance currently shown, closed
                    // before the toast shot so they do not overlap.
                    ProfilePopup.Open.Close();
                    await Frames(10);

                    // League-unlock toast.
                    InfoToast.ShowUnlock("Bronze League unlocked! Clear level 10 to join the ladder.",
                        "circle-open-arrow-up", () => { });
                    await Frames(40);
                    Save("10_unlock_toast.png");
                    // Clears the toast state so later shots start without it.
                    InfoToast.ResetForTest();

                    // One-shot League-card glow.
                    LeagueProgress.Instance.ResetOneTimeFlagsForTest();
                    // The one-time flags were reset just above, so this once-only celebration
                    // plays again for the shot.
                    home.CelebrateLeagueUnlockOnce();
                    await Frames(50);
                    Save("11_league_unlock_glow.png");

                    // Daily card while preparing.
                    home.WaitForDailyBoard();
                    // The card sits three levels below its CardScrollRow; GetParent<T> casts, so a
                    // different nesting throws here.
                    home.DailyCard.GetParent().GetParent().GetParent<CardScrollRow>()
                        .ScrollCardIntoView(home.DailyCard);
                    await Frames(60);
                    Save("12_daily_preparing.png");

                    // Coin pack in the shop.
                    home.DailyCard.Preparing = false;
                    // Preparing was cleared just above so the card is not in its preparing state
                    // when the shop shots run.
                    ShopPanel.Toggle(home);
                    await Frames(5);
                    var shop = home.GetChildren().OfType<ShopPanel>().Last();
                    var pack = Descendants(shop).OfType<CoinPackRow>().First();
                    var scroll = shop.GetChildren().OfType<ScrollContainer>().First();
                    await Frames(2);
                    // Coin packs sit lower in the list, so the offset is 300 pixels here instead
                    // of the 200 used for skin rows.
                    scroll.ScrollVertical = (int)pack.Position.Y - 300;
                    await Frames(20);
                    Save("13_shop_coin_pack.png");
                    ShopPanel.Toggle(home);
                    await Frames(10);
                }

                // ---- UI-4: the Vault, top of the list.
                if (Wants("ui4"))
                {
                    // Resets the wallet to the same values the shop group uses, so this shot
                    // matches whether or not that group ran.
                    Progress.Instance.ApplyWallet(500, 1, 0, 0, DateTime.UtcNow, false);
                    ShopPanel.Toggle(home);
                    await Frames(30);
                    Save("ui4_01_vault_top.png");
                    ShopPanel.Toggle(home);
                    await Frames(10);
                }

                // ---- UI-5b: profile online on/off, vault founder info card,
                // streak card from the profile popup.
                if (Wants("ui5"))
                {
                    // The streak is set before the popup opens, so its later streak card has data
                    // to show.
                    Progress.Instance.ApplyServerStreak(7, 12, true);
                    Progress.Instance.ApplyWallet(500, 1, 0, 0, DateTime.UtcNow, false);
                    // Online is switched on first, then off below, with 20 and 10 frames for the
                    // change to reach the UI before each popup opens.
                    UserSettings.Instance.SetOnlineEnabled(true);
                    await Frames(20);
                    home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(30);
                    Save("ui5_01_profile_online_on.png");
                    ProfilePopup.Open.Close();
                    await Frames(10);
                    UserSettings.Instance.SetOnlineEnabled(false);
                    await Frames(10);
                    home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(30);
                    Save("ui5_02_profile_online_off.png");
                    ProfilePopup.Open.Close();
                    await Frames(10);

                    // Vault founder row → info card.
                    ShopPanel.Toggle(home);
                    await Frames(30);
                    Save("ui5_03_vault_founder_info_glyph.png");
                    // A second shot 45 frames later shows the same view at a later point of its
                    // animation, 75 frames after the shop opened.
                    await Frames(45);
                    Save("ui5_04_vault_coin_later_frame.png");
                    var shop = home.GetChildren().OfType<ShopPanel>().Last();
                    // The founder row is found anywhere under the shop, since rows sit inside the
                    // scroll container.
                    var ib = Descendants(shop).OfType<FounderBadgeRow>().First()
                        .GetNode<Button>("FounderInfoBtn");
                    ib.EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(30);
                    Save("ui5_05_founder_info_card.png");
                    // FounderInfoModal is a child of the shop panel, so its OkayBtn is looked up
                    // there, not under home.
                    shop.GetNode<Control>("FounderInfoModal").GetNode<Button>("OkayBtn")
                        .EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(10);
                    ShopPanel.Toggle(home);
                    await Frames(10);

                    // Streak card opened from the profile popup.
                    home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(20);
                    // The streak button is reached through the open popup, so the popup must be
                    // open and current in ProfilePopup.Open at this point.
                    ProfilePopup.Open.GetNode<Button>("StreakBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(40);
                    Save("ui5_06_streak_card_from_popup.png");
                    // The streak sheet is added under home, not under the popup, so it is found
                    // and closed from there.
                    home.GetChildren().OfType<StreakSheet>().Last()
                        .GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(10);
                }

                // ---- UI-6: FeedbackScreen, light + dark.
                if (Wants("ui6"))
                {
                    // Reduced motion and the palette are saved so the group can restore both after
                    // forcing its own values.
                    bool motionWas = MotionSettings.ReducedMotion;
                    MotionSettings.ReducedMotion = true;
                    bool darkWas = RouteStyle.IsDark;
                    // false then true: light first, then dark, regardless of the theme argument.
                    foreach (bool dark in new[] { false, true })
                    {
                        RouteStyle.ApplyPalette(dark);
                        var feedback = new FeedbackScreen { RestoreWordmarkOnClose = false };
                        home.AddChild(feedback);
                        await Frames(30);
                        // Gives ui6_01_feedback_light.png and ui6_02_feedback_dark.png.
                        Save($"ui6_0{(dark ? 2 : 1)}_feedback_{(dark ? "dark" : "light")}.png");
                        // Each screen is freed before the next is added, so the dark shot never
                        // shows the light one underneath.
                        feedback.QueueFree();
                        await Frames(10);
                    }
                    // Restores the palette the run started with, since later groups shoot in that
                    // theme.
                    RouteStyle.ApplyPalette(darkWas);
                    MotionSettings.ReducedMotion = motionWas;
                    await Frames(10);
                }

                // ---- Level board, opened from the League screen.
                if (Wants("level"))
                {
                    // Softcore is chosen before the board opens so the level starts in that mode.
                    UserSettings.Instance.SetRunMode(RunMode.Softcore);
                    home.Call("OpenLeague");
                    await Frames(30);
                    var board = home.GetChildren().OfType<LeagueScreen>().Last();
                    // PlayBtn leaves HomeScreen for the level scene; later groups check for that
                    // and reload home when needed.
                    board.GetNode<Button>("PlayBtn").EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(90);
                    Save("08_level_board.png");
                }

                // ---- SERVE-2 S9 offline reference images — mocked server.
                if (Wants("s9")) await ShootS9();

                // ---- S9 fix (b): streak badge, run modes, hearts refill focus.
                if (Wants("s9fixb")) await ShootS9FixB();

                // ---- S9 fix (d): level hearts/shields and home active run.
                if (Wants("s9fixd")) await ShootS9FixD();

                // ---- L1/L2: boards per skin, win card, wallet widths, theme switch.
                if (Wants("l1")) await ShootL1();
                // These groups change scenes freely; each ensures its own starting scene instead
                // of relying on home being current.
                if (Wants("l2")) await ShootL2();

                // Printed only when every selected group finished without throwing.
                GD.Print("UI1 SHOT DONE");
                GetTree().Quit(0);
            }

            // ---------------------------------------------------------------
            // S9 — server-rule states with the server mocked (FakeEconomy and
            // the OnlineEconomy.RpcForTest seam).
            // ---------------------------------------------------------------
            private async Task ShootS9()
            {
                // The type test avoids reloading when home is already current and handles the case
                // where the level group left a level scene loaded.
                if (!(GetTree().CurrentScene is HomeScreen)) // earlier groups may have changed scenes
                {
                    GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                    await Frames(90);
                }
                var home = (HomeScreen)GetTree().CurrentScene;
                // Offline mode makes the runs queued below count as waiting rather than being
                // sent.
                UserSettings.Instance.SetOnlineEnabled(false);
                await Frames(10);

                // offline runs waiting, profile popup.
                InfoToast.ResetForTest();
                // Three runs, levels 1 to 3, each with a one-element Taps array and 15 provisional
                // coins, so the popup has a non-empty queue to show.
                foreach (int lv in new[] { 1, 2, 3 })
                    OnlineRuns.Queue.Enqueue(new QueuedRun { LevelId = lv, Taps = new int[1],
                        ProvisionalCoins = 15 });
                home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(20);
                Save("s9_05_profile_runs_waiting.png");
                ProfilePopup.Open.Close();
                await Frames(10);

                // hearts refill in the shop, hardcore.
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                // Wallet values are set locally, before any fake server exists, for the offline
                // shop shot.
                Progress.Instance.ApplyWallet(120, 2, 0, 754_000, DateTime.UtcNow, false);
                // Opens the shop scrolled to the heart refill instead of toggling it from its
                // default view.
                ShopPanel.Open(home, ShopPanel.ShopFocus.HeartRefill, true);
                await Frames(30);
                Save("s9_02_shop_spend_offline.png");

                ShopPanel.Toggle(home);
                await Frames(10);

                // mocked wallet
                var server = new FakeEconomy { Coins = 120, Hearts = 1, NextHeartInMs = 754_000 };
                // The finally disposes the fake server even if a shot or cast throws, before the
                // exception reaches _Ready's handler.
                try
                {
                    // The refresh now reads the fake wallet: 120 coins, 1 heart, next heart in
                    // 754,000 ms (12 minutes 34 seconds).
                    OnlineEconomy.RefreshWallet();
                    await Frames(40);
                    Save("s9_07_home_hearts_hardcore.png");

                    // Raising hearts from 1 to 2 and refreshing again is what produces the refill
                    // toast in the next shot.
                    server.Hearts = 2;
                    OnlineEconomy.RefreshWallet();
                    await Frames(40);
                    Save("s9_09_heart_refill_toast.png");

                    InfoToast.ResetForTest();
                    // In softcore the hearts display is hidden, so this shot checks that hiding;
                    // hardcore is restored after it.
                    UserSettings.Instance.SetRunMode(RunMode.Softcore);
                    await Frames(60);
                    Save("s9_08_home_hearts_hidden_softcore.png");

                    UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                    await Frames(60);

                    // queued runs replayed → back-online toast
                    server.Coins = 0;
                    // Coins on the fake server were zeroed first; the callback turns the synced
                    // count and coins into the back-online toast text.
                    OnlineRuns.ReplayQueue((synced, coins) =>
                        InfoToast.Show(OnlineRuns.BackOnlineToast(synced, coins), ""));
                    await Frames(40);
                    Save("s9_06_back_online_toast.png");
                    InfoToast.ResetForTest();

                    // resume a saved server run, then leave it
                    server.ActiveToken = "a".PadRight(64, 'a');
                    // A 64-character token plus level and hearts describe a saved active run for
                    // the resume offer to find.
                    server.ActiveLevel = 6; server.ActiveHearts = 3;
                    // Clears the once-per-visit resume guard so TryOfferResume can offer again
                    // after the refresh.
                    home.ResetResumeOfferForTest();
                    OnlineEconomy.RefreshWallet();
                    // The refresh and the offer run on the same frame; the 30-frame wait lets the
                    // prompt appear before the shot.
                    home.TryOfferResume();
                    await Frames(30);
                    Save("s9_03_resume_run_prompt.png");
                    // Resuming loads the level scene; 120 frames cover the load before
                    // CurrentScene is cast.
                    home.ResumeOverlay.Resume();
                    await Frames(120);
                    var lvl = (LevelScene)GetTree().CurrentScene;
                    // Pressing home inside a run opens the leave confirmation, which is then
                    // cancelled so the run continues for the win shots.
                    lvl.OnHomePressed();
                    await Frames(30);
                    Save("s9_04_leave_run_confirm.png");
                    lvl.ConfirmOverlay.OnCancel();
                    await Frames(10);

                    // win card while the submit is held, then after it is released.
                    Action releaseSubmit = null;
                    // The current hook is captured first so the wrapper can pass every other RPC
                    // through unchanged.
                    Func<string, string, Action<NakamaResponse>, bool> inner =
                        OnlineEconomy.RpcForTest;
                    // Only submit_level_result is intercepted: the wrapper stores a closure that
                    // would send it and returns true without sending, so the win card stays in its
                    // waiting state.
                    OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                    {
                        if (rpc != "submit_level_result")
                            return inner(rpc, payload, done);
                        releaseSubmit = () => inner(rpc, payload, done); // hold the submit
                        return true;
                    };
                    // The canned reply is returned by the fake server once the held submit is
                    // released.
                    server.Submit = p => new NakamaResponse(NakamaFailure.None,
                        "{\"valid\":true,\"stars\":2,\"coins_granted\":20,\"league_points\":0," +
                        "\"hearts_left\":3,\"hearts_returned\":3,\"shields_used\":0," +
                        "\"wallet\":{\"coins\":65,\"hearts\":1,\"shields\":0,\"heart_cap\":3," +
                        "\"next_heart_in_ms\":300000}}");
                    // Solving triggers the win and with it the submit the wrapper holds.
                    lvl.DevSolveRealistic();
                    // Polls one frame at a time for at most 1800 frames (30 seconds at 60 fps)
                    // until the submit is captured; if it never is, the wait just ends.
                    for (int i = 0; i < 1800 && releaseSubmit == null; i++)
                        await Frames(1);
                    await Frames(150);
                    Save("s9_01a_win_card_checking.png");
                    // Sends the held submit through the captured hook; the null-conditional makes
                    // this a no-op when nothing was held.
                    releaseSubmit?.Invoke();
                    await Frames(60);
                    Save("s9_01b_win_card_server.png");
                }
                finally
                {
                    // Runs on success and on failure, after every shot in this group.
                    server?.Dispose();
                }
            }

            /// <summary>Pre-order walk — a node and every descendant (row contents).</summary>
            private static IEnumerable<Node> Descendants(Node node)
            {
                // Recursive and lazy: yields each child, then that child's subtree, before moving
                // to the next sibling, so rows nested in containers are reached; the starting node
                // itself is not yielded.
                foreach (Node child in node.GetChildren())
                {
                    yield return child;
                    foreach (Node c in Descendants(child))
                        yield return c;
                }
            }

            /// <summary>
            /// Each iteration waits for one ProcessFrame signal; zero or a negative count returns
            /// immediately.
            /// </summary>
            private async Task Frames(int n)
            {
                for (int i = 0; i < n; i++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }

            /// <summary>
            /// Saves the root viewport's current texture, which covers the whole window including
            /// overlays added to the root.
            /// </summary>
            private void Save(string name)
            {
                // OutDir "shots", Prefix "light_720_" and "02_home.png" give
                // "shots/light_720_02_home.png".
                string path = OutDir + "/" + Prefix + name;
                // GetImage copies the rendered frame to an image before it is written as PNG.
                GetTree().Root.GetTexture().GetImage().SavePng(path);
                GD.Print("SHOT " + path);
            }

            // ---------------------------------------------------------------
            // L1 — boards per skin and the win card with league points.
            // ---------------------------------------------------------------
            private async Task ShootL1()
            {
                // Offline, hardcore and reduced motion keep the board shots still and free of
                // server-driven changes.
                UserSettings.Instance.SetOnlineEnabled(false);
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                bool motionWas = MotionSettings.ReducedMotion;
                MotionSettings.ReducedMotion = true;
                InfoToast.ResetForTest();
                await Frames(10);

                // (level id, gold count) for each board shot
                var boards = new[] { (LevelId: 11, Gold: 1), (LevelId: 10, Gold: 2), (LevelId: 15, Gold: 3) };

                // first-time explainer on the first board
                LeagueProgress.Instance.ResetOneTimeFlagsForTest();
                // Flags were reset just above, so the first board shows the first-time explainer.
                await ShowBoard(boards[0].LevelId);
                Save("l1_00_first_time_explainer.png");
                InfoToast.ResetForTest();
                await Frames(20);

                // every board with the default skin, then with the gold skin
                long expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The gold skin is granted as owned so it can be equipped in the loop below.
                Cosmetics.Instance.ApplyServerOwned(new[]
                {
                    new Cosmetics.ServerOwnedItem("skin", "gold", expires, expires),
                });
                // Pairs each skin id with the label used in file names.
                foreach ((string id, string label) in
                    new[] { ("default", "default"), ("gold", "goldskin") })
                {
                    Cosmetics.Instance.Equip(id);
                    // The counter restarts per skin, so both passes write l1_01 to l1_03, e.g.
                    // l1_01_1gold_default.png and l1_03_3gold_goldskin.png.
                    int shot = 1;
                    foreach ((int levelId, int gold) in boards)
                    {
                        await ShowBoard(levelId);
                        Save($"l1_{shot:D2}_{gold}gold_{label}.png");
                        shot++;
                    }
                }
                // Restores the default skin so later groups are not shown with the gold one.
                Cosmetics.Instance.Equip("default");

                // win card for level 10 with league points.
                Level l10 = AuthoredLevels.GetLevel(10);
                // The game state is built in memory, not through a scene, so the card can be
                // configured without playing the level.
                var world = new GameState(l10, new RunSetup(RunMode.Hardcore, 5, 5));
                // Feeds every tap the solver returns into the state, leaving it solved as a real
                // win would.
                foreach (int c in BoardSolver.Solve(l10.CreateGrid())) world.Tap(c);
                var card = new CompletePanel();
                // The card goes on the root so it draws above whatever scene is current; it is
                // freed after its shot.
                GetTree().Root.AddChild(card);
                card.Configure(world, false, 20,
                    CompletePanel.SyncState.Server);
                // Adds the league-points part of the card on top of the earlier configuration.
                card.ShowLeaguePoints(20, false, LeagueTier.Gold, 2);
                await Frames(40);
                Save("l1_07_win_card_gold_points.png");
                card.QueueFree();
                await Frames(10);

                // Reduced motion is restored only here, after the win card is gone.
                MotionSettings.ReducedMotion = motionWas;
            }

            // ---------------------------------------------------------------
            // L2 — wallet at its digit widths, weekly reward on home, daily
            // cache round-trip, theme switch from the profile popup.
            // ---------------------------------------------------------------
            private async Task ShootL2()
            {
                // Same offline, hardcore start as L1, and L1 leaves a level scene current, hence
                // the check below.
                UserSettings.Instance.SetOnlineEnabled(false);
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                if (!(GetTree().CurrentScene is HomeScreen))
                {
                    GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                    await Frames(90);
                }
                var home = (HomeScreen)GetTree().CurrentScene;

                // A fresh toast reset and a 40-frame wait let the top bar settle before the
                // baseline shot.
                Progress.Instance.ApplyWallet(120, 3, 0, 754_000, DateTime.UtcNow, false);
                InfoToast.ResetForTest();
                await Frames(40);
                Save("l2_01_home_topbar.png");

                // toolbar coins at 1, 4 and 5 digits
                Progress.Instance.ApplyWallet(9, 3, 0, 754_000, DateTime.UtcNow, false);
                await Frames(20);
                Save("l2_06_toolbar_coins_0009.png");
                // The coin values 9, 9999 and 99999 cover one, four and five digits; the file
                // names pad the first to 0009.
                Progress.Instance.ApplyWallet(9999, 3, 0, 754_000, DateTime.UtcNow, false);
                await Frames(20);
                Save("l2_07_toolbar_coins_9999.png");
                Progress.Instance.ApplyWallet(99999, 3, 0, 754_000, DateTime.UtcNow, false);
                await Frames(20);
                Save("l2_09_toolbar_coins_99999.png");

                // weekly reward modal (show-once) on home.
                LeagueProgress.Instance.ResetOneTimeFlagsForTest();
                // The modal is shown once; the one-time flags were reset just before so it is not
                // skipped as already seen.
                LeagueRewardModal.ShowOnce(home, new LiveLeagueReward(
                    1790035200, LeagueTier.Gold, 2, 120), null);
                await Frames(40);
                Save("l2_08_weekly_reward_on_home.png");
                // ToArray takes a snapshot of the modals before any is queued for freeing.
                foreach (LeagueRewardModal lingering in
                         home.GetChildren().OfType<LeagueRewardModal>().ToArray())
                    lingering.QueueFree();
                // Flags and wallet are put back so later steps start from the baseline.
                LeagueProgress.Instance.ResetOneTimeFlagsForTest();
                Progress.Instance.ApplyWallet(120, 3, 0, 754_000, DateTime.UtcNow, false);
                await Frames(20);

                // daily board: generated, saved to disk and read back.
                DateTime day = DateTime.UtcNow;
                // The board for the current UTC day is generated, written through the real save
                // path and read back from disk.
                Level board = DailyChallenge.GenerateTodays(day);
                DailyBoardCache.Save(day, board); // round-trips the real disk path
                // Both boards are fingerprinted with the same key, so any difference comes from
                // the boards alone.
                string cacheKey = "daily:" + day.ToString("yyyy-MM-dd");
                Level reread = DailyBoardCache.Load(day);
                // A null read-back counts as FAIL, as does any difference in canonical text.
                bool cacheOk = reread != null
                    && BoardFingerprint.CanonicalText(cacheKey, reread)
                    == BoardFingerprint.CanonicalText(cacheKey, board);
                GD.Print($"DAILY CACHE DISK: {(cacheOk ? "PASS" : "FAIL")} " +
                    $"{DailyBoardCache.SavePath} ({cacheKey})");
                // Nothing was saved for the next day, so a null load prints PASS.
                GD.Print("DAILY CACHE DISK: " +
                    (DailyBoardCache.Load(day.AddDays(1)) == null
                        ? "PASS" : "FAIL") +
                    " tomorrow's date reads nothing");
                home.GetNode<Button>("TopBar/ProfileBtn")
                    .EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(30);
                // The popup is read back from ProfilePopup.Open after 30 frames, once the press
                // has opened it.
                ProfilePopup? popup = ProfilePopup.Open;
                Button? themeToggle = popup.GetNodeOrNull<Button>("ThemeToggleBtn");
                // A popup without the theme toggle ends this group early; Run still reaches its
                // final print and exit.
                if (themeToggle == null)
                {
                    // No theme row on this popup: close it and stop here.
                    popup.Close();
                    await Frames(10);
                    return;
                }
                Save("l2_02_profile_popup_dark_mode_row.png");
                // Switching the theme while the popup is open shows whether the open popup
                // restyles itself.
                themeToggle.EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(30);
                Save("l2_03_theme_switched_popup_open.png");
                popup.Close();
                await Frames(30);
                Save("l2_04_home_after_switch.png");
                // A level board after the switch shows the new theme on the game screen too.
                await ShowBoard(11);
                Save("l2_05_level_after_switch.png");
                // exit clean
                GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                // Returning to home leaves a known scene for anything that runs after this group.
                await Frames(60);
            }

            /// <summary>Start an authored level (hardcore, 5 hearts, 0 shields) and show its board.</summary>
            private async Task ShowBoard(int levelId)
            {
                // The level is set up before the scene change so LevelScene finds it when it
                // loads: hardcore, 5 hearts, 0 shields.
                GameManager.Instance.StartLevel(AuthoredLevels.GetLevel(levelId),
                    RunMode.Hardcore, 5, 0);
                // 90 frames cover the deferred scene change and the board's first layout.
                GetTree().ChangeSceneToFile("res://src/Gameplay/LevelScene.tscn");
                await Frames(90);
            }

            // ---------------------------------------------------------------
            // S9 FIX (d) — level 1 at 0, 1 and 3 shields, then home at zero
            // hearts and with a mocked active run.
            // ---------------------------------------------------------------
            private async Task ShootS9FixD()
            {
                UserSettings.Instance.SetOnlineEnabled(false);
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                await Frames(10);

                // Level 1 is restarted for each shield count, so each shot shows a fresh board
                // with 0, 1 or 3 shields.
                foreach ((int shields, string name) in new[] {
                    (0, "s9fixd_01_hearts_0_shields.png"),
                    (1, "s9fixd_02_hearts_1_shield.png"),
                    (3, "s9fixd_03_hearts_3_shields.png"),
                })
                {
                    GameManager.Instance.StartLevel(AuthoredLevels.GetLevel(1),
                        RunMode.Hardcore, 5, shields);
                    GetTree().ChangeSceneToFile("res://src/Gameplay/LevelScene.tscn");
                    await Frames(60);
                    Save(name);
                }

                // Home is reloaded unconditionally because the loop left a level scene current.
                GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                await Frames(90);
                var home = (HomeScreen)GetTree().CurrentScene;
                // Zero hearts on the fake server drive the zero-hearts home shot.
                var server = new FakeEconomy { Coins = 120, Hearts = 0, NextHeartInMs = 754_000 };
                try
                {
                    // home at 0 hearts
                    OnlineEconomy.RefreshWallet();
                    await Frames(60);
                    Save("s9fixd_05_home_zero_hearts.png");

                    // mocked active run on home
                    typeof(HomeScreen).GetField("_resumeOfferedThisVisit",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance).SetValue(home, true); // no resume offer racing this crop
                    // The private resume flag set by reflection just above stops home from
                    // offering to resume this active run during the shot; if that field were
                    // renamed, GetField would return null and that line would throw.
                    server.ActiveToken = "d".PadRight(64, 'd');
                    server.ActiveLevel = 18; server.ActiveHearts = 3;
                    OnlineEconomy.RefreshWallet();
                    await Frames(60);
                    // A redraw is queued after the refresh so the active-run state is drawn before
                    // the shot.
                    home.QueueRedraw();
                    await Frames(10);
                    Save("s9fixd_04_home_active_run.png");
                }
                finally
                {
                    server?.Dispose();
                }
            }

            // ---------------------------------------------------------------
            // S9 REVIEW FIX (b) — streak badge, run modes, hearts refill focus
            // from home and from a level, league header and profile popup.
            // ---------------------------------------------------------------
            private async Task ShootS9FixB()
            {
                // Earlier groups may leave a level scene current, so home is reloaded when needed.
                if (!(GetTree().CurrentScene is HomeScreen))
                {
                    GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
                    await Frames(90);
                }
                var home = (HomeScreen)GetTree().CurrentScene;
                // Online is switched on, as the streak states shown here come from
                // Progress.ApplyServerStreak.
                UserSettings.Instance.SetOnlineEnabled(true);
                await Frames(10);
                InfoToast.ResetForTest();

                // streak badge: n when > 0, no badge at 0
                Progress.Instance.ApplyServerStreak(0, 0, false);
                // A zero streak should show no badge; five frames are enough for the top bar to
                // update.
                await Frames(5);
                Save("s9fixb_06_streak_0.png");
                // A streak of 5 should show the badge with its count.
                Progress.Instance.ApplyServerStreak(5, 5, true);
                await Frames(5);
                Save("s9fixb_07_streak_n.png");

                // softcore, then hardcore
                UserSettings.Instance.SetRunMode(RunMode.Softcore);
                await Frames(30);
                Save("s9fixb_01_home_topbar_softcore.png");
                UserSettings.Instance.SetRunMode(RunMode.Hardcore);
                await Frames(30);
                Save("s9fixb_02_home_topbar_hardcore.png");

                // hearts button opens the shop focused on the refill
                home.GetNode<Button>("HeartsBtn").EmitSignal(BaseButton.SignalName.Pressed);
                // The hearts button opens the shop already focused on the refill.
                await Frames(30);
                Save("s9fixb_04_shop_focus_home.png");
                // First is used here since only one shop panel is expected under home.
                var bareOnHome = home.GetChildren().OfType<ShopPanel>().First();
                // Closed by method name through Call, the same way the league is opened in Run.
                bareOnHome.Call("Close");
                await Frames(30);

                // league header and its profile popup
                home.OpenLeague();
                // Opening the league from home gives the league header its own profile button.
                await Frames(30);
                Save("s9fixb_03_league_header.png");
                var league = home.GetChildren().OfType<LeagueScreen>().First();
                league.GetNode<Button>("ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(30);
                Save("s9fixb_08_profile_popup.png");
                // This popup lives under the league screen, not in ProfilePopup.Open, so it is
                // closed by node path.
                league.GetNode<Control>("ProfilePopup").Call("Close");
                await Frames(10);
                league.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(30);
                // home is read again after Back in case leaving the league replaced the scene.
                home = (HomeScreen)GetTree().CurrentScene;
                UserSettings.Instance.SetRunMode(RunMode.Softcore);

                // into a level from the league screen
                home.OpenLeague();
                // Only 10 frames are waited before pressing Play; the level then gets 30 frames to
                // load.
                await Frames(10);
                home.GetChildren().OfType<LeagueScreen>().First()
                    .GetNode<Button>("PlayBtn").EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(30);

                // level hearts chip opens the shop focused on the refill
                var levelScene = GetTree().CurrentScene;
                // A synthetic left-button press is emitted straight onto the hearts bar's
                // GuiInput, skipping real input routing; its handler opens the shop focused on the
                // refill.
                levelScene.GetNode<HeartsBar>("UI/Hearts")
                    .EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton
                    {
                        ButtonIndex = MouseButton.Left, Pressed = true });
                await Frames(30);
                Save("s9fixb_05_shop_focus_level.png");
                // The shop opened from the level is a child of the level scene, so it is found and
                // closed there.
                levelScene.GetChildren().OfType<ShopPanel>().First()
                    .Call("Close");
                await Frames(30);

                // Invokes the top bar's back action to leave the level; the null-conditional makes
                // it a no-op when no handler is set.
                levelScene.GetNode<TopBar>("TopBar").BackPressed?.Invoke();
                await Frames(30);
            }
        }
    }
}
