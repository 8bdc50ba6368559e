/*
 * Presents the Arrow Grid's rules, live odds and a rotating tip in an info modal. The sheet holds
 * the odds, the move price and one tip picked when it is built. Its body turns these into rule
 * rows, odds and rarity chips and an optional sale line, then lays them out with one Flow method.
 * Flow measures when it has no draw target and paints when given one: the constructor sizes the
 * body from a measuring pass, and _Draw repeats the pass at that width, so the painted height
 * matches the reserved height. Without odds, a single offline line replaces the chips and the sale
 * line.
 */
using System.Globalization;
using System.Linq;
using ArrowFlow.Core;
using static ArrowFlow.Core.Consumable;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The Grid's rules at a glance, with the server's current numbers.</summary>
internal sealed partial class ShopGridHelpSheet : InfoModal
{
    internal const string SheetTitle = "Arrow Grid";

    internal const string Lead =
        "Build your perfect 3 × 3 shop grid. Every choice is visible before you buy.";

    internal const string EnterLabel = "Enter the grid";
    internal const string OddsUnknown = "The odds show here when you are online.";

    /// <summary>
    /// Returns three rules with the move price filled in; the body labels them by position from its
    /// three-entry Numbers array, so a fourth rule would need a fourth label.
    /// </summary>
    internal static (string Number, string Line)[] Rules(int movePrice) =>
    [
        ("Find your next item.", "Each spot can hold an item, an empty space, or a bonus gem."),
        (
            "Shape the grid.",
            $"Move a spot for {movePrice} coins, or recycle all {ShopGrid.Spots} spots.")
        ,
        ("Chase the rare finds.", "Owned items never return. A new row arrives each midnight.")
    ];

    internal GridOddsBody? Odds { get; }
    internal int MovePrice { get; }
    internal string Tip { get; }

    public ShopGridHelpSheet(GridOddsBody? odds, int movePrice)
    {
        Odds = odds;
        MovePrice = movePrice;
        // The tip is fixed per sheet, but picking it updates the shared _lastTip, so the next
        // sheet gets a different one.
        Tip = Tips[NextTip()];
        NodeName = "GridInfoModal";
        Title = SheetTitle;
    }

    /// <summary>
    /// Builds a sheet with no odds, which shows the offline line, and a move price of 10.
    /// </summary>
    public ShopGridHelpSheet()
        : this(null, 10) { }

    protected override string ActionLabel => EnterLabel;

    protected override Control MakeBody(float width) => new ShopGridHelpBody(this, width);

    /// <summary>
    /// Searches all descendants for the node named "Body"; passing owned false also matches nodes
    /// that have no owner.
    /// </summary>
    internal ShopGridHelpBody HelpBody => (ShopGridHelpBody)FindChild("Body", true, false);

    internal static readonly string[] Tips =
    [
        "Tip: Buy an item in a bonus gem's row or column to collect the gem for free.",
        "Tip: A buy rolls its row and column again. Move an item you want out of the way first.",
        "Tip: Move a bonus gem into the row or column of an item you want to get both.",
        "Tip: Your 2 free recycles reset every day at midnight Eastern.",
        "Tip: The bottom row leaves at midnight. Look there first.",
        "Tip: Legendary looks only appear in the Grid.",
        "Tip: Items you own never roll, so every item in your grid is new to you.",
        $"Tip: A Guidance+ gem pays {GuidancePlus.PriceCoins} coins instead when you already hold 3.",
        "Tip: Move can swap an item with an empty spot or a gem, too.",
        "Tip: Recycle never costs real money: 2 free a day, then 50 coins."
    ];

    /// <summary>
    /// Shared by every sheet; -1 means no tip has been picked yet.
    /// </summary>
    private static int _lastTip = -1;

    internal static int NextTip()
    {
        // After the first pick it draws from one fewer slot and shifts values at or above the last
        // pick up by one, so a tip never repeats back to back and the others stay equally likely.
        // With 10 tips and last 3: draws 0–2 stay, and 3–8 become 4–9.
        var tip = Random.Shared.Next(_lastTip < 0 ? Tips.Length : Tips.Length - 1);
        if (_lastTip >= 0 && tip >= _lastTip)
            tip++;
        return _lastTip = tip;
    }

