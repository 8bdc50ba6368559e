using System.Globalization;
using System.Reflection;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The arena on the server stand-in: a duel created on one device and joined by its code
/// on another, a round played on each side; a match search paired with a generated opponent; a
/// wrong code refused. Then the rules under them: how a round is compared and read on each side,
/// the tickets, the duel store. The lobby is opened directly (Home opens it from level 5).</summary>
public class ArenaTests : IDisposable
{
    private const string Lobby = "res://src/UI/ArenaLobbyScreen.tscn";

    /// <summary>The next test starts as a new process would: no duel in hand.</summary>
    public void Dispose() => NewProcess();

    // ---- the jobs ----

    [Fact]
    public void ADuelCreatedOnOneDeviceIsJoinedByItsCodeOnAnotherAndEachSidePlaysARound()
    {
        using var server = new ServerStandIn();
        string code, creatorDir;
        using (var creator = InTheLobby())
        {
            var lobby = creator.Find<ArenaLobbyScreen>()!;
            lobby.PressCreateDuelForTest();
            Assert.True(creator.WaitUntil(() => lobby.QrShownForTest));
            code = lobby.PendingCodeForTest!;
            Assert.Matches("^[0-9]{4}$", code);
            Assert.Equal(ArenaTickets.FreePerDay - 1, OnlineEconomy.Tickets);
            creatorDir = creator.UserDir;
        }

        // A second device (its own user folder, so its own device id and account) types the code.
        using (var joiner = InTheLobby())
        {
            joiner.Find<ArenaLobbyScreen>()!.PressJoinDuelForTest();
            joiner.Frames(1);
            joiner.Do("type " + code);
            var panel = GameRun.PlayRound(joiner);
            Assert.False(ArenaMatch.Active!.IsCreator);
            Assert.Equal(ArenaTickets.FreePerDay - 1, OnlineEconomy.Tickets);
            Assert.Equal("Waiting on opponent", panel.TitleForTest);
        }

        // The creator's device again: the duel from My Duels, its round played, both times in.
        using (var creator = InTheLobby(creatorDir))
        {
            var duelId = ArenaDuelStore.All.Single().DuelId;
            creator.Find<ArenaLobbyScreen>()!.PressMyDuelsForTest();
            // A row taps through once it has its duel from the server.
            Assert.True(creator.WaitUntil(() => Press(creator, "Duel" + duelId) && ArenaMatch.Active?.DuelId == duelId));
            var panel = GameRun.PlayRound(creator);
            var match = ArenaMatch.Active!;
            var round = match.RoundAt(0)!;
            Assert.True(match.IsCreator);
            Assert.True(round.IsDecided);
            Assert.NotNull(round.OpponentElapsedMs);
            Assert.Equal(round.Tie ? "Tie!" : round.YouWon == true ? "Round won!" : "Round lost", panel.TitleForTest);
        }
    }

    [Fact]
    public void AMatchSearchIsPairedWithAGeneratedOpponentAndItsFirstRoundOpens()
    {
        using var server = new ServerStandIn();
        using var game = InTheLobby();
        var lobby = game.Find<ArenaLobbyScreen>()!;

        lobby.PressFindMatchForTest();
        Assert.True(lobby.IsSearchingForTest);
        Assert.True(game.WaitUntil(() => lobby.IsFoundForTest, 15));

        var match = ArenaMatch.Active!;
        Assert.False(string.IsNullOrEmpty(match.OpponentName));
        Assert.Equal(ArenaTickets.FreePerDay - 1, OnlineEconomy.Tickets);
        Assert.True(game.WaitUntil(() => game.Find<LevelScene>() is { IsCountingDown: true }));
        // The generated opponent has played every round already: its run plays along.
        Assert.True(game.WaitUntil(() => match.OpponentRecorded));
    }

