using System.Globalization;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>Playing a level: from Home onto the board, taps through LevelScene and GameManager, the win card and
/// Next; a blocked tap; running out of droplets; a phone tap on the hearts; leaving by Escape; the level's offer rules.</summary>
public class LevelTests
{
    internal const string HomeScene = "res://src/Gameplay/HomeScreen.tscn";
    const string LevelScenePath = "res://src/Gameplay/LevelScene.tscn";

    /// <summary>Presses Play on Home, once signed in, and waits until the board takes taps.</summary>
    internal static LevelScene PlayFromHome(GameRun game)
    {
        Assert.True(game.WaitUntil(() => game.Find<HomeScreen>() != null && NetworkService.Instance.State == OnlineState.Online));
        game.Do("press CtaButton");
        return WaitForBoard(game);
    }

    static LevelScene WaitForBoard(GameRun game)
    {
        LevelScene? scene = null;
        Assert.True(game.WaitUntil(() => (scene = game.Find<LevelScene>()) is { IsInputHeld: false }
            && GameManager.Instance.CurrentState != null));
        return scene!;
    }

    /// <summary>A click on the arrow's head cell, where a person would tap it.</summary>
    internal static void Tap(GameRun game, int arrowId)
    {
        var grid = game.Find<GridNode>()!;
        Vector2 at = grid.GridToWorldCenter(GameManager.Instance.CurrentState!.Grid.Arrows[arrowId].Cells[0]);
        game.Do(string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
    }

    /// <summary>Taps the board clear in the solver's order and waits for the win card.</summary>
    internal static CompletePanel PlayToClear(GameRun game, LevelScene scene)
    {
        List<int> order = BoardSolver.Solve(GameManager.Instance.CurrentState!.Grid.Clone())!;
        foreach (int id in order)
            if (GameManager.Instance.CurrentState!.Grid.Arrows.ContainsKey(id))
                Tap(game, id);
        Assert.True(game.FramesUntil(() => scene.CompletionOverlay != null));
        return scene.CompletionOverlay!;
    }

    static LevelScene OpenLevel(GameRun game, int levelId)
    {
        GameManager.Instance.StartCasual(levelId);
        game.Tree.ChangeSceneToFile(LevelScenePath);
        return WaitForBoard(game);
    }

    static IEnumerable<int> Blocked(Grid grid) => grid.Arrows.Keys.Where(id => !grid.MovableIds().Contains(id));

    [Fact]
    public void LevelIsPlayedFromHomeToTheWinCardAndNextOpensTheFollowingLevel()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        var scene = PlayFromHome(game);
        Assert.Equal(1, GameManager.Instance.CurrentLevel!.Id);
        Assert.Equal(GameManager.Instance.CurrentState!.Level.Arrows.Count, game.Dump().Split('\n').Count(l => l.Contains("ArrowVisual")));

        var panel = PlayToClear(game, scene);
        Assert.Equal(3, panel.Stars);
        Assert.True(Progress.Instance.IsCompleted(1));
        Assert.Equal(1, Progress.Instance.HighestClearedLevel);
        // The server grants what the clear reported: the wallet ends at the level's coins.
        Assert.True(game.WaitUntil(() => panel.Sync == CompletePanel.SyncState.Server));
        Assert.Equal(Rewards.CoinsForClear(3, 0, RunMode.Softcore), Progress.Instance.Coins);
        Assert.Equal("+" + Progress.Instance.Coins, panel.CoinsText);

        game.Do("press PrimaryBtn");
        Assert.Equal(2, GameManager.Instance.CurrentLevel!.Id);
        Assert.Null(scene.CompletionOverlay);
        Assert.Equal("Level 2 · 0 moves", scene.MetaText);
    }

    [Fact]
    public void BlockedTapCostsADropletAndTheArrowLeavesByItselfOnceFreed()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        var scene = PlayFromHome(game);
        var state = GameManager.Instance.CurrentState!;
        var grid = game.Find<GridNode>()!;
        int blocked = Blocked(state.Grid).First();

        Tap(game, blocked);
        Assert.Equal(2, state.Droplets);
        Assert.True(grid.IsVisuallyLocked(blocked));
        Assert.Equal("Level 1 · 1 move", scene.MetaText);
        // A second tap on it while it is still blocked costs nothing.
        Tap(game, blocked);
        Assert.Equal(2, state.Droplets);

