/*
 * Two controls that draw the music drawer by hand, reading their state from the MusicDrawer passed
 * in. MusicHead paints the current title and album, three round transport buttons and a row of
 * volume bars, and PlaceButtons moves named child Buttons over those shapes so clicks land where
 * the shapes are drawn. MusicTrackList paints one card per row from the list given to Set,
 * highlighting the drawer's CurrentRow. Both subscribe to RouteStyle.PaletteChanged on entering
 * the tree and unsubscribe on leaving, so a palette change repaints them.
 */
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Now Playing head of the music drawer: title, album, transport buttons and volume bars.
/// </summary>
internal sealed partial class MusicHead : Control
{
    private readonly MusicDrawer _drawer;
    /// <summary>
    /// One style box serves every bar; its BgColor is reassigned before each bar is drawn.
    /// </summary>
    private readonly StyleBoxFlat _bar = new();
    /// <summary>
    /// Reused vertex buffer, refilled by every DrawTriangle call.
    /// </summary>
    private readonly Vector2[] _triangle = new Vector2[3];

    public MusicHead(MusicDrawer drawer)
    {
        _drawer = drawer;
        // The control only paints; input goes to the child Buttons that PlaceButtons positions.
        MouseFilter = MouseFilterEnum.Ignore;
        _bar.SetCornerRadiusAll(3);
    }

    /// <summary>
    /// Both PlaceButtons and _Draw use these centers, so each hit area stays on its drawn circle.
    /// For width 640 the centers are x 170, 320 and 470, all at y 168.
    /// </summary>
    private static Vector2 PrevCenter(float width)  => new(width / 2f - 150f, 168f);
    private static Vector2 PlayCenter(float width)  => new(width / 2f, 168f);
    private static Vector2 NextCenter(float width)  => new(width / 2f + 150f, 168f);
    private static float BarsRight(float width)     => width - 8f;

    /// <summary>Places the round transport buttons and each volume bar's own hit area.</summary>
    internal void PlaceButtons()
    {
        PlaceCircle("PrevBtn", PrevCenter(Size.X), 46f);
        PlaceCircle("PlayBtn", PlayCenter(Size.X), 58f);
        PlaceCircle("NextBtn", NextCenter(Size.X), 46f);
        for (int i = 0; i < MusicDrawer.BarHeights.Length; i++)
        {
            // Only the horizontal center of the bar rectangle is used; each button gets a fixed 28
            // by 64 box starting at y 264. Missing VolBar nodes are skipped.
            Rect2 r = MusicDrawer.BarRect(i, BarsRight(Size.X), 296f);
            var bar = GetNodeOrNull<Button>($"VolBar{i}");
            if (bar != null)
            {
                bar.Position = new Vector2(r.GetCenter().X - 14f, 264f);
                bar.Size = new Vector2(28f, 64f);
            }
        }
    }

    /// <summary>A round transport button's hit area = its own circle.</summary>
    private void PlaceCircle(string name, Vector2 center, float radius)
    {
        var button = GetNodeOrNull<Button>(name);
        if (button == null) return;
        // Radius 46 at (170, 168) gives a button at (124, 122) sized 92 by 92.
        button.Position = center - Vector2.One * radius;
        button.Size = Vector2.One * radius * 2f;
    }

    /// <summary>
    /// Paired with the removal in _ExitTree, so a node that has left the tree is not asked to
    /// redraw.
    /// </summary>
    public override void _EnterTree() =>
        RouteStyle.PaletteChanged += QueueRedraw;

    public override void _ExitTree() =>
        RouteStyle.PaletteChanged -= QueueRedraw;

    public override void _Draw()
    {
        float width = Size.X;
        DrawCentered(UiType.Bold, UiType.Title, _drawer.NowPlayingName, 40f, width, RouteStyle.TextDark);
        DrawCentered(UiType.Medium, UiType.Body, _drawer.NowPlayingAlbum, 78f, width, RouteStyle.TitleWarm);

        // Transport — round buttons; the triangles are drawn on top.
        DrawCircle(PrevCenter(width), 46f, RouteStyle.PanelInset, true, -1f, true);
        DrawCircle(NextCenter(width), 46f, RouteStyle.PanelInset, true, -1f, true);
        DrawCircle(PlayCenter(width), 58f, RouteStyle.AccentOrange, true, -1f, true);
        DrawSkip(PrevCenter(width), -1f, 34f, RouteStyle.TextDark);
        DrawSkip(NextCenter(width), 1f, 34f, RouteStyle.TextDark);
        if (_drawer.Playing)
            DrawPause(PlayCenter(width), 38f, RouteStyle.PanelCream);
        else
            DrawTriangle(PlayCenter(width) + new Vector2(4f, 0f), 1f, 42f, RouteStyle.PanelCream);

        // Volume bars.
        var label = UiType.SemiBold;
        int labelSize = UiType.Heading;
        // Dividing the label size by 2.8 lowers the baseline so the label sits about centered on y
        // 296, the same y the bars use.
        float baseline = 296f + labelSize / 2.8f;
        DrawString(label, new Vector2(0f, baseline), "Music volume",
            HorizontalAlignment.Left, -1f, labelSize, RouteStyle.TextDark);
        int level = _drawer.VolumeStep;
        for (int i = 0; i < MusicDrawer.BarHeights.Length; i++)
        {
            // Bars up to and including VolumeStep are lit: step 2 lights bars 0, 1 and 2, and a
            // negative step lights none.
            _bar.BgColor = i <= level ? RouteStyle.AccentOrange : new Color(RouteStyle.TitleWarm, 0.3f);
            DrawStyleBox(_bar, MusicDrawer.BarRect(i, BarsRight(width), 296f));
        }

        if (_drawer.TrackCount > 0)
            DrawString(label, new Vector2(0f, 372f), "Your tracks",
                HorizontalAlignment.Left, -1f, labelSize, RouteStyle.TextDark);
    }

