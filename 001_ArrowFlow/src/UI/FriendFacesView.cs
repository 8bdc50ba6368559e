using System.Linq;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Friend faces in a fixed 104 pt grid, each name with its status line under the face and a
/// "See all" cell after the last one. Mouse/trackpad drags and wheels scroll it (a still tap stays the
/// tap); it scrolls itself by offsets only, clipped, instead of using a scroll container.</summary>
internal sealed partial class FriendFacesView : Control
{
    private readonly FriendsStrip _strip;
    private float _scroll;

    private bool _pressing;
    private bool _dragging;
    private Vector2 _press;
    private float _pressScroll;

    internal bool MeasureDrawForTest;
    internal long DrawAllocatedForTest;
    internal int Draws;

    /// <summary>Raised as each face is drawn, with its 104 pt cell in view coordinates.</summary>
    internal event System.Action<FriendFacesView, FriendFace, Rect2>? FaceMeasured;
    /// <summary>Declared for the strip's empty-state action; this view draws no empty state.</summary>
    internal event System.Action? EmptyActionMeasured;

    private FriendFace[] _faces = System.Array.Empty<FriendFace>();
    private string[] _names = System.Array.Empty<string>();

    public FriendFacesView(FriendsStrip strip)
    {
        _strip = strip;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
    }

    internal float Scroll => _scroll;
    /// <summary>
    /// Content width is a 24 pt margin each side plus one 104 pt cell per face and one for "See
    /// all"; e.g. 3 faces in a 300 pt view gives 48 + 416 - 300 = 164. Never negative.
    /// </summary>
    internal float MaxScroll => Mathf.Max(0, 48f + (_faces.Length + 1) * 104 - Size.X);

    // With nothing to scroll the row is centered; past the edge it starts at the 24 pt margin.
    internal float RowLeft =>
        MaxScroll > 0 ? 24 : (Size.X - (_faces.Length + 1) * 104) / 2;

    /// <summary>
    /// Centre of cell i in view coordinates; index _faces.Length is the "See all" cell.
    /// </summary>
    internal float CellCenter(int i) => RowLeft + i * 104 + 52 - _scroll;

    /// <summary>The name baseline: 102.6 pt plus the name font's ascent; the status line sits 22 pt
    /// under it.</summary>
    internal static float NameBaseline => 102.6f + UiType.SemiBold.GetAscent(UiType.Body);

    internal FriendFace[] Faces => _faces;

    internal void SetFaces(FriendFace[] faces)
    {
        _faces = faces;
        _names = faces.Select(f => UiType.Ellipsize(UiType.SemiBold, f.Name,
            UiType.Body, 100)).ToArray();
        // Re-clamps the offset, since fewer faces can shrink MaxScroll below the current scroll.
        SetScroll(_scroll);
        QueueRedraw();
    }

    private void SetScroll(float value)
    {
        float clamped = Mathf.Clamp(value, 0, MaxScroll);
        // Skips the redraw when clamping leaves the offset unchanged, e.g. wheeling at either end.
        if (clamped == _scroll) return;
        _scroll = clamped;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (HandleInput(@event)) AcceptEvent();
    }

    internal bool HandleInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                if (mb.Pressed)
                {
                    _pressing = true;
                    _dragging = false;
                    _press = mb.Position;
                    _pressScroll = _scroll;
                }
                else if (_pressing)
                {
                    _pressing = false;
                    FriendFace face;
                    // A release after the pointer moved past the drag threshold only ends the
                    // drag; it never taps.
                    if (!_dragging && (face = FaceAt(mb.Position)) != null) _strip.TapFace(face);
                    else if (!_dragging && IsSeeAllAt(mb.Position)) _strip.TapSeeAll();
                    _dragging = false;
                }

                return true;

            case InputEventMouseButton { Pressed: true } wheel
                when wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown
                     or MouseButton.WheelLeft or MouseButton.WheelRight:
                if (MaxScroll <= 0) return false;
                // Wheel events with no factor count as one notch of 56 pt.
                float step = 56 * (wheel.Factor > 0 ? wheel.Factor : 1);
                SetScroll(_scroll + (wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelLeft ? -step : step));
                return true;

