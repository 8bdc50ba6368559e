/*
 * Runs two shop and layout tests on AutoFlowTest. The first raises the text scale to 1.4 and
 * builds each hand-listed screen and every bottom drawer found by reflection in its own fit host.
 * It waits for layout and gathers text overruns, then measures a few fixed strings against the
 * sizes their helpers pick, and sets the scale back to 1. The second binds Iap to a fake store and
 * presses the shop's coin-pack, Founder and Restore buttons by emitting Pressed signals. It reads
 * back prices, the store log, toasts and the coin balance, then resets Iap and the economy and
 * checks a shop that has no store.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
	public partial class AutoFlowTest
	{
		// ===== 140 % text-size fit: every piece of text on the main panels and on every bottom
		// drawer ends up inside its box and inside the screen, and so do the Settings sponsor
		// line, the level-clear stat values and the shop's pill labels.
		public async System.Threading.Tasks.Task TestTextSizeFitAt140Percent()
		{
			// Set before any panel is built, so every screen below is laid out and measured with
			// reduced motion on.
			MotionSettings.ReducedMotion = true;
			UiType.SetTextScale(1.4f);
			// The disposable fake wallet gives the panels a four-digit coin count and some tickets
			// to show; RefreshWallet then pushes it to the economy before any panel reads it.
			using var fakeEconomy = new FakeEconomy { Coins = 1_240, Tickets = 3 };
			OnlineEconomy.RefreshWallet(null);
			// Each host gets its own parent.
			var drawerHosts = new List<(string Name, Func<Control, Node> Open)>
			{
				("Home", h => { var panelB = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>(); h.AddChild(panelB); return panelB; }),
				("Settings", h => { var panelB = new SettingsPanel { RestoreWordmarkOnClose = false }; h.AddChild(panelB); return panelB; }),
				("Shop Grid", h => { var panelB = new ShopPanel(); h.AddChild(panelB); return panelB; }),
				("Shop Coins", h => ShopPanel.OpenTo(h, ShopPanel.Section.Coins)),
				("League", h => { var panelB = new LeagueScreen(); h.AddChild(panelB); return panelB; }),
				("Arena lobby", h => { var panelB = new ArenaLobbyScreen(); h.AddChild(panelB); return panelB; }),
				("Level", h => {
					// A casual run on level 3 is started before LevelScene is instantiated, so the
					// scene has a live run to lay out.
					GameManager.Instance.StartCasual(3);
					var panelB = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
					h.AddChild(panelB);
					return panelB;
				}),
				("Complete card", h =>
				{
					var stateB = new GameState(AuthoredLevels.GetLevel(21), new RunSetup(RunMode.Softcore, 5, 5));
					stateB.Tap(-1);
					var panelB = new CompletePanel();
					h.AddChild(panelB);
					// A reward of 1234 coins puts a four-digit value on the card, the same
					// "+1,234" the cell check below measures.
					panelB.Configure(stateB, false, coinsAwarded: 1234, sync: CompletePanel.SyncState.Local);
					return panelB;
				}),
				("Inbox", h => { var panelB = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>(); h.AddChild(panelB); InboxDrawer.Open(panelB); return panelB; }),
				// Host it on Home and open the popup's edit mode.
				("Edit Profile", h => { var panelB = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>(); h.AddChild(panelB); return panelB; })
			};
			// Only concrete BottomDrawer subclasses with a public parameterless constructor can be
			// built by Activator.CreateInstance. They are sorted by name so the drawers run in a
			// stable order.
			var drawerTypes = typeof(BottomDrawer).Assembly.GetTypes()
				.Where(t => t.IsSubclassOf(typeof(BottomDrawer)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
				.OrderBy(t => t.Name);
			foreach (var type in drawerTypes)
				drawerHosts.Add(("drawer " + type.Name, h => { var panelB = (BottomDrawer)Activator.CreateInstance(type); h.AddChild(panelB); return panelB; }));
			// Only reflected drawers are counted, so the hand-listed hosts cannot raise the total
			// that is checked after the loop.
			int drawersChecked = 0;
			foreach (var pair in drawerHosts)
			{
				// Every entry gets a fresh host, so no panel left by an earlier entry can shift
				// this one's layout.
				var host = await BuildFitHost();
				var panel = pair.Open(host);
				await WaitForLayout();
				if (pair.Name == "Edit Profile")
				{
					// The profile button on Home's top bar opens the popup; its edit-name button
					// then switches it to edit mode, with a layout wait after each press.
					panel.GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
					await WaitForLayout();
					ProfilePopup.Open?.GetNode<Button>("EditNameBtn").EmitSignal(BaseButton.SignalName.Pressed);
					await WaitForLayout();
				}
				if (pair.Name.StartsWith("drawer")) drawersChecked++;
				// For Edit Profile the open popup is measured instead of the host; if no popup
				// opened, the host is measured.
				var results = TextOverruns(pair.Name == "Edit Profile" && ProfilePopup.Open != null ? ProfilePopup.Open : host);
				// Only the first four overruns go into the message, so a badly broken panel still
				// gives a short line.
				Check(results.Count == 0, $"text size fit @140%: {pair.Name}: every Label/Button/field fits its box and the screen ({string.Join("; ", results.Take(4))})");
				// Any popup still open is closed here, so it cannot be measured again with the
				// next host.
				ProfilePopup.Open?.Close();
				host.QueueFree();
				// Let the freed host leave the tree before the next one is built.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			// This lower bound fails the test if reflection finds fewer than 20 drawers, instead
			// of passing on a short or empty list.
			Check(drawersChecked >= 20, $"text size fit @140%: every bottom drawer was checked ({drawersChecked})");
			// The Settings sponsor line.
			var sponsorFont = SettingsContent.SponsorFont(720f);
			const string sponsorLine = "Sponsored by — Lanlaren.com — Domains. Hosting. Websites.";
			// The font size is asked for at a 720 px width, and the measured line must then be no
			// wider than 624 px.
			Check(UiType.SemiBold.GetStringSize(sponsorLine, fontSize: sponsorFont).X <= 624f,
				"text size fit @140%: the Settings sponsor line fits the screen");
			// The level-clear stat values fit their cells.
			foreach (var value in new[] { "+1,234", "10.5s", "9m 59.9s" })
			{
				// ValueSize chooses a font size for each value at the cell width, and the line
				// below measures the value at that size. So a long value such as "9m 59.9s" only
				// passes if the helper shrinks it enough.
				int valueSize = CompletePanel.ValueSize(value, CompletePanel.CellValueWidth);
				Check(UiType.SemiBold.GetStringSize(value, fontSize: valueSize).X <= CompletePanel.CellValueWidth,
					$"text size fit @140%: the level-clear value '{value}' fits its cell");
			}
			// The shop's pill labels fit their 80 px-wide pills.
			foreach (var label in new[] { "Preview", "Equip", "Claim", "Buy" })
			{
				// PillFont is given the label and 23 × 4 = 92 as its width argument; the label
				// measured at the returned size must then be at most 80 px.
				int pillSize = ShopPills.PillFont(label, 23f * 4f);
				Check(UiType.SemiBold.GetStringSize(label, fontSize: pillSize).X
					<= 80f, $"text size fit @140%: the shop's '{label}' pill label stays inside its pill");
			}
			// Puts the text scale back to 100 % so later tests lay out at normal size.
			UiType.SetTextScale(1f);
		}

		// ----- vault + store: the Founder seller + Restore Purchases -----
		public async Task TestVaultAndStoreBinding()
		{
			var toasts = new List<string>();
			var previousToast = Iap.Toast;
			// Toasts are collected into a list so the Restore check can read the last one; the
			// previous handler is put back before the second shop is built.
			Iap.Toast = toasts.Add;
			var store = new FakeStore();
			// A fresh, empty wallet.
			using var economy = new FakeEconomy { Coins = 0 };
			// With a wallet of 0 coins, a balance of 500 after the purchase shows that the pack's
			// coins arrived.
			OnlineEconomy.RefreshWallet(null);
			Iap.Init(store);
			var shopA = new ShopPanel();
			AddChild(shopA);
			// One frame lets the shop build its children before the tree is walked.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// The Vault body is reached by child position: the second child's first child's first
			// child. Reordering the shop's children breaks this lookup.
			var vaultBody = shopA.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
			var featuredBuyBtn = shopA.RefillsView.GetNodeOrNull<Button>("FeaturedBuyBtn");
			var badgeRow = vaultBody.GetNodeOrNull<FounderBadgeRow>("FounderBadgeRow");
			var vaultHeader = vaultBody.GetNodeOrNull<ShopSectionHeader>("VaultHeader");
			var restoreBtn = vaultHeader?.GetNodeOrNull<Button>("RestorePurchasesBtn");
			// The badge row must sit right after the Vault header, and the Founder row must not be
			// disabled.
			Check(featuredBuyBtn != null && badgeRow != null && restoreBtn != null
				&& vaultBody.GetChild(badgeRow.GetIndex(false) - 1) == vaultHeader
				&& !FounderBadgeRow.Disabled,
				"vault+store: the Founder Badge leads a live Vault, Restore purchases is a link in the Vault header; Coins sells the 500 pack");
			Check(restoreBtn != null && restoreBtn.Position.X > vaultHeader.Size.X / 2,
				"vault+store: the Restore purchases link sits at the right end of the header");
			// Before StoreKit answers, the Founder price reads "…" rather than a hardcoded price.
			Check(ShopRefillsView.PriceText(ShopRefillsView.Featured) == "$4.99"
				&& FounderBadgeRow.PriceText == "…",
				"vault+store: before StoreKit answers the Founder price reads \"…\" (the coin card shows its list price), never a hardcoded $25");
			// The first price goes to the coin pack and the second to the Founder badge, as the
			// following check reads them.
			store.LoadPrices("4,99 €", "24,99 €");
			Check(ShopRefillsView.PriceText(ShopRefillsView.Featured) == "4,99 €"
				&& FounderBadgeRow.PriceText == "24,99 €", "vault+store: the rows show StoreKit's localized prices");
			featuredBuyBtn.EmitSignal(BaseButton.SignalName.Pressed);
			Check(store.Log.Contains("purchase:com.melvalor.arrowflow.coins500")
				&& ShopRefillsView.PriceText(ShopRefillsView.Featured) == "…",
				"vault+store: tapping the 500 coins starts its purchase (price reads \"…\" meanwhile)");
			// Completing the transaction credits the coins and brings the pack's price back from
			// "…".
			store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "v1"));
			Check(Progress.Instance.Coins == 500 && ShopRefillsView.PriceText(ShopRefillsView.Featured) == "4,99 €",
				"vault+store: the pack's coins arrive");
			var founderBuyBtn = badgeRow.GetNode<Button>("FounderPriceBtn");
			founderBuyBtn.EmitSignal(BaseButton.SignalName.Pressed);
			Check(store.Log.Contains("purchase:com.melvalor.arrowflow.founder")
				&& shopA.GetNodeOrNull<InfoModal>("FounderInfoModal") == null,
				"vault+store: the Founder price buys instead of opening the card");
			var infoBtn = badgeRow.GetNode<Button>("FounderInfoBtn");
			infoBtn.EmitSignal(BaseButton.SignalName.Pressed);
			var founderInfo = shopA.GetNodeOrNull<InfoModal>("FounderInfoModal");
			Check(founderInfo != null, "vault+store: the ⓘ still opens the Founder Badge card");
			founderInfo?.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
			// The modal opened by the ⓘ is closed, so the check after the "Owned" tap only sees a
			// modal that this tap opened.
			if (founderInfo != null) CloseDrawer(founderInfo);
			store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.founder", "v2"));
			Check(FounderBadgeRow.PriceText == "Owned" && !FounderBadgeRow.PriceBuys,
				"vault+store: once owned the Founder price reads \"Owned\" and no longer buys");
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			badgeRow.GetNode<Button>("FounderPriceBtn").EmitSignal(BaseButton.SignalName.Pressed);
			// A count of exactly one shows that pressing the owned price logged no second Founder
			// purchase.
			Check(shopA.GetNodeOrNull<InfoModal>("FounderInfoModal") != null
				&& store.Log.Count(l => l == "purchase:com.melvalor.arrowflow.founder") == 1,
				"vault+store: tapping \"Owned\" opens the card instead of a second purchase");
			restoreBtn.EmitSignal(BaseButton.SignalName.Pressed);
			Check(store.Log.Contains("restore") && toasts.Last() == "No purchases to restore",
				"vault+store: Restore Purchases asks the store to restore");
			shopA.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Iap.Toast = previousToast;
			// Unbinding Iap and applying an empty owned list clears the store and the Founder
			// ownership. Without this the second shop would still show localized prices or
			// "Owned".
			Iap.ResetForTest();
			OnlineEconomy.ApplyOwned(new List<OwnedItemBody>());
			ResetEconomyCaches();
			var shopB = new ShopPanel();
			AddChild(shopB);
			var vaultB = shopB.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
			Check(vaultB.GetNodeOrNull("VaultHeader/RestorePurchasesBtn") == null
				&& CoinPackRow.PriceText == "$5" && FounderBadgeRow.PriceText == "$25",
				"vault: without a store there is no Restore link and the rows keep their placeholder prices");
			shopB.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}
}
