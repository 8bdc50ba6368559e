/*
 * Draws a title with an optional icon above a rounded inset box of word-wrapped rules, and sets
 * its minimum size in the constructor so the box fits the wrapped text. Sizing and drawing measure
 * each rule with the same font, size and wrap width, so the box and the text line up.
 */
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Getting-started rules on the drawer's drawn body, no Control children in the body.
/// </summary>
internal sealed partial class InfoBody : Control
{
	private const float InsetTop = 82f;
	private const float InsetPad = 22f;
	private const float TextPadX = 20f;
	private const float RuleGap = 12f;
	private const float InsetRadius = 18f;
	private const float IconSize = 46f;

	private readonly string _title;
	private readonly string _icon;
	internal readonly string[] Lines;
	private readonly StyleBoxFlat _insetBox = new();

	public InfoBody(string title, string[] lines, float width, string icon = null)
	{
		_title = title;
		_icon = icon;
		Lines = lines;
		// Ignore lets mouse events pass this control by.
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		_insetBox.SetCornerRadiusAll((int)InsetRadius);
		// Example: two rules each 40 high at this width give 82 + (44 + 12 + 80) = 218.
		CustomMinimumSize = new Vector2(width, InsetTop + InsetHeight(width));
	}

	/// <summary>Rules wrap inside the inset, between its text padding.</summary>
	private static float RuleWidth(float width) => width - 2 * TextPadX;

	private static float RuleHeight(string rule, float width) =>
		UiType.Medium.GetMultilineStringSize(rule, HorizontalAlignment.Left,
			RuleWidth(width), UiType.Body).Y;

	private float InsetHeight(float width)
	{
		// Only the spaces between rules get a gap, so n rules have n-1 gaps.
		float height = 2 * InsetPad + RuleGap * (Lines.Length - 1);
		foreach (var rule in Lines)
			height += RuleHeight(rule, width);
		return height;
	}

	public override void _Draw()
	{
		float w = CustomMinimumSize.X;
		var textStart = BottomDrawer.DrawTitle(this, _title, 0f, 0f, w,
			_icon != null ? IconSize : 0f);
		if (_icon != null)
			Icons.Draw(this, _icon, textStart, IconSize, RouteStyle.AccentOrange);

		_insetBox.BgColor = RouteStyle.PanelInset;
		DrawStyleBox(_insetBox, new Rect2(0f, InsetTop, w, InsetHeight(w)));

		float line = InsetTop + InsetPad;
		foreach (var rule in Lines)
		{
			// The position is the first line's baseline, so the ascent is added to start the text
			// at the top of its slot.
			DrawMultilineString(UiType.Medium, new Vector2(TextPadX, line + UiType.Medium.GetAscent(UiType.Body)),
				rule, HorizontalAlignment.Left, RuleWidth(w), UiType.Body,
				modulate: RouteStyle.TextDark);
			line += RuleHeight(rule, w) + RuleGap;
		}
	}
}
