// Visual proof for the league (i) info sheet and the daily, hearts-in-run and
// founder-badge sheets over the league info row, in both palettes at 1x
// AND 1.5x — theme and content scale must not matter. Renders in an
// off-screen SubViewport.
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class DrawersInfoShot : Node
{
	public override void _Ready() => Run();

	private static readonly Vector2I Base = new(720, 1280);

	private static string LiveJson()
	{
		var names = new[]
		{
			"BrightFinch2817", "Later Please", "BOLD-PEBBLE", "Hammerly", "Zed",
			"Mango", "Quill", "Nia", "Otto", "Pip", "Rex", "Ivy"
		};
		// The self row is index 1, matching the "own" block (rank 2, score 420-31=389). Scores
		// fall by 31 per rank: 420, 389 ... 79 for the 12th.
		string Row(string n, int i) => "{\"rank\":\"" + (i + 1) + "\",\"username\":\"" + n + "\",\"score\":\"" + (420 - i * 31) + "\",\"is_self\":" + (i == 1 ? "true" : "false") + "}";
		// min_ranked=10 over 12 records: the top 10 are ranked, the 2 below
		// are unranked.
		string json = "{\"tier\":\"silver\",\"cycle_end\":"
			+ DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds()
			+ ",\"records\":[" + string.Join(",", names.Select(Row)) + "],"
			+ "\"own\":{\"rank\":\"2\",\"username\":\"Later Please\",\"score\":\"389\",\"is_self\":true},"
			+ "\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[250,165,125,50,42,33,27,22,18,16]}}";
		return json;
	}

	private async Task Run()
	{
		var args = OS.GetCmdlineUserArgs()
			.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
		string outDir = args.GetValueOrDefault("out",
			"C:/Users/builder/Dropbox/ArrowFlow-dev-shots/drawers-info");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		// Forced off so the fade and slide tweens play and the fixed waits below land after them.
		MotionSettings.ReducedMotion = false;
		bool wasDark = RouteStyle.IsDark;

		foreach (bool dark in new[] { false, true })
		{
			RouteStyle.ApplyPalette(dark);
			foreach (float scale in new[] { 1f, 1.5f })
				await Shoot(outDir, $"{(dark ? "dark" : "light")}_{(scale == 1f ? "1x" : "1.5x")}", scale);
		}
		RouteStyle.ApplyPalette(wasDark);
		GD.Print("DRAWERS INFO SHOTS SAVED to " + outDir);
		GetTree().Quit();
	}

	private async Task Shoot(string outDir, string name, float scale)
	{
		var sub = new SubViewport
		{
			Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
			Size2DOverride = Base,
			Size2DOverrideStretch = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
		};
		AddChild(sub);
		sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });

		// league screen in injected mode (no networking) → info row rendered
		var screen = new LeagueScreen();
		sub.AddChild(screen);
		await Wait(0.4);                                   // fade-in
		// Passing null as the second argument; injected mode means the screen renders from this
		// parsed payload without networking.
		screen.InjectForTest(LiveLeague.Parse(LiveJson()), null);
		await Wait(0.5);
		// the (i) sheet itself, opened the way a player would
		screen.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
		await Wait(0.5);
		Save(sub, outDir, $"league_info_{name}");
		// GetNodeOrNull plus Close's null check keep the run going if the sheet name is not found.
		await Close(screen.GetNodeOrNull<BottomDrawer>("LeagueInfoSheet"));

		// the daily + hearts + founder-badge sheets
		foreach (var (file, build) in new (string, Func<InfoModal>)[]
		{
			("daily", InfoModal.Daily),
			("hearts_in_run", () => InfoModal.HeartsInRun(3)),
			("founder", InfoModal.FounderBadge),
		})
		{
			var drawer = build();
			// Added under the league screen so each sheet draws over the info row, not a bare
			// backdrop.
			screen.AddChild(drawer);
			await Wait(0.5);
			Save(sub, outDir, $"{file}_{name}");
			await Close(drawer);
		}

		sub.QueueFree();
		// One frame lets the freed SubViewport leave before the next scale or palette pass.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task Close(BottomDrawer drawer)
	{
		// An Escape press closes the drawer via its own key handler; the wait covers the close
		// tween before the next shot.
		drawer?._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
		await Wait(0.4);
	}

	private async Task Wait(double seconds) =>
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	private static void Save(SubViewport sub, string dir, string name)
	{
		string p = $"{dir}/{name}.png";
		sub.GetTexture().GetImage().SavePng(p);
		GD.Print("SHOT " + p);
	}
}
