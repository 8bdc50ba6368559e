using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// "BottomDrawer/MusicDrawer": now-playing head with the transport (prev · play ·
/// next) and the volume bars, plus the whole playlist as a scrollable list of
/// rows. The action button either hands over to "Get more music" once this
/// drawer has closed, or reads "Done" and just closes, leaving the music playing.
/// </summary>
public partial class MusicDrawer : BottomDrawer
{
    internal const string GetMoreLabel = "Get more music";
    internal const string DoneLabel = "Done";
    internal const string VolumeLabel = "Music volume";
    internal const string TracksLabel = "Your tracks";
    internal const string FallbackName = "Main Theme";   // shown when no track path is known

    internal const float NameBaseline = 40f;
    internal const float AlbumBaseline = 78f;
    internal const float TransportCenterY = 168f;   // prev · play · next
    internal const float TransportSpread = 150f;    // prev/next this far out to either side of the play button
    internal const float SideRadius = 46f;          // prev/next
    internal const float PlayRadius = 58f;          // the play button
    internal const float VolumeCenterY = 296f;      // the volume label's baseline and the bars' centre line
    internal const float BarW = 8f;
    internal const float BarPitch = 28f;            // distance between neighbouring bars
    internal static readonly float[] BarHeights = { 10f, 16f, 22f, 28f };
    /// <summary>
    /// The touch zone is 64px tall while the tallest bar is only 28px.
    /// </summary>
    internal const float BarZoneH = 64f;            // touch zone, taller than the 28px bar so it's tappable
    internal const float TracksBaseline = 372f;     // "Your tracks"
    internal const float HeadHeight = 400f;         // the track list starts below this

    internal const float RowHeight = 76f;
    private const float RowGap = 8f;

    private static MusicDrawer _open;

    internal static (string Name, string Album) Describe(string path)
    {
        // A null path means no current track is known. The main theme's album is shown with the
        // fallback name.
        if (path is null) return (FallbackName, MusicTrack.MainTheme.Album);
        var track = Array.Find(MusicTrack.Catalog, t => t.Path == path);
        // A custom file the player added that the catalog doesn't know — its own title.
        return (MusicPlayer.TrackDisplayName(path), track?.Album ?? "");
    }

    /// The volume bar for a level step: the bars grow step by step, the last one
    /// ending at rightEdge, all centred on centerY.
    internal static Rect2 BarRect(int step, float rightEdge, float centerY)
    {
        float h = BarHeights[step];
        // Worked example with rightEdge 300: step 0 starts at x = 300 - 3*28 - 8 = 208, and step 3
        // starts at 292 and ends at 300. Heights run 10 to 28px, and each bar is centred
        // vertically on centerY.
        return new Rect2(rightEdge - (BarHeights.Length - 1) * BarPitch - BarW + step * BarPitch,
                         centerY - h / 2f, BarW, h);
    }

    internal static MusicDrawer Current =>
        _open != null && GodotObject.IsInstanceValid(_open) && !_open.IsQueuedForDeletion()
            ? _open : null;

    /// Opens the drawer. Returns null when one is already open, so callers
    /// check this.
    public static MusicDrawer Open(Node parent, Action getMore)
    {
        if (Current != null) return null;
        HapticFeedback.Selection();
        _open = new MusicDrawer(getMore);
        parent.AddChild(_open);
        return _open;
    }

    private readonly Action _getMore;
    private bool _actionTaken;
    private MusicHead _head;
    private ScrollContainer _scroll;
    private MusicTrackList _list;
    private readonly List<Button> _rowButtons = new();

    private MusicDrawer(Action getMore) => _getMore = getMore;

    internal string NowPlayingName { get; private set; } = "";
    internal string NowPlayingAlbum { get; private set; } = "";
    internal bool Playing { get; private set; }
    internal int VolumeStep => UserSettings.Instance.MusicVolumeStep;
    internal int TrackCount => _list.Rows.Count;
    internal int CurrentRow { get; private set; } = -1;

    protected override string ActionLabel => _getMore != null ? GetMoreLabel : DoneLabel;
    protected override string ActionName => "GetMoreBtn";

