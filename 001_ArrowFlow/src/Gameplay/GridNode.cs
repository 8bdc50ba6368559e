using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay
{
	public partial class GridNode : Node2D
	{
		[Signal] public delegate void ArrowTappedEventHandler(int arrowId);

		/// <summary>
		/// Cell pitch in local (unzoomed) units, used for arrow placement,
		/// hit-testing and drawing.
		/// </summary>
		[Export] public float CellSize { get; set; } = 80f;

		/// <summary>
		/// Arrow ids that are rails (PLY-350), identified at generation time.
		/// Marked on each ArrowVisual so the gold entrance can address ladders
		/// without inferring geometry from the solution.
		/// </summary>
		public System.Collections.Generic.IReadOnlyCollection<int> LadderArrowIds { get; set; } =
			Array.Empty<int>();

		private Grid? _grid;
		private readonly System.Collections.Generic.Dictionary<int, ArrowVisual> _arrowVisuals =
			new System.Collections.Generic.Dictionary<int, ArrowVisual>();
		private readonly System.Collections.Generic.HashSet<int> _lockedVisuals =
			new System.Collections.Generic.HashSet<int>();
		// Arrows leaving the level, awaiting their exit animation to finish
		// before they're actually freed (PLY-351) — _arrowVisuals already
		// excludes them, so tap handling and clear-count logic stop seeing them
		// the instant a clear happens even though the visuals linger.
		private readonly System.Collections.Generic.List<ArrowVisual> _exitingVisuals =
			new System.Collections.Generic.List<ArrowVisual>();

		/// <summary>
		/// Raised when a gold rail's entrance lands (PLY-350), i.e. at most
		/// once per rail.
		/// </summary>
		public event System.Action? GoldLanded;

		// Cells whose arrow has fully swept off its lane — drawn as faint dust
		// (PLY-238). Purely cosmetic.
		private readonly System.Collections.Generic.HashSet<GridPos> _clearedCells =
			new System.Collections.Generic.HashSet<GridPos>();

		#region Camera & Gestures (PLY-311)
		private readonly BoardCamera _camera = new BoardCamera();
		private readonly System.Collections.Generic.Dictionary<int, Vector2> _touches =
			new System.Collections.Generic.Dictionary<int, Vector2>();

		private bool _cameraDragging;                 // empty-area pan engaged
		private float _pinchDist;                     // last two-finger distance (0 = none)
		private Vector2 _pinchMid;
		// Double-tap empty board -> recenter (PLY-311).
		private double _lastEmptyTapSec = -10.0;
		private Vector2 _lastEmptyTapPos;
		private const float SnapRadiusRatio = 0.45f;
		/// <summary>Seconds a press must be held before it stops being a tap.</summary>
		public const double PressHoldSec = 0.5;
		#endregion

		#region Active-Arrow Guidance (PipeDream-style; PLY-240)
		// A visual-only guideline: while a press on a movable arrow is held, it
		// runs straight from the arrow's head along its exit direction to the
		// edge of the visible area.
		private enum GuideState { Idle, Held, Fading }

		private GuideState _guide = GuideState.Idle;
		private bool _pressing;       // a finger/click is down on the grid
		private double _pressAge;     // seconds since press (drives the hold timer + pan threshold)
		private bool _holdActivated;  // reveal became eligible
		private Vector2? _pressLocal; // grid-local coords of the press start
		private int? _pressedArrowId; // movable arrow under the press
		private Vector2 _pressScreen; // screen-space position of the current press start

		// Live values (recomputed each frame while Held, faded out after release).
		private Vector2 _guideHead;
		private Vector2 _guideDir;
		private float _guideProgress; // 0..1, eased hold-in/hold-out
		private float _guideAlpha;    // drawn alpha

		private void SetHighlighted(int? arrowId, bool on)
		{
			if (arrowId != null && _arrowVisuals.TryGetValue(arrowId.Value, out var v)) v.SetHighlighted(on);
		}
		#endregion

		#region Movable-arrow highlight (insufficient-lives recovery)
		private int? _highlightId;

		/// <summary>
		/// Highlights a specific arrow, regardless of movable/blocked status so
		/// the Refill target always lights up.
		/// </summary>
		public void HighlightMovable(int arrowId)
		{
			// The previous hint is unlit first so at most one arrow shows the highlight at a time.
			SetHighlighted(_highlightId, false);
			_highlightId = arrowId;
			SetHighlighted(arrowId, true);
		}

		/// <summary>
		/// True iff a hint-lit arrow currently exists.
		/// </summary>
		public bool HintLit => _highlightId != null;

		/// <summary>
		/// The color currently being drawn on the lit arrow's body, or null
		/// when nothing is lit. Exposed for tests.
		/// </summary>
		internal Color? LitHintColor
		{
			get
			{
				if (_highlightId != null && _arrowVisuals.TryGetValue(_highlightId.Value, out var v))
					return v.CurrentColor;
				return null;
			}
		}
		#endregion

		#region Level Setup

		public void SetGrid(Grid grid)
		{
			_grid = grid;
			// Clearing first releases any pressed arrow and drops dust and exiting arrows that
			// belong to the old level.
			ClearAll();
			if (_grid == null) return;

			// ClearAll has already freed the previous visuals. Arrow ids key the map, so a
			// duplicate id would overwrite its entry and leave the earlier node a child.
			foreach (var arrow in _grid.Arrows.Values)
			{
				var a = arrow;
				var visual = new ArrowVisual(a, CellSize, CellCenter(a.X, a.Y),
					_grid.Width, _grid.Height,
					ladder: LadderArrowIds.Contains(a.Id));
				AddChild(visual);
				_arrowVisuals[a.Id] = visual;
			}
			BeginEntrance();
			QueueRedraw();
		}

		/// <summary>
		/// Entrance choreography (PLY-90): arrows materialize in a 50ms per-arrow
		/// cascade, sequenced from the board's center outward. With
		/// reduced-motion on, arrows appear instantly in their final state.
		///
		/// PLY-350: when the gold entrance style is enabled, ladder arrows take
		/// the gold entrance instead, each at least 0.3s after the previous one.
		/// </summary>
		private void BeginEntrance()
		{
			if (_grid == null || _arrowVisuals.Count == 0) return;

			var goldStyle = Core.UserSettings.Instance?.CurrentGoldEntrance
				?? Core.GoldEntranceStyle.RailSwoosh;

			// Under reduced motion no entrance animation is started. Only rails with a non-swoosh
			// gold style get a still glow.
			if (UI.MotionSettings.ReducedMotion)
			{
				// Reduced motion: rails keep their gold identity as a still glow.
				foreach (var v in _arrowVisuals.Values)
					v.GoldStillGlow = goldStyle != Core.GoldEntranceStyle.RailSwoosh && v.IsLadder;
				return;
			}

			var center = new Vector2(_grid.Width / 2f, _grid.Height / 2f);
			// The center is measured in cell units, with each route's origin cell taken at its
			// center, and the closest cells animate first.
			var ordered = _arrowVisuals.Values
				.OrderBy(v => new Vector2(v.Route.X + 0.5f, v.Route.Y + 0.5f).DistanceSquaredTo(center))
				.ToList();

			double maxPerArrowStagger = double.NegativeInfinity;
			for (int i = 0; i < ordered.Count; i++)
			{
				double stagger = i * 0.05;
				if (goldStyle != Core.GoldEntranceStyle.RailSwoosh && ordered[i].IsLadder)
				{
					// Each gold rail starts no earlier than its cascade slot and at least 0.3s
					// after the previous rail. Starting from negative infinity makes the first
					// rail take its slot. Example: rails at positions 2 and 3 start at 0.10s and
					// 0.40s, not 0.10s and 0.15s.
					maxPerArrowStagger = Math.Max(stagger, maxPerArrowStagger + 0.3);
					ordered[i].BeginGoldEnter(goldStyle, maxPerArrowStagger);
				}
				else ordered[i].BeginEnter(stagger);
			}
		}

		internal ArrowVisual? VisualForTest(int arrowId) => _arrowVisuals.GetValueOrDefault(arrowId);
		#endregion

		#region Board Re-layout (PLY-302 — camera)

		/// <summary>
		/// The BoardView's measured layout handoff: pan/zoom state (and this
		/// node's drawing origin) re-derives from the measured rect.
		/// </summary>
		public void SetLayout(Vector2 boardTopLeft, Vector2 boardSize)
		{
			_camera.Reset(boardTopLeft, boardSize, animate: true);
			_camera.Apply(this);
			QueueRedraw();
		}

		/// <summary>
		/// Applies a changed grid: arrows no longer present start their exit
		/// animation and leave their cells as cleared dust.
		/// </summary>
		public void UpdateGrid(Grid grid)
		{
			_grid = grid;
			if (_grid == null) return;

			// PLY-351: arrows that left don't vanish this frame — they're moved
			// into _exitingVisuals to finish their exit animation and left out of
			// _arrowVisuals, so tap hit-testing stops seeing them immediately.
			var removedIds = new System.Collections.Generic.List<int>();
			foreach (var id in _arrowVisuals.Keys)
				if (!_grid.Arrows.ContainsKey(id)) removedIds.Add(id);

			// A clear wave means every remaining arrow left in this update. An update that removes
			// nothing is never a wave.
			bool clearWave = removedIds.Count > 0 && removedIds.Count == _arrowVisuals.Count;

			foreach (var id in removedIds)
			{
				var v = _arrowVisuals[id];
				_arrowVisuals.Remove(id);
				_lockedVisuals.Remove(id);
				// Every cell the route covered becomes dust as soon as the exit begins, not when
				// it finishes.
				foreach (var (cx, cy) in v.Route.AllCells())
					_clearedCells.Add(new GridPos(cx, cy));
				v.BeginExit(clearWave);
				_exitingVisuals.Add(v);
			}

			// A hint on an arrow that has left is dropped, so HintLit turns false.
			if (_highlightId is int h && !_grid.Arrows.ContainsKey(h))
				_highlightId = null;

			if (removedIds.Count > 0) QueueRedraw();
		}
		#endregion

		#region Shake Feedback

		/// <summary>Shakes the visual for an arrow that failed due to a collision.</summary>
		public void Shake(int arrowId)
		{
			if (_arrowVisuals.TryGetValue(arrowId, out var v)) v.BeginShake();
		}
		#endregion

		#region Locked Visual (for Show Solution)

		/// <summary>Permanently marks a visually-locked arrow.</summary>
		public void LockVisual(int arrowId)
		{
			if (_arrowVisuals.TryGetValue(arrowId, out var v))
			{
				v.MarkLocked();
				_lockedVisuals.Add(arrowId);
			}
		}

		/// <summary>Returns true if the visual for this arrow has been locked.</summary>
		public bool IsVisuallyLocked(int arrowId) => _lockedVisuals.Contains(arrowId);

		public System.Collections.Generic.IEnumerable<int> GetLockedArrowIds() => _lockedVisuals;

		/// <summary>Cells whose arrow has fully swept off its lane (faint dust).</summary>
		public int ClearedDotCount => _clearedCells.Count;

		private void ClearAll()
		{
			ReleasePress();
			_highlightId = null;
			_guide = GuideState.Idle;
			_guideProgress = 0f;
			_guideAlpha = 0f;
			foreach (var v in _arrowVisuals.Values) v.QueueFree();
			// Exiting visuals are freed immediately here, even when their exit animation has not
			// finished.
			foreach (var v in _exitingVisuals) v.QueueFree();
			_arrowVisuals.Clear();
			_exitingVisuals.Clear();
			_lockedVisuals.Clear();
			_clearedCells.Clear();
		}

		/// <summary>
		/// True while any arrow clear-exit (PLY-351) is still playing.
		/// </summary>
		public bool HasActiveExits => _exitingVisuals.Count > 0;

		/// <summary>Exposed for tests (PLY-351) — exiting visuals, in creation order.</summary>
		internal System.Collections.Generic.IReadOnlyList<ArrowVisual> ExitingForTest => _exitingVisuals;
		#endregion

		/// <summary>Cell (x, y) center in local (unzoomed) coordinates.</summary>
		private Vector2 CellCenter(int x, int y)
			=> new Vector2(x * CellSize + CellSize / 2f, y * CellSize + CellSize / 2f);

		/// <summary>The centre of <paramref name="cell"/> in global coordinates, pan and zoom included.</summary>
		public Vector2 GridToWorldCenter(GridPos cell) => ToGlobal(CellCenter(cell.X, cell.Y));

		/// <summary>Rows of the board on show (0 before a grid is set).</summary>
		public int ActualRows => _grid?.Height ?? 0;

		#region Input Handling

		public override void _UnhandledInput(InputEvent @event)
		{
			if (_grid == null) return;

			switch (@event)
			{
				case InputEventMouseButton m:
					HandleMouseButton(m);
					break;
				case InputEventScreenTouch touch:
					HandleTouch(touch);
					break;
				case InputEventScreenDrag drag:
					HandleScreenDrag(drag);
					break;
				case InputEventMouseMotion:
					HandleMouseMotion();
					break;
			}
		}

		private void HandleMouseButton(InputEventMouseButton m)
		{
			var global = GetGlobalMousePosition();

			if (m.ButtonIndex == MouseButton.Left)
			{
				if (m.Pressed) BeginPress(ToLocal(global), global);
				else
				{
					// A release that ends a pan is swallowed, so panning never also taps.
					if (_cameraDragging) { _cameraDragging = false; return; }
					EndPress(global);
				}
				return;
			}

			if (!m.Pressed) return;

			switch (m.ButtonIndex)
			{
				case MouseButton.WheelUp:
				case MouseButton.WheelDown:
					// Any manual wheel input stops an in-progress camera settle animation, so the
					// two do not fight.
					_camera.CancelSettle();
					if (m.CtrlPressed)
					{
						// Ctrl+wheel zooms by 12% per notch around the cursor, and reverse notches
						// undo it exactly. A plain wheel pans 60px vertically.
						float f = m.ButtonIndex == MouseButton.WheelUp ? 1.12f : 1f / 1.12f;
						_camera.ZoomAt(GetGlobalMousePosition(), f);
					}
					else _camera.PanBy(new Vector2(0f,
						m.ButtonIndex == MouseButton.WheelDown ? 60f : -60f));
					_camera.Apply(this);
					break;
			}
		}

		private void HandleTouch(InputEventScreenTouch touch)
		{
			Vector2 pos = new Vector2(touch.Position.X, touch.Position.Y);
			if (touch.Pressed)
			{
				_touches[touch.Index] = pos;
				// Only the first finger starts a press. Its screen position is also used as the
				// pan anchor.
				if (_touches.Count == 1) BeginPress(ToLocal(pos), pos);
				else if (_touches.Count == 2)
				{
					// A second finger cancels a pending arrow press, then
					// pinch-zooms.
					CancelPress();
					// A pan is stopped and the pinch baseline cleared so the next drag sets a new
					// baseline.
					_cameraDragging = false;
					_pinchDist = 0f;
				}
			}
			else
			{
				_touches.Remove(touch.Index);
				_pinchDist = 0f;
				// Lifting one finger of a pinch never ends a press. Only the last finger to lift
				// can produce a tap.
				if (_touches.Count >= 1) return;
				if (_cameraDragging) { _cameraDragging = false; return; }
				EndPress(pos);
			}
		}

		private void HandleScreenDrag(InputEventScreenDrag drag)
		{
			Vector2 pos = new Vector2(drag.Position.X, drag.Position.Y);
			if (_touches.ContainsKey(drag.Index)) _touches[drag.Index] = pos;

			if (_touches.Count >= 2)
			{
				// Pinch (plus steady two-finger drag for free).
				Vector2 a = default, b = default;
				int n = 0;
				// Only the first two touches the dictionary yields are used. A third finger is
				// tracked but never affects the pinch.
				foreach (var p in _touches.Values)
				{
					if (n == 0) a = p; else b = p;
					if (++n == 2) break;
				}
				float dist = a.DistanceTo(b);
				Vector2 mid = (a + b) / 2f;
				// The first drag after a second finger lands only records the distance and
				// midpoint. Zoom starts on the next drag, which avoids dividing by a zero
				// distance.
				if (_pinchDist > 1f)
				{
					_camera.CancelSettle();
					// The zoom factor is the ratio of the new distance to the old. Example:
					// fingers going from 100px to 120px apart zoom by 1.2 around the midpoint.
					_camera.ZoomAt(mid, dist / _pinchDist);
					_camera.PanBy(mid - _pinchMid);
				}
				_pinchDist = dist;
				_pinchMid = mid;
				_camera.Apply(this);
				return;
			}

			if (_cameraDragging)
			{
				_camera.PanBy(pos - _pressScreen);
				_pressScreen = pos;
				_camera.Apply(this);
				return;
			}

			// PLY-323: clock-based engage — a pan starts only after 0.5s of press.
			if (_pressing && _pressAge >= 0.5
				&& pos.DistanceTo(_pressScreen) > 12f)
				EngagePan(pos);
		}

		private void HandleMouseMotion()
		{
			var global = GetGlobalMousePosition();
			if (_cameraDragging)
			{
				_camera.PanBy(global - _pressScreen);
				_pressScreen = global;
				_camera.Apply(this);
				return;
			}
			if (_pressing && _pressAge >= 0.5
				&& global.DistanceTo(_pressScreen) > 12f)
				EngagePan(global);
		}

		private void EngagePan(Vector2 pos)
		{
			CancelPress();
			_cameraDragging = true;
			_pressScreen = pos;
			_camera.CancelSettle();
		}

		/// <summary>
		/// Double-tap on empty board recenters the camera (animated): a second
		/// tap within 0.35s and 30px of the first resets the view.
		/// </summary>
		private void TryDoubleTapReset(Vector2 screenPos)
		{
			double now = Time.GetTicksMsec() / 1000.0;
			// The window is inclusive at both 0.35s and 30px. A successful double tap resets the
			// timestamp to -10s, so a third tap starts a new pair instead of resetting again.
			if (now - _lastEmptyTapSec <= 0.35
				&& screenPos.DistanceTo(_lastEmptyTapPos) <= 30f)
			{
				_lastEmptyTapSec = -10;
				_camera.ResetAnimated();
				_camera.Apply(this);
			}
			else { _lastEmptyTapSec = now; _lastEmptyTapPos = screenPos; }
		}
		#endregion

		#region Rendering

		public override void _Draw()
		{
			if (_grid == null) return;

			// Faint trail where arrows have cleared off their lanes — a quiet
			// cue that grows as the puzzle opens up (PLY-238).
			float dotR = CellSize * 0.06f;
			foreach (var cell in _clearedCells)
				DrawCircle(new Vector2(cell.X * CellSize + CellSize / 2f,
					cell.Y * CellSize + CellSize / 2f), dotR, RouteStyle.TrailDot,
					filled: true, width: -1f, antialiased: true);

			if (_guideAlpha > 0f)
			{
				// Semi-transparent so the board still reads through it.
				float span = GuideSpanAlong(_guideHead, _guideDir, VisibleRectLocal());
				if (span > 0f)
				{
					DrawLine(_guideHead, _guideHead + _guideDir * span,
						new Color(RouteStyle.TrailDot, _guideAlpha), CellSize * 0.08f, antialiased: true);
				}
			}
		}

		/// <summary>
		/// How far a trace should extend along <paramref name="dir"/> from
		/// <paramref name="head"/> before reaching the edge of
		/// <paramref name="visible"/>; 0 when the head is outside it.
		/// Static for testability.
		/// </summary>
		public static float GuideSpanAlong(Vector2 head, Vector2 dir, Rect2 visible)
		{
			// A head outside the visible rect gives zero span, so nothing is drawn when the arrow
			// is panned off-screen.
			if (!visible.HasPoint(head)) return 0f;
			// The direction is treated as axis-aligned. X takes priority and Y is only consulted
			// when X is zero.
			if (dir.X > 0f) return visible.End.X - head.X;
			if (dir.X < 0f) return head.X - visible.Position.X;
			return dir.Y > 0f ? visible.End.Y - head.Y : head.Y - visible.Position.Y;
		}

		/// <summary>
		/// The visible region in this node's own local coordinates — the guide
		/// line's "open horizon" boundary.
		/// </summary>
		private Rect2 VisibleRectLocal()
		{
			// This maps viewport corners back through the camera and node transforms, so the rect
			// tracks the current pan and zoom.
			var toLocal = (GetViewportTransform() * GetGlobalTransform()).AffineInverse();
			var a = toLocal * Vector2.Zero;
			var b = toLocal * GetViewport().GetVisibleRect().Size;
			// Min and max are taken per axis so the rect stays valid even if the transform flips
			// an axis.
			var min = new Vector2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y));
			var max = new Vector2(Mathf.Max(a.X, b.X), Mathf.Max(a.Y, b.Y));
			return new Rect2(min, max - min);
		}

		public override void _Process(double delta)
		{
			float dt = (float)delta;

			// Camera (PLY-311).
			if (_camera.Step(delta)) _camera.Apply(this);

			// Guideline lifecycle (PLY-240): begins on a press over a movable
			// arrow, eases in once the 0.5s hold registers (or immediately with
			// the "preview on press" setting), fades out on release.
			if (_pressing)
			{
				_pressAge += delta;
				// The hold only arms when the press began on an arrow. A long press on empty board
				// never sets _holdActivated.
				if (_pressedArrowId.HasValue && _pressAge >= PressHoldSec)
					_holdActivated = true;
			}

			if (_guide != GuideState.Idle)
			{
				bool held = _guide == GuideState.Held;
				// The guide only shows while Held and after the hold registers, unless
				// show-on-press is on. Pressing an empty cell never leaves Idle.
				bool shouldShow = held && (_holdActivated || GuidelineSettings.ShowOnPress);
				float target = shouldShow ? 1f : 0f;
				// The guide eases in over 0.06s and fades over 1.5s. Progress moves at 1/rate per
				// second.
				float rate = held ? 0.06f : 1.5f;
				_guideProgress = Mathf.MoveToward(_guideProgress, target, dt / rate);

				// Ease-out quadratic is used while held and smoothstep while fading. Example: at
				// progress 0.5 the alpha is 0.75 held and 0.5 fading.
				_guideAlpha = held
					? 1f - (1f - _guideProgress) * (1f - _guideProgress)
					: _guideProgress * _guideProgress * (3f - 2f * _guideProgress);

				// The guide only goes back to Idle once fully faded. Until then redraws keep being
				// queued every frame.
				if (_guide == GuideState.Fading && _guideProgress <= 0f)
					_guide = GuideState.Idle;

				QueueRedraw();
			}
			foreach (var v in _arrowVisuals.Values)
			{
				v.Step(dt);
				// Gold landing is polled once per frame per arrow, and GoldLanded fires for each
				// one taken.
				if (v.TakeGoldLanding()) GoldLanded?.Invoke();
			}

			// PLY-351: arrows still leaving the level — iterate newest-first so
			// removing a finished arrow (QueueFree + RemoveAt) doesn't skip the
			// one that slid into its slot.
			for (int i = _exitingVisuals.Count - 1; i >= 0; i--)
			{
				var v = _exitingVisuals[i];
				v.Step(dt);
				if (v.ExitFinished)
				{
					v.QueueFree();
					_exitingVisuals.RemoveAt(i);
				}
			}
		}
		#endregion

		#region Placeholder Input Logic

		/// <summary>
		/// Arrow under the press, or failing that the arrow whose nearest cell
		/// lies within the snap radius of the press. Cells of exiting arrows
		/// never snap to a neighbour.
		/// </summary>
		private ArrowPath? ArrowAt(Vector2 localPos)
		{
			int cellX = (int)Mathf.Floor(localPos.X / CellSize);
			int cellY = (int)Mathf.Floor(localPos.Y / CellSize);

			var direct = _grid?.GetAt(cellX, cellY);
			if (direct != null || _grid == null) return direct;

			// A tap on a cell an exiting arrow still covers must behave as if
			// that arrow were already gone (PLY-310).
			for (int e = 0; e < _exitingVisuals.Count; e++)
				foreach (var p in _exitingVisuals[e].Route.Cells)
					if (p.X == cellX && p.Y == cellY)
						return null;

			ArrowPath? best = null;
			// Snap: nearest neighbouring cell of an arrow within the radius.
			float bestDist = SnapRadiusRatio * CellSize;
			for (int dy = -1; dy <= 1; dy++)
			for (int dx = -1; dx <= 1; dx++)
			{
				if (dx == 0 && dy == 0) continue;
				var cand = _grid.GetAt(cellX + dx, cellY + dy);
				if (cand == null) continue;
				float d = localPos.DistanceTo(
					ClosestPointInCell(localPos,
						cellX + dx, cellY + dy));
				// Using <= means a later neighbour at an equal distance replaces the earlier one.
				// Scanning runs row by row from the top-left.
				if (d <= bestDist) { bestDist = d; best = cand; }
			}
			return best;
		}

		private Vector2 ClosestPointInCell(Vector2 point, int cellX, int cellY)
			=> new Vector2(Mathf.Clamp(point.X, cellX * CellSize, (cellX + 1) * CellSize),
				Mathf.Clamp(point.Y, cellY * CellSize, (cellY + 1) * CellSize));
		#endregion

		internal void BeginPressForTest(Vector2 localPos) => BeginPress(localPos, localPos);
		internal void EndPressForTest(Vector2 localPos) => EndPress(localPos);
		internal ArrowPath? ArrowAtForTest(Vector2 localPos) => ArrowAt(localPos);

		private void BeginPress(Vector2 local, Vector2 screen)
		{
			_pressing = true;
			_pressAge = 0;
			_holdActivated = false;
			_pressLocal = local;
			_pressScreen = screen;

			var arrow = ArrowAt(local);
			if (arrow != null)
			{
				// Begin the guideline (hidden until the hold registers; released → Fading).
				_pressedArrowId = arrow.Id;
				if (_arrowVisuals.TryGetValue(arrow.Id, out var v))
					v.SetPressed(true);

				// The guide starts at the arrow's recorded X/Y cell and points along its exit
				// direction.
				_guideHead = CellCenter(arrow.X, arrow.Y);
				var (vdx, vdy) = arrow.ExitDir.ToVector();
				_guideDir = new Vector2(vdx, vdy);
				_guideProgress = 0f;
				_guideAlpha = 0f;
				_guide = GuideState.Held;
				QueueRedraw();
			}
		}

		private void EndPress(Vector2 screen)
		{
			// ReleasePress has to run before the tap check. It leaves _pressing and _holdActivated
			// alone, so the check still sees the press state.
			ReleasePress();
			// A held press never taps. Release more than 12px from the press
			// start aborts the tap (PLY-147 gesture doctrine).
			if (_pressing && !_holdActivated && _pressLocal is Vector2 local
				&& screen.DistanceTo(_pressScreen) <= 12f)
			{
				// The arrow is hit-tested again at the press point, not the release point. An
				// arrow that left the grid during the press no longer counts.
				var arrow = ArrowAt(local);
				// Tap/click = instant action (PLY-153); a miss counts toward the
				// empty-board double-tap.
				if (arrow != null) EmitSignal(SignalName.ArrowTapped, arrow.Id);
				else TryDoubleTapReset(screen);
			}
			_holdActivated = false;
			_pressing = false;
			_pressLocal = null;
		}

		private void CancelPress() // board camera gesture took over; never a tap
		{
			ReleasePress();
			_holdActivated = false;
			_pressing = false;
			_pressLocal = null;
		}

		private void ReleasePress()
		{
			if (_pressedArrowId is int id)
			{
				if (_arrowVisuals.TryGetValue(id, out var v)) v.SetPressed(false);
				// Only a held guide moves to fading. Idle or already fading states stay as they
				// are.
				if (_guide == GuideState.Held) _guide = GuideState.Fading; // line fades out
			}

			_pressedArrowId = null;
		}
	}
}
