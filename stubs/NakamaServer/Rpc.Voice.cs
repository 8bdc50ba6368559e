// Part of the plain stand-in for the game's server: voice clips (the game's VoiceClips). A clip
// (μ-law bytes, 5.2 s at most) goes to a friend who added the sender back (context "friend") or to
// the other side of an active duel (context "arena:<duel id>"); both players must have voice clips
// switched on, and the recipient must not have blocked the sender. The recipient lists the clips
// waiting for them and fetches each once: the audio goes with the fetch, what is left is enough
// for a report. Clips lapse after a day; everything is in memory only.
using System.Text.Json.Nodes;
using ArrowFlow.Core;

namespace NakamaServer;

internal sealed partial class Account
{
    /// <summary>The player's voice-clips switch; off until they turn it on.</summary>
    public bool VoiceEnabled { get; set; }
}

internal sealed partial class Server
{
    /// <summary>The longest clip: 5.2 s of 16 kHz μ-law, one byte a sample.</summary>
    private const int VoiceMaxMs = 5200;
    private const int VoiceMaxBytes = 83200;

    /// <summary>How long a clip waits for its fetch.</summary>
    private static readonly TimeSpan VoiceClipLifetime = TimeSpan.FromHours(24);

    private const string VoiceFriendContext = "friend";
    private const string VoiceArenaPrefix = "arena:";

    /// <summary>Every clip still known, by id.</summary>
    internal readonly Dictionary<string, VoiceClip> VoiceClips = new();

    /// <summary>Reports filed against clips, in order.</summary>
    internal readonly List<VoiceReport> VoiceReports = new();

    [Setup]
    private void VoiceRpcs()
    {
        Rpcs.Add("voice_pref", VoicePref);
        Rpcs.Add("voice_send", VoiceSend);
        Rpcs.Add("voice_list", VoiceList);
        Rpcs.Add("voice_fetch", VoiceFetch);
        Rpcs.Add("voice_report", VoiceReportClip);
    }

