using System;
using System.Linq;
using Godot;
using ArrowFlow.UI;
using ArrowFlow.Gameplay;
using ArrowFlow.Core;

namespace ArrowFlow.Tests;

public partial class UiShot : Node
{
	public override async void _Ready()
	{
		DirAccess.MakeDirRecursiveAbsolute("user://shots");

		// Home screen at rest, then mid-hold on the start button: the same `_ctaHolding`/`_ctaHoldElapsed`
		// state a real press sets, written directly.
		var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
		// The home screen stays in the tree through the settings and hold shots, which reuse this
		// instance.
		AddChild(home);
		// Deferred so the toast is raised after the home screen's own ready work has run.
		Callable.From(() => MusicToast.Show("Music off", "music")).CallDeferred();
		await Shot("9_home.png");

		var settings = new SettingsPanel();
		AddChild(settings);
		await Shot("10_settings.png");
		settings.QueueFree();

		var holding = typeof(HomeScreen).GetField("_ctaHolding",
			System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		var hold = typeof(HomeScreen).GetField("_ctaHoldElapsed",
			System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		// Both fields must exist under these exact names; a rename makes GetField return null and
		// the dereference throws.
		holding!.SetValue(home, true);
		hold!.SetValue(home, 0.4);
		await Shot("10b_cta_hold.png");
		home.QueueFree();

		// snapshot player saves so the synthetic data below never touches them
		SnapshotSaves();

		// shop at the very top…
		var shop = new ShopPanel();
		AddChild(shop);
		await Shot("11_shop_consumables_top.png");

		// …then with one level played and an expiring surface owned and equipped, the list scrolled down.
		Progress.Instance.ReportCompletion(1, 3, RunMode.Softcore);
		var serverNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		Cosmetics.Instance.ApplyServerOwned(new[]
			{ new Cosmetics.ServerOwnedItem("surface", "slate", serverNow, serverNow + 900_000) });
		Cosmetics.Instance.EquipSurface("slate");
		shop.QueueFree();
		// A fresh panel is built so it reads the newly owned and equipped state.
		shop = new ShopPanel();
		AddChild(shop);
		var scroller = shop.GetChild<ScrollContainer>(1);
		// Deferred so the scroll applies after the container has laid out its content; the list is
		// assumed to be the panel's second child.
		Callable.From(() => scroller.ScrollVertical = 490).CallDeferred();
		await Shot("12_shop_owned.png");

		// surface preview screen composing an arrow skin on the surface
		var previewScreen = new ShopPreviewScreen { Surface = BoardSurface.Resolve("slate"),
			ComposedSkin = ArrowSkin.Resolve("ember") };
		shop.AddChild(previewScreen);
		await Shot("12b_surface_preview_composed.png");
		shop.QueueFree();

		// consumables with a synthesised wallet; saves are restored at the end
		shop = new ShopPanel();
		AddChild(shop);
		Progress.Instance.ApplyWallet(100, 1, 0, 0L, DateTime.UtcNow);
		await Shot("12c_consumables.png");
		Progress.Instance.ApplyWallet(50, 1, 1, 0L, DateTime.UtcNow);
		shop.QueueFree();

		// a real level screen on the slate surface, then on each other surface
		Cosmetics.Instance.EquipSurface("slate");
		GameManager.Instance.StartCasual(1);
		var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(level);
		await Shot("13_level_slate.png");

		var grid = level.GetNode<GridNode>("GridNode");
		var pure = new[] { ("oak", "14_level_oak.png"), ("marble", "15_level_marble.png"),
			("obsidian", "16_level_obsidian.png") };
		// Expiry 0 for every surface; slate is included again so it stays owned after this
		// replaces the earlier set.
		Cosmetics.Instance.ApplyServerOwned(new[] { "slate", "oak", "marble", "obsidian" }
			.Select(s => new Cosmetics.ServerOwnedItem("surface", s, 1, 0)).ToArray());
		foreach (var (surf, shotName) in pure)
		{
			Cosmetics.Instance.EquipSurface(surf);
			// The grid draws with the equipped surface, so it must redraw after each equip.
			grid.QueueRedraw();
			await Shot(shotName);
		}

		level.QueueFree();
		// Runs only on the normal path; an exception above leaves the synthetic saves in place.
		RestoreSaves();
		GD.Print("UI SHOT DONE");
		GetTree().Quit(0);
	}

	// ---- player-save isolation (the screenshot scenes write through Progress/Cosmetics) ----
	string _bakProgress = "", _bakCosmetics = "";

	void SnapshotSaves()
	{
		_bakProgress = ReadUserFile("progress.json");
		_bakCosmetics = ReadUserFile("cosmetics.json");
	}

	void RestoreSaves()
	{
		WriteUserFile("progress.json", _bakProgress);
		WriteUserFile("cosmetics.json", _bakCosmetics);
	}

	/// <summary>
	/// A missing file reads as empty, which RestoreSaves turns back into a missing file.
	/// </summary>
	static string ReadUserFile(string name) =>
		FileAccess.FileExists("user://" + name) ? FileAccess.Open("user://" + name, FileAccess.ModeFlags.Read).GetAsText() : "";

	static void WriteUserFile(string name, string content)
	{
		var path = "user://" + name;
		// Empty content means the file did not exist at snapshot time, so it is deleted rather
		// than written empty.
		if (content.Length == 0)
		{
			if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
			return;
		}
		using var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
		if (f != null) f.StoreString(content);
	}

	async System.Threading.Tasks.Task Shot(string name)
	{
		// 0.6 s gives enter animations and deferred calls time to settle before capture.
		await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
		((GetTree().Root as Viewport)!.GetTexture()).GetImage().SavePng("user://shots/" + name);
		GD.Print("SHOT " + name);
	}
}
