using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The intro listing's dashed "you" row: no score or place until the first run counts.
/// Ranks and scores are drawn on LeagueArt's shared primitives, as on the listing.</summary>
[Tool]
internal sealed partial class YouRow : Control
{
    internal const string Rank = "?";
    internal const string Score = "0";
    static readonly StyleBoxFlat Fill = new();
    string _text = "";

    public YouRow() => MouseFilter = MouseFilterEnum.Ignore;

    internal string Text
    {
        get => _text;
        set { _text = value; QueueRedraw(); }
    }

    public override void _Draw()
    {
        // The whole control is the row. LeagueIntroBody sizes it to 640 × 64.
        Rect2 row = new(Vector2.Zero, Size);
        const float r = LeagueIntroBody.RowRadius;
        Color you = RouteStyle.AccentOrange;
        Fill.BgColor = new Color(you, 0.12f);
        Fill.SetCornerRadiusAll((int)r);
        DrawStyleBox(Fill, row);
        // Inset by half the 3 px stroke so the dashed outline stays inside the filled box.
        DrawDashedRoundRect(row.Grow(-1.5f), r, you);

        float cy = Size.Y / 2;
        LeagueArt.TextCentered(this, UiType.Bold, Rank, new Vector2(LeagueIntroBody.RankX, cy), UiType.Body, you);
        DrawCircle(new Vector2(LeagueIntroBody.AvatarX, cy), LeagueIntroBody.AvatarR, you);
        // Name runs from NameX to 24 px short of the score: 512 − 24 − 120 = 368 px. Longer text
        // is clipped by the width argument.
        const float textW = LeagueIntroBody.ScoreRight - 24 - LeagueIntroBody.NameX;
        // 0.36 × font size shifts the baseline down so the text sits roughly centred on cy.
        DrawString(UiType.SemiBold, new Vector2(LeagueIntroBody.NameX, cy + UiType.Body * 0.36f),
            _text, HorizontalAlignment.Left, textW, UiType.Body, modulate: RouteStyle.TextDark);
        LeagueArt.TextRight(this, UiType.SemiBold, Score, LeagueIntroBody.ScoreRight, cy, UiType.Body, RouteStyle.TextDark);
    }

    /// <summary>Dashed straight edges joined by solid corner arcs. Godot's dashing does not wrap
    /// between sides, so each edge runs its own pattern.</summary>
    void DrawDashedRoundRect(Rect2 rect, float r, Color color)
    {
        float x0 = rect.Position.X, y0 = rect.Position.Y, x1 = rect.End.X, y1 = rect.End.Y;
        DrawDashedLine(new Vector2(x0 + r, y0), new Vector2(x1 - r, y0), color, 3, 10);
        DrawDashedLine(new Vector2(x0 + r, y1), new Vector2(x1 - r, y1), color, 3, 10);
        DrawDashedLine(new Vector2(x0, y0 + r), new Vector2(x0, y1 - r), color, 3, 10);
        DrawDashedLine(new Vector2(x1, y0 + r), new Vector2(x1, y1 - r), color, 3, 10);
        // Y points down, so π to 3π/2 is the top-left corner. Each arc picks up where two dashed
        // edges stop, r from the corners.
        DrawArc(new Vector2(x0 + r, y0 + r), r, Mathf.Pi, 3 * Mathf.Pi / 2, 8, color, 3, true);
        DrawArc(new Vector2(x1 - r, y0 + r), r, 3 * Mathf.Pi / 2, 2 * Mathf.Pi, 8, color, 3, true);
        DrawArc(new Vector2(x1 - r, y1 - r), r, 0, Mathf.Pi / 2, 8, color, 3, true);
        DrawArc(new Vector2(x0 + r, y1 - r), r, Mathf.Pi / 2, Mathf.Pi, 8, color, 3, true);
    }
}
