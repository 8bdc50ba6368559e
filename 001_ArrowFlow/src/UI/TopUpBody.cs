using System.Globalization;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// THE SHOP (PRD §5.20): the content inside the not-enough shop and the button drawer. It shows the
// cost line, the shortfall as a gold meter, the coin pack card, and an optional starter row.
//
// ⚠ PRICES ARE THE STORE'S: this body receives the numbers the native store returns, and renders a
// blank pack price rather than inventing one. Invented money in a real store's wrapper is a liability.
internal sealed partial class TopUpBody : Control
{
    internal float Fill { get; private set; }
    internal string Title { get; private set; } = "Top up";
    internal int Have { get; private set; } = -1;
    internal string LineText { get; private set; } = "";
    internal string ToGo { get; private set; } = "";
    internal string PackLine { get; private set; } = "coins · keep the rest";
    internal string PackPrice { get; private set; } = "";
    internal string Note { get; private set; } = "";

    // The first-purchase pack (PRD §5.9): one row with its own rect, shown while a starter price is given.
    internal static readonly Rect2 StarterRect = new(0f, StarterTop, 640f, StarterH);
    internal string StarterPrice { get; private set; } = "";

    // Design layout: the line 118; the fill 10 tall at 148; to-go 196; pack card 228–356, r24
    // (64px coin centred @ x56, amount @ x106, pill 56 tall, r16, pad 22); starter row 376–480,
    // below the card; the note 404 (shifted 124 with the row).
    private const float LineBaseline = 118f;
    private const float MeterTop = 148f, MeterH = 10f;
    private const float ToGoBaseline = 196f;
    private const float CardTop = 228f, CardH = 128f, CardPad = 24f, CardCoin = 64f;
    private const float PillH = 56f, PillPad = 22f;
    private const float NoteBaseline = 404f;
    private const float StarterTop = 376f, StarterH = 104f;

    // One wallet line (PRD §5.20): "That costs 🪙100 · you have 🪙38", each amount with its coin,
    // and under it what is still to go.
    private const float LineCoin = 24f, Gap = 6f;
    private string _lead = "", _a = "", _mid = "", _b = "";
    /// <summary>
    /// One StyleBoxFlat is reused for every fill, so each draw must set colour, radius and border
    /// before use.
    /// </summary>
    private static readonly StyleBoxFlat Box = new();
    private string _packAmount = 500.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The panel ignores the mouse so clicks pass through to the controls of the host drawer.
    /// </summary>
    public TopUpBody() => MouseFilter = MouseFilterEnum.Ignore;

    // The one setter the host calls. price 0 = a bare Top Up with no item chosen. packPrice null =
    // no store price → blank on purpose rather than inventing one.
    internal void Set(string itemName, int price, int have, string packPrice, string starterPrice = null)
    {
        StarterPrice = starterPrice ?? "";
        Have = have;
        // Short only when an item is chosen and the balance falls below it; price 100 with have 38
        // leaves 62 to go.
        var short_ = price > 0 && have < price;
        Title = short_ ? "Almost there" : "Top up";
        var balance = HalvingClient.FormatCount(have);
        if (price > 0)
        {
            // A null item name falls back to "It" so the line still reads as a sentence.
            _lead = (itemName ?? "It") + " costs ";
            _a = HalvingClient.FormatCount(price); _mid = " · you have "; _b = balance;
        }
        else { _lead = "You have "; _a = balance; _mid = _b = ""; }
        LineText = _mid.Length > 0 ? _lead + _a + _mid + _b : _lead + _a;
        ToGo = short_ ? TopUpDrawer.ToGoText(price - have) : "";
        // Fill is clamped to 0–1, so a balance above the price reads as a full meter; price 0
        // gives an empty meter, which is not drawn because ToGo is then blank.
        Fill = price > 0 ? Mathf.Clamp(have / (float)price, 0f, 1f) : 0f;
        // A null pack price swaps the label for a note on where coins are sold and leaves the pill
        // out entirely.
        PackLine = packPrice == null ? "Coins are sold in the iPhone app" : "coins · keep the rest";
        PackPrice = packPrice ?? "";
        QueueRedraw();
    }

    // The note under the card; redraws only when it changes.
    internal void SetNote(string note)
    {
        // Skipping equal notes avoids a redraw every time the host repeats the same status.
        if (Note == note) return;
        Note = note; QueueRedraw();
    }

    public override void _Draw()
    {
        var w = Size.X;
        BottomDrawer.DrawTitle(this, Title, 0, 0, w, 0);
        DrawCostLine(w);

        if (ToGo.Length > 0)
        {
            var meter = new Rect2(0, MeterTop, w, MeterH);
            DrawBox(meter, RouteStyle.PanelInset, 5);
            // The filled width never drops below the meter height, so a small balance still shows
            // a round-capped nub; e.g. 1 of 1000 on a 600-wide meter would be 0.6px, drawn as
            // 10px.
            if (Fill > 0f) DrawBox(new Rect2(meter.Position, new Vector2(Mathf.Max(MeterH, w * Fill), MeterH)), RouteStyle.TextGold, 5);
            Centered(ToGo, UiType.SemiBold, UiType.Body, ToGoBaseline, w, RouteStyle.TextGold);
        }

        DrawPackCard(w);
        if (StarterPrice.Length > 0) DrawStarterRow();
        // The note moves down with the starter row: 404 + 104 + 20 = 528 when a starter price is
        // shown.
        if (Note.Length > 0) Centered(Note, UiType.Medium, UiType.Body, NoteBaseline + (StarterPrice.Length > 0 ? StarterH + 20f : 0f), w, RouteStyle.TitleWarm);
    }

