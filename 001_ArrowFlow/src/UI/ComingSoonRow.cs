using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Inert shop-list row for a content type that is authored but not yet live on the
/// server (new sky/cloud sets, effects, click sounds). Renders the same plate as
/// <see cref="ShopTrackRow"/> but with a stone "Coming Soon" pill instead of Buy:
/// it previews, sells, and confirms nothing, so a stale build can never pay for
/// content the server refuses.
/// </summary>
internal sealed partial class ComingSoonRow : Control
{
    public string ItemName = "";
    private const float RightInset = 40f;
    private const float CardRadius = 20f;

    /// <summary>
    /// Ignore lets taps and drags fall through to whatever lies below, because this row has nothing
    /// to press.
    /// </summary>
    public ComingSoonRow() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        var bg = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        bg.SetCornerRadiusAll((int)CardRadius);
        DrawStyleBox(bg, r);

        float pcy = r.Size.Y / 2f;
        DrawString(UiType.SemiBold, new Vector2(46f, pcy + 9.285714f), ItemName,
            HorizontalAlignment.Left, -1f, 26,
            new Color(RouteStyle.TextDark, 0.55f));

        float px = r.Size.X - RightInset;
        // Right-aligned so the pill text ends RightInset from the card edge.
        var psz = UiType.SemiBold.GetStringSize("Coming Soon",
            HorizontalAlignment.Left, -1f, 20);
        DrawString(UiType.SemiBold, new Vector2(px - psz.X, pcy + 7.142857f), "Coming Soon",
            HorizontalAlignment.Left, -1f, 20, new Color(RouteStyle.TitleWarm, 0.6f));
    }
}
