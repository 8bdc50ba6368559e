using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// One popup for the whole profile tap -- name, friends, streak, league, theme, network,
// sync, and the edit affordance -- instead of five separate overlays stacked behind a
// wordmark. A headline stat buried as one chip of six is a stat nobody sees.
//
// Lives in the scene tree -- a child of the home screen, whose fixed wordmark stays up --
// not on a CanvasLayer, so it moves with the screen: a slow swipe shows it mid-drag and a
// fast one flicks it off together (Scenes says why every overlay must do this).
public partial class ProfilePopup : Control
{
    public float AnchorX { get; set; } = 600f;

    // The open popup, or null. Its own scrim covers the screen, so the profile tap cannot
    // still be listening underneath (that second listener was the toggle-closed bug).
    private static ProfilePopup _open;

    // Swallows input across the whole card. The card's row buttons stop exactly where the
    // card ends, so the stretch between them and the rounded bottom edge falls through to
    // the scrim and dismisses the popup from zones players read as part of it.
    private Control _cardBlocker;

    /// <summary>
    /// Null once the popup is freed or queued for deletion, so a popup already closing never counts
    /// as open and the next Toggle builds a fresh one instead of closing a dying one.
    /// </summary>
    internal static ProfilePopup Open
    {
        get
        {
            var valid = _open != null && GodotObject.IsInstanceValid(_open) && !_open.IsQueuedForDeletion();
            return valid ? _open : null;
        }
    }

    public static void Toggle(Node parent, float anchorX)
    {
        // A second tap closes rather than stacking another popup; the tap after that opens a new
        // one with the new anchor.
        if (Open is { } open) { open.Close(); return; }
        _open = new ProfilePopup { AnchorX = anchorX };
        parent.AddChild(_open);
    }

    private bool _restoreWordmark;
    private bool _dismissed;

