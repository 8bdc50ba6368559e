using Godot;

#nullable enable

namespace ArrowFlow.UI;

/// <summary>
/// The WelcomeSheet's content column: the title, a lead line and three icon
/// rows. The constant height drives CustomMinimumSize, so the sheet can
/// measure it without a _Ready/_Draw pass.
/// </summary>
internal sealed partial class WelcomeBody : Control
{
    internal const float Width = 640;

    private const float LeadTop = 84;
    private const float RowsTop = 150;       // below the title band and lead line
    internal const float TileSize = 96;
    private const float TileRadius = 28;
    private const float RowGap = 36;
    /// <summary>
    /// The text column starts 28 past the 96 tile, at 124.
    /// </summary>
    private const float TextX = TileSize + 28;

    // Explicit gaps rather than Godot's ~8px default row separation.
    private const float HeadBodyGap = 6;

    // Fixed height, set once as the minimum size.
    private const float BodyHeight = 546;

    public WelcomeBody()
    {
        // Ignores the mouse so drags and taps reach the scroll container and sheet behind it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Keep its own minimum width rather than stretching to the viewport.
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        CustomMinimumSize = new Vector2(Width, BodyHeight);
        Size = CustomMinimumSize;
    }

    public override void _Draw()
    {
        var titleFont = UiType.Bold;
        BottomDrawer.DrawTitle(this, WelcomeSheet.Title, 0, 0, Width);

        DrawMultilineString(UiType.Medium, new Vector2(0, LeadTop + UiType.Medium.GetAscent(UiType.Body)),
            WelcomeSheet.Lead, HorizontalAlignment.Center, Width, UiType.Body,
            modulate: RouteStyle.TitleWarm);

        // Tile on the card: a shallower rung than the panel's own color.
        Tile.BgColor = RouteStyle.PanelInset;
        // Tile is static and shared by every instance, so its color and radius are set on each
        // draw rather than once per body.
        Tile.SetCornerRadiusAll((int)TileRadius);
        // Text column: the body width to the right of the tile.
        const float textWidth = 516;

        for (int i = 0; i < WelcomeSheet.Rows.Length; i++)
        {
            var (icon, head, body) = WelcomeSheet.Rows[i];
            // Each row is one tile plus a gap lower: 150 + i * 132.
            float rowTop = RowsTop + i * (TileSize + RowGap);
            var tileRect = new Rect2(0, rowTop, TileSize, TileSize);
            DrawStyleBox(Tile, tileRect);
            DrawIcon(icon, tileRect.GetCenter());

            var headHeight = titleFont.GetHeight(UiType.Heading);
            var bodySize = UiType.Medium.GetMultilineStringSize(body,
                HorizontalAlignment.Left, textWidth, UiType.Body,
                brkFlags: TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound);
            // Centres the heading, gap and wrapped body as a block against the tile. If the text
            // is taller than 96, textTop rises above rowTop.
            float textTop = rowTop + (TileSize - headHeight - HeadBodyGap - bodySize.Y) / 2;
            DrawString(titleFont, new Vector2(TextX, textTop + titleFont.GetAscent(UiType.Heading)),
                head, HorizontalAlignment.Left, textWidth, UiType.Heading, RouteStyle.TextDark);
            DrawMultilineString(UiType.Medium,
                new Vector2(TextX, textTop + headHeight + HeadBodyGap + UiType.Medium.GetAscent(UiType.Body)),
                body, HorizontalAlignment.Left, textWidth, UiType.Body,
                modulate: RouteStyle.TitleWarm);
        }
    }

    // The arrow is drawn here; the other icons come from Icons.
    private void DrawIcon(string icon, Vector2 center)
    {
        switch (icon)
        {
            case "arrow":
                {
                    var ink = RouteStyle.Stroke;
                    var tail = center + new Vector2(-28, 0);
                    var tip = center + new Vector2(26, 0);
                    Vector2[] head = [tip, tip + new Vector2(-24, -17), tip + new Vector2(-24, 17)];
                    DrawLine(tail, tip + new Vector2(-14, 0), ink, 9, true);
                    DrawCircle(tail, 4.5f, ink);
                    DrawColoredPolygon(head, ink);
                    DrawPolyline([head[0], head[1], head[2], head[0]], ink, 2, true);
                    break;
                }
            default:
                // The heart gets the Droplet color; every other icon is drawn in LeagueGold.
                Icons.Draw(this, icon, center, 50, icon == "heart" ? RouteStyle.Droplet : RouteStyle.LeagueGold);
                break;
        }
    }

    private static readonly StyleBoxFlat Tile = new();
}
