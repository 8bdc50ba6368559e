using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The level screen: plays <see cref="GameManager"/>'s current run. It builds the board view
/// (<see cref="GridNode"/>, with the keyboard <see cref="BoardCursor"/> on it) and, on its "UI"
/// layer, the top bar (home, restart, hint, music), the hearts, the clock, the level line and the
/// duel header. Taps go through <see cref="GameManager.Tap"/>, so the board rules stay the core's;
/// this screen shows what each tap did, lets a freed locked arrow leave on its own, and on a clear
/// reports the run to <see cref="Progress"/>, <see cref="OnlineRuns"/> and
/// <see cref="HardcoreRuns"/> before the win card, or the round card in a duel. It also holds the
/// board for a run token or a duel countdown, and guards every way off the board.
/// </summary>
public partial class LevelScene : Node2D
{
    private const float ViewWidth = 720f;
    private const float BoardTop = 314f;
    private const float BoardBottom = 1196f;
    private const float BoardSide = 24f;
    private const float MaxCellPx = 96f;
    private const float ClockCenterY = 142f;

    /// <summary>Seconds the completion waits after the last exit before the win card shows.</summary>
    private const double CelebrationDelaySec = 0.05;

    /// <summary>Test seam: replaces the scene change to Home.</summary>
    internal static Action? GoHomeForTest;

    private GridNode _grid = null!;
    private BoardCursor _cursor = null!;
    private CanvasLayer _ui = null!;
    private TopBar _topBar = null!;
    private HeartsBar _hearts = null!;
    private Label _clock = null!;
    private Label _meta = null!;
    private Label _status = null!;
    private ArenaRaceBar _raceBar = null!;
    private OpponentProgressBar _opponentBar = null!;
    private bool _built;

    private OutOfHeartsModal? _failModal;
    private bool _celebrationPending;
    private double _celebrationWait;
    private double _escapeArmedLeft;
    private int _clockTenths = -1;
    private bool _paletteDark;

    // What the clear reported, kept for the win card that shows after the last exit.
    private RunRecord? _clearedRun;
    private int _clearCoins;
    private StarOutcome _clearStars;
    private bool _clearDaily;
    private int _goldCleared;
    private bool _levelWasCleared;
    private SubmitLevelResponseBody? _serverResult;
    private bool _serverPending;
    private bool _serverRejected;

    /// <summary>The keyboard cursor on the board.</summary>
    public BoardCursor Cursor => _cursor;

    /// <summary>The win card, once the clear has been celebrated.</summary>
    public CompletePanel? CompletionOverlay { get; private set; }

    /// <summary>The leave / restart confirm while it is up.</summary>
    public ConfirmModal? ConfirmOverlay { get; private set; }

    /// <summary>Seconds left in which a second Escape leaves; 0 when not armed.</summary>
    public double EscapeExitArmedLeft => _escapeArmedLeft;

    /// <summary>The warning the first Escape shows on this platform.</summary>
    public static string EscapeExitToast => ExitToastFor(OS.GetName());

    /// <summary>Android's back is a button; everywhere else it is Esc.</summary>
    public static string ExitToastFor(string osName) =>
        osName == "Android" ? "Press Back again to leave" : "Press Esc again to leave";

    /// <summary>A live Hardcore run: it holds escrowed hearts until it ends.</summary>
    public bool IsHardcoreRunLive =>
        GameManager.Instance?.CurrentRun is { Mode: RunMode.Hardcore, Token: not null }
        && GameManager.Instance.CurrentState is { IsComplete: false, IsFailed: false };

    /// <summary>Something else owns Escape: a clear being celebrated, or a card over the board.</summary>
    public bool EscapeExitBlocked =>
        _celebrationPending || CompletionOverlay != null || ConfirmOverlay != null
        || ArenaOverlay != null || DuelEndOverlay != null || _failModal != null;

    /// <summary>Taps and the hint wait: the duel countdown, a token on its way, a round that
    /// ran out of time, or a clear being celebrated.</summary>
    public bool IsInputHeld => IsCountingDown || IsHoldingForRunToken || _roundOver || _celebrationPending;

