using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

// The Arrow Grid screen: a 3-by-3 plaque under a header with the slide countdown; two tool cells below recycle the grid
// and switch into move mode. Tapping an item opens its confirm sheet; [i] opens ShopGridHelpSheet. All art is code-drawn.
/// <summary>The Arrow Grid screen: a 3-by-3 plaque under a header, with two tool cells below.</summary>
internal sealed partial class ShopGridView : Control
{
    internal const float HeaderHeight = 56f, Gap = 12f;
    private const float TileAspectMax = 1.1f, TileAspectMin = 0.95f;
    internal const float ToolsHeight = 64f;
    private const float ToolsGapTop = 14f;
    private const float InfoRadius = 20f, PillRadius = 20f;
    internal const float OutSec = 0.28f, InSec = 0.30f;

    internal const string Title = "Arrow Grid";
    internal const string RecycleLabel = "Recycle grid";
    internal const string MoveLabel = "Move · ";
    internal const string MovePickItem = "Pick a spot to move";
    internal const string MovePickNeighbor = "Pick a spot next to it";
    internal const string NeedsConnection = "The Arrow Grid needs a connection";
    internal const string Loading = "Loading your grid…";
    internal const string LoadFailed = "The grid couldn't load. Try again soon.";
    internal const string EmptyTapToast = "Empty: fills on the next slide";
    internal const string GemTapToast = "Bonus: buy its row or column";
    internal const string MoveNotNeighbor = "Pick a spot next to it";
    internal const string MoveNothing = "Pick an item to move";

    private readonly ShopGridTile[] _tiles = new ShopGridTile[9];
    private readonly Vector2[] _home = new Vector2[9];
    private readonly ShopPanel _host;
    private readonly Button _infoBtn, _recycleBtn, _moveBtn;
    private readonly StyleBoxFlat _pill = new();
    private float _tileW, _tileH, _gridTop, _toolsTop;
    private Rect2 _recycleRect, _moveRect;
    private Vector2 _infoCenter;
    private int _hover = -1;
    private bool _moveMode;
    private int _moveFrom = -1;
    private int _shownVersion = -1;
    /// <summary>
    /// 10 is the move price shown until a grid supplies one, the same fallback used in ShowGrid and
    /// OpenInfo.
    /// </summary>
    private string _slideText = "", _recycleSub = "", _moveLabel = MoveLabel, _movePrice = 10.ToString(CultureInfo.InvariantCulture);
    private double _secondAccum;
    /// <summary>The slide moment already retargeted this run, so the once-a-second tick can't spin on it: after a reload
    /// the stored slide time can already have passed, and the next tick must not fire a second refresh.</summary>
    private long _refreshedForSlide;
    private int _textSize = UiType.Body;

    // The reveal beat's state machine; Out clears the bought tile and its row and column, In brings the changed tiles
    // back. -1 marks "nothing bought right now".
    private enum Phase : byte { Idle, Out, In }
    private Phase _phase;
    private float _phaseT;
    private int _boughtSpot = -1;
    // Per-tile flag: only tiles that actually changed animate.
    private readonly bool[] _animated = new bool[9];
    private bool _appAway; // set while the app is paused or, on a phone, unfocused

    // The grid's own slide countdown reads straight off the server's nextSlideAt, here just as on every open grid.
    internal static string SlideLine(long nextSlideAtMs, long nowMs) =>
        "Slides down in " + HomeScreen.DailyCountdown(TimeSpan.FromMilliseconds(Math.Max(0L, nextSlideAtMs - nowMs)));

    internal float FitHeight { get; set; }

    public ShopGridView(ShopPanel host)
    {
        _host = host;
        Name = "GridView";
        MouseFilter = MouseFilterEnum.Pass;
        for (int i = 0; i < 9; i++)
        {
            // A per-iteration copy, so each handler keeps its own spot rather than the final loop
            // value.
            int spot = i;
            var tile = new ShopGridTile { Name = $"Spot{i}" };
            tile.Hit.Pressed += () => OnSpotPressed(spot);
            // The silhouette reacts the moment a finger reaches it (hover and the press itself), so the highlight
            // lands on the tap, not on release.
            tile.Hit.MouseEntered += () => SetHover(spot);
            tile.Hit.ButtonDown += () => SetHover(spot);
            tile.Hit.MouseExited += () => { if (_hover == spot) SetHover(-1); };
            _tiles[i] = tile;
            AddChild(tile);
        }
        _infoBtn = HitButton("InfoBtn", OpenInfo);
        _recycleBtn = HitButton("RecycleBtn", OnRecyclePressed);
        _moveBtn = HitButton("MoveBtn", ToggleMoveMode);
        _pill.SetCornerRadiusAll((int)PillRadius);
        Resized += Layout;
        VisibilityChanged += OnVisibilityChanged;
    }

