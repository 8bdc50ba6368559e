/*
 * Drives the game's real screens inside off-screen viewports to produce store screenshots at two
 * portrait phone sizes, saving each one once plain and once with a caption band. Run refuses to
 * start unless a separate profile is active, because Seed wipes and rewrites progress, wallet,
 * league and cosmetics. It then walks the shot table in order. For each shot and size, Capture
 * builds a viewport, hands it to that shot's Stage method, and letterboxes the rendered image onto
 * a taller canvas. Stage methods that swap the static RPC or user-lookup hooks put the earlier
 * hook back once their screen has settled.
 */
using Godot;

using System;

using System.Collections.Generic;

using System.Linq;

using ArrowFlow.Core;

using ArrowFlow.Gameplay;

using ArrowFlow.UI;

namespace ArrowFlow.Tests

{

    public partial class AppStoreShot : Node

    {

        /// <summary>
        /// Output folder used when no out= argument is given.
        /// </summary>
        const string DefaultOut = "C:/Users/shotbuilder/Dropbox/ArrowFlow-dev-shots/appstore";

        /// <summary>
        /// Must equal Names[OwnRank - 1], so the self row in LiveJson and the own entry agree.
        /// </summary>
        const string OwnName = "MapleFox";

        const int OwnAvatar = 4;

        const int OwnRank = 2;

        /// <summary>
        /// Width and height pairs in pixels; each pair yields two PNGs per shot.
        /// </summary>
        static readonly (int, int)[] AllSizes = { (1320, 2868), (1290, 2796) };


        /// <summary>
        /// Parallel to Scores: index i becomes rank i + 1 in the live league, so both arrays need
        /// the same length (12).
        /// </summary>
        static readonly string[] Names = { "SunnyOtter", "MapleFox", "QuietStorm", "Nova", "Juniper", "Wren", "Skye", "Indigo", "Bex", "Tilly", "Orbit", "Pixel" };

        static readonly int[] Scores = { 350, 320, 190, 170, 160, 155, 140, 132, 125, 120, 112, 108 };


        /// <summary>
        /// Answer to the user lookup while the league screen is built; players not listed here get
        /// no avatar_url.
        /// </summary>
        const string AvatarUsersJson = """{"users":[{"username":"SunnyOtter","avatar_url":"avatar:03"},{"username":"QuietStorm","avatar_url":"avatar:08"},{"username":"Nova","avatar_url":"avatar:01"},{"username":"Juniper","avatar_url":"avatar:06"},{"username":"Wren","avatar_url":"avatar:11"},{"username":"Skye","avatar_url":"avatar:09"},{"username":"Bex","avatar_url":"avatar:02"},{"username":"Orbit","avatar_url":"avatar:07"}]}""";

        /// <summary>
        /// Replaced in Run by the largest authored board; 600 only holds until then.
        /// </summary>
        int _bigLevelId = 600;

        string _outRoot = "";

        /// <summary>
        /// Seed marks levels 1 through this id as cleared.
        /// </summary>
        const int ClearedThrough = 39;

        /// <summary>
        /// Level whose finished state is shown on the completion panel.
        /// </summary>
        const int WinLevelId = 39;


        /// <summary>
        /// Fire-and-forget: Run keeps going across frames through awaits and quits the tree itself
        /// when done.
        /// </summary>
        public override void _Ready() => _ = Run();


        async System.Threading.Tasks.Task Run()

        {

            // Seed resets real progress, so a null profile (the default save) aborts with exit
            // code 1.
            if (UserPath.Profile == null)

            {

                GD.PushError("AppStoreShot mutates the save: run it with -- --profile=appstore-shots");

                GetTree().Quit(1);

                return;

            }

            // Only "key=value" arguments survive; bare flags are dropped, and a repeated key makes
            // ToDictionary throw.
            var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)

                .ToDictionary(p => p[0], p => p[1]);

            _outRoot = args.GetValueOrDefault("out", DefaultOut);

            // Comma list of shot numbers such as "01,05"; empty means every shot.
            var only = args.TryGetValue("only", out var o) ? o.Split(',') : Array.Empty<string>();

            DirAccess.MakeDirRecursiveAbsolute(_outRoot);

