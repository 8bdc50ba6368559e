using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests
{
    // Inbox checks: deleting a row with Undo, the actions of an open message,
    // and claiming coin and item gifts against a stubbed server.

    public partial class AutoFlowTest
    {
        // --- Inbox delete ----------------------------------------------------

        /// <summary>
        /// With motion a press slides the row out before it is removed and a
        /// toast with Undo appears; Undo puts the row back in order and nothing
        /// is sent. With ReducedMotion the row goes at once, and the delete is
        /// sent when the toast runs out or when the drawer closes.
        /// </summary>
        private async Task CheckInboxTrashAndUndo()
        {
            // Motion stays on for the first delete so the slide-out path is exercised before
            // ReducedMotion is switched on.
            MotionSettings.ReducedMotion = false;
            var (drawer, host, calls) = await OpenInboxWithSample("InboxTrashHost");

            ((BaseButton)drawer.ButtonNamed("Trash1")).EmitSignal(BaseButton.SignalName.Pressed);
            // A second press on the same row must do nothing.
            ((BaseButton)drawer.ButtonNamed("Trash1")).EmitSignal(BaseButton.SignalName.Pressed);
            // The first press only starts the slide. The row is still counted and UndoId stays
            // null until the row is actually removed, and the repeated press must not start a
            // second removal.
            Check(drawer.Rows.Count == 3 && drawer.UndoId == null,
                "inbox trash: the row first slides out");

            float elapsed = 0f;
            // The slide is driven by hand in 16 ms frames until the row count drops. The 1 s cap
            // ends the loop if the row never leaves, so a stuck animation fails the check instead
            // of hanging the run.
            while (drawer.Rows.Count == 3 && elapsed < 1f) { drawer._Process(0.016f); elapsed += 0.016f; }
            // The slide is a quick ease, not a wait.
            Check(elapsed <= 0.157f && elapsed <= 0.167f, $"inbox trash: the slide is quick ({elapsed:0.000} s, at most 150 ms)");
            Check(drawer.Rows.Select(r => r.Id).SequenceEqual(new[] { "b", "c" }) &&
                drawer.UndoId == "a" && drawer.FooterText == "Message deleted" &&
                drawer.ButtonNamed("UndoBtn") is { Visible: true } && calls.Count == 0,
                "inbox trash: the row is gone, the toast says 'Message deleted' with Undo, and nothing is sent yet");

            ((BaseButton)drawer.ButtonNamed("UndoBtn")).EmitSignal(BaseButton.SignalName.Pressed);
            // Undo must put "a" back at its old index, between "b" and "c", not append it.
            // PendingDeletes must also be empty, so no delete is still queued behind the toast.
            Check(drawer.Rows.Select(r => r.Id).SequenceEqual(new[] { "b", "a", "c" }) &&
                drawer.UndoId == null && drawer.FooterText == "Messages delete themselves after 30 days." &&
                drawer.ButtonNamed("UndoBtn") is { Visible: false } && InboxClient.PendingDeletes.Count == 0,
                "inbox trash: Undo puts the row back and the footer note returns");
            // A single 5 s tick runs far past the toast's lifetime. If Undo had left a timer or a
            // queued delete behind, it would fire here.
            drawer._Process(5.0);
            Check(calls.Count == 0, "inbox trash: after Undo nothing is ever sent");

            // No motion: the row is gone on the spot - from the next press on.
            MotionSettings.ReducedMotion = true;
            ((BaseButton)drawer.ButtonNamed("Trash0")).EmitSignal(BaseButton.SignalName.Pressed);
            Check(drawer.Rows.Count == 2 && drawer.UndoId == "b",
                "inbox trash: ReducedMotion removes the row at once");
            // The toast lasts more than 3.5 s and at most 4.1 s. This tick leaves it up and
            // nothing sent; the 0.6 s tick below crosses its end.
            drawer._Process(3.5);
            Check(calls.Count == 0 && drawer.UndoId == "b", "inbox trash: still nothing sent while the toast is up");
            drawer._Process(0.6);
            // Exactly one call goes out, and its payload carries only the id removed under
            // ReducedMotion. Once it is sent the footer note returns and UndoId clears.
            Check(calls.Count == 1 && calls[0] is ("inbox_delete", "{\"ids\":[\"b\"]}") &&
                drawer.UndoId == null && drawer.FooterText == "Messages delete themselves after 30 days.",
                "inbox trash: when the toast runs out, one inbox_delete goes with that id");

            ((BaseButton)drawer.ButtonNamed("Trash0")).EmitSignal(BaseButton.SignalName.Pressed);
            // After the Undo and the send above, the rows are "a", "c", so Trash0 now removes "a".
            // It waits under a fresh toast, and the call count stays at 1.
            Check(drawer.UndoId == "a" && calls.Count == 1, "inbox trash: a second delete waits under a new toast");
            DismissInbox(drawer);
            // Closing is not finished in the same call, so one frame passes before the waiting
            // delete and the local message list are checked.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Only "c" survives locally: "b" went on timeout and "a" on close.
            Check(calls.Count == 2 && calls[1] is ("inbox_delete", "{\"ids\":[\"a\"]}") &&
                InboxClient.Messages.Select(m => m.Id).SequenceEqual(new[] { "c" }),
                "inbox trash: closing the drawer sends the waiting delete");

            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Delete on an open message returns to the list with the row gone and
        /// the Undo toast up; Done closes the drawer and opens Feedback about
        /// the message without deleting it. ReducedMotion throughout.
        /// </summary>
        private async Task CheckInboxOpenMessageActions()
        {
            MotionSettings.ReducedMotion = true;
            var (drawer, host, calls) = await OpenInboxWithSample("InboxOpenHost");

            ((BaseButton)drawer.ButtonNamed("Msg1")).EmitSignal(BaseButton.SignalName.Pressed);
            ((BaseButton)drawer.ButtonNamed("DeleteBtn")).EmitSignal(BaseButton.SignalName.Pressed);
            Check(drawer.OpenId == null && drawer.UndoId == "a" &&
                drawer.Rows.All(r => r.Id != "a") && calls.Count == 0,
                "inbox message: Delete returns to the list with the row gone and the Undo toast up");

            ((BaseButton)drawer.ButtonNamed("UndoBtn")).EmitSignal(BaseButton.SignalName.Pressed);
            ((BaseButton)drawer.ButtonNamed("Msg1")).EmitSignal(BaseButton.SignalName.Pressed);
            ((BaseButton)drawer.ButtonNamed("DoneBtn")).EmitSignal(BaseButton.SignalName.Pressed);
            // Feedback is opened on the following frame, so the frame is awaited before the host's
            // children are searched.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Only direct, non-internal children of the host are searched for the Feedback screen.
            var feedback = host.GetChildren(false).OfType<FeedbackScreen>().FirstOrDefault();
            Check(feedback != null && feedback.MessageText.StartsWith("Re: Welcome to arrowVON!") &&
                feedback.Kind == "Other" && InboxDrawer.Current == null,
                "inbox message: Reply closes the drawer and opens Feedback with 'Re: Welcome to arrowVON!', kind Other");
            Check(calls.Count == 0 && InboxClient.Messages.Any(m => m.Id == "a"),
                "inbox message: Reply deletes nothing");
            feedback?.QueueFree();

            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// A successful claim answer: the gift's 10 coins, already_claimed
        /// false, and a wallet with the given coins and the current hearts and
        /// shields.
        /// </summary>
        private static string GiftClaimAnswer(int coins)
        {
            // Hearts and shields echo the current values, so applying this wallet changes only
            // coins. The wallet's coins come from the argument, not from the gift's 10.
            return "{\"coins\":10,\"already_claimed\":false," +
                $"\"wallet\":{{\"coins\":{coins},\"hearts\":{Progress.Instance.BankDroplets},\"shields\":{Progress.Instance.ShieldCount}," +
                "\"heart_cap\":3,\"next_heart_in_ms\":0}}";
        }

        /// <summary>
        /// Coin gifts: what the client parses out of sync and claim answers,
        /// then the drawer's Claim button - a refused claim keeps the button
        /// and the coins, an offline claim sends nothing, and a granted one
        /// takes the coins from the server's wallet and turns into Claimed.
        /// </summary>
        private async Task CheckInboxGift()
        {
            var rows = InboxClient.Parse(GiftSyncJson);
            var welcome = rows[0];
            Check(welcome.HasGift && welcome.GiftCoins == 10 && !welcome.GiftClaimed &&
                !rows[1].HasGift,
                "inbox gift: a message's gift parses (coins, claimed); a message without one has none");

            // This is a second, single-message sync answer whose gift is already claimed. It
            // checks the claimed flag on its own.
            welcome = InboxClient.Parse("{\"messages\":[{\"id\":\"w\"," +
                "\"gift\":{\"coins\":10,\"claimed\":true}}]}")[0];
            // ParseClaim returns null when a grant lacks its wallet or the text is not JSON. An
            // already_claimed answer with a null wallet still parses.
            Check(welcome.GiftClaimed &&
                InboxClient.ParseClaim($"{{\"coins\":0,\"already_claimed\":true,\"wallet\":null}}") is { Coins: 0, Wallet: null } &&
                InboxClient.ParseClaim("{\"coins\":10}") == null && InboxClient.ParseClaim("nope") == null,
                "inbox gift: claimed parses; already_claimed is an answer; a grant without its wallet is not");

            // This balance is taken before any claim. The wallet answer is built from it (for
            // example, 120 becomes a wallet of 130), and the finally block restores it.
            int coinsBefore = Progress.Instance.Coins;
            // The coin sound goes through a seam so the test can count it.
            var sfxBefore = InboxDrawer.SfxForTest;
            var sounds = new List<string>();
            InboxDrawer.SfxForTest = sounds.Add;
            // The stub reads failClaim when it is called, not when it is built, so flipping the
            // flag changes the next answer without replacing the stub.
            bool failClaim = false;
            var calls = new List<(string rpc, string payload)>();
            MotionSettings.ReducedMotion = true;
            var host = new Control { Name = "InboxGiftHost", Size = new Vector2(720f, 1280f) };
            AddChild(host);
            try
            {
                InboxClient.ResetForTest();
                // The stub answers synchronously through done, so each check placed straight after
                // a button press already sees the server's answer. Any RPC other than inbox_claim
                // gets the sync list.
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    calls.Add((rpc, payload));
                    if (rpc == "inbox_claim")
                        done(failClaim
                            ? new NakamaResponse(NakamaFailure.Network, "try again later")
                            : new NakamaResponse(NakamaFailure.None, GiftClaimAnswer(coinsBefore + 10)));
                    else
                        done(new NakamaResponse(NakamaFailure.None, GiftSyncJson));
                    return true;
                };

                var drawer = InboxDrawer.Open(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // The drawer's opening is settled after the first frame so the rows and buttons
                // exist before Msg0 is pressed.
                SettleDrawer(drawer);
                ((BaseButton)drawer.ButtonNamed("Msg0")).EmitSignal(BaseButton.SignalName.Pressed);
                Check(drawer.OpenId == "w" && drawer.ButtonNamed("ClaimBtn") is { Visible: true },
                    "inbox gift: the open welcome shows the Claim button");

                failClaim = true;
                ((BaseButton)drawer.ButtonNamed("ClaimBtn")).EmitSignal(BaseButton.SignalName.Pressed);
                Check(drawer.ClaimNote == "Couldn't claim it right now. Try again soon." &&
                    drawer.ButtonNamed("ClaimBtn") is { Visible: true } &&
                    Progress.Instance.Coins == coinsBefore && sounds.Count == 0 &&
                    !InboxClient.Messages[0].GiftClaimed,
                    "inbox gift: a refused claim shows the quiet line, keeps the button, grants nothing and plays no coin sound");

                // No open connection fails fast, and quietly.
                var stub = OnlineEconomy.RpcForTest;
                OnlineEconomy.RpcForTest = null;
                // The call count is remembered so the check can prove the offline press sent
                // nothing at all.
                int callCount = calls.Count;
                ((BaseButton)drawer.ButtonNamed("ClaimBtn")).EmitSignal(BaseButton.SignalName.Pressed);
                Check(drawer.ClaimNote == "Connect to claim your gift" && calls.Count == callCount &&
                    drawer.ButtonNamed("ClaimBtn") is { Visible: true } && Progress.Instance.Coins == coinsBefore,
                    "inbox gift: offline the claim says connect, sends nothing, keeps the button");

                // The stub is restored and the failure is turned off so the next press reaches a
                // granting answer.
                OnlineEconomy.RpcForTest = stub;
                failClaim = false;
                ((BaseButton)drawer.ButtonNamed("ClaimBtn")).EmitSignal(BaseButton.SignalName.Pressed);
                // The expected balance equals the wallet value the stub returned (coinsBefore +
                // 10), and the coin sound is played exactly once. Both the client message and the
                // drawer row must show the gift as claimed.
                Check(calls.Last() == ("inbox_claim", "{\"message_id\":\"w\"}") &&
                    Progress.Instance.Coins == coinsBefore + 10 && sounds.SequenceEqual(new[] { "coin-click" }) &&
                    drawer.ButtonNamed("ClaimBtn") is { Visible: false } && drawer.ClaimNote == null &&
                    InboxClient.Messages.First(m => m.Id == "w").GiftClaimed &&
                    drawer.Rows.First(m => m.Id == "w") is { GiftClaimed: true },
                    "inbox gift: a claim updates the coins from the server's wallet, plays the coin sound once and turns into Claimed");
                // The drawer is closed inside try so a failed check above still reaches the
                // cleanup in finally.
                CloseDrawer(drawer);
            }
            finally
            {
                InboxDrawer.SfxForTest = sfxBefore;
                // Put the balance back as it was before the test.
                SetCoinBalance(coinsBefore);
                host.QueueFree();
                // One frame passes so the freed host is gone before the next test adds its own.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>
        /// A successful item claim answer: 50 coins and the neon-pink skin,
        /// a wallet with the given coins, and the owned list holding the skin.
        /// </summary>
        private static string ItemClaimAnswer(int coins)
        {
            return "{\"coins\":50,\"item\":{\"kind\":\"skin\",\"id\":\"neon-pink\"},\"already_claimed\":false," +
                $"\"wallet\":{{\"coins\":{coins},\"hearts\":{Progress.Instance.BankDroplets}," +
                $"\"shields\":{Progress.Instance.ShieldCount},\"heart_cap\":3,\"next_heart_in_ms\":0}}," +
                "\"owned\":[{\"kind\":\"skin\",\"item_id\":\"neon-pink\",\"purchased_at\":1,\"refundable_until\":0}]}";
        }

        /// <summary>
        /// Item gifts: three rows - an item with coins, an item only, and one
        /// sold out - each parsed as sent, with the preview line and the Claim
        /// label. Then the drawer: a claim owns the item, adds the coins, plays
        /// the coin sound and turns into Claimed; an item already owned is an
        /// answer that closes the gift; and a sold-out gift has no Claim button.
        /// </summary>
        private async Task CheckInboxItemGift()
        {
            var rows = InboxClient.Parse(ItemGiftSyncJson);
            var gift = rows[0];
            Check(gift.HasGift && gift.HasGiftItem && gift.GiftItemKind == "skin" &&
                gift.GiftItemId == "neon-pink" && gift.GiftCoins == 50 && gift.GiftWaiting &&
                rows[2] is { GiftSoldOut: true, GiftWaiting: false },
                "inbox item gift: a gift's item (kind, id), coins and sold_out parse");
            Check(InboxDrawer.GiftItemLine(rows[0]) == "Neon Pink skin + 50 coins" &&
                InboxDrawer.GiftItemLine(rows[1]) == "Gold skin" &&
                InboxDrawer.ClaimLabel(rows[0]) == "Claim" &&
                InboxDrawer.ClaimLabel(new InboxMessage("w", "", "", 0, 0L, "", "", "", "", 0, 0, 10, false)) ==
                    "Claim 10 coins",
                $"inbox item gift: the preview names the item (\"{InboxDrawer.GiftItemLine(rows[0])}\") and the button says Claim");

            // The server's other answers: already owned and sold out.
            var owned = InboxClient.ParseClaim(
                "{\"coins\":0,\"item_already_owned\":true,\"wallet\":null}");
            var soldOut = InboxClient.ParseClaim("{\"coins\":0,\"sold_out\":true,\"wallet\":null}");
            // An item grant without a wallet is rejected just like a coin grant. already owned and
            // sold out parse as answers even with a null wallet.
            Check(owned is { ItemAlreadyOwned: true, Wallet: null } && soldOut is { SoldOut: true } &&
                InboxClient.ParseClaim("{\"coins\":0,\"item\":{\"kind\":\"skin\",\"id\":\"x\"},\"wallet\":null}") == null,
                "inbox item gift: an item grant needs its wallet and owned list; already owned and sold out are answers");

            int coinsBefore = Progress.Instance.Coins;
            // The coin sound goes through the same seam as in CheckInboxGift.
            var sfxBefore = InboxDrawer.SfxForTest;
            var sounds = new List<string>();
            InboxDrawer.SfxForTest = sounds.Add;
            string claimAnswer = "";
            var host = new Control { Name = "InboxItemGiftHost", Size = new Vector2(720f, 1280f) };
            AddChild(host);
            try
            {
                // A clean slate: an item another test owns over the stub must
                // not turn a real grant into an "already owned" refusal.
                Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
                InboxClient.ResetForTest();
                OnlineEconomy.RpcForTest = (rpc, payload, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None,
                        rpc == "inbox_claim" ? claimAnswer : ItemGiftSyncJson));
                    return true;
                };

                var drawer = InboxDrawer.Open(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                SettleDrawer(drawer);
                ((BaseButton)drawer.ButtonNamed("Msg0")).EmitSignal(BaseButton.SignalName.Pressed);
                Check(drawer.OpenId == "g" && drawer.ButtonNamed("ClaimBtn") is { Visible: true },
                    "inbox item gift: the open gift shows Claim");

                // The claim answer is set before each press, because the stub reads claimAnswer at
                // call time. Here the wallet is coinsBefore + 50.
                claimAnswer = ItemClaimAnswer(coinsBefore + 50);
                ((BaseButton)drawer.ButtonNamed("ClaimBtn")).EmitSignal(BaseButton.SignalName.Pressed);
                Check(Cosmetics.Instance.IsOwned("neon-pink") && Progress.Instance.Coins == coinsBefore + 50 &&
                    sounds.Count == 1 && drawer.ButtonNamed("ClaimBtn") is { Visible: false } &&
                    InboxClient.Messages.First(m => m.Id == "g").GiftClaimed && drawer.ClaimNote == null,
                    "inbox item gift: a claim owns the item, adds the coins, plays the coin sound and turns into Claimed");
                ShutInbox(drawer);

                // An item the player already owns: the claim is answered, not refused.
                drawer = InboxDrawer.Open(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                SettleDrawer(drawer);
                ((BaseButton)drawer.ButtonNamed("Msg1")).EmitSignal(BaseButton.SignalName.Pressed);
                // Already owned must still mark the gift claimed and hide Claim. The sound count
                // stays at 1 because nothing is granted.
                claimAnswer = "{\"coins\":0,\"item_already_owned\":true,\"already_claimed\":false,\"wallet\":null}";
                ((BaseButton)drawer.ButtonNamed("ClaimBtn")).EmitSignal(BaseButton.SignalName.Pressed);
                Check(drawer.ClaimNote == "You already own it" && sounds.Count == 1 &&
                    InboxClient.Messages.First(m => m.Id == "o").GiftClaimed &&
                    drawer.ButtonNamed("ClaimBtn") is { Visible: false },
                    "inbox item gift: an item already owned says so, grants nothing and is done");
                ShutInbox(drawer);

                drawer = InboxDrawer.Open(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                SettleDrawer(drawer);
                ((BaseButton)drawer.ButtonNamed("Msg2")).EmitSignal(BaseButton.SignalName.Pressed);
                // Sold out means GiftWaiting is false, so the drawer never offers Claim.
                Check(drawer.OpenId == "s" && drawer.ButtonNamed("ClaimBtn") is { Visible: false },
                    "inbox item gift: a sold-out gift has no Claim button");
                ShutInbox(drawer);
            }
            finally
            {
                InboxDrawer.SfxForTest = sfxBefore;
                SetCoinBalance(coinsBefore);
                // The owned list is cleared again so the granted skin does not leak into later
                // tests.
                Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
                host.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>
        /// Closes the drawer the way the player does: Escape, then dismiss.
        /// </summary>
        private static void ShutInbox(InboxDrawer drawer)
        {
            // Escape is sent first, as a key press the drawer handles itself. The dismiss then
            // finishes the close.
            drawer._UnhandledKeyInput(new InputEventKey
            {
                Keycode = Key.Escape,
                Pressed = true,
            });
            DismissInbox(drawer);
        }

        /// <summary>
        /// The plain text of a rendered markup line.
        /// </summary>
        private static string Joined(InboxMarkup.Line line)
        {
            return string.Concat(line.Spans.Select(s => s.Text));
        }
    }
}
