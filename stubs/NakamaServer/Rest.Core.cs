// Part of the plain stand-in for the game's server: the Nakama REST calls of NakamaRestClient
// (device sign-in, session refresh, the account, users by name).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>Session and refresh token lifetimes.</summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(7);

    /// <summary>Refresh tokens are signed apart, so a session token can't stand in for
    /// one.</summary>
    private readonly TokenSigner _refreshTokens = new();

    /// <summary>The coins a new account starts with (ARROWFLOW_NAKAMA_START_COINS).</summary>
    internal long StartCoins { get; init; }

    [Setup]
    private void CoreRoutes()
    {
        Routes.Add("POST /v2/account/authenticate/device", AuthenticateDevice);
        Routes.Add("POST /v2/account/session/refresh", RefreshSession);
        Routes.Add("GET /v2/account", request => Reply.Json(AccountJson(RequireSession(request))));
        Routes.Add("PUT /v2/account", UpdateAccount);
        Routes.Add("DELETE /v2/account", DeleteAccount);
        Routes.Add("GET /v2/user", GetUsers);
    }

    /// <summary>Signs a device in: the account of that device id, created on first use when
    /// create=true (with the username asked for, or a generated one).</summary>
    private Reply AuthenticateDevice(Request request)
    {
        RequireServerKey(request);
        var deviceId = ReadBody(request)["id"] is JsonValue id && id.TryGetValue<string>(out var text) ? text : "";
        if (deviceId.Length is < 10 or > 128)
            throw RpcError.Refuse("Device ID invalid, must be 10-128 bytes.");
        var account = Accounts.Values.FirstOrDefault(a => a.Devices.Contains(deviceId));
        var created = account is null;
        if (account is null)
        {
            if (request.Query["create"] != "true")
                throw new RpcError(RpcError.NotFound, "User account not found.");
            var username = request.Query["username"] is { Length: > 0 } asked ? asked : NewUsername();
            if (FindByUsername(username) is not null)
                throw new RpcError(RpcError.AlreadyExists, "Username is already in use.");
            account = new Account(Guid.NewGuid().ToString(), deviceId, username, Now) { StartingCoins = StartCoins };
            Accounts.Add(account.Id, account);
        }
        return Reply.Json(SessionJson(account, created));
    }

    /// <summary>Trades a refresh token of a live account for a new session.</summary>
    private Reply RefreshSession(Request request)
    {
        RequireServerKey(request);
        var token = ReadBody(request)["token"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
        var userId = _refreshTokens.Check(token, Now);
        if (userId is null || !Accounts.TryGetValue(userId, out var account))
            throw new RpcError(RpcError.Unauthenticated, "Refresh token invalid or expired.");
        return Reply.Json(SessionJson(account, false));
    }

    /// <summary>PUT /v2/account: the fields the game updates (avatar_url).</summary>
    private Reply UpdateAccount(Request request)
    {
        var account = RequireSession(request);
        if (ReadBody(request)["avatar_url"] is JsonValue avatar && avatar.TryGetValue<string>(out var url))
        {
            account.AvatarUrl = url;
            account.UpdatedUtc = Now;
        }
        return Reply.Json(new JsonObject());
    }

    /// <summary>DELETE /v2/account: the account and its device go; its tokens stop working.</summary>
    private Reply DeleteAccount(Request request)
    {
        var account = RequireSession(request);
        Accounts.Remove(account.Id);
        return Reply.Json(new JsonObject());
    }

    /// <summary>GET /v2/user?usernames=…: the users found, names matched in any case.</summary>
    private Reply GetUsers(Request request)
    {
        RequireSession(request);
        var users = new JsonArray();
        foreach (var name in request.Query.GetValues("usernames") ?? Array.Empty<string>())
        {
            if (FindByUsername(name) is { } user && !users.Any(u => u!["id"]!.GetValue<string>() == user.Id))
                users.Add(UserJson(user));
        }
        return Reply.Json(new JsonObject { ["users"] = users });
    }

    internal Account? FindByUsername(string username) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>The user record as Nakama sends it; empty fields are left out, the metadata goes
    /// as a JSON string.</summary>
    internal static JsonObject UserJson(Account account)
    {
        var user = new JsonObject
        {
            ["id"] = account.Id,
            ["username"] = account.Username,
        };
        if (account.AvatarUrl.Length > 0)
            user["avatar_url"] = account.AvatarUrl;
        user["metadata"] = account.Metadata.ToJsonString(Wire);
        user["create_time"] = account.CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
        user["update_time"] = account.UpdatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
        return user;
    }

    internal static JsonObject AccountJson(Account account) => new()
    {
        ["user"] = UserJson(account),
        ["wallet"] = "{}",
        ["devices"] = new JsonArray(account.Devices.Select(d => (JsonNode)new JsonObject { ["id"] = d }).ToArray()),
    };

    private JsonObject SessionJson(Account account, bool created) => new()
    {
        ["created"] = created,
        ["token"] = Tokens.Issue(account.Id, account.Username, Now, TokenLifetime),
        ["refresh_token"] = _refreshTokens.Issue(account.Id, account.Username, Now, RefreshLifetime),
    };

    /// <summary>Ten random letters, as Nakama makes them, not yet taken.</summary>
    private string NewUsername()
    {
        const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        string name;
        do
            name = RandomNumberGenerator.GetString(letters, 10);
        while (FindByUsername(name) is not null);
        return name;
    }

    /// <summary>A REST body as a JSON object; refused when it is not one.</summary>
    private static JsonObject ReadBody(Request request)
    {
        try
        {
            return JsonNode.Parse(request.Body) as JsonObject ?? throw RpcError.Refuse("body must be a JSON object");
        }
        catch (JsonException)
        {
            throw RpcError.Refuse("body is not JSON");
        }
    }
}
