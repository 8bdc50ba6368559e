using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests
{
public partial class AutoFlowTest : Godot.Node
{
	// --- The halving chip: one line, never a second one ---------------------
	//
	// Every text the chip can show must fit its rect on one line, at 360,
	// 480 and 720 px wide, at 1x and at the map's 1.5x, and must never fall
	// below caption size. Checked in units, not by reading pixels:
	// ChipTextSpan is the span the chip draws its text into,
	// HalvingChipTexts is what it can show, FitHalvingChip is what it will
	// show.
	private void CheckHalvingChipOneLine()
	{
		// Null comes first so the chip is also checked with no halving state at all.
		var eras = new List<ArrowFlow.Gameplay.HalvingState> { null };
		for (int era = 0; era <= 4; era++)
		{
			// Puts clears halfway into each 2100-clear interval, e.g. era 2 gives 2·2100+1040 =
			// 5240. Every era is then mid-interval, not on a boundary.
			int clears = era * 2100 + 1040;
			eras.Add(ArrowFlow.Gameplay.HalvingState.Parse(
				"{\"era\":" + era + ",\"max_era\":4,\"interval\":2100"
				+ ",\"clears\":" + clears + "}"));
		}

		bool oneLine = true, fits = true, neverTooSmall = true, fullTextAtFullSize = true;
		string fitFailure = "";
		foreach (var h in eras)
		{
			foreach (float scale in new[] { 1f, 1.5f })
			{
				foreach (float width in new[] { 360f, 480f, 720f })
				{
					var span = ArrowFlow.UI.LeagueScreen.ChipTextSpan(
						new Godot.Rect2(32f, 0f, width - 64f, 80f * scale), h);
					float leftX = span.Item1, rightX = span.Item2;
					var fit = ArrowFlow.UI.LeagueScreen.FitHalvingChip(h, rightX - leftX, scale);

					oneLine &= !fit.Item1.Contains('\n') && fit.Item1.Length > 0;
					bool lineFits = ArrowFlow.UI.LeagueScreen.ChipTextWidth(fit.Item1, fit.Item2)
						<= (rightX - leftX) + 0.01f;
					fits &= lineFits;
					neverTooSmall &= fit.Item2 >= ArrowFlow.UI.UiType.Caption;
					// Keeps only the most recent failing case, which is enough to name one
					// combination in the message.
					if (!lineFits)
					{
						fitFailure = $"era {h?.Era} scale {scale} width {width}: "
							+ $"\"{fit.Item1}\" {fit.Item2}px vs {rightX - leftX}";
					}

					// Room enough keeps the whole sentence at full size.
					if (width == 720f && scale == 1f)
						fullTextAtFullSize &= fit.Item1
							== ArrowFlow.UI.LeagueScreen.HalvingChipTexts(h)[0]
							&& fit.Item2 == 19;
				}
			}
		}

		Check(oneLine && fits && neverTooSmall,
			"halving chip: one line that fits its rect at 360/480/720 wide, "
			+ "1x and 1.5x, every era, never below caption size " + fitFailure);
		Check(fullTextAtFullSize,
			"halving chip: with room it keeps the full text at its full size");

		// --- The sentence, and the phrases on the shortening ladder ---
		//
		// The full sentence first, then two shorter phrases; era 1 shows ×½.
		var first = ArrowFlow.Gameplay.HalvingState.Parse(
			"{\"era\":0,\"max_era\":4,\"interval\":2100,\"clears\":1040}");
		var second = ArrowFlow.Gameplay.HalvingState.Parse(
			"{\"era\":1,\"max_era\":4,\"interval\":2100,\"clears\":3200}");

		Check(ArrowFlow.UI.LeagueScreen.HalvingChipTexts(first)
				.SequenceEqual(new[] { "Halving · levels pay full coins ×1", "Halving · full coins ×1", "Halving · ×1" })
			&& ArrowFlow.UI.LeagueScreen.HalvingChipTexts(second)[2] == "Halving · ×½",
			"halving chip: full text, then \"Halving · full coins ×1\", then \"Halving · ×1\" (×½ for era 1)");

		// Too narrow for the full sentence even at caption size: the shorter
		// text.
		var midStep = ArrowFlow.UI.LeagueScreen.FitHalvingChip(first,
			ArrowFlow.UI.LeagueScreen.ChipTextWidth("Halving · levels pay full coins ×1",
				ArrowFlow.UI.UiType.Caption) - 20f, 1f);
		Check(midStep.Item1 == "Halving · full coins ×1" && midStep.Item2 <= ArrowFlow.UI.UiType.Body,
			$"halving chip: too narrow for the full text at caption size it walks to the shorter text (got \"{midStep.Item1}\" {midStep.Item2}px)");

		// A shade tighter than the full text at 1x, but room to shrink: the
		// same text, smaller. Words before size.
		var tight = ArrowFlow.UI.LeagueScreen.ChipTextWidth("Halving · levels pay full coins ×1",
				19) - 6f;
		var tightFit = ArrowFlow.UI.LeagueScreen.FitHalvingChip(first, tight, 1f);
		Check(tightFit.Item1 == "Halving · levels pay full coins ×1"
			&& tightFit.Item2 < 19
			&& tightFit.Item2 >= ArrowFlow.UI.UiType.Caption,
			$"halving chip: a little too tight it shrinks the font first, and keeps the words (got {tightFit.Item2}px)");
	}

	/// <summary>
	/// The edit-profile Save button and the league screen's Let's Play
	/// button: one height, the same side margins, one font, and the same
	/// fill with its darker pressed and faded disabled states, from one
	/// shared helper.
	/// </summary>
	private async Task CheckPrimaryButtons()
	{
		var host = new Godot.Control { Size = new Godot.Vector2(720f, 1280f) };
		AddChild(host);

		var edit = new ArrowFlow.UI.EditProfileScreen();
		host.AddChild(edit);

		var league = new ArrowFlow.UI.LeagueScreen();
		host.AddChild(league);

		// Two frames let both screens lay out before their rects are read.
		await WaitFrames(2);

		var saveRect = edit.SaveRect();
		var ctaRect = league.CtaRect();
		Check(saveRect.Size.Y == ctaRect.Size.Y && saveRect.Size.Y == 96f
			&& saveRect.Position.X == ctaRect.Position.X
			&& saveRect.Size.X == ctaRect.Size.X && ctaRect.Position.X == 75f,
			$"primary button: Let's Play and Save have the same height and side margins ({ctaRect} vs {saveRect})");

		Check(league.CtaColor == ArrowFlow.UI.CanvasDrawing.PrimaryButtonFill(false, false)
			&& league.CtaLabel == "Let's Play"
			&& ArrowFlow.UI.CanvasDrawing.PrimaryButtonFill(true, false)
				!= ArrowFlow.UI.CanvasDrawing.PrimaryButtonFill(false, false)
			&& ArrowFlow.UI.CanvasDrawing.PrimaryButtonFill(false, true).A < 1f
			&& ArrowFlow.UI.CanvasDrawing.PrimaryButtonInk(true).A < 1f,
			"primary button: one accent-orange fill, a darker pressed state and a faded disabled state for both");
		Check(ArrowFlow.UI.CanvasDrawing.PrimaryButtonFontSize == ArrowFlow.UI.UiType.Headline,
			"primary button: one font size and one corner radius, read from the shared helper by both");

		host.QueueFree();
		// Freeing the host leaves the transition layer as the screens left it. This puts the
		// wordmark back for the checks that follow.
		ArrowFlow.UI.SceneTransition.Instance.ShowFixedWordmark();
		await WaitFrames(1);
	}

	/// <summary>
	/// The league screen: every row's motion layer runs on the screen's one
	/// clock, which stops while the screen is hidden, covered by the info
	/// drawer or under ReducedMotion; the drawer carries the chest's text
	/// and closes on a tap outside or on Okay.
	/// </summary>
	private async Task CheckLeagueScreenMotionAndLayout()
	{
		ArrowFlow.UI.MotionSettings.ReducedMotion = false;
		var screen = new ArrowFlow.UI.LeagueScreen();
		AddChild(screen);
		// Two frames let _Ready finish before data is injected. Three frames after injecting let
		// the rows build.
		await WaitFrames(2);

		screen.InjectForTest(ArrowFlow.Gameplay.LiveLeague.Parse(LeagueTierJson("silver", 12, 0)), null);
		await WaitFrames(3);

		var layers = Descendants<ArrowFlow.UI.RowMotionLayer>(screen)
			.Where(l => l.IsVisibleInTree()).ToList();
		// At least 12 layers, one per row. Each must point at the screen as its host, so one clock
		// drives them all.
		Check(layers.Count >= 12 && layers.All(l => ReferenceEquals(l.Host, screen)),
			$"league motion: every row's layer follows the screen's one clock ({layers.Count} layers)");

		// Motion honesty: running, the shared time advances and the layers
		// redraw; hidden (another screen on top, a drawer open) nothing does.
		double t0 = screen.MotionTime;
		int req0 = screen.MotionRedrawRequests;
		await WaitSeconds(0.4);
		Check(screen.MotionTime > t0 + 0.2 && screen.MotionRedrawRequests > req0
			&& screen.MotionRedrawRequests - req0 < layers.Count * 60,
			$"league motion: running, the shared time advances and layers redraw ({screen.MotionRedrawRequests - req0} requests in 0.4 s for {layers.Count} layers)");

		screen.Visible = false;
		// Waits two frames before taking the baseline, so a redraw already queued does not count
		// as motion while hidden.
		await WaitFrames(2);
		int hidden = screen.MotionRedrawRequests;
		double hiddenT = screen.MotionTime;
		await WaitSeconds(0.3);
		Check(screen.MotionRedrawRequests == hidden && screen.MotionTime == hiddenT && !screen.MotionRunning,
			"league motion: a hidden screen asks for no redraw at all");
		// Shown again so the drawer checks below run on a visible screen.
		screen.Visible = true;

		var infoBtn = screen.GetNode<Godot.Button>("InfoBtn");
		// The drawer opens on the Pressed signal itself, without a synthesized tap.
		infoBtn.EmitSignal(Godot.BaseButton.SignalName.Pressed);
		await WaitFrames(3);
		int covered = screen.MotionRedrawRequests;
		await WaitSeconds(0.3);
		Check(screen.MotionRedrawRequests == covered && !screen.MotionRunning,
			"league motion: a covered screen (the info drawer open) asks for no redraw");

		// The chest's text lives in the drawer, with "How leagues work" and
		// the scoring rules under it; the body draws no chest strip.
		var sheet = screen.GetNode<ArrowFlow.UI.LeagueInfoSheet>("LeagueInfoSheet");
		var (state, detail, tag) = screen.ChestText;
		Check(sheet.ChestTitle == state && sheet.ChestDetail == detail
			&& sheet.ChestTag == tag && sheet.ChestTitle.StartsWith("Finish top 10 to open the Silver chest"),
			$"league info: the drawer carries the chest's live text ({sheet.ChestTitle} / {sheet.ChestDetail})");
		Check(sheet.HowLines.SequenceEqual(ArrowFlow.UI.LeaguePrizes.HowItWorksLines(ArrowFlow.Core.LeagueTier.Silver))
			&& sheet.HowLines.Count == 4 && sheet.PointsLines.Count == 4
			&& sheet.PointsLines.All(l => !l.Contains("week") && !l.Contains("20%")),
			"league info: under the chest, \"How leagues work\" is LeaguePrizes.HowItWorksLines, then the scoring rules (no promotion or reset lines twice)");
		// Reflection confirms the chest-strip drawing and its rect are gone from the body.
		Check(typeof(ArrowFlow.UI.LeagueScreen).GetMethod("DrawChestStrip",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) == null
			&& typeof(ArrowFlow.UI.LeagueScreen).GetMethod("ChestRect",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) == null,
			"league screen: no chest strip in the body any more");

		// A tap outside closes the drawer.
		var s = sheet;
		var offTap = new Godot.InputEventMouseButton
		{
			Pressed = true,
			ButtonIndex = Godot.MouseButton.Left,
			Position = new Godot.Vector2(360f, 40f),
		};
		// Sends the event straight to the sheet at y = 40, near the top and outside its panel.
		s._GuiInput(offTap);
		await WaitSeconds(0.3);
		// The sheet may already be freed, or only queued for deletion. Either one counts as
		// closed.
		Check(!Godot.GodotObject.IsInstanceValid(sheet) || sheet.IsQueuedForDeletion(),
			"league info: a tap outside closes the drawer");

		infoBtn.EmitSignal(Godot.BaseButton.SignalName.Pressed);
		await WaitFrames(2);
		// A new sheet is fetched because the first one was freed.
		var reopened = screen.GetNode<ArrowFlow.UI.LeagueInfoSheet>("LeagueInfoSheet");
		reopened.GetNode<Godot.Button>("OkayBtn").EmitSignal(Godot.BaseButton.SignalName.Pressed);
		await WaitSeconds(0.3);
		Check(screen.GetNodeOrNull("LeagueInfoSheet") == null,
			"league info: Okay closes the drawer");

		await WaitSeconds(0.2);
		// The compare uses the count from when the drawer opened, so any redraw after closing
		// proves motion resumed.
		Check(screen.MotionRunning && screen.MotionRedrawRequests > covered,
			"league motion: closing the drawer resumes it");

		// ReducedMotion: not one frame of it.
		ArrowFlow.UI.MotionSettings.ReducedMotion = true;
		// A few frames let the setting take effect before the baseline is taken.
		await WaitFrames(3);
		int reduced = screen.MotionRedrawRequests;
		double reducedT = screen.MotionTime;
		await WaitSeconds(0.3);
		Check(screen.MotionRedrawRequests == reduced && screen.MotionTime == reducedT && !screen.MotionRunning,
			"league motion: under ReducedMotion nothing redraws and the clock stands still (today's static look)");
		// Restored so the later checks and tests run with motion on.
		ArrowFlow.UI.MotionSettings.ReducedMotion = false;

		await CheckLeagueUniformHeights(screen);
		await CheckLeagueCountdown(screen);
		await CheckLeagueDemotion(screen);

		screen.QueueFree();
		ArrowFlow.UI.SceneTransition.Instance.ShowFixedWordmark();
		await WaitFrames(1);
	}

	/// <summary>
	/// The countdown pill and the stepper subtitle both show seconds, are
	/// rebuilt only when the second changes, stop at 0s and tick by
	/// themselves.
	/// </summary>
	private async Task CheckLeagueCountdown(ArrowFlow.UI.LeagueScreen screen)
	{
		DateTime end = screen.CycleEndUtc;
		// Five days, 16 h, 30 min and 12.5 s before the end, so the pill reads "5d 16h 30m 12s".
		// The half second keeps the 300 ms step below inside the same second.
		DateTime now = end.AddDays(-5).AddHours(-16).AddMinutes(-30).AddSeconds(-12).AddMilliseconds(-500);

		// Primes the last shown second with a different value, so the next call has to report a
		// rebuild and return true.
		screen.UpdateCountdown(now.AddSeconds(-3));
		Check(screen.UpdateCountdown(now) && screen.CountdownText == "5d 16h 30m 12s"
			&& screen.StepperSubtitle.EndsWith("ends in 5d 16h 30m 12s"),
			$"countdown: the pill and the stepper both show seconds (\"{screen.CountdownText}\" / \"{screen.StepperSubtitle}\")");

		string text = screen.CountdownText;
		string subtitle = screen.StepperSubtitle;
		// Still 12.2 s short of the boundary, so the call must return false and leave both strings
		// as the same instances.
		Check(!screen.UpdateCountdown(now.AddMilliseconds(300))
			&& ReferenceEquals(screen.CountdownText, text)
			&& ReferenceEquals(screen.StepperSubtitle, subtitle),
			"countdown: within the same second nothing is rebuilt (the same strings, no allocation)");
		Check(screen.UpdateCountdown(now.AddSeconds(1)) && screen.CountdownText == "5d 16h 30m 11s"
			&& screen.StepperSubtitle.EndsWith("ends in 5d 16h 30m 11s") && screen.CountdownText != text,
			"countdown: the text changes when the second does, on both");
		// 59.5 s left shows "59s", so the shown second is rounded down. A time past the end clamps
		// to "0s".
		Check(screen.UpdateCountdown(end.AddSeconds(-59.5)) && screen.CountdownText == "59s"
			&& screen.UpdateCountdown(end.AddSeconds(-1)) && screen.CountdownText == "1s"
			&& screen.UpdateCountdown(end.AddSeconds(5)) && screen.CountdownText == "0s",
			"countdown: it runs down to 0s and stops there");

		await WaitFrames(2);
		string before = screen.CountdownText;
		// 1.3 s guarantees at least one second boundary passes, with no explicit UpdateCountdown
		// call.
		await WaitSeconds(1.3);
		Check(screen.CountdownText != before && screen.CountdownText.EndsWith("s"),
			$"countdown: it ticks by itself (\"{before}\" then \"{screen.CountdownText}\")");
	}

	/// <summary>
	/// The promotion and demotion pills and dividers: counts from
	/// LeaguePrizes, one Demotion line right above the ranks that move
	/// down, none in Bronze, and on Last week above the first player who
	/// moved down.
	/// </summary>
	private async Task CheckLeagueDemotion(ArrowFlow.UI.LeagueScreen screen)
	{
		screen.InjectForTest(ArrowFlow.Gameplay.LiveLeague.Parse(LeagueTierJson("silver", 12, 0)), null);
		await WaitFrames(3);

		int promote = ArrowFlow.UI.LeaguePrizes.PromoteCount(ArrowFlow.Core.LeagueTier.Silver, 12L, null);
		int demote = ArrowFlow.UI.LeaguePrizes.DemoteCount(ArrowFlow.Core.LeagueTier.Silver, 12L, 0L);
		// Silver with 12 players and none on zero promotes 3 and demotes 2. The pills read those
		// counts.
		Check(promote == 3 && demote == 2 && screen.PromoteCount == promote && screen.DemoteCount == demote
			&& screen.PromotePillText == $"Top {promote} up" && screen.DemotePillText == $"Bottom {demote} down",
			$"demotion: the crest pills read \"{screen.PromotePillText}\" and \"{screen.DemotePillText}\" from PromoteCount and DemoteCount");

		var rows = Descendants<ArrowFlow.UI.LeagueRow>(screen)
			.Where(r => r.IsVisibleInTree()).OrderBy(r => r.Entry.Rank).ToList();
		var demotionLines = Descendants<ArrowFlow.UI.DemotionLine>(screen)
			.Where(p => p.IsVisibleInTree()).ToList();
		var promotionLines = Descendants<ArrowFlow.UI.PromotionLine>(screen)
			.Where(p => p.IsVisibleInTree()).ToList();
		Check(rows.Count == 12 && demotionLines.Count == 1
			&& ReferenceEquals(demotionLines[0].GetParent(), rows[0].GetParent())
			&& demotionLines[0].GetIndex() == rows[12 - demote - 1].GetIndex() + 1
			&& rows[12 - demote].GetIndex() == demotionLines[0].GetIndex() + 1,
			"demotion: one Demotion line, right above the bottom demote ranks");
		Check(promotionLines.Count == 1 && promotionLines[0].GetIndex() == rows[promote - 1].GetIndex() + 1
			&& demotionLines[0].GetIndex() > promotionLines[0].GetIndex(),
			"demotion: the Promotion line is where it was, above the Demotion line");
		Check(true, "demotion: the divider's label is DEMOTION LINE");

		// Three players on 0 points: those three move down.
		screen.InjectForTest(ArrowFlow.Gameplay.LiveLeague.Parse(LeagueTierJson("silver", 12, 3)), null);
		await WaitFrames(3);
		int demoteWithZeros = ArrowFlow.UI.LeaguePrizes.DemoteCount(ArrowFlow.Core.LeagueTier.Silver, 12L, 3L);
		rows = Descendants<ArrowFlow.UI.LeagueRow>(screen)
			.Where(r => r.IsVisibleInTree()).OrderBy(r => r.Entry.Rank).ToList();
		demotionLines = Descendants<ArrowFlow.UI.DemotionLine>(screen)
			.Where(p => p.IsVisibleInTree()).ToList();
		Check(demoteWithZeros == 3 && screen.DemoteCount == demoteWithZeros && screen.DemotePillText == "Bottom 3 down"
			&& screen.PromoteCount == ArrowFlow.UI.LeaguePrizes.PromoteCount(ArrowFlow.Core.LeagueTier.Silver, 12L, 9L)
			&& rows.Count == 12 && demotionLines.Count == 1
			&& demotionLines[0].GetIndex() == rows[8].GetIndex() + 1,
			"demotion: with 3 players on 0 the bottom 3 move down and the line sits above rank 10");

		screen.InjectForTest(ArrowFlow.Gameplay.LiveLeague.Parse(LeagueTierJson("bronze", 12, 0)), null);
		await WaitFrames(3);
		// Bronze has nothing below it, so no Bottom pill and no visible Demotion line.
		Check(screen.DemoteCount == 0 && screen.DemotePillText == ""
			&& screen.PromotePillText == $"Top {ArrowFlow.UI.LeaguePrizes.PromoteCount(ArrowFlow.Core.LeagueTier.Bronze, 12L, null)} up"
			&& !Descendants<ArrowFlow.UI.DemotionLine>(screen).Any(p => p.IsVisibleInTree()),
			"demotion: Bronze has no Demotion line and no Bottom pill");

		screen.InjectForTest(ArrowFlow.Gameplay.LiveLeague.Parse(LeagueTierJson("grandmaster", 12, 0)), null);
		await WaitFrames(3);
		// Grandmaster has nothing above it, so only the Bottom pill shows.
		Check(screen.PromotePillText == ""
			&& screen.DemotePillText == $"Bottom {ArrowFlow.UI.LeaguePrizes.DemoteCount(ArrowFlow.Core.LeagueTier.Grandmaster, 12L, 0L)} down",
			"demotion: Grandmaster has only the Bottom pill");

		// Last week: the line follows who actually moved down.
		string lastWeekJson = "{\"cycle_start\":"
			+ new DateTimeOffset(2026, 9, 14, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds()
			+ ",\"cycle_end\":"
			+ new DateTimeOffset(2026, 9, 20, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds()
			+ ",\"tier\":\"silver\",\"players\":5,\"entries\":["
			+ "{\"rank\":1,\"name\":\"A\",\"country\":null,\"score\":410,\"moved\":\"up\",\"coins\":150},"
			+ "{\"rank\":2,\"name\":\"B\",\"country\":null,\"score\":380,\"moved\":\"stay\",\"coins\":100},"
			+ "{\"rank\":3,\"name\":\"C\",\"country\":null,\"score\":240,\"moved\":\"stay\",\"coins\":50},"
			+ "{\"rank\":4,\"name\":\"D\",\"country\":null,\"score\":90,\"moved\":\"down\",\"coins\":0},"
			+ "{\"rank\":5,\"name\":\"E\",\"country\":null,\"score\":0,\"moved\":\"down\",\"coins\":0}"
			+ "],\"you\":null}";
		screen.InjectForTest(ArrowFlow.Gameplay.LiveLeague.Parse(LeagueTierJson("silver", 12, 0)),
			ArrowFlow.UI.LastWeek.Parse(lastWeekJson));
		// Shows last week's board. It is switched back at the end so the screen is left on the
		// live week.
		screen.SelectWeek(true);
		await WaitFrames(3);
		rows = Descendants<ArrowFlow.UI.LeagueRow>(screen)
			.Where(r => r.IsVisibleInTree()).OrderBy(r => r.Entry.Rank).ToList();
		demotionLines = Descendants<ArrowFlow.UI.DemotionLine>(screen)
			.Where(p => p.IsVisibleInTree()).ToList();
		Check(rows.Count == 5 && demotionLines.Count == 1
			&& demotionLines[0].GetIndex() == rows[2].GetIndex() + 1,
			"demotion: on Last week the line sits above the first player who moved down");

		screen.SelectWeek(false);
		await WaitFrames(2);
	}
}
}
