/*
 * Exercises the game's bottom-drawer info sheets and the Look drawer's Ripple speed row by
 * building real nodes under this test node and driving `_Process`, `_GuiInput` and
 * `_UnhandledKeyInput` by hand, so timing and allocation can be measured frame by frame. Each
 * info-drawer factory is run four times per entry to test slide-in, swipe, tap, Escape and
 * ReducedMotion closing on fresh sheets, and the league screen's "i" button is checked for live
 * chest words and single stacking. The static `MotionSettings.ReducedMotion` and the
 * `UserSettings` speed notches are shared with the rest of the game, so each check records them
 * first and puts them back. Two JSON builders supply fixed duel and player-card bodies.
 */
namespace ArrowFlow.Tests;

using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Runs every info drawer through content, animation, allocation and input checks, then the
    /// league screen's "i" flow; the host control and ReducedMotion are restored in the finally
    /// block even when a step throws.
    /// </summary>
    private async Task CheckDrawersInfo()
    {
        // ReducedMotion is forced off so the slide animations actually run and can be timed; the
        // saved value is put back in the finally block.
        bool reducedBefore = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = false;
        var host = new Control { Name = "DrawersInfoHost" };
        AddChild(host);
        // A 720x1280 host gives the sheets a phone-sized area, so the tap at y 40 further down
        // lands above the sheet on the backdrop.
        host.Size = new Vector2(720, 1280);
        try
        {
            // --- The three info buttons now open bottom drawers with the same words as the
            //     old centre cards, the same logic checked the old cards asserted.
            Check(InfoModal.Daily().Title == "How the Daily Challenge works" &&
                  InfoModal.EagleEye().Title == "Eagle Eye" &&
                  InfoModal.FounderBadge().Title == "The Founder Badge"
                  && InfoModal.HeartsInRun(2).Title == "Hearts in your run",
                "info drawers: the titles are the old cards' titles");
            // The expected hearts line is spelled out with the count 2 substituted, so any change
            // to the wording or to how the count is inserted fails here.
            Check(InfoModal.HeartsInRun(2).Lines.SequenceEqual(new[]
                      { "2 hearts are held by your unfinished Hardcore run. Resume it to get them back. Leave it and they're lost." })
                  && InfoModal.Daily().Lines.SequenceEqual(InfoModal.DailyRules)
                  && InfoModal.EagleEye().Lines.SequenceEqual(InfoModal.EagleEyeRules)
                  && InfoModal.FounderBadge().Lines.SequenceEqual(InfoModal.FounderBadgeLines),
                "info drawers: the lines are the old cards' lines");
            // The League drawer carries the old popover's words, unchanged, below the
            // chest section of the leaderboard card.
            Check(InfoModal.LeagueRules.Take(4).SequenceEqual(new[]
                      { "Only Hardcore clears from level 10 earn league points. Levels 1–9 are training.",
                        "Clearing a gold arrow on a Hardcore board earns 10 league points. Each board's gold arrows pay once.",
                        "Softcore clears and the Daily Challenge earn coins, not points.",
                        "Hardcore: lose your last heart on a board and you drop 5 League points." }),
                "league info drawer: the section titles and scoring lines are the old popover's");
            (string ButtonName, System.Func<BottomDrawer> Build, string[] Lines)[] drawers =
            {
                ("Daily", () => InfoModal.Daily(), InfoModal.DailyRules),
                ("Hearts in run", () => InfoModal.HeartsInRun(3), new[] { InfoModal.HeartsInRunLine(3) }),
                ("Eagle Eye", () => InfoModal.EagleEye(), InfoModal.EagleEyeRules),
                ("Founder Badge", () => InfoModal.FounderBadge(), InfoModal.FounderBadgeLines),
                ("League info", () => new LeagueInfoSheet(LeagueTier.Silver,
                        ("Finish top 10 to open the Silver chest", "3 days left", "")),
                    LeaguePrizes.HowItWorksLines(LeagueTier.Silver).Concat(InfoModal.LeagueRules.Take(4)).ToArray()),
            };
            // Each entry pairs a label for messages, a factory so every sub-check gets a fresh
            // sheet, and the exact lines that sheet must show.
            foreach (var (buttonName, build, lines) in drawers)
            {
                BottomDrawer sheet = build();
                host.AddChild(sheet);
                // After a single 1 ms step the sheet must be animating and still more than 90% of
                // its height below rest, proving it starts from the bottom rather than popping in.
                sheet._Process(0.001);
                Check(sheet.IsAnimating && sheet.Offset > sheet.SheetRect.Size.Y * 0.9f,
                    $"{buttonName} info drawer: it slides up from the bottom (offset {sheet.Offset})");
                int frames = 0;
                // Each step advances 0.001 s, so the frame count reads as milliseconds; the 1000
                // cap stops the loop if the animation never reports finished.
                while (sheet.IsAnimating && frames < 1000) { frames++; sheet._Process(0.001); }
                // Fewer than 242 one-millisecond steps are accepted, which leaves a step of slack
                // over 240 ms for a final step that lands exactly on the end.
                Check(!sheet.IsAnimating && sheet.Offset == 0 && frames < 242,
                    $"{buttonName} info drawer: open in {frames} ms (at most 240 ms)");
                // The league sheet's expected lines are its how-it-works lines followed by the
                // scoring lines; every other factory's sheet is read as an InfoModal, and the cast
                // throws InvalidCastException if it is not one.
                string[] shown = sheet is LeagueInfoSheet league
                    ? league.HowLines.Concat(league.PointsLines).ToArray()
                    : ((InfoModal)(object)sheet).LinesShown;
                Check(shown.SequenceEqual(lines),
                    $"{buttonName} info drawer: shows its lines, unchanged");
                // SingleOrDefault gives null when there is no ScrollContainer and throws when
                // there are several, so the drawer must hold exactly one.
                ScrollContainer scroll = sheet.FindChildren("*", "ScrollContainer", true, false)
                    .OfType<ScrollContainer>().SingleOrDefault();
                // Each direct Control child must have a positive minimum height so the scroll area
                // knows how tall the content is; All is true for a container with no children.
                Check(scroll != null && scroll.GetChildren(false).OfType<Control>().All(c => c.CustomMinimumSize.Y > 0),
                    $"{buttonName} info drawer: its words sit in a scroll area (a long card scrolls, nothing is cut)");
                // Open state allocates nothing per frame.
                for (int w = 0; w < 5; w++) sheet._Process(0.016);
                // Five warm-up frames run first so one-time setup on the first open frames is not
                // counted; only the 2000 frames after this point must allocate nothing on this
                // thread.
                var mem = GC.GetAllocatedBytesForCurrentThread();
                for (int w = 0; w < 2000; w++) sheet._Process(0.016);
                long perFrame = GC.GetAllocatedBytesForCurrentThread() - mem;
                Check(perFrame == 0, $"{buttonName} info drawer perf: 2000 open frames allocate {perFrame} B (must be 0)");
                // A downward swipe past the quarter drops it into the closing animation.
                float top = sheet.SheetRect.Position.Y;
                // The drag starts 20 px into the sheet and ends more than a quarter of its height
                // plus 30 px lower, e.g. an 800 px sheet ends at top+250, a 230 px drag past the
                // 200 px quarter.
                sheet.PointerDown(new Vector2(360, top + 20));
                sheet.PointerMove(new Vector2(360, top + 60));
                sheet.PointerMove(new Vector2(360, top + 20 + sheet.SheetRect.Size.Y * 0.25f + 30));
                sheet.PointerUp();
                // `CloseDrawer` runs after the swipe, and the sheet must be queued for deletion
                // once it returns.
                CloseDrawer(sheet);
                Check(sheet.IsQueuedForDeletion(), $"{buttonName} info drawer: a swipe down closes it");
                // A tap on the sheet does nothing; a tap on the backdrop closes it.
                BottomDrawer tapped = build();
                host.AddChild(tapped);
                SettleDrawer(tapped);
                // A press 150 px below the sheet's top lands inside the sheet itself.
                tapped._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left,
                    Position = new Vector2(360, tapped.SheetRect.Position.Y + 150) });
                // Twenty 16 ms frames (320 ms) outlast the 240 ms budget, so a close wrongly
                // started by the inside tap would already have freed the sheet.
                for (int w = 0; w < 20; w++) tapped._Process(0.016);
                Check(!tapped.IsQueuedForDeletion(), $"{buttonName} info drawer: a tap on the sheet leaves it open");
                tapped._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left,
                    Position = new Vector2(360, 40) });
                int closing = 0;
                // Closing is timed the same way as opening: 1 ms steps, capped at 1000.
                while (!tapped.IsQueuedForDeletion() && closing < 1000) { closing++; tapped._Process(0.001); }
                Check(tapped.IsQueuedForDeletion() && closing < 242,
                    $"{buttonName} info drawer: a tap outside closes it in {closing} ms");
                // Back (Escape) closes it too.
                BottomDrawer keyed = build();
                host.AddChild(keyed);
                SettleDrawer(keyed);
                keyed._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
                CloseDrawer(keyed);
                Check(keyed.IsQueuedForDeletion(), $"{buttonName} info drawer: back (Escape) closes it");
                // With Reduce motion on it appears and goes at once.
                MotionSettings.ReducedMotion = true;
                // ReducedMotion is on before the sheet is built, and it is checked before any
                // `_Process` call, so it must be at rest the moment it enters the tree.
                BottomDrawer at_once = build();
                host.AddChild(at_once);
                Check(!at_once.IsAnimating && at_once.Offset == 0, $"{buttonName} info drawer: with ReducedMotion it appears at once");
                // Escape must free the sheet immediately, with no animation frames in between.
                at_once._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
                Check(at_once.IsQueuedForDeletion(), $"{buttonName} info drawer: with ReducedMotion it closes at once");
                MotionSettings.ReducedMotion = false;
                // One real frame lets the sheets queued for deletion in this pass be freed before
                // the next entry builds new ones.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // --- The league screen's "i" opens the drawer with the live chest words,
            //     does not stack, and closes from Okay or Enter.
            var screen = new LeagueScreen();
            AddChild(screen);
            await WaitFrames(2);
            // Live league data for the silver tier is injected, then three frames pass before the
            // chest text is read.
            screen.InjectForTest(LiveLeague.Parse(LeagueTierJson("silver", 12, 0)));
            await WaitFrames(3);
            screen.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // GetNodeOrNull turns a missing sheet into a failed check instead of an exception.
            LeagueInfoSheet leagueSheet = screen.GetNodeOrNull<LeagueInfoSheet>("LeagueInfoSheet");
            // `ChestText` is a three-string tuple; the sheet must carry all three values unchanged
            // as title, detail and tag.
            var chest = screen.ChestText;
            Check(leagueSheet != null && leagueSheet.ChestTitle == chest.Item1 && leagueSheet.ChestDetail == chest.Item2
                  && leagueSheet.ChestTag == chest.Item3 && leagueSheet.ChestTitle.StartsWith("Finish top 10 to open the Silver chest")
                  && leagueSheet.HowLines.SequenceEqual(LeaguePrizes.HowItWorksLines(LeagueTier.Silver)),
                "league info drawer: the \"i\" opens a bottom drawer with the chest's live words and How leagues work");
            screen.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // Counting BottomDrawer children after a second press checks that the screen reuses or
            // refuses, rather than stacking a new overlay.
            Check(screen.GetChildren(false).OfType<BottomDrawer>().Count() == 1,
                "league info drawer: a second tap on \"i\" opens no second overlay");
            leagueSheet.GetNode<Button>("OkayBtn").EmitSignal(BaseButton.SignalName.Pressed);
            CloseDrawer(leagueSheet);
            Check(leagueSheet.IsQueuedForDeletion(), "league info drawer: its Okay button closes it");
            // A frame passes so the closed sheet is freed before the next one is fetched by the
            // same node name.
            await WaitFrames(1);
            screen.GetNode<Button>("InfoBtn").EmitSignal(BaseButton.SignalName.Pressed);
            LeagueInfoSheet keyedSheet = screen.GetNode<LeagueInfoSheet>("LeagueInfoSheet");
            // Enter is sent only after `AwaitModalKeyGrace` has completed.
            await AwaitModalKeyGrace();
            keyedSheet._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Enter });
            CloseDrawer(keyedSheet);
            Check(keyedSheet.IsQueuedForDeletion(), "league info drawer: Enter presses Okay, like every info card");
            screen.QueueFree();
            await WaitFrames(2);
        }
        finally
        {
            // Runs even when a check throws, so later tests see the caller's ReducedMotion
            // setting.
            MotionSettings.ReducedMotion = reducedBefore;
            host.QueueFree();
        }
    }
    // The Look drawer got taller by the Ripple speed row (108 px, one full-width row of its own)
    // and its scrolling rows got the whole job: one Ripple speed control under Arrow speed, legible
    // at both phone viewports, a short screen's rows scroll instead of clipping, and the Settings
    // panel's Ripple speed control shows the same notch.
    private async Task CheckDropdownRipple()
    {
        // The player's current notches and motion setting are saved, then fixed start values
        // (arrow 2, ripple 3) are set so the later checks know what to expect.
        UserSettings settings = UserSettings.Instance;
        int arrowWas = settings.ArrowSpeedNotch;
        int rippleWas = settings.RippleSpeedNotch;
        bool reducedWas = MotionSettings.ReducedMotion;
        settings.SetArrowSpeedNotch(2);
        settings.SetRippleSpeedNotch(3);
        // Both a tall and a short phone viewport are tried, since the short one is where rows must
        // scroll instead of clip.
        foreach (Vector2 viewport in new[] { new Vector2(720, 1280), new Vector2(480, 853) })
        {
            string tag = $"dropdown ripple ({viewport.X:0}x{viewport.Y:0})";
            var host = new Control { Size = viewport };
            AddChild(host);
            // ReducedMotion is on only while the drawer opens, so it is fully laid out after two
            // frames; it is restored right after.
            MotionSettings.ReducedMotion = true;
            LookDrawer? dropdown = LookDrawer.Open(host);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            MotionSettings.ReducedMotion = reducedWas;
            // A drawer that fails to open is recorded as a failure and that viewport is skipped,
            // after its host is freed.
            if (dropdown == null) { Check(false, $"{tag}: the Look drawer opens"); host.QueueFree(); continue; }
            ScrollContainer? scroll = dropdown.Scroll;
            // The scroll's first child is taken as the rows container whose minimum height sets
            // how far it scrolls.
            Control rows = scroll.GetChild<Control>(0);
            ArrowSpeedControl? arrow = dropdown.FindChild("ArrowSpeed", true, false) as ArrowSpeedControl;
            ArrowSpeedControl? ripple = dropdown.FindChild("RippleSpeed", true, false) as ArrowSpeedControl;
            Check(arrow != null && ripple != null
                  && ripple.Setting == ArrowSpeedControl.SpeedSetting.RippleSpeed
                  && arrow.Setting == ArrowSpeedControl.SpeedSetting.ArrowSpeed,
                $"{tag}: the dropdown holds an Arrow speed control and a Ripple speed control (the same class)");
            if (scroll != null && arrow != null && ripple != null)
            {
                // The row must be 108 px tall, within 0.01, and wider than 200 px.
                Check(Mathf.Abs(ripple.Size.Y - 108f) < 0.01f && ripple.Size.X > 200f,
                    $"{tag}: the Ripple row is one full-width control row");
                Check(ripple.Position.Y >= arrow.Position.Y + arrow.Size.Y - 0.01f,
                    $"{tag}: Ripple speed sits under Arrow speed, not on top of it");
                // The rows' minimum height must reach the Ripple row's bottom edge, or the scroll
                // could not bring it fully into view.
                Check(rows.CustomMinimumSize.Y >= ripple.Position.Y + ripple.Size.Y - 0.01f,
                    $"{tag}: the scrolling rows hold both sliders (no clipped slider; a short screen scrolls to them)");
                Rect2 drawer = scroll.GetGlobalRect();
                Check(drawer.Position.Y >= 0 && drawer.End.Y <= viewport.Y + 0.01f && drawer.Size.Y > 100,
                    $"{tag}: the drawer's scroll area stays inside the viewport height ({drawer})");
                // Pressing the Ripple row sets RippleSpeedNotch and leaves Arrow speed alone.
                ripple._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true,
                    Position = new Vector2(ripple.PipX(5), 64) });
                ripple._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false,
                    Position = new Vector2(ripple.PipX(5), 64) });
                Check(settings.RippleSpeedNotch == 5 && settings.ArrowSpeedNotch == 2,
                    $"{tag}: moving the Ripple row sets RippleSpeedNotch and leaves Arrow speed alone");
                // The Settings panel's Ripple speed control shows the same notch on open.
                var layer = new CanvasLayer { Name = "UI" };
                AddChild(layer);
                // Opening the Settings panel on a fresh layer; Single throws unless exactly one
                // panel was added there.
                SettingsPanel.Toggle(layer, false);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                ArrowSpeedControl? panel = layer.GetChildren(false).OfType<SettingsPanel>().Single()
                    .FindChild("RippleSpeed", true, false) as ArrowSpeedControl;
                Check(panel != null && Mathf.Abs(panel.KnobDrawX - panel.PipX(5)) < 0.01f,
                    $"{tag}: Settings' Ripple speed knob rests on the notch chosen in the dropdown");
                layer.QueueFree();
                // Half a second settles any knob motion first; the check after the external notch
                // change runs with no further frame, so the knob must move when the setting
                // changes.
                ripple._Process(0.5);
                settings.SetRippleSpeedNotch(1);
                Check(Mathf.Abs(ripple.KnobDrawX - ripple.PipX(1)) < 0.01f,
                    $"{tag}: a change made elsewhere shows on the dropdown's Ripple row");
                // No allocation per frame, with motion and with Reduce motion.
                foreach (bool reduced in new[] { false, true })
                {
                    MotionSettings.ReducedMotion = reduced;
                    // Right then left restarts the knob's travel, so the 60 measured frames of
                    // 1/240 s (0.25 s) cover a live animation, or its absence under ReducedMotion.
                    ripple._GuiInput(new InputEventAction { Action = "ui_right", Pressed = true });
                    ripple._Process(0.5);
                    ripple._GuiInput(new InputEventAction { Action = "ui_left", Pressed = true });
                    var mem = GC.GetAllocatedBytesForCurrentThread();
                    for (int f = 0; f < 60; f++) ripple._Process(1.0 / 240);
                    long perFrame = GC.GetAllocatedBytesForCurrentThread() - mem;
                    Check(perFrame == 0, $"{tag}: animating the Ripple row allocates nothing per frame (reduced={reduced}, {perFrame} B)");
                }
                // The motion setting is restored and this viewport's host freed before the next
                // viewport starts.
                MotionSettings.ReducedMotion = reducedWas;
                host.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
        // The player's original notches are put back once both viewports are done.
        settings.SetArrowSpeedNotch(arrowWas);
        settings.SetRippleSpeedNotch(rippleWas);
    }
    /// <summary>
    /// When creator equals youWon the creator wins 2-0 and "winner" is "creator"; e.g. creator
    /// false and youWon true gives opponent_wins 2 and winner "opponent". A null opponent leaves
    /// out the opponent_name key.
    /// </summary>
    private static string DuelFriendBody(bool creator, bool youWon, string? opponent) => string.Concat(
        "{\"duel_id\":\"d-af\",\"status\":\"complete\",\"best_of\":3,\"round_level_ids\":[5,6,7],",
        $"\"creator_wins\":{(creator == youWon ? 2 : 0)},\"opponent_wins\":{(creator == youWon ? 0 : 2)},",
        "\"winner\":\"", creator == youWon ? "creator" : "opponent", "\",\"you_name\":\"Me\",",
        opponent == null ? "" : "\"opponent_name\":\"" + opponent + "\",",
        "\"opponent_here\":true,\"rounds\":[{\"level_id\":5,\"you_submitted\":true,",
        "\"opponent_submitted\":true,\"your_elapsed_ms\":5400,\"opponent_elapsed_ms\":12300,\"winner\":\"you\"}]}");
    /// <summary>
    /// A fixed player card for an opponent who is not a friend and has not added the player.
    /// </summary>
    private static string DuelFriendCardJson() =>
        "{\"user_id\":\"u-opp\",\"username\":\"SunnyOtter\",\"is_friend\":false,\"they_added_me\":false}";
}
