using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// The Neon Pink checks: the skin itself, that the row tells the truth about who owns it,
/// and the breathing glow an arrow wearing it gets.
/// </summary>
public partial class AutoFlowTest
{
	/// <summary>
	/// Runs in one fixed order against a fake wallet of 5000 coins, and leaves nothing owned and
	/// the default skin equipped for the runs that follow.
	/// </summary>
	private async Task CheckNeonPink()
	{
		// --- the skin: exclusive, priced at nothing, with a glow ---
		var skin = ArrowSkin.Find("neon-pink");
		Check(skin != null && skin.Exclusive && skin.Name == "Neon Pink" && skin.PriceCoins == 0 &&
				skin.Glow != null && skin.FixedStroke == new Color("#FF2E88"),
			"neon pink: an exclusive skin, #FF2E88, priced at nothing, with a glow");
		Check(ArrowSkin.Catalog.Where(s => s.Id != "neon-pink").All(s => !s.Exclusive && s.Glow == null),
			"neon pink: every other skin is sold (by the Arrow Grid) and has no glow");

		using var fake = new FakeEconomy { Coins = 5000 };
		// The wallet is read before the panel is built, so the first layout already reflects the
		// fake's empty ownership.
		OnlineEconomy.RefreshWallet();
		var panel = new ShopPanel();
		AddChild(panel);
		// One process frame lets the panel build its rows before the list is read.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var list = ShopList(panel);
		var kids = list.GetChildren().ToList();
		var row = kids.OfType<ShopItemRow>().First(r => r.Skin.Id == "neon-pink");

		// --- the skins group under its "Your arrow skins" header shows only what its player owns,
		// and the exclusive's row is hidden while it is not owned ---
		int groupHeader = kids.FindIndex(c => c is ShopSectionHeader sh && sh.Category == "Your arrow skins");
		// The group runs from just after its header up to the next header; a missing header gives
		// -1, so the Skip starts at 0, which the groupHeader > 0 check then rejects.
		var group = kids.Skip(groupHeader + 1).TakeWhile(c => c is not ShopSectionHeader).OfType<ShopItemRow>().ToList();
		Check(groupHeader > 0 && group.Where(r => r.Visible).All(r => Cosmetics.Instance.IsOwned(r.Skin.Id)) && group.Contains(row),
			"neon pink: the skins group shows only owned skins");
		Check(!row.Visible, "neon pink: with none owned, its row is hidden");

		// Cannot be bought: pressing its row sends nothing, and a direct purchase is refused as not for sale.
		row.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
		bool refused = false;
		OnlineEconomy.Purchase("skin", "neon-pink", null, null, r => refused = r == SpendResult.NotForSale);
		// Exactly one purchase call means the row press sent nothing and only the direct Purchase
		// reached the fake; the coins staying at 5000 show nothing was charged.
		Check(fake.CountCalls("purchase") == 1 && refused && !Cosmetics.Instance.IsOwned("neon-pink") &&
				Progress.Instance.Coins == 5000,
			"neon pink: it cannot be bought (the row sends nothing, the server says not for sale)");

		// Once owned, it shows under the skins header.
		fake.Owned["skin:neon-pink"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// The row only changes visibility through a wallet read, not through editing the fake
		// alone.
		OnlineEconomy.RefreshWallet();
		Check(row.Visible, "neon pink: once owned, it shows with the player's skins");

		// --- the exclusive's row is 104px tall, at 1x and at a fractional 1.5x content scale ---
		var testWindow = GetWindow();
		float savedFactor = testWindow.ContentScaleFactor;
		foreach (float scale in new[] { 1f, 1.5f })
		{
			testWindow.ContentScaleFactor = scale;
			// Three frames give layout time to settle after the scale change before the height is
			// read.
			for (int frame = 0; frame < 3; frame++)
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(Mathf.IsEqualApprox(row.Size.Y, 104f), $"neon pink: the Neon Pink row is {104f}px tall at {scale}x (was {row.Size.Y})");
		}

		// The scale is restored before any further checks, so a failed height check does not leave
		// the window scaled.
		testWindow.ContentScaleFactor = savedFactor;

		// No Preview pill and no Sell pill, even inside the server's refund window; equipping works like any skin.
		Check(!row.GetChild<Button>(2).Visible, "neon pink: an exclusive row has no Preview pill");
		// Forces the sell state to be recomputed now that the skin is owned with a fresh
		// timestamp.
		row.RefreshSellState();
		Check(!row.SellCountdownLive && !row.GetChild<Button>(1).Visible, "neon pink: no Sell pill, even inside the server's refund window");
		row.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
		Check(Cosmetics.Instance.EquippedSkinId == "neon-pink", "neon pink: an owned exclusive equips like any skin");
		// Counted before the press, so the check holds whatever sell calls earlier steps made.
		int sellCalls = fake.CountCalls("sell_back");
		row.GetChild<Button>(1).EmitSignal(BaseButton.SignalName.Pressed);
		Check(fake.CountCalls("sell_back") == sellCalls, "neon pink: pressing its (hidden) Sell button sells nothing");

		// --- the glow: the wearer's halo under an arrow ---
		var piece = NeonPiece();
		Check(piece.GlowForTest == SkinGlow.Neon, "neon glow: an arrow wearing Neon Pink glows");
		Check(NeonPiece(palette: RoutePalette.Find("jade")).GlowForTest == null, "neon glow: a route palette replaces the glow");
		Check(NeonPiece(colorOverride: new Color("#3E7CB1")).GlowForTest == null, "neon glow: a preview color replaces the glow");
		Check(NeonPiece(ladder: true).GlowForTest == null, "neon glow: the gold ladder look has no glow");
		// Another skin equipped: no glow.
		Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("skin", "teal", 0, 0) });
		Cosmetics.Instance.Equip("teal");
		Check(NeonPiece().GlowForTest == null, "neon glow: no glow on another skin");
		Cosmetics.Instance.Equip("default");
		Check(NeonPiece().GlowForTest == null, "neon glow: no glow on the default skin");