            // Range(100, 900) covers ids 100 to 999. Area times 10000 dominates and arrow count
            // breaks ties, so a 10x12 board with 40 arrows (1,200,040) beats an 11x10 board with
            // 90 (1,100,090).
            _bigLevelId = Enumerable.Range(100, 900).MaxBy(id =>

            {

                var l = AuthoredLevels.GetLevel(id); return l.Width * l.Height * 10000 + l.Arrows.Count;

            });

            GD.Print($"big board: level {_bigLevelId}");

            RouteStyle.ApplyPalette(true); // light

            MotionSettings.ReducedMotion = false;

            Seed();

            // Gives the seeded state half a second to settle before the first viewport is built.
            await Wait(0.5);

            int written = 0;

            foreach (var (number, name, caption, stage) in Shots())

            {

                if (only.Length > 0 && !only.Contains(number)) continue;

                foreach (var size in AllSizes)

                {

                    await Capture(number + "-" + name, caption, size, stage);

                    // Capture saves a plain and a captioned file, so 10 shots at 2 sizes report
                    // 40.
                    written += 2;

                }

            }

            GD.Print($"APPSTORE SHOTS DONE: {written} files under {_outRoot}");

            GetTree().Quit(0);

        }


        (string number, string name, string caption, Func<SubViewport, System.Threading.Tasks.Task> stage)[] Shots() => new (string, string, string, Func<SubViewport, System.Threading.Tasks.Task>)[]

        {

            ("01", "level", "Tap arrows. Clear the board.",

                h => StageLevel(h, 40, 0.35)),

            ("02", "level-complete", "Clear it. Earn three stars.", h => StageComplete(h)),

            ("03", "home", "Pick up. Play. Repeat.", h => StageHome(h)),

            ("04", "shop-skins", "Make every arrow yours", h => StageShop(h)),

            ("05", "league", "Climb the weekly league", h => StageLeague(h)),

            ("06", "pawn-to-king", "Pawn to King, day by day", h => StagePawn(h)),

            ("07", "avatars", "Pick your avatar", h => StageEditProfile(h)),

            ("08", "frames", "Frame your style", h => StageFrames(h)),

            ("09", "season-pass", "Level up the Season Pass", h => StageSeason(h)),

            ("10", "big-board", "Bigger boards. Smarter routes.", h => StageLevel(h, _bigLevelId, 0.15)),

        };


        /// <summary>
        /// Order matters: ResetProgress runs before the completions are reported, and the first-run
        /// cards are settled before any screen exists.
        /// </summary>
        static void Seed()

        {

            UserSettings.Instance.SetRunMode(RunMode.Softcore);

            UserSettings.Instance.SetAvatar(OwnAvatar);

            Progress.Instance.ResetProgress();

            // Levels that are multiples of 5 get two stars and the rest three, so 7 of the 39 show
            // two stars.
            for (int id = 1; id <= ClearedThrough; id++)

                Progress.Instance.ReportCompletion(id, id % 5 == 0 ? 2 : 3, RunMode.Softcore);

            Progress.Instance.ApplyWallet(1240, 5, 2, 0, DateTime.UtcNow, false);

            Progress.Instance.ApplyServerStreak(12, 12, true);

            LeagueProgress.Instance.ApplyServerTier(LeagueTier.Silver);

            CrashReport.DiscardPending(); CrashReport.MarkOffered();

            SettleFirstRunCards();

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Each item's timestamp is set one day (86,400,000 ms) before now.
            Cosmetics.Instance.ApplyServerOwned(new[]

            {

                new Cosmetics.ServerOwnedItem("skin", "ember", nowMs - 86_400_000, 0),

                new Cosmetics.ServerOwnedItem("skin", "teal", nowMs - 86_400_000, 0),

                new Cosmetics.ServerOwnedItem("skin", "violet", nowMs - 86_400_000, 0),

                new Cosmetics.ServerOwnedItem("surface", "slate", nowMs - 86_400_000, 0),

            });

            // Only owned items are equipped, so these calls follow ApplyServerOwned.
            Cosmetics.Instance.Equip("teal");

            Cosmetics.Instance.EquipSurface("slate");

        }


        /// <summary>Marks every first-appearance card a returning user has seen, so

        /// no blocking queue floats over the screens.</summary>

        internal static void SettleFirstRunCards()

