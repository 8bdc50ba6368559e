using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// Every visible Label, Button and LineEdit whose text must fit its own width
    /// and stay on the 720 px screen. A label or button that wraps or clips is
    /// skipped. Callers assert an empty list so a seam becomes a finding instead
    /// of a log line.
    static List<string> TextOverruns(Node root)
    {
        List<string> bad = new();
        // The root is prepended because FindChildren returns only descendants, so a root that is
        // itself a Control would otherwise never be measured.
        foreach (Node n in root.FindChildren("*", "Control").Prepend(root))
        {
            // Controls one pixel wide or less are skipped, which keeps not-yet-laid-out or
            // collapsed controls from reporting every character as an overrun.
            if (n is Control c && c.IsVisibleInTree() && c.Size.X > 1f)
            {
                // A Label or Button that wraps or clips may legally be narrower than its text, so
                // it gets an empty text below and drops out. A LineEdit is never exempted this
                // way.
                bool clips = (n is Label lbl && (lbl.AutowrapMode != TextServer.AutowrapMode.Off
                              || lbl.ClipText))
                          || (n is Button btn && (btn.ClipText || btn.AutowrapMode != TextServer.AutowrapMode.Off));
                // An empty LineEdit is measured by its placeholder, since that is what shows on
                // screen.
                string text = n is Label l && !clips ? l.Text
                    : n is Button b && !clips ? b.Text
                    : n is LineEdit le ? (le.Text.Length > 0 ? le.Text : le.PlaceholderText)
                    : "";
                if (text.Length > 0)
                {
                    Font font = c.GetThemeFont("font");
                    int size = c.GetThemeFontSize("font_size");
                    // Multi-line text is judged by its widest line, not the whole string.
                    // "Buy\nTickets" only has to fit the width of "Tickets".
                    float longest = text.Split('\n')
                        .Max(line => font.GetStringSize(line, HorizontalAlignment.Left, -1, size).X);
                    float inner = c.Size.X;
                    if (c is LineEdit le2)
                    {
                        StyleBox box = le2.GetThemeStylebox("normal");
                        // Only a LineEdit loses its style box's left and right content margins. A
                        // Label or Button is measured against its full width.
                        inner -= box.ContentMarginLeft + box.ContentMarginRight;
                    }
                    Rect2 r = c.GetGlobalRect();
                    // The 2 px slack absorbs subpixel rounding between font metrics and layout.
                    // The else-if gives at most one finding per control, and an overrun takes
                    // precedence over being off screen.
                    if (longest > inner + 2f)
                        bad.Add($"{n.Name} '{text}' {longest:0}px in {inner:0}px");
                    else if (r.Position.X < -1f || r.End.X > 720f + 1f)
                        bad.Add($"{n.Name} '{text}' off screen ({r.Position.X:0}..{r.End.X:0})");
                }
            }
        }
        return bad;
    }

    /// The lobby's ticket chip has the coin pill's geometry: the same height, corner
    /// radius, pad and icon-to-number gap, even pads on both sides at every count, and
    /// the glyph and the digits on one centre line.
    void CheckTicketChipAlign()
    {
        const float pad = CoinPill.RightPad;
        const float icon = CoinPill.IconPx;

        Check(TicketChip.Radius == CoinPill.PillHeight / 2f && TicketChip.Height == CoinPill.PillHeight,
            "ticket chip: same height, corner radius and icon size as the coin pill");
        Check(Mathf.IsEqualApprox(pad, TicketChip.Pad),
            $"ticket chip: pad is the coin pill's ({TicketChip.Pad} vs {pad})");
        // The gap is whatever height is left after both pads and the icon. For example, a 40 px
        // height with 10 px pads and a 16 px icon leaves 4 px. Equal pads and equal heights then
        // force equal gaps.
        float pillGap = CoinPill.PillHeight - (pad + icon + pad);
        float ticketGap = TicketChip.Height - (TicketChip.Pad + icon + TicketChip.Pad);
        Check(Mathf.IsEqualApprox(pillGap, ticketGap),
            $"ticket chip: icon-to-number gap is the coin pill's ({ticketGap} vs {pillGap})");

        // The pads stay even at every count of tickets, with and without the
        // refill time after the middot.
        foreach ((int tickets, string time) in new[]
                 { (0, "5h 12m"), (6, ""), (12, ""), (120, "") })
        {
            float width = TicketChip.WidthFor(tickets, time);
            // The glyph is centred inside the icon slot, so the visible left pad includes half of
            // the slot's spare width.
            float leftPad = TicketChip.Pad + (icon - 2f * TicketChip.GlyphHalfPx) / 2f;
            // The right pad is the width left over after the content, laid out left to right: pad,
            // icon slot, gap, digits, then " · " and the refill time when a time is given.
            float rightPad = width - ((TicketChip.Pad + icon + TicketChip.Gap
                + TicketChip.CountWidth(tickets.ToString()))
                + (time.Length == 0 ? 0f
                   : UiType.Medium.GetStringSize(" · ", HorizontalAlignment.Left, -1, UiType.Body).X
                     + UiType.Medium.GetStringSize(time, HorizontalAlignment.Left, -1, UiType.Body).X));
            Check(Mathf.Abs(leftPad - rightPad) <= 1f,
                $"ticket chip ({tickets}): left pad {leftPad:0.0} == right pad {rightPad:0.0}");
            // This does not depend on the ticket count, so it is re-asserted on every pass. It
            // holds when the baseline drop equals half of 0.7 of the Heading size, within 1 px.
            float centers = CoinPill.TextBaselineDrop - UiType.Heading * 0.7f / 2f;
            Check(Mathf.Abs(centers) <= 1f,
                $"ticket chip ({tickets}): glyph and digits share one centre line (off by {centers:0.0} px)");
        }
        // Strictly increasing widths prove that the chip hugs its count rather than reserving room
        // for three digits.
        Check(TicketChip.WidthFor(6, "") < TicketChip.WidthFor(12, "")
              && TicketChip.WidthFor(12, "") < TicketChip.WidthFor(120, ""),
            "ticket chip: the width hugs the count (1, 2 and 3 digits grow it)");
    }

    // --- Ticket coins (v2) - client mirrors, drawer, counts -------------

    /// Sets the wallet's coins the same way the game's mirrors do - through the public
    /// entry. The ticket sheet reads the count from there; nothing else is faked.
    static void SetCoinBalance(int coins)
        => Progress.Instance.ApplyWallet(coins, 3, 0, 0L, DateTime.UtcNow, false);

    /// The count card end to end: the drawer reads both numbers from the wallet, the
    /// Buy button spends coins for a ticket through the wallet's update, refuses a short
    /// balance into the top-up drawer, and large numbers step down to fit. Runs with
    /// Reduced Motion on.
    async Task CheckTicketSheetCoins()
    {
        // Each piece of global state changed below is captured here and restored in the finally
        // block, including after the early return.
        var originalRpc = OnlineEconomy.RpcForTest;
        int? ticketsBefore = OnlineEconomy.Tickets;
        int coinsBefore = Progress.Instance.Coins;
        bool reducedBefore = MotionSettings.ReducedMotion;
        try
        {
            MotionSettings.ReducedMotion = true;
            OnlineEconomy.SetTickets(2);
            SetCoinBalance(1240);
            var calls = new List<string>();
            // The fake server derives its reply from the current state. A purchase returns coins
            // minus 20 and tickets plus 1 in one wallet, and any other RPC gets an empty wallet.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                calls.Add(rpc);
                // The server's shape: it charges the coins too, in the same row.
                int coins = Progress.Instance.Coins - 20;
                int tickets = OnlineEconomy.Tickets.GetValueOrDefault() + 1;
                done(new NakamaResponse(NakamaFailure.None, rpc == "purchase"
                    ? $"{{\"wallet\":{{\"coins\":{coins},\"hearts\":3,\"shields\":0,\"heart_cap\":3,"
                      + $"\"next_heart_in_ms\":0,\"tickets\":{tickets}}},\"owned\":[]}}"
                    : "{\"wallet\":{}}"));
                return true;
            };
            ArenaLobbyScreen lobby = new();
            AddChild(lobby);
            lobby.PressTicketChipForTest();
            TicketSheet sheet = lobby.TicketDrawerForTest;
            Check(sheet != null, "ticket coins: the chip opens the drawer");
            // Returning here still runs the finally block, so a missing drawer leaves no altered
            // state behind.
            if (sheet == null) return;
            SettleDrawer(sheet);

            Check(sheet.CountText == "2" && sheet.CoinText == "1,240"
                  && sheet.ActionText == TicketSheet.BuyLabel(1)
                  && !sheet.CtaMuted,
                  $"ticket coins: the card shows tickets \"{sheet.CountText}\" and coins "
                  + $"\"{sheet.CoinText}\", the Buy button is live (\"{sheet.ActionText}\")");
            Check(sheet.CountFont == sheet.CoinFont && sheet.CoinFont == UiType.Hero,
                  $"ticket coins: both numbers use the Hero size when they fit "
                  + $"(tickets {sheet.CountFont}, coins {sheet.CoinFont})");

            // A buy moves both numbers off the one wallet: tickets +1, coins -20.
            sheet.PressBuyForTest();
            Check(calls.Count(c => c == "purchase") == 1
                  && sheet.CountText == "3"
                  && sheet.CoinText == HalvingClient.FormatCount(1240 - 20),
                  $"ticket coins: after a buy tickets and coins both follow the wallet "
                  + $"(\"{sheet.CountText}\" / \"{sheet.CoinText}\")");

            // Short of the price: the Buy button names the need, is muted, and the
            // press opens the top-up drawer without sending the RPC.
            SetCoinBalance(12);
            Check(sheet.CoinText == "12" && sheet.ActionText == "Not enough coins" && sheet.CtaMuted,
                  "ticket coins: with 12 coins the Buy button reads \"" + sheet.ActionText
                  + "\" and is muted");
            // These counts are taken just before the refused presses, so the check after them
            // compares against the post-buy state rather than the starting one.
            int purchasesBefore = calls.Count(c => c == "purchase");
            int? ticketsBeforeRefusal = OnlineEconomy.Tickets;
            sheet.PressBuyForTest();
            // A muted button swallows the click itself, so the handler is driven through
            // the button's own signal too: the second path must refuse the same way.
            sheet.GetNode<Button>("BuyBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(calls.Count(c => c == "purchase") == purchasesBefore
                  && OnlineEconomy.Tickets == ticketsBeforeRefusal
                  && Progress.Instance.Coins == 12 && sheet.CountText == ticketsBeforeRefusal.ToString()
                  && sheet.CoinText == "12",
                  "ticket coins: a press while short sends nothing and changes neither tickets nor coins");
            Check(TopUpDrawer.Current != null, "ticket coins: a press while short opens the top-up drawer");
            // The top-up popup is freed so it cannot cover or intercept the sheet in the checks
            // that follow.
            TopUpDrawer.Current?.QueueFree();           // isolate the rest from this popup
            // 20 is the price the fake RPC charges. 20 coins must be live and 19 must be muted,
            // which pins the boundary from both sides.
            SetCoinBalance(20);                          // exactly the price covers it
            Check(sheet.ActionText == TicketSheet.BuyLabel(1) && !sheet.CtaMuted,
                  "ticket coins: at exactly the price the Buy button is live again");
            SetCoinBalance(19);
            Check(sheet.CtaMuted, "ticket coins: one coin short is still muted");

            // The width guarantee: the larger thousands form at the card's own width must
            // step the numbers down instead of clipping, and the two numbers keep the
            // same size.
            SetCoinBalance(1234567);
            // The room comes from the card's own laid-out width, so this holds at whatever size
            // the drawer actually got.
            float room = TicketBody.NumberRoom(sheet.BodyRect.Size.X);
            float wide = UiType.Bold.GetStringSize(sheet.CoinText, HorizontalAlignment.Left, -1,
                sheet.CoinFont).X;
            // A step-down must stay at or above 28 px, and the ticket count must shrink with the
            // coins so the two numbers still match.
            Check(sheet.CoinText == "1,234,567" && wide <= room && sheet.CoinFont < UiType.Hero
                  && sheet.CoinFont >= 28 && sheet.CountFont == sheet.CoinFont,
                  $"ticket coins: 1,234,567 steps down to {sheet.CoinFont} px and fits "
                  + $"({wide:0} of {room:0} px), tickets match");
            SetCoinBalance(12);

            // The font size must come back up after the balance shrinks. A size that only ever
            // steps down would fail here.
            Check(sheet.CoinFont == UiType.Hero,
                  "ticket coins: back to a short balance the numbers return to the Hero size");

            // The count card repaints every frame, so drawing it must allocate nothing.
            LeagueDrawProbe probe = new() { Size = new Vector2(640, 200) };
            AddChild(probe);
            long allocated = -1;
            string[] coinTexts = { "12", "1,240", "1,234,567" };
            probe.Body = ci =>
            {
                // These warm-up draws run before the counter is read, so one-time caches such as
                // shaped text are not counted as per-frame allocation.
                for (int i = 0; i < 3; i++)
                    TicketBody.DrawCountCard(ci, probe.Size.X, "3", coinTexts[i], UiType.Hero - 4 * i);
                // The counter is per thread, and it is read inside the draw callback, on the same
                // thread that does the drawing.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 300; i++)
                    TicketBody.DrawCountCard(ci, probe.Size.X, "3", coinTexts[i % 3],
                        UiType.Hero - 4 * (i % 3));
                allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            };
            probe.QueueRedraw();
            await WaitFrames(3);
            // Ran guards the case where the callback never ran. In that case allocated would still
            // be -1, and that must not pass as zero.
            Check(probe.Ran && allocated == 0,
                  $"ticket coins perf: 300 repaints of the count card allocate nothing "
                  + $"(allocated {allocated} bytes)");
            probe.QueueFree();

            // Escape closes the drawer through its own key handler, the same path a player takes.
            sheet._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            lobby.QueueFree();
            await WaitFrames(2);
        }
        finally
        {
            MotionSettings.ReducedMotion = reducedBefore;
            OnlineEconomy.RpcForTest = originalRpc;
            OnlineEconomy.SetTickets(ticketsBefore);
            SetCoinBalance(coinsBefore);
        }
    }

    /// What the ticket in the user's hand is, on a canvas of the given side length
    /// (filled icon in AccentPurple), with the two letters laid the way they are drawn
    /// at that size and moment. `dim` draws it at the no-tickets alpha.
    Image ComposeTicket(int px, double time, bool dim)
    {
        // 0.45 is the no-tickets alpha that the dim check further down expects.
        float alpha = dim ? 0.45f : 1f;
        Image canvas = Image.CreateEmpty(px, px, false, Image.Format.Rgba8);
        Image icon = Icons.Tex("ticket", px).GetImage();
        icon.Convert(Image.Format.Rgba8);
        Color purple = RouteStyle.AccentPurple;
        for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
                canvas.SetPixel(x, y, new Color(purple, icon.GetPixel(x, y).A * alpha));
        Check(TicketGlyph.Letters(px, out Texture2D v, out Texture2D s), "ticket glyph: both letters rasterize");
        // The nudge is rounded to whole pixels. The two letters move in opposite directions: the
        // first by +nudge, the second by -nudge.
        int nudge = (int)Math.Round(TicketGlyph.NudgePx(px, time));
        foreach ((Texture2D letter, int shift) in new[] { (v, nudge), (s, -nudge) })
        {
            Image img = letter.GetImage();
            img.Convert(Image.Format.Rgba8);
            for (int y = 0; y < px; y++)
                for (int x = 0; x < px; x++)
                {
                    int dx = x + shift;
                    // Letter pixels shifted past either edge are dropped, not wrapped.
                    if (dx < 0 || dx >= px) continue;
                    Color src = img.GetPixel(x, y);
                    if (src.A <= 0f) continue;
                    Color under = canvas.GetPixel(dx, y);
                    float a = src.A * alpha;
                    // Alpha is combined source-over: a + under.A × (1 - a). A letter pixel at a =
                    // 0.5 over an opaque outline stays at 1. The colour is the letter's own, not a
                    // blend.
                    canvas.SetPixel(dx, y, new Color(src.R, src.G, src.B, a + under.A * (1f - a)));
                }
        }
        return canvas;
    }

    /// A saturated gold: hue 0.07 to 0.15.
    private static bool IsGold(Color c) => c.A > .6f && c.S > .4f && c.H is > .07f and < .15f;

    /// A visible purple: hue 0.72 to 0.85.
    private static bool IsPurpleHue(Color c) => c.A > .05f && c.H is > .72f and < .85f;
    private static bool IsPurple(Color c) => c.A > .6f && IsPurpleHue(c);

    /// Two renders of a glyph with no motion between them, compared exactly: a still
    /// frame and the Reduced Motion rest must change nothing.
    private static bool SameImage(Image a, Image b)
    {
        // The comparison is exact and uses a's size, so both images must come from renders of the
        // same side length.
        for (int y = 0; y < a.GetHeight(); y++)
            for (int x = 0; x < a.GetWidth(); x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
        return true;
    }

    /// The ticket glyph: the drawn colors on both palettes, the nudge and spark shapes,
    /// the sizes that animate, the Reduced Motion rules, the dimmed state, the hot path
    /// and the drawer's big ticket, on real canvases and a real scene.
    async Task CheckTicketGlyph()
    {
        bool reducedBefore = MotionSettings.ReducedMotion;
        bool darkBefore = RouteStyle.IsDark;
        var catcher = new EngineErrorCatcher();
        OS.AddLogger(catcher);
        try
        {
            // A scale of 1 keeps the rasterized icon at exactly the requested pixel size. The
            // finally block resets it to 0.
            Icons.ScaleOverrideForTest = 1;        // exact colors: the game's ui-scale popup moves this
            MotionSettings.ReducedMotion = false;

            // The glyph is the icon with a gold VS lit lighter on top - gold on both
            // palettes - and the purple outline around it.
            foreach (bool dark in new[] { true, false })
            {
                RouteStyle.ApplyPalette(dark);
                Image img = ComposeTicket(96, 0, false);
                int gold = 0, purple = 0;
                float topV = 0, bottomV = 0;
                int topN = 0, bottomN = 0;
                for (int y = 0; y < 96; y++)
                    for (int x = 0; x < 96; x++)
                    {
                        Color p = img.GetPixel(x, y);
                        if (IsGold(p))
                        {
                            gold++;
                            // Rows above 48 form the top half of the 96 px canvas. Comparing the
                            // mean brightness of the two halves detects a vertical gradient.
                            if (y < 48) { topV += p.V; topN++; }
                            else { bottomV += p.V; bottomN++; }
                        }
                        else if (IsPurple(p)) purple++;
                    }
                string tag = dark ? "dark" : "light";
                Check(gold > 80, $"ticket glyph ({tag}): the 96 px VS is gold ({gold} gold pixels)");
                Check(purple > 300, $"ticket glyph ({tag}): the 96 px outline is purple ({purple} purple pixels)");
                bool lightTop = topN > 0 && bottomN > 0 && topV / topN > bottomV / bottomN;
                Check(lightTop, $"ticket glyph ({tag}): the gold is a gradient, lighter on top "
                    + $"({(topN > 0 ? topV / topN : 0):0.00} vs {(bottomN > 0 ? bottomV / bottomN : 0):0.00})");
            }

            // Sampling 0 to 2.19 s in 10 ms steps covers one full 2.2 s loop. Every value must
            // stay between -0.3 and 1.
            Check(TicketGlyph.Nudge(0) == 0 && Mathf.Abs(TicketGlyph.Nudge(2.2)) < .0001f
                  && TicketGlyph.Nudge(0.99) > .95f
                  && Enumerable.Range(0, 220).All(i => { float n = TicketGlyph.Nudge(i * .01); return n >= -.3f && n <= 1f + .001f; }),
                "ticket glyph: the letters rest, move together to the touch about 1 unit, rebound a little and loop every 2.2 s");
            Check(TicketGlyph.Spark(0.5) == 0 && TicketGlyph.Spark(1.1) > .95f
                  && TicketGlyph.Spark(1.6) == 0,
                "ticket glyph: the spark is dark at rest, full at the clash, gone after it");

            // The 28 px chip is steady (no spark, letters at rest), whereas the glyph
            // animates from 40 px up.
            Image small = ComposeTicket(28, 0, false);
            Image smallLate = ComposeTicket(28, 1, false);
            Check(SameImage(small, smallLate) && TicketGlyph.SparkAt(28, 1.1) == 0
                  && TicketGlyph.NudgePx(28, 1) == 0,
                "ticket glyph: the 28 px chip draws the same at every moment, with no spark");
            // 39 px and 40 px bracket the threshold where motion starts.
            Check(TicketGlyph.SparkAt(40 - 1, 1.1) == 0f && TicketGlyph.SparkAt(40, 1.1) > .95f,
                "ticket glyph: motion starts at 40 px");
            Image big = ComposeTicket(96, 0, false);
            // 0.99 s is near the nudge peak, so the letters have visibly moved compared with rest.
            Image bigLate = ComposeTicket(96, 0.99, false);
            Check(!SameImage(big, bigLate) && TicketGlyph.SparkAt(96, 1.1) > .95f,
                "ticket glyph: the 96 px glyph differs between rest and the clash, and sparks");
            MotionSettings.ReducedMotion = true;
            Image still = ComposeTicket(96, 0, false);
            Image stillLate = ComposeTicket(96, 0.99, false);
            Check(SameImage(still, stillLate) && TicketGlyph.SparkAt(96, 1.1) == 0 && !TicketGlyph.Animates(96),
                "ticket glyph: under Reduced Motion the 96 px glyph is one still frame");
            MotionSettings.ReducedMotion = false;

            // No tickets: the whole glyph dims to 45%, the purple outline's peak included.
            Image dim = ComposeTicket(96, 0, true);
            float topPurple = 0, dimTopPurple = 0;
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    // The hue check here has no 0.6 alpha floor, so outline pixels are still found
                    // after dimming. The peak alpha should fall from about 1 to 0.45.
                    if (IsPurpleHue(big.GetPixel(x, y))) topPurple = Mathf.Max(topPurple, big.GetPixel(x, y).A);
                    if (IsPurpleHue(dim.GetPixel(x, y))) dimTopPurple = Mathf.Max(dimTopPurple, dim.GetPixel(x, y).A);
                }
            Check(topPurple > .95f && Mathf.Abs(dimTopPurple - 0.45f) < .03f,
                $"ticket glyph: no tickets left dims the whole glyph to 45% "
                + $"(outline peak alpha {topPurple:0.00} -> {dimTopPurple:0.00})");

            // The hot path: 600 frames of the animating 96 px glyph and the smaller ones
            // allocate nothing.
            var probe = new LeagueDrawProbe { Size = new Vector2(300, 300) };
            AddChild(probe);
            long allocated = -1;
            probe.Body = ci =>
            {
                // The warm-up covers all three sizes and both dim states before measuring begins.
                for (int i = 0; i < 6; i++)
                {
                    TicketGlyph.Draw(ci, new Vector2(80, 80), 96, false, 1.1);
                    TicketGlyph.Draw(ci, new Vector2(200, 80), 28, true, 0);
                    TicketGlyph.Draw(ci, new Vector2(200, 200), 64, true, 1.1);
                }
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 600; i++)
                {
                    // The time advances as if at 60 fps. 600 frames span 10 s, which is several
                    // 2.2 s loops, so every phase of the animation is drawn.
                    double t = i / 60.0;
                    TicketGlyph.Draw(ci, new Vector2(80, 80), 96, false, t);
                    TicketGlyph.Draw(ci, new Vector2(200, 80), 64, i % 2 == 0, t);
                    TicketGlyph.Draw(ci, new Vector2(200, 200), 28, i % 3 == 0, t);
                }
                allocated = GC.GetAllocatedBytesForCurrentThread() - before;
            };
            probe.QueueRedraw();
            await WaitFrames(3);
            Check(probe.Ran && allocated == 0,
                $"ticket glyph perf: 600 frames of the animating glyph (and the small ones) "
                + $"allocate nothing (allocated {allocated} bytes)");
            probe.QueueFree();

            // The drawer's count card holds the big animating glyph and lays it where the
            // card's layout puts it.
            OnlineEconomy.SetTickets(2);
            ArenaLobbyScreen f = new();
            AddChild(f);
            f.PressTicketChipForTest();
            TicketSheet ts = f.TicketDrawerForTest;
            Check(ts != null, "ticket glyph: (setup) the chip opens the tickets drawer");
            if (ts != null)
            {
                 SettleDrawer(ts);
                 Node cardGlyph = ts.FindChild("TicketGlyph", true, false);
                 Check(cardGlyph is TicketGlyphView bigCard && bigCard.Size.X >= 40f
                       && bigCard.IsVisibleInTree() && TicketGlyph.Animates(bigCard.Size.X),
                     "ticket glyph: the drawer's count card holds a big ticket that animates");
                 // Laid where the count card put it, not merely present.
                 if (cardGlyph is TicketGlyphView cg)
                 {
                     Vector2 want = TicketBody.TicketGlyphCenter(ts.BodyRect.Size.X,
                         ts.CountText, ts.CountFont) - cg.Size / 2;
                     Check(cg.Position.IsEqualApprox(want),
                         $"ticket glyph: the big ticket sits where the count card lays it out ({cg.Position} vs {want})");
                     MotionSettings.ReducedMotion = true;
                     // Animates is re-read with the flag on, on the same live view, and the flag
                     // is switched back before cleanup.
                     Check(!TicketGlyph.Animates(cg.Size.X),
                         "ticket glyph: under Reduced Motion the drawer's ticket rests");
                     MotionSettings.ReducedMotion = false;
                 }
                 ts._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            }
            f.QueueFree();

            await WaitFrames(2);
            // Any engine error logged during the above fails the check.
            Check(catcher.Count == 0, $"ticket glyph: no engine errors ({catcher.Count}: {catcher.First})");
        }
        finally
        {
            // The logger is removed before anything else, so errors from later tests are not
            // counted here.
            OS.RemoveLogger(catcher);
            Icons.ScaleOverrideForTest = 0;
            MotionSettings.ReducedMotion = reducedBefore;
            // The palette is reapplied as it was found, since the colour checks switched it to
            // both dark and light.
            RouteStyle.ApplyPalette(darkBefore);
        }
    }

    // --- Ticket coin pricing v2 (economy-v2) - client mirrors -------------

    private void CheckEconomyV2()
    {
        CheckGrindMirrorsMatchFixture();
        CheckGrindCutOnClientTexts();
        CheckArenaPayoutMirror();
        CheckTicketChipAndBuyFlow();
        CheckTicketDrawer();
    }
}
