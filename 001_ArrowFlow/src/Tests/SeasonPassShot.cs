using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// Screenshot battery for the Season Pass screen (own scene, outside the game
    /// shot batteries). Fed a synthesized season payload through the RPC test hook,
    /// rendering both palettes x two phone viewports:
    ///   1 opening open: reading position at the ready tiers, claim-all visible
    ///   2 track scrolled to the far preview tiers
    ///   3 quests tab
    ///   4 tier preview bottom drawer (open)
    ///   5 premium owned + unclaimed premium: "Yours to claim: N" above Claim all
    ///
    ///   godot --headless --path . --resolution 720x1280 -- --seasonpassshot
    /// </summary>
    public partial class SeasonPassShot : Node
    {
        // Re-applied to each fresh screen by the orchestrator, the same way a reopen
        // fetches before the player's first interaction.
        private string _season = "";

        public override async void _Ready()
        {
            try { await Run(); }
            catch (Exception e) { GD.PushError("SEASON PASS SHOTS FAILED: " + e); GetTree().Quit(1); }
        }

        private async Task Run()
        {
            // Only key=value user args are kept; bare flags such as --seasonpassshot are dropped
            // by the length check.
            var f = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            string outDir = f.GetValueOrDefault("out", "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/season-s2");
            DirAccess.MakeDirRecursiveAbsolute(outDir);

            bool wasDark = RouteStyle.IsDark;
            var rpcBefore = OnlineEconomy.RpcForTest;
            // Fixed clock so time-dependent countdowns and tier states render identically on every
            // run.
            SeasonPassScreen.NowMsForTest = 1791000000000L;
            // Intercepts only season_get while a payload is set; returning false leaves other
            // RPCs, and the empty-payload offline case, to the previous handler path.
            OnlineEconomy.RpcForTest = (rpc, _, done) =>
            {
                if (rpc != "season_get" || _season.Length == 0) return false;
                done(new NakamaResponse(NakamaFailure.None, _season));
                return true;
            };

            // Two palettes times two heights gives four tags, each running the full Shoot
            // sequence.
            foreach (bool dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);
                foreach (int height in new[] { 1280, 1560 })
                {
                    string tag = $"{(dark ? "dark" : "light")}_{height}";
                    await Shoot(outDir, tag, new Vector2I(720, height));
                }
            }

            RouteStyle.ApplyPalette(wasDark);
            // Hook and clock are restored so nothing later in the process sees the fake data.
            OnlineEconomy.RpcForTest = rpcBefore;
            SeasonPassScreen.NowMsForTest = null;
            GD.Print("SEASON PASS SHOTS SAVED to " + outDir);
            GetTree().Quit();
        }

        private async Task Shoot(string outDir, string tag, Vector2I size)
        {
            // Own SubViewport so each phone height renders at its own size regardless of the
            // window resolution.
            var sub = new SubViewport { Size = size, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            AddChild(sub);
            // Opaque backdrop so transparent areas of the screen capture with the theme background
            // rather than empty pixels.
            sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = size });

            _season = AutoFlowTest.SeasonFixture(6, false, false, "full", true);
            // Cleared before every new screen so each one fetches through the hook instead of
            // reusing a cached pack.
            SeasonPassScreen.Remember(null); // no in-memory pack left over from a prior screen
            var screen = new SeasonPassScreen();
            sub.AddChild(screen);
            await Wait(0.6);
            Save(sub, outDir, $"{tag}_1_top");

            var scroll = screen.GetNode<ScrollContainer>("TrackScroll");
            // Oversized value; the container clamps it to the maximum, landing on the last tiers.
            scroll.ScrollVertical = 100000;
            await Wait(0.3);
            Save(sub, outDir, $"{tag}_2_track_scrolled");

            screen.SelectTab(true);
            await Wait(0.3);
            Save(sub, outDir, $"{tag}_3_quests");
            // Back to the track tab, since the tier rows pressed next live there.
            screen.SelectTab(false);

            screen.TierRowsForTest[1].PressForTest(true);
            await Wait(0.6);
            Save(sub, outDir, $"{tag}_4_preview_drawer");
            // Drawer closed before the next press so only one sheet is open in the shot.
            screen.GetChildren().OfType<SeasonRewardSheet>().FirstOrDefault()?.QueueFree();
            await Wait(0.3);
            screen.TierRowsForTest[9].PressForTest(false);
            await Wait(0.6);
            Save(sub, outDir, $"{tag}_8_shop_preview");
            screen.QueueFree();
            await Wait(0.1);

            // "Yours to claim: ${N}" sits in a fixed slot above Claim all (the owner
            // keeps the footer height stable while fetching): premium owned, tiers up
            // to 4 claimed, through 9 ready, the rest locked.
            _season = AutoFlowTest.SeasonFixture(9, true, true, "late", true, null,
                t => t <= 4 ? "claimed" : t <= 9 ? "ready" : "locked", "locked");
            SeasonPassScreen.Remember(null);
            var owned = new SeasonPassScreen();
            sub.AddChild(owned);
            await Wait(0.6);
            // Reset to the top so the claim-all footer and its count are in view.
            owned.GetNode<ScrollContainer>("TrackScroll").ScrollVertical = 0;
            await Wait(0.2);
            Save(sub, outDir, $"{tag}_5_premium_claim_all");
            owned.QueueFree();

            _season = AutoFlowTest.SeasonFixture(6, false, false, "full", false);
            SeasonPassScreen.Remember(null);
            // Later clock swapped in only for this screen and put back right after capture.
            SeasonPassScreen.NowMsForTest = 1790305200000L; // just before the season
            var early = new SeasonPassScreen();
            sub.AddChild(early);
            await Wait(0.6);
            Save(sub, outDir, $"{tag}_6_before_season");
            early.QueueFree();
            SeasonPassScreen.NowMsForTest = 1791000000000L;

            // Empty payload makes the hook decline, giving the offline state.
            _season = "";
            SeasonPassScreen.Remember(null);
            var offline = new SeasonPassScreen();
            sub.AddChild(offline);
            await Wait(0.4);
            Save(sub, outDir, $"{tag}_7_offline");
            offline.QueueFree();

            await Wait(0.2);
            sub.QueueFree();
            // One frame after freeing the SubViewport so the next size starts without it.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        private async Task Wait(double seconds)
        {
            await ToSignal(GetTree().CreateTimer(seconds, true), SceneTreeTimer.SignalName.Timeout);
        }

        private static void Save(SubViewport sub, string dir, string name)
        {
            string path = dir + "/" + name + ".png";
            sub.GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);
        }
    }
}
