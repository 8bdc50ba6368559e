using System.Globalization;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The league, the season pass and the halving against the server stand-in; the rules
/// beneath them (which clears pay league points, the promote and drop lines, claim refusals, a Hardcore run's save).</summary>
public class LeagueTests
{
    const string HomeScene = "res://src/Gameplay/HomeScreen.tscn";

    [Fact]
    public void SeasonRewardIsClaimedOnceAndTheWalletGrowsOnce()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        // Two validated clears earn 100 season XP: tier 1, whose free reward is 25 coins.
        game.Do("press CtaButton");
        ClearBoard(game, 1);
        game.Do("press PrimaryBtn");
        ClearBoard(game, 2);
        var home = BackHome(game);
        long coins = GameRun.ServerCoins(game);

        home.OpenSeasonPass();
        var pass = game.Find<SeasonPassScreen>()!;
        Assert.True(game.WaitUntil(() => pass.State == SeasonPassScreen.ViewState.Ready));
        Assert.Equal(40, pass.TierRowsForTest.Count);
        // The season known before these clears shows first; the server's answer follows, and its
        // rows are laid out by their container the frame after they are built.
        Assert.True(game.WaitUntil(() => pass.TierRowsForTest[0].FreeLook == SeasonPassScreen.CellLook.Claim
            && pass.TierRowsForTest[1].Position.Y > 0));
        Assert.Equal(SeasonPassScreen.CellLook.Locked, pass.TierRowsForTest[1].FreeLook);
        Click(game, pass.TierRowsForTest[0].GetNode<Godot.Control>("FreeBtn"));
        Assert.True(game.WaitUntil(() => pass.TierRowsForTest[0].FreeLook == SeasonPassScreen.CellLook.Claimed));
        Assert.Equal(coins + 25, Progress.Instance.Coins);

        // The same claim sent again (a stale screen's tap) is refused and pays nothing.
        SeasonClaimResult? again = null;
        Assert.True(OnlineEconomy.SeasonClaim(1, "free", result => again = result));
        Assert.True(game.WaitUntil(() => again != null));
        Assert.False(again!.Value.Ok);
        Assert.Equal("Already claimed", again.Value.Message);
        Assert.Equal(coins + 25, Progress.Instance.Coins);

