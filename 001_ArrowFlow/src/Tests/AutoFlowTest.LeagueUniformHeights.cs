/*
 * Checks that the league screen gives every row, the week stepper, the Halving card and the own
 * sticky row one height of 80 px times the layout scale, for both the live week and last week. It
 * then checks, at scale 1, how the stepper, card and crest header stack. It injects fixed data and
 * switches weeks by emitting Pressed on the prev and next buttons. It waits a few frames after
 * each change so the layout settles before sizes are read, and returns to the live week after each
 * pass.
 */
using Godot;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    private async Task CheckLeagueUniformHeights(LeagueScreen screen)
    {
        // Bronze live data plus a last-week result with rank 2 and moved up, so both weeks have
        // rows; the last-week check later expects exactly four rows.
        screen.InjectForTest(LiveLeague.Parse(LeagueLiveJson(false, "bronze")), LastWeek.Parse(LastWeekJson("{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}")));
        foreach (float scale in new float[] { 1f, 1.5f })
        {
            screen.LayoutScale = scale;
            // For example, at 1.5x every measured height must be 120 px; both scales give exact
            // floats, so the == comparisons hold.
            float rowH = 80f * scale;
            await WaitFrames(3);
            // Only visible rows count, so rows of the hidden week are not measured.
            List<LeagueRow> liveRows = Descendants<LeagueRow>(screen).Where(r => r.IsVisibleInTree()).ToList();
            Check(screen.StepperRect().Size.Y == rowH && screen.ChipRect().Size.Y == rowH
                  && liveRows.Count > 0 && liveRows.All(r => r.CustomMinimumSize.Y == rowH && r.Size.Y == rowH)
                  && screen.RowHeightPx == rowH,
                $"league layout at {scale}x: the stepper, the Halving card and every row are {rowH} px tall (stepper {screen.StepperRect().Size.Y}, card {screen.ChipRect().Size.Y})");
            LeagueStickyRow sticky = screen.GetNode<Control>("StickyRow") as LeagueStickyRow;
            Check(screen.StickyShown && sticky != null && sticky.RowRect.Size.Y == rowH,
                $"league layout at {scale}x: the own sticky row is {rowH} px too ({sticky?.RowRect.Size.Y})");
            Check(liveRows.All(r => r.GetParent<Control>() is VBoxContainer), "league layout: rows are still laid out by the list");
            // Pressing the button through its signal takes the same path as a tap.
            screen.GetNode<Button>("WeekPrevBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(3);
            List<LeagueRow> lastRows = Descendants<LeagueRow>(screen).Where(r => r.IsVisibleInTree()).ToList();
            Check(screen.ShowingLastWeek && lastRows.Count == 4 && lastRows.All(r => r.CustomMinimumSize.Y == rowH), $"league layout at {scale}x: Last week's rows are {rowH} px too");
            // Returns to the live week so the next scale pass starts from the same state.
            screen.GetNode<Button>("WeekNextBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(2);
        }
        screen.LayoutScale = 1f;
        await WaitFrames(2);

        // At the small phone base width the controls must not overlap: the Halving card sits
        // right under the week stepper, and the crest header sits under it.
        Rect2 stepperR = screen.StepperRect();
        Rect2 chipR = screen.ChipRect();
        Rect2 crestR = screen.CrestRect();
        // With 10 px gaps and the card top at 208, the stepper must end at 198.
        Check(screen.ShowsHalvingChip && chipR.Position.Y == stepperR.End.Y + 10f
              && crestR.Position.Y == chipR.End.Y + 10f && chipR.Position.Y == 208f
              && !stepperR.Intersects(chipR, false) && !chipR.Intersects(crestR, false) && !stepperR.Intersects(crestR, false),
            $"league layout: the Halving card sits right under the week stepper and above the crest header, no overlap (stepper {stepperR}, chip {chipR}, crest {crestR})");
        Button chip = screen.GetNode<Button>("HalvingChipBtn");
        // Approximate equality allows for float drift between the button and the drawn card.
        Check(chip.Visible && new Rect2(chip.Position, chip.Size).IsEqualApprox(chipR), "league layout: the Halving card's tap area follows its new place");
        // The half-pixel slack absorbs rounding in the list's position.
        Check(screen.LiveScroll.Position.Y >= crestR.End.Y + 10f - 0.5f, $"league layout: the rows start below the crest header, clear of it (list top {screen.LiveScroll.Position.Y}, crest bottom {crestR.End.Y})");

        // Last week shows no Halving card, so the crest header rides up under the stepper again.
        screen.GetNode<Button>("WeekPrevBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await WaitFrames(3);
        Check(screen.ShowingLastWeek && !screen.GetNode<Button>("HalvingChipBtn").Visible && screen.CrestRect().Position.Y == screen.StepperRect().End.Y + 10f,
            "league layout: on Last week the Halving card is gone and the crest header moves up under the stepper");
        // Leaves the screen on the live week.
        screen.GetNode<Button>("WeekNextBtn").EmitSignal(BaseButton.SignalName.Pressed);
        await WaitFrames(2);
    }
}
