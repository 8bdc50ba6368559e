using System.Globalization;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The start: the autoloads of project.godot, then the main scene; the splash hands over to Home, whose
/// cards, level track, Settings and keyboard navigation open what their code opens.</summary>
public class StartTests
{
    const string HomeScene = "res://src/Gameplay/HomeScreen.tscn";

    static string Click(Vector2 at) => string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}");

    /// <summary>Home once its entrance has played, with the cards a first start brings over it (the welcome, the
    /// daily quiver) closed by Escape, as a person would.</summary>
    internal static HomeScreen SettledHome(GameRun game)
    {
        HomeScreen? home = null;
        Assert.True(game.FramesUntil(() => (home = game.Find<HomeScreen>()) is { IntroSettled: true }));
        for (int i = 0; i < 6; i++)
        {
            game.Frames(30);
            if (home!.OverlayUp) game.Do("key Escape");
        }
        Assert.True(game.FramesUntil(() => !home!.OverlayUp));
        return home!;
    }

    /// <summary>Clears every level up to <paramref name="level"/>, as the level screen reports its clears.</summary>
    static void ClearUpTo(int level)
    {
        for (int id = Progress.Instance.HighestClearedLevel + 1; id <= level; id++)
            Progress.Instance.ReportCompletion(id, 3);
    }

    [Fact]
    public void StartOpensTheSplashWithEveryAutoload()
    {
        using var game = new GameRun(GodotHost.Host.MainScene);
        game.Frames(5);
        foreach (var (name, _) in GodotHost.Host.Autoloads())
            Assert.NotNull(game.Tree.Root.GetNodeOrNull(name));
        Assert.Same(game.Tree.Root.GetNode("Progress"), Progress.Instance);
        Assert.IsType<SplashScreen>(game.Tree.CurrentScene);
    }

    [Fact]
    public void StartReachesHome()
    {
        using var game = new GameRun(GodotHost.Host.MainScene);
        game.Frames(234);   // 3.9 s: the splash is fading out
        Assert.IsType<SplashScreen>(game.Tree.CurrentScene);
        Assert.True(game.FramesUntil(() => game.Tree.CurrentScene is HomeScreen, 12));
        var home = (HomeScreen)game.Tree.CurrentScene;
        Assert.NotNull(home.GetNodeOrNull<Button>("CtaButton"));
        Assert.Null(game.Find<SplashScreen>());
        Assert.True(SceneTransition.Instance!.FixedWordmarkVisible);
    }

    [Fact]
    public void HomeCardsAndTrackOpenWhatTheirCodeOpensAndLockedOnesSayWhy()
    {
        using var game = new GameRun(HomeScene);
        var home = SettledHome(game);

        // A new player: a tap on a locked card names the level that unlocks it, and opens nothing.
        foreach (var (card, why) in new[]
                 {
                     (home.ArenaCard, "Arena — Unlock Lv.5, locked"),
                     (home.LeagueCard, "Bronze League — Unlock Lv.10, locked"),
                     (home.DailyCard, "Daily Challenge — Unlock Lv.25, locked"),
                 })
        {
            card.Activate();
            Assert.Equal(why, InfoToast.CurrentText);
            Assert.False(home.OverlayUp);
        }

        // The open ones: the Season Pass screen, the Daily Quiver card; Escape takes each away.
        home.SeasonCard.Activate();
        Assert.NotNull(game.Find<SeasonPassScreen>());
        game.Frames(30);
        game.Do("key Escape");
        Assert.True(game.FramesUntil(() => game.Find<SeasonPassScreen>() == null));
        home.QuiverCard.Activate();
        Assert.NotNull(game.Find<DailyQuiverModal>());
        game.Frames(30);
        game.Do("key Escape");
        Assert.True(game.FramesUntil(() => game.Find<DailyQuiverModal>() == null));

        // The level track: a locked level asks for the current one; the current one starts it.
        var track = game.Tree.Root.FindChildren("*", nameof(LevelTrackNode), true, false).Cast<LevelTrackNode>().ToList();
        game.Do(Click(track.First(n => n.State == LevelTrackNodeState.Locked).GetGlobalRect().GetCenter()));
        Assert.Contains("\"Clear Level 1 first\"", game.Dump());
        game.Do(Click(track.Single(n => n.State == LevelTrackNodeState.Current).GetGlobalRect().GetCenter()));
        Assert.True(game.WaitUntil(() => game.Tree.CurrentScene is LevelScene));
        Assert.Equal(1, GameManager.Instance.CurrentLevel.Id);
    }

    [Fact]
    public void ASettingsChangeSurvivesARestart()
    {
        using var game = new GameRun(HomeScene);
        SettledHome(game);
        game.Do("press SettingsBtn");
        game.Frames(2);
        game.Do("press CrashReportsRowBtn");
        var speed = game.Find<SettingsContent>()!.GetNode<ArrowSpeedControl>("ArrowSpeed");
        game.Do(Click(speed.GetGlobalRect().Position + new Vector2(2, speed.Size.Y / 2)));   // the slow end
        Assert.True(UserSettings.Instance.AutoSendCrashReports);
        Assert.Equal(1, UserSettings.Instance.ArrowSpeedNotch);

        game.Restart(HomeScene);
        Assert.True(UserSettings.Instance.AutoSendCrashReports);
        Assert.Equal(1, UserSettings.Instance.ArrowSpeedNotch);
    }

    [Fact]
    public void AThrowInAGameCallbackLeavesANoteThatTheNextStartSends()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        game.Do("press SettingsBtn");
        game.Do("press CrashReportsRowBtn");
        Assert.True(UserSettings.Instance.AutoSendCrashReports);

        // Each start is a process of its own, with no note saved or offered yet.
        CrashReport.ResetForTest(UserPath.For(CrashReport.NoteFile));
        Callable.From(() => throw new InvalidOperationException("a callback failed")).CallDeferred();
        game.Frames(1);
        string note = Path.Combine(game.UserDir, CrashReport.NoteFile);
        Assert.Contains("Error: System.InvalidOperationException: a callback failed", File.ReadAllText(note));

        CrashReport.ResetForTest(UserPath.For(CrashReport.NoteFile));
        game.Restart(HomeScene);
        // The report goes once nothing is over Home: the cards a start brings are closed as a person would.
        var home = game.Find<HomeScreen>()!;
        Assert.True(game.WaitUntil(() =>
        {
            if (home.OverlayUp) game.Do("key Escape");
            return InfoToast.CurrentText == CrashAutoSend.ToastText;
        }));
        Assert.False(File.Exists(note));
    }

    [Fact]
    public void KeyboardNavigationReachesAndPressesPlay()
    {
        using var game = new GameRun(HomeScene);
        var home = SettledHome(game);

        // A click on a card gives it the keyboard focus (and taps it: Escape closes what opened).
        var row = game.Find<CardScrollRow>()!.GetGlobalRect();
        var card = home.FindChildren("*", nameof(HomeModeCard), true, false).Cast<HomeModeCard>()
            .First(c => row.HasPoint(c.GetGlobalRect().GetCenter()));
        game.Do(Click(card.GetGlobalRect().GetCenter()));
        Assert.Same(card, game.Tree.Root.GuiGetFocusOwner());
        game.Frames(30);
        if (home.OverlayUp) game.Do("key Escape");
        Assert.True(game.FramesUntil(() => !home.OverlayUp));

        game.Do("key Right");
        Assert.IsType<HomeModeCard>(game.Tree.Root.GuiGetFocusOwner());
        game.Do("key Down");
        Assert.Same(home.GetNode("CtaButton"), game.Tree.Root.GuiGetFocusOwner());
        game.Do("key Enter");
        Assert.True(game.WaitUntil(() => game.Tree.CurrentScene is LevelScene));
    }

    [Fact]
    public void TheSplashSkipsOnAKeyButNotOnASingleClick()
    {
        using var game = new GameRun(GodotHost.Host.MainScene);
        game.Frames(30);
        game.Do("click 360 640");
        game.Frames(60);
        Assert.IsType<SplashScreen>(game.Tree.CurrentScene);
        game.Do("key Space");   // at 1.5 s: a 0.3 s fade, not the 4 s timeline
        Assert.True(game.FramesUntil(() => game.Tree.CurrentScene is HomeScreen, 25));
    }

    [Fact]
    public void NumpadZeroHeldFromTheStartOpensTheDevPinSheetAndAServerWithoutDevModeRefusesThePin()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(GodotHost.Host.MainScene);
        try
        {
            game.Do("keydown Kp0");
            game.Frames(170);   // under 3 s: nothing yet
            Assert.Null(game.Find<DevPinSheet>());
            Assert.True(game.FramesUntil(() => game.Find<DevPinSheet>() != null, 20));
        }
        finally
        {
            game.Do("keyup Kp0");
        }
        var sheet = game.Find<DevPinSheet>()!;
        Assert.True(game.WaitUntil(() => NetworkService.Instance.State == OnlineState.Online && sheet.Input.HasFocus()));
        game.Do("type 2468");
        game.Do("press UnlockBtn");
        Assert.True(game.WaitUntil(() => sheet.StatusText == "Dev mode is off on the server"));
        Assert.False(DevCommander.Enabled);
    }

    [Fact]
    public void CardsUnlockAtTheirLevelsAndThenOpenTheirScreens()
    {
        using var game = new GameRun(HomeScene);
        foreach (var (cleared, card) in new (int, Func<HomeScreen, HomeModeCard>)[]
                 {
                     (HomeScreen.ArenaUnlockLevel - 1, h => h.ArenaCard),
                     (9, h => h.LeagueCard),
                     (24, h => h.DailyCard),
                 })
        {
            ClearUpTo(cleared - 1);
            game.Restart(HomeScene);
            Assert.Equal(HomeModeCardState.Locked, card(game.Find<HomeScreen>()!).State);
            ClearUpTo(cleared);
            game.Restart(HomeScene);
            Assert.Equal(HomeModeCardState.Available, card(game.Find<HomeScreen>()!).State);
        }

        var home = game.Find<HomeScreen>()!;
        home.ArenaCard.Activate();
        Assert.NotNull(game.Find<ArenaLobbyScreen>());
        home.LeagueCard.Activate();
        Assert.NotNull(game.Find<LeagueScreen>());
        home.DailyCard.Activate();
        Assert.True(game.WaitUntil(() => game.Tree.CurrentScene is LevelScene, 30));
        Assert.True(GameManager.Instance.IsDailyChallenge);
    }

    [Fact]
    public void AnUnlockToastRoutesToItsCardOnHome()
    {
        using var game = new GameRun(HomeScene);
        ClearUpTo(HomeScreen.ArenaUnlockLevel - 1);
        game.Restart(HomeScene);

        // On Home the card opens in place: the League is still locked, so it says why.
        HomeScreen.RouteToUnlocked(HomeScreen.UnlockDestination.League);
        Assert.Equal("Bronze League — Unlock Lv.10, locked", InfoToast.CurrentText);

        // From a level, Home is loaded and opens the card once it is there.
        game.Do("press CtaButton");
        Assert.True(game.WaitUntil(() => game.Tree.CurrentScene is LevelScene));
        HomeScreen.RouteToUnlocked(HomeScreen.UnlockDestination.Arena);
        Assert.True(game.FramesUntil(() => game.Find<ArenaLobbyScreen>() != null));
        Assert.IsType<HomeScreen>(game.Tree.CurrentScene);
        Assert.Equal(HomeScreen.UnlockDestination.None, HomeScreen.PendingDestination);
    }

    [Fact]
    public void TheCardRowGlidesOntoACardAndThenScrollsOn()
    {
        using var game = new GameRun(HomeScene);
        var home = SettledHome(game);
        var row = game.Find<CardScrollRow>()!;
        var card = home.FindChildren("*", nameof(HomeModeCard), true, false).Cast<HomeModeCard>().ElementAt(2);

        // A few pixels short of centring the card: the glide's last steps are under a pixel each.
        float centred = card.GetGlobalRect().GetCenter().X - row.GetGlobalRect().Position.X + row.ScrollHorizontal - row.Size.X / 2;
        row.ScrollHorizontal = (int)centred - 5;
        row.ScrollCardIntoView(card);
        Assert.True(game.FramesUntil(() => row.ScrollHorizontal == (int)centred, 60));

        // The glide is over: after its cooldown the row drifts on by itself.
        game.Frames(180);
        Assert.NotEqual((int)centred, row.ScrollHorizontal);
    }

    [Fact]
    public void SettingsRefusesHardcoreOffline()
    {
        using var game = new GameRun(HomeScene);   // no server: offline
        SettledHome(game);
        game.Do("press SettingsBtn");
        game.Frames(2);
        var difficulty = game.Find<SettingsContent>()!.GetChildren().OfType<Button>().First();
        game.Do(Click(difficulty.GetGlobalRect().GetCenter()));
        Assert.Equal(RunMode.Softcore, UserSettings.Instance.SelectedRunMode);
    }

    [Fact]
    public void EscapeClosesOnlyTheTopSheet()
    {
        using var game = new GameRun(HomeScene);
        SettledHome(game);
        game.Do("press SettingsBtn");
        game.Frames(2);
        game.Do("press HotkeysRowBtn");
        Assert.NotNull(game.Find<HotkeysSheet>());

        game.Do("key Escape");
        Assert.True(game.FramesUntil(() => game.Find<HotkeysSheet>() == null));
        Assert.NotNull(game.Find<SettingsPanel>());
        Assert.False(SceneTransition.Instance!.FixedWordmarkVisible);

        game.Do("key Escape");
        Assert.True(game.FramesUntil(() => game.Find<SettingsPanel>() == null));
        Assert.True(game.FramesUntil(() => SceneTransition.Instance.FixedWordmarkVisible, 5));
    }

    [Fact]
    public void DeletingTheAccountTakesAFullHoldAndAConnection()
    {
        using var game = new GameRun(HomeScene);   // no server: offline
        SettledHome(game);
        game.Do("press SettingsBtn");
        game.Frames(2);
        game.Do("wheel 360 700 20");
        var content = game.Find<SettingsContent>()!;
        var at = content.GetNode<Button>("DeleteAccountRowBtn").GetGlobalRect().GetCenter();
        string down = string.Create(CultureInfo.InvariantCulture, $"down {at.X} {at.Y}");
        string up = string.Create(CultureInfo.InvariantCulture, $"up {at.X} {at.Y}");

        // Let go at 2 s: the hold is dropped.
        game.Do(down);
        game.Frames(120);
        Assert.Equal(SettingsContent.HoldTarget.Delete, content.Holding);
        game.Do(up);
        Assert.Equal(SettingsContent.HoldTarget.None, content.Holding);

        // Held the full 4 s while offline: it says why, and no confirmation card opens.
        game.Do(down);
        game.Frames(245);
        game.Do(up);
        Assert.Equal(SettingsContent.DeleteNeedsConnection, InfoToast.CurrentText);
        Assert.Null(game.Find<ConfirmModal>());
    }

    [Fact]
    public void SystemBackOnHomeAsksToQuitAndEnterStays()
    {
        using var game = new GameRun(HomeScene);
        SettledHome(game);

        // A keyboard Escape on bare Home has nothing to close; the system back asks to quit.
        game.Do("key Escape");
        Assert.Null(game.Find<ConfirmModal>());
        BackNav.Press();
        game.Frames(1);
        Assert.NotNull(game.Find<ConfirmModal>());

        game.Do("key Enter");   // inside the card's 0.25 s grace: ignored
        Assert.False(game.Find<ConfirmModal>()!.IsQueuedForDeletion());
        game.Frames(20);
        game.Do("key Enter");   // Enter takes the safe choice: Stay
        Assert.True(game.FramesUntil(() => game.Find<ConfirmModal>() == null));
        Assert.Null(game.Tree.ExitCode);

        BackNav.Press();
        game.Frames(1);
        game.Do("press ConfirmBtn");
        Assert.Equal(0, game.Tree.ExitCode);
    }
}
