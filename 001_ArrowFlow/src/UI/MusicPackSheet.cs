using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>A pack's songs as a sheet: cover, name, the songs in order, and one purchase for
/// what's still locked. Tapping a row previews that song. The controller owns opening, model
/// and buy.</summary>
public partial class MusicPackSheet : BottomDrawer
{
    internal const string BuyWord = "Buy pack";
    internal const string CompleteWord = "Complete pack";  // some owned, some not: finish it
    internal const string OwnedAction = "Owned · in your music";
    internal const string EarnAction = "Earn songs by clearing levels";
    internal const string BuyingAction = "Buying…";
    internal const string OwnedLabel = "Owned";

    internal static string ActionText(MusicPack pack, Func<MusicTrack, bool> owned, bool buying)
    {
        int ownedCount = pack.OwnedCount(owned);
        if (ownedCount == pack.Tracks.Length) return OwnedAction;
        if (!pack.ForSale) return EarnAction;
        if (buying) return BuyingAction;
        // Checks run in this order: a fully owned pack reads as owned even if it is also not for
        // sale or a purchase is in flight, and "Buying…" only replaces a price the pack could
        // actually be bought for.
        return $"{(ownedCount == 0 ? BuyWord : CompleteWord)} · {MusicPack.Price(pack.MissingCoins(owned))}";
    }

    /// <summary>What the missing songs cost one by one, and what the pack saves on that.</summary>
    internal static (string Amount, string Tail)? SaveText(MusicPack pack, Func<MusicTrack, bool> owned)
    {
        int missing = pack.MissingCoins(owned);
        // Null when the pack is not for sale or every song is owned, so no saving line is drawn
        // under a button that cannot buy.
        if (!pack.ForSale || missing == 0) return null;
        // The saving is the single-song total minus the pack price for that same total. If
        // Price(1200) were 900, the tail would read " one by one · save 300".
        return ($"{missing:N0}", $" one by one · save {missing - MusicPack.Price(missing):N0}");
    }

    internal static string SongLabel(MusicTrack track, bool owned, int highestCleared)
    {
        if (owned) return OwnedLabel;
        // An unlock level of zero or less means the song is not earned by levels, so it gets no
        // label.
        if (track.UnlockLevel <= 0) return "";
        return highestCleared < track.UnlockLevel ? $"Unlocks at level {track.UnlockLevel}" : "Unlocked";
    }

    internal static string ProgressText(MusicPack pack, Func<MusicTrack, bool> owned, int highestCleared)
    {
        // Null when nothing is left to earn, or when no song unlocks by level, so the progress
        // strip and its height are both left out.
        if (pack.OwnedCount(owned) == pack.Tracks.Length || !Array.Exists(pack.Tracks, t => t.UnlockLevel > 0))
            return null;
        return NextUnlock(pack, highestCleared) is int next
            ? $"Level {highestCleared} · next song at level {next}"
            : "Every song unlocked";
    }

    internal static int? NextUnlock(MusicPack pack, int highestCleared)
    {
        // Returns the first track in array order whose level is above the cleared one, not the
        // smallest such level.
        foreach (var track in pack.Tracks)
            if (track.UnlockLevel > highestCleared) return track.UnlockLevel;
        return null;
    }

    // The clears made towards the next unlock, as a fraction of the ten that earn a song.
    internal static float ProgressFraction(int highestCleared, int next) =>
        Mathf.Clamp((highestCleared - (next - 10)) / 10f, 0f, 1f);

    private static MusicPackSheet _open;
    internal static MusicPackSheet Current =>
        _open is not null && IsInstanceValid(_open) && !_open.IsQueuedForDeletion() ? _open : null;
    internal static MusicPackSheet Open(Node parent, MusicPack pack, Action<MusicPack> buy)
    {
        // Only one pack sheet can be open at a time. A second request returns null and plays no
        // haptic.
        if (Current is not null) return null;
        HapticFeedback.Selection();
        _open = new MusicPackSheet(pack, buy);
        parent.AddChild(_open);
        return _open;
    }

    internal const float CoverSize = 112;  // the outlined square, left of the name
    /// <summary>
    /// 112 + 24 = 136. With the progress strip, HeadTotal is 136 + 72 = 208.
    /// </summary>
    internal const float HeadHeight = CoverSize + 24;
    internal const float ProgressHeight = 72;
    internal const float PlayRadius = 28;
    internal MusicPack Pack { get; }

