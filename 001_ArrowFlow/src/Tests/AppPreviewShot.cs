using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// tests/AppPreviewShot.cs — drives the app-preview clip: four captioned scenes
/// (a level solved, a duel in progress, the shop, home) rendered in a 720x1280
/// SubViewport under an 886x1575 SubViewportContainer inside an 886x1920 root,
/// with a caption strip on top. Between scenes the whole stage fades to the
/// background color and back over FadeSec. The harness mutates the save, so it
/// refuses to run without a throwaway profile:
///   godot --path . --resolution 886x1920 -- --profile=app-preview-shot
/// then encode with tests/app-preview-encode.sh.
/// </summary>
public partial class AppPreviewShot : Node
{
    /// <summary>
    /// The caption strip occupies the top 172 px, and the content area runs from y = 172 to 172 +
    /// 1575 = 1747, leaving 173 px of background below it.
    /// </summary>
    private const int W = 886, H = 1920, ContentH = 1575, Top = 172;
    private const float FadeSec = 0.25f;
    private SubViewport _sub;
    private ColorRect _fade;
    private Label _caption;

    // Duel fixture: best of 3, round 1 won by the player, rounds 2 and 3 open.
    private const string ArenaJson = "{\"duel_id\":\"d-preview\",\"status\":\"active\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"creator_wins\":1,\"opponent_wins\":0,\"you_name\":\"MapleFox\",\"you_country\":\"US\",\"opponent_name\":\"SunnyOtter\",\"opponent_here\":true,\"rounds\":[{\"level_id\":1,\"you_submitted\":true,\"opponent_submitted\":true,\"your_elapsed_ms\":6300,\"opponent_elapsed_ms\":8800,\"winner\":\"you\"},{\"level_id\":2,\"you_submitted\":false,\"opponent_submitted\":false},{\"level_id\":3,\"you_submitted\":false,\"opponent_submitted\":false}]}";

    public override void _Ready()
    {
        // Process last, so the per-frame suppression below runs after everything else.
        ProcessPriority = int.MaxValue;
        // Run is not awaited, and the clip proceeds through its own awaits after _Ready returns.
        _ = RunOrQuit();
    }

    private async Task RunOrQuit()
    {
        try { await Run(); }
        catch (Exception e)
        {
            GD.PushError($"AppPreviewShot failed: {e}");
            GetTree().Quit(1);
        }
    }

    public override void _Process(double delta)
    {
        // Keep toasts and the fixed wordmark out of every captured frame.
        InfoToast.ResetForTest();
        if (SceneTransition.Instance.FixedWordmarkVisible)
            SceneTransition.Instance.HideFixedWordmark();
    }

    private async Task Run()
    {
        // Demand the throwaway profile BEFORE anything reaches the save.
        if (UserPath.Profile == null)
        {
            GD.PushError("AppPreviewShot mutates the save: run it with -- --profile=app-preview-shot");
            // The non-zero exit code lets the calling script stop instead of encoding an unusable
            // run.
            GetTree().Quit(1);
            return;
        }
        Window root = GetTree().Root;
        // The root size is read only after two frames, so the --resolution setting has been
        // applied.
        await Frames(2);
        // EXACTLY the clip canvas. Re-run under --resolution 886x1920.
        if (root.GetVisibleRect().Size != new Vector2(W, H))
        {
            GD.PushError($"AppPreviewShot needs an {W}x{H} root viewport (got {root.GetVisibleRect().Size}): "
                + "run it through tests/app-preview-encode.sh");
            GetTree().Quit(1);
            return;
        }

        RouteStyle.ApplyPalette(true);
        MotionSettings.ReducedMotion = false;                 // deliberate: shots READ motion
        MusicPlayer.Instance.SetMusicEnabled(false);          // silent clips
        // A fake economy backend holding the preview wallet for the whole run.
        FakeEconomy server = new FakeEconomy { Coins = 1240L, Tickets = 3 };
        // The fake backend is disposed even if a scene throws.
        try
        {
        Seed();
        OnlineEconomy.RefreshWallet();
        Build();

        // This must run after Seed, because the level choice reads AuthoredLevels, not the save.
        int level = DemoLevel();
        GD.Print($"APP PREVIEW: level {level}");
        await SceneLevel(level);
        await SceneArena();
        await SceneShop();
        await SceneHome();
        GD.Print("APP PREVIEW DONE");
        GetTree().Quit(0);
        }
        finally { server?.Dispose(); }
    }

