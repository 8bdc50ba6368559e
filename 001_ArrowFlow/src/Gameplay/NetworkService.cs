using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The Nakama connection, process-wide. Signs the device in, keeps the
/// session fresh, owns the username and avatar, and runs every server call
/// off the main thread.
///
/// Offline is a normal outcome, not an error: failures end at
/// `State = Offline` with the cause in a <c>GD.PushWarning</c>.
/// </summary>
public partial class NetworkService : Node
{
    [Signal]
    public delegate void RequestCompletedEventHandler(string requestName, bool ok, string payload);

    [Signal]
    public delegate void OnlineStateChangedEventHandler();

    [Signal]
    public delegate void UsernameUpdateFinishedEventHandler(bool ok, string message);

    internal enum DeviceIdResult
    {
        Loaded,
        Created,
        Unreadable,
        Invalid,
        WriteFailed,
    }

    private const double FirstRetrySec = 2;
    private const double MaxRetrySec = 60;
    private const double RefreshMarginSec = 30;
    private const double MinRefreshDelaySec = 5;
    private const double MinSaneLifetimeSec = 60;
    private const double MaxSaneLifetimeSec = 604800;
    private const double FallbackRefreshSec = 3600;
    private const double MinReauthSessionAgeSec = 60;
    private const string SetAvatarKind = "set_avatar:";

    public static NetworkService? Instance { get; private set; }

    internal static readonly string DeviceIdPath = UserPath.For("device_id.txt");

    internal static Func<string, bool>? SetAvatarForTest;
    internal static Func<IReadOnlyList<string>, Action<NakamaResponse>, bool>? GetUsersForTest;
    internal static Func<string, string, Action<NakamaResponse>, bool>? FriendRpcForTest;
    internal static Func<string, string, Action<NakamaResponse>, bool>? VoiceRpcForTest;
    internal static Func<Action<NakamaResponse>, bool>? DeleteAccountForTest;
    internal static string? DeviceIdPathForTest;

    private static int _requestsStarted;

    private NakamaRestClient? _rest;
    private NakamaSession? _session;
    private DateTime _sessionReceivedUtc;
    private DateTime _refreshDueUtc;
    private bool _refreshInFlight;
    private int _refreshSerial;
    private double _retryDelaySec = FirstRetrySec;
    private int _generation;
    private int _nextRpcId;
    private CancellationTokenSource _cts = new();
    private readonly SignInRetryGate _signInGate = new();
    private readonly Dictionary<int, Action<NakamaResponse>> _rpcCallbacks = new();
    private readonly OnlineToasts _toasts = new();
    private Action<NakamaResponse>? _deleteCallback;
    private string? _pendingToast;
    private bool _pendingToastIsOffline;

    /// <summary>How the account stands; <c>Unavailable</c> until something
    /// is known.</summary>
    public OnlineState State { get; private set; } = OnlineState.Unavailable;

    /// <summary>
    /// True once a device sign-in has succeeded and we hold a session, i.e.
    /// the player is in <c>OnlineState.Online</c>.
    /// </summary>
    public bool IsAuthenticated => State == OnlineState.Online && _session is not null;

    /// <summary>True when the config was refused, not merely missing.</summary>
    public bool ConfigRefused => ConfigRefusal is not null;

    /// <summary>The human wording a malformed config produced; null when the
    /// config was merely missing.</summary>
    public string? ConfigRefusal { get; private set; }

    /// <summary>The server's username for this player; empty until the
    /// account has been fetched, and after the account is dropped.</summary>
    public string Username { get; private set; } = "";

    /// <summary>
    /// Unix time before which <see cref="Username"/> must not change; 0 when
    /// there is no hold. Read from the account response.
    /// </summary>
    public long NameReleasedAt { get; private set; }

    /// <summary>How many transport requests have been started this process
    /// run.</summary>
    public static int RequestsStarted => Volatile.Read(ref _requestsStarted);

    /// <summary>True once this run has tried to store a new device id.</summary>
    public static bool DeviceIdWrittenThisRun { get; private set; }

    /// <summary>
    /// 0 until evaluated, 1 when networking may run, 2 on the headless
    /// display driver.
    /// </summary>
    private static int _headlessGuardState;

    private static bool HeadlessGuardPasses
    {
        get
        {
            var state = Volatile.Read(ref _headlessGuardState);
            // A 0 means no evaluation yet; _Ready evaluates on the main thread, so worker threads
            // see the cached result after that.
            if (state == 0)
            {
                // The display driver is only read on the main thread; before
                // that first evaluation other threads get a refusal.
                if (Godot.OS.GetThreadCallerId() != Godot.OS.GetMainThreadId())
                    return false;
                state = EvaluateHeadlessGuard();
            }
            return state == 1;
        }
    }