    public LevelScene()
    {
        Name = "LevelScene";
    }

    public override void _Ready()
    {
        _grid = new GridNode { Name = "GridNode" };
        _grid.ArrowTapped += OnArrowTapped;
        _grid.GoldLanded += () => AudioManager.Instance?.Play("chime", RouteStyle.GoldEnterChimeVolume);
        AddChild(_grid);
        _cursor = new BoardCursor(_grid, () => GameManager.Instance?.CurrentState?.Grid!, OnArrowTapped,
            UseHint, OnBackRequested, CursorCanAct);
        _grid.AddChild(_cursor);

        _ui = new CanvasLayer { Name = "UI" };
        AddChild(_ui);
        BuildTopBar();
        _hearts = new HeartsBar { Name = "Hearts", Position = new Vector2(BoardSide, 236f), Size = new Vector2(200f, 58f) };
        _hearts.Tapped += OpenInGameShop;
        _ui.AddChild(_hearts);
        _clock = MakeLabel("ClockLabel", new Rect2(0f, ClockCenterY - 18f, ViewWidth, 36f), UiType.Heading, RouteStyle.TextDark);
        _raceBar = new ArenaRaceBar { Name = "RaceBar", Position = new Vector2((ViewWidth - ArenaRaceBar.BarWidth) / 2f, 190f) };
        _ui.AddChild(_raceBar);
        _meta = MakeLabel("MetaLabel", new Rect2(0f, 200f, ViewWidth, 32f), UiType.Body, RouteStyle.TitleWarm);
        _opponentBar = new OpponentProgressBar { Name = "OpponentBar", Position = new Vector2((ViewWidth - 260f) / 2f, 300f) };
        _ui.AddChild(_opponentBar);
        _status = MakeLabel("StatusLabel", new Rect2(0f, 1216f, ViewWidth, 40f), UiType.Body, RouteStyle.TitleWarm);
        _ui.AddChild(new TapRipple { Name = "TapRipple" });
        _paletteDark = RouteStyle.IsDark;
        _metaColor = RouteStyle.TitleWarm;
        _built = true;

        OnlineRuns.RunValidated += OnRunValidated;
        OnlineRuns.RunPending += OnRunPending;
        OnlineRuns.RunRejected += OnRunRejected;
        if (Cosmetics.Instance != null) Cosmetics.Instance.SurfacesChanged += QueueRedraw;
        SceneTransition.Instance?.HideFixedWordmark();
        RefreshGrid();
    }

    public override void _ExitTree()
    {
        OnlineRuns.RunValidated -= OnRunValidated;
        OnlineRuns.RunPending -= OnRunPending;
        OnlineRuns.RunRejected -= OnRunRejected;
        if (Cosmetics.Instance != null) Cosmetics.Instance.SurfacesChanged -= QueueRedraw;
    }

    private void BuildTopBar()
    {
        _topBar = new TopBar { ShowBand = true, ShowTheme = true, SettingsPressed = () => SettingsPanel.Toggle(_ui, false) };
        _topBar.LeftIcons.Add(new TopBar.TopBarIcon("arrow-back-up", OnHomePressed, Tooltip: "Home (Esc)"));
        _topBar.LeftIcons.Add(new TopBar.TopBarIcon("refresh", OnRestartPressed,
            IsDisabled: () => _celebrationPending, Tooltip: "Restart"));
        _topBar.LeftIcons.Add(new TopBar.TopBarIcon("guidance-bulb", () => UseHint(),
            IsDisabled: () => !HintReady,
            CooldownFraction: () => (float)(HintCooldownLeft / RouteStyle.GuidanceCooldownSec),
            PipCount: () => GameManager.Instance?.CurrentState?.GuidancePlusRemaining ?? 0,
            OnDown: OnHintDown, OnUp: OnHintUp, Tooltip: "Hint (H)"));
        if (MusicControls.Available)
            _topBar.LeftIcons.Add(new TopBar.TopBarIcon("music", () =>
                MusicDrawer.Open(_ui, Progress.Instance.ShopUnlocked
                    ? () => ShopPanel.Open(_ui, ShopPanel.ShopFocus.None, false)
                    : null!)));
        _ui.AddChild(_topBar);
    }

