using System;
using System.Globalization;
using System.Text.Json;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The client side of linking devices to one account: a code made on one device
/// (link_create_code), checked and then redeemed on another (link_redeem, first unconfirmed,
/// then confirmed), how many devices share the account (link_status), and signing the other
/// devices out (link_sign_out_others). Every call carries this device's id. A confirmed redeem
/// moves this device onto the account: its level bests replace this device's and the network
/// layer signs in again as that player.
/// </summary>
internal static class LinkDeviceClient
{
    /// <summary>What a link call came back with. Message is the player-facing wording of a
    /// failure; Code and ExpiresInSec belong to a made code, Name to a redeemed one.</summary>
    internal sealed record Result(bool Ok, string Message, string Code = "", int ExpiresInSec = 0, string Name = "");

    /// How long after joining through a code this device may not sign the others out.
    private static readonly TimeSpan JoinCooldown = TimeSpan.FromHours(24);

    internal const string JoinedToast = "A new device joined your account.";
    internal const string WrongCode = "That code didn't work. Check it and try again.";
    internal const string Cooldown = "For safety, a newly linked device can sign out others after 24 hours.";

    private static readonly string JoinedAtPath = UserPath.For("link_joined_at.txt");

    /// <summary>The account's device count from the last status read; null until one is
    /// known, and again after this device switched account.</summary>
    internal static int? KnownDevices { get; private set; }

    /// <summary>The device count became known or changed.</summary>
    internal static event Action? DevicesChanged;

    private static bool _statusInFlight;
    private static DateTimeOffset? _joinedAt;
    private static bool _joinedLoaded;

    // Test seams.
    internal static string? DeviceIdForTest;
    internal static Func<DateTimeOffset>? UtcNowForTest;
    internal static string JoinedAtPathForTest => JoinedAtPath;

    private static DateTimeOffset UtcNow => UtcNowForTest?.Invoke() ?? DateTimeOffset.UtcNow;

    private static string DeviceId => DeviceIdForTest ?? NetworkService.ReadDeviceId() ?? "";