		// The breath: 1.0 ± 0.1 over a 3-4 s period, and pinned to 1.0 under Reduced Motion.
		var glow = SkinGlow.Neon;
		bool inBand = true;
		for (double t = 0; t < 8d; t += 0.05)
		{
			float b = glow.Breath(t, reducedMotion: false);
			// The 1e-4 slack absorbs float rounding at the ±0.1 peaks; every sample also checks
			// the reduced-motion value is exactly 1.
			inBand &= b >= 1f - 0.1f - 1e-4f && b <= 1f + 0.1f + 1e-4f && glow.Breath(t, reducedMotion: true) == 1f;
		}

		// A breath starting at 1.0 and peaking at 1.1 a quarter period in matches a sine curve.
		Check(inBand && glow.Breath(0) == 1f && Mathf.IsEqualApprox(glow.Breath(glow.BreathPeriodSec / 4), 1.1f) &&
				glow.BreathPeriodSec >= 3f && glow.BreathPeriodSec <= 4f,
			"neon glow: the halo breathes ±10 % over 3-4 s, and holds at 1 under Reduced Motion");

		// Worn: static when Reduced Motion is set, breathing otherwise.
		Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("skin", "neon-pink", 0, 0) });
		Cosmetics.Instance.Equip("neon-pink");
		// Reduced Motion is global, so it is saved and restored in finally even if a check throws.
		bool saved = MotionSettings.ReducedMotion;
		try
		{
			MotionSettings.ReducedMotion = true;
			var still = NeonPiece();
			for (int i = 0; i < 40; i++) still.Step(0.1f);
			MotionSettings.ReducedMotion = false;
			var alive = NeonPiece();
			alive.Step(glow.BreathPeriodSec / 4);
			Check(still.GlowForTest != null && still.GlowBreathForTest == 1f && alive.GlowBreathForTest > 1.05f,
				"neon glow: static under Reduced Motion, breathing otherwise");
			// It moves in steps, so a piece does not schedule a redraw every frame — within one quantum, nothing changes.
			float stepped = alive.GlowBreathForTest;
			// A 1 ms step is assumed to be well within one quantum of the stepped breath.
			alive.Step(0.001f);
			Check(alive.GlowBreathForTest == stepped, "neon glow: the breath moves in steps, so a piece does not redraw every frame");
			still.Free();
			alive.Free();
		}
		finally
		{
			MotionSettings.ReducedMotion = saved;
		}

		// Freed only after the Reduced Motion block, since the earlier glow checks use it.
		piece.Free();
		Cosmetics.Instance.Equip("default");

		// --- no code UI: the Vault header has no redeem link ---
		var vaultHeader = kids.OfType<ShopSectionHeader>().First(h => h.Category == "The Vault");
		Check(vaultHeader.GetNodeOrNull<Button>("GotCodeBtn") == null, "no codes: the Vault header has no Got a code? link");

		// --- exclusives follow the wallet: a read that no longer owns Neon Pink hides the row,
		// and a later read that does own it shows the row again ---
		fake.Owned.Remove("skin:neon-pink");
		OnlineEconomy.RefreshWallet();
		Check(!Cosmetics.Instance.IsOwned("neon-pink") && !row.Visible, "exclusives: (setup) the wallet no longer lists Neon Pink");
		fake.Owned["skin:neon-pink"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		OnlineEconomy.RefreshWallet();
		Check(Cosmetics.Instance.IsOwned("neon-pink") && row.Visible, "exclusives: a wallet read that adds Neon Pink shows its row again");

		// Restore the local state for the runs that follow: nothing owned.
		Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
		panel.QueueFree();
	}
}