    private Label MakeLabel(string name, Rect2 rect, int fontSize, Color color)
    {
        var label = new Label
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontOverride("font", UiType.SemiBold);
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride(FontColorName, color);
        _ui.AddChild(label);
        return label;
    }

    /// <summary>The cursor keeps still behind a full-screen panel on the level and while the
    /// board is held.</summary>
    private bool CursorCanAct() => !IsInputHeld && !BoardCursor.OverlayUp(_ui, _topBar, _hearts);

    // ---- Board load ----

    /// <summary>Shows <see cref="GameManager"/>'s current run from the start: a fresh board laid
    /// out under the header, every per-board count reset, the duel countdown or the token hold
    /// when the run needs one.</summary>
    public void RefreshGrid()
    {
        if (!_built) return;
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        CloseOverlays();
        _celebrationPending = false;
        _escapeArmedLeft = 0;
        _clearedRun = null;
        _goldCleared = 0;
        _serverResult = null;
        _serverPending = false;
        _serverRejected = false;
        ResetHints();
        ResetEagleEye();
        EndMetaFlash();
        if (state == null)
        {
            _grid.Visible = false;
            return;
        }

        Level level = state.Level;
        float cell = Mathf.Floor(Mathf.Min(MaxCellPx,
            Mathf.Min((ViewWidth - 2f * BoardSide) / level.Width, (BoardBottom - BoardTop) / level.Height)));
        _grid.CellSize = cell;
        _grid.LadderArrowIds = LadderArrows.Select(level, state.RunMode, gm!.IsDailyChallenge);
        if (_grid.LadderArrowIds.Count > 0 && LeagueProgress.Instance.TryMarkGoldArrowsExplained())
            TipsQueue.Enqueue("gold-arrows");
        _grid.SetGrid(state.Grid);
        var size = new Vector2(level.Width * cell, level.Height * cell);
        var topLeft = new Vector2((ViewWidth - size.X) / 2f, BoardTop + (BoardBottom - BoardTop - size.Y) / 2f);
        _grid.SetLayout(topLeft, size);
        _grid.Visible = true;
        _grid.Modulate = Colors.White;
        _boardRect = new Rect2(topLeft, size);
        QueueRedraw();

        SetupRound(gm.CurrentRun);
        UpdateHearts();
        UpdateMeta();
        _clockTenths = -1;
        UpdateClock();
    }

    private Rect2 _boardRect;

    /// <summary>The equipped board surface, under the board.</summary>
    public override void _Draw()
    {
        var surface = BoardSurface.Resolve(Cosmetics.Instance?.EquippedSurfaceId ?? BoardSurface.DefaultId);
        if (surface.Id == BoardSurface.DefaultId || _boardRect.Size.X <= 0) return;
        DrawTextureRect(BoardSurfaceArt.Get(surface, (int)_boardRect.Size.X, (int)_boardRect.Size.Y), _boardRect, false);
    }

    private void CloseOverlays()
    {
        if (CompletionOverlay != null) { CompletionOverlay.QueueFree(); CompletionOverlay = null; }
        CloseConfirm();
        if (_failModal != null) { _failModal.QueueFree(); _failModal = null; }
        CloseArenaOverlays();
    }

    private void UpdateHearts()
    {
        GameState? state = GameManager.Instance?.CurrentState;
        if (state == null || !_built) return;
        _hearts.SetCap(state.DropletCap);
        _hearts.Set(state.Droplets);
        _hearts.SetShields(state.ShieldsRemaining);
    }

    // ---- Frame ----

