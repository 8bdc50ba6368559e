using System;
using Godot;
using Godot.Bridge;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>A full-width row of the roomier shop list: the swatch, the name, a subtitle when one
/// tells the item apart, a Preview pill, and a trailing state — the coin price, or Equip/Equipped
/// once owned. A Control, so the column's scroll container handles the dragging.</summary>
internal sealed partial class ShopCosmeticRow : Control
{
    public string ItemId = "";
    public string ItemName = "";
    public string Subtitle = "";
    public int PriceCoins;
    public Func<bool> IsOwned = () => false;
    public Func<bool> IsEquipped = () => false;
    /// <summary>Draws the item's swatch: canvas, center, radius.</summary>
    public Action<CanvasItem, Vector2, float> DrawSwatch = (_, _, _) => { };

    public event Action? Pressed;
    public event Action? PreviewRequested;

    private const float SwatchRadius = 22f, CardRadius = 20f, PreviewW = 92f, TextX = 92f;
    internal const int SubtitleMaxLines = 2;
    private const float SubtitleMaxTextScale = 1.15f;

    private Button _previewButton = null!;

    /// <summary>
    /// The row itself ignores the mouse; only its two child buttons take presses, and they pass
    /// them on to the scroll container.
    /// </summary>
    public ShopCosmeticRow() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Ready()
    {
        var hollow = new StyleBoxEmpty();
        // Both buttons pass pointer events on, so a press landing on one still reaches the
        // scroll container's drag handling.
        var main = new Button { MouseFilter = MouseFilterEnum.Pass };
        _previewButton = new Button { MouseFilter = MouseFilterEnum.Pass };
        // The main button covers the whole row, so a press anywhere outside the preview pill
        // counts as pressing the item.
        main.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        main.Pressed += () => Pressed?.Invoke();
        _previewButton.Pressed += () => PreviewRequested?.Invoke();
        // The preview button is added after the main one, so it sits above it and takes presses
        // within its own rect.
        foreach (var button in new[] { main, _previewButton })
        {
            // Every state gets the same empty style, so the buttons draw nothing and the row's own
            // _Draw shows through.
            foreach (var slot in new[] { "normal", "hover", "pressed", "focus" })
                button.AddThemeStyleboxOverride(slot, hollow);
            AddChild(button);
        }
        // The preview button has no anchors, so it is placed again whenever the row resizes.
        Resized += PositionPreviewButton;
        PositionPreviewButton();
    }

    /// <summary>The preview pill's rect, sitting just before the trailing control so it cannot
    /// cover it.</summary>
    private static Rect2 PreviewRect(float rowWidth, float centerY)
    {
        var rect = ShopPills.SellRect(rowWidth, centerY);
        // 104 is the 92-wide pill plus a 12-pixel gap before the sell rect, so the pill's right
        // edge stops 12 pixels short of it.
        rect.Position -= new Vector2(104f, 0f);
        rect.Size = new Vector2(92f, 48f);
        return rect;
    }

    /// <summary>The subtitle's wrap width: from the text column up to the preview pill, less a
    /// small margin.</summary>
    internal static float SubtitleRoom(float rowWidth)
        => PreviewRect(rowWidth, 0f).Position.X - ShopCosmeticRow.TextX - 12f;