    internal static (string Value, string Label)[]? OddsChips(GridOddsBody? odds)
    {
        // Null odds gives null chips, which the body reads as offline.
        if (odds is null)
            return null;
        return
        [
            (Percent(odds.Item), "item"),
            (Percent(odds.Empty), "empty"),
            (Percent(odds.Gem), "gem")
        ];
    }

    internal static (string Value, string Label)[]? RarityChips(GridOddsBody? odds)
    {
        if (odds is null)
            return null;
        return
        [
            RarityChip(odds, "common"),
            RarityChip(odds, "rare"),
            RarityChip(odds, "epic"),
            RarityChip(odds, "legendary")
        ];
    }

    /// <summary>
    /// A rarity missing from the server's map shows as 0%.
    /// </summary>
    private static (string Value, string Label) RarityChip(GridOddsBody odds, string rarity) =>
        (
            Percent(odds.Rarity.TryGetValue(rarity, out var percent) ? percent : 0),
            ShopGridArt.RarityLabel(rarity)
        );

    internal static string? SaleLine(GridOddsBody? odds)
    {
        // No line when odds are missing, the chance is zero or negative, or no percents are
        // listed.
        if (odds is null || odds.Discount.Chance <= 0 || odds.Discount.Percent.Count == 0)
            return null;
        var percents = odds.Discount.Percent;
        // Joins all but the last with commas and puts "or" before the last: [10, 20, 30] gives
        // "10, 20 or 30".
        var range = percents.Count == 1
            ? Number(percents[0])
            : $"{string.Join(", ", percents.GetRange(0, percents.Count - 1))} or {Number(percents[^1])}";
        return $"{odds.Discount.Chance}% of items are on sale: {range}% off.";
    }

    /// <summary>
    /// Invariant culture keeps digits the same in every locale.
    /// </summary>
    private static string Number(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static string Percent(int p) => Number(p) + "%";
}

/// <summary>Cards, odds and rules. Drawn by its own focal-center flow so its
/// measured height is exactly what it paints.</summary>
internal sealed partial class ShopGridHelpBody : Control
{
    private const float BadgeCell = 22f;
    private const float BadgeGap = 6f;
    private const float GlowBreath = 6f;
    private const float NumberW = 58f;
    internal const float RulePad = 24f;
    private const float ChipH = 62f;
    internal const float ChipGap = 12f;
    internal const float ChipRowGap = 12f;
    private const float LeadGap = 22f;
    private const float SectionGap = 20f;

    internal readonly (string Number, string Line)[] Rules;
    internal readonly (string Value, string Label)[]? Odds, Rarity;
    internal readonly string? Sale;
    internal readonly string Tip;

    private static int TextSize => UiType.Body;

    public ShopGridHelpBody(ShopGridHelpSheet sheet, float width)
    {
        Rules = ShopGridHelpSheet.Rules(sheet.MovePrice);
        Odds = ShopGridHelpSheet.OddsChips(sheet.Odds);
        Rarity = ShopGridHelpSheet.RarityChips(sheet.Odds);
        Sale = ShopGridHelpSheet.SaleLine(sheet.Odds);
        Tip = sheet.Tip;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        // Reserves the height from a measuring pass with no draw target.
        CustomMinimumSize = new Vector2(width, Flow(null, width));
    }

    /// <summary>
    /// One style box is shared by the badges and the chips; its corner radius and color are set
    /// again before each use.
    /// </summary>
    private readonly StyleBoxFlat _box = new();

    // --- One focal-center flow: measures from a null draw target and paints. ---

    private static float Height(Font font, string text, float width, int size) =>
        font.GetMultilineStringSize(
            text,
            HorizontalAlignment.Left,
            width,
            size
        ).Y;