    public override void _Process(double delta)
    {
        if (!_built) return;
        // The labels carry their ink as overrides, so a palette switch re-inks them.
        if (RouteStyle.IsDark != _paletteDark) ApplyPalette();
        if (_escapeArmedLeft > 0)
        {
            _escapeArmedLeft = Math.Max(0, _escapeArmedLeft - delta);
            // A warning still queued behind an unlock toast would otherwise show after the
            // window it speaks of has closed.
            if (_escapeArmedLeft <= 0) InfoToast.DismissWaiting(EscapeExitToast);
        }
        TickHints(delta);
        AdvanceMetaFlash(delta);
        TickRound(delta);

        GameState? state = GameManager.Instance?.CurrentState;
        // The run's clock stops while the board is held and while the Shop is over it.
        if (state != null && !IsInputHeld && !ShopPanel.IsOpen)
            state.Tick(delta);

        if (_celebrationPending && !_grid.HasActiveExits)
        {
            _celebrationWait -= delta;
            if (_celebrationWait <= 0) ShowCompletion();
        }
        UpdateClock();
    }

    private void ApplyPalette()
    {
        _paletteDark = RouteStyle.IsDark;
        _clock.AddThemeColorOverride(FontColorName, RouteStyle.TextDark);
        _status.AddThemeColorOverride(FontColorName, RouteStyle.TitleWarm);
        if (!_flashing) SetMetaColor(RouteStyle.TitleWarm);
        else ApplyMetaFlash();
        QueueRedraw();
    }

    private void UpdateClock()
    {
        GameState? state = GameManager.Instance?.CurrentState;
        double seconds = state == null ? 0 : DuelElapsed(state);
        int tenths = (int)(seconds * 10);
        if (tenths == _clockTenths) return;
        _clockTenths = tenths;
        _clock.Text = GameState.FormatElapsed(seconds);
    }

    // ---- Taps ----

    private void OnArrowTapped(int arrowId)
    {
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        if (state == null || IsInputHeld || state.IsComplete || state.IsFailed) return;

        List<int> movableBefore = state.Grid.MovableIds();
        int total = state.Level.Arrows.Count;
        int clearedBefore = total - state.Grid.Count;
        bool gold = _grid.LadderArrowIds.Contains(arrowId) && state.Grid.Arrows.ContainsKey(arrowId);
        bool wasLit = _hintLitId == arrowId;

        TapResult result = gm!.Tap(arrowId);
        switch (result)
        {
            case TapResult.Cleared:
            case TapResult.ClearedBoardComplete:
                HapticFeedback.PuzzleTap();
                if (gold) _goldCleared++;
                if (wasLit) OnLitHintCleared();
                AutoExitFreedLocks(state, gm);
                _grid.UpdateGrid(state.Grid);
                bool eagle = TryEagleEye(Unblocked(movableBefore, state.Grid.MovableIds()), movableBefore.Count,
                    clearedBefore, total, Time.GetTicksMsec() / 1000.0);
                if (gold)
                {
                    // An Eagle Eye's call-out holds the gold bell, so the two never play over each other.
                    if (!eagle) AudioManager.Instance?.Play(NextGoldTapSound(_goldTaps));
                    _goldTaps++;
                }
                else
                {
                    AudioManager.Instance?.PlayTap(null);
                }
                if (state.IsComplete) OnBoardCleared(state);
                break;
            case TapResult.DropletLost:
            case TapResult.Shielded:
            case TapResult.GameOver:
                AudioManager.Instance?.Play("thud");
                HapticFeedback.Error();
                _grid.Shake(arrowId);
                _grid.LockVisual(arrowId);
                if (result == TapResult.Shielded)
                {
                    _hearts.TriggerShieldAbsorb();
                    FlashMeta("Shield saved you", MetaTone.Shield);
                }
                if (result == TapResult.GameOver) OnFailed(state);
                break;
            case TapResult.Locked:
                _grid.Shake(arrowId);
                break;
        }
        UpdateHearts();
        UpdateMeta();
    }

