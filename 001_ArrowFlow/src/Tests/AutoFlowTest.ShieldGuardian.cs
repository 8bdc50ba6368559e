/*
 * Holds in-engine UI and economy checks for the test node. They cover the rename field's shortcut
 * into the Shop, the shield crest's colour, raster size, HUD drawing, break flight and allocation,
 * the Shop's moving backdrop, and a driver that runs the Shop grid checks in turn. Each async
 * check builds real nodes under the test node, waits frames so the engine lays out and draws, and
 * reports through Check. Global settings such as Reduced Motion, the palette, the icon scale,
 * economy caches and cosmetics are set at the start and put back at the end, mostly in finally
 * blocks, so later checks start from known values.
 */
using System;
using System.Linq;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{

    /// <summary>
    /// Starts with a pure check of the hint text, then drives the real edit screen against a fake
    /// economy: no Name Change held, a tap opens the Shop on the Name Change card, buying and
    /// closing arms the field, and a second tap opens nothing. Cleanup of caches runs inside the
    /// try; the finally block only disposes the fake.
    /// </summary>
    private async System.Threading.Tasks.Task CheckNameFieldShortcut()
    {
        // One timestamp serves as both the clock's time and the "now" argument, so the two cannot
        // drift apart between calls.
        var now = DateTime.UtcNow;
        Check(EditProfileScreen.NameLineText(
                new NameChangeClock(false, 0, now), 0, now) == "",
            "name field: no Name Change shows no hint line under the field");

        // The fake starts with 700 coins, no Name Changes and no free rename window. The screen
        // therefore starts in NeedToken, and the later buy has coins to spend.
        var server = new FakeEconomy
        {
            Coins = 700,
            NameChanges = 0,
            NameFree = false,
            NameFloorMs = 0,
        };
        try
        {
            // A test that runs before ours left cooldown deadlines cached;
            // the screen reads those first and would show a clock we did
            // not arrange here. Drop the cache so the screen asks our fake.
            OnlineEconomy.RefreshWallet();
            // A fixed 720 by 1280 parent gives the edit screen a definite portrait size to lay out
            // in.
            var host = new Control { Size = new Vector2(720, 1280) };
            AddChild(host);
            var edit = new EditProfileScreen();
            host.AddChild(edit);
            // Two frames let layout and deferred work settle before the screen's state is read.
            await WaitFrames(2);

            // Blind rename: no free window, no Name Change — nobody may
            // type a name the server would tell them to pay for.
            Check(edit.NameState == EditProfileScreen.RenameState.NeedToken
                    && !edit.NameInput.Editable
                    && edit.NameLine == "",
                "name field: with no Name Change the field is not typed into and no hint shows");

            // The press is aimed 30 px in from the field's bottom-right corner, the spot the
            // assertion below calls the pencil.
            var tap = new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = true,
                Position = edit.NameInput.Size - new Vector2(30, 30),
            };
            // Emitting GuiInput hands the event straight to the field's handlers, skipping the
            // viewport's hit testing.
            edit.NameInput.EmitSignal(Control.SignalName.GuiInput, tap);
            await WaitFrames(2);

            // The Shop is looked for as a direct child of the edit screen. FirstOrDefault yields
            // null when none opened, so the check below reports a failure instead of throwing.
            var shop = edit.GetChildren(false).OfType<ShopPanel>().FirstOrDefault();
            // FocusIndex must equal the strip's slot for "name_change", and FocusAlpha above zero
            // shows that slot is highlighted.
            int nameIdx = ShopStockStrip.IndexOf("name_change");
            Button card = shop == null ? null : StockButton(shop, Consumable.NameChange);
            Check(shop != null && card != null
                    && shop.Strip.FocusIndex == nameIdx
                    && shop.Strip.FocusAlpha > 0f,
                "name field: a tap on the pencil opens the Shop on its Name Change card");

            // Buy it from the shortcut and come back: with a Name Change
            // held, the screen turns the field onto itself.
            card.EmitSignal("pressed");
            // The count is expected to be exactly 1 because the fake started with 0 Name Changes.
            await WaitFrames(2);
            Check(Progress.Instance.NameChangeCount == 1,
                "name field: the Name Change bought from the shortcut lands");

            // Freeing the Shop is how the test returns to the edit screen, which is then expected
            // to arm and focus the field on its own.
            shop.QueueFree();
            await WaitFrames(2);
            Check(edit.NameInput.Editable
                    && edit.NameInput.HasFocus()
                    && edit.NameState == EditProfileScreen.RenameState.Token,
                "name field: back from the Shop with a Name Change, the field is editable and focused");

            // The armed field ignores taps: the tap handler must not
            // reopen the Shop once a Name Change is held.
            edit.NameInput.ReleaseFocus();
            // The same tap event is reused, so it hits the same spot that opened the Shop before.
            edit.NameInput.EmitSignal(Control.SignalName.GuiInput, tap);
            await WaitFrames(2);
            // Shops already queued for freeing are ignored, so only a newly opened one fails this
            // check.
            Check(edit.NameInput.Editable
                    && !edit.GetChildren(false).OfType<ShopPanel>()
                        .Any(s => !s.IsQueuedForDeletion()),
                "name field: with a Name Change a tap opens no Shop");

            // Clears the cached name clock, zeroes the fake's count, then refreshes the wallet and
            // resets caches, so later checks do not inherit this test's Name Change.
            host.QueueFree();
            OnlineEconomy.NameClock = null;
            server.NameChanges = 0;
            OnlineEconomy.RefreshWallet();
            ResetEconomyCaches();
            await WaitFrames(1);
        }
        finally
        {
            // Dispose runs even when a step above throws, so the fake never outlives this check.
            server?.Dispose();
        }
    }
    #region Shop works on the grid (v1.42.0 §18)

    /// <summary>Euclidean distance between two colours after a colour-vision
    /// simulation, in RGB space.</summary>
    private static float DichromatDistance(Color a, Color b, float[] m)
    {
        // Multiplies the colour's RGB, taken as a column vector, by the row-major 3×3 matrix;
        // alpha is ignored. With an identity matrix the colour comes back unchanged, and black
        // against white then gives sqrt(3) ≈ 1.73.
        static (float R, float G, float B) Apply(Color c, float[] m) => (
            m[0] * c.R + m[1] * c.G + m[2] * c.B,
            m[3] * c.R + m[4] * c.G + m[5] * c.B,
            m[6] * c.R + m[7] * c.G + m[8] * c.B);
        var (ar, ag, ab) = Apply(a, m);
        var (br, bg, bb) = Apply(b, m);
        // Nothing is clamped, so simulated channels may fall outside 0–1 and the distance is
        // measured on those raw values.
        return Mathf.Sqrt((ar - br) * (ar - br) + (ag - bg) * (ag - bg)
                          + (ab - bb) * (ab - bb));
    }

    /// <summary>
    /// Six sections: the crest colour in both palettes, the vector asset's raster size and pixel
    /// mix, the HUD drawing it only on a held shield, the 0.45 s break and its Reduced Motion form,
    /// zero allocation on the frame path, and the Shop row and Season Pass reward drawing it too.
    /// An engine logger collects any error raised along the way.
    /// </summary>
    private async System.Threading.Tasks.Task CheckShieldGuardian()
    {
        // The caller's Reduced Motion and palette are saved so the finally block can put them back
        // whatever fails.
        bool reducedBefore = MotionSettings.ReducedMotion;
        bool darkBefore = RouteStyle.IsDark;
        // Any engine error logged while the crest draws is counted; the final check requires the
        // count to be zero.
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        try
        {
            // Fixing the icon scale at 1 makes texture sizes predictable; the finally block sets
            // it to 0.
            Icons.ScaleOverrideForTest = 1f;
            MotionSettings.ReducedMotion = false;

            // ---- 1. Colour ------------------------------------------
            var gold = new Color("#FFB621"); // the coin gold
            foreach (bool dark in new[] { true, false })
            {
                // Swapping the palette changes what RouteStyle returns, so the same checks run
                // against dark and then light colours.
                RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";
                var fill = RouteStyle.ShieldGuardian;
                var page = dark ? RouteStyleDark.Background
                                : RouteStyleLight.Background;

                // A warm gold: a touch more orange than the coin gold and
                // the league gold.
                float hue = fill.H;
                // Godot's Color.H runs 0–1, so 0.07–0.12 is about 25°–43°, and S above 0.6 rules
                // out a washed-out yellow.
                Check(hue > 0.07f && hue < 0.12f && fill.S > 0.6f,
                    $"shield crest ({theme}): the fill is a warm gold (hue {fill.H * 360:0}°)");
                // A hue at least 0.01 (3.6°) below both golds means more towards orange. Exact
                // equality with either gold is rejected separately.
                Check(hue < gold.H - 0.01f && fill.H < RouteStyle.LeagueGold.H - 0.01f
                      && fill != gold && fill != RouteStyle.LeagueGold,
                    $"shield crest ({theme}): warmer than the coin gold and the ladder gold ({fill.H * 360:0}° vs {gold.H * 360:0}° / {RouteStyle.LeagueGold.H * 360:0}°)");

                // At least 3:1 against the page itself — WCAG 2.1 1.4.11
                // is what makes a non-text element visible at all.
                Check(Contrast(fill, page) >= 3.0f,
                    $"shield crest ({theme}): the fill is at least 3:1 on the background ({Contrast(fill, page):0.00}:1)");

                // The arrow and rim stand out on the fill.
                Check(Contrast(fill, RouteStyle.ShieldGuardianRim) >= 3.0f,
                    $"shield crest ({theme}): the arrow and rim stand out on the fill ({Contrast(fill, RouteStyle.ShieldGuardianRim):0.00}:1)");

                // Each kind of colour blindness still tells the crest
                // from the blue hearts.
                foreach (var (name, m) in Dichromats)
                {
                    // Both colours pass through the same simulation matrix. The resulting RGB
                    // distance must exceed 0.25 for each of the three dichromacies in the table.
                    float dist = DichromatDistance(fill, RouteStyle.Droplet, m);
                    Check(dist > 0.25f,
                        $"shield crest ({theme}): a {name} player still tells the gold crest from the blue hearts (distance {dist:0.00})");
                }
            }

            // ---- 2. Presentation: vector crest, per-theme ------------
            foreach (bool dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";

                // The asset rasterizes at the device's own scale.
                foreach (float scale in new[] { 1.0f, 1.5f })
                {
                    // With scale 1.5 the wanted width is 25 × 1.5 = 37.5. MathF.Round rounds
                    // halves to even, so that gives 38 px.
                    Icons.ScaleOverrideForTest = scale;
                    var tex = HeartsBar.ShieldCrestTex(25f);
                    int px = (int)MathF.Round(25 * scale);
                    Check(tex != null && tex.GetWidth() == px,
                        $"shield crest ({theme} {scale}x): the asset rasterizes at the device size ({tex?.GetWidth()} px, want {px})");
                }
                // Scale goes back to 1 so the next texture is exactly 96 px and the 96×96 loops
                // below cover all of it.
                Icons.ScaleOverrideForTest = 1f;

                // The outline reads in both themes: gold body + dark rim +
                // dark arrow ink, counted on the 96 px crest.
                var shot = HeartsBar.ShieldCrestTex(96);
                var image = shot.GetImage();
                // Converting to Rgba8 gives GetPixel one known format, whatever format the texture
                // was stored in.
                image.Convert(Image.Format.Rgba8);
                int goldPixels = 0, dark96 = 0;
                for (int y = 0; y < 96; y++)
                {
                    for (int x = 0; x < 96; x++)
                    {
                        var pix = image.GetPixel(x, y);
                        // Pixels under 0.9 alpha, the transparent surround and the soft edge,
                        // count as neither gold nor dark.
                        if (pix.A < 0.9f) continue;
                        float h = pix.H;  // warm hue: the true gold, nothing else
                        // Gold means a hue window slightly wider than the fill check, saturation
                        // above 0.35, and brightness within 0.05 of the fill's. A gold pixel is
                        // never also counted as dark.
                        if (h > 0.06f && h < 0.13f && pix.S > 0.35f && pix.V > RouteStyle.ShieldGuardian.V - 0.05f) { goldPixels++; continue; }
                        if (pix.V < RouteStyle.ShieldGuardianRim.V + 0.08f) dark96++;
                    }
                }
                // Of the 9,216 pixels, more than 2,500 (about 27%) must be gold and more than 600
                // (about 6.5%) dark.
                Check(goldPixels > 2500 && dark96 > 600,
                    $"shield crest ({theme}): the 96 px crest is a gold body with a dark rim + arrow ({goldPixels} gold, {dark96} dark pixels)");
            }

            // ---- 3. HUD: the crest on the protected heart, cheap ----
            RouteStyle.ApplyPalette(true);
            // The probe bar is used for its counters: ShieldedHearts and BreakingForTest here, and
            // Frames, FrameDelta and Allocated in the performance section.
            var bar = new HeartsBarDrawProbe { Size = new Vector2(300, 60) };
            AddChild(bar);
            // Cap and count are both 3: a full row of three hearts with no shield yet.
            bar.SetCap(3);
            bar.Set(3);
            await WaitFrames(2);
            // Each call builds a fresh CrestProbe and awaits its own paint, so each count reflects
            // only the bar's state at that moment.
            System.Threading.Tasks.Task<int> CrestDrawsAfterPaint() => new CrestProbe { owner = this, bar = bar }.CountCrestDraws();
            int plain = await CrestDrawsAfterPaint();
            Check(plain == 0, "shield crest HUD: no shield, no crest");

            // A held shield: the bar itself draws the crest on one heart.
            bar.SetShields(1);
            int paints = await CrestDrawsAfterPaint();
            Check(paints >= 1,
                "shield crest HUD: a held shield draws the crest on the protected heart");
            // A child count of zero shows the crest is painted by the bar's own draw, not added as
            // a node.
            Check(bar.ShieldedHearts == 1 && bar.GetChildCount(false) == 0,
                "shield crest HUD: one heart wears it, drawn by the bar itself (no extra node)");

            // ---- 4. The break: 0.45 s, link-free, reduced-safe ------
            // A hard ceiling on the break's length.
            Check(HeartsBar.AbsorbDurationSec <= 0.45f + 1e-6f,
                $"shield crest break: lasts at most 0.45 s ({HeartsBar.AbsorbDurationSec} s)");

            // The phase's own geometry, before it ever plays: from the
            // heart at rest, up and away, fading out.
            var start = HeartsBar.CrestBreak(0f);
            // CrestBreak takes progress from 0 to 1. The endpoints are compared exactly: no rise
            // and full alpha at 0, a rise of 18 and zero alpha at 1.
            var mid = HeartsBar.CrestBreak(0.5f);
            var end = HeartsBar.CrestBreak(1f);
            Check(start.FlyY == 0f && start.Alpha == 1f
                  && mid.FlyY > 0f && mid.Alpha > 0f && mid.Alpha < 1f
                  && end.FlyY == 18f && end.Alpha == 0f,
                $"shield crest break: starts on the heart, rises and fades, gone at the end (mid rise {mid.FlyY:0.0} alpha {mid.Alpha:0.00})");

            // And against the real paint: the absorbed shield's crest is
            // still drawn while it flies, then gone and forgotten.
            bar.TriggerShieldAbsorb();
            // The break starts while one shield is still held, then the count drops to 0. The
            // crest must keep drawing during the flight even though no shield remains.
            bar.SetShields(0);
            Check(bar.BreakingForTest
                  && await CrestDrawsAfterPaint() >= 1,
                "shield crest break: the absorbed shield's crest is still drawn while it flies off");
            // 0.6 s leaves 0.15 s of slack past the 0.45 s break.
            await WaitSeconds(0.6);
            Check(!bar.BreakingForTest && await CrestDrawsAfterPaint() == 0,
                "shield crest break: after 0.45 s the crest is gone and nothing moves");

            // Under Reduced Motion no crest flies at all.
            MotionSettings.ReducedMotion = true;
            // A shield is given back and one frame passes, so the reduced-motion run starts from
            // the same held state as the animated run.
            bar.SetShields(1);
            await WaitFrames(1);
            bar.TriggerShieldAbsorb();
            bar.SetShields(0);
            Check(!bar.BreakingForTest && await CrestDrawsAfterPaint() == 0,
                "shield crest break: under Reduced Motion the crest disappears at once, no flight");
            MotionSettings.ReducedMotion = false;

            // ---- 5. Performance: a held shield, and the break flight,
            // allocate nothing after warm-up.
            bar.SetShields(1);
            // These fields drive one measured draw: 600 frames with a zero time step, the idle
            // case. Allocated then holds the bytes counted.
            bar.Frames = 600;
            bar.FrameDelta = 0;
            bar.QueueRedraw();
            await WaitFrames(3);
            Check(bar.Allocated == 0,
                $"shield crest perf: 600 idle frames of the shielded hearts row allocate nothing (allocated {bar.Allocated} bytes)");

            bar.TriggerShieldAbsorb();
            bar.Frames = 600;
            // 0.0007425 s × 600 = 0.4455 s, just under the 0.45 s break, so every measured frame
            // falls inside the flight.
            bar.FrameDelta = 0.0007425f;
            // Setting Allocated to -1 stops the 0 left by the idle run from passing this check;
            // only a fresh measurement can.
            bar.Allocated = -1;
            bar.QueueRedraw();
            await WaitFrames(3);
            Check(bar.Allocated == 0,
                $"shield crest perf: 600 frames of the break flight allocate nothing (allocated {bar.Allocated} bytes)");

            bar.QueueFree();

            // ---- 6. The Shop's own Shield row and the Season Pass -----
            // Both draw the Guardian crest, not a generic shield glyph.
            var row = new ShopConsumableRow
            {
                Consumable = Consumable.Shield,
                Size = new Vector2(600, 104),
            };
            AddChild(row);
            await WaitFrames(1);
            // CrestDrawsForTest is a shared static counter, so the check compares it before and
            // after a forced redraw, not against a fixed number.
            int shopBefore = HeartsBar.CrestDrawsForTest;
            row.QueueRedraw();
            await WaitFrames(2);
            Check(HeartsBar.CrestDrawsForTest > shopBefore,
                "shield crest: the Shop's Shield row icon is the Guardian crest");
            row.QueueFree();

            var probe = new LeagueDrawProbe { Size = new Vector2(120, 120) };
            AddChild(probe);
            int passBefore = HeartsBar.CrestDrawsForTest;
            // The probe runs this body inside its draw. It asks the Season Pass for one shield
            // reward centred at (60, 60), 64 wide, within the 120 px probe; Ran shows the body
            // actually ran.
            probe.Body = ci => SeasonPassScreen.DrawRewardArt(
                ci, new SeasonRewardBody { Kind = "shields", Amount = 1 },
                new Vector2(60, 60), 64f);
            probe.QueueRedraw();
            await WaitFrames(2);
            Check(probe.Ran && HeartsBar.CrestDrawsForTest > passBefore,
                "shield crest: the Season Pass shield reward is the Guardian crest");
            probe.QueueFree();
            await WaitFrames(2);

            // The message carries the first logged error so a failure shows what the engine
            // reported.
            Check(catcher.Count == 0,
                $"shield crest: no engine errors ({catcher.Count}: {catcher.First})");
        }
        finally
        {
            // Restores logger, icon scale, motion setting and palette even when a step above
            // throws.
            OS.RemoveLogger(catcher);
            Icons.ScaleOverrideForTest = 0f;
            MotionSettings.ReducedMotion = reducedBefore;
            RouteStyle.ApplyPalette(darkBefore);
        }
    }

    /// <summary>
    /// Checks the Shop's backdrop. It must sit behind the content, below a 132 px header, ignore
    /// input and stay still while the list scrolls. It must request one redraw per frame only while
    /// the Shop is visible, uncovered and motion is allowed. Each stop case takes a baseline a
    /// couple of frames after the change, then counts requests over ten more frames.
    /// </summary>
    private async System.Threading.Tasks.Task CheckShopBackdrop()
    {
        bool reducedBefore = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = false;
        var panel = new ShopPanel();
        AddChild(panel);
        try
        {
            await WaitFrames(3);
            var weave = panel.BackdropForTest;
            var scroll = panel.GetChildren(false).OfType<ScrollContainer>().First();
            Check(weave.GetParent() == panel
                    && weave.Mode == AnimatedBackdrop.BackdropMode.ArrowWeave
                    && weave.ShowBehindParent,
                "shop backdrop: the Shop holds an Arrow Weave, drawn behind the panel's own header and content");
            // The scroll list staying at child index 1 and the weave being last shows the backdrop
            // was added after the content.
            Check(scroll.GetIndex(false) == 1
                    && weave.GetIndex(false) == panel.GetChildCount(false) - 1,
                "shop backdrop: added last (ShowBehindParent), so the list keeps its child index and the wave draws under the rows, buttons and coin pill");
            Check(weave.MouseFilter == Control.MouseFilterEnum.Ignore
                    && weave.PaintBase
                    && weave.Strength is > 0f and <= 1f,
                "shop backdrop: paints the page below the header (so the wave shows), at most full strength, and never takes a tap");
            Check(weave.OffsetTop >= 132f && weave.Position.Y >= 132f,
                $"shop backdrop: starts below the header and its status line, which stay solid (top {weave.Position.Y})");

            // One redraw request per frame while the Shop shows.
            int start = weave.RedrawRequests;
            await WaitFrames(20);
            int requests = weave.RedrawRequests - start;
            // 15 to 20 requests in 20 frames leaves slack for frames where the count lags.
            Check(requests >= 15 && requests <= 20,
                $"shop backdrop: one redraw request per frame while the Shop shows ({requests} in 20 frames)");

            // The wave stays put while the list scrolls.
            var before = weave.Position;
            scroll.ScrollVertical = 300;
            await WaitFrames(2);
            // The position must stay the same, and the weave must not sit inside the scroll
            // container, which would carry it along.
            Check(weave.Position == before
                    && weave.GetParent() == panel
                    && !scroll.IsAncestorOf(weave),
                "shop backdrop: does not scroll with the list");
            scroll.ScrollVertical = 0;

            // Hidden, it stops; shown again, it runs.
            panel.Visible = false;
            // Two frames let the hide take effect before the baseline, so requests from that
            // handover are not counted as running while hidden.
            await WaitFrames(2);
            int hidden = weave.RedrawRequests;
            await WaitFrames(10);
            Check(weave.RedrawRequests == hidden,
                $"shop backdrop: no redraw requests while the Shop is hidden ({weave.RedrawRequests - hidden})");
            panel.Visible = true;
            await WaitFrames(3);
            Check(weave.RedrawRequests > hidden,
                "shop backdrop: shown again, it runs again");

            // Covered by a full-size screen, it stops; uncovered, it runs.
            var cover = new Control { Size = panel.Size };
            // A same-size control on top of the panel is expected to make the weave hide itself
            // (Visible false) as well as stop redrawing.
            panel.AddChild(cover);
            await WaitFrames(2);
            int covered = weave.RedrawRequests;
            await WaitFrames(10);
            Check(weave.RedrawRequests == covered && !weave.Visible,
                "shop backdrop: covered by a full-size screen, nothing redraws");
            cover.QueueFree();
            await WaitFrames(3);
            Check(weave.Visible && weave.RedrawRequests > covered,
                "shop backdrop: uncovered, it runs again");

            // A full-size control placed off screen is no cover.
            var away = new Control
            {
                Size = panel.Size,
                Position = new Vector2(panel.Size.X * 2f, 0f),
            };
            // Placed at twice the panel's width, this control overlaps none of the panel, so the
            // weave must keep running.
            panel.AddChild(away);
            await WaitFrames(2);
            int awayAt = weave.RedrawRequests;
            await WaitFrames(10);
            Check(weave.Visible && weave.RedrawRequests > awayAt,
                "shop backdrop: a full-size control off screen does not count as a cover");
            away.QueueFree();
            await WaitFrames(1);

            // Under Reduced Motion it is drawn static.
            MotionSettings.ReducedMotion = true;
            // As with hiding, the baseline is taken two frames after the switch.
            await WaitFrames(2);
            int still = weave.RedrawRequests;
            await WaitFrames(10);
            Check(weave.RedrawRequests == still,
                "shop backdrop: ReducedMotion draws it static (no redraw requests)");
        }
        finally
        {
            // The setting is restored and the panel freed even if a check throws.
            MotionSettings.ReducedMotion = reducedBefore;
            panel.QueueFree();
            await WaitFrames(1);
        }
    }

    /// <summary>
    /// The mirror check runs first and needs no frames. The async sub-checks then run strictly one
    /// after another, each awaited, with Reduced Motion off and toasts reset. The finally block
    /// clears the grid client, store state, owned and equipped cosmetics and tickets, so later
    /// checks see defaults.
    /// </summary>
    private async System.Threading.Tasks.Task CheckShopGrid()
    {
        CheckShopGridMirrors();
        bool reducedWas = MotionSettings.ReducedMotion;
        MotionSettings.ReducedMotion = false;
        InfoToast.ResetForTest();
        try
        {
            await CheckShopTabs();
            await CheckGridTab();
            await CheckGridBuyPreviews();
            await CheckGridReveal();
            await CheckRefillsTab();
            await CheckCoinPacksAlive();
            await CheckGridOnlyLooks();
            await CheckGridAmbient();
        }
        finally
        {
            MotionSettings.ReducedMotion = reducedWas;
            ShopGridClient.SetForTest(null, null);
            Iap.ResetForTest();
            // An empty owned list, then the default skin, no effect and the default surface,
            // undoes any purchases or equips made by the grid checks.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            Cosmetics.Instance.Equip("default");
            Cosmetics.Instance.EquipEffect("none");
            Cosmetics.Instance.EquipSurface("default");
            OnlineEconomy.SetTickets(null);
        }
    }

    /// <summary>The client's tables must match the server's shared
    /// fixture.</summary>
    private void CheckShopGridMirrors()
    {
        var root = Json.ParseString(System.IO.File.ReadAllText(
            ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json")))
            .AsGodotDictionary();

        // Arena ticket packs, as the server fixture prices them.
        var tickets = root["arena_tickets"].AsGodotDictionary();
        var packs = tickets["ticket_packs"].AsGodotDictionary();
        // Fixture keys are ticket counts written as strings, and values are coin prices. Every
        // client pack must appear with the same price, and the counts must match so neither side
        // has an extra pack.
        Check(packs.Count == ArenaTickets.Packs.Length
              && ArenaTickets.Packs.All(p =>
                  (int)packs[p.Tickets.ToString()] == p.Coins),
            "shop mirrors: the ticket packs match the server fixture");
        // At the message's single price of 20, five singles cost 100, so 90 saves 10%. Twelve
        // singles cost 240, so 200 saves 40/240 ≈ 16.7%, shown as 17.
        Check(ArenaTickets.Packs.SequenceEqual(new[]
                  { (5, 90), (12, 200) })
              && ArenaTickets.SavingPercent(5, 90) == 10
              && ArenaTickets.SavingPercent(12, 200) == 17
              && ArenaTickets.Packs.All(p =>
                  p.Coins < ArenaTickets.TotalCoins(p.Tickets)),
            "ticket packs: 1 for 20, 5 for 90 (−10%), 12 for 200 (−17%); a pack is never worse than singles");

        var grid = root["shop_grid"].AsGodotDictionary();
        // Each fixture value is a Variant cast to int before comparing with the client's
        // constants.
        Check((int)grid["move_price"] == 10
              && (int)grid["recycle_price"] == 50
              && (int)grid["free_recycles_per_day"] == 2,
            "shop mirrors: move 10, recycle 50 after 2 free a day, as the server fixture says");

        // Grid-only cosmetics take their prices from the server's fixture.
        var econ = root["economy"].AsGodotDictionary()["grid_only"]
            .AsGodotDictionary();
        var aurora = ArrowSkin.Find("aurora");
        var crown = ArrowEffect.Find("solar-crown");
        // The fixture keys take the form kind:id, and exactly two grid-only items are expected.
        Check(econ.Count == 2 && aurora != null && aurora.GridOnly
              && aurora.PriceCoins == 1200 && aurora.Gradient is { Length: 3 }
              && crown != null && crown.GridOnly && crown.PriceCoins == 1200
              && crown.Trail != null
              && (int)econ["skin:aurora"] == aurora.PriceCoins
              && (int)econ["effect:solar-crown"] == crown.PriceCoins,
            "grid-only: Aurora (a 3-stop gradient skin) and Solar Crown (an exit trail) at 1200, as the server's gridOnlyPrices");
        Check(aurora.ColorAt(0f) == new Color("#2BB3A3")
              && aurora.ColorAt(1f) == new Color("#8A5CD6")
              && aurora.ColorAt(0.5f) == new Color("#3E7CD6"),
            "grid-only: Aurora runs teal → blue → violet, tail to head (static: no time input)");

        // Cells 0–8 run row by row on a 3×3 grid: 4 is the centre, 5 its right and 1 its upper
        // neighbour. Cells 2 and 3 sit at the end of one row and the start of the next. InCross(4,
        // i) holds for 1, 3, 5 and 7 only.
        Check(ShopGrid.AreNeighbors(4, 5)
              && ShopGrid.AreNeighbors(4, 1)
              && !ShopGrid.AreNeighbors(2, 3)        // end of a row, not a wrap
              && !ShopGrid.AreNeighbors(0, 4)        // diagonal
              && Enumerable.Range(0, 9).Count(i => ShopGrid.InCross(4, i)) == 4
              && !ShopGrid.InCross(4, 4),
            "shop grid: moves swap orthogonal neighbours only (not across a row end); a buy's cross is the other 4 of its row and column");

        // Coin packs are consumables and each thank-you names its own
        // amount; the founder pack is not consumable.
        Check(Iap.CoinsArrivedFor("com.melvalor.arrowflow.coins1200")
                    == "+1,200 coins — thank you!"
              && Iap.CoinsArrivedFor("com.melvalor.arrowflow.coins500")
                    == "+500 coins — thank you!"
              && IapProducts.IsConsumable("com.melvalor.arrowflow.coins12000")
              && !IapProducts.IsConsumable("com.melvalor.arrowflow.founder"),
            "refills: every coin pack is a consumable and its thank-you names its own amount");

        // The Crown's trail: two rings under normal motion; under Reduce
        // motion one ring and no glints.
        foreach (bool reduce in new[] { false, true })
        {
            // Both passes use the same arguments apart from the reduce flag. Twenty 1/60 s steps,
            // with the second argument going 0 to 190 in tens, come before the Splash at 200.
            var trail = new ExitTrailFx(crown.Trail, 7, 40f, 0.5f, reduce, 200f, 1);
            for (int i = 0; i < 20; i++)
                trail.Advance(1f / 60f, i * 10f, 0f, 0f, 1f, 0f);
            trail.Splash(200f, 0f, 1f, 0f);
            // Only live Burst particles count as rings.
            int rings = trail.Particles.Count(p =>
                p.Alive && p.Kind == ExitTrailFx.Shape.Burst);
            Check(rings == (reduce ? 1 : 2)
                    && (!reduce || trail.Particles.All(
                        p => !p.Alive || p.Kind != ExitTrailFx.Shape.Glint)),
                $"solar crown: {(reduce ? "one still ring, no glints, under Reduce motion" : "a gold ring and a wider one a beat later")} ({rings} rings)");
            // Steady state: the frame path allocates nothing.
            for (int i = 0; i < 10; i++)
                trail.Advance(1f / 60f, 200f, 0f, 0f, 1f, 0f);
            // Ten steady frames run first so one-time growth is spent. The 500 frames measured
            // after must allocate no bytes on this thread.
            long before = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 500; i++)
                trail.Advance(1f / 600f, 200f, 0f, 0f, 1f, 0f);
            Check(GC.GetAllocatedBytesForCurrentThread() - before == 0,
                "solar crown: its frames allocate nothing");
            // Release runs before the next pass builds its own trail.
            trail.Release();
        }
    }

    #endregion

    /// <summary>The three dichromacies as full-severity colour-vision simulation matrices (Machado,
    /// Oliveira and Fernandes 2009), row-major 3×3.</summary>
    private static readonly (string Name, float[] Matrix)[] Dichromats =
    {
        ("protanope", new[] { 0.152286f, 1.052583f, -0.204868f, 0.114503f, 0.786281f, 0.099216f, -0.003882f, -0.048116f, 1.051998f }),
        ("deuteranope", new[] { 0.367322f, 0.860646f, -0.227968f, 0.280085f, 0.672501f, 0.047413f, -0.011820f, 0.042940f, 0.968881f }),
        ("tritanope", new[] { 1.255528f, -0.076749f, -0.178779f, -0.078411f, 0.930809f, 0.147602f, 0.004733f, 0.691367f, 0.303900f }),
    };
}
