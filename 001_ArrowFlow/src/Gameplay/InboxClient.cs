using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The player's letters. The server stores them (inbox / inbox_delete RPCs);
/// this keeps a copy on disk so the envelope can show a number the instant the
/// game opens, before the network answers. Which letters are still unread, and
/// which the player swept away while the server was out of reach, are kept on
/// disk too and reconciled on the next sync.
/// </summary>
internal static class InboxClient
{
    /// The kind of a friendship letter.
    internal const string FriendAddKind = "friend_add";

    /// The kind of a challenge letter.
    internal const string ChallengeKind = "challenge";

    /// The most read ids kept on this device once the read set outgrows the mailbox.
    internal const int ReadCap = 200;
    internal const int KeepDays = 30;

    /// The most `_pending` ids sent per `inbox_delete`.
    private const int DeleteBatch = 100;

    private static List<InboxMessage> _messages = new();
    private static readonly HashSet<string> _read = new();

    /// Deletion intents that survive a launch: deleted offline, or sent but the
    /// sweep never saw the reply.
    private static readonly HashSet<string> _pending = new();

    /// Ids the server has already answered a delete for; they are not sent again.
    private static readonly HashSet<string> _confirmed = new();

    /// Ids already seen this run, to tell a new letter from one the cache had —
    /// and ids already announced as challenges, so each trail pops once. Session
    /// memory only: a first sync after a launch seeds rather than announces.
    private static readonly HashSet<string> _seen = new();
    private static readonly HashSet<string> _announced = new();
    private static bool _loaded;
    private static bool _inFlight;
    private static bool _deleting;
    private static bool _seeded;

    /// The announced challenge waiting for the board to be free — the freshest one of the
    /// latest refresh.
    private static InboxMessage? _toPop;

    /// How the "board is in play" gate reads state — one seam the watcher's test drives.
    internal static Func<bool> BoardInPlayForTest;

    /// Seconds between periodic syncs while the app has focus.
    internal const double WatchSec = 10d;

    /// The least time between two focus-triggered syncs, in seconds.
    internal const double FocusRefreshMinSec = 3d;

    private static double _watchElapsed;
    private static bool _watching;
    private static double _lastFocusRefreshSec = double.NegativeInfinity;

    /// Test seam: replaces the watcher's clock, in seconds.
    internal static Func<double> ClockSecForTest;

    /// The cue played when new mail arrives.
    internal const string NewMailSfx = "incoming-whisper";

    /// Test seam: receives the cue instead of the audio manager.
    internal static Action<string> SfxForTest;

    /// The letters, newest first.
    internal static IReadOnlyList<InboxMessage> Messages
    {
        get { LoadOnce(); return _messages; }
    }

    /// Letters not yet opened, deleted letters aside — the envelope's number.
    internal static int UnreadCount
    {
        get
        {
            LoadOnce();
            return _messages.Count(m => !_read.Contains(m.Id));
        }
    }

    /// Whether a letter would show the unread badge — read state the envelope's dot mirrors.
    internal static bool IsUnread(InboxMessage message)
    {
        LoadOnce();
        return !_read.Contains(message.Id);
    }

    /// A sync changed the message list or a letter was read — the open mailbox
    /// repaints, and the envelope recomputes its count and its shake.
    internal static event Action Changed;

    /// The deletes still owed to the server, for tests.
    internal static IReadOnlyCollection<string> PendingDeletes
    {
        get { LoadOnce(); return _pending; }
    }

    /// Fetches the mailbox, swallowing a failure; `onDone` learns whether the
    /// fetch succeeded. The first call also starts the watcher.
    internal static void Refresh(Action<bool> onDone = null)
    {
        LoadOnce();
        EnsureWatch();
        if (!OnlineEconomy.IsOnline || _inFlight)
        {
            onDone?.Invoke(false);
            return;
        }
        _inFlight = true;
        // Dispatch refused — the failure-exit contract: answer the caller, or
        // `_inFlight` never clears and the mailbox is dead for the whole run.
        if (!OnlineEconomy.Rpc("inbox_sync", "{}", response =>
        {
            _inFlight = false;
            var messages = response.Ok ? Parse(response.Body) : null;
            if (messages != null)
                Apply(messages, response.Body);
            else
                GD.PushWarning(
                    $"InboxClient: inbox_sync unavailable ({response.Failure}): {response.Body}");
            onDone?.Invoke(messages != null);
        }))
        {
            _inFlight = false;
            onDone?.Invoke(false);
        }
    }

