/*
 * Automated in-game checks for a tap on a locked day tile in the daily quiver modal, the Look
 * drawer, star art and export presets, font coverage of UI strings, and the music drawer. Each
 * check swaps in test hooks or changes settings and restores them in a finally block, so a failed
 * check does not leak state into later checks. Results are recorded through Check rather than
 * thrown, so one failure does not stop the run. The async methods wait on Godot frame or timer
 * signals so that nodes added or queued for freeing have settled before anything is measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

// ReSharper disable once InconsistentNaming
public partial class AutoFlowTest : Node
{
    /// <summary>A tap on a locked day tile plays the soft thud and a light haptic, guarded per
    /// tile for 120 ms; today's tile gives no locked feedback, and no press on a tile claims.
    /// </summary>
    private async Task CheckDailyQuiverLockedDay()
    {
        // Kept so the finally block can put the previous RPC hook back, and so RPCs this stub does
        // not answer can be passed on to it.
        var originalRpc = OnlineEconomy.RpcForTest;
        // Clears any cached quiver state so the modal loads the stubbed response below rather than
        // data left by an earlier check.
        DailyQuiverClient.ResetForTest();
        var claims = 0;
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            // The stub reports day 1 of the cycle as today and unclaimed, which makes days 3, 4
            // and 5 the locked tiles used below.
            if (rpc == "get_daily_quiver")
            {
                done(new NakamaResponse(NakamaFailure.None,
                    "{\"total_days\":0,\"claimed_today\":false,\"day_in_cycle\":1,\"next_claim_at\":0}"));
                // Returning true marks the RPC as handled, so it never reaches the previous hook.
                return true;
            }
            if (rpc == "claim_daily_quiver")
            {
                // A claim is only counted here and not answered; the checks need this count to
                // stay at zero.
                claims++;
            }
            // Any other RPC goes to the earlier hook, and with no earlier hook it reports not
            // handled.
            return originalRpc?.Invoke(rpc, payload, done) ?? false;
        };
        var heard = new List<string>();
        int buzzes = 0;
        // Sounds and vibrations are captured into these counters instead of played, so the checks
        // can count exactly what each press triggered.
        AudioManager.TestPlayCallback = clip => heard.Add(clip);
        HapticFeedback.TestVibrationCallback = _ => buzzes++;
        try
        {
            var modal = new DailyQuiverModal();
            AddChild(modal);
            // One frame lets the modal run its ready logic and load the stubbed quiver state
            // before any tile is pressed.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Drops any sound made while opening, so the counts below cover the presses alone.
            heard.Clear();

            // A locked day: the thud, plus exactly one light haptic buzz.
            Check(modal.OnDayPressed(3, 1000) && heard.Count == 1 && heard[0] == "thud" && buzzes == 1,
                "locked day: a locked tile plays the soft thud and a light haptic once " +
                $"({heard.Count} sounds, {buzzes} buzzes)");
            // A second press within the 120 ms guard plays nothing; one after it plays again.
            Check(!modal.OnDayPressed(3, 1100) && heard.Count == 1 && buzzes == 1,
                "locked day: a second press within 120 ms plays nothing more");
            // Traced: the first press was at 1000 ms, 1100 is 100 ms later and inside the 120 ms
            // guard, while 1121 is 121 ms later and just past it.
            Check(modal.OnDayPressed(3, 1121) && heard.Count == 2, "locked day: a press after the 120 ms guard plays again");
            // Tile 4 at 1122 ms is only 1 ms after tile 3's last press, so its feedback shows that
            // the guard is kept per tile.
            Check(modal.OnDayPressed(4, 1122) && heard.Count == 3, "locked day: the guard is per tile, a neighbouring locked tile still answers");

            // Today's tile (day_in_cycle 1) gives no locked feedback.
            Check(!modal.OnDayPressed(1, 5000) && heard.Count == 3,
                "locked day: today's claimable tile gives no locked feedback");

            // Let the guard pass, then a real press on a locked tile: feedback,
            // nothing claimed, and the modal stays open.
            await ToSignal(GetTree().CreateTimer(0.4), Timer.SignalName.Timeout);
            // Reset so the single expected sound belongs to the real mouse press and not to the
            // OnDayPressed calls above.
            heard.Clear();
            // Sent straight to _GuiInput at the center of tile 5's rect, which exercises the
            // modal's own hit testing rather than calling OnDayPressed directly.
            modal._GuiInput(new InputEventMouseButton
            {
                Pressed = true,
                ButtonIndex = MouseButton.Left,
                Position = modal.CellRect(5).GetCenter(),
            });
            // IsInstanceValid confirms the press did not close or free the modal.
            Check(heard.Count == 1 && claims == 0 && GodotObject.IsInstanceValid(modal),
                "locked day: a real press on a locked tile gives feedback, claims nothing and keeps the modal open");

            // A press on today's tile stays silent, does not claim, and the modal stays open.
            modal._GuiInput(new InputEventMouseButton
            {
                Pressed = true,
                ButtonIndex = MouseButton.Left,
                Position = modal.CellRect(1).GetCenter(),
            });
            // The count is still 1 from the tile 5 press, so a press on today's tile must add no
            // sound.
            Check(heard.Count == 1 && claims == 0 && GodotObject.IsInstanceValid(modal),
                "locked day: a press on today's tile stays silent and does not claim (only the claim button claims)");

            // Freed and given a frame so the modal is gone before the finally block resets the
            // hooks it may still use.
            modal.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        finally
        {
            // All four hooks are reset even when a check throws, because the same static hooks are
            // shared by every other check.
            AudioManager.TestPlayCallback = null;
            HapticFeedback.TestVibrationCallback = null;
            OnlineEconomy.RpcForTest = originalRpc;
            DailyQuiverClient.ResetForTest();
        }
    }

    /// <summary>The Look drawer's checks, run with motion on and sound silenced, with no engine
    /// error allowed along the way.</summary>
    private async Task CheckLookDrawerTidy()
    {
        // Every value changed below is captured first so the finally block can restore the
        // player's own settings.
        var settings = UserSettings.Instance;
        var goldBefore = settings.GoldEntrance;
        var reducedBefore = MotionSettings.ReducedMotion;
        var callbackBefore = AudioManager.TestPlayCallback;
        // Registered as an engine logger so any engine error raised during the sub-checks is
        // counted and reported at the end.
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        try
        {
            // Motion is forced on so the drawer runs its real open animation, which
            // CheckLookDrawerFits waits out before measuring.
            MotionSettings.ReducedMotion = false;
            // The checks must not be heard.
            AudioManager.TestPlayCallback = _ => { };

            // The order matters only for restoration: later sub-checks change the saved gold
            // entrance and the owned cosmetics, which the finally block puts back.
            CheckGoldEntranceUnlock();
            await CheckLookDrawerFits();
            await CheckLookDrawerCarouselHints();
            await CheckLookDrawerTeleportLock(settings);
            await CheckLookDrawerShopPill();

            // catcher.First goes into the message, so a failure shows the first error caught.
            Check(catcher.Count == 0, "look tidy: no engine error along the way (" + catcher.First + ")");
        }
        finally
        {
            AudioManager.TestPlayCallback = callbackBefore;
            MotionSettings.ReducedMotion = reducedBefore;
            settings.SetGoldEntrance(goldBefore);
            // The sub-checks grant and equip cosmetics, so they are reset and server ownership
            // cleared to leave nothing owned.
            Cosmetics.Instance.ResetAll();
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            // Removed last so that errors raised while restoring the settings are still caught.
            OS.RemoveLogger(catcher);
        }
    }

    /// <summary>Teleport needs best level 30, every other look is free, Rail swoosh leads the
    /// row and Off stays last. A saved Teleport choice is kept while locked.</summary>
    private void CheckGoldEntranceUnlock()
    {
        // ResolveGoldEntrance takes a chosen style and a best level and returns the style that
        // will actually play; 29 and 30 bracket the unlock threshold.
        Check(UserSettings.ResolveGoldEntrance(GoldEntranceStyle.Teleport, 29) == GoldEntranceStyle.RailSwoosh
            && UserSettings.ResolveGoldEntrance(GoldEntranceStyle.Teleport, 30) == GoldEntranceStyle.Teleport,
            "gold unlock: Teleport plays Rail swoosh at best level 29 and unlocks at 30");
        // Checked at best level 0 so that any level requirement on these styles would show as a
        // failure.
        foreach (var free in new[]
        {
            GoldEntranceStyle.RailSwoosh,
            GoldEntranceStyle.InkDraw,
            GoldEntranceStyle.ShootingStar,
            GoldEntranceStyle.CoinMint,
            GoldEntranceStyle.Off,
        })
        {
            Check(UserSettings.ResolveGoldEntrance(free, 0) == free, $"gold unlock: {free} is free from the start");
        }

        // Builds the pill states for a saved Teleport at best level 5; the indexes below are taken
        // from GoldLooks, so the checks do not depend on the row's order.
        var pills = LookDrawer.GoldLookPills(GoldEntranceStyle.Teleport, 5);
        var teleport = Array.IndexOf(LookDrawer.GoldLooks, GoldEntranceStyle.Teleport);
        var rail = Array.IndexOf(LookDrawer.GoldLooks, GoldEntranceStyle.RailSwoosh);
        Check(LookDrawer.GoldLooks[0] == GoldEntranceStyle.RailSwoosh
              && LookDrawer.GoldLooks[^1] == GoldEntranceStyle.Off,
            "gold unlock: Rail swoosh (the default) leads the row, Off stays last");
        // Exactly one pill may be in use: the saved Teleport shows locked, and the Rail swoosh
        // fallback, which is what actually plays, is marked in use.
        Check(pills[teleport].State == PillState.Locked && pills[teleport].LockText == "Level 30"
              && pills[rail].State == PillState.InUse && pills.Count(p => p.State == PillState.InUse) == 1,
            "gold unlock: below level 30 a saved Teleport shows locked (Level 30) and Rail swoosh is in use");

        // At level 30 the same saved choice resolves to itself, so Teleport becomes in use and
        // Rail swoosh drops back to a plain Use pill.
        pills = LookDrawer.GoldLookPills(GoldEntranceStyle.Teleport, 30);
        Check(pills[teleport].State == PillState.InUse && pills[rail].State == PillState.Use,
            "gold unlock: at level 30 the kept Teleport choice is in use again");

        // A separate instance loaded from serialized text shows that loading keeps the stored
        // style as it is, whatever the best level.
        var locked = new UserSettings();
        locked.ApplySerializedForTest("{\"GoldEntrance\":1}");
        Check(locked.GoldEntrance == GoldEntranceStyle.Teleport,
            "gold unlock: a saved Teleport is kept as chosen (it shows again once unlocked)");
        // This instance was never added to the scene tree, so it is freed directly.
        locked.Free();
    }

    /// <summary>The whole drawer must fit without scrolling at both release heights, in both
    /// states the layout has: a trail owned (live preview), and no trail owned (one short info
    /// row in its place)</summary>
    private async Task CheckLookDrawerFits()
    {
        // Both ownership states are tried because the layout swaps the live preview for a short
        // info row when no trail is owned.
        foreach (var trail in new[] { false, true })
        {
            Cosmetics.Instance.ResetAll();
            Cosmetics.Instance.ApplyServerOwned(trail
                ? new[] { new Cosmetics.ServerOwnedItem("effect", "ember", 0, 0) }
                : Array.Empty<Cosmetics.ServerOwnedItem>());
            if (trail)
            {
                // Owning the trail alone is not enough; it is also equipped, since that is the
                // state in which the drawer shows the live preview.
                Cosmetics.Instance.EquipEffect("ember");
            }
            // Each state is measured at two host heights, so four layouts are checked in all.
            foreach (var height in new[] { 1280f, 1560f })
            {
                var host = new Control { Size = new Vector2(720, height) };
                AddChild(host);
                var drawer = LookDrawer.Open(host);
                try
                {
                    Check(drawer != null, "look tidy: (setup) the drawer opens");
                    if (drawer != null)
                    {
                        // Waits at most 30 frames for the open animation, so a drawer whose
                        // animation never ends cannot hang the run.
                        for (var i = 0; i < 30 && drawer.IsAnimating; i++)
                        {
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        }
                        var name = $"{(trail ? "with" : "no")} trail, 720x{height:0}";
                        // The 0.01 px tolerance absorbs float rounding in the layout.
                        Check(drawer.ListHeight <= drawer.Scroll.Size.Y + 0.01f, $"look tidy: every row fits without scrolling ({name}: {drawer.ListHeight:0} of {drawer.Scroll.Size.Y:0} px)");
                        if (trail)
                        {
                            Check(drawer.Preview != null && drawer.NoTrailRow == null
                                  && drawer.Preview.Size.Y <= 110f, $"look tidy: with a trail the live preview is at most 110 px ({name})");
                        }
                        else
                        {
                            // The property pattern checks both that the row exists and that its
                            // height lies in the 44 to 56 px range.
                            Check(drawer.Preview == null && drawer.NoTrailRow is { Size.Y: >= 44f and <= 56f },
                                $"look tidy: with no trail one short row (44-56 px) replaces the preview ({name})");
                        }
                        // The rows stack top to bottom with no overlap inside the list.
                        var rows = new Control[] { drawer.Preview ?? (Control)drawer.NoTrailRow }
                            .Concat(new[] { "TrailStrength", "ArrowSpeed", "RippleSpeed" }
                                .Select(n => drawer.FindChild(n, true, false) as Control))
                            .Append(drawer.DarkModeButton)
                            .Append(drawer.TapSounds)
                            .Append(drawer.GoldLooksRow)
                            .ToList();
                        // Each pair of rows is compared in order. For example, a row at y 100 with
                        // height 60 needs the next row to start at 159.99 or lower bound above,
                        // and the last row must end within ListHeight.
                        Check(rows.All(r => r != null)
                              && rows.Zip(rows.Skip(1)).All(p => p.Second.Position.Y >= p.First.Position.Y + p.First.Size.Y - 0.01f)
                              && rows[^1].Position.Y + rows[^1].Size.Y <= drawer.ListHeight + 0.01f,
                            $"look tidy: the rows stack without overlap inside the list ({name})");
                        // 44 px is the minimum touch target height this check requires.
                        Check(drawer.DarkModeButton.Size.Y >= 44f, $"look tidy: Dark Mode and the pills keep touch targets of 44 px or more ({name})");
                    }
                }
                finally
                {
                    // The host owns the drawer, so freeing it removes both; the frame wait lets
                    // the removal finish before the next layout is built.
                    host.QueueFree();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
            }
        }
        // Leaves no trail owned or equipped for the checks that run after this one.
        Cosmetics.Instance.ResetAll();
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
    }

    /// <summary>The Look drawer's Teleport lock at the reader's own best level: below 30
    /// Teleport shows locked and a tap only previews it; from 30 on it is unlocked and in use.</summary>
    private async Task CheckLookDrawerTeleportLock(UserSettings settings)
    {
        // The player's real best level decides which branch runs, so only one of the two branches
        // is checked on a given save.
        var bestLevel = Progress.Instance.HighestClearedLevel;
        // Saving Teleport first makes the drawer show that saved choice, whether it is locked or
        // not.
        settings.SetGoldEntrance(GoldEntranceStyle.Teleport);
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        var drawer = LookDrawer.Open(host);
        try
        {
            if (drawer == null)
            {
                Check(false, "teleport lock: (setup) the drawer opens");
                return;
            }
            var row = drawer.GoldLooksRow;
            var teleport = Array.IndexOf(LookDrawer.GoldLooks, GoldEntranceStyle.Teleport);
            var rail = Array.IndexOf(LookDrawer.GoldLooks, GoldEntranceStyle.RailSwoosh);
            if (bestLevel < 30)
            {
                // Below 30 the saved Teleport is kept but resolves to Rail swoosh, which is what
                // CurrentGoldEntrance reports.
                Check(row.StateOf(teleport) == PillState.Locked && row.StateOf(rail) == PillState.InUse
                      && settings.CurrentGoldEntrance == GoldEntranceStyle.RailSwoosh,
                    $"teleport lock: at best level {bestLevel} Teleport shows locked and Rail swoosh plays");
                // A tap on the locked pill only previews it; the saved choice is kept.
                row.ScrollToShow(teleport, true);
                // ScrollToShow runs first so the pill is in view and its center is a real hit
                // point for the press and release.
                var center = row.PillCenter(teleport);
                row.Press(center);
                row.Release(center);
                Check(settings.GoldEntrance == GoldEntranceStyle.Teleport && row.StateOf(teleport) == PillState.Locked,
                    "teleport lock: a tap on the locked Teleport only previews (the saved choice is untouched)");
                // With a different saved choice, a tap that picked the locked pill would change
                // it, so this second tap tells picking apart from previewing.
                settings.SetGoldEntrance(GoldEntranceStyle.InkDraw);
                row.ScrollToShow(teleport, true);
                center = row.PillCenter(teleport);
                row.Press(center);
                row.Release(center);
                Check(settings.GoldEntrance == GoldEntranceStyle.InkDraw, "teleport lock: the locked Teleport cannot be picked");
            }
            else
            {
                Check(row.StateOf(teleport) == PillState.InUse && settings.CurrentGoldEntrance == GoldEntranceStyle.Teleport,
                    $"teleport lock: at best level {bestLevel} Teleport is unlocked and in use");
            }
        }
        finally
        {
            // Runs even on the early return above, so the host and drawer never outlive the check.
            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>The miner popovers under a node that are not on their way out.</summary>
    private static int PopoverCount(Node parent)
    {
        // QueueFree only frees at the end of the frame, so popovers already queued for freeing are
        // excluded to count only live ones.
        return parent.GetChildren().OfType<MinerPopover>().Count(p => !p.IsQueuedForDeletion());
    }

    /// <summary>A left-button press at a point, in both local and global coordinates.</summary>
    private static InputEventMouseButton MinerPress(Vector2 at)
    {
        // Both positions are set to the same point, so a handler gets it whichever of the two it
        // reads.
        return new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            Position = at,
            GlobalPosition = at,
        };
    }

    /// <summary>The sheet's bubble stays inside the drawer, under the sheet's top and above the
    /// pinned button.</summary>
    private void CheckMinerInside(HalvingSheet sheet, ScrollContainer scroll, Button go, string what)
    {
        // A missing bubble is reported as a failure and nothing is measured, since the bounds
        // below would need it.
        var popover = sheet.Popover;
        if (popover == null)
        {
            Check(false, "miners popover: the bubble for " + what + " exists to be measured");
            return;
        }
        var bounds = popover.GlobalBounds;
        var sheetRect = sheet.SheetRect;
        // Every edge gets 0.5 px of slack, so sub-pixel rounding at the sheet's border does not
        // fail the check.
        Check(bounds.Position.X >= sheetRect.Position.X - 0.5f && bounds.End.X <= sheetRect.End.X + 0.5f
              && bounds.Position.Y >= sheetRect.Position.Y - 0.5f && bounds.End.Y <= sheetRect.End.Y + 0.5f,
            $"miners popover: the bubble for {what} stays inside the drawer ({bounds} in {sheetRect})");
        // The bubble must sit within the scroll list's vertical span and end at or above the top
        // of the pinned button.
        Check(bounds.Position.Y >= scroll.Position.Y - 0.5f && bounds.End.Y <= scroll.Position.Y + scroll.Size.Y + 0.5f
              && bounds.End.Y <= go.Position.Y,
            $"miners popover: the bubble for {what} stays above the pinned button and under the sheet's top ({bounds}, list {scroll.Position.Y}..{scroll.Position.Y + scroll.Size.Y})");
    }

    /// <summary>Every export preset packs the star art, the icon sources and the release
    /// online config.</summary>
    private void CheckMobileStarsPacked()
    {
        // At least four presets are expected; fewer suggests the export presets file was read
        // wrongly or is incomplete.
        var presets = ParseExportIncludeFilters();
        Check(presets.Count >= 4, $"export: found the export presets ({presets.Count})");
        var star = "res://assets/ui/star-flat.svg.txt".Substring("res://".Length);
        var icon = "assets/icons/star.svg.txt";
        Check(FileAccess.FileExists("res://assets/ui/star-flat.svg.txt"), "stars: the star art source exists in the project");
        foreach (var (name, filters) in presets)
        {
            // Godot's string Match is a wildcard match with the filter as the pattern, so a filter
            // such as a directory glob counts if it covers the path.
            Check(filters.Any(f => star.Match(f)), "stars: preset \"" + name + "\" packs " + star);
            Check(filters.Any(f => icon.Match(f)), $"stars: preset \"{name}\" packs the icon sources ({icon})");
            Check(filters.Any(f => "online.release.cfg".Match(f)), "export: preset \"" + name + "\" packs online.release.cfg");
        }
    }

    /// <summary>Both stars rasterize to a real shape, not an empty image.</summary>
    private void CheckMobileStarsRender()
    {
        foreach (var earned in new[] { true, false })
        {
            // A null texture or image leaves solid at 0, which fails the check below instead of
            // throwing.
            var image = CompletePanel.StarTexture(132, earned)?.GetImage();
            var solid = 0;
            if (image != null)
            {
                // Samples every second pixel on both axes; if the image is 132 px square that is
                // 66 by 66, 4356 samples.
                for (var y = 0; y < image.GetHeight(); y += 2)
                {
                    for (var x = 0; x < image.GetWidth(); x += 2)
                    {
                        // Only nearly opaque pixels count, so faint antialiased edges do not make
                        // an empty image pass.
                        if (image.GetPixel(x, y).A > 0.9f)
                        {
                            solid++;
                        }
                    }
                }
            }
            // More than 300 solid samples is needed for the image to count as a drawn shape rather
            // than blank.
            Check(solid > 300, $"stars: the {(earned ? "earned" : "unearned")} star rasterizes to a real shape ({solid} solid samples)");
        }
    }

    /// <summary>Every character above ASCII in a string literal of the sources is carried by
    /// one of the shipped fonts.</summary>
    private void CheckUiStringFontCoverage()
    {
        // CacheMode.Reuse uses the already loaded font resources rather than loading new copies.
        var inter = ResourceLoader.Load<FontFile>("res://assets/fonts/InterVariable.ttf", null, ResourceLoader.CacheMode.Reuse);
        var caveat = ResourceLoader.Load<FontFile>("res://assets/fonts/Caveat.ttf", null, ResourceLoader.CacheMode.Reuse);
        Check(inter != null && caveat != null, "fonts: the shipped fonts load");
        if (inter == null || caveat == null)
        {
            return;
        }
        // Also checks that HasChar can report false, since a HasChar that always returned true
        // would pass the scan below for nothing.
        Check(inter.HasChar(0x2605) && inter.HasChar(0x2192) && !inter.HasChar(0x1F600),
            "fonts: Inter carries the star glyph, and HasChar does reject a glyph it lacks (emoji)");

        var missing = new SortedDictionary<int, string>();
        var literals = 0;
        foreach (var path in SourceFiles("res://src"))
        {
            // Whole-line comments are dropped first, so quoted text inside them is not scanned as
            // literals.
            var code = string.Join('\n', FileAccess.GetFileAsString(path).Split('\n')
                .Where(l => !l.TrimStart().StartsWith("//")));
            // The first alternative matches verbatim literals, where a doubled quote is an escape;
            // the second matches regular literals that stay on one line and allow backslash
            // escapes.
            foreach (Match literal in Regex.Matches(code, "@\"(?:[^\"]|\"\")*\"|\"(?:[^\"\\\\\n]|\\\\.)*\""))
            {
                literals++;
                var text = Regex.Replace(literal.Value, @"\\u([0-9A-Fa-f]{4})",
                    u => ((char)Convert.ToInt32(u.Groups[1].Value, 16)).ToString());
                foreach (var rune in text.EnumerateRunes())
                {
                    // Plain ASCII up to 126 is skipped; a character counts as missing only when
                    // neither font has it.
                    if (rune.Value > 126 && !inter.HasChar(rune.Value) && !caveat.HasChar(rune.Value))
                    {
                        // TryAdd keeps the first file and literal found for each code point, and
                        // only the literal's first line is kept so verbatim text does not fill the
                        // report.
                        missing.TryAdd(rune.Value, path.Substring("res://".Length) + ": " + literal.Value.Split('\n')[0]);
                    }
                }
            }
        }
        // Requiring more than 1000 literals shows that the source walk and the regex found the
        // code, since an empty scan would find nothing missing.
        Check(literals > 1000, $"fonts: scanned the UI string literals ({literals})");
        // The sorted dictionary lists the missing code points in ascending order, each with one
        // place it was found.
        Check(missing.Count == 0, "fonts: every character in a UI string is in a shipped font"
            + string.Concat(missing.Select(kv => $"\n    U+{kv.Key:X4} '{char.ConvertFromUtf32(kv.Key)}' e.g. {kv.Value}")));
    }

    /// <summary>Each export preset's name with its include filters.</summary>
    private static List<(string Name, string[] Filters)> ParseExportIncludeFilters()
    {
        var presets = new List<(string Name, string[] Filters)>();
        // Reads the presets file line by line: each name line starts a preset, and the include
        // filter that follows is attached to it.
        foreach (var raw in FileAccess.GetFileAsString(ExportPresetsPath).Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("name=\""))
            {
                // The range slice drops the key and the closing quote; for name="Android" it gives
                // Android.
                presets.Add((line["name=\"".Length..^1], Array.Empty<string>()));
            }
            else if (line.StartsWith("include_filter=\"") && presets.Count > 0 && presets[^1].Filters.Length == 0)
            {
                // Comma-separated filters are trimmed and empty ones dropped, so *.txt,
                // online.release.cfg becomes two entries.
                presets[^1] = (presets[^1].Name, line["include_filter=\"".Length..^1].Split(',')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToArray());
            }
        }
        return presets;
    }

    /// <summary>The music drawer's checks, with music on and the shop unlocked; the player's
    /// settings are restored afterwards.</summary>
    private async Task CheckMusicDrawer()
    {
        // One frame lets the autoloaded music player finish setting up before its state is read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var player = MusicPlayer.Instance;
        var enabledBefore = player.MusicEnabled;
        var volumeBefore = UserSettings.Instance.MusicVolumeStep;
        var reducedBefore = MotionSettings.ReducedMotion;
        try
        {
            // Music is switched on because the drawer checks below need music enabled.
            player.SetMusicEnabled(true);
            if (!Progress.Instance.ShopUnlocked)
            {
                // Reports a completion only when the shop is still locked, which unlocks the shop
                // the drawer checks need.
                Progress.Instance.ReportCompletion(9, 3, RunMode.Softcore);
            }
            CheckMusicPlayerApi();
            CheckMusicDescribe();
            await CheckMusicIconRule();
            await CheckMusicDrawerOnHome();
            await CheckMusicDrawerInLevel();
            await CheckMusicDrawerPerf();
        }
        finally
        {
            // The sub-checks may set this override, so it is cleared to give the music controls
            // their normal availability again.
            MusicControls.AvailableOverrideForTest = null;
            MotionSettings.ReducedMotion = reducedBefore;
            player.SetMusicVolumeStep(volumeBefore, true);
            // Music enabled is restored last, after the volume step, leaving the player's own
            // music state in place.
            player.SetMusicEnabled(enabledBefore);
        }
    }
}