    private void PositionPreviewButton()
    {
        // Before the first layout the size is still zero, and placing the pill then would use a
        // meaningless rect.
        if (Size.X <= 0f)
            return;
        Rect2 rect = PreviewRect(Size.X, Size.Y / 2f);
        _previewButton.Position = rect.Position;
        _previewButton.Size = rect.Size;
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll(20);
        DrawStyleBox(card, rect);

        float cy = rect.Size.Y / 2f;
        DrawSwatch(this, new Vector2(46f, cy), ShopCosmeticRow.SwatchRadius);

        Rect2 preview = PreviewRect(rect.Size.X, cy);
        // With a subtitle the text scale is capped so name and subtitle both fit the row; a
        // one-line row centers its name vertically.
        float scale = Subtitle.Length > 0 ? UiType.ScaleCapped(ShopCosmeticRow.SubtitleMaxTextScale) : UiType.TextScale;
        // The name's size is the smaller of the scaled 26 and the size ShopPills.NameSize allows
        // up to the preview pill's left edge, so a long name shrinks instead of running under the
        // pill.
        int fontSize = Mathf.Min(Mathf.RoundToInt(26f * scale), ShopPills.NameSize(ItemName, preview.Position.X));
        var nameBaseline = new Vector2(ShopCosmeticRow.TextX,
            Subtitle.Length > 0 ? (cy - 10f * scale) : (cy + fontSize / 2.8f));
        DrawString(UiType.SemiBold, nameBaseline, ItemName, HorizontalAlignment.Left, -1, fontSize, RouteStyle.TextDark);
        if (Subtitle.Length > 0)
            DrawMultilineString(UiType.Medium, new Vector2(ShopCosmeticRow.TextX, cy + 12f * scale), Subtitle,
                HorizontalAlignment.Left, ShopCosmeticRow.SubtitleRoom(rect.Size.X),
                Mathf.RoundToInt(16f * scale), ShopCosmeticRow.SubtitleMaxLines,
                new Color(RouteStyle.TextDark, 0.7f));
        Vector2 previewTextSize = UiType.SemiBold.GetStringSize("Preview", HorizontalAlignment.Left, -1,
            ShopPills.PillFont("Preview", ShopCosmeticRow.PreviewW));
        DrawString(UiType.SemiBold,
            preview.Position + new Vector2((ShopCosmeticRow.PreviewW - previewTextSize.X) / 2f,
                24f + ShopPills.PillFont("Preview", ShopCosmeticRow.PreviewW) / 2.8f), "Preview", HorizontalAlignment.Left, -1,
            ShopPills.PillFont("Preview", ShopCosmeticRow.PreviewW), RouteStyle.TitleWarm);

        if (IsEquipped())
        {
            ShopPills.DrawEquipped(this, rect.Size.X, cy);
        }
        else if (IsOwned())
        {
            ShopPills.DrawEquip(this, rect.Size.X, cy);
        }
        else
        {
            // The coin then the number, flush right; the coin sits where a four-digit price
            // leaves room, so the number grows leftward instead of running off.
            float right = rect.Size.X - 40f;
            string text = PriceCoins.ToString();
            Vector2 size = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, ShopPills.PriceFont);
            // The coin's place is fixed by the width of "1200", not by this price, so coins line
            // up across rows whatever the price.
            float narrowestWidth = UiType.SemiBold.GetStringSize("1200", HorizontalAlignment.Left, -1, ShopPills.PriceFont).X;
            // The coin sits 8 pixels left of the widest price plus 25, which is more than its
            // 20-pixel radius.
            float iconX = right - narrowestWidth - 8f - 25f;
            CoinIcon.DrawCoin(this, new Vector2(iconX, cy), 40f);
            DrawString(UiType.SemiBold, new Vector2(right - size.X, cy + ShopPills.PriceFont / 2.8f), text,
                HorizontalAlignment.Left, -1, ShopPills.PriceFont,
                new Color(RouteStyle.TitleWarm, OnlineEconomy.IsOnline ? 1f : 0.5f));
        }
    }

    /// <summary>The equipped skin's fixed stroke, or the default stroke when the skin has none.</summary>
    internal static Color EquippedSkinColor() => ArrowSkin.Resolve(Cosmetics.Instance.EquippedSkinId).FixedStroke ?? RouteStyle.Stroke;

    /// <summary>The arrow form's shaft, head and tail, one shape per form, tinted by the equipped
    /// skin unless <paramref name="tint"/> overrides it.</summary>
    internal static void DrawFormSwatch(CanvasItem ci, ArrowForm form, Vector2 center, float radius, Color? tint = null)
    {
        Color color = tint ?? ShopCosmeticRow.EquippedSkinColor();
        float head = radius * 1.25f;
        float width = radius * 0.72f;
        Vector2 faceAlong = Vector2.Right;
        Vector2 nose = center + new Vector2(radius * 0.45f, 0f);
        // The array is sized by the form's own point count before Head fills it.
        var headPoints = new Vector2[ArrowFormArt.HeadPointCount(form)];
        ArrowFormArt.Head(form, nose, faceAlong, head, width, headPoints);
        Vector2 grip = center + new Vector2(-radius * 0.95f, 0f);
        // The shaft ends where the form's head meets it, measured from the nose in head lengths.
        Vector2 shoulder = nose + faceAlong * ((ArrowFormArt.ShaftReach(form) - 0.5f) * head);
        ci.DrawLine(grip, shoulder, color, 5f, true);
        ci.DrawCircle(shoulder, 2.5f, color, antialiased: true);
        ci.DrawColoredPolygon(headPoints, color);
        ci.DrawPolyline(ShopCosmeticRow.Closed(headPoints), color, 1.5f, true);
        int tailPointCount = ArrowFormArt.TailPointCount(form);
        // A form with no tail polygon gets a round disc at the grip instead.
        if (tailPointCount > 0)
        {
            var tail = new Vector2[tailPointCount];
            ArrowFormArt.Tail(form, grip, faceAlong, 5f, tail);
            ci.DrawColoredPolygon(tail, color);
            ci.DrawPolyline(ShopCosmeticRow.Closed(tail), color, 1.5f, true);
        }
        else
        {
            ci.DrawCircle(grip, 5f * ArrowFormArt.TailDiscRadius(form), color, antialiased: true);
        }
    }

    /// <summary>Three dots in the palette's first three colors, each outlined for contrast.</summary>
    internal static void DrawPaletteSwatch(CanvasItem ci, RoutePalette palette, Vector2 center, float radius)
    {
        for (int slot = 0; slot < 3; slot++)
        {
            Color color = palette.ColorFor(slot, RouteStyle.IsDark) ?? RouteStyle.Stroke;
            // The middle dot sits lower than the outer two, so the three form a shallow V.
            var dot = center + new Vector2((slot - 1) * radius * 0.62f, slot == 1 ? radius * 0.28f : -radius * 0.2f);
            ci.DrawCircle(dot, radius * 0.6f, color, antialiased: true);
            ci.DrawArc(dot, radius * 0.6f, 0f, Mathf.Tau, 24, new Color(RouteStyle.TextDark, 0.25f), 1.5f, true);
        }
    }

    private static Vector2[] Closed(Vector2[] points)
    {
        // The first point is repeated at the end so DrawPolyline outlines the whole shape; the
        // input must hold at least one point.
        var closed = new Vector2[points.Length + 1];
        System.Array.Copy(points, closed, points.Length);
        closed[^1] = points[0];
        return closed;
    }
}