    // A plain hit button with every state box emptied: the art and text are all drawn by `_Draw`.
    private Button HitButton(string name, Action onPressed)
    {
        var button = new Button { Name = name, MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        button.Pressed += onPressed;
        AddChild(button);
        return button;
    }

    public override void _Ready()
    {
        ShopGridClient.Changed += OnGridChanged;
        Progress.Instance.Changed += QueueRedraw;
        // NetworkService.Instance may be absent, so subscribe and unsubscribe are both guarded the
        // same way.
        if (NetworkService.Instance != null) NetworkService.Instance.OnlineStateChanged += OnOnlineChanged;
        ShowGrid(ShopGridClient.Grid);
        Layout();
    }

    public override void _ExitTree()
    {
        ShopGridClient.Changed -= OnGridChanged;
        Progress.Instance.Changed -= QueueRedraw;
        if (NetworkService.Instance != null) NetworkService.Instance.OnlineStateChanged -= OnOnlineChanged;
    }

    private void OnOnlineChanged()
    {
        // Coming back online retries a missing grid, but only while the screen is visible.
        if (IsVisibleInTree() && ShopGridClient.Grid == null) ShopGridClient.Refresh();
        QueueRedraw();
    }

    // _Process runs only while the view is on screen.
    private void OnVisibilityChanged() => SetProcess(IsVisibleInTree());

    // Tracks Layout's fitted tile size.
    internal float ContentHeight => _toolsTop + ToolsHeight + 8f;

    private void Layout()
    {
        float w = Size.X;
        if (w <= 0f) return;
        // Three columns share the width less two gaps; 360px gives (360 − 24) / 3 = 112.
        _tileW = (w - Gap * 2f) / 3f;
        // The header, the plaque's gaps and the tool row take 166px of the fitted height; the tiles share the rest.
        float tileStrip = 166f;
        // Worked example: FitHeight 616 gives (616 − 166) / 3 = 150 per tile. Without a fitted
        // height, the tile is 1.1 times its width.
        float rawTileH = FitHeight > 0f ? (FitHeight - tileStrip) / 3f : _tileW * TileAspectMax;
        // Tile height stays within 0.95 to 1.1 of the tile width. For example, a 360px width gives
        // tileW 112, so height is clamped to 106.4..123.2, and the 150 above becomes 123.2.
        _tileH = Mathf.Clamp(rawTileH, _tileW * TileAspectMin, _tileW * TileAspectMax);
        _gridTop = HeaderHeight;
        float plaqueBottom = _gridTop + _tileH * 3f + Gap * 2f;
        _toolsTop = plaqueBottom + ToolsGapTop;
        for (int i = 0; i < 9; i++)
        {
            // Home is each spot's resting top-left, which the animations offset from and return
            // to.
            _home[i] = new Vector2(ShopGrid.Column(i) * (_tileW + Gap), _gridTop + ShopGrid.Row(i) * (_tileH + Gap));
            var t = _tiles[i];
            t.Size = new Vector2(_tileW, _tileH);
            t.PivotOffset = t.Size / 2f;
            // During a reveal beat, tiles keep their animated pose; only the home positions and
            // sizes move underneath.
            if (_phase == Phase.Idle) ResetTile(i);
        }
        // The header's round info button sits top-right.
        _infoCenter = new Vector2(w - InfoRadius - 2f, HeaderHeight / 2f - 2f);
        // The info tap target is a full header-height square centred on the 20-radius circle,
        // larger than the drawn button.
        Place(_infoBtn, new Rect2(_infoCenter - new Vector2(HeaderHeight / 2f, HeaderHeight / 2f), new Vector2(HeaderHeight, HeaderHeight)));
        // With w = 360, recycle takes (360 − 12) × 0.6 = 208.8 and move gets the remaining 139.2.
        float toolW = (w - Gap) * 0.6f; // recycle takes six tenths of the row
        _recycleRect = new Rect2(0f, _toolsTop, toolW, ToolsHeight);
        _moveRect = new Rect2(toolW + Gap, _toolsTop, w - toolW - Gap, ToolsHeight);
        Place(_recycleBtn, _recycleRect);
        Place(_moveBtn, _moveRect);
        // The recycle label type-fits its cell.
        float labelW = _recycleRect.Size.X - 68f;
        _textSize = UiType.Body;
        while (_textSize > 12 && UiType.SemiBold.GetStringSize(RecycleLabel, HorizontalAlignment.Left, -1, _textSize).X > labelW) _textSize--;
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, ContentHeight);
        QueueRedraw();
    }

