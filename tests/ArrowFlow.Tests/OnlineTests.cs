using System.Text;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>Online: signing in against the server stand-in, the username, the wallet, offline play; the rules
/// beneath them (status mapping, session refresh, the session token).</summary>
public class OnlineTests
{
    /// <summary>
    /// Every GameRun and Restart in this class starts from this scene.
    /// </summary>
    const string HomeScene = "res://src/Gameplay/HomeScreen.tscn";

    /// <summary>
    /// Both parts must hold: Online state alone, or a username alone, does not count as signed in.
    /// </summary>
    static bool SignedIn => NetworkService.Instance.State == OnlineState.Online && NetworkService.Instance.Username.Length > 0;

    /// <summary>
    /// Profile first, then its edit button; the null-forgiving Find assumes the two presses opened
    /// the editor.
    /// </summary>
    static EditProfileScreen OpenNameEditor(GameRun game)
    {
        game.Do("press ProfileBtn");
        game.Do("press EditNameBtn");
        return game.Find<EditProfileScreen>()!;
    }

    [Fact]
    public void GameSignsInAtStartAndTheServerWalletReachesProgress()
    {
        using var server = new ServerStandIn(startCoins: 250);
        using var game = new GameRun(HomeScene);
        Assert.True(game.WaitUntil(() => SignedIn && Progress.Instance.Coins == 250));
        // Online, the profile card has no status row, so no Retry button either.
        game.Do("press ProfileBtn");
        Assert.DoesNotContain("RetryBtn", game.Dump());
    }

    [Fact]
    public void UsernameIsRefusedWhenTheValidatorRefusesItAndStoredWhenItAccepts()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        Assert.True(game.WaitUntil(() => SignedIn));
        string given = NetworkService.Instance.Username;

        var editor = OpenNameEditor(game);
        // The validator's own refusal text for "ab" becomes the expected status, so the message is
        // not written out twice; its return value is ignored.
        UsernameValidator.IsValid("ab", out string why);
        editor.NameInput.Text = "ab";
        game.Do("press SaveBtn");
        Assert.Equal(why, editor.StatusText);
        Assert.False(editor.Closed);
        // A name refused on the client leaves the username given at sign-in in place.
        Assert.Equal(given, NetworkService.Instance.Username);

