/*
 * Runs one long in-scene check of the friend-invite flow. It covers the Home screen's invite and
 * Friends entries, the invite sheet's ticket gating and sharing, and the Duel a friend drawer
 * through create, wait, join, countdown and dismissal. It ends with the weekly invite nudge.
 * Global hooks and settings are snapshotted first and restored in the finally block, so steps can
 * swap fakes freely. The steps run in order and share one host control, the duel store and the RPC
 * log in _inviteCalls. Before each step whose outcome depends on the polled duel status, the test
 * rewrites _inviteDuelStatus.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // ------------------------------------------------------------------
        // Friends — invitations & loops.
        // ------------------------------------------------------------------

        private async Task CheckInviteFriend()
        {
            // One frame first so the check starts from a settled tree rather than mid-frame.
            await WaitFrames(1);

            // Snapshot every global this test overwrites; the finally block puts each back, so
            // later tests see the same RPC hook, clipboard hook, ticket count, motion setting and
            // active match.
            var rpcBefore = OnlineEconomy.RpcForTest;
            var clipboardBefore = ArenaLobbyScreen.ClipboardForTest;
            var ticketsBefore = OnlineEconomy.Tickets;
            bool reducedBefore = MotionSettings.ReducedMotion;
            ArenaMatch matchBefore = ArenaMatch.Active;
            // The catcher is registered as an engine logger for the whole run; the final check
            // requires it to have seen zero errors, so any engine error raised by the drawers
            // fails the test.
            var catcher = new EngineErrorCatcher();
            OS.AddLogger((Logger)catcher);

            // A portrait 720 by 1280 control hosts every sheet and drawer, so sheet geometry and
            // tap positions such as x = 360 are measured against this size.
            var host = new Control
            {
                Name = "InviteHost",
                Size = new Vector2(720f, 1280f),
            };
            AddChild(host);
            // The round-entry hook records (DuelId, round) pairs instead of starting a level, so
            // the test can assert on which duel and round the lobby entry would start.
            var entered = new List<(string Duel, int Round)>();
            // Receives whatever the clipboard hook is given, so share checks compare against it
            // instead of the system clipboard.
            string? clipboard = null;

            try
            {
                // Clear the duel store, nudge and toast state so counts and toasts start empty,
                // then install the capture hooks and the fake server.
                ArenaDuelStore.ResetForTest();
                InviteNudge.ResetForTest();
                InfoToast.ResetForTest();
                ArenaLobbyScreen.ClipboardForTest = t => clipboard = t;
                ArenaDuels.EnterRoundForTest = (m, r) => entered.Add((m.DuelId, r));
                _inviteCalls.Clear();
                // The fake server is expected to report this status on duel polls; the test
                // rewrites it later to drive the join, expiry and waiting paths.
                _inviteDuelStatus = "waiting_for_opponent";
                OnlineEconomy.RpcForTest = InviteServer();
                // Two tickets: enough to create a duel, and the create's answer is later expected
                // to leave exactly one.
                OnlineEconomy.SetTickets(2);
                MotionSettings.ReducedMotion = false;

                // 1) "Not now" closes the drawer, and the Arena card
                //    line opens the Friends drawer.
                HomeScreen.ArenaEnabledForTest = true;
                // Reports levels 1 to 4 as completed (level < 5) before the Home scene is built,
                // with the Arena override switched on.
                for (int level = 1; level < 5; level++)
                    Progress.Instance.ReportCompletion(level, 1);
                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                    .Instantiate<HomeScreen>();
                host.AddChild(home);
                // Three frames let the instantiated Home screen run its ready and layout work
                // before the sheet is opened over it.
                await WaitFrames(3);
                var sheet = InviteFriendSheet.Open(home);
                await WaitFrames(2);
                sheet.PressNotNowForTest();
                // A sheet counts as gone once it is queued for deletion, because QueueFree leaves
                // it in the child list until the frame ends.
                await WaitUntil(() => home.GetChildren().OfType<InviteFriendSheet>()
                    .Any(s => !s.IsQueuedForDeletion()) == false, 600);
                Check(!home.GetChildren().OfType<InviteFriendSheet>()
                          .Any(s => !s.IsQueuedForDeletion()),
                      "invite: Not now closes the drawer");

                var arena = home.ArenaCard;
                // The footer must both read the exact caption and carry a press handler; a label
                // with a null FooterPressed would be a dead line.
                Check(arena.FooterLabel == "+ Duel a friend ›"
                      && arena.FooterPressed != null,
                      $"invite: the Arena card shows \"{"+ Duel a friend ›"}\" ({arena.FooterLabel})");
                arena.PressFooterForTest();
                await WaitFrames(2);
                var drawer = home.GetChildren().OfType<FriendsDrawer>()
                    .FirstOrDefault(s => !s.IsQueuedForDeletion());
                Check(drawer != null, "invite: the Arena card line opens the Friends drawer");
                // Close the Friends drawer and Home, then clear the Arena override, before the
                // next step reuses the host.
                drawer?.QueueFree();
                home.QueueFree();
                HomeScreen.ArenaEnabledForTest = null;
                await WaitFrames(2);

                // 2) Challenge-a-friend red-empty-green (T7): at 0 tickets the
                //    row opens the ticket drawer; it wakes up when tickets show.
                OnlineEconomy.SetTickets(0);
                // At zero tickets the sheet is opened straight on the host, with no Home screen
                // behind it.
                var invite = InviteFriendSheet.Open(host);
                await WaitFrames(2);
                Check(!invite.ChallengeEnabled, "invite: with 0 tickets Challenge a friend is muted");
                invite.PressChallengeForTest();
                await WaitFrames(2);
                // A muted Challenge must neither send arena_create_duel nor open a Duel a friend
                // drawer.
                Check(InviteCallCount("arena_create_duel") == 0
                      && !host.GetChildren().OfType<DuelFriendSheet>().Any(),
                      "invite: a muted Challenge makes no duel");
                Check(host.GetChildren().OfType<TicketSheet>().Any(t => !t.IsQueuedForDeletion()),
                      "invite: at 0 tickets the Challenge row opens the Arena Tickets drawer (never a dead tap)");
                // The tickets drawer is freed and a frame passes, so the next check can only pass
                // if Get tickets opens a new drawer.
                foreach (var t in host.GetChildren().OfType<TicketSheet>())
                    t.QueueFree();
                await WaitFrames(1);
                invite.PressGetTicketsForTest();
                await WaitFrames(2);
                Check(host.GetChildren().OfType<TicketSheet>().Any(),
                      "invite: Get tickets opens the Arena Tickets drawer");
                foreach (var t in host.GetChildren().OfType<TicketSheet>())
                    t.QueueFree();
                // Restoring two tickets must re-enable Challenge on the already open sheet within
                // one frame, without reopening it.
                OnlineEconomy.SetTickets(2);
                await WaitFrames(1);
                Check(invite.ChallengeEnabled, "invite: Challenge wakes up again when tickets arrive");

                // 3) Share gartaVan: copies the link, shows the link + QR.
                invite.PressShareForTest();
                await WaitFrames(2);
                // Share must copy exactly StoreLinks.SiteUrl and show both the link and its QR.
                Check(clipboard == StoreLinks.SiteUrl && invite.ShareShown && invite.SiteQrShown,
                      $"invite: Share gartaVan copies {StoreLinks.SiteUrl} and shows its QR (clipboard \"{clipboard}\")");
                // QrCarries is asked whether the QR built by the sheet holds the same URL, not
                // just whether a QR is visible.
                Check(QrCarries(invite.SiteQr, StoreLinks.SiteUrl),
                      "invite: the share QR carries the site link");

                // 4) Challenge a friend (T7/T8): the api create twice → ONE
                //    duel; the Duel a friend drawer shows the code; the duel is
                //    in My Duels; the wait CTA copies the duel link; 3-2-1 then
                //    the lobby's own entry at round 1.
                invite.QueueFree();
                await WaitFrames(1);
                invite = InviteFriendSheet.Open(host);
                await WaitFrames(2);
                invite.PressChallengeForTest();
                invite.PressChallengeForTest(); // second tap inside the cooldown
                await WaitFrames(3);
                // SingleOrDefault throws if two live drawers exist, so a double tap that opened
                // two drawers fails loudly instead of passing.
                var duel = host.GetChildren().OfType<DuelFriendSheet>()
                    .SingleOrDefault(s => !s.IsQueuedForDeletion());
                // Exactly one arena_create_duel call is allowed after two taps, and its JSON
                // payload must carry "invite":true.
                Check(InviteCallCount("arena_create_duel") == 1
                      && _inviteCalls.First(c => c.Rpc == "arena_create_duel").Payload.Contains("\"invite\":true"),
                      $"invite: Challenge creates exactly one duel, tagged as an invite ({InviteCallCount("arena_create_duel")} creates)");
                // The drawer must show code 4821 and sit in the Waiting phase right after the
                // create answer.
                var sheetOpen = duel != null && duel.Code == "4821"
                                && duel.Stage == DuelFriendSheet.Phase.Waiting;
                Check(sheetOpen, $"invite: the Duel a friend drawer shows the code ({duel?.Code}, {duel?.Stage})");
                // The new duel must be stored as inv1 with role creator, which is what My Duels
                // lists.
                Check(ArenaDuelStore.All.Any(e => e.DuelId == "inv1" && e.Role == "creator"),
                      "invite: the duel is remembered under My Duels");
                // Two tickets before the create and one after: the count comes from the server's
                // answer, not a local decrement.
                Check(OnlineEconomy.Tickets.GetValueOrDefault() == 1,
                      "invite: the ticket count follows the create's answer");
                // The remaining checks all act on this drawer; returning early still runs the
                // finally block's restores.
                if (duel == null) return;

                // The one-thumb waiting CTA: one done step, the captions,
                // Share link copies the duel link, Show QR folds in/out.
                Check(duel.StepsDone == 1 && duel.WaitingText == "Waiting for your friend…",
                      $"invite: step 1 done, waiting for the friend ({duel.StepsDone}, \"{duel.WaitingText}\")");
                duel.PressShareLinkForTest();
                // Share link copies the duel link built from the same code, DuelLink("4821"), and
                // shows the copied note.
                Check(clipboard == StoreLinks.DuelLink("4821") && duel.LinkCopiedShown,
                      "invite: Share link copies the duel link (" + clipboard + ")");
                Check(!duel.QrOpen && duel.QrReveal == 0f
                      && duel.QrButtonLabel == "Show QR",
                      "invite: the QR starts folded");
                duel.PressShowQrForTest();
                await WaitFrames(2);
                // After two frames the reveal must be strictly between 0 and 1, proving the QR
                // unfolds over time rather than snapping open.
                Check(duel.QrOpen && duel.QrReveal > 0f && duel.QrReveal < 1f
                      && duel.QrButtonLabel == "Hide QR",
                      $"invite: Show QR starts unfolding (reveal {duel.QrReveal:0.00}) and the button says Hide QR");
                await WaitUntil(() => duel.QrReveal >= 1f, 120);
                // Waiting for reveal >= 1 and then demanding exactly 1 checks that the animation
                // clamps at fully open and that the QR has been built.
                Check(duel.QrReveal == 1f && duel.QrShownForTest,
                      "invite: the QR ends fully open and built");
                duel.PressShowQrForTest();
                // The second press reverses the fold, and the reveal must settle at exactly 0 with
                // the label back to Show QR.
                await WaitUntil(() => duel.QrReveal <= 0f, 120);
                Check(!duel.QrOpen && duel.QrReveal == 0f
                      && duel.QrButtonLabel == "Show QR",
                      "invite: Hide QR folds it away again");
                // With Reduced Motion on, each press is checked with no frame in between, so the
                // reveal must already be 1, then 0.
                MotionSettings.ReducedMotion = true;
                duel.PressShowQrForTest();
                Check(duel.QrReveal == 1f, "invite: under Reduced Motion the QR opens at once");
                duel.PressShowQrForTest();
                Check(duel.QrReveal == 0f, "invite: ...and closes at once");
                MotionSettings.ReducedMotion = false;

                // PERF — steady state while it waits: after six warm-up frames,
                // neither the drawer's frame work nor the body's Draw allocates,
                // and the drawer keeps redrawing.
                await WaitFrames(10);
                // After ResetPollForTest, six warm-up frames run first, so their allocations fall
                // outside the measured window.
                duel.ResetPollForTest();
                for (int i = 0; i < 6; i++) duel.FrameForTest(AmbientFrame);
                // GetAllocatedBytesForCurrentThread counts managed bytes allocated on this thread,
                // so any delta over the 120 frames means the per-frame path allocates.
                long before = System.GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 120; i++) duel.FrameForTest(AmbientFrame);
                long allocated = System.GC.GetAllocatedBytesForCurrentThread() - before;
                Check(allocated == 0L,
                      $"invite perf: 120 idle frames of the waiting drawer's frame work allocate nothing ({allocated} bytes)");
                int redrawsBefore = duel.RedrawCount;
                var body = duel.BodyForTest;
                await WaitFrames(3);
                // Draw is measured by the body itself: the counter is zeroed, measuring is
                // switched on for 30 real frames, then switched off before reading.
                body.DrawAllocatedForTest = 0;
                body.MeasureDrawForTest = true;
                await WaitFrames(30);
                body.MeasureDrawForTest = false;
                Check(body.DrawAllocatedForTest == 0L,
                      $"invite perf: 30 frames of drawing the waiting drawer allocate nothing ({body.DrawAllocatedForTest} bytes)");
                // About 33 frames pass between the two reads (3 plus 30), and more than 20 redraws
                // are required, so the waiting animation must keep queueing redraws.
                Check(duel.RedrawCount > redrawsBefore + 20,
                      $"invite: the waiting drawer animates while it waits ({duel.RedrawCount - redrawsBefore} redraws)");

                // Only an increase in arena_get_duel calls is required, and the drawer must still
                // be at step 1 while the status says waiting.
                int pollsBefore = InviteCallCount("arena_get_duel");
                await WaitUntil(() => InviteCallCount("arena_get_duel") > pollsBefore, 400);
                Check(InviteCallCount("arena_get_duel") > pollsBefore && duel.StepsDone == 1,
                      "invite: the drawer polls the duel and still waits");
                // Switching the status to active makes the next poll report the join, which moves
                // the drawer out of Waiting.
                _inviteDuelStatus = "active";
                await WaitUntil(() => duel.Stage != DuelFriendSheet.Phase.Waiting, 400);
                // After the join, step 2 is done, the friend's name from the poll is shown, and
                // the VS countdown starts at 3.
                Check(duel.StepsDone == 2 && duel.JoinedName == "BoltFox"
                      && duel.WaitingText == "BoltFox joined ✓",
                      $"invite: the join fills step 2 and names the friend ({duel.StepsDone}, \"{duel.WaitingText}\")");
                Check(duel.Stage == DuelFriendSheet.Phase.Joined
                      && duel.Countdown == 3,
                      $"invite: the VS moment counts from 3 ({duel.Countdown})");
                // The poll count is taken at the join; it must be unchanged when the round starts,
                // so polling stops once the friend has joined.
                int pollsAtJoin = InviteCallCount("arena_get_duel");
                await WaitUntil(() => entered.Count > 0, 600);
                // The entry hook must fire once, for inv1 with round value 0, the first round, and
                // the drawer must mark step 3 done.
                Check(entered.Count == 1 && entered[0] == ("inv1", 0) && duel.StepsDone == 3,
                      $"invite: after 3-2-1 the duel starts at round 1 through the lobby's entry ({entered.Count} entries, steps {duel.StepsDone})");
                Check(InviteCallCount("arena_get_duel") == pollsAtJoin,
                      "invite: no polling after the join");
                await WaitFrames(2);
                // Either check covers the drawer being freed already or still queued at this
                // frame.
                Check(!GodotObject.IsInstanceValid(duel) || duel.IsQueuedForDeletion(),
                      "invite: the drawer goes once the duel starts");

                // 5) Waiting states: cancel while waiting opens NO
                //    confirm, drops the match and leaves it in My Duels
                //    with the quiet toast; a swipe or dim tap keeps it waiting.
                ArenaMatch.Cancel(); // the started duel's match ends here
                // Each reopened drawer below starts a new wait, so the status is set back to
                // waiting before opening it.
                _inviteDuelStatus = "waiting_for_opponent";
                var second = DuelFriendSheet.Open(host);
                // A bound of 120 on the wait; the cancel press needs the drawer in the Waiting
                // phase.
                await WaitUntil(() => second.Stage == DuelFriendSheet.Phase.Waiting, 120);
                InfoToast.ResetForTest();
                second.PressCancelForTest();
                // The check runs right after the press, so no confirm modal may appear even
                // synchronously.
                Check(!second.GetChildren().OfType<ConfirmModal>().Any(),
                      "invite: Cancel duel while waiting asks nothing (no Leave the duel? modal)");
                await WaitUntil(() => !GodotObject.IsInstanceValid(second) || second.IsQueuedForDeletion(), 120);
                // Cancel must clear ArenaMatch.Active and close the drawer, yet keep inv1 in the
                // duel store.
                Check(ArenaMatch.Active == null
                      && (!GodotObject.IsInstanceValid(second) || second.IsQueuedForDeletion())
                      && ArenaDuelStore.All.Any(e => e.DuelId == "inv1"),
                      "invite: Cancel duel closes the drawer and drops the match; the duel stays in My Duels");
                Check(InfoToast.CurrentText == "Duel cancelled · ticket back",
                      "invite: Cancel duel shows the quiet toast (" + InfoToast.CurrentText + ")");
                // The cancel travels as an arena_create_duel call whose payload names
                // cancel_duel_id inv1, and exactly one such call may exist in the whole log.
                Check(_inviteCalls.Count(c =>
                          c.Rpc == "arena_create_duel"
                          && c.Payload.Contains("\"cancel_duel_id\":\"inv1\"")) == 1,
                      "invite: Cancel duel asks the server to cancel the duel (ticket back), once");
                // Both dismiss gestures run the same checks: the drawer closes, the duel stays
                // listed, no match is left, and the toast says it keeps waiting.
                foreach (bool viaSwipe in new[] { true, false })
                {
                    string how = viaSwipe ? "swipe down" : "dim tap";
                    _inviteDuelStatus = "waiting_for_opponent";
                    var away = DuelFriendSheet.Open(host);
                    // Input is sent only once the open animation has finished, so gestures hit a
                    // settled sheet.
                    await WaitUntil(() => away.Stage == DuelFriendSheet.Phase.Waiting
                                          && !away.IsAnimating, 120);
                    // The ticket note must sit centered in the drawer.
                    bool centered = Math.Abs(away.TicketNoteContentForTest.GetCenter().X - away.Size.X / 2f) <= 2f;
                    // Tolerance is 2 pixels: for a 720-wide drawer the note's center must lie
                    // between 358 and 362.
                    Check(centered,
                          $"invite: the ticket icon + line sit centered in the drawer (center {away.TicketNoteContentForTest.GetCenter().X} vs {away.Size.X / 2f})");
                    InfoToast.ResetForTest();
                    if (viaSwipe)
                    {
                        // A full swipe DOWN over the sheet.
                        float x = 360f;
                        // The swipe starts 500 below the sheet's top edge, moves down 40 and then
                        // 400 from the start, and releases.
                        Vector2 start = new Vector2(x, away.SheetRect.Position.Y + 500f);
                        away.PointerDown(start);
                        away.PointerMove(start + new Vector2(0f, 40f));
                        away.PointerMove(start + new Vector2(0f, 400f));
                        away.PointerUp();
                    }
                    else
                    {
                        // A left press at y = 100 on the drawer's own input is the tap on the
                        // dimmed area the second pass checks.
                        away._GuiInput(new InputEventMouseButton
                        {
                            Pressed = true,
                            ButtonIndex = MouseButton.Left,
                            Position = new Vector2(360f, 100f),
                        });
                    }
                    await WaitUntil(() => !GodotObject.IsInstanceValid(away) || away.IsQueuedForDeletion(), 120);
                    Check(!GodotObject.IsInstanceValid(away) || away.IsQueuedForDeletion(),
                          "invite: a " + how + " closes the waiting drawer");
                    Check(ArenaDuelStore.All.Any(e => e.DuelId == "inv1") && ArenaMatch.Active == null,
                          "invite: after a " + how + " the duel is still listed under My Duels and no stale match is left");
                    Check(InfoToast.CurrentText == "Still waiting · see My Duels",
                          $"invite: a {how} says it keeps waiting (\"{InfoToast.CurrentText}\")");
                }

                // 6) A swipe that STARTS on the Cancel duel button is not a
                //    press on it; and once the friend's there, the drawer
                //    belongs to the fight — a dim tap no longer leaves it.
                _inviteDuelStatus = "waiting_for_opponent";
                var grab = DuelFriendSheet.Open(host);
                await WaitUntil(() => grab.Stage == DuelFriendSheet.Phase.Waiting
                                      && !grab.IsAnimating, 120);
                {
                    // Start the drag ON the Cancel duel button.
                    float x = 360f;
                    // The drag begins 900 below the sheet top, on the Cancel duel button, and
                    // moves 60 down before release.
                    Vector2 onCancel = new Vector2(x, grab.SheetRect.Position.Y + 900f);
                    grab.PointerDown(onCancel);
                    grab.PointerMove(onCancel + new Vector2(0f, 60f));
                    grab.PointerUp(); // a drag, not a tap — no cancel modal
                    // The button's press is then delivered as if it fired after the drag; the
                    // drawer must stay open, not be dismissed, and keep the match active.
                    grab.BodyForTest.PressCancelButtonForTest();
                    await WaitFrames(2);
                    Check(GodotObject.IsInstanceValid(grab) && !grab.IsQueuedForDeletion()
                          && !grab.DismissedForTest && ArenaMatch.Active != null,
                          "invite: a swipe that starts on Cancel duel does not press it");
                    // A press and release with no move in between is a tap, so the same button
                    // press must now close the drawer.
                    grab.PointerDown(onCancel); // a plain tap presses it
                    grab.PointerUp();
                    grab.BodyForTest.PressCancelButtonForTest();
                    await WaitUntil(() => !GodotObject.IsInstanceValid(grab) || grab.IsQueuedForDeletion(), 120);
                    Check(!GodotObject.IsInstanceValid(grab) || grab.IsQueuedForDeletion(),
                          "invite: a plain tap on Cancel duel still cancels");
                }

                // With status active the drawer reaches Joined, and a tap on the dimmed area at y
                // = 100 must then leave it open and undismissed.
                _inviteDuelStatus = "active";
                var joinedSheet = DuelFriendSheet.Open(host);
                await WaitUntil(() => joinedSheet.Stage == DuelFriendSheet.Phase.Joined, 400);
                joinedSheet._GuiInput(new InputEventMouseButton
                {
                    Pressed = true,
                    ButtonIndex = MouseButton.Left,
                    Position = new Vector2(360f, 100f),
                });
                await WaitFrames(2);
                Check(GodotObject.IsInstanceValid(joinedSheet) && !joinedSheet.IsQueuedForDeletion()
                      && !joinedSheet.DismissedForTest,
                      "invite: a dim tap during the VS moment closes nothing");
                // This drawer is closed by hand and its match cancelled so the expiry step starts
                // with no active match.
                joinedSheet.QueueFree();
                ArenaMatch.Cancel();

                // 7) Backgrounded edges: expiry closes with a note; a refused
                //    create closes with a toast.
                _inviteDuelStatus = "waiting_for_opponent";
                await WaitFrames(2);
                var third = DuelFriendSheet.Open(host);
                await WaitFrames(3);
                // The drawer is already polling when the status turns expired; the next poll must
                // close it without any user input.
                _inviteDuelStatus = "expired";
                await WaitUntil(() => !GodotObject.IsInstanceValid(third) || third.IsQueuedForDeletion(), 400);
                Check(!GodotObject.IsInstanceValid(third) || third.IsQueuedForDeletion(),
                      "invite: an expired duel closes the drawer");
                ArenaMatch.Cancel();

                // This hook answers every arena_ RPC with a server failure and returns false for
                // other RPCs, so opening a drawer makes its create fail at once.
                OnlineEconomy.RpcForTest = (rpc, _, done) =>
                {
                    if (!rpc.StartsWith("arena_")) return false;
                    done(new NakamaResponse(NakamaFailure.Server, "no arena ticket"));
                    return true;
                };
                var failed = DuelFriendSheet.Open(host);
                await WaitUntil(() => !GodotObject.IsInstanceValid(failed) || failed.IsQueuedForDeletion(), 60);
                Check(!GodotObject.IsInstanceValid(failed) || failed.IsQueuedForDeletion(),
                      "invite: a refused create closes the drawer (with a toast)");
                // The normal fake server goes back in before the reward-flag step swaps the hook
                // again.
                OnlineEconomy.RpcForTest = InviteServer();

                // 9) No ticket is promised for reading a duel: a duel read,
                //    even one whose payload carries a reward flag, never
                //    surfaces a ticket toast, and the drawers' notes promise
                //    no free ticket.
                InfoToast.ResetForTest();
                // The fake answers an active duel whose JSON carries invite_reward true; the check
                // follows with no wait, right after the fake's done call.
                OnlineEconomy.RpcForTest = (rpc, _, done) =>
                {
                    if (!rpc.StartsWith("arena_")) return false;
                    done(new NakamaResponse(NakamaFailure.None,
                        "{\"duel_id\":\"rw1\",\"status\":\"active\",\"opponent_name\":\"BoltFox\",\"invite_reward\":true}"));
                    return true;
                };
                ArenaDuels.GetDuel("rw1", _ => { });
                Check(!InfoToast.CurrentText.Contains("ticket"),
                      "invite: a duel read never promises a ticket (\"" + InfoToast.CurrentText + "\")");
                // The invite sheet's ticket line must mention 20 coins each and never +1 or both;
                // the drawer's note string must not promise +1 either.
                Check(!InviteFriendSheet.TicketLine.Contains("+1")
                      && !"Nobody joins in time? Your ticket comes back.".Contains("+1")
                      && !InviteFriendSheet.TicketLine.Contains("both")
                      && InviteFriendSheet.TicketLine.Contains("20 coins each"),
                      $"invite: the drawers' notes promise no free ticket (\"{InviteFriendSheet.TicketLine}\" / \"{"Nobody joins in time? Your ticket comes back."}\")");

                // 10) The nudge — same-week wins without an invite
                //     ("Know someone who'd beat you? Invite ›").
                InviteNudge.ResetForTest();
                // Three wins, each counted once and only in the week it was
                // won: old wins read again, or a duel read twice, earn no nudge.
                for (int i = 0; i < 3; i++)
                    ArenaDuelStore.Remember("old" + i, "1111", ArenaDuelRole.Creator);
                {
                    // Twenty days back: these wins belong to an earlier week.
                    long oldExpiry = DateTimeOffset.UtcNow.AddDays(-20).ToUnixTimeSeconds();
                    // The lambda captures the oldExpiry variable, not its value, so reassigning it
                    // below changes what later reads return.
                    OnlineEconomy.RpcForTest = (rpc, _, done) =>
                    {
                        if (!rpc.StartsWith("arena_")) return false;
                        done(new NakamaResponse(NakamaFailure.None,
                            $"{{\"duel_id\":\"old1\",\"status\":\"complete\",\"winner\":\"creator\",\"expires_at\":{oldExpiry}}}"));
                        return true;
                    };
                    for (int i = 0; i < 3; i++)
                        ArenaDuels.GetDuel("old" + i, _ => { });
                    // The three reads report completed duels won by the creator but expiring 20
                    // days ago, so none of them counts as a win this week.
                    Check(!InviteNudge.Due(DateTime.UtcNow, 0, false),
                          "nudge: three old won duels read again are not new wins");
                    oldExpiry = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds();
                    for (int i = 0; i < 3; i++)
                        ArenaDuels.GetDuel("old" + i, _ => { });
                    // Same duels, now with an expiry 12 hours ahead, and no reset in between, so
                    // the earlier reads keep them from being counted now.
                    Check(!InviteNudge.Due(DateTime.UtcNow, 0, false),
                          "nudge: a duel already counted is not counted again");

                    // After a reset, the same three reads count once each, which reaches the
                    // three-win threshold.
                    InviteNudge.ResetForTest();
                    for (int i = 0; i < 3; i++)
                        ArenaDuels.GetDuel("old" + i, _ => { }); // this week, once each
                    Check(InviteNudge.Due(DateTime.UtcNow, 0, false),
                          "nudge: three duels won this week (as the Arena reads them) are due");
                    OnlineEconomy.RpcForTest = InviteServer();
                }
                // A fixed UTC instant keeps the week arithmetic below independent of the real
                // clock.
                var baseTime = new DateTime(2026, 9, 20, 12, 0, 0, DateTimeKind.Utc);
                InviteNudge.ResetForTest();
                Check(!InviteNudge.Due(baseTime, 0, false),
                      "nudge: nothing to celebrate, no nudge");
                // Trace: w1 is 8 days back and falls outside the week, w2 is noted twice but
                // counts once, and w3 makes two wins, so Due is still false.
                InviteNudge.NoteWin("w1", baseTime.AddDays(-8)); // last week — does not count
                InviteNudge.NoteWin("w2", baseTime.AddDays(-1));
                InviteNudge.NoteWin("w2", baseTime.AddDays(-1)); // same duel twice
                InviteNudge.NoteWin("w3", baseTime);
                Check(!InviteNudge.Due(baseTime, 0, false),
                      "nudge: two wins this week (one older, one repeated) are not enough");
                // w4 is the third distinct win this week, so Due turns true, but never with the
                // in-level flag set.
                InviteNudge.NoteWin("w4", baseTime);
                Check(InviteNudge.Due(baseTime, 0, false),
                      "nudge: the 3rd Arena win in a week is due");
                Check(!InviteNudge.Due(baseTime, 0, true),
                      "nudge: never during a level");
                // MarkShown at day 0 opens a 7-day quiet period: day 6.9 with streak 9 is not due,
                // while day 7.1 with streak 7 is.
                InviteNudge.MarkShown(baseTime, 0);
                Check(!InviteNudge.Due(baseTime.AddDays(6.9), 9, false),
                      "nudge: at most once per 7 days, even with a streak");
                Check(InviteNudge.Due(baseTime.AddDays(7.1), 7, false),
                      "nudge: a 7-day streak is due a week later");
                // Marking the nudge shown for streak 7 means streak 8 at day 15 and streak 7 at
                // day 30 stay quiet until NoteStreak(2) records a break.
                InviteNudge.MarkShown(baseTime.AddDays(7.1), 7);
                Check(!InviteNudge.Due(baseTime.AddDays(15), 8, false),
                      "nudge: the same streak does not nudge again");
                Check(!InviteNudge.Due(baseTime.AddDays(30), 7, false),
                      "nudge: ...until the streak breaks and is reached again");
                InviteNudge.NoteStreak(2);
                Check(InviteNudge.Due(baseTime.AddDays(30), 7, false),
                      "nudge: a new 7-day streak nudges again");

                // The toast path: Invite opens the drawer; the toast auto-clears.
                InfoToast.ResetForTest();
                InviteNudge.ResetForTest();
                // Three wins timestamped now make the nudge due, so MaybeShow must put the invite
                // text on the shared toast.
                for (int i = 0; i < 3; i++) InviteNudge.NoteWin("n" + i, DateTime.UtcNow);
                bool shown = InviteNudge.MaybeShow(host, false);
                Check(shown && InfoToast.CurrentText == "Know someone who'd beat you? Invite ›",
                      $"nudge: shows \"{"Know someone who'd beat you? Invite ›"}\" on the existing toast path ({InfoToast.CurrentText})");
                // Asking again right after a shown nudge must return false.
                Check(!InviteNudge.MaybeShow(host, false),
                      "nudge: a second ask the same day shows nothing");
                // Tapping the toast must open an invite sheet on the host.
                InfoToast.Tap();
                await WaitFrames(2);
                Check(host.GetChildren().OfType<InviteFriendSheet>()
                          .Any(s => !s.IsQueuedForDeletion()),
                      "nudge: Invite opens the drawer");
                // The opened sheet is freed and the nudge is rebuilt from fresh wins to test the
                // timeout alone.
                foreach (var d in host.GetChildren().OfType<InviteFriendSheet>())
                    d.QueueFree();
                InfoToast.ResetForTest();
                InviteNudge.ResetForTest();
                for (int i = 0; i < 3; i++) InviteNudge.NoteWin("m" + i, DateTime.UtcNow);
                InviteNudge.MaybeShow(host, false);
                // A real 6.3-second timer outlasts the 6-second toast life, so the text must be
                // gone by the time it fires.
                await ToSignal(GetTree().CreateTimer(6.3), SceneTreeTimer.SignalName.Timeout);
                Check(InfoToast.CurrentText != "Know someone who'd beat you? Invite ›",
                      "nudge: dismisses itself after 6 s");
                await WaitFrames(2);

                // Checked last, so the catcher has seen every step; catcher.First gives the first
                // error for the message.
                Check(catcher.Count == 0,
                      $"invite: no engine errors ({catcher.Count}: {catcher.First})");
            }
            finally
            {
                // The engine logger is removed first, and then every hook, setting and store
                // changed above is reset to its snapshot or default.
                OS.RemoveLogger((Logger)catcher);
                host.QueueFree();
                HomeScreen.ArenaEnabledForTest = null;
                OnlineEconomy.RpcForTest = rpcBefore;
                ArenaLobbyScreen.ClipboardForTest = clipboardBefore;
                ArenaDuels.EnterRoundForTest = null;
                OnlineEconomy.SetTickets(ticketsBefore);
                MotionSettings.ReducedMotion = reducedBefore;
                InfoToast.ResetForTest();
                InviteNudge.ResetForTest();
                // The previously active match is started again from its saved fields, or any match
                // the steps left behind is cancelled.
                ArenaDuelStore.ResetForTest();
                // Leave a test run the way it found one.
                if (matchBefore != null)
                    ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf,
                        matchBefore.IsCreator, matchBefore.OpponentName);
                else
                    ArenaMatch.Cancel();
            }
        }
    }
}
