/*
 * Drives the exit trail particle effect and its surroundings through scripted frames, then records
 * each outcome with Check. Most trail checks run every id in ExitTrailIds through RunTrailExit or
 * a TrailPiece stepped at 1/60 s: emission counts, cleanup, the fade budget, repeatability,
 * reduced motion, a shared live-particle cap and zero allocation. Because ExitTrailFx.LiveTotal is
 * a static total, each piece is freed and the cosmetics, motion and trail-strength settings are
 * put back before the next check. The rest covers the shop's Exit Trails group against a
 * FakeEconomy, the desktop export presets' exclude filters and the fail shield offer rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    private void CheckExitTrailParticles()
    {
        // The Default effect is the baseline: its frame count is the reference the per-trail spans
        // below are measured from, and it must report no run and no particles.
        var (baseCount, baseFrame, _, _) = RunTrailExit(ArrowEffect.Default, out bool baseRan);
        Check(!baseRan && baseCount == 0, "exit trails: with no effect an exit sheds nothing");

        ArrowEffect droplet = ArrowEffect.Find("droplet-splash");
        foreach (string id in ExitTrailIds)
        {
            var (count, frame, live, img) =
                RunTrailExit(ArrowEffect.Find(id), out bool ran);
            // A trail must run, emit at least one particle, and stay within both its style's Pool
            // and 12.
            Check(ran && count > 0 && count <= ArrowEffect.Find(id).Trail.Pool
                && count <= 12,
                $"exit trails: {id} sheds particles ({count}) within its pool of "
                    + $"{ArrowEffect.Find(id).Trail.Pool}");
            // LiveTotal is static across every ExitTrailFx, so it reaching zero shows no particle
            // from any piece is left alive.
            Check(live == 0 && ExitTrailFx.LiveTotal == 0,
                $"exit trails: {id} leaves no particle alive once the piece is finished ({live} left)");
            int span = frame - baseFrame;
            // The budget is the fade time in 60 fps frames plus two frames of slack; for example
            // FadeSec 0.5 gives ceil(30) + 2 = 32 extra frames allowed past the baseline.
            int budget = (int)MathF.Ceiling(ArrowEffect.Find(id).Trail.FadeSec * 60f) + 2;
            Check(span >= 0 && span <= budget,
                $"exit trails: {id} ends within the exit time plus FadeSec ({span} extra "
                    + $"frames, FadeSec {ArrowEffect.Find(id).Trail.FadeSec})");
            // A second run of the same id must produce the same img output, so emission depends on
            // the piece and not on a fresh random source.
            var (_, _, _, imgAgain) = RunTrailExit(ArrowEffect.Find(id), out bool stillRan);
            Check(img.Length > 0 && img == imgAgain,
                $"exit trails: " + id + " is seeded, the same piece sheds the same particles "
                    + "every time");
        }

        // Equipped: the board's own pieces shed it, the wake swapped out.
        Cosmetics.Instance.ApplyServerOwned(new[]
        {
            new Cosmetics.ServerOwnedItem("effect", "arrow-trail", 0, 0),
            new Cosmetics.ServerOwnedItem("effect", droplet.Id, 0, 0),
        });
        // Arrow Trail is equipped first and droplet second, so the check can show that equipping
        // the second effect replaces the first and clears its wake.
        Cosmetics.Instance.EquipEffect("arrow-trail");
        Cosmetics.Instance.EquipEffect(droplet.Id);
        // The piece gets no explicit effect, so any live particles after the steps come from the
        // equipped one.
        ArrowVisual visual = TrailPiece(null);
        AddChild(visual);
        // Twenty steps of 1/60 s give a third of a second of exit, enough for the check to see
        // particles shedding.
        visual.BeginExit(clearWave: false);
        for (int i = 0; i < 20; i++)
            visual.Step(1f / 60f);
        Check(Cosmetics.Instance.EquippedEffectId == droplet.Id
                && !Cosmetics.Instance.TrailEquipped
                && Cosmetics.Instance.EquippedWake == null
                && visual.TrailFxForTest is { } equippedTrail
                && equippedTrail.Live > 0,
            "exit trails: equipped -> the board's own pieces shed it, and "
                + "Arrow Trail's wake is swapped out");
        // Freeing the piece before the reset keeps its particles from counting toward LiveTotal in
        // later checks.
        visual.Free();

        // Clearing equipped and owned cosmetics returns the singleton to its empty state, so the
        // shop previews below start from nothing equipped.
        Cosmetics.Instance.ResetAll();
        Cosmetics.Instance.ApplyServerOwned([]);

        // The shop previews shed theirs too.
        foreach (string id in ExitTrailIds)
        {
            ShopPreviewScreen preview = new ShopPreviewScreen
            {
                Effect = ArrowEffect.Find(id),
            };
            AddChild(preview);
            int sheddingMax = 0;
            // About 3.3 seconds are stepped in AmbientFrame increments, and the peak
            // WakeCountForTest is kept because the preview's trail count rises and falls as sample
            // arrows exit.
            for (double t = 0; t < 3.3; t += AmbientFrame)
            {
                preview.StepForTest(AmbientFrame);
                sheddingMax = Math.Max(sheddingMax, preview.WakeCountForTest);
            }
            Check(sheddingMax > 0,
                $"exit trails: the {id} shop preview auto-exits sample arrows with the "
                    + "trail showing");
            preview.Free();
        }
    }

    private void CheckExitTrailReduced()
    {
        foreach (string id in ExitTrailIds)
        {
            ArrowEffect effect = ArrowEffect.Find(id);
            // The same effect runs twice, normal then calm, so the two peaks are comparable.
            MotionSettings.ReducedMotion = false;
            var (normalMax, _, _, _) = RunTrailExit(effect, out _);
            MotionSettings.ReducedMotion = true;
            var (calmMax, _, endLive, _) = RunTrailExit(effect, out bool calmRan);
            // The calm run must still shed something, peak below the normal run, and end with
            // nothing live.
            Check(calmRan && calmMax > 0 && calmMax < normalMax && endLive == 0,
                $"exit trails: {id} under ReducedMotion is calmer (max {calmMax} live "
                    + $"vs {normalMax}) and still ends cleanly");

            // The calm one does not drift.
            ArrowVisual visual = TrailPiece(effect);
            AddChild(visual);
            visual.BeginExit(clearWave: false);
            for (int i = 0; i < 20; i++)
                visual.Step(1f / 60f);
            ExitTrailFx fx = visual.TrailFxForTest!;
            Check(fx.Reduced, $"exit trails: {id} builds the calm variant when ReducedMotion is on");
            // Copying each particle's X and Y into a fresh array freezes positions before the next
            // Step, so the comparison is between values at two frames.
            static (float, float)[] Snapshot(ExitTrailFx fx) =>
                [.. fx.Particles.Select(p => (p.X, p.Y))];
            var first = Snapshot(fx);
            visual.Step(1f / 60f);
            var second = Snapshot(fx);
            Check(first.SequenceEqual(second),
                $"exit trails: {id} under ReducedMotion does not drift");
            visual.Free();
            // ReducedMotion is cleared at the end of every iteration so the next id's normal run
            // really is unreduced.
            MotionSettings.ReducedMotion = false;
        }
    }

    private void CheckExitTrailCap()
    {
        // The current notch is saved so it can be restored once all ids are done.
        int notch = UserSettings.Instance.TrailStrengthNotch;
        UserSettings.Instance.SetTrailStrengthNotch(5);  // 12 per piece, 144 total

        foreach (string id in ExitTrailIds)
        {
            ArrowEffect effect = ArrowEffect.Find(id);
            // Forty simultaneous exits; at the 12 per piece in the comment above that would be 40
            // × 12 = 480, so a peak of at most 144 shows a shared budget is limiting them.
            var visuals = Enumerable.Range(0, 40).Select(_ => TrailPiece(effect)).ToList();
            foreach (ArrowVisual visual in visuals)
            {
                AddChild(visual);
                visual.BeginExit(clearWave: false);
            }

            int peak = 0;
            // The loop ends once no piece's AdvanceState is still Local, with 600 frames (ten
            // seconds) as a hard stop.
            for (int i = 0; i < 600 && visuals.Any(v => v.AdvanceState == ExitTrailFx.StyleOwnsTrail.Local); i++)
            {
                foreach (ArrowVisual visual in visuals)
                    visual.Step(1f / 60f);
                // LiveTotal is sampled after every piece has stepped, so the peak reflects the
                // whole frame.
                peak = Math.Max(peak, ExitTrailFx.LiveTotal);
            }
            Check(peak > 0 && peak <= 144,
                $"exit trails: 40 {id} exits at once peak at {peak} live particles, "
                    + $"under the cap of {144}");
            Check(ExitTrailFx.LiveTotal == 0,
                $"exit trails: every {id} particle is gone once the 40 exits are done "
                    + $"({ExitTrailFx.LiveTotal} left)");
            foreach (ArrowVisual visual in visuals)
                visual.Free();

            // Freeing mid-shed hands its slots back.
            ArrowVisual atFree = TrailPiece(effect);
            AddChild(atFree);
            atFree.BeginExit(clearWave: false);
            for (int i = 0; i < 15; i++)
                atFree.Step(1f / 60f);
            int held = ExitTrailFx.LiveTotal;
            atFree.Free();
            Check(held > 0 && ExitTrailFx.LiveTotal == 0,
                $"exit trails: a {id} piece freed mid-exit hands its particles back to "
                    + "the budget");
        }

        // The saved notch is written back so later tests see the user's original trail strength.
        UserSettings.Instance.SetTrailStrengthNotch(notch);
    }

    /// <summary>
    /// Shedding a shower allocates nothing once warm, whichever style and at either notch,
    /// measured on this thread.
    /// </summary>
    private void CheckExitTrailNoAllocation()
    {
        foreach (int notch in new[] { 1, 5 })
        {
            foreach (string id in ExitTrailIds)
            {
                // The null-forgiving operator relies on every id in ExitTrailIds having a Trail
                // style.
                ExitTrailStyle style = ArrowEffect.Find(id).Trail!;
                ExitTrailFx fx = new ExitTrailFx(
                    style, 7u, cellPx: 64f, style.FadeSec, false, 400f, notch);

                // The first Advance is outside the measured window, so any one-time warm-up
                // allocation is not counted.
                FrameWalk(fx, 0f, 0);  // warm
                long before = GC.GetAllocatedBytesForCurrentThread();
                // 300 frames, with a Splash every frame, exercise emission, motion and the Reset
                // in between.
                for (int frame = 0; frame < 300; frame++)
                {
                    if (frame == 200)
                        fx.Reset();  // a new arc mid-shed recycles the whole pool
                    fx.Splash(0f, 0f, -1f, 0f);
                    // The position runs along the diagonal and restarts after the reset; frame
                    // 250, for example, gives 50 × 3 = 150 for both x and y.
                    FrameWalk(fx, frame % 200 * 3f, frame % 200 * 3f);
                }
                // GetAllocatedBytesForCurrentThread counts only this thread, so the difference is
                // what this loop allocated here.
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                // Release runs before the check so the pool is handed back even when the
                // allocation check fails.
                fx.Release();
                Check(allocated == 0,
                    $"exit trails: {id} at notch {notch} allocates 0 bytes per frame "
                        + $"while shedding ({allocated} B over 300 frames)");
            }
        }
        // The explicit return ends the test body; FrameWalk below is a local helper reachable only
        // from inside it.
        return;

        void FrameWalk(ExitTrailFx fx, float x, float y)
        {
            fx.Advance(1f / 60f, x, y, 0f, -1f, 0f);
        }
    }

    private async Task CheckExitTrailShop()
    {
        MotionSettings.ReducedMotion = false;
        // A funded wallet: anything still locked below shows through its coin price.
        FakeEconomy server = new FakeEconomy { Coins = 500 };
        try
        {
            OnlineEconomy.RefreshWallet(null);
            Progress.Instance.ResetProgress();

            ShopPanel shop = new ShopPanel();
            AddChild(shop);
            // The shop list's children are copied once, so the indexes used below stay fixed.
            List<Node> rows = [.. ShopList(shop).GetChildren()];
            string trailsHeader = ShopPanel.LooksHeader("Exit Trails");
            // FindIndex yields -1 when no header matches, and the trailsAt > 0 check below turns
            // that into a failed check.
            int trailsAt = rows.FindIndex(c => c is ShopSectionHeader h && h.Category == trailsHeader);
            // The group is every ShopEffectRow after the header, up to the first child of another
            // type, such as the next header.
            List<ShopEffectRow> trailRows =
                [.. rows.Skip(trailsAt + 1).TakeWhile(c => c is ShopEffectRow).Cast<ShopEffectRow>()];
            // GridOnly rows are dropped, so exitRows holds just the purchasable trails, in shop
            // order.
            List<ShopEffectRow> exitRows = [.. trailRows.Where(r => !r.Effect.GridOnly)];

            // None owned: the group, Solar Crown included, stays hidden.
            Check(trailsAt > 0 && !((Control)rows[trailsAt]).Visible
                    && trailRows.All(r => !r.Visible)
                    && trailRows.Count(r => r.Effect.GridOnly) == 1,
                "exit trails shop: none owned, the Your exit trails group (Solar Crown included) is hidden");
            Check(exitRows.Select(r => r.Effect.Id).SequenceEqual(ExitTrailIds)
                    && exitRows.All(r => r.Effect.PriceCoins == ExitTrailPrice(r.Effect.Id)),
                "exit trails shop: the group holds a real effect row per trail");
            // Every effect row before the trails header must have no Trail, so trails appear only
            // in their own group.
            Check(rows.TakeWhile(c => c is not ShopSectionHeader h || h.Category != trailsHeader)
                    .OfType<ShopEffectRow>()
                    .All(r => r.Effect.Trail == null),
                "exit trails shop: the effects group keeps only the wakes");
            // Pressing the first row while nothing is owned must neither call purchase on the
            // server nor mark the effect owned.
            exitRows[0].GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
            Check(server.CountCalls("purchase") == 0
                    && !Cosmetics.Instance.IsEffectOwned(exitRows[0].Effect.Id),
                "exit trails shop: an unowned trail's row sells nothing");

            // Owned (bought in the Arrow Grid or with coins), each shows and taps in free.
            foreach (ShopEffectRow row in exitRows)
                server.Owned["effect:" + row.Effect.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Refreshing the wallet pulls the new ownership into the client, so the rows can turn
            // visible.
            OnlineEconomy.RefreshWallet(null);
            Check(((Control)rows[trailsAt]).Visible && exitRows.All(r => r.Visible),
                "exit trails shop: owned (bought in the Arrow Grid), every trail shows");

            // At a real desktop scale every trail's name clears its row's Preview label,
            // and each one's swatch draws that trail.
            Window window = GetWindow();
            float oldScale = window.ContentScaleFactor;
            // A scale of 1 measures layout at desktop size, and three process frames give the
            // controls time to lay out.
            window.ContentScaleFactor = 1f;
            for (int frame = 0; frame < 3; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            foreach (ShopEffectRow row in exitRows)
            {
                // The name's end is taken as 92 px plus its SemiBold heading width; a name 150 px
                // wide ends at 242, so the Preview slot must start past 250.
                float nameEnd = 92 + UiType
                    .SemiBold.GetStringSize(row.Effect.Name, HorizontalAlignment.Left, -1,
                        UiType.Heading).X;
                Check(row.Size.X > 0 && nameEnd + 8 < row.PreviewSlot.Position.X,
                    $"exit trails shop: {row.Effect.Name} (name ends {nameEnd:0}) clears its "
                        + $"Preview label (starts {row.PreviewSlot.Position.X:0})");
            }
            // The saved scale is put back so later tests lay out at the window's normal factor.
            window.ContentScaleFactor = oldScale;

            Check(exitRows.All(r => r.SwatchFxForTest?.Style == r.Effect.Trail),
                "exit trails shop: every trail row's swatch draws its own trail");

            foreach (ShopEffectRow row in exitRows)
            {
                // Each tap must equip that row's effect for free, shown by the wallet still
                // holding 500 coins.
                row.GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
                Check(Cosmetics.Instance.EquippedEffectId == row.Effect.Id
                        && server.Coins == 500,
                    $"exit trails shop: a tap on {row.Effect.Name} wears it, free");
            }
            // One effect at a time: the last one tapped is the one worn.
            Check(exitRows.Count == 0
                    || Cosmetics.Instance.EquippedEffectId == ExitTrailIds[^1],
                "exit trails shop: the last trail tapped is the one worn (one effect at a time)");

            // After the shop is queued for freeing, cosmetics, progress and economy caches are
            // cleared so the next test starts clean.
            shop.QueueFree();
            Cosmetics.Instance.ResetAll();
            Cosmetics.Instance.ApplyServerOwned([]);
            Progress.Instance.ResetProgress();
            ResetEconomyCaches();
        }
        finally
        {
            // Disposing in finally releases the fake server even if a step above throws.
            server?.Dispose();
        }
    }

    /// <summary>
    /// Every desktop export preset keeps the tests, the archive and the IAP plugin out of
    /// the build.
    /// </summary>
    private void CheckExportFilters()
    {
        ConfigFile presets = new ConfigFile();
        Check(presets.Load(ExportPresetsPath) == Error.Ok,
            $"export filters: {ExportPresetsPath} loads");
        int desktopPresets = 0;
        foreach (string section in presets.GetSections())
        {
            // Only preset sections themselves are read; their ".options" companions are skipped.
            if (!section.StartsWith("preset.") || section.EndsWith(".options"))
                continue;
            string platform = (string)presets.GetValue(section, "platform", "");
            // Any other platform is skipped and does not count toward the three desktop presets.
            if (platform != "Windows Desktop" && platform != "Linux" && platform != "macOS")
                continue;
            desktopPresets++;
            string exclude = (string)presets.GetValue(section, "exclude_filter", "");
            // Contains is a substring test, so each pattern only has to appear somewhere in the
            // exclude_filter string.
            foreach (string required in new[] { "tests/*", "archive/*", "addons/godot-iap/*" })
                Check(exclude.Contains(required),
                    $"export filters: {platform} preset excludes {required} ({exclude})");
        }
        Check(desktopPresets >= 3,
            $"export filters: Windows, Linux and macOS presets found ({desktopPresets})");
    }

    /// <summary>
    /// The fail shield offer: a close loss with one or two routes left and a hit roll, at most
    /// once per game day; its toast fits the toast rule.
    /// </summary>
    private void CheckFailShieldOffer()
    {
        Progress progress = Progress.Instance;
        const string toast = "A shield would've saved this board"; // ToastRule.IsAllowed, six words
        DateTime noon = new DateTime(2026, 3, 1, 18, 0, 0, DateTimeKind.Utc);
        // Both days come from GameDay.Today, so today and tomorrow follow the game day boundary
        // rather than the calendar.
        DateTime today = GameDay.Today(noon);
        DateTime tomorrow = GameDay.Today(noon.AddDays(1));

        Check(!progress.ShieldOfferShownToday(today)
                && LevelScene.OffersFailShield(2, 0.1, progress.ShieldOfferShownToday(today),
                    hasShield: false)
                && LevelScene.OffersFailShield(1, 0.1, progress.ShieldOfferShownToday(today),
                    hasShield: false),
            "fail shield: a close loss (1–2 routes left), a hit roll, not shown today → offer shown");
        // One offer a day, however many boards are lost after the first one closes.
        progress.MarkShieldOfferShown(today);
        Check(progress.ShieldOfferShownToday(today)
                && !LevelScene.OffersFailShield(1, 0.1, progress.ShieldOfferShownToday(today),
                    hasShield: false),
            "fail shield: a close loss after it already showed today → not shown again");
        Check(!progress.ShieldOfferShownToday(tomorrow)
                && LevelScene.OffersFailShield(1, 0.1, progress.ShieldOfferShownToday(tomorrow),
                    hasShield: false),
            "fail shield: the next game day it may show again");
        // Scarce: most loses give no offer at all, whatever the roll says.
        bool shownFarFromDone = false;
        // Nine combinations, three route counts by three rolls, are folded with |=, so one offer
        // anywhere fails the check.
        foreach (int left in new[] { 3, 4, 10 })
            foreach (double roll in new[] { 0.0, 0.1, 0.9 })
                shownFarFromDone |= LevelScene.OffersFailShield(left, roll, false, hasShield: false);
        Check(!shownFarFromDone,
            "fail shield: a loss with more than 2 routes left never shows the offer, "
                + "whatever the roll");
        // With 0.1 accepted above and 0.9 and 1/3 refused here, the hit threshold lies between 0.1
        // and one third; an owned shield or zero routes left also blocks the offer.
        Check(!LevelScene.OffersFailShield(1, 0.9, false, hasShield: false)
                && !LevelScene.OffersFailShield(1, 1.0 / 3.0, false, hasShield: false)
                && !LevelScene.OffersFailShield(1, 0.1, false, hasShield: true)
                && !LevelScene.OffersFailShield(0, 0.1, false, hasShield: false),
            "fail shield: a missed roll, an owned shield or an empty board shows nothing");
        Check(ToastRule.IsAllowed(toast), $"fail shield: the toast \"{toast}\" fits the "
            + "6-word toast rule");
    }


}