    private readonly Action<MusicPack> _buy;
    private MusicPackHead _head;       // cover and name
    private ScrollContainer _scroll;
    private MusicPackSongs _songs;     // the track list itself: this sheet's whole content
    private string _shownPath;         // what sheet and buttons currently show, so a change —
    private bool _shownPaused;         // and only one — triggers a redraw
    internal const float RowHeight = 88;
    private const float RowGap = 8;
    private const float SaveLineHeight = 44;

    /// <summary>
    /// Private so that real sheets are only made through Open, which records them in _open.
    /// </summary>
    private MusicPackSheet(MusicPack pack, Action<MusicPack> buy) { Pack = pack; _buy = buy; }

    /// <summary>Parameterless, the way Godot requires of a node taken from a scene file —
    /// never used in code, where the pack comes through <see cref="Open"/>. The buy it wires
    /// is inert on purpose: a node built this way has no shop behind it, and one that quietly
    /// bought Ambient would be worse than one that does nothing.</summary>
    public MusicPackSheet() : this(MusicPack.Ambient, _ => { }) { }

    internal static bool Owns(MusicTrack track) => Cosmetics.Instance?.IsTrackOwned(track.Id) == true;
    internal static int HighestCleared => Progress.Instance?.HighestClearedLevel ?? 0;
    internal bool HasProgress => ProgressText(Pack, Owns, HighestCleared) is not null;
    internal string ActionTextNow => ActionLabel;
    private float HeadTotal => HeadHeight + (HasProgress ? ProgressHeight : 0);

    protected override string ActionLabel => ActionText(Pack, Owns, OnlineEconomy.SpendInFlight);
    protected override string ActionName => "PackActionBtn";
    internal bool ActionReadyNow => ActionReady;
    protected override bool ActionReady =>
        Pack.ForSale && Pack.OwnedCount(Owns) < Pack.Tracks.Length && !OnlineEconomy.SpendInFlight;
    protected override float UnderActionHeight => SaveLineHeight;  // what a pack saves, under its button