    /// <summary>Reads the display driver and records whether networking may
    /// run at all.</summary>
    private static int EvaluateHeadlessGuard()
    {
        var state = DisplayServer.GetName() == "headless"
            ? 2
            : 1;
        // Published with Volatile so worker threads calling RunOffMainThread read the settled
        // value.
        Volatile.Write(ref _headlessGuardState, state);
        return state;
    }

    /// <summary>The account's "online enabled" setting; false when no
    /// settings are loaded.</summary>
    public static bool OnlineEnabled => UserSettings.Instance?.OnlineEnabled ?? false;

    /// <summary>Whether any server call is allowed at all: the headless gate
    /// AND the account setting.</summary>
    public static bool IsNetworkAllowed => HeadlessGuardPasses && OnlineEnabled;

    /// <summary>Whether a transport exists, independent of session auth.</summary>
    internal bool HasTransportForTest => _rest is not null;

    /// <summary>Test hook: installs a transport without reading the config.</summary>
    internal void SetTransportForTest(NakamaRestClient rest) => _rest = rest;

    /// <summary>Whether a session has been accepted.</summary>
    internal bool HasSessionForTest => _session is not null;

    /// <summary>Install a session and register <paramref name="onDone"/> as
    /// if an RPC were in flight. Returns the "kind:id#generation" key its
    /// result would be delivered under.</summary>
    internal string FakeRpcInFlightForTest(
        NakamaSession session, DateTime receivedUtc, Action<NakamaResponse> onDone)
    {
        _session = session;
        _sessionReceivedUtc = receivedUtc;
        var rpcId = ++_nextRpcId;
        _rpcCallbacks[rpcId] = onDone;
        return $"rpc:{rpcId}#{_generation}";
    }

    public override void _Ready()
    {
        Instance = this;
        EvaluateHeadlessGuard();
        DisplayServer.WindowSetTitle(Brand.WindowTitle(UserPath.Profile));

        Iap.InitPlatform();

        RequestCompleted += OnRequestCompleted;
        if (UserSettings.Instance is not null)
            UserSettings.Instance.OnlineEnabledChanged += OnOnlineEnabledChanged;

        // The whole online stack is a no-op by default: sign-in starts only
        // when the account setting says so (and in headless nothing does at
        // all).
        if (!IsNetworkAllowed)
        {
            // A headless run is Unavailable, not Offline, so nothing offers to go online there.
            SetState(HeadlessGuardPasses
                ? OnlineState.Offline
                : OnlineState.Unavailable);
            return;
        }
        if (!EnsureClient())
            return;

        // Deferred so the sign-in starts after every other autoload's _Ready has run.
        CallDeferred(MethodName.BeginSignIn);
    }

    public override void _ExitTree()
    {
        if (UserSettings.Instance is not null)
            UserSettings.Instance.OnlineEnabledChanged -= OnOnlineEnabledChanged;
        // Their results can no longer be delivered once the node is gone, so the waiting callbacks
        // get their cancelled answer here.
        StopAll();
    }

    /// <summary>Builds the REST transport from OnlineConfig; a missing or
    /// refused config leaves the account <see cref="OnlineState.Offline"/>.</summary>
    private bool EnsureClient()
    {
        if (_rest is not null)
            return true;
        var (endpoint, refusal) = OnlineConfig.Load();
        ConfigRefusal = refusal;
        if (endpoint is null)
        {
            SetState(OnlineState.Offline);
            return false;
        }
        _rest = new NakamaRestClient(endpoint);
        return true;
    }

    public override void _Notification(int what)
    {
        // Timers may lag while the game is in the background, so check the
        // session expiry again when it regains focus.
        if (what == NotificationApplicationFocusIn)
            RefreshIfDue();
    }

    /// <summary>The online setting changed: stop everything when it was
    /// turned off, sign in again when it was turned on.</summary>
    private void OnOnlineEnabledChanged()
    {
        if (!IsNetworkAllowed)
        {
            StopAll();
            _signInGate.Reset();
            // Re-enabling re-reads the config.
            _rest = null;
            SetState(HeadlessGuardPasses
                ? OnlineState.Offline
                : OnlineState.Unavailable);
            return;
        }
        if (!EnsureClient())
            return;
        _retryDelaySec = FirstRetrySec; // opting in should work promptly
        BeginSignIn();
    }

    /// <summary>Drops every in-flight and pending server call; their waiting
    /// callbacks get a cancelled response.</summary>
    private void StopAll()
    {
        // Bump the generation before cancelling, so any result that still arrives from the
        // cancelled token is ignored.
        _generation++; // results of the dropped requests are ignored on arrival
        _cts.Cancel();
        _cts.Dispose();
        _cts = new CancellationTokenSource();
        _session = null;
        _refreshInFlight = false;
        // Callbacks are cleared before they are invoked, so a callback that starts a new request
        // or calls StopAll again sees an empty table.
        if (_deleteCallback is { } cancelled)
        {
            _deleteCallback = null;
            cancelled(new NakamaResponse(NakamaFailure.Cancelled, "cancelled"));
        }
        if (_rpcCallbacks.Count > 0)
        {
            // The values are copied first because a callback may change the table while the loop
            // runs.
            var waiting = new List<Action<NakamaResponse>>(_rpcCallbacks.Values);
            _rpcCallbacks.Clear();
            foreach (var callback in waiting)
                callback(new NakamaResponse(NakamaFailure.Cancelled, "cancelled"));
        }
    }