        editor.NameInput.Text = "Arrow Fan";
        game.Do("press SaveBtn");
        Assert.True(game.WaitUntil(() => editor.Closed));
        Assert.Equal("Arrow Fan", NetworkService.Instance.Username);
        // The server kept it: a fresh start reads it back from the account.
        game.Restart(HomeScene);
        Assert.True(game.WaitUntil(() => SignedIn));
        Assert.Equal("Arrow Fan", NetworkService.Instance.Username);
    }

    [Fact]
    public void ANameAnotherPlayerHoldsIsRefusedByTheServer()
    {
        using var server = new ServerStandIn();
        // The inner using ends the first run before the second starts against the same server,
        // which still holds "Quiver".
        using (var first = new GameRun(HomeScene))
        {
            Assert.True(first.WaitUntil(() => SignedIn));
            Assert.True(NetworkService.Instance.TrySetUsername("Quiver"));
            Assert.True(first.WaitUntil(() => NetworkService.Instance.Username == "Quiver"));
        }

        using var second = new GameRun(HomeScene);
        Assert.True(second.WaitUntil(() => SignedIn));
        string own = NetworkService.Instance.Username;
        (bool Ok, string Message)? answer = null;
        // A true from TrySetUsername only means the request went out; the verdict arrives through
        // UsernameUpdateFinished and is captured here.
        NetworkService.Instance.UsernameUpdateFinished += (ok, message) => answer = (ok, message);
        Assert.True(NetworkService.Instance.TrySetUsername("quiver"));
        Assert.True(second.WaitUntil(() => answer != null));
        // "quiver" differs from "Quiver" only in case and is still refused as taken.
        Assert.Equal((false, "That name isn't available, try another."), answer);
        Assert.Equal(own, NetworkService.Instance.Username);
    }

    [Fact]
    public void WithTheServerStoppedTheGameShowsOfflineAndStillPlays()
    {
        using var server = new ServerStandIn();
        using var game = new GameRun(HomeScene);
        Assert.True(game.WaitUntil(() => SignedIn));
        server.Stop();
        game.Restart(HomeScene);
        Assert.True(game.WaitUntil(() => NetworkService.Instance.State == OnlineState.Offline));
        game.Do("press ProfileBtn");
        Assert.Contains("Button RetryBtn", game.Dump());
        // Scrim closes the profile card, then CtaButton must still reach a LevelScene while
        // offline.
        game.Do("press Scrim");
        game.Do("press CtaButton");
        Assert.True(game.FramesUntil(() => game.Tree.CurrentScene is LevelScene));
    }

    [Fact]
    public void HttpStatusMapsToTheFailureTheCallersHandle()
    {
        // Status 0 and 408 map to Network, 401 and 403 to Unauthenticated, and 418 to
        // InvalidArgument like 400; 429 maps to Server like 503.
        var cases = new (int Status, NakamaFailure Failure)[]
        {
            (200, NakamaFailure.None), (204, NakamaFailure.None), (0, NakamaFailure.Network),
            (408, NakamaFailure.Network), (400, NakamaFailure.InvalidArgument), (401, NakamaFailure.Unauthenticated),
            (403, NakamaFailure.Unauthenticated), (404, NakamaFailure.NotFound), (409, NakamaFailure.Conflict),
            (418, NakamaFailure.InvalidArgument), (429, NakamaFailure.Server), (503, NakamaFailure.Server),
        };
        foreach (var (status, failure) in cases)
        {
            var response = new NakamaResponse(status, "body");
            // Pairing each status with its failure makes a mismatch name the case that failed.
            Assert.Equal((status, failure), (status, response.Failure));
            Assert.Equal(failure == NakamaFailure.None, response.Ok);
        }
        // Conflict and Network each get their own text; Server falls back to the generic refusal,
        // whatever the body says.
        Assert.Equal("That name isn't available, try another.", NetworkService.UsernameRefusalText(NakamaFailure.Conflict, "taken"));
        Assert.Equal("No connection — try again later", NetworkService.UsernameRefusalText(NakamaFailure.Network, ""));
        Assert.Equal("Couldn't save the username", NetworkService.UsernameRefusalText(NakamaFailure.Server, "boom"));
    }

    [Fact]
    public void SessionRefreshIsDueShortlyBeforeExpiryAndA401ReauthenticatesOnlyAnOldSession()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Expiry in 3600 s gives 3570, so the refresh is due 30 s early; expiry in 60 s gives 30.
        // Expiry in 40 s and in 8 days both give the 3600 default.
        Assert.Equal(3570, NetworkService.RefreshDelaySec(now.AddHours(1), now, now));
        Assert.Equal(30, NetworkService.RefreshDelaySec(now.AddSeconds(60), now, now));
        Assert.Equal(3570, NetworkService.RefreshDelaySec(now.AddHours(1), null, now));
        Assert.Equal(3600, NetworkService.RefreshDelaySec(now.AddSeconds(40), now, now));
        Assert.Equal(3600, NetworkService.RefreshDelaySec(now.AddDays(8), now, now));

        // Re-auth happens only on Unauthenticated, only for a source other than "refresh", and
        // only for a session older than 60 s: 61 passes, 59 does not.
        Assert.True(NetworkService.ShouldReauth(NakamaFailure.Unauthenticated, "rpc:3", 61));
        Assert.False(NetworkService.ShouldReauth(NakamaFailure.Unauthenticated, "rpc:3", 59));
        Assert.False(NetworkService.ShouldReauth(NakamaFailure.Unauthenticated, "refresh", 600));
        Assert.False(NetworkService.ShouldReauth(NakamaFailure.Server, "rpc:3", 600));
    }

    [Fact]
    public void SessionIsReadFromTheTokenClaimsAndAnUnreadableTokenGivesNone()
    {
        // Encodes a token part as unpadded base64url, with '+' as '-' and '/' as '_'.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Builds a login body whose token has header, claims and a literal signature, plus refresh
        // token "r1".
        static string Body(string claims) => "{\"token\":\"" + Part("{\"alg\":\"HS256\"}") + "." + Part(claims) + ".sig\",\"refresh_token\":\"r1\"}";

        var session = NakamaRestClient.ParseSession(Body("{\"uid\":\"u-1\",\"exp\":1767272400,\"iat\":1767268800}"));
        Assert.NotNull(session);
        Assert.Equal(("u-1", "r1"), (session!.UserId, session.RefreshToken));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1767272400).UtcDateTime, session.ExpiresAtUtc);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1767268800).UtcDateTime, session.IssuedAtUtc);

        // A token without exp, one with two parts, one with a part that is not base64, and a body
        // that is not JSON each give null.
        Assert.Null(NakamaRestClient.ParseSession(Body("{\"uid\":\"u-1\"}")));
        Assert.Null(NakamaRestClient.ParseSession("{\"token\":\"a.b\"}"));
        Assert.Null(NakamaRestClient.ParseSession("{\"token\":\"a.%%%.c\"}"));
        Assert.Null(NakamaRestClient.ParseSession("not json"));
    }
}