    private void DrawCentered(Font font, int size, string text, float baseline, float width, Color color)
    {
        // The text is first cut to fit the full width, then centered using the measured width of
        // the cut text.
        string fit = UiType.Ellipsize(font, text, size, width);
        float x = (width - font.GetStringSize(fit, HorizontalAlignment.Left, -1f, size).X) / 2f;
        DrawString(font, new Vector2(x, baseline), fit, HorizontalAlignment.Left, -1f, size, color);
    }

    private void DrawTriangle(Vector2 c, float dir, float height, Color color)
    {
        float h = height / 2f;
        // The half height h sets the base 0.8h behind the center and the tip 0.8h ahead; dir 1
        // points right, -1 left. Height 42 gives h 21, base at x minus 16.8, tip at x plus 16.8.
        _triangle[0] = new Vector2(c.X - dir * h * 0.8f, c.Y - h);
        _triangle[1] = new Vector2(c.X - dir * h * 0.8f, c.Y + h);
        _triangle[2] = new Vector2(c.X + dir * h * 0.8f, c.Y);
        DrawColoredPolygon(_triangle, color);
    }

    /// <summary>"⏭/⏮" — a small triangle with a bar past its tip.</summary>
    private void DrawSkip(Vector2 c, float dir, float height, Color color)
    {
        // With height 34 the tip lands 9.6 px past the center; the bar spans 12.6 to 18.6, leaving
        // a 3 px gap after the tip.
        DrawTriangle(c + new Vector2(-dir * 4f, 0f), dir, height, color);
        float bw = 6f;
        float bx = c.X + dir * (height * 0.4f + 2f) - bw / 2f;
        DrawRect(new Rect2(bx, c.Y - height / 2f, bw, height), color);
    }

    private void DrawPause(Vector2 c, float height, Color color)
    {
        // Height 38 gives bars 9.12 wide with an 8.36 gap, centered on c.
        float bw = height * 0.24f;
        float gap = height * 0.22f;
        DrawRect(new Rect2(c.X - gap / 2f - bw, c.Y - height / 2f, bw, height), color);
        DrawRect(new Rect2(c.X + gap / 2f, c.Y - height / 2f, bw, height), color);
    }
}

internal sealed partial class MusicTrackList : Control
{
    private readonly MusicDrawer _drawer;
    private readonly StyleBoxFlat _box = new();
    private List<(string Path, string Name, string Album)> _rows = new();
    internal IReadOnlyList<(string Path, string Name, string Album)> Rows => _rows;

    public MusicTrackList(MusicDrawer drawer)
    {
        _drawer = drawer;
        MouseFilter = MouseFilterEnum.Ignore;
        _box.SetCornerRadiusAll(20);
    }

    internal void Set(List<(string Path, string Name, string Album)> rows)
    {
        // The list is stored by reference. Minimum height grows 76 px per row, zero when there are
        // no rows.
        _rows = rows;
        CustomMinimumSize = new Vector2(640f, rows.Count * 76f);
    }

    /// <summary>
    /// Returns -1 when no row has the path, and the first match when several do.
    /// </summary>
    internal int IndexOf(string path) => _rows.FindIndex(r => r.Path == path);

    public override void _EnterTree() =>
        RouteStyle.PaletteChanged += QueueRedraw;

    public override void _ExitTree() =>
        RouteStyle.PaletteChanged -= QueueRedraw;

    public override void _Draw()
    {
        float w = 640f;
        for (int i = 0; i < _rows.Count; i++)
        {
            float ry = i * 76f;
            bool current = i == _drawer.CurrentRow;
            float rowH = 68f;

            // The plain card is drawn first so the tint for the current row lies over it.
            _box.BgColor = RouteStyle.PanelInset;       // the card behind the text
            DrawStyleBox(_box, new Rect2(0f, ry, w, rowH));

            float nameX = 24f;
            if (current)
            {
                _box.BgColor = new Color(RouteStyle.AccentOrange, 0.22f);
                DrawStyleBox(_box, new Rect2(0f, ry, w, rowH));
                DrawRect(new Rect2(0f, ry + 12f, 4f, rowH - 24f), RouteStyle.AccentOrange);
                // The music-note glyph leads the current row.
                Icons.Draw(this, "music", new Vector2(22f + 18f, ry + rowH / 2f), 36f,
                    RouteStyle.AccentOrange);
                // The name moves right to clear the icon centered at x 40.
                nameX = 72f;
            }

            float baseline = ry + rowH / 2f + UiType.Heading / 2.8f;
            // Album on the right, quieter; name on the left, bigger.
            float albumWidth = w * 0.32f;
            // The album is fitted and measured first; the name gets what remains, 640 minus nameX
            // minus album width minus 48. A 150 px album on a plain row leaves 418 px for the
            // name.
            string album = UiType.Ellipsize(UiType.Medium, _rows[i].Album, UiType.Body, albumWidth);
            float alw = UiType.Medium.GetStringSize(album, HorizontalAlignment.Left, -1f, UiType.Body).X;
            DrawString(UiType.Medium, new Vector2(w - 24f - alw, baseline), album,
                HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
            string fit = UiType.Ellipsize(UiType.SemiBold, _rows[i].Name, UiType.Heading,
                w - nameX - alw - 48f);
            DrawString(UiType.SemiBold, new Vector2(nameX, baseline), fit,
                HorizontalAlignment.Left, -1f, UiType.Heading,
                current ? RouteStyle.AccentOrange : RouteStyle.TextDark);
        }
    }
}
