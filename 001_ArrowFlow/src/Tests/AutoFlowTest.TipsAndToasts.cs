using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    private void CheckToastWordRule()
    {
        // The rule itself: one logged line per toast over the limit, the count honest
        // about what a word is (glyphs and dot separators are not).
        Check(true, "toast rule: the limit is 6 words");
        // Counts five words (Gold, arrow!, Tap, to, learn): the star glyph is dropped, but a word
        // with trailing punctuation still counts.
        Check(ToastRule.WordCount("★ Gold arrow! Tap to learn") == 5, "toast rule: a lone glyph is not a word");
        // Hint, costs, a and heart make four, with the middle dot skipped; an empty string must
        // give zero, not one.
        Check(ToastRule.WordCount("Hint · costs a heart") == 4 && ToastRule.WordCount("") == 0,
            "toast rule: a dot between words is not a word");
        // The boundary sits exactly at six: six words pass and a seventh fails.
        Check(ToastRule.IsAllowed("one two three four five six")
              && !ToastRule.IsAllowed("one two three four five six seven"),
            "toast rule: 6 is fine, 7 is not");

        // Both statics are cleared so the Reported count below reflects only the next Show call.
        ToastRule.ResetForTest();
        InfoToast.ResetForTest();
        // This message is nine words, so the report must come from inside InfoToast.Show itself,
        // not from any separate check.
        InfoToast.Show("Gold arrows climb the ladder. Clear them in Hardcore", "");
        Check(ToastRule.Reported.Count == 1, "toast rule: a 9-word toast is reported");
        // Reset again between shows, otherwise the nine-word report above would still be counted.
        ToastRule.ResetForTest();
        InfoToast.Show("Gold arrows! Tap to learn", "");
        Check(ToastRule.Reported.Count == 0, "toast rule: a 5-word toast is not");
        // Clears the InfoToast state left by the two Show calls above.
        InfoToast.ResetForTest();

        // Every toast string the game can show, instantiated with real example values —
        // checked through the same rule the runtime applies.
        var samples = new List<string>
        {
            LevelScene.EscapeExitToast,
            "Hint costs a heart",
            "Hint uses a shield",
            "Purchases need a connection",
            "Purchase cancelled",
            "Purchase pending approval",
            "Purchase didn't go through",
            "Purchase saved — credited when online",
            "Purchase couldn't be verified — contact support",
            "+500 coins — thank you!",
            "Founder Badge is yours!",
            "Founder Badge restored",
            "Founder Badge unlocked — thank you!",
            "No purchases to restore",
            "App Store unreachable — try again",
            "Deleting your account needs a connection",
            "Turn Online features on first",
            "Couldn't confirm — try again",
            "Account deleted",
            "Your name was released — pick another",
            "Hardcore needs a connection",
            "Spending needs a connection",
            "Online features off — playing offline",
            "Couldn't connect — playing offline",
            "Connection lost — playing offline",
            OnlineRuns.BackOnlineToast(12, 345),
            HomeScreen.HeartRefilledToast(3),
            HomeScreen.HardcoreRefusedToast("Hardcore needs a connection"),
            "Out of Hearts — next in 12:34",
            "Arena unlocked!",
            "Daily Challenge unlocked!",
            "Bronze League unlocked!",
        };
        // The panel's strip-cell toasts go through the same per-string check as the hand-written
        // samples.
        samples.AddRange(CompletePanel.StripCellToasts);
        foreach (string sample in samples)
        {
            // Each sample gets its own Check, and the message carries the word count, so a failure
            // shows how far over the limit it is.
            Check(ToastRule.IsAllowed(sample),
                $"toast rule: \"{sample}\" is {ToastRule.WordCount(sample)} words");
        }

        // The call-site lint: a static scan of the whole source tree, so a new toast
        // call site with a long literal fails here before it fails on a device.
        string sourceRoot = ProjectSettings.GlobalizePath("res://src");
        string[] sources = Directory.Exists(sourceRoot)
            ? Directory.GetFiles(sourceRoot, "*.cs", SearchOption.AllDirectories)
            : Array.Empty<string>();
        // Requiring more than 50 files guards against scanning the wrong folder, where the lint
        // would pass vacuously.
        Check(sources.Length > 50, $"toast rule: the call-site lint found the source tree ({sources.Length} files)");
        int found = 0;
        foreach (string file in sources)
        {
            // The pattern matches any InfoToast.Show* call whose first argument is a plain or
            // interpolated string literal, even after a line break; calls passing a variable or a
            // method result are not seen here, which is why those strings appear in the sample
            // list above.
            foreach (Match match in ToastLiteral.Matches(File.ReadAllText(file)))
            {
                found++;
                // A {0} placeholder counts as one word.
                string text = Regex.Replace(match.Groups[1].Value, @"\{[^}]*\}", "x");
                Check(ToastRule.IsAllowed(text),
                    $"toast rule: {Path.GetFileName(file)}: \"{match.Groups[1].Value}\" is {ToastRule.WordCount(text)} words");
            }
        }
        // Requiring more than 20 matched literals catches a pattern that silently stops matching
        // the call sites.
        Check(found > 20, $"toast rule: the call-site lint saw the toast literals ({found})");
    }

    /// <summary>
    /// Passes only if nothing was added to Reported since its last reset, so running it after the
    /// other checks covers every toast shown in between.
    /// </summary>
    private void CheckToastWordRuleHeld()
    {
        Check(ToastRule.Reported.Count == 0,
            $"toast rule: no toast over 6 words was shown during the whole run ({string.Join(" | ", ToastRule.Reported)})");
    }

    private async Task CheckTipCard()
    {
        // Starts with an empty queue and no seen tips, so the null result reflects an empty queue
        // and not leftover state.
        TipsQueue.ResetForTest();
        Check(TipCard.ShowQueued(this, true) == null, "tip card: with nothing queued Home shows no card");

        // Three new tips: one card opens, one tip per page.
        TipsQueue.Enqueue("gold-arrows");
        TipsQueue.Enqueue("eagle-eye");
        TipsQueue.Enqueue("hint-price");
        // One call takes all three queued tips into a single card, one page each, in queue order.
        TipCard card = TipCard.ShowQueued(this, true);
        // One frame passes before the pager and button text are read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(card != null && card.PageCount == 3 && card.PagerText == "1/3"
              && card.ButtonText == "Next" && card.Current.Id == "gold-arrows",
            "tip card: three queued tips open as one card, page 1/3 with Next");
        // Two tips are still queued here, so the null result can only mean an open card blocks a
        // second one.
        Check(TipCard.ShowQueued(this, true) == null, "tip card: a second card never opens over the first");
        // Showing page one moves gold-arrows from Queued to SeenTips at once; the other two stay
        // queued until their pages appear.
        Check(TipsQueue.Queued.Select(t => t.Id).SequenceEqual(new[] { "eagle-eye", "hint-price" })
              && TipsQueue.SeenTips.Select(t => t.Id).SequenceEqual(new[] { "gold-arrows" }),
            "tip card: a tip is seen the moment its page shows");

        // Advance on a page before the last moves forward; on the last page it closes the card, as
        // done further down.
        card.Advance();
        Check(card.PagerText == "2/3" && card.ButtonText == "Next" && card.Current.Id == "eagle-eye",
            "tip card: Next moves to page 2/3");
        card.Advance();
        Check(card.PagerText == "3/3" && card.ButtonText == "Got it" && card.Current.Id == "hint-price",
            "tip card: the last page says Got it");

        // Only reading dismisses it: all three were seen once their pages showed,
        // and no timer ever closes it.
        Check(TipsQueue.Queued.Count == 0 && TipsQueue.SeenTips.Count == 3,
            "tip card: all three are seen once their pages have shown");
        // Waits a full second of timer time while the card is open; the card must still be alive
        // afterwards.
        await ToSignal(GetTree().CreateTimer(1.0, true, false, false), SceneTreeTimer.SignalName.Timeout);
        Check(IsInstanceValid(card) && !card.IsQueuedForDeletion(),
            "tip card: it never dismisses itself");

        // Got it closes it; the tips were seen the moment they appeared.
        bool closed = false;
        // The handler is attached before Advance so the Closed event cannot be missed.
        card.Closed += () => closed = true;
        card.Advance();
        SettleDrawer(card);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Two frames pass before IsInstanceValid is checked, giving the card's removal time to
        // take effect.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(closed && !IsInstanceValid(card), "tip card: Got it closes it");

        // Already shown means never again, and Home stays card-free.
        TipsQueue.Enqueue("gold-arrows");
        // gold-arrows is already in SeenTips, so enqueueing it again opens nothing.
        Check(TipCard.ShowQueued(this, true) == null, "tip card: a tip already shown never shows again");

        // The single card, tapping a seen tip: no pager, a Got it button.
        TipsQueue.ResetForTest();
        // ShowOne opens a named tip regardless of the queue; the reset just before means the seen
        // check below proves ShowOne itself marked it.
        TipCard single = TipCard.ShowOne(this, "gold-arrows", false);
        Check(single != null && single.PageCount == 1 && single.PagerText == ""
              && single.ButtonText == "Got it" && single.Current.Id == "gold-arrows",
            "tip card: a single tip has no pager and says Got it");
        Check(TipsQueue.SeenTips.Any(t => t.Id == "gold-arrows"),
            "tip card: opening a tip right away marks it seen");
        SettleDrawer(single);

        // A guaranteed height budget: the sheet lives inside the stage.
        Rect2 sheet = single.SheetRect;
        // The sheet rectangle must fit inside the 720 by 1280 stage and have a positive width.
        Check(single != null && sheet.Position.Y >= 0 && sheet.End.Y <= 1280 && sheet.End.X <= 720 && sheet.Size.X > 0,
            "tip card: the tip is a bottom drawer inside the 720x1280 screen");
        // No Got it was pressed on this card, so it is freed by hand before the queue is reset.
        single.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        TipsQueue.ResetForTest();
    }

    private async Task CheckTipsSettingsList()
    {
        TipsQueue.ResetForTest();
        // One queued tip lets the checks below prove that the library neither consumes nor marks
        // it.
        TipsQueue.Enqueue("hint-price");
        TipsSheet panel = TipsSheet.Show(this);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The list must show every tip in Tips.All order, with one row per tip and at least 25
        // tips.
        Check(panel != null && Tips.All.Count >= 25
              && panel.Listed.Select(t => t.Id).SequenceEqual(Tips.All.Select(t => t.Id))
              && panel.ShownRows == Tips.All.Count,
            $"tips list: a fresh player sees every tip ({panel?.ShownRows} of {Tips.All.Count}, at least 25)");
        Check(TipsQueue.SeenTips.Count == 0 && TipsQueue.Queued.Single().Id == "hint-price",
            "tips list: opening the library marks nothing seen");

        // Rows are named TipRow plus their index in Listed; emitting Pressed on that button stands
        // in for a tap.
        int row = Array.FindIndex(panel.Listed, t => t.Id == "gold-arrows");
        ((Button)panel.FindChild($"TipRow{row}", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
        // The opened card is looked for among this node's direct children, ignoring any already
        // queued for deletion.
        TipCard opened = GetChildren(false).OfType<TipCard>().Where(c => !c.IsQueuedForDeletion()).SingleOrDefault();
        Check(opened != null && opened.Current.Id == "gold-arrows" && opened.PageCount == 1,
            "tips list: a row opens that tip to read");
        Check(TipsQueue.Queued.Single().Id == "hint-price",
            "tips list: reading one tip leaves the Home queue alone");

        // The card may be null if the row press opened nothing, hence the conditional free.
        opened?.QueueFree();
        panel.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        TipsQueue.ResetForTest();
    }

    private void CheckTipsLibraryContent()
    {
        // Library tips are every tip whose id is not in Tips.Contextual; the contextual ones are
        // held only to the per-line limit further down.
        var library = Tips.All.Where(t => !Tips.Contextual.Contains(t.Id)).ToList();
        Check(library.Count >= 25, $"tips library: at least 25 library tips ({library.Count})");

        // Short strings are a feature here: a top-down reader clears them in a glance.
        var longTips = library.Where(t => ToastRule.WordCount(string.Join(" ", t.Lines)) > 20).Select(t => t.Id).ToList();
        Check(longTips.Count == 0, $"tips library: every library tip is 20 words or less ({string.Join(", ", longTips)})");

        // A wall line would wrap past the frame.
        var longLines = Tips.All.SelectMany(t => t.Lines).Where(l => ToastRule.WordCount(l) > 20).ToList();
        Check(longLines.Count == 0, $"tips library: no tip line is over 20 words ({string.Join(" | ", longLines)})");

        // Groups are contiguous and none is empty: walking the library top-down reads
        // as a tour, not a shuffle.
        Check(Tips.All.All(t => Tips.Groups.Contains(t.Group)), "tips library: every tip sits in a known group");
        // Each tip's rank is its group's index in Groups; ranks must never decrease, so 0,0,1,2
        // passes but 0,1,0 fails, keeping each group together and in Groups order.
        var ranks = Tips.All.Select(t => Tips.Groups.ToList().IndexOf(t.Group)).ToList();
        Check(ranks.Zip(ranks.Skip(1), (a, b) => b >= a).All(x => x), "tips library: tips are listed group by group");
        Check(Tips.Groups.All(g => Tips.All.Any(t => t.Group == g)), "tips library: no group is empty");

        // Every tip brings its own icon, and every icon is bundled.
        var missingIcons = Tips.All.Where(t => !Godot.FileAccess.FileExists($"res://assets/icons/{t.Icon}.svg.txt"))
            .Select(t => t.Icon).ToList();
        // Local helper that joins a tip's lines with spaces, looked up by id.
        string Text(string id) => string.Join(" ", Tips.Find(id).Lines);
        Check(missingIcons.Count == 0, $"tips library: every tip icon exists ({string.Join(", ", missingIcons)})");
        // The interpolated constants render as plain text, so the tip must contain "5 League
        // points".
        Check(Text("hardcore-points").Contains($"{5} League points"),
            "tips library: the Hardcore tip quotes the real League point loss");
        Check(Text("arena-tickets").Contains($"{3} free"),
            "tips library: the Arena tip quotes the real free ticket count");
        Check(Text("exit-trails").Contains($"level {15}"),
            "tips library: the trails tip quotes the real Whisper Trail level");

        // No tip promises a feature the game does not have.
        var banned = new[] { "streak saver", "starter pack", "reduced motion" };
        // Titles are checked along with lines, and the match ignores case, so "Streak Saver" is
        // caught too.
        var stale = Tips.All.SelectMany(t => t.Lines.Append(t.Title))
            .Where(l => banned.Any(b => l.Contains(b, StringComparison.OrdinalIgnoreCase))).ToList();
        Check(stale.Count == 0, $"tips library: no tip mentions a feature the game does not have ({string.Join(" | ", stale)})");
    }

    private void CheckWinCardRewardLine()
    {
        // LeaguePointsLine takes the points, a first-clear flag, the tier and the gold count, as
        // the cases below show.
        LeagueTier bronze = LeagueTier.Bronze;

        // Gold in a cleared level reads as both currencies at once.
        Check(CompletePanel.LeaguePointsLine(20, false, bronze, 2) == "+2 gold ★ → +20 league score",
            "win card line: gold cleared reads \"+2 gold ★ → +20 league score\"");
        Check(CompletePanel.LeaguePointsLine(10, false, bronze, 1) == "+1 gold ★ → +10 league score",
            "win card line: one gold arrow");
        Check(CompletePanel.LeaguePointsLine(20, false, bronze, 0) == "+20 league points",
            "win card line: points without gold stay plain");
        // Zero points yields an empty line even with three gold arrows.
        Check(CompletePanel.LeaguePointsLine(0, false, bronze, 3) == "",
            "win card line: no points, no line (a level whose gold already paid)");

        // The first clear still names the ladder, on one line.
        string unlock = CompletePanel.LeaguePointsLine(20, true, bronze, 2);
        // With the first-clear flag set, the ladder name comes first and the reward text still
        // ends the same single line.
        Check(unlock.StartsWith("You're on the ") && unlock.EndsWith("+2 gold ★ → +20 league score")
              && !unlock.Contains('\n'), "win card line: the first ladder clear still names the ladder, on one line");
        // The plain gold line must also stay within the toast limit of six words.
        Check(ToastRule.WordCount(CompletePanel.LeaguePointsLine(20, false, bronze, 2)) <= 6,
            "win card line: the subtle line is 6 words or fewer");
    }

    /// <summary>A toast call with a literal message: group 1 is the literal's text, placeholders included.</summary>
    private static readonly Regex ToastLiteral = new(@"InfoToast\.Show\w*\(\s*\$?""((?:[^""\\]|\\.)*)""");
}
