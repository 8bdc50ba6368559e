/*
 * Draws a looping reward animation whose progress comes from the Phase field, set from outside
 * before each redraw. Between phases 0.20 and 0.60 the arrow slides right with an ease-in and
 * fades out. The "+10" fades in from 0.45, rising 8 pixels into place by 0.60, then fades out by
 * 0.90. With reduced motion, the arrow stays still and the text stays fully shown.
 */
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A gem arrowhead that flies right and fades while a gold "+10" rises in its place.
/// The arrow is drawn with lines; the reward is drawn as text.
/// </summary>
internal sealed partial class GoldArrowDemo : Control
{
    internal const float BoxWidth = 150f;
    internal const float Height = 100f;
    internal const double CycleSec = 2.6;

    private const float ArrowStartX = 22f;
    private const float ArrowLength = 48f;
    private const float Travel = 80f;
    internal static readonly string Plus = "+10";

    /// <summary>
    /// Shared by every instance, so its colour and radius are set again on each draw.
    /// </summary>
    private static readonly StyleBoxFlat Box = new();

    internal float Phase;

    public GoldArrowDemo()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
    }

    public override void _Draw()
    {
        Box.BgColor = RouteStyle.Background;
        Box.SetCornerRadiusAll(16);
        DrawStyleBox(Box, new Rect2(Vector2.Zero, Size));

        bool reduce = MotionSettings.ReducedMotion;
        float p = Phase;

        float travel = 0f;
        float arrowAlpha = 1f;
        if (!reduce && p >= 0.20f)
        {
            // Example: p = 0.40 gives t = 0.5, so the arrow has moved 20 px and is at half alpha.
            float t = Mathf.Clamp((p - 0.20f) / 0.40f, 0f, 1f);
            travel = t * t * Travel;
            arrowAlpha = 1f - t;
        }

        float gold = reduce ? 1f
            : p < 0.45f ? 0f
            : p < 0.60f ? (p - 0.45f) / 0.15f
            : p < 0.90f ? 1f - (p - 0.60f) / 0.30f
            : 0f;

        Color gem = RouteStyle.TextGold;
        float cy = Size.Y * 0.62f;

        if (arrowAlpha > 0f)
        {
            Color c = new(gem, arrowAlpha);
            Vector2 tail = new(ArrowStartX + travel, cy);
            Vector2 tip = tail + new Vector2(ArrowLength, 0f);
            const float w = 9f;
            DrawLine(tail, tip, c, w, true);
            DrawLine(tip, tip + new Vector2(-14f, -13f), c, w, true);
            DrawLine(tip, tip + new Vector2(-14f, 13f), c, w, true);
        }

        if (gold > 0f)
        {
            float rise = reduce ? 0f : 8f * (1f - Mathf.Clamp((p - 0.45f) / 0.15f, 0f, 1f));
            // Measured so that the text's right edge sits 12 px in from the box's right side.
            float w = UiType.Bold.GetStringSize(Plus, fontSize: UiType.Heading).X;
            DrawString(UiType.Bold,
                new Vector2(Size.X - w - 12f, 34f + rise),
                Plus, HorizontalAlignment.Left, -1, UiType.Heading,
                new Color(gem, gold));
        }
    }
}
