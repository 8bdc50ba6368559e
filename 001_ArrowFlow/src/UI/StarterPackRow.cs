using ArrowFlow.Billing;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The shop's Starter Pack row — $2.99, real IAP. A plain, unstyled
/// Button covering the row carries the purchase.
/// </summary>
internal sealed partial class StarterPackRow : Control
{
    /// <summary>The placeholder only shows where the store plugin is absent
    /// — every other path takes the catalog's own formatted string.</summary>
    internal const string PlaceholderPrice = "$2.99";

    /// <summary>True once the Starter Pack is in the player's own inventory.</summary>
    internal static bool Owned => Cosmetics.Instance?.OwnsStarterPack ?? false;

    /// <summary>$-format of the store's raw price; "…" while the price is
    /// unknown or a purchase of the pack is in flight.</summary>
    internal static string PriceText
    {
        get
        {
            if (!Iap.Available)
            {
                return PlaceholderPrice;
            }

            // Owned is checked before the in-flight state, so a completed purchase shows "Owned"
            // at once.
            if (Owned)
            {
                return "Owned";
            }

            // While this pack is being bought the pill shows "…" in place of the price.
            if (Iap.Buying == "com.melvalor.arrowflow.starter")
            {
                return "…";
            }

            // A null price means the catalog hasn't answered yet; "…" holds its place.
            return Iap.Price("com.melvalor.arrowflow.starter") ?? "…";
        }
    }

    /// <summary>No store plugin on this platform → neutral price.</summary>
    internal static bool Buys => Iap.Available && !Owned;

    private const float CardRadius = 20f;

    private const float IconCoin = 44f;

    public StarterPackRow()
    {
        Name = "StarterPackRow";
        // The row ignores input so only the full-size button takes taps.
        MouseFilter = MouseFilterEnum.Ignore;

        var buyBtn = new Button
        {
            Name = "StarterPackBuyBtn",
            MouseFilter = MouseFilterEnum.Stop,
        };
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
        {
            // Empty styleboxes leave the button invisible over the drawn card.
            buyBtn.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        }

        // Buys while a store is available and the pack isn't owned; the
        // catalog request may still be loading when a player taps quickly
        // after opening the shop.
        buyBtn.Pressed += () =>
        {
            // Buys is read at tap time; with no store, or once owned, the tap does nothing.
            if (Buys)
            {
                Iap.Buy("com.melvalor.arrowflow.starter");
            }
        };
        AddChild(buyBtn);

        // The button is kept the row's size, so the whole card is the tap target.
        Resized += () => buyBtn.Size = Size;
    }

    public override void _Draw()
    {
        var bounds = new Rect2(Vector2.Zero, Size);

        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll(Mathf.RoundToInt(CardRadius));
        DrawStyleBox(card, bounds);

        // The pack's icon is a coin, and the name sits on the shop's
        // standard name baseline.
        float cy = bounds.Size.Y / 2f;
        // Without a store the name fades to 0.55, and the price to 0.6 below.
        float alpha = Iap.Available ? 1f : 0.55f;
        CoinIcon.DrawCoin(this, new Vector2(46f, cy), IconCoin,
            0, 1f);

        DrawString(UiType.SemiBold,
            new Vector2(92f, ShopPills.NameBaselineY(cy)),
            "Starter Pack", HorizontalAlignment.Left, -1f, UiType.Heading,
            new Color(RouteStyle.TextDark, alpha));
        var detailText = "500 coins + a frame of your choice";
        ShopPills.DrawSubPill(this, ShopPills.SubPillRect(cy, detailText), detailText);

        ShopPills.DrawMoneyPrice(this, bounds.Size.X, cy, PriceText,
            new Color(RouteStyle.TitleWarm, Iap.Available ? 1f : 0.6f));
    }
}
