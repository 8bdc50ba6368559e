using ArrowFlow.Core;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The core's own jobs: a level played to its end, a blocked tap, the daily board, a name.</summary>
public class CoreRulesTests
{
    static GameState Start(Level level, int droplets = 3) =>
        new(level, new RunSetup(RunMode.Softcore, droplets, droplets, () => { }));

    [Fact]
    public void AuthoredLevelIsSolvedByTappingThroughGameState()
    {
        var state = Start(AuthoredLevels.GetLevel(1));
        var order = BoardSolver.Solve(state.Grid.Clone());
        Assert.NotNull(order);
        TapResult last = TapResult.Invalid;
        foreach (int id in order!)
            last = state.Tap(id);
        Assert.Equal(TapResult.ClearedBoardComplete, last);
        Assert.True(state.IsComplete);
        Assert.Equal(0, state.Mistakes);
    }

    [Fact]
    public void BlockedTapCostsOneDropletAndARepeatCostsNothing()
    {
        var level = AuthoredLevels.GetLevel(5);
        var state = Start(level);
        var movable = state.Grid.MovableIds();
        int blocked = state.Grid.Arrows.Keys.First(id => !movable.Contains(id));
        Assert.Equal(TapResult.DropletLost, state.Tap(blocked));
        Assert.Equal(2, state.Droplets);
        Assert.Equal(TapResult.Locked, state.Tap(blocked));
        Assert.Equal(2, state.Droplets);
    }

    [Fact]
    public void LastDropletLostEndsTheRun()
    {
        var state = Start(AuthoredLevels.GetLevel(5), droplets: 1);
        var movable = state.Grid.MovableIds();
        int blocked = state.Grid.Arrows.Keys.First(id => !movable.Contains(id));
        Assert.Equal(TapResult.GameOver, state.Tap(blocked));
        Assert.True(state.IsFailed);
        Assert.Equal(TapResult.Invalid, state.Tap(movable[0]));
    }

    [Fact]
    public void DailyChallengeGivesTheSameBoardForTheSameDate()
    {
        var day = new DateTime(2026, 12, 13);
        Level a = DailyChallenge.GenerateTodays(day), b = DailyChallenge.GenerateTodays(day);
        Assert.Equal(a.Arrows.Count, b.Arrows.Count);
        Assert.Equal(a.Arrows.Select(r => string.Join(";", r.Cells)), b.Arrows.Select(r => string.Join(";", r.Cells)));
        Assert.NotEqual(DailyChallenge.SeedForDate(day), DailyChallenge.SeedForDate(day.AddDays(1)));
    }

    [Theory]
    [InlineData("", "Pick a name first")]
    [InlineData("ab", "Use 3–24 characters")]
    [InlineData(" bob", "No extra spaces")]
    [InlineData("bøb", "Letters, numbers, spaces and _ - . only")]
    [InlineData("123", "Add at least one letter")]
    public void UsernameValidatorRefusesABadName(string name, string reason)
    {
        Assert.False(UsernameValidator.IsValid(name, out string error));
        Assert.Equal(reason, error);
        Assert.True(UsernameValidator.IsValid("Arrow Ace_1", out error));
    }
}
