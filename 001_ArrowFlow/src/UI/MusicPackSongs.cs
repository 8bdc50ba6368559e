/*
 * Draws the pack's track rows, stacked 88 px apart. Each row has a play or pause mark with the
 * preview's progress ring, the ellipsized name, the length, and an optional status label with a
 * tick when owned. Rebuild precomputes ownership, labels, label widths and truncated names into
 * arrays sized once from the pack's track count in the constructor. _Draw only reads those arrays
 * plus the live preview state from TrackPreviewPlayer. Ownership or cleared-progress changes
 * appear only after Rebuild is called again; palette changes just queue a redraw.
 */
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The song list: index, play/stop mark, name, length and — for recordings —
/// the owned tick. Everything is measured once; drawing never allocates.
/// </summary>
internal sealed partial class MusicPackSongs : Control
{
    private readonly MusicPackSheet _sheet;
    private readonly string[] _names;
    private readonly string[] _labels;
    private readonly string[] _lengths;
    private readonly bool[] _owned;
    private readonly float[] _labelWidths;
    /// <summary>
    /// _Draw picks the lighter green on a dark palette and the deeper one otherwise.
    /// </summary>
    private static readonly Color OwnedGreenDark = new("7FBF7A");
    private static readonly Color OwnedGreenLight = new("3F8F45");
    /// <summary>
    /// One three-point buffer shared by the play triangle and the owned tick.
    /// </summary>
    private readonly Vector2[] _mark = new Vector2[3];
    /// <summary>
    /// Width reserved ahead of an owned label for the 24-px tick plus a gap.
    /// </summary>
    private const float TickW = 34f;
    private const float RightPad = 24f;

    public MusicPackSongs(MusicPackSheet sheet)
    {
        _sheet = sheet;
        MouseFilter = MouseFilterEnum.Ignore;
        var tracks = sheet.Pack.Tracks;
        _names = new string[tracks.Length];
        _labels = new string[tracks.Length];
        _lengths = new string[tracks.Length];
        _owned = new bool[tracks.Length];
        _labelWidths = new float[tracks.Length];
        // Fills every array before the first draw.
        Rebuild();
    }

    internal void Rebuild()
    {
        var tracks = _sheet.Pack.Tracks;
        int cleared = MusicPackSheet.HighestCleared;
        // Name budget: label width plus 16 px padding plus the 96-px mark column come off 616 px.
        // For example, a 60-px label on an unowned track leaves 444 px, and the same label when
        // owned adds 34, leaving 410.
        const float cardW = 616f;
        const float pad = 16f;
        const float index = 96f;
        for (int i = 0; i < tracks.Length; i++)
        {
            var t = tracks[i];
            _owned[i] = MusicPackSheet.Owns(t);
            _labels[i] = MusicPackSheet.SongLabel(t, _owned[i], cleared);
            // An empty label adds no text width, but an owned track still adds TickW.
            _labelWidths[i] = (_labels[i].Length == 0 ? 0f : UiType.SemiBold.GetStringSize(
                _labels[i], HorizontalAlignment.Left, -1, UiType.Body).X)
                + (_owned[i] ? TickW : 0f);
            _lengths[i] = t.LengthLabel;
            _names[i] = UiType.Ellipsize(UiType.SemiBold, t.Name, UiType.Heading,
                cardW - _labelWidths[i] - pad - index);
        }
        // Redraws after re-measuring.
        QueueRedraw();
    }

    public override void _EnterTree() => RouteStyle.PaletteChanged += QueueRedraw;
    public override void _ExitTree() => RouteStyle.PaletteChanged -= QueueRedraw;

    public override void _Draw()
    {
        var tracks = _sheet.Pack.Tracks;
        const float cardW = 640f;
        const float rowH = 80f;
        // Rows sit 88 px apart, so row 2 starts at 176.
        const float stride = rowH + 8f;
        // Compared with each track's Path to find the row whose preview is live.
        string playing = TrackPreviewPlayer.CurrentPath;
        var ownedGreen = RouteStyle.IsDark ? OwnedGreenDark : OwnedGreenLight;
        for (int i = 0; i < tracks.Length; i++)
        {
            var t = tracks[i];
            float top = i * stride;
            float mid = top + rowH / 2f;
            CanvasDrawing.DrawRoundedFlatRect(this, new Rect2(0, top, cardW, rowH),
                RouteStyle.PanelInset, 20f);
            var markGap = new Vector2(48f, mid);
            DrawCircle(markGap, 28f, RouteStyle.PanelCream, true, -1f, true);
            bool isPlaying = playing == t.Path;
            if (isPlaying)
            {
                // The preview's progress ring, then a pause bar over the pill.
                float span = (MotionSettings.ReducedMotion ? 1f : TrackPreviewPlayer.Progress);
                DrawArc(markGap, 26f, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * Mathf.Max(span, 0.02f),
                    48, RouteStyle.AccentOrange, 4f, true);
            }
            // Pause bars show only while this track plays unpaused; a paused or idle row gets the
            // play triangle.
            if (isPlaying && !TrackPreviewPlayer.Paused)
            {
                DrawRect(new Rect2(markGap.X - 8, markGap.Y - 9, 6, 18), RouteStyle.TextDark);
                DrawRect(new Rect2(markGap.X + 2, markGap.Y - 9, 6, 18), RouteStyle.TextDark);
            }
            else
            {
                _mark[0] = markGap + new Vector2(-6, -10);
                _mark[1] = markGap + new Vector2(-6, 10);
                _mark[2] = markGap + new Vector2(10, 0);
                DrawColoredPolygon(_mark, RouteStyle.TextDark);
            }
            float right = cardW - RightPad;
            // An empty label skips both the text and the tick, even for an owned track.
            if (_labels[i].Length > 0)
            {
                bool owned = _owned[i];
                var labelColor = owned ? ownedGreen : RouteStyle.TitleWarm;
                // Owned labels start TickW in from their measured left edge, so the text sits
                // after the tick. With a 60-px label, right 616 gives the tick at 522 and the text
                // at 556.
                float textRight = right - _labelWidths[i] + (owned ? TickW : 0f);
                DrawString(UiType.SemiBold, new Vector2(textRight, mid + UiType.Body / 2.8f),
                    _labels[i], HorizontalAlignment.Left, -1, UiType.Body, labelColor);
                if (owned)
                {
                    // A 24-px tick in the owned-green, where the price was.
                    float tx = right - _labelWidths[i];
                    _mark[0] = new Vector2(tx, mid);
                    _mark[1] = new Vector2(tx + 8, mid + 8);
                    _mark[2] = new Vector2(tx + 24, mid - 9);
                    DrawPolyline(_mark, labelColor, 4f, true);
                }
            }
            // The name starts at 96 px: the circle centre at 48, its 28-px radius, then a 20-px
            // gap. This matches the 96-px index reserved in Rebuild.
            float nameX = markGap.X + 28f + 20f;
            DrawString(UiType.SemiBold, new Vector2(nameX, mid - 4f), _names[i],
                HorizontalAlignment.Left, -1, UiType.Heading,
                isPlaying ? RouteStyle.AccentOrange : RouteStyle.TextDark);
            // The length line sits 30 px below the name baseline.
            DrawString(UiType.Medium, new Vector2(nameX, mid + 26f), _lengths[i],
                HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
        }
    }
}