    // The first-time-buyer offer (PRD §5.9): 500 coins + a frame of their choice, with the store's price.
    private void DrawStarterRow()
    {
        var r = StarterRect;
        DrawBox(r, RouteStyle.PanelInset, 24);
        var c = r.GetCenter();
        CoinIcon.DrawCoin(this, new Vector2(44f, c.Y), 40f, 0.0, 1f);
        var x = 82f;
        var priceW = Measure(UiType.Bold, StarterPrice, UiType.Heading);
        // The text column stops 12px before the price, which is right-aligned 24px from the row's
        // edge, so a long price squeezes the title rather than overlapping it.
        var textW = r.Size.X - x - 24f - priceW - 12f;
        DrawString(UiType.SemiBold, new Vector2(x, c.Y - 8f), "Starter Pack", HorizontalAlignment.Left,
            textW, UiType.Heading, RouteStyle.TextDark);
        DrawString(UiType.Medium, new Vector2(x, c.Y + 30f), "500 coins + a frame of your choice",
            HorizontalAlignment.Left, textW, UiType.Body, RouteStyle.TitleWarm);
        DrawString(UiType.Bold, new Vector2(r.Size.X - 24f - priceW, c.Y + UiType.Heading * 0.36f),
            StarterPrice, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.AccentOrange);
    }

    private void DrawCostLine(float width)
    {
        var lead = UiType.Medium; var bold = UiType.SemiBold; var size = UiType.Body;
        var wL = Measure(lead, _lead, size); var wA = Measure(bold, _a, size);
        var wM = Measure(lead, _mid, size); var wB = Measure(bold, _b, size);
        // The total width includes both coin icons and gaps so the whole line, icons and all, is
        // centred; it must match the draw order below step for step.
        var total = wL + LineCoin + Gap + wA + (_mid.Length > 0 ? wM + LineCoin + Gap + wB : 0f);
        // The coin centre sits about 0.36 of the font size above the baseline, roughly mid-height
        // of the text.
        var x = (width - total) / 2f; var coinY = LineBaseline - size * 0.36f;
        DrawString(lead, new Vector2(x, LineBaseline), _lead, HorizontalAlignment.Left, -1, size, RouteStyle.TitleWarm);
        x += wL; CoinIcon.DrawCoin(this, new Vector2(x + LineCoin / 2, coinY), LineCoin, 0.0, 1f); x += LineCoin + Gap;
        DrawString(bold, new Vector2(x, LineBaseline), _a, HorizontalAlignment.Left, -1, size, RouteStyle.TextDark); x += wA;
        if (_mid.Length == 0) return;
        DrawString(lead, new Vector2(x, LineBaseline), _mid, HorizontalAlignment.Left, -1, size, RouteStyle.TitleWarm); x += wM;
        CoinIcon.DrawCoin(this, new Vector2(x + LineCoin / 2, coinY), LineCoin, 0.0, 1f); x += LineCoin + Gap;
        DrawString(bold, new Vector2(x, LineBaseline), _b, HorizontalAlignment.Left, -1, size, RouteStyle.TextDark);
    }

    private void DrawPackCard(float width)
    {
        var r = new Rect2(0, CardTop, width, CardH);
        // The card is ONE container: a surface fill with a thin gold border per the design.
        Box.BgColor = RouteStyle.PanelInset; Box.SetCornerRadiusAll(24); Box.SetBorderWidthAll(2);
        Box.BorderColor = new Color(RouteStyle.TextGold, 0.35f);      // --coin-border, not the money colour
        DrawStyleBox(Box, r);
        // The shared box is restored to no border because DrawBox reuses it for the pill and other
        // fills; without this reset they would inherit the card's gold outline.
        Box.SetBorderWidthAll(0);
        var coinX = CardPad + CardCoin / 2;
        CoinIcon.DrawCoin(this, new Vector2(coinX, CardTop + CardH / 2), CardCoin, 0.0, 1f);
        var textX = CardPad + CardCoin + 18f;
        DrawString(UiType.Bold, new Vector2(textX, CardTop + 60f), _packAmount, HorizontalAlignment.Left,
            -1, UiType.Title, RouteStyle.TextDark);
        var pillW = 0f;
        if (PackPrice.Length > 0)
        {
            // The pill is as wide as the price text plus 22px on each side, right-aligned inside
            // the card padding.
            pillW = Measure(UiType.Bold, PackPrice, UiType.Heading) + PillPad * 2f;
            var pill = new Rect2(width - CardPad - pillW, CardTop + (CardH - PillH) / 2f, pillW, PillH);
            DrawBox(pill, RouteStyle.AccentOrange, 16);
            DrawString(UiType.Bold, new Vector2(pill.Position.X + PillPad, CardTop + 64f + UiType.Heading * 0.36f),
                PackPrice, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.CtaTitle);
        }
        // The label width leaves room for the pill and a 12px gap; with no pill it runs to the
        // card padding.
        var labelW = width - textX - CardPad - (pillW > 0f ? pillW + 12f : 0f);
        DrawString(UiType.Medium, new Vector2(textX, CardTop + 94f), PackLine, HorizontalAlignment.Left,
            labelW, UiType.Body, RouteStyle.TitleWarm);
    }

    private void DrawBox(Rect2 rect, Color color, int radius)
    {
        Box.BgColor = color; Box.SetCornerRadiusAll(radius); DrawStyleBox(Box, rect);
    }

    private void Centered(string text, Font font, int size, float baseline, float width, Color color)
    {
        var w = Measure(font, text, size);
        DrawString(font, new Vector2((width - w) / 2f, baseline), text, HorizontalAlignment.Left, -1, size, color);
    }

    private static float Measure(Font font, string text, int size) =>
        text.Length == 0 ? 0f : font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
}
