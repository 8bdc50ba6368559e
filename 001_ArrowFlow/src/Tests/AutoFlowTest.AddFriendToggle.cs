/*
 * Drives a player card's friend button through one ordered scenario inside a throwaway host
 * control. Each friend request the card makes is recorded in _friendCalls as a method name, a
 * payload and a delivery callback, and the test calls that callback to stand in for the server's
 * reply. The steps share one sheet and the Friends store, so each step starts from the state the
 * step before it left. FriendRpcForTest is swapped only briefly and then put back. The host is
 * freed in finally, so it goes away even if a step throws.
 */
using Godot;
using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// The "Add Friend" mechanic of a player card: the server's word is what gets remembered,
    /// and a failed send goes back to "+ Add Friend" with a toast.
    /// </summary>
    private async Task CheckFriendsToggle()
    {
        // The card sheets open inside this 720 by 1280 host, and the body and avatar size checks
        // below are measured inside it.
        var host = new Control { Name = "FriendsToggleHost", Size = new Vector2(720, 1280) };
        AddChild(host);

        // Clearing first makes entry 0 the card fetch sent by this Open.
        _friendCalls.Clear();
        var sheet = PlayerCardSheet.Open(host, new PlayerCardSeed(AnnId, "Ann"));
        // One frame gives the sheet time to send its card request before the count is checked.
        await WaitFrames(1);
        try
        {
            Check(_friendCalls.Count == 1 && _friendCalls[0].Item2.Contains(AnnId), "friends toggle: a seed with an id asks the card by id");
            _friendCalls[0].Item3(new NakamaResponse(NakamaFailure.None, CardJson(AnnId, "Ann", false)));
            Check(sheet.ShowsMenu && sheet.MenuButton.Visible, "friends toggle: Block / Report (#44) live in the \"···\" menu");
            Check(sheet.Body.Size.X >= 639f && sheet.Body.Size.Y > 300f && sheet.AvatarLayer.Size.X >= 120f,
                  $"friends toggle: the body and the avatar are laid out from the start (body {sheet.Body.Size}, avatar {sheet.AvatarLayer.Size})");

            // The current hook is kept in echo so it can be put back. The replacement calls the
            // delivery callback before it returns, so the answer arrives while the send is still
            // running.
            Func<string, string, Action<NakamaResponse>, bool> echo = NetworkService.FriendRpcForTest;
            NetworkService.FriendRpcForTest = (m, p, d) =>
            {
                d(new NakamaResponse(NakamaFailure.None, "{\"is_friend\":false,\"count\":0}"));
                return true;
            };
            var content = PlayerCardSheet.Open(host, new PlayerCardSeed(AnnId, "Ann"));
            await WaitFrames(1);
            // Putting the hook back after one frame sends every later request to the recorded list
            // again.
            NetworkService.FriendRpcForTest = echo;
            Check(!content.Loading && !content.LoadFailed && content.Body.Status == null && content.Card != null,
                  "friends toggle: an answer that comes back inside the send still clears \"Loading…\"");
            content.QueueFree();

            _friendCalls.Clear();
            // The label and IsFriend are checked before any reply is delivered, so they show the
            // optimistic state.
            FriendButton(sheet).EmitSignal(BaseButton.SignalName.Pressed);
            Check(sheet.CtaLabel == "✓ Added" && sheet.IsFriend == true, "friends toggle: the tap shows \"✓ Added\" at once");
            Check(_friendCalls.Count == 1 && _friendCalls[0].Item1 == "friend_add"
                  && _friendCalls[0].Item2 == Friends.UserIdPayload(AnnId), "friends toggle: ...and sends friend_add for Ann's id");
            FriendButton(sheet).EmitSignal(BaseButton.SignalName.Pressed);
            // The first call still has no reply, so this tap runs into the in-flight guard.
            Check(_friendCalls.Count == 1, "friends toggle: a second tap while the first is in flight sends nothing");
            _friendCalls[0].Item3(new NakamaResponse(NakamaFailure.None, "{\"is_friend\":true,\"count\":1}"));
            Check(sheet.IsFriend == true && Friends.IsFriend(AnnId) == true, "friends toggle: the server's yes is remembered");

            // A settled friend's card has no action left on its button, so a tap sends nothing.
            _friendCalls.Clear();
            FriendButton(sheet).EmitSignal(BaseButton.SignalName.Pressed);
            Check(_friendCalls.Count == 0 && sheet.IsFriend == true, "friends toggle: tapping the quiet \"✓ Added\" does nothing");

            // Unfollowing is in the "···" menu with Block and Report.
            sheet.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
            // If the menu or its item is missing, the press is skipped and the next check fails.
            if (sheet.Overlay is PlayerCardMenu menu && menu.Item("Remove friend") is { } remove)
                remove.EmitSignal(BaseButton.SignalName.Pressed);
            Check(_friendCalls.Count == 1 && _friendCalls[0].Item1 == "friend_remove" && sheet.CtaLabel == "+ Add Friend",
                  "friends toggle: \"···\" → Remove friend unfollows, no confirm");
            _friendCalls[0].Item3(new NakamaResponse(NakamaFailure.None, "{\"is_friend\":false,\"count\":0}"));
            Check(Friends.IsFriend(AnnId) == false, "friends toggle: the unfollow is remembered");

            _friendCalls.Clear();
            FriendButton(sheet).EmitSignal(BaseButton.SignalName.Pressed);
            // A Network failure reply makes the card undo its optimistic "✓ Added" and show the
            // toast.
            _friendCalls[0].Item3(new NakamaResponse(NakamaFailure.Network, "offline"));
            Check(sheet.CtaLabel == "+ Add Friend" && sheet.IsFriend == false && InfoToast.CurrentText == "Couldn't reach the server. Try again.",
                  $"friends toggle: a failed add goes back to \"+ Add Friend\" with a quiet toast (toast \"{InfoToast.CurrentText}\")");
            // The sheet is redrawn and given one frame, so the undone state is drawn at least
            // once.
            sheet.QueueRedraw();
            await WaitFrames(1);

            // A reopened card shows what the client already remembers.
            Friends.Remember(AnnId, true);
            // Remember set the stored flag directly, so this card can show "✓ Added" before any
            // reply is delivered.
            var again = PlayerCardSheet.Open(host, new PlayerCardSeed(AnnId, "Ann"));
            await WaitFrames(1);
            Check(again.CtaLabel == "✓ Added", "friends toggle: a reopened card shows \"✓ Added\" before the server answers");
            again.QueueFree();
        }
        finally
        {
            host.QueueFree();
            // Two frames let the queued frees finish before the next test runs.
            await WaitFrames(2);
        }
    }
}