    private static void Place(Control c, Rect2 r)
    {
        c.Position = r.Position;
        c.Size = r.Size;
    }

    // --- Tests and internals ----------------------------------------------------------------------------------------
    internal Rect2 TileRect(int spot) => new(_home[spot], new Vector2(_tileW, _tileH));
    internal Rect2 RecycleRect => _recycleRect;
    internal Rect2 MoveRect => _moveRect;
    internal bool Animating => _phase != Phase.Idle;
    internal ShopGridTile Tile(int spot) => _tiles[spot];
    internal bool MoveMode => _moveMode;
    internal int MoveFrom => _moveFrom;
    internal string SlideText => _slideText;
    internal string RecycleSub => _recycleSub;

    // --- Refresh ----------------------------------------------------------------------------------------------------
    private void OnGridChanged()
    {
        var grid = ShopGridClient.Grid;
        // A buy's reveal beat: hold the old grid on screen until the overlay covers it; anything else (a reload, a
        // recycle, a move, a purchase straight through) just shows.
        if (grid != null && _boughtSpot >= 0 && !MotionSettings.ReducedMotion && IsVisibleInTree())
        {
            StartPhase(Phase.Out);
            return;
        }
        _boughtSpot = -1;
        ShowGrid(grid, pop: grid != null && _shownVersion >= 0 && grid.Version != _shownVersion);
    }

    private void ShowGrid(ShopGridBody? grid, bool pop = false)
    {
        bool animate = pop && grid != null && !MotionSettings.ReducedMotion && IsVisibleInTree();
        for (int i = 0; i < 9; i++)
        {
            GridSpotBody? data = grid?.Spots[i];
            // Changed is computed against the tile's previous spot before SetSpot replaces it.
            bool changed = !Same(_tiles[i].Spot, data);
            _tiles[i].SetSpot(data);
            _tiles[i].Visible = grid != null;
            // Only tiles whose contents really differ pop, and only when the caller asked for pop.
            _animated[i] = animate && changed;
        }
        _shownVersion = grid?.Version ?? -1;
        _recycleSub = grid == null ? "" : RecycleSubLabel(grid);
        _movePrice = (grid?.MovePrice ?? 10).ToString(CultureInfo.InvariantCulture);
        // Resetting the cached minute makes the UpdateSlideText call below redraw even when the
        // minute count hasn't changed.
        _slideMinute = -1; // a fresh grid owes a text update this frame
        // A picked move source is dropped when the grid is gone, the index is out of range, or its
        // spot came back empty, because none of those leave anything to move.
        if (grid == null || _moveFrom >= 9 || (_moveFrom >= 0 && grid.Spots[_moveFrom].Kind == "empty")) _moveFrom = -1; // nothing to move any more
        RefreshHighlights();
        UpdateSlideText();
        RetargetAmbient();
        // An In beat starts only if at least one tile changed; otherwise the tiles stay at rest.
        if (_animated.Any(a => a)) StartPhase(Phase.In);
        QueueRedraw();
    }

    // Data equality: a new GridSpotBody instance every refresh never blinks a tile that landed on the same kind.
    private static bool Same(GridSpotBody? a, GridSpotBody? b) => a != null && b != null
        ? a.Kind == b.Kind && a.GemKind == b.GemKind && a.Amount == b.Amount && a.ItemKind == b.ItemKind
            && a.ItemId == b.ItemId && a.Price == b.Price
        : ReferenceEquals(a, b);

    private void StartPhase(Phase phase)
    {
        _phase = phase;
        _phaseT = 0f;
        StopAmbient();
        if (phase == Phase.Out)
            for (int i = 0; i < 9; i++) _animated[i] = i == _boughtSpot || ShopGrid.InCross(_boughtSpot, i);
        Step(0f);
    }

    // --- Per-second clock --------------------------------------------------------------------------------------------
    private long _slideMinute = -1; // the visible line changes once a minute; the repaint rides that, not every second

    public override void _Process(double delta)
    {
        // A beat that is running steps instead of the ambient effects, so the two never pose a
        // tile in the same frame.
        if (!IsVisibleInTree()) return;
        // A reveal beat owns the screen until it settles, so resting silhouettes can't steal its pose.
        if (_phase != Phase.Idle) Step((float)delta);
        else StepAmbient(delta);
        _secondAccum += delta;
        if (_secondAccum < 1.0) return;
        // The remainder is dropped, so the check runs about once a second rather than catching up.
        _secondAccum = 0d;
        UpdateSlideText();
    }

