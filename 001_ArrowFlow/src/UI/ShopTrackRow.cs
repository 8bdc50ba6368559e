using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// One music track row in the map screen's shop list. Tapping ANYWHERE on the card
/// previews the track (the card itself is the button); the Buy pill is a real
/// <see cref="Button"/> child, hidden once the track is owned.
/// </summary>
internal sealed partial class ShopTrackRow : Control
{
    public MusicTrack Track = null!;
    public event System.Action? PreviewRequested;
    public event System.Action? BuyPressed;
    public ShopTrackRow() => MouseFilter = MouseFilterEnum.Ignore;

    private const float CardRadius = 20f;
    private Button? _buyButton;

    public override void _Ready()
    {
        var flat = new StyleBoxEmpty();

        // Pass lets the press reach this button and then carry on to the parents, so a drag that
        // starts on a card can still reach the list.
        var card = new Button { MouseFilter = MouseFilterEnum.Pass };
        card.AddThemeStyleboxOverride("normal", flat);
        card.AddThemeStyleboxOverride("hover", flat);
        card.AddThemeStyleboxOverride("pressed", flat);
        card.AddThemeStyleboxOverride("focus", flat);
        card.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        card.Pressed += () => PreviewRequested?.Invoke();
        AddChild(card);

        // Added after the card so it sits on top and takes taps on the pill first; the other order
        // would let the card swallow Buy taps as previews.
        _buyButton = new Button { MouseFilter = MouseFilterEnum.Pass };
        _buyButton.AddThemeStyleboxOverride("normal", flat);
        _buyButton.AddThemeStyleboxOverride("hover", flat);
        _buyButton.AddThemeStyleboxOverride("pressed", flat);
        _buyButton.AddThemeStyleboxOverride("focus", flat);
        _buyButton.Pressed += () => BuyPressed?.Invoke();
        AddChild(_buyButton);

        Resized += PositionBuyButton;
        PositionBuyButton();
    }

    /// <summary>
    /// Mirrors the pill math in <see cref="_Draw"/> (Buy or Equip + coin label).
    /// Both variants use the same rect — Buy for unowned, Equip for owned.
    /// </summary>
    private void PositionBuyButton()
    {
        // Size is zero before the first layout; Resized calls this again once it is real.
        if (Size.X <= 0f) return;
        var r = ShopPills.EquipRect(Size.X, Size.Y / 2f);
        _buyButton!.Position = r.Position;
        _buyButton.Size = r.Size;
        // A hidden button takes no input, so taps on the Equipped pill fall through to the card
        // and preview instead.
        _buyButton.Visible = !Cosmetics.Instance.IsTrackOwned(Track.Id);
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);

        var bg = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        bg.SetCornerRadiusAll((int)CardRadius);
        DrawStyleBox(bg, r);

        float pcy = r.Size.Y / 2f;
        // Plain music note on the left as a track-art stand-in.
        Icons.Draw(this, "music", new Vector2(46f, pcy), 50f, RouteStyle.TitleWarm);
        DrawString(UiType.SemiBold, new Vector2(46f + 46f, pcy + 9.285714f), Track.Name,
            HorizontalAlignment.Left, -1f, 26, RouteStyle.TextDark);

        var font = UiType.SemiBold;
        bool owned = Cosmetics.Instance.IsTrackOwned(Track.Id);
        // Set here as well so a purchase hides the button on the next redraw, even when the row
        // never resizes.
        _buyButton!.Visible = !owned;
        if (owned)
        {
            ShopPills.DrawEquipped(this, r.Size.X, pcy);
            return;
        }

        var buyR = ShopPills.EquipRect(r.Size.X, pcy);
        var buyPill = new StyleBoxFlat
        {
            BgColor = OnlineEconomy.IsOnline ? RouteStyle.AccentOrange : RouteStyle.DropletEmpty
        };
        buyPill.SetCornerRadiusAll(24);
        DrawStyleBox(buyPill, buyR);
        var bw = font.GetStringSize("Buy", HorizontalAlignment.Left, -1f, 20);
        DrawString(font, buyR.Position + new Vector2((108f - bw.X) / 2f, 31.142857f), "Buy",
            HorizontalAlignment.Left, -1f, 20, RouteStyle.PanelCream);
        string buyStr = Track.PriceCoins.ToString();
        var bsz = font.GetStringSize(buyStr, HorizontalAlignment.Left, -1f, 26);
        float coinDia = 40f;
        // The coin x comes from the width of "1200", not from the price, so coins form one column
        // across rows while each price stays right-aligned to the pill.
        float basesW = font.GetStringSize("1200", HorizontalAlignment.Left, -1f, 26).X;
        float coinLeft = buyR.Position.X - 14f - basesW - 8f - 25f;
        CoinIcon.DrawCoin(this, new Vector2(coinLeft, pcy), coinDia);
        DrawString(font, new Vector2(buyR.Position.X - 14f - bsz.X, pcy + 9.285714f), buyStr,
            HorizontalAlignment.Left, -1f, 26, RouteStyle.TitleWarm);
    }
}
