using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
	// Screenshot receipt for the FounderChip (light + dark). The remaining founder count is
	// pinned, because the contract under proof is the render.
	//
	// Forced 540x960. Output folder can be overridden with out=<dir>.
	public partial class FounderChipShot : Node
	{
		public override void _Ready() => Run();

		private async Task Run()
		{
			// Only key=value arguments are kept; keys repeated in the arguments make ToDictionary
			// throw.
			var f = OS.GetCmdlineUserArgs()
				.Select(a => a.Split('=', 2))
				.Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => p[1]);
			string outDir = f.GetValueOrDefault("out", "C:/Users/shotbot/Dropbox/ArrowFlow-dev-shots/founder-chip");
			DirAccess.MakeDirRecursiveAbsolute(outDir);
			DisplayServer.WindowSetSize(new Vector2I(540, 960));

			// No backend in this harness: every economy RPC reports unreachable, and only
			// the remaining founder count is pinned.
			OnlineEconomy.RpcForTest = (_, _, _) => false;
			await Wait(0.5);

			foreach (bool dark in new[] { false, true })
			{
				RouteStyle.ApplyPalette(dark);
				string theme = dark ? "dark" : "light";
				// State is reset and rebuilt for each theme so both shots start from the same
				// progress, wallet and toast state.
				Progress.Instance.ResetProgress();
				Progress.Instance.ReportCompletion(11, 3, RunMode.Softcore);
				Progress.Instance.ApplyWallet(240, 3, 0, 0L, System.DateTime.UtcNow);
				// Pinned count shown on the chip; set after the wallet so it is in place before
				// the home screen loads.
				OnlineEconomy.FounderRemaining = 312;
				InfoToast.ResetForTest();

				// --- home, chip on the deck ---
				HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
					.Instantiate<HomeScreen>();
				AddChild(home);
				await Wait(1.2);
				Save(outDir, "home_chip_" + theme);

				// --- the chip tapped ---
				home.FounderChipButton.EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(1.0);
				Save(outDir, "shop_founder_row_" + theme);

				home.QueueFree();
				await Wait(0.3);
			}

			GD.Print("FOUNDER CHIP SHOTS SAVED to " + outDir);
			GetTree().Quit(0);
		}

		/// <summary>
		/// Real-time timers are used here, unlike frame counts in the flag shots, to let animations
		/// run out.
		/// </summary>
		private async Task Wait(double seconds) =>
			await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

		private void Save(string dir, string name) =>
			GetViewport().GetTexture().GetImage().SavePng(dir + "/" + name + ".png");
	}
}
