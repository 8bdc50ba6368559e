using ArrowFlow.Billing;
using ArrowFlow.Core;
using Godot;
namespace ArrowFlow.UI;

/// <summary>
/// The shop's World Flag Pack row — $3.99, real IAP. Ownership reads
/// Cosmetics.OwnsEveryFlag; an owned pack draws "Owned" and the row no
/// longer buys.
/// </summary>
internal sealed partial class FlagPackRow : Control
{
    internal const string PackName = "World Flag Pack";

    internal static string DetailLabel => $"All {FlagAvatar.Catalog.Count} flags + future flags";

    /// <summary>The placeholder only shows where the store plugin is absent
    /// — every other path takes the catalog's own formatted string.</summary>
    internal const string PlaceholderPrice = "$3.99";

    internal const string OwnedLabel = "Owned";

    private const float CardRadius = 20f;

    private const float IconSize = 56f;

    /// <summary>True once the player owns every flag.</summary>
    internal static bool Owned => Cosmetics.Instance?.OwnsEveryFlag ?? false;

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

            // Ownership is checked before the in-flight state, so a finished purchase reads
            // "Owned" right away.
            if (Owned)
            {
                return OwnedLabel;
            }

            // While this pack is being bought the pill shows "…" rather than a price.
            if (Iap.Buying == "com.melvalor.arrowflow.flagpack")
            {
                return "…";
            }

            // A null price means the catalog hasn't loaded, shown as "…" until it arrives.
            return Iap.Price("com.melvalor.arrowflow.flagpack") ?? "…";
        }
    }

    /// <summary>No store plugin on this platform → neutral price.</summary>
    internal static bool Buys => Iap.Available && !Owned;

    /// <summary>Buys the pack while Buys holds; the catalog request may
    /// still be loading when a player taps quickly after opening the shop.</summary>
    internal static void Buy()
    {
        // Buys is read at tap time; a tap with no store or an owned pack does nothing.
        if (Buys)
        {
            Iap.Buy("com.melvalor.arrowflow.flagpack");
        }
    }

    public FlagPackRow()
    {
        Name = "FlagPackRow";
        // The row ignores input; the full-size button on top takes all taps.
        MouseFilter = MouseFilterEnum.Ignore;

        var buyBtn = new Button
        {
            Name = "FlagPackBuyBtn",
            MouseFilter = MouseFilterEnum.Stop,
        };
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
        {
            // Empty styleboxes keep the button invisible over the drawn card in every state.
            buyBtn.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        }

        buyBtn.Pressed += Buy;
        AddChild(buyBtn);
        // The button covers the whole row, so a tap anywhere on the card starts the purchase.
        Resized += () => buyBtn.Size = Size;
    }

    public override void _Draw()
    {
        var bounds = new Rect2(Vector2.Zero, Size);

        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll(Mathf.RoundToInt(CardRadius));
        DrawStyleBox(card, bounds);

        float cy = bounds.Size.Y / 2f;
        // Without a store the icon and name fade to 0.55, while the price uses 0.6 below.
        float alpha = Iap.Available ? 1f : 0.55f;

        // One flag stands in for the pack, drawn in the same avatar art.
        var usa = FlagAvatar.Find("usa");
        // The icon is a square IconSize box, 56 wide, starting 18 from the left and vertically
        // centred.
        FlagAvatarArt.Draw(this, usa,
            new Rect2(18f, cy - IconSize / 2f, IconSize, IconSize), 0, alpha);

        DrawString(UiType.SemiBold,
            new Vector2(92f, ShopPills.NameBaselineY(cy)),
            PackName, HorizontalAlignment.Left, -1f, UiType.Heading,
            new Color(RouteStyle.TextDark, alpha));

        ShopPills.DrawSubPill(this, ShopPills.SubPillRect(cy, DetailLabel), DetailLabel);

        ShopPills.DrawMoneyPrice(this, bounds.Size.X, cy, PriceText,
            new Color(RouteStyle.TitleWarm, Iap.Available ? 1f : 0.6f));
    }
}