    [Fact]
    public void AWrongCodeIsRefusedAndCostsNoTicket()
    {
        using var server = new ServerStandIn();
        using var game = InTheLobby();
        var lobby = game.Find<ArenaLobbyScreen>()!;

        lobby.PressJoinDuelForTest();
        game.Frames(1);
        game.Do("type 0000");

        Assert.True(game.WaitUntil(() => lobby.JoinErrorForTest != null));
        Assert.Equal("That code wasn't found", lobby.JoinErrorForTest);
        Assert.True(lobby.IsJoinForTest && lobby.RetryVisibleForTest);
        Assert.Null(game.Find<LevelScene>());
        Assert.Equal(ArenaTickets.FreePerDay, OnlineEconomy.Tickets);
    }

    [Fact]
    public void AFriendsChallengeShowsOnHomeAsACardThatGoesIn10sOrOnItsCloseAndWhoseJoinOpensTheDuel()
    {
        NewProcess();
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        string name = NetworkService.Instance.Username;
        // Each challenge comes from another friend (a friend's second one, still open, sends no new letter).
        string Challenge()
        {
            var friend = new Device(server);
            var me = System.Text.Json.Nodes.JsonNode.Parse(friend.Rpc("player_card", "{\"username\":\"" + name + "\"}").Body)!["user_id"]!.GetValue<string>();
            var duel = ArenaDuels.ParseCreate(friend.Rpc("arena_challenge", "{\"friend_id\":\"" + me + "\",\"best_of\":3}").Body)!;
            // The inbox's next sync pops it.
            Assert.True(game.WaitUntil(() => ChallengePopup.Current?.Challenge.Code == duel.Code, 30));
            return duel.DuelId;
        }

        // The card at the foot of Home, with its Join and its ✕; left alone, it goes after 10 s.
        Challenge();
        Assert.True(game.FramesUntil(() => game.Dump().Contains("ChallengePopup ChallengePopup [24,1064 672x168]")));
        Assert.Contains("Button JoinBtn [512,1112 140x72]", game.Dump());
        game.Frames(540);
        Assert.NotNull(ChallengePopup.Current);
        Assert.True(game.FramesUntil(() => ChallengePopup.Current == null, 60));

        Challenge();
        game.Do("press CloseBtn");
        Assert.Null(ChallengePopup.Current);

        string duelId = Challenge();
        game.Do("press JoinBtn");
        Assert.Null(ChallengePopup.Current);
        Assert.True(game.WaitUntil(() => ArenaMatch.Active?.DuelId == duelId));
    }

    // ---- the rules under them ----