            // Motion only scrolls while the left button is held, and is relative to the offset at
            // press time, so repeated moves don't accumulate error.
            case InputEventMouseMotion motion when _pressing:
                var delta = motion.Position - _press;
                // Movement under 12 pt on both axes stays a tap; once crossed, the gesture stays a
                // drag until release.
                if (!_dragging && (Mathf.Abs(delta.X) > 12 || Mathf.Abs(delta.Y) > 12)) _dragging = true;
                if (_dragging) SetScroll(_pressScroll - delta.X);
                return true;

            case InputEventPanGesture pan when MaxScroll > 0:
                // Vertical pan also scrolls the row, so a two-finger swipe in either direction
                // works.
                SetScroll(_scroll + (pan.Delta.X + pan.Delta.Y) * 24);
                return true;
        }

        return false;
    }

    /// <summary>Hit test against the scrolled grid; the face there, or null (the handlers use this
    /// and <see cref="IsSeeAllAt"/>; internal so a test can pick a thumb).</summary>
    internal FriendFace FaceAt(Vector2 at)
    {
        float x = at.X + _scroll - RowLeft;
        if (x < 0 || at.Y < 0 || at.Y > Size.Y) return null;
        // Truncation picks the 104 pt cell; x is already checked non-negative, so the index can't
        // go below zero.
        int i = (int)(x / 104);
        return i < _faces.Length ? _faces[i] : null;
    }

    // The "See all" affordance rides the cell after the last face.
    internal bool IsSeeAllAt(Vector2 at)
    {
        float x = at.X + _scroll - RowLeft;
        return x >= 0 && at.Y >= 0 && at.Y <= Size.Y && (int)(x / 104) == _faces.Length;
    }

    public override void _Draw()
    {
        Draws++;
        // Allocation is sampled only when a test asks, so normal draws pay nothing.
        long before = MeasureDrawForTest ? System.GC.GetAllocatedBytesForCurrentThread() : 0;
        for (int i = 0; i < _faces.Length; i++)
        {
            float cx = CellCenter(i);
            // Cells more than one cell-width outside the view are skipped; drawing is clipped
            // anyway.
            if (cx < -104 || cx > Size.X + 104) continue;
            var face = _faces[i];
            FaceMeasured?.Invoke(this, face, new Rect2(cx - 52, 0, 104, Size.Y));
            FriendStatus.DrawAvatar(this, face, new Vector2(cx, 45.8f), 28f,
                RouteStyle.PanelInset);
            DrawCentered(_names[i], UiType.SemiBold, UiType.Body, cx, NameBaseline,
                face.Online ? RouteStyle.TextDark : new Color(RouteStyle.TextDark, 0.55f));
            if (face.CellStatus.Length > 0)
                DrawCentered(face.CellStatus, UiType.Medium, UiType.Caption, cx, NameBaseline + 22,
                    FriendStatus.ColorFor(face.Online, face.InDuel));
        }

        float seeX = CellCenter(_faces.Length);
        // Only the right edge is checked; as the last cell, "See all" is never left of the faces.
        if (seeX <= Size.X + 104)
        {
            var center = new Vector2(seeX, 45.8f);
            DrawCircle(center, 28f, RouteStyle.PanelCream, true, -1, true);
            var arrow = center + new Vector2(8, 0);
            DrawLine(arrow + new Vector2(-16, -14), arrow, RouteStyle.TitleWarm, 4, true);
            DrawLine(arrow + new Vector2(-16, 14), arrow, RouteStyle.TitleWarm, 4, true);
            DrawCentered("See all", UiType.SemiBold, UiType.Body, seeX, NameBaseline, RouteStyle.TitleWarm);
        }

        if (MeasureDrawForTest)
            DrawAllocatedForTest += System.GC.GetAllocatedBytesForCurrentThread() - before;
    }

    // A line centered horizontally on cx, its baseline at the given height (the grid's labels).
    private void DrawCentered(string text, Font font, int size, float cx, float baseline, Color color)
    {
        float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        DrawString(font, new Vector2(cx - w / 2, baseline), text,
            HorizontalAlignment.Left, -1, size, color);
    }
}