        {

            // Marks each tip as seen, so none is queued.
            foreach (var tip in Tips.All) TipsQueue.MarkSeen(tip.Id);

            var league = LeagueProgress.Instance;

            // Each TryMark call records one league introduction as already done.
            league.TryMarkLadderJoined();

            league.TryMarkUnlockCelebrated();

            league.TryMarkGoldArrowsExplained();

            league.TryMarkEagleEyeExplained();

        }


        /// <summary>
        /// Draws the stage at 720x1280 logical units scaled to the target width, then centres that
        /// content on the full target height.
        /// </summary>
        async System.Threading.Tasks.Task Capture(string file, string caption,

            (int, int) size, Func<SubViewport, System.Threading.Tasks.Task> stage)

        {

            // 16:9 content height for the width: 1320 gives 2347 (2346.67 rounded), 1290 gives
            // 2293.
            int contentH = (int)Math.Round(size.Item1 * 1280d / 720d);

            // Icon scale follows the same ratio as the viewport stretch, e.g. 1320 / 720 ≈ 1.83.
            Icons.ScaleOverrideForTest = size.Item1 / 720f;

            // UpdateMode.Always keeps the viewport rendering even though it is never shown on
            // screen.
            var host = new SubViewport { Size = new Vector2I(size.Item1, contentH), Size2DOverride = new Vector2I(720, 1280), Size2DOverrideStretch = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };

            AddChild(host);

            await stage(host);

            var raw = host.GetTexture().GetImage();

            raw.Convert(Image.Format.Rgba8);

            var canvas = Image.CreateEmpty(size.Item1, size.Item2, false, Image.Format.Rgba8);

            // Top band height: (2868 − 2347) / 2 = 260 for the first size and 251 for the second;
            // clamped at 0 if the content is taller than the canvas.
            int barTop = Math.Max(0, (size.Item2 - contentH) / 2);

            // The top band is filled with the content's top-left colour, so it blends into the
            // screen's own top edge.
            var bar = raw.GetPixel(2, 2);

            canvas.FillRect(new Rect2I(0, 0, size.Item1, barTop), bar);

            // Everything from the band down takes the colour near the content's bottom edge; after
            // the blit only the strip under the content still shows it.
            canvas.FillRect(new Rect2I(0, barTop, size.Item1, size.Item2 - barTop),

                raw.GetPixel(2, contentH - 3));

            // Min keeps the source rectangle within the canvas height.
            canvas.BlitRect(raw, new Rect2I(0, 0, size.Item1, Math.Min(contentH, size.Item2)),

                new Vector2I(0, barTop));

            host.QueueFree();

            // Reset right after staging so the caption render and later shots use no scale
            // override.
            Icons.ScaleOverrideForTest = 0;

            Save(canvas, $"{file}-{size.Item1}x{size.Item2}-plain");

            // The caption is drawn only over the top band, on that band's own colour, and then
            // replaces the band.
            var bar2 = await RenderCaption(caption, size.Item1, barTop, bar);

            canvas.BlitRect(bar2, new Rect2I(0, 0, size.Item1, barTop), Vector2I.Zero);

            Save(canvas, $"{file}-{size.Item1}x{size.Item2}-caption");

            // Lets the freed viewport leave the tree before the next capture adds its own.
            await Frames(3);

        }


        void Save(Image canvas, string name)

        {

            string path = _outRoot + "/" + name + ".png";

            var err = canvas.SavePng(path);

            // A failed write stops the run with an exception instead of printing a SHOT line.
            if (err != Error.Ok) throw new InvalidOperationException($"SavePng {path} failed: {err}");

            GD.Print($"SHOT {path} {canvas.GetWidth()}x{canvas.GetHeight()}");

        }


        /// <summary>
        /// Renders a centred white caption on a bar-coloured rectangle in its own viewport and
        /// returns the pixels as RGBA8.
        /// </summary>
        async System.Threading.Tasks.Task<Image> RenderCaption(string caption, int width, int height, Color bar)

