using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
/// <summary>
/// Headless integration test.
/// </summary>
public partial class AutoFlowTest : Node
{
    // The slide is a spring: step it until it rests.
    private static void SettleDrawer(BottomDrawer drawer)
    {
        // Bounded at 60 steps so a spring that never rests cannot hang the test; the validity and
        // queued checks stop stepping a drawer that freed itself mid-settle.
        for (var i = 0; i < 60 && GodotObject.IsInstanceValid(drawer)
                                && !drawer.IsQueuedForDeletion() && drawer.IsAnimating; i++)
        {
            drawer._Process(0.016);
        }
    }

    // A closing drawer runs its exit before it frees itself; step it until
    // it is queued for deletion.
    private static void CloseDrawer(BottomDrawer drawer)
    {
        // Sixty steps of 0.016 s is about one second of exit animation; a drawer still not queued
        // after that fails the checks that follow rather than looping forever.
        for (var i = 0; i < 60 && !drawer.IsQueuedForDeletion(); i++)
        {
            drawer._Process(0.016);
        }
    }

    // ArenaTickets, server backed. The count and the rpc are stubbed, and the
    // chip opens the Arena Tickets drawer: a bottom sheet like the Halving one,
    // with a quantity stepper, Buy and shine CTA, built by ArrowFlow.UI.TicketSheet.
    private void CheckTicketDrawer()
    {
        // Everything swapped below is global state shared with other checks, so it is captured
        // first and put back in the finally block whatever fails.
        var savedRpc = OnlineEconomy.RpcForTest;
        var savedMatch = ArenaMatch.Active;
        var savedCount = OnlineEconomy.Tickets;
        var savedReduced = MotionSettings.ReducedMotion;

        // Progress is reset so the win line starts from a player below the grind cut; the cut case
        // is reached later by reporting a level 20 clear.
        Progress.Instance.ResetProgress();
        try
        {
            MotionSettings.ReducedMotion = false;
            OnlineEconomy.SetTickets(2);
            var calls = new List<(string Rpc, string Payload)>();
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add((rpc, payload));
                // Only "purchase" returns a wallet, and its tickets field of 3 is what turns the
                // count from 2 to 3 after one buy; every other rpc gets an empty wallet so it
                // cannot move the count.
                done(rpc == "purchase"
                    ? new NakamaResponse(NakamaFailure.None,
                        "{\"wallet\":{\"coins\":80,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"tickets\":3},\"owned\":[]}")
                    : new NakamaResponse(NakamaFailure.None, "{\"wallet\":{}}"));
                // Returning true tells the economy the call was sent; the reply is delivered
                // synchronously through done, so the checks after a press can read the result at
                // once.
                return true;
            };

            var screen = new ArenaLobbyScreen();
            AddChild(screen);

            // The avatar sits left of the chip, level with it, and the title
            // is centered and never under either button, at each width.
            foreach (var (width, count) in new[] { (720f, 2), (720f, 3), (600f, 3) })
            {
                OnlineEconomy.SetTickets(count);
                var title = ArenaLobbyScreen.TitleRect(width);
                // Below 3 tickets the chip carries a refill countdown and grows wider, so the
                // layout is checked both with and without it, and at a narrower width.
                var refill = count < 3 ? "23h 59m" : "";
                var chipRect = ArenaLobbyScreen.TicketChipRect(width, refill);
                var avatarCenter = ArenaLobbyScreen.ProfileCenter(width, refill);
                // The avatar is a 56 px square around its center: 28 px either side of
                // ProfileCenter.
                var avatarRect = new Rect2(avatarCenter - Vector2.One * 56f / 2, Vector2.One * 56f);
                Check(Mathf.Abs(title.GetCenter().X - width / 2) < 0.01f
                      && chipRect.End.X <= width
                      && Mathf.Abs(chipRect.GetCenter().Y - avatarCenter.Y) < 0.01f
                      && avatarRect.End.X < chipRect.Position.X
                      && chipRect.Position.X - avatarRect.End.X >= DrawerGutterMinGap
                      && avatarRect.Position.X > title.End.X + DrawerGutterMinGap
                      && !avatarRect.Intersects(title),
                    $"ticket drawer: at {width}px wide the avatar sits left of the chip, level with it, "
                    + "with a gap, clear of the centered title");
            }

            // Back to 2 so the drawer opens with the count the count and buy checks expect.
            OnlineEconomy.SetTickets(2);

            // One input, two places: the avatar is the profile button (the
            // whole ProfileAvatar.HitSize it was built with), and the chip is
            // an invisible button over it that opens the ticket drawer.
            var avatarHit = screen.ProfileButtonRectForTest;
            var sameBounds = avatarHit.Size == Vector2.One * 56f
                && avatarHit.GetCenter().IsEqualApprox(
                    ArenaLobbyScreen.ProfileCenter(screen.Size.X, screen.ChipRefillForTest))
                && screen.TicketButtonRectForTest.Position
                    .IsEqualApprox(ArenaLobbyScreen.TicketChipRect(screen.Size.X,
                        screen.ChipRefillForTest).Position)
                && !avatarHit.Intersects(screen.TicketButtonRectForTest);
            Check(sameBounds,
                "ticket drawer: one avatar hit button (ProfileAvatar.HitSize) and an invisible chip button over the chip");

            // Tapping the avatar opens the same popup Settings does, and a
            // second tap closes it.
            screen.PressProfileForTest();
            Check(ProfilePopup.Open != null && ProfilePopup.Open.GetParent() == screen,
                "ticket drawer: tapping the avatar opens the profile popup, as Settings does");
            screen.PressProfileForTest();
            Check(ProfilePopup.Open == null || ProfilePopup.Open.IsQueuedForDeletion(),
                "ticket drawer: tapping the avatar again closes it");

            screen.PressTicketChipForTest();
            var drawer = screen.TicketDrawerForTest;
            // One frame is stepped so the slide has started and Offset is still above zero when
            // checked.
            drawer?._Process(0.016);
            Check(drawer != null && drawer.GetParent() == screen && drawer.IsAnimating && drawer.Offset > 0,
                "ticket drawer: tapping the chip slides the Arena Tickets drawer up");
            // Without a drawer every later step would throw, so the rest of the check is skipped;
            // the finally block still restores state.
            if (drawer == null)
            {
                return;
            }

            SettleDrawer(drawer);
            var sheet = drawer.SheetRect;
            // At rest the sheet's bottom edge meets the drawer's bottom within half a pixel, and
            // its top is below zero, so it is a bottom sheet and not a full screen.
            Check(!drawer.IsAnimating && drawer.Offset == 0f
                  && Mathf.Abs(sheet.End.Y - drawer.Size.Y) < 0.5f && sheet.Position.Y > 0,
                "ticket drawer: it rests as a bottom sheet, like the Halving drawer");
            Check(drawer.CountText == "2" && drawer.LinesShown.Length == 4,
                $"ticket drawer: title and the big count (\"{drawer.CountText}\")");
            // The expected win line depends on whether the player's highest cleared level puts
            // them in the grind, so it is computed the same way the drawer does.
            var veteran = Rewards.InGrind(Progress.Instance.HighestClearedLevel);
            Check(drawer.LinesShown[0] == "Each duel costs 1 ticket."
                  && drawer.LinesShown[1] == "You get 3 free tickets every day."
                  && drawer.LinesShown[2] == "Buy more for 20 coins each. Bought tickets never expire."
                  && drawer.LinesShown[3] == $"Win: +{ArenaTickets.WinCoins(veteran)} coins. Loss: +1.",
                $"ticket drawer: the four lines carry the ArenaTickets numbers (\"{string.Join(" | ", drawer.LinesShown)}\")");

            // The stepper pays for what you pick: Buy N · total is the label,
            // and the win line shows the rate this player is actually on.
            var defaultLabel = TicketSheet.BuyLabel(1);
            Check(defaultLabel == "Buy 1 · 20"
                  && drawer.QuantityShown == 1
                  && TicketSheet.PayLine(true) == $"Win: +{ArenaTickets.WinCoins(true)} coins. Loss: +1."
                  && TicketSheet.PayLine(true) != TicketSheet.PayLine(false),
                "ticket drawer: the Buy label and the win line follow the price and the player's coin rate");

            // A fixed 15:00 UTC instant makes the refill text exact: 13h 0m to the next game day.
            // The live countdown is only bounded, to above zero and at most 25 hours.
            var midnight = new DateTime(2026, 9, 25, 15, 0, 0, DateTimeKind.Utc);
            var untilMidnight = GameDay.NextStartUtc(DateTime.UtcNow) - DateTime.UtcNow;
            Check(TicketSheet.RefillLine(midnight) == "Refills in 13h 0m"
                  && drawer.RefillText.StartsWith("Refills in ")
                  && untilMidnight > TimeSpan.Zero && untilMidnight <= TimeSpan.FromHours(25),
                $"ticket drawer: the refill line counts to the next game day (\"{drawer.RefillText}\")");

            // Buy posts the purchase RPC with ticket items, like the lobby's
            // own buy buttons.
            InfoToast.ResetForTest();
            // 100 coins covers the 20 coin ticket; the purchase reply then sets the wallet to 80.
            SetCoinBalance(100);
            drawer.GetNode<Button>("BuyBtn").EmitSignal(BaseButton.SignalName.Pressed);
            var sent = calls.LastOrDefault();
            // The payload must carry an idempotency key so that a retried purchase is not charged
            // twice.
            Check(sent.Rpc == "purchase" && sent.Payload.Contains("\"kind\":\"ticket\"")
                  && sent.Payload.Contains("idempotency_key"),
                $"ticket drawer: the Buy button sends the lobby's purchase (kind ticket) (payload {sent.Payload})");
            Check(screen.TicketDrawerForTest == drawer && !drawer.IsQueuedForDeletion()
                  && drawer.CountText == "3" && OnlineEconomy.Tickets == 3,
                $"ticket drawer: after a buy it stays open and the count goes 2 → {drawer.CountText}");
            Check(InfoToast.CurrentText == "+1 ticket · −20 coins",
                $"ticket drawer: the lobby's toast still says what it cost (\"{InfoToast.CurrentText}\")");

            // With 100 coins and 10 picked: 200 coins is too much, the Buy is
            // muted and nothing shines. Five lands on exactly 100 and the CTA
            // is live again. The stepper sits above the bottom CTA.
            SetCoinBalance(100);
            var stepperRect = drawer.StepperRect;
            var ctaRect = drawer.CtaRect;
            // The stepper must sit at least 600 px below the top of the body and fully above the
            // CTA.
            Check(stepperRect.End.Y < ctaRect.Position.Y
                  && stepperRect.Position.Y > drawer.BodyRect.Position.Y + 600f
                  && !drawer.CtaMuted && drawer.Shine.Visible,
                $"ticket drawer: the stepper ({stepperRect.Position.Y:0}-{stepperRect.End.Y:0}) "
                + $"sits above the CTA ({ctaRect.Position.Y:0}), which is live and shines");
            // 10 tickets at 20 coins is 200 coins, more than the 100 held.
            drawer.PickQuantityForTest(10);
            Check(drawer.ActionText == "Not enough coins" && drawer.CtaMuted
                  && !drawer.Shine.Visible && drawer.TotalText == "10 tickets · 200",
                $"ticket drawer: 10 tickets cost more than 100 coins: muted \"{drawer.ActionText}\", no shine");
            // 5 × 20 = 100 equals the balance exactly, so the limit is inclusive.
            drawer.PickQuantityForTest(5);
            Check(drawer.ActionText == TicketSheet.BuyLabel(5) && !drawer.CtaMuted && drawer.Shine.Visible,
                "ticket drawer: exactly 100 coins buys 5 again");
            // Back to 1 so later opens and gestures start from the default quantity.
            drawer.PickQuantityForTest(1);

            // The drawer's own gestures: a drag follows the finger, a short
            // swipe snaps it back up, a long drag or a tap on the dimmed area
            // closes it.
            var top = sheet.Position.Y;
            drawer.PointerDown(new Vector2(360, top + 20f));
            // The move is only 40 px, still within the drag, so it has to report that it was
            // handled.
            var within = drawer.PointerMove(new Vector2(360, top + 60f));
            drawer.PointerMove(new Vector2(360, top + 120f));
            // The finger went from top + 20 to top + 120, so the sheet should sit 100 px down.
            Check(within && Mathf.Abs(drawer.Offset - 100f) < 0.5f,
                $"ticket drawer: the sheet follows the finger down (offset {drawer.Offset})");
            drawer.PointerUp();
            SettleDrawer(drawer);
            Check(!drawer.IsQueuedForDeletion() && drawer.Offset == 0f,
                "ticket drawer: a short swipe snaps it back up");

            drawer.PointerDown(new Vector2(360, top + 20f));
            drawer.PointerMove(new Vector2(360, top + 60f));
            // The drag ends 30 px past a quarter of the sheet's height measured from where it
            // began, which is enough to close it.
            drawer.PointerMove(new Vector2(360, top + 20f + sheet.Size.Y * 0.25f + 30f));
            drawer.PointerUp();
            CloseDrawer(drawer);
            Check(drawer.IsQueuedForDeletion() && screen.TicketDrawerForTest == null,
                "ticket drawer: a swipe down past a quarter of the height closes it");

            // A back press shuts the drawer and not the lobby behind it.
            screen.PressTicketChipForTest();
            var escaped = screen.TicketDrawerForTest;
            SettleDrawer(escaped);
            // Escape reaches the drawer through unhandled key input; the lobby behind it must not
            // close as well.
            escaped._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            CloseDrawer(escaped);
            Check(escaped.IsQueuedForDeletion() && !screen.IsQueuedForDeletion(),
                "ticket drawer: back (Escape) closes the drawer, not the lobby");

            // A tap on the sheet itself does not close it, and a tap on the
            // dimmed area does.
            screen.PressTicketChipForTest();
            var tapped = screen.TicketDrawerForTest;
            SettleDrawer(tapped);
            tapped._GuiInput(new InputEventMouseButton
                { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, tapped.SheetRect.Position.Y + 300) });
            // Twenty frames give a close time to start if it wrongly began, so the check after is
            // meaningful.
            for (var i = 0; i < 20; i++)
            {
                tapped._Process(0.016);
            }
            Check(!tapped.IsQueuedForDeletion(), "ticket drawer: a tap on the sheet leaves it open");
            tapped._GuiInput(new InputEventMouseButton
                { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, 40) });
            CloseDrawer(tapped);
            Check(tapped.IsQueuedForDeletion(), "ticket drawer: a tap on the dimmed area closes it");

            // No count from the server, nothing to buy. And with
            // ReducedMotion the drawer appears at once and its shine rests.
            OnlineEconomy.SetTickets(null);
            screen.PressTicketChipForTest();
            Check(screen.TicketDrawerForTest == null,
                "ticket drawer: with no count from the server the chip does nothing");
            OnlineEconomy.SetTickets(0);
            MotionSettings.ReducedMotion = true;

            // Past level 20 the grind cut takes the win line's numbers down.
            Progress.Instance.ReportCompletion(20, 3, RunMode.Softcore);
            screen.PressTicketChipForTest();
            var reduced = screen.TicketDrawerForTest;
            Check(!reduced.IsAnimating && reduced.Offset == 0f && reduced.CountText == "0"
                  && reduced.LinesShown[3] == $"Win: +{ArenaTickets.WinCoins(true)} coins. Loss: +1.",
                "ticket drawer: with ReducedMotion it appears at once, and the win line uses the cut rate past level 20");
            // Ten seconds of shine time; with ReducedMotion its clock must stay at zero and no
            // band is drawn.
            for (var i = 0; i < 10; i++)
            {
                reduced.Shine._Process(1.0);
            }
            Check(reduced.Shine.Time == 0.0 && !reduced.Shine.BandDrawn,
                "ticket drawer: with ReducedMotion the CTA's shine rests");
            reduced._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            Check(reduced.IsQueuedForDeletion(), "ticket drawer: with ReducedMotion it closes at once");
            MotionSettings.ReducedMotion = false;

            // Zero allocations per frame while the drawer slides and once it
            // and its CTA have settled.
            screen.PressTicketChipForTest();
            var perfDrawer = screen.TicketDrawerForTest;
            // Two warm-up frames let the first-frame setup allocate before the measurement starts.
            for (var i = 0; i < 2; i++)
            {
                perfDrawer._Process(0.016);
            }
            var slideBefore = GC.GetAllocatedBytesForCurrentThread();
            // Up to 8 frames of the slide are measured; the loop stops early once the slide ends.
            for (var i = 0; i < 8 && perfDrawer.IsAnimating; i++)
            {
                perfDrawer._Process(0.016);
            }
            var slideBytes = GC.GetAllocatedBytesForCurrentThread() - slideBefore;
            SettleDrawer(perfDrawer);
            // 100 frames let the CTA settle before the 2000 resting frames are measured.
            for (var i = 0; i < 100; i++)
            {
                perfDrawer._Process(0.016);
            }
            var restBefore = GC.GetAllocatedBytesForCurrentThread();
            for (var i = 0; i < 2000; i++)
            {
                perfDrawer._Process(0.016);
            }
            var restBytes = GC.GetAllocatedBytesForCurrentThread() - restBefore;
            // Both counts must be exactly zero; any per-frame allocation fails the check, however
            // small.
            Check(slideBytes == 0 && restBytes == 0,
                $"ticket drawer perf: the slide allocates {slideBytes} B, {2000} resting frames {restBytes} B (both must be 0)");

            perfDrawer.QueueFree();
            screen.QueueFree();
        }
        finally
        {
            ProfilePopup.Open?.Close();
            MotionSettings.ReducedMotion = savedReduced;
            OnlineEconomy.RpcForTest = savedRpc;
            OnlineEconomy.SetTickets(savedCount);
            Progress.Instance.ResetProgress();
            if (savedMatch != null)
            {
                // A duel that was active before the test is started again with its own fields,
                // since the lobby may have changed it.
                ArenaMatch.Begin(savedMatch.DuelId, savedMatch.Code, savedMatch.BestOf,
                    savedMatch.IsCreator, savedMatch.OpponentName);
            }
            else
            {
                ArenaMatch.Cancel();
            }
            // Clears the cached coin and wallet values left by the stubbed replies.
            ResetEconomyCaches();
        }
    }

    // The tips an unlock belongs to wait in a queue. A tip is marked seen
    // once, and the queue survives a restart: ToJson written out and read
    // back in.
    private void CheckTipsQueue()
    {
        TipsQueue.ResetForTest();
        Check(TipsQueue.Queued.Count == 0 && TipsQueue.SeenTips.Count == 0,
            "tips: a fresh player has nothing queued or seen");

        // The second Enqueue of the same id must return false and leave one entry.
        Check(TipsQueue.Enqueue("gold-arrows") && !TipsQueue.Enqueue("gold-arrows"),
            "tips: a tip queues once, a second queue of it is ignored");
        Check(!TipsQueue.Enqueue("no-such-tip") && TipsQueue.Queued.Count == 1,
            "tips: an unknown id never queues");
        TipsQueue.Enqueue("eagle-eye");
        Check(TipsQueue.Queued.Select(t => t.Id).SequenceEqual(new[] { "gold-arrows", "eagle-eye" }),
            "tips: the queue keeps the order tips arrived in");

        var queuedSave = TipsQueue.ToJson();
        TipsQueue.ResetForTest();
        // The save is read back into an emptied queue, the same way a restart would read it.
        TipsQueue.LoadFromJson(queuedSave);
        Check(TipsQueue.Queued.Select(t => t.Id).SequenceEqual(new[] { "gold-arrows", "eagle-eye" })
              && TipsQueue.SeenTips.Count == 0,
            "tips: a queued tip survives a restart");

        Check(TipsQueue.MarkSeen("gold-arrows") && !TipsQueue.MarkSeen("gold-arrows"),
            "tips: a tip is marked seen once");
        Check(TipsQueue.Queued.Select(t => t.Id).SequenceEqual(new[] { "eagle-eye" })
              && TipsQueue.SeenTips.Single().Id == "gold-arrows",
            "tips: seeing a tip takes it out of the queue and into the seen list");

        var seenSave = TipsQueue.ToJson();
        TipsQueue.ResetForTest();
        TipsQueue.LoadFromJson(seenSave);
        Check(TipsQueue.SeenTips.Single().Id == "gold-arrows"
              && TipsQueue.Queued.Single().Id == "eagle-eye",
            "tips: the seen list survives a restart too");
        Check(!TipsQueue.Enqueue("gold-arrows"), "tips: a seen tip is never queued again");

        // A tip listed as both queued and seen counts as seen: it never
        // shows twice.
        TipsQueue.LoadFromJson("{\"Pending\":[\"gold-arrows\"],\"Seen\":[\"gold-arrows\"]}");
        Check(TipsQueue.Queued.Count == 0 && TipsQueue.SeenTips.Count == 1,
            "tips: a save listing a tip as both queued and seen counts it as seen");

        // A save that does not parse leaves both lists empty and does not throw.
        TipsQueue.LoadFromJson("{ not json");
        Check(TipsQueue.Queued.Count == 0 && TipsQueue.SeenTips.Count == 0,
            "tips: a corrupt save falls back to nothing queued");

        Check(Tips.All.Select(t => t.Id).Distinct().Count() == Tips.All.Count
              && Tips.All.All(t => t.Lines.Length is >= 1 and <= 3),
            "tips: every tip has a unique id and 1-3 lines");
        Check(Tips.All.All(t => t.Title.Length > 0 && t.Icon.Length > 0 && t.Lines.All(l => l.Length > 0)),
            "tips: every tip has an icon, a title and text");

        TipsQueue.ResetForTest();
    }

    // The Gold arrows / Eagle eye explainer flags live on LeagueProgress and
    // ride the rest of that save, so they survive a restart.
    private void CheckOneTimeFlagsPersist()
    {
        const string file = "user://flags_roundtrip_test.json";
        const string keep = "user://flags_keep_test.json";
        var league = LeagueProgress.Instance;

        // The player's real flags are saved to a separate file first, so the test can reset them
        // and put them back at the end.
        league.SaveTo(keep);
        league.ResetOneTimeFlagsForTest();
        Check(league.TryMarkGoldArrowsExplained() && league.TryMarkEagleEyeExplained(),
            "one-time flags: first mark of each is true");

        // The flags are now set, so this file holds both as true.
        league.SaveTo(file);
        league.ResetOneTimeFlagsForTest();
        Check(!league.GoldArrowsExplained && !league.EagleEyeExplained,
            "one-time flags: (setup) a fresh instance has neither flag");
        league.LoadFrom(file);
        Check(league.GoldArrowsExplained && league.EagleEyeExplained,
            "one-time flags: both survive a save and a reload from disk");
        Check(!league.TryMarkGoldArrowsExplained() && !league.TryMarkEagleEyeExplained(),
            "one-time flags: after a reload neither explainer shows again");

        // Atomic saves: a corrupt main file falls back to the .tmp copy.
        league.SaveTo(file);
        
        // Create a .tmp file with valid data
        string validJson = SafeFile.ReadText(file) ?? "";
        // A valid copy is placed at the .tmp path so the load has something to recover from once
        // the main file is corrupted.
        SafeFile.WriteAtomicText(file + ".tmp", validJson);
        
        // Corrupt the main file
        using (var f = Godot.FileAccess.Open(file, Godot.FileAccess.ModeFlags.Write))
        {
            // The main file is overwritten with text that does not parse, which forces the
            // fallback.
            f.StoreString("{ not json");
        }
        
        league.ResetOneTimeFlagsForTest();
        league.LoadFrom(file);
        Check(league.GoldArrowsExplained && league.EagleEyeExplained,
            "atomic saves: a corrupt main file recovers from a valid .tmp");

        league.LoadFrom(keep); // restore the flags saved before the test
        foreach (var path in new[] { keep, file, file + ".tmp" })
        {
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
        }
    }

    // A line that preempts the unlock toast cancels it: the preempting line
    // shows, and the unlock gets its one show back when it is removed.
    private void CheckPreemptedUnlockDoesNotResurface()
    {
        InfoToast.ResetForTest();
        InfoToast.ShowUnlock("Gold arrows! Tap to learn", "star", () => { });
        // ShowNow takes the pill at once over the unlock toast that is still on screen.
        InfoToast.ShowNow("Hint costs a heart", "guidance-bulb");
        Check(InfoToast.CurrentText == "Hint costs a heart" && !InfoToast.UnlockShowing,
            "preempt: (setup) the hint notice sits over the unlock toast");

        InfoToast.Dismiss("Hint costs a heart");
        Check(InfoToast.UnlockShowing && InfoToast.CurrentText == "Gold arrows! Tap to learn",
            "preempt: cancelling the notice gives the unlock its pill back");

        // It counts as shown from the start, so running out shows nothing.
        InfoToast.AdvanceForTest();
        Check(InfoToast.CurrentText == "" && !InfoToast.UnlockShowing,
            "preempt: the unlock ends once");

        // And never afterwards: a later, unrelated toast does not bring it back.
        InfoToast.Show(LevelScene.EscapeExitToast, "");
        InfoToast.AdvanceForTest();
        Check(InfoToast.CurrentText == "", "preempt: a later, unrelated toast does not bring the explainer back");
        InfoToast.ResetForTest();
    }
}
}