    /// <summary>A charged, locked arrow whose lane has opened leaves by itself, and may open
    /// another's in turn. Each one is recorded in the run like a tap.</summary>
    private void AutoExitFreedLocks(GameState state, GameManager gm)
    {
        bool moved = true;
        while (moved)
        {
            moved = false;
            foreach (int id in _grid.GetLockedArrowIds().ToList())
            {
                if (!state.Grid.Arrows.TryGetValue(id, out ArrowPath? route) || !state.Grid.IsMovable(route))
                    continue;
                if (_grid.LadderArrowIds.Contains(id)) _goldCleared++;
                state.Grid.Remove(id);
                gm.RecordAutoExit(id);
                moved = true;
            }
        }
    }

    // ---- Clear ----

    /// <summary>The board is empty: the run is reported at once; the card follows once the
    /// last arrow has left.</summary>
    private void OnBoardCleared(GameState state)
    {
        var gm = GameManager.Instance;
        RunRecord? run = gm.CurrentRun;
        _celebrationPending = true;
        _celebrationWait = CelebrationDelaySec;
        gm.ReportComplete();
        AudioManager.Instance?.Play("chime");

        if (run != null && ArenaMatch.Active != null)
        {
            // A board cleared mid-duel counts on the duel, never on the level track.
            _celebrationPending = false;
            OnArenaRoundCleared(run, state);
            return;
        }

        Level level = state.Level;
        int previousBest = Progress.Instance.BestStars.GetValueOrDefault(level.Id);
        int previousHighest = Progress.Instance.HighestClearedLevel;
        _levelWasCleared = Progress.Instance.IsCompleted(level.Id);
        _clearStars = state.ComputeStars(previousBest);
        _clearDaily = gm.IsDailyChallenge;
        if (_clearDaily)
        {
            _clearCoins = RecordDailyClear(state.RunMode, DateTime.UtcNow);
        }
        else if (level.Id >= 1)
        {
            _clearCoins = Progress.Instance.ReportCompletion(level.Id, _clearStars.Stars, state.RunMode);
            if (level.Id > previousHighest) CheckUnlockToasts(previousHighest, level.Id);
        }
        else
        {
            _clearCoins = 0;
        }
        _clearedRun = run;
        if (run != null)
        {
            run.ProvisionalCoins = _clearCoins;
            OnlineRuns.ReportClear(run);
        }
    }

    /// <summary>The win card, after the clear's last exit.</summary>
    private void ShowCompletion()
    {
        _celebrationPending = false;
        var gm = GameManager.Instance;
        GameState? state = gm.CurrentState;
        if (state == null || CompletionOverlay != null) return;
        bool checking = _clearedRun is { Dev: false } && OnlineEconomy.IsOnline;
        var panel = new CompletePanel { Name = "CompletePanel" };
        panel.Configure(state, !_clearDaily && !gm.HasNextCasualLevel, _clearCoins,
            checking ? CompletePanel.SyncState.Checking : CompletePanel.SyncState.Local, _clearStars);
        panel.NextPressed += OnNextPressed;
        panel.PlayAgainPressed += OnPlayAgainPressed;
        panel.MenuPressed += OnCompletionHome;
        _ui.AddChild(panel);
        CompletionOverlay = panel;
        if (_serverResult != null) panel.ApplyServerResult(_serverResult);
        else if (_serverRejected) panel.ShowRejected();
        else if (_serverPending) panel.ShowPending();
        if (_goldCleared > 0)
        {
            int points = LadderArrows.PointsForClear(_goldCleared, _levelWasCleared);
            panel.ShowLeaguePoints(points, points > 0 && LeagueProgress.Instance.TryMarkLadderJoined(),
                LeagueProgress.Instance.CurrentTier, _goldCleared);
        }
    }

    private void DismissCompletion()
    {
        if (CompletionOverlay == null) return;
        CompletionOverlay.QueueFree();
        CompletionOverlay = null;
    }

    private void OnNextPressed()
    {
        var gm = GameManager.Instance;
        DismissCompletion();
        if (gm.IsDailyChallenge || !gm.HasNextCasualLevel)
        {
            GoHome();
            return;
        }
        if (gm.CurrentMode == RunMode.Hardcore)
        {
            StartHardcore(gm.CurrentLevel!.Id + 1, false);
            return;
        }
        gm.StartNextCasualLevel();
        RefreshGrid();
    }