    /// <summary>
    /// Takes a top edge and adds the font's ascent to get the baseline that DrawMultilineString
    /// expects; -1 lines means no line limit.
    /// </summary>
    private static void Wrapped(
        CanvasItem ci,
        Font font,
        string text,
        float x,
        float top,
        float width,
        int size,
        Color color,
        HorizontalAlignment align = HorizontalAlignment.Left
    ) =>
        ci.DrawMultilineString(
            font,
            new Vector2(x, top + font.GetAscent(size)),
            text,
            align,
            width,
            size,
            -1,
            color
        );

    /// <summary>The column's total height; paints it when drawn.</summary>
    private float Flow(CanvasItem? draw, float width)
    {
        // --- Hero ---
        const float heroSize = BadgeCell * 3 + BadgeGap * 2;
        // heroSize is 22·3 + 6·2 = 78, and the glow radius matches it. The grid top is 78 − 39 + 6
        // = 45, so the glow center sits at 84 and the outer ring reaches y = 6, leaving GlowBreath
        // above it.
        const float glowRadius = heroSize;
        var y = glowRadius - heroSize / 2f + GlowBreath;
        if (draw is not null)
        {
            var center = new Vector2(width / 2f, y + heroSize / 2f);
            // Four translucent circles shrink by 12% each (78, 68.64, 59.28, 49.92), so the
            // overlap darkens toward the center.
            for (var ring = 0; ring < 4; ring++)
                draw.DrawCircle(
                    center,
                    glowRadius * (1f - ring * 0.12f),
                    new Color(RouteStyle.AccentPurple, 0.035f),
                    antialiased: true
                );
            _box.SetCornerRadiusAll(6);
            for (var spot = 0; spot < ShopGrid.Spots; spot++)
            {
                // The middle column is orange and the other two are purple.
                var accent = ShopGrid.Column(spot) == 1
                    ? RouteStyle.AccentOrange
                    : RouteStyle.AccentPurple;
                _box.BgColor = accent;
                // Each badge is offset from the grid's centered left edge by its column or row
                // times 28 (cell plus gap).
                draw.DrawStyleBox(
                    _box,
                    new Rect2(
                        width / 2f - heroSize / 2f + ShopGrid.Column(spot) * (BadgeCell + BadgeGap),
                        y + ShopGrid.Row(spot) * (BadgeCell + BadgeGap),
                        BadgeCell,
                        BadgeCell
                    )
                );
            }
        }
        y += heroSize;

        // The title is painted 6 above the hero's bottom, and a fixed 64 is reserved for it rather
        // than a measured height.
        if (draw is not null)
            BottomDrawer.DrawTitle(draw, ShopGridHelpSheet.SheetTitle, y - 6f, width: width);
        y += 64f;
        var leadH = Height(UiType.Medium, ShopGridHelpSheet.Lead, width, TextSize);
        if (draw is not null)
            Wrapped(
                draw,
                UiType.Medium,
                ShopGridHelpSheet.Lead,
                0,
                y,
                width,
                TextSize,
                RouteStyle.TextDark,
                HorizontalAlignment.Center
            );
        y += leadH + LeadGap;

        // --- How it works ---
        var textX = NumberW;
        // Text is indented by NumberW to leave room for the large rule number.
        var textW = width - NumberW;
        for (var i = 0; i < Rules.Length; i++)
        {
            var (number, line) = Rules[i];
            var headH = Height(UiType.Bold, number, textW, TextSize);
            var bodyH = Height(UiType.Medium, line, textW, TextSize);
            if (draw is not null)
            {
                // A faint separator line tops each rule.
                draw.DrawLine(new Vector2(0, y), new Vector2(width, y), new(RouteStyle.TitleWarm, 0.22f), 2f);
                draw.DrawString(
                    UiType.Bold,
                    new Vector2(0, y + RulePad + UiType.Bold.GetAscent(UiType.Heading)),
                    Numbers[i],
                    HorizontalAlignment.Left,
                    -1f,
                    UiType.Heading,
                    RouteStyle.AccentOrange
                );
                Wrapped(draw, UiType.Bold, number, textX, y + RulePad, textW, TextSize,
                    RouteStyle.TextDark);
                Wrapped(draw, UiType.Medium, line, textX, y + RulePad + headH + 2,
                    textW, TextSize, RouteStyle.TitleWarm);
            }
            // The advance mirrors the drawing offsets: padding, heading, a 2-pixel gap, body,
            // padding.
            y += RulePad + headH + 2 + bodyH + RulePad;
        }

        // --- Odds ---
        if (Odds is null || Rarity is null)
        {
            // Offline branch: Odds and Rarity are both null when the sheet has no odds.
            const string unknown = ShopGridHelpSheet.OddsUnknown;
            var uh = Height(UiType.Medium, unknown, width, UiType.Caption);
            if (draw is not null)
                Wrapped(
                    draw,
                    UiType.Medium,
                    unknown,
                    0,
                    y + 4,
                    width,
                    UiType.Caption,
                    RouteStyle.TitleWarm,
                    HorizontalAlignment.Center
                );
            y += uh + 18;
        }
        else
        {
            // Chip rows have the fixed ChipH height, so their space is known without measuring.
            y += 4;

            if (draw is not null)
                ChipRow(draw, Odds, y, width);
            y += ChipH + ChipRowGap;

            if (draw is not null)
                ChipRow(draw, Rarity, y, width);
            y += ChipH + SectionGap;
            // The sale line is present only when SaleLine found a positive chance and at least one
            // percent.
            if (Sale is not null)
            {
                if (draw is not null)
                    Wrapped(
                        draw,
                        UiType.Medium,
                        Sale,
                        0,
                        y,
                        width,
                        UiType.Caption,
                        RouteStyle.TitleWarm,
                        HorizontalAlignment.Center
                    );
                y += Height(UiType.Medium, Sale, width, UiType.Caption);
            }

            // This gap follows the odds section whether or not a sale line was drawn.
            y += SectionGap;
        }

        // --- Tip ---
        if (draw is not null)
        {
            Wrapped(draw, UiType.Medium, Tip, 0, y, width, UiType.Caption,
                new Color(RouteStyle.TitleWarm, 0.85f), HorizontalAlignment.Center);
        }
        // The tip is measured in both passes, so the returned height is the same whether or not
        // anything was painted.
        return y + Height(UiType.Medium, Tip, width, UiType.Caption) + 6;
    }

