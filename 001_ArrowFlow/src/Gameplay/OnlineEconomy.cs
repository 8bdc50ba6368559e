using System;
using System.Collections.Generic;
using System.Text.Json;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.Gameplay;

// The client side of the server-authoritative economy: reading the wallet and
// inventory, and every metered purchase path as one RPC call -> authoritative
// response -> ApplyWallet. Responses are sequenced so an older response can't
// overwrite state applied from a newer one.
public static class OnlineEconomy
{
    // The one wording every purchase surface shows when the wallet can't cover
    // a spend, before the tap and after a server refusal alike.
    public const string NotEnoughCoins = "Not enough coins";
    public const string SpendNeedsConnection = "Spending needs a connection";
    internal const string GridChanged = "The grid changed";

    // How many times a transient failure is retried under the same key and payload.
    internal const int MaxAutoRetries = 2;
    internal const string TicketKind = "ticket";

    // Test seam: replaces NetworkService.Instance's RPC transport when set.
    internal static Func<string, string, Action<NakamaResponse>, bool>? RpcForTest;

    // Wallet reads run one at a time until the owning request completes.
    private static bool _walletReadInFlight;

    // The active Hardcore run reported by the last successful wallet read.
    // Paired with WalletReadThisSession so callers can tell "no run" from
    // "never read".
    internal static ActiveHardcoreBody? ActiveHardcore { get; private set; }

    // True once a wallet read has succeeded this session; a test can set it
    // through SetActiveHardcoreForTest.
    internal static bool WalletReadThisSession { get; private set; }

    internal static event Action? WalletRead;

    // Sends through the test override when one is installed, otherwise
    // through NetworkService.
    internal static bool Rpc(string rpcId, string payload, Action<NakamaResponse> onDone)
    {
        // Copied to a local first, so the check and the call use the same delegate.
        Func<string, string, Action<NakamaResponse>, bool>? overrideRpc = RpcForTest;
        if (overrideRpc != null)
        {
            return overrideRpc(rpcId, payload, onDone);
        }

        // False when NetworkService hasn't been created yet, so callers see the send as not
        // started.
        return NetworkService.Instance?.TryRpc(rpcId, payload, onDone) == true;
    }

    // Whether this session can reach the server at all - a test can flip this
    // by installing RpcForTest. Everything below no-ops to its offline result
    // when this is false.
    public static bool IsOnline => RpcForTest != null || OnlineRuns.CanRequestToken;

    // Every request takes the next number of this strictly-ascending sequence
    // when it is sent.
    private static long _requestSequence;

    // Highest sequence ever applied: a response older than it can no longer
    // change the wallet.
    private static long _highestAppliedSequence;

    /// <summary>
    /// Pre-increment means the first sequence is 1, which is never below the initial applied value
    /// of 0.
    /// </summary>
    internal static long NextSequence() => ++_requestSequence;

    internal static void ResetSequenceForTest()
    {
        _requestSequence = 0;
        _highestAppliedSequence = 0;
    }

    // Reads the wallet and inventory from the server and applies them.
    // onDone reports whether the read was applied.
    public static void RefreshWallet(Action<bool>? onDone = null)
    {
        // A read already in flight makes a second caller get false at once, without waiting for
        // the first read's result.
        if (!IsOnline || _walletReadInFlight)
        {
            onDone?.Invoke(false);
            return;
        }

        // Set before the send and cleared in both the callback and the refusal branch, so a
        // refused send never leaves reads blocked.
        _walletReadInFlight = true;
        long seq = NextSequence();
        if (!Rpc("get_wallet", "{}", response =>
        {
            _walletReadInFlight = false;
            bool applied = response.Ok && ApplyGetWallet(response.Body, seq);
            // A cancelled read isn't worth a warning; every other failure is.
            if (!applied && response.Failure != NakamaFailure.Cancelled)
            {
                GD.PushWarning(
                    $"OnlineEconomy: get_wallet failed ({response.Failure}): {response.Body}");
            }

            onDone?.Invoke(applied);
        }))
        {
            // Rpc returned false, so the callback won't run and this is the caller's only answer.
            _walletReadInFlight = false;
            onDone?.Invoke(false);
        }
    }

