using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev-shot harness for the music packs surface. It renders the shop's Music rows and
/// the music pack sheet for an owned pack (Ambient) and for Dreadmarch, in both token
/// themes. Afterwards it clears the owned items, resets progress and restores the theme.
/// </summary>
public partial class MusicPacksShot : Node
{
	private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/music-packs";

	/// <summary>
	/// Run is not awaited, so _Ready returns at once and the shots continue over later frames.
	/// </summary>
	public override void _Ready() => Run();

	/// <summary>
	/// Waits n process frames so layout and palette changes settle before a capture.
	/// </summary>
	private async Task Frames(int n = 3)
	{
		for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private void Save(string name)
	{
		string p = $"{OutDir}/{name}.png";
		// Captures the whole viewport, so every child added to the tree shows in the image.
		GetViewport().GetTexture().GetImage().SavePng(p);
		GD.Print("SHOT " + p);
	}

	private async Task Run()
	{
		DirAccess.MakeDirRecursiveAbsolute(OutDir);
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		MotionSettings.ReducedMotion = true;
		await Frames();
		// The palette in use is kept before the loop so it can be put back after both passes.
		bool wasDark = RouteStyle.IsDark;
		foreach (bool dark in new[] { true, false })
		{
			string theme = dark ? "dark" : "light";
			RouteStyle.ApplyPalette(dark);
			// Each theme pass starts from the same state: progress reset, level 5 done, and only
			// the ambient track owned.
			Progress.Instance.ResetProgress();
			Progress.Instance.ReportCompletion(5, 3, RunMode.Softcore); // level 5 completed with 3 stars
			Cosmetics.Instance.ApplyServerOwned(new[]
			    { new Cosmetics.ServerOwnedItem("track", "ambient", 1, 0) });

			var shop = new ShopPanel();
			AddChild(shop);
			await Frames();

			// Scroll the Music section into view so the rows are unmistakable.
			var scroll = shop.GetChild<ScrollContainer>(1);
			var header = ((VBoxContainer)((MarginContainer)scroll.GetChild(0)).GetChild(0))
				.GetChildren().OfType<ShopSectionHeader>().First(h => h.Category == "Music");
			// Puts the Music header 300 pixels below the top of the visible area so the rows above
			// it stay in view.
			scroll.ScrollVertical = (int)header.Position.Y - 300;
			await Frames(10);
			Save($"music-{theme}-shop-rows");

			// The pack sheets: the owned Ambient pack, then Dreadmarch.
			MusicPackSheet.Open(shop, MusicPack.Ambient, _ => { });
			await Frames(10);
			Save($"music-{theme}-ambient-partial");
			// The first sheet is freed before the next opens, so each image shows one sheet.
			MusicPackSheet.Current?.QueueFree();
			await Frames();
			MusicPackSheet.Open(shop, MusicPack.Dreadmarch, _ => { });
			await Frames(10);
			Save($"music-{theme}-dreadmarch-level5");
			MusicPackSheet.Current?.QueueFree();
			shop.QueueFree();
			await Frames();
		}
		// An empty owned list drops the ambient track granted in the loop.
		Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		Progress.Instance.ResetProgress();
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit();
	}
}
