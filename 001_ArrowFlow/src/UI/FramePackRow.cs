using ArrowFlow.Billing;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The Shop's bundle row — the wide IAP advert at the foot of the avatar section:
/// every frame + every future frame, as one pill row (art + text + buy).
/// Bought = unbuyable "Owned".
/// </summary>
internal sealed partial class FramePackRow : Control
{
    private const float CardRadius = 20f;
    private const float IconAvatar = 38f;
    private const string FramePackId = "com.melvalor.arrowflow.framepack";

    internal const string PackName = "Frame Pack";
    internal const string PlaceholderPrice = "$3.99";
    internal const string FutureCopy = "Includes every future frame.";

    internal static string DetailLabel => $"All {PaidFrame.Catalog.Count} frames + future frames";
    internal static string CardLabel => $"All {PaidFrame.Catalog.Count} frames. {FutureCopy}";

    /// <summary>
    /// False when Cosmetics has no instance yet, so the row then reads as unowned and buyable.
    /// </summary>
    internal static bool Owned => Cosmetics.Instance?.OwnsEveryFrame == true;

    /// <summary>
    /// The $-placeholder when billing is unavailable; "Owned" once bought; "…" while the
    /// pack is being bought or its price is not known yet, else the store's price.
    /// </summary>
    internal static string PriceText
    {
        get
        {
            if (!Iap.Available) return PlaceholderPrice;
            if (Owned) return "Owned";
            // A pack already being bought shows "…" even when a price is known, so the row cannot
            // look ready to buy twice mid-purchase; an unknown store price also falls back to "…".
            return Iap.Buying == FramePackId ? "…" : Iap.Price(FramePackId) ?? "…";
        }
    }

    /// <summary>
    /// Buying needs billing up and the pack not owned; Buy() checks this again, so a stale press
    /// after purchase does nothing.
    /// </summary>
    internal static bool Buys => Iap.Available && !Owned;

    internal static void Buy()
    {
        if (Buys) Iap.Buy(FramePackId);
    }

    public FramePackRow()
    {
        Name = "FramePackRow";
        // The rows sit in a scrolling section: don't consume the drag; the buy button
        // (added last → on top) takes its own pointer.
        MouseFilter = MouseFilterEnum.Ignore;
        // Pass lets the button take the press while leaving drags to the scrolling parent; its
        // styles are emptied below so only the drawn card shows.
        var buy = new Button { Name = "FramePackBuyBtn", MouseFilter = MouseFilterEnum.Pass };
        var clear = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            buy.AddThemeStyleboxOverride(state, clear);
        buy.Pressed += Buy;
        AddChild(buy);
        // The button always covers the whole row, so any tap on the card buys.
        Resized += () => buy.Size = Size;
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll((int)CardRadius);
        DrawStyleBox(card, rect);

        float cy = rect.Size.Y / 2f;
        // Without billing the art and name are dimmed to 55%, and the price to 60%, matching the
        // placeholder price text.
        float alpha = Iap.Available ? 1f : 0.55f;
        var gem = new Rect2(27, cy - IconAvatar / 2f, IconAvatar, IconAvatar);
        AvatarArt.Draw(this, UserSettings.Instance?.AvatarId ?? 0, gem, alpha);
        // Frame 4 is drawn round the player's current avatar as the row's preview.
        AvatarFrames.DrawAt(this, 4, gem, 0d, alpha);

        DrawString(UiType.SemiBold, new Vector2(92, ShopPills.NameBaselineY(cy)),
            PackName, HorizontalAlignment.Left, -1f, UiType.Heading,
            new Color(RouteStyle.TextDark, alpha));
        ShopPills.DrawSubPill(this, ShopPills.SubPillRect(cy, DetailLabel), DetailLabel);
        ShopPills.DrawMoneyPrice(this, rect.Size.X, cy, PriceText,
            new Color(RouteStyle.TitleWarm, Iap.Available ? 1f : 0.6f));
    }
}
