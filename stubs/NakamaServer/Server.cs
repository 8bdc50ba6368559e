// A plain stand-in for the game's server (Nakama with the game's server module). It answers the
// Nakama REST calls the game's NakamaRestClient makes and the RPCs the game sends, keeps every
// account in memory (nothing survives a restart) and computes each answer from the request and
// that state. It is not Nakama and not the game's real server module: the rules only the server
// knows are kept plain.
//
// How to add an RPC (no need to touch this file):
//   1. Add a file `Rpc.<Area>.cs` holding `internal sealed partial class Server { ... }`.
//   2. In it, write one parameterless method marked `[Setup]` that fills the registries:
//          [Setup]
//          private void EconomyRpcs()
//          {
//              Rpcs.Add("purchase", Purchase);
//          }
//          private JsonNode Purchase(Account account, JsonObject body) { ... }
//      A handler gets the caller's account and the RPC payload (an empty object when none was
//      sent) and returns the reply body; it refuses with `throw RpcError.Refuse("not enough
//      coins")` (HTTP 400) or `new RpcError(RpcError.NotFound, "...")` etc. Rpcs.Add throws on a
//      repeated id, so two areas can't claim the same RPC unnoticed.
//   3. State: add fields to `partial class Account` (per player) or to `partial class Server`
//      (shared, e.g. duels by code) in your own file. Requests are handled one at a time, so no
//      locking is needed.
//   Other registries: `Routes` ("POST /api/feedback" → handler) for plain HTTP endpoints,
//   `WalletParts` to add fields to every wallet body (WalletJson), `ClearParts` to add fields to
//   a validated submit_level_result reply (league points, duel progress…).
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace NakamaServer;

internal delegate JsonNode RpcHandler(Account account, JsonObject body);

internal delegate Reply RouteHandler(Request request);

internal sealed partial class Server
{
    private const string RpcPrefix = "/v2/rpc/";

    private readonly string _serverKey;

    /// <summary>RPC id → handler.</summary>
    internal readonly Dictionary<string, RpcHandler> Rpcs = new();

    /// <summary>"METHOD /path" → handler.</summary>
    internal readonly Dictionary<string, RouteHandler> Routes = new();

    /// <summary>Each adds its fields to every wallet body.</summary>
    internal readonly List<Action<Account, JsonObject>> WalletParts = new();

    /// <summary>Each adds its fields to a validated submit_level_result reply.</summary>
    internal readonly List<Action<Account, Run, JsonObject>> ClearParts = new();

    /// <summary>Every account, by id.</summary>
    internal readonly Dictionary<string, Account> Accounts = new();

    /// <summary>Signs and checks session tokens.</summary>
    internal readonly TokenSigner Tokens = new();