    private void Build()
    {
        AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(W, H) });
        // The scenes lay out at 720x1280 and the container scales them up to the
        // 886-wide content area below the caption strip.
        var container = new SubViewportContainer
        {
            Position = new Vector2(0, Top), Size = new Vector2(W, ContentH),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The 720x1280 layout scaled to the 886 content width gives 886 / 720 = 1.2305555, the
        // same factor given to Icons below, and 1280 × 1.2305555 ≈ 1575, which is why ContentH is
        // 1575.
        _sub = new SubViewport
        {
            Size = new Vector2I(W, ContentH),
            Size2DOverride = new Vector2I(720, 1280), Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        container.AddChild(_sub);
        AddChild(container);
        // Icons render at the container's upscale.
        Icons.ScaleOverrideForTest = 1.2305555f;

        _caption = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Size = new Vector2(W, Top), Modulate = new Color(1, 1, 1, 0),
        };
        // The caption wears the same bold face as the wordmark.
        _caption.AddThemeFontOverride("font", UiType.ExtraBold);
        _caption.AddThemeColorOverride("font_color", RouteStyleLight.PanelCream);
        AddChild(_caption);

        _fade = new ColorRect { Color = RouteStyle.Background, Size = new Vector2(W, H),
            Modulate = new Color(1, 1, 1, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        // The fade is added last so it draws above the content and the caption, which lets one
        // rect hide the whole stage.
        AddChild(_fade);
    }

    /// <summary>Shows the caption: fades in over 0.3 s, holds, and fades out over
    /// 0.3 s so the whole appearance lasts <paramref name="seconds"/>.</summary>
    private void Caption(string text, double seconds)
    {
        // The fitted width of 779.68 px is 88% of the 886 px strip, which leaves a margin on each
        // side.
        _caption.Text = text;
        // Fit the text to the caption strip, between 58 and 24 px.
        _caption.AddThemeFontSizeOverride("font_size", UiType.FitSize(UiType.ExtraBold, text, 58, 24, 779.68f));
        Tween t = _caption.CreateTween();
        t.TweenProperty(_caption, "modulate:a", 1f, 0.3f);
        // The two 0.3 s fades use 0.6 s, so seconds must be at least 0.6. For example, 4.2 gives a
        // 3.6 s hold.
        t.TweenInterval(seconds - 0.6);
        t.TweenProperty(_caption, "modulate:a", 0f, 0.3f);
    }

    /// <summary>Between scenes: the stage fades to the background color, the
    /// previous scene is freed, the next one is built behind the fade, and the
    /// stage fades back in.</summary>
    private async Task Cut(Action stage)
    {
        await FadeTo(1f);
        // Only the SubViewport's children are freed, so the background, caption and fade carry
        // over from scene to scene.
        foreach (Node child in _sub.GetChildren()) child.QueueFree();
        // This waits one frame so the queued frees happen before the next scene is added.
        await Frames(1);
        stage();
        // The new scene gets time to lay out while it is still covered, so its first visible frame
        // is already settled.
        await Wait(0.30);
        await FadeTo(0f);
    }

    private async Task FadeTo(float alpha)
    {
        Tween t = _fade.CreateTween();
        t.TweenProperty(_fade, "modulate:a", alpha, FadeSec);
        await ToSignal(t, Tween.SignalName.Finished);
    }

    /// <summary>The first authored level from 30 on with 14..18 arrows, so the
    /// board reads in one short scene; falls back to level 40.</summary>
    private static int DemoLevel() => Enumerable.Range(30, 60)
        .FirstOrDefault(id =>
        {
            // Range(30, 60) covers ids 30 through 89. If none of them has 14 to 18 arrows, level
            // 40 is used.
            int n = AuthoredLevels.GetLevel(id).Arrows.Count;
            return n >= 14 && n <= 18;
        }, 40);

    /// <summary>Scene 1 — play: the level is solved by the built-in solver and
    /// the finished board holds.</summary>
    private async Task SceneLevel(int level)
    {
        GameManager.Instance.StartCasual(level);
        LevelScene scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        _sub.AddChild(scene);
        Caption("Tap arrows. Clear the board.", 4.2);
        await Wait(1.6);

        scene.DevSolveRealistic();
        GameState state = GameManager.Instance.CurrentState;
        while (!state.IsComplete) await Frames(1);
        // This runs only once the solver has completed the board, and the short pause comes before
        // the 2.6 s hold.
        await Wait(0.6);
        await Wait(2.6);                                      // HOLD
        // The cards are settled again in case finishing the level raised new ones before the cut.
        SettleFirstRunCards();
    }

    /// <summary>Scene 2 — the arena: a duel in progress built from the parsed
    /// fixture, shown in the round result panel.</summary>
    private async Task SceneArena()
    {
        ArenaMatch match = null;
        ArenaRoundResultPanel panel = null;
        await Cut(() =>
        {
            _sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(720, 1280) });
            match = ArenaMatch.Begin("d-preview", "", 3, true, "SunnyOtter");
            // The fixture is parsed separately for the match and for the panel, so each receives
            // its own parsed object.
            match.ApplyServerState(ArenaDuels.ParseDuel(ArenaJson));
            // Round index 0 is marked in progress.
            match.SetRoundInProgress(0);
            panel = new ArrowFlow.UI.ArenaRoundResultPanel();
            _sub.AddChild(panel);
            panel.ConfigureProgress(match, 6.3, false);
            panel.OnPolledForTest(ArenaDuels.ParseDuel(ArenaJson));
        });
        Caption("Duel a friend, best of three", 2.4);
        // ArenaMatch.Cancel runs right after this hold.
        await Wait(2.4);
        // Never strand a live round past the clip (ArenaMatch is process-global).
        ArenaMatch.Cancel();
    }

    /// <summary>Scene 3 — the shop: jump to the arrow grid, hover and press the
    /// first item, and confirm the sheet if one opened.</summary>
    private async Task SceneShop()
    {
        ShopPanel shop = null;
        await Cut(() =>
        {
            shop = new ArrowFlow.UI.ShopPanel();
            _sub.AddChild(shop);
        });
        Caption("Make every arrow yours", 4.0);
        await Wait(0.8);
        shop.JumpTo(ShopPanel.Section.ArrowGrid);
        await Wait(1.4);
        ShopGridView grid = shop.GridView;
        grid.HoverForTest(0);
        await Wait(0.5);
        grid.PressSpotForTest(0);
        await Wait(1.2);
        // The sheet is looked up before the hover is cleared. ConfirmForTest runs only if a press
        // actually opened one; otherwise the scene just holds.
        var sheet = shop.GetChildren(false).OfType<ShopGridConfirmSheet>().FirstOrDefault();
        grid.HoverForTest(-1);
        sheet?.ConfirmForTest();
        await Wait(3.0);
    }

    /// <summary>Scene 4 — home, with the wordmark drawn over it.</summary>
    private async Task SceneHome()
    {
        await Cut(() =>
        {
            HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            _sub.AddChild(home);
            // The stand is added after the home screen so the wordmark draws over it.
            _sub.AddChild(new WordmarkStand());
        });
        Caption("Pick up. Play. Repeat.", 3.0);
        await Wait(3.2);
    }

    /// <summary>The profile at clip time: settings, levels 1..39 completed, the
    /// wallet, streak, Silver league tier, pending crash report discarded, first-run
    /// cards settled, and teal skin plus slate surface owned and equipped.</summary>
    private static void Seed()
    {
        UserSettings.Instance.SetRunMode(0);
        UserSettings.Instance.SetAvatar(4);
        Progress.Instance.ResetProgress();
        // Levels whose id is a multiple of 5 (5, 10, … 35) report 2 and all others report 3, so
        // the progress shows a mix of results.
        for (int id = 1; id <= 39; id++) Progress.Instance.ReportCompletion(id, id % 5 == 0 ? 2 : 3);
        Progress.Instance.ApplyWallet(1240, 5, 2, 0L, DateTime.UtcNow, false);
        Progress.Instance.ApplyServerStreak(12, 12, true);
        LeagueProgress.Instance.ApplyServerTier(LeagueTier.Silver);
        // Keep the shop chip calm: no pending crash report, offer already made.
        CrashReport.DiscardPending();
        CrashReport.MarkOffered();
        SettleFirstRunCards();
        // Both items owned since a day ago.
        long mine = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 86_400_000 ms is 24 hours, so both items read as owned since yesterday.
        Cosmetics.Instance.ApplyServerOwned(new Cosmetics.ServerOwnedItem[] { new("skin", "teal", mine - 86_400_000, 0), new("surface", "slate", mine - 86_400_000, 0) });
        Cosmetics.Instance.Equip("teal");
        Cosmetics.Instance.EquipSurface("slate");
    }

    /// <summary>Marks the first-run cards as seen, so every scene reads as a
    /// returning player.</summary>
    private static void SettleFirstRunCards() { AppStoreShot.SettleFirstRunCards(); }

    /// <summary>
    /// processAlways keeps the timers firing even if the tree is paused, so a pause cannot stall
    /// the clip.
    /// </summary>
    private async Task Wait(double seconds) => await ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);
    private async Task Frames(int n)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>A full-rect overlay that draws the wordmark across its width.</summary>
    private partial class WordmarkStand : Control
    {
        public override void _Ready()
        {
            // Full rect makes Size match the 720-wide scene, which sets the width the wordmark is
            // drawn to.
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        public override void _Draw() => Wordmark.Draw(this, Size.X, RouteStyle.TitleWarm);
    }
}
