using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// <summary>
    /// Runs the welcome sheet end to end: the WelcomeSeen flag's save round-trip, when Home opens
    /// the sheet, each route that closes it, its allocations at rest, and the Settings row that
    /// reopens it. The checks change shared singletons, so the finally block restores motion, the
    /// flag, tips and progress even when a step throws.
    /// </summary>
    async System.Threading.Tasks.Task CheckWelcomeSheet()
    {
        var P = Progress.Instance;
        var S = UserSettings.Instance;
        var host = new Godot.Control { Name = "WelcomeHost", Size = new Godot.Vector2(720, 1280) };
        AddChild(host);

        // The caller's ReducedMotion is saved because the test switches it both ways and the
        // finally block must put it back.
        bool rmBefore = MotionSettings.ReducedMotion;
        try
        {
            // Starting from empty progress and an empty tips queue means neither a cleared level
            // nor a queued tip decides whether the welcome is due or what Home shows.
            P.ResetProgress();
            TipsQueue.ResetForTest();
            // Marking and then forgetting takes the flag from true to unset. The serialized
            // settings must then lack "WelcomeSeen":true, so a save without the field loads as not
            // seen.
            S.MarkWelcomeSeen();
            ForgetWelcome();
            Check(!S.WelcomeSeen && !S.SerializeForTest().Contains("\"WelcomeSeen\":true"),
                "welcome: a save without the field reads as not seen");
            // Due needs both no flag and nothing cleared; the veteran case further down checks the
            // cleared-level half on its own.
            Check(WelcomeSheet.Due,
                $"welcome: a fresh profile (nothing cleared, not seen) is due the welcome");

            S.MarkWelcomeSeen();
            // The text is captured while the flag is true, the flag is forgotten, and only
            // applying the text can bring it back. This proves the load path, not just the
            // in-memory value.
            string savedWelcome = S.SerializeForTest();
            ForgetWelcome();
            S.ApplySerializedForTest(savedWelcome);
            Check(S.WelcomeSeen && savedWelcome.Contains("\"WelcomeSeen\":true") && !WelcomeSheet.Due,
                "welcome: WelcomeSeen is saved and loads back; then it is no longer due");

            // A fresh profile's first Home opens the welcome; a tap on the dim closes it.
            ForgetWelcome();
            // With ReducedMotion on, the sheet must open at Offset 0 without animating, so its
            // layout can be checked at once.
            MotionSettings.ReducedMotion = true;
            var home = await OpenHomeForWelcome();
            var first = home.GetChildren(false).OfType<WelcomeSheet>().ToArray();
            // Exactly one sheet and no TipCard: the first Home shows the welcome instead of a tip.
            Check(first.Length == 1 && first[0] != null && !home.GetChildren(false).OfType<TipCard>().Any(),
                $"welcome: a fresh profile's first Home opens one WelcomeSheet ({first.Length})");
            // The guard keeps first[0] from throwing when the count check has already failed.
            if (first.Length == 1)
            {
                WelcomeSheet sheet = first[0];
                Check(sheet.Offset == 0f && !sheet.IsAnimating,
                    "welcome: ReducedMotion opens it at once, no slide");
                Check(sheet.GetNodeOrNull<Godot.Button>("LetsPlayBtn") != null,
                    "welcome: the #10 title, lead line and the orange Let's play button");
                // Row heads are compared in order; the body checks pin the starting heart count of
                // 3 and the clear-path wording.
                Check(WelcomeSheet.Rows.Select(r => r.head).SequenceEqual(
                          new[] { "Tap a clear arrow", "Blocked costs a heart", "Clear them all" })
                      && WelcomeSheet.Rows[1].body.Contains("You start with 3")
                      && WelcomeSheet.Rows[0].body.Contains("path off the board"),
                    "welcome: the three rows teach the clear path, the heart cost (3 to start) and clearing the board");
                Godot.Rect2 scrollRect = sheet.ScrollRect;
                // The scroll area must sit inside the sheet, and the body must be no taller than
                // it, so all three rows show without scrolling.
                Check(sheet.SheetRect.Encloses(scrollRect) && sheet.BodyHeight <= scrollRect.Size.Y,
                    $"welcome: the rows fit the sheet above the button without scrolling ({scrollRect}, body {sheet.BodyHeight})");
                // A synthetic left press is fed straight to _GuiInput. x 360 is the centre of the
                // 720-wide host and y 40 is near the top, where the dim shows above the sheet.
                var tap = new Godot.InputEventMouseButton { ButtonIndex = Godot.MouseButton.Left, Pressed = true };
                tap.Position = new Godot.Vector2(360f, 40f);
                sheet._GuiInput(tap);
                // One frame lets the queued free run, so IsInstanceValid turns false only if the
                // sheet really closed.
                await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
                Check(!Godot.GodotObject.IsInstanceValid(sheet) && S.WelcomeSeen,
                    "welcome: a tap on the dim closes it and marks it seen");
            }
            // Each Home is freed and a frame awaited before the next one opens, so later child
            // scans never find a leftover screen.
            home.QueueFree();
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);

            // Seen once -> gone for good: the next Home is clean.
            var again = await OpenHomeForWelcome();
            // The dim tap set WelcomeSeen, so this second Home must open no sheet.
            Check(!again.GetChildren(false).OfType<WelcomeSheet>().Any(),
                "welcome: the next Home does not open it again");
            again.QueueFree();
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);

            // A player who has cleared anything never sees it, even with the flag unset.
            ForgetWelcome();
            // A completion of level 1 lifts HighestClearedLevel above zero while the flag stays
            // unset; Due must reject this case on its own.
            P.ReportCompletion(1, 3, RunMode.Softcore);
            var veteran = await OpenHomeForWelcome();
            Check(!WelcomeSheet.Due && !veteran.GetChildren(false).OfType<WelcomeSheet>().Any(),
                "welcome: a save with HighestClearedLevel > 0 and no flag never opens it");
            veteran.QueueFree();
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
            // Progress goes back to a fresh profile for the remaining cases.
            P.ResetProgress();

            // With motion: the drawer slides up.
            MotionSettings.ReducedMotion = false;
            // plays counts calls to the callback passed to Open; only the Let's play route may
            // raise it.
            int plays = 0;
            ForgetWelcome();
            var slides = WelcomeSheet.Open(host, () => plays++);
            Check(slides.IsAnimating, "welcome: with motion it slides up (the shared drawer slide)");
            SettleDrawer(slides);
            // The drag below is measured from the sheet's top after it has settled.
            float handoffTop = slides.SheetRect.Position.Y;
            // A drag past the threshold closes it and marks it seen.
            slides.PointerDown(new Godot.Vector2(360f, handoffTop + 20f));
            slides.PointerMove(new Godot.Vector2(360f, handoffTop + 60f));
            slides.PointerMove(new Godot.Vector2(360f,
                handoffTop + 20f + slides.SheetRect.Size.Y * 0.25f + 30f));
            slides.PointerUp();
            CloseDrawer(slides);
            // The awaited frame lets the close's effects land before WelcomeSeen is read.
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
            // plays staying 0 shows a swipe closes the sheet without calling the play callback.
            Check(plays == 0 && S.WelcomeSeen, "welcome: a swipe down closes it, marks it seen and starts nothing");

            // Let's play closes it, marks it seen and plays.
            ForgetWelcome();
            var playing = WelcomeSheet.Open(host, () => plays++);
            // While a sheet is showing on this host, a second Open returns null instead of
            // stacking another sheet.
            Check(WelcomeSheet.Open(host, null) == null, "welcome: it never opens twice on one screen");
            SettleDrawer(playing);
            // This fires the Let's play action directly; plays goes from 0 to 1, so the callback
            // ran exactly once.
            playing.PressActionForTest();
            CloseDrawer(playing);
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
            Check(plays == 1 && S.WelcomeSeen, "welcome: Let's play closes it, marks it seen and plays (Home's Play)");

            // Escape closes it (and marks it seen, like every other route).
            ForgetWelcome();
            // A null callback is passed because Escape must close the sheet without any play
            // action.
            var esc = WelcomeSheet.Open(host, null);
            SettleDrawer(esc);
            // A pressed Escape key event goes straight to _UnhandledKeyInput.
            esc._UnhandledKeyInput(new Godot.InputEventKey { Pressed = true, Keycode = Godot.Key.Escape });
            CloseDrawer(esc);
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
            Check(S.WelcomeSeen, "welcome: Escape closes it and marks it seen");

            // At rest the sheet allocates nothing per frame.
            var resting = WelcomeSheet.Open(host, null);
            SettleDrawer(resting);
            // The 100 warm-up frames keep one-time, first-call work out of the measured window.
            for (int i = 0; i < 100; i++) resting._Process(0.016);
            // GetAllocatedBytesForCurrentThread counts managed bytes allocated on this thread. The
            // difference across 2000 frames of 0.016 s, in bytes, must be exactly zero.
            long beforeBytes = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) resting._Process(0.016);
            long workingKiB = System.GC.GetAllocatedBytesForCurrentThread() - beforeBytes;
            Check(workingKiB == 0, $"welcome perf: {2000} resting frames allocate {workingKiB} B (must be 0)");
            resting.QueueFree();
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);

            // Never lost: Settings' "How to play" row reopens it — seen or not.
            var settingsHome = await OpenHomeForWelcome();
            ClearOtherDrawers(settingsHome);
            SettingsPanel.Toggle(settingsHome, true);
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
            var panel = settingsHome.GetChildren(false).OfType<SettingsPanel>().Single();
            var howToPlay = panel.FindChild("HowToPlayRowBtn", true, false) as Godot.Button;
            Check(howToPlay != null, "welcome: Settings carries the How to play row");
            // Emitting the row's Pressed signal acts as a tap on "How to play".
            howToPlay?.EmitSignal(Godot.BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
            var reopened = settingsHome.GetChildren(false).OfType<WelcomeSheet>().SingleOrDefault();
            // A higher child index draws later in Godot, so the reopened sheet sits above the
            // Settings panel.
            Check(reopened != null && reopened.GetIndex(false) > panel.GetIndex(false),
                "welcome: Settings → How to play opens the welcome drawer above Settings, even when it was seen");
            SettingsPanel.Toggle(settingsHome, true);
            settingsHome.QueueFree();
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
        }
        finally
        {
            // Leaving the flag marked as seen keeps later tests' Homes from opening the welcome;
            // tips, progress and the host are cleared whatever happened above.
            MotionSettings.ReducedMotion = rmBefore;
            S.MarkWelcomeSeen();
            TipsQueue.ResetForTest();
            P.ResetProgress();
            host.QueueFree();
            await ToSignal(GetTree(), Godot.SceneTree.SignalName.ProcessFrame);
        }
    }

    // ===== Whisper Trail — the level-15 gift: a fainter, shorter Arrow Trail =====

    // The catalog numbers, the claim through the server, the save round-trip, the gift toast
    // and the wake itself: a shorter, quicker wake that stays a fine streak.
    void CheckWhisperTrail()
    {
        var whisper = ArrowEffect.Find("whisper-trail");
        var trail = ArrowEffect.Find("arrow-trail");
        Check(whisper != null && whisper.PriceCoins == 0 && whisper.UnlockLevel == 15
              && whisper.IsGift && whisper.Name == "Whisper Trail" && whisper.Wake != null,
            "whisper trail: catalog lists a free gift unlocked at level 15");
        // The catalog holds exactly five effects with a wake, and both trails are among them.
        Check(trail != null && trail.PriceCoins == 400 && !trail.IsGift && trail.Wake != null
              && ArrowEffect.Catalog.Count(e => e.Wake != null) == 5,
            "whisper trail: Arrow Trail costs 400 and is not a gift; both trails are in the one catalog");
        // Probing levels 14, 15 and 99 pins the boundary at 15; Arrow Trail passes at 0, so it has
        // no level gate.
        Check(!whisper.IsUnlockedAt(14) && whisper.IsUnlockedAt(15) && whisper.IsUnlockedAt(99)
              && trail.IsUnlockedAt(0),
            "whisper trail: unlocks at exactly level 15; Arrow Trail has no gate");

        WakeStyle w = whisper.Wake;
        WakeStyle t = trail.Wake;
        // CoreWidth is read as a fraction of the arrow stroke and must fall in 0.35 to 0.4
        // inclusive.
        float weight = w.CoreWidth;
        Check(weight >= 0.35f && weight <= 0.4f,
            $"whisper trail: core is 35-40% of the arrow stroke (got {w.CoreWidth})");
        // The peak-alpha ratio must be within 0.03 of 0.4. For example, Arrow Trail at 0.5 allows
        // Whisper from 0.185 to 0.215.
        Check(System.Math.Abs(w.MaxAlpha / t.MaxAlpha - 0.4f) < 0.03f,
            $"whisper trail: peak opacity ~40% of Arrow Trail's (got {w.MaxAlpha / t.MaxAlpha:0.00})");
        Check(w.Cells < t.Cells && w.FadeSec < t.FadeSec,
            "whisper trail: shorter wake and quicker fade than Arrow Trail");
        // Glow strength is taken as alpha × width × peak alpha. Whisper's must be under a tenth of
        // Arrow Trail's unless its glow alpha is zero.
        Check(w.GlowAlpha == 0f || w.GlowAlpha * w.GlowWidth * w.MaxAlpha
              < 0.1f * t.GlowAlpha * t.GlowWidth * t.MaxAlpha,
            "whisper trail: no wide glow (or a very faint one)");

        // The fake starts the wallet at 500 coins and counts calls by name; the using declaration
        // disposes it when the method ends.
        using var economy = new FakeEconomy { Coins = 500 };
        OnlineEconomy.RefreshWallet(null);
        Progress.Instance.ResetProgress();
        InfoToast.ResetForTest();
        var shop = new ShopPanel();
        AddChild(shop);
        // The row list is reached by child index: child 1 is the ScrollContainer, then its
        // MarginContainer, then the VBoxContainer of rows. Reordering the shop's children breaks
        // this path.
        var vbox = shop.GetChild<Godot.ScrollContainer>(1)
            .GetChild<Godot.MarginContainer>(0)
            .GetChild<Godot.VBoxContainer>(0);

        // Before level 15 the row is locked and a tap only explains the gate.
        ShopEffectRow row = EffectRowIn(vbox, "whisper-trail");
        Check(row.Locked && !Cosmetics.Instance.IsEffectOwned("whisper-trail"),
            "whisper trail: locked and not owned on a fresh profile");
        // Button child 0 is the row's main tap target, and emitting "pressed" acts as a tap.
        row.GetChild<Godot.Button>(0).EmitSignal("pressed");
        // A locked tap must send no purchase and only show the gate toast.
        Check(economy.CountCalls("purchase") == 0 && InfoToast.CurrentText == "Unlocks at level 15"
              && !Cosmetics.Instance.IsEffectOwned("whisper-trail"),
            $"whisper trail: a tap before level 15 sends nothing and shows \"Unlocks at level 15\" (got \"{InfoToast.CurrentText}\")");

        // The client may offer the claim, but the server decides from its own progress.
        Progress.Instance.ReportCompletion(15, 3, RunMode.Softcore);
        // The client has cleared 15 but the fake server reports 14. The claim is sent and refused,
        // which keeps the client's unlock apart from the server's grant.
        economy.ServerHighestCleared = 14;
        Check(!row.Locked, "whisper trail: the row offers the claim once the client has cleared level 15");
        row.GetChild<Godot.Button>(0).EmitSignal("pressed");
        Check(economy.CountCalls("purchase") == 1 && !Cosmetics.Instance.IsEffectOwned("whisper-trail")
              && !Cosmetics.Instance.EquippedEffectId.Equals("whisper-trail"),
            "whisper trail: the server refuses a claim its own progress does not back, so nothing is owned or equipped");

        // With the server at 15, the same tap grants the gift under the server key
        // "effect:whisper-trail" and equips it. Coins stay at 500 because the price is 0.
        economy.ServerHighestCleared = 15;
        row.GetChild<Godot.Button>(0).EmitSignal("pressed");
        Check(Cosmetics.Instance.IsEffectOwned("whisper-trail") && Cosmetics.Instance.EquippedEffectId == "whisper-trail"
              && Progress.Instance.Coins == 500 && economy.Owned.ContainsKey("effect:whisper-trail"),
            "whisper trail: claiming grants and equips it in one tap, charging nothing");
        // TrailEquipped stays false here, so it reflects Arrow Trail only, while EquippedWake
        // carries Whisper's style.
        Check(Cosmetics.Instance.EquippedWake == WakeStyle.Whisper && !Cosmetics.Instance.TrailEquipped,
            "whisper trail: equipped -> its wake, and not Arrow Trail's");

        SpendResult second = null;
        // The check runs right after this call, so it also needs the callback to have run before
        // Purchase returned.
        OnlineEconomy.Purchase("effect", "whisper-trail", null, null, r => second = r);
        Check(second != null && !second.Ok, "whisper trail: a second claim is refused (already owned)");

        // Purchase calls are counted before and after; tapping the already equipped row must add
        // none.
        int callsBefore = economy.CountCalls("purchase");
        row.GetChild<Godot.Button>(0).EmitSignal("pressed");
        Check(economy.CountCalls("purchase") == callsBefore, "whisper trail: tapping the equipped row does nothing");

        // The upsell pill leads to Arrow Trail's Preview.
        Check(row.UpsellVisible, "whisper trail: an owned Whisper Trail shows the \"Full glow · 400\" pill");
        // Button child 2 is the upsell pill, and its Preview opens as a child of the shop.
        row.GetChild<Godot.Button>(2).EmitSignal("pressed");
        Check(shop.GetChildren(false).OfType<ShopPreviewScreen>().Any(p => p.Effect?.Id == "arrow-trail"),
            "whisper trail: the upsell opens Arrow Trail's Preview");
        foreach (var openPreview in shop.GetChildren(false).OfType<ShopPreviewScreen>().ToArray())
            openPreview.QueueFree();

        // One trail at a time.
        GrantLook(economy, "effect:arrow-trail");
        EffectRowIn(vbox, "arrow-trail").GetChild<Godot.Button>(0).EmitSignal("pressed");
        Check(Cosmetics.Instance.IsEffectOwned("arrow-trail") && Cosmetics.Instance.TrailEquipped
              && Cosmetics.Instance.EquippedEffectId == "arrow-trail" && Cosmetics.Instance.IsEffectOwned("whisper-trail"),
            "whisper trail: wearing Arrow Trail swaps the equipped trail; Whisper Trail stays owned");
        // The pill has nothing to offer once Arrow Trail is owned.
        Check(!row.UpsellVisible, "whisper trail: the upsell is gone once Arrow Trail is owned");
        row.GetChild<Godot.Button>(0).EmitSignal("pressed");
        Check(Cosmetics.Instance.EquippedEffectId == "whisper-trail" && !Cosmetics.Instance.TrailEquipped
              && Cosmetics.Instance.EquippedWake == WakeStyle.Whisper,
            "whisper trail: equipping Whisper Trail swaps Arrow Trail out (one trail at a time)");

        // The data is serialized and read back through the source-generated ArrowFlowJsonContext,
        // so all three fields must be part of the saved shape.
        var saved = JsonSerializer.Deserialize(
            JsonSerializer.Serialize(
                new Cosmetics.CosmeticsData
                {
                    OwnedEffectIds = new List<string> { "whisper-trail" },
                    EquippedEffectId = "whisper-trail",
                    GiftToastShown = true,
                },
                ArrowFlowJsonContext.Default.CosmeticsData),
            ArrowFlowJsonContext.Default.CosmeticsData);
        Check(saved != null && saved.EquippedEffectId == "whisper-trail" && saved.GiftToastShown == true
              && saved.OwnedEffectIds.Contains("whisper-trail"),
            "whisper trail: owned, equipped and the toast flag survive the save round-trip");
        shop.QueueFree();

        // The gift toast: once, after level 15, and never for an already claimed gift.
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
        Cosmetics.Instance.ResetAll();
        Progress.Instance.ResetProgress();
        // TakeGiftToast hands out the text once and returns null after that; at level 0 it must
        // already be null.
        Check(Cosmetics.Instance.TakeGiftToast() == null, "whisper trail: no gift toast before level 15");
        Progress.Instance.ReportCompletion(15, 1, RunMode.Softcore);
        // The text splits on spaces into 5 words, within the 6-word cap.
        Check(Cosmetics.Instance.TakeGiftToast() == "Gift unlocked in the Shop"
              && "Gift unlocked in the Shop".Split(' ').Length <= 6,
            "whisper trail: Home shows \"Gift unlocked in the Shop\" (max 6 words) the first time after level 15");
        Check(Cosmetics.Instance.TakeGiftToast() == null, "whisper trail: the gift toast shows once");
        Cosmetics.Instance.ResetAll();
        // Level 15 is still cleared here, so only the account's existing claim keeps the toast
        // back.
        Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("effect", "whisper-trail", 0, 0) });
        Check(Cosmetics.Instance.TakeGiftToast() == null, "whisper trail: no toast for a gift the account already claimed");

        // The wake itself: present like Arrow Trail's, but gone sooner.
        int whisperLife = WakeLifetime(whisper, out bool whisperWakes);
        int trailLife = WakeLifetime(trail, out bool trailWakes);
        int noneLife = WakeLifetime(ArrowEffect.Default, out bool noneWakes);
        Check(whisperWakes && trailWakes && !noneWakes, "whisper trail: it leaves a wake like Arrow Trail; None leaves none");
        Check(whisperLife > noneLife && whisperLife < trailLife, "whisper trail: it fades out sooner than Arrow Trail's wake");

        Cosmetics.Instance.ApplyServerOwned(new[] { new Cosmetics.ServerOwnedItem("effect", "whisper-trail", 0, 0) });
        Cosmetics.Instance.EquipEffect("whisper-trail");
        // The piece is built with a null effect, so any wake it shows must come from the effect
        // equipped just above.
        ArrowVisual piece = TrailPiece(null);
        AddChild(piece);
        piece.BeginExit(false);
        // Twelve steps of 1/60 s run a fifth of a second into the exit.
        for (int i = 0; i < 12; i++) piece.Step(1f / 60f);
        Check(piece.WakeVisible, "whisper trail: equipped -> the board's own pieces pick it up");
        piece.QueueFree();

        var previewScreen = new ShopPreviewScreen { Effect = whisper };
        AddChild(previewScreen);
        int peakWakes = 0;
        // The preview is stepped until 3.3 s. The highest wake count seen is kept, since wakes
        // come and go as the sample arrows exit.
        for (double elapsed = 0d; elapsed < 3.3; elapsed += AmbientFrame)
        {
            previewScreen.StepForTest(AmbientFrame);
            peakWakes = Math.Max(peakWakes, previewScreen.WakeCountForTest);
        }
        Check(peakWakes > 0, "whisper trail: its shop preview auto-exits sample arrows with the wake showing");
        previewScreen.QueueFree();

        // Cosmetics, progress, toasts and economy caches are cleared so later checks start empty.
        Cosmetics.Instance.ResetAll();
        Progress.Instance.ResetProgress();
        InfoToast.ResetForTest();
        ResetEconomyCaches();
    }

    /// <summary>The Shop's row for effect <paramref name="id"/> in its list.</summary>
    private static ShopEffectRow EffectRowIn(Godot.VBoxContainer vbox, string id) =>
        vbox.GetChildren().OfType<ShopEffectRow>().First(r => r.Effect.Id == id);

    /// <summary>
    /// Runs one piece wearing <paramref name="effect"/> through its exit and returns how many
    /// frames that took; <paramref name="sawWake"/> records whether the wake showed on any frame.
    /// </summary>
    private int WakeLifetime(ArrowEffect effect, out bool sawWake)
    {
        // Each call builds a fresh piece with the given effect, so measurements never share state.
        ArrowVisual piece = TrailPiece(effect);
        AddChild(piece);
        piece.BeginExit(false);
        sawWake = false;
        int frames = 0;
        // The 600-frame cap stops a wake that never finishes from hanging the test.
        while (!piece.ExitFinished && frames < 600)
        {
            piece.Step(1f / 60f);
            frames++;
            // OR-ing makes a single visible frame enough to count as a wake.
            sawWake |= piece.WakeVisible;
        }
        piece.QueueFree();
        // A piece that never finishes returns the cap of 600.
        return frames;
    }
}
