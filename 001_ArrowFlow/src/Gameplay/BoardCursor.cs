using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Gameplay {
    public partial class BoardCursor : Node2D {
        /// <summary>
        /// Input-map action names; AllActions groups all seven of them.
        /// </summary>
        public const string ActionUp = "af_up";
        public const string ActionDown = "af_down";
        public const string ActionLeft = "af_left";
        public const string ActionRight = "af_right";
        public const string ActionFire = "af_fire";
        public const string ActionBack = "af_back";
        public const string ActionHint = "af_hint";
        internal static readonly string[] AllActions = {
            ActionUp, ActionDown, ActionLeft, ActionRight,
            ActionFire, ActionBack, ActionHint,
        };
        /// <summary>
        /// Key repeat timing: the first auto-step comes 0.35 s after a press, then one every 0.14 s
        /// while the key is still held.
        /// </summary>
        internal const double RepeatDelaySec = 0.35;
        internal const double RepeatSec = 0.14;
        /// <summary>
        /// A mouse motion counts as pointer input only once it moves at least this many pixels in
        /// one event, so small jitter does not hide the cursor.
        /// </summary>
        private const float MouseMovePx = 4f;
        private readonly GridNode _board;
        private readonly Func<Grid> _grid;
        private readonly Action<int> _tap;
        private readonly Action _hint;
        private readonly Action _back;
        private readonly Func<bool> _canAct;
        /// <summary>
        /// Held state per direction, indexed by casting Direction to int, so it assumes the four
        /// directions map to 0..3.
        /// </summary>
        private readonly bool[] _held = new bool[4];
        public int? FocusId { get; private set; }
        public bool Shown { get; private set; }
        /// <summary>
        /// The last grid instance seen by Sync; a different reference is treated as a new board and
        /// resets focus.
        /// </summary>
        private Grid _seenGrid;
        /// <summary>
        /// The cell used to re-pick the nearest arrow when the focused arrow disappears.
        /// </summary>
        private (int X, int Y) _lastAnchor;
        private Direction? _repeatDir;
        private double _repeatIn;
        private double _pulse;
        /// <summary>
        /// Counts down from SnapSec after each focus change and drives the brief
        /// enlarge-then-settle of the brackets.
        /// </summary>
        private double _snapLeft;
        /// <summary>
        /// Records whether reduced motion was on last frame, so a single redraw happens when it
        /// turns on.
        /// </summary>
        private bool _wasCalm;
        internal const float BracketSquareRatio = 1.05f;
        internal const float BracketArmRatio = 0.22f;
        internal const float BracketStrokeRatio = 0.06f;
        internal const float BreathPeriodSec = 1.6f;
        private const float BreathMinAlpha = 0.6f;
        internal const float BreathScale = 0.06f;
        internal const float SnapScale = 0.15f;
        internal const double SnapSec = 0.12;
        /// <summary>
        /// A reused three-point buffer that holds one L-shaped corner at a time while drawing.
        /// </summary>
        private readonly Vector2[] _corner = new Vector2[3];
        /// <summary>
        /// The callbacks supply the current grid, tapping an arrow by id, hint, back and whether
        /// input is allowed right now.
        /// </summary>
        public BoardCursor(GridNode board, Func<Grid> grid, Action<int> tap,
            Action hint, Action back, Func<bool> canAct) {
            _board = board;
            _grid = grid;
            _tap = tap;
            _hint = hint;
            _back = back;
            _canAct = canAct;
            Name = "BoardCursor";
        }
        /// <summary>
        /// Scores every cell pair between the focused arrow and each other arrow: forward is the
        /// distance along the direction vector and off is the sideways distance. For a vector (1,0)
        /// and offset (3,1), forward is 3, off is 1 and score is 5.
        /// </summary>
        internal static int? Nearest(Grid grid, int fromId, Direction dir) {
            if (!grid.Arrows.TryGetValue(fromId, out var from)) return null;
            var (dx, dy) = dir.ToVector();
            int? best = null, bestAny = null;
            int bestScore = int.MaxValue, bestAnyScore = int.MaxValue;
            foreach (var arrow in grid.Arrows.Values) {
                if (arrow.Id == fromId) continue;
                foreach (var c in arrow.Cells)
                    foreach (var o in from.Cells) {
                        int ox = c.X - o.X, oy = c.Y - o.Y;
                        int forward = ox * dx + oy * dy;
                        // Cells level with or behind the source are never candidates.
                        if (forward <= 0) continue;
                        int off = Math.Abs(ox * dy - oy * dx);
                        int score = forward + 2 * off;
                        // A pair with off < forward lies inside a 45-degree cone and is preferred.
                        // bestAny also accepts anything strictly ahead, which gives a fallback
                        // when the cone is empty.
                        if (off < forward && Better(score, arrow.Id, bestScore, best)) {
                            bestScore = score;
                            best = arrow.Id;
                        }
                        if (Better(score, arrow.Id, bestAnyScore, bestAny)) {
                            bestAnyScore = score;
                            bestAny = arrow.Id;
                        }
                    }
            }
            return best ?? bestAny;
        }
        /// <summary>
        /// Lower score wins, and ties go to the lower id. While no id is held, only a strictly
        /// lower score counts.
        /// </summary>
        private static bool Better(int score, int id, int bestScore, int? bestId) =>
            score < bestScore || (score == bestScore && bestId.HasValue && id < bestId.Value);
        /// <summary>
        /// Finds the arrow with a cell at the smallest Manhattan distance to the given cell,
        /// breaking ties by lower id. Returns null when the grid has no arrows.
        /// </summary>
        internal static int? NearestTo(Grid grid, (int X, int Y) cell) {
            int? best = null;
            int bestDist = int.MaxValue;
            foreach (var a in grid.Arrows.Values)
                foreach (var c in a.Cells) {
                    int d = Math.Abs(c.X - cell.X) + Math.Abs(c.Y - cell.Y);
                    if (d < bestDist || (d == bestDist && best.HasValue && a.Id < best.Value)) {
                        bestDist = d;
                        best = a.Id;
                    }
                }
            return best;
        }
        /// <summary>
        /// Reports true when any visible, mouse-stopping direct child Control of the layer covers
        /// at least half the viewport in both width and height. Controls listed in hud are ignored.
        /// </summary>
        internal static bool OverlayUp(CanvasLayer ui, params Control[] hud) {
            Vector2 half = ui.GetViewport().GetVisibleRect().Size / 2f;
            foreach (var node in ui.GetChildren()) {
                if (node is not Control c || !c.Visible) continue;
                if (c.MouseFilter != Control.MouseFilterEnum.Stop) continue;
                if (Array.IndexOf(hud, c) >= 0) continue;
                if (c.Size.X >= half.X && c.Size.Y >= half.Y) return true;
            }
            return false;
        }
        public bool Step(Direction dir) {
            Sync();
            var grid = _grid();
            if (grid is null || grid.IsEmpty) return false;
            // With no valid focus, the first step focuses the arrow nearest the grid centre
            // instead of moving.
            if (FocusId is not int from || !grid.Arrows.ContainsKey(from)) {
                Focus(grid, NearestTo(grid, (grid.Width / 2, grid.Height / 2)));
                return FocusId.HasValue;
            }
            if (Nearest(grid, from, dir) is not int next) return false;
            Focus(grid, next);
            return true;
        }
        /// <summary>
        /// Sync runs again after the tap, so focus falls back to the nearest arrow if the tapped
        /// arrow is no longer in the grid.
        /// </summary>
        public bool Fire() {
            Sync();
            if (FocusId is not int id) return false;
            _tap(id);
            Sync();
            return true;
        }
        internal void FocusOn(int id) {
            Sync();
            var grid = _grid();
            if (grid is not null) Focus(grid, id);
        }
        private void Focus(Grid grid, int? id) {
            // The snap animation restarts only when the focused id actually changes.
            if (id != FocusId) _snapLeft = SnapSec;
            FocusId = id;
            // If the id is null or missing, the previous anchor is kept.
            if (id is int a && grid.Arrows.TryGetValue(a, out var arr))
                _lastAnchor = (arr.X, arr.Y);
            QueueRedraw();
        }
        internal void Sync() {
            var grid = _grid();
            if (grid != _seenGrid) {
                _seenGrid = grid;
                FocusId = null;
                _lastAnchor = grid is null ? (0, 0) : (grid.Width / 2, grid.Height / 2);
                QueueRedraw();
            }
            if (grid is null) return;
            // An empty grid always drops focus.
            if (grid.IsEmpty) { FocusId = null; return; }
            if (FocusId is int id && grid.Arrows.ContainsKey(id)) return;
            // Focus is re-picked only while the cursor is shown or a now-missing id was held, so a
            // hidden cursor with no focus stays unfocused.
            if (!(Shown || FocusId is not null)) return;
            Focus(grid, NearestTo(grid, _lastAnchor));
        }
        /// <summary>
        /// Pointer input hides the cursor first. While acting is disallowed, held keys are cleared.
        /// Releases are handled before presses, so a release and a new press in the same event
        /// resolve in that order.
        /// </summary>
        public override void _Input(InputEvent @event) {
            KeyNav.NoteInput(@event);
            if (IsPointerInput(@event)) { Dismiss(); return; }
            if (!_canAct()) { ClearHeld(); return; }
            for (int i = 0; i < 4; i++) {
                var d = (Direction)i;
                if (@event.IsActionReleased(ActionFor(d), true)) EndHold(d);
            }
            bool moved = false;
            for (int i = 0; i < 4; i++) {
                var d = (Direction)i;
                // Echo events are ignored, because repeats come from the timer in _Process rather
                // than from OS key repeat.
                if (@event.IsActionPressed(ActionFor(d), false, true)) {
                    moved = true;
                    // A press for a direction that is already held does not restart its repeat
                    // delay.
                    if (!_held[i]) BeginHold(d);
                }
            }
            if (moved) { Consume(); return; }
            if (@event.IsActionPressed(ActionFire, false, true)) {
                Consume();
                // The first fire press only reveals the cursor; later presses tap the focused
                // arrow.
                if (!Shown) Reveal();
                else Fire();
                return;
            }
            if (@event.IsActionPressed(ActionHint, false, true)) {
                Consume();
                _hint();
                return;
            }
            // The back action is handled here only for gamepad buttons.
            if (@event is InputEventJoypadButton &&
                @event.IsActionPressed(ActionBack, false, true)) {
                Consume();
                _back();
            }
        }
        private void Consume() => GetViewport().SetInputAsHandled();
        /// <summary>
        /// Any value other than Up, Down or Left maps to the right action.
        /// </summary>
        internal static string ActionFor(Direction dir) => dir switch {
            Direction.Up => ActionUp,
            Direction.Down => ActionDown,
            Direction.Left => ActionLeft,
            _ => ActionRight,
        };
        internal static bool IsPointerInput(InputEvent e) =>
            e is InputEventMouseButton or InputEventScreenTouch or InputEventScreenDrag
            || (e is InputEventMouseMotion m && m.Relative.Length() >= MouseMovePx);
        private void BeginHold(Direction dir) {
            _held[(int)dir] = true;
            _repeatDir = dir;
            _repeatIn = RepeatDelaySec;
            // The first directional press on a hidden cursor only reveals it and does not move.
            if (!Shown) Reveal(); else Step(dir);
        }
        private void EndHold(Direction dir) {
            _held[(int)dir] = false;
            // Releasing a direction that is not the repeating one leaves the repeat running.
            if (_repeatDir != dir) return;
            _repeatDir = null;
            // The repeat passes to the highest-index direction still held, and the delay starts
            // over.
            for (int i = 0; i < 4; i++)
                if (_held[i]) _repeatDir = (Direction)i;
            _repeatIn = RepeatDelaySec;
        }
        private void ClearHeld() {
            Array.Clear(_held);
            _repeatDir = null;
        }
        private void Reveal() {
            Sync();
            Shown = true;
            var grid = _grid();
            if (grid is not null && !grid.IsEmpty &&
                (FocusId is not int id || !grid.Arrows.ContainsKey(id)))
                Focus(grid, NearestTo(grid, _lastAnchor));
            QueueRedraw();
        }
        public void Dismiss() {
            if (!Shown) return;
            Shown = false;
            ClearHeld();
            QueueRedraw();
        }
        public override void _Notification(int what) {
            if (what != NotificationApplicationFocusOut) return;
            // Held keys are cleared on focus loss, because key releases that happen while the
            // window is unfocused may never arrive.
            ClearHeld();
        }
        public override void _Process(double delta) {
            Sync();
            if (Shown) {
                // Reduced motion freezes both the pulse and the snap countdown. A redraw still
                // happens on the first calm frame so the static look gets painted.
                bool calm = MotionSettings.ReducedMotion;
                if (!calm) {
                    _pulse = (_pulse + delta) % BreathPeriodSec;
                    _snapLeft = Math.Max(0, _snapLeft - delta);
                }
                if (!calm || !_wasCalm) QueueRedraw();
                _wasCalm = calm;
            }
            if (_repeatDir is not Direction dir) return;
            // While acting is disallowed, the repeat timer pauses rather than resets.
            if (!_canAct()) return;
            _repeatIn -= delta;
            // The loop catches up on long frames. For example, with 0.35 s left and a delta of 0.5
            // s, the timer reaches -0.15, steps, moves to -0.01, steps again and ends at 0.13.
            while (_repeatIn <= 0) {
                Step(dir);
                _repeatIn += RepeatSec;
            }
        }
        internal double Pulse => _pulse;
        internal double SnapLeft => _snapLeft;
        /// <summary>
        /// The alpha swings around 0.8 with an amplitude of 0.2, so it ranges from 0.6 to 1. At
        /// pulse 0.4, a quarter period, the sine is 1 and the alpha is 1.
        /// </summary>
        internal static float BracketAlpha(double pulse) {
            if (MotionSettings.ReducedMotion) return 1f;
            return (1f + BreathMinAlpha) * 0.5f
                + (1f - BreathMinAlpha) * 0.5f
                    * Mathf.Sin((float)pulse * Mathf.Tau / BreathPeriodSec);
        }
        /// <summary>
        /// Breathing adds up to ±0.06, and the snap adds 0.15·t², which decays quadratically to
        /// zero. With snapLeft 0.06, t is 0.5 and the snap adds 0.0375.
        /// </summary>
        internal static float BracketScale(double pulse, double snapLeft) {
            if (MotionSettings.ReducedMotion) return 1f;
            var t = (float)(snapLeft / SnapSec);
            return 1f + BreathScale * Mathf.Sin((float)pulse * Mathf.Tau / BreathPeriodSec)
                + SnapScale * t * t;
        }
        internal static Color BracketColor(double pulse) =>
            new(RouteStyle.TextDark, BracketAlpha(pulse));
        /// <summary>
        /// Returns the pixel centre of the arrow's first cell.
        /// </summary>
        internal static Vector2 HeadCenter(ArrowPath arrow, float cell) =>
            new((arrow.Cells[0].X + 0.5f) * cell, (arrow.Cells[0].Y + 0.5f) * cell);
        internal static void CornerPoints(Vector2 center, float cell, float scale,
            int corner, Vector2[] into) {
            // Half the bracket square's side. With a cell of 64 and scale 1, this gives 33.6, and
            // the arm length is 14.08.
            float side = cell * BracketSquareRatio * 0.5f * scale;
            CornerPoints(center, new Vector2(side, side), cell * BracketArmRatio,
                corner, into);
        }
        /// <summary>
        /// Corners are 0 (-x,-y), 1 (+x,-y), 2 (+x,+y) and 3 (-x,+y). The three points run from the
        /// vertical arm end to the corner and then to the horizontal arm end, both arms pointing
        /// inward. The into array needs at least three slots.
        /// </summary>
        internal static void CornerPoints(Vector2 center, Vector2 half, float arm,
            int corner, Vector2[] into) {
            float sx = corner is 1 or 2 ? 1f : -1f;
            float sy = corner >= 2 ? 1f : -1f;
            Vector2 c = center + new Vector2(sx * half.X, sy * half.Y);
            into[0] = c - new Vector2(0, sy * arm);
            into[1] = c;
            into[2] = c - new Vector2(sx * arm, 0);
        }
        public override void _Draw() {
            var grid = _grid();
            // Nothing is drawn while the cursor is hidden or the focused arrow is missing from the
            // current grid.
            if (!Shown || FocusId is not int id || grid is null ||
                !grid.Arrows.TryGetValue(id, out var arrow)) return;
            float cell = _board.CellSize;
            float stroke = cell * BracketStrokeRatio;
            Vector2 c = HeadCenter(arrow, cell);
            var color = BracketColor(_pulse);
            float scale = BracketScale(_pulse, _snapLeft);
            // Draws four antialiased L-shapes that share one colour and one scale.
            for (int i = 0; i < 4; i++) {
                CornerPoints(c, cell, scale, i, _corner);
                DrawPolyline(_corner, color, stroke, true);
            }
        }
    }
}