    public override void _Ready()
    {
        Name = "ProfilePopup";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Remembered before hiding, so Close only brings the wordmark back if it was showing when
        // the popup opened.
        _restoreWordmark = SceneTransition.Instance.FixedWordmarkVisible;
        SceneTransition.Instance.HideFixedWordmark(this);
        // Added first so it sits lowest among the children: the card blocker and every row button
        // added after it draw above and take the press before the scrim does.
        AddButton("Scrim", Close);
        // Added after the scrim and before the row buttons, so taps on the card's gaps stop here
        // while the row buttons above it still get theirs.
        _cardBlocker = new Control { Name = "CardBlocker", MouseFilter = MouseFilterEnum.Stop };
        AddChild(_cardBlocker);
        AddButton("EditNameBtn", EditName);
        AddButton("RetryBtn", () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            NetworkService.Instance.TrySignIn();
        });
        AddButton("InboxBtn", OpenInbox);
        AddButton("FriendsBtn", OpenFriends);
        AddButton("LeagueBtn", OpenLeague);
        AddButton("ThemeToggleBtn", ToggleTheme);
        AddButton("VoiceToggleBtn", ToggleVoice);
        AddButton("StreakBtn", OpenStreak);
        // Each subscription here has a matching removal in _ExitTree; a handler left on these
        // events would call Refresh on a freed node.
        NetworkService.Instance.OnlineStateChanged += Refresh;
        UserSettings.Instance.OnlineEnabledChanged += Refresh;
        OnlineRuns.QueueChanged += Refresh;
        InboxClient.Changed += Refresh;
        FriendsDrawer.KnownChanged += Refresh;
        VoiceClips.Changed += Refresh;
        VoiceClips.LoadPref();
        // Fetch the roster now so the online count is there the moment the card opens.
        FriendsDrawer.Fetch();
        // Rows are laid out from the current width, so a resize must re-place every button over
        // its row.
        Resized += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        NetworkService.Instance.OnlineStateChanged -= Refresh;
        UserSettings.Instance.OnlineEnabledChanged -= Refresh;
        OnlineRuns.QueueChanged -= Refresh;
        InboxClient.Changed -= Refresh;
        FriendsDrawer.KnownChanged -= Refresh;
        VoiceClips.Changed -= Refresh;
    }

    private readonly System.Collections.Generic.Dictionary<string, Button> _buttons = new();

    private void AddButton(string name, System.Action onPressed)
    {
        var button = new Button { Name = name };
        // Buttons always draw some stylebox -- the theme default at best -- so the chrome
        // comes off here or an invisible row still paints a grey tap target.
        var flat = new StyleBoxEmpty();
        foreach (var box in new[] { "normal", "hover", "pressed", "focus" })
        {
            button.AddThemeStyleboxOverride(box, flat);
        }
        // Only the scrim fills the view. Every other button is sized over its row in
        // Refresh -- see RowRect there.
        if (name == "Scrim") button.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        button.Pressed += onPressed;
        AddChild(button);
        _buttons[name] = button;
    }

    internal void Close()
    {
        // Guards against a second close, such as Escape right after a row tap, playing the sound
        // twice and showing the wordmark twice.
        if (_dismissed) return;
        _dismissed = true;
        AudioManager.Instance?.PlaySfx("ui_open");
        if (_restoreWordmark) SceneTransition.Instance.ShowFixedWordmark();
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Close on the initial ESC press only. Escape handlers must bail on echo:
        // auto-repeat outlasts the keypress and would close whatever opened after it.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            Close();
            // Marked handled so the same Escape press does not also reach a screen underneath.
            GetViewport().SetInputAsHandled();
        }
    }

    private static bool OnlineOn => UserSettings.Instance.OnlineEnabled;

    // Every consumer -- CardRect, the buttons, the drawing -- reads the one list Rows()
    // builds, so adding or hiding a row cannot leave a button aimed at space that now
    // holds something else.
    private enum Row { Name, Streak, Status, League, Inbox, Friends, Theme, Voice, VoiceNote, Sync }

    // The rows, top to bottom.
    private static System.Collections.Generic.List<Row> Rows()
    {
        var rows = new System.Collections.Generic.List<Row> { Row.Name };
        // With no network service yet, the state counts as Unavailable, so the status row shows
        // when the online switch is on.
        var state = NetworkService.Instance?.State ?? OnlineState.Unavailable;
        // Online, or with the switch off, the status row has nothing to say.
        if (OnlineOn && state != OnlineState.Disabled && state != OnlineState.Online) rows.Add(Row.Status);
        rows.Add(Row.Inbox);
        rows.Add(Row.Friends);
        rows.Add(Row.League);
        rows.Add(Row.Theme);
        rows.Add(Row.Voice);
        // The note row appears only while there is a microphone message to show.
        if (VoiceClips.MicNote.Length > 0) rows.Add(Row.VoiceNote);
        // The sync row appears only while runs are queued; at zero it is left out rather than
        // shown empty.
        if (OnlineRuns.PendingRunCount > 0) rows.Add(Row.Sync);
        rows.Add(Row.Streak);
        return rows;
    }

    internal static string RowOrderForTest => string.Join(",", Rows());

    private const float CardWidth = 420f;
    private const float RowH = 72f;
    private const float Pad = 12f;
    private const float EdgeMargin = 24f;
    private const float CardTopY = 115.5f;
    private const float CardRadius = 24f;
    /// <summary>
    /// Before the first layout Size is zero, so 720 stands in as the width until a real size
    /// arrives.
    /// </summary>
    private float ViewWidth => Size.X > 0f ? Size.X : 720f;

    internal Rect2 CardRect()
    {
        float cardW = CardWidth;
        // The card's right edge sits 60 right of the anchor, then is clamped 24 in from each edge.
        // With AnchorX 600 on a 720-wide view: 600 + 60 - 420 = 240, inside 24..276, so X = 240.
        return new Rect2(Mathf.Clamp(AnchorX + 60f - CardWidth, EdgeMargin, ViewWidth - EdgeMargin - cardW),
            CardTopY, cardW, 24f + Rows().Count * RowH);
    }

    // Each button sits over exactly its own row; a shared full-card box would let the name
    // editor open from anywhere on the card.
    private Rect2 RowRect(Row row)
    {
        Rect2 card = CardRect();
        // A row not in the list gives -1, so its rect lands one row above the first row; callers
        // check Rows().Contains before using Status, VoiceNote or Sync.
        int i = Rows().IndexOf(row);
        return new Rect2(card.Position.X, card.Position.Y + Pad + i * RowH, card.Size.X, RowH);
    }

    private Rect2 RetryRect()
    {
        Rect2 row = RowRect(Row.Status);
        // Right-aligned 20 in from the row's end, 128 wide and 44 tall, starting 14 below the row
        // top, which centres it in the 72-high row: 14 + 44 + 14 = 72.
        return new Rect2(row.End.X - 20f - 128f, row.Position.Y + 14f, 128f, 44f);
    }

    private void Place(string name, Rect2 rect, bool visible = true)
    {
        var button = _buttons[name];
        button.Position = rect.Position;
        button.Size = rect.Size;
        button.Visible = visible;
    }

    private void Refresh()
    {
        // Events can fire after the node leaves the tree, between QueueFree and _ExitTree; layout
        // then has nothing to place.
        if (!IsInsideTree()) return;
        var card = CardRect();
        _cardBlocker.Position = card.Position;
        _cardBlocker.Size = card.Size;
        Place("EditNameBtn", RowRect(Row.Name));
        // When there is no status row the button gets an empty rect and is hidden, so it never
        // lands over another row's space.
        Place("RetryBtn", Rows().Contains(Row.Status) ? RetryRect() : default, ShowsRetry);
        Place("InboxBtn", RowRect(Row.Inbox));
        Place("FriendsBtn", RowRect(Row.Friends));
        // Cached here so drawing and FriendsOnlineText read the same string between refreshes.
        _friendsOnline = FriendsOnlineLine(OnlineEconomy.IsOnline, FriendsDrawer.OnlineCount);
        Place("StreakBtn", RowRect(Row.Streak));
        Place("LeagueBtn", RowRect(Row.League));
        Place("ThemeToggleBtn", RowRect(Row.Theme));
        Place("VoiceToggleBtn", RowRect(Row.Voice));
        QueueRedraw();
    }

    /// <summary>
    /// Retry is offered only when offline for a reason other than a config refusal, which a retry
    /// would not change.
    /// </summary>
    private static bool ShowsRetry => OnlineOn
        && NetworkService.Instance.State == OnlineState.Offline
        && !NetworkService.Instance.ConfigRefused;

    // What the account row says.
    internal static string StatusText(bool onlineEnabled, OnlineState state, string username,
        string configRefusal = null)
    {
        // The switch's own name for the state: "offline" would read like a failed
        // connection, not the choice.
        if (!onlineEnabled || state == OnlineState.Disabled) return "Online features are off";
        return state switch
        {
            OnlineState.Offline when configRefusal != null => "Offline · " + configRefusal,
            OnlineState.Connecting => "Connecting…",
            _ => "Offline",
        };
    }

    private void EditName()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        AddChild(new EditProfileScreen());
    }

    private void OpenStreak()
    {
        // Parent captured before Close() queues us away -- a queued node has no parent.
        var parent = GetParent();
        Close();
        var progress = Progress.Instance;
        // Runs after Close, so the sheet is added to the home screen and not under a popup that is
        // already queued away.
        StreakSheet.Open(parent, progress.StreakCurrent, progress.StreakBest, HomeScreen.DailyStreakBonusToday());
    }

    private void OpenLeague()
    {
        // Route through the home screen that owns the league screen, first leaving the
        // lobby or closing the settings panel this popup was opened from.
        var opener = GetParent();
        // Not GetParent().GetParent(): the lobby and settings sit deeper, with
        // HomeScreen further up, so walk up until it turns up.
        HomeScreen home = null;
        // Starts at the opener itself, so when the popup sits directly under HomeScreen that
        // screen is found on the first step.
        for (var node = opener; node != null && home == null; node = node.GetParent()) home = node as HomeScreen;
        Close();
        // With no home screen there is nothing to route through, and from the league screen itself
        // reopening it would do nothing, so the popup just closes.
        if (home == null || opener is LeagueScreen) return;
        switch (opener)
        {
            // The lobby opens the league only once it has finished leaving, so the two screens are
            // never up at once.
            case ArenaLobbyScreen lobby: lobby.LeaveThen(home.OpenLeague); break;
            case SettingsPanel panel:
                panel.Close();
                home.OpenLeague();
                break;
            default: home.OpenLeague(); break;
        }
    }

    private void OpenInbox()
    {
        var parent = GetParent();
        Close();
        InboxDrawer.Open(parent);
    }

    private void OpenFriends()
    {
        var parent = GetParent();
        Close();
        FriendsDrawer.Open(parent);
    }

    private void ToggleTheme()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // The palette is applied before it is saved, so the redraw that follows already uses the
        // new colours.
        bool dark = !RouteStyle.IsDark;
        RouteStyle.ApplyPalette(dark);
        UserSettings.Instance.SetDarkModeEnabled(dark);
        Platform.AppIcon.OnThemeChanged();
    }

    private void ToggleVoice()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        VoiceClips.FlipSwitch();
    }

    public override void _Process(double delta)
    {
        // Only while visible: a hidden popup must not keep the render loop alive.
        // Redraw only while the avatar or its frame is animating.
        if (IsVisibleInTree() && (ProfileAvatar.Animating || AvatarFrames.Animates(AvatarFrames.Equipped, AvatarSize)))
        {
            QueueRedraw();
        }
    }

    // "1 run waiting to sync", plural handled; empty when nothing is waiting.
    internal static string SyncLine(int runs) =>
        runs <= 0 ? "" : $"{runs} {(runs == 1 ? "run" : "runs")} waiting to sync";

    internal string FriendsOnlineText => _friendsOnline;
    private string _friendsOnline = "";

    // Zero is not said: the line only shows who is there.
    internal static string FriendsOnlineLine(bool online, int count) =>
        online && count > 0 ? $"{count} online" : "";

    // The day count at the right of the streak row; the flame is drawn on its own at the
    // left, never in the label itself.
    internal static string StreakLine(int days) => $"{days} {(days == 1 ? "day" : "days")}";

    internal const string ThemeLabel = "Dark Mode";
    internal const string InboxLabel = "Inbox";
    internal const string InboxIcon = "mail";
    internal const string FriendsLabel = "Friends";
    internal const string FriendsIcon = "users";
    private const float PillHeight = 36f;
    internal const float NameTextX = 84f;
    private const float AvatarSize = 48f;

    public override void _Draw()
    {
        // Dim backdrop over the whole view, drawn under the card; the scrim button sits on the
        // same area but paints nothing.
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.0f, 0.0f, 0.0f, 0.12f));
        DrawMainCard();
    }

    private void DrawMainCard()
    {
        var card = CardRect();
        CanvasDrawing.DrawRoundedFlatRect(this, card, RouteStyle.PanelCream, CardRadius);
        var network = NetworkService.Instance;

        // The whole header row opens the editor, not just the text.
        var nameRow = RowRect(Row.Name);
        var portraitRect = new Rect2(nameRow.Position.X + 44f - AvatarSize / 2f,
            nameRow.GetCenter().Y - AvatarSize / 2f, AvatarSize, AvatarSize);
        AvatarArt.DrawFramed(this, UserSettings.Instance?.AvatarId ?? 0,
            AvatarFrames.Equipped, portraitRect);
        AvatarArt.DrawRing(this, portraitRect, new Color(RouteStyle.TitleWarm, 0.35f), 2, 12f);
        string username = network.Username.Length > 0 ? network.Username : "No username yet";
        // Space is held back on the right so a long name clips before it reaches the Edit label.
        DrawRowText(nameRow, NameTextX, username, UiType.Heading, RouteStyle.TextDark, NameRightReserve);
        ProfileAvatar.DrawPresenceDot(this, new Vector2(
            NameDotX(nameRow,
                UiType.SemiBold.GetStringSize(username, HorizontalAlignment.Left, -1, UiType.Heading).X),
            nameRow.GetCenter().Y), RouteStyle.PanelCream);
        DrawRightText(nameRow, "Edit", RouteStyle.AccentOrange);

        // Streak row: the flame is lit while the streak is alive.
        var streakRow = RowRect(Row.Streak);
        int liveStreak = Progress.Instance.StreakCurrent;
        // Drawn lit only while the streak is above zero; at zero the count also falls back to the
        // muted colour.
        StreakFlame.DrawFlame(this, new Vector2(streakRow.Position.X + 20f + 24f, streakRow.GetCenter().Y), 50f, liveStreak > 0, 0.0);
        DrawRowText(streakRow, NameTextX, "Streak", UiType.Body, RouteStyle.TextDark, 130f);
        DrawRightText(streakRow, StreakLine(liveStreak), liveStreak > 0 ? RouteStyle.AccentOrange : RouteStyle.TitleWarm, 60f);
        CanvasDrawing.DrawChevronRight(this, new Vector2(streakRow.End.X - 40f, streakRow.GetCenter().Y), RouteStyle.TitleWarm);

        if (Rows().Contains(Row.Status))
        {
            var status = RowRect(Row.Status);
            DrawRowText(status, NameTextX, StatusText(OnlineOn, network.State, network.Username, network.ConfigRefusal),
                UiType.Body, RouteStyle.TitleWarm, ShowsRetry ? 168f : 24f);

            if (ShowsRetry)
            {
                var retry = RetryRect();
                CanvasDrawing.DrawRoundedFlatRect(this, retry, RouteStyle.AccentOrange, retry.Size.Y / 2f);
                DrawCentered(retry, "Retry now", UiType.Body, RouteStyle.PanelCream);
            }
        }

        var inboxRow = RowRect(Row.Inbox);
        Icons.Draw(this, InboxIcon, new Vector2(inboxRow.Position.X + 20f + 24f, inboxRow.GetCenter().Y), 50f, RouteStyle.TitleWarm);
        DrawRowText(inboxRow, NameTextX, InboxLabel, UiType.Body, RouteStyle.TextDark);
        DrawUnreadPill(inboxRow);
        CanvasDrawing.DrawChevronRight(this, new Vector2(inboxRow.End.X - 40f, inboxRow.GetCenter().Y), RouteStyle.TitleWarm);

        var friendsRow = RowRect(Row.Friends);
        Icons.Draw(this, FriendsIcon, new Vector2(friendsRow.Position.X + 20f + 24f, friendsRow.GetCenter().Y), 50f, RouteStyle.TitleWarm);
        DrawRowText(friendsRow, NameTextX,
            FriendsLabel, UiType.Body, RouteStyle.TextDark);
        // The green dot the Friends button wears, here too -- but the count already
        // reads "N online", so the dot rings the count without its own green fill
        // rather than landing a green dot directly against green numbers. Drawn
        // left of the text, which sits just before the chevron.
        var onlineText = _friendsOnline;
        if (onlineText.Length > 0)
        {
            float countW = UiType.SemiBold.GetStringSize(onlineText, HorizontalAlignment.Left, -1, UiType.Body).X;
            DrawRightText(friendsRow, onlineText, OnlineDot.Green, 60f);
            // The dot's x is measured from the count's own width: 60 inset, the text, then 16
            // further left, so it tracks the length of "N online".
            OnlineDot.Draw(this, new Vector2(friendsRow.End.X - 60f - countW - 16f, friendsRow.GetCenter().Y),
                PresenceDotRadius, RouteStyle.PanelCream, 0f);
        }
        CanvasDrawing.DrawChevronRight(this, new Vector2(friendsRow.End.X - 40f, friendsRow.GetCenter().Y), RouteStyle.TitleWarm);

        var leagueRow = RowRect(Row.League);
        Icons.Draw(this, "trophy", new Vector2(leagueRow.Position.X + 20f + 24f, leagueRow.GetCenter().Y), 50f, RouteStyle.TitleWarm);
        DrawRowText(leagueRow, NameTextX, "League", UiType.Body, RouteStyle.TextDark);
        DrawRightText(leagueRow, LeagueTierInfo.DisplayName(LeagueProgress.Instance.CurrentTier), LeagueTierInfo.AccentColor(LeagueProgress.Instance.CurrentTier), 60f);
        CanvasDrawing.DrawChevronRight(this, new Vector2(leagueRow.End.X - 40f, leagueRow.GetCenter().Y), RouteStyle.TitleWarm);

        var themeRow = RowRect(Row.Theme);
        Icons.Draw(this, "palette", new Vector2(themeRow.Position.X + 20f + 24f, themeRow.GetCenter().Y), 50f, RouteStyle.TitleWarm);
        DrawRowText(themeRow, NameTextX, ThemeLabel, UiType.Body, RouteStyle.TextDark);
        DrawRowToggle(themeRow, RouteStyle.IsDark);

        var voiceRow = RowRect(Row.Voice);
        VoiceArt.DrawMic(this, new Vector2(voiceRow.Position.X + 20f + 24f, voiceRow.GetCenter().Y), 36f,
            RouteStyle.TitleWarm);
        DrawRowText(voiceRow, NameTextX, "Voice clips", UiType.Body, RouteStyle.TextDark);
        // On while asking, so the switch never reads off between flipping it and
        // the OS deciding -- a denial rolls it back on the next draw via the flag.
        DrawRowToggle(voiceRow, VoiceClips.Enabled || VoiceClips.MicAsking);

        // The microphone note gets its own row below the switch, up to two lines.
        if (Rows().Contains(Row.VoiceNote))
        {
            var noteRow = RowRect(Row.VoiceNote);
            float noteWidth = noteRow.Size.X - NameTextX - 24f;
            // The text is centred using its measured height, so a one-line note and a two-line
            // note both sit in the middle of the row.
            float noteH = UiType.Medium.GetMultilineStringSize(VoiceClips.MicNote,
                HorizontalAlignment.Left, noteWidth, UiType.Caption, maxLines: 2).Y;
            DrawMultilineString(UiType.Medium, new Vector2(noteRow.Position.X + NameTextX,
                    noteRow.GetCenter().Y - noteH / 2f + UiType.Medium.GetAscent(UiType.Caption)),
                VoiceClips.MicNote, maxLines: 2, width: noteWidth, fontSize: UiType.Caption,
                modulate: RouteStyle.TitleWarm);
        }

        if (Rows().Contains(Row.Sync))
        {
            DrawRowText(RowRect(Row.Sync), NameTextX,
                SyncLine(OnlineRuns.PendingRunCount), UiType.Body, RouteStyle.TitleWarm);
        }
    }

    // The inbox row's orange pill. Hidden at zero, same as the home chip: an empty
    // pill beside every inbox line reads as a broken count rather than "nothing
    // unread", which is what zero means.
    private void DrawUnreadPill(Rect2 row)
    {
        string text = UnreadPillText;
        if (text.Length == 0) return;
        float textWidth = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Body).X;
        // Never narrower than its height, so a one-digit count still draws a round pill rather
        // than a thin sliver.
        float w = Mathf.Max(PillHeight, textWidth + 24f);
        // Sits 20 in from the edge plus 40 for the chevron, so the pill ends just left of it.
        var pill = new Rect2(row.End.X - 20f - 40f - w, row.GetCenter().Y - PillHeight / 2f, w, PillHeight);
        CanvasDrawing.DrawRoundedFlatRect(this, pill, RouteStyle.AccentOrange, PillHeight / 2f);
        DrawCentered(pill, text, UiType.Body, RouteStyle.PanelCream);
    }

    // The pill's text: 0 is "", not "0", so every consumer agrees the count hides at zero.
    internal static string UnreadPillText =>
        InboxClient.UnreadCount > 0 ? InboxClient.CountLabel(InboxClient.UnreadCount) : "";

    private void DrawRowToggle(Rect2 row, bool on)
    {
        var toggle = new Rect2(row.End.X - 20f - 64f, row.GetCenter().Y - PillHeight / 2f, 64f, PillHeight);
        CanvasDrawing.DrawRoundedFlatRect(this, toggle, on ? RouteStyle.AccentOrange : new Color("#AEB4C8"), PillHeight / 2f);
        // The knob sits at the right end when on and the left when off, inset by half the pill
        // height so it stays inside the rounded ends.
        var knobCenter = new Vector2(on ? toggle.End.X - PillHeight / 2f : toggle.Position.X + PillHeight / 2f,
            toggle.GetCenter().Y);
        DrawCircle(knobCenter, 12f, RouteStyle.PanelCream);
    }

    // Room kept at the right of the name row for the Edit label, so a long name
    // clips before it.
    internal const float NameRightReserve = 90f;
    internal const float PresenceDotRadius = 6.3f;
    private const float PresenceDotGap = 14f;

    // The dot lands just right of the text, however long it is, and stops short of the
    // Edit label.
    internal static float NameDotX(Rect2 row, float nameWidth) =>
        Mathf.Min(row.Position.X + NameTextX + nameWidth + PresenceDotGap + PresenceDotRadius,
            row.End.X - NameRightReserve - PresenceDotRadius);

    private void DrawRowText(Rect2 row, float x, string text, int size, Color color, float rightReserve = 24f)
    {
        // Centres the glyph box on the row: half of ascent minus descent is added to the row's
        // middle.
        float baseline = row.GetCenter().Y + (UiType.SemiBold.GetAscent(size) - UiType.SemiBold.GetDescent(size)) / 2f;
        DrawString(UiType.SemiBold, new Vector2(row.Position.X + x, baseline), ClipToWidth(text, size, row.Size.X - x - rightReserve), HorizontalAlignment.Left, -1, size, color);
    }

    // Fixed widths truncate the wrong end: a long display name must not swallow the
    // Edit affordance at the opposite edge. Drawing clips, hit targets stay as laid out.
    private static string ClipToWidth(string text, int size, float maxWidth)
    {
        if (UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, size).X <= maxWidth) return text;
        // Drops one character at a time from the end until text plus ellipsis fits; this costs one
        // measure per step, which is fine for name-length strings.
        for (int i = text.Length - 1; i > 0; i--)
        {
            var clipped = text[..i] + "…";
            if (UiType.SemiBold.GetStringSize(clipped, HorizontalAlignment.Left, -1, size).X <= maxWidth)
            {
                return clipped;
            }
        }

        // Reached when even one character plus the ellipsis is too wide, or when the text is a
        // single character that does not fit.
        return "…";
    }

    private void DrawRightText(Rect2 row, string text, Color color, float inset = 24f)
    {
        Vector2 size = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Body);
        float baseline = row.GetCenter().Y + (UiType.SemiBold.GetAscent(UiType.Body) - UiType.SemiBold.GetDescent(UiType.Body)) / 2f;
        // Right-aligned by measuring first: the text ends exactly `inset` short of the row's right
        // edge.
        DrawString(UiType.SemiBold, new Vector2(row.End.X - inset - size.X, baseline), text, HorizontalAlignment.Left, -1, UiType.Body, color);
    }

    private void DrawCentered(Rect2 rect, string text, int size, Color color)
    {
        // Step down before clipping: a caption that globalises longer than the retry
        // button would otherwise print past both edges of the pill it sits on.
        size = UiType.FitSize(UiType.SemiBold, text, size, Mathf.Min(size, 16), rect.Size.X - 16f);
        Vector2 textSize = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        float baseline = rect.GetCenter().Y + (UiType.SemiBold.GetAscent(size) - UiType.SemiBold.GetDescent(size)) / 2f;
        DrawString(UiType.SemiBold, new Vector2(rect.GetCenter().X - textSize.X / 2f, baseline), text, HorizontalAlignment.Left, -1, size, color);
    }
}
