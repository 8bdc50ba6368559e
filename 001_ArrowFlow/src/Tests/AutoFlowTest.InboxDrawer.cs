using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    // --- Inbox popup + drawer (REF-99) -------------------------------------------------
    // A tapping check: list, open, back, swipe and Escape.
    async Task CheckInboxPopupAndDrawer()
    {
        InboxClient.ResetForTest();
        InboxClient.SetForTest(InboxSample());
        MotionSettings.ReducedMotion = true; // close frames land the same frame: no tween needed
        // The fake server serves the same sample the cache was seeded with, so a sync on open
        // leaves the three messages and their unread state as they are.
        var sampleJson = "{\"messages\":[" + string.Join(",", InboxSample().Select(m =>
            $"{{\"id\":\"{m.Id}\",\"title\":\"{m.Title}\",\"body\":\"{m.Body.Replace("\n", "\\n")}\",\"created_ms\":{m.CreatedMs}}}")) + "]}";
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            done(new NakamaResponse(NakamaFailure.None, sampleJson));
            // Only inbox_sync counts as sent; any other call still gets its callback but reports
            // that nothing went out.
            return rpc == "inbox_sync";
        };
        var host = new Control { Name = "InboxHost" };
        AddChild(host);
        host.Size = new Vector2(720f, 1280f);

        // --- The popup: the Inbox row sits above the League row, inside the card; it
        // opens the drawer. ---
        ProfilePopup.Toggle(host, 600f);
        var popup = ProfilePopup.Open!;
        var inboxBtn = popup.GetNodeOrNull<Button>("InboxBtn");
        Check(inboxBtn is not null && popup.GetNodeOrNull<Button>("OnlineToggleBtn") is null && popup.GetNodeOrNull<Button>("ConfirmGoOfflineBtn") is null, "inbox popup: the popup has an Inbox row and no Online features row");
        Check(ProfilePopup.UnreadPillText == "3", "inbox popup: the Inbox row's pill counts the unread messages");
        var leagueBtn = popup.GetNode<Button>("LeagueBtn");
        popup.GetNode<Button>("ThemeToggleBtn"); // just a null check
        // The Inbox row must sit between the name row and the League row, so both neighbours are
        // compared on Y.
        var rowsOrder = inboxBtn is not null && inboxBtn.Position.Y < leagueBtn.Position.Y
            && inboxBtn.Position.Y > popup.GetNode<Button>("EditNameBtn").Position.Y;
        var insideCard = rowsOrder && popup.CardRect().Encloses(new Rect2(inboxBtn!.Position, inboxBtn.Size));
        Check(insideCard, "inbox popup: the Inbox row is above the League row, inside the card");
        inboxBtn!.EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var drawer = InboxDrawer.Current;
        Check(ProfilePopup.Open == null && drawer != null && drawer.GetParent() == host,
            "inbox popup: the Inbox row closes the popup and opens the inbox drawer over the same screen");
        // Without a drawer the later steps would dereference null, so the host is freed and the
        // check ends here.
        if (drawer is null) { host.QueueFree(); return; }
        SettleDrawer(drawer);

        // --- The list: sorted, closed, with the footer. ---
        Check(drawer.ActionText == "Done" && drawer.Rows.Count == 3 && drawer.Rows.Select(r => r.Id).SequenceEqual(["b", "a", "c"]) && drawer.OpenId == null && !drawer.ShowsOfflineNote,
            "inbox drawer: it lists the messages newest first, all closed, with a Done button");
        // The second row's top is the first row's top plus its height plus the 8 px gap, e.g. 100
        // + 120 + 8 = 228.
        Check(Mathf.IsEqualApprox(drawer.RowTop(1), drawer.RowTop(0) + InboxDrawer.RowHeightFor(drawer.Rows[0]) + 8f),
            "inbox drawer: rows are the fixed height, stacked with a gap");
        Check(drawer.ButtonNamed("Trash0") is { } tr && tr.Size.X >= 44f && tr.Size.Y >= 44f
            && Mathf.IsEqualApprox(drawer.ButtonNamed("Trash1")!.Position.Y, drawer.RowTop(1)),
            "inbox drawer: every row has a trash button (at least 44 px) on the row itself");
        Check(drawer.FooterText == "Messages delete themselves after 30 days.",
            "inbox drawer: the footer says messages delete themselves after 30 days");

        // --- Opening: the message opens at once and the unread count falls. ---
        drawer.ButtonNamed("Msg1")!.EmitSignal(BaseButton.SignalName.Pressed);
        Check(drawer.OpenId == "a" && InboxClient.UnreadCount == 2 && ProfilePopup.UnreadPillText == "2",
            "inbox drawer: a tap opens the message and the unread count drops");

        // --- The open face: only Back, Delete and (for "reply") Reply; the list is hidden. ---
        Check(drawer.ActionText == "Reply"
            && drawer.ButtonNamed("DeleteBtn") is { Visible: true } && drawer.ButtonNamed("BackBtn") is { Visible: true }
            && drawer.ButtonNamed("Msg0") is { Visible: false } && drawer.ButtonNamed("Trash0") is { Visible: false },
            "inbox message: the open message shows Reply (the orange button), a quiet Delete and Back; the list is hidden");
        drawer.ButtonNamed("BackBtn")!.EmitSignal(BaseButton.SignalName.Pressed);
        Check(drawer.OpenId == null && drawer.ActionText == "Done" && drawer.ButtonNamed("Msg0") is { Visible: true }
            && InboxClient.UnreadCount == 2, "inbox message: Back returns to the list, and the message stays read");
        // Msg0 is the newest message, "b", which the drag-down check then closes again.
        drawer.ButtonNamed("Msg0")!.EmitSignal(BaseButton.SignalName.Pressed);
        SwipeDown(drawer, new Vector2(360f, 700f), 160f);
        Check(drawer.OpenId == null && GodotObject.IsInstanceValid(drawer) && !drawer.IsQueuedForDeletion(),
            "inbox message: a drag down returns to the list, and does not close the drawer");
        drawer.ButtonNamed("Msg2")!.EmitSignal(BaseButton.SignalName.Pressed);
        Check(drawer.OpenId == "c" && InboxClient.UnreadCount == 0, "inbox drawer: everything opened is read");
        var esc = new InputEventKey { Keycode = Key.Escape, Pressed = true };
        // The handler is called directly, so the first Escape only closes the open message and the
        // second closes the drawer.
        drawer._UnhandledKeyInput(esc);
        Check(drawer.OpenId == null && GodotObject.IsInstanceValid(drawer) && !drawer.IsQueuedForDeletion(),
            "inbox drawer: Escape returns from an open message first");
        drawer._UnhandledKeyInput(esc);
        Check(drawer.IsQueuedForDeletion(), "inbox drawer: a second Escape closes the drawer");
        // QueueFree takes effect at the end of the frame, so Current is only checked after a frame
        // has passed.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(InboxDrawer.Current == null, "inbox drawer: it is gone once closed");
        host.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // --- The inbox drawer's states (REF-99 follow-up): empty, offline with a cache, and online empty ---
    async Task CheckInboxEmptyAndOffline()
    {
        InboxClient.ResetForTest();
        var host = new Control { Name = "InboxEmptyHost" };
        AddChild(host);
        host.Size = new Vector2(720f, 1280f);

        // Offline with nothing saved: no messages, and the drawer says it cannot reach the server.
        OnlineEconomy.RpcForTest = null;
        var drawer = InboxDrawer.Open(host)!;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // A second Open while a drawer is already shown returns null, so drawers never stack.
        Check(drawer.Rows.Count == 0 && drawer.ShowsOfflineNote && InboxDrawer.Open(host) is null,
            "inbox empty: no messages, and offline the drawer says to connect (and a second open does not stack)");
        DismissInbox(drawer);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Offline with a saved list: shown, with the note that it may not be the latest.
        InboxClient.SetForTest(InboxSample());
        drawer = InboxDrawer.Open(host)!;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(drawer.Rows.Count == 3 && drawer.ShowsOfflineNote,
            "inbox offline: the cached list shows, with the connect note");
        DismissInbox(drawer);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // A connected open with no messages answers honestly.
        OnlineEconomy.RpcForTest = (_, _, done) =>
        { done(new NakamaResponse(NakamaFailure.None, "{\"messages\":[]}")); return true; };
        drawer = InboxDrawer.Open(host)!;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(drawer.Rows.Count == 0 && !drawer.ShowsOfflineNote,
            "inbox online: opening asks the server, and a list that comes back empty shows the empty state");
        DismissInbox(drawer);
        host.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    static void DismissInbox(InboxDrawer drawer)
    {
        // Escape on the list face queues the drawer for freeing; CloseDrawer then handles whatever
        // is left.
        drawer._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        CloseDrawer(drawer);
    }

    // REF-128: The inbox's per-frame path stays allocation-free: resting frames of the list and
    // frames under the Undo toast after a row delete allocate nothing.
    async Task CheckInboxPerf()
    {
        // Motion is kept on here so that the slide-out and toast animations run through the
        // measured frames.
        MotionSettings.ReducedMotion = false;
        InboxClient.ResetForTest();
        InboxClient.SetForTest(InboxSample());
        OnlineEconomy.RpcForTest = null;
        var host = new Control { Name = "InboxPerfHost" };
        AddChild(host);
        var drawer = InboxDrawer.Open(host)!;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // --- At rest: the list. ---
        for (var i = 0; i < 2; i++) drawer._Process(0.016); // warm up the buffers
        SettleDrawer(drawer);
        // A further 100 frames let any remaining animation settle before the bytes are counted.
        for (var i = 0; i < 100; i++) drawer._Process(0.016);
        long listAllocs;
        {
            // The counter covers only this thread, which is the one that runs _Process.
            var a = GC.GetAllocatedBytesForCurrentThread();
            for (var i = 0; i < 2_000; i++) drawer._Process(0.016);
            listAllocs = GC.GetAllocatedBytesForCurrentThread() - a;
        }
        // Any byte allocated across 2,000 frames fails the check, so even a small per-frame
        // allocation shows up.
        Check(listAllocs == 0, $"inbox drawer perf: {2_000} resting frames allocate {listAllocs} B (must be 0)");

        // --- Deleting a row: after 20 frames the row has slid out and the Undo toast is up. ---
        drawer.ButtonNamed("Trash0")!.EmitSignal(BaseButton.SignalName.Pressed);
        // At 16 ms a frame, 20 frames come to about 0.32 s, enough for the row to slide out and
        // the toast to appear.
        for (var i = 0; i < 20; i++) drawer._Process(0.016);
        // "b" is the newest row, so Trash0 deletes it.
        Check(drawer.UndoId == "b", "inbox drawer perf: the row slid out and the Undo toast is up");
        long toastAllocs;
        {
            var a = GC.GetAllocatedBytesForCurrentThread();
            for (var i = 0; i < 100; i++) drawer._Process(0.016);
            var b = GC.GetAllocatedBytesForCurrentThread();
            toastAllocs = b - a;
        }
        // UndoId is checked again to show the 100 frames ran while the toast was still up.
        Check(toastAllocs == 0 && drawer.UndoId == "b",
            $"inbox drawer perf: 100 frames under the Undo toast allocate {toastAllocs} B (must be 0)");
        drawer.QueueFree();
        host.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // --- The gesture helper: a drag down by dy from `from`, as a finger path — the
    // down, four drag moves, then the release. ---
    static void SwipeDown(InboxDrawer drawer, Vector2 from, float dy)
    {
        // The path is a press, four equal moves, then a release at from + dy; for dy = 160 the
        // moves step 40 px each.
        drawer._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from });
        for (var i = 1; i <= 4; i++)
            drawer._Input(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left, Position = from + new Vector2(0, dy * i / 4f) });
        drawer._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = from + new Vector2(0, dy) });
    }

    // --- The countdown text (REF-99 round 2): the count is in whole days, and the last day
    // reads "deletes today" ---
    void CheckInboxCountdown()
    {
        // 30 days is 2,592,000,000 ms.
        const long thirtyDaysMs = 30L * 24 * 3600_000;
        var now = DateTimeOffset.FromUnixTimeMilliseconds(InboxNowMs);
        // One minute short of 30 days rounds down to 29d, and 1.5 days reads 1d, so partial days
        // are dropped.
        Check(InboxClient.Countdown(InboxNowMs + thirtyDaysMs - 60_000, now) == "deletes in 29d"
            && InboxClient.Countdown(InboxNowMs + 24L * 3600_000 + 12L * 3600_000, now) == "deletes in 1d"
            && InboxClient.Countdown(InboxNowMs + 12L * 3600_000, now) == "deletes today"
            && InboxClient.Countdown(InboxNowMs - 24L * 3600_000, now) == "deletes today",
            "inbox countdown: 29 d / 1 d read 'deletes in 29d' / 'deletes in 1d'; the last day reads 'deletes today'");
        // expires_ms from the server is used; without it the window applies to the creation time.
        var rows = InboxClient.Parse("{\"messages\":[{\"id\":\"x\",\"created_ms\":1000,\"expires_ms\":5000},{\"id\":\"y\",\"created_ms\":1000}]}");
        // Row x keeps the server's 5,000; row y gets 1,000 + 2,592,000,000 = 2,592,001,000.
        Check(InboxClient.ExpiresAt(rows[0]) == 5_000 && InboxClient.ExpiresAt(rows[1]) == 1000 + thirtyDaysMs,
            "inbox countdown: expires_ms from the server is used, else created + 30 days");
    }

    // --- Offline delete (REF-99 round 3): a deletion the server did not take is honoured at once,
    // sent on the next refresh, forgotten only once the server no longer lists it, and kept
    // pending when the delete call fails. ---
    void CheckInboxOfflineDelete()
    {
        InboxClient.ResetForTest();
        InboxClient.SetForTest(InboxSample());
        OnlineEconomy.RpcForTest = null;
        // With the fake RPC cleared the delete cannot reach a server, so it is only hidden and
        // queued.
        InboxClient.Delete("a"); // no server now: hidden at once, and remembered
        Check(InboxClient.Messages.All(m => m.Id != "a") && InboxClient.PendingDeletes.Contains("a"),
            "inbox offline delete: the message is gone at once and remembered as pending");
        var calls = new List<(string Rpc, string Payload)>();
        var list = "{\"messages\":[{\"id\":\"a\",\"title\":\"A\",\"body\":\"x\",\"created_ms\":5},{\"id\":\"b\",\"title\":\"B\",\"body\":\"y\",\"created_ms\":6}]}";
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            calls.Add((rpc, payload));
            // Only inbox_sync gets the list; every other call gets a success body.
            done(new NakamaResponse(NakamaFailure.None, rpc == "inbox_sync" ? list : "{\"deleted\":1}"));
            return true;
        };
        InboxClient.Refresh(null); // the server still lists it: filtered, and the delete goes out
        // The sync runs first and the pending delete goes out after it, in one Refresh.
        Check(InboxClient.Messages.Select(m => m.Id).SequenceEqual(["b"])
            && calls.Select(c => c.Rpc).SequenceEqual(["inbox_sync", "inbox_delete"])
            && calls[1].Payload == "{\"ids\":[\"a\"]}",
            "inbox offline delete: the next sync keeps it hidden and sends inbox_delete with its id");
        // The list is captured by the lambda, so reassigning it changes what the next sync
        // returns.
        list = "{\"messages\":[{\"id\":\"b\",\"title\":\"B\",\"body\":\"y\",\"created_ms\":6}]}";
        InboxClient.Refresh(null); // the server no longer lists it: no longer pending
        // Exactly one inbox_delete in the log shows that the second sync sent no new delete once
        // "a" had gone.
        Check(InboxClient.PendingDeletes.Count == 0 && calls.Count(c => c.Rpc == "inbox_delete") == 1,
            "inbox offline delete: once the server no longer lists it, it is no longer pending and nothing is sent again");
        // A delete the server refuses stays hidden and pending, and is sent again on the next sync.
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            calls.Add((rpc, payload));
            // Every call except inbox_sync fails with a server error, so every delete attempt
            // fails.
            done(rpc == "inbox_sync" ? new NakamaResponse(NakamaFailure.None, "{\"messages\":[{\"id\":\"b\",\"title\":\"B\",\"body\":\"y\",\"created_ms\":6}]}") : new NakamaResponse(NakamaFailure.Server, "down"));
            return true;
        };
        // The log is cleared so that the order check below covers only this Delete and Refresh.
        calls.Clear();
        InboxClient.Delete("b");
        InboxClient.Refresh(null);
        // Delete tries the server at once, so the expected sequence is a failed delete, the sync,
        // then a retry.
        Check(InboxClient.Messages.Count == 0
            && InboxClient.PendingDeletes.Contains("b")
            && calls.Select(c => c.Rpc).SequenceEqual(["inbox_delete", "inbox_sync", "inbox_delete"]),
            "inbox offline delete: a failed delete stays hidden and pending, and the next sync tries it again");
    }

    // Opens a settled inbox drawer over a fresh host with the sample list served online; the
    // returned call log starts empty.
    async Task<(InboxDrawer Drawer, Control Host, List<(string Rpc, string Payload)> Calls)> OpenInboxWithSample(string name)
    {
        InboxClient.ResetForTest();
        InboxClient.SetForTest(InboxSample());
        var calls = new List<(string Rpc, string Payload)>();
        // Each message is written as JSON with its newlines escaped so that the served list
        // matches the seeded cache.
        var sampleJson = "{\"messages\":[" + string.Join(",", InboxSample().Select(m =>
            $"{{\"id\":\"{m.Id}\",\"title\":\"{m.Title}\",\"body\":\"{m.Body.Replace("\n", "\\n")}\",\"created_ms\":{m.CreatedMs}}}")) + "]}";
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            calls.Add((rpc, payload));
            done(new NakamaResponse(NakamaFailure.None, rpc == "inbox_sync" ? sampleJson : "{\"deleted\":1}"));
            return true;
        };
        var host = new Control { Name = name };
        AddChild(host);
        host.Size = new Vector2(720f, 1280f);
        var drawer = InboxDrawer.Open(host)!;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        SettleDrawer(drawer);
        // The calls made by opening and settling are dropped, so callers see only their own
        // actions.
        calls.Clear();
        return (drawer, host, calls);
    }
}
