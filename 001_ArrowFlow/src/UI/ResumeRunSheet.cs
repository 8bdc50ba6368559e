/*
 * Shows a bottom drawer that asks whether to resume a Hardcore run: the drawer's own action button
 * resumes, and an extra styled button leaves. BuildContent creates a ResumeRunBody holding the
 * location line and the leave warning, and adds the leave button. ApplyLayout sizes both controls,
 * and MoveContent places them relative to the drawer's top. Resume, Leave and the primary key all
 * go through Choose, which dismisses the sheet before it calls the caller's callback.
 */
using System;
using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>Asks whether to resume an in-progress Hardcore run or leave it.
/// Leaving ends the run; resuming only closes the sheet.</summary>
public partial class ResumeRunSheet : BottomDrawer
{
	internal const string Title = "Resume run?";
	internal const string ResumeLabel = "Resume";
	internal const string LeaveLabel = "Leave run";
	internal const string LeaveLine = "Leaving ends the run. Its hearts are lost.";

	const float LeaveGap = 16f;

	readonly string _where;
	readonly Action _onResume;
	readonly Action _onLeave;
	ResumeRunBody _body;
	Button _leave;
	ulong _openedAt;

	internal static string WhereLine(string where) => $"Hardcore · {where} — pick up where you left off.";

	public ResumeRunSheet(string where, Action onResume, Action onLeave)
	{
		_where = where;
		_onResume = onResume;
		_onLeave = onLeave;
	}

	/// <summary>Compiled for the engine's registration scan only; off-screen, no
	/// game logic hangs on it.</summary>
	public ResumeRunSheet() : this("", () => { }, () => { }) { }

	protected override string ActionLabel => ResumeLabel;
	protected override string ActionName => "ResumeBtn";

	internal string[] LinesShown => _body.Lines;

	protected override void BuildContent()
	{
		Name = "ResumeRunSheet";
		// Stored so that key checks can be given the time the sheet opened.
		_openedAt = ModalKeys.Now();

		_body = new ResumeRunBody
		{
			Name = "Body",
			Lines = new[] { WhereLine(_where), LeaveLine },
		};
		AddChild(_body);

		_leave = new Button
		{
			Name = "LeaveBtn",
			Text = LeaveLabel,
			FocusMode = Control.FocusModeEnum.None,
		};
		var flat = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
		flat.SetCornerRadiusAll(20);
		// One StyleBoxFlat serves the normal, hover and pressed states, so the button looks the
		// same in each.
		foreach (var state in new[] { "normal", "hover", "pressed" })
			_leave.AddThemeStyleboxOverride(state, flat);
		_leave.AddThemeFontOverride("font", UiType.Bold);
		_leave.AddThemeFontSizeOverride("font_size", UiType.Title);
		foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color" })
			_leave.AddThemeColorOverride(color, RouteStyle.TextDark);
		// A press that PressWasSwipe marks as a swipe is ignored, so dragging the drawer does not
		// leave the run.
		_leave.Pressed += () => { if (!PressWasSwipe) Leave(); };
		AddChild(_leave);
	}

	protected override void ApplyLayout()
	{
		// For example, with ContentHeight 400 the body is 296 tall and spans top+48 to top+344,
		// and the button starts at top+360, which leaves the 16px gap.
		_body.Size = new Vector2(ContentWidth, ContentHeight - 88f - LeaveGap);
		_leave.Size = new Vector2(ContentWidth, 88f);
	}

	protected override void MoveContent(float top)
	{
		_body.Position = new Vector2(40f, top + 48f);
		_leave.Position = new Vector2(40f, top + 48f + ContentHeight - 88f);
	}

	protected override void OnAction() => Resume();

	internal void Resume() => Choose(_onResume);
	internal void Leave() => Choose(_onLeave);

	void Choose(Action choice)
	{
		// An already-dismissed sheet runs no callback, and the sheet is dismissed before the
		// choice runs.
		if (Dismissed) return;
		Dismiss();
		choice();
	}

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		// The key is marked handled so it stops here; any other key goes to the base drawer.
		if (ModalKeys.IsPrimary(@event, _openedAt))
		{
			Resume();
			GetViewport().SetInputAsHandled();
			return;
		}
		base._UnhandledKeyInput(@event);
	}
}

/// <summary>What the drawer's body reads out: a heading ("Resume run?"), the run's
/// own line ("Hardcore · {where} — pick up where you left off."), and its price —
/// the note that leaving ends the run and "Its hearts are lost."</summary>
internal sealed partial class ResumeRunBody : Control
{
	const float LinesTop = 104f;
	const float LineGap = 18f;

	internal string[] Lines = Array.Empty<string>();

	public ResumeRunBody() => MouseFilter = MouseFilterEnum.Ignore;

	public override void _Ready() => Resized += QueueRedraw;

	public override void _Draw()
	{
		BottomDrawer.DrawTitle(this, ResumeRunSheet.Title, 0, 0, Size.X, 0);
		var y = LinesTop;
		for (var i = 0; i < Lines.Length; i++)
		{
			// Only the first line, the location, uses the dark color; the later lines use the warm
			// one.
			var color = i == 0 ? RouteStyle.TextDark : RouteStyle.TitleWarm;
			DrawMultilineString(UiType.Medium, new Vector2(0, y + UiType.Heading), Lines[i], HorizontalAlignment.Center, Size.X,
				UiType.Heading, -1, color);
			// Each line is wrapped to the body width, so y advances by its measured height plus
			// LineGap.
			y += UiType.Medium.GetMultilineStringSize(Lines[i], HorizontalAlignment.Center, Size.X, UiType.Heading).Y + LineGap;
		}
	}
}