    private void UpdateSlideText()
    {
        var grid = ShopGridClient.Grid;
        if (grid == null) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The slide's own moment refreshes the grid once, and is recorded so the next tick stays quiet about it.
        if (now >= grid.NextSlideAt && _refreshedForSlide != grid.NextSlideAt)
        {
            _refreshedForSlide = grid.NextSlideAt;
            ShopGridClient.Refresh();
        }
        // Whole minutes left, floored and never negative. For example, 125,000 ms left gives 2,
        // and 59,999 ms gives 0.
        long minute = Math.Max(0L, grid.NextSlideAt - now) / 60_000; // the clock turns over once a minute: nothing to draw until then
        if (minute == _slideMinute) return;
        _slideMinute = minute;
        _slideText = SlideLine(grid.NextSlideAt, now);
        QueueRedraw();
    }

    // --- The reveal beat: one frame advances the whole orthogonal set (bought tile fades out, the rest skitter away) ---
    private void Step(float dt)
    {
        _phaseT += dt;
        if (_phase == Phase.Out)
        {
            float k = Mathf.Clamp(_phaseT / OutSec, 0f, 1f);
            // Worked number: halfway through, k = 0.5 gives e = 0.25, so the bought tile is at
            // scale 0.9 and neighbours are 0.175 of a tile width out, while alpha is already at
            // 0.5.
            float e = k * k; // ease-in: a whisper, then the set is gone
            int br = ShopGrid.Row(_boughtSpot), bc = ShopGrid.Column(_boughtSpot);
            for (int i = 0; i < 9; i++)
            {
                if (!_animated[i]) continue;
                var t = _tiles[i];
                if (i == _boughtSpot)
                {
                    t.Scale = Vector2.One * (1f - 0.4f * e);
                    t.Position = _home[i];
                }
                else
                {
                    // Each crossed tile slides straight away from the bought spot. Tiles in the
                    // same row move horizontally and tiles in the same column move vertically,
                    // since the other sign is 0.
                    Vector2 dir = new(Math.Sign(ShopGrid.Column(i) - bc), Math.Sign(ShopGrid.Row(i) - br));
                    t.Position = _home[i] + dir * (_tileW * 0.7f * e);
                    t.Scale = Vector2.One;
                }
                t.Modulate = new Color(1f, 1f, 1f, 1f - k);
            }
            if (k >= 1f)
            {
                // This is cleared before the grid is re-shown, so a Changed event arriving
                // afterwards shows the grid directly instead of restarting Out.
                _boughtSpot = -1;
                // Re-show the grid and pop what changed.
                ShowGrid(ShopGridClient.Grid, pop: true);
                // ShowGrid with pop can start Phase.In on its own. Ending only while still in Out
                // keeps that In beat from being cut off on its first frame.
                if (_phase == Phase.Out) EndPhase();
            }
            return;
        }
        if (_phase == Phase.In)
        {
            float k = Mathf.Clamp(_phaseT / InSec, 0f, 1f);
            // Worked number: k = 0.5 gives e = 0.75, so scale is 0.7 + 0.3 × 0.75 = 0.925 while
            // alpha is 0.5.
            float e = 1f - (1f - k) * (1f - k); // ease-out: the set pops back, then rests
            for (int i = 0; i < 9; i++)
            {
                if (!_animated[i]) continue;
                var t = _tiles[i];
                t.Position = _home[i];
                t.Scale = Vector2.One * (0.7f + (1f - 0.7f) * e);
                t.Modulate = new Color(1f, 1f, 1f, k);
            }
            if (k >= 1f) EndPhase();
        }
    }

    private void EndPhase()
    {
        _phase = Phase.Idle;
        for (int i = 0; i < 9; i++)
        {
            _animated[i] = false;
            ResetTile(i);
        }
    }

    private void ResetTile(int i)
    {
        var t = _tiles[i];
        t.Position = _home[i];
        t.Scale = Vector2.One;
        t.Modulate = Colors.White;
    }

    // ---- SILHOUETTE AMBIENT LIFE ----
    // The engine (ShopGridAmbient) owns the periods and targeting; this screen only pushes the grid's tiles into it
    // and drives each effect on them. Everything halts while the app is away or reduced motion is on.
    private readonly ShopGridAmbient _ambient = new();
    internal ShopGridAmbient Ambient => _ambient;
    internal void StepAmbientForTest(double dt) => StepAmbient(dt); // the clock, headlessly; draw-only, no gameplay state
    internal void SetAppAwayForTest(bool away) => _appAway = away; // tests drive the pause/resume pair headlessly

