using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>Waiting on the matchmaking server: a pulsing ring around your own avatar, a live clock and the
/// one thing the brief wants in this phase — a clear way out. When the match is found it morphs in place
/// into the two avatars side by side, so the same surface covers the whole “looking” beat of a match. All
/// text is drawn straight onto the view; backdrop and mat belong to the parent.</summary>
internal partial class ArenaMatchSearchView : Control
{
    internal const string LookingText = "Looking for a player…";
    internal const string FoundText = "Match found";
    internal const string CancelText = "Cancel";
    internal const string CancellingText = "Cancelling…";

    /// <summary>Where the pulsing ring and the two avatars sit vertically — owned here, and overflowing
    /// onto the cancel button or the backdrop would mean a layout bug, not a cosmetic one.</summary>
    internal const float RingCenterY = 480f;
    private const float AvatarSize = 128f;
    private const float FoundAvatarSize = 148f;
    private const float FoundCenterGap = 120f;

    /// <summary>
    /// Holds the strings for 0:00 through 9:59, built on first use; longer waits are formatted
    /// fresh on every call.
    /// </summary>
    private static readonly string[] ClockCache = new string[600];

    private double _elapsed;
    /// <summary>
    /// Starts at -1 so the first frame always formats and draws the clock, even at second 0.
    /// </summary>
    private int _shownSecond = -1;
    private string _clock = "0:00";
    private bool _cancelling;

    private bool _found;
    private string _name = "";
    private string _country;
    private string _tierText = "";
    private Color _tierColor;
    private int _theirAvatar, _theirFrame;
    private PulseRing _ring;

    /// <summary>
    /// A 280×80 pill centred horizontally; for a width of 1080 its left edge is at 400.
    /// </summary>
    internal static Rect2 CancelRect(float width) => new((width - 280f) / 2f, 900f, 280f, 80f);
    internal string ClockText => _clock;
    internal bool IsFound => _found;
    internal PulseRing RingForTest => _ring;

