/*
 * Draws one clickable card for a MusicPack on the chooser list and turns clicks into the Pressed
 * event through a transparent child Button kept the card's size. Ownership is read through
 * MusicPackSheet.Owns on every draw. The price text and the coin icon come from the same
 * owned-count test. The static Detail, PriceText and DrawCover helpers are also used outside the
 * row; the header draws its cover with DrawCover. The Dreadmarch cover texture is loaded lazily
 * once and shared by every caller.
 */
using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// One pack on the chooser list: a 64-px cover, the name, and the length
/// under it on the cream pill; the price (or the progress count) on the
/// right.
/// </summary>
internal sealed partial class MusicPackRow : Control
{
    private const float CardRadius = 20f;
    private const float CoverPx = 64f;
    private const string CoverPath = "res://assets/music/albums/dreadmarch/cover.png";
    /// <summary>
    /// Static cache shared by every caller of DrawCover; _coverTried makes the lookup happen at
    /// most once, even when the file is absent, so a missing cover is not re-checked on every draw.
    /// </summary>
    private static Texture2D? _dreadmarchCover;
    private static bool _coverTried;

    /// <summary>Raised when the row's invisible button is clicked.</summary>
    public event Action? Pressed;

    /// <summary>
    /// Assigning a pack does not itself queue a redraw.
    /// </summary>
    public MusicPack Pack = MusicPack.Ambient;

    public MusicPackRow()
    {
        // The card ignores the mouse, so clicks land on the child button, whose Pass filter also
        // lets the event continue to its ancestors.
        MouseFilter = MouseFilterEnum.Ignore;
        var pressed = new Button { Name = "PackBtn", MouseFilter = MouseFilterEnum.Pass };
        var empty = new StyleBoxEmpty();
        // An empty style for all four states makes the button draw nothing while staying
        // clickable, so the card art from _Draw shows through.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            pressed.AddThemeStyleboxOverride(state, empty);
        pressed.Pressed += () => Pressed?.Invoke();
        AddChild(pressed);
        // Keeps the button covering the whole card as the row is resized.
        Resized += () => pressed.Size = Size;
    }

    /// <summary>"5 songs · 20 min".</summary>
    internal static string Detail(MusicPack pack)
        => $"{pack.Tracks.Length} songs · {pack.TotalMinutes} min";

    /// <summary>"Owned", "2 of 3", or the bargain's price.</summary>
    internal static string PriceText(MusicPack pack, Func<MusicTrack, bool> owned)
    {
        // Owning every track gives "Owned", and a pack with no tracks also counts as fully owned.
        // Otherwise a for-sale pack shows the price of its missing coins, and any other pack shows
        // a count, e.g. 2 of 3 owned gives "2 of 3".
        int count = pack.OwnedCount(owned);
        if (count == pack.Tracks.Length) return "Owned";
        return pack.ForSale ? MusicPack.Price(pack.MissingCoins(owned)).ToString()
                            : $"{count} of {pack.Tracks.Length}";
    }

    /// <summary>The pack's art square: the Dreadmarch cover, drawn flat,
    /// or a cream square with the warm music note over it.</summary>
    internal static void DrawCover(CanvasItem ci, MusicPack pack, Rect2 rect)
    {
        // Only this pack tries for file art; every other pack gets the drawn square.
        if (pack == MusicPack.Dreadmarch)
        {
            // Absent when the file isn't there — then the themed square below.
            if (!_coverTried)
            {
                _coverTried = true;
                _dreadmarchCover = ResourceLoader.Exists(CoverPath)
                    ? GD.Load<Texture2D>(CoverPath)
                    : null;
            }
            if (_dreadmarchCover != null)
            {
                ci.DrawTextureRect(_dreadmarchCover, rect, false);
                return;
            }
        }
        // Corner radius is 18% of the side: 11.52 px for the 64-px row cover, 20.16 px for the
        // 112-px header cover.
        CanvasDrawing.DrawRoundedFlatRect(ci, rect, RouteStyle.PanelInset, rect.Size.X * 0.18f);
        Icons.Draw(ci, "music", rect.GetCenter(), 50f, RouteStyle.AccentOrange);
    }

    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    public override void _Draw()
    {
        var card = new Rect2(Vector2.Zero, Size);
        CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, CardRadius);
        float centre = card.Size.Y / 2f;
        DrawCover(this, Pack, new Rect2(18, centre - CoverPx / 2f, CoverPx, CoverPx));
        // The text column starts 22 px after the cover, at 104 px.
        float textX = 18f + CoverPx + 22f;
        DrawString(UiType.SemiBold, new Vector2(textX, ShopPills.NameBaselineY(centre)),
            Pack.Name, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        string detail = Detail(Pack);
        var pill = ShopPills.SubPillRect(centre, detail);
        // The pill is nudged 12 px right of where SubPillRect places it.
        ShopPills.DrawSubPill(this, new Rect2(pill.Position + new Vector2(12f, 0f), pill.Size), detail);

        // Converted once to a delegate and reused by PriceText and OwnedCount below.
        var owned = (Func<MusicTrack, bool>)MusicPackSheet.Owns;
        string price = PriceText(Pack, owned);
        // True exactly when PriceText returned a price, so the coin appears only beside a price.
        bool priced = Pack.ForSale && Pack.OwnedCount(owned) < Pack.Tracks.Length;
        float right = card.Size.X - 40f;
        var priceSize = UiType.SemiBold.GetStringSize(price, HorizontalAlignment.Left, -1, UiType.Heading);
        // Right-aligned by measuring first and starting at right minus the width. "Owned" is
        // orange, a price is drawn at half alpha while offline, and counts use full TitleWarm.
        DrawString(UiType.SemiBold, new Vector2(right - priceSize.X, centre + UiType.Heading / 2.8f),
            price, HorizontalAlignment.Left, -1, UiType.Heading,
            price == "Owned" ? RouteStyle.AccentOrange
                 : new Color(RouteStyle.TitleWarm,
                     priced && !OnlineEconomy.IsOnline ? 0.5f : 1f));
        // The coin is centred 28 px left of the price's left edge.
        if (priced)
            CoinIcon.DrawCoin(this, new Vector2(right - priceSize.X - 8f - 20f, centre), 40f);
    }
}
