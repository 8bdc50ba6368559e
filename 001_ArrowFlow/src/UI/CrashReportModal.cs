/*
 * Shows a modal card offering to send a pending crash report, then posts it over HTTP if the
 * player agrees. _Ready builds the card, wires the request's completion to OnPostCompleted and
 * starts the entrance animation. The primary button calls whatever _primaryAction holds: first
 * OnSendPressed, and again as the retry after a failure. A successful reply shows a thank-you and
 * closes the modal after a delay. Every way out goes through Dismiss, which discards the pending
 * report, restores the wordmark hidden at open and frees the node.
 */
using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI
{
	/// <summary>A small report from a run that ended in a crash. The player decides: send, or close.
	/// The fields are fixed, the warm voice stays, and the expander shows the exact report text.</summary>
	public partial class CrashReportModal : Control
	{
		/// <summary>
		/// Card width is capped here. On narrow views, CardWidth shrinks so SideMargin stays clear
		/// on each side.
		/// </summary>
		private const float MaxCardWidth = 560f;
		private const float SideMargin = 24f;
		private const float CardRadius = 32f;
		private const float CardPadX = 32f;
		private const float CardPadTop = 36f;
		private const float CardPadBottom = 24f;
		private const float PrimaryHeight = 96f;
		private const float PrimaryRadius = 24f;
		private const float DetailMaxHeight = 220f;
		private const float DetailInset = 14f;
		private const double EnterSec = 0.5;
		private const double GlowBreathSec = 3.2;
		private const double CloseAfterSentSec = 1.8;

		/// <summary>
		/// BuildCard copies this into the detail label during _Ready, so it must be set at
		/// construction. Setting it later does not change the shown text.
		/// </summary>
		public string ReportText { get; init; } = "";

		private PanelContainer _card;
		private StyleBoxFlat _cardBox;
		private Emblem _emblem;
		private Label _title, _body, _note, _status;
		private Button _expander, _primary, _notNow;
		private ScrollContainer _detailScroll;
		private PanelContainer _detailBox;
		private Label _detail;
		private HttpRequest _http;
		/// <summary>
		/// Starts as a no-op so a press before _Ready finishes does nothing. The Pressed handler
		/// reads this field at click time, so SetPrimary can swap the action without
		/// re-subscribing.
		/// </summary>
		private Action _primaryAction = () => { };
		private bool _expanded, _sending;
		/// <summary>
		/// Two clocks are kept. _openedAt is the ModalKeys timestamp passed to IsCancel, and
		/// _openedMs is Unix-epoch milliseconds sent as the "t" form field.
		/// </summary>
		private ulong _openedAt;
		private long _openedMs;
		private double _time;

		// Test seams.
		internal bool Expanded => _expanded;
		/// <summary>
		/// Returns an empty string while the label is hidden, so tests see stale text as absent.
		/// </summary>
		internal string StatusText => _status.Visible ? _status.Text : "";
		internal string PrimaryText => _primary.Text;
		internal bool PrimaryDisabled => _primary.Disabled;
		internal string NotNowText => _notNow.Text;
		internal bool DetailVisible => _detailScroll.Visible;
		internal string DetailText => _detail.Text;
		internal Rect2 CardRect => new(_card.Position, _card.Size);

		public override void _Ready()
		{
			_openedAt = ModalKeys.Now();
			_openedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			Name = "CrashReportModal";
			SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			// Stop makes this full-rect root swallow mouse input, so clicks never reach the scene
			// underneath.
			MouseFilter = MouseFilterEnum.Stop;
			SceneTransition.Instance.HideFixedWordmark();

			// HttpRequest.Timeout is in seconds. When it expires, the request still completes
			// through OnPostCompleted with a failure result.
			_http = new HttpRequest { Timeout = 15 };
			_http.RequestCompleted += OnPostCompleted;
			AddChild(_http);

			BuildCard();
			// This is set after BuildCard, so _primaryAction still holds the no-op while the
			// buttons are created.
			_primaryAction = OnSendPressed;

			Resized += Recenter;
			_card.Resized += Recenter;
			RouteStyle.PaletteChanged += ApplyTheme;
			ApplyTheme();
			Recenter();
			PlayEntrance();
		}

		/// <summary>
		/// PaletteChanged is subscribed through the type name. Without removing the handler here, a
		/// freed modal would still be called on palette changes.
		/// </summary>
		public override void _ExitTree() => RouteStyle.PaletteChanged -= ApplyTheme;

		// --- Card content ------------------------------------------------------------------

		private void BuildCard()
		{
			_cardBox = new StyleBoxFlat();
			_cardBox.SetCornerRadiusAll((int)CardRadius);
			_cardBox.ContentMarginLeft = _cardBox.ContentMarginRight = CardPadX;
			_cardBox.ContentMarginTop = CardPadTop;
			_cardBox.ContentMarginBottom = CardPadBottom;
			_card = new PanelContainer { Name = "Card" };
			_card.AddThemeStyleboxOverride("panel", _cardBox);
			AddChild(_card);

			var stack = new VBoxContainer();
			stack.AddThemeConstantOverride("separation", 14);
			_card.AddChild(stack);

			_emblem = new Emblem { CustomMinimumSize = new Vector2(0f, 84f), MouseFilter = MouseFilterEnum.Ignore };
			stack.AddChild(_emblem);

			_title = MakeLabel("Title", "arrowVON hit a snag last time.", UiType.SemiBold, 34);
			stack.AddChild(_title);
			_body = MakeLabel("Body", "Sorry about that. A small report helps us fix it. Nothing is sent unless you say so.",
				UiType.Medium, 20);
			stack.AddChild(_body);

			_expander = new Button
			{
				Name = "IncludedBtn", Text = "What's included", Flat = true,
				CustomMinimumSize = new Vector2(0f, 48f), MouseFilter = MouseFilterEnum.Stop,
			};
			_expander.AddThemeFontOverride("font", UiType.SemiBold);
			_expander.AddThemeFontSizeOverride("font_size", 20);
			_expander.Pressed += ToggleDetails;
			_expander.Draw += DrawChevron;
			stack.AddChild(_expander);

			// Arbitrary autowrap can break inside long runs with no spaces, so report lines cannot
			// widen the card.
			_detail = new Label
			{
				Text = ReportText, AutowrapMode = TextServer.AutowrapMode.Arbitrary,
				SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore,
			};
			_detail.AddThemeFontOverride("font", UiType.Medium);
			_detail.AddThemeFontSizeOverride("font_size", 16);
			_detailBox = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
			_detailBox.AddChild(_detail);
			// The minimum height fixes the detail area at DetailMaxHeight even for short reports.
			// Longer text scrolls vertically inside it.
			_detailScroll = new ScrollContainer
			{
				Name = "DetailScroll", Visible = false,
				HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
				CustomMinimumSize = new Vector2(0f, DetailMaxHeight),
			};
			_detailScroll.AddChild(_detailBox);
			stack.AddChild(_detailScroll);

			_note = MakeLabel("Note", "This is everything that would be sent. No name, no account, no device ID.",
				UiType.Medium, 16);
			_note.Visible = false;
			stack.AddChild(_note);

			_status = MakeLabel("Status", "", UiType.Medium, 16);
			_status.Visible = false;
			stack.AddChild(_status);

			_primary = new Button
			{
				Name = "SendBtn", Text = "Send report", CustomMinimumSize = new Vector2(0f, PrimaryHeight),
				MouseFilter = MouseFilterEnum.Stop,
			};
			_primary.AddThemeFontOverride("font", UiType.SemiBold);
			_primary.AddThemeFontSizeOverride("font_size", 34);
			// The lambda defers to the field rather than binding OnSendPressed directly; see
			// _primaryAction.
			_primary.Pressed += () => _primaryAction();
			stack.AddChild(_primary);

			_notNow = new Button
			{
				Name = "NotNowBtn", Text = "Not now", Flat = true,
				CustomMinimumSize = new Vector2(0f, 56f), MouseFilter = MouseFilterEnum.Stop,
			};
			_notNow.AddThemeFontOverride("font", UiType.SemiBold);
			_notNow.AddThemeFontSizeOverride("font_size", 20);
			_notNow.Pressed += Dismiss;
			stack.AddChild(_notNow);
		}

		private static Label MakeLabel(string name, string text, Font font, int size)
		{
			var label = new Label
			{
				Name = name, Text = text, HorizontalAlignment = HorizontalAlignment.Center,
				AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore,
			};
			label.AddThemeFontOverride("font", font);
			label.AddThemeFontSizeOverride("font_size", size);
			return label;
		}

		// --- Style -------------------------------------------------------------------------

		private void ApplyTheme()
		{
			_cardBox.BgColor = RouteStyle.PanelCream;
			_cardBox.ShadowColor = new Color(RouteStyle.AccentOrange, GlowAlpha(0.5));
			// Gives a 36-pixel glow spread that reaches past the card edge.
			_cardBox.ShadowSize = (int)(CardPadX + 4);

			foreach (var label in new[] { _title, _body, _note, _status, _detail })
				label.AddThemeColorOverride("font_color", RouteStyle.TextDark);

			var detailBox = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
			detailBox.SetCornerRadiusAll(18);
			detailBox.SetContentMarginAll(DetailInset);
			_detailBox.AddThemeStyleboxOverride("panel", detailBox);

			var normal = new StyleBoxFlat { BgColor = RouteStyle.AccentOrange };
			normal.SetCornerRadiusAll((int)PrimaryRadius);
			var hover = new StyleBoxFlat { BgColor = RouteStyle.AccentOrangeHighlight };
			hover.SetCornerRadiusAll((int)PrimaryRadius);
			var pressed = new StyleBoxFlat { BgColor = RouteStyle.AccentOrange.Darkened(0.08f) };
			pressed.SetCornerRadiusAll((int)PrimaryRadius);
			var disabled = new StyleBoxFlat { BgColor = new Color(RouteStyle.AccentOrange, 0.55f) };
			disabled.SetCornerRadiusAll((int)PrimaryRadius);
			_primary.AddThemeStyleboxOverride("normal", normal);
			_primary.AddThemeStyleboxOverride("hover", hover);
			_primary.AddThemeStyleboxOverride("pressed", pressed);
			_primary.AddThemeStyleboxOverride("disabled", disabled);
			// Focus reuses the normal box, so a focused button looks like an idle one.
			_primary.AddThemeStyleboxOverride("focus", normal);
			foreach (var key in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_disabled_color", "font_focus_color" })
				_primary.AddThemeColorOverride(key, RouteStyle.PanelCream);

			// One empty stylebox is shared by both flat buttons, so they draw only their text.
			var flat = new StyleBoxEmpty();
			foreach (var button in new[] { _expander, _notNow })
			{
				foreach (var key in new[] { "normal", "hover", "pressed", "focus", "disabled" })
					button.AddThemeStyleboxOverride(key, flat);
				foreach (var key in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
					button.AddThemeColorOverride(key, RouteStyle.TextDark);
			}

			_emblem.QueueRedraw();
			_expander.QueueRedraw();
			QueueRedraw();
		}

		/// <summary>
		/// Maps phase 0..1 onto alpha 0.16..0.32, clamping out-of-range input. For example, 0.5
		/// gives 0.24, the resting glow set by ApplyTheme.
		/// </summary>
		private static float GlowAlpha(double phase) => 0.16f + 0.16f * (float)Mathf.Clamp(phase, 0.0, 1.0);

		// --- Layout ------------------------------------------------------------------------

		private float ViewWidth => Size.X > 0 ? Size.X : 720f;
		/// <summary>
		/// These fallbacks stand in when the control has not been laid out yet and its Size is
		/// still zero.
		/// </summary>
		private float ViewHeight => Size.Y > 0 ? Size.Y : 1280f;
		/// <summary>
		/// Example: a 720 wide view gives min(560, 672) = 560. A 400 wide view gives 400 - 48 =
		/// 352.
		/// </summary>
		internal float CardWidth => Mathf.Min(MaxCardWidth, ViewWidth - SideMargin * 2f);

		private void Recenter()
		{
			float textWidth = CardWidth - (CardPadX * 2f);
			foreach (var label in new[] { _title, _body, _note, _status })
				label.CustomMinimumSize = new Vector2(textWidth, 0);
			// The boxed text sits inside the panel's own padding, so its wrap width leaves room for both sides.
			_detail.CustomMinimumSize = new Vector2(textWidth - DetailInset * 2f, 0);
			_card.CustomMinimumSize = new Vector2(CardWidth, 0);
			// Height 0 lets the container clamp itself back to its content's minimum height, so
			// the card shrinks or grows after the content changes.
			_card.Size = new Vector2(CardWidth, 0);
			// Centers horizontally and sits 24 px above vertical center, never closer than 24 px
			// to the top. Example: view 720×1280 with a 560×600 card gives x = 80 and y = (1280 −
			// 600) / 2 − 24 = 316.
			_card.Position = new Vector2((ViewWidth - CardWidth) / 2f,
				Mathf.Max(24f, (ViewHeight - _card.Size.Y) / 2f - 24f));
			// The pivot is kept at the card center, so the entrance scale grows from the middle.
			_card.PivotOffset = _card.Size / 2f;
			QueueRedraw();
		}

		// --- Motion ------------------------------------------------------------------------

		private void PlayEntrance()
		{
			// Under reduced motion the modal appears at full opacity and scale, and the shadow
			// keeps ApplyTheme's static glow.
			if (MotionSettings.ReducedMotion) return;
			Modulate = new Color(1, 1, 1, 0);
			_card.Scale = new Vector2(0.94f, 0.94f);
			// In this parallel tween, the fade finishes in 0.35 s while the scale finishes in 0.5
			// s.
			var tween = CreateTween().SetParallel();
			tween.TweenProperty(this, "modulate:a", 1.0f, EnterSec * 0.7)
				.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
			tween.TweenProperty(_card, "scale", Vector2.One, EnterSec)
				.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
			// SetLoops(0) loops forever. Each 3.2 s breath runs up to alpha 0.32, then down to
			// 0.16.
			var glow = CreateTween().SetLoops(0);
			glow.TweenProperty(_cardBox, "shadow_color", new Color(RouteStyle.AccentOrange, GlowAlpha(1.0)), GlowBreathSec / 2)
				.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
			glow.TweenProperty(_cardBox, "shadow_color", new Color(RouteStyle.AccentOrange, GlowAlpha(0.0)), GlowBreathSec / 2)
				.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		}

		public override void _Process(double delta)
		{
			if (MotionSettings.ReducedMotion) return;
			// _time drives the animated backdrop in _Draw. With reduced motion it stops advancing,
			// and the loop stops queuing redraws.
			_time += delta;
			QueueRedraw();
		}

		public override void _Draw()
		{
			// Before BuildCard has created the card, the aura centers on the view instead.
			var focus = _card != null ? _card.Position + _card.Size / 2f : new Vector2(ViewWidth / 2f, ViewHeight / 2f);
			CanvasDrawing.DrawAuraBackdrop(this, focus, _time, !MotionSettings.ReducedMotion);
		}

		private void DrawChevron()
		{
			var textWidth = UiType.SemiBold.GetStringSize(_expander.Text, HorizontalAlignment.Left, -1, 20).X;
			// (Size.X + textWidth) / 2 is the right edge of the centered label text, so the
			// chevron sits 18 px past it.
			var center = new Vector2((_expander.Size.X + textWidth) / 2f + 18f, _expander.Size.Y / 2f);
			// Godot's y axis points down. A positive dip puts the middle point lower, making a
			// down-pointing chevron when collapsed and an up-pointing one when expanded.
			float dip = _expanded ? -3f : 3f;
			var points = new[] { center + new Vector2(-7f, -dip), center + new Vector2(0f, dip), center + new Vector2(7f, -dip) };
			_expander.DrawPolyline(points, RouteStyle.TextDark, 2.5f, true);
		}

		// --- Actions -----------------------------------------------------------------------

		internal void ToggleDetails()
		{
			_expanded = !_expanded;
			_detailScroll.Visible = _expanded;
			_note.Visible = _expanded;
			_expander.QueueRedraw();
			// The detail area and note change the card's height, so the card must be re-centered.
			Recenter();
			AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
		}

		internal void OnSendPressed()
		{
			// The button is already disabled while sending. This guard also covers direct calls
			// such as tests.
			if (_sending) return;
			_status.Visible = false;
			switch (FeedbackPost.Begin(_http, BuildPostBody()))
			{
				case FeedbackPost.StartResult.Offline: ShowFailure("online features are off."); break;
				case FeedbackPost.StartResult.NoServer: ShowFailure("this build has no server set up."); break;
				case FeedbackPost.StartResult.CouldNotStart: ShowFailure("couldn't start sending."); break;
				// Any result other than the three refusals means the request started. The reply
				// then arrives in OnPostCompleted.
				default:
					_sending = true;
					_primary.Disabled = true;
					_primary.Text = "Sending...";
					break;
			}
		}

		/// <summary>The kind is always Crash, and the message is byte-for-byte the report screen shows.</summary>
		internal string BuildPostBody() => FeedbackPost.Form(
			("kind", "Crash"), ("message", ReportText), ("t", _openedMs.ToString()),
			("source", "game"), ("version", FeedbackScreen.Version),
			("platform", OS.GetName()), ("context", "Crash report"));

		private void OnPostCompleted(long result, long code, string[] headers, byte[] body)
		{
			_sending = false;
			// ParseReply returns a failure reason, or null on success with num holding the report
			// number.
			if (FeedbackPost.ParseReply(result, code, body, out int num) is string reason)
				ShowFailure(reason);
			else
				ShowSent(num);
		}

		internal void ShowFailure(string reason)
		{
			// This is cleared here as well because ShowFailure is also reached from
			// OnSendPressed's refusal cases and can be called directly.
			_sending = false;
			SetStatus("Not sent: " + reason + " Tap Try Again to retry.");
			// SetPrimary re-enables the button that "Sending..." disabled, and points it back at
			// OnSendPressed.
			SetPrimary("Try Again", OnSendPressed);
		}

		internal void ShowSent(int num)
		{
			// The report is discarded as soon as it is sent, so it is not offered again even if
			// the modal stays open until the timer.
			CrashReport.DiscardPending();
			AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
			SetStatus($"Thank you. Sent as #{num}.");
			_primary.Text = "Sent";
			_primary.Disabled = true;
			_notNow.Text = "Close";
			// The player may close the modal before the timer fires. The validity and
			// queued-for-deletion checks stop Dismiss from running on a freed node.
			GetTree().CreateTimer(CloseAfterSentSec).Timeout += () =>
			{
				if (GodotObject.IsInstanceValid(this) && !IsQueuedForDeletion()) Dismiss();
			};
		}

		private void SetStatus(string text)
		{
			_status.Text = text;
			_status.Visible = true;
			Recenter();
		}

		private void SetPrimary(string text, Action action)
		{
			_primary.Text = text;
			_primary.Disabled = false;
			_primaryAction = action;
		}

		internal void Dismiss()
		{
			// Closing without sending also discards the pending report, so "Not now" drops it
			// rather than deferring it.
			CrashReport.DiscardPending();
			HapticFeedback.Selection();
			AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
			// This undoes the HideFixedWordmark call from _Ready.
			SceneTransition.Instance.ShowFixedWordmark();
			QueueFree();
		}

		public override void _UnhandledKeyInput(InputEvent @event)
		{
			// The open timestamp is passed so ModalKeys can judge the key event against when this
			// modal appeared.
			if (ModalKeys.IsCancel(@event, _openedAt))
			{
				Dismiss();
				// Marking the input handled stops the same cancel key from also reaching nodes
				// below the modal.
				GetViewport().SetInputAsHandled();
			}
		}

		// --- The emblem: a soft orange halo with a shield mark -----------------------------

		private sealed partial class Emblem : Control
		{
			public override void _Draw()
			{
				// The three concentric discs are 40, 33 and 26 px in radius. The outer 80 px
				// diameter fits inside the 84 px minimum height set in BuildCard.
				var center = new Vector2(Size.X / 2f, Size.Y / 2f);
				DrawCircle(center, 40f, new Color(RouteStyle.AccentOrange, 0.08f));
				DrawCircle(center, 33f, new Color(RouteStyle.AccentOrange, 0.14f));
				DrawCircle(center, 26f, RouteStyle.PanelInset);
				Icons.Draw(this, "shield", center, 30f, RouteStyle.AccentOrange);
			}
		}
	}
}