    public bool TrySignIn()
    {
        if (!IsNetworkAllowed || State == OnlineState.Connecting || !_signInGate.MayAttempt)
            return false;
        BeginSignIn();
        return true;
    }

    /// <summary>Whether <paramref name="name"/> passes the username rules of
    /// <c>UsernameValidator</c>.</summary>
    public static bool IsValidUsername(string name) =>
        UsernameValidator.IsValid(name, out _);

    /// <summary>Claim or change the username. The server enforces
    /// uniqueness, so a taken name comes back as a failure. The outcome is
    /// announced through <c>UsernameUpdateFinished</c>.</summary>
    public bool TrySetUsername(string name)
    {
        name = name.Trim();
        return IsValidUsername(name) && TryRpc(
            "set_username",
            NakamaRestClient.SetUsernamePayload(name),
            response => OnUsernameResponse(name, response));
    }

    /// <summary>
    /// Sets the online avatar and its border frame. Both ids are sanitized
    /// first. No-op when not signed in. A failure only reaches the debug log.
    /// </summary>
    public bool TrySetAvatar(int avatarId, int frameId = 0)
    {
        avatarId = AvatarArt.Sanitize(avatarId);
        frameId = AvatarFrames.Sanitize(frameId);
        var value = LookValue(avatarId, frameId);
        if (SetAvatarForTest is { } stub)
            return stub(value);
        // The test stub is checked before the auth guard so tests run without a session.
        if (!IsAuthenticated || _rest is null)
            return false;
        var token = _session.Token;
        var rest = _rest;
        return RunOffMainThread(
            $"{SetAvatarKind}{avatarId}:{frameId}",
            ct => rest.UpdateAvatarAsync(token, value, ct));
    }

    /// <summary>
    /// Uploads this device's current avatar choice. Same guards as
    /// <see cref="TrySetAvatar"/>.
    /// </summary>
    public bool TrySyncLook()
    {
        var settings = UserSettings.Instance;
        return settings is not null && TrySetAvatar(settings.AvatarId, settings.FrameId);
    }

    /// <summary>The account's single avatar value: avatar, frame and the
    /// equipped cosmetics.</summary>
    private static string LookValue(int avatarId, int frameId)
    {
        var cosmetics = Cosmetics.Instance;
        return AvatarArt.ToServerValue(avatarId, frameId, cosmetics?.EquippedSkinId, cosmetics?.EquippedEffectId);
    }

    /// <summary>A server RPC whose response goes straight back to the
    /// caller. False when there is no session.</summary>
    internal bool TryRpc(string rpcId, string payloadJson, Action<NakamaResponse> onDone) =>
        TryCall(
            (rest, token, ct) => rest.RpcAsync(token, rpcId, payloadJson, ct),
            onDone);

    /// <summary>Resolves usernames to accounts through the authenticated
    /// account API.</summary>
    internal bool TryGetUsers(IReadOnlyList<string> usernames, Action<NakamaResponse> onDone)
    {
        if (GetUsersForTest is { } stub) return stub(usernames, onDone);
        return TryCall(
            (rest, token, ct) => rest.GetUsersByNameAsync(token, usernames, ct),
            onDone);
    }

    private bool TryFriendRpc(string rpcId, string payload, Action<NakamaResponse> onDone) =>
        FriendRpcForTest is { } stub
            ? stub(rpcId, payload, onDone)
            : TryRpc(rpcId, payload, onDone);

    internal bool TryPlayerCard(string userId, string username, Action<NakamaResponse> onDone) =>
        TryFriendRpc(
            "player_card",
            string.IsNullOrEmpty(userId)
                ? Friends.UsernamePayload(username)
                : Friends.UserIdPayload(userId),
            onDone);

    internal bool TrySetFriend(string userId, bool add, Action<NakamaResponse> onDone) =>
        TryFriendRpc(
            add ? "friend_add" : "friend_remove",
            Friends.UserIdPayload(userId),
            onDone);

    internal bool TryFriendList(Action<NakamaResponse> onDone) =>
        TryFriendRpc("friend_list", "{}", onDone);

    internal bool TryArenaChallenge(string friendId, int bestOf, int minArrows, Action<NakamaResponse> onDone) =>
        TryFriendRpc("arena_challenge",
            "{\"friend_id\":\"" + JsonEncodedText.Encode(friendId) + "\",\"best_of\":" + bestOf +
            (minArrows > 0 ? ",\"min_arrows\":" + minArrows : "") + "}",
            onDone);