    public ArenaMatchSearchView()
    {
        MouseFilter = MouseFilterEnum.Ignore; // the results panel's bottoms span into this strip
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public override void _Ready()
    {
        // The ring is a child so its per-frame redraws do not redraw the clock and the cancel
        // button.
        _ring = new PulseRing { Position = new Vector2(Size.X / 2f, RingCenterY) };
        AddChild(_ring);
        // Keeps the ring centred horizontally and on RingCenterY whenever the view changes size.
        Resized += () => _ring.Position = new Vector2(Size.X / 2f, RingCenterY);
        Resized += QueueRedraw;
    }

    internal static string FormatClock(int seconds)
    {
        // Negative input shows as 0:00 rather than indexing before the cache.
        seconds = Mathf.Max(0, seconds);
        // For example, 600 seconds falls outside the cache and formats as "10:00".
        if (seconds >= ClockCache.Length) return $"{seconds / 60}:{seconds % 60:00}";
        // The ref lets the ??= below store the newly built string into the cache slot itself.
        ref string cached = ref ClockCache[seconds];
        return cached ??= $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>Syncs the displayed clock to the server's authoritative <c>waitingSeconds</c>. Only ever
    /// moves the clock forward — a late or repeated response must not set the player back to 0:01.</summary>
    internal void Sync(int serverSeconds)
    {
        // Raises the clock only; a lower or equal server value leaves it untouched, and the
        // fraction already counted locally is kept.
        if (serverSeconds > _elapsed) _elapsed = serverSeconds;
    }

    internal void SetCancelling(bool cancelling)
    {
        _cancelling = cancelling;
        QueueRedraw();
    }

    /// <summary>Match found: the ring, the waiting label and the clock give way to the two avatars, the
    /// opponent's name, country and league tier — a found match is a "who"-moment, not a "how long" one.
    /// The cancel button goes too — the deal is done, and a cancel now would race the very lock it asked
    /// for.</summary>
    internal void ShowFound(string name, string avatarUrl, string country, string tier)
    {
        _found = true;
        _name = name;
        _country = country;
        (_theirAvatar, _theirFrame) = AvatarArt.ParseServerValue(avatarUrl);
        // A null or empty tier skips parsing, leaving no tier line and the warm title colour as
        // the accent.
        LeagueTier? parsed = string.IsNullOrEmpty(tier) ? null : LiveLeague.ParseTier(tier);
        // A tier with no display name falls back to an empty string, which DrawFound takes as
        // "draw no tier line".
        _tierText = (parsed.HasValue ? LeagueTierInfo.DisplayName(parsed.Value) : null) ?? "";
        _tierColor = parsed.HasValue ? LeagueTierInfo.AccentColor(parsed.Value) : RouteStyle.TitleWarm;
        // Hiding the ring also stops its _Process, which checks IsVisibleInTree.
        _ring.Visible = false;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Once found, the clock freezes at its last value, and a hidden view does not count time.
        if (_found || !IsVisibleInTree()) return;
        _elapsed += delta;
        int second = (int)_elapsed;
        // Redraws only when the whole second changes, not every frame.
        if (second == _shownSecond) return;
        _shownSecond = second;
        _clock = FormatClock(second);
        QueueRedraw();
    }

    /// <summary>The pulse of rings behind the avatar — separate child so it keeps its own
    /// <c>QueueRedraw()</c> at 60 fps without dragging the clock and the cancel button along with it.</summary>
    internal partial class PulseRing : Control
    {
        internal const double PeriodSeconds = 2.4;
        private const float InnerRadius = 76f;
        private const float OuterRadius = 170f;
        private const int Rings = 3;
        private double _time;

        public PulseRing() => MouseFilter = MouseFilterEnum.Ignore;

        internal double Elapsed => _time; // test seam — advanced by _Process in real life, NOT by tests

        public override void _Process(double delta)
        {
            // With reduced motion the time stops advancing and no per-frame redraw is queued;
            // _Draw shows one static ring.
            if (!IsVisibleInTree() || MotionSettings.ReducedMotion) return;
            _time += delta;
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (MotionSettings.ReducedMotion)
            {
                // The static ring sits halfway between the inner and outer radius: (76 + 170) / 2
                // = 123.
                DrawArc(Vector2.Zero, (InnerRadius + OuterRadius) / 2f, 0f, Mathf.Tau, 64,
                    new Color(RouteStyle.AccentPurple, 0.25f), 4f, true);
                return;
            }
            double phase = _time / PeriodSeconds;
            for (int i = 0; i < Rings; i++)
            {
                // Each ring is offset by a third of a period, so the three are always evenly
                // spread; at phase 0 they sit at t = 0, 0.333 and 0.667.
                float t = (float)((phase + i / (double)Rings) % 1.0);
                // With t = 0.5, eased = 0.75, so the ring is already three quarters of the way out
                // at half its life.
                float eased = 1f - (1f - t) * (1f - t); // expand quickly, drag the tail
                float r = InnerRadius + (OuterRadius - InnerRadius) * eased;
                // Alpha falls from 0.4 to 0 as the ring grows, so the wrap from outer back to
                // inner radius happens while it is invisible.
                DrawArc(Vector2.Zero, r, 0f, Mathf.Tau, 64, new Color(RouteStyle.AccentPurple, 0.4f * (1f - t)), 4f, true);
            }
        }
    }

    public override void _Draw()
    {
        float cx = Size.X / 2f;
        UserSettings cfg = UserSettings.Instance;
        int myAvatar = cfg?.AvatarId ?? 0;
        int myFrame = cfg?.FrameId ?? 0;
        if (_found) { DrawFound(cx, myAvatar, myFrame); return; }

        // Your own avatar — the ring pulses behind it, the brief's “small VS screen” emptied of its second half.
        Rect2 mine = new(cx - AvatarSize / 2f, 416f, AvatarSize, AvatarSize);
        AvatarArt.DrawFramed(this, myAvatar, myFrame, mine);

        DrawCentered(LookingText, UiType.SemiBold, UiType.Heading, 700f, RouteStyle.TextDark);
        DrawCentered(_clock, UiType.Bold, UiType.Display, 800f, RouteStyle.AccentPurple);

        Rect2 cancel = CancelRect(Size.X);
        // A corner radius of half the height rounds the ends into a pill.
        CanvasDrawing.DrawRoundedFlatRect(this, cancel, RouteStyle.PanelInset, cancel.Size.Y / 2f);
        string label = _cancelling ? CancellingText : CancelText;
        Vector2 ts = UiType.Bold.GetStringSize(label, HorizontalAlignment.Left, -1, UiType.Title);
        DrawString(UiType.Bold,
            new Vector2(cancel.Position.X + (cancel.Size.X - ts.X) / 2f,
                cancel.Position.Y + cancel.Size.Y / 2f + UiType.Title / 3f),
            label, HorizontalAlignment.Left, -1, UiType.Title, new Color(RouteStyle.TextDark, _cancelling ? 0.5f : 1f));
    }

    /// <summary>Match found: both combatants face each other across a small gap; the opponent's name,
    /// league tier and country flag under them. The ring is hidden (see <see cref="ShowFound"/>)
    /// so this is a still image, drawn once on top of nothing.</summary>
    private void DrawFound(float cx, int myAvatar, int myFrame)
    {
        // 406 + 148 / 2 = 480, matching RingCenterY.
        const float y = 406f; // avatar top so its center lands on RingCenterY — unchanged from the
                              // searching layout, which was placed by hand against the same constant
        Rect2 mine = new(cx - FoundCenterGap - FoundAvatarSize / 2f, y, FoundAvatarSize, FoundAvatarSize);
        Rect2 theirs = new(cx + FoundCenterGap - FoundAvatarSize / 2f, y, FoundAvatarSize, FoundAvatarSize);
        AvatarArt.DrawFramed(this, myAvatar, myFrame, mine);
        AvatarArt.DrawFramed(this, _theirAvatar, _theirFrame, theirs);

        DrawCentered("vs", UiType.SemiBold, UiType.Heading, 492f, RouteStyle.TitleWarm);
        DrawCentered(FoundText, UiType.Bold, UiType.Display, 650f, RouteStyle.AccentPurple);
        DrawCentered(_name, UiType.SemiBold, UiType.Heading, 730f, RouteStyle.TextDark);
        if (_tierText.Length > 0) DrawCentered(_tierText, UiType.Medium, UiType.Body, 776f, _tierColor);
        Texture2D flag = ArenaRoundResultPanel.FlagTexture(_country);
        // A 34.67×26 flag centred on cx; nothing is drawn when no texture exists for the country.
        if (flag != null) CanvasDrawing.DrawRoundedTexturedRect(this, new Rect2(cx - 17.333334f, 796f, 34.666668f, 26f), flag, 4f);
    }

    private void DrawCentered(string text, Font font, int fontSize, float baselineY, Color color)
    {
        Vector2 w = font.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize);
        DrawString(font, new Vector2((Size.X - w.X) / 2f, baselineY), text, HorizontalAlignment.Left, -1, fontSize, color);
    }
}