    /// <summary>Asks the server for a fresh code. False when the request never went out (the
    /// callback then never runs).</summary>
    internal static bool CreateCode(Action<Result> onDone) =>
        OnlineEconomy.Rpc("link_create_code", DevicePayload(), response =>
        {
            if (!response.Ok)
            {
                onDone(Fail(response));
                return;
            }
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;
                onDone(new Result(true, "", Str(root, "code"), (int)Math.Max(0, Num(root, "expires_in"))));
            }
            catch (JsonException)
            {
                onDone(new Result(false, ErrorMessage(new NakamaResponse(NakamaFailure.Unknown, response.Body))));
            }
        });

    /// <summary>Checks a code without acting on it: the account's name for the warning.</summary>
    internal static bool Preview(string digits, Action<Result> onDone) =>
        OnlineEconomy.Rpc("link_redeem", RedeemPayload(digits, confirm: false), response =>
            onDone(response.Ok
                ? new Result(true, "", Name: ReadName(response.Body))
                : Fail(response)));

    /// <summary>Redeems a code for good: this device joins that account. The account's level
    /// bests replace this device's (a body without a levels row keeps them), the join time is
    /// remembered, and the network layer signs in again as that player.</summary>
    internal static bool Switch(string digits, Action<Result> onDone) =>
        OnlineEconomy.Rpc("link_redeem", RedeemPayload(digits, confirm: true), response =>
        {
            if (!response.Ok)
            {
                onDone(Fail(response));
                return;
            }
            string name = "";
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;
                name = Str(root, "name");
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("levels", out var levels)
                    && levels.ValueKind == JsonValueKind.Array)
                    ApplyLevels(levels);
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("linked", out var linked) && linked.ValueKind == JsonValueKind.True)
                    RememberJoin(UtcNow);
            }
            catch (JsonException)
            {
                // An unreadable body still means the server took the switch; the local
                // progress stays as it was.
            }
            KnownDevices = null;
            NetworkService.Instance?.ReauthenticateAfterLink();
            DevicesChanged?.Invoke();
            onDone(new Result(true, "", Name: name));
        });

    /// <summary>Signs every other device of the account out.</summary>
    internal static bool SignOutOthers(Action<Result> onDone) =>
        OnlineEconomy.Rpc("link_sign_out_others", DevicePayload(), response =>
        {
            if (!response.Ok)
            {
                onDone(Fail(response));
                return;
            }
            KnownDevices = 1;
            DevicesChanged?.Invoke();
            onDone(new Result(true, ""));
        });

    /// <summary>Reads the device count, unless it is already known or a read is on its
    /// way.</summary>
    internal static void RefreshStatus()
    {
        if (KnownDevices.HasValue) return;
        RequestStatus(ack: false);
    }

    /// <summary>On sign-in: asks, acknowledging, whether another device joined the account
    /// since, and says so when one did.</summary>
    internal static void CheckJoinedNotice() => RequestStatus(ack: true);

    private static void RequestStatus(bool ack)
    {
        if (_statusInFlight) return;
        _statusInFlight = true;
        string payload = "{\"device_id\":\"" + JsonEncodedText.Encode(DeviceId) + "\",\"ack\":"
            + (ack ? "true" : "false") + "}";
        if (!OnlineEconomy.Rpc("link_status", payload, response =>
        {
            _statusInFlight = false;
            if (!response.Ok) return;
            bool joined;
            try
            {
                using var doc = JsonDocument.Parse(response.Body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                if (root.TryGetProperty("devices", out var devices)
                    && devices.ValueKind == JsonValueKind.Number && devices.TryGetInt32(out int count))
                    KnownDevices = count;
                joined = root.TryGetProperty("joined", out var j) && j.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { return; }
            DevicesChanged?.Invoke();
            if (ack && joined) InfoToast.Show(JoinedToast);
        }))
        {
            _statusInFlight = false;
        }
    }

    /// <summary>Whether this device joined its account through a code within the last
    /// day. A missing or unreadable saved time counts as no recent join.</summary>
    internal static bool JoinedRecently()
    {
        if (!_joinedLoaded)
        {
            _joinedLoaded = true;
            _joinedAt = DateTimeOffset.TryParse(SafeFile.ReadText(JoinedAtPath)?.Trim(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
        }
        return _joinedAt is { } joinedAt && UtcNow - joinedAt < JoinCooldown;
    }

    private static void RememberJoin(DateTimeOffset at)
    {
        _joinedAt = at;
        _joinedLoaded = true;
        SafeFile.WriteAtomicText(JoinedAtPath, at.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>The account's level bests replace this device's; rows with an id outside the
    /// authored levels or without stars are dropped.</summary>
    private static void ApplyLevels(JsonElement levels)
    {
        var progress = Progress.Instance;
        if (progress == null) return;
        progress.ResetProgress();
        foreach (var row in levels.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            long id = Num(row, "id");
            long stars = Num(row, "stars");
            if (id < 1 || id > AuthoredLevels.LastId || stars < 1) continue;
            progress.ReportCompletion((int)id, (int)Math.Min(3, stars), RunMode.Softcore);
        }
    }

    /// <summary>The wording for a refused link call. A wrong code reads the same whatever the
    /// reason, so it never tells whether a code exists.</summary>
    internal static string ErrorMessage(NakamaResponse response)
    {
        string reason = Reason(response.Body);
        if (reason == "invalid_code") return WrongCode;
        if (reason.StartsWith("too_many_tries", StringComparison.Ordinal))
        {
            int colon = reason.IndexOf(':');
            int minutes = colon >= 0 && int.TryParse(reason.AsSpan(colon + 1), NumberStyles.None,
                CultureInfo.InvariantCulture, out int m) ? m : 1;
            return LinkCode.WaitText(minutes);
        }
        return reason switch
        {
            "link_unavailable" => "Linking isn't available right now. Try again later.",
            "invalid_device" => "This device can't be linked right now.",
            "link_cooldown" => Cooldown,
            _ => response.Failure switch
            {
                NakamaFailure.Network => "No connection — try again",
                NakamaFailure.Unauthenticated => "Not connected — try again later",
                _ => "Couldn't link this device",
            },
        };
    }

    /// The "message" of a Nakama error body, or "".
    private static string Reason(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return Str(doc.RootElement, "message");
        }
        catch (JsonException) { return ""; }
    }

    private static Result Fail(NakamaResponse response) => new(false, ErrorMessage(response));

    private static string ReadName(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return Str(doc.RootElement, "name");
        }
        catch (JsonException) { return ""; }
    }

    private static string DevicePayload() =>
        "{\"device_id\":\"" + JsonEncodedText.Encode(DeviceId) + "\"}";

    private static string RedeemPayload(string digits, bool confirm) =>
        "{\"code\":\"" + JsonEncodedText.Encode(LinkCode.Normalize(digits)) + "\",\"device_id\":\""
        + JsonEncodedText.Encode(DeviceId) + "\",\"confirm\":" + (confirm ? "true" : "false") + "}";

    private static string Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    private static long Num(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out long n) ? n : 0;

    // Test seams.
    internal static void ForgetStatusForTest()
    {
        KnownDevices = null;
        _statusInFlight = false;
    }

    internal static void ForgetJoinedForTest()
    {
        _joinedAt = null;
        _joinedLoaded = false;
    }
}
