/*
 * Tests inbox friend_add messages: one server message is parsed, its client-built title, body and
 * row preview are checked, and then the inbox drawer is opened three times, each time in a
 * throwaway host. The three rounds test tapping the row body, the row avatar and the avatar inside
 * the open message. A hook records each friend RPC with its callback so the test can inspect the
 * payload and finish the call by hand. The file also holds a frame-polling wait and a fake invite
 * server that logs calls in _inviteCalls and reports _inviteDuelStatus.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	// Inbox: a "X added you as a friend" message's row and open message offer View profile / Add back.
	private async Task CheckInboxFriendAddOpens()
	{
		MotionSettings.ReducedMotion = true;
		// The inbox and friend list are reset so state left by earlier checks cannot decide these
		// results.
		InboxClient.ResetForTest();
		Friends.Clear();

		InboxMessage friend = InboxClient.Parse("{\"messages\":[{\"id\":\"f1\",\"title\":\"Sam added you as a friend\",\"body\":\"Tap to see their card.\",\"kind\":\"friend_add\",\"sender_user_id\":\"00000000-0000-4000-8000-000000000a11\",\"sender_username\":\"Sam\",\"created_ms\":2000}]}")[0];
		Check(friend.IsFriendAdd,
			"inbox friend_add: the server's message parses as a friend_add");
		// Each hooked friend RPC is stored together with its callback. The hook returns true and
		// never answers, so a call stays pending until the test invokes its done.
		var rpcCalls = new List<(string rpc, string payload, Action<NakamaResponse> done)>();
		NetworkService.FriendRpcForTest = (rpc, payload, done) =>
		{
			rpcCalls.Add((rpc, payload, done));
			return true;
		};
		OnlineEconomy.RpcForTest = null;

		// The client owns the words now: the row previews the player's name and shows no payload;
		// the open message says what happened and points at the two actions below it.
		string friendBody = InboxClient.DisplayBody(friend);
		Check(friendBody == "Sam added you as a friend. Add them back to play together, or " +
				"view their profile." && InboxClient.DisplayTitle(friend) == "Sam added you as a friend",
			$"inbox friend_add: the client builds the words (\"{friendBody}\")");
		Check(!InboxDrawer.PreviewLines(friend).Any(l => l.Contains("Tap to see their card")) && InboxDrawer.PreviewLines(friend).Length >= 1,
			"inbox friend_add: the row preview never says \"Tap to see their card\"");

		// Three passes: tapping the row body; tapping the avatar in the row; tapping the avatar
		// in the open message.
		for (int round = 0; round < 3; round++)
		{
			// Each round sets the one message again and builds a new 720x1280 host, so each round
			// starts from its own drawer.
			InboxClient.SetForTest(new[] { friend });
			var host = new Control { Name = "InboxFriendHost", Size = new(720, 1280) };
			AddChild(host);
			var drawer = InboxDrawer.Open(host);
			// One frame passes so the drawer can enter the tree before SettleDrawer runs and
			// buttons are pressed.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			SettleDrawer(drawer);

			if (round == 0) // tap the row body: it opens the message, it does not reply
			{
				drawer.ButtonNamed("Msg0").EmitSignal(BaseButton.SignalName.Pressed);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Check(drawer.OpenId == "f1" && !HasCardOpen(host) && !InboxClient.IsUnread(friend),
					"inbox friend_add: tapping the row opens the message (read), not the player card");
				Check(drawer.ButtonNamed("ViewProfileBtn") is { Visible: true } &&
						drawer.ButtonNamed("AddBackBtn") is { Visible: true } &&
						drawer.ActionText == "Reply",
					"inbox friend_add: the open message shows View profile and Add back");

				var addBack = drawer.ButtonNamed("AddBackBtn");
				Check(drawer.AddBackState == "Add back",
					$"inbox friend_add: Add back reads \"{drawer.AddBackState}\"");
				addBack.EmitSignal(BaseButton.SignalName.Pressed);
				// The most recent friend_add call is used, and its payload must match the sender's
				// user id payload.
				var addCall = rpcCalls.LastOrDefault(c => c.rpc == "friend_add");
				Check(addCall.payload == Friends.UserIdPayload(friend.SenderUserId) && drawer.AddBackState == "Requested",
					$"inbox friend_add: Add back sends friend_add and reads \"{drawer.AddBackState}\" while pending");
				// The pending call is completed with an ok response. Only after this should the
				// button read "Friends" and the sender count as a friend.
				addCall.done(new NakamaResponse(NakamaFailure.None, "{\"ok\":true}"));
				Check(drawer.AddBackState == "Friends" && Friends.IsFriend(friend.SenderUserId) == true,
					$"inbox friend_add: once added it reads \"{drawer.AddBackState}\" (they added you first)");
				// The friend list is cleared again so the sender is not a friend in the later
				// rounds.
				Friends.Clear();

				drawer.ButtonNamed("ViewProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				var viewCard = host.GetChildren().OfType<PlayerCardSheet>().FirstOrDefault();
				Check(viewCard != null && viewCard.Seed.UserId == friend.SenderUserId && viewCard.Seed.Name == "Sam",
					"inbox friend_add: View profile opens the sender's player card");
			}
			else if (round == 1) // tap the avatar in the message row: it opens the card
			{
				drawer.ButtonNamed("RowAvatar0").EmitSignal(BaseButton.SignalName.Pressed);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Check(HasCardOpen(host) && drawer.OpenId == null,
					"inbox friend_add: tapping the avatar in the row opens the card");
			}
			else // tap the avatar in the open message
			{
				drawer.ButtonNamed("Msg0").EmitSignal(BaseButton.SignalName.Pressed);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				drawer.ButtonNamed("OpenAvatarBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Check(HasCardOpen(host),
					"inbox friend_add: tapping the avatar in the open message opens the card");
			}

			// The children are copied with ToList before QueueFree is called on each card.
			foreach (var child in host.GetChildren().OfType<PlayerCardSheet>().ToList())
			{
				child.QueueFree();
			}

			// The drawer may already be invalid by this point, so it is freed only if it still
			// exists.
			if (GodotObject.IsInstanceValid(drawer))
			{
				drawer.QueueFree();
			}
			host.QueueFree();
			// One frame is awaited so the queued frees run before the next round adds its host.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	/// <summary>
	/// Checks done once per frame, for at most max frames, and returns the last result. With the
	/// default of 600, a condition that never holds gives false after 600 frames.
	/// </summary>
	private async Task<bool> WaitUntil(Func<bool> done, int max = 600)
	{
		for (int i = 0; i < max && !done(); i++)
		{
			await WaitFrames(1);
		}

		return done();
	}

	/// <summary>
	/// Logs every call, then answers by name and returns false for any other rpc. With holdCreate
	/// set, arena_create_duel still returns true but never calls done, so creation stays pending.
	/// </summary>
	private Func<string, string, Action<NakamaResponse>, bool> InviteServer(bool holdCreate = false)
		=> (rpc, payload, done) =>
		{
			_inviteCalls.Add((rpc, payload));
			switch (rpc)
			{
				case "arena_create_duel":
					if (!holdCreate)
					{
						done(new NakamaResponse(NakamaFailure.None,
							"{\"duel_id\":\"inv1\",\"code\":\"4821\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"expires_at\":1700000000,\"tickets\":1}"));
					}
					return true;
				case "arena_get_duel":
					// The two player names are sent only once the status is no longer
					// "waiting_for_opponent".
					string names = _inviteDuelStatus == "waiting_for_opponent"
						? ""
						: ",\"you_name\":\"Me\",\"opponent_name\":\"BoltFox\"";
					done(new NakamaResponse(NakamaFailure.None,
						$"{{\"duel_id\":\"inv1\",\"code\":\"4821\",\"status\":\"{_inviteDuelStatus}\",\"best_of\":3,\"round_level_ids\":[1,2,3]{names}}}"));
					return true;
				default:
					return false;
			}
		};

	/// <summary>
	/// Counts the logged calls whose name equals rpc.
	/// </summary>
	private int InviteCallCount(string rpc) => _inviteCalls.Count(c => c.Rpc == rpc);

	// What the invite server below was asked, and the status its arena_get_duel reports.
	private readonly List<(string Rpc, string Payload)> _inviteCalls = new();
	private string _inviteDuelStatus = "waiting_for_opponent";
}
