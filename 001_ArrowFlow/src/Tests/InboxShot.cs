/*
 * Captures inbox screenshots for a developer check: it resizes the window, loads the home screen,
 * and drives the profile popup and inbox drawer by emitting button Pressed signals. It saves a
 * viewport PNG after each step. All inbox traffic goes through OnlineEconomy.RpcForTest, which is
 * swapped for a delegate that answers at once with a prepared JSON body, and InboxClient is reset
 * before each drawer opening so the drawer refetches. The whole sequence runs once for the light
 * palette and once for the dark one, and the original delegate is restored in the finally block.
 */
using System.Linq;
using Godot;

namespace ArrowFlow.Tests;

using Core;
using Gameplay;
using UI;
using static UI.RouteStyle;

//probe:headful
/// screenshot-wired dev check for the notifications inbox (opt-in, never part of
/// the release suite): renders the top bar with the unread dot, the popup with
/// its inbox button, and the drawer with a populated list, saving dev-shots PNGs.
/// the server round trip is stubbed to canned bodies. run with ArrowFlow.tscn
/// --scene res://tests/InboxShot.tscn -- out=<dir>.
public partial class InboxShot : Godot.Node
{
	public override void _Ready() => Run();

	/// <summary>
	/// Builds the inbox_sync reply by hand from the sample records; only newlines in the body are
	/// escaped, to \n, and every other field is inserted as written.
	/// </summary>
	static string Json(InboxMessage[] messages) => "{\"messages\":[" + string.Join(",", messages.Select(m =>
		$"{{\"id\":\"{m.Id}\",\"title\":\"{m.Title}\",\"body\":\"{m.Body.Replace("\n", "\\n")}\",\"created_ms\":{m.CreatedMs}}}")) + "]}";

