using System.Linq;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
	/// <summary>
	/// Renders the tip drawer (a single tip and a queue of three tips) and the
	/// player report drawer over the home screen, in light and dark palettes
	/// at 1x and 1.5x, to PNG for visual inspection.
	///   C=$(godot-arrow --path . --script tests/TipDrawerShot.cs 2>/dev/null | tail -1) && rm -rf "$C/drawer-consistency" && mkdir -p "$C/drawer-consistency" && "$HOME"/bin/godot-arrow --path . --script tests/TipDrawerShot.cs --quit-after 9999 --out="$C/drawer-consistency" 2>/dev/null
	/// </summary>
	public partial class TipDrawerShot : Node
	{
		static readonly Vector2I Base = new Vector2I(720, 1280);

		public override void _Ready()
		{
			Run();
		}

		async System.Threading.Tasks.Task Run()
		{
			// Only key=value arguments are kept; a repeated key makes ToDictionary throw.
			var args = OS.GetCmdlineUserArgs()
				.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => p[1]);
			string outDir = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/drawer-consistency");
			DirAccess.MakeDirRecursiveAbsolute(outDir);

			// Palette is global state, so it is restored after the loop to leave the rest of the
			// program as it was.
			bool wasDark = RouteStyle.IsDark;
			foreach (bool dark in new[] { false, true })
			{
				RouteStyle.ApplyPalette(dark);
				foreach (float scale in new[] { 1f, 1.5f })
				{
					string tag = (dark ? "dark" : "light") + "_" + (scale == 1f ? "1x" : "1.5x");
					await Shoot(outDir, "tip_" + tag, scale, home =>
					{
						// Clear tips left by earlier shots so each image starts from an empty
						// queue.
						TipsQueue.ResetForTest();
						TipCard.ShowOne(home, "hint-price", restoreWordmarkOnClose: false);
					});
					await Shoot(outDir, "tips3_" + tag, scale, home =>
					{
						TipsQueue.ResetForTest();
						TipsQueue.Enqueue("hint-price");
						TipsQueue.Enqueue("gold-arrows");
						TipsQueue.Enqueue("eagle-eye");
						TipCard.ShowQueued(home, restoreWordmarkOnClose: false);
					});
					await Shoot(outDir, "report_" + tag, scale, home =>
					{
						// The callback always reports false, so no report is ever counted as sent.
						home.AddChild(new PlayerCardReportDrawer("TestPlayer", (_, done) => done(false)));
					});
				}
			}
			RouteStyle.ApplyPalette(wasDark);
			TipsQueue.ResetForTest();
			GD.Print("TIP DRAWER SHOTS SAVED to " + outDir);
			GetTree().Quit(0);
		}

		async System.Threading.Tasks.Task Shoot(string outDir, string name, float scale, System.Action<HomeScreen> open)
		{
			// Render at real mobile resolution: the 720x1280 layout is
			// stretched onto a larger render target
			var sub = new SubViewport
			{
				Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
				Size2DOverride = Base,
				Size2DOverrideStretch = true,
				RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
			};
			AddChild(sub);
			sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });
			var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
			sub.AddChild(home);
			// fresh install: wait out the welcome delay
			await Wait(0.8);
			// Drawers the home screen opened on its own would overlap the drawer under test, so
			// they are removed first.
			foreach (var d in home.GetChildren(false).OfType<BottomDrawer>().ToArray())
				d.QueueFree();
			// QueueFree only takes effect at the end of the frame, so the tip is opened after the
			// removal has happened.
			await Wait(0.1);
			open(home);
			// Give the drawer time to finish opening before the capture.
			await Wait(0.8);
			Save(sub, outDir, name);
			sub.QueueFree();
			// Let the freed viewport go away before the next shot builds a new one.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		async System.Threading.Tasks.Task Wait(double seconds)
		{
			// processAlways keeps the timer running even when the tree is paused.
			await ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		}

		static void Save(SubViewport sub, string dir, string name)
		{
			var path = dir + "/" + name + ".png";
			sub.GetTexture().GetImage().SavePng(path);
			GD.Print("SHOT " + path);
		}
	}
}
