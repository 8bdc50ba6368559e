/*
 * Lists friend voice clips as rows, newest first by creation time: clips still waiting, plus
 * played ones fetched since the rows became ready. Rebuild recreates invisible buttons at the same
 * rects that _Draw paints, so the layout numbers in both methods must stay in step. Rebuild runs
 * on ready, on every VoiceClips.Changed event and when the width changes. _Process hands polling
 * to VoiceClips each frame, and the events subscribed in _Ready are unsubscribed in _ExitTree.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The friends section's voice rows, one per clip. Unplayed clips show a play pill; played ones show a replay
/// pill while one is left, or a played mark. The rows are rebuilt when the clip lists change and are painted
/// here; the control itself ignores the mouse, so only its buttons take taps.
/// </summary>
public partial class VoiceInboxRows : Control
{
    /// <summary>
    /// Row i starts at i * (104 + 8), so row 2 starts at y = 224.
    /// </summary>
    internal const float RowHeight = 104f, RowGap = 8f;
    const float AvatarR = 28f;
    const float PlayR = 24f;
    /// <summary>
    /// The avatar's tap square is larger than the 56-pixel drawn circle and is centred vertically,
    /// (104 - 80) / 2 = 12 below the row top.
    /// </summary>
    const float AvatarTap = 80f;
    const float AvatarLeft = 44f;
    /// <summary>
    /// The play button spans 0 to w - DotsW and the dots button takes the rest, so the two never
    /// overlap.
    /// </summary>
    const float DotsW = 80f;
    internal const string SubLine = "sent you a voice clip";

    readonly Action<string, string> _openCard;
    readonly Action _heightChanged;
    /// <summary>
    /// Set in _Ready; played clips fetched before this moment are left out, so only clips played
    /// while these rows exist are listed.
    /// </summary>
    long _openedAt;

    readonly StyleBoxFlat _box = new StyleBoxFlat();
    readonly List<Button> _buttons = new();
    readonly List<(VoiceClipInfo Clip, PlayedVoiceClip Played)> _items = new();
    bool _focused = true;

    public VoiceInboxRows(Action<string, string> openCard, Action heightChanged)
    {
        _openCard = openCard;
        _heightChanged = heightChanged;
    }

    /// <summary>
    /// With this constructor both callbacks stay null, and their ?.Invoke calls then do nothing.
    /// </summary>
    public VoiceInboxRows()
    {
    }

    // The number of rows on screen.
    internal int Count => _items.Count;
    /// <summary>
    /// Every item counts, note rows included.
    /// </summary>
    internal float Height => _items.Count * (RowHeight + RowGap);

    internal IReadOnlyList<(VoiceClipInfo Clip, PlayedVoiceClip Played)> Items => _items;
    /// <summary>
    /// These names match the ones Rebuild gives; the result is null when that row has no such
    /// button, such as a note row or a played clip with no replay left.
    /// </summary>
    internal Button PlayButton(int i) => FindChild($"VoicePlay{i}", false, false) as Button;
    internal Button AvatarButton(int i) => FindChild($"VoiceAvatar{i}", false, false) as Button;
    internal Button DotsButton(int i) => FindChild($"VoiceDots{i}", false, false) as Button;

    // Polling runs only while the app has focus, the rows are visible and voice clips are enabled.
    internal bool PollAllowed => _focused && IsVisibleInTree() && VoiceClips.Enabled;

    public override void _Ready()
    {
        // Only the child buttons react to taps; the rows themselves let clicks fall through.
        MouseFilter = MouseFilterEnum.Ignore;
        // Taken before the first Rebuild, whose played-clip filter depends on it.
        _openedAt = VoiceClips.NowMs;
        _box.SetCornerRadiusAll(20);
        VoiceClips.Changed += Rebuild;
        RouteStyle.PaletteChanged += QueueRedraw;
        // LoadPref runs before the first Rebuild so that rebuild sees whatever it loads.
        VoiceClips.LoadPref();
        Rebuild();
    }

    public override void _ExitTree()
    {
        VoiceClips.Changed -= Rebuild;
        RouteStyle.PaletteChanged -= QueueRedraw;
        // Playback stops when the rows leave the tree; hiding them stops it too, in _Notification.
        VoiceClips.StopPlayback();
    }

    public override void _Notification(int what)
    {
        // Focus only feeds PollAllowed; showing the rows again does not resume stopped playback.
        if (what == NotificationApplicationFocusOut) _focused = false;
        else if (what == NotificationApplicationFocusIn) _focused = true;
        else if (what == NotificationVisibilityChanged && !IsVisibleInTree()) VoiceClips.StopPlayback();
    }

    public override void _Process(double delta) => VoiceClips.TickPoll(delta, PollAllowed);

    // Rebuild the rows from played and waiting friend clips, newest first.
    void Rebuild()
    {
        // Calls made outside the tree, for example from SetWidth, change nothing.
        if (!IsInsideTree()) return;

        // The old count decides at the end whether the height callback fires.
        int before = _items.Count;
        _items.Clear();
        if (VoiceClips.Enabled)
        {
            for (int i = VoiceClips.Played.Count - 1; i >= 0; i--)
            {
                var p = VoiceClips.Played[i];
                // Only friend clips fetched at or after _openedAt pass.
                if (p.Clip.Context != "friend" || p.FetchedAt < _openedAt) continue;
                // A deleted clip stays only while it shows a note.
                if (VoiceClips.IsDeleted(p.Clip.ClipId) && !VoiceClips.ShowsNote(p.Clip.ClipId)) continue;
                _items.Add((p.Clip, p));
            }
            for (int i = VoiceClips.Waiting.Count - 1; i >= 0; i--)
                if (VoiceClips.Waiting[i].Context == "friend") _items.Add((VoiceClips.Waiting[i], null));
            // Sorted descending, so the newest clip is row 0; List.Sort is not stable, so clips
            // with equal times may swap.
            _items.Sort((a, b) => b.Clip.CreatedAt.CompareTo(a.Clip.CreatedAt));
        }

        // Old buttons are detached at once so their names don't clash with the new ones or turn up
        // in FindChild; QueueFree frees them later.
        foreach (var b in _buttons) { RemoveChild(b); b.QueueFree(); }
        _buttons.Clear();

        float w = Size.X;
        for (int i = 0; i < _items.Count; i++)
        {
            var (clip, played) = _items[i];
            float y = i * (RowHeight + RowGap);
            // A note has nothing to press.
            if (!VoiceClips.ShowsNote(clip.ClipId))
            {
                // A clip that is still being fetched ignores presses, so one tap cannot start a
                // second fetch.
                if (played == null)
                    Add($"VoicePlay{i}", new Rect2(0, y, w - DotsW, RowHeight),
                        () => { if (!VoiceClips.IsFetching(clip.ClipId)) VoiceClips.Play(clip); });
                else if (VoiceClips.CanReplay(played))
                    Add($"VoicePlay{i}", new Rect2(0, y, w - DotsW, RowHeight),
                        () => VoiceClips.PlayAgain(played));
                // Added after the play button, the avatar button comes later among the children
                // and takes taps first where the two overlap.
                Add($"VoiceAvatar{i}", new Rect2(AvatarLeft, y + (RowHeight - AvatarTap) / 2, AvatarTap, AvatarTap),
                    () => _openCard?.Invoke(clip.FromUserId, clip.FromUsername));
                // Only unplayed clips and played ones that can still be reported get the dots.
                if (played == null || VoiceClips.CanReport(played))
                    Add($"VoiceDots{i}", new Rect2(w - DotsW, y, DotsW, RowHeight),
                        () => { var host = FindHost(); if (host != null) VoiceClips.AskReport(host, clip); });
            }
        }

        // The minimum height lets a parent container reserve room for every row.
        CustomMinimumSize = new Vector2(0, Height);
        Size = new Vector2(w, Height);
        QueueRedraw();
        // The callback fires only when the row count changes; a same-length list with new content
        // does not call it.
        if (_items.Count != before) _heightChanged?.Invoke();
    }

    Node FindHost()
    {
        // Walks up the ancestors to the nearest BottomDrawer and falls back to the direct parent
        // when none is found.
        for (Node n = this; n != null; n = n.GetParent())
            if (n is BottomDrawer b) return b;
        return GetParent();
    }

    // An invisible button over a rect; its own style is empty, the row is drawn in _Draw.
    void Add(string name, Rect2 rect, Action pressed)
    {
        // Pass lets the button take the press while the event still reaches its parents.
        var b = new Button
        {
            Name = name,
            MouseFilter = MouseFilterEnum.Pass,
            FocusMode = FocusModeEnum.None,
            Position = rect.Position,
            Size = rect.Size
        };
        // One empty style shared by all four states makes the button draw nothing.
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            b.AddThemeStyleboxOverride(state, empty);
        b.Pressed += pressed;
        _buttons.Add(b);
        AddChild(b);
    }

    // The sheet gives the rows whatever width the content has, so rebuild when it changes.
    internal void SetWidth(float width)
    {
        // Approximate equality keeps tiny float differences from causing a rebuild.
        if (Mathf.IsEqualApprox(width, Size.X)) return;
        Size = new Vector2(width, Height);
        Rebuild();
    }

    public override void _Draw()
    {
        float w = Size.X;
        var dim = new Color(RouteStyle.TitleWarm, 1f);
        for (int i = 0; i < _items.Count; i++)
        {
            var (clip, played) = _items[i];
            float y = i * (RowHeight + RowGap);
            _box.BgColor = RouteStyle.PanelInset;
            DrawStyleBox(_box, new Rect2(0, y, w, RowHeight));

            // A note row gets only its background and the centred text: no avatar, pill or dots.
            if (VoiceClips.ShowsNote(clip.ClipId))
            {
                // The clip is gone; say so.
                LeagueArt.TextCentered(this, UiType.SemiBold, "Message deleted",
                    new Vector2(w / 2f, y + RowHeight / 2f), UiType.Body, dim);
                continue;
            }

            var avatarC = new Vector2(AvatarLeft + AvatarR, y + RowHeight / 2f);
            DrawCircle(avatarC, AvatarR, LeagueRow.AvatarColorFor(clip.FromUsername), true, -1f, antialiased: true);
            LeagueArt.TextCentered(this, UiType.Bold, LeagueRow.InitialFor(clip.FromUsername),
                avatarC, UiType.Heading, RouteStyle.PanelCream);
            // The small orange dot at the row's top-left marks a clip not yet played.
            if (played == null)
                DrawCircle(new Vector2(28f, y + 32), 8f, RouteStyle.AccentOrange,
                    true, -1f, antialiased: true);

            // With the avatar centre at x = 72, text starts at 72 + 28 + 16 = 116.
            float textX = avatarC.X + AvatarR + 16;
            float bodyW = w - DotsW;
            // The name may use the space up to the dots column less a 16-pixel margin; at w = 600
            // that is 520 - 116 - 16 = 388 pixels.
            string name = UiType.Ellipsize(UiType.Bold, clip.FromUsername, UiType.Heading, bodyW - textX - 16);
            DrawString(UiType.Bold, new Vector2(textX, y + 40), name,
                HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);

            float top = y + 74;
            string dur = VoiceClips.Duration(clip.Ms);
            float durW = UiType.Medium.GetStringSize(dur, HorizontalAlignment.Left, -1, UiType.Body).X;
            if (played == null)
            {
                var pillC = new Vector2(textX + PlayR, top);
                DrawCircle(pillC, 19.2f, RouteStyle.AccentOrange, true, -1f, antialiased: true);
                VoiceArt.DrawPlay(this, pillC, 16f, RouteStyle.PanelCream);
                float barX = pillC.X + PlayR + 8;
                // The bar runs from the pill to just before the duration text and is skipped when
                // the row is too narrow to fit it.
                float barEnd = bodyW - durW - 16;
                if (barEnd > barX) DrawRect(new Rect2(barX, top - 3, barEnd - barX, 6), new Color(dim, 0.35f));
                DrawString(UiType.Medium, new Vector2(bodyW - durW - 4, top + 7), dur,
                    HorizontalAlignment.Left, -1, UiType.Body, dim);
            }
            else if (VoiceClips.CanReplay(played))
            {
                var pillC = new Vector2(textX + PlayR, top);
                DrawCircle(pillC, 19.2f, RouteStyle.AccentOrange, true, -1f, antialiased: true);
                VoiceArt.DrawPlay(this, pillC, 16f, RouteStyle.PanelCream);
                DrawString(UiType.SemiBold, new Vector2(pillC.X + PlayR + 8, top + 7), "Play again · 1 left",
                    HorizontalAlignment.Left, -1, UiType.Body, dim);
            }
            else
            {
                // A check mark stands in for the pill when no replay is left.
                PlayerCardBody.DrawCheck(this, new Vector2(textX, top), 18f, dim, 3f);
                DrawString(UiType.SemiBold, new Vector2(textX + 28f, top + 7), "Played · " + dur,
                    HorizontalAlignment.Left, -1, UiType.Body, dim);
            }

            if (played == null || VoiceClips.CanReport(played))
                DrawDots(this, new Vector2(w - DotsW / 2f, y + RowHeight / 2f), dim);
        }
    }

    // Three dots in a row around a center point, the mark of the report button.
    internal static void DrawDots(CanvasItem ci, Vector2 center, Color color)
    {
        // Dots sit at -10, 0 and +10 pixels from the centre.
        for (int d = -1; d <= 1; d++)
            ci.DrawCircle(center + new Vector2(d * 10f, 0f), 3.5f, color, true, -1f, antialiased: true);
    }
}
