/*
 * Runs the shop's route-palette checks and the avatar-frame checks against a fake economy, a clean
 * settings profile and the shared `Progress`, `Cosmetics` and `UserSettings` singletons.
 * `CheckFrames` snapshots the player's settings and motion preference, resets everything, then
 * runs the frame sub-checks in a fixed order: the pure value and rule checks, equip validation and
 * persistence, account sync and readback, and then the awaited UI checks on a phone-sized host.
 * Every block resets the state it touched, because each one reads singletons that the others
 * mutate. The palette check builds a real `ShopPanel` and presses its row buttons by emitting
 * `pressed`. It then checks equip state, visibility and how many purchase calls reached the fake
 * server.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using static ArrowFlow.Core.Cosmetics;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest
    {
        private void CheckRoutePaletteShop()
        {
            // The fake is disposed when the method returns. The 1,000 coins are the figure later
            // checks compare against, to show that equipping charges nothing. Owning `skin:ember`
            // lets `Equip("ember")` put a skin on, so a palette tap can later be seen to replace
            // it.
            using var fake = new FakeEconomy { Coins = 1_000 };
            fake.Owned["skin:ember"] = 1;
            // Pulls the fake's coins and owned items into the local caches before the panel is
            // built, so the rows are created from this state.
            OnlineEconomy.RefreshWallet(null);

            // The panel is added to the tree so its rows are built and their signals are live; it
            // is queued free at the end.
            var panel = new ShopPanel();
            AddChild(panel);
            var cosmetics = ShopList(panel);
            // Only rows whose `ItemId` is a known route palette are kept. `ToDictionary` would
            // throw on a duplicate id, so this line also asserts that each palette has one row.
            var byId = cosmetics.GetChildren(false)
                .OfType<ShopCosmeticRow>()
                .Where(r => RoutePalette.Find(r.ItemId) != null)
                .ToDictionary(r => r.ItemId, r => r);
            // The count of 3 equals the catalogue size. Each row's price is compared against its
            // catalogue entry, not against a fixed number.
            Check(byId.Count == 3 && RoutePalette.Catalog.All(p =>
                byId[p.Id].PriceCoins == p.PriceCoins
                && byId[p.Id].Subtitle == "Replaces your skin while equipped"),
                "route palettes: the shop has a row for Champagne, Jade and Copper, the skin rule as the row subtitle");

            // The subtitle has to fit beside the Preview pill without cropping; the
            // wrapped height is what the row grows to.
            float spare = ShopCosmeticRow.SubtitleRoom(624f);
            // `spare` is the width left for the subtitle in a 624-pixel row. The string is
            // measured with word-bound wrapping, in the same font and caption size the row uses.
            var sub =             UiType.Medium.GetMultilineStringSize(
                "Replaces your skin while equipped", HorizontalAlignment.Left, spare,
                UiType.Caption, -1, TextServer.LineBreakFlag.Mandatory
                | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag.Kashida
                | TextServer.JustificationFlag.WordBound);
            // Two caption line heights plus one pixel of rounding slack is the most height the
            // wrapped subtitle may take.
            Check(sub.Y <= UiType.Medium.GetHeight(UiType.Caption) * 2f + 1f,
                "route palettes: the skin rule wraps into at most two lines beside the Preview pill (nothing is cut off)");

            // A locked palette sells nothing here, the Arrow Grid does.
            Cosmetics.Instance.Equip("ember");
            // Child 0 of a row is its wear/buy button. Pressing it on an unowned palette must
            // neither equip the palette nor issue a purchase call.
            byId["jade"].GetChild<Button>(0).EmitSignal("pressed");
            Check(!Cosmetics.Instance.IsPaletteOwned("jade") && !byId["jade"].Visible
                && fake.CountCalls("purchase") == 0,
                "route palettes: not owned, a palette's row is hidden and sells nothing (the Arrow Grid sells them)");

            // Marks every palette as owned on the fake server. The value is an ownership timestamp
            // in milliseconds, and the key follows the `palette:` prefix the ownership lookups
            // use.
            foreach (var palette in RoutePalette.Catalog)
            {
                fake.Owned["palette:" + palette.Id] =
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            // The wallet must be refreshed again, or the rows would still see the palettes as
            // locked.
            OnlineEconomy.RefreshWallet(null);
            foreach (var palette in RoutePalette.Catalog)
            {
                // Each tap must equip that palette and reset the skin to `default`. Coins stay at
                // 1,000, so wearing an owned palette costs nothing.
                byId[palette.Id].GetChild<Button>(0).EmitSignal("pressed");
                Check(byId[palette.Id].Visible
                    && Cosmetics.Instance.EquippedPaletteId == palette.Id
                    && Cosmetics.Instance.EquippedSkinId == "default"
                    && Progress.Instance.Coins == 1_000,
                    $"route palettes: owned, a tap wears {palette.Name} (and the skin steps aside)");
                // Exactly one row may report Equipped after each tap. This catches a previous row
                // that never un-marks itself.
                Check(RoutePalette.Catalog.Count(p => byId[p.Id].IsEquipped())
                    == 1 && byId[palette.Id].IsEquipped(),
                    $"route palettes: only {palette.Name} shows Equipped");
            }

            // Wearing one that is already worn is free and needs nothing from the server.
            byId["jade"].GetChild<Button>(0).EmitSignal("pressed");
            // The purchase count is still 0 after the earlier taps, so this covers every equip in
            // this method.
            Check(Cosmetics.Instance.EquippedPaletteId == "jade"
                && fake.CountCalls("purchase") == 0,
                "route palettes: re-equipping an owned palette is free and asks the server nothing");

            // The Preview button shows each palette's tones in light and in dark
            // mode, then the player's own mode is put back.
            bool dark = RouteStyle.IsDark;
            // Light mode is checked first, then dark. The player's mode was saved just above and
            // is restored after the loop.
            foreach (bool mode in new[] { false, true })
            {
                // Sets the global route style, so `ColorFor` and the preview read the same
                // light/dark choice.
                RouteStyle.ApplyPalette(mode);
                foreach (var palette in RoutePalette.Catalog)
                {
                    // Child 1 is the Preview button. Each press adds a `ShopPreviewScreen` to the
                    // panel.
                    byId[palette.Id].GetChild<Button>(1).EmitSignal("pressed");
                    // `QueueFree` only removes a node at the end of the frame, so earlier previews
                    // may still be children. `LastOrDefault` picks the one just opened.
                    var preview = panel.GetChildren(false)
                        .OfType<ShopPreviewScreen>().LastOrDefault();
                    var pieces = preview?.GetNodeOrNull<Node2D>("SamplePieces")?.GetChildren(false)
                        .OfType<ArrowVisual>().ToList();
                    // Route ids 0–2 must use the palette's colour for the current mode. Id 3 is
                    // the ladder piece, which stays `LadderStyle.Gold` whatever the palette.
                    bool routes = pieces != null && pieces.Where(p => p.Route.Id < 3)
                        .All(p => p.CurrentColor == palette.ColorFor(p.Route.Id, mode));
                    bool ladder = pieces != null && pieces.Where(p => p.Route.Id == 3)
                        .All(p => p.CurrentColor == LadderStyle.Gold);
                    // A null preview or a missing `SamplePieces` node makes `pieces` null, which
                    // fails the check instead of throwing. Exactly four sample pieces are
                    // expected.
                    bool ok = preview?.Palette == palette && pieces?.Count == 4
                        && routes && ladder;
                    Check(ok, $"route palettes: the {palette.Name} preview ({(mode ? "dark" : "light")}) shows its tones and a gold ladder piece");
                    // Frees this preview so it doesn't pile up across the eight iterations.
                    preview?.QueueFree();
                }
            }

            // Puts the player's own light/dark mode back.
            RouteStyle.ApplyPalette(dark);

            // The save is serialized and read back through the source-generated JSON context, the
            // same path the real save uses.
            var save = new CosmeticsData { OwnedPaletteIds = new List<string> { "copper" }, EquippedPaletteId = "copper" };
            var round = JsonSerializer.Deserialize(JsonSerializer.Serialize(save, ArrowFlowJsonContext.Default.CosmeticsData), ArrowFlowJsonContext.Default.CosmeticsData);
            Check(round != null && round.EquippedPaletteId == "copper" && round.OwnedPaletteIds.Contains("copper"),
                "route palettes: owned/equipped palette survive the save round-trip");

            // The server changes what is owned; the palette falls back to none
            // rather than wearing an item that is gone.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
            // An empty server list removes every palette. The equipped id must fall back to `none`
            // and must not keep pointing at an item no longer owned.
            Check(!Cosmetics.Instance.IsPaletteOwned("jade")
                && Cosmetics.Instance.EquippedPaletteId == "none",
                "route palettes: gone from the server's list, gone here (the equipped palette falls back to none)");

            // Cleanup: the panel is freed, the cached wallet is dropped, and cosmetics are reset
            // so later checks start clean.
            panel.QueueFree();
            ResetEconomyCaches();
            Cosmetics.Instance.ResetAll();
        }

        /// <summary>A player wallet the way the server builds it: the founder badge
        /// owned or not, and how many founder slots remain.</summary>
        private static string FounderWalletJson(int? remaining, bool owned = false)
        {
            // Coins, hearts (`BankDroplets`) and shields come from the live `Progress`, so the
            // wallet matches local state.
            var p = Progress.Instance;
            // With `owned` false the badge is an empty string, which leaves the `owned` array
            // empty (`[]`).
            string badge = owned
                ? "{\"kind\":\"badge\",\"item_id\":\"founder\",\"purchased_at\":1,\"refundable_until\":0}"
                : "";
            // A null `remaining` is written as a JSON `null`, not as 0. For example, 5 gives
            // `"founder_remaining":5`.
            string founder = remaining.HasValue ? remaining.Value.ToString() : "null";
            return "{" + $"\"coins\":{p.Coins},\"hearts\":{p.BankDroplets},\"shields\":{p.ShieldCount},"
                + $"\"heart_cap\":3,\"next_heart_in_ms\":0,\"owned\":[{badge}],"
                + $"\"active_hardcore\":null,\"founder_remaining\":{founder}" + "}";
        }

        /// <summary>The Neon Pink skin as the server lists it.</summary>
        private static ServerOwnedItem NeonSkin => new ServerOwnedItem("skin", "neon-pink", 0, 0);

        /// <summary>The frame checks, run from a clean profile on a phone-sized host;
        /// the player's settings, progress, skins and motion preference are put
        /// back afterwards.</summary>
        private async Task CheckFrames()
        {
            // The serialized settings and the reduced-motion flag are captured before anything is
            // reset, so the `finally` block can restore them even if a check throws.
            var settings = UserSettings.Instance;
            string settingsBefore = settings.SerializeForTest();
            bool reducedBefore = MotionSettings.ReducedMotion;
            // An empty JSON object loads default settings, which is the profile every frame check
            // starts from.
            settings.ApplySerializedForTest("{}");
            Progress.Instance.ResetProgress();
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
            InfoToast.ResetForTest();
            // Reduced motion is switched off so the awaited UI checks see the full animations.
            MotionSettings.ReducedMotion = false;
            // A 720×1280 control stands in for a phone screen. It is passed to the tab and toast
            // checks.
            var host = new Control { Size = new Vector2(720f, 1280f) };
            AddChild(host);
            try
            {
                // The synchronous checks run first. Each one leaves settings, progress and
                // cosmetics reset for the next.
                CheckFrameValueAndRules();
                CheckFrameEquipRules(settings);
                CheckFrameSyncAndReadback(settings);
                await CheckFrameTab(settings, host);
                await CheckFrameToastAndDot(settings, host);
                await CheckFrameOnLeagueAndHome(settings);
                await CheckFrameDrawing();
                CheckTopMinerParsing(settings);
            }
            finally
            {
                // Restores the player's own state in the reverse direction of the setup above.
                host.QueueFree();
                settings.ApplySerializedForTest(settingsBefore);
                Progress.Instance.ResetProgress();
                Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
                MotionSettings.ReducedMotion = reducedBefore;
                InfoToast.ResetForTest();
                // Waits one frame so the host and anything else queued for freeing are gone before
                // the next test.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>The frames: the catalogue's bounds, the account value round trip
        /// with every broken one falling back part by part, the unlock rules, the
        /// one-line progress notes and the unlock toast's wording.</summary>
        private void CheckFrameValueAndRules()
        {
            // The catalogue: None, Arrow Orbit, Halving Ring and Neon Pink come
            // first, and anything out of range passes as None.
            Check(AvatarFrames.Name(1) == "Arrow Orbit" && AvatarFrames.Name(2) == "Halving Ring"
                && AvatarFrames.Name(3) == "Neon Pink"
                && AvatarFrames.Sanitize(12) == AvatarFrames.None
                && AvatarFrames.Sanitize(-1) == AvatarFrames.None,
                "frames: None, Arrow Orbit, Halving Ring and Neon Pink, then the eight paid frames; anything else is None");

            // The account value: the old AvatarArt.ToServerValue string with no
            // frame, then the same id plus the frame key.
            Check(AvatarArt.ToServerValue(7, AvatarFrames.None, null, null) == "avatar:07"
                && AvatarArt.ToServerValue(7, AvatarFrames.None, null, null) == "avatar:07"
                && AvatarArt.ToServerValue(7, AvatarFrames.ArrowOrbit, null, null) == "avatar:07|frame:orbit"
                && AvatarArt.ToServerValue(0, AvatarFrames.NeonPink, null, null) == "avatar:00|frame:neon"
                && AvatarArt.ToServerValue(12, AvatarFrames.HalvingRing, null, null) == "avatar:12|frame:halving"
                && AvatarArt.ToServerValue(5, 99, null, null) == "avatar:05"
                && AvatarArt.ToServerValue(99, AvatarFrames.ArrowOrbit, null, null) == "avatar:00|frame:orbit",
                "frames: the account value is the old avatar:NN with no frame, avatar:NN|frame:key with one");
            // Parsing works part by part. An out-of-range avatar becomes 0 while a valid frame in
            // the same value is kept, the order of parts doesn't matter, and unknown extra parts
            // are ignored.
            Check(AvatarArt.ParseServerValue("avatar:07|frame:orbit") is (7, AvatarFrames.ArrowOrbit)
                && AvatarArt.ParseServerValue("avatar:07") is (7, AvatarFrames.None)
                && AvatarArt.ParseServerValue("avatar:07|frame:bogus") is (7, AvatarFrames.None)
                && AvatarArt.ParseServerValue("avatar:07|frame:") is (7, AvatarFrames.None)
                && AvatarArt.ParseServerValue("avatar:99|frame:neon") is (0, AvatarFrames.NeonPink)
                && AvatarArt.ParseServerValue("frame:halving|avatar:03") is (3, AvatarFrames.HalvingRing)
                && AvatarArt.ParseServerValue("avatar:07|frame:orbit|future:thing") is (7, AvatarFrames.ArrowOrbit)
                && AvatarArt.ParseServerValue("avatar:x|frame:neon") is (0, AvatarFrames.NeonPink)
                && AvatarArt.ParseServerValue(null) is (0, AvatarFrames.None)
                && AvatarArt.ParseServerValue("") is (0, AvatarFrames.None)
                && AvatarArt.ParseServerValue("https://x/y.png") is (0, AvatarFrames.None)
                && AvatarArt.ParseServerValue("|||") is (0, AvatarFrames.None),
                "frames: an old avatar:NN reads with no frame; an unknown frame, part or malformed value falls back part by part");
            // Tries every pair of avatar 0–17 and frame 0–11 (216 values). Each must come back as
            // the same pair. `FromServerValue` returns only the avatar part.
            bool valuesRoundTrip = true;
            for (int avatar = 0; avatar < 18; avatar++)
            {
                for (int frame = 0; frame < 12; frame++)
                {
                    valuesRoundTrip &= AvatarArt.ParseServerValue(AvatarArt.ToServerValue(avatar, frame, null, null)) == (avatar, frame);
                }
            }
            Check(valuesRoundTrip && AvatarArt.FromServerValue("avatar:07|frame:orbit") == 7,
                "frames: every avatar and frame round-trips through the account value");

            // Availability, without saved settings around it.
            Check(AvatarFrames.IsUnlocked(AvatarFrames.None, 0, false, false, false)
                && AvatarFrames.IsUnlocked(99, 0, false, false, false),
                "frames: None (and an unknown id) is always available");
            // Level 49 stays locked even with both other unlock flags set, so only the cleared
            // level counts for Arrow Orbit. The third argument is the Neon Pink skin and the
            // fourth is the Top miner fact.
            Check(!AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit, 0, false, false, false)
                && !AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit, 49, true, true, false)
                && AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit, 50, false, false, false)
                && AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit, 300, false, false, false),
                "frames: Arrow Orbit unlocks at level 50 cleared, whatever else the player has");
            Check(!AvatarFrames.IsUnlocked(AvatarFrames.NeonPink, 999, false, true, false)
                && AvatarFrames.IsUnlocked(AvatarFrames.NeonPink, 0, true, false, false),
                "frames: Neon Pink unlocks with the Neon Pink skin and nothing else");
            Check(!AvatarFrames.IsUnlocked(AvatarFrames.HalvingRing, 999, true, false, false)
                && AvatarFrames.IsUnlocked(AvatarFrames.HalvingRing, 0, false, true, false),
                "frames: Halving Ring unlocks for a Top miner and nothing else");

            // The one-liners: what each still-locked frame tells the player (the
            // paid one names the redeem page), and the progress toward it.
            Check(AvatarFrames.ProgressLine(AvatarFrames.ArrowOrbit, 34, false)
                == "Arrow Orbit · clear level 50 · you're at 34"
                && AvatarFrames.ProgressLine(AvatarFrames.ArrowOrbit, 0, false)
                == "Arrow Orbit · clear level 50 · you're at 0"
                && AvatarFrames.ProgressLine(AvatarFrames.NeonPink, 34, false)
                == "Neon Pink · redeem a Neon code at codes.example/redeem"
                && AvatarFrames.ProgressLine(AvatarFrames.HalvingRing, 34, false)
                == "Halving Ring · be a Top miner in a Halving era"
                && AvatarFrames.ProgressLine(AvatarFrames.ArrowOrbit, 80, true) == "Arrow Orbit · unlocked"
                && AvatarFrames.ProgressLine(AvatarFrames.None, 5, true) == "",
                "frames: the progress line names the frame, how to get it and where the player is");
            // Ids 1–3 are the three free frames. Each one's unlock toast must pass the toast word
            // rule.
            Check(AvatarFrames.UnlockedToast(AvatarFrames.ArrowOrbit) == "New frame unlocked: Arrow Orbit"
                && Enumerable.Range(1, 3)
                    .All(id => ToastRule.IsAllowed(AvatarFrames.UnlockedToast(id))),
                "frames: the unlock toast reads \"New frame unlocked: Arrow Orbit\" and stays within the toast word rule");
        }

        /// <summary>Validation and persistence: a fresh (pre-frames) save wears no
        /// frame, is not a top miner, and shows no dot; a locked frame cannot be
        /// equipped and nothing waits for the server; the three unlocks; the frame,
        /// the fact and the dot's set are saved, and a corrupt stored value falls
        /// back.</summary>
        private void CheckFrameEquipRules(UserSettings settings)
        {
            // Resets progress, cosmetics and settings so this block does not depend on what the
            // value checks left behind.
            Progress.Instance.ResetProgress();
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
            settings.ApplySerializedForTest("{}");
            Check(settings.FrameId == AvatarFrames.None && AvatarFrames.Equipped == AvatarFrames.None
                && !settings.TopMiner && settings.FramesAnnounced == 0 && !settings.FrameDotPending,
                "frames: a save from before frames wears none, has announced none and shows no dot");
            Check(!AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit)
                && !AvatarFrames.IsUnlocked(AvatarFrames.NeonPink)
                && !AvatarFrames.IsUnlocked(AvatarFrames.HalvingRing),
                "frames: a fresh profile has none of the three unlocked");
            // `SetFrame` returns false for a locked frame. The stored frame is unchanged and no
            // sync is marked pending.
            Check(!settings.SetFrame(AvatarFrames.ArrowOrbit) && !settings.SetFrame(AvatarFrames.NeonPink)
                && !settings.SetFrame(AvatarFrames.HalvingRing)
                && settings.FrameId == AvatarFrames.None && !settings.AvatarSyncPending,
                "frames: a locked frame cannot be equipped, and nothing is left waiting for the server");
            // Setting None returns true. Because the frame doesn't change, nothing is marked for
            // sync.
            Check(settings.SetFrame(AvatarFrames.None) && settings.FrameId == AvatarFrames.None
                && !settings.AvatarSyncPending,
                "frames: None is always allowed and changes nothing when already none");

            // Reporting level 49 is one short of the level-50 rule.
            Progress.Instance.ReportCompletion(49, 3, RunMode.Softcore);
            Check(!AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit)
                && !settings.SetFrame(AvatarFrames.ArrowOrbit),
                "frames: level 49 cleared is one short of Arrow Orbit");
            Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
            Check(AvatarFrames.IsUnlocked(AvatarFrames.ArrowOrbit)
                && settings.SetFrame(AvatarFrames.ArrowOrbit) && settings.FrameId == AvatarFrames.ArrowOrbit
                && AvatarFrames.Equipped == AvatarFrames.ArrowOrbit && settings.AvatarSyncPending,
                "frames: with level 50 cleared Arrow Orbit equips (and waits for the server)");

            // Captures the save with Arrow Orbit equipped, to reload after progress is cleared.
            string orbit = settings.SerializeForTest();
            Progress.Instance.ResetProgress();
            // `FrameId` is what is stored and `Equipped` is what is worn. `Equipped` is worked out
            // from the current unlocks, so the two can differ.
            Check(settings.FrameId == AvatarFrames.ArrowOrbit && AvatarFrames.Equipped == AvatarFrames.None,
                "frames: progress that no longer backs the equipped frame draws as None");
            settings.ApplySerializedForTest(orbit);
            Check(settings.FrameId == AvatarFrames.ArrowOrbit && AvatarFrames.Equipped == AvatarFrames.None,
                "frames: a saved frame the player no longer has unlocked reloads as stored but is not worn");
            Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
            Check(AvatarFrames.Equipped == AvatarFrames.ArrowOrbit,
                "frames: it is worn again the moment it is unlocked again");

            // The skin's frame: owning the Neon Pink skin unlocks the Neon Pink
            // frame with no grant of its own, and ends when the skin is lost.
            Check(!settings.SetFrame(AvatarFrames.NeonPink),
                "frames: Neon Pink is locked without the skin");
            // Giving the Neon Pink skin through the server list is the only step that unlocks the
            // Neon Pink frame.
            Cosmetics.Instance.ApplyServerOwned(new[] { NeonSkin });
            Check(settings.SetFrame(AvatarFrames.NeonPink) && AvatarFrames.Equipped == AvatarFrames.NeonPink,
                "frames: owning the Neon Pink skin (the giveaway) unlocks the Neon Pink frame, no separate grant");
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
            Check(AvatarFrames.Equipped == AvatarFrames.None,
                "frames: lose the skin and the frame goes with it");

            // `SetTopMiner` returns true only when the value changes, so a second `true` returns
            // false.
            Check(!settings.SetFrame(AvatarFrames.HalvingRing)
                && settings.SetTopMiner(true) && !settings.SetTopMiner(true)
                && settings.SetFrame(AvatarFrames.HalvingRing) && AvatarFrames.Equipped == AvatarFrames.HalvingRing,
                "frames: a recorded Top miner equips the Halving Ring (the fact is news once)");
            // The announced set is a bit mask. Marking Arrow Orbit (id 1) sets bit 1, which is why
            // it reads 2 after the reload, and marking it also leaves the dot pending.
            settings.TryMarkFrameAnnounced(AvatarFrames.ArrowOrbit);
            string saved = settings.SerializeForTest();
            settings.ApplySerializedForTest("{}");
            settings.ApplySerializedForTest(saved);
            Check(settings.FrameId == AvatarFrames.HalvingRing && settings.TopMiner
                && settings.FramesAnnounced == 2
                && settings.FrameDotPending,
                "frames: the frame, the Top miner fact, the announced set and the dot survive a save and reload");
            // A stored frame of 99 and an announced mask of -1 (all bits set) are written straight
            // into the save.
            settings.ApplySerializedForTest($"{{\"FrameId\":99,\"FramesAnnounced\":{-1}}}");
            // The mask keeps only bits 1–11, the real frames, and drops bit 0 for None. So -1
            // reads back as 4094.
            Check(settings.FrameId == AvatarFrames.None && settings.FramesAnnounced == 4094,
                "frames: a corrupt stored frame reads as none and only real frames count as announced");
            // Leaves defaults behind for the sync checks.
            settings.ApplySerializedForTest("{}");
            Progress.Instance.ResetProgress();
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<ServerOwnedItem>());
        }

        /// <summary>The frame travels with the avatar to the account: the pending
        /// flag clears only for the look still chosen, sign-in adopts a look (avatar
        /// and frame) only while this device has none of its own, and only an
        /// unlocked frame is ever worn.</summary>
        private void CheckFrameSyncAndReadback(UserSettings settings)
        {
            // Level 50 cleared unlocks Arrow Orbit, so the `SetFrame` call below succeeds and
            // marks a sync pending.
            Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
            settings.ApplySerializedForTest("{}");
            settings.SetAvatar(5);
            settings.SetFrame(AvatarFrames.ArrowOrbit);
            // A completion for a different avatar and frame pair than the one now chosen must not
            // clear the flag.
            settings.MarkAvatarSynced(5, AvatarFrames.None);
            Check(settings.AvatarSyncPending,
                "frames: an older request (same avatar, no frame) finishing does not clear the pending flag");
            settings.MarkAvatarSynced(5, AvatarFrames.ArrowOrbit);
            Check(!settings.AvatarSyncPending,
                "frames: the flag clears once the server has the avatar AND the frame that are still chosen");

            // `TrySetAvatar` returns false when the account update is not sent, as it is not here
            // without a connection.
            Check(!NetworkService.Instance.TrySetAvatar(5, AvatarFrames.ArrowOrbit),
                "frames: offline, the account update (avatar and frame) is not sent");

            const string user =
                "{\"user\":{\"id\":\"u\",\"username\":\"me\",\"avatar_url\":\"avatar:06|frame:neon\"}}";
            // `ParseLook` reads `user.avatar_url` as an avatar and frame pair. The old form
            // without a frame gives None, and unparsable input gives (0, None).
            bool parsesLook = NakamaRestClient.ParseLook(user) is (6, AvatarFrames.NeonPink)
                && NakamaRestClient.ParseAvatarId(user) == 6
                && NakamaRestClient.ParseLook("{\"user\":{\"avatar_url\":\"avatar:06\"}}") is (6, AvatarFrames.None)
                && NakamaRestClient.ParseLook("nope") is (0, AvatarFrames.None);
            Check(parsesLook,
                "frames: the account's own avatar_url reads back as avatar and frame; the old form has no frame");
            settings.ApplySerializedForTest("{}");
            // Adoption happens only on a device with no look of its own. The adopted look is
            // already on the account, so nothing is marked to push back.
            Check(NetworkService.AdoptServerAvatar(settings, user)
                && settings.AvatarId == 6 && settings.FrameId == AvatarFrames.NeonPink
                && !settings.AvatarSyncPending,
                "frames: a new device adopts the account's avatar and frame, with nothing to push back");
            // A second adoption returns false and leaves the frame as it is, even when the server
            // names another frame.
            Check(!NetworkService.AdoptServerAvatar(settings, user.Replace("neon", "orbit"))
                && settings.FrameId == AvatarFrames.NeonPink,
                "frames: once the device holds a look the server's never overwrites it");

            settings.ApplySerializedForTest("{}");
            // Avatar 0 with a frame still counts as a look to adopt.
            Check(NetworkService.AdoptServerAvatar(settings,
                    "{\"user\":{\"avatar_url\":\"avatar:00|frame:orbit\"}}")
                && settings.AvatarId == 0 && settings.FrameId == AvatarFrames.ArrowOrbit
                && AvatarFrames.Equipped == AvatarFrames.ArrowOrbit,
                "frames: an account with a frame on the default avatar is adopted too");

            // An adopted frame this device has not yet unlocked is kept (the player
            // unlocks it and it goes straight on), but not worn and not pushed back
            // over the account's word until it is.
            settings.ApplySerializedForTest("{}");
            // Clearing progress leaves no frame unlocked, and the Halving Ring needs the Top miner
            // fact, which defaults to off.
            Progress.Instance.ResetProgress();
            Check(NetworkService.AdoptServerAvatar(settings, user.Replace("neon", "halving"))
                && AvatarFrames.Equipped == AvatarFrames.None && !settings.AvatarSyncPending,
                "frames: an adopted frame this device has not unlocked is kept but not worn, and is not pushed back over the account's");

            // The get-users body: each username with the frame its avatar_url names.
            var named = NakamaRestClient.ParseUserFrames(
                "{\"users\":[{\"username\":\"Zed\",\"avatar_url\":\"avatar:12|frame:halving\"},"
                + "{\"username\":\"Pounder\",\"avatar_url\":\"avatar:04\"},"
                + "{\"username\":\"X\",\"avatar_url\":\"\"}]}");
            // Usernames are looked up case-insensitively: "zed" finds "Zed" and "x" finds "X". An
            // empty or frameless `avatar_url` maps to 0, and a body that isn't JSON gives an empty
            // map.
            Check(named["zed"] == AvatarFrames.HalvingRing && named["Pounder"] == AvatarFrames.None
                && named["x"] == AvatarFrames.None && named.Count == 3
                && NakamaRestClient.ParseUserFrames("not json").Count == 0,
                "frames: the get-users body maps username (any case) to a frame id, none or unknown as 0");
        }
    }
}