    /// The server's list, shared with the tests' fixtures.
    internal static List<InboxMessage> Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("messages", out var rows) ||
                rows.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<InboxMessage>();
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var id = ReadString(row, "id");
                if (id.Length == 0) continue;
                var hasGift = row.TryGetProperty("gift", out var gift) &&
                              gift.ValueKind == JsonValueKind.Object;
                JsonElement itemNode = default;
                var hasItem = hasGift && gift.TryGetProperty("item", out itemNode) &&
                              itemNode.ValueKind == JsonValueKind.Object;
                list.Add(new InboxMessage(
                    id,
                    ReadString(row, "title"),
                    ReadString(row, "body"),
                    ReadLong(row, "created_ms"),
                    ReadLong(row, "expires_ms"),
                    ReadString(row, "kind"),
                    ReadString(row, "sender_user_id"),
                    ReadString(row, "sender_username"),
                    ReadString(row, "code"),
                    (int)Math.Clamp(ReadLong(row, "best_of"), 0, 99),
                    (int)Math.Clamp(ReadLong(row, "min_arrows"), 0, 9999),
                    hasGift ? Math.Max(0L, ReadLong(gift, "coins")) : 0L,
                    hasGift && ReadTrue(gift, "claimed"),
                    hasItem ? ReadString(itemNode, "kind") : "",
                    hasItem ? ReadString(itemNode, "id") : "",
                    hasGift && ReadTrue(gift, "sold_out")));
            }
            // Newest first, so Take(ReadCap) in MarkRead keeps the freshest letters' read state
            // and PendingChallenge returns the newest live trail.
            return list.OrderByDescending(m => m.CreatedMs).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ReadString(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    private static long ReadLong(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var number)
            ? number
            : 0;

    private static bool ReadTrue(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// Merges one fetched mailbox in. Ids the server no longer has leave the
    /// read set and the pending set. New ids are announced — a new letter plays the
    /// whisper cue — once a run has seeded; the first sync of a launch only seeds.
    private static void Apply(List<InboxMessage> messages, string rawBody)
    {
        var alive = messages.Select(m => m.Id).ToHashSet();
        // Pruning to the live ids bounds all three sets by the server's list; an id the server
        // dropped can never be read, deleted or confirmed again.
        _read.IntersectWith(alive);
        _pending.IntersectWith(alive);
        _confirmed.IntersectWith(alive);
        // Swept-away letters are not listed at all.
        _messages = messages.Where(m => !_pending.Contains(m.Id)).ToList();
        // Runs before AnnounceChallenges and before the delete send, so the cue sees the list as
        // shown and the first sync of a launch only seeds.
        AnnounceNewMail();
        SaveCache(rawBody);
        SaveRead();
        Changed?.Invoke();
        SendDeletes();
        AnnounceChallenges();
    }

    /// New letters, announced once each: an unread id not seen before this run's
    /// previous syncs plays the cue.
    private static void AnnounceNewMail()
    {
        // Both conditions matter: a letter already read elsewhere on this device stays silent, and
        // before seeding every cached id would look new.
        var arrived = _seeded &&
                      _messages.Any(m => !_seen.Contains(m.Id) && !_read.Contains(m.Id));
        _seen.UnionWith(_messages.Select(m => m.Id));
        _seeded = true;
        if (!arrived) return;
        if (SfxForTest != null) SfxForTest.Invoke(NewMailSfx);
        else AudioManager.Instance?.Play(NewMailSfx, 0.7f);
    }

    /// The open challenge trail the pop may take the board for. Expired challenges keep
    /// their mailbox row until the purge but are dead cards, not a reason to pop.
    internal static InboxMessage? PendingChallenge
    {
        get
        {
            LoadOnce();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var m in _messages)
                if (m.IsChallenge && ExpiresAt(m) > now)
                    return m;
            return null;
        }
    }

    /// The pop's line over a trail: the title plus its best-of count.
    internal static string ChallengeLine(InboxMessage m) =>
        m.BestOf > 0 ? $"{m.Title} · Best of {m.BestOf}" : m.Title;

    /// The pop: a newly arrived challenge waits while the board is in play and surfaces
    /// once the board is free. Read letters never pop — they were seen. Only the freshest
    /// unread trail pops each refresh, and only the one on screen is marked read.
    private static void AnnounceChallenges()
    {
        InboxMessage? found = null;
        foreach (var m in _messages)
        {
            // Add runs for every challenge, so each id is recorded as announced even when it is
            // read or not the first; found keeps only the first match, which is the newest because
            // the list is sorted.
            if (m.IsChallenge && _announced.Add(m.Id) && !_read.Contains(m.Id) && found == null)
                found = m;
        }
        // A refresh with no new trail leaves an earlier waiting pop in place rather than clearing
        // it.
        if (found.HasValue) _toPop = found;
        TryPop();
    }

    private static void TryPop()
    {
        // While the board is in play the queued pop stays put; TickWatch retries it every frame
        // once focus is back.
        if (!(_toPop is { } m) || BoardInPlay()) return;
        _toPop = null;
        // Fresh eligibility, not the queued copy: if the trail is gone or expired,
        // do not acknowledge it.
        if (!_messages.Contains(m) || ExpiresAt(m) <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return;
        // Marking read before showing means a pop cannot repeat, even if Show fails.
        MarkRead(m.Id);
        UI.ChallengePopup.Show(m);
    }

    /// The board is in play: an active arena duel, or an unfinished level on screen.
    /// `CurrentState` alone is not it: that persists across the level select.
    internal static bool BoardInPlay()
    {
        if (BoardInPlayForTest != null) return BoardInPlayForTest();
        var arena = ArenaMatch.Active;
        if (arena is { Status: ArenaDuelStatus.Active })
            return true;
        return Engine.GetMainLoop() is SceneTree { CurrentScene: LevelScene }
            && GameManager.Instance?.CurrentState is { } game
            && !game.IsComplete && !game.IsFailed;
    }

    /// Test seam — the pop does not reach state it asserts on directly.
    internal static InboxMessage? WaitingPopForTest => _toPop;

    /// The watcher's clock, in seconds since the engine started; tests replace it.
    private static double NowSec =>
        ClockSecForTest?.Invoke() ?? Time.GetTicksMsec() / 1000.0;

    /// App regained focus: the throttle, then one sync. The timer clock resets
    /// too — a refresh just fired is a refresh fetched.
    /// `_lastFocusRefreshSec` starts at negative infinity, so the first focus
    /// always refreshes.
    internal static void FocusIn()
    {
        var now = NowSec;
        // With a minimum of 3 seconds, focus events at 10.0s and 12.5s sync once; the next sync
        // needs 13.0s or later.
        if (now - _lastFocusRefreshSec < FocusRefreshMinSec) return;
        _lastFocusRefreshSec = now;
        // Resetting the periodic timer keeps a focus sync from being followed right away by a
        // timed one.
        _watchElapsed = 0;
        Refresh();
    }

    /// One watcher tick: retries a waiting pop, then the periodic sync on the
    /// foreground clock.
    internal static void TickWatch(double delta, bool allowed)
    {
        if (!allowed) return;
        if (_toPop != null) TryPop();
        // At WatchSec = 10, sixty frames of 1/60s add only one second, so a sync fires roughly
        // every ten seconds of focused time; time spent unfocused does not count.
        if ((_watchElapsed += delta) < WatchSec) return;
        _watchElapsed = 0;
        Refresh();
    }

    private static void EnsureWatch()
    {
        // Headless runs and runs without a SceneTree get no watcher, and the latch means one node
        // at most per run.
        if (_watching || !DiskIoEnabled || Engine.GetMainLoop() is not SceneTree tree) return;
        _watching = true;
        // Deferred, so the add never lands while the tree is busy.
        tree.Root.CallDeferred(Node.MethodName.AddChild, new InboxWatch { Name = "InboxWatch" });
    }

    /// Drops the letter immediately and queues the id for the server.
    /// `_pending` survives a launch and rides every sync until the server
    /// answers the request.
    internal static void Delete(string id)
    {
        LoadOnce();
        // A repeat delete of the same id is a no-op, so Changed fires and the disk write happens
        // once per id.
        if (!_pending.Add(id)) return;
        _messages = _messages.Where(m => m.Id != id).ToList();
        // SaveRead also writes `_pending`, so the intent to delete outlives a crash or launch even
        // before the server answers.
        SaveRead();
        Changed?.Invoke();
        SendDeletes();
    }

    /// Sends pending ids not yet confirmed, a batch at a time; an answered batch
    /// sends the next.
    private static void SendDeletes()
    {
        if (_deleting || !OnlineEconomy.IsOnline) return;
        // Confirmed ids are skipped, but they stay in `_pending` until a sync shows the server no
        // longer lists them; that keeps the letter hidden until then.
        var ids = _pending.Where(id => !_confirmed.Contains(id)).Take(DeleteBatch).ToList();
        if (ids.Count == 0) return;
        _deleting = true;
        // Each id goes through JsonEncodedText so quotes or control characters in an id cannot
        // break the array.
        var body = "{\"ids\":[" + string.Join(",",
            ids.Select(id => $"\"{JsonEncodedText.Encode(id)}\"")) + "]}";
        if (!OnlineEconomy.Rpc("inbox_delete", body, response =>
        {
            _deleting = false;
            // Any failure must leave the id in `_pending` for the next sync's retry.
            if (!response.Ok)
            {
                GD.PushWarning(
                    $"InboxClient: inbox_delete unavailable ({response.Failure}): {response.Body}");
                return;
            }
            _confirmed.UnionWith(ids);
            // Chaining from the reply sends one batch at a time; with 250 pending ids, batches of
            // 100, 100 and 50 go out in turn.
            SendDeletes();
        }))
            _deleting = false;
    }

    /// Claims a letter's gift, handing the callback the server's answer on the main thread —
    /// null when there is nothing to report (the RPC refused or the answer did not parse).
    /// The wallet re-anchors from the server's snapshot, and the letter is marked claimed
    /// (or sold out) in the local list. Returns false when offline.
    internal static bool Claim(string id, Action<InboxClaim?> onDone)
    {
        LoadOnce();
        if (!OnlineEconomy.IsOnline) return false;
        // The sequence is taken before the call, so ApplyWallet can order this grant against other
        // wallet changes made while it was in flight.
        var seq = OnlineEconomy.NextSequence();
        return OnlineEconomy.Rpc("inbox_claim",
            $"{{\"message_id\":\"{JsonEncodedText.Encode(id)}\"}}", response =>
            {
                InboxClaim? claim = null;
                if (response.Ok) claim = ParseClaim(response.Body);
                // A cancelled call fails quietly; every other refusal is logged.
                if (claim == null && response.Failure != NakamaFailure.Cancelled)
                    GD.PushWarning(
                        $"InboxClient: inbox_claim refused ({response.Failure}): {response.Body}");
                if (claim == null) { onDone(null); return; }
                if (claim.Value.Wallet != null)
                    OnlineEconomy.ApplyWallet(claim.Value.Wallet, WalletChange.Grant, seq);
                if (claim.Value.Owned != null) OnlineEconomy.ApplyOwned(claim.Value.Owned);
                _messages = _messages
                    .Select(m => m.Id != id ? m
                        : !claim.Value.SoldOut ? m with { GiftClaimed = true }
                        : m with { GiftSoldOut = true })
                    .ToList();
                Changed?.Invoke();
                onDone(claim.Value);
            });
    }

    /// The server's claim answer, shared with the tests' fixtures. Unparseable, or with
    /// neither a payout nor a failure to report, is not one of its answers.
    internal static InboxClaim? ParseClaim(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement;
            var coins = Math.Max(0L, ReadLong(root, "coins"));
            var wallet = root.TryGetProperty("wallet", out var w) && w.ValueKind == JsonValueKind.Object
                ? OnlineEconomy.Parse(w.GetRawText(), EconomyJsonContext.Default.WalletBody)
                : null;
            var hasItem = root.TryGetProperty("item", out var itemNode)
                && itemNode.ValueKind == JsonValueKind.Object;
            List<OwnedItemBody> owned = null;
            if (root.TryGetProperty("owned", out var ownedNode) && ownedNode.ValueKind == JsonValueKind.Array)
            {
                owned = new();
                foreach (var row in ownedNode.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    owned.Add(new OwnedItemBody
                    {
                        Kind = ReadString(row, "kind"),
                        ItemId = ReadString(row, "item_id"),
                        PurchasedAt = ReadLong(row, "purchased_at"),
                        RefundableUntil = ReadLong(row, "refundable_until"),
                    });
                }
            }
            var claim = new InboxClaim(
                coins,
                wallet,
                ReadTrue(root, "already_claimed"),
                hasItem,
                ReadTrue(root, "item_already_owned"),
                ReadTrue(root, "sold_out"),
                owned);
            var paid = coins > 0 || hasItem;
            // A payout without the state it needs to re-anchor is rejected: coins need a wallet,
            // and an item also needs the owned list. An answer with no payout counts only if it
            // reports a reason.
            if (paid && (wallet == null || (hasItem && owned == null)) ||
                !paid && !claim.AlreadyClaimed && !claim.ItemAlreadyOwned && !claim.SoldOut)
                return null;
            return claim;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Marks a letter read — local only, never sent to the server.
    internal static void MarkRead(string id)
    {
        LoadOnce();
        if (!_read.Add(id)) return;
        // The trim keeps only read ids among the newest 200 letters, so read state for older
        // letters, and for ids not in the list, is lost.
        if (_read.Count > ReadCap)
            _read.IntersectWith(_messages.Take(ReadCap).Select(m => m.Id));
        SaveRead();
        Changed?.Invoke();
    }

    /// The card's age: minutes, hours or days ago; from 30 days on, the full date
    /// and time.
    internal static string RelativeTime(long createdMs, DateTimeOffset now)
    {
        // A negative or missing stamp clamps to the Unix epoch rather than throwing.
        var age = now - DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, createdMs));
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m ago";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours}h ago";
        // 29 days and 23 hours still shows "29d ago"; exactly 30 days switches to the full date.
        if (age.TotalDays < 30) return $"{(int)age.TotalDays}d ago";
        return FullDate(createdMs);
    }

    /// The age rule's horizon — the letter's own `expires_ms` — with the fixed
    /// 30 days as the fallback when a row carries no stamp.
    internal static long ExpiresAt(InboxMessage message)
    {
        // 30 days is 30 × 86,400,000 = 2,592,000,000 ms; the long suffix keeps the product from
        // overflowing int.
        return message.ExpiresMs > 0 ? message.ExpiresMs : message.CreatedMs + KeepDays * 86_400_000L;
    }

    /// The urgency label over a gift card: "deletes today" on its expiry day,
    /// "deletes in Nd" before that — day granularity.
    internal static string Countdown(long expiresMs, DateTimeOffset now)
    {
        // Floor makes any remainder under one day read as "today": 1.9 days left gives "deletes in
        // 1d", and a past expiry gives "deletes today".
        var days = (int)Math.Floor((DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, expiresMs)) - now).TotalDays);
        return days > 0 ? $"deletes in {days}d" : "deletes today";
    }

    internal static string FullDate(long createdMs)
    {
        var date = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, createdMs)).ToLocalTime();
        // Invariant culture fixes the month names and AM/PM whatever the device locale is.
        return date.ToString("MMM d, yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// A preview line: the body with its line wraps folded to single spaces, so a
    /// two-line message truncates like a one-line subject instead of to one word.
    internal static string Preview(string body) =>
        string.Join(' ', body.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// The list's top line for any letter. A friendship letter with an empty title gets
    /// one composed from the sender's name; otherwise the stored title stays — display
    /// only, no store write, so a later refresh cannot fight it.
    internal static string DisplayTitle(InboxMessage m) =>
        m.IsFriendAdd && m.Title.Length == 0 ? $"{FriendName(m)} added you as a friend" : m.Title;

    internal static string DisplayBody(InboxMessage m) =>
        m.IsFriendAdd
            ? $"{FriendName(m)} added you as a friend. Add them back to play together, or view their profile."
            : m.Body;

    private static string FriendName(InboxMessage m) =>
        string.IsNullOrEmpty(m.SenderUsername) ? "A player" : m.SenderUsername;

    /// The envelope's badge: nine or fewer count; ten or more is 9+.
    internal static string CountLabel(int count) =>
        count <= 9 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "9+";

    /// A headless run never touches `user://`.
    private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";
    /// <summary>
    /// The cache holds the server's raw body, so LoadOnce reads it back with the same Parse as a
    /// live sync.
    /// </summary>
    private static string CachePath => UserPath.For("inbox_cache.json");
    private static string ReadPath => UserPath.For("inbox_read.txt");

    private static void LoadOnce()
    {
        if (_loaded) return;
        // The flag latches before the files load, so a failed read is not retried.
        _loaded = true;
        if (!DiskIoEnabled) return;
        // The read list holds read ids and, behind the mark, pending deletes.
        var read = SafeFile.ReadText(ReadPath);
        if (read != null)
            foreach (var line in read.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A line is one or more characters here, because RemoveEmptyEntries with
                // TrimEntries drops blank lines, so line[0] cannot throw; an id that itself starts
                // with the mark would load as pending.
                if (line[0] == PendingMark) _pending.Add(line[1..]);
                else _read.Add(line);
            }
        var cached = SafeFile.ReadText(CachePath);
        if (cached != null)
        {
            var messages = Parse(cached);
            if (messages != null)
                _messages = messages.Where(m => !_pending.Contains(m.Id)).ToList();
        }
    }

    /// A pending id is stored in the read list behind this mark, one id per line.
    private const char PendingMark = '-';

    private static void SaveCache(string rawBody)
    {
        if (DiskIoEnabled && !SafeFile.WriteAtomicText(CachePath, rawBody))
            GD.PushWarning("InboxClient: could not save the inbox cache");
    }

    private static void SaveRead()
    {
        if (DiskIoEnabled && !SafeFile.WriteAtomicText(ReadPath,
                string.Join('\n', _read.Concat(_pending.Select(id => PendingMark + id)))))
            GD.PushWarning("InboxClient: could not save the read list");
    }

    /// Clears all state and marks it loaded, so tests never read the real inbox
    /// cache from disk.
    internal static void ResetForTest()
    {
        _messages = new();
        _read.Clear();
        _pending.Clear();
        _confirmed.Clear();
        // Marking the state loaded keeps LoadOnce from reading the disk later in a test.
        _loaded = true;
        _inFlight = false;
        _deleting = false;
        _announced.Clear();
        _seen.Clear();
        _seeded = false;
        _toPop = null;
        _watchElapsed = 0;
        _lastFocusRefreshSec = double.NegativeInfinity;
        ClockSecForTest = null;
    }

    internal static void ApplyForTest(string json)
    {
        var messages = Parse(json);
        if (messages != null) Apply(messages, json);
    }

    /// Test seam: replaces the list without the server.
    internal static void SetForTest(IEnumerable<InboxMessage> messages)
    {
        _messages = messages.OrderByDescending(m => m.CreatedMs).ToList();
        _loaded = true;
        Changed?.Invoke();
    }
}

/// The foreground clock for `InboxClient`: a plain node added to the tree root on the
/// first refresh. It ticks the watcher while the app has focus and asks for a sync
/// when focus returns.
public partial class InboxWatch : Node
{
    /// <summary>
    /// Starts focused, since the node is added while the app is already running in the foreground.
    /// </summary>
    private bool _focused = true;

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut)
            _focused = false;
        else if (what == NotificationApplicationFocusIn)
        {
            _focused = true;
            InboxClient.FocusIn();
        }
    }

    public override void _Process(double delta) => InboxClient.TickWatch(delta, _focused);
}
