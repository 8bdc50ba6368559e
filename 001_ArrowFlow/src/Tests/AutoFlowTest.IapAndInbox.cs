using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Automated end-to-end tests for every game feature. Run with `godot --headless res://tests/AutoFlow.tscn` — any failed
/// check prints FAIL and exits with code 1, so CI fails too.
///
/// No network: the economy tests answer the RPC boundary in game/scripts/OnlineEconomy.cs in-process through
/// RpcForTest (the same contract the iOS loopback test and the nakama module's Go tests hold).
/// </summary>
public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Drives Iap through FakeStore and FakeEconomy with no network. Its order matters: each step
    /// relies on the coins, log and toast left by the one before, so a step moved or removed shifts
    /// every later expected value.
    /// </summary>
    private void CheckIapFlow()
    {
        // IAP v1.0 (E202): the StoreKit bridge through the headless store — no App Store, no widgets
        Check(!Iap.Available && Iap.Price("com.melvalor.arrowflow.coins500") == null, "iap: no store on desktop/headless — nothing to buy, no price");
        List<string> toasts = new();
        // Kept so the finally-style restore at the end of the method can put the real toast back;
        // every check here reads toasts from this captured list instead of the screen.
        Action<string> realToast = Iap.Toast;
        Iap.Toast = t => toasts.Add(t);

        // No store (desktop build, or iOS before Init): a Buy never reaches the server and never hides in the log
        Iap.Buy("com.melvalor.arrowflow.coins500");
        Iap.Buy("com.melvalor.arrowflow.founder");
        // Both products get the same sentence with no store, and Buying stays null, so nothing is
        // left half-started for the store tests that follow.
        Check(toasts.Count == 2 && toasts.All(t => t == "Coins are sold in the iPhone app, and soon on gartaVan.com")
              && Iap.Buying == null,
            "iap: no store — a tapped price toasts where coins are sold (" + string.Join(" | ", toasts) + ")");
        toasts.Clear();

        FakeStore store = new();
        // Starts the wallet at 10 coins so each 500-coin grant is visible as an exact sum: 10 +
        // 500 = 510, then 1010, then 1510.
        using (FakeEconomy fake = new() { Coins = 10 })
        {
            int changed = 0;
            Action onChanged = () => changed++;
            // Iap.Init puts the shop nodes back (they belong to a running game); stand in for a restart
            OnlineEconomy.RefreshWallet();
            Iap.Init(store);
            Check(Iap.Available && store.Log.SequenceEqual(new[] { "connect" }), "iap: installing a store connects it");

            // A tapped price is live StoreKit copy — not a hardcoded one — so no price means no buy at all
            Iap.Buy("com.melvalor.arrowflow.coins500");
            // The log still holds only "connect": no purchase is sent while the product has no
            // StoreKit price.
            Check(store.Log.Count == 1 && Iap.Buying == null, "iap: no buy before StoreKit knows the product's price");
            // Subscribed only after the first Buy, so changed counts just the price load and must
            // equal exactly 1.
            Iap.Changed += onChanged;
            store.LoadPrices("£4.99", "£24.99");
            Check(changed == 1 && Iap.Price("com.melvalor.arrowflow.coins500") == "£4.99" && Iap.Price("com.melvalor.arrowflow.founder") == "£24.99",
                "iap: prices are StoreKit's localized strings");
            Iap.Buy("com.melvalor.arrowflow.coins500");
            Iap.Buy("com.melvalor.arrowflow.founder"); // one purchase at a time
            // The second tap on the founder product is dropped while coins500 is in flight:
            // exactly one "purchase:" entry and Buying still names coins500.
            Check(Iap.Buying == "com.melvalor.arrowflow.coins500" && store.Log.Count(l => l.StartsWith("purchase:")) == 1,
                "iap: Buy starts one store purchase and ignores a second tap meanwhile");

            // The whole non-consumable path: verified, credited from the server's answer, finished, confirmed
            store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "t1"));
            int sent = fake.CountCalls("iap_validate_apple");
            // 510 is the starting 10 plus the server's 500. Finish comes last, after the credit,
            // so a crash between them leaves the transaction to be delivered again.
            Check(sent == 1 && Progress.Instance.Coins == 510 && store.Log.Last() == "finish:t1" && toasts.LastOrDefault() == "+500 coins — thank you!"
                  && Iap.Buying == null && Iap.UnconfirmedCount == 0,
                "iap: a purchase is validated by the server, credited from its answer, finished, and toasted");

            // A lost answer (timeout) keeps the transaction unfinished — StoreKit withholds it until finish — and the
            // same transaction is sent again; the server keys both credits by its id, so the player is charged once
            Iap.Buy("com.melvalor.arrowflow.coins500");
            // The queued failure is used by the very next RPC, which is the validate call that
            // store.Complete triggers.
            fake.FailNext.Enqueue(NakamaFailure.Network);
            store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "t2"));
            Check(!store.Log.Contains("finish:t2") && Iap.UnconfirmedCount == 1 && toasts.Last() == "Purchase saved — credited when online"
                  && Progress.Instance.Coins == 510,
                "iap: a failed validation never finishes the transaction; the player is told it is saved");
            Iap.ResendUnconfirmed(); // the next sign-in sends the saved transaction again
            // The resend credits 510 + 500 = 1010, and "finish:t2" is the last log entry, so
            // finishing followed the server's answer.
            Check(store.Log.Last() == "finish:t2" && Progress.Instance.Coins == 1010 && Iap.UnconfirmedCount == 0,
                "iap: the next sign-in re-sends it, and only then is it finished");
            int finish = store.Log.IndexOf("finish:t2");
            // The payload must carry "h.t2.coins500" from this transaction, which proves the
            // finish belongs to the resent t2 and not to another receipt.
            Check(fake.Calls.Last(c => c.Rpc == "iap_validate_apple").Payload.Contains("h.t2.coins500") && finish == store.Log.Count - 1,
                "iap: finish follows the server's confirmation of that same transaction");
            // The same transaction delivered again (queue replay) is judged again and finished again, never double-credited
            store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "t2"));
            // The replay leaves coins at 1010 but logs a second "finish:t2": the server's answer
            // is trusted for the credit, and finishing stays idempotent on the store side.
            Check(Progress.Instance.Coins == 1010 && store.Log.Count(l => l == "finish:t2") == 2,
                "iap: a replayed transaction is credited once and finished again");

            // The backend refuses the receipt as not verified: the answer still ends the transaction — retrying the
            // same receipt can never turn into a grant, only give StoreKit endless invoices — but the player is not
            // credited and not told "thank you": Buying.md's error copy
            fake.IapRefuse = true;
            Iap.Buy("com.melvalor.arrowflow.coins500");
            store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "t3"));
            Check(store.Log.Last() == "finish:t3" && toasts.Last() == "Purchase couldn't be verified — contact support"
                  && Iap.UnconfirmedCount == 0 && Progress.Instance.Coins == 1010,
                "iap: a transaction the server refuses as not verified is finished (never re-sent), credits nothing, and says so");
            // Reset straight after use, because every later validate in this method expects a
            // grant.
            fake.IapRefuse = false;

            // A server error is the one answer a resend IS for — the receipt was fine — and the transaction survives:
            // unfinished, saved, re-sent on the next sign-in until the server can judge it
            Iap.Buy("com.melvalor.arrowflow.coins500");
            // Server, unlike Network above, is still retryable; only the refusal of the receipt
            // ends a transaction without a credit.
            fake.FailNext.Enqueue(NakamaFailure.Server);
            store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "t4"));
            Check(!store.Log.Contains("finish:t4") && Iap.UnconfirmedCount == 1 && toasts.Last() == "Purchase saved — credited when online",
                "iap: a server error keeps the transaction unfinished and saved for later");
            Iap.ResendUnconfirmed();
            // 1010 + 500 = 1510, and no other grant lands between the refusal and here.
            Check(store.Log.Last() == "finish:t4" && Progress.Instance.Coins == 1510 && Iap.UnconfirmedCount == 0,
                "iap: the transaction kept after a server error is credited on the re-send");

            // The StoreKit outcomes that never become a Purchase (E202-B): quiet toasts, nothing sent — a pending
            // answer arrives later as a verified item, a failure says what happened, cancel says nothing at all
            int before = fake.CountCalls("iap_validate_apple");
            foreach ((StoreError error, string toast) in new[]
                     {
                         (StoreError.Cancelled, "Purchase cancelled"),
                         (StoreError.Pending, "Purchase pending approval"),
                         (StoreError.Failed, "Purchase didn't go through"),
                     })
            {
                Iap.Buy("com.melvalor.arrowflow.founder");
                store.Fail("com.melvalor.arrowflow.founder", error);
                Check(toasts.Last() == toast && Iap.Buying == null && fake.CountCalls("iap_validate_apple") == before,
                    $"iap: a {error} purchase toasts \"{toast}\" and sends nothing");
            }

            // The Founder Badge itself — non-consumable, validated, owned on the server and answered
            Iap.Buy("com.melvalor.arrowflow.founder");
            StorePurchase founder = FakeStore.Transaction("com.melvalor.arrowflow.founder", "f1");
            // Kept in a variable so the same transaction can be placed in store.Owned for the
            // Restore check.
            store.Complete(founder);
            Check(OnlineEconomy.FounderOwned && store.Log.Last() == "finish:f1" && toasts.Last() == "Founder Badge is yours!",
                "iap: the Founder Badge purchase is owned once the server says so");

            // Restore: the handler model delivers every owned transaction again with a fresh invitation to finish — a
            // verified one is re-sent to the server (idempotent) and that is finished like any other delivery
            store.Owned.Add(founder);
            Iap.Restore();
            // TakeLast(2) is used because Restore's summary toast may follow the per-item one;
            // either position passes.
            Check(store.Log.Contains("restore") && store.Log.Count(l => l == "finish:f1") == 2 && toasts.TakeLast(2).Contains("Founder Badge restored")
                && OnlineEconomy.FounderOwned,
                "iap: Restore re-sends the owned Founder Badge to the server and says it was restored");
            // Four grants: t1, t2, t4 and f1. t3 was refused, so it is neither granted nor
            // finished a second time.
            Check(fake.IapGranted.Count == 4 && !fake.IapGranted.Contains("t3") && store.Log.Count(l => l == "finish:t3") == 1,
                "iap: Restore does not re-send a transaction the server refused as not verified");

            // Nothing owned: the player hears it, the store copy is unchanged; no connection: the same for both buttons
            store.Owned.Clear();
            Iap.Restore();
            Check(toasts.Last() == "No purchases to restore", "iap: a Restore with nothing owned says so");
            // Makes the store's Restore report unreachable; it is switched back to true before the
            // refused-restore check.
            store.RestoreOk = false;
            Iap.Restore();
            Check(toasts.Last() == "App Store unreachable — try again", "iap: a Restore that cannot reach the App Store says so");

            // A pending purchase approved later (Ask to Buy): the first answer warned it was saved; the approved one
            // says it is unlocked (not "restored") and does not repeat the success toast the pending answer owes back
            Iap.Buy("com.melvalor.arrowflow.founder");
            store.Fail("com.melvalor.arrowflow.founder", StoreError.Pending);
            // Pending first, then a Complete for the same product: the approved delivery must say
            // "unlocked", not "restored".
            store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.founder", "f2"));
            Check(store.Log.Last() == "finish:f2" && toasts.Last() == "Founder Badge unlocked — thank you!",
                "iap: a Founder Badge approved later (Ask to Buy) says it is unlocked, not restored");

            // A Restore answer the backend refuses as not verified: finished, owned by nobody, and the Restore's one
            // answer is that refusal sentence rather than a silent dead end
            store.RestoreOk = true;
            fake.IapRefuse = true;
            // A transaction the server will refuse during Restore; it is reused below to show the
            // refusal clears its Restore mark.
            StorePurchase forged = FakeStore.Transaction("com.melvalor.arrowflow.founder", "f3");
            store.Owned.Add(forged);
            Iap.Restore();
            Check(store.Log.Last() == "finish:f3" && toasts.Last() == "Purchase couldn't be verified — contact support"
                  && Iap.UnconfirmedCount == 0,
                "iap: a restored transaction the server refuses is finished and the Restore does not end silently");
            fake.IapRefuse = false;

            // The purchase that was refused is no longer "restored": the same transaction delivered later is an unlock
            store.Owned.Clear();
            // Delivered again outside any Restore with refusal switched off, so the toast must be
            // the unlock sentence.
            store.Complete(forged);
            Check(toasts.Last() == "Founder Badge unlocked — thank you!",
                "iap: a refusal forgets the Restore mark (the same transaction later is not called restored)");

            Iap.Changed -= onChanged;
        }

        // No connection: nothing is validated, finished, or bought — the player is told to connect
        int beforeOffline = store.Log.Count;
        Iap.Buy("com.melvalor.arrowflow.coins500");
        Iap.Restore();
        Check(store.Log.Count == beforeOffline && toasts.TakeLast(2).All(t => t == "Purchases need a connection"),
            "iap: offline, Buy and Restore toast that purchases need a connection");

        Iap.Toast = realToast;
        // Teardown order: real toast first, then Iap state, owned items and caches, so later tests
        // start from defaults.
        Iap.ResetForTest();
        OnlineEconomy.ApplyOwned(new List<OwnedItemBody>()); // not owned as well — later tests see the real defaults
        ResetEconomyCaches();
        Check(!Iap.Available, "iap: the test store is removed again");
    }

    /// <summary>
    /// Coin totals build on each other in steps of 250: 250, 250, 500, then 750 after the failed
    /// answer, which paid nothing.
    /// </summary>
    private async Task CheckVaultWithStore()
    {
        // Every verified store transaction is a restore into a fresh install — the server re-lists them with each
        // wallet — so the Restore button restores coins too; that store is paid once ever, kept locally, and pays out
        // again when a local wipe loses the mark (the Store resend rule)
        VaultClient client = new();
        AddChild(client);
        // Must run before any RunAsync; the client needs this node to answer through.
        client.MoveTo(this);
        string wallet = PlayBackend.WalletId;
        Check(!VaultClient.StoreRestorePaid(wallet), "vault store: nothing restored locally before the paying tests");
        await client.RunAsync(1);
        Check(Progress.Instance.Coins == 250 && VaultClient.StoreRestorePaid(wallet), "vault store: Restore pays the Store restore once");
        await client.RunAsync(1);
        Check(Progress.Instance.Coins == 250, "vault store: a second Restore pays nothing");
        // Stands in for a local wipe: the server pays again because the grant is idempotent, so
        // 250 + 250 = 500.
        VaultClient.ForgetStoreRestore(wallet);
        await client.RunAsync(1);
        Check(Progress.Instance.Coins == 500 && VaultClient.StoreRestorePaid(wallet), "vault store: a repaired wallet pays the Store restore again");

        // A failed answer does not mark the wallet: the next answer pays (the grant is idempotent) and then marks it
        string realRestore = PlayBackend.RestorePayload;
        // Fixed restore answer for the request that is failed below; the real payload is put back
        // at the end.
        PlayBackend.RestorePayload = @"{""restored"":true,""current"":false,""platform"":""store"",""store_restore"":true,""paid_coins"":500}";
        bool answered = false;
        client.Run(claim => answered = claim);
        // One frame lets Run send its request before the error is injected against that endpoint.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        PlayBackend.Instance._RespondError(PlayBackend.Endpoint + "/v2/rpc/account_restore", 500, "degraded");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The callback still fires on error, but coins stay at 500 and the wallet stays unmarked,
        // so the next run pays.
        Check(answered && Progress.Instance.Coins == 500 && !VaultClient.StoreRestorePaid(wallet),
            "vault store: a failed answer pays nothing and marks nothing");
        await client.RunAsync(1);
        Check(Progress.Instance.Coins == 750 && VaultClient.StoreRestorePaid(wallet),
            "vault store: the next answer pays once, and marks the wallet");
        await client.RunAsync(1);
        Check(Progress.Instance.Coins == 750, "vault store: a later Restore pays nothing again");
        PlayBackend.RestorePayload = realRestore;

        client.QueueFree();
    }

    private async Task CheckInbox()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Saved before the sub-checks change them; the finally block puts back motion, the RPC
        // hook and inbox state even when one throws.
        bool reducedBefore = MotionSettings.ReducedMotion;
        Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
        try
        {
            CheckInboxParsingAndWords();
            CheckInboxReadState();
            CheckInboxRefresh();
            CheckInboxFocusRefresh();
            await CheckInboxPopupAndDrawer();
            await CheckInboxEmptyAndOffline();
            CheckInboxCountdown();
            CheckInboxOfflineDelete();
            await CheckInboxTrashAndUndo();
            await CheckInboxOpenMessageActions();
            await CheckInboxPerf();
            await CheckInboxGift();
            await CheckInboxItemGift();
            await CheckInboxMarkup();
        }
        finally
        {
            OnlineEconomy.RpcForTest = rpcBefore;
            MotionSettings.ReducedMotion = reducedBefore;
            InboxClient.ResetForTest();
        }
    }

    private void CheckInboxParsingAndWords()
    {
        // the server's feed parses into display-ready messages, newest first; a bad record is skipped
        List<InboxMessage> parsed = InboxClient.Parse(
            "{\"messages\":[{\"id\":\"old\",\"title\":\"Old\",\"body\":\"x\",\"created_ms\":100},{\"id\":\"new\",\"title\":\"New\",\"body\":\"y\",\"created_ms\":900},{\"title\":\"no id\"},{\"id\":\"bare\"}]}");
        // Sorted by created_ms descending; "bare" has no created_ms, so it reads as 0 and sorts
        // last, while the record with no id is dropped.
        Check(parsed != null && parsed.Select(m => m.Id).SequenceEqual(new[] { "new", "old", "bare" })
              && parsed[2] is { Title: "", Body: "", CreatedMs: 0 },
            "inbox: messages parse newest first, one with no id is skipped, a missing title or body reads as empty");
        // A top-level array, an empty object or non-JSON all return null. Only a messages array,
        // even an empty one, is a list.
        Check(InboxClient.Parse("nope") == null && InboxClient.Parse("[]") == null && InboxClient.Parse("{}") == null
              && InboxClient.Parse("{\"messages\":[]}") is { Count: 0 },
            "inbox: an unreadable body is refused, an empty list is a list");

        // Relative time: just now / Nm / Nh / Nd ago, and a date past 30 days
        DateTimeOffset now = DateTimeOffset.FromUnixTimeMilliseconds(InboxNowMs);
        // A time in the future (+60 s) also reads "just now". At 40 days the output shows a year
        // instead of a relative time.
        Check(InboxClient.RelativeTime(InboxNowMs - 20_000L, now) == "just now"
              && InboxClient.RelativeTime(InboxNowMs + 60_000L, now) == "just now"
              && InboxClient.RelativeTime(InboxNowMs - 5 * 60_000L, now) == "5m ago"
              && InboxClient.RelativeTime(InboxNowMs - 2 * 3600_000L, now) == "2h ago"
              && InboxClient.RelativeTime(InboxNowMs - 3 * 86_400_000L, now) == "3d ago"
              && InboxClient.RelativeTime(InboxNowMs - 40 * 86_400_000L, now).Contains("2026"),
            "inbox: the time reads just now / 5m ago / 2h ago / 3d ago, and a date past 30 days");

        // E214-5: the preview is one line (the list ellipsis-trims it); the count says 9+ past nine
        Check(InboxClient.Preview("One\nTwo\r\n\nThree") == "One Two Three"
              && InboxClient.CountLabel(3) == "3" && InboxClient.CountLabel(9) == "9" && InboxClient.CountLabel(10) == "9+",
            "inbox: the preview is one line; the count says 9+ past nine");
        Check(InboxDrawer.EmptyText == "No messages yet. News from the gartaVan team shows up here.",
            "inbox: the empty and offline words are the owner's");
    }

    private void CheckInboxReadState()
    {
        InboxClient.ResetForTest();
        InboxClient.SetForTest(InboxSample());
        int changes = 0;
        Action onChanged = () => changes++;
        // Uses += so the drawer's own subscriber stays attached; the finally block removes only
        // this handler.
        InboxClient.Changed += onChanged; // a local listener adds; it never replaces the drawer's own handler
        try
        {
            Check(InboxClient.UnreadCount == 3 && InboxClient.Messages[0].Id == "b", "inbox: three unread, newest first");
            InboxClient.MarkRead("a");
            Check(InboxClient.UnreadCount == 2 && !InboxClient.IsUnread(InboxClient.Messages.First(m => m.Id == "a")) && changes == 1,
                "inbox: opening a message marks it read and raises Changed once");
            InboxClient.MarkRead("a");
            Check(InboxClient.UnreadCount == 2 && changes == 1, "inbox: marking a read message again changes nothing");
        }
        finally
        {
            InboxClient.Changed -= onChanged;
        }
        // "zzz" is absent, which shows the dot depends on unread messages ("b" and "c"), not on a
        // stray id.
        Check(!InboxClient.Messages.Any(m => m.Id == "zzz") && ProfileAvatar.ShowsInboxDot,
            "inbox: the avatar dot shows while something is unread");
        InboxClient.MarkRead("b");
        InboxClient.MarkRead("c");
        Check(InboxClient.UnreadCount == 0 && !ProfileAvatar.ShowsInboxDot,
            "inbox: the avatar dot is gone once everything is read");
        InboxClient.ResetForTest();
        Check(!ProfileAvatar.ShowsInboxDot, "inbox: no messages, no dot");
    }

    private void CheckInboxRefresh()
    {
        InboxClient.ResetForTest();
        List<string> calls = new();
        const string body = "{\"messages\":[{\"id\":\"w\",\"title\":\"Welcome\",\"body\":\"Hi\",\"created_ms\":5}]}";
        NakamaResponse answer = new(NakamaFailure.None, body);
        // Answers synchronously through the mutable local "answer", so each Refresh below sees the
        // most recently assigned response.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            calls.Add(rpc);
            done(answer);
            return true;
        };

        // one sync, the answer is kept and its message counts as unread
        bool? applied = null;
        InboxClient.Refresh(ok => applied = ok);
        Check(applied == true && calls.SequenceEqual(new[] { "inbox_sync" }) && InboxClient.Messages.Count == 1
              && InboxClient.UnreadCount == 1,
            "inbox: Refresh asks inbox_sync once and keeps the answer");

        // a failed read keeps what was already there
        answer = new NakamaResponse(NakamaFailure.Server, "down");
        InboxClient.Refresh(ok => applied = ok);
        Check(applied == false && InboxClient.Messages.Count == 1, "inbox: a failed read keeps the cached messages");

        // an unreadable body counts as a failed sync too
        answer = new NakamaResponse(NakamaFailure.None, "garbage");
        InboxClient.Refresh(ok => applied = ok);
        Check(applied == false && InboxClient.Messages.Count == 1, "inbox: an unreadable answer keeps the cached messages");

        // E214-1: the platform's list is the whole truth — a message gone from the server is gone here
        InboxClient.MarkRead("w");
        answer = new NakamaResponse(NakamaFailure.None, "{\"messages\":[]}");
        InboxClient.Refresh(null);
        Check(InboxClient.Messages.Count == 0 && InboxClient.UnreadCount == 0,
            "inbox: a message the server no longer lists is dropped");

        // offline — no RPC hook: nothing is sent
        int sends = calls.Count;
        // A null hook means offline: the callback still runs with false and the call list does not
        // grow.
        OnlineEconomy.RpcForTest = null;
        applied = null;
        InboxClient.Refresh(ok => applied = ok);
        Check(applied == false && calls.Count == sends, "inbox: offline, Refresh sends nothing");
    }

    /// <summary>Focus and poll refreshes through a fake sync and a moved clock; no network.</summary>
    private void CheckInboxFocusRefresh()
    {
        InboxClient.ResetForTest();
        int syncs = 0;
        double clock = 100.0;
        // Focus debouncing reads this clock, while the poll uses the deltas given to TickWatch;
        // the two are moved separately.
        InboxClient.ClockSecForTest = () => clock;
        OnlineEconomy.RpcForTest = (_, _, done) =>
        {
            syncs++;
            done(new NakamaResponse(NakamaFailure.None, "{\"messages\":[]}"));
            return true;
        };
        try
        {
            Check(true, "inbox focus: poll every 10 s, focus guard 3 s");
            InboxClient.TickWatch(9.9, true);
            Check(syncs == 0, "inbox focus: the poll has not fired at 9.9 s");
            InboxClient.TickWatch(0.2, true);
            Check(syncs == 1, "inbox focus: the poll fires at 10 s, not 15");
            // Brings the poll timer to 9 s, then focus syncs and resets it, so a further 9 s (18 s
            // in total) must not poll.
            InboxClient.TickWatch(9.0, true);
            InboxClient.FocusIn();
            Check(syncs == 2, "inbox focus: coming back to the front refreshes once");
            InboxClient.TickWatch(9.0, true);
            Check(syncs == 2, "inbox focus: the poll timer restarted at the focus refresh");
            InboxClient.TickWatch(1.1, true);
            Check(syncs == 3, "inbox focus: the poll fires 10 s after the focus refresh");
            // 2.9 s after the last focus refresh is under the 3 s guard; adding 0.2 more reaches
            // 3.1 s and passes it.
            clock += 2.9;
            InboxClient.FocusIn();
            Check(syncs == 3, "inbox focus: a second focus-in within 3 s does nothing");
            clock += 0.2;
            InboxClient.FocusIn();
            Check(syncs == 4, "inbox focus: after 3 s a focus-in refreshes again");
            // An unfocused tick of 30 s, far past the 10 s period, must still not sync.
            InboxClient.TickWatch(30.0, false);
            Check(syncs == 4, "inbox focus: no poll while the app is not focused");
        }
        finally
        {
            InboxClient.ResetForTest();
        }
    }
}
