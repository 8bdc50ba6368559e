using System.Threading.Tasks;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// QA screenshots for the shop header: the full shop in both themes. Run with
/// an optional `out=<dir>` argument after the usual `--` (defaults to the
/// dev-shots folder).
/// </summary>
public partial class ShopHeaderShot : Node
{
	private const string DefaultOutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/shop-header";

	public override void _Ready() => Run();

	private async Task Run()
	{
		// Defaults to the dev-shots folder; the last out= argument after the usual -- replaces it.
		var outDir = DefaultOutDir;
		foreach (var arg in OS.GetCmdlineUserArgs())
			if (arg.StartsWith("out=")) outDir = arg[4..];
		var dirError = DirAccess.MakeDirRecursiveAbsolute(outDir);
		if (dirError != Error.Ok)
		{
			GD.PushError($"ShopHeaderShot: cannot create {outDir}: {dirError}");
			GetTree().Quit(1);
			return;
		}

		var wasDark = RouteStyle.IsDark;
		foreach (var dark in new[] { true, false })
		{
			RouteStyle.ApplyPalette(dark);
			var shop = new ShopPanel();
			AddChild(shop);
			// Timers run with processAlways, so 0.6 s passes even when the tree is paused, letting
			// the shop lay out before capture.
			await ToSignal(GetTree().CreateTimer(0.6, processAlways: true), SceneTreeTimer.SignalName.Timeout);
			var path = outDir + "/shop-" + (dark ? "dark" : "light") + ".png";
			// Headless has no renderer: the viewport texture is empty there.
			var image = GetViewport().GetTexture().GetImage();
			// A null image or failed save ends the run with exit code 1, so a script sees the
			// failure.
			var error = image?.SavePng(path) ?? Error.Failed;
			if (error != Error.Ok)
			{
				GD.PushError($"ShopHeaderShot: cannot save {path}: {error} (headless has no renderer)");
				GetTree().Quit(1);
				return;
			}
			GD.Print("SHOT " + path);
			shop.QueueFree();
			// Gives the freed shop time to leave before the next theme builds a new one on top.
			await ToSignal(GetTree().CreateTimer(0.1, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		}
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit(0);
	}
}