        {

            var sub = new SubViewport { Size = new Vector2I(width, height), RenderTargetUpdateMode = SubViewport.UpdateMode.Always };

            AddChild(sub);

            sub.AddChild(new ColorRect { Color = bar, Size = new Vector2(width, height) });

            var font = UiType.ExtraBold;

            // The font size is fitted with a 34% share of the band height (88 for a 260 px band),
            // 24, and 88% of the width (1161.6 for 1320).
            int size = UiType.FitSize(font, caption, (int)(height * 0.34f), 24, width * 0.88f);

            var label = new Label

            {

                Text = caption,

                HorizontalAlignment = HorizontalAlignment.Center,

                VerticalAlignment = VerticalAlignment.Center,

                Size = new Vector2(width, height),

            };

            label.AddThemeFontOverride("font", font);

            label.AddThemeFontSizeOverride("font_size", size);

            label.AddThemeColorOverride("font_color", Colors.White);

            sub.AddChild(label);

            // A few frames let the label lay out and the viewport render before its texture is
            // read.
            await Frames(4);

            var image = sub.GetTexture().GetImage();

            image.Convert(Image.Format.Rgba8);

            sub.QueueFree();

            return image;

        }


        async System.Threading.Tasks.Task Wait(double seconds)

        {

            // Timer flags: process always, idle rather than physics step, time scale respected.
            await ToSignal(GetTree().CreateTimer(seconds, true, false, false),

                SceneTreeTimer.SignalName.Timeout);

        }


        async System.Threading.Tasks.Task Frames(int n)

        {

            for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        }


        /// <summary>
        /// Plays the level through its real scene so the shot shows a board part-way through being
        /// cleared.
        /// </summary>
        async System.Threading.Tasks.Task StageLevel(SubViewport host, int levelId, double clearedShare)

        {

            GameManager.Instance.StartCasual(levelId);

            var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();

            host.AddChild(level);

            await Wait(2.0);

            // Taps go through the scene's private handler so the scene animates them as it does
            // for a player's tap.
            var tap = typeof(LevelScene).GetMethod("OnArrowTapped",

                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

            var state = GameManager.Instance.CurrentState;

            // Truncated share of the arrow count; 20 arrows at 0.35 gives 7 taps.
            int taps = (int)(state.Grid.Arrows.Count * clearedShare);

            for (int i = 0; i < taps && !state.IsComplete; i++)

            {

                var movable = state.Grid.MovableIds();

                // Stops early if no arrow can move, even before the tap budget is spent.
                if (movable.Count == 0) break;

                tap.Invoke(level, new object[] { movable.First() });

                // Each tap gets a quarter second so moves are not stacked mid-animation.
                await Wait(0.25);

            }

            await Wait(2.0);

            SettleFirstRunCards(); // level entrance may queue a first-appearance card

        }


        /// <summary>
        /// Opens the profile editor with the name filled in and the frame tab pressed.
        /// </summary>
        async System.Threading.Tasks.Task StageFrames(SubViewport host)

        {

            var edit = new EditProfileScreen();

            host.AddChild(edit);

            await Wait(0.4);

            edit.NameInput.Text = OwnName;

            edit.GetNode<Button>("FrameTabBtn").EmitSignal(Button.SignalName.Pressed);

            await Wait(1.2);

        }


        async System.Threading.Tasks.Task StageSeason(SubViewport host)

        {

            // Saved so the hook can be put back after the screen has settled.
            var rpcBefore = OnlineEconomy.RpcForTest;

            SeasonPassScreen.NowMsForTest = 1791000000000L;

            OnlineEconomy.RpcForTest = (rpc, _, done) =>

            {

                // Returning false leaves RPCs other than season_get unanswered by this hook.
                if (rpc != "season_get") return false;

                done(new NakamaResponse(NakamaFailure.None, AutoFlowTest.SeasonFixture(6, false, false)));

                return true;

            };

            // Called before the screen is added so the new SeasonPassScreen starts from this null
            // value.
            SeasonPassScreen.Remember(null);

            host.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(720, 1280) });

            host.AddChild(new SeasonPassScreen());

            await Wait(1.2);

            // Both overrides are put back only after the 1.2 s wait, while the screen is still
            // shown.
            OnlineEconomy.RpcForTest = rpcBefore;

