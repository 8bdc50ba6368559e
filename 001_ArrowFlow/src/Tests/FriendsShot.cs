/*
 * Drives the friends UI through scripted states and saves a PNG of the viewport after each one,
 * once with the light palette and once with the dark. Network access goes through test hooks. User
 * lookups are declined, and friend RPCs answer with canned JSON while the shared `online` flag is
 * set. When the flag is cleared, the friend hook returns false, which simulates an unavailable
 * server. For each palette the code fills a league screen with a fake ladder, taps one row to open
 * the card and presses its friend button, then taps again while offline. It then opens the same
 * opponent from an arena result panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>Captures the friends drawer's card-originated states: a stranger's public
/// profile with the Add button, then the same drawer with Friends displayed.</summary>
public partial class FriendsShot : Node
{
	/// <summary>
	/// `_Ready` cannot await, so Run's task is started and dropped; its later steps resume on timer
	/// signals in following frames.
	/// </summary>
	public override void _Ready() => Run();

	private const string AnnId = "00000000-0000-4000-8000-000000000a11";

	private async Task Run()
	{
		// Each user argument is split at its first '=' only, so "out=D:/a=b" maps out to "D:/a=b".
		// Arguments without '=' are dropped, and a repeated key makes ToDictionary throw.
		var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0], p => p[1]);
		string outDir = args.GetValueOrDefault("out",
			"C:/" + "Users/devuser/Dropbox/ArrowFlow-dev-shots/friends-drawer");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		await Wait(0.5);

		// The hook closure captures this flag, so changing it between steps changes how the next
		// card request is answered.
		bool online = true;
		NetworkService.GetUsersForTest = (_, _) => false;
		NetworkService.FriendRpcForTest = (rpc, _, done) =>
		{
			if (!online) return false;   // simulate an unavailable server
			// The "player_card" RPC gets a stranger's card with is_friend false. Any other RPC,
			// such as the one sent by the friend button, gets is_friend true with count 1.
			done(new NakamaResponse(NakamaFailure.None, rpc == "player_card"
				? $"{{\"user_id\":\"{AnnId}\",\"username\":\"AnnaBanana\",\"avatar_url\":\"avatar:{FlagAvatar.Catalog[0].AvatarId}|frame:orbit\",\"country\":\"DE\",\"level\":142,\"tier\":\"gold\",\"rank\":3,\"online\":true,\"is_friend\":false,\"is_self\":false}}"
				: "{\"is_friend\":true,\"count\":1}"));
			return true;
		};
		try
		{
			foreach (bool dark in new[] { false, true })
			{
				RouteStyle.ApplyPalette(dark);
				string theme = dark ? "dark" : "light";
				// Friends are cleared so the dark pass again starts from a stranger; otherwise its
				// first shot would not show the Add state.
				Friends.Clear();
				online = true;
				var screen = new LeagueScreen { PollSender = _ => false };
				AddChild(screen);
				await Wait(0.3);
				screen.InjectForTest(LiveLeague.Parse(Ladder()));
				await Wait(0.4);
				// The search is recursive and includes nodes added at runtime (owned is false);
				// First throws if no row is named AnnaBanana.
				var row = screen.LiveScroll.FindChildren("*", "", true, false).OfType<LeagueRow>()
					.First(r => r.Entry.Name == "AnnaBanana");
				var sheet = row.Tap(row.GetGlobalRect().GetCenter());
				await Wait(0.8);
				Save(outDir, "card_add_" + theme);
				sheet.GetNode<Button>("FriendBtn").EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.3);
				Save(outDir, "card_friends_" + theme);
				sheet.QueueFree();
				await Wait(0.2);
				// With the flag off, the hook returns false, so this second tap captures the
				// card's unavailable state.
				online = false;
				var offline = row.Tap(row.GetGlobalRect().GetCenter());
				await Wait(0.8);
				Save(outDir, "card_offline_" + theme);
				offline.QueueFree();
				screen.QueueFree();
				await Wait(0.3);

				// Arena result panel: opponent chip, then the card.
				ArenaMatch g = ArenaMatch.Begin("d-shot", "0042", 3, true, null);
				g.ApplyServerState(new ArenaDuelBody
				{
					Status = "active", RoundLevelIds = new List<int> { 1, 10, 33 },
					YouName = "Ada", OpponentName = "AnnaBanana",
					YouCountry = "US", OpponentCountry = "DE",
				});
				g.SetRoundInProgress(0);
				var panel = new ArenaRoundResultPanel();
				AddChild(panel);
				panel.ConfigureProgress(g, 41.2);
				await Wait(0.4);
				Save(outDir, "arena_chip_" + theme);
				// The flag is set again before the opponent card opens, so the arena card loads
				// the canned profile.
				online = true;
				panel.OpenOpponentCard();
				await Wait(0.8);
				Save(outDir, "arena_card_" + theme);
				panel.QueueFree();
				ArenaMatch.Cancel();
				await Wait(0.3);
			}
		}
		finally
		{
			// The hooks are static, so they are reset in finally; this keeps them from outliving
			// the run even when a step throws.
			NetworkService.FriendRpcForTest = null;
			NetworkService.GetUsersForTest = null;
			Friends.Clear();
		}
		GD.Print("FRIENDS SHOTS SAVED to " + outDir);
		GetTree().Quit(0);
	}

	/// <summary>
	/// Builds a league JSON with five rows ranked 1 to 5 in array order. The "own" entry repeats
	/// row index 3, so Me appears at rank 4.
	/// </summary>
	private static string Ladder()
	{
		var rows = new (string nm, int sc, bool on)[]
		{
			("Grimbold", 940, false), ("Zed", 880, true), ("AnnaBanana", 700, true),
			("Me", 410, false), ("Quill", 90, false),
		};
		// Rank and score are written as quoted strings, and only "Me" gets is_self true. For
		// example, Mk(2) yields rank "3", username AnnaBanana, score "700" and online true.
		string Mk(int i) => "{\"rank\":\"" + (i + 1) + "\",\"username\":\"" + rows[i].nm + "\",\"score\":\"" + rows[i].sc
			+ "\",\"is_self\":" + (rows[i].nm == "Me" ? "true" : "false") + ",\"online\":" + (rows[i].on ? "true" : "false") + "}";
		return "{\"tier\":\"gold\",\"cycle_end\":4102444800,\"records\":[" + string.Join(",", rows.Select((_, i) => Mk(i))) + "],\"own\":" + Mk(3) + "}";
	}

	/// <summary>
	/// Waiting on a scene-tree timer lets frames render before each Save reads the viewport.
	/// </summary>
	private async Task Wait(double seconds) =>
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	private void Save(string dir, string name) =>
		GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
}
