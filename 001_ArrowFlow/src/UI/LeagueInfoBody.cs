/*
 * Lays out and paints a league-info panel: a chest illustration beside its caption, reward and an
 * optional state capsule, followed by two titled bullet lists. One pass, Flow, computes every
 * vertical position. The constructor calls it with no canvas just to get the total height, and
 * _Draw calls it again with the control as canvas at the stored width, so the measured size and
 * the painted content share the same arithmetic. FlowSection takes the running y and returns it
 * advanced past its title and bullets.
 */
using System.Collections.Generic;
using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>Body of the league-info bottom sheet: a illustrated reward chest
/// (shape + the reward delivered) above "How leagues work" and "Earning
/// points", all wrapped — rewards read as words, never a bare symbol.</summary>
internal sealed partial class LeagueInfoBody : Control
{
    private const float ChestArea = 104f;        // left column for the chest art
    private const float LineGap = 10f;
    private const float SectionGap = 20f;
    private const float TopPad = 8f;
    private const int TextSize = 18;
    private static int TitleSize => UiType.Body;

    private readonly LeagueTier _tier;
    private readonly (string caption, string reward, string state) _chest;
    private readonly IReadOnlyList<string> _how;
    private readonly IReadOnlyList<string> _points;

    public LeagueInfoBody(LeagueTier tier, (string caption, string reward, string state) chest,
        IReadOnlyList<string> how, IReadOnlyList<string> points, float width)
    {
        _tier = tier; _chest = chest; _how = how; _points = points;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        // Passing null runs the layout without drawing, so the minimum height is the height the
        // later draw pass covers.
        CustomMinimumSize = new Vector2(width, Flow(null, width));
    }

    /// <summary>Wrapped text height (newlines + width wrap).</summary>
    private static float MeasureHeight(Font font, string text, float width, int size)
        => font.GetMultilineStringSize(text, HorizontalAlignment.Left, width, size).Y;

    /// <summary>
    /// DrawMultilineString places text by its baseline, so the ascent is added to let top mean the
    /// text's top edge.
    /// </summary>
    private static void DrawWrapped(CanvasItem ci, Font font, string text, Vector2 top,
        float width, int size, Color color)
        => ci.DrawMultilineString(font,
            new Vector2(top.X, top.Y + font.GetAscent(size)), text,
            HorizontalAlignment.Left, width, size, -1, color);

    /// <summary>Single layout pass shared by drawing and sizing.</summary>
    private float Flow(CanvasItem draw, float width)
    {
        float y = TopPad;

        // The text column starts 116px in (104 + 10 + 2), so a width of 400 leaves 284px for
        // caption and reward.
        float contentX = ChestArea + LineGap + 2f;
        float contentW = width - contentX;
        float capH = MeasureHeight(UiType.Bold, _chest.caption, contentW, TitleSize);
        float rewH = MeasureHeight(UiType.Medium, _chest.reward, contentW, TextSize);
        // Four line gaps (40px) cover the capsule's LineGap offset below the reward plus its 30px
        // height.
        float chestContentH = capH + 6f + rewH
                              + (_chest.state.Length > 0 ? LineGap * 4f : 0f);
        // The row is at least the art height (104 × 0.85 = 88.4). Short text is centered against
        // the chest, and longer text makes the row taller.
        float chestH = Mathf.Max(ChestArea * 0.85f, chestContentH);

        if (draw != null)
        {
            // Chest art: a glowing reward chest in the tier's family, vertically
            // centered against its text column so caption / reward read as the
            // chest's contents rather than a separate paragraph.
            var art = new Rect2(0, y + (chestH - ChestArea * 0.85f) / 2f,
                ChestArea, ChestArea * 0.85f);
            draw.DrawCircle(art.GetCenter(), art.Size.X * 0.46f,
                new Color(RouteStyle.LeagueGold, 0.14f));
            LeagueArt.DrawChest(draw, art, LeagueTierInfo.AccentColor(_tier));

            float cy = y + (chestH - chestContentH) / 2f;
            DrawWrapped(draw, UiType.Bold, _chest.caption, new Vector2(contentX, cy),
                contentW, TitleSize, RouteStyle.TextDark);
            cy += capH + 6f;
            DrawWrapped(draw, UiType.Medium, _chest.reward, new Vector2(contentX, cy),
                contentW, TextSize, RouteStyle.TitleWarm);
            if (_chest.state.Length > 0)
            {
                // Only the exact string "CLAIMED" gets UpInk. Any other non-empty state is drawn
                // in gold.
                Color stateCol = _chest.state == "CLAIMED"
                    ? LeagueArt.UpInk : RouteStyle.TextGold;
                // The capsule is the state text's width at size 15 plus 12px padding on each side.
                float w = LeagueArt.Width(UiType.Bold, _chest.state, 15) + 24f;
                var capsule = new Rect2(contentX, cy + rewH + LineGap, w, 30f);
                CanvasDrawing.DrawRoundedFlatRect(draw, capsule,
                    new Color(stateCol, 0.18f), 10f);
                LeagueArt.TextCentered(draw, UiType.Bold, _chest.state, capsule.GetCenter(),
                    15, stateCol);
            }
        }
        // The SectionGap leaves room for the divider that FlowSection draws LineGap above its
        // starting y.
        y += chestH + SectionGap;

        // Prose sections.
        y = FlowSection(draw, y, width, "How leagues work", _how);
        y = FlowSection(draw, y, width, "Earning points", _points);
        // Each section ends with a trailing SectionGap, and removing the last one makes the height
        // stop just after the final bullet.
        return y - SectionGap;
    }

    private static float FlowSection(CanvasItem draw, float y, float width,
        string title, IReadOnlyList<string> lines)
    {
        if (draw != null)
        {
            draw.DrawLine(new Vector2(0, y - LineGap), new Vector2(width, y - LineGap),
                new Color(RouteStyle.TitleWarm, 0.25f), 2f, false);
            LeagueArt.Text(draw, UiType.Bold, title, new Vector2(0, y + TitleSize * 0.6f),
                TitleSize, RouteStyle.TextDark);
        }
        // The title takes a fixed 1.2 × its size and is never measured, so a wrapping title would
        // not grow the height.
        y += TitleSize * 1.2f + LineGap;
        foreach (var line in lines)
        {
            const float bulletGap = 22f;
            // The height is measured even when not drawing, so sizing matches drawing. Bullet text
            // is indented 22px past the dot.
            float h = MeasureHeight(UiType.Medium, line, width - bulletGap, TextSize);
            if (draw != null)
            {
                // The dot aligns with the first wrapped line only, at about mid-ascent.
                draw.DrawCircle(new Vector2(6, y + UiType.Medium.GetAscent(TextSize) * 0.55f),
                    3f, RouteStyle.AccentOrange);
                DrawWrapped(draw, UiType.Medium, line, new Vector2(bulletGap, y),
                    width - bulletGap, TextSize, RouteStyle.TextDark);
            }
            y += h + LineGap;
        }
        // The last bullet's LineGap is swapped for a SectionGap. An empty list still yields the
        // title height plus SectionGap.
        return y - LineGap + SectionGap;
    }

    /// <summary>
    /// The stored minimum width is used instead of the current Size, so drawing repeats the layout
    /// that set the height.
    /// </summary>
    public override void _Draw() => Flow(this, CustomMinimumSize.X);
}
