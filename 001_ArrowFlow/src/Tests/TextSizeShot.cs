/*
 * Renders the game's menus, popups and bottom drawers into an off-screen viewport and saves each
 * one as a PNG, in the dark and light palettes at 100% and 140% text, plus the settings text-size
 * card at three notches. _Ready runs Run, which reads the out= and only= user arguments, seeds a
 * fake wallet and two inbox messages, then loops over palettes and scales, calling Screens and
 * SettingsCard. Every capture group starts with Fresh, which swaps _sub for a new viewport with a
 * background rect; screens are added to it, given time with Wait, and Shot reads the viewport
 * texture. The process quits with exit code 0 after all shots, or logs and quits with 1 if
 * anything throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// UI review shots: every menu screen and drawer rendered through the visual-test seams
/// and saved as PNGs, in both palettes at 100% and 140% text, plus the settings text-size
/// card at three slider notches.
/// </summary>
public partial class TextSizeShot : Node
{
    /// <summary>
    /// Default output folder; an out= user argument replaces it.
    /// </summary>
    private string _outDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/text-size";
    /// <summary>
    /// Portrait size shared by every viewport and its background rect.
    /// </summary>
    private static readonly Vector2I Base = new(720, 1280);
    // user args: out=<dir> only=<name filter>
    private string _only = "";
    /// <summary>
    /// Viewport currently being captured; Fresh replaces it so one screen's nodes never show up in
    /// the next shot.
    /// </summary>
    private SubViewport _sub;

    /// <summary>
    /// _Ready is an engine override and nothing awaits it, so failures are caught here and turned
    /// into exit code 1 for whatever script launched the run.
    /// </summary>
    public override async void _Ready()
    {
        try { await Run(); }
        catch (Exception e) { GD.PushError("TEXT SIZE SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Run()
    {
        // Each argument is split at its first '=', so a value may itself contain '='; arguments
        // without '=' are dropped. A repeated key makes ToDictionary throw, which ends the run
        // through the catch in _Ready.
        var a = Godot.OS.GetCmdlineUserArgs()
            .Select(x => x.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        _outDir = a.GetValueOrDefault("out", _outDir);
        _only = a.GetValueOrDefault("only", "");
        // Creates the folder and any missing parents before the first SavePng writes into it.
        DirAccess.MakeDirRecursiveAbsolute(_outDir);
        // Still frames: no animation caught half-way in a shot.
        MotionSettings.ReducedMotion = true;

        // Palette and text scale are saved here and put back after the loops.
        bool wasDark = RouteStyle.IsDark;
        float scaleWas = UiType.TextScale;
        // Fixed coin and ticket counts keep wallet figures identical across shots; the finally
        // block disposes it even when a capture throws.
        var server = new FakeEconomy { Coins = 1240, Tickets = 3 };
        try
        {
        OnlineEconomy.RefreshWallet(null);
        // The inbox is cleared, then given two messages stamped in Unix milliseconds 3 hours and
        // 20 minutes before now.
        InboxClient.ResetForTest();
        InboxClient.SetForTest(new[]
        {
            new InboxMessage("a", "Welcome to arrowVON!", "Tap arrows that have a clear path off the board. Clear every arrow to win. Have fun!",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 10800000, 0, "", "", "", "", 0, 0, 0, false, "", "", false),
            new InboxMessage("b", "Tip: hearts and shields", "In Hardcore, each mistake costs a heart. A shield blocks one mistake.",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1200000, 0, "", "", "", "", 0, 0, 0, false, "", "", false),
        });

        // Each palette at 100% and 140% text, then the text-size card at three notches.
        foreach (var dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            foreach (var i in new[] { 1f, 1.4f })
            {
                UiType.SetTextScale(i);
                // Tag is palette plus percent; at 1.4 RoundToInt turns 1.4f*100 into 140, giving
                // "dark_140" rather than a truncated 139.
                await Screens(dark ? $"dark_{Mathf.RoundToInt(i * 100)}" : $"light_{Mathf.RoundToInt(i * 100)}");
            }

            // the settings card needs the content sheet scrolled into view
            foreach (var n in new[] { 1, 3, 5 })
            {
                UserSettings.Instance.SetTextSizeNotch(n);
                // The file name uses the percent from ScaleForNotch, not the notch number itself.
                await SettingsCard($"settings_card_{(dark ? "dark" : "light")}_{Mathf.RoundToInt(UiType.ScaleForNotch(n) * 100)}");
            }
        }

        UiType.SetTextScale(scaleWas);
        InboxClient.ResetForTest();
        RouteStyle.ApplyPalette(wasDark);
        GD.Print("TEXT SIZE SHOTS SAVED to " + _outDir);
        GetTree().Quit(0);
        }
        finally { server?.Dispose(); }
    }

    /// <summary>
    /// An empty filter matches everything; otherwise the argument must contain the filter, so
    /// "only=inbox" passes Wanted("inbox").
    /// </summary>
    private bool Wanted(string name) => _only.Length == 0 || name.Contains(_only);

    private async Task Fresh()
    {
        // IsInstanceValid skips a viewport that is already freed; the two frames let the queued
        // free finish before the next viewport is added.
        if (_sub != null && GodotObject.IsInstanceValid(_sub)) _sub.QueueFree();
        await Frames(2);
        // Always mode keeps the undisplayed viewport rendering each frame, so its texture holds
        // current content when Shot reads it.
        _sub = new SubViewport { Size = Base, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(_sub);
        // Added first so it sits behind everything and the PNG carries the palette background.
        _sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });
    }

    private async Task SettingsCard(string name)
    {
        // Shares the "settings" filter with the settings screens in Screens.
        if (!Wanted("settings")) return;
        await Fresh();
        var p = new SettingsPanel { RestoreWordmarkOnClose = false };
        _sub.AddChild(p);
        await Wait(0.4);
        // Single throws unless there is exactly one match, which ends the whole run.
        var scroll = p.GetChildren().OfType<ScrollContainer>().Single();
        var content = scroll.GetChildren().OfType<SettingsContent>().Single();
        // Scrolls so the TextSize control sits 300 pixels below the top edge; FindChild searches
        // recursively without needing an owner, and a missing node throws.
        scroll.ScrollVertical = (int)((Control)content.FindChild("TextSize", true, false)).Position.Y - 300;
        await Wait(0.2);
        await Shot(name);
        // Clears the panel so the next notch starts from an empty viewport.
        await Fresh();
    }

    private async Task Screens(string tag)
    {
        // The home screen is built only if a group that runs on top of it is wanted.
        if (Wanted("home") || Wanted("edit") || Wanted("inbox") || Wanted("drawer"))
        {
        await Fresh();
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        _sub.AddChild(home);
        await Wait(1.0);
        await Shot("home_" + tag);

        if (Wanted("edit"))
        {
            // profile popup + edit profile screen
            home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.5);
            await Shot("profile_popup_" + tag);
            ProfilePopup.Open.GetNode<Button>("EditNameBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.5);
            await Shot("edit_profile_" + tag);
            // Frames tab
            ProfilePopup.Open.GetChildren().OfType<Godot.Control>().OfType<EditProfileScreen>().Single()
                .GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.4);
            await Shot("edit_profile_frames_" + tag);
            ProfilePopup.Open.Close();
            await Wait(0.4);
        }

        if (Wanted("inbox"))
        {
            InboxDrawer.Open(home);
            await Wait(0.6);
            await Shot("inbox_" + tag);
            // If no button named Msg0 comes back, the press is skipped and the next shot shows the
            // list again.
            InboxDrawer.Current.ButtonNamed("Msg0")?.EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.4);
            await Shot("inbox_message_" + tag);
            await CloseDrawers(home);
        }

        if (Wanted("drawer")) await Drawers(home, tag);
        }

        if (Wanted("settings"))
        {
            await Fresh();
            var panel = new SettingsPanel { RestoreWordmarkOnClose = false };
            _sub.AddChild(panel);
            await Wait(0.4);
            await Shot("settings_top_" + tag);
            var scroll = panel.GetChildren().OfType<ScrollContainer>().Single();
            var content = scroll.GetChildren().OfType<SettingsContent>().Single();
            // Puts the ArrowSpeed control 40 pixels below the top.
            scroll.ScrollVertical = (int)((Control)content.FindChild("ArrowSpeed", true, false)).Position.Y - 40;
            await Wait(0.2);
            await Shot("settings_sliders_" + tag);
            // ScrollContainer clamps the value to its range, so this lands on the bottom.
            scroll.ScrollVertical = int.MaxValue;
            await Wait(0.2);
            await Shot("settings_bottom_" + tag);
        }

        if (Wanted("level"))
        {
            await Fresh();
            // The casual run is started before the level scene is created and enters the tree.
            GameManager.Instance.StartCasual(3);
            var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            _sub.AddChild(level);
            await Wait(0.8);
            await Shot("level_" + tag);

            // complete panel
            await Fresh();
            // A state for authored level 21 is driven with one Tap and a 10.5 second Tick before
            // the panel is configured from it.
            var st = new GameState(AuthoredLevels.GetLevel(21), new RunSetup(RunMode.Softcore, 5, 5));
            st.Tap(-1);
            st.Tick(10.5);
            var complete = new CompletePanel();
            _sub.AddChild(complete);
            complete.Configure(st, false, 12, CompletePanel.SyncState.Local);
            await Wait(3.0);
            await Shot("complete_" + tag);
        }

        if (Wanted("shop"))
        {
            await Fresh();
            var shop = new ShopPanel();
            _sub.AddChild(shop);
            await Wait(0.6);
            await Shot("shop_grid_" + tag);
            // page the grid to its very end so every tile lands on screen once
            for (var page = 1; page <= 10; page++)
            {
                var before = shop.List.ScrollVertical;
                shop.List.ScrollVertical += 900;
                await Wait(0.15);
                if (shop.List.ScrollVertical == before) break;
                await Shot($"shop_page{page}_{tag}");
            }
        }

        if (Wanted("league"))
        {
            await Fresh();
            var league = new LeagueScreen();
            _sub.AddChild(league);
            await Wait(0.3);
            // League data is injected only after the screen has been in the tree for 0.3 seconds.
            league.InjectForTest(LiveLeague.Parse(LeagueJson()), null);
            await Wait(0.4);
            await Shot("league_" + tag);
        }

        if (Wanted("arena"))
        {
            await Fresh();
            var arena = new ArenaLobbyScreen();
            _sub.AddChild(arena);
            await Wait(0.6);
            await Shot("arena_lobby_" + tag);
        }

        // Leaves an empty viewport so the next tag starts clean.
        await Fresh();
    }

    private async Task Drawers(Control home, string tag)
    {
        // drawers built from factories; one that throws while being built is skipped
        foreach (var (name, make) in new (string, Func<BottomDrawer>)[]
        {
            ("daily", InfoModal.Daily),
            ("hearts", () => InfoModal.HeartsInRun(3)),
            ("founder", InfoModal.FounderBadge),
            ("eagle", InfoModal.EagleEye),
            ("league_info", () => new LeagueInfoSheet()),
            ("league_intro", () => new LeagueIntroSheet()),
            ("welcome", () => new WelcomeSheet()),
            ("streak", () => new StreakSheet()),
            ("tip", () => new TipCard()),
            ("topup", () => new TopUpDrawer()),
            ("ticket", () => new TicketSheet()),
            ("halving", () => new HalvingSheet()),
            ("look", () => new LookDrawer()),
            ("music_pack", () => new MusicPackSheet()),
            ("resume", () => new ResumeRunSheet()),
            ("feedback", () => new FeedbackScreen()),
            ("crash", () => new CrashReportSheet()),
            ("friend", () => new FriendSheet()),
            ("player_card", () => new PlayerCardSheet())
            , ("report", () => new PlayerCardReportDrawer())
            , ("voice_report", () => new VoiceReportDrawer())
            , ("season_reward", () => new SeasonRewardSheet())
        })
        {
            // Drawers is reached only when "drawer" contains the filter; with only=er, names
            // containing "er" such as "founder" and "player_card" are shot, while only=drawer
            // shoots all.
            if (_only.Length > 0 && !name.Contains(_only) && _only != "drawer") continue;
            // A factory that throws is logged and skipped, and the loop moves on to the next
            // drawer.
            try { home.AddChild(make()); }
            catch (Exception e) { GD.Print($"SKIP drawer {name}: {e.Message}"); continue; }
            await Wait(0.5);
            await Shot("drawer_" + name + "_" + tag);
            await CloseDrawers(home);
        }

        // drawers that open through their own static Open method
        foreach (var (name, role) in new (string, Action)[]
        {
            ("friends", () => FriendsDrawer.Open(home)),
            ("invite", () => InviteFriendSheet.Open(home)),
            ("link", () => LinkDeviceSheet.Open(home, LinkMode.ShowCode)),
            ("duel_friend", () => DuelFriendSheet.Open(home)),
        })
        {
            if (_only.Length > 0 && !name.Contains(_only) && _only != "drawer") continue;
            // These calls attach the sheet themselves and are not wrapped, so a throw ends the
            // run.
            role();
            await Wait(0.6);
            await Shot("drawer_" + name + "_" + tag);
            await CloseDrawers(home);
        }
    }

    private async Task CloseDrawers(Node host)
    {
        // FindChildren returns only owned nodes by default, so the second pass over direct
        // children also frees drawers added in code without an owner; ToArray snapshots each list
        // before freeing.
        foreach (var d in host.FindChildren("*", "BottomDrawer")
                 .OfType<BottomDrawer>().ToArray()) d.QueueFree();
        foreach (var c in host.GetChildren().OfType<BottomDrawer>().ToArray()) c.QueueFree();
        await Wait(0.2);
    }

    private async Task Frames(int n)
    {
        // Waits for n process frames.
        for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private async Task Shot(string name)
    {
        // Two frames let the viewport draw its latest state before the texture is read.
        await Frames(2);
        var path = _outDir + "/" + name + ".png";
        // A shot with the same name overwrites the earlier file.
        _sub.GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }

    private static string LeagueJson()
    {
        // Builds 12 records with rank i+1 and score 420-31i, from 420 down to 79; the second
        // record is marked is_self and matches the own block (rank 2, 420-31 = 389).
        var names = new[] { "CalmHeron2201", "Not Today Pal", "BOLD-PEBBLE", "Keeper of the Pond",
            "Zed", "Mango", "Quill", "Nia", "Otto", "Pip", "Rex", "Ivy" };
        var recs = string.Join(",", names.Select((n, i) => "{\"rank\":\"" + (i + 1) +
            "\",\"username\":\"" + n + "\",\"score\":\"" + (420 - i * 31) + "\",\"is_self\":" + (i == 1 ? "true" : "false") + "}"));
        // cycle_end is Unix seconds 5 days 16 hours ahead; rank and score are strings while
        // is_self is a JSON boolean.
        return "{\"tier\":\"silver\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds() +
            ",\"records\":[" + recs + "],\"own\":{\"rank\":\"2\",\"username\":\"Not Today Pal\",\"score\":\"389\",\"is_self\":true}," +
            "\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[250,165,125,50,42,33,27,22,18,16]}}";
    }
}
