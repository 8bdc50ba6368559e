using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.UI
{
	/// <summary>
	/// Bottom sheet base: slides up over a dimmed board, drags down to close
	/// past a fraction of its height, closes on a tap beside it or on back,
	/// and carries one primary action pinned to its bottom. A small slop keeps
	/// a tap a tap, ownership is decided once per press, and a short drag
	/// settles back open.
	/// </summary>
	public abstract partial class BottomDrawer : Control
	{
		private const float SheetTopMargin = 200.0f;        // top gap when full height
		private const float SheetRadius = 56.0f;
		internal const float PadX = 40.0f;
		internal const float ContentWidth = 640.0f;
		internal const float ContentTop = 48.0f;          // first row, below the handle
		internal const float TitleBaseline = 50.0f;       // on CardSheet's row
		internal const float TitleIconGap = 12.0f;
		private const float HandleWidth = 80.0f;
		private const float HandleHeight = 10.0f;
		private const float HandleTop = 18.0f;
		internal const float ActionHeight = 88.0f;      // CardSheet's primary button height
		private const float ActionGap = 16.0f;              // same gap a button pair uses
		internal const float ActionBottom = 36.0f;
		internal const float SlideSec = 0.24f;            // smooth-stop kin to the game

		// The body title: bold, two lines if it must, never cut off.
		internal static int TitleSize => UiType.Headline;

		// Cubic ease-out over the slide, pure so the tests reproduce it.
		internal static float SlideOffset(float from, float to, float t)
		{
			// Cubic ease-out: t is clamped to 0..1 and the remaining fraction is cubed. For
			// example, t = 0.5 gives a = 0.5 and a progress of 1 - 0.125 = 0.875, so most of the
			// travel happens early.
			float a = 1.0f - Mathf.Clamp(t, 0.0f, 1.0f);
			return Mathf.Lerp(from, to, 1.0f - a * a * a);
		}
		private const float DimAlpha = 0.6f;
		internal const float CloseFraction = 0.25f;         // past this, lift and it closes
		private const float DragSlop = 12.0f;

		private readonly StyleBoxFlat _box = new StyleBoxFlat();
		private readonly StyleBoxFlat _sheetBox = new StyleBoxFlat();  // the sheet surface itself: cream + glow
		private Button _actionButton;
		private bool _built;
		private bool _dismissed;
		private float _offset;
		private bool _animating;
		private float _animFrom, _animTo, _animT;
		private bool _pressed, _pressDecided, _dragging;
		private bool _dragMoved;  // this press ended as a drag, not a tap
		private Vector2 _press;
		private float _pressOffset;
		private bool _pressInScroll;  // the most recent press began over the vertical scroller
		protected ScrollContainer DragScroll { get; set; }  // drags over this vertical scroller pull the drawer down only from its top

		protected abstract string ActionLabel { get; }
		protected abstract string ActionName { get; }   // the button's node name

		protected abstract void BuildContent();
		protected abstract void ApplyLayout();   // place content within Sheet/ContentHeight
		protected abstract void MoveContent(float top);  // content follows the sheet's top
		protected abstract void OnAction();              // the primary button

		// A fitted drawer sizes to its content, pinned to the bottom; override
		// to leave room under the action.
		protected virtual float UnderActionHeight => 0.0f;
		protected virtual bool ActionVisible => true;
		protected virtual bool ActionReady => true;    // greyed when not ready
		protected virtual bool CanDismiss => true;
		protected virtual float FitContentHeight => -1.0f;  // fitted: exactly the content
		/// <summary>
		/// The height never uses less than 400 of the control. A fitted sheet is the smaller of the
		/// full-height sheet and its content stack. For example, Size.Y 1600 gives a full height of
		/// 1400.
		/// </summary>
		protected float SheetHeight => FitContentHeight >= 0
			? Mathf.Min(Mathf.Max(Size.Y, 400.0f) - SheetTopMargin,
				// ActionGap between body and button always holds
				ContentTop + FitContentHeight + ActionGap + UnderActionHeight + ActionHeight + ActionBottom
					+ SafeArea.Bottom)
			: Mathf.Max(Size.Y, 400.0f) - SheetTopMargin;
		// Where the sheet rests: below the gap when full height, at the sheet's own top when fitted
		private float RestTop => FitContentHeight >= 0 ? Size.Y - SheetHeight : SheetTopMargin;
		protected void Refit()
		{
			ApplyLayout();
			ApplyOffset();
		}

		// Button travels with the sheet: bottom-anchored, clear of the gesture bar
		protected float ActionTop => SheetHeight - ActionBottom - SafeArea.Bottom
			- UnderActionHeight - ActionHeight;
		protected float ContentHeight => ActionTop - ContentTop - ActionGap;
		// Extra, not Size: fitting the grown contents beside a bar would throw off the body's centering
		protected static Vector2 ScrollSize(ScrollContainer scroll, float height)
			=> new Vector2(ContentWidth + ScrollGutter.Extra(scroll), height);
		internal float ActionTopForTest => ActionTop;

		private void LayoutAction()
		{
			// The size is reset on every layout because the button's scale may have changed.
			_actionButton.Size = new Vector2(ContentWidth, ActionHeight);  // scale may have changed
		}

		/// <summary>
		/// The sheet's current rectangle, including the drag or slide offset. Hit tests and drawing
		/// both use it.
		/// </summary>
		internal Rect2 SheetRect => new Rect2(0, RestTop + _offset, Size.X, SheetHeight);
		internal float Offset => _offset;  // 0 resting; positive is pulled down
		internal bool IsFitted => FitContentHeight >= 0;
		internal bool IsAnimating => _animating;  // Dismiss's close is a slide, not an instant removal
		internal Color SurfaceColor => _sheetBox.BgColor;  // the sheet's own cream, clear of the flat panels it sits beside
		internal int SurfaceRadius => _sheetBox.CornerRadiusTopLeft;
		internal float SlideDuration => SlideSec;     // open and close settle in the same beat
		internal static float ScrimAlpha => DimAlpha;

		// The grab handle, centered near the sheet's top edge
		internal static Rect2 HandleRect(Rect2 sheet, float width)
			=> new Rect2((width - HandleWidth) / 2f, sheet.Position.Y + HandleTop, HandleWidth, HandleHeight);

		protected virtual void OnFrame(double delta) { }  // per-frame hook for subclasses

		public override void _Ready()
		{
			SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			MouseFilter = MouseFilterEnum.Stop;
			// The panel covers the board down into the lane, so the core header
			// rides its mount instead of restacking beneath the sheet
			SceneTransition.Instance.HideFixedWordmark(this);

			// A real Button, unstyled, so a tap on the action lands on it
			// instead of slipping past onto what lies beneath.
			_actionButton = new Button { Name = ActionName };
			var noStyle = new StyleBoxEmpty();
			foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
				_actionButton.AddThemeStyleboxOverride(state, noStyle);
			_actionButton.Pressed += OnActionPressed;
			AddChild(_actionButton);
			BuildContent();
			// _built gates the resize handler, so layout never runs before the content exists.
			_built = true;
			LayoutAction();
			ApplyLayout();

			// Crisp shadow rising above the top edge; the sheet itself stays flat
			_sheetBox.ShadowColor = new Color(0, 0, 0, 0.55f);
			_sheetBox.ShadowSize = 40;
			_sheetBox.ShadowOffset = new Vector2(0, -10);
			// only the top corners are rounded
			_sheetBox.SetCornerRadius(Corner.TopLeft, (int)SheetRadius);
			_sheetBox.SetCornerRadius(Corner.TopRight, (int)SheetRadius);
			// Drawing reassigns the same color each frame.
			_sheetBox.BgColor = RouteStyle.PanelCream;

			Open();
		}
		private void Open()
		{
			// With reduced motion the sheet appears at rest immediately. Otherwise it starts a
			// full height below and slides up.
			if (MotionSettings.ReducedMotion) _offset = 0;
			else StartSlide(SheetHeight, 0);
			ApplyOffset();
		}

		public override void _Notification(int what)
		{
			if (what == NotificationResized && _built)
			{
				LayoutAction();
				ApplyLayout();
				ApplyOffset();
			}
		}

		protected void ApplyOffset()
		{
			float top = RestTop + _offset;
			LayoutAction();
			// The button rides the sheet's current top, so it moves during drags and slides.
			_actionButton.Position = new Vector2(PadX, top + ActionTop);
			_actionButton.Visible = ActionVisible;
			_actionButton.Disabled = !ActionReady;
			MoveContent(top);
			QueueRedraw();
		}

		// Smooth-stop, same as the game's settles. from/to are offsets below/at rest.
		private void StartSlide(float from, float to)
		{
			_animFrom = from;
			_animTo = to;
			_animT = 0;
			_animating = true;
		}

		protected bool PressWasSwipe => _dragMoved;  // a press that turned into a drag never acts
		protected bool Dismissed => _dismissed;
		/// <summary>
		/// Release after a drag still fires Pressed on the button, so a swipe that began on it does
		/// not trigger the action.
		/// </summary>
		private void OnActionPressed() { if (!PressWasSwipe) OnAction(); }

		// Slide away then free the sheet. The scrim keeps fading in step.
		protected void Dismiss()
		{
			// Repeated closes, for example back plus an outside tap, run the close effects once. A
			// sheet that cannot dismiss ignores every close path.
			if (_dismissed || !CanDismiss) return;
			_dismissed = true;
			// Any press in progress is dropped, so a late move or release cannot restart a drag or
			// a spring-back.
			_pressed = _dragging = false;
			Core.HapticFeedback.Selection();
			ArrowFlow.Gameplay.AudioManager.Instance?.PlaySfx("ui_open", 1.0f, false);
			if (MotionSettings.ReducedMotion)
			{
				QueueFree();
				return;
			}
			// The slide starts from the current offset, so a close from a drag continues from the
			// finger's position.
			StartSlide(_offset, SheetHeight);
		}

		// Back closes the drawer instead of backing into the board
		public override void _UnhandledKeyInput(InputEvent @event)
		{
			// Key repeat is ignored, so holding back requests the close once.
			if (@event is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
			{
				Dismiss();
				// Marked handled so back does not also reach the board beneath.
				GetViewport().SetInputAsHandled();
			}
		}

		public override void _GuiInput(InputEvent @event)
		{
			// A tap beside the sheet closes it; the sheet's own buttons consume their taps
			if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
				&& !SheetRect.HasPoint(mb.Position))
				Dismiss();
		}

		// Presses are tracked ahead of the children, so a drag over them still pulls the sheet.
		public override void _Input(InputEvent @event)
		{
			switch (@event)
			{
				case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
					// _Input receives viewport coordinates, so the position is mapped into this
					// control's space before hit testing against SheetRect.
					var local = GetGlobalTransformWithCanvas().AffineInverse() * mb.Position;
					if (mb.Pressed) PointerDown(local);
					else PointerUp();
					// The button event is not marked handled, so the action button and other
					// children still receive the press and release.
					return;
				case InputEventMouseMotion mm when (mm.ButtonMask & MouseButtonMask.Left) != 0:
					// The motion is consumed only while the sheet is being dragged, which keeps
					// children from reacting to the same motion.
					if (PointerMove(GetGlobalTransformWithCanvas().AffineInverse() * mm.Position))
						GetViewport().SetInputAsHandled();
					break;
				case InputEventScreenDrag:
					// Touch drags are swallowed only during a sheet drag, matching the mouse
					// motion rule.
					if (_dragging) GetViewport().SetInputAsHandled();
					break;
			}
		}

		internal void PointerDown(Vector2 at)
		{
			// Reset on every press, so PressWasSwipe reflects only the latest press.
			_dragMoved = false;
			_dragging = false;
			// Only presses inside the sheet and not claimed by a subclass can become drags. A
			// dismissed sheet ignores new presses.
			_pressed = !_dismissed && SheetRect.HasPoint(at) && !OwnsPress(at);
			_pressDecided = false;
			_press = at;
			_pressOffset = _offset;
			_pressInScroll = _pressed && DragScroll != null
				&& new Rect2(DragScroll.Position, DragScroll.Size).HasPoint(at);
		}
		// A subclass that owns a press keeps the sheet from dragging on it
		protected virtual bool OwnsPress(Vector2 at) { return false; }
		internal bool PointerMove(Vector2 at)
		{
			if (!_pressed) return false;
			if (!_dragging)
			{
				var rel = at - _press;
				// Once a press has been decided against dragging, it stays undecided-as-drag for
				// its whole life. Movement within the slop in both axes is still a tap.
				if (_pressDecided || (Mathf.Abs(rel.X) < DragSlop && Mathf.Abs(rel.Y) < DragSlop))
					return false;
				_pressDecided = true;
				// Outside the scroller any direction may pull. Inside it, only a downward move
				// while the scroller sits at its top pulls the sheet, so scrolling the list never
				// drags the drawer.
				bool pullDown = !_pressInScroll || (rel.Y > 0 && DragScroll.ScrollVertical <= 0);
				// a horizontal swipe over the drawer belongs to a Card's buttons:
				// the press stays a tap instead of closing
				if (!CanDismiss || Mathf.Abs(rel.Y) <= Mathf.Abs(rel.X) || !pullDown)
					return false;
				_dragging = true;
				_dragMoved = true;
				// Grabbing the sheet mid-slide stops the animation, so the finger and the slide
				// never fight over _offset.
				_animating = false;
			}
			// The offset is relative to the offset at press time, so a sheet caught mid-slide
			// continues from where it was. The clamp keeps it between resting (0) and fully hidden
			// (SheetHeight).
			_offset = Mathf.Clamp(_pressOffset + at.Y - _press.Y, 0, SheetHeight);
			ApplyOffset();
			return true;
		}

		internal void PointerUp()
		{
			bool wasDragging = _dragging;
			_pressed = _dragging = false;
			// A tap leaves the offset untouched, so no settle is needed.
			if (!wasDragging) return;
			// pulled past CloseFraction closes, short of it springs back open
			if (_offset >= SheetHeight * CloseFraction)
			{
				// The threshold scales with the sheet. For example, a 1000-high sheet closes once
				// pulled 250 or more; less springs back.
				Dismiss();
			}
			else if (MotionSettings.ReducedMotion)
			{
				_offset = 0;
				ApplyOffset();
			}
			else
			{
				StartSlide(_offset, 0);
			}
		}

		public override void _Process(double delta)
		{
			if (_animating)
			{
				_animT += (float)delta;
				float t = _animT / SlideSec;
				_offset = SlideOffset(_animFrom, _animTo, t);
				ApplyOffset();
				// Because SlideOffset clamps t, the last frame lands exactly on _animTo before the
				// flag clears. A finished close frees the node and skips OnFrame.
				if (t >= 1f)
				{
					_animating = false;
					if (_dismissed)
					{
						QueueFree();
						return;
					}
				}
			}
			OnFrame(delta);
		}
		// Bold body title centered in its width, right of an optional icon,
		// shrunk to fit and wrapped to two lines at most. Returns the center
		// where the icon goes.
		internal static Vector2 DrawTitle(CanvasItem on, string title,
			float top = 0, float left = 0, float width = ContentWidth, float iconSize = 0)
		{
			// The icon takes its size plus TitleIconGap from the left of the text area. Without an
			// icon the gap is 0.
			float gap = iconSize > 0 ? iconSize + TitleIconGap : 0;
			float w = width - gap;
			int size = UiType.FitSize(UiType.Bold, title, TitleSize, Mathf.Min(UiType.Title, 34), w);
			float textWidth = Mathf.Min(w,
				UiType.Bold.GetStringSize(title, HorizontalAlignment.Left, -1, size).X + 2f);
			// not the caller's width: the pair stays centered in the real panel
			float textLeft = left + (width - gap - textWidth) / 2f;
			float baseline = top + TitleBaseline;
			on.DrawMultilineString(UiType.Bold, new Vector2(textLeft + gap, baseline), title,
				HorizontalAlignment.Center, textWidth, size, 2, RouteStyle.TextDark);
			// The icon center sits half an icon right of the pair's start and about a third of the
			// font size above the baseline.
			return new Vector2(textLeft + iconSize / 2f, baseline - size * 0.36f);
		}

		public override void _Draw()
		{
			// Dim scales down with the drag so the leftover top band is clean transparency
			float openness = 1f - Mathf.Clamp(_offset / SheetHeight, 0f, 1f);
			// The dim fades linearly with the pull. For example, an offset of half the sheet
			// height draws alpha 0.6 * 0.5 = 0.3, and fully hidden draws 0.
			DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, DimAlpha * openness));
			var sheet = SheetRect;
			// the sheet is the cream panel lifted off the board by its own glow;
			// every flat panel rests below at RouteStyle.PanelInset
			_sheetBox.BgColor = RouteStyle.PanelCream;
			DrawStyleBox(_sheetBox, sheet);
			DrawFlatBox(HandleRect(sheet, Size.X), new Color(RouteStyle.TitleWarm, 0.40f), 5);
			if (!ActionVisible) return;
			var actionRect = new Rect2(PadX, sheet.Position.Y + ActionTop, ContentWidth, ActionHeight);
			bool ready = ActionReady;
			DrawFlatBox(actionRect, ready ? RouteStyle.AccentOrange : RouteStyle.PanelInset,
				(int)(ActionHeight / 2));
			string label = ActionLabel;
			int labelSize = UiType.FitScaled(UiType.SemiBold, label, 34, 608f);
			var extents = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1, labelSize);
			DrawString(UiType.SemiBold, new Vector2(
				(Size.X - extents.X) / 2f,
				actionRect.Position.Y + actionRect.Size.Y / 2f + labelSize / 3f),
				label, HorizontalAlignment.Left, -1, labelSize,
				ready ? RouteStyle.PanelCream : new Color(RouteStyle.TextDark, 0.5f));
		}

		private void DrawFlatBox(Rect2 rect, Color color, int radius)
		{
			_box.BgColor = color;
			_box.SetCornerRadiusAll(radius);
			DrawStyleBox(_box, rect);
		}
	}
}
