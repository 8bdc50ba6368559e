using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Sweep-and-tidy: the cosmetic drawers must read in ROWS, never in
/// wrapped grid fragments. Shots the Look drawer with no trail adopted and
/// with one, plus a scrolled state, in light and dark.
/// </summary>
public partial class LookDrawerShot : Node
{
	/// <summary>
	/// Fixed output path; this scene reads no "out" argument.
	/// </summary>
	const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/look-drawer-tidy";

	public override void _Ready() => _ = Run();

	private async Task Frames(int n = 3)
	{
		for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private void Save(string name)
	{
		string path = $"{OutDir}/{name}.png";
		GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print($"SHOT {path}");
	}

	private async Task Run()
	{
		DirAccess.MakeDirRecursiveAbsolute(OutDir);
		// Theme and gold entrance are captured first so the player's own choices can be put back
		// at the end.
		bool wasDark = RouteStyle.IsDark;

		// Park the player's gold choice on the shot's own, then restore it.
		var settings = UserSettings.Instance;
		GoldEntranceStyle goldWas = settings.GoldEntrance;
		settings.SetGoldEntrance(GoldEntranceStyle.RailSwoosh);

		// Reaching Floor 9's three-star clear sets shop_unlocked.
		if (!Progress.Instance.ShopUnlocked)
			Progress.Instance.ReportCompletion(9, 3, RunMode.Softcore);

		foreach (bool dark in new[] { false, true })
		{
			RouteStyle.ApplyPalette(dark);
			string tag = dark ? "dark" : "light";

			// The first two states are the "no-trail / with-trail" pair; the
			// third scrolls the drawer's rows.
			foreach (string state in new[] { "no-trail", "with-trail", "scrolled" })
			{
				// Each state starts from an empty owned set, so an ember owned in one state never
				// carries into the next.
				Cosmetics.Instance.ResetAll();
				Cosmetics.Instance.ApplyServerOwned(state == "no-trail"
					? Array.Empty<Cosmetics.ServerOwnedItem>()
					: new[] { new Cosmetics.ServerOwnedItem("effect", "ember", 0L, 0L) });
				// The ember is both owned and equipped in the trail states.
				if (state != "no-trail")
					Cosmetics.Instance.EquipEffect("ember");

				var bg = new ColorRect { Color = RouteStyle.Background };
				bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
				AddChild(bg);
				var drawer = LookDrawer.Open(bg);

				// Lets the drawer finish opening before any scroll or capture.
				await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
				if (state == "scrolled")
				{
					drawer.TapSounds.ScrollToShow(3, true);
					drawer.GoldLooksRow.ScrollToShow(Array.IndexOf(LookDrawer.GoldLooks, GoldEntranceStyle.Teleport), true);
				}
				await Frames(3);
				Save($"look-{state}-{tag}");

				// Freeing the backdrop also frees the drawer attached to it, so the next state
				// opens a fresh one.
				bg.QueueFree();
				await Frames(2);
			}
		}

		// Restore is not in a finally block, so an exception before here leaves cosmetics and
		// settings as the shot set them.
		Cosmetics.Instance.ResetAll();
		Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		settings.SetGoldEntrance(goldWas);
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit();
	}
}
