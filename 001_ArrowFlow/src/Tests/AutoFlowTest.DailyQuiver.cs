/*
 * Exercises the daily quiver feature (its modal, client state, once-a-day auto-open rule and card
 * layout) by replacing OnlineEconomy.RpcForTest with fake handlers that answer get_daily_quiver
 * and claim_daily_quiver synchronously with fixed JSON. Each check saves the handler and any
 * shared state it touches first, then restores them and resets DailyQuiverClient in a finally
 * block, so a failing Check or an exception does not leak fakes into later tests. The async checks
 * wait for process frames between steps so the modal can read state, handle presses and lay itself
 * out. QuiverServer is a shared fixture that forwards every other rpc to the saved handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
	/// <summary>
	/// Opens a fresh modal against a fake server, claims through its button, and checks both the
	/// client state and the Progress wallet; coinsBefore feeds both the expected wallet and the
	/// cleanup.
	/// </summary>
	private async Task CheckDailyQuiverModalClaimFlow()
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		var progress = Progress.Instance;
		var coinsBefore = progress.Coins;
		DailyQuiverClient.ResetForTest();
		var stateReads = 0;
		var claims = 0;
		// Sets the claim reply's next_claim_at to 86,400,000 ms after now, which is one day ahead,
		// so the next claim lies in the future.
		var nextClaimAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 86_400_000;
		// The fake counts reads and claims so the checks can require exactly one of each;
		// returning true tells the caller the rpc was handled.
		OnlineEconomy.RpcForTest = (rpc, payload, done) =>
		{
			if (rpc == "get_daily_quiver")
			{
				stateReads++;
				// State reply: no days collected, not claimed today, day 1 of the cycle.
				done(new NakamaResponse(NakamaFailure.None, "{\"total_days\":0,\"claimed_today\":false,\"day_in_cycle\":1,\"next_claim_at\":0}"));
				return true;
			}
			if (rpc == "claim_daily_quiver")
			{
				claims++;
				// The wallet coins are coinsBefore + 20, so 100 before gives 120, which matches
				// the 20-coin reward and is what the wallet check below expects Progress to hold.
				done(new NakamaResponse(NakamaFailure.None,
					"{\"claimed\":true,\"day_in_cycle\":1,\"total_days\":1,\"coins\":20,\"milestone_bonus\":0,\"next_claim_at\":" + nextClaimAt + "," +
					"\"wallet\":{\"coins\":" + (coinsBefore + 20) + ",\"hearts\":0,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0}}"));
				return true;
			}
			// Any other rpc goes to the previously installed handler; with none, false reports it
			// as unhandled.
			return originalRpc?.Invoke(rpc, payload, done) ?? false;
		};
		try
		{
			var modal = new DailyQuiverModal();
			AddChild(modal);
			// One frame lets the modal enter the tree and issue its state read before the counts
			// are checked.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(stateReads == 1 && !DailyQuiverClient.ClaimedToday && DailyQuiverClient.DayInCycle == 1 && DailyQuiverClient.TotalDays == 0,
				"daily quiver modal: opening reads get_daily_quiver and shows the pending day 1 state");

			// Claiming goes through the claim button.
			modal.GetNode<Button>("ClaimBtn").EmitSignal(BaseButton.SignalName.Pressed);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(claims == 1 && DailyQuiverClient.ClaimedToday && DailyQuiverClient.TotalDays == 1,
				"daily quiver modal: the claim button calls claim_daily_quiver and applies the result");
			Check(progress.Coins == coinsBefore + 20,
				$"daily quiver modal: the wallet grant lands on Progress ({progress.Coins})");
			// BuildResultLine is static, so these expectations hold apart from any modal instance:
			// a zero bonus ends the line after the coins, and a nonzero bonus adds a bonus
			// segment.
			Check(DailyQuiverModal.BuildResultLine(1, 20, 0) == "Day 1 · +20 coins collected",
				"daily quiver modal: the claim result line names the day and the coins");
			Check(DailyQuiverModal.BuildResultLine(7, 150, 100) == "Day 7 · +150 coins collected · +100 milestone bonus!",
				"daily quiver modal: a milestone claim mentions the bonus in the result line");

			// Already claimed today: a second click never re-claims.
			modal.GetNode<Button>("ClaimBtn").EmitSignal(BaseButton.SignalName.Pressed);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// The claim count staying at 1 after the second press shows the modal goes by
			// ClaimedToday instead of sending another claim.
			Check(claims == 1, "daily quiver modal: already-claimed-today never fires a second claim_daily_quiver");

			modal.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		finally
		{
			OnlineEconomy.RpcForTest = originalRpc;
			DailyQuiverClient.ResetForTest();
			// Puts the saved coin count back and keeps droplets and shields as they now are; the
			// remaining arguments are passed as 0, default and false.
			progress.ApplyWallet(coinsBefore, progress.BankDroplets, progress.ShieldCount, 0, default, false);
		}
	}

	/// <summary>
	/// With RpcForTest null there is no server, yet the modal must still open and close through its
	/// explainer.
	/// </summary>
	private async Task CheckDailyQuiverOffline()
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		DailyQuiverClient.ResetForTest();
		try
		{
			OnlineEconomy.RpcForTest = null;
			var modal = new DailyQuiverModal();
			AddChild(modal);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(!DailyQuiverClient.IsOnline && !DailyQuiverClient.StateKnown,
				"daily quiver offline: no server means no get_daily_quiver read and no cached state");
			modal.GetNode<Button>("CloseBtn").EmitSignal(BaseButton.SignalName.Pressed);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// IsInstanceValid turns false only after the queued free has run, which the frame
			// waited above allows.
			Check(!GodotObject.IsInstanceValid(modal), "daily quiver offline: the explainer's close button still dismisses the modal");
		}
		finally
		{
			OnlineEconomy.RpcForTest = originalRpc;
			DailyQuiverClient.ResetForTest();
		}
	}

	/// get_daily_quiver fixture for the auto-open rule: reports an unclaimed (or claimed)
	/// today; every other rpc goes to the fallback.
	private static Func<string, string, Action<NakamaResponse>, bool> QuiverServer(Func<bool> claimed,
		Func<string, string, Action<NakamaResponse>, bool> fallback)
	{
		// The claimed delegate is called on every reply, not read once, so a test can flip the
		// answer between RefreshState calls.
		return (rpc, payload, done) =>
		{
			if (rpc != "get_daily_quiver") return fallback?.Invoke(rpc, payload, done) ?? false;
			done(new NakamaResponse(NakamaFailure.None, "{\"total_days\":0,\"claimed_today\":" + (claimed() ? "true" : "false") + ",\"day_in_cycle\":1,\"next_claim_at\":0}"));
			return true;
		};
	}

	/// <summary>
	/// Calls the rule directly: TryMarkAutoShown takes a day key and is expected to return true at
	/// most once per key, and only when online with a known unclaimed state.
	/// </summary>
	private void CheckDailyQuiverAutoOpenRule()
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		DailyQuiverClient.ResetForTest();
		DailyQuiverModal.ResetAutoShownForTest();
		var claimed = false;
		try
		{
			// Offline: never opens.
			OnlineEconomy.RpcForTest = null;
			Check(!DailyQuiverModal.TryMarkAutoShown("2026-09-23"), "quiver auto-open: offline never opens");

			// Online but the server state is not known yet: must not guess an unclaimed day.
			OnlineEconomy.RpcForTest = QuiverServer(() => claimed, originalRpc);
			Check(!DailyQuiverClient.StateKnown && !DailyQuiverModal.TryMarkAutoShown("2026-09-23"),
				"quiver auto-open: online but server state not known yet never opens");

			// RefreshState has the state at once here because the fixture calls done
			// synchronously.
			DailyQuiverClient.RefreshState();
			Check(DailyQuiverClient.StateKnown && !DailyQuiverClient.ClaimedToday,
				"quiver auto-open: fixture knows an unclaimed state");
			// Unclaimed + online + not auto-opened today → opens once.
			Check(DailyQuiverModal.TryMarkAutoShown("2026-09-23"), "quiver auto-open: unclaimed + online + not shown today opens");
			Check(!DailyQuiverModal.TryMarkAutoShown("2026-09-23"), "quiver auto-open: not again the same day");
			Check(DailyQuiverModal.TryMarkAutoShown("2026-09-24"), "quiver auto-open: the next day opens again");

			// Already claimed today → never opens.
			claimed = true;
			DailyQuiverClient.RefreshState();
			Check(DailyQuiverClient.ClaimedToday && !DailyQuiverModal.TryMarkAutoShown("2026-09-25"),
				"quiver auto-open: already claimed today never opens");

			// A day refused because it was claimed is not burned.
			claimed = false;
			// After a refusal on a claimed day, the same key still succeeds once the state is
			// unclaimed again, so a refusal does not record the day as shown.
			DailyQuiverClient.RefreshState();
			Check(DailyQuiverModal.TryMarkAutoShown("2026-09-25"), "quiver auto-open: a refused day (claimed) was not burned");
		}
		finally
		{
			OnlineEconomy.RpcForTest = originalRpc;
			DailyQuiverClient.ResetForTest();
			DailyQuiverModal.ResetAutoShownForTest();
		}
	}

	/// End-to-end on a real Home screen: once the intro settles, the unclaimed quiver fixture
	/// opens its own card — and only one card: the modal never stacks on another one.
	private async Task CheckDailyQuiverAutoOpenOnHome()
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		var reducedWas = MotionSettings.ReducedMotion;
		DailyQuiverClient.ResetForTest();
		DailyQuiverModal.ResetAutoShownForTest();
		try
		{
			// Reduced motion is switched on, with the prior value kept for the finally block; the
			// check below then requires the intro to have settled within five frames.
			MotionSettings.ReducedMotion = true;
			OnlineEconomy.RpcForTest = QuiverServer(() => false, originalRpc);

			// A second open card up front: Home must NOT stack the quiver on top.
			var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
			// A full-rect Control child stands in for another card already open on Home.
			var blocker = new Control { Name = "TestBlocker" };
			blocker.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			home.AddChild(blocker);
			AddChild(home);
			// Five frames give Home time to settle its intro and make its auto-open attempt while
			// the blocker is still present.
			for (var i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(home.IntroSettled && home.GetChildren().OfType<DailyQuiverModal>().Count() == 0,
				"quiver auto-open: never stacks on another open card");

			// Other card closed → the quiver opens by itself.
			blocker.QueueFree();
			for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// SingleOrDefault throws if two modals were added, so this step also fails on a
			// stacked duplicate.
			var modal = home.GetChildren().OfType<DailyQuiverModal>().SingleOrDefault();
			Check(modal != null, "quiver auto-open: opens by itself once the other card is closed");
			modal?.QueueFree();
			home.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			// Once a day: a second Home visit the same day stays quiet.
			var second = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
			AddChild(second);
			for (var i = 0; i < 5; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(second.GetChildren().OfType<DailyQuiverModal>().Count() == 0,
				"quiver auto-open: a second Home visit the same day stays quiet");
			second.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		finally
		{
			MotionSettings.ReducedMotion = reducedWas;
			OnlineEconomy.RpcForTest = originalRpc;
			DailyQuiverClient.ResetForTest();
			DailyQuiverModal.ResetAutoShownForTest();
		}
	}

	/// <summary>
	/// Measures the modal's card and milestone labels before and after a claim, with Progress coins
	/// restored afterwards.
	/// </summary>
	private async Task CheckDailyQuiverLayout()
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		var progress = Progress.Instance;
		var coinsBefore = progress.Coins;
		DailyQuiverClient.ResetForTest();
		try
		{
			var claimed = false;
			// A claim sets claimed, so later get_daily_quiver reads through the fixture report
			// claimed today.
			OnlineEconomy.RpcForTest = (rpc, payload, done) =>
			{
				if (rpc == "claim_daily_quiver")
				{
					claimed = true;
					// Synchronous settle: the result lands before the next frame.
					done(new NakamaResponse(NakamaFailure.None,
						$"{{\"claimed\":true,\"day_in_cycle\":1,\"total_days\":1,\"coins\":20,\"milestone_bonus\":0,\"next_claim_at\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 86_400_000}}}"));
					return true;
				}
				// A new QuiverServer is built on each call; it reads claimed when it replies.
				return QuiverServer(() => claimed, originalRpc).Invoke(rpc, payload, done);
			};
			DailyQuiverClient.RefreshState();
			var modal = new DailyQuiverModal();
			AddChild(modal);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			var card = modal.CardRect();
			var fits = true;
			for (var i = 0; i < DailyQuiver.Milestones.Length; i++)
			{
				var label = modal.TrackLabelRect(i);
				// Inside the card's inner margins: 22px each side.
				fits &= label.Size.X > 0 && label.Position.X >= card.Position.X + 22f - 0.01f && label.End.X <= card.End.X - 22f + 0.01f;
			}
			Check(fits, "quiver layout: every milestone label (incl. the last, 30 / +300) sits inside the card's inner margins");

			var claimBtn = modal.GetNode<Button>("ClaimBtn");
			// Distance from the claim button's bottom edge to the card's bottom edge; with no
			// status row it is expected to be exactly 28px.
			var padBelowButton = card.End.Y - (claimBtn.Position.Y + claimBtn.Size.Y);
			Check(Mathf.IsEqualApprox(padBelowButton, 28f), $"quiver layout: with no status row the card ends {28f}px under the claim button (got {padBelowButton})");

			// Once a claim result is shown, the card grows to hold the status row under the button.
			claimBtn.EmitSignal(BaseButton.SignalName.Pressed);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			var bottomGap = modal.CardRect().End.Y - (claimBtn.Position.Y + claimBtn.Size.Y);
			// Only requires the gap to grow past the earlier value, not any particular height.
			Check(bottomGap > padBelowButton, "quiver layout: the status row is reserved once a claim result is shown");

			modal.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		finally
		{
			OnlineEconomy.RpcForTest = originalRpc;
			DailyQuiverClient.ResetForTest();
			progress.ApplyWallet(coinsBefore, progress.BankDroplets, progress.ShieldCount, 0, default, false);
		}
	}
}
