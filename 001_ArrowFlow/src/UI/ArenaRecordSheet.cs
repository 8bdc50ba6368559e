using System.Globalization;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The player's lifetime duel record, as a titled card whose only action is Done.
/// The stats live on <see cref="Stats"/>; <see cref="SetStats"/> refreshes the
/// numbers in place.
/// </summary>
internal sealed partial class ArenaRecordSheet : InfoModal
{
	internal const string SheetTitle = "Arena Record";
	internal const string EmptyText = "Play your first duel to start your record.";
	internal const string OfflineText = "Your record shows here when you are online.";
	internal const string DoneLabel = "Done";

	internal ArenaRecordStats Stats { get; private set; }

	public ArenaRecordSheet(ArenaRecordStats stats)
	{
		Stats = stats;
		NodeName = "ArenaRecordSheet";
		Title = SheetTitle;
	}

	/// <summary>
	/// A sheet made this way has null Stats and shows the offline note until SetStats supplies
	/// numbers.
	/// </summary>
	public ArenaRecordSheet() : this(null) { }

	protected override string ActionLabel => DoneLabel;

	protected override Control MakeBody(float width) => new ArenaRecordView(this, width);

	/// <summary>
	/// Reloads the stats instead of rebuilding the sheet: the mounted body, if
	/// any, refreshes under the new numbers.
	/// </summary>
	internal void SetStats(ArenaRecordStats stats)
	{
		// Stats must be set before the refresh, which re-measures and repaints from Stats.
		Stats = stats;
		(FindChild("Body", recursive: true, owned: false) as ArenaRecordView)?.Refresh();
	}

	// The mounted body and the pure readout rules.
	internal ArenaRecordView RecordBody => (ArenaRecordView)FindChild("Body", recursive: true, owned: false);
	/// <summary>
	/// Order fixes the grid: index 0 and 1 form the top row, 2 and 3 the bottom, left to right.
	/// </summary>
	internal static (string value, string caption, string icon)[] Chips(ArenaRecordStats s) =>
		new[]
		{
			(Number(s.WinRatePercent) + "%", "Win rate", (string)null),
			(Number(s.DuelsPlayed), s.DuelsPlayed == 1 ? "Duel played" : "Duels played", null),
			(Number(s.CurrentWinStreak), "Current streak", "flame"),
			(Number(s.BestWinStreak), "Best streak", "trophy"),
		};

	// En dash between wins and losses.
	internal static string Score(ArenaRecordStats s) => Number(s.Wins) + " – " + Number(s.Losses);

	// Draws are only mentioned once there has been one.
	internal static string ScoreLabel(ArenaRecordStats s) =>
		s.Draws > 0 ? "Wins – Losses · " + Number(s.Draws) + (s.Draws == 1 ? " draw" : " draws") : "Wins – Losses";

	// Formatted with the invariant culture rather than the ambient one.
	private static string Number(int n) => n.ToString(CultureInfo.InvariantCulture);
}

/// <summary>The card's body: big score, win rate, duels played and the two streaks as chips.</summary>
internal sealed partial class ArenaRecordView : Control
{
	private const float ChipGap = 10f;
	private const float IconSize = 46f;
	private const float ChipIcon = 26f;
	/// <summary>
	/// The chip holds a value line, a caption line and 34 px of padding between them and the edges.
	/// </summary>
	private static float ChipH => UiType.Heading + UiType.Caption + 34f;

	private readonly ArenaRecordSheet _sheet;
	private readonly float _width;
	private readonly StyleBoxFlat _box = new();

	public ArenaRecordView(ArenaRecordSheet sheet, float width)
	{
		_sheet = sheet;
		_width = width;
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		_box.SetCornerRadiusAll(14);
		Refresh();
	}

	internal void Refresh()
	{
		// Measuring with a null canvas draws nothing, so the minimum height tracks the current
		// note or record.
		CustomMinimumSize = new Vector2(_width, Flow(null, _width));
		QueueRedraw();
	}

	/// <summary>
	/// The sentence shown instead of the numbers: while offline (no stats) or
	/// before the first duel. Null once there is a record to show.
	/// </summary>
	internal string Note =>
		_sheet.Stats == null
			? ArenaRecordSheet.OfflineText
			: _sheet.Stats.DuelsPlayed <= 0
				? ArenaRecordSheet.EmptyText
				: null;

	private static float Height(Font font, string text, float width, int size) =>
		font.GetMultilineStringSize(text, HorizontalAlignment.Center, width, size).Y;