    [Fact]
    public void TheFasterSideWinsARoundAndWithinAQuarterSecondItIsATieThatAddsARound()
    {
        using var server = new ServerStandIn();
        var creator = new Device(server);
        var opponent = new Device(server);

        // Best of 1, so one won round settles the duel.
        var created = ArenaDuels.ParseCreate(creator.Rpc("arena_create_duel", ArenaDuels.CreateRequestJson(1, false, 0)).Body)!;
        var joined = ArenaDuels.ParseJoin(opponent.Rpc("arena_join_duel", "{\"code\":\"" + created.Code + "\"}").Body)!;
        Assert.Equal(created.DuelId, joined.DuelId);

        // Both at once: a tie, and a sudden-death round.
        creator.PlayRound(created, 0, TimeSpan.Zero);
        opponent.PlayRound(created, 0, TimeSpan.Zero);
        var tied = ArenaMatch.Begin(created.DuelId, created.Code, 1, isCreator: true);
        tied.ApplyServerState(creator.Duel(created.DuelId));
        Assert.True(tied.RoundAt(0)!.Tie);
        Assert.True(tied.TieAddedRound(0));
        Assert.Equal(ArenaDuelStatus.Active, tied.Status);
        Assert.Equal(1, tied.NextUnplayedRoundIndex);

        // The sudden-death round: the opponent a second slower loses it, and the duel.
        var sudden = creator.Duel(created.DuelId).RoundLevelIds!;
        Assert.Equal(2, sudden.Count);
        creator.PlayRound(created, 1, TimeSpan.Zero);
        opponent.PlayRound(created, 1, TimeSpan.FromSeconds(1));
        var won = ArenaMatch.Begin(created.DuelId, created.Code, 1, isCreator: true);
        won.ApplyServerState(creator.Duel(created.DuelId));
        var lost = ArenaMatch.Begin(created.DuelId, created.Code, 1, isCreator: false);
        lost.ApplyServerState(opponent.Duel(created.DuelId));

        Assert.False(won.TieAddedRound(1));
        Assert.True(won.RoundAt(1)!.YouWon);
        Assert.False(lost.RoundAt(1)!.YouWon);
        Assert.True(lost.RoundAt(1)!.YourElapsedMs - lost.RoundAt(1)!.OpponentElapsedMs > 750);
        Assert.Equal((ArenaDuelStatus.Complete, 1, 0), (won.Status, won.YourWins, won.OpponentWins));
        Assert.Equal((0, 1), (lost.YourWins, lost.OpponentWins));
        Assert.True(won.YouWonDuel);
        Assert.False(lost.YouWonDuel);
        Assert.Equal(ArenaTickets.LossCoins, lost.PayoutCoins(grind: false));
        Assert.Null(won.NextUnplayedRoundIndex);
    }

    [Fact]
    public void ADuelSpendsATicketNoneLeftOffersTicketsAndACancelledDuelGivesItBack()
    {
        using var server = new ServerStandIn();
        using var game = InTheLobby();
        var lobby = game.Find<ArenaLobbyScreen>()!;
        // A new account starts with the day's free tickets.
        Assert.Equal(ArenaTickets.FreePerDay, OnlineEconomy.Tickets);

        for (int left = ArenaTickets.FreePerDay - 1; left >= 0; left--)
        {
            lobby.PressCreateDuelForTest();
            Assert.True(game.WaitUntil(() => lobby.QrShownForTest));
            Assert.Equal(left, OnlineEconomy.Tickets);
            lobby.PressBackForTest();
        }

        // None left: the lobby offers tickets instead of asking the server, which would refuse.
        Assert.True(lobby.GetTicketsOfferedForTest);
        lobby.PressCreateDuelForTest();
        Assert.NotNull(lobby.TicketDrawerForTest);
        NakamaResponse? refused = null;
        Assert.True(ArenaDuels.Create(3, response => refused = response));
        Assert.True(game.WaitUntil(() => refused != null));
        Assert.True(ArenaDuels.IsNoTicket(refused!));

        // An open duel cancelled from My Duels gives its ticket back.
        lobby.PressMyDuelsForTest();
        var duelId = ArenaDuelStore.All[0].DuelId;
        Assert.True(game.WaitUntil(() => Press(game, MyDuelsSheet.CancelLabel + duelId)));
        Assert.True(game.WaitUntil(() => OnlineEconomy.Tickets == 1));
    }

    [Fact]
    public void TheDuelStoreKeepsEachDuelOnceNewestFirstWithItsSideAcrossARestart()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", Directory.CreateTempSubdirectory("arrowflow-user-").FullName);
        NewProcess();
        ArenaDuelStore.Remember("a", "1111", ArenaDuelRole.Creator);
        ArenaDuelStore.Remember("b", "", ArenaDuelRole.Opponent);
        // A new code for a listed duel moves it up; it is not listed twice.
        ArenaDuelStore.Remember("a", "2222", ArenaDuelRole.Creator);

        NewProcess();
        Assert.Equal(new[] { ("a", "2222", "creator"), ("b", "", "opponent") },
            ArenaDuelStore.All.Select(e => (e.DuelId, e.Code, e.Role)));
        Assert.Equal(ArenaDuelRole.Opponent, ArenaDuelStore.RoleOf("b"));
        ArenaDuelStore.Forget("a");
        Assert.Null(ArenaDuelStore.RoleOf("a"));

