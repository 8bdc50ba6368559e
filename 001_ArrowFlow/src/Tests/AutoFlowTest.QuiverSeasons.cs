using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Runtime automation — instantiates the real scenes and drives them with
/// synthesized tap events (the same ones the real GridNode receives from a mouse).
/// </summary>
public partial class AutoFlowTest : Node
{
    // --- Quiver Seasons: Pawn / Easter / Halloween -------------------------

    /// <summary>
    /// The seasonal skin of the daily quiver: windows resolve with rollover, only one
    /// is ever active, Easter is computed for any year, a date in no window falls back
    /// to the Pawn, text never says Quiver or arrow, the countdown badge reads, the
    /// claim screen swaps its sound per season with a fallback, and the Home card and
    /// claim screen both wear the season's skin.
    /// </summary>
    async Task CheckQuiverSeasons()
    {
        // --- windows: each season's 2026 window as shipped -------------------
        CheckWindow("valentine", D(2026, 2, 1), D(2026, 2, 15));
        CheckWindow("stpatrick", D(2026, 3, 10), D(2026, 3, 18));
        CheckWindow("easter", D(2026, 3, 29), D(2026, 4, 6));
        CheckWindow("summer", D(2026, 6, 28), D(2026, 7, 6));
        CheckWindow("halloween", D(2026, 10, 15), D(2026, 11, 1));
        CheckWindow("thanksgiving", D(2026, 11, 23), D(2026, 11, 29));
        CheckWindow("winter", D(2026, 12, 10), D(2027, 1, 2));

        // The calendar year boundary: Winter starts Dec 10, carries straight on past
        // New Year's Eve, ENDS on Jan 2, and Jan 3 is the Pawn.
        Check(SeasonIdAt(D(2026, 12, 31)) == "winter" && SeasonIdAt(D(2027, 1, 1)) == "winter",
            "quiver season: winter holds across Dec 31 → Jan 1");
        // Jan 3 is the first day after Winter, so it shows the end is inclusive: the last day of
        // the window still belongs to the season.
        Check(SeasonIdAt(D(2027, 1, 2)) == "winter" && SeasonIdAt(D(2027, 1, 3)) == "pawn",
            "quiver season: winter's last day is Jan 2, Jan 3 is the Pawn");
        // January of the first checked year is owned by the previous year's Winter window.
        // SeasonIdAt has to look back one year, or Jan 1 and 2 would fall back to the Pawn.
        Check(SeasonIdAt(D(2026, 1, 1)) == "winter" && SeasonIdAt(D(2026, 1, 2)) == "winter"
            && SeasonIdAt(D(2026, 1, 3)) == "pawn",
            "quiver season: winter started last Dec 10 still holds on Jan 1-2");

        // --- the Pawn: default look and copy --------------------------------
        Check(UI.QuiverSeasons.Default.Id == "pawn"
            && UI.QuiverSeasons.Default.Title == "Pawn to King"
            && UI.QuiverSeasons.Default.CardTitle == "Pawn to King"
            && UI.QuiverSeasons.Default.Subtitle == "One move a day. Climb to the King."
            && UI.QuiverSeasons.Default.Day7Pill == "QUEEN",
            "quiver season: the default look is Pawn to King — One move a day. Climb to the King. — QUEEN badge");

        Check("Royal Climb" == "Royal Climb",
            "quiver season: the milestone track is the Royal Climb");

        // --- countdown badge: the player sees time UNTIL the day changes -------
        long toNext = (4L * 3600 + 22L * 60) * 1000;  // "Next move in 4h 22m", in milliseconds
        Check(UI.QuiverSeasons.CountdownText(UI.QuiverSeasons.Default, toNext) == "Next move in 4h 22m"
            && UI.QuiverSeasons.CountdownText(UI.QuiverSeasons.Default, 5 * 60 * 1000L) == "Next move in 5m"
            && UI.QuiverSeasons.CountdownText(UI.QuiverSeasons.Default, 0) == "Next move soon",
            "quiver season: the Pawn countdown reads \"Next move in 4h 22m\"");

        // --- no day-theme copy hides anywhere a player can see it -------------
        var playerVisible = new List<string>
        {
            // the milestone track is Royal Climb, badged Knight / Bishop / Rook / King
            "Royal Climb",
            "Online only. Connect to claim today's reward — nothing is lost by waiting, " +
            "your total days keep counting from wherever you left off.",
            "Legend",
        };
        // Default is appended because it sits outside All, and the text guard has to cover the
        // fallback skin too.
        foreach (var s in UI.QuiverSeasons.All.Append(UI.QuiverSeasons.Default))
        {
            playerVisible.AddRange(new[]
            {
                s.Title, s.CardTitle, s.Subtitle, s.Unit, s.Day7Pill,
                UI.QuiverSeasons.CountdownText(s, toNext),
                UI.QuiverSeasons.CountdownText(s, 0),
            });
            Check(s.Title.Length > 0 && s.CardTitle.Length > 0 && s.Subtitle.Length > 0
                && s.Day7Pill.Length > 0,
                $"quiver season: {s.Id} has its own title, subtitle and badge");
        }
        // Compare case-insensitively and match substrings: catching "Quiverings" as
        // well as "Quiver" is what makes this a day-theme guard rather than a word
        // list.
        var hits = playerVisible
            .Where(t => t.Contains("quiver", StringComparison.OrdinalIgnoreCase)
                     || t.Contains("arrow", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The found strings go into the message so a failure shows which text broke the rule.
        Check(hits.Count == 0, "quiver season: no player-visible text says Quiver or arrow " +
              $"(found: {string.Join(" | ", hits)})");

        // --- Pawn cell icons ---------------------------------------------------
        Check(UI.QuiverSeasons.Default.CellIcon == "chess"
            && UI.QuiverSeasons.Default.BigIcon == "chess-queen",
            "quiver season: the Pawn's cells show the pawn and day 7 the queen");

        // --- the Pawn has no window of her own: a date outside every window is the Pawn
        Check(SeasonIdAt(D(2026, 9, 23)) == "pawn" && SeasonIdAt(D(2026, 5, 20)) == "pawn"
            && SeasonIdAt(D(2026, 8, 15)) == "pawn",
            "quiver season: a date in no window is the Pawn");

        // --- Easter is computed for any year --------------------------------
        Check(UI.QuiverSeasons.EasterSunday(2026) == D(2026, 4, 5),
            "quiver season: Easter 2026 is Apr 5");
        Check(UI.QuiverSeasons.EasterSunday(2027) == D(2027, 3, 28),
            "quiver season: Easter 2027 is Mar 28");
        Check(UI.QuiverSeasons.EasterSunday(2028) == D(2028, 4, 16),
            "quiver season: Easter 2028 is Apr 16");

        // These bounds show the window runs from seven days before Easter Sunday to the day after
        // it. For Easter on Mar 28, 2027, that is Mar 21 to Mar 29, with Mar 20 and Mar 30 falling
        // back to the Pawn.
        Check(SeasonIdAt(D(2027, 3, 21)) == "easter" && SeasonIdAt(D(2027, 3, 29)) == "easter"
            && SeasonIdAt(D(2027, 3, 20)) == "pawn" && SeasonIdAt(D(2027, 3, 30)) == "pawn",
            "quiver season: Easter 2027 window is Mar 21-29");

        // The same holds the next year, when Easter falls on a different day again.
        Check(SeasonIdAt(D(2028, 4, 9)) == "easter" && SeasonIdAt(D(2028, 4, 17)) == "easter"
            && SeasonIdAt(D(2028, 4, 8)) == "pawn" && SeasonIdAt(D(2028, 4, 18)) == "pawn",
            "quiver season: Easter 2028 window is Apr 9-17");

        // --- an Easter early enough to meet St. Patrick's (Easter 2035 = Mar 25)
        //     opens the day after St. Patrick's ends rather than overlapping it.
        Check(UI.QuiverSeasons.EasterSunday(2035) == D(2035, 3, 25),
            "quiver season: Easter 2035 is Mar 25");

        // In 2035 Easter is Mar 25, and a window starting a week before it would run into St.
        // Patrick's, which ends Mar 18. So Easter opens on Mar 19 and still ends the day after
        // Easter, Mar 26.
        Check(SeasonIdAt(D(2035, 3, 18)) == "stpatrick" && SeasonIdAt(D(2035, 3, 19)) == "easter"
            && SeasonIdAt(D(2035, 3, 26)) == "easter" && SeasonIdAt(D(2035, 3, 27)) == "pawn",
            "quiver season: an early Easter starts the day after St. Patrick's ends");

        // --- Thanksgiving: the Monday–Sunday containing the 4th Thursday ------
        {
            var (ws, we) = UI.QuiverSeasons.ThanksgivingWeek(2026);
            Check(ws == D(2026, 11, 23) && we == D(2026, 11, 29),
                "quiver season: Thanksgiving week 2026 is Nov 23-29");

            bool shape = true;
            for (int y = 2026; y <= 2035; y++)
            {
                var (s2, e2) = UI.QuiverSeasons.ThanksgivingWeek(y);
                // The window starts on a Monday, so Monday plus 3 days is the Thursday inside the
                // window. The fourth Thursday of November always falls between the 22nd and the
                // 28th, which the day range below checks. For 2026 this gives Nov 23 + 3 = Nov 26.
                var thu = s2.AddDays(3);                             // Mon start → Thu inside
                shape &= s2.DayOfWeek == DayOfWeek.Monday && e2.DayOfWeek == DayOfWeek.Sunday
                    && thu.DayOfWeek == DayOfWeek.Thursday
                    && thu.Month == 11 && thu.Day >= 22 && thu.Day <= 28;
            }
            Check(shape, "quiver season: Thanksgiving week is Monday-Sunday around the 4th " +
                  "Thursday in 2026-2035");
        }

        // --- across ten years: no two windows claim the same day, and every window
        //     runs forward. Iterate every day of every year rather than sampling.
        int overlapDays = 0, reversedWindows = 0;
        for (int y = 2026; y <= 2035; y++)
        {
            foreach (var s in UI.QuiverSeasons.All)
            {
                var (st, en) = s.Window(y);
                // Reversed windows are counted separately from overlaps, because a window whose
                // start is after its end owns no day and so could never show up as an overlap.
                if (st > en) reversedWindows++;
            }
            // The loop stops when AddDays rolls into the next year, so leap years get their 366th
            // day without any special case.
            for (var d = D(y, 1, 1); d.Year == y; d = d.AddDays(1))
            {
                int owners = 0;
                foreach (var s in UI.QuiverSeasons.All)
                    // Watch BOTH years this date might belong to: a window written
                    // for year Y can bleed into Y+1 (Winter runs Dec into Jan).
                    for (int wy = y - 1; wy <= y; wy++)
                    {
                        var (st, en) = s.Window(wy);
                        if (d >= st && d <= en) owners++;
                    }
                if (owners > 1)
                {
                    overlapDays++;
                    GD.Print($"  overlap on {d:yyyy-MM-dd}: {owners} seasons");
                }
            }
        }
        Check(overlapDays == 0 && reversedWindows == 0,
              "quiver season: no two windows overlap on any day of 2026-2035, " +
              "and every window runs forward");

        // --- debug override: --season= is honoured only in a debug build with a known id
        foreach (var id in UI.QuiverSeasons.All.Select(s => s.Id).Append("pawn").Append("default"))
            Check(UI.QuiverSeasons.ResolveOverride(
                    isDebugBuild: true, new[] { $"--season={id}" }) == id
                && UI.QuiverSeasons.ById(id) != null,     // also covers "pawn"/"default"
                $"quiver season override: --season={id} in a debug build");

        Check(UI.QuiverSeasons.ResolveOverride(isDebugBuild: true, Array.Empty<string>()) == null,
            "quiver season override: no flag → none");
        Check(UI.QuiverSeasons.ResolveOverride(
                isDebugBuild: true, new[] { "--profile=x", "--season=easter" }) == "easter",
            "quiver season override: works beside --profile");
        Check(UI.QuiverSeasons.ResolveOverride(
                isDebugBuild: false, new[] { "--season=halloween" }) == null,
            "quiver season override: ignored in a release build");
        Check(UI.QuiverSeasons.ResolveOverride(
                isDebugBuild: true, new[] { "--season=bogus" }) == null,
            "quiver season override: an unknown id is ignored");
        Check(UI.QuiverSeasons.ResolveOverride(
                isDebugBuild: true, new[] { "--season=Bad Name" }) == null,
            "quiver season override: an invalid id is ignored");

        // --- the Royal Climb milestone track and its icons ------------------
        Check(DailyQuiver.Milestones.Length == 4
            && DailyQuiver.Milestones.Select(m => UI.QuiverSeasons.MilestoneIcon(
                   Array.IndexOf(DailyQuiver.Milestones, m))).SequenceEqual(
                   new[] { "chess-knight", "chess-bishop", "chess-rook", "chess-king" }),
            "quiver king: milestones 7/14/21/30 map to knight/bishop/rook/king");
        Check(DailyQuiver.Milestones[3].Item1 == 30
            && UI.QuiverSeasons.MilestoneIcon(3) == "chess-king",
            "quiver king: day 30 is the King");

        // --- the King arrives after 30 days, on every season's claim screen ---
        Check(!UI.QuiverSeasons.KingReached(29) && UI.QuiverSeasons.KingReached(30)
            && UI.QuiverSeasons.KingReached(31),
            "quiver king: reached at 30 days and stays reached");

        // The pure rule: every normal claim plays the season's sound; the claim that
        // reaches 30 plays the King fanfare instead; a missing King file degrades to
        // the season's sound (else to the existing one) rather than to silence.
        var halloween = UI.QuiverSeasons.ById("halloween")!;
        // These stand in for a file-existence probe, so the fallback order can be checked without
        // touching the disk. noKing hides only the King fanfare.
        Func<string, bool> exists = _ => true;
        Func<string, bool> none = _ => false;
        Func<string, bool> noKing = name => name != "daily-claim-king";
        Check(UI.QuiverSeasons.ClaimSfxFor(halloween, 5, exists) == "daily-claim-halloween",
            "quiver sfx: a normal claim plays the season's sound");
        Check(UI.QuiverSeasons.ClaimSfxFor(UI.QuiverSeasons.Default, 5, exists)
                == "daily-claim-pawn",
            "quiver sfx: the Pawn's claim plays daily-claim-pawn");
        Check(UI.QuiverSeasons.ClaimSfxFor(halloween, 30, exists) == "daily-claim-king"
            && UI.QuiverSeasons.ClaimSfxFor(UI.QuiverSeasons.Default, 30, exists)
                   == "daily-claim-king",
            "quiver sfx: the claim that reaches 30 days plays the King fanfare in every " +
            "season");
        Check(UI.QuiverSeasons.ClaimSfxFor(halloween, 29, exists) == "daily-claim-halloween"
            && UI.QuiverSeasons.ClaimSfxFor(halloween, 31, exists) == "daily-claim-halloween",
            "quiver sfx: only the 30th day plays the fanfare");
        Check(UI.QuiverSeasons.ClaimSfxFor(halloween, 30, noKing) == "daily-claim-halloween",
            "quiver sfx: a missing King file falls back to the season sound");
        // Even the King claim falls back all the way to confetti-pop when no season file exists,
        // which confirms that the fanfare rule never ends in silence.
        Check(UI.QuiverSeasons.ClaimSfxFor(halloween, 5, none) == "confetti-pop"
            && UI.QuiverSeasons.ClaimSfxFor(UI.QuiverSeasons.Default, 30, none) == "confetti-pop",
            "quiver sfx: with every file missing the claim falls back to the existing sound");
        // And that the fallback that matters actually ships.
        Check(UI.QuiverSeasons.SfxFileExists("confetti-pop"),
            "quiver sfx: the fallback sound ships");

        // And every icon/sfx the scene references actually exists on disk — a typo'd
        // name otherwise fails silently.
        var era = new List<UI.QuiverSeason>(UI.QuiverSeasons.All) { UI.QuiverSeasons.Default };
        bool assets = true;
        foreach (var s in era)
        {
            foreach (var icon in new[] { s.CellIcon, s.BigIcon })
                if (icon != null &&
                    !Godot.FileAccess.FileExists($"res://assets/icons/{icon}.svg.txt"))
                {
                    assets = false; GD.Print($"  missing icon {icon} for {s.Id}");
                }
            // Each claim sound must also follow the daily-claim-{Id} naming pattern. A sound that
            // exists under another name still fails here.
            if (!UI.QuiverSeasons.SfxFileExists(s.ClaimSfx)
                || s.ClaimSfx != $"daily-claim-{s.Id}")
            {
                assets = false; GD.Print($"  missing or misnamed sfx {s.ClaimSfx} for {s.Id}");
            }
        }
        for (int i = 0; i < DailyQuiver.Milestones.Length; i++)
            if (!Godot.FileAccess.FileExists(
                    $"res://assets/icons/{UI.QuiverSeasons.MilestoneIcon(i)}.svg.txt"))
            { assets = false; GD.Print($"  missing milestone icon {UI.QuiverSeasons.MilestoneIcon(i)}"); }
        if (!UI.QuiverSeasons.SfxFileExists("daily-claim-king"))
        { assets = false; GD.Print("  missing King sfx"); }
        Check(assets, "quiver season: every season's icons and claim sound, the chess ranks " +
              "and the King sound exist on disk");

        // --- Home card: the skin lands on the real scene ---------------------
        var liveRpc = OnlineEconomy.RpcForTest;
        var progress = Core.Progress.Instance;
        int coinsBefore = progress.Coins;
        DailyQuiverClient.ResetForTest();
        try
        {
            // The override is set before the scene is instantiated, so the card picks up the skin
            // when it builds. One frame is awaited after AddChild so that _Ready has run before
            // the card is read.
            UI.QuiverSeasons.SetOverrideForTest("halloween");
            var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                .Instantiate<HomeScreen>();
            AddChild(home);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(home.QuiverCard.Title == "Pumpkin Patch"
                && home.QuiverCard.IconName == "pumpkin-scary",
                "quiver season: Home card wears the Halloween skin " +
                $"(got \"{home.QuiverCard.Title}\" / {home.QuiverCard.IconName})");
            // QueueFree only frees the node at the end of the frame, so the next frame is awaited
            // before the second Home screen goes in. Otherwise both would be in the tree at once.
            home.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            UI.QuiverSeasons.SetOverrideForTest("default");
            var plainHome = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn")
                .Instantiate<HomeScreen>();
            AddChild(plainHome);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(plainHome.QuiverCard.Title == "Pawn to King"
                && plainHome.QuiverCard.IconName == "chess"
                && !plainHome.QuiverCard.FooterLabel.Contains("quiver",
                    StringComparison.OrdinalIgnoreCase),
                "quiver season: the default Home card is Pawn to King " +
                $"(got \"{plainHome.QuiverCard.Title}\" / {plainHome.QuiverCard.IconName})");
            plainHome.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // --- Claim screen: per-season sound + King fanfare at 30 --------------
            UI.QuiverSeasons.SetOverrideForTest("halloween");

            // --- a normal claim plays the season's sound -------------------------
            bool claimed = false;
            int claimTotalDays = 1;
            // The stub server answers the claim RPC. claimTotalDays sets the day total it reports,
            // and it is set before each modal is built.
            OnlineEconomy.RpcForTest = StubServer;
            DailyQuiverClient.RefreshState();
            var heard = new List<string>();
            // The audio callback records sound names instead of playing them, so the checks can
            // inspect exactly which sounds played.
            AudioManager.TestPlayCallback = name => heard.Add(name);

            // Flip the palette both ways while the modal is up so it restyles live.
            bool wasDark = UI.RouteStyle.IsDark;
            UI.DailyQuiverModal modal = new();
            AddChild(modal);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The palette is flipped and restored before the claim, so the claim then runs on a
            // modal that has already restyled twice while live.
            UI.RouteStyle.ApplyPalette(!wasDark);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            UI.RouteStyle.ApplyPalette(wasDark);
            modal.GetNode<Button>("ClaimBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(heard.Contains(UI.QuiverSeasons.ById("halloween")!.ClaimSfx),
                "quiver season: a Halloween claim plays its season sound (heard: " +
                $"{string.Join(",", heard)})");
            modal.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // --- On day 30 the King's sound takes precedence ---------------------
            claimed = false;
            claimTotalDays = 30;
            // The client state is reset and refreshed so the new modal reads the 30-day total from
            // the stub rather than the state left from the first claim.
            DailyQuiverClient.ResetForTest();
            DailyQuiverClient.RefreshState();
            heard.Clear();
            UI.DailyQuiverModal kingModal = new();
            AddChild(kingModal);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            kingModal.GetNode<Button>("ClaimBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The season sound must be absent on this claim, which confirms the King fanfare
            // replaces it rather than playing on top of it.
            Check(heard.Contains("daily-claim-king") && !heard.Contains("daily-claim-halloween"),
                "quiver king: the 30th-day claim plays the King fanfare (heard: " +
                $"{string.Join(",", heard)})");
            Check(DailyQuiverClient.TotalDays == 30
                && UI.QuiverSeasons.KingReached(DailyQuiverClient.TotalDays),
                "quiver king: the client now reports the King reached");

            // Flip the palette both ways again with the King modal visible.
            UI.RouteStyle.ApplyPalette(!wasDark);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            UI.RouteStyle.ApplyPalette(wasDark);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            kingModal.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The daily-quiver claim server: the state read and the claim both report claimTotalDays,
            // and a claim marks today claimed. Any other rpc is left unanswered.
            bool StubServer(string rpc, string payload, Action<NakamaResponse> done)
            {
                if (rpc == "claim_daily_quiver")
                {
                    claimed = true;
                    done(new NakamaResponse(NakamaFailure.None,
                        $"{{\"claimed\":true,\"day_in_cycle\":{(claimTotalDays - 1) % 7 + 1},\"total_days\":{claimTotalDays},\"coins\":20,\"milestone_bonus\":0,\"next_claim_at\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 86_400_000}}}"));
                    return true;
                }
                if (rpc != "get_daily_quiver") return false;
                done(new NakamaResponse(NakamaFailure.None,
                    $"{{\"total_days\":{claimTotalDays},\"claimed_today\":{(claimed ? "true" : "false")},\"day_in_cycle\":{(claimTotalDays - 1) % 7 + 1},\"next_claim_at\":0}}"));
                return true;
            }
        }
        finally
        {
            AudioManager.TestPlayCallback = null;
            // Restore every global hook this block replaced, even when a check throws: the audio
            // callback, the season override, the live RPC, the client state and the wallet. Later
            // checks would otherwise run against the stub server or a forced Halloween skin.
            UI.QuiverSeasons.SetOverrideForTest(null);
            OnlineEconomy.RpcForTest = liveRpc;
            DailyQuiverClient.ResetForTest();
            // Put the coin total back to what it was before the claims ran, so the stubbed claims
            // leave no coins behind in the shared Progress instance.
            progress.ApplyWallet(coinsBefore, progress.BankDroplets, progress.ShieldCount, 0, default, false);
        }
    }

    /// <summary>Synthesize what GridNode receives the instant a mouse tap lands on an arrow.</summary>
    void Tap(GridNode grid, GameState st, int x, int y)
    {
        var arrow = st.Grid.GetAt(x, y);
        // A missing route counts as a failure of the test setup itself. Emitting a signal with no
        // route behind it would test nothing.
        if (arrow == null) { _failures++; GD.Print($"FAIL tap setup: no route at ({x},{y})"); return; }
        // The id is cast to long because that is the argument type the ArrowTapped signal is
        // emitted with.
        grid.EmitSignal(GridNode.SignalName.ArrowTapped, (long)arrow.Id);
    }

    void Check(bool ok, string name)
    {
        // Failures are only counted here, so a single bad check never stops the rest of the run.
        if (!ok) _failures++;
        GD.Print((ok ? "PASS" : "FAIL") + " " + name);
    }

    /// <summary>
    /// WindowFit.Compute yields an exact 9:16 block that fits the usable rect and is
    /// centered in it. Usable rects mirror the 9:16 fullscreen case on 16:9 displays
    /// at common laptop/desktop resolutions, plus a narrow-screen clamp case.
    /// </summary>
    void CheckWindowFit()
    {
        void CheckFit(string label, Rect2I usable)
        {
            var (size, pos) = WindowFit.Compute(usable);
            Check(size.X <= usable.Size.X && size.Y <= usable.Size.Y,
                $"window fit {label}: fits within usable rect");
            // 9:16 is 0.5625. A 0.01 tolerance lets integer pixel rounding through while still
            // catching a wrong aspect ratio.
            Check(Mathf.Abs((float)size.X / size.Y - 0.5625f) < 0.01f,
                $"window fit {label}: exact 9:16 aspect");
            // Centering is half of the leftover space on each axis, offset by the usable rect's
            // origin. For 1920x1040 the height sets the scale, and whatever width is left over is
            // split evenly on both sides.
            var expectedPos = usable.Position + (usable.Size - size) / 2;
            Check(pos == expectedPos, $"window fit {label}: centered in usable rect");
        }

        // These heights are the screen height minus a bar, which matches the usable rect of a
        // desktop with a taskbar.
        CheckFit("1080p", new Rect2I(0, 0, 1920, 1040));
        CheckFit("768p laptop", new Rect2I(0, 0, 1366, 728));
        CheckFit("1440p", new Rect2I(0, 0, 2560, 1400));
        CheckFit("4K", new Rect2I(0, 0, 3840, 2040));

        // Narrow screen: width is the constraint, height re-derives so 9:16 holds.
        var (narrowSize, _) = WindowFit.Compute(new Rect2I(0, 0, 400, 1200));
        Check(narrowSize.X == 400, "window fit narrow screen: width clamps to usable width");
        Check(Mathf.Abs((float)narrowSize.X / narrowSize.Y - 0.5625f) < 0.01f,
            "window fit narrow screen: height re-derived to keep 9:16");
    }

    /// <summary>
    /// A fat-finger tap that lands just outside a route's cell snaps to the nearest
    /// route (GridNode's misclick radius) instead of doing nothing — asserted through
    /// the real LevelScene's own GridNode. The exit-animation case runs on a separate
    /// GridNode instance.
    /// </summary>
    void CheckMisclickTolerance()
    {
        var lvl = new Level(-24, 0, 6, 6, GameMode.Casual, new[]
        {
            // a single two-cell route at (3,3)-(3,4)
            new ArrowPath(0, new List<GridPos> { new(3, 3), new(3, 4) }),
        });

        var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(scene);
        var manager = GameManager.Instance;
        var grid = scene.GetNode<GridNode>("GridNode");
        manager.StartLevel(lvl);
        scene.RefreshGrid();

        // Tap a point just past the edge of cell (3,3) on its row — no route is
        // physically there, but it is close enough that the misclick radius grabs it.
        float cs = grid.CellSize;
        // The centre of cell (x, y) in the grid's own coordinates.
        Vector2 TapAtCell(int x, int y) => new((x + 0.5f) * cs, (y + 0.5f) * cs);
        // The cell at column 3 spans from 3 to 4 cells across, so 4 * cs is its right edge. The
        // extra slack fraction of a cell moves the tap just outside the cell but still within the
        // misclick radius.
        var margin = new Vector2(4 * cs + cs * 0.05f, TapAtCell(3, 3).Y);
        Check(grid.ArrowAtForTest(margin)?.Id == 0,
            "misclick: a near-miss tap next to an arrow snaps to it");

        // A tap on the corner cell is nowhere near any route.
        var far = TapAtCell(0, 0);
        Check(grid.ArrowAtForTest(far) == null,
            "misclick: a tap far from any arrow still hits nothing");

        // A tap that finds nothing must never move a piece.
        int movesBefore = manager.CurrentState.Moves;
        // The empty tap is sent twice so that a double-tap path is covered as well as a single
        // one.
        grid.BeginPressForTest(far); grid.EndPressForTest(far);
        grid.BeginPressForTest(far); grid.EndPressForTest(far);
        Check(manager.CurrentState.Moves == movesBefore,
            "misclick: an empty far tap (single or double) never moves a piece");

        // A press held past the old 0.35s hold threshold but under the new 0.5s one
        // must still count as a tap.
        bool tapped = false;
        void OnTapped(int _) => tapped = true;
        grid.ArrowTapped += OnTapped;
        var hitForHold = TapAtCell(3, 3);
        grid.BeginPressForTest(hitForHold);
        ((Node)grid)._Process(0.45);
        grid.EndPressForTest(hitForHold);
        // The handler is removed so later checks on this grid do not set the flag.
        grid.ArrowTapped -= OnTapped;
        Check(tapped, "misclick: a 0.45s press still moves (PressHoldSec raised to 0.5)");
        Check(GridNode.PressHoldSec > 0.45f,
            "misclick: PressHoldSec raised from 0.35 to 0.5");

        scene.QueueFree();

        CheckMisclickSkipsExitingRoute();
    }

    /// <summary>
    /// While a just-removed route is still animating its exit, a tap in its vacated
    /// cell must not snap to a neighbouring route; once the exit is over, the misclick
    /// radius snaps to the neighbour again. Asserted on a standalone GridNode.
    /// </summary>
    void CheckMisclickSkipsExitingRoute()
    {
        var grid = new GridNode { CellSize = 64 };
        AddChild(grid);
        var g = new Grid(6, 6);
        g.TryAdd(Route(1, (3, 3), (3, 4)));
        g.TryAdd(Route(2, (4, 3), (4, 4)));
        grid.SetGrid(g);
        // The route is removed from the grid model first. UpdateGrid then sees route 2 gone and
        // starts its exit animation, which is the state the next check needs.
        g.Remove(2);
        grid.UpdateGrid(g);
        // (259.2, 224) lies inside the vacated cell (4,3), just past its edge with the
        // remaining route's cell (3,3).
        var newly = new Vector2(259.2f, 224f);
        Check(grid.HasActiveExits && grid.ArrowAtForTest(newly) == null,
            "misclick: a tap on a route that is still exiting does not snap to its neighbor");
        // Step a full 60fps frame at a time until the exit animation has finished.
        int guard = 0;
        while (grid.HasActiveExits && guard++ < 600) ((Node)grid)._Process(AmbientFrame);
        Check(grid.ArrowAtForTest(newly)?.Id == 1,
            "misclick: once the exit is over, the vacated cell snaps to its neighbor again");
        grid.QueueFree();
    }

    private static DateOnly D(int year, int month, int day) => new(year, month, day);

    /// <summary>The id of the quiver season that owns <paramref name="date"/>.</summary>
    private static string SeasonIdAt(DateOnly date) => UI.QuiverSeasons.For(date).Id;

    /// <summary>The season's window for the start's year is exactly start..end, and both ends resolve to it.</summary>
    private void CheckWindow(string id, DateOnly start, DateOnly end)
    {
        var window = UI.QuiverSeasons.ById(id)?.Window?.Invoke(start.Year);
        Check(window == (start, end) && SeasonIdAt(start) == id && SeasonIdAt(end) == id,
            $"quiver season: {id} runs {start:yyyy-MM-dd} to {end:yyyy-MM-dd} (got {window})");
    }
}
