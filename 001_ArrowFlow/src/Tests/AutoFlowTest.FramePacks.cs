/*
 * Tests for the eight coin-bought avatar frames and the real-money Frame Pack that owns them all.
 * The catalog checks compare the client frame table and its server string form against the server
 * parity fixture. Ownership checks feed server owned-item rows into the shared Cosmetics singleton
 * and read back frame ownership and unlocks. The UI checks drive the edit-profile screen against a
 * FakeEconomy, and the store checks drive a FakeStore purchase, restore and founder grant. Each
 * check that changes Cosmetics, UserSettings or Iap resets them before returning, because later
 * checks reuse the same singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	/// <summary>
	/// Checks the paid frame catalog: its order and prices, how it maps onto client frame ids, its
	/// avatar_url encoding, its parity with the server fixture, and the unlock and caption rules.
	/// </summary>
	private void CheckPaidFrameCatalog()
	{
		IReadOnlyList<PaidFrame> catalog = PaidFrame.Catalog;
		// The ids must match PaidFrameIds in order, with eight distinct ids and names and 420
		// coins each, so any catalog edit has to update PaidFrameIds too.
		Check(catalog.Select(f => f.Id).SequenceEqual(PaidFrameIds) && catalog.Select(f => f.Id).Distinct().Count() == 8 && catalog.Select(f => f.Name).Distinct().Count() == 8 && catalog.All(f => f.PriceCoins == 420),
			"frames wave 2: eight paid frames with unique ids and names, 420 coins each, bought as purchase kind \"frame\"");
		// Client ids 0 to 3 are the non-paid frames and paid frame i gets client id 4 + i, so
		// eight paid frames give 12 ids in all: "Gilded Deco" is id 4 and "Chess King" is id 11.
		Check(12 == 4 + catalog.Count && Enumerable.Range(0, catalog.Count).All(i => AvatarFrames.Paid(4 + i) == catalog[i] && AvatarFrames.Key(4 + i) == catalog[i].Id && AvatarFrames.Name(4 + i) == catalog[i].Name) && AvatarFrames.Name(4) == "Gilded Deco" && AvatarFrames.Name(11) == "Chess King",
			"frames wave 2: the client frame ids follow the catalog after the three unlock frames, with its names and keys");
		// ToServerValue(5, 4) zero-pads the avatar and turns client id 4 into its key, giving
		// "avatar:05|frame:deco". Parsing "frame:ember-ring" gives id 8, because ember-ring is
		// index 4 in the catalog. Every paid id must survive a round trip.
		Check(Enumerable.Range(0, 12).Select(AvatarFrames.Key).Distinct().Count() == 12 && AvatarArt.ToServerValue(5, 4) == "avatar:05|frame:deco" && AvatarArt.ParseServerValue("avatar:05|frame:ember-ring") is (5, 8) && Enumerable.Range(4, catalog.Count).All(id => AvatarArt.ParseServerValue(AvatarArt.ToServerValue(3, id)) is (3, var back) && back == id),
			"frames wave 2: every paid frame travels in avatar_url (\"frame:deco\") and reads back");

		// The prices and the ids match the Go catalog.
		using var parity = JsonDocument.Parse(File.ReadAllText(ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json")));
		// The fixture's "economy" object holds "frame_prices", which maps frame id to price, and
		// "frames", an ordered id array.
		JsonElement economy = parity.RootElement.GetProperty("economy");
		JsonElement prices = economy.GetProperty("frame_prices");
		// Each catalog price must equal the fixture's price under the same id, and the fixture's
		// frame order must equal the catalog order, so reordering either side fails this check.
		Check(catalog.All(f => prices.GetProperty(f.Id).GetInt32() == f.PriceCoins) && economy.GetProperty("frames").EnumerateArray().Select(e => e.GetString()).SequenceEqual(catalog.Select(f => f.Id)),
			"frames wave 2: the ids and prices match the server parity fixture");

		// Owning paid frames unlocks no other frame.
		Check(!Enumerable.Range(0, 4).Any(AvatarFrames.IsPaid) && AvatarFrames.Paid(1) == null && !AvatarFrames.IsUnlocked(1, 49, true, true, true) && AvatarFrames.IsUnlocked(1, 50) && !AvatarFrames.IsUnlocked(3, 999, false, true, true) && !AvatarFrames.IsUnlocked(2, 999, true, false, true),
			"frames wave 2: Arrow Orbit, Neon Pink and Halving Ring keep their unlock rules; owning paid frames unlocks none of them");
		// For paid ids 4 to 11 only the last IsUnlocked argument counts: 999 with the first two
		// flags set stays locked, and 0 with only the last flag set unlocks.
		Check(Enumerable.Range(4, catalog.Count).All(id => !AvatarFrames.IsUnlocked(id, 999, true, true, false) && AvatarFrames.IsUnlocked(id, 0, false, false, true)),
			"frames wave 2: a paid frame is unlocked by owning it and by nothing else (no level, skin or Top miner)");
		// Frame 7 is Aurora, the fourth catalog entry. The caption names the single price and the
		// pack until the frame is owned.
		Check(AvatarFrames.ProgressLine(7, 5, false) == "Aurora · 420 coins, or all with the Frame Pack" && AvatarFrames.ProgressLine(7, 5, true) == "Aurora · unlocked" && AvatarFrames.BoughtToast(7) == "Aurora frame unlocked" && ToastRule.IsAllowed(AvatarFrames.BoughtToast(9)),
			"frames wave 2: the line under the tabs gives the price and the pack; the bought toast stays within the toast rule");
	}

	/// <summary>
	/// Checks how server owned rows map to frame ownership: one bought frame, the flag pack, the
	/// frame pack and the founder badge.
	/// </summary>
	private void CheckPaidFrameOwnership()
	{
		Cosmetics cosmetics = Cosmetics.Instance;
		// Each ApplyServerOwned call replaces the whole owned set, so an empty array starts the
		// check with nothing bought.
		cosmetics.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		Check(!cosmetics.OwnsEveryFrame && PaidFrameIds.All(id => !cosmetics.IsFrameOwned(id)) && !AvatarFrames.IsUnlocked(4),
			"frames wave 2: with nothing bought no paid frame is owned");

		// A bought kind=frame row unlocks that frame, and no other.
		cosmetics.ApplyServerOwned(new[] { Owned("frame", "deco") });
		// AvatarFrames.IsUnlocked(4) reads from the same Cosmetics state, so owning "deco" unlocks
		// client id 4 and leaves chess (id 11) locked.
		Check(cosmetics.IsFrameOwned("deco") && !cosmetics.IsFrameOwned("chess") && AvatarFrames.IsUnlocked(4) && !AvatarFrames.IsUnlocked(11),
			"frames wave 2: a bought frame is owned, only that one");

		// The pack rule: the flag pack is not the frame pack; the frame pack and the founder badge own every frame.
		cosmetics.ApplyServerOwned(new[] { Owned("badge", "flagpack") });
		Check(!cosmetics.OwnsEveryFrame && !cosmetics.IsFrameOwned("deco"),
			"frames wave 2: the World Flag Pack is not the Frame Pack");
		// Both badge rows must set OwnsEveryFrame. "future-frame" is not in the catalog, which
		// shows the pack owns any frame id rather than a fixed list.
		foreach (string packId in new[] { "framepack", "founder" })
		{
			cosmetics.ApplyServerOwned(new[] { Owned("badge", packId) });
			Check(cosmetics.OwnsEveryFrame && PaidFrameIds.All(cosmetics.IsFrameOwned) && cosmetics.IsFrameOwned("future-frame") && Enumerable.Range(4, PaidFrame.Catalog.Count).All(AvatarFrames.IsUnlocked),
				$"frames wave 2: {packId} owns all 8 paid frames and a frame added later");
		}
		// Ownership is an OR of the two inputs: either one alone is enough, and neither means not
		// owned.
		Check(PaidFrame.IsOwned(bought: true, ownsEveryFrame: false) && PaidFrame.IsOwned(bought: false, ownsEveryFrame: true) && !PaidFrame.IsOwned(bought: false, ownsEveryFrame: false),
			"frames wave 2: ownership rules on plain values");

		// Owning every paid frame never rains "New frame unlocked" toasts.
		UserSettings.Instance.ApplySerializedForTest("{\"AvatarId\":5}");
		InfoToast.ResetForTest();
		AvatarFrames.AnnounceNewlyUnlocked();
		// FramesAnnounced staying 0 shows the announcer counted none of the pack's frames as newly
		// unlocked.
		Check(!InfoToast.UnlockShowing && UserSettings.Instance.FramesAnnounced == 0, "frames wave 2: the pack does not trigger eight \"New frame unlocked\" toasts");
		// Clears ownership so later checks start without the founder badge.
		cosmetics.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
	}

	/// <summary>
	/// Drives the Frame tab of EditProfileScreen: it previews, buys, and saves a paid frame, then
	/// tries the same with too few coins.
	/// </summary>
	private async Task CheckPaidFrameBuyInEditProfile(UserSettings settings)
	{
		Control host = new() { Size = new Vector2(720, 1280) };
		AddChild(host);
		try
		{
			// The fake server starts with 1000 coins and is disposed at the end of the try block.
			// RefreshWallet loads its coins into the client wallet before the screen opens.
			using var server = new FakeEconomy { Coins = 1000 };
			OnlineEconomy.RefreshWallet();
			settings.ApplySerializedForTest("{\"AvatarId\":5}");
			var screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
			host.AddChild(screen);
			// Waits one frame so the screen can build its tiles and layout before the checks read
			// them.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			// The tiles are named FrameTile00 to FrameTile11 through the "00" format, one per
			// client frame id.
			Button[] tiles = Enumerable.Range(0, 12).Select(id => screen.GetNodeOrNull<Button>($"FrameTile{id:00}")).ToArray();
			Button pack = screen.GetNodeOrNull<Button>("FramePackBtn");
			// Rows hold six tiles, so belowDeco = 4 + 6 = 10 sits straight under deco in the next
			// row.
			int deco = 4, belowDeco = 10;
			Check(tiles.All(t => t != null && t.Visible) && pack != null && pack.Visible && pack.Position == screen.FramePackRect().Position,
				"frames wave 2: the Frame tab has a tile per frame and the Frame Pack card");

			// The order under the code pill: the pack card, then the paid frames six to a row, all above Save.
			Check(screen.FramePackRect().Position.Y > screen.FrameTileRect(0).End.Y && screen.FrameTileRect(deco).Position.Y > screen.FramePackRect().End.Y && screen.FrameTileRect(belowDeco).Position.X == screen.FrameTileRect(deco).Position.X && screen.FrameTileRect(belowDeco).Position.Y > screen.FrameTileRect(deco).End.Y && screen.FrameTileRect(deco).Size == screen.FrameTileRect(0).Size && screen.FrameTileRect(11).End.Y + 26f < screen.GridRect().End.Y && Enumerable.Range(0, 12).All(id => tiles[id].Position == screen.FrameTileRect(id).Position),
				"frames wave 2: under the unlock row and the code pill come the pack card, then the paid frames six to a row, all above Save");
			// Growing the avatar rect by 30% of its width on every side models the frame drawn
			// around it. The grown left edge must still be inside the card.
			Check(screen.FramePackAvatarRect().Grow(screen.FramePackAvatarRect().Size.X * 0.3f).Position.X >= screen.FramePackRect().Position.X,
				"frames wave 2: the pack card's framed avatar stays inside the card");

			// Choosing a paid frame previews it and Save shows its price.
			tiles[deco].EmitSignal(BaseButton.SignalName.Pressed);
			// A preview leaves ChosenFrame at 0. The frame is only previewed, and Save becomes a
			// buy button showing the price.
			Check(screen.PreviewFrame == deco && screen.ChosenFrame == 0 && screen.PreviewForSale && screen.SaveLabel == "420" && !screen.GetNode<Button>("SaveBtn").Disabled
				&& screen.FrameLockedCaption == "Gilded Deco · 420 coins, or all with the Frame Pack",
				"frames wave 2: previewing a paid frame turns Save into its price, \"420\" (" + screen.SaveLabel + ")");

			// Buying charges 420 coins across the wire and shows the frame.
			screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			(string Op, string Body) lastPurchase = server.Calls.LastOrDefault(c => c.Rpc == "purchase");
			// The check takes the body of the last purchase RPC, expects kind "frame" and item_id
			// "deco", and expects exactly one call leaving 1000 - 420 = 580 coins. The screen
			// stays open after the buy.
			Check(server.CountCalls("purchase") == 1 && lastPurchase.Body != null && lastPurchase.Body.Contains("\"kind\":\"frame\"") && lastPurchase.Body.Contains("\"item_id\":\"deco\"") && Progress.Instance.Coins == 580
				&& Cosmetics.Instance.IsFrameOwned("deco") && !screen.Closed,
				$"frames wave 2: the buy charges exactly 420 coins once through the purchase RPC ({Progress.Instance.Coins} left)");
			// After the buy the preview becomes the chosen frame and Save reads "Save" again.
			Check(screen.ChosenFrame == deco && !screen.PreviewLocked && screen.SaveLabel == "Save" && InfoToast.CurrentText == "Gilded Deco frame unlocked",
				"frames wave 2: once bought the frame is the choice, Save is back and the toast names it");

			// The second press saves, so the purchase count must still be 1.
			screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			Check(screen.Closed && settings.FrameId == deco && AvatarFrames.Equipped == deco && server.CountCalls("purchase") == 1,
				"frames wave 2: Save wears the bought frame, with no second charge");

			// Without the coins Save opens the top-up drawer.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// With 100 coins the Chess frame at 420 is short by 420 - 100 = 320, which the Save
			// label shows.
			server.Coins = 100;
			OnlineEconomy.RefreshWallet();
			var poor = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
			host.AddChild(poor);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			poor.GetNode<Button>("FrameTile11").EmitSignal(BaseButton.SignalName.Pressed);
			poor.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			// Pressing Save without enough coins opens the top-up drawer and leaves ownership,
			// coins and the screen unchanged.
			Check(!Cosmetics.Instance.IsFrameOwned("chess") && poor.PreviewForSale && poor.SaveLabel == "420 · need 320" && !poor.Closed && Progress.Instance.Coins == 100 && TopUpDrawer.Current != null,
				"frames wave 2: without 420 coins the top-up drawer opens and nothing changes (" + poor.SaveLabel + ")");
			// FrameTile01 is an unlock-rule frame, not for sale, so Save reads "Locked" and is
			// disabled instead of offering a buy.
			poor.GetNode<Button>("FrameTile01").EmitSignal(BaseButton.SignalName.Pressed);
			Check(poor.SaveLabel == "Locked" && poor.GetNode<Button>("SaveBtn").Disabled && !poor.PreviewForSale,
				"frames wave 2: an unlock frame previewed still reads Locked, not Buy");
			poor.QueueFree();
		}
		finally
		{
			// Resets ownership and settings whether or not a check threw, then frees the host
			// after one frame.
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
			settings.ApplySerializedForTest("{\"AvatarId\":5}");
			host.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	// --- The Frame Pack: one $3.99 product and its buy path through the store. ---

	private void CheckFramePackIap()
	{
		// Checks the pack's product id, its store row with and without a store, the granted
		// purchase, restore, and the founder badge grant.
		Check(IapProducts.All.Contains("com.melvalor.arrowflow.framepack"),
			"frame pack: a real App Store product next to the other three");
		// With no store the row shows a fixed "$3.99" and Buys is false.
		Check(!Iap.Available && FramePackRow.PriceText == "$3.99" && !FramePackRow.Buys && FramePackRow.CardLabel.EndsWith("Includes every future frame.", StringComparison.Ordinal),
			"frame pack: without a store the row shows the drawn $3.99 and does not buy; the card says it includes every future frame");

		var toasts = new List<string>();
		// The current toast handler is saved and restored in finally, and toasts are captured in a
		// list meanwhile.
		Action<string> watchToasts = Iap.Toast;
		Iap.Toast = toasts.Add;
		var store = new FakeStore();
		try
		{
			using (var server = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Iap.Init(store);
				store.LoadPrices("$4.99", "$24.99");
				Check(FramePackRow.PriceText == "$3.99" && FramePackRow.Buys,
					"frame pack: with a store the row shows StoreKit's price and buys");

				FramePackRow.Buy();
				// Buy must set Iap.Buying to the pack id and log a purchase call on the fake
				// store.
				Check(Iap.Buying == "com.melvalor.arrowflow.framepack" && store.Log.Last() == "purchase:com.melvalor.arrowflow.framepack",
					"frame pack: the row starts the store purchase");

				StorePurchase pack = FakeStore.Transaction("com.melvalor.arrowflow.framepack", "frp1");
				store.Complete(pack);
				// Completing the transaction must grant every frame, including an unknown future
				// one, but not the flags. It must also finish transaction "frp1", toast, and flip
				// the row to "Owned".
				Check(Cosmetics.Instance.OwnsEveryFrame && PaidFrameIds.All(Cosmetics.Instance.IsFrameOwned) && Cosmetics.Instance.IsFrameOwned("future-frame") && !Cosmetics.Instance.OwnsEveryFlag && store.Log.Last() == "finish:frp1" && toasts.LastOrDefault() == "Every frame is yours!" && FramePackRow.PriceText == "Owned" && !FramePackRow.Buys,
					"frame pack: granted, it owns all 8 frames and a future one (not the flags), the transaction finishes, and the row reads Owned");
				// Adds the transaction to the store's owned list so the restore below can find it.
				store.Owned.Add(pack);
			}

			// Restore through StoreKit brings it back too.
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
			using (var server = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Iap.Restore();
				Check(Cosmetics.Instance.OwnsEveryFrame && toasts.LastOrDefault() == "Frame Pack restored",
					"frame pack: Restore Purchases brings every frame back");
			}

			// Emptying the store's owned list makes the founder product the only source of frame
			// ownership below.
			store.Owned.Clear();
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
			using (var server = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Iap.Buy("com.melvalor.arrowflow.founder");
				store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.founder", "fdf1"));
				// A founder purchase must also set OwnsEveryFrame, and the pack row then reads
				// "Owned".
				Check(OnlineEconomy.FounderOwned && Cosmetics.Instance.OwnsEveryFrame && FramePackRow.PriceText == "Owned",
					"frame pack: the Founder Badge owns every frame too");
			}
		}
		finally
		{
			Iap.Toast = watchToasts;
			Iap.ResetForTest();
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		}
	}

	/// <summary>
	/// Checks that the debug sandbox store prices the pack, then checks the pack row's place and
	/// layout in the shop list.
	/// </summary>
	private async Task CheckFramePackSandboxAndShop()
	{
		// The sandbox store of a debug build lists the pack too.
		SandboxStore.DebugBuildForTest = true;
		try
		{
			Iap.InitPlatform();
			// Every product in IapProducts.All must get a price, not only the pack.
			Check(Iap.Store is SandboxStore && Iap.Price("com.melvalor.arrowflow.framepack") == "$3.99" && IapProducts.All.All(p => Iap.Price(p) != null),
				"frame pack: the sandbox store lists the Frame Pack at $3.99, like every product");
		}
		finally
		{
			SandboxStore.DebugBuildForTest = null;
			Iap.ResetForTest();
		}

		// The shop screen sells it right under the World Flag Pack, with its subtitle clear of the price.
		var panel = new ShopPanel();
		AddChild(panel);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		System.Collections.Generic.List<Node> cards = ShopList(panel).GetChildren().ToList();
		// FindIndex returns -1 when no FlagPackRow exists, which the flagCard > 0 test rejects.
		int flagCard = cards.FindIndex(c => c is FlagPackRow);
		string detail = FramePackRow.DetailLabel;
		// The card directly after the flag pack must be the FramePackRow, with a minimum height of
		// 104.
		Check(flagCard > 0 && cards[flagCard + 1] is FramePackRow packCard && packCard.Name.ToString() == "FramePackRow" && Mathf.IsEqualApprox(packCard.CustomMinimumSize.Y, 104),
			"frame pack: The Vault shows the Frame Pack row right after the World Flag Pack");
		// The subtitle pill must end left of where the "Owned" price starts in a 504-wide row, so
		// the two cannot overlap.
		Check(detail == "All 8 frames + future frames" && ShopPills.SubPillRect(52, detail).End.X < ShopPills.MoneyPriceRect(504, 52, "Owned").Position.X,
			$"frame pack: the row says future frames are included (\"{detail}\"), clear of the price on a narrow shop");
		panel.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	/// <summary>The paid frames' ids, in the order the client frame ids are given out.</summary>
	private static readonly string[] PaidFrameIds = { "deco", "synthwave", "laurel", "aurora", "ember-ring", "frost", "pixel", "chess" };
}