        // The server's wallet holds the one claim.
        Assert.Equal(coins + 25, GameRun.ServerCoins(game));
    }

    [Fact]
    public void LeagueListsThePlayerWithThePointsOfAHardcoreClear()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        game.Do("press CtaButton");
        for (int level = 1; level <= 9; level++)
        {
            ClearBoard(game, level);
            game.Do(level < 9 ? "press PrimaryBtn" : "press HomeBtn");
        }
        var home = WaitFor<HomeScreen>(game);
        // The Settings row switches to Hardcore; Play starts level 10 with a run token.
        Assert.True(SettingsContent.ToggleHardcore());
        game.Do("press CtaButton");
        Assert.True(game.WaitUntil(() => GameManager.Instance.CurrentMode == RunMode.Hardcore
            && GameManager.Instance.CurrentLevel?.Id == 10 && game.Find<GridNode>() != null));
        ClearBoard(game, 10);
        home = BackHome(game);
        int gold = LadderArrows.Select(AuthoredLevels.GetLevel(10), RunMode.Hardcore, false).Length;
        Assert.InRange(gold, 1, LadderArrows.MaxCount);

        home.OpenLeague();
        var league = game.Find<LeagueScreen>()!;
        Assert.True(game.WaitUntil(() => league.LiveRows.Count > 0));
        var own = Assert.Single(league.LiveRows, row => row.IsPlayer);
        Assert.Equal(gold * LadderArrows.PointsPerGoldArrow, own.Score);
        Assert.Equal(NetworkService.Instance.Username, own.Name);
        Assert.True(league.LiveRows.Count > 1);
        Assert.Equal(Enumerable.Range(1, league.LiveRows.Count).Select(r => (long)r), league.LiveRows.Select(r => r.Rank));
    }

    [Fact]
    public void HalvingSheetOpensWithTheServersCount()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        game.Do("press CtaButton");
        ClearBoard(game, 1);
        BackHome(game);

        game.Do("press ProfileBtn");
        game.Do("press LeagueBtn");
        Assert.True(game.WaitUntil(() => game.Find<LeagueScreen>() != null));
        game.Do("press HalvingChipBtn");
        var sheet = game.Find<HalvingSheet>()!;
        // The count known before the clear shows first; the server's answer follows: on a fresh
        // server this device's clear is the world's one, in era 0.
        Assert.True(game.WaitUntil(() => sheet.CurrentStatus == HalvingSheet.Status.Ready && sheet.Shown!.ClearsIntoEra == 1));
        Assert.Equal(0, sheet.Shown!.Era);
        Assert.Equal((NetworkService.Instance.Username, 1L), (sheet.Shown.Own?.Name, sheet.Shown.Own?.Clears));
    }

    [Fact]
    public void ALeaveFoundUndeliveredAfterTheNextHardcoreRunBeganKeepsThatRunsSave()
    {
        using var game = new GameRun();
        Action<NakamaResponse>? answer = null;
        OnlineEconomy.RpcForTest = (id, _, done) => { if (id == "leave_run") answer = done; return true; };
        try
        {
            var left = new RunRecord(10, RunMode.Hardcore, false);
            left.AttachToken("run-left");
            var next = new RunRecord(11, RunMode.Hardcore, false);
            next.AttachToken("run-next");
            HardcoreRuns.Begin(left, "", 3, 0, DateTime.UtcNow);
            HardcoreRuns.Leave("run-left");
            // The next run begins while the leave is on its way; then every send of it is lost.
            HardcoreRuns.Begin(next, "", 3, 0, DateTime.UtcNow);
            while (answer is { } send)
            {
                answer = null;
                send(new NakamaResponse(NakamaFailure.Network, ""));
            }
            Assert.Equal(("run-next", false), (HardcoreRuns.Saved.RunToken, HardcoreRuns.Saved.Left));
        }
        finally
        {
            OnlineEconomy.RpcForTest = null;
            HardcoreRuns.Clear("run-next");
        }
    }

    [Theory]
    [InlineData(9, RunMode.Hardcore, false)]
    [InlineData(10, RunMode.Softcore, false)]
    [InlineData(10, RunMode.Hardcore, true)]
    public void NoGoldArrowsBelowLevelTenOutsideHardcoreOrOnTheDaily(int levelId, RunMode mode, bool daily)
        => Assert.Empty(LadderArrows.Select(AuthoredLevels.GetLevel(levelId), mode, daily));

    [Theory]
    [InlineData(10)]
    [InlineData(57)]
    public void AHardcoreLevelFromTenCarriesOneToThreeGoldArrowsNeverFreeAtOnce(int levelId)
    {
        var level = AuthoredLevels.GetLevel(levelId);
        var gold = LadderArrows.Select(level, RunMode.Hardcore, false);
        Assert.InRange(gold.Length, 1, LadderArrows.MaxCount);
        Assert.Equal(gold, LadderArrows.Select(level, RunMode.Hardcore, false));
        var layers = LadderArrows.Layers(level);
        Assert.All(gold, id => Assert.True(layers[id] > 0));
    }

    [Fact]
    public void AClearPaysItsGoldOncePerLevel()
    {
        Assert.Equal(30, LadderArrows.PointsForClear(3, alreadyPaid: false));
        Assert.Equal(0, LadderArrows.PointsForClear(3, alreadyPaid: true));
        Assert.Equal(0, LadderArrows.PointsForClear(0, alreadyPaid: false));
    }

    [Theory]
    // ranked, scorers → promoted: at least three, a fifth of big brackets, never more than scored.
    [InlineData(LeagueTier.Bronze, 8, 8, 3)]
    [InlineData(LeagueTier.Bronze, 40, 40, 8)]
    [InlineData(LeagueTier.Bronze, 12, 2, 2)]
    [InlineData(LeagueTier.Grandmaster, 40, 40, 0)]
    public void PromotionLineFollowsTheBracket(LeagueTier tier, long ranked, long scorers, int promoted)
        => Assert.Equal(promoted, LeaguePrizes.PromoteCount(tier, ranked, scorers));

    [Theory]
    // ranked, zero scorers → dropped: the bottom fifth and every zero, never one who moves up.
    [InlineData(LeagueTier.Silver, 100, 30, 30)]
    [InlineData(LeagueTier.Silver, 100, 0, 20)]
    [InlineData(LeagueTier.Silver, 12, 12, 12)]
    [InlineData(LeagueTier.Silver, 12, 10, 10)]
    [InlineData(LeagueTier.Bronze, 12, 10, 0)]
    public void DropLineFollowsTheBracket(LeagueTier tier, long ranked, long zeros, int dropped)
        => Assert.Equal(dropped, LeaguePrizes.DemoteCount(tier, ranked, zeros));

    [Theory]
    [InlineData(400, "{\"code\":3,\"message\":\"already claimed\"}", "Already claimed")]
    [InlineData(400, "{\"code\":3,\"message\":\"tier not reached\"}", "Not reached yet")]
    [InlineData(400, "{\"code\":3,\"message\":\"needs premium\"}", "Needs Premium")]
    [InlineData(400, "{\"code\":3,\"message\":\"finish the week's quests first\"}", "Finish the week's quests first")]
    public void ASeasonRefusalIsToldInThePlayersWords(int status, string body, string said)
        => Assert.Equal(said, OnlineEconomy.SeasonClaimMessage(new NakamaResponse(status, body)));

    // ---- helpers ----

    /// <summary>The board of that level cleared as a player clears it: a tap on an arrow whose way out is
    /// free until the board is empty; then the complete panel once the server validated the run.</summary>
    internal static void ClearBoard(GameRun game, int levelId)
    {
        Assert.True(game.WaitUntil(() => game.Find<LevelScene>() is { IsInputHeld: false } && CoverGone
            && GameManager.Instance.CurrentLevel?.Id == levelId
            && GameManager.Instance.CurrentState is { IsComplete: false } && game.Find<GridNode>() != null, 15));
        var state = GameManager.Instance.CurrentState!;
        while (!state.IsComplete)
        {
            var arrow = state.Grid.GetArrow(state.Grid.MovableIds()[0]);
            var at = game.Find<GridNode>()!.GridToWorldCenter(arrow.Cells[0]);
            int left = state.Grid.Count;
            game.Do(string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
            Assert.Equal(left - 1, state.Grid.Count);
        }
        Assert.True(game.WaitUntil(() => game.Find<CompletePanel>() != null && OnlineRuns.PendingRunCount == 0));
    }

    internal static HomeScreen BackHome(GameRun game)
    {
        game.Do("press HomeBtn");
        return WaitFor<HomeScreen>(game);
    }

    /// <summary>The scene change is over: its cover, the transition's first child, is hidden once the
    /// fade ends (a scene change asked for before then is dropped).</summary>
    private static bool CoverGone => !((Godot.Control)SceneTransition.Instance!.GetChild(0)).Visible;

    /// <summary>That screen on show, with the scene change over.</summary>
    internal static T WaitFor<T>(GameRun game) where T : Godot.Node
    {
        Assert.True(game.WaitUntil(() => game.Find<T>() is { } node && node == game.Tree.CurrentScene && CoverGone));
        return game.Find<T>()!;
    }

    /// <summary>A tap on the middle of that control.</summary>
    private static void Click(GameRun game, Godot.Control control)
    {
        var at = control.GetGlobalRect().GetCenter();
        game.Do(string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
    }
}