    // Split out so a test can drive it directly with a literal get_wallet
    // response body. An unparseable body is a no-op. sequence is the read's
    // own request sequence, so a read older than an applied response is dropped.
    internal static bool ApplyGetWallet(string json, long sequence = long.MaxValue)
    {
        // Equal sequences still apply, which lets the default long.MaxValue and a same-sequence
        // reapply through.
        if (sequence < _highestAppliedSequence)
        {
            return false;
        }

        GetWalletBody? body = Parse(json, EconomyJsonContext.Default.GetWalletBody);
        // A body without an owned list is rejected whole, so the wallet, inventory and Hardcore
        // state never update from a partial read.
        if (body?.Owned == null)
        {
            return false;
        }

        ApplyWallet(body.ToWallet(), WalletChange.Read, sequence);
        ApplyOwned(body.Owned);
        ActiveHardcore = body.ActiveHardcore;

        FounderRemaining = body.FounderRemaining.HasValue
            ? Math.Clamp(body.FounderRemaining.Value, 0, FounderSupply)
            : null;
        // Both fields must be present for a clock to exist. A negative floor is treated as 0.
        NameClock = body.NameFree is {} nameFree && body.NameFloorMs is {} nameFloorMs
            ? new NameChangeClock(nameFree, Math.Max(0, nameFloorMs), DateTime.UtcNow)
            : null;
        WalletReadThisSession = true;
        WalletRead?.Invoke();
        return true;
    }

    // Test seam for installing a wallet picture without a get_wallet body.
    internal static void SetActiveHardcoreForTest(
        ActiveHardcoreBody? active, bool walletKnown)
    {
        ActiveHardcore = active;
        WalletReadThisSession = walletKnown;
    }

    // The one place a WalletBody gets applied. Nullable fields mean "this
    // response doesn't carry that amount", so absence and zero stay distinct.
    // A sequence older than the highest applied one is dropped; long.MaxValue
    // applies without advancing it.
    internal static bool ApplyWallet(
        WalletBody? wallet,
        WalletChange change,
        long sequence = long.MaxValue)
    {
        if (wallet == null || sequence < _highestAppliedSequence)
        {
            return false;
        }

        if (sequence != long.MaxValue)
        {
            _highestAppliedSequence = sequence;
        }

        if (wallet.NameChanges is {} nameChanges)
        {
            // The server sends longs. These item counts are clamped so a value above int.MaxValue
            // can't wrap negative on the cast.
            Progress.Instance.ApplyNameChanges((int)Math.Clamp(nameChanges, 0L, int.MaxValue));
        }

        if (wallet.GuidancePlus is {} guidancePlus)
        {
            Progress.Instance.ApplyGuidancePlus((int)Math.Clamp(guidancePlus, 0L, int.MaxValue));
        }

        if (wallet.ParFreeze is {} parFreeze)
        {
            Progress.Instance.ApplyParFreeze((int)Math.Clamp(parFreeze, 0L, int.MaxValue));
        }

        if (wallet.MistakeEraser is {} mistakeEraser)
        {
            Progress.Instance.ApplyMistakeEraser((int)Math.Clamp(mistakeEraser, 0L, int.MaxValue));
        }

        // Coins and hearts use an unchecked cast, so unlike the items above they aren't clamped.
        // The last argument is true only for a spend made after a wallet read this session.
        Progress.Instance.ApplyWallet(
            (int)wallet.Coins,
            (int)wallet.Hearts,
            (int)wallet.Shields,
            wallet.NextHeartInMs,
            DateTime.UtcNow,
            change == WalletChange.Spend && WalletReadThisSession);
        if (wallet.Tickets is {} tickets)
        {
            SetTickets((int)Math.Clamp(tickets, 0L, int.MaxValue));
        }

        return true;
    }

    // The held ticket count. Null = this session hasn't read one, or the
    // account was forgotten.
    internal static int? Tickets { get; private set; }

    internal static event Action? TicketsChanged;

    internal static void SetTickets(int? tickets)
    {
        int? previous = Tickets;
        // Skips a redundant TicketsChanged when nothing changed. A null-to-null or equal-value
        // call does not fire the event.
        if (previous == tickets && (previous.HasValue == tickets.HasValue))
        {
            return;
        }

        Tickets = tickets;
        TicketsChanged?.Invoke();
    }

    // True once the authoritative inventory holds a `badge/founder` row.
    // Updated by ApplyOwned.
    internal static bool FounderOwned { get; private set; }

