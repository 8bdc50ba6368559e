/*
 * Drives the game through GameRun against a ServerStandIn to check friends, the inbox gift, device
 * linking, feedback, the daily quiver and voice clips end to end, then checks the rules beneath
 * them as plain theories. Where a job needs a second account or device, a first GameRun is opened
 * and closed in its own block before the main run, and what it did reaches the main run through
 * the server. Screens are reached by pressing named buttons, typing, and clicking control centres
 * through the Click helpers. Server answers land over later frames, so results are polled with
 * WaitUntil rather than read at once.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>Friends, the inbox, linking a device, feedback and the daily quiver against the server
/// stand-in, with a second device where the job needs one; the rules beneath them.</summary>
public class SocialTests
{
    /// <summary>
    /// Reloaded by Restart when a device must start again as a new process.
    /// </summary>
    const string HomeScene = "res://src/Gameplay/HomeScreen.tscn";

    [Fact]
    public void APlayerAddedAsAFriendShowsInTheList()
    {
        // Disposed at the end of the test; every run in the test talks to this one server.
        using var server = new ServerStandIn();
        // A fresh temp directory gives the other device user data apart from the main run's.
        string otherDir = Directory.CreateTempSubdirectory("arrowflow-user-").FullName;
        using (var other = GameRun.OnHome(otherDir))
        {
            Assert.True(NetworkService.Instance.TrySetUsername("Robin Arrow"));
            // The name is confirmed before the block closes the run, so the later search can find
            // it.
            Assert.True(other.WaitUntil(() => NetworkService.Instance.Username == "Robin Arrow"));
        }

        using var game = GameRun.OnHome();
        StartTests.SettledHome(game);   // the welcome sheet would slide in over the drawer's field
        game.Do("press ProfileBtn");
        game.Do("press FriendsBtn");
        var drawer = game.Find<FriendsDrawer>()!;
        // The field is clicked first so that the typed text goes into it.
        Click(game, drawer.FindChild("NameEdit", true, false) as Godot.Control);
        game.Do("type Robin Arrow");
        game.Do("press FindBtn");
        // Do returns an empty string when the press lands, so this waits until the search answer
        // shows the found player's button.
        Assert.True(game.WaitUntil(() => game.Do("press FoundBtn").Length == 0));
        var card = game.Find<PlayerCardSheet>()!;
        // IsFriend is compared with false rather than negated, so the wait also needs the relation
        // to be known and not just unset.
        Assert.True(game.WaitUntil(() => card.Card?.Username == "Robin Arrow" && card.IsFriend == false));
        game.Do("press FriendBtn");
        Assert.True(game.WaitUntil(() => card.IsFriend == true));

        // The drawer is opened again so that it reads the friend list anew.
        game.Do("press ProfileBtn");
        game.Do("press FriendsBtn");
        drawer = game.Find<FriendsDrawer>()!;
        Assert.True(game.WaitUntil(() => drawer.Slots.Any(slot => slot.Face?.Name == "Robin Arrow")));
    }

    [Fact]
    public void AFriendsCardShowsTheirLeagueRankAndTheCoinsTheyEarned()
    {
        using var server = new ServerStandIn();
        string otherDir = Directory.CreateTempSubdirectory("arrowflow-user-").FullName;
        // Declared outside the block so the coins read on Robin's device outlive that run.
        long earned;
        using (var other = GameRun.OnHome(otherDir))
        {
            // Robin plays to level 10 in Hardcore, whose gold arrows put them on this week's league board.
            Assert.True(NetworkService.Instance.TrySetUsername("Robin Arrow"));
            other.Do("press CtaButton");
            // Levels 1 to 8 go on with PrimaryBtn; after level 9 HomeBtn returns Home, where
            // Hardcore can be switched on before level 10.
            for (int level = 1; level <= 9; level++)
            {
                LeagueTests.ClearBoard(other, level);
                other.Do(level < 9 ? "press PrimaryBtn" : "press HomeBtn");
            }
            LeagueTests.WaitFor<HomeScreen>(other);
            // True means the switch took; Hardcore needs the device to be online.
            Assert.True(SettingsContent.ToggleHardcore());
            other.Do("press CtaButton");
            Assert.True(other.WaitUntil(() => GameManager.Instance.CurrentLevel?.Id == 10 && other.Find<GridNode>() != null));
            LeagueTests.ClearBoard(other, 10);
            // Read from the server before the run closes, for comparison with the friend's card.
            earned = GameRun.ServerCoins(other);
        }

        using var game = GameRun.OnHome();
        game.Do("press ProfileBtn");
        game.Do("press FriendsBtn");
        Click(game, game.Find<FriendsDrawer>()!.FindChild("NameEdit", true, false) as Godot.Control);
        game.Do("type Robin Arrow");
        game.Do("press FindBtn");
        Assert.True(game.WaitUntil(() => game.Do("press FoundBtn").Length == 0));
        var card = game.Find<PlayerCardSheet>()!;
        Assert.True(game.WaitUntil(() => card.Card?.Username == "Robin Arrow"));
        // A single week of play leaves Robin in the bronze tier.
        Assert.Equal("bronze", card.Card!.Tier);
        Assert.InRange(card.Card.Rank, 1, 12);
        // The rank is shown with a leading hash, e.g. rank 3 as "#3".
        Assert.Equal($"#{card.Card.Rank}", card.Body.RankText);
        Assert.True(earned > 0);
        Assert.Equal(earned, card.Card.CoinsLifetime);
        Assert.Equal(0, card.Card.CoinsSpentLifetime);
    }

    [Fact]
    public void AnInboxGiftIsClaimedOnce()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        // The balance before any gift, so the rise can be checked exactly.
        long coins = Progress.Instance.Coins;
        game.Do("press ProfileBtn");
        game.Do("press InboxBtn");
        // A new account finds the welcome letter with its coins.
        Assert.True(game.WaitUntil(() => game.Do("press Msg0").Length == 0));
        // Single also proves a new account has exactly one message.
        var welcome = Assert.Single(InboxClient.Messages);
        Assert.True(welcome.GiftCoins > 0);
        game.Do("press ClaimBtn");
        Assert.True(game.WaitUntil(() => Progress.Instance.Coins == coins + welcome.GiftCoins));
        Assert.True(InboxClient.Messages[0].GiftClaimed);
        // Once claimed, the button is gone and Do reports that it found none to press.
        Assert.Contains("no visible button", game.Do("press ClaimBtn"));

        // Claimed again (as from another device of the account): nothing more is paid.
        InboxClaim? again = null;
        // A separate flag is needed because a null claim in the callback would look the same as no
        // answer yet.
        bool answered = false;
        Assert.True(InboxClient.Claim(welcome.Id, claim => { again = claim; answered = true; }));
        Assert.True(game.WaitUntil(() => answered));
        Assert.True(again?.AlreadyClaimed);
        Assert.Equal(0, again?.Coins);
        // The server's wallet still holds only the first payment.
        Assert.Equal(coins + welcome.GiftCoins, GameRun.ServerCoins(game));
    }

    [Fact]
    public void ALinkCodeMadeOnOneDeviceRestoresTheAccountOnAnother()
    {
        using var server = new ServerStandIn();
        string code, owner;
        using (var first = GameRun.OnHome())
        {
            owner = NetworkService.Instance.Username;
            var sheet = OpenSaveProgress(first);
            first.Do("press ShowRowBtn");
            // The code is ready once it holds LinkCode.Digits digits.
            Assert.True(first.WaitUntil(() => sheet.Code.Length == LinkCode.Digits));
            code = sheet.Code;
        }

        using var second = GameRun.OnHome();
        // The second device starts on an account of its own.
        Assert.NotEqual(owner, NetworkService.Instance.Username);
        var entry = OpenSaveProgress(second);
        second.Do("press EnterRowBtn");
        // The code is typed in its formatted shape here and as bare digits below; both reach the
        // server.
        second.Do("type " + LinkCode.Format(code));
        second.Do("press PrimaryBtn");
        // The Warning stage names the account about to be taken over, before anything changes.
        Assert.True(second.WaitUntil(() => entry.Current == LinkDeviceSheet.Stage.Warning));
        Assert.Equal(owner, entry.AccountName);
        second.Do("press PrimaryBtn");
        Assert.True(second.WaitUntil(() => entry.Current == LinkDeviceSheet.Stage.Offer));
        Assert.True(second.WaitUntil(() => NetworkService.Instance.Username == owner));

        // This device now signs in to that account, and the code does not work twice.
        second.Restart(HomeScene);
        Assert.True(second.WaitUntil(() => NetworkService.Instance.State == OnlineState.Online && NetworkService.Instance.Username == owner));
        entry = OpenSaveProgress(second);
        second.Do("press EnterRowBtn");
        second.Do("type " + code);
        second.Do("press PrimaryBtn");
        // A used code is answered like an unknown one, and the sheet goes back to entry.
        Assert.True(second.WaitUntil(() => entry.Current == LinkDeviceSheet.Stage.Entry && entry.StatusText == LinkDeviceClient.WrongCode));
    }

    [Fact]
    public void FeedbackWithoutAMessageIsRefusedAndAWrittenOneIsPosted()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        StartTests.SettledHome(game);   // the welcome sheet would slide in over the message field
        game.Do("press SettingsBtn");
        game.Do("press FeedbackRowBtn");
        var screen = game.Find<FeedbackScreen>()!;
        // Sent empty (again while the screen still slides in).
        Assert.True(game.WaitUntil(() => game.Do("press SendBtn") == "" && InfoToast.CurrentText == "Please type a message"));
        // A refused send leaves the screen ready for the next try.
        Assert.True(screen.SendReady);

        // The screen's only TextEdit is the message box.
        var message = screen.FindChildren("*", nameof(Godot.TextEdit), true, false).OfType<Godot.TextEdit>().Single();
        // The click is repeated until focus takes, since the box may still be moving.
        Assert.True(game.WaitUntil(() =>
        {
            Click(game, message);
            return message.HasFocus();
        }));
        game.Do("type The arrows are great");
        Assert.Equal("The arrows are great", screen.MessageText);
        game.Do("press SendBtn");
        // The number is the server's: the first post it kept.
        Assert.True(game.WaitUntil(() => game.Dump().Contains("\"Thanks! Posted as #1.\"")));
    }

    [Fact]
    public void TheDailyQuiverPaysOnceADay()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        long coins = Progress.Instance.Coins;
        game.Find<HomeScreen>()!.OpenDailyQuiver();
        // The press sits inside the wait so it retries until the state is known and the button
        // shows.
        Assert.True(game.WaitUntil(() => DailyQuiverClient.StateKnown && !DailyQuiverClient.ClaimedToday
            && game.Do("press ClaimBtn").Length == 0));
        // Day 1 of the cycle; the theory below sets it at 20 coins.
        int paid = DailyQuiver.CoinsForCycleDay(1);
        Assert.True(game.WaitUntil(() => DailyQuiverClient.ClaimedToday && Progress.Instance.Coins == coins + paid));
        Assert.Equal(1, DailyQuiverClient.TotalDays);
        // A second press the same day, given frames to settle, must pay nothing.
        game.Do("press ClaimBtn");
        game.Frames(30);
        Assert.Equal(coins + paid, Progress.Instance.Coins);

        // Asked again the same day (as from another device of the account), the server pays nothing.
        DailyQuiverClient.ClaimResult? again = null;
        // True means the request went out; the result arrives through the callback.
        Assert.True(DailyQuiverClient.Claim(result => again = result));
        Assert.True(game.WaitUntil(() => again != null));
        Assert.True(again!.Value.Ok);
        // Ok with Claimed false: the server answered but did not pay a second time.
        Assert.False(again.Value.Claimed);
        Assert.Equal(1, DailyQuiverClient.TotalDays);
        Assert.Equal(coins + paid, GameRun.ServerCoins(game));
    }

    [Fact]
    public void AQuiverClaimThatAnotherDeviceTookIsNotAnnouncedAsAGain()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        game.Find<HomeScreen>()!.OpenDailyQuiver();
        // A read of the state of our own answered, so none is still out when the other device claims.
        game.AskUntilAnswered(done => DailyQuiverClient.RefreshState(done));
        Assert.False(DailyQuiverClient.ClaimedToday);
        // Today's claim taken by another device of the account while the card is open.
        bool taken = false;
        // The claim is sent straight to the server, so the open card still believes today is
        // unclaimed.
        Assert.True(OnlineEconomy.Rpc("claim_daily_quiver", "{}", _ => taken = true));
        Assert.True(game.WaitUntil(() => taken));
        game.Do("press ClaimBtn");
        // The client learns the claim is taken from the server's answer to its own press.
        Assert.True(game.WaitUntil(() => DailyQuiverClient.ClaimedToday));
        // An empty result line means the modal announces no coins for a claim it did not win.
        Assert.Contains("_resultLine = \"\"", game.Do("inspect DailyQuiverModal"));
    }

    [Fact]
    public void TheVoiceClipPollRunsOutsideADuelFromTheStart()
    {
        using var server = new ServerStandIn();
        VoiceClips.ResetForTest();   // as a new process: the clip setting not read yet
        try
        {
            using var game = GameRun.OnHome();
            // Home's tree holds a VoiceAmbient node from the start.
            Assert.Contains("  VoiceAmbient VoiceAmbient", game.Dump());
            // Home reads nothing of voice clips itself: the ambient node reads the setting, then polls.
            Assert.True(game.WaitUntil(() => VoiceClips.PrefKnown, 30));
            VoiceClips.SetPref(true);
            // Once clips are enabled, the ambient node sends polls with no duel running.
            Assert.True(game.WaitUntil(() => VoiceClips.PollsSent > 0, 30));
        }
        finally
        {
            // Reset again so no clip state leaks into later tests.
            VoiceClips.ResetForTest();
        }
    }

    [Fact]
    public void AVoiceClipSentInADuelIsListedOnTheOtherSide()
    {
        using var server = new ServerStandIn();
        try
        {
            // The creator's device: clips switched on, a duel made with a code.
            string code, creatorDir = Directory.CreateTempSubdirectory("arrowflow-user-").FullName;
            using (var creator = InTheLobby(creatorDir))
            {
                VoiceClips.SetPref(true);
                var lobby = creator.Find<ArenaLobbyScreen>()!;
                lobby.PressCreateDuelForTest();
                // The code alone is not enough: the clip setting must also be read and switched on
                // before the run closes.
                Assert.True(creator.WaitUntil(() => lobby.PendingCodeForTest != null && VoiceClips.PrefKnown && VoiceClips.Enabled));
                code = lobby.PendingCodeForTest!;
            }

            // The other device joins by the code, plays its round, and holds the mic on the round card.
            string duelId, sender;
            using (var joiner = InTheLobby())
            {
                VoiceClips.SetPref(true);
                joiner.Find<ArenaLobbyScreen>()!.PressJoinDuelForTest();
                joiner.Frames(1);
                joiner.Do("type " + code);
                // Plays the joiner's round and returns the panel that shows the round card.
                var panel = GameRun.PlayRound(joiner);
                duelId = ArenaMatch.Active!.DuelId;
                sender = NetworkService.Instance.Username;
                var strip = panel.VoiceStripForTest;
                // The mic sends once the opponent is known by id (a player card asked by name).
                Assert.True(joiner.WaitUntil(() => strip is { Live: true } && strip.Mic.IsVisibleInTree()
                    && VoiceClips.OpponentId(duelId) != null));
                // Press and release at the mic's centre with 60 frames between, a hold within the
                // length range checked on the other side.
                var at = strip.Mic.GetGlobalRect().GetCenter();
                joiner.Tree.Root.PushInput(new Godot.InputEventMouseButton { ButtonIndex = Godot.MouseButton.Left, Pressed = true, Position = at });
                joiner.Frames(60);
                joiner.Tree.Root.PushInput(new Godot.InputEventMouseButton { ButtonIndex = Godot.MouseButton.Left, Pressed = false, Position = at });
                Assert.True(joiner.WaitUntil(() => InfoToast.CurrentText == VoiceClips.SentToast));
            }

            // The creator's device lists the clip, from the joiner, on the duel.
            using var again = InTheLobby(creatorDir);
            // Polls at once instead of waiting for the next timed poll.
            VoiceClips.PollNow();
            Assert.True(again.WaitUntil(() => VoiceClips.Waiting.Any(clip => clip.Context == VoiceClips.ArenaContext(duelId))));
            // Single also proves no other clip is waiting.
            var listed = VoiceClips.Waiting.Single();
            Assert.Equal(sender, listed.FromUsername);
            Assert.InRange(listed.Ms, 300, 5200);
        }
        finally
        {
            // Clears the active duel even when an assert fails, so later tests start with none.
            ArenaMatch.Cancel();
        }
    }

    /// <summary>
    /// The next day is claimed mod 7 plus 1: 29 claimed gives day 2, and the 30th claim carries a
    /// 300 bonus; 7 claimed wraps to day 1.
    /// </summary>
    [Theory]
    // claimed so far → the next claim's day of the cycle, its coins, and a milestone bonus.
    [InlineData(0, 1, 20, 0)]
    [InlineData(6, 7, 150, 100)]
    [InlineData(7, 1, 20, 0)]
    [InlineData(13, 7, 150, 150)]
    [InlineData(29, 2, 30, 300)]
    [InlineData(30, 3, 40, 0)]
    public void TheQuiverCyclesSevenDaysWithMilestones(int claimed, int day, int coins, int bonus)
    {
        Assert.Equal(day, DailyQuiver.NextCycleDay(claimed));
        Assert.Equal(coins, DailyQuiver.CoinsForCycleDay(day));
        Assert.Equal(coins, DailyQuiver.CoinsForNextClaim(claimed));
        // The milestone is keyed by the count after this claim, hence claimed + 1.
        Assert.Equal(bonus, DailyQuiver.MilestoneBonusFor(claimed + 1));
    }

    /// <summary>
    /// Separators and spaces are dropped, digits past eight are cut, and full-width digits count
    /// for nothing.
    /// </summary>
    [Theory]
    [InlineData("1234-5678", "12345678", true)]
    [InlineData(" 12 34 56 78 90", "12345678", true)]
    [InlineData("1234-567", "1234567", false)]
    [InlineData("１２３４", "", false)]
    public void ATypedLinkCodeKeepsItsEightDigits(string typed, string digits, bool complete)
    {
        Assert.Equal(digits, LinkCode.Normalize(typed));
        Assert.Equal(complete, LinkCode.IsComplete(LinkCode.Normalize(typed)));
    }

    /// <summary>
    /// The server reason rides in the message field; a too_many_tries suffix gives the minutes,
    /// singular for 1.
    /// </summary>
    [Theory]
    [InlineData(404, "invalid_code", LinkDeviceClient.WrongCode)]
    [InlineData(429, "too_many_tries:15", "Too many wrong codes. Try again in 15 minutes.")]
    [InlineData(429, "too_many_tries:1", "Too many wrong codes. Try again in 1 minute.")]
    [InlineData(400, "link_cooldown", LinkDeviceClient.Cooldown)]
    public void ARefusedLinkIsToldInThePlayersWords(int status, string reason, string said)
        => Assert.Equal(said, LinkDeviceClient.ErrorMessage(
            new NakamaResponse(status, "{\"code\":5,\"message\":\"" + reason + "\"}")));

    /// <summary>
    /// An answer is taken only with a wallet or an already_claimed flag; bare coins are refused.
    /// </summary>
    [Theory]
    [InlineData("{\"coins\":100,\"wallet\":{\"coins\":100}}", true, 100)]
    [InlineData("{\"coins\":0,\"already_claimed\":true}", true, 0)]
    [InlineData("{\"coins\":100}", false, 0)]
    [InlineData("{\"coins\":0}", false, 0)]
    public void AGiftClaimAnswerIsTakenOnlyWithTheWalletItPays(string answer, bool taken, long coins)
    {
        var claim = InboxClient.ParseClaim(answer);
        Assert.Equal(taken, claim != null);
        Assert.Equal(coins, claim?.Coins ?? 0);
    }

    /// <summary>
    /// A 400 passes the server's text through, other failures get fixed wording, and a 200 without
    /// a post number is still not taken as posted.
    /// </summary>
    [Theory]
    [InlineData(400, "Please write a message.", "Please write a message.")]
    [InlineData(500, "oops", "the server answered 500.")]
    [InlineData(200, "{\"ok\":true}", "not saved, please try again in a moment.")]
    public void AFeedbackAnswerWithoutANumberIsNotTakenAsPosted(long code, string body, string said)
    {
        // A successful transport result is passed so that only the status and body decide the
        // reply.
        Assert.Equal(said, FeedbackPost.ParseReply((long)Godot.HttpRequest.Result.Success, code,
            System.Text.Encoding.UTF8.GetBytes(body), out int num));
        Assert.Equal(0, num);
    }

    // ---- helpers ----

    /// <summary>The arena lobby of a device signed in, no duel in hand (as a new process has none).</summary>
    private static GameRun InTheLobby(string? userDir = null)
    {
        // Any duel left from an earlier run is cancelled before the lobby loads.
        ArenaMatch.Cancel();
        var game = new GameRun("res://src/UI/ArenaLobbyScreen.tscn", userDir);
        // The lobby counts as ready once the device is online and the lobby is in its choose
        // state.
        Assert.True(game.WaitUntil(() => NetworkService.Instance.State == OnlineState.Online
            && game.Find<ArenaLobbyScreen>() is { IsChooseForTest: true }));
        return game;
    }

    /// <summary>Settings, then its "Save Your Progress" row.</summary>
    private static LinkDeviceSheet OpenSaveProgress(GameRun game)
    {
        game.Do("press SettingsBtn");
        game.Do("press SaveProgressRowBtn");
        return game.Find<LinkDeviceSheet>()!;
    }

    /// <summary>A tap on the middle of that control.</summary>
    private static void Click(GameRun game, Godot.Control? control)
    {
        // Fails plainly when the control was not found, instead of clicking a null.
        Assert.NotNull(control);
        Click(game, control!.GetGlobalRect().GetCenter());
    }

    private static void Click(GameRun game, Godot.Vector2 at)
        => game.Do(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
}