        // The newest hundred are kept.
        for (int i = 0; i < 120; i++)
            ArenaDuelStore.Remember("d" + i, "", ArenaDuelRole.Creator);
        NewProcess();
        Assert.Equal(100, ArenaDuelStore.All.Count);
        Assert.Equal("d119", ArenaDuelStore.All[0].DuelId);
        Assert.Null(ArenaDuelStore.RoleOf("b"));
    }

    // ---- helpers ----

    /// <summary>The arena lobby on a device signed in to the server (a new one unless a user folder
    /// is given).</summary>
    private static GameRun InTheLobby(string? userDir = null)
    {
        NewProcess();
        var game = new GameRun(Lobby, userDir);
        // Signed in, and this account's tickets read (a new sign-in drops the last account's).
        Assert.True(game.WaitUntil(() => OnlineEconomy.IsOnline && OnlineEconomy.Tickets != null
            && game.Find<ArenaLobbyScreen>() is { IsChooseForTest: true }));
        return game;
    }

    /// <summary>A tap on a visible button; false while there is none.</summary>
    private static bool Press(GameRun game, string name) => game.Do("press " + name).Length == 0;

    /// <summary>What a new process starts with: no duel in hand and the duel store not yet read.
    /// Both are kept for the process (a phone's one player); here one process plays each device
    /// in turn.</summary>
    private static void NewProcess()
    {
        ArenaMatch.Cancel();
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(ArenaDuelStore).GetField("_loaded", Static)!.SetValue(null, false);
        ((List<ArenaDuelStore.Entry>)typeof(ArenaDuelStore).GetField("Entries", Static)!.GetValue(null)!).Clear();
        // No mailbox read yet, and its watcher (one a process) not started.
        InboxClient.ResetForTest();
        typeof(InboxClient).GetField("_watching", Static)!.SetValue(null, false);
    }

    /// <summary>A device signed in to the server through the game's own REST client, for the rules
    /// the server decides.</summary>
    private sealed class Device
    {
        private readonly NakamaRestClient _client;
        private readonly string _token;

        public Device(ServerStandIn server)
        {
            _client = new NakamaRestClient(new NakamaEndpoint("http", "127.0.0.1", server.Port, "defaultkey"));
            var signIn = _client.AuthenticateDeviceAsync(Guid.NewGuid().ToString("N"), default).Result;
            _token = NakamaRestClient.ParseSession(signIn.Body)!.Token;
        }

        public NakamaResponse Rpc(string id, string payload) => _client.RpcAsync(_token, id, payload, default).Result;

        public ArenaDuelBody Duel(string duelId) =>
            ArenaDuels.ParseDuel(Rpc("arena_get_duel", "{\"duel_id\":\"" + duelId + "\"}").Body)!;

        /// <summary>The round's board started, then after <paramref name="wait"/> cleared in the
        /// solver's order.</summary>
        public void PlayRound(ArenaCreateDuelBody duel, int index, TimeSpan wait)
        {
            int levelId = Duel(duel.DuelId).RoundLevelIds![index];
            var taps = BoardSolver.Solve(AuthoredLevels.GetLevel(levelId).CreateGrid())!;
            var start = Rpc("start_level", OnlineRunPayloads.BuildStart(levelId, RunMode.Softcore, false,
                duelRound: (duel.DuelId, index)));
            Thread.Sleep(wait);
            var cleared = Rpc("submit_level_result", OnlineRunPayloads.BuildSubmit(OnlineRunPayloads.ParseRunToken(start.Body)!, taps));
            // It counts on the duel, not as a level cleared: no coins for it.
            Assert.Equal(0, OnlineRunPayloads.ParseSubmitResult(cleared.Body)!.CoinsGranted);
        }
    }
}
