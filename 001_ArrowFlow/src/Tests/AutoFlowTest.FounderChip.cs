using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// The founder chip on Home, driven as a player drives it: the count it
    /// shows, where it sits under Play, what a tap opens, when it hides, and
    /// that its text costs nothing per draw.
    /// </summary>
    public async Task CheckFounderChip()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Progress is a singleton that outlives scene changes, so this test
        // carries its own world state instead of depending on an earlier
        // spec's completions.
        var progress = Progress.Instance;
        var online = OnlineEconomy.RpcForTest;
        int? left = OnlineEconomy.FounderRemaining;
        bool read = OnlineEconomy.WalletReadThisSession;
        // Reduced motion is set before Home loads so the chip's rect is read at its resting place
        // rather than mid-lift.
        ArrowFlow.UI.MotionSettings.ReducedMotion = true; // the chip's lift eases — snap it
        HomeScreen home = null;
        // Redraws Home, which is what updates the chip, and reports whether the chip is hidden.
        async Task<bool> ChipHidden()
        {
            home.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            return !home.FounderChipButton.Visible;
        }
        try
        {
            progress.ResetProgress();
            progress.ReportCompletion(9, 3, RunMode.Softcore);

            // Any non-null hook counts as online here; the returned false is never looked at by
            // these checks.
            OnlineEconomy.RpcForTest = (_, _, _) => false;  // "online"

            // The chip reads get_wallet's founder_remaining, and a 500-run
            // count is remaining over run: "N of 500". Parser edges first,
            // then HomeScreen's assembly: a count, missing (= know nothing),
            // and a bad count (clamped to the 500 run).
            Check(OnlineEconomy.ApplyGetWallet(FounderWalletJson(312))
                && OnlineEconomy.FounderRemaining == 312,
                $"founder chip: get_wallet's founder_remaining reaches OnlineEconomy ({OnlineEconomy.FounderRemaining})");
            Check(OnlineEconomy.ApplyGetWallet(FounderWalletJson(null))
                && OnlineEconomy.FounderRemaining is null,
                "founder chip: a null (or missing) founder_remaining reads as unknown");
            // 900 is out of range and should come back as 500; 312 is put back straight after so
            // the chip text below has a known count.
            OnlineEconomy.ApplyGetWallet(FounderWalletJson(900));
            Check(OnlineEconomy.FounderRemaining == 500, "founder chip: a bad count is clamped to the 500 run");
            OnlineEconomy.ApplyGetWallet(FounderWalletJson(312));

            // The founder chip: below Play, called out but not fighting it;
            // the Shop's Founder row says the same.
            home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Two frames: one for the scene to enter the tree, one for layout to give the chip and
            // Play their final rects.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var chip = home.FounderChipButton;
            Check(home.FounderChipText == "Founder Badge · 312 of 500 left" && chip.Visible,
                $"founder chip: a non-founder sees \"Founder Badge · 312 of 500 left\" "
                + $"(\"{home.FounderChipText}\", visible {chip.Visible})");
            var playRect = home.GetNode<Button>("CtaButton").GetRect();
            var chipRect = chip.GetRect();
            var screen = new Rect2(Vector2.Zero, home.Size);
            Check(!chipRect.Intersects(playRect) && chipRect.Position.Y >= playRect.End.Y
                && screen.Encloses(chipRect) && chipRect.Size.Y >= 44f,
                $"founder chip: below Play, no overlap, on screen, a finger-sized target "
                + $"(chip {chipRect}, Play {playRect}, screen {home.Size})");
            Check(Mathf.Abs(chipRect.GetCenter().X - playRect.GetCenter().X) < 1f,
                "founder chip: centred under Play");
            Check(FounderBadgeRow.PillText == "312 of 500 left"
                && FounderBadgeRow.PriceBuys == Iap.Available,
                $"founder chip: the Shop's Founder row sub-pill says the same count (\"{FounderBadgeRow.PillText}\")");

            // Tap opens the Shop with the Founder row in view.
            chip.EmitSignal(BaseButton.SignalName.Pressed);
            // Three frames give the panel time to open, lay out its grid and scroll the Founder
            // row into view.
            for (int i = 0; i < 3; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var shop = home.GetChildren().OfType<ShopPanel>().FirstOrDefault();
            var focused = shop?.FocusedItemRow;
            // The scroll grid is taken as the panel's second child, so the check depends on
            // ShopPanel's child order.
            var grid = shop?.GetChild<ScrollContainer>(1);
            Check(focused is FounderBadgeRow && grid != null && grid.GetGlobalRect().Encloses(focused.GetGlobalRect()),
                $"founder chip: a tap opens the Shop with the Founder row in view ({focused?.GetType().Name ?? "no row"})");
            // Panels are freed here so the later hide checks run on Home alone.
            foreach (var p in home.GetChildren().OfType<ShopPanel>())
                p.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // An unknown count or a sold-out run hides the chip; a sold-out
            // row no longer buys.
            OnlineEconomy.FounderRemaining = null; // unknown hides the chip
            Check(await ChipHidden() && FounderBadgeRow.PillText == "Includes the World Flag Pack",
                "founder chip: an unknown count hides the chip; the Shop pill says what the badge includes");
            OnlineEconomy.FounderRemaining = 0;
            Check(await ChipHidden() && FounderBadgeRow.SoldOut && !FounderBadgeRow.PriceBuys
                && (!Iap.Available || FounderBadgeRow.PriceText == "Sold out"),
                "founder chip: sold out hides the chip and the Shop row no longer buys");
            OnlineEconomy.FounderRemaining = 312;

            // Offline → hidden.
            OnlineEconomy.RpcForTest = null;
            // Clearing the hook may leave the economy online through a real connection; then the
            // offline case cannot be reached and is skipped rather than failed.
            if (!OnlineEconomy.IsOnline)
                Check(await ChipHidden(), "founder chip: offline hides the chip");
            OnlineEconomy.RpcForTest = (_, _, _) => false; // back "online"

            // A founder never sees it.
            OnlineEconomy.ApplyGetWallet(FounderWalletJson(312, owned: true));
            Check(OnlineEconomy.FounderOwned && await ChipHidden()
                && FounderBadgeRow.PillText == "Includes the World Flag Pack",
                "founder chip: a founder never sees it");
            OnlineEconomy.ApplyGetWallet(FounderWalletJson(312)); // back to unowned

            // Shop locked (level 4) → hidden.
            progress.ResetProgress();
            progress.ReportCompletion(4, 3, RunMode.Softcore);
            // Level 4 finished leaves the Shop locked until level 5.
            Check(await ChipHidden(), "founder chip: hidden while the Shop is locked (level 5)");
            progress.ReportCompletion(9, 3, RunMode.Softcore);
            // Progress changes do not redraw Home on their own; the redraw is what updates the
            // chip's visibility.
            home.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(chip.Visible, "founder chip: back once the Shop unlocks");

            // The chip's text is read on every draw, so reading it must not
            // allocate.
            string noted = null;
            for (int i = 0; i < 20; i++)
                noted = home.FounderChipText;
            long before = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++)
                noted = home.FounderChipText;
            long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            // The 20 reads before measuring let any first-call work settle, so the 2000 measured
            // reads see only the steady per-draw path; a single string built per read would make
            // this non-zero.
            Check(allocated == 0 && noted != null,
                $"founder chip: its per-draw text allocates nothing ({allocated} B)");
        }
        finally
        {
            // Free the panels and Home first, then put the economy back the
            // way it was before this test.
            if (home is not null && GodotObject.IsInstanceValid(home))
            {
                foreach (var p in home.GetChildren().OfType<ShopPanel>())
                    p.QueueFree();
                home.QueueFree();
            }
            // Owned items go back to empty, which undoes the founder ownership applied above.
            OnlineEconomy.ApplyOwned(new List<OwnedItemBody>());
            // The saved count can be null, which restores the unknown state.
            OnlineEconomy.FounderRemaining = left;
            // The saved wallet-read flag goes back along with clearing the hardcore state, so
            // later specs see the session as it was.
            OnlineEconomy.SetActiveHardcoreForTest(null, read);
            OnlineEconomy.RpcForTest = online;
            MotionSettings.ReducedMotion = false;
            // One frame lets the handlers fired by the restores above run before the next spec
            // starts.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // the refresh handlers drain
        }
    }
}
