/*
 * Shows the home screen's friends card. It polls the friend list through NetworkService, parses
 * the JSON reply into FriendFace records sorted by presence, and passes them to a child
 * FriendFacesView that it positions and sizes. Inbox changes supply a pending challenge, which
 * shows a hit button over the top row that calls the join callback. UpdateShown works out what is
 * visible from whether a friend list has loaded and whether OnlineEconomy reports online, and Tick
 * rechecks this every frame. _Ready must run before SetFriends, Tick or the forwarded events,
 * because they use the view and buttons it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// Home's FRIENDS ONLINE card: avatars, presence, and a join button for a pending
// challenge. It owns the 12-second poll and lays out one FriendFacesView.
//
// No timers: _Process(delta) accumulates into a 12-second poll that fires, sends, and fires again.
public partial class FriendsStrip : Control
{
    internal const string HeaderPrefix = "FRIENDS ONLINE · ";
    internal const string EmptyLine = "Add friends to challenge them";
    internal const string AddFriendLabel = "Add a friend";
    internal const string JoinLabel = "Join";
    internal const string SeeAllLabel = "See all";
    internal const double PollSec = 12.0;

    // ±12px is a press; more is a swipe.
    internal const float Deadzone = 12f;

    internal const float Width = 672f;
    internal const float RowHeight = 56f;
    internal const float CardTop = 68f;
    internal const float CardHeight = 200f;
    /// <summary>
    /// 68 + 200 = 268 px: the challenge row area above the card plus the card itself.
    /// </summary>
    internal const float Height = CardTop + CardHeight;
    private const float HeaderBaseline = 34f;

    internal const float FacesTop = 44f;
    internal const float FacesHeight = 150f;
    internal const float Slot = 104f;
    internal const float Pad = 24f;
    internal const float AvatarR = 28f;
    internal const float FrameOuterR = 44.8f;
    internal const float AvatarCy = 45.8f;
    internal const float NameGap = 10f;
    internal const float NameTop = 102.6f;
    internal const float StatusGap = 22f;

    private const float JoinPillW = 112f;
    internal static int CountSize => UiType.Body;
    internal static int LabelSize => UiType.Caption;

    internal const float WheelStep = 56f;
    internal const float PanStep = 24f;

    private static readonly Rect2 AddFriendRect = new Rect2(196f, 180f, 280f, 64f);

    private readonly Action<FriendFace> _onFace;
    private readonly Action _onAddFriend;
    private readonly Action<InboxMessage> _onJoin;

    private FriendFacesView _view;
    private Button _rowBtn;
    private Button _addBtn;
    /// <summary>
    /// Null means no pending challenge, which hides the row button and makes it do nothing.
    /// </summary>
    private InboxMessage? _challenge;
    /// <summary>
    /// Stays false until the first successful SetFriends, so the card stays hidden while online
    /// until a friend list has arrived.
    /// </summary>
    private bool _loaded;
    private bool _shown;
    /// <summary>
    /// Set while a request waits for OnList, so Tick never starts a second poll over it.
    /// </summary>
    private bool _inFlight;
    /// <summary>
    /// Seconds since the last poll. It only grows while polling is allowed and not stale.
    /// </summary>
    private double _elapsed;
    private FriendFace[] _faces = Array.Empty<FriendFace>();
    private string _header = HeaderPrefix + "0";
    private string _count = "0";
    private string _challengeLine = "";
    /// <summary>
    /// Starts true so the first eligible Tick polls at once instead of waiting 12 seconds.
    /// </summary>
    private bool _pollStale = true;
    private bool _focused = true;

    internal FriendsStrip(Action<FriendFace> onFace, Action onAddFriend, Action<InboxMessage> onJoin)
    {
        _onFace = onFace;
        _onAddFriend = onAddFriend;
        _onJoin = onJoin;
    }

    public FriendsStrip() : this(_ => { }, () => { }, _ => { })
    {
        // Godot's parameterless construction; the callbacks do nothing.
    }

    public override void _Ready()
    {
        Name = "FriendsStrip";
        Size = new Vector2(Width, Height);
        // The control's own area passes mouse input through. Presses reach the hit buttons added
        // below.
        MouseFilter = MouseFilterEnum.Ignore;

        _view = new FriendFacesView(this)
        {
            Name = "Faces",
            Position = new Vector2(0, CardTop + FacesTop),
            Size = new Vector2(Width, FacesHeight),
        };
        AddChild(_view);

        // Covers the top 56 px strip, which sits above the card at CardTop 68.
        _rowBtn = HitButton("ChallengeRowBtn", new Rect2(0, 0, Width, RowHeight), () =>
        {
            if (_challenge is not { } a) return;
            _onJoin(a);
        });
        _addBtn = HitButton("AddFriendBtn", AddFriendRect, _onAddFriend);

        // Each subscription here is removed in _ExitTree. The first OnInboxChanged call picks up a
        // challenge that was already pending before subscribing.
        InboxClient.Changed += OnInboxChanged;
        RouteStyle.PaletteChanged += OnPaletteChanged;
        UiType.Changed += OnTextScaleChanged;
        OnInboxChanged();
        UpdateShown();
    }

    public override void _ExitTree()
    {
        InboxClient.Changed -= OnInboxChanged;
        RouteStyle.PaletteChanged -= OnPaletteChanged;
        UiType.Changed -= OnTextScaleChanged;
    }
    // The challenge line is measured and the faces are sized; re-lay both out
    // when the text scale changes.
    private void OnTextScaleChanged()
    {
        OnInboxChanged();
        // Sending the view its current faces again makes it re-measure them at the new text size.
        _view.SetFaces(_view.Faces);
    }

    // Repaint this card and the faces with the new palette.
    private void OnPaletteChanged()
    {
        QueueRedraw();
        _view.QueueRedraw();
    }

    // A flat hit button over a region of the card, hidden until UpdateShown
    // shows it. Its actions stay in-process.
    private Button HitButton(string name, Rect2 rect, Action pressed)
    {
        var b = new Button
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
            FocusMode = FocusModeEnum.None,
            Visible = false,
        };
        var empty = new StyleBoxEmpty();
        // The same empty style box covers every state, so the button draws nothing and acts only
        // as a hit area.
        foreach (string estate in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(estate, empty);
        b.Pressed += () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            pressed();
        };
        AddChild(b);
        return b;
    }

    // --- The endpoint -------------------------------------------------------

    // Parses the friend_list response. null means the response was not
    // understood; an empty array is a valid answer.
    internal static List<FriendFace>? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Anything other than an object with a "friends" array counts as not understood.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("friends", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return null;

            var list = new List<FriendFace>();
            foreach (var o in arr.EnumerateArray())
            {
                // Entries that are not objects, or that have no user_id string or an empty one,
                // are dropped without failing the whole parse.
                if (o.ValueKind != JsonValueKind.Object) continue;
                string id = Str(o, "user_id");
                if (id == null || id.Length == 0) continue;
                var (size, bg) = AvatarArt.ParseServerValue(Str(o, "avatar_url"));
                // The level must be a JSON number that fits an int. It is clamped to 0..100000, so
                // 250000 becomes 100000 and -3 becomes 0. A value like 12.5 fails TryGetInt32 and
                // becomes 0.
                int lv = o.TryGetProperty("level", out var l) && l.ValueKind == JsonValueKind.Number
                    && l.TryGetInt32(out int n) ? Math.Clamp(n, 0, 100000) : 0;
                list.Add(new FriendFace(id, Str(o, "username") ?? "", size, bg,
                    Bool(o, "online"), lv, Bool(o, "in_duel")));
            }
            return Sort(list);
        }
        catch (JsonException) { return null; }   // not JSON
    }

    // Online first, then busy, then away.
    internal static List<FriendFace> Sort(IEnumerable<FriendFace> faces)
        => faces.OrderBy(f => !f.Online ? 2 : f.Busy ? 1 : 0).ToList();

    /// <summary>
    /// Returns null when the property is missing or not a string. Bool is true only for a JSON
    /// true, so "true" as a string or 1 counts as false.
    /// </summary>
    private static string Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static bool Bool(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // --- Render -------------------------------------------------------------

    internal void SetFriends(IReadOnlyList<FriendFace> faces)
    {
        // The array is copied, so later changes to the caller's list do not reach the card.
        _faces = faces.ToArray();
        // Busy friends count as online here. For example, 3 online (one of them in a duel) out of
        // 5 gives "FRIENDS ONLINE · 3".
        _count = _faces.Count(f => f.Online).ToString();
        _header = HeaderPrefix + _count;
        _loaded = true;
        _view.SetFaces(_faces);
        UpdateShown();
    }

    // The pending challenge can appear or drain; refresh the row either way.
    private void OnInboxChanged()
    {
        _challenge = InboxClient.PendingChallenge;
        // The line is cut to fit 504 px at Body size in SemiBold.
        _challengeLine = _challenge is { } a
            ? UiType.Ellipsize(UiType.SemiBold, InboxClient.ChallengeLine(a), UiType.Body, 504f)
            : "";
        UpdateShown();
    }

    private void UpdateShown()
    {
        // The faces view needs the card shown and at least one face. The add button needs the card
        // shown and no faces. The challenge row needs only online plus a challenge, so it can
        // appear before any friend list has loaded.
        _shown = _loaded && OnlineEconomy.IsOnline;
        _view.Visible = _shown && _faces.Length > 0;
        _addBtn.Visible = _shown && _faces.Length == 0;
        _rowBtn.Visible = OnlineEconomy.IsOnline && _challenge is not null;
        QueueRedraw();
    }

    // --- Polling ------------------------------------------------------------

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut) _focused = false;
        else if (what == NotificationApplicationFocusIn) _focused = true;
    }

    public override void _Process(double delta) => Tick(delta);

    // Split out of _Process so a test can drive it. Not a timer: a variable-dt
    // interval that resets to zero rather than busy-firing after a late queue.
    internal void Tick(double delta)
    {
        // Catch up with presence and inbox changes without waiting for the
        // next friend poll.
        if (_shown != (_loaded && OnlineEconomy.IsOnline)
            || _rowBtn.Visible != (OnlineEconomy.IsOnline && _challenge is not null))
            UpdateShown();

        if (!IsVisibleInTree() || !_focused || !OnlineEconomy.IsOnline || FriendsDrawer.OpenCount > 0)
        {
            _pollStale = true;   // One refresh when the card comes back, not many.
            return;
        }
        // A stale flag polls immediately. Otherwise short-circuiting means _elapsed accumulates
        // only here. Poll resets it to zero, so a single 30-second frame triggers one poll, not
        // two.
        if (_inFlight || (!_pollStale && (_elapsed += delta) < PollSec)) return;
        Poll();
    }

    private void Poll()
    {
        _elapsed = 0;
        _pollStale = false;
        _inFlight = true;
        // Counts attempts, including ones TryFriendList did not accept.
        PollsSent++;
        // A missing service or a refused request clears _inFlight. Because _elapsed was already
        // reset, the next try comes after another 12 seconds.
        if (NetworkService.Instance?.TryFriendList(OnList) != true) _inFlight = false;
    }

    private void OnList(NakamaResponse response)
    {
        _inFlight = false;
        // The reply can arrive after this node has been freed.
        if (!GodotObject.IsInstanceValid(this)) return;
        // A failed request or an unparsable body falls through, so the previous faces and header
        // stay as they were.
        if (response.Ok && Parse(response.Body) is { } faces)
        {
            SetFriends(faces);
            return;
        }
        // Keep the last good card; a cancelled request is not worth a warning.
        if (response.Failure != NakamaFailure.Cancelled)
            GD.PushWarning($"FriendsStrip: friend_list unavailable ({response.Failure}): {response.Body}");
    }

    // --- Draw ---------------------------------------------------------------

    private readonly StyleBoxFlat _box = new();

    private void Box(Rect2 r, Color c, int radius)
    {
        _box.BgColor = c;
        _box.SetCornerRadiusAll(radius);
        DrawStyleBox(_box, r);
    }

    private void DrawCenteredText(string text, Rect2 r, Font font, int size, Color color)
    {
        // Centres horizontally by measured width. The baseline sits at the vertical middle plus a
        // third of the font size, so size 24 in a rect from y 0 to 60 draws at y 38.
        float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        DrawString(font, new Vector2(r.Position.X + (r.Size.X - w) / 2f,
            r.Position.Y + r.Size.Y / 2f + size / 3f),
            text, HorizontalAlignment.Left, -1, size, color);
    }

    // --- Taps ---------------------------------------------------------------

    internal void TapFace(FriendFace face)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        _onFace(face);
    }

    internal void TapSeeAll()
    {
        // Opens the drawer on the parent. While any drawer is open, Tick pauses polling and marks
        // it stale.
        if (GetParent() is { } host) FriendsDrawer.Open(host);
    }

    /// <summary>
    /// Forwards to the view's event, so subscribing before _Ready creates the view would fail.
    /// </summary>
    internal event Action<FriendFacesView, FriendFace, Rect2> FaceMeasured
    {
        add => _view.FaceMeasured += value;
        remove => _view.FaceMeasured -= value;
    }
    internal event Action EmptyActionMeasured
    {
        add => _view.EmptyActionMeasured += value;
        remove => _view.EmptyActionMeasured -= value;
    }

    // --- Test seams ---------------------------------------------------------

    internal static int PollsSent { get; private set; }
    internal static void ResetPollsForTest() => PollsSent = 0;
    internal FriendFacesView View => _view;
    internal IReadOnlyList<FriendFace> Faces => _faces;
    internal string HeaderText => _header;
    internal bool CardShown => _shown;
    internal bool ShowsEmpty => _shown && _faces.Length == 0;
    internal bool ChallengeRowShown => _rowBtn.Visible;

    /// <summary>
    /// Emitting Pressed runs the same handler as a real press, including the sound.
    /// </summary>
    internal void PressChallengeRowForTest()
        => _rowBtn.EmitSignal(BaseButton.SignalName.Pressed);
    internal void PressAddFriendForTest() => _addBtn.EmitSignal(BaseButton.SignalName.Pressed);
    internal void SetFocusedForTest(bool focused) => _focused = focused;
}
