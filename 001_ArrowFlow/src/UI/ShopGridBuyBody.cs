/*
 * Builds and paints the buy drawer's body. The constructor places the given preview at a fixed
 * offset and puts the rule inset below it, then sizes the control to the inset's measured bottom.
 * Each rule is measured with the same font, size, wrap width and break flags used to draw it, so
 * the inset box and its text stay the same height.
 */
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

internal sealed partial class ShopGridBuyBody : Control
{
    // The buy drawer's content under the shop-grid cell popup: the title on top,
    // the item's preview below it, then the item's rule lines in a rounded
    // inset, each line centered and word-wrapped to the column width.
    private const float PreviewTop = 76f;
    private const float PreviewGap = 18f;
    private const float InsetPad = 22f;
    private const float TextPadX = 20f;
    private const float RuleGap = 12f;
    internal const HorizontalAlignment LineAlign = HorizontalAlignment.Center;

    private readonly string _title;
    private readonly string[] _lines;
    private readonly float _insetTop;
    private readonly StyleBoxFlat _insetBox = new();

    public ShopGridBuyBody(string title, string[] lines, float width, ShopGridItemPreview preview)
    {
        _title = title;
        _lines = lines;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin; // keep the column's natural width: title + rows + preview
        _insetBox.SetCornerRadiusAll(18);

        preview.Position = new Vector2(0, PreviewTop);
        AddChild(preview);

        // The preview's Size must already be set here; a 196-high preview puts the inset at 76 +
        // 196 + 18 = 290.
        _insetTop = PreviewTop + preview.Size.Y + PreviewGap;
        CustomMinimumSize = new Vector2(width, _insetTop + InsetHeight(width));
    }

    internal ShopGridItemPreview Preview => GetNode<ShopGridItemPreview>("ItemPreview");

    /// <summary>
    /// The wrap width leaves TextPadX on both sides, matching the width _Draw passes.
    /// </summary>
    private float RuleHeight(string rule, float width) => UiType.Medium.GetMultilineStringSize(
        rule, LineAlign, width - 2 * TextPadX, UiType.Body, -1,
        TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound).Y;

    private float InsetHeight(float width)
    {
        // Gaps fall only between rules, so with no lines this is 44 - 12 = 32.
        float height = 2 * InsetPad + RuleGap * (_lines.Length - 1);
        foreach (string rule in _lines)
            height += RuleHeight(rule, width);
        return height;
    }

    public override void _Draw()
    {
        float width = CustomMinimumSize.X;
        BottomDrawer.DrawTitle(this, _title, 0, 0, width);

        _insetBox.BgColor = RouteStyle.PanelInset;
        DrawStyleBox(_insetBox, new Rect2(0, _insetTop, width, InsetHeight(width)));

        float y = _insetTop + InsetPad;
        foreach (string rule in _lines)
        {
            // The position is a baseline, so the ascent is added to keep each rule's top at y.
            DrawMultilineString(UiType.Medium,
                new Vector2(TextPadX, y + UiType.Medium.GetAscent(UiType.Body)), rule,
                LineAlign, width - 2 * TextPadX, UiType.Body, modulate: RouteStyle.TextDark);
            y += RuleHeight(rule, width) + RuleGap;
        }
    }
}
