using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ArrowFlow.UI;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The transport to the Nakama server over its REST API (v2). Sign-in and refresh authenticate
/// with the server key as basic auth; every other call carries the session token as a bearer
/// token. Every call ends in a <see cref="NakamaResponse"/>: a thrown transport error becomes
/// <c>Network</c>, a cancelled token <c>Cancelled</c>. The static helpers build the request
/// bodies and read the response bodies.
/// </summary>
internal sealed class NakamaRestClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private const string JsonType = "application/json";

    private readonly NakamaEndpoint _endpoint;
    private readonly HttpClient _http;
    private readonly AuthenticationHeaderValue _serverKeyAuth;

    public NakamaRestClient(NakamaEndpoint endpoint)
    {
        _endpoint = endpoint;
        _http = new HttpClient { Timeout = RequestTimeout };
        // Nakama takes the server key as the basic-auth user name with an empty password.
        _serverKeyAuth = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(endpoint.ServerKey + ":")));
    }

    /// <summary>Signs in with the device id, creating the account on first use. The server picks
    /// the username of a new account.</summary>
    public Task<NakamaResponse> AuthenticateDeviceAsync(string deviceId, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "v2/account/authenticate/device?create=true&username=",
            _serverKeyAuth, "{\"id\":\"" + JsonEncodedText.Encode(deviceId) + "\"}", ct);

    /// <summary>Trades the refresh token for a new session.</summary>
    public Task<NakamaResponse> RefreshSessionAsync(string refreshToken, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "v2/account/session/refresh",
            _serverKeyAuth, "{\"token\":\"" + JsonEncodedText.Encode(refreshToken) + "\"}", ct);

    public Task<NakamaResponse> GetAccountAsync(string token, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, "v2/account", Bearer(token), null, ct);

    /// <summary>Stores <paramref name="avatarValue"/> as the account's avatar_url.</summary>
    public Task<NakamaResponse> UpdateAvatarAsync(string token, string avatarValue, CancellationToken ct) =>
        SendAsync(HttpMethod.Put, "v2/account", Bearer(token), AvatarPayload(avatarValue), ct);

    public Task<NakamaResponse> DeleteAccountAsync(string token, CancellationToken ct) =>
        SendAsync(HttpMethod.Delete, "v2/account", Bearer(token), null, ct);

    /// <summary>Looks accounts up by username; names that match no account are left out of the
    /// answer.</summary>
    public Task<NakamaResponse> GetUsersByNameAsync(string token, IReadOnlyList<string> usernames,
        CancellationToken ct)
    {
        var query = new StringBuilder("v2/user");
        for (int i = 0; i < usernames.Count; i++)
            query.Append(i == 0 ? '?' : '&').Append("usernames=").Append(Uri.EscapeDataString(usernames[i]));
        return SendAsync(HttpMethod.Get, query.ToString(), Bearer(token), null, ct);
    }

    /// <summary>Calls a server RPC. The payload travels as a JSON string, and a successful
    /// response's body is the RPC's own reply, unwrapped.</summary>
    public async Task<NakamaResponse> RpcAsync(string token, string rpcId, string payloadJson,
        CancellationToken ct)
    {
        var response = await SendAsync(HttpMethod.Post, "v2/rpc/" + Uri.EscapeDataString(rpcId),
            Bearer(token), "\"" + JsonEncodedText.Encode(payloadJson) + "\"", ct).ConfigureAwait(false);
        if (!response.Ok)
            return response;
        var payload = ParseRpcPayload(response.Body);
        return payload is null
            ? new NakamaResponse(NakamaFailure.Server, "unreadable rpc response: " + response.Body)
            : new NakamaResponse(NakamaFailure.None, payload);
    }

    private static AuthenticationHeaderValue Bearer(string token) => new("Bearer", token);

    private async Task<NakamaResponse> SendAsync(HttpMethod method, string path,
        AuthenticationHeaderValue auth, string? body, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(_endpoint.BaseUri, path));
            request.Headers.Authorization = auth;
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonType));
            if (body is not null)
                request.Content = new StringContent(body, Encoding.UTF8, JsonType);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new NakamaResponse((int)response.StatusCode, text);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new NakamaResponse(NakamaFailure.Cancelled, "cancelled");
        }
        catch (OperationCanceledException)
        {
            // Not our token: the client's own timeout ran out.
            return new NakamaResponse(NakamaFailure.Network, "timed out");
        }
        catch (HttpRequestException e)
        {
            return new NakamaResponse(NakamaFailure.Network, e.Message);
        }
    }

    /// <summary>The set_username RPC body.</summary>
    public static string SetUsernamePayload(string name) =>
        "{\"username\":\"" + JsonEncodedText.Encode(name) + "\"}";

    /// <summary>The account update body: Nakama's own {"avatar_url": ...}.</summary>
    public static string AvatarPayload(string avatarValue) =>
        "{\"avatar_url\":\"" + JsonEncodedText.Encode(avatarValue) + "\"}";

    /// <summary>The avatar and frame the account's avatar_url names; (0, 0) for an account
    /// without one or an unreadable body.</summary>
    public static (int AvatarId, int FrameId) ParseLook(string accountJson) =>
        ReadAccount(accountJson) is { } user ? AvatarArt.ParseServerValue(user.AvatarUrl) : (0, 0);

    /// <summary>The avatar half of <see cref="ParseLook"/>.</summary>
    public static int ParseAvatarId(string accountJson) => ParseLook(accountJson).AvatarId;

    /// <summary>The account's username, or null when the body has none.</summary>
    public static string? ParseUsername(string accountJson) => ReadAccount(accountJson)?.Username;

    /// <summary>
    /// The unix time in the account metadata's "name_released_at": when the server released the
    /// player's name. 0 when there is none or the body can't be read.
    /// </summary>
    public static long ParseNameReleasedAt(string accountJson)
    {
        var metadata = ReadAccount(accountJson)?.Metadata;
        if (string.IsNullOrEmpty(metadata))
            return 0;
        try
        {
            using var doc = JsonDocument.Parse(metadata);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("name_released_at", out var at)
                && at.TryGetInt64(out var seconds)
                ? seconds
                : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads a sign-in or refresh body into a session. The account id and the expiry come from
    /// the token's own claims (uid, exp, iat). Null when the body, the token or those claims can't
    /// be read.
    /// </summary>
    public static NakamaSession? ParseSession(string json)
    {
        SessionResponse? body;
        try { body = JsonSerializer.Deserialize(json, NakamaJsonContext.Default.SessionResponse); }
        catch (JsonException) { return null; }
        if (string.IsNullOrEmpty(body?.Token))
            return null;
        var parts = body.Token.Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            using var claims = JsonDocument.Parse(FromBase64Url(parts[1]));
            var root = claims.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("uid", out var uid) || uid.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var expSeconds))
                return null;
            DateTime? issued = root.TryGetProperty("iat", out var iat) && iat.TryGetInt64(out var iatSeconds)
                ? DateTimeOffset.FromUnixTimeSeconds(iatSeconds).UtcDateTime
                : null;
            return new NakamaSession(body.Token, body.RefreshToken ?? "", uid.GetString()!,
                DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime, issued);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The get-users body as username → (avatar, frame), the names in any case.
    /// Empty for an unreadable body.</summary>
    public static Dictionary<string, (int AvatarId, int FrameId)> ParseUserLooks(string usersJson)
    {
        var looks = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        UsersResponse? body;
        try { body = JsonSerializer.Deserialize(usersJson, NakamaJsonContext.Default.UsersResponse); }
        catch (JsonException) { return looks; }
        foreach (var user in body?.Users ?? new List<NakamaUser>())
        {
            if (!string.IsNullOrEmpty(user.Username))
                looks[user.Username] = AvatarArt.ParseServerValue(user.AvatarUrl);
        }
        return looks;
    }

    /// <summary>The get-users body as username → avatar id.</summary>
    public static Dictionary<string, int> ParseUserAvatars(string usersJson)
    {
        var avatars = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, look) in ParseUserLooks(usersJson))
            avatars[name] = look.AvatarId;
        return avatars;
    }

    /// <summary>The get-users body as username → frame id.</summary>
    public static Dictionary<string, int> ParseUserFrames(string usersJson)
    {
        var frames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, look) in ParseUserLooks(usersJson))
            frames[name] = look.FrameId;
        return frames;
    }

    /// <summary>The RPC reply inside an RPC response body; "" when the RPC replied nothing, null
    /// when the body can't be read.</summary>
    public static string? ParseRpcPayload(string json)
    {
        try
        {
            var body = JsonSerializer.Deserialize(json, NakamaJsonContext.Default.RpcResponse);
            return body is null ? null : body.Payload ?? "";
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static NakamaUser? ReadAccount(string accountJson)
    {
        try { return JsonSerializer.Deserialize(accountJson, NakamaJsonContext.Default.AccountResponse)?.User; }
        catch (JsonException) { return null; }
    }

    private static byte[] FromBase64Url(string segment)
    {
        var base64 = segment.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