    private void ChipRow(CanvasItem draw, (string Value, string Label)[] chips, float y, float width)
    {
        // Chips split the width evenly after the gaps: at width 400, three chips are (400 − 24) /
        // 3 ≈ 125.3 wide and four are (400 − 36) / 4 = 91.
        var chipW =
            (width - ChipGap * (chips.Length - 1)) / chips.Length;
        _box.SetCornerRadiusAll(14);
        _box.BgColor = RouteStyle.PanelInset;
        for (var i = 0; i < chips.Length; i++)
        {
            var rect = new Rect2(
                i * (chipW + ChipGap),
                y,
                chipW,
                ChipH
            );
            draw.DrawStyleBox(_box, rect);
            var (value, label) = chips[i];
            var valueWidth = UiType.Bold.GetStringSize(value, HorizontalAlignment.Left, -1,
                UiType.Heading).X;
            // The value is centered on its measured width, with its baseline set 6 plus the ascent
            // below the chip top.
            draw.DrawString(
                UiType.Bold,
                new Vector2(rect.GetCenter().X - valueWidth / 2, y + 6 + UiType.Bold.GetAscent(UiType.Heading)),
                value,
                HorizontalAlignment.Left,
                -1f,
                UiType.Heading,
                RouteStyle.TextGold
            );
            var labelWidth = UiType.Medium.GetStringSize(label, HorizontalAlignment.Left, -1,
                UiType.Caption).X;
            // The label is centered the same way, with its baseline 10 above the chip bottom.
            draw.DrawString(
                UiType.Medium,
                new Vector2(rect.GetCenter().X - labelWidth / 2, rect.End.Y - 10),
                label,
                HorizontalAlignment.Left,
                -1f,
                UiType.Caption,
                RouteStyle.TitleWarm
            );
        }
    }

    // --- Painting ---

    public override void _Draw() => Flow(this, CustomMinimumSize.X);

    /// <summary>
    /// Rule labels, indexed by rule position in Flow.
    /// </summary>
    private static readonly string[] Numbers = ["01", "02", "03"];
}
