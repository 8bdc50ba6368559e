using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>Progress and its save: a clear recorded and kept across a restart; the streak; a damaged save; what a clear pays.</summary>
public class ProgressTests
{
    static string SaveFile(GameRun game) => Path.Combine(game.UserDir, "progress.json");

    [Fact]
    public void LevelClearIsRecordedAndSavedAcrossARestart()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(LevelTests.HomeScene);
        var panel = LevelTests.PlayToClear(game, LevelTests.PlayFromHome(game));
        Assert.True(game.WaitUntil(() => panel.Sync == CompletePanel.SyncState.Server));
        int coins = Progress.Instance.Coins;
        Assert.True(coins > 0);

        // With the server gone, all the next start knows is the save under user://.
        server.Stop();
        game.Restart(LevelTests.HomeScene);
        Assert.True(game.FramesUntil(() => Progress.Instance != null && game.Find<HomeScreen>() != null));
        Assert.Equal(1, Progress.Instance.HighestClearedLevel);
        Assert.Equal(3, Progress.Instance.BestStars[1]);
        Assert.Equal(coins, Progress.Instance.Coins);
        Assert.Equal(2, Progress.Instance.NextLevelId);
    }

    [Fact]
    public void ALevelClearedOnEachOfTwoDaysCountsTheStreakWithoutTheDaily()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(LevelTests.HomeScene);
        var panel = LevelTests.PlayToClear(game, LevelTests.PlayFromHome(game));
        Assert.True(game.WaitUntil(() => panel.Sync == CompletePanel.SyncState.Server && Progress.Instance.StreakCountedToday));
        Assert.Equal(1, Progress.Instance.StreakCurrent);

        server.DaysLater(1);
        game.Restart(LevelTests.HomeScene);
        panel = LevelTests.PlayToClear(game, LevelTests.PlayFromHome(game));
        Assert.Equal(2, GameManager.Instance.CurrentLevel!.Id);
        Assert.True(game.WaitUntil(() => panel.Sync == CompletePanel.SyncState.Server && Progress.Instance.StreakCountedToday));
        Assert.Equal(2, Progress.Instance.StreakCurrent);
    }

    [Fact]
    public void AShieldHeldKeepsTheDailyStreakOverAMissedDay()
    {
        using var server = new ServerStandIn(startCoins: Consumable.Shield.PriceCoins);
        using var game = new GameRun(LevelTests.HomeScene);
        // The Daily Challenge's card opens at level 25: today's daily cleared, then a shield bought.
        for (int id = 1; id <= 25; id++)
            Progress.Instance.ReportCompletion(id, 3);
        game.Restart(LevelTests.HomeScene);
        Assert.True(game.WaitUntil(() => game.Find<HomeScreen>() != null && OnlineEconomy.IsOnline));
        game.Find<HomeScreen>()!.DailyCard.Activate();
        LevelScene? scene = null;
        Assert.True(game.WaitUntil(() => (scene = game.Find<LevelScene>()) is { IsInputHeld: false }
            && GameManager.Instance is { IsDailyChallenge: true, CurrentState: not null }, 30));
        var panel = LevelTests.PlayToClear(game, scene!);
        Assert.True(game.WaitUntil(() => panel.Sync == CompletePanel.SyncState.Server && Progress.Instance.StreakCurrent == 1));
        SpendResult? bought = null;
        Assert.True(OnlineEconomy.Purchase("shield", null, null, null, result => bought = result));
        Assert.True(game.WaitUntil(() => bought is { Ok: true } && Progress.Instance.ShieldCount == 1));

        // Two days on, the day between missed: the shield is spent on it and the streak stays.
        server.DaysLater(2);
        game.Restart(LevelTests.HomeScene);
        Assert.True(game.WaitUntil(() => InfoToast.CurrentText == "A shield saved your streak!"));
        Assert.True(game.WaitUntil(() => Progress.Instance.ShieldCount == 0));
        Assert.Equal(1, Progress.Instance.StreakCurrent);
        Assert.False(Progress.Instance.StreakCountedToday);
    }

    [Fact]
    public void DamagedSaveStartsAsANewAccountAndAnInterruptedSaveIsRecoveredFromItsCopy()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(LevelTests.HomeScene);
        game.Frames(2);
        Progress.Instance.ReportCompletion(4, 2);
        string good = File.ReadAllText(SaveFile(game));

        // A save cut off mid-write and no copy: the new-account defaults, and the game goes on.
        File.WriteAllText(SaveFile(game), good[..(good.Length / 2)]);
        game.Restart(LevelTests.HomeScene);
        game.Frames(2);
        Assert.Equal(0, Progress.Instance.HighestClearedLevel);
        Assert.False(Progress.Instance.IsCompleted(4));
        Assert.NotNull(game.Find<HomeScreen>());

        // A damaged file beside the whole .tmp copy an interrupted save left: the copy is read.
        File.WriteAllText(SaveFile(game), "{\"HighestClearedLevel\":");
        File.WriteAllText(SaveFile(game) + ".tmp", good);
        game.Restart(LevelTests.HomeScene);
        game.Frames(2);
        Assert.Equal(4, Progress.Instance.HighestClearedLevel);
        Assert.Equal(2, Progress.Instance.BestStars[4]);
    }

    [Fact]
    public void AClearPaysOnlyItsImprovementOverTheBestAndNeverLowersIt()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(LevelTests.HomeScene);
        game.Frames(2);
        var progress = Progress.Instance;
        int changes = 0;
        progress.Changed += () => changes++;

        Assert.Equal(10, progress.ReportCompletion(3, 2));
        Assert.Equal(0, progress.ReportCompletion(3, 1));
        Assert.Equal(2, progress.BestStars[3]);
        Assert.Equal(5, progress.ReportCompletion(3, 3));
        Assert.Equal(15, progress.CoinsEarnedForLevel(3));
        Assert.Equal(3, progress.HighestClearedLevel);
        Assert.Equal(3, changes);
        // Coins are the server's: a clear never adds them to the wallet here.
        Assert.Equal(0, progress.Coins);
    }
}