    private void OnPlayAgainPressed()
    {
        var gm = GameManager.Instance;
        DismissCompletion();
        gm.StartCasual(1, gm.CurrentMode == RunMode.Hardcore ? RunMode.Softcore : gm.CurrentMode);
        RefreshGrid();
    }

    private void OnCompletionHome()
    {
        DismissCompletion();
        GoHome();
    }

    private void OnRunValidated(RunRecord run, SubmitLevelResponseBody result)
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        if (run != _clearedRun && ArenaMatch.Active != null && run == GameManager.Instance?.CurrentRun)
        {
            OnArenaRunSettled(run, offline: false);
            return;
        }
        if (run != _clearedRun) return;
        _serverResult = result;
        CompletionOverlay?.ApplyServerResult(result);
    }

    private void OnRunPending(RunRecord run)
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        if (run != _clearedRun && ArenaMatch.Active != null && run == GameManager.Instance?.CurrentRun)
        {
            OnArenaRunSettled(run, offline: true);
            return;
        }
        if (run != _clearedRun) return;
        _serverPending = true;
        CompletionOverlay?.ShowPending();
    }

    private void OnRunRejected(RunRecord run)
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        if (run != _clearedRun && ArenaMatch.Active != null && run == GameManager.Instance?.CurrentRun)
        {
            RejectArenaRun(run);
            return;
        }
        if (run != _clearedRun) return;
        _serverRejected = true;
        CompletionOverlay?.ShowRejected();
    }

    /// <summary>Records the Daily of the current run's date as cleared and returns the coins it
    /// pays for now; 0 when that date was already claimed.</summary>
    public static int RecordDailyClear(RunMode mode, DateTime utcNow)
    {
        DateTime day = GameManager.Instance.DailyDate;
        if (!Progress.Instance.MarkDailyChallengeCleared(day)) return 0;
        return ProvisionalDailyCoins(mode, day.Date < GameDay.Today(utcNow).Date);
    }

    /// <summary>What a Daily clear shows before the server grants it: the reward (cut in the
    /// grind) plus the streak bonus. A past day's Daily reads the streak as it stands; today's
    /// reads the day this clear would count.</summary>
    public static int ProvisionalDailyCoins(RunMode mode, bool pastDay)
    {
        var p = Progress.Instance;
        int day = pastDay || p.StreakCountedToday ? p.StreakCurrent : p.StreakCurrent + 1;
        return DailyChallenge.RewardCoinsFor(mode, p.InGrind) + Rewards.StreakBonusCoins(day);
    }

    // ---- Failure ----

    private const double FailShieldChance = 0.25;

    /// <summary>Only a Hardcore level with an empty heart bank offers the bank refill.</summary>
    public static bool OffersBankRefill(RunMode mode, bool daily, int bankDroplets) =>
        mode == RunMode.Hardcore && !daily && bankDroplets <= 0;

    /// <summary>The fail-shield offer: a close loss (one or two routes left), no shield held, a
    /// roll that hits, and not already shown this game day.</summary>
    public static bool OffersFailShield(int routesLeft, double roll, bool shownToday, bool hasShield) =>
        !shownToday && !hasShield && routesLeft is >= 1 and <= 2 && roll < FailShieldChance;

    private void OnFailed(GameState state)
    {
        var gm = GameManager.Instance;
        RunRecord? run = gm.CurrentRun;
        bool daily = gm.IsDailyChallenge;
        // A lost Hardcore run is over: its escrowed hearts are settled as lost.
        if (run is { Mode: RunMode.Hardcore, Token: not null } && !run.Dev)
            HardcoreRuns.Leave(run.Token);

        var modal = new OutOfHeartsModal
        {
            Mode = state.RunMode,
            HardcoreBankEmpty = OffersBankRefill(state.RunMode, daily, Progress.Instance.BankDroplets),
            EncouragementLine = Encouragement.Next(),
            LeaguePenalty = OutOfHeartsModal.LeaguePenaltyApplies(state.RunMode, daily, state.Level.Id),
        };
        modal.RestartPressed += () =>
        {
            CloseFailModal();
            RestartNow();
        };
        modal.HomePressed += () =>
        {
            CloseFailModal();
            GoHome();
        };
        modal.RefillPressed += OnOutOfHeartsRefill;
        _ui.AddChild(modal);
        _failModal = modal;

        DateTime today = GameDay.Today(DateTime.UtcNow);
        var progress = Progress.Instance;
        if (OffersFailShield(state.Grid.Count, GD.Randf(), progress.ShieldOfferShownToday(today), progress.ShieldCount > 0))
        {
            progress.MarkShieldOfferShown(today);
            InfoToast.Show("A shield would've saved this board", "shield");
        }
    }

    private void CloseFailModal()
    {
        if (_failModal == null) return;
        _failModal.QueueFree();
        _failModal = null;
    }

    /// <summary>The fail card's refill: one bank heart bought with coins, then a fresh Hardcore run.</summary>
    private void OnOutOfHeartsRefill()
    {
        // The answer can come after the scene is gone; a freed scene starts nothing.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        BuyBankHeart(() =>
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            InfoToast.Show("+1 heart · −25 coins");
            CloseFailModal();
            var gm = GameManager.Instance;
            StartHardcore(gm.CurrentLevel?.Id ?? 1, gm.IsDailyChallenge);
        });
    }

    /// <summary>Buys one heart for the bank with coins; <paramref name="onBought"/> runs once the
    /// server grants it.</summary>
    public static void BuyBankHeart(Action onBought)
    {
        bool sent = OnlineEconomy.Purchase("heart", null!, null!, null, result =>
        {
            if (result.Ok) onBought();
            else InfoToast.Show(result.Message);
        });
        if (!sent) InfoToast.Show("Buying needs a connection");
    }

    // ---- Restart, Home and Escape ----

    /// <summary>The toolbar restart: the same board as a fresh run. A live Hardcore run asks
    /// first, since leaving it loses its hearts.</summary>
    public void OnRestartPressed()
    {
        if (_celebrationPending || ConfirmOverlay != null) return;
        if (IsHardcoreRunLive)
        {
            ShowConfirm("Leaving ends this run", "Its hearts are lost.", "Stay", "Leave run", RestartHardcore);
            return;
        }
        RestartNow();
    }

    private void RestartNow()
    {
        var gm = GameManager.Instance;
        if (gm.CurrentLevel == null) return;
        CloseFailModal();
        gm.StartLevel(gm.CurrentLevel, gm.CurrentMode, duelRound: gm.CurrentRun?.DuelRound);
        RefreshGrid();
    }

    /// <summary>A confirmed Hardcore restart starts a new run on the same level; the server
    /// counts the old one as lost. An old Hardcore Daily is left and replayed as Softcore.</summary>
    private void RestartHardcore()
    {
        var gm = GameManager.Instance;
        if (gm.IsDailyChallenge)
        {
            if (gm.CurrentRun?.Token is { } token) HardcoreRuns.Leave(token);
            gm.StartDailyChallenge(RunMode.Softcore);
            RefreshGrid();
            return;
        }
        StartHardcore(gm.CurrentLevel?.Id ?? 1, false);
    }

    private void StartHardcore(int levelId, bool daily)
    {
        bool sent = OnlineRuns.TryBeginHardcore(levelId, (token, hearts) =>
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            GameManager.Instance.StartHardcoreRun(levelId, daily, token, hearts);
            RefreshGrid();
        }, message =>
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            InfoToast.Show(message);
        }, daily);
        if (!sent) InfoToast.Show("Hardcore needs a connection");
    }

    /// <summary>The toolbar home: leaves the board. Mid-duel it asks first (the round is
    /// forfeited); a live Hardcore run leaves at once inside its short grace, and asks after it.</summary>
    public void OnHomePressed()
    {
        if (_celebrationPending || ConfirmOverlay != null) return;
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        ArenaMatch? match = ArenaMatch.Active;
        if (match != null && state is { IsComplete: false })
        {
            ShowConfirm("Leave the duel?", "You forfeit this round.", "Stay", "Leave", () =>
            {
                int round = gm!.CurrentRun?.DuelRound?.RoundIndex ?? match.RoundIndexInProgress;
                ArenaDuels.Forfeit(match.DuelId, round, _ => { });
                GoHome();
            });
            return;
        }
        if (IsHardcoreRunLive)
        {
            string token = gm!.CurrentRun!.Token!;
            if (InLeaveGrace(token, state!))
            {
                HardcoreRuns.Leave(token, grace: true);
                GoHome();
                return;
            }
            ShowConfirm("Leaving ends this run", "Its hearts are lost.", "Stay", "Leave run", () =>
            {
                HardcoreRuns.Leave(token);
                GoHome();
            });
            return;
        }
        GoHome();
    }

    /// <summary>Seconds after a Hardcore start in which leaving gives the hearts back.</summary>
    private const double LeaveGraceSec = 15.0;

    /// <summary>Inside the grace: a known start under 15 s ago, and no heart lost yet.</summary>
    private static bool InLeaveGrace(string token, GameState state) =>
        HardcoreRuns.SecondsSinceStart(token, DateTime.UtcNow) is double seconds
        && seconds >= 0 && seconds < LeaveGraceSec
        && state.Mistakes == 0;

    private void ShowConfirm(string title, string body, string cancel, string confirm, Action onConfirm)
    {
        CloseConfirm();
        var modal = new ConfirmModal { Title = title, Body = body, CancelLabel = cancel, ConfirmLabel = confirm };
        modal.CancelPressed += CloseConfirm;
        modal.ConfirmPressed += () =>
        {
            CloseConfirm();
            onConfirm();
        };
        _ui.AddChild(modal);
        ConfirmOverlay = modal;
    }

    private void CloseConfirm()
    {
        if (ConfirmOverlay == null) return;
        ConfirmOverlay.QueueFree();
        ConfirmOverlay = null;
    }

    private void GoHome()
    {
        if (GoHomeForTest is { } goHome)
        {
            goHome();
            return;
        }
        if (SceneTransition.Instance != null)
            SceneTransition.Instance.TransitionTo("res://src/Gameplay/HomeScreen.tscn");
        else
            GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
    }

    /// <summary>Escape takes the home button's way off the board, but only on a second press
    /// inside a short window; the first says so.</summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) return;
        if (IsInsideTree()) GetViewport().SetInputAsHandled();
        OnBackRequested();
    }

    private void OnBackRequested()
    {
        if (EscapeExitBlocked) return;
        if (_escapeArmedLeft > 0)
        {
            _escapeArmedLeft = 0;
            InfoToast.Dismiss(EscapeExitToast);
            OnHomePressed();
            return;
        }
        // A warning that cannot show must not arm, or a second press would leave unannounced.
        if (InfoToast.UnlockShowing) return;
        InfoToast.Show(EscapeExitToast);
        if (InfoToast.CurrentText != EscapeExitToast)
        {
            InfoToast.DismissWaiting(EscapeExitToast);
            return;
        }
        _escapeArmedLeft = RouteStyle.EscapeExitWindowSec;
    }

    // ---- Dev ----

    /// <summary>Whether the dev solve marks its run as a dev run (never synced).</summary>
    internal static bool DevSolverMarksRun = true;

    /// <summary>Dev: plays the board out with the solver's order, at a human pace on the clock.</summary>
    internal void DevSolveRealistic()
    {
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        if (state == null) return;
        if (DevSolverMarksRun && gm!.CurrentRun != null) gm.CurrentRun.Dev = true;
        List<int>? order = BoardSolver.Solve(state.Grid);
        if (order == null) return;
        foreach (int id in order)
        {
            if (state.IsComplete || !state.Grid.Arrows.ContainsKey(id)) continue;
            OnArrowTapped(id);
            state.Tick(0.6);
        }
    }
}
