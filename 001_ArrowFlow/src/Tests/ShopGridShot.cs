using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Cosmetics = ArrowFlow.Core.Cosmetics;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Screenshot pass over the shop grid at two content scales, light and dark:
/// the grid, its cross highlight, the info sheet, the buy confirms, the
/// recycle confirm, the coin section and the tickets. Run with an optional
/// `out=<dir>` argument.
/// </summary>
public partial class ShopGridShot : Node
{
	private const string DefaultOutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/shop-grid";

	private string _outDir = DefaultOutDir;

	public override void _Ready() => Run();

	private async Task Run()
	{
		foreach (var arg in OS.GetCmdlineUserArgs())
			if (arg.StartsWith("out=")) _outDir = arg[4..];
		if (DirAccess.MakeDirRecursiveAbsolute(_outDir) != Error.Ok)
		{
			GD.PushError("ShopGridShot: cannot create " + _outDir);
			GetTree().Quit(1);
			return;
		}

		// A fake economy serves the wallet for the whole pass.
		using var server = new FakeEconomy { Coins = 1240, Tickets = 3, Hearts = 3 };
		// Pulls the fake wallet in before any shop is built, so the header shows these balances.
		OnlineEconomy.RefreshWallet();

		var wasDark = RouteStyle.IsDark;
		var window = GetWindow();
		var oldScale = window.ContentScaleFactor;
		// Every scale runs both themes, giving four tags such as "1.5x-dark".
		foreach (var scale in new[] { 1f, 1.5f })
		foreach (var dark in new[] { true, false })
		{
			window.ContentScaleFactor = scale;
			RouteStyle.ApplyPalette(dark);
			var tag = (scale == 1f ? "1x" : "1.5x") + "-" + (dark ? "dark" : "light");

			var shop = new ShopPanel();
			AddChild(shop);
			await Wait(0.6);
			if (!Save("grid-" + tag)) return;

			var grid = shop.GridView;
			// Cross highlight.
			grid.HoverForTest(4);
			await Wait(0.2);
			if (!Save("grid-cross-" + tag)) return;
			grid.HoverForTest(-1);

			grid.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
			await Wait(0.6);
			if (!Save("info-" + tag)) return;
			await CloseSheets(shop);

			// Buy confirms: the first spot, then a skin and a tapsound.
			grid.PressSpotForTest(0);
			await Wait(0.6);
			if (!Save("buy-" + tag)) return;
			await CloseSheets(shop);
			var extras = new (string kind, string id, string name)[]
			{
				("skin", "teal", "Teal"),
				("tapsound", "paper", "Paper flick"),
			};
			foreach (var (kind, id, itemName) in extras)
			{
				// A built spot, not one from the grid, so the skin and tapsound confirms show no
				// matter what the grid rolled.
				var spot = new GridSpotBody { Kind = "item", ItemKind = kind, ItemId = id, Rarity = "common", Price = 40, ListPrice = 40 };
				shop.AddChild(new ShopGridConfirmSheet
				{
					Title = "Buy " + itemName + "?",
					NodeName = "GridBuySheet",
					ConfirmLabel = "Buy · 40 coins",
					Spot = spot,
					Lines = ["Common · " + ShopGridTile.KindLabel(kind), "40 coins.", "Its row and column roll again: new items, bonuses or empty spots."],
				});
				await Wait(0.6);
				if (!Save("buy-" + id + "-" + tag)) return;
				await CloseSheets(shop);
			}

			grid.GetNode<Button>("RecycleBtn").EmitSignal(BaseButton.SignalName.Pressed);
			await Wait(0.6);
			if (!Save("recycle-" + tag)) return;
			await CloseSheets(shop);

			// Coin section, then the tickets.
			shop.JumpTo(ShopPanel.Section.Coins);
			await Wait(0.4);
			if (!Save("coins-" + tag)) return;
			// Scrolls by the distance from the list's top to the tickets anchor, bringing the
			// tickets to the top of the view.
			shop.List.ScrollVertical += (int)(shop.RefillsView.TicketsAnchor.GlobalPosition.Y - shop.List.GlobalPosition.Y);
			await Wait(0.3);
			if (!Save("tickets-" + tag)) return;

			shop.QueueFree();
			await Wait(0.1);
		}
		window.ContentScaleFactor = oldScale;
		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit(0);

		async Task CloseSheets(ShopPanel shop)
		{
			// Copied to an array before freeing, so the child list is not walked while nodes are
			// queued for removal.
			foreach (var drawer in shop.GetChildren(false).OfType<BottomDrawer>().ToArray())
				drawer.QueueFree();
			await Wait(0.15);
		}
	}

	private SignalAwaiter Wait(double seconds)
		=> ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);

	private bool Save(string name)
	{
		// Clears any toast so a message from an earlier step does not appear in this shot.
		InfoToast.ResetForTest();
		// Forces a draw so the texture holds the current frame, not the one before the last
		// change.
		RenderingServer.ForceDraw();
		var path = _outDir + "/" + name + ".png";
		// Headless has no renderer: the viewport texture is empty there, and
		// the shot must fail rather than claim an empty image was saved.
		var image = GetViewport().GetTexture().GetImage();
		// A null image counts as a failure too, and any failure ends the run with exit code 1.
		var error = image?.SavePng(path) ?? Error.Failed;
		if (error != Error.Ok)
		{
			GD.PushError($"ShopGridShot: cannot save {path}: {error} (headless has no renderer)");
			GetTree().Quit(1);
			return false;
		}
		GD.Print("SHOT " + path);
		return true;
	}
}