	// Measures the same flow it draws so CustomMinimumSize and the paint agree.
	private float Flow(CanvasItem draw, float width)
	{
		// Both the note and the score start at this offset, which must stay in step with the title
		// and icon size.
		float y = 78; // Below the icon and the card's title.
		if (draw != null)
		{
			var size = BottomDrawer.DrawTitle(draw, "Arena Record", 0, 0, width, IconSize);
			Icons.Draw(draw, "trophy", size, IconSize, RouteStyle.AccentOrange);
		}

		string note = Note;
		if (note != null)
		{
			draw?.DrawMultilineString(UiType.Medium, new Vector2(0, y + UiType.Medium.GetAscent(UiType.Body)), note,
				HorizontalAlignment.Center, width, UiType.Body, -1, RouteStyle.TitleWarm);
			// The note replaces the whole record, so the height stops here.
			return y + Height(UiType.Medium, note, width, UiType.Body) + 12;
		}

		var stats = _sheet.Stats;
		string score = ArenaRecordSheet.Score(stats);
		// The score shrinks from Hero toward Title size so a large tally still fits the width.
		int scoreSize = UiType.FitSize(UiType.Bold, score, UiType.Hero, UiType.Title, width);
		if (draw != null)
		{
			float sw = UiType.Bold.GetStringSize(score, HorizontalAlignment.Left, -1f, scoreSize).X;
			draw.DrawString(UiType.Bold, new Vector2((width - sw) / 2f, y + UiType.Bold.GetAscent(scoreSize)), score,
				HorizontalAlignment.Left, -1f, scoreSize, RouteStyle.TextDark);
		}
		y += UiType.Bold.GetHeight(scoreSize) + 2;

		string label = ArenaRecordSheet.ScoreLabel(stats);
		if (draw != null)
			draw.DrawMultilineString(UiType.Medium, new Vector2(0, y + UiType.Medium.GetAscent(UiType.Caption)), label,
				HorizontalAlignment.Center, width, UiType.Caption, -1, RouteStyle.TitleWarm);
		y += Height(UiType.Medium, label, width, UiType.Caption) + 18;

		// A quiet rule between the score and the chips keeps them from merging.
		draw?.DrawLine(new Vector2(0, y), new Vector2(width, y), new Color(RouteStyle.TitleWarm, 0.22f), 2f);
		y += 18;

		var chips = ArenaRecordSheet.Chips(stats);
		// Two chips per row share the width minus one gap.
		float cw = (width - ChipGap) / 2f;
		for (int i = 0; i < chips.Length; i++)
		{
			var r = new Rect2(i % 2 * (cw + ChipGap), y + i / 2 * (ChipH + ChipGap), cw, ChipH);
			if (draw != null)
				DrawChip(draw, r, chips[i]);
		}
		// The height always counts two chip rows, matching the four chips from Chips.
		return y + 2 * ChipH + ChipGap + 6;
	}

	private void DrawChip(CanvasItem draw, Rect2 r, (string value, string caption, string icon) chip)
	{
		_box.BgColor = RouteStyle.PanelInset;
		draw.DrawStyleBox(_box, r);

		float iw = UiType.Bold.GetStringSize(chip.value, HorizontalAlignment.Left, -1f, UiType.Heading).X;
		// The icon takes 32 px before the value, and icon plus value are centred together.
		float extra = chip.icon == null ? 0 : 32;
		float x = r.GetCenter().X - (iw + extra) / 2f;
		float top = r.Position.Y + 12;
		if (chip.icon != null)
			Icons.Draw(draw, chip.icon, new Vector2(x + ChipIcon / 2f, top + UiType.Bold.GetHeight(UiType.Heading) / 2f),
				ChipIcon, RouteStyle.AccentOrange);
		draw.DrawString(UiType.Bold, new Vector2(x + extra, top + UiType.Bold.GetAscent(UiType.Heading)), chip.value,
			HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextGold);

		// A longer caption is ellipsized to fit the chip.
		string caption = UiType.Ellipsize(UiType.Medium, chip.caption, UiType.Caption, r.Size.X - 16f);
		float cw = UiType.Medium.GetStringSize(caption, HorizontalAlignment.Left, -1f, UiType.Caption).X;
		draw.DrawString(UiType.Medium, new Vector2(r.GetCenter().X - cw / 2f, r.End.Y - 12), caption,
			HorizontalAlignment.Left, -1f, UiType.Caption, RouteStyle.TitleWarm);
	}

	/// <summary>
	/// Painting and measuring share Flow, so layout edits belong there only.
	/// </summary>
	public override void _Draw() => Flow(this, _width);
}
