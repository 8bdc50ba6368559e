/*
 * Drives the Friends drawer flow end to end without a network by replacing the friend RPC, economy
 * RPC and clipboard hooks with in-memory lambdas. Each friend call is recorded along with its
 * callback, and the test answers those callbacks itself to move the UI forward. CheckFriendsDrawer
 * builds one host Control and walks from the Home toolbar through the profile dropdown into the
 * drawer. It then covers the drawer's polling, challenge, card, invite and share actions and the
 * strip's See all cell, restores the globals it changed in finally, and chains to CheckInboxBadge.
 * GoldPiece and GoldBoard build fixtures, and CheckGoldEntrance runs the gold entrance sub-checks
 * under an engine error logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // The Home toolbar / Invite / Friends drawer.
    private async Task CheckFriendsDrawer()
    {
        // Yields one process frame before any global is touched, so the check starts on a fresh
        // frame.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Snapshots of the static hooks and settings this check overrides; finally writes each one
        // back so later checks start from the same state.
        var rpcBefore = OnlineEconomy.RpcForTest;
        var ticketsBefore = OnlineEconomy.Tickets;
        var reducedBefore = MotionSettings.ReducedMotion;
        var clipboardBefore = ArenaLobbyScreen.ClipboardForTest;
        // Each intercepted friend call is kept with its Done callback. The test later invokes Done
        // itself to deliver a reply, so the UI reacts at a point the test chooses, and Last()
        // always means the newest request.
        var friendCalls = new List<(string Rpc, string Payload,
            System.Action<NakamaResponse> Done)>();

        // Everything opened below is parented to this host, so freeing it in finally removes every
        // sheet and drawer together.
        var host = new Control { Name = "FriendsDrawerHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        try
        {
            // Clears static state left by earlier checks before any counts or texts are compared.
            FriendsDrawer.ResetForTest();
            InboxClient.ResetForTest();
            InfoToast.ResetForTest();
            // Every friend call the drawer and the dropdown make lands here:
            // the test stands in for the Nakama round trip it would otherwise
            // need a network for.
            NetworkService.FriendRpcForTest = (rpc, payload, done) =>
            {
                friendCalls.Add((rpc, payload, done));
                return true;
            };
            // The economy hook returns false for every call, unlike the friend hook, which records
            // the call and returns true.
            OnlineEconomy.RpcForTest = (_, _, _) => false;
            // Clipboard writes from Share are swallowed, so nothing leaves the process.
            ArenaLobbyScreen.ClipboardForTest = _ => { };
            OnlineEconomy.SetTickets(2);
            MotionSettings.ReducedMotion = true;

            // The Home scene is loaded only to inspect its TopBar and is freed right after. The
            // three frames let it build its children before the lookups run.
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            host.AddChild(home);
            await WaitFrames(3);
            var toolbar = home.GetNodeOrNull<TopBar>("TopBar");
            Check(toolbar != null
                  && toolbar.GetNodeOrNull("InviteBtn") == null
                  && toolbar.GetNodeOrNull("ProfileBtn") != null,
                "friends drawer: the Home toolbar has the avatar and no person-plus invite icon");
            home.QueueFree();
            await WaitFrames(1);

            // The dropdown order has the Friends row.
            Check(ProfilePopup.RowOrderForTest.Contains("Inbox,Friends,League"),
                "friends drawer: dropdown order has Friends after Inbox (" +
                ProfilePopup.RowOrderForTest + ")");

            // The row shows the live online count.
            Check(ProfilePopup.FriendsOnlineLine(true, 3) == "3 online"
                  && ProfilePopup.FriendsOnlineLine(true, 0) == ""
                  && ProfilePopup.FriendsOnlineLine(false, 3) == "",
                "friends drawer: the row says \"3 online\", nothing at 0 or offline");
            // Cleared so the friend_list count below sees only what opening the dropdown triggers;
            // Open! asserts that Toggle produced a popup.
            friendCalls.Clear();
            ProfilePopup.Toggle(host, 600f);
            var popup = ProfilePopup.Open!;
            var rowInbox = popup.GetNode<Button>("InboxBtn");
            var rowFriends = popup.GetNode<Button>("FriendsBtn");
            var rowLeague = popup.GetNode<Button>("LeagueBtn");
            // Besides order, Friends must sit exactly one Inbox row height below Inbox, so the
            // rows neither gap nor overlap.
            Check(rowInbox.Position.Y < rowFriends.Position.Y
                  && rowFriends.Position.Y < rowLeague.Position.Y
                  && Mathf.IsEqualApprox(rowFriends.Position.Y - rowInbox.Position.Y,
                      rowInbox.Size.Y),
                "friends drawer: the Friends row sits between Inbox and League");
            // Exactly one friend_list request must go out, and the row text stays empty until Done
            // is invoked.
            Check(friendCalls.Count(c => c.Rpc == "friend_list") == 1
                  && popup.FriendsOnlineText == "",
                "friends drawer: opening the dropdown asks friend_list once; " +
                "nothing on the right until it answers");
            // The reply has four friends. Ben, Cy and Dee are online and Olga is offline, so the
            // expected count is 3, which counts Ben even though he is in a duel.
            friendCalls.Last().Done(new NakamaResponse(NakamaFailure.None,
                FriendListJson(
                    FriendJson(1, "Olga", online: false, level: 12),
                    FriendJson(2, "Ben", online: true, level: 212, inDuel: true),
                    FriendJson(3, "Cy", online: true, level: 84),
                    FriendJson(4, "Dee", online: true))));
            Check(popup.FriendsOnlineText == "3 online"
                  && FriendsDrawer.OnlineCount == 3,
                "friends drawer: the row shows \"3 online\" (" +
                popup.FriendsOnlineText + ")");

            // Friends opens the Friends drawer and closes the dropdown.
            rowFriends.EmitSignal(BaseButton.SignalName.Pressed);
            // Drawers freed earlier can still be children for a frame, so the lookup skips any
            // node queued for deletion.
            await WaitFrames(1);
            var drawer = host.GetChildren().OfType<FriendsDrawer>()
                .FirstOrDefault(d => !d.IsQueuedForDeletion());
            Check(ProfilePopup.Open == null && drawer != null,
                "friends drawer: the Friends row closes the dropdown and opens the drawer");

            // If no drawer opened, the else branch returns. finally still restores state, but
            // CheckInboxBadge is then not reached.
            if (drawer != null)
            {
                // The rows come online, then offline.
                var slots = drawer.Slots;
                // A slot is either a header, whose Face is null and whose Text is used, or a
                // friend row, which contributes Face.Name; the slots are joined with "|".
                var order = string.Join("|", slots.Select(s =>
                    s.Face == null ? s.Text : s.Face.Name));
                // RowButton indexes friend rows only and skips headers. With this order that gives
                // Cy 0, Dee 1, Ben 2 and Olga 3, which is why index 2 must be disabled while 0 and
                // 3 must not.
                Check(order == "ONLINE NOW · 3|Cy|Dee|Ben|OFFLINE|Olga",
                    "friends drawer: online (free first, then in a duel), " +
                    "then offline (" + order + ")");
                // A friend in a duel has a Busy button; one who is offline
                // has Send challenge.
                Check(drawer.RowButton(2, true).Disabled
                      && !drawer.RowButton(0, true).Disabled
                      && !drawer.RowButton(3, true).Disabled,
                    "friends drawer: a friend in a duel has a Busy button that " +
                    "takes no tap; offline Send challenge can be tapped");

                // Busy is not tappable — a press on it posts nothing.
                var challengesBeforeBusy = friendCalls.Count(c => c.Rpc == "arena_challenge");
                // Calls Challenge directly, bypassing the disabled button, so the drawer itself
                // must refuse a friend who is in a duel.
                drawer.Challenge(slots.First(s => s.Face?.Name == "Ben").Face!);
                Check(friendCalls.Count(c => c.Rpc == "arena_challenge") == challengesBeforeBusy
                      && !drawer.IsQueuedForDeletion(),
                    "friends drawer: Busy sends nothing and keeps the drawer");

                // The friend rows poll while it is open — opening picks the
                // list up, then one poll each 12 seconds.
                Check(friendCalls.Count(c => c.Rpc == "friend_list") == 2,
                    "friends drawer: opening the drawer asks friend_list at once");
                // Answers the drawer's own request with the same four friends. Slots are then
                // re-read so later lookups see the list as it stands after this reply.
                friendCalls.Last(c => c.Rpc == "friend_list").Done(new NakamaResponse(NakamaFailure.None,
                    FriendListJson(
                        FriendJson(1, "Olga", online: false, level: 12),
                        FriendJson(2, "Ben", online: true, level: 212, inDuel: true),
                        FriendJson(3, "Cy", online: true, level: 84),
                        FriendJson(4, "Dee", online: true))));
                slots = drawer.Slots;
                var pollsBeforeWait = FriendsDrawer.PollsSent;
                // Timeline from here: 5 s, then 0.016 s, then 300 × 0.001 s, totalling 5.316 s
                // with no poll. The 7 s tick brings the total to 12.316 s, past 12 s, so exactly
                // one poll is expected.
                drawer.TickForTest(5d);
                Check(FriendsDrawer.PollsSent == pollsBeforeWait,
                    "friends drawer: no poll before 12 s");
                // 0 bytes per frame between polls.
                drawer.TickForTest(0.016);
                // The 0.016 s tick runs before the snapshot, so only the 300 idle ticks are
                // measured; any bytes allocated on this thread in that span fail the check.
                var allocBefore = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 300; i++) drawer.TickForTest(0.001);
                var allocDelta = GC.GetAllocatedBytesForCurrentThread() - allocBefore;
                Check(allocDelta == 0,
                    $"friends drawer: 0 bytes per frame between polls ({allocDelta})");
                drawer.TickForTest(7d);
                Check(FriendsDrawer.PollsSent == pollsBeforeWait + 1,
                    $"friends drawer: polls friend_list again after 12 s " +
                    $"({FriendsDrawer.PollsSent - pollsBeforeWait})");
                // Answers the poll before the unfocused phase begins.
                friendCalls.Last(c => c.Rpc == "friend_list").Done(new NakamaResponse(NakamaFailure.None,
                    FriendListJson(
                        FriendJson(1, "Olga", online: false, level: 12),
                        FriendJson(2, "Ben", online: true, level: 212, inDuel: true),
                        FriendJson(3, "Cy", online: true, level: 84),
                        FriendJson(4, "Dee", online: true))));
                // With focus off, 30 s of ticks is well past 12 s, yet the count must stay at one
                // poll. Focus is restored before the next step.
                drawer.SetFocusedForTest(false);
                drawer.TickForTest(30d);
                Check(FriendsDrawer.PollsSent == pollsBeforeWait + 1,
                    "friends drawer: no poll while the app is not focused");
                drawer.SetFocusedForTest(true);

                // Send challenge on an offline friend posts arena_challenge
                // to that friend.
                drawer.Challenge(slots.First(s => s.Face?.Name == "Olga").Face!);
                await WaitFrames(1);
                // LastOrDefault yields a default tuple with a null Payload when nothing was sent,
                // so the check fails rather than throwing.
                var sent = friendCalls.LastOrDefault(c => c.Rpc == "arena_challenge");
                Check(sent.Payload != null
                      && sent.Payload.Contains("000000000001")
                      && sent.Payload.Contains("\"best_of\":3"),
                    "friends drawer: Send challenge sends arena_challenge to the " +
                    "offline friend (" + sent.Payload + ")");
                // Sending the challenge also opens the Duel a friend sheet, which stays while the
                // challenge waits.
                Check(host.GetChildren().OfType<DuelFriendSheet>()
                    .Any(d => !d.IsQueuedForDeletion()),
                    "friends drawer: the challenge waits in the Duel a friend drawer");

                // A name opens the player card.
                foreach (var d in host.GetChildren().OfType<DuelFriendSheet>().ToList())
                    d.QueueFree();
                // Freeing the duel sheets and cancelling the match keeps the pending challenge out
                // of the later steps. Each following action then starts from a freshly opened
                // drawer.
                ArenaMatch.Cancel();
                await WaitFrames(1);
                drawer = FriendsDrawer.Open(host);
                await WaitFrames(1);
                // The new drawer's own friend_list request is never answered, so its rows come
                // from the statically known list. That list is what SetKnown replaces further
                // down.
                drawer.OpenCard(drawer.Slots.First(s => s.Face?.Name == "Cy").Face!);
                await WaitFrames(1);
                Check(host.GetChildren().OfType<PlayerCardSheet>()
                    .Any(p => !p.IsQueuedForDeletion()),
                    "friends drawer: a tap on a name opens the player card");
                foreach (var p in host.GetChildren().OfType<PlayerCardSheet>().ToList())
                    p.QueueFree();
                drawer = FriendsDrawer.Open(host);
                await WaitFrames(1);

                // + Invite a friend.
                drawer.Invite();
                await WaitFrames(1);
                // Invite opens the sheet with ShareShown false, while Share below opens the same
                // sheet type with ShareShown true.
                var inviteSheet = host.GetChildren().OfType<InviteFriendSheet>()
                    .FirstOrDefault(s => !s.IsQueuedForDeletion());
                Check(inviteSheet != null && !inviteSheet.ShareShown,
                    "friends drawer: + Invite a friend opens the Play with a " +
                    "friend drawer");
                inviteSheet?.QueueFree();
                // Share arrowVON opens the same sheet with the link shared
                // and the QR out.
                drawer = FriendsDrawer.Open(host);
                await WaitFrames(1);
                drawer.Share();
                await WaitFrames(1);
                var shareSheet = host.GetChildren().OfType<InviteFriendSheet>()
                    .FirstOrDefault(s => !s.IsQueuedForDeletion());
                Check(shareSheet != null && shareSheet.ShareShown,
                    "friends drawer: Share arrowVON opens it with the link " +
                    "shared and the QR out");
                shareSheet?.QueueFree();

                // No friends, and the footer keeps both buttons.
                FriendsDrawer.SetKnown(Array.Empty<FriendFace>());
                drawer = FriendsDrawer.Open(host);
                await WaitFrames(1);
                Check(drawer.Slots.Count == 0
                      && drawer.GetNodeOrNull("Foot/InviteFriendBtn") != null
                      && drawer.GetNodeOrNull("Foot/ShareBtn") != null,
                    "friends drawer: no friends shows no rows, and the two " +
                    "buttons stay");
                drawer.QueueFree();
                // The strip's last face is See all.
                var strip = new FriendsStrip();
                host.AddChild(strip);
                // With one friend the strip has Cy in cell 0 and See all in cell 1; y = 50 places
                // the probe inside the strip.
                strip.SetFriends(FriendsStrip.Parse(FriendListJson(FriendJson(3, "Cy", online: true, level: 84))));
                var cell = new Vector2(strip.View.CellCenter(1), 50f);
                Check(strip.View.FaceAt(cell) == null && strip.View.IsSeeAllAt(cell),
                    "friends drawer: the strip's last face is See all");
                // A click on that cell opens the Friends drawer.
                strip.View.HandleInput(new InputEventMouseButton
                {
                    ButtonIndex = MouseButton.Left, Pressed = true,
                    Position = cell,
                });
                // A press alone is not enough, so the release at the same point completes the
                // click that opens the drawer.
                strip.View.HandleInput(new InputEventMouseButton
                {
                    ButtonIndex = MouseButton.Left, Pressed = false,
                    Position = cell,
                });
                await WaitFrames(1);
                Check(host.GetChildren().OfType<FriendsDrawer>()
                    .Any(d => !d.IsQueuedForDeletion()),
                    "friends drawer: See all opens the Friends drawer");
                // No second poll under an open Friends drawer.
                FriendsStrip.ResetPollsForTest();
                // With a Friends drawer open, 20 s of strip ticks must send no poll, leaving the
                // polling to the drawer.
                strip.Tick(20d);
                Check(FriendsStrip.PollsSent == 0,
                    "friends drawer: the strip under an open Friends drawer " +
                    "leaves the polling to it");
                strip.QueueFree();
            }
            else
            {
                return;
            }
        }
        finally
        {
            // Runs even when a Check or await throws. It closes any dropdown still open and nulls
            // the friend hook instead of restoring a snapshot. The two frames let queued frees
            // finish before the next check.
            ProfilePopup.Open?.Close();
            host.QueueFree();
            NetworkService.FriendRpcForTest = null;
            OnlineEconomy.RpcForTest = rpcBefore;
            OnlineEconomy.SetTickets(ticketsBefore);
            ArenaLobbyScreen.ClipboardForTest = clipboardBefore;
            MotionSettings.ReducedMotion = reducedBefore;
            FriendsDrawer.ResetForTest();
            InboxClient.ResetForTest();
            InfoToast.ResetForTest();
            ArenaMatch.Cancel();
            await WaitFrames(2);
        }

        // Reached only when the drawer path completed, since the else branch returns before this
        // line.
        await CheckInboxBadge();
    }

    // A three-cell gold piece on a 6 x 4 board of 64 px cells.
    private static ArrowVisual GoldPiece(int id = 1) =>
        new(new ArrowPath(id, new[] { new GridPos(3, 1), new GridPos(2, 1), new GridPos(2, 2) }),
            64f, new Vector2(224f, 96f), 6, 4);

    private static Grid GoldBoard()
    {
        // Six pieces on a 6 × 6 grid: piece 2 has three cells and the other five have two. The
        // grid is returned regardless of what each TryAdd reports.
        var g = new Grid(6, 6);
        g.TryAdd(Route(1, (1, 0), (0, 0)));
        g.TryAdd(Route(2, (5, 2), (4, 2), (3, 2)));
        g.TryAdd(Route(3, (2, 5), (2, 4)));
        g.TryAdd(Route(4, (0, 3), (0, 2)));
        g.TryAdd(Route(5, (3, 4), (4, 4)));
        g.TryAdd(Route(6, (5, 5), (5, 4)));
        return g;
    }

    // The gold entrance in every look, with engine errors caught.
    private async Task CheckGoldEntrance()
    {
        // Saves the motion and gold entrance settings and installs a logger that counts engine
        // errors raised during all the sub-checks.
        var reducedBefore = MotionSettings.ReducedMotion;
        var settings = UserSettings.Instance;
        var styleBefore = settings.GoldEntrance;
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        try
        {
            // Reduced motion is turned off so the animated entrance paths actually run.
            MotionSettings.ReducedMotion = false;
            CheckGoldEntranceSetting(settings);
            CheckGoldEntranceTiming();
            CheckGoldEntranceTapSnaps();
            CheckGoldEntranceBoard(settings);
            CheckGoldEntranceNoAllocation();
            // Only the in-level check is awaited, and the others finish synchronously before it.
            // The error count is read after all of them, so one error anywhere fails the final
            // check.
            await CheckGoldEntranceInLevel(settings);
            Check(catcher.Count == 0,
                "gold entrance: drawing every look logs no engine error (" +
                catcher.First + ")");
        }
        finally
        {
            // Restores motion, the chosen entrance style and the logger list even when a sub-check
            // throws.
            MotionSettings.ReducedMotion = reducedBefore;
            settings.SetGoldEntrance(styleBefore);
            OS.RemoveLogger(catcher);
        }
    }
}
