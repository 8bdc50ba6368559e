/*
 * Draws one level marker as a filled circle with its number centered: locked levels use the
 * empty-droplet color, others purple when hard or orange otherwise, and the current level gets a
 * highlight ring and larger text.
 */
using Godot;

namespace ArrowFlow.UI;

public partial class LevelTrackNode : Control
{
	public int LevelId;
	public LevelTrackNodeState State;
	public bool Hard;

	public LevelTrackNode()
	{
		// Ignore lets mouse events pass through to controls beneath.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Draw()
	{
		var center = Size / 2;
		var color = State == LevelTrackNodeState.Locked ? RouteStyle.DropletEmpty : Hard ? RouteStyle.AccentPurple : RouteStyle.AccentOrange;

		if (State == LevelTrackNodeState.Current)
		{
			var highlight = Hard ? RouteStyle.AccentPurpleHighlight : RouteStyle.AccentOrangeHighlight;
			DrawCircle(center, 35, highlight);
			DrawCircle(center, 30, color);
		} else
		{
			DrawCircle(center, 24, color);
		}

		var text = LevelId.ToString();
		var textSize = State == LevelTrackNodeState.Current ? UiType.Title : UiType.Heading;
		var textExtent = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Center, -1, textSize);

		// Baseline sits textSize/2.8 below center, so a 28-size label drops 10 px.
		DrawString(
				UiType.SemiBold,
				center - new Vector2(textExtent.X / 2, -textSize / 2.8f),
				text,
				fontSize: textSize,
				modulate: Colors.White
		);
	}
}
