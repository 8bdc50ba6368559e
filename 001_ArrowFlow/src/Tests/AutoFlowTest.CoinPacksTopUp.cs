using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using ArrowFlow.Billing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
	private const string SelfCardJson = "{\"user_id\":\"00000000-0000-4000-8000-000000000b0b\",\"username\":\"Me\",\"avatar_url\":\"avatar:03|frame:orbit\",\"country\":\"DE\",\"level\":42,\"tier\":\"silver\",\"rank\":7,\"online\":true,\"is_friend\":false,\"is_self\":true,\"streak\":5,\"h2h\":{\"wins\":3,\"losses\":1}}";

	// The card's friend rpcs are recorded here, so the test can answer them like the server would.
	private readonly List<(string Rpc, string Payload, Action<NakamaResponse> Done)> _friendCalls = new();

	/// Every tap on the player card (the flip tiles, the playtime chip and Edit
	/// profile) plays the shared tap sound exactly once.
	private async Task CheckCardTapSfx()
	{
		// Waits one frame so the nodes freed by the previous check are gone before this one builds
		// its own.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// Keeps the caller's motion and audio hooks so the finally block can put them back
		// whatever the checks do.
		var reducedBefore = MotionSettings.ReducedMotion;
		var callbackBefore = AudioManager.TestPlayCallback;
		_friendCalls.Clear();
		// Returning true claims the rpc, so the card waits for the answer this test gives through
		// the recorded callback.
		NetworkService.FriendRpcForTest = (rpc, payload, done) =>
		{
			_friendCalls.Add((rpc, payload, done));
			return true;
		};
		// Returning false leaves user lookups unclaimed; the card gets only the friend rpc answer
		// to work with.
		NetworkService.GetUsersForTest = (_, _) => false;
		Friends.Clear();
		var heard = new List<string>();
		var host = new Godot.Control { Name = "CardTapSfxHost" };
		host.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
		AddChild(host);
		try
		{
			// Reduced motion keeps the card's frames steady during the checks.
			MotionSettings.ReducedMotion = true;
			// The seed carries only the id and name; the level, rank and flip tiles come from the
			// friend rpc reply.
			var sheet = PlayerCardSheet.Open(host, new PlayerCardSeed(
				"00000000-0000-4000-8000-000000000b0b", "Me", 0, 0, null, null, 0, false, true));
			await WaitFrames(2);
			// The card sends its friend rpc while opening, so index 0 is its first call; without
			// it the list is empty and this throws.
			_friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, SelfCardJson));
			await WaitFrames(2);
			// The audio hook goes in only after the card is filled, so sounds from opening and
			// loading are not counted.
			AudioManager.TestPlayCallback = heard.Add;
			// Tiles 1 to 4 are the flip tiles; each press is counted on its own after clearing.
			for (var index = 1; index <= 4; index++)
			{
				heard.Clear();
				sheet.TileButton(index).EmitSignal(BaseButton.SignalName.Pressed);
				Check(heard.Count == 1 && heard[0] == "ui_open",
					$"card tap sfx: flip tile {index} plays the shared tap sound once ({string.Join(",", heard)})");
			}
			heard.Clear();
			sheet.PlayedButton.EmitSignal(BaseButton.SignalName.Pressed);
			Check(heard.Count == 1 && heard[0] == "ui_open",
				$"card tap sfx: the playtime chip plays the shared tap sound once ({string.Join(",", heard)})");
			// Closes what the playtime chip opened, so the Edit press reaches the card and not an
			// overlay on top.
			sheet.CloseOverlay();
			heard.Clear();
			sheet.EditButton.EmitSignal(BaseButton.SignalName.Pressed);
			Check(heard.Count == 1 && heard[0] == "ui_open",
				$"card tap sfx: Edit profile plays the shared tap sound once, not twice ({string.Join(",", heard)})");
		}
		finally
		{
			AudioManager.TestPlayCallback = callbackBefore;
			// Edit profile may add its screen under the host; these are freed along with it so
			// none outlives the test.
			foreach (var editor in Descendants<EditProfileScreen>(host)) editor.QueueFree();
			host.QueueFree();
			// Two frames let the queued frees happen before the network hooks are removed, so a
			// node still closing finds them in place.
			await WaitFrames(2);
			NetworkService.FriendRpcForTest = null;
			NetworkService.GetUsersForTest = null;
			Friends.Clear();
			MotionSettings.ReducedMotion = reducedBefore;
		}
	}

	/// The Coins section's packs are alive: every icon moves over time, the rays and
	/// the shimmer are shaders driven by the shared clock, Reduce motion holds one
	/// still frame, and the section allocates nothing per frame.
	private async Task CheckCoinPacksAlive()
	{
		var economy = new FakeEconomy() { Coins = 400 };
		// The fake economy is disposed at the end of the block, after the finally below has run.
		using (economy)
		{
			// No nakama in the test: the local balance stands in for the server reply.
			OnlineEconomy.RefreshWallet();

			// A fake store gives the packs their products without a real store; ResetForTest in
			// finally undoes it.
			Iap.Init(new FakeStore());
			var reducedWas = MotionSettings.ReducedMotion;
			MotionSettings.ReducedMotion = false;
			var panel = OpenShop(this);
			await WaitFrames(2);
			var refills = panel.RefillsView;
			// Scrolls the list by the gap between the Coins section and the top of the list, so
			// the section is in view and its packs are drawn.
			panel.List.ScrollVertical += (int)(refills.GlobalPosition.Y - panel.List.GlobalPosition.Y);
			await WaitFrames(2);
			var packs = IapProducts.CoinPacks.Length;
			try
			{
				var featuredTall = refills.FeaturedRect.Size.Y;
				Check(featuredTall == 196f && Enumerable.Range(0, ShopRefillsView.MorePacks.Length)
					.All(i => refills.PackRect(i).Size.Y == 236f),
					"coin packs alive: the featured 500 card and the grid cards keep their sizes (196 and 236 px tall)");
				// Each pack icon is drawn at clock 0 and at 1 s; a zero entry counts as nothing
				// drawn, so it fails the check instead of passing as a frame.
				var atCoins = await DrawPackIcons(refills, 0.0);
				var moved = await DrawPackIcons(refills, 1.0);
				Check(Enumerable.Range(0, packs).All(i => atCoins[i] != 0 && moved[i] != 0 && atCoins[i] != moved[i]),
					"coin packs alive: every pack's icon moves (t=0 vs t=1 s differ: " + string.Join(",",
						Enumerable.Range(0, packs).Select(i => atCoins[i] != 0 && atCoins[i] != moved[i])) + ")");
				// Distinct frames across packs show each pack follows its own phase and not one
				// shared frame.
				Check(Enumerable.Distinct(atCoins).Count() == packs && Enumerable.Distinct(moved).Count() == packs,
					"coin packs alive: no two packs draw the same frame");
				// The rays are one shader rect turned by the shared clock.
				var rays = refills.RaysForTest;
				// The clock is set to 0 before stepping 1 s, so the change in "turn" comes from
				// this test's step alone.
				refills.SetClockForTest(0);
				refills._Process(0);
				var ray0 = (float)((ShaderMaterial)rays!.Material).GetShaderParameter("turn");
				refills._Process(1);
				var ray1 = (float)((ShaderMaterial)rays.Material).GetShaderParameter("turn");
				// The shader must not read TIME; its only motion is the "turn" parameter the
				// section's clock sets, which Reduce motion can freeze.
				Check(rays != null && rays.Visible && rays.Material is ShaderMaterial rayMat
					&& rayMat.Shader is Shader rayShader
					&& rayShader.ResourcePath == "res://assets/shaders/shop_coin_rays.gdshader"
					&& !rayShader.Code.Contains("TIME")
					&& ray0 != ray1,
					$"coin packs alive: the 12,000 chest's golden rays are a shader on one rect, turned by the shared clock ({ray0} -> {ray1})");
				var shimmer = refills.ShimmerForTest;
				Check(shimmer != null && shimmer.Visible && shimmer.Material is ShaderMaterial shMat
					&& shMat.Shader is Shader shShader
					&& shShader.ResourcePath == "res://assets/shaders/shop_coin_shimmer.gdshader"
					&& !shShader.Code.Contains("TIME"),
					"coin packs alive: the Best value card and badge shimmer through a shader");
				// Under Reduce motion every pack holds one still frame, over time too.
				MotionSettings.ReducedMotion = true;
				// Stepping the clock after Reduce motion is on shows that "turn" stays put while
				// time still goes by.
				refills._Process(0.5);
				var stillTurn = (float)((ShaderMaterial)rays!.Material).GetShaderParameter("turn");
				var still0 = await DrawPackIcons(refills, 0.0);
				var still2 = await DrawPackIcons(refills, 2.7);
				refills._Process(1.7);
				// The still frame must differ from the moving frame at t=0, so a stopped animation
				// at its start does not count as the still frame.
				Check(still0.All(f => f != 0) && still0.SequenceEqual(still2) && !still0.SequenceEqual(atCoins)
					&& (float)((ShaderMaterial)rays!.Material).GetShaderParameter("turn") == stillTurn,
					"coin packs alive: under Reduce motion every pack (and the rays) holds one still frame over time");
				MotionSettings.ReducedMotion = false;
				// Performance: the clock and the shaders allocate nothing per frame, and
				// the engine logs no errors meanwhile.
				var errors = new EngineErrorCatcher();
				// The logger is removed in its own finally so a failed frame does not leave it
				// attached for later checks.
				OS.AddLogger(errors);
				long processBytes = 0;
				try
				{
					refills.SetClockForTest(0);
					// Twenty warm-up frames let any first-use work happen before the allocation
					// count starts.
					for (var warmup = 0; warmup < 20; warmup++)
					{
						refills._Process(0.016);
						await WaitFrames(1);
					}
					refills.TraceForTest(true);
					for (var frame = 0; frame < 300; frame++)
					{
						// Each traced frame forces the packs to redraw, so the draw allocations
						// are counted too, not just the clock.
						refills.RedrawPacksForTest();
						// Only the _Process call sits between the two readings, so await and
						// frame-wait work is left out of processBytes.
						var before = GC.GetAllocatedBytesForCurrentThread();
						refills._Process(0.05);
						processBytes += GC.GetAllocatedBytesForCurrentThread() - before;
						await WaitFrames(1);
					}
				}
				finally
				{
					OS.RemoveLogger(errors);
				}
				var drawCalls = refills.TracedDraws;
				var traced = refills.TracedBytes;
				refills.TraceForTest(false);
				// At least 300 × packs draws shows every pack really drew on each of the 300
				// frames, so 0 B is not an empty loop.
				Check(processBytes == 0 && traced == 0 && drawCalls >= 300 * packs,
					$"coin packs perf: 300 Coins-section frames allocate 0 B (clock and shaders {processBytes} B, {drawCalls} pack draws {traced} B)");
				Check(errors.Count == 0, $"coin packs perf: every loop logs no engine errors ({errors.Count}: {errors.First})");
				// An offscreen pack stops redrawing: the grid pack is off screen at the
				// top of the scroll.
				refills._Process(0.016);
				var liveInView = refills.PackLiveForTest(1);
				panel.List.ScrollVertical = 0;
				await WaitFrames(2);
				refills._Process(0.016);
				Check(liveInView && !refills.PackLiveForTest(1),
					"coin packs perf: a pack scrolled off screen stops redrawing");
				// Hiding the panel must stop the section's processing; a hidden shop that still
				// ran its clock would fail this.
				panel.Visible = false;
				await WaitFrames(1);
				Check(!refills.IsProcessing(),
					"coin packs perf: the Coins section stops its clock while the shop is hidden");
			}
			finally
			{
				// Tracing is turned off here as well, in case a failed check skipped
				// TraceForTest(false).
				ShopGridArt.Tracing = false;
				MotionSettings.ReducedMotion = reducedWas;
				panel.QueueFree();
				Iap.ResetForTest();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}
	}

	/// <summary>Top-up: a purchase decision is made in one place. A paid avatar frame,
	/// the Shop, the out-of-hearts modal and the Arena Tickets drawer all open the same
	/// drawer — "Get N coins", the store's price, one Buy that decides — and the drawer
	/// animates without a single allocation after it is built.</summary>
	private async Task CheckCoinTopUp()
	{
		var host = new Godot.Control { Name = "TopUpHost", Size = new Vector2(720, 1280) };
		AddChild(host);
		var reducedBefore = MotionSettings.ReducedMotion;
		var avatarBefore = UserSettings.Instance.AvatarId;
		var toast = Iap.Toast;
		var toasts = new List<string>();
		Iap.Toast = toasts.Add;
		// Frame tile 04 costs 420; the amounts below follow from it, such as 300 held leaving 120
		// to go.
		const int deco = 4; // 420 coins
		try
		{
			MotionSettings.ReducedMotion = true;
			// Starts with no store, so the drawer's no-store form is checked first.
			Iap.ResetForTest();
			// The Buy pill is just the price, with what is missing when short.
			Check(TopUpDrawer.PriceLabel(420, 1000) == "420" && TopUpDrawer.PriceLabel(420, 420) == "420"
				&& TopUpDrawer.PriceLabel(420, 300) == "420 · need 120" && TopUpDrawer.ToGoText(120) == "120 to go",
				"top-up: the Buy pill is just the price, or \"420 · need 120\" when short");
			using (var server = new FakeEconomy { Coins = 300 })
			{
				// Reads the fake server's 300 coins into the local balance before the screen reads
				// it.
				OnlineEconomy.RefreshWallet();
				var screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
				host.AddChild(screen);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				screen.GetNode<Button>($"FrameTile{deco:00}").EmitSignal(BaseButton.SignalName.Pressed);
				Check(screen.PreviewForSale && screen.SaveLabel == "420 · need 120" && screen.BuyShort
					&& !screen.BuyShine.Visible,
					$"top-up: 300 coins, a 420 frame: the pill reads \"{screen.SaveLabel}\", calm, no shine");
				var flag = FlagAvatar.Find("japan");
				Check(EditProfileScreen.BuyFlagLabel(flag) == "420 · need 120",
					"top-up: a flag's pill follows the same words");
				// Short: the tap opens the drawer over the screen, no purchase request.
				var purchasesBefore = server.CountCalls("purchase");
				screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
				var drawer = TopUpDrawer.Current;
				Check(drawer != null && drawer.GetParent() == screen
					&& server.CountCalls("purchase") == purchasesBefore,
					"top-up: a short tap opens the top-up drawer over Edit Profile and sends no purchase");
				// Without a drawer the checks below would throw; the failed check above already
				// records it.
				if (drawer == null) return;
				Check(drawer.TitleText == "Almost there"
					&& drawer.LineText == "Gilded Deco costs 420 · you have 300"
					&& drawer.ToGo == "120 to go"
					&& Mathf.IsEqualApprox(drawer.MeterFill, 300f / 420f),
					$"top-up: \"{drawer.TitleText}\", \"{drawer.LineText}\", \"{drawer.ToGo}\", meter {drawer.MeterFill:0.00}");
				Check(!Iap.Available && !drawer.BuyShown && drawer.PackLine == "Coins are sold in the iPhone app"
					&& drawer.PackPrice == "",
					"top-up: without a store the pack card says \"Coins are sold in the iPhone app\" and there is no buy button");
				// Once per screen: a second short tap does not open another drawer.
				screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
				Check(TopUpDrawer.Current == drawer
					&& host.FindChildren("*", "", true, false).OfType<TopUpDrawer>().Count() == 1,
					"top-up: a second tap reuses the open drawer");
				// Earning instead closes the drawer.
				drawer.PressEarnForTest();
				// The earn press frees the drawer; the frame wait lets it leave the tree before
				// the next tap opens a new one.
				Check(TopUpDrawer.Current == null, "top-up: \"Earn coins by playing\" closes it");
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// The Buy pill and button read "…" until the store's products are in.
				var store = new FakeStore();
				// With a store but no prices yet, the pack price and button show "…".
				Iap.Init(store);
				screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
				drawer = TopUpDrawer.Current!;
				Check(drawer.BuyShown && drawer.PackPrice == "…" && drawer.CtaText == "Get 500 coins · …",
					$"top-up: while the price loads the pill and the button read \"…\" ({drawer.CtaText})");
				store.LoadPrices("$4.99", "$24.99");
				Check(drawer.PackPrice == "$4.99" && drawer.CtaText == "Get 500 coins · $4.99"
					&& drawer.PackLine == "coins · keep the rest" && drawer.Shine.Visible,
					$"top-up: the pack shows the store's price and the button reads \"{drawer.CtaText}\"");
				// Warm frames, then 2,000 frames allocate nothing.
				for (var frame = 0; frame < 40; frame++)
				{
					drawer._Process(0.016);
					drawer.Shine._Process(0.016);
				}
				var before = GC.GetAllocatedBytesForCurrentThread();
				for (var frame = 0; frame < 2000; frame++)
				{
					drawer._Process(0.016);
					drawer.Shine._Process(0.016);
				}
				var grew = GC.GetAllocatedBytesForCurrentThread() - before;
				Check(grew == 0, $"top-up drawer perf: 2000 open frames allocate {grew} B (must be 0)");
				// Its Buy is the Shop's own 500-coin pack: cancel keeps the drawer, success
				// closes it and credits the coins.
				drawer.PressActionForTest();
				Check(Iap.Buying == "com.melvalor.arrowflow.coins500" && store.Log.Last() == "purchase:com.melvalor.arrowflow.coins500"
					&& drawer.CtaText == "Get 500 coins · …",
					"top-up: the button starts the Shop's own 500-coin purchase");
				// A cancel puts no coins in, so the balance stays 300 and the drawer stays open.
				store.Fail("com.melvalor.arrowflow.coins500", StoreError.Cancelled);
				Check(TopUpDrawer.Current == drawer && drawer.NoteText == "No coins added yet"
					&& toasts.LastOrDefault() == "Purchase cancelled" && Progress.Instance.Coins == 300,
					"top-up: a cancelled purchase keeps the drawer open with one quiet line");
				// A completed purchase closes the drawer with a thank-you toast.
				drawer.PressActionForTest();
				store.Complete(FakeStore.Transaction("com.melvalor.arrowflow.coins500", "topup1"));
				Check(TopUpDrawer.Current == null && toasts.Contains("+500 coins — thank you!")
					&& "+500 coins — thank you!".StartsWith("+500 coins"),
					"top-up: after the purchase \"+500 coins\" shows and the drawer closes");
				// The drawer's aim is bought on its own, straight away, with the new coins.
				var buyCall = server.Calls.LastOrDefault(c => c.Item1 == "purchase");
				// 300 + 500 − 420 = 380 left, and the purchase call carries the frame's own item
				// id.
				Check(Cosmetics.Instance.IsFrameOwned("deco") && buyCall.Item2?.Contains("\"item_id\":\"deco\"") == true
					&& Progress.Instance.Coins == 380 && screen.ChosenFrame == deco && screen.SaveLabel == "Save",
					$"top-up: the frame is bought on its own with the new coins ({Progress.Instance.Coins} left)");
				screen.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Rich: a frame's pill is its price, and the tap buys at once.
				server.Coins = 1000;
				OnlineEconomy.RefreshWallet();
				var rich = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
				host.AddChild(rich);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Tile 10 is another 420 frame; 1000 − 420 = 580 left after the tap.
				rich.GetNode<Button>($"FrameTile{10:00}").EmitSignal(BaseButton.SignalName.Pressed);
				Check(rich.SaveLabel == "420" && !rich.BuyShort && rich.BuyShine.Visible,
					$"top-up: with enough coins the pill is \"{rich.SaveLabel}\" and shines");
				rich.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
				Check(TopUpDrawer.Current == null && Cosmetics.Instance.IsFrameOwned("pixel")
					&& Progress.Instance.Coins == 580,
					"top-up: an affordable tap buys at once, no drawer");
				rich.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Stale balance: the client thought 1000, the server says 100 — the
				// server's "Not enough coins" opens the drawer, coins were not spent, and
				// a later sync (600) buys it.
				Progress.Instance.ApplyWallet(1000, 3, 0, 0, DateTime.UtcNow, false);
				server.Coins = 100;
				var stale = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
				host.AddChild(stale);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				stale.GetNode<Button>($"FrameTile{11:00}").EmitSignal(BaseButton.SignalName.Pressed);
				stale.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
				var recovered = TopUpDrawer.Current;
				Check(recovered != null && recovered.LineText.EndsWith("costs 420 · you have 100")
					&& !Cosmetics.Instance.IsFrameOwned("chess") && InfoToast.CurrentText != "Not enough coins",
					$"top-up: the server's \"Not enough coins\" re-reads the wallet and opens the drawer instead of a toast ({recovered?.LineText})");
				if (recovered != null)
				{
					recovered.PressActionForTest();
					store.Fail("com.melvalor.arrowflow.coins500", StoreError.Pending);
					Check(TopUpDrawer.Current == recovered && recovered.NoteText == "No coins added yet",
						"top-up: a pending purchase leaves the drawer open");
					server.Coins = 600;
					// Syncing 600 makes the frame affordable: 600 − 420 = 180 left, and the
					// pending drawer closes.
					Progress.Instance.ApplyWallet(600, 3, 0, 0, DateTime.UtcNow, false);
					Check(TopUpDrawer.Current == null && Cosmetics.Instance.IsFrameOwned("chess")
						&& Progress.Instance.Coins == 180,
						$"top-up: the late 500 coins close the drawer and buy the frame ({Progress.Instance.Coins} left)");
				}
				stale.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Resets the store so the Shop and modal below run without one.
				Iap.ResetForTest();
			}
			// The Shop's short heart buy shares the same drawer.
			using (var server = new FakeEconomy { Coins = 10, Hearts = 0 })
			{
				OnlineEconomy.RefreshWallet();
				var shop = new ShopPanel();
				host.AddChild(shop);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				StockButton(shop, Consumable.DropletRefill).EmitSignal(BaseButton.SignalName.Pressed);
				var drawer = TopUpDrawer.Current;
				Check((drawer != null && drawer.GetParent() == shop
					&& drawer.LineText == "Droplet Refill costs 25 · you have 10"
					&& server.CountCalls("purchase") == 0),
					$"top-up: the Shop's short heart buy opens the drawer ({drawer?.LineText})");
				shop.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Out of Hearts shares it too: a short Refill opens the drawer instead of spending.
				var modal = new OutOfHeartsModal
					{ HardcoreBankEmpty = true, Mode = RunMode.Hardcore };
				host.AddChild(modal);
				var refilled = false;
				modal.RefillPressed += () => { refilled = true; };
				modal.GetNode<Button>("PrimaryBtn").EmitSignal(BaseButton.SignalName.Pressed);
				var refillDrawer = TopUpDrawer.Current;
				Check(!refilled && refillDrawer != null && refillDrawer.GetParent() == modal
					&& refillDrawer.ToGo == "15 to go",
					"top-up: Out of Hearts' short Refill opens the drawer");
				modal.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// The Arena Tickets drawer shares it too, and the sheet under it takes no
				// input meanwhile.
				var tickets = new TicketSheet();
				host.AddChild(tickets);
				// The tickets sheet is settled before Buy so the press reaches a sheet at rest.
				SettleDrawer(tickets);
				tickets.PressBuyForTest();
				var ticketDrawer = TopUpDrawer.Current;
				// The ticket drawer sits on the host, not the sheet; the sheet only stops input
				// while it is open.
				Check(ticketDrawer != null && ticketDrawer.GetParent() == host
					&& ticketDrawer.LineText.StartsWith($"{TicketSheet.TopUpItemName(1)} costs ")
					&& !tickets.IsProcessingInput(),
					"top-up: the Arena Tickets drawer's short Buy opens the drawer over it (the sheet under it takes no swipe)");
				ticketDrawer?.PressEarnForTest();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Check(tickets.IsProcessingInput(), "top-up: closing the top-up gives the Tickets drawer its input back");
				tickets.QueueFree();
				// A price is optional: opened without one it is a plain "Top up".
				var plain = TopUpDrawer.Open(host, null, 0, null);
				Check(plain.TitleText == "Top up" && plain.LineText == "You have 10" && plain.ToGo == "",
					"top-up: opened without a price it is a plain \"Top up\"");
				plain.QueueFree();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			await CheckShineSweep(host);
		}
		finally
		{
			MotionSettings.ReducedMotion = reducedBefore;
			Iap.Toast = toast;
			Iap.ResetForTest();
			// Clears the frames bought during the test so owned cosmetics are back to empty.
			Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
			UserSettings.Instance.SetAvatar(avatarBefore);
			host.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	/// <summary>
	/// Draws every coin pack once with the section clock pinned at <paramref name="t"/> and returns
	/// each pack's traced frame hash, in pack order.
	/// </summary>
	private async Task<ulong[]> DrawPackIcons(ShopRefillsView refills, double t)
	{
		refills.SetClockForTest(t);
		refills._Process(0);
		refills.TraceForTest(true);
		refills.RedrawPacksForTest();
		// Two frames let the queued redraws run before the hashes are read.
		await WaitFrames(2);
		var frames = Enumerable.Range(0, IapProducts.CoinPacks.Length).Select(refills.PackFrameForTest).ToArray();
		refills.TraceForTest(false);
		return frames;
	}
}
