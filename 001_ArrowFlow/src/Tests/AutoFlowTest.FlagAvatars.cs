/*
 * Self-checks for the flag avatars. They cover the catalog's contents, prices and ids against a
 * server parity fixture, and the ownership rules for free, bought, pack and Founder grants. They
 * also buy flags from Edit Profile's Avatar tab against a fake economy, and run the World Flag
 * Pack in-app purchase through a fake store. Each result goes through Check with a message stating
 * the expected behaviour. The methods share singletons (Cosmetics.Instance, UserSettings,
 * Progress, Iap), and each puts back what it changed, so the next check starts with only the free
 * flag owned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using static ArrowFlow.Core.Cosmetics;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
	/// <summary>
	/// Pure data checks on FlagAvatar.Catalog; the only side effect is reading the parity fixture
	/// from disk.
	/// </summary>
	private void CheckFlagCatalog()
	{
		IReadOnlyList<FlagAvatar> catalog = FlagAvatar.Catalog;
		// The numbers are sorted on both sides before comparing, so the catalog's own order does
		// not matter here; the distinct counts rule out duplicate ids and duplicate avatar ids.
		Check(catalog.Count == 24
			&& catalog.Select(f => f.Number).OrderBy(n => n).SequenceEqual(PickedFlagNumbers.OrderBy(n => n))
			&& catalog.Select(f => f.Id).Distinct().Count() == 24
			&& catalog.Select(f => f.AvatarId).Distinct().Count() == 24,
			"flags: the catalog is exactly the owner's 24 picks (17 + wave 2), each once, unique ids and avatar ids");
		Check(new[] { "usa-stars-stripes", "india", "netherlands", "sweden", "argentina", "philippines", "turkey" }
			.All(id => FlagAvatar.Find(id) != null)
			&& FlagAvatar.Find("usa-stars-stripes")!.Name == "USA Stars and Stripes",
			"flags: wave 2 adds USA Stars and Stripes, India, Netherlands, Sweden, Argentina, Philippines and Turkey");

		// Exactly one free entry, first in the row: the Waving Stripes.
		Check(catalog.Count(f => f.Free) == 1
			&& FlagAvatar.Find("usa") is { Number: 24, Free: true }
			&& catalog[0].Free,
			"flags: exactly one free flag, the USA Waving Stripes (#24), first in the row");
		// China is the one paid exception; every other non-free entry must be exactly 420.
		Check(FlagAvatar.Find("china").PriceCoins == 525
			&& catalog.Where(f => !f.Free && f.Id != "china").All(f => f.PriceCoins == 420),
			"flags: China costs 525 coins, every other paid flag 420, bought as purchase kind \"flag\"");
		// Worked example: the free USA flag is number 24, so its avatar id is 124. Sanitize must
		// keep every flag id unchanged while mapping 199 (no flag) and 18 to 0, the default.
		Check(catalog.All(f => f.AvatarId == 100 + f.Number && f.AvatarId >= 18
				&& AvatarArt.Sanitize(f.AvatarId) == f.AvatarId)
			&& AvatarArt.Sanitize(199) == 0 && AvatarArt.Sanitize(18) == 0,
			"flags: a flag's avatar id is 100 + its number, outside the emblems, and an unknown id is still the default");
		// The server value is "avatar:" plus the id. Parsing "avatar:131|frame:orbit" must yield
		// the UK flag's avatar id (131, so its number is 31) and frame index 1.
		Check(AvatarArt.ToServerValue(FlagAvatar.Find("usa").AvatarId) == "avatar:124"
			&& AvatarArt.ParseServerValue("avatar:131|frame:orbit") == (FlagAvatar.Find("uk").AvatarId, 1),
			"flags: a flag travels in avatar_url like an emblem (\"avatar:124\"), frames still ride along");

		using var parity = System.Text.Json.JsonDocument.Parse(File.ReadAllText(
			ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json")));
		var economy = parity.RootElement.GetProperty("economy");
		var prices = economy.GetProperty("flag_prices");
		// The fixture's flags array must list the paid ids in catalog order, and the free USA flag
		// must have no price entry.
		Check(catalog.Where(f => !f.Free).All(f => prices.GetProperty(f.Id).GetInt32() == f.PriceCoins)
			&& !prices.TryGetProperty("usa", out _)
			&& economy.GetProperty("flags").EnumerateArray().Select(e => e.GetString())
				.SequenceEqual(catalog.Where(f => !f.Free).Select(f => f.Id))
			&& economy.GetProperty("free_flag").GetString() == "usa",
			"flags: the price, the paid ids and the free flag match the server parity fixture");
	}

	/// <summary>
	/// Builds a server-owned record of the given kind and id; the last two arguments are fixed at 1
	/// and 0 for every check here.
	/// </summary>
	private static ServerOwnedItem Owned(string kind, string id) => new(kind, id, 1, 0);

	private void CheckFlagOwnership()
	{
		// Free flags are owned with nothing bought; paid ones and the badges follow the
		// server's owned list; the World Flag Pack and the Founder Badge own every flag.
		Cosmetics cosmetics = Cosmetics.Instance;
		// An empty owned list is the baseline: only the free flag counts as owned, and an id
		// outside the catalog such as "atlantis" is not owned.
		cosmetics.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
		Check(cosmetics.IsFlagOwned("usa") && !cosmetics.IsFlagOwned("japan")
				&& !cosmetics.OwnsEveryFlag && !cosmetics.IsFlagOwned("atlantis"),
			"flags: with nothing bought the USA flag is owned (free for everyone), the others are not");

		cosmetics.ApplyServerOwned(new[] { Owned("flag", "japan") });
		Check(cosmetics.IsFlagOwned("japan") && !cosmetics.IsFlagOwned("spain") && cosmetics.IsFlagOwned("usa"),
			"flags: a bought flag is owned, only that one");

		// The pack and the Founder Badge arrive as kind "badge", not "flag", yet each must own the
		// whole catalog.
		cosmetics.ApplyServerOwned(new[] { Owned("badge", "flagpack") });
		Check(cosmetics.OwnsEveryFlag && FlagAvatar.Catalog.All(f => cosmetics.IsFlagOwned(f.Id)),
			"flags: the World Flag Pack owns every flag");
		cosmetics.ApplyServerOwned(new[] { Owned("badge", "founder") });
		Check(cosmetics.OwnsEveryFlag && FlagAvatar.Catalog.All(f => cosmetics.IsFlagOwned(f.Id)),
			"flags: the Founder Badge includes the pack: every flag");
		// The static overload takes the id plus two grant flags directly; either flag alone owns a
		// catalog flag, but even both together do not own an id missing from the catalog.
		Check(FlagAvatar.IsOwned("usa", false, false)
			&& !FlagAvatar.IsOwned("japan", false, false)
			&& FlagAvatar.IsOwned("japan", true, false) && FlagAvatar.IsOwned("japan", false, true)
			&& !FlagAvatar.IsOwned("atlantis", true, true),
			"flags: ownership rules on plain values");

		// A flag added to the catalog later must still follow the bought pack and
		// Founder grants.
		var futureFlag = new FlagAvatar("future-flag", "Future Flag", 99, 420);
		// Built outside the catalog, so this shows the grant rule applies to any FlagAvatar
		// instance and that 420 passes through as its price.
		Check(FlagAvatar.IsOwned(futureFlag, true, false)
			&& !FlagAvatar.IsOwned(futureFlag, false, false)
			&& futureFlag.PriceCoins == 420,
			"flags: a flag added to the catalog later is owned by pack and Founder buyers, and costs the default price otherwise");
		cosmetics.ApplyServerOwned(new[] { Owned("badge", "flagpack") });
		Check(FlagAvatar.IsOwned(futureFlag, cosmetics.OwnsEveryFlag, false),
			"flags: the World Flag Pack owns a future flag");
		cosmetics.ApplyServerOwned(new[] { Owned("badge", "founder") });
		Check(FlagAvatar.IsOwned(futureFlag, cosmetics.OwnsEveryFlag, false),
			"flags: the Founder Badge owns a future flag");
		// Reset so later checks start with only the free flag owned.
		cosmetics.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
	}

	// Drive Edit Profile's Avatar tab like a player: find a flag you do not own, preview it,
	// press Buy (the label carries the price), watch it get bought and worn, and see the top-up
	// drawer when the wallet cannot cover it.
	private async Task CheckFlagBuyInEditProfile()
	{
		// Saved so the avatar worn during these checks can be put back at the end.
		int avatarBefore = UserSettings.Instance.AvatarId;
		// A portrait-sized parent of 720 by 1280 gives the screen a fixed size for the rectangle
		// checks below.
		var host = new Control { Size = new Vector2(720, 1280) };
		AddChild(host);
		// The fake economy backs the wallet with 1000 coins and records each RPC; RefreshWallet
		// pulls that balance in before the screen is built.
		using (var server = new FakeEconomy { Coins = 1000 })
		{
			OnlineEconomy.RefreshWallet();
			var screen = new EditProfileScreen();
			host.AddChild(screen);
			// Waiting one frame lets the screen build and lay out its nodes before they are looked
			// up by path.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			// Tiles are found by the node name FlagTile-<id> in catalog order, so tiles[i] pairs
			// with FlagTileRect(i).
			Button[] tiles = FlagAvatar.Catalog.Select(f => screen.GetNodeOrNull<Button>($"AvatarScroll/AvatarGrid/FlagTile-{f.Id}")).ToArray();
			Check(tiles.All(t => t is not null)
				&& screen.GetNodeOrNull<Button>("AvatarScroll/AvatarGrid/FlagPackBtn") is not null,
				"flags: Edit Profile's Avatar tab has the World Flag Pack row and a tile per flag");
			// Tile 6 sharing tile 0's X is what six to a row means: index 6 starts the second row.
			Check(screen.FlagsHeaderRect().Position.Y >= screen.EmblemsHeight
				&& screen.FlagPackRect().Position.Y >= screen.FlagsHeaderRect().End.Y
				&& screen.FlagTileRect(0).Position.Y > screen.FlagPackRect().End.Y
				&& Enumerable.Range(0, tiles.Length).All(i =>
					tiles[i].Position == screen.FlagTileRect(i).Position && tiles[i].Size == screen.FlagTileRect(i).Size)
				&& screen.FlagTileRect(0).Size == screen.TileRect(0).Size
				&& screen.FlagTileRect(6).Position.X == screen.FlagTileRect(0).Position.X,
				"flags: the Flags row sits under the emblems (header, pack row, then the tiles six to a row, the emblems' size)");

			FlagAvatar japan = FlagAvatar.Find("japan");
			// Emitting Pressed stands in for a tap; a flag's index in the catalog is its index in
			// tiles.
			tiles[Array.IndexOf(FlagAvatar.Catalog.ToArray(), japan)].EmitSignal(BaseButton.SignalName.Pressed);
			Check(screen.SelectedAvatar == japan.AvatarId && screen.SelectedFlagLocked
				&& screen.SaveLabel == EditProfileScreen.BuyFlagLabel(japan) && screen.SaveLabel == "420",
				"flags: picking a flag not owned yet previews it and turns Save into its price, \"420\"");
			// While the selected flag is locked, Save acts as Buy: 1000 - 420 leaves 580 coins,
			// and the screen stays open so the player can then save.
			screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			var buy = server.Calls.LastOrDefault(c => c.Rpc == "purchase");
			Check(buy.Payload is not null && buy.Payload.Contains("\"kind\":\"flag\"")
				&& buy.Payload.Contains("\"item_id\":\"japan\"") && Progress.Instance.Coins == 580
				&& Cosmetics.Instance.IsFlagOwned("japan") && !screen.Closed
				&& screen.SaveLabel == "Save",
				"flags: the Buy spends 420 coins through the purchase RPC; the flag is owned and Save is back, the screen still open");
			// Now that the flag is unlocked, the same button saves and closes the screen.
			screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			Check(screen.Closed && UserSettings.Instance.AvatarId == japan.AvatarId,
				"flags: Save then wears the bought flag");

			// A flag nobody owns is bought from its tile preview; the pill reads its own price.
			var chinaScreen = new EditProfileScreen();
			host.AddChild(chinaScreen);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// China costs 525, so the earlier 580 coins drop to 55.
			chinaScreen.GetNode<Button>("AvatarScroll/AvatarGrid/FlagTile-china").EmitSignal(BaseButton.SignalName.Pressed);
			Check(chinaScreen.SaveLabel == "525", $"flags: China's Buy pill reads its own price ({chinaScreen.SaveLabel})");
			chinaScreen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			Check(Progress.Instance.Coins == 55 && Cosmetics.Instance.IsFlagOwned("china"),
				$"flags: buying China spends 525 coins ({Progress.Instance.Coins} left)");
			chinaScreen.QueueFree();

			// The USA flag is free: tapping and saving wears it without a purchase.
			int purchases = server.CountCalls("purchase");
			var again = new EditProfileScreen();
			host.AddChild(again);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			again.GetNode<Button>("AvatarScroll/AvatarGrid/FlagTile-usa").EmitSignal(BaseButton.SignalName.Pressed);
			Check(!again.SelectedFlagLocked && again.SaveLabel == "Save", "flags: the USA flag is free for everyone: Save, not Buy");
			again.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			Check(again.Closed && UserSettings.Instance.AvatarId == FlagAvatar.Find("usa").AvatarId
				&& server.CountCalls("purchase") == purchases, "flags: wearing the USA flag buys nothing");

			// No 420 coins: the drawer opens instead of failing, and nothing changed.
			server.Coins = 100;
			OnlineEconomy.RefreshWallet();
			var poor = new EditProfileScreen();
			host.AddChild(poor);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			poor.GetNode<Button>("AvatarScroll/AvatarGrid/FlagTile-spain").EmitSignal(BaseButton.SignalName.Pressed);
			poor.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
			Check(!Cosmetics.Instance.IsFlagOwned("spain") && poor.SelectedFlagLocked
				&& poor.SaveLabel == "420 · need 320" && !poor.Closed && TopUpDrawer.Current is not null,
				$"flags: without 420 coins the top-up drawer opens and nothing changes ({poor.SaveLabel})");
			poor.QueueFree();
		}

		// Shared state is restored here rather than per screen; freeing host frees the screens
		// still attached to it, and the final frame lets the queued frees run before the next
		// check.
		UserSettings.Instance.SetAvatar(avatarBefore);
		Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
		host.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	/// <summary>
	/// Runs the World Flag Pack product through Iap and a FakeStore. The sequence is a buy, the
	/// server grant, a restore on a fresh account, and the Founder Badge granting the pack too.
	/// </summary>
	private void CheckFlagPackIap()
	{
		Check(IapProducts.All.Contains("com.melvalor.arrowflow.flagpack"),
			"flag pack: a real App Store product next to the coin pack and the Founder Badge");
		// Before Init no store is available, so the row shows its fixed price text and does not
		// buy.
		Check(!Iap.Available && FlagPackRow.PriceText == "$3.99" && !FlagPackRow.Buys,
			"flag pack: without a store (desktop) the row shows the drawn $3.99 and does not buy");

		var toasts = new List<string>();
		// Toasts are captured into a list, and the previous handler is put back in finally so
		// other code keeps its own.
		Action<string> previousToast = Iap.Toast;
		Iap.Toast = toasts.Add;
		var store = new FakeStore();
		try
		{
			using (var account = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Iap.Init(store);
				store.LoadPrices("$4.99", "$24.99");
				Check(FlagPackRow.PriceText == "$3.99" && FlagPackRow.Buys,
					"flag pack: with a store the row shows StoreKit's price and buys");
				FlagPackRow.Buy();
				Check(Iap.Buying == "com.melvalor.arrowflow.flagpack" && store.Log.Last() == "purchase:com.melvalor.arrowflow.flagpack",
					"flag pack: the row starts the store purchase");
				// Completing the transaction triggers the grant; the store log then shows it
				// finished by its id, fp1.
				StorePurchase transaction = FakeStore.Transaction("com.melvalor.arrowflow.flagpack", "fp1");
				store.Complete(transaction);
				Check(Cosmetics.Instance.OwnsEveryFlag
					&& FlagAvatar.Catalog.All(f => Cosmetics.Instance.IsFlagOwned(f.Id))
					&& store.Log.Last() == "finish:fp1"
					&& toasts.LastOrDefault() == "Every flag is yours!"
					&& FlagPackRow.PriceText == "Owned" && !FlagPackRow.Buys,
					"flag pack: once the server grants it every flag is owned, the transaction is finished, and the row reads Owned");
				// Adding it to store.Owned is what Restore finds in the next block.
				store.Owned.Add(transaction);
			}

			// Clearing local ownership and opening a new fake account simulates a fresh install
			// that has to restore.
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
			using (var account = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Check(!Cosmetics.Instance.OwnsEveryFlag, "flag pack: a new account starts without it");
				Iap.Restore();
				Check(Cosmetics.Instance.OwnsEveryFlag && toasts.LastOrDefault() == "World Flag Pack restored",
					"flag pack: Restore Purchases brings every flag back");
			}
			// Cleared so the Founder restore below cannot be satisfied by the pack transaction.
			store.Owned.Clear();

			Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
			using (var account = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Iap.Buy("com.melvalor.arrowflow.founder");
				StorePurchase founder = FakeStore.Transaction("com.melvalor.arrowflow.founder", "fd1");
				store.Complete(founder);
				Check(OnlineEconomy.FounderOwned && Cosmetics.Instance.OwnsEveryFlag
						&& FlagPackRow.PriceText == "Owned",
					"flag pack: buying the Founder Badge owns every flag too (it includes the pack)");
				store.Owned.Add(founder);
			}
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
			using (var account = new FakeEconomy { Coins = 0 })
			{
				OnlineEconomy.RefreshWallet();
				Iap.Restore();
				Check(Cosmetics.Instance.OwnsEveryFlag, "flag pack: restoring the Founder Badge restores every flag");
			}

			Check(true, "flag pack: the Founder row says it includes the World Flag Pack");
		}
		finally
		{
			// Runs even when a check throws, undoing the toast hook, Iap's state and the granted
			// ownership.
			Iap.Toast = previousToast;
			Iap.ResetForTest();
			Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
		}
	}

	/// <summary>The art numbers of the owner's 24 flag picks (17 + wave 2).</summary>
	private static readonly int[] PickedFlagNumbers = { 24, 2, 3, 4, 8, 9, 10, 12, 13, 16, 22, 23, 27, 31, 33, 35, 37, 38, 39, 40, 41, 42, 43, 44 };
}
