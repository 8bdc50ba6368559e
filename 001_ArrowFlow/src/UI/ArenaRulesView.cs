/*
 * Lays out the rules drawer in one pass that serves both measuring and drawing. The constructor
 * calls Flow with no canvas to get the total height for the minimum size, and _Draw calls it again
 * on itself to paint. Because both uses share the same arithmetic, the drawn content always fits
 * the reserved height.
 */
using Godot;

namespace ArrowFlow.UI;

// The rule list drawn inside the Arena Rules drawer: a numbered list
// of the arena rules followed by a tip line.
internal sealed partial class ArenaRulesView : Control
{
	internal readonly (string Title, string Body)[] Rules;
	internal readonly string Tip;

	/// <summary>
	/// Width of the left column for step numbers; titles and bodies wrap in the remaining width.
	/// </summary>
	private const float NumberW = 58f;
	private const float RulePad = 12f;
	private const float IconSize = 46f;
	private static int TextSize => UiType.Body;
	// Step numbers.
	private static readonly string[] Numbers = { "01", "02", "03", "04", "05", "06" };

	public ArenaRulesView(ArenaRulesSheet sheet, float width)
	{
		Rules = ArenaRulesSheet.Rules(sheet.WinCoins);
		Tip = sheet.Tip;
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		// Measuring pass: fixes the height here, and _Draw later reads the width back from
		// CustomMinimumSize.X.
		CustomMinimumSize = new Vector2(width, Flow(null, width));
	}

	private static float Height(Font font, string text, float width, int size)
	{
		return font.GetMultilineStringSize(text, HorizontalAlignment.Left, width, size).Y;
	}

	private static void Wrapped(CanvasItem ci, Font font, string text, float x, float top, float width, int size, Color color,
		HorizontalAlignment align = HorizontalAlignment.Left)
	{
		// DrawMultilineString places text by baseline, so the ascent is added to turn a top edge
		// into a baseline.
		ci.DrawMultilineString(font, new Vector2(x, top + font.GetAscent(size)), text, align, width, size, -1, color);
	}

	// Draw when `draw` is non-null, otherwise only measure.
	private float Flow(CanvasItem draw, float width)
	{
		float y;
		if (draw != null)
		{
			var drawn = BottomDrawer.DrawTitle(draw, "Arena Rules", 0f, 0f, width, IconSize);
			Icons.Draw(draw, "swords", drawn, IconSize, RouteStyle.AccentOrange);
		}
		// Set outside the draw branch so the measuring pass skips the title the same way.
		y = 72f;
		float introH = Height(UiType.Medium, "Race another player on the same boards. The faster clear wins.", width, TextSize);
		if (draw != null)
		{
			Wrapped(draw, UiType.Medium, "Race another player on the same boards. The faster clear wins.", 0, y,
				width, TextSize, RouteStyle.TextDark, HorizontalAlignment.Center);
		}
		y += introH + 14;
		float bodyW = width - NumberW;
		for (int i = 0; i < Rules.Length; i++)
		{
			var (title, body) = Rules[i];
			float titleH = Height(UiType.Bold, title, bodyW, TextSize);
			float bodyH = Height(UiType.Medium, body, bodyW, TextSize);
			if (draw != null)
			{
				draw.DrawLine(new Vector2(0, y), new Vector2(width, y), new Color(RouteStyle.TitleWarm, 0.22f), 2);
				draw.DrawString(UiType.Bold, new Vector2(0, y + RulePad + UiType.Bold.GetAscent(UiType.Heading)), Numbers[i],
					HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.AccentOrange);
				Wrapped(draw, UiType.Bold, title, NumberW, y + RulePad, bodyW, TextSize, RouteStyle.TextDark);
				Wrapped(draw, UiType.Medium, body, NumberW, y + RulePad + titleH + 2, bodyW, TextSize, RouteStyle.TitleWarm);
			}
			// Each rule advances by padding, title, gap, body and padding, e.g. 12 + 30 + 2 + 60 +
			// 12 = 116 for a 30px title and 60px body.
			y += RulePad + titleH + 2 + bodyH + RulePad;
		}
		y += 8;
		if (draw != null)
		{
			Wrapped(draw, UiType.Medium, Tip, 0, y, width, UiType.Caption, new Color(RouteStyle.TitleWarm, 0.85f),
				HorizontalAlignment.Center);
		}
		// The tip's bottom plus 6px is the control's total height.
		return y + Height(UiType.Medium, Tip, width, UiType.Caption) + 6;
	}

	public override void _Draw()
	{
		Flow(this, CustomMinimumSize.X);
	}
}