    public override void _Notification(int what)
    {
        // A pause, or losing focus on a phone, halts the ambient loop; resuming or regaining focus restarts it.
        if (what == NotificationApplicationPaused || (what == NotificationApplicationFocusOut && OS.HasFeature("mobile"))) _appAway = true;
        else if (what == NotificationApplicationResumed || what == NotificationApplicationFocusIn) _appAway = false;
    }

    private void StepAmbient(double delta)
    {
        // Reduced motion or an app that is away rests every running effect, rather than freezing
        // tiles mid-pose.
        if (MotionSettings.ReducedMotion || _appAway) { StopAmbient(); return; }
        _ambient.Step(delta);
        // Ended effects rest before this frame's effects paint: a single-tile effect on its tile, the wave on every tile.
        for (int i = 0; i < _ambient.EndedCount; i++) Rest(_ambient.Ended(i));
        for (int i = 0; i < _ambient.ActiveCount; i++)
        {
            var fx = _ambient.Active(i);
            float t = fx.Progress(_ambient.Time);
            if (fx.Spot >= 0) _tiles[fx.Spot].Ambient(fx.Kind, t);
            else for (int s = 0; s < 9; s++) _tiles[s].Ambient(fx.Kind, ShopGridAmbient.WaveAt(t, s));
        }
    }

    private void Rest(ShopGridAmbient.Effect fx)
    {
        if (fx.Spot >= 0) _tiles[fx.Spot].EndAmbient(fx.Kind);
        else foreach (var tile in _tiles) tile.EndAmbient(fx.Kind);
    }

    private void StopAmbient()
    {
        // Rests every active effect, then clears the engine.
        for (int i = 0; i < _ambient.ActiveCount; i++) Rest(_ambient.Active(i));
        _ambient.Clear();
    }

    // Every effect rests before the new targets are set.
    private void RetargetAmbient()
    {
        StopAmbient();
        // Each Fx value 0 through 10 gets a target mask of the visible tiles that support it, with
        // bit i standing for spot i.
        for (int k = 0; k < 11; k++)
        {
            int mask = 0;
            for (int i = 0; i < 9; i++)
                if (_tiles[i].Visible && _tiles[i].Can((ShopGridAmbient.Fx)k)) mask |= 1 << i;
            _ambient.SetTargets((ShopGridAmbient.Fx)k, mask);
        }
    }

    // --- Input ------------------------------------------------------------------------------------------------------
    internal void PressSpotForTest(int spot) => OnSpotPressed(spot);
    internal void HoverForTest(int spot) => SetHover(spot);
    internal void StepForTest(float dt) => Step(dt);

    private void SetHover(int spot)
    {
        if (_hover == spot) return;
        _hover = spot;
        RefreshHighlights();
    }

    // Hovering an item lights its row and column; in move mode the chosen spot and its neighbors light up.
    private void RefreshHighlights()
    {
        var grid = ShopGridClient.Grid;
        // In move mode, highlights follow the chosen source; otherwise they follow the hovered
        // spot.
        int src = _moveMode ? _moveFrom : _hover;
        // Row and column lighting applies only when hovering an item outside move mode; gems and
        // empty spots light nothing.
        bool moveSrc = !_moveMode && grid != null && src >= 0 && grid.Spots[src].IsItem;
        for (int i = 0; i < 9; i++)
        {
            // Move mode lights the orthogonal neighbours of the source; hover lights the whole row
            // and column.
            bool isNeighbor = _moveMode ? _moveFrom >= 0 && ShopGrid.AreNeighbors(_moveFrom, i) : moveSrc && ShopGrid.InCross(src, i);
            _tiles[i].SetHighlight(moveSrc && i == src, isNeighbor, _moveMode && i == _moveFrom);
        }
    }

    private void OnSpotPressed(int spot)
    {
        var grid = ShopGridClient.Grid;
        // Taps are ignored while a reveal beat runs, so the grid can't be bought from
        // mid-animation.
        if (grid == null || _phase != Phase.Idle) return;
        if (!OnlineEconomy.IsOnline) { InfoToast.Show("Spending needs a connection"); return; }
        var data = grid.Spots[spot];
        if (_moveMode)
        {
            PickMove(grid, spot);
            return;
        }
        if (data.Kind == "empty") { InfoToast.Show(EmptyTapToast); return; }
        if (data.IsGem) { InfoToast.Show(GemTapToast); return; }
        AudioManager.Instance?.PlaySfx("ui_open");
        string name = ShopGridTile.ItemName(data);
        if (Progress.Instance.Coins < data.Price)
        {
            // After a top-up, the callback re-enters this method, so every check runs again
            // against the then-current grid.
            TopUpDrawer.Open(_host, name, data.Price, () => OnSpotPressed(spot));
            return;
        }
        var sheet = new ShopGridConfirmSheet { Title = "Buy " + name + "?", Lines = BuyLines(grid, spot), NodeName = "GridBuySheet", ConfirmLabel = $"Buy · {data.Price} coins", Spot = data };
        // The version is captured when the sheet opens, so the buy names the grid the player
        // actually saw.
        int version = grid.Version;
        sheet.Confirmed += () => Buy(spot, version, data, name);
        _host.AddChild(sheet);
    }

