/*
 * Captures PNG frames of the league screen, first in the light palette and then in the dark one.
 * It stubs the halving RPC, the user lookup and the digit clock, mounts a LeagueScreen and injects
 * a twelve-row ladder. It then answers the screen's poll with an updated ladder and saves frames
 * at chosen clock offsets. The fields hold the starting ladder as three parallel arrays plus the
 * frozen clock value, and LadderJson turns rows into JSON for both ladders. A finally block
 * restores every hook before the tree quits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

// Visual gate for the live ladder: odometer digits for the rank and score
// readouts, a rerank when two players swap places, and an online dot next to
// each avatar. The halving RPC and the avatar lookup answer from stubs, and the
// digit clock is driven by hand so every captured frame is deterministic.
public partial class LiveLadderShot : Node
{
	/// <summary>
	/// Clock value handed to FlipDigits while the shots run; it moves only when Run assigns it, so
	/// animation progress is set by hand rather than by real time.
	/// </summary>
	private double _now = 100;

	private static readonly string[] Names = new string[12]
	{
		"CalmHeron2217", "Later Please", "BOLD-PEBBLE", "Keeper of the Kettle", "Zed", "MapleFox", "quietstorm", "Nova", "Bex", "Tilly",
		"Orbit", "Wren"
	};

	private static readonly long[] Before = new long[12]
	{
		350L, 320L, 100L, 70L, 60L, 55L, 40L, 32L, 25L, 20L,
		12L, 8L
	};

	private static readonly bool[] Online = new bool[12]
	{
		true, false, true, true, false, false, true, false, false, true,
		false, false
	};

	private const string AvatarUsersJson = "{\"users\":[{\"username\":\"CalmHeron2217\",\"avatar_url\":\"avatar:03\"},{\"username\":\"BOLD-PEBBLE\",\"avatar_url\":\"avatar:08\"},{\"username\":\"Zed\",\"avatar_url\":\"avatar:11\"},{\"username\":\"MapleFox\",\"avatar_url\":\"avatar:06\"},{\"username\":\"Nova\",\"avatar_url\":\"avatar:01\"}]}";

	public override void _Ready()
	{
		Run();
	}

	private async Task Run()
	{
		// Parses user args of the form key=value: arguments without '=' are dropped, values keep
		// any later '=', and a repeated key makes ToDictionary throw.
		Dictionary<string, string> kv = Godot.OS.GetCmdlineUserArgs().Select((string a) => a.Split('=', 2)).Where((string[] p) => p.Length == 2)
			.ToDictionary((string[] p) => p[0], (string[] p) => p[1]);
		string outDir = kv.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/live-ladder");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		await Wait(0.5);
		// The previous RPC hook and clock are kept so the finally block can put them back.
		Func<string, string, Action<NakamaResponse>, bool> originalRpc = OnlineEconomy.RpcForTest;
		Func<double> clockBefore = FlipDigits.NowSec;
		HalvingClient.ResetForTest();
		OnlineEconomy.RpcForTest = delegate (string rpc, string _, Action<NakamaResponse> done)
		{
			// Only get_halving gets a canned reply; any other name returns false without calling
			// done.
			if (!(rpc != "get_halving"))
			{
				done(new NakamaResponse(NakamaFailure.None, "{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100,\"clears\":1040,\"clears_into_era\":1040,\"clears_to_next\":1060,\"final\":false,\"next_reset\":" + DateTimeOffset.UtcNow.AddDays(6.0).ToUnixTimeSeconds() + ",\"miners\":[],\"own\":null}"));
				return true;
			}
			return false;
		};
		// Ignores the requested names and always answers with the same five users, so the other
		// seven ladder names get no avatar entry.
		NetworkService.GetUsersForTest = (IReadOnlyList<string> _, Action<NakamaResponse> done) =>
		{
			done(new NakamaResponse(NakamaFailure.None, AvatarUsersJson));
			return true;
		};
		FlipDigits.NowSec = () => _now;
		try
		{
			bool[] array = new bool[2] { false, true };
			foreach (bool dark in array)
			{
				RouteStyle.ApplyPalette(dark);
				string theme = (dark ? "dark" : "light");
				Action<NakamaResponse> answer = null;
				LeagueScreen screen = new LeagueScreen
				{
					PollSender = delegate(Action<NakamaResponse> done)
					{
						answer = done;
						return true;
					}
				};
				AddChild(screen);
				await Wait(0.3);
				// Zips the three arrays by index, so they must stay the same length.
				List<(string Name, long Score, bool Online)> start = Names.Select((string n, int i) => (Name: n, Score: Before[i], Online: Online[i])).ToList();
				screen.InjectForTest(LiveLeague.Parse(LadderJson(start)));
				await Wait(0.5);
				Save(outDir, "online_dots_" + theme);
				List<(string Name, long Score, bool Online)> updated = start.ToList();
				// Only two rows really change: CalmHeron2217 goes from 350 to 362, and Zed goes
				// from 60 to 75 and comes online. After the swap Zed sits at index 3 (rank 4)
				// above Keeper of the Kettle at 70, which is the rerank being captured. Rows 2 and
				// 3 are rewritten with their starting values.
				updated[0] = (Name: Names[0], Score: 362L, Online: true);
				updated[4] = (Name: Names[4], Score: 75L, Online: true);
				updated[3] = (Name: Names[3], Score: 70L, Online: true);
				(updated[3], updated[4]) = (updated[4], updated[3]);
				updated[2] = (Name: Names[2], Score: 100L, Online: true);
				double t0 = _now;
				// answer stays null until the screen calls PollSender, so this 13-second poll tick
				// has to cause that call before answer is invoked below.
				screen.TickPollForTest(13.0);
				answer(new NakamaResponse(NakamaFailure.None, LadderJson(updated)));
				await Wait(0.15);
				// Offsets are measured from t0; the real-time waits only let frames render at each
				// frozen clock value.
				_now = t0 + 0.1;
				await Wait(0.15);
				Save(outDir, "flip_a_" + theme);
				_now = t0 + 0.19;
				await Wait(0.15);
				Save(outDir, "flip_b_" + theme);
				_now = t0 + 0.2;
				await Wait(0.15);
				Save(outDir, "slide_mid_" + theme);
				_now = t0 + 0.6;
				await Wait(0.3);
				Save(outDir, "gain_" + theme);
				// Freeing the screen and waiting lets the next palette pass start with a fresh
				// screen.
				screen.QueueFree();
				await Wait(0.2);
			}
		}
		finally
		{
			OnlineEconomy.RpcForTest = originalRpc;
			NetworkService.GetUsersForTest = null;
			FlipDigits.NowSec = clockBefore;
			HalvingClient.ResetForTest();
		}
		GD.Print("LIVE LADDER SHOTS SAVED to " + outDir);
		GetTree().Quit();
	}

	private static string LadderJson(IReadOnlyList<(string Name, long Score, bool Online)> rows, string self = "Later Please")
	{
		string Row(int i) => $"{{\"rank\":\"{i + 1}\",\"username\":\"{rows[i].Name}\",\"score\":\"{rows[i].Score}\",\"is_self\":{((rows[i].Name == self) ? "true" : "false")},\"online\":{(rows[i].Online ? "true" : "false")}}}";
		// Row(index) for own needs self to be present in rows, because FindIndex gives -1
		// otherwise and rows[-1] throws. Here Later Please is at index 1, so own reports rank 2.
		int index = rows.ToList().FindIndex(r => r.Name == self);
		return string.Join("", "{\"tier\":\"bronze\",\"cycle_end\":", DateTimeOffset.UtcNow.AddDays(5.0).AddHours(16.0).ToUnixTimeSeconds(), ",\"records\":[", string.Join(",", rows.Select((r, i) => Row(i))), "],\"own\":", Row(index), ",\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}");
	}

	private async Task Wait(double seconds)
	{
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
	}

	private void Save(string dir, string name)
	{
		GetViewport().GetTexture().GetImage()
			.SavePng(dir + "/" + name + ".png");
	}
}
