using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>A labelled horizontal line between league ranks: the label on the left, a faint
/// rule from its end to the right edge.</summary>
internal abstract partial class RankLine : Control
{
    protected abstract string LabelText { get; }
    protected abstract Color Ink { get; }

    protected RankLine()
    {
        // Ignoring the mouse lets clicks pass through the line to the rows beneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        float middle = Size.Y / 2f;
        LeagueArt.Text(this, UiType.Bold, LabelText, new Vector2(6f, middle), 16, Ink);
        // The rule starts 14 px past the label's measured end, so longer labels push it right.
        float line = 6f + LeagueArt.Width(UiType.Bold, LabelText, 16) + 14f;
        DrawLine(new Vector2(line, middle), new Vector2(Size.X, middle), new Color(Ink, 0.35f), 2f);
    }
}

internal partial class PromotionLine : RankLine
{
    internal const string Label = "PROMOTION LINE";
    protected override string LabelText => Label;
    protected override Color Ink => LeagueArt.UpInk;
}

internal partial class DemotionLine : RankLine
{
    internal const string Label = "DEMOTION LINE";
    protected override string LabelText => Label;
    protected override Color Ink => RouteStyle.LockedPiece;
}
