/*
 * Exercises the arena lobby's friends strip end to end inside the running Godot scene tree. It
 * first checks the pure helpers: status lines and colours, FriendsStrip.Parse and
 * InboxClient.Parse. It then mounts a real ArenaLobbyScreen with the friend and economy RPC hooks
 * redirected into local lists, so each captured callback can be answered by hand with a
 * NakamaResponse. Order matters: the lobby needs frames before friend_list is captured, the list
 * answer must arrive before the card shows, and the captured arena_challenge callback is what
 * moves the waiting DuelFriendSheet on. Hooks and the ticket count are saved before the try and
 * put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// Challenging from the lobby strip (Duel bead 5): the friend's level and
    /// status show in her drawer, and Challenge sends arena_challenge with the
    /// same picks the lobby shows underneath.
    private async Task CheckFriendsStrip()
    {
        // The status line under a face and the colour behind it.
        Check(FriendStatus.Line(true, false, 84) == "Online · Lvl 84"
            && FriendStatus.Line(true, true, 84) == "In a duel"
            && FriendStatus.Line(false, false, 84) == "Lvl 84"
            && FriendStatus.Line(false, true, 84) == "Lvl 84", "friends strip: the three status lines");
        // Level 0 counts as unknown here: online reads just "Online" and offline gives an empty
        // string rather than "Lvl 0".
        Check(FriendStatus.Line(true, false, 0) == "Online" && FriendStatus.Line(false, false, 0) == "",
            "friends strip: no level known reads just \"Online\" or nothing");
        // Offline is only checked to differ from the online green, not against one particular
        // muted colour.
        Check(FriendStatus.ColorFor(true, false) == LeagueRow.OnlineDot && FriendStatus.ColorFor(true, true) == RouteStyle.AccentOrange
            && FriendStatus.ColorFor(false, false) != LeagueRow.OnlineDot, "friends strip: green online, orange in a duel, muted offline");

        // The pure answer the strip paints from: online first, with level,
        // in_duel and the frame's avatar.
        var faces = FriendsStrip.Parse(FriendListJson(
            FriendJson(1, "Olga", false, 12, false), FriendJson(2, "Ben", true, 212, true),
            FriendJson(3, "Cy", true, 84, false), "{\"username\":\"no id\"}", FriendJson(4, "Dee", true, 0, false)));
        // Five entries go in and four are expected out, so the row without an id is dropped. Free
        // online friends Cy and Dee come first, then Ben, who is online but in a duel, then
        // offline Olga. The cast lets the message print an empty list when faces is null.
        Check(faces != null && faces.Select(f => f.Name).SequenceEqual(new[] { "Cy", "Dee", "Ben", "Olga" }),
            "friends strip: online first, offline last ("
            + string.Join(",", (IEnumerable<string>)faces?.Select(f => f.Name) ?? Array.Empty<string>()) + ")");
        // faces[2] is Ben, whose in_duel flag must also make him Busy. faces[3] is offline Olga,
        // whose status follows the Line(false, false, 12) rule. Cy's AvatarId must equal 3, the
        // first value passed to FriendJson for him.
        Check(faces != null && faces[0].Level == 84 && faces[2].InDuel && faces[2].Busy && !faces[3].Online &&
              faces[3].Status == "Lvl 12" && faces[0].AvatarId == 3,
            "friends strip: level, in_duel and the avatar are read");
        // Malformed text and an object without a list both give null, which keeps a failed answer
        // apart from an empty list. The empty list is checked later as showing the empty card.
        Check(FriendsStrip.Parse("not json") == null && FriendsStrip.Parse("{}") == null,
            "friends strip: an unreadable answer is null");

        // A challenge rides the inbox too.
        var messages = InboxClient.Parse(ChallengeInboxJson);
        // ChallengeInboxJson is reused later to raise the popup and the Join row, and its code
        // 4821 is what the Join path must send.
        Check(messages != null && messages.Count == 2 && messages[0].IsChallenge && messages[0].Code == "4821" &&
              messages[0].BestOf == 3 && !messages[1].IsChallenge && !messages[1].IsFriendAdd
              && messages[1].Title == "From the future",
            "friends strip: a challenge message carries its code; an unknown kind reads as a plain message");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The original hook and ticket count are kept so finally can restore them for later
        // checks.
        var economyRpcWas = OnlineEconomy.RpcForTest;
        var ticketsWas = OnlineEconomy.Tickets;
        // Each hook records the rpc name, payload and callback and returns true. The test then
        // calls cb itself to play the server's reply at the moment it chooses.
        var friendCalls = new System.Collections.Generic.List<(string rpc, string data, System.Action<NakamaResponse> cb)>();
        var rpcCalls = new System.Collections.Generic.List<(string rpc, string data, System.Action<NakamaResponse> cb)>();
        // Set only by the JoinChallengeForTest hook installed before the Inbox row is pressed.
        InboxMessage? joined = null;
        // Created before the try so finally can free it even if a step inside throws.
        var onlineLobby = new ArenaLobbyScreen();
        try
        {
            // Static state is shared across checks, so counters such as PollsSent and the current
            // toast start from zero here.
            ArenaDuelStore.ResetForTest();
            InboxClient.ResetForTest();
            InfoToast.ResetForTest();
            FriendsStrip.ResetPollsForTest();
            NetworkService.FriendRpcForTest = (rpc, data, cb) => { friendCalls.Add((rpc, data, cb)); return true; };
            OnlineEconomy.RpcForTest = (rpc, data, cb) => { rpcCalls.Add((rpc, data, cb)); return true; };
            // Two tickets keep Challenge available; the count is dropped to 0 later to reach the
            // Get tickets state.
            OnlineEconomy.SetTickets(2);

            AddChild(onlineLobby);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Two frames let the lobby enter the tree and issue its first friend_list before the
            // calls are counted.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var strip = onlineLobby.StripForTest;
            var lists = friendCalls.Where(c => c.rpc == "friend_list").ToList();
            Check(lists.Count == 1, $"friends strip: the lobby asks for friend_list once when it shows ({lists.Count})");
            Check(!strip.CardShown, "friends strip: nothing shows before the list comes in");
            // Answering with an empty list is what makes the card appear, and in its empty form.
            lists[0].cb(new NakamaResponse(NakamaFailure.None, FriendListJson()));
            Check(strip.CardShown && strip.ShowsEmpty, "friends strip: no friends shows \"Add friends to challenge them\"");
            strip.PressAddFriendForTest();
            // GetChildren(false) skips internal children, so only sheets added as ordinary
            // children are found.
            var addSheet = onlineLobby.GetChildren(false).OfType<InviteFriendSheet>().FirstOrDefault();
            Check(addSheet != null, "friends strip: Add a friend opens the invite drawer");
            // The invite drawer is freed so it cannot overlap the friend drawers opened later.
            addSheet?.QueueFree();

            // Eight friends: online first, offline after, every frame in its cell.
            strip.SetFriends(FriendsStrip.Parse(FriendListJson(
                FriendJson(1, "Olga", false, 12, false), FriendJson(2, "Ben", true, 212, true),
                FriendJson(3, "Cy", true, 84, false), FriendJson(4, "Dee", true, 0, false),
                FriendJson(5, "Eve", false, 0, false), FriendJson(6, "Fay", true, 7, false),
                FriendJson(7, "Gus", false, 0, false), FriendJson(8, "Hal", true, 3, false))));
            // Of the eight friends, Ben, Cy, Dee, Fay and Hal are online, which gives five, and
            // Olga, Eve and Gus are offline. So the first five faces must be online and the last
            // three offline.
            Check(strip.Faces.TakeWhile(f => f.Online).Count() == 5 && strip.Faces.Skip(5).All(f => !f.Online),
                "friends strip: online friends first, offline after");
            Check(strip.HeaderText == "FRIENDS ONLINE · 5", $"friends strip: the header counts who is online ({strip.HeaderText})");
            // A 672 px card on a 704 px screen leaves 32 px of margin, checked by keeping both
            // edges inside Size.X.
            Check(strip.Position.X >= 0 && strip.Position.X + 672f <= onlineLobby.Size.X,
                "friends strip: the card fits a 704-wide screen inside the margins");
            // The 268 px band must end at least 104 px (64 + 40) above the bottom edge of the Best
            // of row.
            Check(strip.Position.Y + 268f <= ArenaLobbyScreen.BestOfBottomForTest - 64f - 40f,
                "friends strip: the band sits above the Best of row");

            // 1, 3, 5 friends + the See all cell sit centred; the frame and its
            // glow fit each 104 px cell.
            var all = strip.Faces.ToArray();
            // For each count there are count + 1 cells, with See all at index count. Each cell is
            // 104 px, so a centre minus or plus 52 gives its edges. The gaps before the first cell
            // and after the last must match within 1 px.
            foreach (int count in new[] { 1, 3, 5 })
            {
                strip.SetFriends(all.Take(count).ToArray());
                var view = strip.View;
                float left = view.CellCenter(0) - 52f;
                float right = view.Size.X - (view.CellCenter(count) + 52f);
                Check(Mathf.Abs(left - right) <= 1f && left >= 0, $"friends strip: {count} friends + See all sit centered ({left} / {right})");
                for (int i = 0; i <= count; i++)
                {
                    float c = view.CellCenter(i);
                    // The 89.6 px glow square is centred on the cell and starts 1 px down, so its
                    // bottom is at 90.6. It must stay within the cell's ±52 px and the view's
                    // height.
                    var halo = new Rect2(c - 44.8f, 1f, 89.6f, 89.6f);
                    Check(halo.Position.X >= c - 52f && halo.End.X <= c + 52f
                        && halo.Position.Y >= 0 && halo.End.Y <= view.Size.Y,
                        $"friends strip: cell {i} of {count} holds its frame and glow ({halo})");
                }
            }
            // Baseline minus the SemiBold body ascent gives the top of the name's glyphs. 100.6 is
            // the glow bottom of 90.6 plus the 10 px gap.
            float nameBottom = FriendFacesView.NameBaseline - UiType.SemiBold.GetAscent(UiType.Body);
            Check(nameBottom >= 100.6f,
                $"friends strip: the name sits 10 px under the framed avatar ({nameBottom})");
            // The Lvl line sits 22 px below the name's baseline; with a quarter of the caption
            // size for descent, it must end by 150 px.
            Check(FriendFacesView.NameBaseline + 22f + UiType.Caption / 4f <= 150f,
                "friends strip: the Lvl line fits under the name");
            Check(FriendsStrip.CountSize > FriendsStrip.LabelSize, "friends strip: the count is drawn larger than the label");

            // Eight friends scroll sideways by wheel, trackpad and dragging.
            strip.SetFriends(all);
            var lane = strip.View;
            // A positive MaxScroll means eight cells are wider than the view.
            Check(lane.MaxScroll > 0, $"friends strip: eight faces scroll ({lane.MaxScroll})");
            lane.HandleInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
            float scrolledWheel = lane.Scroll;
            // The press at x 300, a 6 px nudge and a move to x 220 make an 80 px leftward drag,
            // which must push Scroll past the wheel's value.
            lane.HandleInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(300, 50) });
            lane.HandleInput(new InputEventMouseMotion { Position = new Vector2(306, 52) });
            lane.HandleInput(new InputEventMouseMotion { Position = new Vector2(220, 52) });
            lane.HandleInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = new Vector2(220, 52) });
            Check(scrolledWheel > 0 && lane.Scroll > scrolledWheel, $"friends strip: the wheel and a drag scroll sideways ({scrolledWheel} -> {lane.Scroll})");
            // The release lands 80 px from the press, so it counts as a drag and must not open a
            // drawer.
            Check(onlineLobby.FriendSheetForTest == null, "friends strip: a wheel or a drag never opens a friend");
            // A pan of -100 asks to scroll back past the start, so Scroll must clamp to exactly 0.
            lane.HandleInput(new InputEventPanGesture { Delta = new Vector2(-100, 0) });
            Check(lane.Scroll == 0, "friends strip: a trackpad pan scrolls back, clamped at the start");

            // The drawer shows her level and status; Challenge sends arena_challenge
            // with the picks the lobby shows.
            var tapped = new Vector2(492f, 50f);
            // With Scroll back at 0, the point (492, 50) is expected to land on Ben's cell; FaceAt
            // is read before the tap to compare with the drawer.
            var hit = lane.FaceAt(tapped);
            lane.HandleInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = tapped });
            // A release only 4 px from the press still counts as a tap, unlike the 80 px drag
            // above.
            lane.HandleInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = tapped + new Vector2(4, 0) });
            var sheet = onlineLobby.FriendSheetForTest;
            Check(hit?.Name == "Ben" && sheet?.Face == hit, $"friends strip: a tap opens that friend's drawer ({hit?.Name})");
            // Ben is in a duel, so the drawer must be Busy with a disabled ChallengeBtn.
            Check(sheet is { Busy: true, ChallengeTappable: false } && sheet.GetNode("ChallengeBtn") is Button { Disabled: true },
                "friends strip: a friend in a duel shows a Busy button that takes no tap");
            sheet?.PressChallengeForTest();
            // Pressing Challenge anyway must send no arena_challenge and leave no live
            // DuelFriendSheet.
            Check(!friendCalls.Any(c => c.rpc == "arena_challenge")
                && onlineLobby.GetChildren(false).OfType<DuelFriendSheet>().All(d => d.IsQueuedForDeletion()),
                "friends strip: Busy sends no challenge");
            sheet?.QueueFree();
            // A frame lets the freed drawer leave the tree before the next drawer is built.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            var cy = strip.Faces.First(f => f.Name == "Cy");
            int getTickets = 0;
            // The drawer is built directly with Best of 5, 20 arrows and a callback that counts
            // Get tickets presses, so its picks line can be compared with those values.
            var open = new FriendSheet(cy, 5, 20, () => getTickets++);
            onlineLobby.AddChild(open);
            Check(open.ChallengeTappable && open.Picks == "Best of 5 · 20+ arrows · 1 ticket", $"friends strip: the drawer shows the picks ({open.Picks})");
            // At 0 tickets the button stays enabled but turns into Get tickets. Pressing it must
            // fire the callback once and send no challenge, checked against the count taken just
            // before.
            OnlineEconomy.SetTickets(0);
            int challengesSent = friendCalls.Count(c => c.rpc == "arena_challenge");
            open.PressGetTicketsForTest();
            Check(!open.ChallengeTappable && open.NeedsTickets
                && open.GetNode("ChallengeBtn") is Button { Disabled: false } && getTickets == 1
                && friendCalls.Count(c => c.rpc == "arena_challenge") == challengesSent,
                "friends strip: at 0 tickets the Challenge button becomes Get tickets and opens the tickets drawer (no challenge sent)");
            OnlineEconomy.SetTickets(2);
            open.PressChallengeForTest();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Two frames give the press time to send arena_challenge and add the waiting
            // DuelFriendSheet.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // If no call is found, LastOrDefault gives a default tuple with null data, which the
            // pattern `is { } data` rejects.
            var call = friendCalls.LastOrDefault(c => c.rpc == "arena_challenge");
            Check(call.data is { } data && data.Contains(cy.UserId) && data.Contains("\"best_of\":5") && data.Contains("\"min_arrows\":20"),
                $"friends strip: Challenge sends arena_challenge ({call.data})");

            // The answer waits like Duel a friend, with Cy's name in the steps.
            var waiting = onlineLobby.GetChildren(false).OfType<DuelFriendSheet>().FirstOrDefault(d => !d.IsQueuedForDeletion());
            // Plays the server's success reply for code 5150. The waiting sheet must take that
            // code and mark only the first step, Challenge sent, as done.
            call.cb?.Invoke(new NakamaResponse(NakamaFailure.None,
                "{\"duel_id\":\"d-cy\",\"code\":\"5150\",\"best_of\":5,\"round_level_ids\":[41,42,43,44,45],\"expires_at\":1,\"min_arrows\":20,\"tickets\":1}"));
            Check(waiting != null && waiting.Stage == DuelFriendSheet.Phase.Waiting && waiting.Code == "5150"
                && waiting.StepTexts[0] == "Challenge sent" && waiting.StepTexts[1] == "Cy joined" && waiting.StepsDone == 1,
                "friends strip: the challenge waits like Duel a friend (Challenge sent ✓)");
            // ChallengeError maps "not_friends" to a message asking Cy to add you back, and
            // "unavailable" to a neutral "right now" message.
            Check(DuelFriendSheet.ChallengeError(new NakamaResponse(NakamaFailure.Server, "not_friends"), "Cy") == "Cy needs to add you back first"
                && DuelFriendSheet.ChallengeError(new NakamaResponse(NakamaFailure.Server, "unavailable"), "Cy") == "Can't challenge Cy right now",
                "friends strip: a refused challenge says why, a block only as \"right now\"");
            waiting?.QueueFree();
            // Cancels the match and clears the poll counter. Every captured friend_list callback
            // is then answered with Cancelled, so none is still open when polling is counted.
            ArenaMatch.Cancel();
            FriendsStrip.ResetPollsForTest();
            foreach (var c in friendCalls.Where(c => c.rpc == "friend_list").ToList())
                c.cb(new NakamaResponse(NakamaFailure.Cancelled, ""));

            // The lobby polls friend_list every 12 s while shown, never while hidden,
            // re-fetches as it shows, and ticks without allocating.
            onlineLobby.Visible = false;
            // Two 20 s ticks are well past the 12 s interval, yet a hidden lobby must send no
            // poll.
            strip.Tick(20);
            strip.Tick(20);
            Check(FriendsStrip.PollsSent == 0, "friends strip: no poll while the lobby is hidden");
            onlineLobby.Visible = true;
            // A single short tick after showing again must poll at once.
            strip.Tick(0.016);
            Check(FriendsStrip.PollsSent == 1, "friends strip: it polls at once when it shows again");
            friendCalls.Last(c => c.rpc == "friend_list").cb(new NakamaResponse(NakamaFailure.None,
                FriendListJson(FriendJson(3, "Cy", true, 84, false))));
            // 5 s after that poll's answer is under 12 s, so the count stays at 1.
            strip.Tick(5);
            Check(FriendsStrip.PollsSent == 1, "friends strip: not again before 12 s");
            // One tick runs before the allocation baseline is read, so the measured loop starts
            // from an already running state.
            strip.Tick(0.016);
            long allocBefore = GC.GetAllocatedBytesForCurrentThread();
            // 300 ticks of 0.016 s add 4.8 s, for about 9.8 s since the answer, under 12 s, so no
            // poll falls inside the measured loop.
            for (int i = 0; i < 300; i++) strip.Tick(0.016);
            long pollAllocated = GC.GetAllocatedBytesForCurrentThread() - allocBefore;
            Check(pollAllocated == 0, $"friends strip: 0 bytes allocated per frame between polls ({pollAllocated})");
            // Another 7 s brings the total to about 16.8 s, past 12 s, so exactly one more poll
            // must be sent.
            strip.Tick(7);
            Check(FriendsStrip.PollsSent == 2, $"friends strip: polls again after 12 s ({FriendsStrip.PollsSent})");

            // Repainting the faces allocates nothing.
            friendCalls.Last(c => c.rpc == "friend_list").cb(new NakamaResponse(NakamaFailure.None,
                FriendListJson(FriendJson(1, "Olga", false, 12, false), FriendJson(2, "Ben", true, 212, true), FriendJson(3, "Cy", true, 84, false))));
            // MeasureDrawForTest makes the lane record the bytes allocated while drawing. The two
            // frames let a draw run, which raises Draws.
            lane.MeasureDrawForTest = true;
            int drawsBefore = lane.Draws;
            lane.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            lane.MeasureDrawForTest = false;
            Check(lane.Draws > drawsBefore && lane.DrawAllocatedForTest == 0, $"friends strip: 0 bytes per face draw ({lane.DrawAllocatedForTest})");

            // A challenge that pops up while the lobby shows pops above the
            // Inbox too, and takes the row's Join slot.
            InboxClient.ApplyForTest(ChallengeInboxJson);
            Check(ChallengePopup.Current?.Challenge.Code == "4821", "friends strip: a new challenge pops up over the lobby too");
            // The popup is cleared and the strip ticked, so the strip picks up the pending
            // challenge and shows its Join row.
            ChallengePopup.ResetForTest();
            strip.Tick(0.016);
            Check(strip.ChallengeRowShown, "friends strip: the pending challenge shows a Join row above the strip");
            // Applying the same answer again must still leave 4821 as the pending challenge.
            InboxClient.ApplyForTest(ChallengeInboxJson);
            Check(InboxClient.PendingChallenge is { Code: "4821" }, "friends strip: the pending challenge is the newest joinable one");
            // The hook catches the Inbox Join so pressing the row records the message into joined.
            ArenaLobbyScreen.JoinChallengeForTest = m => joined = m;
            var challengeInbox = InboxDrawer.Open(onlineLobby);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(challengeInbox != null && challengeInbox.Rows.Count == 2 && challengeInbox.Rows[0].IsChallenge,
                "friends strip: the Inbox lists the challenge as a Join row");
            // Msg0 is the button of the first row, which the check above requires to be the
            // challenge.
            challengeInbox?.ButtonNamed("Msg0")?.EmitSignal(BaseButton.SignalName.Pressed);
            Check(joined?.Code == "4821", "friends strip: the Inbox row's Join joins that challenge");
            ArenaLobbyScreen.JoinChallengeForTest = null;
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Join starts the duel with the code; a gone challenge says so.
            rpcCalls.Clear();
            strip.PressChallengeRowForTest();
            var joinCall = rpcCalls.LastOrDefault(c => c.rpc == "arena_join_duel");
            Check(onlineLobby.IsJoinForTest && joinCall.data != null && joinCall.data.Contains("4821"), $"friends strip: Join sends the code through the Join path ({joinCall.data})");
            InfoToast.ResetForTest();
            // A NotFound reply must show the ended toast, return the lobby to choose mode and
            // queue the inbox entry c1 for deletion.
            joinCall.cb?.Invoke(new NakamaResponse(NakamaFailure.NotFound, "not_found"));
            Check(InfoToast.CurrentText == "This challenge ended" && onlineLobby.IsChooseForTest
                && InboxClient.PendingDeletes.Contains("c1"),
                $"friends strip: a gone challenge says \"This challenge ended\" and leaves the Inbox ({InfoToast.CurrentText})");
            Check(InboxClient.PendingChallenge == null, "friends strip: no pending challenge after it ended");
        }
        finally
        {
            // Cleanup: the next tests find no lobby, no drawer and no fake RPC.
            ArenaLobbyScreen.JoinChallengeForTest = null;
            InboxDrawer.Current?.QueueFree();
            onlineLobby.QueueFree();
            NetworkService.FriendRpcForTest = null;
            OnlineEconomy.RpcForTest = economyRpcWas;
            OnlineEconomy.SetTickets(ticketsWas);
            InboxClient.ResetForTest();
            InfoToast.ResetForTest();
            ChallengePopup.ResetForTest();
            ArenaMatch.Cancel();
            // A last frame lets the queued frees run before the next check starts.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
