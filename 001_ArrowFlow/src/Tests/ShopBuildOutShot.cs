/*
 * Shoots the shop in the main viewport, first in light and then in dark. For each palette it saves
 * the top of the panel, every listed section scrolled to its header, and the bottom. It then
 * shoots the Consumables and Effects sections with the gifts locked, claimable and owned, setting
 * each state by resetting progress, reporting a completion and replacing the server-owned items.
 * Last comes one preview screen per arrow form and route palette. Output goes to a before or after
 * subfolder, and the palette is restored before quitting with code 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Cosmetics = ArrowFlow.Core.Cosmetics;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Before/after shots of the shop for the build-out: every catalog section
/// in light and dark. Run once per side with the matching --before or
/// --after marker.
/// </summary>
public partial class ShopBuildOutShot : Node
{
	/// <summary>
	/// The subfolder is before only when a --before user argument is present; otherwise it is
	/// after.
	/// </summary>
	private static readonly string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/shop-build-out"
		+ (OS.GetCmdlineUserArgs().Contains("--before") ? "/before" : "/after");
	private static readonly string[] Sections =
		["Consumables", "Effects", "Arrow Skins", "Arrow Forms", "Route Palettes", "Board Surfaces"];

	public override void _Ready() => Run();

	/// <summary>
	/// Awaits n process frames (three by default) so that newly added nodes can lay out before a
	/// shot.
	/// </summary>
	private async Task Frames(int n = 3)
	{
		for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private void Save(string name)
	{
		var path = $"{OutDir}/{name}.png";
		GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print("SHOT " + path);
	}

	private async Task Run()
	{
		DirAccess.MakeDirRecursiveAbsolute(OutDir);
		var wasDark = RouteStyle.IsDark;
		foreach (var dark in new[] { false, true })
		{
			var theme = dark ? "dark" : "light";
			RouteStyle.ApplyPalette(dark);
			var shop = new ShopPanel();
			AddChild(shop);
			await Frames();
			// Relies on the panel's tree shape: child 1 is the ScrollContainer, and the list is
			// its MarginContainer's VBoxContainer. GetChild<T> throws if that order changes.
			var scroll = shop.GetChild<ScrollContainer>(1);
			var list = scroll.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);

			// Taken at the panel's initial scroll position, before any section is scrolled to.
			Save($"shop-{theme}-vault-founder");
			foreach (var section in Sections)
			{
				var header = list.GetChildren(false).OfType<ShopSectionHeader>().First(h => h.Category == section);
				// Places the header 8 px below the top edge: a header at y=940 in the list gives
				// ScrollVertical 932.
				scroll.ScrollVertical = (int)header.Position.Y - 8;
				await Frames();
				// Section names become file names, so "Arrow Skins" gives shop-light-arrow-skins.
				Save($"shop-{theme}-{section.ToLowerInvariant().Replace(' ', '-')}");
			}
			// The ScrollContainer clamps this to its maximum, which shows the bottom of the list.
			scroll.ScrollVertical = int.MaxValue;
			await Frames();
			Save($"shop-{theme}-bottom");
			shop.QueueFree();
			await Frames();

			// The gifts in each state: locked, claimable and owned.
			foreach (var (state, resets, owned) in new[] { ("locked", 0, false), ("claimable", 15, false), ("owned", 15, true) })
			{
				// Each state starts from fresh progress. Locked reports no completion, while
				// claimable and owned report one with 15 as the first argument.
				Progress.Instance.ResetProgress();
				if (resets > 0) Progress.Instance.ReportCompletion(resets, 3, RunMode.Softcore);
				// Only the owned state passes whisper-trail; the others pass an empty list, which
				// clears any ownership left from the previous state.
				Cosmetics.Instance.ApplyServerOwned(
					owned ? [new Cosmetics.ServerOwnedItem("effect", "whisper-trail", 0, 0)] : []);
				var giftShop = new ShopPanel();
				AddChild(giftShop);
				await Frames();
				var giftScroll = giftShop.GetChild<ScrollContainer>(1);
				var giftList = giftScroll.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
				giftScroll.ScrollVertical = (int)giftList.GetChildren(false).OfType<ShopSectionHeader>()
					.First(h => h.Category == "Consumables").Position.Y - 8;
				// The first gift shot waits 90 frames and the effects shot waits 30.
				await Frames(90);
				Save($"shop-{theme}-gift-{state}-consumables");
				giftScroll.ScrollVertical = (int)giftList.GetChildren(false).OfType<ShopSectionHeader>()
					.First(h => h.Category == "Effects").Position.Y - 8;
				await Frames(30);
				Save($"shop-{theme}-gift-{state}-effects");
				giftShop.QueueFree();
				await Frames();
			}
			// Clears the gift setup so the previews and the next palette start with no progress
			// and no server-owned items.
			Progress.Instance.ResetProgress();
			Cosmetics.Instance.ApplyServerOwned([]);

			// Catalog previews: every arrow form and every route palette.
			foreach (var form in ArrowForm.Catalog)
				await Preview(new ShopPreviewScreen { Form = form }, $"preview-{theme}-form-{form.Id}");
			foreach (var palette in RoutePalette.Catalog)
				await Preview(new ShopPreviewScreen { Palette = palette }, $"preview-{theme}-palette-{palette.Id}");
		}
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit(0);
	}

	private async Task Preview(ShopPreviewScreen screen, string name)
	{
		// The screen is added under this node, so it draws in the main viewport that Save
		// captures.
		AddChild(screen);
		await Frames(4);
		Save(name);
		screen.QueueFree();
		await Frames();
	}
}