    // How many Founder badges are left, capped at FounderSupply. Null means
    // the wallet read didn't report it.
    internal const int FounderSupply = 500;
    internal static int? FounderRemaining { get; set; }

    // The account's rename clock as reported by the last wallet read.
    internal static NameChangeClock? NameClock { get; set; }

    // A session signing in as a different user must not keep the prior
    // account's Founder, wallet items or tickets.
    private static string? _signedInUserId;

    internal static void SignedInAs(string userId)
    {
        // Only a switch between two known users clears state. The first sign-in of a session keeps
        // whatever was loaded.
        if (_signedInUserId != null && _signedInUserId != userId)
        {
            ForgetAccount();
        }

        _signedInUserId = userId;
    }

    internal static void ForgetAccount()
    {
        FounderOwned = false;
        ActiveHardcore = null;
        NameClock = null;
        // Instance is null-checked here because ForgetAccount can run before Progress exists,
        // unlike ApplyWallet.
        Progress.Instance?.ApplyNameChanges(0);
        Progress.Instance?.ApplyGuidancePlus(0);
        Progress.Instance?.ApplyParFreeze(0);
        Progress.Instance?.ApplyMistakeEraser(0);
        SetTickets(null);
        ShopGridClient.Forget();
        ArrowFlow.UI.SeasonPassScreen.Remember(null);
    }

    internal static void ApplyOwned(List<OwnedItemBody> owned)
    {
        // Recomputed from the full owned list on every apply, so a list without the badge clears
        // it.
        FounderOwned = owned.Exists(i => i.Kind == "badge" && i.ItemId == "founder");
        var items = new List<Cosmetics.ServerOwnedItem>(owned.Count);
        foreach (OwnedItemBody item in owned)
        {
            items.Add(new Cosmetics.ServerOwnedItem(
                item.Kind,
                item.ItemId,
                item.PurchasedAt,
                item.RefundableUntil));
        }

        Cosmetics.Instance.ApplyServerOwned(items);
    }

    // Drops the held Hardcore run once the server has confirmed leaving it.
    internal static void ForgetActiveHardcore(string runToken)
    {
        // The token must match, so a confirmation for an older run can't clear a newer active run.
        if (ActiveHardcore?.RunToken == runToken)
        {
            ActiveHardcore = null;
        }
    }

    // True while a purchase, sell-back or ticket transaction is unresolved,
    // so a second one can't start.
    public static bool SpendInFlight { get; private set; }

    // One authoritative purchase. The tap index is only sent with a run token.
    internal static bool Purchase(
        string kind,
        string itemId,
        string runToken,
        int? tapIndex,
        Action<SpendResult> onDone)
    {
        return Send(new SpendAction(
            "purchase",
            NewIdempotencyKey(),
            key =>
            {
                var body = new PurchaseBody
                {
                    IdempotencyKey = key,
                    Kind = kind,
                    ItemId = itemId,
                    RunToken = runToken,
                    TapIndex = runToken != null ? tapIndex : null,
                };
                return JsonSerializer.Serialize(body, EconomyJsonContext.Default.PurchaseBody);
            }),
            onDone);
    }

    internal static bool BuyTickets(int quantity, Action<SpendResult> onDone)
    {
        return Send(new SpendAction(
            "purchase",
            NewIdempotencyKey(),
            key => JsonSerializer.Serialize(
                new PurchaseBody
                {
                    IdempotencyKey = key,
                    Kind = TicketKind,
                    Quantity = quantity,
                },
                EconomyJsonContext.Default.PurchaseBody)),
            onDone);
    }

