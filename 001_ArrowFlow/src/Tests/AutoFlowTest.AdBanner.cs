/*
 * Exercises the shop's music pack rows, the pack drawer's states and song demos, and the My Duels
 * stats and player cards, driving each screen as a player would. Each check builds or opens a
 * node, waits a process frame where layout or freeing must happen, emits a button's pressed signal
 * or an Escape key, then asserts through Check. The checks share singletons (Cosmetics.Instance,
 * Progress.Instance, MotionSettings, RouteStyle, TrackPreviewPlayer, ArenaDuelStore), so each sets
 * the state it needs first, and several restore it in a finally block so a failing check does not
 * leak into the next.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Music pack shop rows, the pack drawer and its demos, and the
/// My Duels stats and player cards.
/// </summary>
public partial class AutoFlowTest
{
    /// <summary>
    /// Builds a fresh ShopPanel with nothing owned and checks that the Music section holds exactly
    /// the two pack rows, their price text, and that tapping a row opens that pack's drawer.
    /// </summary>
    private async Task CheckMusicPackShopRows()
    {
        // An empty owned set makes the Ambient row show its full price and the Dreadmarch row show
        // zero songs earned.
        Cosmetics.Instance.ApplyServerOwned([]);
        var shop = new ShopPanel();
        AddChild(shop);
        // Waiting one frame lets the containers lay out their children, so the row Size checked
        // below is real rather than zero.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Walks fixed child indices (second child, then first, then first) down to the list that
        // holds the sections; reordering ShopPanel's children breaks this path.
        var bundle = shop.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
        var children = bundle.GetChildren().ToList();

        // FindIndex gives -1 when no Music header exists, and Skip(0) would then scan the whole
        // list, so the header >= 0 term in the check below is what catches a missing section.
        var header = children.FindIndex(c => c is ShopSectionHeader h && h.Category == "Music");
        var rows = children.Skip(header + 1).OfType<MusicPackRow>().ToList();
        // The rows sit at header+1 and header+2, so the element at header+3 must be the end of the
        // list or the next section's header, which proves nothing else is wedged into the Music
        // section.
        Check(header >= 0 && rows.Count == 2
            && (children.Skip(header + 3).FirstOrDefault() is null or ShopSectionHeader)
            && rows[0].Pack == MusicPack.Dreadmarch
            && rows[1].Pack == MusicPack.Ambient
            && rows.All(r => r.Size.Y == 104f && r.GetChild<Button>(0).Size == r.Size),
            "music packs: one Music header and two full-size pack rows (Dreadmarch, Ambient Pack), each one big tap target");
        Check(!children.OfType<ShopSectionHeader>().Any(h => h.Category is "Dreadmarch (OST)" or "Ambient Pack"),
            "music packs: the old per-song music sections are gone");
        // MusicPackSheet.Owns is passed in as the ownership test, so the same helpers can be fed a
        // stub such as _ => false further down.
        Check(MusicPackRow.PriceText(MusicPack.Ambient, MusicPackSheet.Owns) == "900"
            && MusicPackRow.PriceText(MusicPack.Dreadmarch, MusicPackSheet.Owns) == "0 of 7"
            && MusicPackRow.Detail(MusicPack.Ambient) == "3 songs · 96 min",
            "music packs: the rows read the pack price (900) and Dreadmarch's earned count (0 of 7)");

        // rows[1] is the Ambient row, so the drawer that opens must be Ambient's.
        rows[1].GetChild<Button>(0).EmitSignal("pressed");
        Check(MusicPackSheet.Current?.Pack == MusicPack.Ambient, "music packs: tapping a pack row opens its drawer");
        // The null-conditional keeps cleanup from throwing when the drawer failed to open and the
        // check above has already failed.
        MusicPackSheet.Current?.QueueFree();
        shop.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// A null buy callback becomes a no-op, so MusicPackSheet.Open always receives a callback.
    /// </summary>
    private MusicPackSheet OpenPackSheet(MusicPack pack, Action<MusicPack> buy = null)
        => MusicPackSheet.Open(this, pack, buy ?? (_ => { }));

    /// <summary>
    /// Walks one pack drawer through none, some and all songs owned, then Dreadmarch's level-earned
    /// songs, checking the button text, whether the button is ready, the savings line and each
    /// song's label.
    /// </summary>
    private async Task CheckMusicPackDrawerStates()
    {
        var cosmetics = Cosmetics.Instance;
        var progress = Progress.Instance;
        // Starts from level zero so the level-gated Dreadmarch checks below see only the levels
        // this method reports.
        progress.ResetProgress();
        // The drawer's slide-up is a real tween; reduced motion settles it at once.
        bool reduced = MotionSettings.ReducedMotion;
        // The old value is kept in reduced and put back in the finally block below.
        MotionSettings.ReducedMotion = true;
        try
        {
            // A player who owns none.
            cosmetics.ApplyServerOwned([]);
            int bought = 0;
            var sheet = OpenPackSheet(MusicPack.Ambient, _ => bought++);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // SaveText returns a pair (crossed-out one-by-one price, savings tail) or null; with
            // nothing owned, buying Ambient song by song costs 1,200 against the pack's 900, a
            // saving of 300.
            Check(sheet.ActionTextNow == "Buy pack · 900" && sheet.ActionReadyNow
                && MusicPackSheet.SaveText(MusicPack.Ambient, MusicPackSheet.Owns) is ("1,200", " one by one · save 300"),
                $"pack drawer, none owned: \"{sheet.ActionTextNow}\" with 1,200 crossed out and save 300");
            sheet.ButtonNamed("PackActionBtn").EmitSignal("pressed");
            Check(bought == 1, "pack drawer: the orange button runs the Shop's buy");
            sheet.QueueFree();

            // One song owned: the button offers the completing price.
            cosmetics.ApplyServerOwned([OwnedTrack("ambient")]);
            sheet = OpenPackSheet(MusicPack.Ambient);
            Check(sheet.ActionTextNow == "Complete pack · 500" && sheet.ActionReadyNow
                && MusicPackSheet.SaveText(MusicPack.Ambient, MusicPackSheet.Owns) is ("700", " one by one · save 200")
                && MusicPackSheet.SongLabel(MusicTrack.AmbientTrack, true, 0) == "Owned"
                && MusicPackSheet.SongLabel(MusicTrack.Night, false, 0) == "",
                $"pack drawer, partial: \"{sheet.ActionTextNow}\", the owned song ticked, never charged twice");
            sheet.QueueFree();

            // Everything owned: one grey line, no orange button, no save.
            cosmetics.ApplyServerOwned(MusicPack.Ambient.Tracks.Select(t => OwnedTrack(t.Id)).ToArray());
            sheet = OpenPackSheet(MusicPack.Ambient);
            Check(sheet.ActionTextNow == "Owned · in your music" && !sheet.ActionReadyNow
                && MusicPackSheet.SaveText(MusicPack.Ambient, MusicPackSheet.Owns) is null
                && MusicPackRow.PriceText(MusicPack.Ambient, MusicPackSheet.Owns) == "Owned",
                "pack drawer, all owned: \"Owned · in your music\", greyed, no price line; the row reads Owned");
            sheet.QueueFree();

            // Short of level 10: every song locked, the bar at 5 of 10.
            cosmetics.ApplyServerOwned([]);
            // Reporting a level-5 completion sets the highest level to 5; the first Dreadmarch
            // song needs 10, so the bar fraction is 5 / 10 = 0.5.
            progress.ReportCompletion(5, 3, RunMode.Softcore);
            sheet = OpenPackSheet(MusicPack.Dreadmarch);
            Check(sheet.ActionTextNow == "Earn songs by clearing levels" && !sheet.ActionReadyNow && sheet.HasProgress
                && MusicPackSheet.ProgressText(MusicPack.Dreadmarch, MusicPackSheet.Owns, 5) == "Level 5 · next song at level 10"
                && Math.Abs(MusicPackSheet.ProgressFraction(5, 10) - 0.5f) < 0.001f
                && MusicPack.Dreadmarch.Tracks.Select(t => MusicPackSheet.SongLabel(t, false, 5))
                    .SequenceEqual(new[] { 10, 20, 30, 40, 50, 60, 70 }.Select(l => $"Unlocks at level {l}"))
                && MusicPackSheet.SaveText(MusicPack.Dreadmarch, MusicPackSheet.Owns) is null,
                $"pack drawer, Dreadmarch at level 5: \"{sheet.ActionTextNow}\", every song \"Unlocks at level N\", next at level 10");
            sheet.QueueFree();

            // Highest level 23: songs 1 and 2 owned, song 3 next at level 30.
            progress.ReportCompletion(23, 3, RunMode.Softcore);
            cosmetics.ApplyServerOwned([OwnedTrack(MusicTrack.Dreadmarch01.Id), OwnedTrack(MusicTrack.Dreadmarch02.Id)]);
            Check(MusicPackSheet.ProgressText(MusicPack.Dreadmarch, MusicPackSheet.Owns, 23) == "Level 23 · next song at level 30"
                && MusicPackSheet.SongLabel(MusicTrack.Dreadmarch03, false, 23) == "Unlocks at level 30"
                && MusicPackSheet.SongLabel(MusicTrack.Dreadmarch03, false, 30) == "Unlocked"
                && MusicPackRow.PriceText(MusicPack.Dreadmarch, MusicPackSheet.Owns) == "2 of 7"
                && MusicPackSheet.ProgressText(MusicPack.Dreadmarch, _ => false, 70) == "Every song unlocked",
                "pack drawer, Dreadmarch earned: 2 of 7 at level 23, next song at level 30");
            // Owning every Dreadmarch song before the reset below sets up the grandfathered case:
            // owned songs with no level behind them.
            cosmetics.ApplyServerOwned(MusicPack.Dreadmarch.Tracks.Select(t => OwnedTrack(t.Id)).ToArray());

            // The grandfather rule: every Dreadmarch song owned at level 0,
            // bar hidden, no unlock line.
            progress.ResetProgress();
            sheet = OpenPackSheet(MusicPack.Dreadmarch);
            Check(sheet.ActionTextNow == "Owned · in your music" && !sheet.HasProgress
                && MusicPack.Dreadmarch.Tracks.All(t => cosmetics.IsTrackOwned(t.Id))
                && MusicPackRow.PriceText(MusicPack.Dreadmarch, MusicPackSheet.Owns) == "Owned",
                "pack drawer, grandfathered: every Dreadmarch song stays owned at level 0, no unlock line");
            sheet.QueueFree();
        }
        finally
        {
            // Restoring motion and clearing progress here runs even when a check throws, so later
            // tests start from the same state.
            MotionSettings.ReducedMotion = reduced;
            progress.ResetProgress();
        }
        // One frame lets the queued drawers actually be freed.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Checks that tapping a song in the Ambient drawer plays, pauses, resumes and switches demos,
    /// that a playing demo allocates nothing per frame, that palette switches log no engine error,
    /// and that closing the drawer stops the demo.
    /// </summary>
    private async Task CheckMusicPackDemo()
    {
        Cosmetics.Instance.ApplyServerOwned([OwnedTrack("ambient")]);
        var sheet = OpenPackSheet(MusicPack.Ambient);
        // The catcher is added as an OS logger so engine errors raised while drawing are counted;
        // the finally block removes it.
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        bool wasDark = RouteStyle.IsDark;
        try
        {
            // Let the drawer settle before the taps.
            for (int i = 0; i < 20; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            string night = MusicTrack.Night.Path;
            // Song2 is Night's button and Song0 is PeteFrogs'; three taps on one button run
            // through play, pause and resume.
            sheet.ButtonNamed("Song2").EmitSignal("pressed");
            Check(TrackPreviewPlayer.CurrentPath == night && !TrackPreviewPlayer.Paused,
                "pack demo: a song's button plays its demo");
            sheet.ButtonNamed("Song2").EmitSignal("pressed");
            Check(TrackPreviewPlayer.CurrentPath == night && TrackPreviewPlayer.Paused,
                "pack demo: a second tap pauses it");
            sheet.ButtonNamed("Song2").EmitSignal("pressed");
            Check(TrackPreviewPlayer.CurrentPath == night && !TrackPreviewPlayer.Paused,
                "pack demo: a third tap resumes it");
            sheet.ButtonNamed("Song0").EmitSignal("pressed");
            Check(TrackPreviewPlayer.CurrentPath == MusicTrack.PeteFrogs.Path && !TrackPreviewPlayer.Paused,
                "pack demo: another song replaces it");

            // A demo playing inside the drawer must not allocate per frame.
            var songs = sheet.FindChild("Songs", true, false) as CanvasItem;
            // Forty warm-up frames let any one-time allocations happen before the measured run.
            for (int i = 0; i < 40; i++) { ((Node)sheet)._Process(0.016); songs.Notification((int)CanvasItem.NotificationDraw); }
            // GC.GetAllocatedBytesForCurrentThread counts every byte allocated on this thread, so
            // any per-frame garbage in _Process or the draw makes per nonzero.
            long before = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) { ((Node)sheet)._Process(0.016); songs.Notification((int)CanvasItem.NotificationDraw); }
            long per = GC.GetAllocatedBytesForCurrentThread() - before;
            Check(per == 0, $"pack drawer perf: 2000 frames with a demo playing allocate {per} B (must be 0)");

            // Switch the palette both ways with the drawer open; drawing it
            // must log no engine error.
            foreach (bool dark in new[] { true, false })
            {
                // Two frames after each palette change give the drawer time to redraw in the new
                // colours, so any draw error is caught by the logger.
                RouteStyle.ApplyPalette(dark);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // catcher.First is shown in the message so a failure names the first logged error.
            Check(catcher.Count == 0, $"pack drawer: drawing it logs no engine error ({catcher.First})");
            sheet.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The frame after QueueFree lets the drawer's removal run, after which both the demo
            // path and the open drawer must be cleared.
            Check(TrackPreviewPlayer.CurrentPath == null && MusicPackSheet.Current == null,
                "pack demo: closing the drawer stops its demo");
        }
        finally
        {
            OS.RemoveLogger(catcher);
            // Stopping the player in the finally block keeps a demo from playing on into later
            // tests when a check fails.
            TrackPreviewPlayer.Stop();
            RouteStyle.ApplyPalette(wasDark);
        }
    }

    /// <summary>
    /// Opens My Duels through the lobby's test hook and settles the drawer, so callers get a sheet
    /// at rest.
    /// </summary>
    private static MyDuelsSheet OpenMyDuelsSheet(ArenaLobbyScreen lobby)
    {
        lobby.PressMyDuelsForTest();
        var sheet = lobby.MyDuelsSheetForTest;
        SettleDrawer(sheet);
        return sheet;
    }

    private static void CloseMyDuelsSheet(MyDuelsSheet sheet)
    {
        // Escape dismisses the drawer; then wait for it to close.
        sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        // Escape only starts the close; CloseDrawer then waits until it has finished.
        CloseDrawer(sheet);
    }

    /// <summary>
    /// Builds one My Duels entry as JSON text: a null winner leaves the winner key out, expires_at
    /// is five hours ahead, and extra is spliced in before the closing brace, so it must begin with
    /// a comma.
    /// </summary>
    private static string MyDuelJson(string id, string code, string status, int creatorWins, int opponentWins,
        string winner, string extra = "")
        => "{\"duel_id\":\"" + id + "\",\"code\":\"" + code + "\",\"best_of\":3,\"status\":\"" + status + "\""
         + ",\"creator_wins\":" + creatorWins + ",\"opponent_wins\":" + opponentWins + ","
         + (winner == null ? "" : "\"winner\":\"" + winner + "\",")
         + "\"opponent_name\":\"Ada\",\"expires_at\":" + DateTimeOffset.UtcNow.AddHours(5).ToUnixTimeSeconds() + extra + "}";

    /// <summary>
    /// Taps each side of a finished duel's stats card and checks which player card opens, if any.
    /// </summary>
    private void CheckDuelStatsPlayerCards(Control host)
    {
        // The avatar field is expected to yield avatar 7 and a nonzero frame, and the friend id,
        // name and country to reach the card's seed unchanged.
        var peek = TapDuelSide(MyDuelJson("d-card", "0001", "complete", 2, 1, "creator",
            ",\"opponent_friend_id\":\"u-ada\",\"opponent_country\":\"DE\","
            + "\"opponent_avatar_url\":\"avatar:07|frame:orbit\""), "OpponentSideBtn", host);
        Check(peek != null && peek.Seed.UserId == "u-ada" && peek.Seed.Name == "Ada" && peek.Seed.Country == "DE"
            && peek.Seed.AvatarId == 7 && peek.Seed.FrameId != 0 && !peek.Seed.Self,
            "duel stats card: tapping the opponent opens their player card with their id, name, flag, avatar and frame");
        var own = TapDuelSide(MyDuelJson("d-card", "0001", "complete", 2, 1, "creator",
            ",\"opponent_friend_id\":\"u-ada\",\"opponent_country\":\"DE\","
            + "\"opponent_avatar_url\":\"avatar:07|frame:orbit\""), "YouSideBtn", host);
        Check(own != null && own.Seed.Self, "duel stats card: tapping your own side opens your card");
        // Removing the opponent_name key, with a 0–0 score and no winner, models a duel nobody
        // joined; that side must open no card.
        var noProfile = TapDuelSide(MyDuelJson("d-card", "0001", "complete", 0, 0, null)
            .Replace("\"opponent_name\":\"Ada\",", ""), "OpponentSideBtn", host);
        Check(noProfile == null, "duel stats card: an opponent with no profile (nobody joined) is not tappable and opens nothing");
    }

    /// <summary>My Duels as a drawer: a finished duel opens its stats card over
    /// the sheet, which stays open behind it and closes first on Escape; no
    /// match resumes; only an unfinished duel resumes.</summary>
    private void CheckDuelStatsCard(ArenaLobbyScreen lobby)
    {
        // Clears the duel store and remembers four duels as creator: one still in play and three
        // whose finished, expired and incomplete states the stats card must show.
        ArenaDuelStore.ResetForTest();
        foreach (var (id, code) in new[] { ("d-new", "3333"), ("s-miss", "7777"), ("s-exp", "6666"), ("s-done", "5555") })
            ArenaDuelStore.Remember(id, code, ArenaDuelRole.Creator);
        MyDuelsSheet sheet = OpenMyDuelsSheet(lobby);

        // A finished duel opens the stats card over the sheet: the sheet
        // stays open and nothing resumes.
        TapDuelRow(sheet, "s-done");
        var stats = sheet.StatsSheet;
        Check(stats != null && stats.GetParent() == sheet && !sheet.IsQueuedForDeletion()
            && ArenaMatch.Active == null, "duel stats: tapping a finished duel opens a BottomDrawer over My Duels, which stays open; nothing is resumed");
        // Stops early so the lines below do not dereference a missing card after the check above
        // has failed.
        if (stats == null) return;
        Check(stats.ScoreText == "2 – 1" && stats.ResultText == "Won" && stats.RoundCount == 3,
            $"duel stats: shows the final score, the winner and the 3 played rounds (\"{stats.ScoreText}\", \"{stats.ResultText}\", {stats.RoundCount})");
        Check(stats.YourTimeText(0) == "41.2s" && stats.OpponentTimeText(0) == "55.0s" && stats.RoundWinnerText(0) == "Won"
            && stats.YourTimeText(1) == "Forfeit" && stats.OpponentTimeText(1) == "30.0s" && stats.RoundWinnerText(1) == "Lost"
            && stats.YourTimeText(2) == "1m 1.5s",
            $"duel stats: each round reads your time, the opponent's, who won and the forfeit (\"{stats.YourTimeText(1)}\", \"{stats.OpponentTimeText(0)}\")");
        // The sheet's bottom edge must reach the control's bottom to within half a pixel, and an
        // offset of zero means it is not mid-slide.
        Check(stats.SheetRect.End.Y > stats.Size.Y - 0.5f && stats.Offset == 0,
            "duel stats: it rests as a bottom sheet like every other drawer");

        // While the card is open the drawer under it is inert.
        TapDuelRow(sheet, "s-exp");
        // A second row tap and an Escape sent to My Duels while the card is open must leave the
        // same single card and keep My Duels alive.
        sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Check(sheet.GetChildren(false).OfType<DuelStatsSheet>().Count() == 1 && sheet.StatsSheet == stats
            && !sheet.IsQueuedForDeletion(), "duel stats: a second tap or Escape on the drawer underneath does nothing while the card is open");

        // Resting, the card must not allocate per frame.
        for (int i = 0; i < 100; i++) stats._Process(0.016);
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 2000; i++) stats._Process(0.016);
        long per = GC.GetAllocatedBytesForCurrentThread() - before;
        Check(per == 0, $"duel stats perf: 2000 resting frames allocate {per} B (must be 0)");

        // Close button, then Escape on a fresh open: the card dies, My Duels stays.
        stats.GetNode<Button>("CloseBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Check(sheet.StatsSheet == null && !sheet.IsQueuedForDeletion(), "duel stats: Close closes the card and leaves My Duels open");
        TapDuelRow(sheet, "s-exp");
        var expired = sheet.StatsSheet;
        Check(expired != null && expired.ResultText == "Expired" && expired.RoundCount == 0
            && expired.ScoreText == "0 – 0", $"duel stats: an expired duel opens the same card labelled Expired (\"{sheet.StatsSheet?.ResultText}\")");
        // The null-conditional keeps this line from throwing when the expired card failed to open.
        sheet.StatsSheet?._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Check(sheet.StatsSheet == null && !sheet.IsQueuedForDeletion(), "duel stats: Escape closes the card, not My Duels");

        // A duel whose round never recorded its level or times still opens.
        TapDuelRow(sheet, "s-miss");
        var partial = sheet.StatsSheet;
        Check(partial != null && partial.RoundCount == 1 && partial.YourTimeText(0) == "—"
            && partial.OpponentTimeText(0) == "—" && partial.RoundWinnerText(0) == "Won",
            "duel stats: a duel whose round lacks its level and times still opens, with quiet dashes for what is missing");
        sheet.StatsSheet?._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });

        // A duel still in play keeps today's behaviour: resume, no card.
        TapDuelRow(sheet, "d-new");
        Check(sheet.StatsSheet == null && sheet.IsQueuedForDeletion() && lobby.IsCreateWaitForTest,
            "duel stats: a duel still in play keeps today's behaviour (the drawer closes and the duel resumes), no card");
        // Backing out of the lobby's create-wait state leaves the lobby ready for the next test.
        lobby.PressBackForTest();
    }

    /// <summary>Presses the My Duels row of duel <paramref name="duelId"/>, as a tap on it does.</summary>
    private static void TapDuelRow(MyDuelsSheet sheet, string duelId) =>
        (sheet.FindChild("Duel" + duelId, true, false) as Button)?.EmitSignal(BaseButton.SignalName.Pressed);
}
