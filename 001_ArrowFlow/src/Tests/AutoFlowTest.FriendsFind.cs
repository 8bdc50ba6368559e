using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    /// <summary>
    /// T32d — find a player by name. In this order: the cache gate on CleanName +
    /// CanFind + IsRateLimited (module level in Friends.cs, no drawer); the drawer's
    /// find flow and every state — typing sends nothing, Find sends one player_card
    /// by the trimmed name, the hit shows the row, editing invalidates, each error
    /// state keeps the field, and two Find taps send one request; offline "Friends
    /// need a connection" with no call; the found row opens the player card sheet;
    /// the League link closes the drawer and opens the ladder.
    /// </summary>
    public partial class AutoFlowTest
    {
        private async Task CheckFriendsFind()
        {
            // --- module level: the cache gate (section T32d) -------------------
            Check(Friends.CleanName("  Ann  ") == "Ann" && Friends.CleanName(null) == ""
                && !Friends.CanFind("ab") && !Friends.CanFind("  ab ")
                && Friends.CanFind("abc") && Friends.CanFind("  abc "),
                "friends find: names are trimmed and need 3+ letters");
            Check(Friends.IsRateLimited("HTTP 429: too many requests, try again later")
                && Friends.IsRateLimited("Too Many Requests")
                && !Friends.IsRateLimited("HTTP 404: player not found")
                && !Friends.IsRateLimited(null),
                "friends find: the rate-limit body is recognised");

            // These statics are shared across the suite, so they are saved here and restored in
            // finally.
            var rpcBefore = OnlineEconomy.RpcForTest;
            bool reducedBefore = MotionSettings.ReducedMotion;
            var host = new Control { Name = "FriendsFindHost",
                                     Size = new Vector2(720f, 1280f) };
            AddChild(host);
            try
            {
                // --- fresh start; the RPC stubbed -----------------------------
                FriendsDrawer.ResetForTest();
                // Reduced motion skips the drawer's animations so the checks need only a few
                // frames.
                MotionSettings.ReducedMotion = true;            // dress off — suite speed
                // The stub sends nothing over the network, so every request the drawer makes can
                // be counted and answered by hand.
                OnlineEconomy.RpcForTest = (rpc, payload, cb) => false;
                FriendsDrawer drawer = FriendsDrawer.Open(host);
                await WaitFrames(2);
                // Opening the drawer may make calls of its own, so the list is emptied to start
                // the find checks at zero.
                _friendCalls.Clear();

                // --- typing sends nothing (section T32d) ---------------------
                LineEdit edit = drawer.NameEdit;
                // Every prefix is typed to show that no keystroke sends a request on its own.
                foreach (string keys in new[] { "s", "su", "sun", "sunn", "sunny" })
                    Type(edit, keys);
                Type(edit, "ab");
                drawer.Find();                                  // 2 letters: Idle, no call
                Check(_friendCalls.Count == 0 && drawer.FindsSent == 0
                    && drawer.Finding == FriendsDrawer.FindState.Idle,
                    "friends find: typing and a 2-letter Find send no player_card");

                // --- Find sends one player_card by the trimmed name ----------
                Type(edit, "  SunnyOtter88 ");
                drawer.Find();
                // The second tap comes while the first search is still Searching, and must not add
                // a second player_card; the count of 1 below depends on that.
                drawer.Find();                                  // rapid second tap
                Check(_friendCalls.Count == 1
                    && _friendCalls[0].Item2 == Friends.UsernamePayload("SunnyOtter88")
                    && drawer.Finding == FriendsDrawer.FindState.Searching,
                    "friends find: Find sends one player_card by the trimmed name ("
                    + string.Join("|", _friendCalls.Select(c => c.Item2)) + ")");

                // --- a hit shows the row; a non-friend offers Add -------------
                _friendCalls[0].Item3(new NakamaResponse(NakamaFailure.None,
                    FindCardJson("SunnyOtter88", false, false, false, false)));
                // Every flag false (not you, not a friend, not blocked) is the case that must
                // offer Add on the card.
                bool hit = drawer.Finding == FriendsDrawer.FindState.Found
                    && drawer.FoundCard is PlayerCard c && c.Username == "SunnyOtter88"
                    && c.Level == 42 && drawer.FoundButton.Visible
                    && PlayerCardSheet.ActionFor(false, false, false, false) == PlayerCardAction.Add;
                Check(hit, "friends find: a found player shows one row");

                // --- editing the name invalidates the answer -----------------
                Type(edit, "SunnyOtter88x");                    // any typed change
                // A count still at 1 shows that clearing the answer on an edit sends no new
                // request.
                Check(drawer.Finding == FriendsDrawer.FindState.Idle
                    && !drawer.FoundButton.Visible && _friendCalls.Count == 1,
                    "friends find: editing the name clears the old answer, with no call");

                // --- each error state keeps the field -------------------------
                Type(edit, "SunnyOtter88");                     // back to the queried name
                // Each error case below settles a reply against the name typed just before, so
                // every case starts from the same query.
                FriendsDrawer.FindState state = await Settle(
                    new NakamaResponse(NakamaFailure.NotFound, "HTTP 404: player not found"));
                Check(state == FriendsDrawer.FindState.Message
                    && drawer.MessageTitle == "No player with that name",
                    "friends find: Enter finds; not found says so");
                state = await Settle(new NakamaResponse(NakamaFailure.None,
                    FindCardJson("Me", true, false, false, false)));
                Check(state == FriendsDrawer.FindState.Message
                    && drawer.MessageTitle == "That's you!",
                    "friends find: your own name says \"That's you!\"");
                state = await Settle(new NakamaResponse(NakamaFailure.None,
                    FindCardJson("Ann", false, true, true, false)));
                Check(state == FriendsDrawer.FindState.Found
                    && drawer.FoundCard is PlayerCard fc && fc.IsFriend,
                    "friends find: an existing friend shows the row (Friends)");
                state = await Settle(new NakamaResponse(NakamaFailure.None,
                    FindCardJson("Ann", false, false, false, true)));
                Check(state == FriendsDrawer.FindState.Found
                    && drawer.FoundCard is PlayerCard bb && bb.Blocked,
                    "friends find: a blocked player shows the row (Blocked, unblock on the card)");
                // This arrives as a Server failure; only the 429 body tells it apart, which is
                // what the IsRateLimited checks at the top cover.
                state = await Settle(new NakamaResponse(NakamaFailure.Server,
                    "HTTP 429: too many requests, try again later"));
                Check(state == FriendsDrawer.FindState.Message
                    && drawer.MessageTitle == "Too many tries",
                    "friends find: code 8 says \"Too many tries\"");
                state = await Settle(new NakamaResponse(NakamaFailure.Network, "timeout"));
                Check(state == FriendsDrawer.FindState.Message
                    && drawer.MessageTitle == "Couldn't reach the server",
                    "friends find: a network failure says so");
                // A body that cannot be read gets the same title as a network failure, so the
                // drawer stays in Message rather than failing.
                state = await Settle(new NakamaResponse(NakamaFailure.None, "garbage"));
                Check(state == FriendsDrawer.FindState.Message
                    && drawer.MessageTitle == "Couldn't reach the server",
                    "friends find: an unreadable answer never breaks the drawer");

                // --- offline: "Friends need a connection", no call ------------
                OnlineEconomy.RpcForTest = null;
                // The list is emptied so that a count of 0 shows the offline Find made no call.
                _friendCalls.Clear();
                drawer.Find();
                Check(_friendCalls.Count == 0
                    && drawer.Finding == FriendsDrawer.FindState.Message
                    && drawer.MessageTitle == "Friends need a connection",
                    "friends find: offline says \"Friends need a connection\" and sends nothing");
                // The stub is put back before the next Settle, which needs a hook to answer.
                OnlineEconomy.RpcForTest = (rpc, payload, cb) => false;

                // --- the found row opens the player card ----------------------
                await Settle(new NakamaResponse(NakamaFailure.None,
                    FindCardJson("SunnyOtter88", false, false, false, false)));
                drawer.OpenFound();
                await WaitFrames(2);
                // QueueFree only frees a node at the end of the frame, so sheets already queued
                // for deletion are skipped.
                var card = host.GetChildren().OfType<PlayerCardSheet>().FirstOrDefault(p => !p.IsQueuedForDeletion());
                Check(card != null && card.Seed.Name == "SunnyOtter88"
                    && card.Seed.UserId == AnnId && card.Seed.AvatarId == 3,
                    "friends find: the row opens the player card");
                card?.QueueFree();
                await WaitFrames(2);

                // --- the League link closes the drawer and opens the ladder ---
                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                host.AddChild(home);
                await WaitFrames(3);
                FriendsDrawer over = FriendsDrawer.Open(home);
                await WaitFrames(2);
                over.OpenLadder();
                await WaitFrames(3);
                // The drawer may already be freed or only queued for deletion, and either one
                // counts as closed.
                Check((!GodotObject.IsInstanceValid(over) || over.IsQueuedForDeletion())
                    && home.GetChildren().OfType<LeagueScreen>().Any(),
                    "friends find: the ladder link closes the drawer and opens the League");
                home.QueueFree();
                await WaitFrames(2);

                // Setting Text does not emit TextChanged, so the signal is raised by hand as a
                // keystroke would.
                static void Type(LineEdit field, string text)
                {
                    field.Text = text;
                    field.EmitSignal(LineEdit.SignalName.TextChanged, text);
                }

                // Enter on the typed name, then the player_card it sent answered with the reply;
                // the drawer's state after a frame.
                async Task<FriendsDrawer.FindState> Settle(NakamaResponse reply)
                {
                    edit.EmitSignal(LineEdit.SignalName.TextSubmitted, edit.Text);
                    _friendCalls[^1].Done(reply);
                    await WaitFrames(1);
                    return drawer.Finding;
                }
            }
            finally
            {
                // Freeing the host also frees the drawer and any sheet still attached, before the
                // shared settings are restored.
                host.QueueFree();
                OnlineEconomy.RpcForTest = rpcBefore;
                MotionSettings.ReducedMotion = reducedBefore;
                FriendsDrawer.ResetForTest();
            }
        }
    }
}
