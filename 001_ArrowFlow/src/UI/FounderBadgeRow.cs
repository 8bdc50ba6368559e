using ArrowFlow.Billing;
using ArrowFlow.Gameplay;
using Godot;
using System;
namespace ArrowFlow.UI;

/// <summary>
/// The shop's Founder Badge row — a $25 non-consumable, real IAP.
///
/// The price pill reflects three gates at once:
///  - CAP — OnlineEconomy.FounderRemaining counts the editions left; at zero
///    the pill flips to "Sold out". An unreachable counter (null) never
///    counts as sold out.
///  - STORE — the catalog's price, or "…" while that price is unknown or a
///    purchase of this product is in flight.
///  - OWNED — an owned edition draws "Owned".
/// On a store-less platform the price pill reads the $25 placeholder.
///
/// The info circle beside the price raises InfoRequested. The price pill
/// buys while PriceBuys holds and otherwise opens the same info surface.
/// Both are plain, unstyled Buttons laid over the drawing.
/// </summary>
internal sealed partial class FounderBadgeRow : Control
{
    private readonly Button _infoBtn;

    private readonly Button _priceBtn;

    /// <summary>Raised by the i circle, or by the price pill when it can't buy.</summary>
    internal event Action? InfoRequested;

    internal const string BadgeName = "Founder Badge";

    internal static string TitleText => BadgeName;

    internal const string IncludesLabel = "Includes the World Flag Pack";

    internal const string PlaceholderPrice = "$25";

    internal const string OwnedLabel = "Owned";

    internal const string SoldOutLabel = "Sold out";

    private const float CardRadius = 20f;

    private const float InfoGap = 16f;

    internal const float InfoRadius = 15f;

    private const float InfoHitSize = 48f;

    /// <summary>$-format of the store's raw price; "…" while a catalog
    /// request is unsettled — never the placeholder's number in the
    /// store build.</summary>
    internal static string PriceText
    {
        get
        {
            // With no store there is nothing to own or sell out, so the placeholder wins over
            // every other state.
            if (!Iap.Available)
            {
                return PlaceholderPrice;
            }

            // Owned is checked before sold out, so an owner still sees "Owned" once the cap
            // reaches zero.
            if (OnlineEconomy.FounderOwned)
            {
                return OwnedLabel;
            }

            if (SoldOut)
            {
                return SoldOutLabel;
            }

            // An in-flight purchase of this product hides the price, so a second tap can't show a
            // stale price mid-purchase.
            if (Iap.Buying == "com.melvalor.arrowflow.founder")
            {
                return "…";
            }

            // A null price means the catalog hasn't answered yet; "…" stands in until it does.
            return Iap.Price("com.melvalor.arrowflow.founder") ?? "…";
        }
    }

    /// <summary>True at 0 left — the cap reads "0 of 500 left" and the price
    /// pill flips to "Sold out". Null (unreachable counter) is never sold out.</summary>
    internal static bool SoldOut => OnlineEconomy.FounderRemaining == 0;

    /// <summary>The button's buy gate — a store, not owned, not sold out.
    /// The catalog may still be loading.</summary>
    internal static bool PriceBuys =>
        Iap.Available && !OnlineEconomy.FounderOwned && !SoldOut;

    /// <summary>The pill's left label: "N of 500 left", or null when the counter
    /// is unreachable (the pill then shows just IncludesLabel).</summary>
    internal static string? SupplyLabel(int? remaining) => remaining is { } n
        ? $"{n} of 500 left"
        : null;

    /// <summary>No store on this platform: the price pill goes neutral.</summary>
    internal static bool Disabled => !Iap.Available;

    private void OpenInfo()
    {
        // The null-conditional lets the row work when no audio manager exists, such as in tests.
        AudioManager.Instance?.PlaySfx("ui_open");
        InfoRequested?.Invoke();
    }

    public FounderBadgeRow()
    {
        Name = "FounderBadgeRow";
        // The row itself ignores input so only the two overlaid buttons take taps.
        MouseFilter = MouseFilterEnum.Ignore;

        _infoBtn = MakeButton("FounderInfoBtn", OpenInfo);
        // The hit box is 48 square, larger than the 15-radius circle, to give a comfortable touch
        // target.
        _infoBtn.Size = new Vector2(InfoHitSize, InfoHitSize);

        // The price pill carries the purchase when enabled; tapping an
        // unavailable edition opens the same info surface as the i circle.
        _priceBtn = MakeButton("FounderPriceBtn", () =>
        {
            // PriceBuys is read at tap time, so a change in ownership or supply between draws is
            // still honoured.
            if (PriceBuys)
            {
                Iap.Buy("com.melvalor.arrowflow.founder");
            }
            else
            {
                OpenInfo();
            }
        });

        // Buttons follow the row's size; _Draw also re-places them because the price text can
        // change width without a resize.
        Resized += PlaceButtons;
    }