	async System.Threading.Tasks.Task Run()
	{
		// Each user arg is split at its first '=' only, so "out=a=b" gives key out with value
		// "a=b"; args without '=' are dropped, and a repeated key makes ToDictionary throw.
		var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0], p => p[1]);
		string outDir = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/inbox");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		// A fixed portrait window makes every shot the same size.
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		await Wait(0.5);
		long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// Timestamps sit 20 minutes, 3 hours and 2 days before now, and the array is not in id
		// order.
		InboxMessage[] sample = {
			new InboxMessage("b", "Tip: hearts and shields", "In Hardcore, each mistake costs a heart. A shield blocks one mistake. Hearts come back over time.", now - 1200000, 0, "", "", "", "", 0, 0, 0, false, "", "", false),
			new InboxMessage("a", "Welcome to gartaVan!", "Tap arrows that have a clear path off the board. Clear every arrow to win. Have fun!", now - 10800000, 0, "", "", "", "", 0, 0, 0, false, "", "", false),
			new InboxMessage("c", "Your first league week", "Every level you clear earns medals for the Weekly League. Top 3 move up, and the top 10 win coins.", now - 172800000, 0, "", "", "", "", 0, 0, 0, false, "", "", false)};
		string body = Json(sample);
		// The current delegate is kept so the finally block can put it back even if a step throws.
		System.Func<string, string, System.Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
		try
		{
			foreach (bool dark in new[] { false, true })
			{
				ApplyPalette(dark);
				string theme = dark ? "dark" : "light";
				// This delegate calls done synchronously with the same list body for any rpc name,
				// but returns true only for "inbox_sync".
				OnlineEconomy.RpcForTest = (rpc, _, done) =>
				{
					done(new NakamaResponse(NakamaFailure.None, body));
					return rpc == "inbox_sync";
				};
				InboxClient.ResetForTest();
				// The client is seeded with the samples before the home screen exists, so the
				// first shot can show the unread dot.
				InboxClient.SetForTest(sample);

				var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
				AddChild(home);
				await Wait(0.8);
				Save(outDir, "home_dot_" + theme);

				//popup opens
				home.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "popup_" + theme);

				// ProfilePopup.Open is read only after ProfileBtn was pressed and the wait has
				// passed.
				ProfilePopup.Open.GetNode<Button>("InboxBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.8);
				Save(outDir, "list_" + theme);

				//delete a message, undo it, open another one
				InboxDrawer.Current.ButtonNamed("Trash2").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.4);
				Save(outDir, "undo_" + theme);
				InboxDrawer.Current.ButtonNamed("UndoBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.2);
				InboxDrawer.Current.ButtonNamed("Msg1").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "message_" + theme);

				//close drawer and popup: no unread, no dot
				Close();
				await Wait(0.5);
				Save(outDir, "home_read_" + theme);

				//a gift message: unclaimed, then claimed
				string giftBody = "{\"messages\":[{\"id\":\"w\",\"title\":\"Welcome to gartaVan!\",\"body\":\"Tap arrows that have a clear path off the board. "
					+ $"Clear every arrow to win. Have fun!\",\"created_ms\":{now - 60000},\"gift\":{{\"coins\":10,\"claimed\":false}}}}]}}";
				// The wallet coins are the current balance plus the gifted 10, so the reply
				// matches the claim.
				string claimBody = $"{{\"coins\":10,\"already_claimed\":false,\"wallet\":{{\"coins\":{Progress.Instance.Coins + 10},\"hearts\":3,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0}}}}";
				OnlineEconomy.RpcForTest = (rpc, _, done) =>
				{
					done(new NakamaResponse(NakamaFailure.None, rpc == "inbox_claim" ? claimBody : giftBody));
					return true;
				};
				// Resetting the client makes InboxDrawer.Open fetch through the new delegate
				// instead of reusing the earlier list.
				InboxClient.ResetForTest();
				InboxDrawer.Open(home);
				await Wait(0.8);
				Save(outDir, "gift_list_" + theme);
				InboxDrawer.Current.ButtonNamed("Msg0").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "gift_unclaimed_" + theme);
				InboxDrawer.Current.ButtonNamed("ClaimBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "gift_claimed_" + theme);
				Close();
				await Wait(0.5);

				//an item gift: unclaimed, then claimed
				string itemBody = "{\"messages\":[{\"id\":\"g\",\"title\":\"Neon Pink is here!\",\"body\":\"The first 500 players to claim it get "
					+ $"the Neon Pink skin. Thanks for playing!\",\"created_ms\":{now - 60000},\"gift\":{{\"coins\":50,\"item\":{{\"kind\":\"skin\",\"id\":\"neon-pink\"}},\"claimed\":false}}}}]}}";
				// The claim reply adds 50 coins to the current balance and lists neon-pink under
				// owned.
				string itemClaim = $"{{\"coins\":50,\"item\":{{\"kind\":\"skin\",\"id\":\"neon-pink\"}},\"already_claimed\":false,\"wallet\":{{\"coins\":{Progress.Instance.Coins + 50},"
					+ "\"hearts\":3,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0},\"owned\":[{\"kind\":\"skin\",\"item_id\":\"neon-pink\",\"purchased_at\":1,\"refundable_until\":0}]}";
				OnlineEconomy.RpcForTest = (rpc, _, done) =>
				{
					done(new NakamaResponse(NakamaFailure.None, rpc == "inbox_claim" ? itemClaim : itemBody));
					return true;
				};
				InboxClient.ResetForTest();
				InboxDrawer.Open(home);
				await Wait(0.8);
				InboxDrawer.Current.ButtonNamed("Msg0").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "item_gift_unclaimed_" + theme);
				InboxDrawer.Current.ButtonNamed("ClaimBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "item_gift_claimed_" + theme);
				Close();
				await Wait(0.5);

				// An empty server-owned list is passed to Cosmetics once the item claim has been
				// shot.
				Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());

				//markup rendering: approved markup renders inline (bullets, bold,
				//a link), anything else verbatim.
				var markup = new Godot.Collections.Dictionary
				{
					["messages"] = new Godot.Collections.Array
					{
						new Godot.Collections.Dictionary
						{
							["id"] = "m",
							["title"] = "Weekend event: **not bold** here",
							["created_ms"] = now - 60000,
							["body"] = "Hello **team**, this weekend is *double coins* for everyone.\n- Play any level\n- Clear it **without a mistake**\n- Read the [full rules](https://studio.example/news) on our site\n\n[b]This stays as typed[/b] and so does [a link](http://not-https.example)."
						}
					}
				};
				// Godot's serializer is used here because this body holds quotes and newlines that
				// the hand-built strings above would not escape.
				string markupBody = Godot.Json.Stringify(markup, "", true, false);
				OnlineEconomy.RpcForTest = (rpc, _, done) =>
				{
					done(new NakamaResponse(NakamaFailure.None, markupBody));
					return true;
				};
				InboxClient.ResetForTest();
				InboxDrawer.Open(home);
				await Wait(0.8);
				InboxDrawer.Current.ButtonNamed("Msg0").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.5);
				Save(outDir, "markup_" + theme);

				//empty state
				Close();
				await Wait(0.5);
				OnlineEconomy.RpcForTest = (rpc, _, done) =>
				{
					done(new NakamaResponse(NakamaFailure.None, "{\"messages\":[]}"));
					return true;
				};
				InboxClient.ResetForTest();
				InboxDrawer.Open(home);
				await Wait(0.8);
				Save(outDir, "empty_" + theme);
				Close();
				await Wait(0.3);
				// The home screen is freed and the loop waits, so the next palette pass starts
				// from a fresh instance.
				home.QueueFree();
				await Wait(0.3);
			}
		}
		finally
		{
			//restore the stub
			OnlineEconomy.RpcForTest = rpcBefore;
			// Resetting here drops any messages left over from the last pass.
			InboxClient.ResetForTest();
		}
		GD.Print("INBOX SHOTS SAVED to " + outDir);
		// The tree quits only after both palette passes and the restore have run.
		GetTree().Quit();
	}

	/// close whatever drawer instance is current by feeding it Escape twice.
	static void Close()
	{
		// One pressed Escape event is reused for both calls.
		var e = new InputEventKey { Keycode = Key.Escape, Pressed = true };
		InboxDrawer d = InboxDrawer.Current;
		// Both presses go to the drawer that was current on entry; if no drawer is open, nothing
		// happens.
		d?._UnhandledKeyInput(e);
		d?._UnhandledKeyInput(e);
	}

	/// <summary>
	/// Passing true lets the timer run while the tree is paused.
	/// </summary>
	async System.Threading.Tasks.Task Wait(double seconds) =>
		await ToSignal(GetTree().CreateTimer(seconds, true), SceneTreeTimer.SignalName.Timeout);

	void Save(string dir, string name)
	{
		// The grab returns the last rendered frame, which is why each Save follows a Wait.
		var img = GetViewport().GetTexture().GetImage();
		img.SavePng(dir + "/" + name + ".png");
	}
}