            SeasonPassScreen.NowMsForTest = null;

        }


        /// <summary>
        /// Shows the real home scene with the title wordmark drawn above it.
        /// </summary>
        async System.Threading.Tasks.Task StageHome(SubViewport host)

        {

            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();

            host.AddChild(home);

            host.AddChild(new WordmarkStand());

            await Wait(2.5);

        }


        /// <summary>
        /// Shows the daily quiver modal for the pawn season with the state given by the hook.
        /// </summary>
        async System.Threading.Tasks.Task StagePawn(SubViewport host)

        {

            var originalRpc = OnlineEconomy.RpcForTest;

            // Reset before the hook is set, so RefreshState goes through the new hook.
            DailyQuiverClient.ResetForTest();

            QuiverSeasons.SetOverrideForTest("pawn");

            OnlineEconomy.RpcForTest = (rpc, _, done) =>

            {

                // next_claim_at lies 15,000,000 ms (4 h 10 min) after the moment the answer is
                // built.
                if (rpc != "get_daily_quiver") return false;

                // Day 3 of 9 in the Pawn cycle, claimable.

                done(new NakamaResponse(NakamaFailure.None,

                    $$"""{"total_days":9,"claimed_today":false,"day_in_cycle":3,"next_claim_at":{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15_000_000}}}"""));

                return true;

            };

            DailyQuiverClient.RefreshState();

            host.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(720, 1280) });

            host.AddChild(new DailyQuiverModal());

            await Wait(1.5);

            OnlineEconomy.RpcForTest = originalRpc;

        }


        /// <summary>
        /// Builds the league screen under hardcore mode, then pushes parsed live and last-week
        /// tables straight into it.
        /// </summary>
        async System.Threading.Tasks.Task StageLeague(SubViewport host)

        {

            var originalRpc = OnlineEconomy.RpcForTest;

            HalvingClient.ResetForTest();

            OnlineEconomy.RpcForTest = (rpc, _, done) =>

            {

                if (rpc != "get_halving") return false;

                done(new NakamaResponse(NakamaFailure.None, HalvingJson()));

                return true;

            };

            // Every user lookup receives AvatarUsersJson, whatever ids are asked for.
            NetworkService.GetUsersForTest = (_, done) =>

            {

                done(new NakamaResponse(NakamaFailure.None, AvatarUsersJson));

                return true;

            };

            UserSettings.Instance.SetRunMode(RunMode.Hardcore);

            var screen = new LeagueScreen();

            host.AddChild(screen);

            await Wait(0.4);

            // Injected after the screen has had 0.4 s in the tree.
            screen.InjectForTest(LiveLeague.Parse(LiveJson()), LastWeek.Parse(LastJson()));

            await Wait(1.2);

            // Restores the mode Seed chose, then clears both hooks and the halving client state.
            UserSettings.Instance.SetRunMode(RunMode.Softcore);

            NetworkService.GetUsersForTest = null;

            OnlineEconomy.RpcForTest = originalRpc;

            HalvingClient.ResetForTest();

        }


        /// <summary>
        /// Runs body with every RPC answered NotFound; finally puts back the earlier hook even if
        /// body throws.
        /// </summary>
        static async System.Threading.Tasks.Task Online(Func<System.Threading.Tasks.Task> body)

        {

            var originalRpc = OnlineEconomy.RpcForTest;

            OnlineEconomy.RpcForTest = (_, _, done) =>

            {

                done(new NakamaResponse(NakamaFailure.NotFound, "not_found"));

                return true;

            };

            try { await body(); } finally { OnlineEconomy.RpcForTest = originalRpc; }

        }


        async System.Threading.Tasks.Task StageShop(SubViewport host)

        {

            await Online(async () =>

            {

                var shop = new ShopPanel();

                host.AddChild(shop);

                await Wait(0.6);

                // Relies on the shop's second child being its ScrollContainer.
                var scroll = (ScrollContainer)shop.GetChild(1);

                // Matched by type name and Category property, so the header type need not be
                // referenced here.
                var skins = Descendants(shop).FirstOrDefault(n =>

                    n.GetType().Name == "ShopSectionHeader" && (string)n.Get("Category") == "Arrow Skins") as Control;

                // Scrolls so the skins header sits 24 px below the scroll area's top; if the
                // header is missing the list stays where it is.
                if (skins != null)

                    scroll.ScrollVertical += (int)(skins.GlobalPosition.Y - scroll.GlobalPosition.Y) - 24;

                await Wait(1.5);

            });

        }


        /// <summary>
        /// Opens the profile editor with the name filled in and avatar tile 05 pressed.
        /// </summary>
        async System.Threading.Tasks.Task StageEditProfile(SubViewport host)

        {

            var edit = new EditProfileScreen();

            host.AddChild(edit);

            await Wait(0.4);

            edit.NameInput.Text = OwnName;

            edit.GetNode<Button>("AvatarScroll/AvatarGrid/AvatarTile05").EmitSignal(Button.SignalName.Pressed);

            await Wait(1.2);

        }


        /// <summary>
        /// Plays the level to completion on a state object that is never shown, then hands the
        /// result to the completion panel.
        /// </summary>
        async System.Threading.Tasks.Task StageComplete(SubViewport host)

        {

            var state = new GameState(AuthoredLevels.GetLevel(WinLevelId),

                new RunSetup(RunMode.Softcore, 5, 5));

            state.Tap(-1);

            // Advances the clock to 90% of par before the clearing taps.
            state.Tick(state.ParSeconds * 0.9);

            while (!state.IsComplete)

            {

                var movable = state.Grid.MovableIds();

                // Guards against a board with no movable arrow, which would otherwise loop
                // forever.
                if (movable == null || movable.Count <= 0) break;

                state.Tap(movable.First());

            }

            // Stored clear time is 1.4 times par, which differs from the 0.9 times par spent in
            // the state.
            Progress.Instance.RecordClearTime(WinLevelId, state.ParSeconds * 1.4);

            var panel = new CompletePanel();

            host.AddChild(panel);

            panel.Configure(state, false, 12);

            // Lets the panel's entrance finish before the league points are added.
            await Wait(3.0);

            panel.ShowLeaguePoints(30, false, LeagueTier.Silver, 3);

            await Wait(1.0);

        }


        /// <summary>
        /// Twelve ranked rows from Names and Scores with is_self on rank OwnRank, an own entry
        /// repeating that row, a cycle end 3 days 6 hours away and ten coin prizes.
        /// </summary>
        static string LiveJson()

        {

            var rows = string.Join(",", Names.Select((n, i) =>

                $$"""{"rank":"{{i + 1}}","username":"{{n}}","score":"{{Scores[i]}}","is_self":{{(i + 1 == OwnRank ? "true" : "false")}}}"""));

            var own = $$"""{"rank":"{{OwnRank}}","username":"{{OwnName}}","score":"{{Scores[OwnRank - 1]}}","is_self":true}""";

            return

                "{\"tier\":\"silver\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(3).AddHours(6)

                    .ToUnixTimeSeconds() + ",\"records\":[" + rows + "],\"own\":" + own

                + ",\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";

        }


        /// <summary>
        /// Last week runs from 10 days ago to 3 days ago with two entries, and you is rank 2 moving
        /// up.
        /// </summary>
        static string LastJson() =>

            "{\"cycle_start\":" + DateTimeOffset.UtcNow.AddDays(-10).ToUnixTimeSeconds()

            + ",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds()

            + ",\"tier\":\"silver\",\"players\":8,\"entries\":[{\"rank\":1,\"name\":\"SunnyOtter\",\"country\":\"US\",\"score\":410,\"moved\":\"up\",\"coins\":150},{\"rank\":2,\"name\":\"MapleFox\",\"country\":null,\"score\":380,\"moved\":\"up\",\"coins\":100}],\"you\":{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"gold\"}}";

        /// <summary>
        /// clears_to_next is interval minus clears: 2100 − 1040 = 1060.
        /// </summary>
        static string HalvingJson() =>

            "{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100,\"clears\":1040,"

            + "\"clears_into_era\":1040,\"clears_to_next\":1060,\"final\":false,"

            + "\"next_reset\":" + DateTimeOffset.UtcNow.AddDays(6).ToUnixTimeSeconds()

            + ",\"miners\":[],\"own\":null}";


        /// <summary>
        /// Depth-first pre-order: each child is yielded before its own subtree.
        /// </summary>
        static IEnumerable<Node> Descendants(Node root)

        {

            foreach (Node child in root.GetChildren())

            {

                yield return child;

                foreach (var d in Descendants(child)) yield return d;

            }

        }

        /// <summary>Full-rect overlay that draws the title wordmark over the home screen.</summary>

        partial class WordmarkStand : Control

        {

            /// <summary>
            /// Fills the whole parent and lets clicks pass through to the home screen.
            /// </summary>
            public override void _Ready()

            {

                SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

                MouseFilter = MouseFilterEnum.Ignore;

            }


            public override void _Draw()

            {

                // Draws across the control's current width in the warm title colour.
                Wordmark.Draw(this, Size.X, RouteStyle.TitleWarm);

            }

        }


    }

}