    private Button MakeButton(string name, Action onPressed)
    {
        var button = new Button { Name = name, MouseFilter = MouseFilterEnum.Stop };
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
        {
            // Empty styleboxes in every state leave the buttons invisible, so the drawing under
            // them shows through.
            button.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        }
        button.Pressed += onPressed;
        AddChild(button);
        return button;
    }

    internal static Rect2 PriceRect(float rowWidth, float centerY) =>
        ShopPills.MoneyPriceRect(rowWidth, centerY, PriceText);

    internal static Vector2 InfoCenter(float rowWidth, float centerY) =>
        new(PriceRect(rowWidth, centerY).Position.X - InfoGap - InfoRadius, centerY);

    private void PlaceButtons()
    {
        float cy = Size.Y / 2f;
        // Centring the 48 box on the circle centre puts its top-left at the centre minus 24 on
        // each axis.
        _infoBtn.Position = InfoCenter(Size.X, cy) - _infoBtn.Size / 2f;
        Rect2 price = PriceRect(Size.X, cy);
        // The pill's hit area starts 8 left of the pill but never overlaps the info button's hit
        // box.
        float x = Mathf.Max(price.Position.X - 8f, _infoBtn.Position.X + _infoBtn.Size.X);
        // The price hit area is at least 48 tall even when the drawn pill is shorter.
        float height = Mathf.Max(price.Size.Y, InfoHitSize);
        _priceBtn.Position = new Vector2(x, cy - height / 2f);
        // Width runs from the clamped start to the pill's right edge, so the tap area always
        // reaches the pill's end.
        _priceBtn.Size = new Vector2(price.End.X - x, height);
    }

    /// <summary>The count pill's whole text — the supply label, or the
    /// includes note when owned or when the counter is unreachable.</summary>
    internal static string PillText =>
        (OnlineEconomy.FounderOwned ? null : SupplyLabel(OnlineEconomy.FounderRemaining))
            ?? IncludesLabel;

    internal static Rect2 PillRect(float centerY) =>
        ShopPills.SubPillRect(centerY, PillText);

    public override void _Draw()
    {
        var bounds = new Rect2(Vector2.Zero, Size);

        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll(Mathf.RoundToInt(CardRadius));
        DrawStyleBox(card, bounds);

        float cy = bounds.Size.Y / 2f;

        // The star marks this as the shop's collector edition — warm gold,
        // dimmed while the store is down.
        Icons.Draw(this, "star", new Vector2(46f, cy),
            50f, new Color(RouteStyle.TitleWarm, Disabled ? 0.55f : 1f));

        // Name in the left label space, on the shop's standard name baseline.
        DrawString(UiType.SemiBold,
            new Vector2(92f, ShopPills.NameBaselineY(cy)),
            TitleText, HorizontalAlignment.Left, -1f, UiType.Heading,
            new Color(RouteStyle.TextDark, Disabled ? 0.55f : 1f));

        // The i circle sits just left of the screen-right price pill.
        Vector2 infoCenter = InfoCenter(bounds.Size.X, cy);
        DrawCircle(infoCenter, InfoRadius, RouteStyle.PanelInset);
        // Radius 14 keeps the 2-pixel ring just inside the 15-radius filled circle.
        DrawArc(infoCenter, 14f, 0f, Mathf.Tau, 32, RouteStyle.TitleWarm, 2f, true);
        var glyphSize = UiType.Bold.GetStringSize("i", HorizontalAlignment.Center, -1f, UiType.Body);
        DrawString(UiType.Bold,
            new Vector2(infoCenter.X - glyphSize.X / 2f, infoCenter.Y + glyphSize.Y / 3f),
            "i", HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);

        // The count pill: the supply left, or the includes note.
        string pill = PillText;
        // PlaceButtons runs here because PriceText, and with it the pill width, can change without
        // the row resizing.
        ShopPills.DrawSubPill(this, ShopPills.SubPillRect(cy, pill), pill);
        PlaceButtons();

        ShopPills.DrawMoneyPrice(this, bounds.Size.X, cy, PriceText,
            new Color(RouteStyle.TitleWarm, Disabled ? 0.6f : 1f));
    }
}
