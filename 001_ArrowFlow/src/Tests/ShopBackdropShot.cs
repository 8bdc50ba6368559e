/*
 * Renders the shop panel in an offscreen 720x1280 SubViewport over a background filled with the
 * current palette's background color, once in light and once in dark. For each palette, three PNGs
 * are saved: at 0.7 s, at 2.0 s, and after scrolling 700 px down. Afterwards the earlier palette
 * is restored and the app quits.
 */
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// QA screenshots of the shop's route backdrop in light and dark: two moments
/// of its animation and a scrolled view.
/// </summary>
public partial class ShopBackdropShot : Node
{
	private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/shop-backdrop";
	private static readonly Vector2I Base = new(720, 1280);

	public override void _Ready() => Run();

	private async Task Run()
	{
		DirAccess.MakeDirRecursiveAbsolute(OutDir);
		// Turned on, reduced motion would stop the backdrop animating between the two timed shots.
		MotionSettings.ReducedMotion = false;
		var wasDark = RouteStyle.IsDark;
		foreach (var dark in new[] { false, true })
		{
			RouteStyle.ApplyPalette(dark);
			await Shoot(dark ? "dark" : "light");
		}
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit();
	}

	private async Task Shoot(string name)
	{
		// With UpdateMode.Always, the viewport keeps rendering while off screen, so the texture
		// read in Save holds a current frame.
		var sub = new SubViewport { Size = Base, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
		AddChild(sub);
		// Added before the shop so it draws behind it; its color is read after ApplyPalette, so it
		// matches the palette being shot.
		var bg = new ColorRect { Color = RouteStyle.Background, Size = (Vector2)Base };
		sub.AddChild(bg);
		var shop = new ShopPanel();
		sub.AddChild(shop);
		await ToSignal(GetTree().CreateTimer(0.7, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		Save(sub, name + "_a");
		await ToSignal(GetTree().CreateTimer(1.3, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		Save(sub, name + "_b");
		// Takes the panel's first direct ScrollContainer child; First throws if there is none.
		shop.GetChildren(false).OfType<ScrollContainer>().First().ScrollVertical = 700;
		await ToSignal(GetTree().CreateTimer(0.4, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		Save(sub, name + "_scrolled");
		sub.QueueFree();
		// Waits one frame so the freed viewport is gone before the next palette builds its own.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private static void Save(SubViewport sub, string name)
	{
		var path = $"{OutDir}/{name}.png";
		// Captures the SubViewport's texture rather than the window's, so the image is 720x1280
		// whatever the window size.
		sub.GetTexture().GetImage().SavePng(path);
		GD.Print("SHOT " + path);
	}
}