    /// <summary>Blocks or unblocks a player by account ID.</summary>
    internal bool TryPlayerBlock(string userId, bool block, Action<NakamaResponse> onDone) =>
        TryFriendRpc("player_block", Friends.BlockPayload(userId, block), onDone);

    /// <summary>A report against an account ID, with <paramref name="context"/>
    /// tagging where it was filed.</summary>
    internal bool TryPlayerReport(string userId, string reason, string context, Action<NakamaResponse> onDone) =>
        TryFriendRpc("player_report", Friends.ReportPayload(userId, reason, context), onDone);

    internal bool TryFriendBump(string userId, Action<NakamaResponse> onDone) =>
        TryFriendRpc("friend_bump", Friends.UserIdPayload(userId), onDone);

    internal bool TryVoiceRpc(string rpcId, string payload, Action<NakamaResponse> onDone) =>
        VoiceRpcForTest is { } stub ? stub(rpcId, payload, onDone) : TryRpc(rpcId, payload, onDone);

    private bool TryCall(Func<NakamaRestClient, string, CancellationToken, Task<NakamaResponse>> send,
        Action<NakamaResponse> onDone)
    {
        // Nothing runs without a session.
        if (!IsAuthenticated || _rest is null)
            return false;
        // A refresh that is due starts before the call; the call itself still uses the current
        // token.
        RefreshIfDue();
        var rpcId = ++_nextRpcId;
        var token = _session.Token;
        var rest = _rest;
        if (!RunOffMainThread($"rpc:{rpcId}",
                ct => send(rest, token, ct)))
            return false;
        // The callback is registered only after the request starts, so a refused start leaves no
        // stale entry. Results are delivered deferred, so none can arrive before this line.
        _rpcCallbacks[rpcId] = onDone;
        return true;
    }

    /// <summary>Adopts the server's look only while this device still has
    /// the default look and nothing pending. Returns whether it
    /// adopted.</summary>
    internal static bool AdoptServerAvatar(UserSettings settings, string accountJson)
    {
        if (settings.AvatarId != 0 || settings.FrameId != 0 || settings.AvatarSyncPending)
            return false;
        var (avatar, frame) = NakamaRestClient.ParseLook(accountJson);
        // An account with no stored look (0, 0) leaves the device unchanged.
        if (avatar == 0 && frame == 0) return false;
        settings.AdoptServerLook(avatar, frame);
        return true;
    }

    /// <summary>True when the account's stored avatar value differs from
    /// this device's look. An unreadable response or an account with no
    /// avatar value counts as no mismatch.</summary>
    internal static bool NeedsLookSync(UserSettings settings, string accountJson)
    {
        string? serverAvatar;
        try { serverAvatar = JsonSerializer.Deserialize(accountJson, NakamaJsonContext.Default.AccountResponse)?.User?.AvatarUrl; }
        catch (JsonException) { return false; }
        if (serverAvatar is null) return false;
        return serverAvatar != LookValue(
            AvatarArt.Sanitize(settings.AvatarId), AvatarFrames.Sanitize(settings.FrameId));
    }

    /// <summary>Deletion needs a session (or the test hook).</summary>
    public bool CanDeleteAccount => DeleteAccountForTest is not null || (IsAuthenticated && _rest is not null);

    /// <summary>Deletes the account. On success, or a 404 when it is already
    /// gone, the device id file is dropped too, so the next sign-in starts a
    /// new account; any other failure keeps the file. Only one deletion runs
    /// at a time.</summary>
    internal bool TryDeleteAccount(Action<NakamaResponse> onDone)
    {
        if (DeleteAccountForTest is { } stub)
            return stub(response => OnDeleteAccountResponse(response, onDone));
        // A second deletion is refused while one is waiting for its result.
        if (!CanDeleteAccount || _deleteCallback is not null)
            return false;
        var token = _session.Token;
        var rest = _rest;
        if (!RunOffMainThread("delete_account", ct => rest.DeleteAccountAsync(token, ct)))
            return false;
        _deleteCallback = response => OnDeleteAccountResponse(response, onDone);
        return true;
    }

    private void OnDeleteAccountResponse(NakamaResponse response, Action<NakamaResponse> onDone)
    {
        // A 404 means the account is already gone, so it is handled like success.
        if (response.Ok || response.Failure == NakamaFailure.NotFound)
        {
            // StopAll runs before the id file is removed, so no result from the deleted account
            // lands after the reset.
            StopAll();
            var devicePath = DeviceIdPathForTest ?? DeviceIdPath;
            if (!ForgetDeviceIdAt(devicePath))
                GD.PushWarning("NetworkService: " + devicePath
                    + " could not be deleted after the account was; the next sign-in still creates a new account");
            Username = "";
            NameReleasedAt = 0;
            EmitSignal(SignalName.OnlineStateChanged);
            onDone?.Invoke(new NakamaResponse(NakamaFailure.None, response.Body));
            // With networking still allowed, a new device id is created and a new account is
            // signed in right away.
            if (IsNetworkAllowed && _rest is not null)
            {
                _retryDelaySec = FirstRetrySec;
                BeginSignIn();
            }
        }
        else
        {
            GD.PushWarning($"NetworkService: account deletion failed ({response.Failure}): {response.Body}");
            // On failure the session and the id file stay as they were.
            onDone?.Invoke(response);
        }
    }

