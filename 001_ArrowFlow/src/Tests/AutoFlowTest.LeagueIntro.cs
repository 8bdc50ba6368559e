using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// The first-reach league intro. A queued Bronze League tip opens its own
/// blocking sheet instead of the transient card: the ladder results, the
/// Hardcore scoring promise as literal text, the weekly reset, and a CTA
/// that starts the next level. The TipsQueue and MotionSettings are reset
/// and restored.
/// </summary>
public partial class AutoFlowTest
{
    private async Task CheckLeagueIntro()
    {
        var progress = Progress.Instance;
        var ui = new Control { Name = "LeagueIntroHost", Size = new Vector2(720f, 1280f) };
        AddChild(ui);
        // The sender in place before the test is kept here and put back in the finally block.
        var listSender = LeagueIntroSheet.LeagueSenderForTest;
        // The clock is pinned so the countdown is exact: from this instant the next cycle end is 5
        // days 3 hours away, giving "New week in 5d 3h 00m".
        var pinned = new DateTime(2026, 9, 25, 12, 0, 0, DateTimeKind.Utc);
        LeagueIntroSheet.ClockForTest = () => pinned;
        // A sender that returns false stands for offline, so the sheet keeps its four placeholder
        // rows until a later step swaps in a reply.
        LeagueIntroSheet.LeagueSenderForTest = _ => false;
        MotionSettings.ReducedMotion = false;
        try
        {
            // Wire: a queued Bronze tip opens its own sheet, not a card.
            progress.ResetProgress();
            // Completing level 7 in Hardcore puts the player 3 clears short of the ladder, which
            // is what the "You · 3 clears away" row below expects.
            progress.ReportCompletion(7, 3, RunMode.Hardcore);
            // One frame lets the completion settle before the queue is reset, so anything it
            // enqueued is cleared by ResetForTest rather than left ahead of the Bronze tip.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            TipsQueue.ResetForTest();
            TipsQueue.Enqueue("bronze-league");
            var swallowed = TipCard.ShowQueued(ui, restoreWordmarkOnClose: false);
            var sheet = ui.GetChildren().OfType<LeagueIntroSheet>().SingleOrDefault();
            // ShowQueued must return null here because the Bronze tip is taken by the sheet; a
            // non-null card would mean the tip fell through to the transient path.
            Check(swallowed == null && sheet != null && sheet != null &&
                !ui.GetChildren().OfType<TipCard>().Any(), "league intro: the queued Bronze League tip opens a " +
                "LeagueIntroSheet (a BottomDrawer), not a TipCard");
            // Seen when the drawer opens, so closing it the way a player does
            // (off-tap, swipe) still leaves the tip off every replay path.
            Check(TipsQueue.Queued.Count == 0 && TipsQueue.SeenTips.Count(t =>
                t.Id == "bronze-league") == 1 && !TipsQueue.MarkSeen("bronze-league"),
                "league intro: the tip is marked seen once, when the drawer opens");
            // A second ShowQueued call, even transient, must neither reopen the sheet nor add a
            // card, because the tip was already taken off the queue when the sheet opened.
            Check(TipCard.ShowQueued(ui, restoreWordmarkOnClose: true) == null &&
                ui.GetChildren().OfType<LeagueIntroSheet>().Count() == 1,
                "league intro: nothing opens twice");

            if (sheet != null)
            {
                // Settling first makes the rects and texts below reflect the open layout rather
                // than a position partway through the slide.
                SettleDrawer(sheet);

                // The content area is the body between the header and the
                // button: its throw covers the whole body, so nothing is
                // cropped and the rows scroll beneath the CTA.
                Rect2 body = sheet.ScrollRect;
                Rect2 drawer = sheet.SheetRect;
                // The body must fit inside the drawer and be at least as tall as the content, so a
                // 720x1280 host leaves more than 600 by 400 for the rows.
                Check(body.Size.X > 600f && body.Size.Y > 400f &&
                    drawer.Encloses(body) && sheet.BodyHeight > 600f &&
                    sheet.BodyHeight <= body.Size.Y,
                    $"league intro: the content area fills the sheet above the button " +
                    $"({body}, body {sheet.BodyHeight})");

                // The copy is literal.
                Check(sheet.SubtitleText ==
                    "A weekly race against real players. Top 10 win coins.",
                    $"league intro: subtitle is exact (\"{sheet.SubtitleText}\")");
                Check(sheet.PointsText ==
                    "Hardcore clears only. Every gold arrow you clear is +10 league " +
                    "points.", $"league intro: points text is exact and takes 10 from " +
                    $"LadderArrows (\"{sheet.PointsText}\")");

                // The "You" row from the player's real position.
                Check(sheet.YouText == "You · 3 clears away",
                    $"league intro: at level 7 the player's row " +
                    $"reads \"You · 3 clears away\" (\"{sheet.YouText}\")");
                // Level 9 is one clear short and gives the singular form; from level 10 upward the
                // player is on the ladder and the row drops the distance.
                Check(LeagueIntroSheet.YouLine(9) == "You · 1 clear away" &&
                    LeagueIntroSheet.YouLine(10) == "You" &&
                    LeagueIntroSheet.YouLine(40) == "You",
                    "league intro: one clear is singular; on the ladder already it " +
                    "is just \"You\"");

                // Prizes come from LeaguePrizes, not a re-typed table.
                var bronze = LeaguePrizes.RewardCoins[0];
                // Each of the four chips shows the Bronze coin value for its rank, which is read from
                // LeaguePrizes so a change to that table moves the chips with it.
                Check(sheet.PrizeTexts.SequenceEqual(Enumerable.Range(0, 4)
                        .Select(p => $"+{bronze[p]}")),
                    $"league intro: the prize chips are the Bronze row of LeaguePrizes " +
                    $"({string.Join(" ", sheet.PrizeTexts)})");
                Check(sheet.CtaText == "Keep Climbing" && sheet.GotItText == "Got it",
                    "league intro: the orange CTA says Keep Climbing, the quiet one Got it");
                // The countdown is checked twice: once against the shared helpers so both stay in
                // step, and once as a literal so a change in either helper is still caught.
                Check(sheet.FooterLeft == "New week in " + LeagueIntroSheet.CountdownText(
                        LeagueProgress.NextCycleEndUtc(pinned) - pinned) &&
                    sheet.FooterLeft == "New week in 5d 3h 00m",
                    $"league intro: the footer counts down to the weekly reset " +
                    $"(\"{sheet.FooterLeft}\")");
                Check(sheet.FooterRight == $"Top {20}% move up to Silver" &&
                    sheet.FooterRight == "Top 20% move up to Silver",
                    $"league intro: the footer names the promotion " +
                    $"rule (\"{sheet.FooterRight}\")");

                // Offline it shows four placeholder rows.
                Check(sheet.ShowsPlaceholders && sheet.ScoreTexts.Count == 4,
                    "league intro: offline it shows four placeholder rows");
                // An empty drawn string would mean a label was laid out before its text was built.
                Check(sheet.DrawnTexts.All(t => t.Length > 0) &&
                    sheet.DrawnTexts.Contains(sheet.YouText),
                    "league intro: the drawn strings are all built");

                // Got it: closes the drawer, starts nothing.
                int plays = 0;
                sheet.PressGotItForTest();
                CloseDrawer(sheet);
                Check(sheet.IsQueuedForDeletion() && plays == 0,
                    "league intro: Got it closes the drawer and starts nothing");

                // Swiping the drawer down closes it: the platform gesture.
                var swipe = LeagueIntroSheet.Open(ui, () => plays++);
                SettleDrawer(swipe);
                float seatY = swipe.SheetRect.Position.Y;
                swipe.PointerDown(new Vector2(360f, seatY + 20f));
                swipe.PointerMove(new Vector2(360f, seatY + 60f));
                // The drag reaches past a quarter of the sheet height plus a 30 px margin from the
                // press point, so it crosses the dismiss distance instead of snapping back.
                swipe.PointerMove(new Vector2(360f, seatY + 20f + swipe.SheetRect.Size.Y *
                    0.25f + 30f));
                swipe.PointerUp();
                CloseDrawer(swipe);
                Check(swipe.IsQueuedForDeletion() && plays == 0,
                    "league intro: a swipe down closes it");

                // Keep Climbing: closes the drawer and starts the next level,
                // exactly what Home's Play button does.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var climbing = LeagueIntroSheet.Open(ui, () => plays++);
                SettleDrawer(climbing);
                climbing.PressActionForTest();
                CloseDrawer(climbing);
                Check(climbing.IsQueuedForDeletion() && plays == 1,
                    "league intro: Keep Climbing closes the drawer and starts the next " +
                    "level (Home's Play)");

                // A readable Bronze board reply fills the rows with its scores.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                LeagueIntroSheet.LeagueSenderForTest = done =>
                {
                    done(new NakamaResponse(NakamaFailure.None, LeagueIntroBoard));
                    return true;
                };
                var populated = LeagueIntroSheet.Open(ui, null);
                SettleDrawer(populated);
                Check(!populated.ShowsPlaceholders &&
                    populated.ScoreTexts.SequenceEqual(new[]
                        { "512", "377", "251", "90" }),
                    $"league intro: with the Bronze board readable it shows its top 4 " +
                    $"({string.Join(" ", populated.ScoreTexts)})");
                // The board reply carries a player name; only scores may reach the drawn strings.
                Check(populated.DrawnTexts.All(t => !t.Contains("ZedSecret")),
                    "league intro: no player name is ever drawn as text");
                populated.QueueFree();

                // A cycle end in the past hides the countdown rather than
                // showing "New week in 0d 0h 00m".
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                LeagueIntroSheet.LeagueSenderForTest = done =>
                {
                    done(new NakamaResponse(NakamaFailure.None,
                        LeagueIntroBoard.Replace(LadderCycleEnd, "1000")));
                    return true;
                };
                var passed = LeagueIntroSheet.Open(ui, null);
                // This is read without settling because the footer is set from the reply when the
                // sheet opens, not by the slide.
                Check(passed.FooterLeft == "",
                    $"league intro: a cycle end in the past hides the countdown " +
                    $"(\"{passed.FooterLeft}\")");
                passed.QueueFree();

                // An unusable answer leaves the placeholder rows in place.
                NakamaResponse[] unusableAnswers =
                {
                    new(NakamaFailure.Network, ""),
                    new(NakamaFailure.None, "{ not json"),
                    new(NakamaFailure.None,
                        "{\"tier\":\"silver\",\"records\":[" +
                        "{\"rank\":1,\"username\":\"x\",\"score\":9}]}"),
                };
                // The three answers cover a network failure, unparseable JSON and a valid board
                // for the wrong tier; each must leave the offline rows.
                for (int i = 0; i < unusableAnswers.Length; i++)
                {
                    var answer = unusableAnswers[i];
                    // The answer is copied into a local per pass so each lambda replies with its
                    // own entry.
                    LeagueIntroSheet.LeagueSenderForTest = done =>
                    {
                        done(answer);
                        return true;
                    };
                    var fallback = LeagueIntroSheet.Open(ui, null);
                    Check(fallback.ShowsPlaceholders && fallback.ScoreTexts.Count == 4,
                        $"league intro: an unusable answer ({answer.Failure}) leaves the " +
                        "placeholder rows");
                    fallback.QueueFree();
                }
                // Back to offline so later sheets do not reuse the last unusable answer.
                LeagueIntroSheet.LeagueSenderForTest = _ => false;

                // A card tip queued behind the Bronze one still opens, and
                // the Bronze drawer follows once the card closes.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                TipsQueue.ResetForTest();
                TipsQueue.Enqueue("gold-arrows");
                TipsQueue.Enqueue("bronze-league");
                var first = TipCard.ShowQueued(ui, restoreWordmarkOnClose: false);
                Check(first != null && first.PageCount == 1 &&
                    first.Current.Id == "gold-arrows" &&
                    !ui.GetChildren().OfType<LeagueIntroSheet>().Any(),
                    "league intro: other tips still use the TipCard, without the " +
                    "Bronze page");
                // Advancing the only page closes the card; two frames then let it leave and the
                // next queued tip open.
                first?.Advance();
                if (first != null) SettleDrawer(first);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Sheets still closing are skipped so only the newly opened drawer is found.
                var queuedSheet = ui.GetChildren().OfType<LeagueIntroSheet>().SingleOrDefault(s =>
                    !s.IsQueuedForDeletion());
                Check(queuedSheet != null && TipsQueue.Queued.Count == 0,
                    "league intro: once the card closes the Bronze drawer opens");
                queuedSheet?.QueueFree();

                // A tap on the toast (or a re-read from Settings) opens the
                // drawer too.
                var shown = TipCard.ShowOne(ui, "bronze-league", restoreWordmarkOnClose: false);
                var reread = ui.GetChildren().OfType<LeagueIntroSheet>().SingleOrDefault(s =>
                    !s.IsQueuedForDeletion());
                Check(shown == null && reread != null,
                    "league intro: a tap on its toast or a re-read from Settings opens " +
                    "the drawer too");
                reread?.QueueFree();

                // The player's row lifts a few pixels.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var leagueIntro = LeagueIntroSheet.Open(ui, null);
                SettleDrawer(leagueIntro);
                float minLift = 0f, maxLift = 0f;
                // 300 frames at 16 ms is about 4.8 s, long enough for the lift to swing through
                // its full range.
                for (int i = 0; i < 300; i++)
                {
                    leagueIntro._Process(0.016);
                    minLift = Mathf.Min(minLift, leagueIntro.YouLift);
                    maxLift = Mathf.Max(maxLift, leagueIntro.YouLift);
                }
                Check(maxLift - minLift > 2f && maxLift - minLift <= 8f,
                    $"league intro: the player's row lifts a few pixels " +
                    $"({minLift:0.0}..{maxLift:0.0})");

                // Zero-allocation frame draw with the "You" animation live.
                for (int i = 0; i < 100; i++) leagueIntro._Process(0.016);
                // The count is per thread, so only allocations made by these _Process calls on the
                // test thread are measured.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 2000; i++) leagueIntro._Process(0.016);
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                Check(allocated == 0, $"league intro perf: {2000} animating frames " +
                    $"allocate {allocated} B (must be 0)");
                leagueIntro.QueueFree();

                // ReducedMotion is a cut, not a slow fade.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                MotionSettings.ReducedMotion = true;
                var still = LeagueIntroSheet.Open(ui, null);
                // With ReducedMotion the sheet opens at offset 0 at once; the later loop proves
                // neither the row lift nor the demo phase ever changes.
                Check(still.Offset == 0f && !still.IsAnimating,
                    "league intro: ReducedMotion opens it at once");
                float demo = still.DemoPhase;
                bool moved = false;
                for (int i = 0; i < 200; i++)
                {
                    still._Process(0.016);
                    moved |= still.YouLift != 0f || still.DemoPhase != demo;
                }
                Check(!moved, "league intro: ReducedMotion holds the row and the " +
                    "gold-arrow demo still");
                still.QueueFree();
            }
        }
        finally
        {
            // Every setting the test changed is restored, and the host is freed after a frame,
            // even when a check throws.
            MotionSettings.ReducedMotion = false;
            LeagueIntroSheet.LeagueSenderForTest = listSender;
            LeagueIntroSheet.ClockForTest = null;
            TipsQueue.ResetForTest();
            progress.ResetProgress();
            ui.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
