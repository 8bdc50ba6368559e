// Visual proof for the dropdown-ripple revision (Look drawer open): the drawer
// with the Arrow speed notch at 2 and the Ripple speed notch at 4, in both
// palettes at 1x and 1.5x content scale. The previous settings are restored
// before quitting.
using Godot;
using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class DropdownRippleShot : Node
{
	public override void _Ready() => Run();

	private const string OutDir = "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/dropdown-ripple";

	private async Task Frames(int n = 3)
	{
		for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private void Save(string name)
	{
		// absolute path so a stray cwd in a host wrapper can never bury the shots
		string path = $"C:/Users/builder/Dropbox/ArrowFlow-dev-shots/dropdown-ripple/{name}.png";
		GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print("SHOT " + path);
	}

	private async Task Run()
	{
		DirAccess.MakeDirRecursiveAbsolute(OutDir);
		bool wasDark = RouteStyle.IsDark;
		var settings = UserSettings.Instance;
		// Saved before changing so the user's notch choices are restored at the end.
		int arrowWas = settings.ArrowSpeedNotch, rippleWas = settings.RippleSpeedNotch;
		settings.SetArrowSpeedNotch(2);
		settings.SetRippleSpeedNotch(4);

		// the shipped 1.5x: mobile fullscreen scales the 1280 design height by 1.5
		foreach (float scale in new[] { 1.0f, 1.5f })
		{
			// Content scale applies to the whole window, so two frames let layout settle before
			// drawing at the new factor.
			GetWindow().ContentScaleFactor = scale;
			await Frames(2);
			foreach (bool dark in new[] { false, true })
			{
				RouteStyle.ApplyPalette(dark);
				string tag = (scale == 1f ? "1x" : "1.5x") + "-" + (dark ? "dark" : "light");
				var bg = new ColorRect { Color = RouteStyle.Background };
				bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
				AddChild(bg);
				LookDrawer.Open(bg);
				// Covers the drawer's open animation before the capture.
				await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
				Save("look-" + tag);
				// The drawer was opened onto bg, so freeing bg removes it too.
				bg.QueueFree();
				await Frames(2);
			}
		}
		// Scale, notches and palette are all reset so the harness leaves no change behind.
		GetWindow().ContentScaleFactor = 1f;
		settings.SetArrowSpeedNotch(arrowWas);
		settings.SetRippleSpeedNotch(rippleWas);
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit();
	}
}
