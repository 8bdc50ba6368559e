/*
 * Lets the player edit a display name, pick an avatar from emblem and flag tiles, and pick a
 * frame. Saving stores the picture and frame in UserSettings and sends them to the server; a
 * changed name is sent as a rename, and the screen waits for its result. Nearly everything visible
 * is painted in _Draw passes, while transparent Buttons placed by Layout only catch input. A grid
 * Control inside a ScrollContainer carries the avatar tab, and two helper nodes, FlagTicker and
 * FrameLayer, keep animated flags and frames redrawing only while they move. Selection state lives
 * in _selected, _framePreview and _frameChoice, and UpdateFrameState recomputes the save button,
 * buy shine and animation switches after each change. Locked flags and paid frames turn Save into
 * a coin purchase through OnlineEconomy, opening TopUpDrawer first when the local balance is
 * short.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// Editor for the player's name, avatar and frame. Save commits them
// locally and to the server.
public partial class EditProfileScreen : Control
{
    /// <summary>
    /// Which half of the lower area is shown: the scrolling avatar grid or the fixed frame tiles.
    /// </summary>
    internal enum Tab { Avatar, Frame }

    /// <summary>
    /// Result of StateOf for a rename: no clock read yet, a free rename, one paid by a token, one
    /// that needs a token bought first, or a wait still running.
    /// </summary>
    internal enum RenameState { Unknown, Free, Token, NeedToken, Floor }

    internal const string Title = "Edit Profile";
    internal const string LockedSaveLabel = "Locked";
    internal const string FacebookLabel = "Connect Facebook";
    internal const string SoonTag = "Coming soon";
    internal const string SavedToast = "Profile saved";
    internal const string FlagsLabel = "Flags";
    internal const string BuyingLabel = "Buying…";
    internal const string UseTokenText = "This change uses 1 Name Change.";
    internal const string NeedTokenText = "Name changes cost a Name Change (Shop).";
    /// <summary>
    /// Shown by ShowReleasedNoticeOnce at most once per release stamp, just before it opens this
    /// screen.
    /// </summary>
    internal const string ReleaseNoticeText = "Your name was released — pick another";
    // The Facebook row stays hidden while this is set.
    internal static bool HidesFacebookRow { get; set; } = true;

    /// <summary>
    /// Glyph wraps these path strings into complete 24-pixel SVG documents; DrawGlyphOn rasterizes
    /// them by key and tints them.
    /// </summary>
    private static readonly string PencilSvg =
        Glyph("<path d=\"M4 20h4l10.5 -10.5a2.828 2.828 0 1 0 -4 -4l-10.5 10.5v4\"/>"
            + "<path d=\"M13.5 6.5l4 4\"/>");
    private static readonly string CheckSvg = Glyph("<path d=\"M5 12l5 5l10 -10\"/>");
    private static readonly string LockSvg =
        Glyph("<path d=\"M5 13a2 2 0 0 1 2 -2h10a2 2 0 0 1 2 2v6a2 2 0 0 1 -2 2h-10a2 2 0 0 1 "
            + "-2 -2v-6z\"/><path d=\"M11 16a1 1 0 1 0 2 0a1 1 0 0 0 -2 0\"/><path "
            + "d=\"M8 11v-4a4 4 0 1 1 8 0v4\"/>");
    // The server's rename refusals: "name_cooldown:<seconds>" or "need_name_change".
    private static readonly Regex RenameRefusal = new("name_cooldown:(\\d+)|need_name_change");
    // Saved so a player already told that their name was released is not told again
    // after a restart.
    private static readonly string ReleaseNoticePath = UserPath.For("name_release_seen.txt");
    /// <summary>
    /// Release stamp already shown. -1 means the file has not been read yet, so
    /// TryMarkReleaseNoticeShown loads it on first use.
    /// </summary>
    private static long _releaseNoticeShownAt = -1;
    /// <summary>
    /// Price text drawn under each locked paid frame tile when no free frame token is held. It is
    /// built once with the invariant culture, so the digits never follow the device locale.
    /// </summary>
    private static readonly string FramePriceText = 420.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// One price string per catalog flag, in catalog order, so DrawFlags can index it with the same
    /// i it uses for _flagTiles.
    /// </summary>
    private static readonly string[] PriceTexts =
        FlagAvatar.Catalog.Select(f => f.PriceCoins.ToString(CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Eighteen emblem tiles, six per row in three rows, which is the row count EmblemsHeight
    /// assumes.
    /// </summary>
    private readonly Button[] _tiles = new Button[18];
    /// <summary>
    /// One button per frame id from 0 to 11; the same count sizes the _frameNames cache.
    /// </summary>
    private readonly Button[] _frameTiles = new Button[12];

    private readonly Button[] _flagTiles = new Button[FlagAvatar.Catalog.Count];

    /// <summary>
    /// Assigned in _Ready; the null-forgiving defaults only cover the time before that.
    /// </summary>
    private LineEdit _input = null!;
    private ScrollContainer _scroll = null!;
    private Control _grid = null!;
    private Button _saveBtn = null!;
    private Button _facebookBtn = null!;
    private Button _backBtn = null!;
    private Button _viewOnlineBtn = null!;
    private Button _avatarTabBtn = null!;
    private Button _frameTabBtn = null!;
    private FrameLayer _frameLayer = null!;
    private Button _flagPackBtn = null!;
    private Button _framePackBtn = null!;
    private Control _flagLayer = null!;
    private FlagTicker _flagTicker = null!;
    /// <summary>
    /// True from the moment a coin purchase is sent until its callback runs; it blocks Save and a
    /// second purchase.
    /// </summary>
    private bool _buying;
    private ShineSweep _buyShine = null!;
    /// <summary>
    /// Last coin and token counts that OnWalletChanged reacted to; -1 until the first change
    /// arrives.
    /// </summary>
    private int _coinsShown = -1;
    private int _nameChangesShown = -1;
    /// <summary>
    /// Set when a click on the locked name field opens the shop, so that closing the shop can put
    /// focus back in the field.
    /// </summary>
    private bool _nameShortcut;
    /// <summary>
    /// Seconds of flag animation time, advanced by FlagTicker and passed to AvatarArt.DrawAt.
    /// </summary>
    private double _flagTime;
    /// <summary>
    /// When non-empty, replaces the computed rename line under the name field and is drawn in the
    /// LockedPiece color.
    /// </summary>
    private string _status = "";
    /// <summary>
    /// The one screen OpenOnFrameTab may reuse; _ExitTree clears it only if it still points at the
    /// instance leaving.
    /// </summary>
    private static EditProfileScreen? _open;
    private bool _saving;
    private bool _closed;
    /// <summary>
    /// Opening time handed to ModalKeys with every key event.
    /// </summary>
    private ulong _openedAt;
    /// <summary>
    /// Avatar id currently picked; flags use their catalog AvatarId in the same id space.
    /// </summary>
    private int _selected;

    // Ticks the animated flag emblems when nothing else redraws, and only then.
    private sealed partial class FlagTicker : Node
    {
        private readonly EditProfileScreen _host;
        public FlagTicker(EditProfileScreen host)
        {
            _host = host;
            Name = nameof(FlagTicker);
            // Starts idle; UpdateFrameState turns processing on only while animated flags can be
            // seen.
            SetProcess(false);
        }

        public override void _Process(double delta)
        {
            _host._flagTime += delta;
            // The flag layer paints every flag tile, so it only needs a redraw while the avatar
            // tab is visible.
            if (_host.CurrentTab == Tab.Avatar) _host._flagLayer.QueueRedraw();
            // A flag avatar in the preview is painted by the frame layer, so that layer also
            // redraws while a flag is selected.
            if (FlagAvatar.ByAvatarId(_host._selected) != null) _host._frameLayer.QueueRedraw();
        }
    }
    // Frames painted above everything else, rings included.
    private sealed partial class FrameLayer : Control
    {
        private readonly EditProfileScreen _host;

        public FrameLayer(EditProfileScreen host)
        {
            _host = host;
            Name = nameof(FrameLayer);
            // Ignoring the mouse lets taps pass through to the frame tile buttons underneath.
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            SetProcess(false);
        }

        /// <summary>
        /// Moving is just whether _Process is on, so it cannot drift from the real state.
        /// </summary>
        public bool Moving => IsProcessing();

        public void SetMoving(bool moving)
        {
            // Redraws once even when stopping, so the last frame is painted in its resting state.
            SetProcess(moving);
            QueueRedraw();
        }

        public override void _Process(double delta)
        {
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Drawing is handed back to the host, which owns the selection and geometry.
            _host.DrawFrames(this);
        }
    }

    /// <summary>
    /// Avatar being popped in, and the pop progress from 0 to 1; 1 means finished.
    /// </summary>
    private int _popAvatar = -1;
    private float _popT = 1f;
    /// <summary>
    /// The tab marker moves from _tabFrom to _tabTo, 0 for Avatar and 1 for Frame, while _tabT runs
    /// from 0 to 1.
    /// </summary>
    private float _tabFrom;
    private float _tabTo;
    private float _tabT = 1f;
    /// <summary>
    /// _frameChoice is what Save stores; _framePreview is what is shown and may be locked.
    /// </summary>
    private int _frameChoice;
    private int _framePreview;
    /// <summary>
    /// Fitted name, font size and width per frame id, valid for the width kept in _frameNamesFor;
    /// the -1 start forces the first build.
    /// </summary>
    private readonly (string text, int size, float width)[] _frameNames = new (string, int, float)[12];
    private float _frameNamesFor = -1f;
    /// <summary>
    /// The preview is inset by this much on each side, so a frame drawn around it in
    /// FramedPreviewRect stays inside the card padding.
    /// </summary>
    private const float PreviewReach = 18f;
    internal int SelectedAvatar => _selected;
    internal int ChosenFrame => _frameChoice;
    internal int PreviewFrame => _framePreview;
    /// <summary>
    /// Frame 0 is never locked; any other id is locked until AvatarFrames reports it unlocked.
    /// </summary>
    internal bool PreviewLocked => _framePreview != 0 && !AvatarFrames.IsUnlocked(_framePreview);
    /// <summary>
    /// Set in an object initializer before the node enters the tree, so _Ready can read it.
    /// </summary>
    internal Tab StartTab { get; init; }
    internal Tab CurrentTab { get; private set; }
    /// <summary>
    /// A flag avatar is locked unless Cosmetics reports it owned; with no Cosmetics instance every
    /// flag counts as locked here.
    /// </summary>
    internal bool SelectedFlagLocked
        => FlagAvatar.ByAvatarId(_selected) is { } flag && !(Cosmetics.Instance?.IsFlagOwned(flag.Id) ?? false);
    /// <summary>
    /// For sale only when locked and paid; a locked free frame cannot be bought from this screen.
    /// </summary>
    internal bool PreviewForSale => PreviewLocked && AvatarFrames.IsPaid(_framePreview);
    /// <summary>
    /// First match wins: a buy in progress, a frame for sale, a locked frame, a rename in flight, a
    /// locked flag, a rename needing a token, then plain Save. For example, a locked paid frame
    /// previewed while a locked flag is selected shows the frame's price, and Save buys the frame
    /// first.
    /// </summary>
    internal string SaveLabel => _buying ? BuyingLabel
        : PreviewForSale ? BuyFrameLabel(AvatarFrames.Paid(_framePreview))
        : PreviewLocked ? LockedSaveLabel
        : _saving ? "Saving…"
        : SelectedFlagLocked ? BuyFlagLabel(FlagAvatar.ByAvatarId(_selected)!)
        : NameChangeNeeded ? ChangeNowLabel : "Save";
    internal static string FlagsPriceNote => "From 420 coins · USA free";
    /// <summary>
    /// The label depends on the current coin count, so it is recomputed on each draw.
    /// </summary>
    internal static string BuyFlagLabel(FlagAvatar flag) => TopUpDrawer.PriceLabel(flag.PriceCoins, Progress.Instance.Coins);
    internal static string FlagBoughtToast(FlagAvatar flag) => flag.Name + " flag unlocked";
    internal static string BuyFrameLabel(PaidFrame frame) => FreeFrame ? FreeLabel : TopUpDrawer.PriceLabel(frame.PriceCoins, Progress.Instance.Coins);
    internal const string FreeLabel = "Free";
    // Same free token as the flags, and the same way it is told apart from an empty wallet.
    internal static bool FreeFrame => Cosmetics.Instance?.HasFreeFrameToken ?? false;
    /// <summary>
    /// With a free frame token the purchase is requested at price 0, so the top-up check in
    /// BuyWithCoins compares the balance against 0.
    /// </summary>
    private static int FramePrice(PaidFrame frame) => FreeFrame ? 0 : frame.PriceCoins;

    /// <summary>
    /// The white stroke lets Icons.DrawSharp tint the rasterized glyph to any color.
    /// </summary>
    private static string Glyph(string paths)
        => "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" "
            + "stroke=\"#FFFFFF\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" + paths + "</svg>";

    internal static string ChangeNowLabel => $"Change now · {Consumable.NameChange.PriceCoins} coins";

    internal static string FloorText(int seconds) => "You can change your name again in " + NameWait(seconds) + ".";

    /// <summary>
    /// Rounds up to whole minutes with a floor of one, then shows the two largest units. For 3700
    /// seconds: (3700 + 59) / 60 = 62 minutes, 0 days and 62 / 60 % 24 = 1 hour, giving "1 h 2 m".
    /// 90000 seconds gives 1500 minutes, "1 d 1 h"; 0 seconds gives "1 m".
    /// </summary>
    internal static string NameWait(int seconds)
    {
        int minutes = Math.Max(1, (seconds + 59) / 60);
        int days = minutes / 1440;
        int hours = minutes / 60 % 24;
        if (days > 0) return $"{days} d {hours} h";
        if (hours > 0) return $"{hours} h {minutes % 60} m";
        return $"{minutes} m";
    }

    internal static RenameState StateOf(NameChangeClock? clock, int tokens, DateTime nowUtc)
    {
        // No clock means the server state has not been read yet, which shows no line at all.
        if (clock is not { } c) return RenameState.Unknown;
        // The wait is checked before Free, so a free rename still inside its wait reports Floor.
        if (c.FloorSeconds(nowUtc) > 0) return RenameState.Floor;
        if (c.Free) return RenameState.Free;
        // Tokens only matter once the rename is neither waiting nor free.
        return tokens > 0 ? RenameState.Token : RenameState.NeedToken;
    }

    /// <summary>
    /// Only Token and Floor produce text; Free, NeedToken and Unknown give an empty line, which
    /// DrawTopCard then skips.
    /// </summary>
    internal static string NameLineText(NameChangeClock? clock, int tokens, DateTime nowUtc)
        => StateOf(clock, tokens, nowUtc) switch
        {
            RenameState.Token => UseTokenText,
            RenameState.Floor => FloorText(clock!.Value.FloorSeconds(nowUtc)),
            _ => "",
        };

    /// <summary>
    /// Searches anywhere in the server body. "name_cooldown:3600" becomes "You can change your name
    /// again in 1 h 0 m.", "need_name_change" becomes NeedTokenText, and a body with neither
    /// returns null.
    /// </summary>
    internal static string? RenameRefusalText(string body)
    {
        Match match = RenameRefusal.Match(body);
        if (!match.Success) return null;
        // Group 1 only succeeds on the cooldown branch; digits too large for an int also fall back
        // to the token text.
        if (!match.Groups[1].Success || !int.TryParse(match.Groups[1].Value, out int seconds))
            return NeedTokenText;
        return FloorText(seconds);
    }

    public static void ShowReleasedNoticeOnce(Node host)
    {
        // With no network service the stamp is 0, which never beats a stored stamp of 0 or more,
        // so nothing is shown.
        if (!TryMarkReleaseNoticeShown(NetworkService.Instance?.NameReleasedAt ?? 0L)) return;
        InfoToast.Show(ReleaseNoticeText);
        // Opens the editor right away so the player can pick the replacement name.
        host.AddChild(new EditProfileScreen());
    }

    internal static bool TryMarkReleaseNoticeShown(long releasedAt)
    {
        if (_releaseNoticeShownAt < 0) _releaseNoticeShownAt = LoadReleaseNoticeShownAt();
        // Only a strictly newer stamp counts: with 100 stored, a release at 150 shows once and
        // stores 150, and 150 again returns false.
        if (releasedAt <= _releaseNoticeShownAt) return false;
        _releaseNoticeShownAt = releasedAt;
        // Memory is updated even when the file is skipped, so the notice still shows only once per
        // run.
        if (DiskIoEnabled) SaveReleaseNoticeShownAt(releasedAt);
        return true;
    }

    internal static void ResetReleaseNoticeForTest()
    {
        // Sets 0 rather than -1, so the file is not read back after a reset.
        _releaseNoticeShownAt = 0;
    }

    /// <summary>
    /// Under the headless display server the file is never read or written.
    /// </summary>
    private static bool DiskIoEnabled => DisplayServer.GetName() != "headless";

    private static long LoadReleaseNoticeShownAt()
    {
        // A missing file reads as 0, meaning no notice seen yet.
        if (!DiskIoEnabled || !Godot.FileAccess.FileExists(ReleaseNoticePath)) return 0;
        using Godot.FileAccess? file = Godot.FileAccess.Open(ReleaseNoticePath, Godot.FileAccess.ModeFlags.Read);
        if (file is null)
        {
            GD.PushWarning($"EditProfileScreen: {ReleaseNoticePath} can't be opened ({Godot.FileAccess.GetOpenError()}); the notice may show again");
            return 0;
        }
        // Contents that do not parse as a long also read as 0.
        return long.TryParse(file.GetAsText().Trim(), out long shownAt) ? shownAt : 0;
    }

    private static void SaveReleaseNoticeShownAt(long releasedAt)
    {
        using Godot.FileAccess? file = Godot.FileAccess.Open(ReleaseNoticePath, Godot.FileAccess.ModeFlags.Write);
        if (file is null)
        {
            GD.PushWarning($"EditProfileScreen: can't write {ReleaseNoticePath} ({Godot.FileAccess.GetOpenError()}); the notice may show again next launch");
            return;
        }
        // Overwrites the whole file with the single stamp in invariant digits.
        file.StoreString(releasedAt.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Compares the trimmed field against the current server name; with no service the name counts
    /// as empty.
    /// </summary>
    internal bool NameEdited => _input.Text.Trim() != (NetworkService.Instance?.Username ?? "");
    internal RenameState NameState => StateOf(OnlineEconomy.NameClock, Progress.Instance.NameChangeCount, DateTime.UtcNow);
    /// <summary>
    /// Only an edited name needs a token; saving a new picture alone does not.
    /// </summary>
    internal bool NameChangeNeeded => NameState == RenameState.NeedToken && NameEdited;
    internal string NameLine => _status.Length > 0 ? _status : NameLineText(OnlineEconomy.NameClock, Progress.Instance.NameChangeCount, DateTime.UtcNow);
    // A color never load-bearing alone, so the cost is also written out.
    internal bool BuyShort => BuyPrice is { } price && Progress.Instance.Coins < price;
    /// <summary>
    /// Null means Save would not spend coins. The order matches SaveLabel: a frame for sale wins
    /// over a locked flag, and a locked unpaid frame or a rename in flight hides any price. A free
    /// frame token makes this 0, which _Draw treats as a plain button.
    /// </summary>
    internal int? BuyPrice =>
        _buying ? null
        : PreviewForSale ? FramePrice(AvatarFrames.Paid(_framePreview))
        : PreviewLocked || _saving ? null
        : SelectedFlagLocked ? FlagAvatar.ByAvatarId(_selected)!.PriceCoins : null;
    internal Color SaveColor => CanvasDrawing.PrimaryButtonFill(false, _saving || SaveBlocked);
    internal ShineSweep BuyShine => _buyShine;
    /// <summary>
    /// A frame that is locked but for sale keeps Save enabled, because Save then buys it.
    /// </summary>
    private bool SaveBlocked => (PreviewLocked && !PreviewForSale) || _buying;
    internal bool FlagsMoving => _flagTicker.IsProcessing();
    internal bool FramesMoving => _frameLayer.Moving;
    internal string StatusText => _status;
    internal bool Closed => _closed;
    internal LineEdit NameInput => _input;

    public override void _Ready()
    {
        _openedAt = ModalKeys.Now();
        Name = nameof(EditProfileScreen);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Starts from the stored settings; without a settings instance, avatar 0.
        _selected = UserSettings.Instance?.AvatarId ?? 0;
        // Preview and choice both start on the equipped frame.
        _framePreview = _frameChoice = AvatarFrames.Equipped;
        // Registered early so OpenOnFrameTab finds this screen even before its first layout.
        _open = this;

        // Back and the other tap targets are empty-styled buttons; the arrow and text under them
        // are painted in _Draw.
        _backBtn = MakeInvisibleButton("BackBtn", this);
        _backBtn.Pressed += Dismiss;
        // A guest has no name to look up.
        _viewOnlineBtn = MakeInvisibleButton("ViewOnlineBtn", this);
        // ViewOnline also returns on an empty name, and Layout hides this button in that case.
        _viewOnlineBtn.Pressed += ViewOnline;

        // MaxLength matches the 24 characters the placeholder states.
        _input = new LineEdit
        {
            Name = "UsernameInput",
            Text = NetworkService.Instance?.Username ?? "",
            PlaceholderText = "3–24 letters, numbers, _, -, .",
            MaxLength = 24,
        };
        _input.AddThemeFontOverride("font", UiType.Medium);
        _input.AddThemeFontSizeOverride("font_size", UiType.Heading);
        // The same transparent box serves all three states, because the rounded field and its
        // focus ring are drawn by DrawTopCard; the 60 right margin keeps text clear of the pencil
        // glyph drawn 30 in from the field's right edge.
        foreach (string state in new[] { "normal", "focus", "read_only" })
            _input.AddThemeStyleboxOverride(state, new StyleBoxFlat
            {
                BgColor = Colors.Transparent,
                ContentMarginLeft = 20, ContentMarginRight = 60,
            });
        _input.AddThemeColorOverride("font_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("font_uneditable_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("font_placeholder_color", new Color(RouteStyle.TitleWarm, 0.7f));
        _input.AddThemeColorOverride("caret_color", RouteStyle.TextDark);
        _input.AddThemeColorOverride("selection_color", new Color(RouteStyle.AccentOrange, 0.35f));
        // Enter runs the same path as the Save button.
        _input.TextSubmitted += _ => Save();
        // Focus changes redraw the orange ring painted around the field.
        _input.FocusEntered += QueueRedraw;
        _input.FocusExited += QueueRedraw;
        // Each keystroke redraws, because SaveLabel and NameChangeNeeded depend on whether the
        // text differs from the current name.
        _input.TextChanged += _ => QueueRedraw();
        // A non-editable LineEdit still receives GUI input, which is how a click on the locked
        // field reaches OnNameFieldInput.
        _input.GuiInput += OnNameFieldInput;
        AddChild(_input);

        // Back from the change-name shop lands in the field, ready to type.
        // A buy or a close changes no name and must not steal focus.
        ChildExitingTree += child =>
        {
            // Only a closing shop matters; other children leaving the tree are ignored.
            if (child is not ShopPanel) return;
            // If NeedToken still holds, no token arrived, so the field stays locked and focus is
            // left alone.
            if (_nameShortcut && !_closed && NameState != RenameState.NeedToken)
            {
                UpdateNameField();
                _input.GrabFocus();
                // The caret goes to the end so typing continues the existing name.
                _input.CaretColumn = _input.Text.Length;
            }
            // Cleared each time the shop closes, whether or not focus moved.
            _nameShortcut = false;
        };

        // A name's wait ends on the clock, not on any event: redraw twice a minute
        // so the status line follows it.
        Timer nameClockTick = new() { Name = "NameClockTick", WaitTime = 30.0, Autostart = true };
        // A redraw alone is enough, because NameLine reads DateTime.UtcNow each time it is drawn.
        nameClockTick.Timeout += QueueRedraw;
        AddChild(nameClockTick);

        _avatarTabBtn = MakeInvisibleButton("AvatarTabBtn", this);
        _avatarTabBtn.Pressed += () => SelectTab(Tab.Avatar);
        _frameTabBtn = MakeInvisibleButton("FrameTabBtn", this);
        _frameTabBtn.Pressed += () => SelectTab(Tab.Frame);

        // Horizontal scrolling is off because the grid is exactly the view width.
        _scroll = new ScrollContainer { Name = "AvatarScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_scroll);
        StyleVScrollBar(_scroll.GetVScrollBar());
        // The flag layer only paints tiles near the viewport, so each scroll must redraw it; the
        // null check covers the layer not being created until further down in _Ready.
        _scroll.GetVScrollBar().ValueChanged += _ => _flagLayer?.QueueRedraw();

        // Pass lets drags on empty grid space reach the scroll container.
        _grid = new Control { Name = "AvatarGrid", MouseFilter = MouseFilterEnum.Pass };
        _grid.Draw += DrawGrid;
        _scroll.AddChild(_grid);
        for (int i = 0; i < _tiles.Length; i++)
        {
            // A copy per iteration, so each lambda selects its own index instead of the loop
            // variable's final value.
            int captured = i;
            _tiles[i] = MakeInvisibleButton($"AvatarTile{i:00}", _grid, inList: true);
            _tiles[i].Pressed += () => SelectAvatar(captured);
        }
        _flagPackBtn = MakeInvisibleButton("FlagPackBtn", _grid, inList: true);
        _flagPackBtn.Pressed += FlagPackRow.Buy;
        for (int i = 0; i < _flagTiles.Length; i++)
        {
            // Declared inside the loop, so each lambda captures its own flag.
            FlagAvatar flag = FlagAvatar.Catalog[i];
            _flagTiles[i] = MakeInvisibleButton($"FlagTile-{flag.Id}", _grid, inList: true);
            // Flags select by their AvatarId and share SelectAvatar with the emblem tiles.
            _flagTiles[i].Pressed += () => SelectAvatar(flag.AvatarId);
        }
        // As the grid's child it scrolls with the grid and paints over what DrawGrid paints;
        // ignoring the mouse keeps the flag tile buttons clickable.
        _flagLayer = new Control { Name = "FlagLayer", MouseFilter = MouseFilterEnum.Ignore };
        _flagLayer.Draw += () => DrawFlagTiles(_flagLayer);
        _grid.AddChild(_flagLayer);

        for (int i = 0; i < _frameTiles.Length; i++)
        {
            int captured = i;
            // Frame tiles belong to the screen, not the scroll container, so the frame tab never
            // scrolls.
            _frameTiles[i] = MakeInvisibleButton($"FrameTile{i:00}", this);
            _frameTiles[i].Pressed += () => SelectFrame(captured);
        }
        _framePackBtn = MakeInvisibleButton("FramePackBtn", this);
        _framePackBtn.Pressed += FramePackRow.Buy;
        _saveBtn = MakeInvisibleButton("SaveBtn", this);
        _saveBtn.Pressed += () => Save();
        _saveBtn.ButtonDown += QueueRedraw;
        _saveBtn.ButtonUp += QueueRedraw;
        // UpdateFrameState and OnWalletChanged show it only when a price is due and affordable.
        _buyShine = new ShineSweep { Name = "BuyShine", Radius = 20f, Visible = false };
        AddChild(_buyShine);

        // Parented to the grid so it scrolls with the rows; Layout ties its visibility to the
        // static hide flag.
        _facebookBtn = MakeInvisibleButton("FacebookBtn", _grid, inList: true);
        _facebookBtn.Disabled = true; // never clickable; hidden while HidesFacebookRow
        _facebookBtn.FocusMode = FocusModeEnum.None;
        // Added after the buttons and the save shine, so frames paint above them.
        AddChild(_frameLayer = new FrameLayer(this));
        AddChild(_flagTicker = new FlagTicker(this));

        // Layout must run again on every resize, because every rect is derived from ViewW and
        // ViewH.
        Resized += Layout;
        if (NetworkService.Instance is not null)
            NetworkService.Instance.UsernameUpdateFinished += OnUsernameUpdateFinished;
        // Each subscription here is removed in _ExitTree. The handlers also return once the screen
        // is closed, since QueueFree leaves the node alive until the end of the frame.
        Iap.Changed += OnOwnershipChanged;
        OnlineEconomy.WalletRead += OnOwnershipChanged;
        Progress.Instance.Changed += OnWalletChanged;
        OnlineEconomy.RefreshWallet(); // the prices on this screen live on the server wallet
        // No engine loop run by default; StartAnimation flips it on while something animates.
        SetProcess(false);
        // Jumps straight to the frame tab with no slide, since from and to are both 1.
        if (StartTab == Tab.Frame) ShowFrameTab();
        Layout();
        // Runs last, so the save button, shine and animation switches see the finished layout and
        // starting tab.
        UpdateFrameState();
    }

    // Name-change tokens unlock the field; coins decide the buy button's shine.
    private void OnWalletChanged()
    {
        if (!GodotObject.IsInstanceValid(this) || _closed) return;
        // A change in the token count can lock or unlock the name field.
        if (Progress.Instance.NameChangeCount != _nameChangesShown)
        {
            _nameChangesShown = Progress.Instance.NameChangeCount;
            UpdateNameField();
            QueueRedraw();
        }
        // Unchanged coins stop here, because the shine depends only on coins and the current
        // price.
        if (Progress.Instance.Coins == _coinsShown) return;
        _coinsShown = Progress.Instance.Coins;
        // The shine plays only when the player can afford the price shown.
        _buyShine.Visible = BuyPrice != null && !BuyShort;
        QueueRedraw();
    }

    public override void _ExitTree()
    {
        if (_open == this) _open = null;
        if (NetworkService.Instance is not null)
            NetworkService.Instance.UsernameUpdateFinished -= OnUsernameUpdateFinished;
        Iap.Changed -= OnOwnershipChanged;
        OnlineEconomy.WalletRead -= OnOwnershipChanged;
        Progress.Instance.Changed -= OnWalletChanged;
    }

    // Owning a pack can be confirmed from the Shop while this screen stays open.
    private void OnOwnershipChanged()
    {
        if (!GodotObject.IsInstanceValid(this) || _closed) return;
        // UpdateFrameState runs first, so a newly unlocked preview becomes the choice before
        // Layout.
        UpdateFrameState();
        Layout();
    }

    internal static void OpenOnFrameTab() => OpenOnFrameTab(null);

    // Switch tab without reopening the screen when it is already open.
    internal static void OpenOnFrameTab(Node? host)
    {
        // A screen that is closed but still waiting for QueueFree counts as not open.
        if (_open is not null && GodotObject.IsInstanceValid(_open) && !_open._closed)
        {
            _open.SelectTab(Tab.Frame);
            return;
        }
        // With no host given, the current scene is used if it is a Control; otherwise nothing
        // opens.
        host ??= (Engine.GetMainLoop() as SceneTree)?.CurrentScene as Control;
        host?.AddChild(new EditProfileScreen { StartTab = Tab.Frame });
    }

    /// <summary>
    /// Fallback size used before the control has been laid out.
    /// </summary>
    private float ViewW => Size.X > 0 ? Size.X : 720f;
    private float ViewH => Size.Y > 0 ? Size.Y : 1280f;

    private const float HeaderCenterY = 69.5f;
    private const float Margin = 24f;
    private const float CardTop = 140f;
    private const float CardPad = 16f;
    private const float CardRadius = 24f;
    private const float PillRadius = 24f;
    private const float FieldH = 60f;
    internal const float PreviewSize = 60f;
    private const float FieldGap = 12f;
    private const float StatusH = 32f;
    private const float TabsGap = 20f;
    private const float TabsH = 64f;
    internal const float GridGap = 16f;
    private const float FacebookH = 72f;
    private const float FacebookGap = 48f;
    internal const float SaveBottomInset = 28f;
    internal const int Columns = 6;
    internal const float TileGap = 12f;
    private const float RowGap = 26f;
    private const float RingGrow = 3f;
    private const int RingWidth = 3;
    private const float BadgeInset = 14f;
    private const float BadgeRadius = 13f;
    private const float BadgeGlyph = 16f;
    private const float LockedAlpha = 0.5f;
    private const float FlagsHeaderH = 44f;
    private const float FlagPackH = 76f;
    private const float FlagPackIcon = 48f;
    private const float FramePackIcon = 40f;
    /// <summary>
    /// Six columns across the width minus both margins and five gaps, floored to whole pixels. At
    /// 720 wide: (720 - 48 - 60) / 6 = 102.
    /// </summary>
    private float TileSize => Mathf.Floor((ViewW - Margin * 2 - TileGap * (Columns - 1)) / Columns);
    internal Rect2 CardRect() => new(Margin, CardTop, ViewW - Margin * 2, CardHeight);
    internal Rect2 PreviewRect() => new(Margin + CardPad + PreviewReach, CardTop + CardPad + PreviewReach, PreviewSize, PreviewSize);
    internal Rect2 FramedPreviewRect() => PreviewRect().Grow(PreviewReach);
    internal Rect2 TileRect(int id) => GridTile(RingGrow, id);
    private const float AnimSec = 0.18f;
    /// <summary>
    /// Three emblem rows plus the ring allowance: at 720 wide, 3 + 3 × (102 + 26) = 387, where the
    /// flags header starts.
    /// </summary>
    internal float EmblemsHeight => RingGrow + 3 * (TileSize + RowGap);
    internal Rect2 FlagsHeaderRect() => new(Margin, EmblemsHeight, ViewW - Margin * 2, FlagsHeaderH);
    internal Rect2 FlagPackRect() => new(Margin, FlagsHeaderRect().End.Y, ViewW - Margin * 2, FlagPackH);
    /// <summary>
    /// Flag tiles start one gap below the pack card. At 720 wide the pack spans 431 to 507, so the
    /// first flag row's top is 507 + 16 + 3 = 526.
    /// </summary>
    internal Rect2 FlagTileRect(int index) => GridTile(FlagPackRect().End.Y + GridGap + RingGrow, index);
    internal Rect2 FacebookRect() => new(Margin, FlagTileRect(FlagAvatar.Catalog.Count - 1).End.Y + RowGap + FacebookGap, ViewW - Margin * 2, FacebookH);
    /// <summary>
    /// Content ends at the last flag tile, or at the bottom of the coming-soon row when it is
    /// shown, plus a margin; the scroll container takes this as its content height.
    /// </summary>
    internal float GridContentHeight => (HidesFacebookRow ? FlagTileRect(FlagAvatar.Catalog.Count - 1).End.Y : FacebookRect().End.Y) + Margin;
    /// <summary>
    /// The field starts after the framed preview and runs to the card's inner right edge.
    /// </summary>
    private Rect2 FieldRect() { float left = FramedPreviewRect().End.X + FieldGap; return new(left, PreviewRect().Position.Y, ViewW - Margin - CardPad - left, FieldH); }
    internal Rect2 StatusRect() { var f = FieldRect(); return new(f.Position.X, f.End.Y, f.Size.X, StatusH); }
    /// <summary>
    /// 288 equals CardTop plus CardHeight plus TabsGap, so the tabs sit 20 below the card.
    /// </summary>
    internal Rect2 TabsRect() => new(Margin, 288f, ViewW - Margin * 2, TabsH);
    internal Rect2 SaveRect() => CanvasDrawing.PrimaryButtonRect(ViewW, ViewH - SaveBottomInset);
    /// <summary>
    /// The grid fills from below the tabs to one gap above Save, with its height clamped at 0 on a
    /// short screen.
    /// </summary>
    internal Rect2 GridRect() { float top = TabsRect().End.Y + GridGap; return new(0f, top, ViewW, Mathf.Max(0f, SaveRect().Position.Y - GridGap - top)); }
    /// <summary>
    /// Each tab takes half of the strip.
    /// </summary>
    private Rect2 TabRect(Tab tab) { Rect2 strip = TabsRect(); float w = strip.Size.X / 2f; return new(strip.Position.X + (tab == Tab.Avatar ? 0f : w), strip.Position.Y, w, strip.Size.Y); }
    private const float CardHeight = 128f;
    // Free frames sit on the first rows; paid ones below the pack card.
    internal Rect2 FrameTileRect(int id) => AvatarFrames.IsPaid(id)
        ? GridTile(FramePackRect().End.Y + GridGap + RingGrow, id - 4)
        : GridTile(GridRect().Position.Y + RingGrow, id);
    /// <summary>
    /// Row-major placement: index % 6 picks the column and index / 6 the row. At 720 wide, index 7
    /// lands in column 1, row 1, at x = 24 + 114 = 138 and y = top + 128. Paid frames pass id - 4,
    /// so id 4 maps to index 0, the first slot below the pack card.
    /// </summary>
    private Rect2 GridTile(float top, int index) { float side = TileSize; return new(Margin + (index % Columns) * (side + TileGap), top + (index / Columns) * (side + RowGap), side, side); }
    /// <summary>
    /// The pack card sits RowGap plus Margin below the bottom of frame tile 0's row.
    /// </summary>
    internal Rect2 FramePackRect() => new(Margin, FrameTileRect(0).End.Y + RowGap + Margin, ViewW - Margin * 2, FlagPackH);
    internal Rect2 FramePackAvatarRect() { var row = FramePackRect(); return new(row.Position.X + CardPad + 4f, row.GetCenter().Y - FramePackIcon / 2f, FramePackIcon, FramePackIcon); }
    private const float FrameCaptionH = 32f;
    // The locked frame's caption sits just above Save.
    private const float FrameCaptionLift = 8f;
    private const float FrameCaptionGap = 16f;
    /// <summary>
    /// The avatar inside a frame tile is the tile side divided by 1.6 and centred, leaving room for
    /// the frame: 102 / 1.6 = 63.75 at 720 wide.
    /// </summary>
    internal Rect2 FrameAvatarRect(int id) { var t = FrameTileRect(id); var side = t.Size.X / 1.6f; return new(t.GetCenter() - Vector2.One * side / 2f, Vector2.One * side); }
    internal Rect2 FrameCaptionRect() { var save = SaveRect(); return new(Margin, save.Position.Y - FrameCaptionH - FrameCaptionLift, ViewW - Margin * 2, FrameCaptionH); }
    /// <summary>
    /// A centred name may use half the gap on each side minus the margin; with a 12 gap and a 6
    /// margin that is exactly the tile width.
    /// </summary>
    internal float FrameNameMaxWidth => TileSize + TileGap - FrameNameMargin * 2f;
    private const float FrameNameMargin = 6f;
    internal static string NeonHint => AvatarFrames.Name(3) + " · a limited giveaway frame";
    /// <summary>
    /// Only a locked preview gets a caption: the free-token line for a paid frame when a token is
    /// held, a fixed hint for frame 3, and otherwise the frame's progress line.
    /// </summary>
    internal string FrameLockedCaption => PreviewLocked
        ? PreviewForSale && FreeFrame ? $"{AvatarFrames.Name(_framePreview)} · free with your Starter Pack"
            : _framePreview == 3 ? NeonHint
            : AvatarFrames.ProgressLine(_framePreview)
        : "";
    private Rect2 PreviewShown()
    {
        // The pop scale only applies while the popped avatar is still selected, growing from 92 to
        // 100 percent along the ease curve.
        float t = _popAvatar == _selected ? Ease(_popT) : 1f;
        return Scaled(PreviewRect(), 0.92f + 0.08f * t);
    }

    private void Layout()
    {
        // Returns until _Ready has built the controls.
        if (_scroll is null) return;
        for (int i = 0; i < _frameTiles.Length; i++) Place(_frameTiles[i], FrameTileRect(i));
        Place(_framePackBtn, FramePackRect());
        Place(_backBtn, TopBar.BackHitRect(268f));
        Place(_viewOnlineBtn, ViewOnlineRect());
        _viewOnlineBtn.Visible = OwnName.Length > 0;
        // Runs on every layout so the cursor shape follows the current rename state.
        UpdateNameField(); // enabled or locked decides its own cursor too
        Rect2 field = FieldRect();
        _input.Position = field.Position;
        _input.Size = field.Size;
        // The font size is fitted to the placeholder text within the field width minus 24 and the
        // 60 reserved on the right.
        _input.AddThemeFontSizeOverride("font_size",
            UiType.FitScaled(UiType.Medium, _input.PlaceholderText, 26, field.Size.X - 24f - 60f));
        Place(_avatarTabBtn, TabRect(Tab.Avatar));
        Place(_frameTabBtn, TabRect(Tab.Frame));
        Place(_saveBtn, SaveRect());
        _buyShine.Position = SaveRect().Position;
        _buyShine.Size = SaveRect().Size;
        Place(_facebookBtn, FacebookRect());
        _facebookBtn.Visible = !HidesFacebookRow;
        Rect2 grid = GridRect();
        _scroll.Position = grid.Position;
        _scroll.Size = grid.Size;
        // Visibility is set before sizing, because the scroll container and the frame tiles swap
        // with the tab.
        ApplyTabVisibility();
        // The minimum size gives the scroll container its content height; setting Size as well
        // applies it at once.
        _grid.CustomMinimumSize = new Vector2(ViewW, GridContentHeight);
        _grid.Size = _grid.CustomMinimumSize;
        _flagLayer.Size = _grid.Size;
        for (int i = 0; i < _tiles.Length; i++) Place(_tiles[i], TileRect(i));
        Place(_flagPackBtn, FlagPackRect());
        for (int i = 0; i < _flagTiles.Length; i++) Place(_flagTiles[i], FlagTileRect(i));
        QueueRedraw();
        _grid.QueueRedraw();
        _flagLayer.QueueRedraw();
        _frameLayer.QueueRedraw();
    }

    private static void Place(Button button, Rect2 rect)
    {
        button.Position = rect.Position;
        button.Size = rect.Size;
    }

    // ---- selection -------------------------------------------------------

    private void SelectAvatar(int id)
    {
        // Sanitize maps the id to a valid avatar before the duplicate check, so tapping the
        // selected tile does nothing.
        id = AvatarArt.Sanitize(id);
        if (id == _selected) return;
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        _selected = id;
        // Pop the newly picked avatar in.
        _popAvatar = id;
        // Restarts the pop at 0 and turns on _Process, unless motion is reduced.
        StartAnimation(ref _popT);
        // Selecting a flag can change the save label and whether the flag ticker runs.
        UpdateFrameState();
        _grid.QueueRedraw();
        _flagLayer.QueueRedraw();
        _frameLayer.QueueRedraw();
    }

    // Retry lands back here, so it either succeeds now or tops up once more.
    private void BuyFlag()
    {
        // Reads the selection again on each call, so a retry after a top-up buys whatever flag is
        // still selected, or nothing once an emblem is picked.
        if (FlagAvatar.ByAvatarId(_selected) is { } flag)
            BuyWithCoins("flag", flag.Id, flag.PriceCoins, $"{flag.Name} flag", FlagBoughtToast(flag), BuyFlag);
    }

    private void BuyFrame()
    {
        if (AvatarFrames.Paid(_framePreview) is { } frame)
            BuyWithCoins("frame", frame.Id, FramePrice(frame), frame.Name, AvatarFrames.BoughtToast(_framePreview), BuyFrame);
    }

    // The spend happens on the server; the local balance only decides whether to top up first.
    private void BuyWithCoins(string kind, string itemId, int price, string itemName, string boughtToast, Action retry)
    {
        // Guards run in order: a buy already running, too few local coins, offline, then another
        // spend in flight.
        if (_buying) return;
        // A short balance hands retry to the top-up drawer; whenever the drawer invokes it, the
        // screen is checked and BuyFlag or BuyFrame runs again.
        if (Progress.Instance.Coins < price) { OpenTopUp(itemName, price, retry); return; }
        if (!OnlineEconomy.IsOnline) { HapticFeedback.Error(); InfoToast.Show("Spending needs a connection"); return; }
        if (OnlineEconomy.SpendInFlight) return; // one spend at a time

        // Set before Purchase, so the label reads Buying and Save is blocked while the request
        // runs.
        _buying = true;
        // When Purchase returns false, the flag is reset and the connection message is shown.
        if (!OnlineEconomy.Purchase(kind, itemId, null, null, result =>
        {
            // Reset before the validity check, so it clears even if the screen closed in the
            // meantime.
            _buying = false;
            if (!GodotObject.IsInstanceValid(this) || _closed) return;
            if (result.Ok) { AudioManager.Instance?.PlaySfx("coin-click"); InfoToast.Show(boughtToast); }
            else if (result.Message == "Not enough coins")
                // The local mirror was behind the server balance.
                OnlineEconomy.RefreshWallet(_ =>
                {
                    // The top-up drawer opens only after the wallet refresh returns.
                    if (GodotObject.IsInstanceValid(this) && !_closed) OpenTopUp(itemName, price, retry);
                });
            else { HapticFeedback.Error(); InfoToast.Show(result.Message); }
            // Every outcome, success or failure, reruns the ownership update and layout.
            OnOwnershipChanged();
        })) { _buying = false; InfoToast.Show("Spending needs a connection"); }
        // Runs right after sending, so the Buying state shows before the callback arrives.
        UpdateFrameState();
    }

    private void OpenTopUp(string itemName, int price, Action retry)
    {
        HapticFeedback.Selection();
        // The retry is dropped if the screen was closed by the time the drawer invokes it.
        TopUpDrawer.Open(this, itemName, price, () => { if (GodotObject.IsInstanceValid(this) && !_closed) retry(); });
    }

    internal void SelectTab(Tab tab)
    {
        if (tab == CurrentTab) return;
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        // Starts from the marker's current position, so switching mid-slide carries on from where
        // it is.
        _tabFrom = TabPosition;
        CurrentTab = tab;
        _tabTo = tab == Tab.Frame ? 1f : 0f;
        // Leaving the frame tab drops any locked preview back to the saved frame.
        if (tab == Tab.Frame) UserSettings.Instance?.ClearFrameDot();
        else _framePreview = _frameChoice; // back to the saved look until a row is tapped again
        UpdateFrameState();
        StartAnimation(ref _tabT);
    }

    private void ShowFrameTab()
    {
        CurrentTab = Tab.Frame;
        _tabFrom = _tabTo = 1f;
        UserSettings.Instance?.ClearFrameDot();
    }

    // A locked frame is only previewed; an unlocked one becomes the choice.
    internal void SelectFrame(int id)
    {
        id = AvatarFrames.Sanitize(id);
        if (id == _framePreview) return;
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        _framePreview = id;
        // Unlocked ids also become what Save stores; a locked id leaves _frameChoice on the last
        // unlocked pick.
        if (AvatarFrames.IsUnlocked(id)) _frameChoice = id;
        UpdateFrameState();
    }

    // The save label, the buy shine and the animation state, from one place.
    private void UpdateFrameState()
    {
        // Catches ids that became unlocked after they were previewed.
        if (_framePreview != _frameChoice && AvatarFrames.IsUnlocked(_framePreview))
            _frameChoice = _framePreview; // an unlocked row IS the choice, e.g. right after buying it
        ApplyTabVisibility();
        _saveBtn.Disabled = SaveBlocked;
        _buyShine.Visible = BuyPrice != null && !BuyShort;
        // Flags tick when flag art animates at all and either the flag tiles can be seen or the
        // selected avatar animates in the preview.
        _flagTicker.SetProcess(FlagAvatarArt.Animates && (CurrentTab == Tab.Avatar || AvatarArt.Animates(_selected)));
        // Reduced motion keeps the frame layer still; otherwise it runs on the frame tab or while
        // the previewed frame animates.
        _frameLayer.SetMoving(!MotionSettings.ReducedMotion && (AvatarFrames.Animates(_framePreview, 60f) || CurrentTab == Tab.Frame));
        QueueRedraw();
    }

    private void ApplyTabVisibility()
    {
        // The avatar tab shows the scrolling grid; the frame tab shows its own tiles and pack
        // button directly on the screen.
        _scroll.Visible = CurrentTab == Tab.Avatar;
        foreach (Button tile in _frameTiles) tile.Visible = CurrentTab == Tab.Frame;
        _framePackBtn.Visible = CurrentTab == Tab.Frame;
    }

    private void StartAnimation(ref float t)
    {
        // Reduced motion skips to the end state and leaves _Process off.
        if (MotionSettings.ReducedMotion)
        {
            t = 1f;
            return;
        }
        t = 0f;
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        // Both timers advance together. With AnimSec at 0.18 and 60 frames per second, each frame
        // adds about 0.093, so an animation ends after about 11 frames.
        _popT = Mathf.Min(1f, _popT + (float)delta / AnimSec);
        _tabT = Mathf.Min(1f, _tabT + (float)delta / AnimSec);
        // Processing stops once both have reached 1, so the screen does no per-frame work between
        // animations.
        if (_popT >= 1f && _tabT >= 1f) SetProcess(false);
        QueueRedraw();
        _grid.QueueRedraw();
        _flagLayer.QueueRedraw();
        _frameLayer.QueueRedraw();
    }

    /// <summary>
    /// Cubic ease-out: Ease(0.5) = 1 - 0.5³ = 0.875, so motion is fast at first and slows to rest.
    /// </summary>
    private static float Ease(float t) => 1f - Mathf.Pow(1f - t, 3);

    /// <summary>
    /// 0 puts the marker on Avatar and 1 on Frame.
    /// </summary>
    private float TabPosition => Mathf.Lerp(_tabFrom, _tabTo, Ease(_tabT));

    // ---- save / dismiss --------------------------------------------------

    internal void Save()
    {
        // Checks run in priority order: pending work, a frame purchase, a locked frame, a flag
        // purchase, then the name.
        if (_saving || _closed) return;
        if (PreviewForSale) { BuyFrame(); return; }
        if (PreviewLocked) { HapticFeedback.Error(); return; }
        if (SelectedFlagLocked) { BuyFlag(); return; }

        string name = _input.Text.Trim();
        // The comparison uses trimmed text, so surrounding spaces alone never start a rename.
        if (name == (NetworkService.Instance?.Username ?? ""))
        {
            // Picture-only change: no server round-trip for the name.
            CommitAndClose(nameSaved: false);
            return;
        }

        if (!UsernameValidator.IsValid(name, out string rejection))
        {
            HapticFeedback.Error();
            SetStatus(rejection);
            return;
        }
        switch (NameState)
        {
            case RenameState.NeedToken:
                OpenNameChangeShop();
                return;
            case RenameState.Floor:
                HapticFeedback.Error();
                return; // the status line already says when the wait ends
        }

        // True means the request went out; the result arrives later through
        // OnUsernameUpdateFinished.
        if (NetworkService.Instance?.TrySetUsername(name) != true)
        {
            HapticFeedback.Error();
            SetStatus("Not connected — try again later");
            return;
        }
        AudioManager.Instance?.PlaySfx("ui_open");
        // _saving blocks repeated saves and greys the button until the result handler clears it.
        _saving = true;
        SetStatus("Saving…");
    }

    private string OwnName => NetworkService.Instance?.Username ?? "";
    /// <summary>
    /// Mirrors the back button's hit area onto the right side of the header.
    /// </summary>
    private Rect2 ViewOnlineRect() { Rect2 hit = TopBar.BackHitRect(0f); return new(ViewW - hit.End.X, hit.Position.Y, hit.Size.X, hit.Size.Y); }
    private void ViewOnline()
    {
        if (OwnName.Length == 0) return;
        HapticFeedback.Selection();
        ShopPanel.OpenUrl(PlayerCardSheet.ViewOnlineUrl(OwnName));
    }

    // Without a name change to spend, the field is locked.
    private void UpdateNameField()
    {
        // Only NeedToken locks the field; during a wait the field stays editable and Save refuses
        // the rename instead.
        bool editable = NameState != RenameState.NeedToken;
        _input.Editable = editable;
        _input.MouseDefaultCursorShape = editable ? CursorShape.Ibeam : CursorShape.PointingHand;
    }

    // A click on the locked field opens the shop where a name change is bought.
    private void OnNameFieldInput(InputEvent e)
    {
        if (!_input.Editable && e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // Accepting the click keeps the LineEdit from handling it as well.
            _input.AcceptEvent();
            _nameShortcut = true;
            OpenNameChangeShop();
        }
    }

    private void OpenNameChangeShop()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        ShopPanel.Open(this, ShopPanel.ShopFocus.NameChange);
    }

    // Server round-trip returned; show, save, or bail.
    private void OnUsernameUpdateFinished(bool ok, string message)
    {
        // Cleared before anything else so a failed rename can be retried.
        _saving = false;
        OnlineEconomy.RefreshWallet(); // a rename may have spent a name change
        if (!ok)
        {
            HapticFeedback.Error();
            // The server message is shown as given in the status line.
            SetStatus(message);
            return;
        }

        CommitAndClose(nameSaved: true);
    }

    private void CommitAndClose(bool nameSaved)
    {
        // Without a settings instance nothing is stored or sent, though the screen still closes.
        UserSettings? settings = UserSettings.Instance;
        bool pictureChanged = settings is not null && settings.AvatarId != _selected;
        bool frameChanged = settings is not null && settings.FrameId != _frameChoice;
        // Both values are stored and sent together even if only one changed: a new frame with the
        // same avatar still calls SetAvatar with the same id.
        if (pictureChanged || frameChanged)
        {
            settings!.SetAvatar(_selected);
            settings.SetFrame(_frameChoice);
            // Sends the values read back from settings, not the local fields.
            NetworkService.Instance?.TrySetAvatar(settings.AvatarId, settings.FrameId);
            RedrawEverywhere(GetTree().Root);
        }

        AudioManager.Instance?.PlaySfx("ui_open");
        // The toast shows only when something was saved; saving with no changes just closes.
        if (pictureChanged || frameChanged || nameSaved) InfoToast.Show(SavedToast);
        Close();
    }

    // Drawn screens bake their avatar/frame in `_Draw`, which Godot only re-runs on
    // QueueRedraw: walk the tree and repaint every canvas item.
    private static void RedrawEverywhere(Node node)
    {
        if (node is CanvasItem item) item.QueueRedraw();
        foreach (Node child in node.GetChildren()) RedrawEverywhere(child);
    }

    private void Dismiss()
    {
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        Close();
    }

    private void Close()
    {
        // Close can be reached from Save, Dismiss and the cancel key; the flag makes repeats
        // harmless and tells callbacks the screen is gone before QueueFree takes effect.
        if (_closed) return;
        _closed = true;
        QueueFree();
    }

    private void SetStatus(string status)
    {
        _status = status;
        // Layout runs so the new status gets drawn.
        Layout();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Cancel dismisses and primary saves; both mark the event handled so nothing else reacts
        // to it.
        if (ModalKeys.IsCancel(@event, _openedAt))
        {
            Dismiss();
            GetViewport().SetInputAsHandled();
        }
        else if (ModalKeys.IsPrimary(@event, _openedAt))
        {
            // Save() already no-ops while _saving.
            Save();
            GetViewport().SetInputAsHandled();
        }
    }

    private static Button MakeInvisibleButton(string name, Control parent, bool inList = false)
    {
        Button button = new() { Name = name };
        if (inList) button.MouseFilter = MouseFilterEnum.Pass; // lets a drag reach the scroll container
        StyleBoxEmpty empty = new();
        // Empty boxes for every state turn the button into an invisible hit area over painted art.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        parent.AddChild(button);
        return button;
    }

    private static void StyleVScrollBar(VScrollBar bar)
    {
        StyleBoxFlat track = new() { BgColor = new Color(RouteStyle.TitleWarm, 0.18f) };
        track.SetCornerRadiusAll(3);
        track.SetContentMarginAll(4f);
        bar.AddThemeStyleboxOverride("scroll", track);
        StyleBoxFlat grabber = new() { BgColor = RouteStyle.TitleWarm };
        grabber.SetCornerRadiusAll(3);
        grabber.SetContentMarginAll(4f);
        bar.AddThemeStyleboxOverride("grabber", grabber);
        bar.AddThemeStyleboxOverride("grabber_highlight", grabber);
        bar.AddThemeStyleboxOverride("grabber_pressed", grabber);
    }

    // ---- drawing ---------------------------------------------------------

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
        TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72f, HeaderCenterY), RouteStyle.TitleWarm);
        TopBar.DrawRowTitle(this, Title, ViewW);
        if (_viewOnlineBtn.Visible) DrawViewOnlineArrow(new Vector2(ViewW - 72f, HeaderCenterY));

        // Painted in order: background, header, top card, tabs, frame tab, then Save on top.
        DrawTopCard();
        DrawTabs();
        if (CurrentTab == Tab.Frame) DrawFrameTab();
        // A coin pill only for a price above 0; a free frame priced 0 falls through to the plain
        // button with the Free label.
        if (BuyPrice is > 0)
            DrawBuyPill(SaveRect(), SaveLabel, BuyShort, _saveBtn.IsPressed());
        else
            CanvasDrawing.DrawPrimaryButton(this, SaveRect(), SaveLabel,
                _saveBtn.IsPressed(), _saving || SaveBlocked, false);
    }

    private void DrawViewOnlineArrow(Vector2 center)
    {
        // Icon art sits on a 24-unit grid scaled to TopBar.IconPx; a diagonal plus two 8-unit
        // strokes form an arrow pointing up and to the right.
        float scale = TopBar.IconPx / 24f;
        Vector2 stem = center + new Vector2(-5, 5) * scale;
        Vector2 tip = center + new Vector2(5, -5) * scale;
        Color ink = RouteStyle.TitleWarm;
        DrawLine(stem, tip, ink, 2 * scale, true);
        DrawLine(tip, tip + new Vector2(-8, 0) * scale, ink, 2 * scale, true);
        DrawLine(tip, tip + new Vector2(0, 8) * scale, ink, 2 * scale, true);
    }

    // A coin-priced pill: the coin, then the price label.
    private void DrawBuyPill(Rect2 rect, string label, bool isShort, bool pressed)
    {
        // The empty-label call draws only the button body; the coin and label go on top.
        CanvasDrawing.DrawPrimaryButton(this, rect, "", pressed, false, isShort);
        int size = CanvasDrawing.PrimaryButtonFontSize;
        float width = UiType.Bold.GetStringSize(label, HorizontalAlignment.Left, -1f, size).X;
        // Coin 40 wide, 12 gap, then the label: 52 + width, centred.
        float startX = rect.GetCenter().X - (52f + width) / 2f;
        float centerY = rect.GetCenter().Y;
        // FramePackIcon doubles as the 40-pixel coin size.
        CoinIcon.DrawCoin(this, new Vector2(startX + FramePackIcon / 2f, centerY), FramePackIcon);
        DrawString(UiType.Bold, new Vector2(startX + FramePackIcon + 12f, centerY + size * 0.35f),
            label, HorizontalAlignment.Left, -1, size,
            isShort ? RouteStyle.TextDark : CanvasDrawing.PrimaryButtonInk(false));
    }

    /// <summary>
    /// Body size if the line fits the slot, otherwise Caption; drawing also clips the text at the
    /// slot width.
    /// </summary>
    internal static int NameLineFontSize(string line, float width)
        => UiType.Medium.GetStringSize(line, HorizontalAlignment.Left, -1f, UiType.Body).X <= width ? UiType.Body : UiType.Caption;

    private void DrawTopCard()
    {
        CanvasDrawing.DrawRoundedFlatRect(this, CardRect(), RouteStyle.PanelCream, CardRadius);

        // The selected avatar, drawn un-clipped so a ring bigger than its box still reads.
        Rect2 preview = PreviewShown();
        // A flag is drawn animated by the frame layer instead.
        if (FlagAvatar.ByAvatarId(_selected) is null) AvatarArt.Draw(this, _selected, preview);
        // The grey ring shows only without a frame, since frame 0 draws no overlay.
        if (_framePreview == 0) AvatarArt.DrawRing(this, preview.Grow(RingGrow), new Color(RouteStyle.TitleWarm, 0.5f), 2, preview.Size.Y * 0.25f + RingGrow);

        Rect2 field = FieldRect();
        CanvasDrawing.DrawRoundedFlatRect(this, field, RouteStyle.PanelInset, PillRadius);
        if (_input.HasFocus()) AvatarArt.DrawRing(this, field, RouteStyle.AccentOrange, 2, PillRadius);
        DrawGlyph("pencil", PencilSvg, new Vector2(field.End.X - 30, field.GetCenter().Y), 26, RouteStyle.TitleWarm);

        // Explains the field: what a rename costs, or when the wait ends.
        string line = NameLine;
        if (line.Length > 0)
        {
            Rect2 status = StatusRect();
            int size = NameLineFontSize(line, status.Size.X);
            // The baseline centres the ascent-minus-descent box on the middle of the slot.
            float textY = status.GetCenter().Y + (UiType.Medium.GetAscent(size) - UiType.Medium.GetDescent(size)) / 2f;
            DrawString(UiType.Medium, new Vector2(status.Position.X, textY), line,
                HorizontalAlignment.Left, status.Size.X, size, _status.Length > 0 ? RouteStyle.LockedPiece : RouteStyle.TitleWarm);
        }
    }

    private void DrawTabs()
    {
        Rect2 strip = TabsRect();
        CanvasDrawing.DrawRoundedFlatRect(this, strip, RouteStyle.PanelInset, PillRadius);
        Rect2 track = TabRect(Tab.Avatar);
        // The marker moves a full tab width times TabPosition, so 0.5 puts it halfway.
        Rect2 marker = new(track.Position.X + track.Size.X * TabPosition, track.Position.Y, track.Size.X, track.Size.Y);
        CanvasDrawing.DrawRoundedFlatRect(this, marker.Grow(-6f), RouteStyle.AccentOrange, 18f);
        DrawCentered(TabRect(Tab.Avatar), "Avatar", UiType.Heading, CurrentTab == Tab.Avatar ? RouteStyle.PanelCream : RouteStyle.TitleWarm);
        DrawCentered(TabRect(Tab.Frame), "Frame", UiType.Heading, CurrentTab == Tab.Frame ? RouteStyle.PanelCream : RouteStyle.TitleWarm);
    }

    private void DrawFrameTab()
    {
        var caption = FrameLockedCaption;
        if (caption.Length > 0)
        {
            Rect2 r = FrameCaptionRect();
            caption = UiType.Ellipsize(UiType.Medium, caption, UiType.Caption, r.Size.X); // fit the slot
            float w = UiType.Medium.GetStringSize(caption, HorizontalAlignment.Left, -1f, UiType.Caption).X;
            float baseline = r.GetCenter().Y + (UiType.Medium.GetAscent(UiType.Caption) - UiType.Medium.GetDescent(UiType.Caption)) / 2f;
            DrawString(UiType.Medium, new Vector2(r.GetCenter().X - w / 2f, baseline), caption, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
        }
        for (int i = 0; i < _frameTiles.Length; i++)
        {
            Rect2 tile = FrameTileRect(i);
            // Frame art is painted separately by FrameLayer; this loop draws the tile, the current
            // avatar at half alpha when locked, the badges and the text underneath.
            bool locked = !AvatarFrames.IsUnlocked(i);
            bool selected = i == _framePreview;
            float radius = tile.Size.Y * 0.25f;
            CanvasDrawing.DrawRoundedFlatRect(this, tile, RouteStyle.PanelInset, radius);
            AvatarArt.Draw(this, _selected, FrameAvatarRect(i), locked ? LockedAlpha : 1f);
            if (selected)
            {
                AvatarArt.DrawRing(this, tile.Grow(RingGrow), RouteStyle.AccentOrange, RingWidth, radius + RingGrow);
                if (!locked) DrawTileBadge(tile, CheckSvg, "check", RouteStyle.AccentOrange, RouteStyle.PanelCream);
            }
            // Locked tiles always get a lock badge, selected or not; the check only appears on an
            // unlocked selection.
            if (locked) DrawTileBadge(tile, LockSvg, "lock", RouteStyle.TitleWarm, RouteStyle.PanelCream);
            // Under the tile: Free, the price, or the frame's name.
            if (locked && AvatarFrames.IsPaid(i) && FreeFrame)
                DrawFreeUnder(tile);
            else if (locked && AvatarFrames.IsPaid(i))
                DrawPriceUnder(this, tile, FramePriceText);
            else
            {
                // A long name draws at a smaller size or ellipsized, never into the next column.
                string name = FrameNameShown(i, out int size, out float width);
                // Names are drawn 16 below the tile plus the ring allowance, in a lighter ink when
                // the frame is locked.
                DrawString(UiType.SemiBold, new Vector2(tile.GetCenter().X - width / 2f, tile.End.Y + RingGrow + 16f), name, HorizontalAlignment.Left, -1, size,
                    locked ? new Color(RouteStyle.TitleWarm, 0.7f) : RouteStyle.TitleWarm);
            }
        }
        // One full-width card for the frame pack.
        DrawPackCard(this, FramePackRect(), "Frame Pack", FramePackRow.CardLabel, FramePackRow.PriceText, FramePackRow.Buys, Iap.Available || FramePackRow.Owned);
        // The current avatar fills the pack card's icon slot, and on this tab DrawFrames paints
        // frame 4 over it.
        AvatarArt.Draw(this, _selected, FramePackAvatarRect());
    }

    internal string FrameNameShown(int id, out int size, out float width)
    {
        float max = FrameNameMaxWidth;
        // The whole cache is rebuilt whenever the available width changes, for example after a
        // resize.
        if (!Mathf.IsEqualApprox(max, _frameNamesFor))
        {
            for (int i = 0; i < _frameNames.Length; i++)
            {
                string name = AvatarFrames.Name(i);
                // FitSize picks a size with Caption and Caption - 4 as its bounds, then any
                // remaining overflow is ellipsized.
                int s = UiType.FitSize(UiType.SemiBold, name, UiType.Caption, UiType.Caption - 4, max);
                name = UiType.Ellipsize(UiType.SemiBold, name, s, max);
                _frameNames[i] = (name, s, UiType.SemiBold.GetStringSize(name, HorizontalAlignment.Left, -1f, s).X);
            }
            _frameNamesFor = max;
        }
        (string text, int fontSize, float w) = _frameNames[id];
        size = fontSize; width = w;
        return text;
    }

    // Corner badge on the tile: a check or a lock.
    private void DrawTileBadge(Rect2 tile, string svg, string key, Color fill, Color ink)
    {
        Vector2 center = new(tile.End.X - BadgeInset, tile.Position.Y + BadgeInset);
        // A background-colored halo 2 pixels wider separates the badge from the tile.
        DrawCircle(center, BadgeRadius + 2, RouteStyle.Background, true, -1f, true);
        DrawCircle(center, BadgeRadius, fill, true, -1f, true);
        DrawGlyph(key, svg, center, BadgeGlyph, ink);
    }

    // The preview's flag and frame, and on the Frame tab every frame at once.
    private void DrawFrames(CanvasItem ci)
    {
        if (FlagAvatar.ByAvatarId(_selected) is not null)
            AvatarArt.DrawAt(ci, _selected, PreviewShown(), _flagTime, 1f);
        if (_framePreview != 0)
            AvatarFrames.Draw(ci, _framePreview, PreviewShown(), 1f);

        if (CurrentTab == Tab.Frame)
        {
            // Starts at 1 because frame 0 has no overlay.
            for (int i = 1; i < _frameTiles.Length; i++)
                AvatarFrames.Draw(ci, i, FrameAvatarRect(i), AvatarFrames.IsUnlocked(i) ? 1f : LockedAlpha);
            AvatarFrames.Draw(ci, 4, FramePackAvatarRect(), 1f);
        }
    }

    // A faded Facebook entry labeled "Coming soon".
    private void DrawFacebookRow()
    {
        Rect2 row = FacebookRect();
        // Drawn on the grid so it scrolls with the rows.
        CanvasDrawing.DrawRoundedFlatRect(_grid, row, new Color(RouteStyle.PanelInset, 0.6f), CardRadius);
        Color textColor = new(RouteStyle.TitleWarm, 0.6f);
        float baseline = row.GetCenter().Y + (UiType.SemiBold.GetAscent(UiType.Heading) - UiType.SemiBold.GetDescent(UiType.Heading)) / 2f;
        _grid.DrawString(UiType.SemiBold, new Vector2(row.Position.X + 28f, baseline),
            FacebookLabel, HorizontalAlignment.Left, -1, UiType.Heading, textColor);
        Vector2 soonSize = UiType.SemiBold.GetStringSize(SoonTag, HorizontalAlignment.Left, -1f, UiType.Caption);
        // The tag is the text width plus 28 of padding, 32 tall, and inset a margin from the row's
        // right end.
        Rect2 tag = new(row.End.X - Margin - soonSize.X - 28f,
            row.GetCenter().Y - 16f, soonSize.X + 28f, 32f);
        CanvasDrawing.DrawRoundedFlatRect(_grid, tag, new Color(RouteStyle.TitleWarm, 0.22f),
            16f);
        DrawCentered(tag, SoonTag, UiType.Caption, textColor, _grid);
    }

    private void DrawGrid()
    {
        for (int i = 0; i < _tiles.Length; i++)
        {
            Rect2 box = TileRect(i);
            bool selected = i == _selected;
            // Only the popped selection animates; every other tile draws at full scale and alpha.
            float s = selected && _popAvatar == i ? Ease(_popT) : 1f;
            Rect2 items = selected ? Scaled(box, 0.94f + 0.06f * s) : box;
            float radius = items.Size.Y * 0.25f;

            // Emblems are drawn with frame 0, so each tile shows the bare avatar.
            AvatarArt.DrawFramed(_grid, i, 0, items, 1f);
            if (selected)
            {
                // The ring and badge fade in with s during the pop.
                AvatarArt.DrawRing(_grid, items.Grow(RingGrow), new Color(RouteStyle.AccentOrange, s), RingWidth, radius + RingGrow);
                Vector2 badge = new(items.End.X - BadgeInset, items.Position.Y + BadgeInset);
                _grid.DrawCircle(badge, BadgeRadius + 2, new Color(RouteStyle.Background, s), true, -1f, true);
                _grid.DrawCircle(badge, BadgeRadius, new Color(RouteStyle.AccentOrange, s), true, -1f, true);
                DrawGlyphOn(_grid, "check", CheckSvg, badge, BadgeGlyph, new Color(RouteStyle.PanelCream, s));
            }
            else
            {
                AvatarArt.DrawRing(_grid, items, new Color(RouteStyle.TitleWarm, 0.3f), 2, radius);
            }

            // Only emblem 0 carries a label.
            if (i == 0) DrawLabelUnder(box, "Default");
        }
        // Flag rows below the emblems, scrolled by the same container.
        DrawFlags();
        // Drawn only when the static hide flag is off, matching the button's visibility in Layout.
        if (!HidesFacebookRow) DrawFacebookRow();
    }

    private void DrawFlags()
    {
        Rect2 header = FlagsHeaderRect();
        float baseline = header.GetCenter().Y + (UiType.SemiBold.GetAscent(UiType.Heading) - UiType.SemiBold.GetDescent(UiType.Heading)) / 2f;
        _grid.DrawString(UiType.SemiBold, new Vector2(header.Position.X, baseline), FlagsLabel,
            HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        string note = FlagsPriceNote;
        Vector2 noteSize = UiType.SemiBold.GetStringSize(note, HorizontalAlignment.Left, -1f, UiType.Caption);
        _grid.DrawString(UiType.SemiBold, new Vector2(header.End.X - noteSize.X, baseline), note,
            HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
        // Draws the pack card's background and texts; its flag icon is painted by the flag layer.
        DrawFlagPack(FlagPackRect());
        for (int i = 0; i < _flagTiles.Length; i++)
        {
            FlagAvatar flag = FlagAvatar.Catalog[i];
            // Locked flags show their price; free unlocked flags show Free unless selected, where
            // the check badge already marks them.
            if (FlagLocked(flag))
                DrawPriceUnder(_grid, FlagTileRect(i), PriceTexts[i]);
            else if (flag.Free && flag.AvatarId != _selected) // granted, not bought
                DrawLabelUnder(FlagTileRect(i), FreeLabel);
        }
    }

    private static bool FlagLocked(FlagAvatar flag)
        => !(Cosmetics.Instance?.IsFlagOwned(flag.Id) ?? flag.Free); // no wallet → only what is free

    private void DrawFlagTiles(CanvasItem ci)
    {
        Rect2 pack = FlagPackRect();
        // A 48-pixel slot 16 in from the pack card's left edge, centred vertically; the first
        // catalog flag is drawn there.
        Rect2 home = new(pack.Position.X + 16f, pack.GetCenter().Y - 24f, 48f, 48f);
        AvatarArt.DrawAt(ci, FlagAvatar.Catalog[0].AvatarId, home, _flagTime, 1f);

        // Only what the viewport reaches, with one tile of slack.
        float top = _scroll.ScrollVertical - TileSize, bottom = _scroll.ScrollVertical + _scroll.Size.Y + TileSize;
        for (int i = 0; i < _flagTiles.Length; i++)
        {
            Rect2 box = FlagTileRect(i);
            if (box.End.Y < top || box.Position.Y > bottom) continue;

            FlagAvatar flag = FlagAvatar.Catalog[i];
            bool selected = flag.AvatarId == _selected;
            float s = selected && _popAvatar == flag.AvatarId ? Ease(_popT) : 1f;
            Rect2 items = selected ? Scaled(box, 0.94f + 0.06f * s) : box;
            float radius = items.Size.Y * 0.25f;

            AvatarArt.DrawAt(ci, flag.AvatarId, items, _flagTime, 1f);
            if (selected) AvatarArt.DrawRing(ci, items.Grow(RingGrow), new Color(RouteStyle.AccentOrange, s), RingWidth, radius + RingGrow);
            bool locked = FlagLocked(flag);
            if (locked || selected)
            {
                Vector2 badge = new(items.End.X - BadgeInset, items.Position.Y + BadgeInset);
                // An unselected locked tile uses the muted fill; a selected tile uses orange even
                // when locked but keeps the lock glyph.
                Color fill = locked && !selected ? RouteStyle.TitleWarm : RouteStyle.AccentOrange;
                ci.DrawCircle(badge, BadgeRadius + 2, new Color(RouteStyle.Background, s), true, -1f, true);
                ci.DrawCircle(badge, BadgeRadius, new Color(fill, s), true, -1f, true);
                if (locked) DrawGlyphOn(ci, "lock", LockSvg, badge, BadgeGlyph, new Color(RouteStyle.PanelCream, s));
                else DrawGlyphOn(ci, "check", CheckSvg, badge, BadgeGlyph, new Color(RouteStyle.PanelCream, s));
            }
        }
    }

    // A coin icon and the cost under the tile.
    private static void DrawPriceUnder(CanvasItem ci, Rect2 tile, string priceText)
    {
        float width = UiType.SemiBold.GetStringSize(priceText, HorizontalAlignment.Left, -1f, UiType.Caption).X;
        // The 22 is an 18-pixel coin plus a 4-pixel gap, and the pair is centred under the tile.
        float startX = tile.GetCenter().X - (22f + width) / 2f;
        float baseline = tile.End.Y + RingGrow + 16f;
        // The coin centre sits half its width in and is raised to about the middle of the text.
        CoinIcon.DrawCoin(ci, new Vector2(startX + 9f, baseline - UiType.Caption / 2.8f), 18f);
        ci.DrawString(UiType.SemiBold, new Vector2(startX + 18f + 4f, baseline), priceText, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
    }

    private void DrawFreeUnder(Rect2 tile)
    {
        float width = UiType.SemiBold.GetStringSize(FreeLabel, HorizontalAlignment.Left, -1f, UiType.Caption).X;
        float baseline = tile.End.Y + RingGrow + 16f;
        DrawString(UiType.SemiBold, new Vector2(tile.GetCenter().X - width / 2f, baseline),
            FreeLabel, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
    }

    /// <summary>
    /// Bright when purchases are available or the pack is already owned.
    /// </summary>
    private void DrawFlagPack(Rect2 row) =>
        DrawPackCard(_grid, row, "World Flag Pack", FlagPackRow.DetailLabel, FlagPackRow.PriceText, FlagPackRow.Buys, Iap.Available || FlagPackRow.Owned);

    // A full-width pack card: title and detail on the left, price button on the right.
    private static void DrawPackCard(CanvasItem ci, Rect2 row, string name, string detail, string price, bool buys, bool bright)
    {
        CanvasDrawing.DrawRoundedFlatRect(ci, row, RouteStyle.PanelCream, CardRadius);
        float centerY = row.GetCenter().Y;
        // A dim card fades the title, the detail and an unbought price to 60 percent.
        float alpha = bright ? 1f : 0.6f;
        float textX = row.Position.X + CardPad + FlagPackIcon + CardPad;
        Vector2 priceSize = UiType.SemiBold.GetStringSize(price, HorizontalAlignment.Left, -1f, UiType.Heading);
        // The price button hugs the price text with 16 of padding on each side, sits CardPad in
        // from the right edge and is centred vertically.
        Rect2 button = new(row.End.X - CardPad - priceSize.X - 32f, centerY - 22f, priceSize.X + 32f, FlagsHeaderH);
        // Title and detail shrink to fit between the icon column and a point 12 short of the
        // button.
        float titleMax = button.Position.X - 12f - textX;
        ci.DrawString(UiType.SemiBold, new Vector2(textX, centerY - 4), name, HorizontalAlignment.Left, -1, UiType.FitScaled(UiType.SemiBold, name, 26, titleMax), new Color(RouteStyle.TextDark, alpha));
        ci.DrawString(UiType.Medium, new Vector2(textX, centerY + 22), detail, HorizontalAlignment.Left, -1, UiType.FitScaled(UiType.Medium, detail, 16, titleMax), new Color(RouteStyle.TitleWarm, alpha));
        // Orange fill with cream text when the pack can be bought; otherwise the inset fill.
        CanvasDrawing.DrawRoundedFlatRect(ci, button, buys ? RouteStyle.AccentOrange : RouteStyle.PanelInset, 22f);
        ci.DrawString(UiType.SemiBold, new Vector2(button.Position.X + CardPad, centerY + UiType.Heading / 2.8f),
            price, HorizontalAlignment.Left, -1, UiType.Heading, buys ? RouteStyle.PanelCream : new Color(RouteStyle.TitleWarm, alpha));
    }

    private void DrawLabelUnder(Rect2 tile, string text)
    {
        Vector2 size = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1f, UiType.Caption);
        _grid.DrawString(UiType.SemiBold, new Vector2(tile.GetCenter().X - size.X / 2f, tile.End.Y + RingGrow + 16f), text, HorizontalAlignment.Left, -1, UiType.Caption, RouteStyle.TitleWarm);
    }

    /// <summary>
    /// Keeps the centre and multiplies the size; a 100 box at 0.94 becomes 94, trimmed by 3 on each
    /// side.
    /// </summary>
    private static Rect2 Scaled(Rect2 rect, float scale)
        => new(rect.GetCenter() - rect.Size * scale / 2f, rect.Size * scale);

    // SVG glyphs rendered at the requested size and tinted.
    private void DrawGlyph(string key, string svg, Vector2 center, float size, Color tint)
        => DrawGlyphOn(this, key, svg, center, size, tint);
    private static void DrawGlyphOn(CanvasItem ci, string key, string svg, Vector2 center, float size, Color tint)
    {
        // Nothing is drawn when no texture comes back.
        if (Icons.SvgTexture(key, svg, 24, size) is { } icon)
            Icons.DrawSharp(ci, icon, center, tint);
    }

    private void DrawCentered(Rect2 rect, string text, int size, Color color, CanvasItem? on = null)
    {
        Font font = UiType.SemiBold;
        Vector2 extent = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size);
        float baseline = rect.GetCenter().Y + (font.GetAscent(size) - font.GetDescent(size)) / 2f;
        (on ?? (CanvasItem)this).DrawString(font, new Vector2(rect.GetCenter().X - extent.X / 2f, baseline),
            text, HorizontalAlignment.Left, -1, size, color);
    }
}