    internal static string[] BuyLines(ShopGridBody grid, int spot)
    {
        var item = grid.Spots[spot];
        var lines = new List<string> { ShopGridArt.RarityLabel(item.Rarity) + " · " + ShopGridTile.KindLabel(item.ItemKind) };
        lines.Add(item.Discount > 0 ? $"{item.Price} coins: {item.Discount}% off (normally {item.ListPrice})." : $"{item.Price} coins.");
        if (item.GridOnly) lines.Add("Grid-only: never sold anywhere else.");
        string[] picks = Enumerable.Range(0, 9).Where(i => ShopGrid.InCross(spot, i) && grid.Spots[i].IsGem)
            .Select(i => ShopGridTile.GemLabel(grid.Spots[i])).ToArray();
        if (picks.Length > 0) lines.Add("Bonus in its row and column, yours too: " + string.Join(", ", picks) + ".");
        lines.Add("Its row and column roll again: new items, bonuses or empty spots.");
        return lines.ToArray();
    }

    // A bought item equips right away where it can, then the reveal opens.
    private void Buy(int spot, int version, GridSpotBody data, string name)
    {
        // Set before spending, so the Changed event from a successful buy takes the reveal path. A
        // failed buy clears it again.
        _boughtSpot = spot;
        _host.Spend("Buying " + name, done => ShopGridClient.Buy(spot, version, done), null, result =>
        {
            if (!result.Ok) { _boughtSpot = -1; return; }
            bool equipped = EquipBought(data);
            ShopGridReveal.Open(_host, data, result.Body?.Gems, equipped);
        });
    }

    // Equips an owned bought cosmetic; true only when it is the one worn now, so the reveal can say so.
    internal static bool EquipBought(GridSpotBody data)
    {
        var cosmetics = Cosmetics.Instance;
        switch (data.ItemKind)
        {
            // Each kind equips only if the item is now owned, and reports true only when the equip
            // actually took.
            case "skin": if (cosmetics.IsOwned(data.ItemId)) { cosmetics.Equip(data.ItemId); return cosmetics.EquippedSkinId == data.ItemId; } break;
            case "surface": if (cosmetics.IsSurfaceOwned(data.ItemId)) { cosmetics.EquipSurface(data.ItemId); return cosmetics.EquippedSurfaceId == data.ItemId; } break;
            case "effect": if (cosmetics.IsEffectOwned(data.ItemId)) { cosmetics.EquipEffect(data.ItemId); return cosmetics.EquippedEffectId == data.ItemId; } break;
            case "form": if (cosmetics.IsFormOwned(data.ItemId)) { cosmetics.EquipForm(data.ItemId); return cosmetics.EquippedFormId == data.ItemId; } break;
            case "palette": if (cosmetics.IsPaletteOwned(data.ItemId)) { cosmetics.EquipPalette(data.ItemId); return cosmetics.EquippedPaletteId == data.ItemId; } break;
            case "tapsound": if (TapSound.IsBought(data.ItemId) && UserSettings.Instance is { } settings) { settings.SetTapSound(data.ItemId); return settings.TapSound == data.ItemId; } break;
            // A frame key that maps to 0 is not equipped.
            case "frame": if (cosmetics.IsFrameOwned(data.ItemId) && UserSettings.Instance is { } s && AvatarFrames.FromKey(data.ItemId) is var frame && frame != 0) { s.SetFrame(frame); return s.FrameId == frame; } break;
        }
        return false;
    }

    // --- Move mode -------------------------------------------------------------------------------------------------
    private void ToggleMoveMode()
    {
        if (ShopGridClient.Grid == null) return;
        if (!OnlineEconomy.IsOnline) { InfoToast.Show("Spending needs a connection"); return; }
        AudioManager.Instance?.PlaySfx("ui_open");
        _moveMode = !_moveMode;
        _moveFrom = -1;
        RefreshHighlights();
        QueueRedraw();
    }