    public Server(string serverKey)
    {
        _serverKey = serverKey;
        var setups = GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.GetCustomAttribute<SetupAttribute>() is not null)
            .OrderBy(m => m.Name, StringComparer.Ordinal);
        foreach (var setup in setups)
            setup.Invoke(this, null);
    }

    /// <summary>How every body is written: non-ASCII and quotes stay readable.</summary>
    internal static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The clock every rule reads: the real one, moved ahead by the days a `days N` command
    /// on standard input asked for (Program.cs).</summary>
    internal static DateTime Now => DateTime.UtcNow + Ahead;

    internal static TimeSpan Ahead { get; set; }

    public async Task RunAsync(string prefix, CancellationToken stop)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"NakamaServer stand-in listening on {prefix} ({Rpcs.Count} rpcs: {string.Join(", ", Rpcs.Keys.Order())})");
        using var registration = stop.Register(listener.Stop);
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                break;
            }
            // One request at a time: handlers share the accounts without locks.
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var http = context.Request;
        string body;
        using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        var request = new Request(http.HttpMethod, http.Url!.AbsolutePath, http.QueryString,
            http.Headers["Authorization"], body);
        Reply reply;
        try
        {
            reply = Dispatch(request);
        }
        catch (RpcError e)
        {
            reply = Error(e);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{request.Method} {request.Path}: {e}");
            reply = Error(new RpcError(RpcError.Internal, "internal error: " + e.Message));
        }
        Console.WriteLine($"{request.Method} {request.Path} → {reply.Status}");
        var bytes = Encoding.UTF8.GetBytes(reply.Body);
        var response = context.Response;
        response.StatusCode = reply.Status;
        response.ContentType = reply.ContentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private Reply Dispatch(Request request)
    {
        if (Routes.TryGetValue(request.Method + " " + request.Path, out var route))
            return route(request);
        if (request.Method == "POST" && request.Path.StartsWith(RpcPrefix, StringComparison.Ordinal))
            return CallRpc(Uri.UnescapeDataString(request.Path[RpcPrefix.Length..]), request);
        throw new RpcError(RpcError.NotFound, "Not Found");
    }

    /// <summary>POST /v2/rpc/{id}: the body is the payload as a JSON string; the reply goes back
    /// as a JSON string in "payload".</summary>
    private Reply CallRpc(string id, Request request)
    {
        var account = RequireSession(request);
        if (!Rpcs.TryGetValue(id, out var handler))
            throw new RpcError(RpcError.NotFound, "RPC function not found");
        string payload;
        try
        {
            payload = JsonNode.Parse(request.Body)?.GetValue<string>()
                ?? throw RpcError.Refuse("Unable to unmarshal payload");
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            throw RpcError.Refuse("Unable to unmarshal payload");
        }
        JsonObject body;
        try
        {
            body = payload.Length == 0 ? new JsonObject() : JsonNode.Parse(payload) as JsonObject
                ?? throw RpcError.Refuse("payload must be a JSON object");
        }
        catch (JsonException)
        {
            throw RpcError.Refuse("payload is not JSON");
        }
        var result = handler(account, body);
        return Reply.Json(new JsonObject { ["id"] = id, ["payload"] = result.ToJsonString(Wire) });
    }

    /// <summary>The account of the request's bearer token. A missing, forged or expired token is
    /// refused as unauthenticated; a token whose account was deleted as not found.</summary>
    internal Account RequireSession(Request request)
    {
        const string scheme = "Bearer ";
        var auth = request.Authorization;
        var userId = auth is not null && auth.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
            ? Tokens.Check(auth[scheme.Length..].Trim(), Now)
            : null;
        if (userId is null)
            throw new RpcError(RpcError.Unauthenticated, "Auth token invalid");
        return Accounts.TryGetValue(userId, out var account)
            ? account
            : throw new RpcError(RpcError.NotFound, "Account not found.");
    }

    /// <summary>Sign-in and refresh carry the server key as the basic-auth user name.</summary>
    internal void RequireServerKey(Request request)
    {
        const string scheme = "Basic ";
        var auth = request.Authorization;
        string? key = null;
        if (auth is not null && auth.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[scheme.Length..].Trim()));
                key = pair.Split(':', 2)[0];
            }
            catch (FormatException)
            {
            }
        }
        if (key != _serverKey)
            throw new RpcError(RpcError.Unauthenticated, "Server key invalid");
    }

    /// <summary>Every wallet field the game reads, plus what the WalletParts add.</summary>
    internal JsonObject WalletJson(Account account)
    {
        account.SettleHearts(Now);
        var wallet = new JsonObject
        {
            ["coins"] = account.Coins,
            ["hearts"] = account.Hearts,
            ["shields"] = account.Shields,
            ["heart_cap"] = Account.HeartCap,
            ["next_heart_in_ms"] = account.NextHeartInMs(Now),
            ["name_changes"] = account.NameChanges,
            ["guidance_plus"] = account.GuidancePlus,
            ["par_freeze"] = account.ParFreeze,
            ["mistake_eraser"] = account.MistakeEraser,
        };
        if (account.Tickets is { } tickets)
            wallet["tickets"] = tickets;
        foreach (var part in WalletParts)
            part(account, wallet);
        return wallet;
    }

    /// <summary>A string field of a request body; null when absent or not a string.</summary>
    internal static string? Text(JsonObject body, string key) =>
        body[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A whole-number field of a request body; null when absent or not a whole
    /// number.</summary>
    internal static long? Number(JsonObject body, string key) =>
        body[key] is JsonValue value && value.GetValueKind() == JsonValueKind.Number
        && long.TryParse(value.ToJsonString(), out var number) ? number : null;

    /// <summary>A true/false field of a request body; false when absent.</summary>
    internal static bool Flag(JsonObject body, string key) =>
        body[key] is JsonValue value && value.GetValueKind() == JsonValueKind.True;

    /// <summary>The error body Nakama sends.</summary>
    private static Reply Error(RpcError error) =>
        new(error.HttpStatus, new JsonObject
        {
            ["error"] = error.Message,
            ["code"] = error.Code,
            ["message"] = error.Message,
        }.ToJsonString(Wire));
}