        // Clearing what blocks it lets it fly off untapped; the run records its exit like a tap.
        while (state.Grid.Arrows.ContainsKey(blocked))
            Tap(game, state.Grid.MovableIds().First(id => id != blocked));
        Assert.Contains(blocked, GameManager.Instance.CurrentRun!.Taps);
    }

    [Fact]
    public void LosingTheLastDropletShowsTheOutOfDropletsCardAndRestartPlaysTheBoardAgain()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        Assert.True(game.FramesUntil(() => game.Find<HomeScreen>() != null));
        // The first board with three arrows blocked from the start.
        int levelId = Enumerable.Range(2, 30).First(id => Blocked(AuthoredLevels.GetLevel(id).CreateGrid()).Count() >= 3);
        var scene = OpenLevel(game, levelId);
        var state = GameManager.Instance.CurrentState!;
        var blocked = Blocked(state.Grid).Take(3).ToList();

        foreach (int id in blocked)
            Tap(game, id);
        Assert.True(state.IsFailed);
        var card = game.Find<OutOfHeartsModal>();
        Assert.NotNull(card);
        Assert.False(card!.HardcoreBankEmpty);
        Assert.False(Progress.Instance.IsCompleted(levelId));

        game.Do("press PrimaryBtn");
        Assert.True(game.FramesUntil(() => game.Find<OutOfHeartsModal>() == null));
        Assert.Equal(levelId, GameManager.Instance.CurrentLevel!.Id);
        Assert.Equal(3, GameManager.Instance.CurrentState!.Droplets);
        Assert.Equal($"Level {levelId} · 0 moves", scene.MetaText);
    }

    [Fact]
    public void EscapeLeavesTheBoardOnlyOnASecondPressInsideTheWindow()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        var scene = PlayFromHome(game);

        game.Do("key Escape");
        Assert.True(scene.EscapeExitArmedLeft > 0);
        Assert.True(game.FramesUntil(() => game.Dump().Contains(LevelScene.ExitToastFor("Linux")), 20));
        // The window runs out: the next press only warns again.
        game.Frames((int)(RouteStyle.EscapeExitWindowSec * 60) + 5);
        Assert.Equal(0, scene.EscapeExitArmedLeft);
        game.Do("key Escape");
        Assert.NotNull(game.Find<LevelScene>());

        game.Do("key Escape");
        Assert.True(game.FramesUntil(() => game.Find<HomeScreen>() != null && game.Find<LevelScene>() == null));
    }

    [Fact]
    public void APhoneTapOnTheHeartsOpensTheInGameShop()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        PlayFromHome(game);
        var hearts = game.Find<HeartsBar>()!;
        Vector2 at = hearts.GetGlobalRect().GetCenter();
        // One finger's tap: the touch, then the mouse press the engine emulates from it.
        foreach (bool pressed in new[] { true, false })
        {
            game.Tree.Root.PushInput(new InputEventScreenTouch { Position = at, Pressed = pressed });
            game.Tree.Root.PushInput(new InputEventMouseButton
                { Position = at, ButtonIndex = MouseButton.Left, Pressed = pressed, Device = InputEvent.DeviceIdEmulation });
        }
        Assert.True(game.FramesUntil(() => ShopPanel.IsOpen, 60));
    }

    [Theory]
    [InlineData(1, 0.1, false, false, true)]
    [InlineData(2, 0.24, false, false, true)]
    [InlineData(3, 0.1, false, false, false)]   // not a close loss
    [InlineData(0, 0.1, false, false, false)]
    [InlineData(1, 0.25, false, false, false)]  // the roll misses
    [InlineData(1, 0.1, true, false, false)]    // already shown today
    [InlineData(1, 0.1, false, true, false)]    // a shield is held
    public void FailShieldIsOfferedOnlyForACloseLossWithoutAShieldOnceADay(int routesLeft, double roll, bool shownToday,
        bool hasShield, bool offered)
    {
        Assert.Equal(offered, LevelScene.OffersFailShield(routesLeft, roll, shownToday, hasShield));
    }

    [Fact]
    public void OnlyAHardcoreLevelWithAnEmptyBankOffersTheBankRefill()
    {
        Assert.True(LevelScene.OffersBankRefill(RunMode.Hardcore, daily: false, bankDroplets: 0));
        Assert.False(LevelScene.OffersBankRefill(RunMode.Hardcore, daily: false, bankDroplets: 1));
        Assert.False(LevelScene.OffersBankRefill(RunMode.Hardcore, daily: true, bankDroplets: 0));
        Assert.False(LevelScene.OffersBankRefill(RunMode.Softcore, daily: false, bankDroplets: 0));
    }
}
