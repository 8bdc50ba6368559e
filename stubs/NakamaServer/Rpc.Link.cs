// Part of the plain stand-in for the game's server: linking devices to one account (the game's
// LinkDeviceClient). A device of an account makes an eight-digit code (link_create_code); another
// device checks it (link_redeem, confirm=false: the account's name) and then redeems it
// (confirm=true): that device id moves onto the account, so its next device sign-in is that
// account, and the reply carries the account's level bests. link_status tells how many devices
// share the account and whether another one joined since this device last asked with ack;
// link_sign_out_others takes the other device ids off the account (their next sign-in starts a
// new account).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>How long a link code stays good.</summary>
    private static readonly TimeSpan LinkCodeLifetime = TimeSpan.FromHours(1);

    /// <summary>Wrong codes a player may type before a wait, and that wait.</summary>
    private const int LinkMissesAllowed = 5;
    private static readonly TimeSpan LinkLockout = TimeSpan.FromMinutes(15);

    /// <summary>How long a device that joined through a code must wait before signing the
    /// others out.</summary>
    private static readonly TimeSpan LinkSignOutCooldown = TimeSpan.FromHours(24);

    /// <summary>gRPC RESOURCE_EXHAUSTED, the status of a lockout.</summary>
    private const int ResourceExhausted = 8;

    /// <summary>Live link codes: code → the account it links to and when it lapses.</summary>
    internal readonly Dictionary<string, (string AccountId, DateTime ExpiresUtc)> LinkCodes = new();

    [Setup]
    private void LinkRpcs()
    {
        Rpcs.Add("link_create_code", LinkCreateCode);
        Rpcs.Add("link_redeem", LinkRedeem);
        Rpcs.Add("link_status", LinkStatus);
        Rpcs.Add("link_sign_out_others", LinkSignOutOthers);
    }

    /// <summary>A fresh code for the caller's account; an earlier code of the account stops
    /// working.</summary>
    private JsonNode LinkCreateCode(Account account, JsonObject body)
    {
        RequireOwnDevice(account, body);
        foreach (var old in LinkCodes.Where(c => c.Value.AccountId == account.Id).Select(c => c.Key).ToList())
            LinkCodes.Remove(old);
        string code;
        do
            code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("00000000");
        while (LinkCodes.ContainsKey(code));
        var expires = Now + LinkCodeLifetime;
        LinkCodes[code] = (account.Id, expires);
        return new JsonObject
        {
            ["code"] = code,
            ["expires_in"] = (long)LinkCodeLifetime.TotalSeconds,
            ["expires_at"] = new DateTimeOffset(expires).ToUnixTimeMilliseconds(),
        };
    }

    /// <summary>Checks (confirm=false) or redeems (confirm=true) a code for the calling device.
    /// A wrong, lapsed or own code reads the same: invalid_code.</summary>
    private JsonNode LinkRedeem(Account account, JsonObject body)
    {
        var deviceId = RequireOwnDevice(account, body);
        account.LinkMisses.RemoveAll(at => at + LinkLockout <= Now);
        if (account.LinkMisses.Count >= LinkMissesAllowed)
        {
            var minutes = (int)Math.Ceiling((account.LinkMisses[0] + LinkLockout - Now).TotalMinutes);
            throw new RpcError(ResourceExhausted, "too_many_tries:" + Math.Max(1, minutes));
        }
        var code = Text(body, "code") ?? "";
        if (!LinkCodes.TryGetValue(code, out var offer) || offer.ExpiresUtc <= Now
            || offer.AccountId == account.Id || !Accounts.TryGetValue(offer.AccountId, out var owner))
        {
            account.LinkMisses.Add(Now);
            throw new RpcError(RpcError.NotFound, "invalid_code");
        }
        if (!Flag(body, "confirm"))
            return new JsonObject { ["name"] = owner.Username, ["linked"] = false, ["levels"] = null };

        LinkCodes.Remove(code);
        account.Devices.Remove(deviceId);
        owner.Devices.Add(deviceId);
        owner.DeviceJoinedUtc[deviceId] = Now;
        owner.JoinSerial++;
        // The joining device knows it joined; the others learn it on their next status ask.
        owner.JoinsSeen[deviceId] = owner.JoinSerial;
        owner.UpdatedUtc = Now;
        var levels = new JsonArray(owner.BestStars.OrderBy(b => b.Key)
            .Select(b => (JsonNode)new JsonObject { ["id"] = b.Key, ["stars"] = b.Value }).ToArray());
        return new JsonObject { ["name"] = owner.Username, ["linked"] = true, ["levels"] = levels };
    }

    /// <summary>The account's device count, and whether another device joined since this one
    /// last asked with ack=true.</summary>
    private JsonNode LinkStatus(Account account, JsonObject body)
    {
        var deviceId = RequireOwnDevice(account, body);
        var joined = account.JoinSerial > account.JoinsSeen.GetValueOrDefault(deviceId);
        if (Flag(body, "ack"))
            account.JoinsSeen[deviceId] = account.JoinSerial;
        return new JsonObject { ["devices"] = account.Devices.Count, ["joined"] = joined };
    }

    /// <summary>Takes every other device off the account; refused for a day after this device
    /// joined through a code.</summary>
    private JsonNode LinkSignOutOthers(Account account, JsonObject body)
    {
        var deviceId = RequireOwnDevice(account, body);
        if (account.DeviceJoinedUtc.TryGetValue(deviceId, out var joinedAt) && joinedAt + LinkSignOutCooldown > Now)
            throw new RpcError(RpcError.FailedPrecondition, "link_cooldown");
        var removed = account.Devices.RemoveAll(d => d != deviceId);
        account.UpdatedUtc = Now;
        return new JsonObject { ["removed"] = removed };
    }

    /// <summary>The request's device_id, which must be one of the caller's own devices.</summary>
    private static string RequireOwnDevice(Account account, JsonObject body)
    {
        var deviceId = Text(body, "device_id") ?? "";
        if (!account.Devices.Contains(deviceId))
            throw RpcError.Refuse("invalid_device");
        return deviceId;
    }
}

internal sealed partial class Account
{
    private List<string>? _devices;

    /// <summary>The device ids that sign in to this account: the one it was made with, then
    /// those linked to it by code.</summary>
    public List<string> Devices => _devices ??= new List<string> { DeviceId };

    /// <summary>When each linked device joined through a code.</summary>
    public Dictionary<string, DateTime> DeviceJoinedUtc { get; } = new();

    /// <summary>How many devices have joined through a code, and how many of those each device
    /// has acknowledged.</summary>
    public int JoinSerial { get; set; }
    public Dictionary<string, int> JoinsSeen { get; } = new();

    /// <summary>Wrong link codes typed lately.</summary>
    public List<DateTime> LinkMisses { get; } = new();
}