    /// <summary>Reads the switch ({}), or sets it ({"enabled":bool}); answers its value.</summary>
    private JsonNode VoicePref(Account account, JsonObject body)
    {
        if (body["enabled"] is JsonValue value)
        {
            if (value.GetValueKind() is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
                throw RpcError.Refuse("enabled must be true or false");
            account.VoiceEnabled = value.GetValue<bool>();
        }
        return new JsonObject { ["enabled"] = account.VoiceEnabled };
    }

    /// <summary>
    /// Keeps a clip for its recipient. A clip the rules do not let through is answered
    /// {"ok":false,"reason":…} (too_long, voice_off, not_in_duel, not_friends, unavailable); a
    /// malformed request is refused.
    /// </summary>
    private JsonNode VoiceSend(Account account, JsonObject body)
    {
        var toId = Text(body, "to_user_id") ?? throw RpcError.Refuse("to_user_id required");
        var context = Text(body, "context") ?? throw RpcError.Refuse("context required");
        byte[] data;
        try
        {
            data = Convert.FromBase64String(Text(body, "data_b64") ?? "");
        }
        catch (FormatException)
        {
            throw RpcError.Refuse("data_b64 is not base64");
        }
        if (data.Length == 0)
            throw RpcError.Refuse("data_b64 required");
        var ms = Number(body, "ms") ?? throw RpcError.Refuse("ms required");

        if (ms > VoiceMaxMs || data.Length > VoiceMaxBytes)
            return VoiceRefusal("too_long");
        if (!account.VoiceEnabled)
            return VoiceRefusal("voice_off");
        Accounts.TryGetValue(toId, out var to);
        if (context == VoiceFriendContext)
        {
            if (to is null || !account.FriendIds.Contains(to.Id) || !to.FriendIds.Contains(account.Id))
                return VoiceRefusal("not_friends");
        }
        else if (context.StartsWith(VoiceArenaPrefix, StringComparison.Ordinal))
        {
            if (to is null || !InActiveDuel(context[VoiceArenaPrefix.Length..], account, to))
                return VoiceRefusal("not_in_duel");
        }
        else
        {
            throw RpcError.Refuse("context must be friend or arena:<duel id>");
        }
        if (!to.VoiceEnabled || to.BlockedIds.Contains(account.Id))
            return VoiceRefusal("unavailable");

        var clip = new VoiceClip(Guid.NewGuid().ToString("N"), account.Id, to.Id, context, (int)Math.Max(1, ms),
            data, Now);
        VoiceClips[clip.Id] = clip;
        return new JsonObject { ["ok"] = true, ["clip_id"] = clip.Id };
    }

    private static JsonObject VoiceRefusal(string reason) => new() { ["ok"] = false, ["reason"] = reason };

    /// <summary>Whether both accounts are the two sides of that duel and it is being played.</summary>
    private bool InActiveDuel(string duelId, Account from, Account to)
    {
        if (!Duels.TryGetValue(duelId, out var duel))
            return false;
        Settle(duel);
        return duel.Status == "active" && SideIndex(duel, from) is { } side && duel.Side(1 - side)?.AccountId == to.Id;
    }

    /// <summary>The clips waiting for the caller (not fetched, not lapsed), oldest first.</summary>
    private JsonNode VoiceList(Account account, JsonObject body)
    {
        DropLapsedClips();
        var clips = new JsonArray();
        foreach (var clip in VoiceClips.Values.Where(c => c.ToId == account.Id && c.Data is not null)
                     .OrderBy(c => c.CreatedUtc))
        {
            clips.Add(new JsonObject
            {
                ["clip_id"] = clip.Id,
                ["from_user_id"] = clip.FromId,
                ["from_username"] = Accounts.TryGetValue(clip.FromId, out var from) ? from.Username : "",
                ["context"] = clip.Context,
                ["ms"] = clip.Ms,
                ["created_at"] = new DateTimeOffset(clip.CreatedUtc).ToUnixTimeMilliseconds(),
            });
        }
        return new JsonObject { ["clips"] = clips };
    }

    /// <summary>Hands a waiting clip's audio to its recipient, once; a clip already fetched, lapsed
    /// or not theirs is not found.</summary>
    private JsonNode VoiceFetch(Account account, JsonObject body)
    {
        DropLapsedClips();
        var id = Text(body, "clip_id") ?? throw RpcError.Refuse("clip_id required");
        if (!VoiceClips.TryGetValue(id, out var clip) || clip.ToId != account.Id || clip.Data is not { } data)
            throw new RpcError(RpcError.NotFound, "clip not found");
        clip.Data = null;
        return new JsonObject
        {
            ["data_b64"] = Convert.ToBase64String(data),
            ["ms"] = clip.Ms,
            ["from_user_id"] = clip.FromId,
            ["context"] = clip.Context,
        };
    }

    /// <summary>Files a report against a clip sent to the caller, and takes the clip away; it
    /// counts toward the reports a player may file a game day (see Rpc.Friends.cs).</summary>
    private JsonNode VoiceReportClip(Account account, JsonObject body)
    {
        var id = Text(body, "clip_id") ?? throw RpcError.Refuse("clip_id required");
        if (!VoiceClips.TryGetValue(id, out var clip) || clip.ToId != account.Id)
            throw new RpcError(RpcError.NotFound, "clip not found");
        var today = GameDay.Today(Now);
        account.ReportsUtc.RemoveAll(at => GameDay.Today(at) != today);
        if (account.ReportsUtc.Count >= ReportsPerDay)
            throw new RpcError(RpcError.FailedPrecondition, "report limit reached for today");
        account.ReportsUtc.Add(Now);
        VoiceReports.Add(new VoiceReport(account.Id, clip.FromId, clip.Id, clip.Context, Text(body, "reason") ?? "", Now));
        VoiceClips.Remove(id);
        return new JsonObject { ["ok"] = true };
    }

    private void DropLapsedClips()
    {
        foreach (var lapsed in VoiceClips.Values.Where(c => c.CreatedUtc + VoiceClipLifetime <= Now).ToList())
            VoiceClips.Remove(lapsed.Id);
    }
}
