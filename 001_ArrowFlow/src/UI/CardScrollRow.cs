using Godot;

namespace ArrowFlow.UI;

// Horizontal scroll row with EDGE SYMMETRY: the auto-scroll bounces
// between two edge positions that are each EdgeSpacerPx in from the ends
// of the scroll range. At open the row starts at the first of them.
// Drag/swipe scrolls manually.
public partial class CardScrollRow : ScrollContainer
{
	public float EdgeSpacerPx;

	private int _autoDirection = 1;
	private bool _held;
	private bool _dragging;                  // true once the press has moved
	private Vector2 _pressPos;               // press start (row-local)
	private int _pressScroll;                // scroll offset at press time
	private HomeModeCard _pressedCard;       // card under the press (press-in visual)
	private float _autoResumeCooldown;
	private float _autoScrollPos;
	private float? _scrollAnimTarget;        // glide target, animated in _Process

	private HBoxContainer Cards =>
		(HBoxContainer)GetChild(0, false).GetChild(0, false);

	public override void _Ready()
	{
		// Opening pose: start at the first edge position.
		_autoScrollPos = EdgeSpacerPx;
		ScrollHorizontal = (int)EdgeSpacerPx;
	}

	public override void _Process(double delta)
	{
		// Keeping _autoScrollPos synced while held lets the auto-scroll resume from where the user
		// left the row instead of jumping back.
		if (_held) { _autoResumeCooldown = 2f; _autoScrollPos = ScrollHorizontal; return; }

		// Glide toward the target with an exponential ease, then settle
		// and hold off the auto-scroll for a cooldown.
		if (_scrollAnimTarget is float target)
		{
			// Frame-rate independent ease: each frame closes a fraction a of the gap. At 60 fps,
			// delta≈0.0167 gives a≈0.125, so about 12.5% of the remaining distance per frame.
			float a = 1f - Mathf.Exp(-8f * (float)delta);
			float cur = Mathf.Lerp(_autoScrollPos, target, a);
			// ScrollHorizontal is an int, so the glide snaps once it is within half a pixel or the
			// step no longer moves a whole pixel, instead of stalling just short of the target.
			if (Mathf.Abs(target - cur) < 0.5f || (int)cur == ScrollHorizontal) { cur = target; _scrollAnimTarget = null; _autoResumeCooldown = 2f; }
			_autoScrollPos = cur; ScrollHorizontal = (int)cur; return;
		}
		if (HomeModeCard.AnyHovered) { _autoResumeCooldown = 2f; _autoScrollPos = ScrollHorizontal; return; }
		if (MotionSettings.ReducedMotion) { _autoScrollPos = ScrollHorizontal; return; }
		if (_autoResumeCooldown > 0f) { _autoResumeCooldown -= (float)delta; _autoScrollPos = ScrollHorizontal; return; }

		HScrollBar bar = GetHScrollBar();
		// Largest valid offset is the content length minus the visible page. Zero or less means
		// everything fits and there is nothing to scroll.
		float max = (float)(bar.MaxValue - bar.Page);
		if (max <= 0f) return;
		// Bounce between the two edge positions at 36 px/s.
		float lo = EdgeSpacerPx, hi = Mathf.Max(lo, max - EdgeSpacerPx);
		_autoScrollPos += _autoDirection * 36f * (float)delta;
		if (_autoScrollPos >= hi) { _autoScrollPos = hi; _autoDirection = -1; }
		else if (_autoScrollPos <= lo) { _autoScrollPos = lo; _autoDirection = 1; }
		ScrollHorizontal = (int)_autoScrollPos;
	}

	// Glides so the card lands visually centered WITHOUT abrupt
	// repositioning — eases with the exp curve in _Process, overriding
	// auto-scroll for a cooldown period afterwards.
	public void ScrollCardIntoView(HomeModeCard card)
	{
		// Card position in content coordinates: its on-screen offset from the row plus the current
		// scroll.
		float cardX = card.GetGlobalRect().Position.X - GetGlobalRect().Position.X + ScrollHorizontal;
		float center = Size.X;
		float cardCenterX = cardX + card.Size.X / 2f;
		float target = cardCenterX - center / 2f;
		HScrollBar bar = GetHScrollBar();
		float maxScroll = Mathf.Max(0f, (float)(bar.MaxValue - bar.Page));
		// Clamped so cards near either end glide only to the scroll limit rather than past it.
		_scrollAnimTarget = Mathf.Clamp(target, 0f, maxScroll);
		_autoScrollPos = ScrollHorizontal;
	}

	// Drag/swipe. Mouse goes through a left button; touch goes through
	// ScreenTouch + ScreenDrag. The manual scroll is handled here.
	public override void _GuiInput(InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
				HandlePress(mb.Pressed, mb.Position);
				break;
			case InputEventMouseMotion mm when _held:
				HandleMotion(mm.Position);
				break;
			case InputEventScreenTouch t:
				HandlePress(t.Pressed, t.Position);
				break;
			case InputEventScreenDrag d when _held:
				HandleMotion(d.Position);
				break;
			// Mouse wheel: cancels a running glide; the wheel itself is
			// left to the ScrollContainer.
			case InputEventMouseButton w
				when w.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
		      or MouseButton.WheelLeft or MouseButton.WheelRight:
				_scrollAnimTarget = null;
				break;
		}
	}

	private void HandlePress(bool pressed, Vector2 pos)
	{
		if (pressed)
		{
			_held = true;
			_dragging = false;
			_pressPos = pos;
			_pressScroll = ScrollHorizontal;
			_pressedCard = HitTest(pos);
			_pressedCard?.SetPointerDown(true);
		}
		else if (_held)
		{
			_held = false;
			_pressedCard?.SetPointerDown(false);
			// Only a press that never passed the drag threshold opens the card.
			if (!_dragging) _pressedCard?.Activate();
			_pressedCard = null;
			HomeModeCard.RowDragging = false;
		}
	}

	private void HandleMotion(Vector2 pos)
	{
		float dx = pos.X - _pressPos.X;
		// Movement under 12 px still counts as a tap, so a slight wobble does not cancel
		// activation.
		if (!_dragging && Mathf.Abs(dx) > 12f)
		{
			_dragging = true;
			HomeModeCard.RowDragging = true;
			_scrollAnimTarget = null;             // drag takes over a running glide
			_pressedCard?.SetPointerDown(false);  // a drag isn't a press-in
			_pressedCard = null;
		}
		if (_dragging)
			ScrollHorizontal = _pressScroll - (int)dx;
	}

	private HomeModeCard HitTest(Vector2 localPos)
	{
		// Convert to global space so the point can be compared with each card's global rect.
		Vector2 global = GetGlobalTransform() * localPos;
		foreach (Node child in Cards.GetChildren())
		{
			// Hidden cards are skipped so they can't catch a press.
			if (child is HomeModeCard card && card.Visible && card.GetGlobalRect().HasPoint(global))
				return card;
		}
		return null;
	}
}
