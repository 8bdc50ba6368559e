/*
 * Draws one podium column for a league ranking onto any canvas item. Vertical layout is worked out
 * from the bottom up: the plinth sits on the column's bottom edge, and the prize row, points, name
 * and avatar stack above it using the gap constants. ColumnHeight adds up those same constants, so
 * a caller that reserves that height gets exactly AvatarTopGap of free space above the avatar. A
 * null entry draws an open spot: an outlined circle, a placeholder name, no points, no prize and
 * no trophy.
 */
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Draws one podium column (rank, avatar with optional crown, name, points·prize plate, plinth) onto a parent Control.
/// The caller supplies the column rect; this helper sizes the inner elements inside it.
/// </summary>
internal static class LeaguePodium
{
    private const float AvatarRadius = 28f;
    private const float AvatarTopGap = 40f;
    private const float NameGap = 26f;
    private const float PointsGap = 24f;
    private const float PlinthGap = 16f;
    private const float PrizeRowHeight = 30f;
    private const float PrizeChipGap = 8f;
    private const float PlinthRadius = 12f;
    private const float BorderThickness = 3f;
    private const float HighlightRingGap = 6f;
    private const float NameSidePad = 6f;

    /// <summary>
    /// Only ranks 1 and 2 get taller plinths; any other value, including 0 or negative ranks, falls
    /// back to 50.
    /// </summary>
    internal static float PlinthHeight(int rank) => rank switch { 1 => 92f, 2 => 66f, _ => 50f };

    /// <summary>Total column height the caller should reserve, from the top of the column to the bottom of the plinth.</summary>
    internal static float ColumnHeight(int rank) => AvatarTopGap + 2 * AvatarRadius + NameGap + PointsGap + PrizeRowHeight + PlinthGap + PlinthHeight(rank);

    public static void Draw(CanvasItem ci, Rect2 column, int rank, LiveLeagueEntry? entry, Color medal)
    {
        var open = entry is null;
        var cx = column.Position.X + column.Size.X / 2f;

        // Example: bottom 300, rank 2 gives plinthTop 234, pointsY 188, nameY 164 and avatar
        // centre 110; the column top at 42 leaves 40 above the avatar.
        var plinthTop = column.End.Y - PlinthHeight(rank);
        var pointsY = plinthTop - PlinthGap - PrizeRowHeight; // above the prize row
        var nameY = pointsY - PointsGap;
        var avatarCenter = new Vector2(cx, nameY - NameGap - AvatarRadius);

        // The trophy's centre sits 21 above the avatar's top and it is 34 tall, so its top lands
        // 38 up, inside the 40-unit AvatarTopGap.
        if (rank == 1 && !open)
            Icons.Draw(ci, "trophy", new(cx, avatarCenter.Y - AvatarRadius - 17f - 4f), 34f, medal);

        var nm = open ? "Open spot" : LeagueRow.DisplayName(entry!.Value);
        var isPlayer = !open && entry!.Value.IsPlayer;

        if (open)
        {
            ci.DrawArc(avatarCenter, AvatarRadius, 0, Mathf.Tau, 32, RouteStyle.DropletEmpty, 2f, true);
        }
        else
        {
            ci.DrawCircle(avatarCenter, AvatarRadius, LeagueRow.AvatarColorFor(nm));
            var ini = LeagueRow.InitialFor(nm);
            var iniSize = UiType.Bold.GetStringSize(ini, HorizontalAlignment.Center, -1, 26);
            // Adding a third of the text height to the centre line lowers the baseline so the
            // glyph looks vertically centred; the rank number uses the same offset.
            ci.DrawString(UiType.Bold, new(cx - iniSize.X / 2f, avatarCenter.Y + iniSize.Y / 3f), ini, HorizontalAlignment.Left, -1, 26, RouteStyle.PanelCream);
        }

        var nameFont = isPlayer ? UiType.Bold : UiType.SemiBold;
        var fitted = LeagueRow.Fit(nameFont, nm, 16, column.Size.X - NameSidePad * 2);
        var nameSize = nameFont.GetStringSize(fitted, HorizontalAlignment.Left, -1, 16);
        ci.DrawString(nameFont, new(cx - nameSize.X / 2f, nameY), fitted, HorizontalAlignment.Left, -1, 16,
            open ? RouteStyle.TitleWarm : (isPlayer ? RouteStyle.AccentPurple : RouteStyle.TextDark));

        if (!open)
        {
            var pts = $"{entry!.Value.Score} {"points"}";
            var ptsSize = UiType.Bold.GetStringSize(pts, HorizontalAlignment.Left, -1, 16);
            ci.DrawString(UiType.Bold, new(cx - ptsSize.X / 2f, pointsY), pts, HorizontalAlignment.Left, -1, 16, RouteStyle.TextDark);
            if (entry!.Value.Prize > 0)
            {
                // Only the chip's size and Y are kept; X is recentred on the column's centre.
                var chip = LeaguePrizes.ChipRect(cx, pointsY + PrizeChipGap + 14f, entry.Value.Prize);
                LeaguePrizes.DrawChip(ci, new Rect2(cx - chip.Size.X / 2, chip.Position.Y, chip.Size.X, chip.Size.Y), entry.Value.Prize);
            }
        }

        var plinthRect = new Rect2(column.Position.X, plinthTop, column.Size.X, PlinthHeight(rank));
        DrawPlinth(ci, plinthRect, medal, open, isPlayer);
        var rnk = rank.ToString();
        var rnkSize = UiType.Bold.GetStringSize(rnk, HorizontalAlignment.Center, -1, 34);
        ci.DrawString(UiType.Bold, new(cx - rnkSize.X / 2f, plinthRect.Position.Y + plinthRect.Size.Y / 2f + rnkSize.Y / 3f), rnk, HorizontalAlignment.Left, -1, 34, RouteStyle.TextDark);
    }

    private static void DrawPlinth(CanvasItem ci, Rect2 rect, Color medal, bool open, bool ringHighlight)
    {
        // Layers are drawn back to front: the highlight ring, then the medal border, then the
        // fill. Each outer radius grows by the same amount as its rect, so the corners stay
        // concentric.
        if (ringHighlight)
        {
            var ring = rect.Grow(HighlightRingGap);
            CanvasDrawing.DrawRoundedFlatRect(ci, ring, RouteStyle.AccentPurpleHighlight, PlinthRadius + HighlightRingGap);
        }

        var border = rect.Grow(BorderThickness);
        CanvasDrawing.DrawRoundedFlatRect(ci, border, medal, PlinthRadius + BorderThickness);

        var fill = new Color(medal, open ? 0.16f : 0.28f);
        CanvasDrawing.DrawRoundedFlatRect(ci, rect, fill, PlinthRadius);
    }
}
