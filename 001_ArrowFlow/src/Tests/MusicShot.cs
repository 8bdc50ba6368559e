using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev-shot harness: walks the music control surface in a real window and saves PNGs
/// for review. It captures the bottom-left music control and its drawer on Home and in
/// an in-run screen, in both the light and the dark palette.
/// </summary>
public partial class MusicShot : Node
{
	public override void _Ready() => Run();

	private async Task Run()
	{
		// User args are read as key=value. Splitting at the first '=' keeps any later '=' in the
		// value, and args without '=' are ignored. A repeated key makes ToDictionary throw.
		Dictionary<string, string> args = OS.GetCmdlineUserArgs()
			.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0], p => p[1]);
		// An "out" argument replaces the default output folder.
		string outDir = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/music-drawer");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		await Wait(0.5);

		// Force the music control available so both themes show the full
		// control and drawer surface.
		MusicControls.AvailableOverrideForTest = true;

		try
		{
		foreach (bool dark in new[] { false, true })
		{
			RouteStyle.ApplyPalette(dark);
			string theme = dark ? "dark" : "light";

			// Home + the open bottom-left drawer (both themes).
			var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
			AddChild(home);
			await Wait(0.8);
			Save(outDir, $"home_{theme}");
			var topBar = home.GetChildren().OfType<TopBar>().Single();
			// Raising Pressed directly opens the drawer without any simulated input.
			topBar.GetNode<Button>("LeftIcon0").EmitSignal(BaseButton.SignalName.Pressed);
			await Wait(0.8);
			Save(outDir, $"home_drawer_{theme}");
			home.QueueFree();
			await Wait(0.3);

			// In-run + the drawer from the bottom-left control.
			GameManager.Instance.StartCasual(3, RunMode.Softcore);
			var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
			AddChild(level);
			await Wait(0.8);
			Save(outDir, $"level_{theme}");
			level.GetNode<Button>("UI/TopBar/LeftIcon3").EmitSignal(BaseButton.SignalName.Pressed);
			await Wait(0.8);
			Save(outDir, $"level_drawer_{theme}");
			// Scroll the drawer's track list further down.
			MusicDrawer.Current.GetNode<ScrollContainer>("TracksScroll").ScrollVertical = 260;
			await Wait(0.3);
			Save(outDir, $"level_drawer_scrolled_{theme}");
			// The level is freed before the next pass so two scenes never share a capture.
			level.QueueFree();
			await Wait(0.3);
		}
		}
		finally
		{
			MusicControls.AvailableOverrideForTest = null;
		}
		GD.Print("MUSIC SHOTS SAVED to " + outDir);
		GetTree().Quit();
	}

	private async Task Wait(double seconds) =>
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	private void Save(string dir, string name) =>
		GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
}