    // Server-gated sell-back: the client proposes {kind, item_id}, the server
    // decides whether the window's still open and what the refund is.
    internal static bool SellBack(string kind, string itemId, Action<SpendResult> onDone)
    {
        return Send(new SpendAction(
            "sell_back",
            NewIdempotencyKey(),
            key => JsonSerializer.Serialize(
                new SellBackBody { IdempotencyKey = key, Kind = kind, ItemId = itemId },
                EconomyJsonContext.Default.SellBackBody)),
            onDone);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    internal static string NewIdempotencyKey() => Guid.NewGuid().ToString("N");

    // Starts one guarded transaction: at most one at a time, retrying only
    // transient failures under the same key and payload. Every caller gets
    // exactly one SpendResult.
    internal static bool Send(SpendAction action, Action<SpendResult> onDone)
    {
        // At most one spend runs at a time. A second caller gets false and no callback.
        if (!IsOnline || SpendInFlight)
        {
            return false;
        }

        SpendInFlight = true;
        // When the first send isn't accepted, the flag is released and onDone is never called.
        // Callers must handle the false return.
        if (!Attempt(action, onDone))
        {
            SpendInFlight = false;
            return false;
        }

        return true;
    }

    private static bool Attempt(SpendAction action, Action<SpendResult> onDone)
    {
        // Counted before sending, so after the first failure Attempts is 1, and up to
        // MaxAutoRetries further sends are allowed: 3 total with the default 2.
        action.Attempts++;
        return Rpc(action.RpcId, action.Payload,
            response =>
            {
                OnSpendResponse(action, response, onDone);
            });
    }

    // Delay before a transient failure is retried; tests can set it to zero.
    internal static double RetryDelaySec = 1.5;

    private static void OnSpendResponse(SpendAction action, NakamaResponse response,
                                        Action<SpendResult> onDone)
    {
        // Retries reuse the action, so the key, payload and sequence stay identical and the server
        // can deduplicate them.
        if (!response.Ok && IsTransient(response.Failure) && action.Attempts <= MaxAutoRetries
            && IsOnline)
        {
            // A zero delay (tests) retries inline.
            if (RetryDelaySec <= 0)
            {
                // If the inline resend isn't accepted, control falls through to the failure
                // handling below with the original response.
                if (Attempt(action, onDone))
                {
                    return;
                }
            }
            else if (Engine.GetMainLoop() is SceneTree tree)
            {
                tree.CreateTimer(RetryDelaySec).Timeout += () =>
                {
                    // Going offline during the delay ends the transaction as a network failure, so
                    // onDone still runs exactly once.
                    if (!IsOnline || !Attempt(action, onDone))
                    {
                        Finish(onDone, SpendResult.Failed(
                            NakamaFailure.Network, SpendNeedsConnection));
                    }
                };
                return;
            }
        }

        if (!response.Ok)
        {
            string message = MessageFor(response);
            GD.PushWarning(
                $"OnlineEconomy: {action.RpcId} refused ({response.Failure}): {response.Body}");
            // Transient and cancelled outcomes are unknown, so onDone is delayed until a fresh
            // wallet read finishes. That read is skipped and answers false at once if another read
            // is in flight.
            if (IsTransient(response.Failure)
                || response.Failure == NakamaFailure.Cancelled)
            {
                // The wallet may still have moved, so it is read again before
                // the caller hears about the failure.
                RefreshWallet(_ => Finish(onDone, SpendResult.Failed(response.Failure, message)));
            }
            else
            {
                Finish(onDone, SpendResult.Failed(response.Failure, message));
            }

            return;
        }

        SpendResponseBody? body = Parse(response.Body, EconomyJsonContext.Default.SpendResponseBody);
        // A success must carry a wallet and either an owned list or a grid. Anything else is
        // treated as unreadable.
        if (body?.Wallet == null || (body.Owned == null && body.Grid == null))
        {
            GD.PushWarning($"OnlineEconomy: unreadable {action.RpcId} response: {response.Body}");
            Finish(onDone, SpendResult.Failed(NakamaFailure.Server, "Couldn't reach the server — try again"));
            // The action may have committed before the response turned
            // unreadable, so the wallet is read again.
            RefreshWallet();
            return;
        }

        GD.Print($"OnlineEconomy: {action.RpcId} ok (key {action.Key}): {response.Body}");
        // A success older than an already-applied response still reports success, but doesn't
        // touch the wallet or inventory.
        if (action.Sequence >= _highestAppliedSequence)
        {
            ApplyWallet(body.Wallet, WalletChange.Spend, action.Sequence);
            if (body.Owned != null)
            {
                ApplyOwned(body.Owned);
            }
        }
        Finish(onDone, SpendResult.Succeeded(body));
    }

    private static void Finish(Action<SpendResult> onDone, SpendResult result)
    {
        // Cleared before the callback, so onDone can start the next spend right away.
        SpendInFlight = false;
        onDone(result);
    }

    // Network errors, conflicts and server errors leave the outcome unknown
    // and may be retried under the same key.
    internal static bool IsTransient(NakamaFailure failure) => failure is NakamaFailure.Network
                                                         or NakamaFailure.Conflict
                                                         or NakamaFailure.Server;

    // Maps the server's error text to short player-facing messages - anything
    // transient or unrecognized falls back to the generic retry line.
    internal static string MessageFor(NakamaResponse response)
    {
        // Matching is case-insensitive substring matching on the raw body. The order matters:
        // "name change (max 1)" must be tested before the generic "(max 1)".
        string response_ = response.Body.ToLowerInvariant();
        if (response_.Contains("not enough coins"))
        {
            return NotEnoughCoins;
        }

        if (response_.Contains("grid changed"))
        {
            return GridChanged;
        }

        if (response_.Contains("hearts already full"))
        {
            return "Hearts already full";
        }

        if (response_.Contains("already owned"))
        {
            return "Already owned";
        }

        if (response_.Contains("name change (max 1)"))
        {
            return "Max 1 name change";
        }

        if (response_.Contains("(max 1)"))
        {
            return "Max 1 shield";
        }

        if (response_.Contains("window has closed"))
        {
            return "The sell-back window has closed";
        }

        if (response_.Contains("unlocks once every premium skin"))
        {
            return "Own every premium skin first";
        }

        if (response_.Contains("the run is over") || response_.Contains("run token"))
        {
            return "This run can't buy anymore";
        }

        // A transient or cancelled failure falls through to the retry line even if none of the
        // texts matched.
        if (!IsTransient(response.Failure) && response.Failure != NakamaFailure.Cancelled)
        {
            return "Purchase refused";
        }

        return "Couldn't reach the server — try again";
    }

    // Leaves a run on the server. One payload and sequence for the whole call,
    // retries included. ActiveHardcore is only forgotten once the server
    // confirms.
    internal static bool LeaveRun(string runToken, bool grace = false,
                                  Action<bool>? onDone = null)
    {
        var payload = JsonSerializer.Serialize(
            new LeaveRunBody { RunToken = runToken, Grace = grace },
            EconomyJsonContext.Default.LeaveRunBody);
        // Taken even when offline, which only advances the counter.
        long sequence = NextSequence();
        if (!IsOnline)
        {
            return false;
        }

        SendLeaveRun(runToken, payload, sequence, 0, onDone);
        return true;
    }

    private static void SendLeaveRun(string runToken, string payload, long sequence, int attempts,
                                     Action<bool>? onDone)
    {
        attempts++;
        if (!IsOnline || !Rpc("leave_run", payload, response =>
        {
            if (response.Ok)
            {
                ForgetActiveHardcore(runToken);
                ApplyWallet(
                    Parse(response.Body, EconomyJsonContext.Default.LeaveRunResponseBody)?.Wallet,
                    WalletChange.Spend,
                    sequence);
                onDone?.Invoke(true);
                return;
            }

            // Leave retries resend immediately with no delay, unlike spends, and they don't
            // refresh the wallet on final failure.
            if (IsTransient(response.Failure) && attempts <= MaxAutoRetries)
            {
                SendLeaveRun(runToken, payload, sequence, attempts, onDone);
                return;
            }

            GD.PushWarning(
                $"OnlineEconomy: leave_run failed ({response.Failure}): {response.Body}");
            onDone?.Invoke(false);
        }))
        {
            onDone?.Invoke(false);
        }
    }

    // Creates a redeem pass on demand; onDone gets null when offline or when
    // the request fails.
    internal static void CreateRedeemPass(Action<string?> onDone)
    {
        if (!IsOnline || !Rpc("redeem_pass_create", "{}", response =>
        {
            RedeemPassBody? body = response.Ok
                ? Parse(response.Body, EconomyJsonContext.Default.RedeemPassBody)
                : null;
            if (body == null && response.Failure != NakamaFailure.Cancelled)
            {
                GD.PushWarning(
                    $"OnlineEconomy: redeem_pass_create failed ({response.Failure}): {response.Body}");
            }

            // An empty pass string counts as a failure, the same as a missing one.
            onDone(string.IsNullOrEmpty(body?.Pass) ? null : body.Pass);
        }))
        {
            onDone(null);
        }
    }

    // The season pass snapshot: a plain read, null when it has no season.
    internal static bool SeasonGet(Action<SeasonBody> onDone)
    {
        return IsOnline && Rpc("season_get", "{}", response =>
        {
            SeasonBody? body = response.Ok
                ? Parse(response.Body, EconomyJsonContext.Default.SeasonBody)
                : null;
            if (body?.Season == null && response.Failure != NakamaFailure.Cancelled)
            {
                GD.PushWarning(
                    $"OnlineEconomy: season_get failed ({response.Failure}): {response.Body}");
            }

            // A response without a season is reported as null even when the call succeeded.
            onDone(body?.Season == null ? null : body);
        });
    }

    // Claims one reward lane. The server re-validates the claim entirely from
    // its own record - the client only proposes.
    internal static bool SeasonClaim(int tier, string lane, Action<SeasonClaimResult> onDone)
    {
        return SendSeasonClaim("season_claim",
            JsonSerializer.Serialize(new SeasonClaimBody { Tier = tier, Lane = lane },
                EconomyJsonContext.Default.SeasonClaimBody), onDone);
    }

    // Claims one weekly chest.
    internal static bool SeasonChestClaim(int week, Action<SeasonClaimResult> onDone)
    {
        return SendSeasonClaim("season_chest_claim",
            JsonSerializer.Serialize(new SeasonChestClaimBody { Week = week },
                EconomyJsonContext.Default.SeasonChestClaimBody), onDone);
    }

    private static bool SendSeasonClaim(string rpcId, string payload, Action<SeasonClaimResult> onDone)
    {
        if (!IsOnline)
        {
            return false;
        }
        // Captured at send, so the response can't override a newer wallet.
        long sequence = NextSequence();

        return Rpc(rpcId, payload, response =>
        {
            SeasonClaimResponseBody? body = response.Ok
                ? Parse(response.Body, EconomyJsonContext.Default.SeasonClaimResponseBody)
                : null;
            // All three parts must be present before anything is applied, so a claim never changes
            // the wallet without also updating the inventory and season.
            if (body?.Wallet == null || body.Owned == null || body.Season?.Season == null)
            {
                if (response.Failure != NakamaFailure.Cancelled)
                {
                    GD.PushWarning(
                        $"OnlineEconomy: {rpcId} refused ({response.Failure}): {response.Body}");
                }
                onDone(new SeasonClaimResult(false, SeasonClaimMessage(response), null, null));
                return;
            }
            // Unlike the spend path, no sequence check is done here first. ApplyWallet drops a
            // stale wallet, but ApplyOwned still runs.
            ApplyWallet(body.Wallet, WalletChange.Grant, sequence);
            ApplyOwned(body.Owned);
            onDone(new SeasonClaimResult(true, "",
                body.Granted ?? new List<SeasonRewardBody>(), body.Season));
        });
    }

    // Server claim refusals in player words (the spend path's MessageFor pattern).
    internal static string SeasonClaimMessage(NakamaResponse response)
    {
        string raw = response.Body.ToLowerInvariant();
        if (raw.Contains("already claimed"))
        {
            return "Already claimed";
        }
        if (raw.Contains("needs premium"))
        {
            return "Needs Premium";
        }
        if (raw.Contains("has not started"))
        {
            return "The season hasn't started yet";
        }
        if (raw.Contains("quests first"))
        {
            return "Finish the week's quests first";
        }
        if (raw.Contains("not reached") || raw.Contains("nothing to claim"))
        {
            return "Not reached yet";
        }
        // Reached with response.Ok only when the success body was incomplete, which then gets the
        // generic retry line.
        if (!IsTransient(response.Failure) && response.Failure != NakamaFailure.Cancelled
            && !response.Ok)
        {
            return "Can't claim that yet";
        }
        return "Couldn't reach the server — try again";
    }

    // A malformed response body degrades to null rather than corrupting
    // Progress/Cosmetics with a half-parsed mutation.
    internal static T? Parse<T>(string json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
    {
        try
        {
            // Only JsonException is caught. A JSON literal null deserializes to null, the same
            // result as a malformed body.
            return JsonSerializer.Deserialize(json, type);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // A spend request's key and payload, captured once so every retry re-sends
    // the exact same bytes.
    internal sealed class SpendAction
    {
        public SpendAction(string rpc, string key, Func<string, string> buildPayload)
        {
            RpcId = rpc;
            Key = key;
            // The payload is built once here, with the key embedded, so retries never rebuild it.
            Payload = buildPayload(key);
            // Captured once for the whole transaction, not per retry attempt.
            Sequence = NextSequence();
        }

        public string RpcId { get; }
        public string Key { get; }
        public string Payload { get; }
        public int Attempts { get; set; }
        public long Sequence { get; }
    }
}
