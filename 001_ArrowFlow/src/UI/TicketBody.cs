using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The centred arena-tickets body: one rounded card split by a centre divider into a ticket half (the
/// ticket glyph + count) and a coins half (the coin icon + balance), above a list of icon-led text lines with an
/// optional refill line. Refits the numbers on resize and whenever the balance changes.</summary>
internal sealed partial class TicketBody : Control
{
    private const float CardTop = 92f;     // y of the card top, relative to the body
    private const float CardHeight = 156f;
    private const float RowsTop = 292f;
    private const float RowGap = 46f;
    private const float IconSize = 40f;
    private const float TextX = 84f;
    private const float BigIcon = 64f;
    private const float BigGap = 20f;
    private const float HalfPad = 20f;
    private const float CardRadius = 36f;
    internal const int MinFont = 28;
    private const int FontStep = 4;

    private string _count = "—";
    private string _coins = "";
    private int _coinValue = -1;
    private int _font = UiType.Hero;
    private string _refill = "";
    private string[] _lines = System.Array.Empty<string>();
    private readonly TicketGlyphView _glyph = new(64f);

    /// <summary>The shared card fill, built once; its colour is set each time the card is drawn.</summary>
    private static readonly StyleBoxFlat CardBox = MakeCardBox();

    private static StyleBoxFlat MakeCardBox()
    {
        StyleBoxFlat box = new();
        box.SetCornerRadiusAll((int)CardRadius);
        return box;
    }

    public TicketBody()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_glyph, forceReadableName: false, @internal: InternalMode.Disabled);
    }

    internal string CountText => _count;
    internal string CoinText => _coins;
    internal int NumberFont => _font;
    internal string RefillText => _refill;
    internal string[] LinesShown => _lines;

    internal void Set(int? tickets, int coins, string refill, string[] lines)
    {
        _count = tickets?.ToString() ?? "—";
        // Resetting the cache forces SetCoins to accept the value even when it equals the previous
        // balance, so Refit always runs after the ticket count has changed.
        _coinValue = -1; // the SetCoins below is always a fresh first set
        SetCoins(coins);
        _refill = refill;
        _lines = lines;
        PlaceGlyph();
    }

    /// <summary>Update the coin balance only, and refit the numbers, when it actually changed. Returns whether
    /// it did.</summary>
    internal bool SetCoins(int coins)
    {
        // An unchanged balance returns before Refit, so repeated updates with the same coins cost
        // no font measuring or glyph placement.
        if (coins == _coinValue) { return false; }
        _coinValue = coins;
        _coins = HalvingClient.FormatCount(coins);
        Refit();
        return true;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) { Refit(); }
    }

    private void Refit()
    {
        // Font size depends on both the strings and the width, so a resize or a new balance must
        // refit before the glyph is placed again.
        _font = FitFont(_count, _coins, Size.X);
        PlaceGlyph();
    }

    /// <summary>Centres the ticket glyph view on the point given by TicketGlyphCenter.</summary>
    private void PlaceGlyph()
    {
        // The glyph is a child Control rather than drawn in _Draw, so its position must follow the
        // count text and font; subtracting half its size turns the centre point into a top-left
        // position.
        _glyph.Position = TicketGlyphCenter(Size.X, _count, _font) - _glyph.Size / 2f;
    }

    // Fit the counts to the room (half the width minus the icons and a gap), stepping DOWN from the hero size,
    // so a big balance or a 3-digit ticket count SHRINKS rather than pressing under the card edges or the divider.

    internal static float NumberRoom(float width) => width / 2f - IconSize - BigIcon - HalfPad;

    /// <summary>
    /// Both numbers share one size, so the wider of the two decides it. The loop stops at MinFont
    /// even if the text still overflows, and it can step below MinFont when the step from
    /// UiType.Hero does not land on it exactly.
    /// </summary>
    internal static int FitFont(string left, string right, float width)
    {
        // Example: a width of 600 leaves 300 - 40 - 64 - 20 = 176 px for each number.
        float room = NumberRoom(width);
        int font = UiType.Hero;
        while (font > MinFont && Mathf.Max(UiType.Bold.GetStringSize(left, fontSize: font).X, UiType.Bold.GetStringSize(right, fontSize: font).X) > room)
        {
            font -= FontStep;
        }
        return font;
    }

    public override void _Draw()
    {
        BottomDrawer.DrawTitle(this, "Arena Tickets", 0, 0, Size.X);
        DrawCountCard(this, Size.X, _count, _coins, _font);

        float textWidth = Size.X - TextX;
        float y = RowsTop;
        for (int i = 0; i < _lines.Length; i++)
        {
            // Each row takes at least the body size plus 8 px, so an empty or one-line string
            // still leaves a full row of space.
            float height = Mathf.Max(UiType.Medium.GetMultilineStringSize(_lines[i], width: textWidth, fontSize: UiType.Body).Y, UiType.Body + 8);
            // The icon sits just over halfway down the first text line rather than at the centre
            // of the wrapped block.
            float iconCenterY = y + UiType.Body * 0.55f;

            DrawLineIcon(i, new Vector2(IconSize / 2f, iconCenterY));
            DrawMultilineString(UiType.Medium, new Vector2(TextX, y + UiType.Body), _lines[i],
                width: textWidth, fontSize: UiType.Body, modulate: RouteStyle.TextDark);
            y += height;

            // The refill text under the second line, when there is one.
            if (i == 1 && _refill.Length > 0)
            {
                DrawString(UiType.SemiBold, new Vector2(TextX, y + UiType.Body * 0.9f), _refill,
                    width: textWidth, fontSize: UiType.Body, modulate: RouteStyle.AccentOrange);
                // This advance makes room for the refill line before the usual row gap is added.
                y += UiType.Body + 12;
            }
            y += RowGap;
        }
    }

    /// <summary>The card with its two halves (ticket count; coin balance) and a centre divider, sized to the
    /// given width.</summary>
    internal static void DrawCountCard(CanvasItem ci, float width, string tickets, string coins, int font)
    {
        // CardBox is shared across all draws, so the colour is set again each time instead of
        // relying on what an earlier caller left.
        CardBox.BgColor = RouteStyle.PanelInset;
        ci.DrawStyleBox(CardBox, new Rect2(0, CardTop, width, CardHeight));

        float midY = CardTop + CardHeight / 2;
        ci.DrawLine(new Vector2(width / 2, CardTop + 28), new Vector2(width / 2, CardTop + CardHeight - 28),
            new Color(RouteStyle.TitleWarm, 0.3f), 2f);

        // Each half: icon + number centred in its quarter (the coins one carries the coin disc), so the halves
        // balance; the number's left edge is fixed so the icon always sits just left of it.
        DrawHalf(ci, width / 4, midY, tickets, font, coin: false);
        // The halves are centred on the quarter points, so the divider at width / 2 always
        // separates them evenly.
        DrawHalf(ci, width * 3 / 4, midY, coins, font, coin: true);
    }

    /// <summary>The left edge of one half's content: its centre minus half of the text offset plus the number's
    /// width.</summary>
    private static float HalfLeft(float centerX, string number, int font) =>
        centerX - (TextX + UiType.Bold.GetStringSize(number, fontSize: font).X) / 2;

    /// <summary>Where the ticket glyph is centred: 32 px right of the ticket half's left edge, on the card's
    /// middle line.</summary>
    internal static Vector2 TicketGlyphCenter(float width, string tickets, int font) =>
        new(HalfLeft(width / 4, tickets, font) + 32, CardTop + CardHeight / 2);

    private static void DrawHalf(CanvasItem ci, float centerX, float midY, string number, int font, bool coin)
    {
        float left = HalfLeft(centerX, number, font);
        // The coin disc and the ticket glyph both use left + 32 as their centre, so the two halves
        // line up the same way.
        if (coin) { CoinIcon.DrawCoin(ci, new Vector2(left + 32, midY), BigIcon); }
        ci.DrawString(UiType.Bold, new Vector2(left + BigIcon + HalfPad, midY + font * 0.36f), number,
            fontSize: font, modulate: RouteStyle.TextDark);
    }

    private void DrawLineIcon(int index, Vector2 center)
    {
        switch (index)
        {
            case 0: TicketGlyph.Draw(this, center, IconSize); break;
            case 1: Icons.Draw(this, "refresh", center, IconSize, RouteStyle.AccentPurple); break;
            case 2: CoinIcon.DrawCoin(this, center, IconSize); break;
            // Any index from 3 upward falls back to the trophy icon.
            default: Icons.Draw(this, "trophy", center, IconSize, RouteStyle.AccentPurple); break;
        }
    }
}