    private void PickMove(ShopGridBody grid, int spot)
    {
        if (_moveFrom < 0)
        {
            if (grid.Spots[spot].Kind == "empty") { InfoToast.Show(MoveNothing); return; }
            _moveFrom = spot;
            RefreshHighlights();
            QueueRedraw();
            return;
        }
        int from = _moveFrom;
        // Tapping the source again unpicks it rather than moving.
        if (from == spot) // tapping the chosen spot again drops it
        {
            _moveFrom = -1;
            RefreshHighlights();
            QueueRedraw();
            return;
        }
        if (!ShopGrid.AreNeighbors(from, spot)) { InfoToast.Show(MoveNotNeighbor); return; }
        // The move top-up carries no retry callback, so the player taps again afterwards.
        if (Progress.Instance.Coins < grid.MovePrice) { TopUpDrawer.Open(_host, "A move", grid.MovePrice); return; }
        _host.Spend("Moving", done => ShopGridClient.Move(from, spot, done), null, result =>
        {
            if (!result.Ok) return;
            _moveMode = false;
            _moveFrom = -1;
            RefreshHighlights();
            QueueRedraw();
            // The toast shows the price from the grid the move was made on, not from the refreshed
            // grid.
            InfoToast.Show($"Moved · −{grid.MovePrice} coins");
        });
    }

    // --- Recycle ----------------------------------------------------------------------------------------------------
    // The sub line names what a tap costs: free while any free recycles are left today, else the price.
    internal static string RecycleSubLabel(ShopGridBody grid) =>
        grid.FreeRecyclesLeft <= 0 ? $"{grid.RecyclePrice} coins"
        : $"Free ({grid.FreeRecyclesLeft} left today)";

    private void OnRecyclePressed()
    {
        var grid = ShopGridClient.Grid;
        if (grid == null || _phase != Phase.Idle) return;
        if (!OnlineEconomy.IsOnline) { InfoToast.Show("Spending needs a connection"); return; }
        AudioManager.Instance?.PlaySfx("ui_open");
        // Whether the recycle is free is read once here, so the sheet's text and label agree with
        // what was shown.
        bool free = grid.FreeRecyclesLeft > 0;
        // A free refresh never needs coins, so a player down to nothing isn't sent to top up.
        if (!free && Progress.Instance.Coins < grid.RecyclePrice) { TopUpDrawer.Open(_host, "A recycle", grid.RecyclePrice, OnRecyclePressed); return; }
        var sheet = new ShopGridConfirmSheet
        {
            Title = "Recycle grid?", Lines = [
                "All 9 spots roll again: new items, bonuses or empty spots.",
                free ? $"Free ({grid.FreeRecyclesLeft} left today)." : $"{grid.RecyclePrice} coins (no free recycles left today).",
            ], NodeName = "GridRecycleSheet", ConfirmLabel = free ? "Recycle · Free" : $"Recycle · {grid.RecyclePrice} coins",
        };
        sheet.Confirmed += Recycle;
        _host.AddChild(sheet);
    }

    private void Recycle()
    {
        _host.Spend("Recycling the grid", done => ShopGridClient.Recycle(done), null, result =>
        {
            // Charged, as reported by the server, decides the toast; a missing body or 0 reads as
            // free.
            if (result.Ok) InfoToast.Show(result.Body?.Charged is > 0 ? $"New grid · −{result.Body.Charged} coins" : "New grid · free");
        });
    }