    protected override void BuildContent()
    {
        Name = "MusicDrawer";

        _head = new MusicHead(this) { Name = "Head" };
        AddChild(_head);
        AddHeadButton("PrevBtn", () => MusicPlayer.Instance?.SkipPrevious());
        AddHeadButton("PlayBtn", () => MusicPlayer.Instance?.ToggleMusic());
        AddHeadButton("NextBtn", () => MusicPlayer.Instance?.SkipNext());
        for (int i = 0; i < BarHeights.Length; i++)
        {
            // This copies the loop variable so each bar's lambda keeps its own level.
            int level = i;
            AddHeadButton($"VolBar{i}", () => MusicPlayer.Instance?.SetMusicVolumeStep(level, true));
        }

        _scroll = new ScrollContainer { Name = "TracksScroll",
                                        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                                        VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        _list = new MusicTrackList(this) { Name = "Tracks" };
        _scroll.AddChild(_list);
        AddChild(_scroll);
        DragScroll = _scroll;

        // Playlist tracks, sorted to the catalog's order.
        var paths = MusicPlayer.Instance?.Playlist;
        var tracks = new List<(string Path, string Name, string Album)>();
        if (paths != null)
            foreach (var path in paths)
            {
                var (name, album) = Describe(path);
                tracks.Add((path, name, album));
            }
        // Paths not in the catalog get index -1, so custom files sort ahead of every catalog
        // track. List.Sort is not stable, so the order among those custom files is not fixed.
        tracks.Sort((a, b) => Array.FindIndex(MusicTrack.Catalog, t => t.Path == a.Path)
                                   .CompareTo(Array.FindIndex(MusicTrack.Catalog, t => t.Path == b.Path)));
        _list.Set(tracks);

        // Row buttons are created after _list.Set, in the same sorted order, so button Track{i}
        // matches list row i.
        for (int i = 0; i < tracks.Count; i++)
        {
            string path = tracks[i].Path;
            // Pass lets drags that start on a row reach the scroll container, while taps still
            // press the row.
            var row = MakeButton($"Track{i}", Control.MouseFilterEnum.Pass, () => PlayTrack(path));
            _rowButtons.Add(row);
            _list.AddChild(row);
        }

        // Refresh also runs on track changes made elsewhere, not only on presses inside this
        // drawer.
        if (MusicPlayer.Instance != null) MusicPlayer.Instance.TrackChanged += Refresh;

        ApplyLayout();
        Refresh();
        // The list starts at the top, but the current track needn't be there.
        Callable.From(ScrollToCurrent).CallDeferred();
    }

    public override void _ExitTree()
    {
        // Unsubscribing here keeps the player from calling Refresh on a drawer that has already
        // left the tree.
        if (MusicPlayer.Instance != null) MusicPlayer.Instance.TrackChanged -= Refresh;
        // The static slot is cleared only if it still points at this drawer, so a newer drawer
        // stays registered.
        if (ReferenceEquals(_open, this)) _open = null;
        base._ExitTree();
    }

    /// A button whose fill is empty at every state; pressing it plays the UI
    /// sound and a haptic tick before its own action.
    private Button MakeButton(string name, Control.MouseFilterEnum filter, Action onPressed)
    {
        var b = new Button { Name = name, MouseFilter = filter };
        var none = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            b.AddThemeStyleboxOverride(state, none);
        b.Pressed += () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            HapticFeedback.Selection();
            onPressed();
            Refresh();   // the mark follows at once
        };
        return b;
    }

    /// <summary>
    /// Stop keeps presses on the head buttons from reaching the drawer behind them.
    /// </summary>
    private void AddHeadButton(string name, Action onPressed)
        => _head.AddChild(MakeButton(name, Control.MouseFilterEnum.Stop, onPressed));

    /// Plays the picked track, switching music on first if it was off.
    private void PlayTrack(string path)
    {
        var player = MusicPlayer.Instance;
        if (player == null) return;
        if (!player.MusicEnabled) player.SetMusicEnabled(true);
        player.PlayTrack(path);
    }

    // "Get more music" runs the caller's action once this drawer has left the
    // tree; "Done" just closes it, leaving the music playing.
    protected override void OnAction()
    {
        // The flag makes repeated presses during the closing slide run the action only once.
        if (_actionTaken) return;
        _actionTaken = true;
        // The parent is captured now because GetParent() no longer returns it once the drawer has
        // left the tree.
        var parent = GetParent();
        Action open = _getMore;
        if (open != null)
            TreeExited += () => Callable.From(() =>
            {
                // parent, not this: a freed drawer can't vouch for its own host.
                if (GodotObject.IsInstanceValid(parent) && parent.IsInsideTree())
                    open();
            }).CallDeferred();
        Dismiss();
    }

    // --- view -------------------------------------------------------------

    private void Refresh()
    {
        var player = MusicPlayer.Instance;
        string path = player?.CurrentTrackPath;
        var (name, album) = Describe(path);
        NowPlayingName = name;
        NowPlayingAlbum = album;
        Playing = player?.MusicEnabled == true;
        // CurrentRow is -1 when nothing is playing or the current path is not in the playlist, and
        // in that case no row is marked.
        CurrentRow = path != null ? _list.IndexOf(path) : -1;
        _head.QueueRedraw();
        _list.QueueRedraw();
    }

    private void ScrollToCurrent()
    {
        if (GodotObject.IsInstanceValid(_scroll) && CurrentRow > 0)
            _scroll.ScrollVertical = Mathf.Max(0, (int)(CurrentRow * RowHeight - _scroll.Size.Y / 2f + 38f));
    }

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadHeight);
        _head.PlaceButtons();
        // The list gets whatever height remains below the head, and never less than zero.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadHeight));
        for (int i = 0; i < _rowButtons.Count; i++)
        {
            _rowButtons[i].Position = new Vector2(0, i * RowHeight);
            _rowButtons[i].Size = new Vector2(ContentWidth, RowHeight - RowGap);
        }
    }

    protected override void MoveContent(float top)
    {
        // The head and the list share the same 48px offset from the drawer's top, so they slide
        // together.
        _head.Position = new Vector2(40, top + 48f);
        _scroll.Position = new Vector2(40, top + 48f + HeadHeight);
    }

    // --- test-support surface ---------------------------------------------

    internal string ActionText => ActionLabel;   // what the custom action reads

    internal string RowPath(int row) => _list.Rows[row].Path;

    internal Button ButtonNamed(string name) => FindChild(name, true, false) as Button;
}