    protected override void BuildContent()
    {
        Name = nameof(MusicPackSheet);

        _head = new MusicPackHead(this) { Name = "Head" };
        AddChild(_head);

        _scroll = new ScrollContainer { Name = "SongsScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        _songs = new MusicPackSongs(this)
        {
            Name = "Songs", CustomMinimumSize = new Vector2(ContentWidth, Pack.Tracks.Length * RowHeight)
        };
        _scroll.AddChild(_songs);
        AddChild(_scroll);
        DragScroll = _scroll;  // a drag on the songs dismisses the sheet; taps still preview a song

        var flat = new StyleBoxEmpty();
        for (int i = 0; i < Pack.Tracks.Length; i++)
        {
            var track = Pack.Tracks[i];
            // Pass lets the press also reach the scroll container, so a drag on a row can still
            // scroll or dismiss.
            var button = new Button { Name = $"Song{i}", MouseFilter = MouseFilterEnum.Pass };
            foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
                button.AddThemeStyleboxOverride(state, flat);  // row shade is _songs'; the button
                                                               // is only a tap target
            button.Pressed += () =>
            {
                if (PressWasSwipe) return;  // a scroll gesture, not a tap
                HapticFeedback.Selection();
                // Owned or locked both preview.
                TrackPreviewPlayer.Toggle(track.Path);
                Refresh();
            };
            _songs.AddChild(button);
        }

        // A song whose level is reached but that isn't owned yet may be waiting on the server —
        // refresh the wallet once, and redraw when it lands if the sheet is still open.
        foreach (var track in Pack.Tracks)
            if (track.UnlockLevel > 0 && track.UnlockLevel <= HighestCleared && !Owns(track))
            {
                // Asked at most once per build, however many songs are waiting. The callback may
                // land after the sheet is gone, so it checks before redrawing.
                OnlineEconomy.RefreshWallet(_ =>
                {
                    if (IsInstanceValid(this) && IsInsideTree()) Refresh();
                });
                break;
            }

        ApplyLayout();
    }

    public override void _ExitTree()
    {
        // The shared player is stopped with the sheet, but only when what's playing is this
        // pack's song: the Music sheet underneath may be previewing another one, and that
        // preview shouldn't end because a sheet above it did.
        var playing = TrackPreviewPlayer.CurrentPath;
        if (playing is not null && Array.Exists(Pack.Tracks, t => t.Path == playing))
            TrackPreviewPlayer.Stop();
        // Cleared only if this is the recorded sheet, so a newer sheet stays recorded.
        if (_open == this) _open = null;
        base._ExitTree();
    }

    // Updates the sheet's own drawing and its lists.
    internal void Refresh()
    {
        ApplyLayout();      // the head's size follows the progress line's presence
        ApplyOffset();      // the button may have appeared or disappeared
        _head.QueueRedraw();
        _songs.Rebuild();
    }

    protected override void OnAction()
    {
        // Readiness is checked again here, so a press that comes while a spend is in flight or
        // after the pack is owned does not buy. The sheet still refreshes.
        if (ActionReady) _buy?.Invoke(Pack);
        Refresh();
    }

    /// <summary>Redraws the song rows when the preview changes, and every frame while one plays.</summary>
    protected override void OnFrame(double delta)
    {
        var playing = TrackPreviewPlayer.CurrentPath;  // every row's play/pause, not just the tapped one
        bool paused = TrackPreviewPlayer.Paused;
        // The shown state is stored before the redraw decision, so a change triggers one forced
        // redraw and not one every frame.
        bool swapped = playing != _shownPath || paused != _shownPaused;
        _shownPath = playing;
        _shownPaused = paused;
        // While a preview plays, rows redraw every frame unless reduced motion is on.
        if (swapped || (playing is not null && !paused && !MotionSettings.ReducedMotion))
            _songs.QueueRedraw();  // active previews only while they're actually playing
    }

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadTotal);
        // Clamped at zero so a head taller than the content area cannot give a negative height.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0, ContentHeight - HeadTotal));
        for (int i = 0; i < _songs.GetChildCount(); i++)
            if (_songs.GetChild(i) is Button button)
            {
                // The child index is used as the row index. This holds because the only children
                // added to _songs are the song buttons, in track order.
                button.Position = new Vector2(0, i * RowHeight);
                // Each button is 80 tall, leaving an 8-unit gap between rows.
                button.Size = new Vector2(ContentWidth, RowHeight - RowGap);
            }
    }

    protected override void MoveContent(float top)
    {
        // The content is inset 40 from the left and sits 48 below the sheet's moving top. The
        // scroll starts directly below the head.
        _head.Position = new Vector2(40, top + 48);
        _scroll.Position = new Vector2(40, top + 48 + HeadTotal);
    }

    public override void _Draw()
    {
        base._Draw();
        var line = SaveText(Pack, Owns);
        // Only while the pack is for sale with songs still missing: what they'd cost one by
        // one, struck through, and what the pack saves on that.
        if (line is not { } parts) return;
        var (amount, rest) = parts;
        // The line is placed from the action button's top, so it moves with the sheet.
        float baseline = SheetRect.Position.Y + ActionTop + ActionHeight + 30;  // under the action button
        var gold = RouteStyle.TitleWarm;
        float amountWidth = UiType.Medium.GetStringSize(amount, HorizontalAlignment.Left, -1, UiType.Body).X;
        float restWidth = UiType.Medium.GetStringSize(rest, HorizontalAlignment.Left, -1, UiType.Body).X;
        // Centred as a whole.
        float x = (base.Size.X - amountWidth - restWidth) / 2;
        DrawString(UiType.Medium, new Vector2(x, baseline), amount, HorizontalAlignment.Left, -1,
            UiType.Body, new Color(gold, 0.7f));
        // The strike-through is raised by about a third of the font size above the baseline, so it
        // crosses the digits rather than sitting under them.
        float inset = UiType.Body * 0.32f;
        DrawLine(new Vector2(x - 2, baseline - inset), new Vector2(x + amountWidth + 2, baseline - inset),
            new Color(gold, 0.7f), 2);
        DrawString(UiType.Medium, new Vector2(x + amountWidth, baseline), rest,
            HorizontalAlignment.Left, -1, UiType.Body, gold);
    }

    internal Button ButtonNamed(string name) => FindChild(name, true, false) as Button;
}