    // --- Info sheet --------------------------------------------------------------------------------------------------
    private void OpenInfo()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        _host.AddChild(new ShopGridHelpSheet(ShopGridClient.Odds, ShopGridClient.Grid?.MovePrice ?? 10));
    }

    // --- Draw -------------------------------------------------------------------------------------------------------
    public override void _Draw()
    {
        float w = Size.X;
        bool online = OnlineEconomy.IsOnline;
        var grid = ShopGridClient.Grid;
        float titleBaseline = HeaderHeight / 2f + UiType.Heading / 2.8f - 2f;
        DrawString(UiType.Bold, new Vector2(0f, titleBaseline), Title, HorizontalAlignment.Left, -1, UiType.Heading, RouteStyle.TextDark);
        // Countdown, right-aligned to the left edge of the info button. Drawn only when the grid loaded.
        if (grid != null)
        {
            // The countdown is right-aligned 12px left of the info circle and shrinks, down to a
            // 12 floor, to fit between the title and that edge.
            float infoXmax = _infoCenter.X - InfoRadius - Gap;
            float titleWidth = UiType.Bold.GetStringSize(Title, HorizontalAlignment.Left, -1, UiType.Heading).X;
            float slot = infoXmax - titleWidth - 16f;
            int slideSize = UiType.Body;
            while (slideSize > 12 && UiType.Medium.GetStringSize(_slideText, HorizontalAlignment.Left, -1, slideSize).X > slot) slideSize--;
            float fittedW = UiType.Medium.GetStringSize(_slideText, HorizontalAlignment.Left, -1, slideSize).X;
            DrawString(UiType.Medium, new Vector2(infoXmax - fittedW, HeaderHeight / 2f + slideSize / 2.8f - 2f), _slideText, HorizontalAlignment.Left, -1, slideSize, RouteStyle.TitleWarm);
        }
        DrawCircle(_infoCenter, InfoRadius, RouteStyle.PanelInset);
        float iWidth = UiType.Bold.GetStringSize("i", HorizontalAlignment.Left, -1, UiType.Body).X;
        DrawString(UiType.Bold, _infoCenter + new Vector2(-iWidth / 2f, UiType.Body / 2.8f), "i", HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);

        if (grid == null)
        {
            // Offline outranks a failed load, which outranks still loading.
            string status = !online ? NeedsConnection : ShopGridClient.LastRefreshFailed ? LoadFailed : Loading;
            float sw = UiType.Medium.GetStringSize(status, HorizontalAlignment.Left, -1, UiType.Body).X;
            DrawString(UiType.Medium, new Vector2((w - sw) / 2f, _gridTop + _tileH * 1.5f), status, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
        }

        // Tools draw at half alpha while offline or without a grid; their handlers refuse those
        // cases too.
        float pillAlpha = online && grid != null ? 1f : 0.5f;
        _pill.BgColor = new Color(RouteStyle.AccentPurple, pillAlpha);
        DrawStyleBox(_pill, _recycleRect);
        // The refresh glyph sits left of the recycle label.
        Icons.Draw(this, "refresh", _recycleRect.Position + new Vector2(34f, 32f), 30f, RouteStyle.CtaTitle);
        float textX = _recycleRect.Position.X + 60f;
        DrawString(UiType.SemiBold, new Vector2(textX, _toolsTop + ToolsHeight * 0.45f), RecycleLabel, HorizontalAlignment.Left, _recycleRect.End.X - textX - 8f, _textSize, RouteStyle.CtaTitle);
        // The sub line is 3 points under the label size, capped at caption size.
        DrawString(UiType.Medium, new Vector2(textX, _toolsTop + ToolsHeight * 0.8f), _recycleSub, HorizontalAlignment.Left, _recycleRect.End.X - textX - 8f, Math.Min(UiType.Caption, _textSize - 3), new Color(RouteStyle.CtaTitle, 0.85f));

        _pill.BgColor = _moveMode ? RouteStyle.AccentOrange : new Color(RouteStyle.PanelInset, pillAlpha);
        DrawStyleBox(_pill, _moveRect);
        if (_moveMode)
        {
            DrawCenteredFit(_moveFrom < 0 ? MovePickItem : MovePickNeighbor, _moveRect, RouteStyle.PanelCream);
        }
        else
        {
            float labelW = UiType.SemiBold.GetStringSize(_moveLabel, HorizontalAlignment.Left, -1, _textSize).X;
            float amountW = UiType.SemiBold.GetStringSize(_movePrice, HorizontalAlignment.Left, -1, _textSize).X;
            float coin = _textSize * 1.1f;
            float x0 = _moveRect.GetCenter().X - (labelW + coin + 4f + amountW) / 2f;
            float baseline = _moveRect.GetCenter().Y + _textSize / 2.8f;
            Color dark = new(RouteStyle.TextDark, pillAlpha);
            DrawString(UiType.SemiBold, new Vector2(x0, baseline), _moveLabel, HorizontalAlignment.Left, -1, _textSize, dark);
            CoinIcon.DrawCoin(this, new Vector2(x0 + labelW + coin / 2f, _moveRect.GetCenter().Y), coin, alpha: pillAlpha);
            DrawString(UiType.SemiBold, new Vector2(x0 + labelW + coin + 4f, baseline), _movePrice, HorizontalAlignment.Left, -1, _textSize, dark);
        }
    }

    private void DrawCenteredFit(string text, Rect2 rect, Color color)
    {
        int sz = _textSize;
        while (sz > 12 && UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, sz).X > rect.Size.X - 16f) sz--;
        float tw = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, sz).X;
        DrawString(UiType.SemiBold, new Vector2(rect.GetCenter().X - tw / 2f, rect.GetCenter().Y + sz / 2.8f), text, HorizontalAlignment.Left, -1, sz, color);
    }
}