    /// <summary>Drops <paramref name="path"/> if it exists. True when it is
    /// gone at the end (deleted, or already absent), false when the delete
    /// failed.</summary>
    internal static bool ForgetDeviceIdAt(string path)
    {
        if (!FileAccess.FileExists(path))
            return true;
        return DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path)) == Error.Ok;
    }

    /// <summary>The stored device id, or null when no valid one is held.
    /// Never creates one.</summary>
    internal static string? ReadDeviceId()
    {
        var path = DeviceIdPathForTest ?? DeviceIdPath;
        if (!FileAccess.FileExists(path))
            return null;
        var id = ReadTrimmed(path);
        return id is null || !IsValidDeviceId(id) ? null : id;
    }

    /// <summary>The account identity changed under the running game: drop
    /// the old session and everything tied to it, then sign in again as a
    /// fresh launch would.</summary>
    internal void ReauthenticateAfterLink()
    {
        // Same reset as after a deletion, but the id file is kept and the economy state tied to
        // the old account is also dropped.
        StopAll();
        Username = "";
        NameReleasedAt = 0;
        OnlineEconomy.ForgetAccount();
        EmitSignal(SignalName.OnlineStateChanged);
        if (IsNetworkAllowed && _rest is not null)
        {
            _retryDelaySec = FirstRetrySec;
            BeginSignIn();
        }
    }

    /// <summary>Called from a worker task once a transport request
    /// finishes; hands the result to the main thread.</summary>
    public void DeliverResult(string requestName, bool ok, string payload)
    {
        CallDeferred(MethodName.EmitRequestCompleted, requestName, ok, payload);
    }

    /// <summary>Main-thread half of <see cref="DeliverResult"/>.</summary>
    private void EmitRequestCompleted(string requestName, bool ok, string payload)
    {
        EmitSignal(SignalName.RequestCompleted, requestName, ok, payload);
    }

    private void BeginSignIn()
    {
        if (!IsNetworkAllowed || _rest is null || !_signInGate.MayAttempt)
            return;
        StopAll();
        var deviceId = LoadOrCreateDeviceId();
        if (deviceId is null)
        {
            SetState(OnlineState.Offline);
            ScheduleRetry();
            return;
        }
        SetState(OnlineState.Connecting);
        var rest = _rest;
        RunOffMainThread("auth_device", ct => rest.AuthenticateDeviceAsync(deviceId, ct));
    }

    /// <summary>Runs <paramref name="work"/> on the thread pool and delivers
    /// its result as "kind#generation" with a "failure|body" payload.</summary>
    private bool RunOffMainThread(string kind, Func<CancellationToken, Task<NakamaResponse>> work)
    {
        if (!IsNetworkAllowed)
            return false;
        var requestName = $"{kind}#{_generation}";
        var ct = _cts.Token;
        Interlocked.Increment(ref _requestsStarted);
        Task.Run(async () =>
        {
            NakamaResponse response;
            try
            {
                response = await work(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Exceptions are turned into Unknown failures; a cancelled token ends here too
                // unless the client reports Cancelled itself.
                response = new NakamaResponse(NakamaFailure.Unknown, "unexpected: " + e);
            }
            // Every failure, thrown ones included, reaches the main thread as a result, so a
            // waiting callback is always answered.
            DeliverResult(requestName, response.Ok, $"{(int)response.Failure}|{response.Body}");
        });
        return true;
    }

    private void OnRequestCompleted(string requestName, bool ok, string payload)
    {
        var hash = requestName.LastIndexOf('#');
        if (hash < 0 || !int.TryParse(requestName.AsSpan(hash + 1), out var generation))
            return;
        // Every StopAll bumps the generation, so a result tagged with an older one belongs to a
        // dropped session and must not touch the current state or callbacks.
        if (generation != _generation)
            return; // from a session that has since been dropped
        var bar = payload.IndexOf('|');
        // The payload is "failure|body" as built by RunOffMainThread; a missing or unparsable code
        // becomes Unknown and the whole payload is kept as the body.
        var failure = bar > 0 && int.TryParse(payload.AsSpan(0, bar), out var code)
            ? (NakamaFailure)code
            : NakamaFailure.Unknown;
        var body = bar >= 0 ? payload.Substring(bar + 1) : payload;
        var kind = requestName.Substring(0, hash);
        // Whether to sign in again is decided before dispatch, because the dispatch may run
        // callbacks that change the session.
        var reauth = !ok && _session is not null
            && ShouldReauth(failure, kind, (DateTime.UtcNow - _sessionReceivedUtc).TotalSeconds);
        DispatchResult(kind, ok, failure, body);
        // The generation is checked again because a callback run during dispatch can call StopAll
        // or start a new sign-in; a second sign-in would then cancel that one.
        if (reauth && generation == _generation)
        {
            GD.PushWarning("NetworkService: " + kind + " was refused with 401; the session expired, signing in again");
            _session = null;
            BeginSignIn();
        }
    }

    /// <summary>A 401 on an ordinary call means the session expired, unless
    /// the session is too young for that or the call was a sign-in or
    /// refresh itself.</summary>
    internal static bool ShouldReauth(NakamaFailure failure, string kind, double sessionAgeSec) =>
        failure == NakamaFailure.Unauthenticated
        && kind is not ("auth_device" or "refresh")
        && sessionAgeSec >= MinReauthSessionAgeSec;

    private void DispatchResult(string kind, bool ok, NakamaFailure failure, string body)
    {
        // Plain RPCs carry their callback id after "rpc:"; an id with no entry was already
        // answered by StopAll.
        if (kind.StartsWith("rpc:", StringComparison.Ordinal))
        {
            if (int.TryParse(kind.AsSpan(4), out var rpcId) && _rpcCallbacks.Remove(rpcId, out var callback))
                callback(new NakamaResponse(ok ? NakamaFailure.None : failure, body));
            return;
        }
        if (kind.StartsWith(SetAvatarKind, StringComparison.Ordinal))
        {
            // A failed avatar upload is not retried here; the pending flag makes the next account
            // fetch upload it again.
            if (!ok)
            {
                GD.PushWarning($"NetworkService: avatar update failed ({failure}): {body}; it stays pending for the next sign-in");
                return;
            }
            var ids = kind.AsSpan(SetAvatarKind.Length);
            var colon = ids.IndexOf(':');
            // MarkAvatarSynced gets the ids encoded in the request name, which are the values that
            // were actually sent.
            if (colon > 0 && int.TryParse(ids[..colon], out var avatarId) && int.TryParse(ids[(colon + 1)..], out var frameId))
                UserSettings.Instance?.MarkAvatarSynced(avatarId, frameId);
            return;
        }
        switch (kind)
        {
            case "auth_device":
            case "refresh":
                OnSessionResponse(kind, ok, failure, body);
                return;
            case "get_account":
                if (ok)
                {
                    Username = NakamaRestClient.ParseUsername(body) ?? "";
                    NameReleasedAt = NakamaRestClient.ParseNameReleasedAt(body);
                }
                else
                {
                    GD.PushWarning($"NetworkService: account fetch failed ({failure}): {body}");
                }
                EmitSignal(SignalName.OnlineStateChanged);
                // The look is adopted first, then uploaded if still pending or different from the
                // server's value.
                if (ok && UserSettings.Instance is { } settings)
                {
                    AdoptServerAvatar(settings, body);
                    if (settings.AvatarSyncPending || NeedsLookSync(settings, body))
                        TrySetAvatar(settings.AvatarId, settings.FrameId);
                }
                return;
            case "delete_account":
                if (_deleteCallback is { } onDelete)
                {
                    _deleteCallback = null;
                    onDelete(new NakamaResponse(ok ? NakamaFailure.None : failure, body));
                }
                return;
        }
    }

    private void OnSessionResponse(string kind, bool ok, NakamaFailure failure, string body)
    {
        // A cancelled session request comes from StopAll, which has already reset the state;
        // treating it as a failure would schedule a retry nobody asked for.
        if (failure == NakamaFailure.Cancelled)
            return;
        _refreshInFlight = false;
        var session = ok ? NakamaRestClient.ParseSession(body) : null;
        if (session is null)
        {
            if (ok)
                GD.PushWarning("NetworkService: unreadable " + kind + " response");
            _session = null;
            // The gate decides between signing in again by device, stopping until the setting is
            // toggled, or backing off.
            switch (_signInGate.OnFailure(kind, failure))
            {
                case SessionFailureAction.DeviceSignIn:
                    BeginSignIn();
                    return;
                case SessionFailureAction.StopUntilToggle:
                    GD.PushWarning("NetworkService: server rejected the sign-in (check the server key); not retrying until restart or Online features is turned off and on: " + body);
                    StopAll();
                    SetState(OnlineState.Offline);
                    return;
                default:
                    SetState(OnlineState.Offline);
                    ScheduleRetry();
                    return;
            }
        }
        _session = session;
        _sessionReceivedUtc = DateTime.UtcNow;
        OnlineEconomy.SignedInAs(session.UserId);
        _retryDelaySec = FirstRetrySec;
        // Scheduled before the state changes: the listeners of that change send calls at once,
        // and each call checks the refresh due time first.
        ScheduleRefresh(session);
        SetState(OnlineState.Online);
        // Only a fresh device sign-in loads the inbox and the account; a refresh keeps the
        // username and look already held.
        if (kind != "auth_device")
            return;
        InboxClient.Refresh(null);
        var rest = _rest;
        var token = session.Token;
        RunOffMainThread("get_account", ct => rest.GetAccountAsync(token, ct));
    }

    private void OnUsernameResponse(string name, NakamaResponse response)
    {
        if (response.Ok)
        {
            Username = name;
            NameReleasedAt = 0;
            EmitSignal(SignalName.UsernameUpdateFinished, true, "Username saved");
            EmitSignal(SignalName.OnlineStateChanged);
            return;
        }
        var message = UsernameRefusalText(response.Failure, response.Body);
        // Taken names, cancellations and refusals that have their own wording are expected
        // outcomes and are not logged.
        if (response.Failure is not (NakamaFailure.Conflict or NakamaFailure.Cancelled)
            && EditProfileScreen.RenameRefusalText(response.Body) is null)
            GD.PushWarning($"NetworkService: username update failed ({response.Failure}): {response.Body}");
        EmitSignal(SignalName.UsernameUpdateFinished, false, message);
    }

    /// <summary>The player-facing wording for a refused username change.</summary>
    internal static string UsernameRefusalText(NakamaFailure failure, string body) =>
        EditProfileScreen.RenameRefusalText(body) ?? failure switch
        {
            NakamaFailure.Conflict or NakamaFailure.InvalidArgument => "That name isn't available, try another.",
            NakamaFailure.Network or NakamaFailure.Cancelled => "No connection — try again later",
            _ => "Couldn't save the username",
        };

    private void ScheduleRetry()
    {
        var delay = _retryDelaySec;
        // The backoff doubles and is capped: 2, 4, 8, 16, 32, 60, 60 s. It is reset to 2 s on
        // success and on every explicit opt-in.
        _retryDelaySec = Math.Min(_retryDelaySec * 2, MaxRetrySec);
        var generation = _generation;
        GetTree().CreateTimer(delay).Timeout += () =>
        {
            // The timer is dropped when a StopAll happened after it was set or when networking is
            // no longer allowed.
            if (generation == _generation && IsNetworkAllowed)
                BeginSignIn();
        };
    }

    /// <summary>Seconds until a session should be refreshed: shortly before
    /// it expires, or a fallback when its lifetime looks wrong.</summary>
    internal static double RefreshDelaySec(DateTime expiresAtUtc, DateTime? issuedAtUtc, DateTime nowUtc)
    {
        // A missing issue time falls back to now. Example: a 3600 s lifetime refreshes at 3570 s;
        // a 40 s lifetime is outside 60..604800 and gets the 3600 s fallback; a 60 s lifetime
        // refreshes at 30 s, since the margin is at most half the lifetime.
        var lifetime = (expiresAtUtc - (issuedAtUtc ?? nowUtc)).TotalSeconds;
        if (lifetime < MinSaneLifetimeSec || lifetime > MaxSaneLifetimeSec)
            return FallbackRefreshSec;
        // The 5 s floor keeps a short lifetime from giving a zero or negative timer.
        return Math.Max(MinRefreshDelaySec, lifetime - Math.Min(RefreshMarginSec, lifetime / 2));
    }

    private void ScheduleRefresh(NakamaSession session)
    {
        var delay = RefreshDelaySec(session.ExpiresAtUtc, session.IssuedAtUtc, _sessionReceivedUtc);
        // The due time is kept so that RefreshIfDue, called on focus and before every RPC, catches
        // a timer that lagged in the background.
        _refreshDueUtc = _sessionReceivedUtc.AddSeconds(delay);
        var generation = _generation;
        // The serial makes any older refresh timer a no-op, so only the timer from the latest
        // session can start a refresh.
        var serial = ++_refreshSerial;
        GetTree().CreateTimer(delay).Timeout += () =>
        {
            if (generation == _generation && serial == _refreshSerial)
                StartRefresh();
        };
    }

    private void RefreshIfDue()
    {
        if (DateTime.UtcNow >= _refreshDueUtc)
            StartRefresh();
    }

    private void StartRefresh()
    {
        if (_refreshInFlight || !IsNetworkAllowed || _session is null || _rest is null)
            return;
        var rest = _rest;
        var refreshToken = _session.RefreshToken;
        // The flag stays false when the request could not start, so a later call may try again;
        // OnSessionResponse clears it.
        _refreshInFlight = RunOffMainThread("refresh", ct => rest.RefreshSessionAsync(refreshToken, ct));
    }

    private void SetState(OnlineState state)
    {
        // Repeated states emit nothing, so toasts and the signal fire only on a real change.
        if (State == state)
            return;
        State = state;
        AnnounceState(state);
        EmitSignal(SignalName.OnlineStateChanged);
        // The post-sign-in hooks run only on the change into Online, not on every refreshed
        // session.
        if (state == OnlineState.Online)
        {
            OnlineRuns.OnSignedIn();
            LinkDeviceClient.CheckJoinedNotice();
        }
    }

    private void AnnounceState(OnlineState state)
    {
        var message = _toasts.Next(state);
        if (message is not null)
            ShowOrHoldToast(message, true);
    }

    /// <summary>Shows a toast now, or holds it while no scene can show
    /// it.</summary>
    internal void ShowOrHoldToast(string message, bool offlineMessage = false)
    {
        if (ShouldHoldToast(GetTree().CurrentScene))
        {
            _pendingToast = message;
            _pendingToastIsOffline = offlineMessage;
            return;
        }
        InfoToast.Show(message, "");
    }

    /// <summary>Toasts wait while there is no scene, on the splash screen,
    /// and while the home screen's intro is still running.</summary>
    internal static bool ShouldHoldToast(Node? scene) =>
        scene is null or SplashScreen || scene is HomeScreen { IntroSettled: false };

    /// <summary>Shows the held toast, skipping an offline notice that the
    /// account has since outgrown.</summary>
    internal void ShowPendingStateToast()
    {
        if (_pendingToast is null)
            return;
        // A held offline notice is dropped once the account is Online, so no stale "offline"
        // message shows after sign-in.
        if (!_pendingToastIsOffline || State != OnlineState.Online)
            InfoToast.Show(_pendingToast, "");
        _pendingToast = null;
    }

    private static string? LoadOrCreateDeviceId()
    {
        if (!IsNetworkAllowed)
            return null;
        var (id, result) = LoadOrCreateDeviceIdAt(DeviceIdPath);
        switch (result)
        {
            case DeviceIdResult.Created:
                DeviceIdWrittenThisRun = true;
                break;
            case DeviceIdResult.WriteFailed:
                DeviceIdWrittenThisRun = true;
                GD.PushWarning("NetworkService: a new device id could not be stored and verified; staying offline");
                break;
            case DeviceIdResult.Unreadable:
                GD.PushWarning("NetworkService: " + DeviceIdPath + " exists but can't be opened (locked?); not replacing it, staying offline and trying again later");
                break;
            case DeviceIdResult.Invalid:
                GD.PushWarning("NetworkService: " + DeviceIdPath + " exists but holds no valid id; not replacing it (that would lose the player's account), staying offline");
                break;
        }
        return id;
    }

    /// <summary>Reads the device id at <paramref name="path"/>, or creates
    /// one through a verified temp file when none exists. An existing file
    /// is never replaced.</summary>
    internal static (string? Id, DeviceIdResult Result) LoadOrCreateDeviceIdAt(
        string path, Func<string, string, bool>? writeTemp = null)
    {
        // An existing file is never replaced, even when it can't be opened or holds junk, because
        // a new id would sign in as a different account.
        if (FileAccess.FileExists(path))
        {
            using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            if (file is null)
                return (null, DeviceIdResult.Unreadable);
            var existing = file.GetAsText().Trim();
            return IsValidDeviceId(existing)
                ? (existing, DeviceIdResult.Loaded)
                : (null, DeviceIdResult.Invalid);
        }
        var id = Guid.NewGuid().ToString("N");
        var tempPath = path + ".tmp";
        Func<string, string, bool> write = writeTemp ?? WriteTempFile;
        // The id is trusted only after it round-trips through the temp file, and the rename
        // happens only while the real path is still absent, so an id another writer stored in
        // between is never overwritten.
        var stored = write(tempPath, id)
            && ReadTrimmed(tempPath) == id
            && !FileAccess.FileExists(path)
            && DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath(tempPath), ProjectSettings.GlobalizePath(path)) == Error.Ok;
        // A failed attempt removes its temp file, so the next try starts from the same state and
        // no half-written id is left next to the real one.
        if (!stored)
        {
            if (FileAccess.FileExists(tempPath))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(tempPath));
            return (null, DeviceIdResult.WriteFailed);
        }
        // A rename that reports success is still re-read; an id that doesn't match is treated as a
        // failed write and nothing is returned.
        if (ReadTrimmed(path) != id)
            return (null, DeviceIdResult.WriteFailed);
        return (id, DeviceIdResult.Created);
    }

    private static bool WriteTempFile(string path, string text)
    {
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file is null)
            return false;
        file.StoreString(text);
        file.Flush();
        return file.GetError() == Error.Ok;
    }

    /// <summary>
    /// Any id of 10 to 128 characters is accepted; a freshly created one is a 32-character
    /// "N"-format GUID.
    /// </summary>
    private static bool IsValidDeviceId(string id) => id.Length is >= 10 and <= 128;

    private static string? ReadTrimmed(string path)
    {
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        return file?.GetAsText().Trim();
    }
}
