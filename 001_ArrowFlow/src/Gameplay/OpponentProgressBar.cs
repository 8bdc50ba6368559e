using Godot;
using ArrowFlow.UI;

namespace ArrowFlow.Gameplay;

/// <summary>
/// How far through a solo the opponent is.
///
/// The violet fill is the same AccentPurple as the nav.
/// </summary>
public partial class OpponentProgressBar : Control
{
	private double _fraction;

	public OpponentProgressBar()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		Size = new Vector2(260f, 4f);
		Visible = false;
	}

	public double Fraction
	{
		get
		{
			return _fraction;
		}
	}

	public void SetFraction(double fraction)
	{
		fraction = Mathf.Clamp(fraction, 0d, 1d);
		// Redraws only when the filled width crosses a whole pixel of the 260-wide bar.
		bool changed = (int)(fraction * 260d) != (int)(_fraction * 260d);
		_fraction = fraction;
		if (changed)
		{
			QueueRedraw();
		}
	}

	public override void _Draw()
	{
		float height = 4f;

		// The whole bar is quieter than the nav.
		CanvasDrawing.DrawRoundedFlatRect(this, new Rect2(0, 0, 260f, height), new Color(RouteStyle.TextDark, 0.12f), height / 2f);

		float width = (float)(_fraction * 260d);
		// Under one pixel nothing is drawn; from there the fill is at least 4 wide so its rounded
		// ends stay round.
		if (width >= 1f)
		{
			CanvasDrawing.DrawRoundedFlatRect(this, new Rect2(0, 0, Mathf.Max(width, height), height), RouteStyle.AccentPurple, height / 2f);
		}
	}
}
