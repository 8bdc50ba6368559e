using System;
using Godot;

namespace ArrowFlow.UI
{
	/// <summary>
	/// A thin horizontal progress bar for the arena race. It fills over the
	/// allowed time, gold at first and orange once most of that time has passed.
	/// </summary>
	public partial class ArenaRaceBar : Control
	{
		public const float BarWidth = 260f;
		public const float BarHeight = 4f;

		// Orange once this fraction of the allowed time has elapsed.
		public const double WarnFraction = 0.8;

		public double LimitSeconds { get; private set; }
		public double ElapsedSeconds { get; private set; }

		/// <summary>
		/// Zero while no limit is set, so the bar can never read as full or warning without one.
		/// </summary>
		public double Fraction => FractionOf(ElapsedSeconds, LimitSeconds);

		public bool IsWarning => LimitSeconds > 0 && Fraction >= WarnFraction;

		public static double FractionOf(double elapsedSeconds, double limitSeconds)
			=> limitSeconds > 0 ? Math.Clamp(elapsedSeconds / limitSeconds, 0.0, 1.0) : 0.0;

		public ArenaRaceBar()
		{
			MouseFilter = MouseFilterEnum.Ignore;
			Size = new Vector2(BarWidth, BarHeight);
			Visible = false;
		}

		/// <summary>Called with 0 (or less) to hide the bar.</summary>
		public void SetLimit(double limitSeconds)
		{
			LimitSeconds = Math.Max(limitSeconds, 0.0);
			Visible = LimitSeconds > 0;
			QueueRedraw();
		}

		public void SetElapsed(double elapsedSeconds)
		{
			// Skip the draw when nothing visible changed.
			int before = (int)(Fraction * BarWidth);
			bool warnBefore = IsWarning;
			ElapsedSeconds = elapsedSeconds;
			if ((int)(Fraction * BarWidth) != before || IsWarning != warnBefore)
				QueueRedraw();
		}

		public override void _Draw()
		{
			var track = new Rect2(Vector2.Zero, new Vector2(BarWidth, BarHeight));
			CanvasDrawing.DrawRoundedFlatRect(this, track, new Color(RouteStyle.TextDark, 0.12f), 2f);
			float filled = (float)(Fraction * BarWidth);
			// Under one pixel nothing is filled; from there the fill is at least BarHeight wide so
			// the rounded ends stay round.
			if (filled < 1f)
				return;
			CanvasDrawing.DrawRoundedFlatRect(
				this,
				new Rect2(0, 0, Mathf.Max(filled, BarHeight), BarHeight),
				IsWarning ? RouteStyle.AccentOrange : RouteStyle.TextGold,
				2f);
		}
	}
}
