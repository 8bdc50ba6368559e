using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;
using Godot.Collections;
using System;
using System.Threading.Tasks;

namespace ArrowFlow.Gameplay;

public partial class GameManager : Node
{
    public static GameManager Instance { get; private set; } = null!;

    public GameState? CurrentState { get; private set; }

    public Level? CurrentLevel { get; private set; }

    public RunMode CurrentMode { get; private set; }

    internal RunRecord? CurrentRun { get; private set; }

    public bool IsDailyChallenge { get; private set; }

    public DateTime DailyDate { get; private set; }

    DateTime _dailyDay;
    Task<Level>? _dailyTask;
    int _dailyGeneration;

    /// <summary>True while the current level has a successor in the authored
    /// 1-999 range.</summary>
    public bool HasNextCasualLevel => CurrentLevel != null && CurrentLevel.Id < 999;

    /// <summary>Droplets a softcore run starts with.</summary>
    public const int SoftcoreDroplets = 3;

    /// <summary>Hardcore's cap: a run can never start above 3 droplets,
    /// however many the bank holds.</summary>
    public const int HardcoreDropletCap = 3;

    public override void _Ready()
    {
        // The static Instance is set on _Ready, so it is unset before this node enters the tree.
        Instance = this;
        Icons.Prewarm();
        // Only at startup, so the layout does not jump later on.
        WindowFit.ApplyOnce();
        // Measure the safe area once at boot and again when the viewport
        // resizes; screens anchor their inner edges to it.
        SafeArea.Refresh();
        // The handler stays attached for the life of the root window, so safe-area insets follow
        // every resize.
        GetTree().Root.SizeChanged += SafeArea.Refresh;
        CrashReport.Install(this);
        GD.Print("GameManager ready");
    }

    // Focus returning to the app polls the quick actions; hardware back or the
    // back gesture on the root window goes to the back navigation.
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusIn)
        {
            QuickActions.Poll(GetTree(), null);
            return;
        }
        if (what == NotificationWMGoBackRequest)
            BackNav.Press();
    }

    public void StartCasual(int levelId = 1, RunMode mode = RunMode.Softcore, (string id, int index)? duelRound = null)
    {
        // Ids outside the 1..999 board range fall back to the first board.
        if (levelId < 1 || levelId > 999) levelId = 1;
        IsDailyChallenge = false;
        StartLevel(AuthoredLevels.GetLevel(levelId), mode, duelRound: duelRound);
    }

    public void StartDailyChallenge(RunMode mode = RunMode.Softcore)
    {
        IsDailyChallenge = true;
        DailyDate = GameDay.Today(DateTime.UtcNow);
        StartLevel(ReadyDailyBoard(DailyDate) ?? DailyChallenge.GenerateTodays(DailyDate), mode);
    }

    /// <summary>Build a day's board on a worker thread ahead of time, so the
    /// daily start lands on a ready board. A cached board for the day is used
    /// directly; a freshly built one is saved to the cache.</summary>
    public void PrepareDailyBoard(DateTime gameDate)
    {
        // Headless runs never pre-generate a board.
        if (DisplayServer.GetName() == "headless") return;

        DateTime day = gameDate.Date;
        // A task already exists for this day, whether pending, done or cached, so a repeat call
        // for the same day is skipped.
        if (_dailyTask != null && _dailyDay == day) return;

        _dailyDay = day;
        // Each preparation takes a new generation number; a worker that finishes after a later
        // call sees a different number and drops its result.
        int generation = ++_dailyGeneration;
        if (DailyBoardCache.Load(day) is { } cached)
        {
            _dailyTask = Task.FromResult(cached);
            EmitSignal(SignalName.DailyBoardReady);
            return;
        }

        _dailyTask = Task.Run(() => DailyChallenge.GenerateTodays(day));
        // Marshal back to the main thread.
        _dailyTask.ContinueWith(
            _ => CallDeferred(MethodName.OnDailyBoardFinished, generation),
            TaskScheduler.Default);
    }

    public bool IsDailyBoardPending(DateTime gameDate) =>
        _dailyTask is { IsCompleted: false } && _dailyDay == gameDate.Date;

    /// <summary>
    /// Only a board built for the same calendar day counts; a pending, faulted or other-day task
    /// gives null so callers generate it inline.
    /// </summary>
    Level? ReadyDailyBoard(DateTime gameDate) =>
        _dailyTask is { IsCompletedSuccessfully: true } && _dailyDay == gameDate.Date
            ? _dailyTask.Result
            : null;

    void OnDailyBoardFinished(int generation)
    {
        // The continuation is deferred to the main thread, so by now a newer day may own
        // _dailyTask and _dailyDay.
        if (generation != _dailyGeneration) return;  // superseded by a new day
        if (_dailyTask is { IsFaulted: true })
        {
            GD.PushError($"Daily board pre-generation failed: {_dailyTask.Exception}");
            // Clearing the faulted task lets the next PrepareDailyBoard call for the same day try
            // again instead of returning early.
            _dailyTask = null;
        }
        else if (_dailyTask is { IsCompletedSuccessfully: true })
            DailyBoardCache.Save(_dailyDay, _dailyTask.Result);
        // Listeners get the signal on failure too, and can fall back to generating the board
        // synchronously.
        EmitSignal(SignalName.DailyBoardReady);
    }

    /// <summary>Hardcore needs at least one droplet in the bank.</summary>
    public bool CanStartHardcore => Progress.Instance.BankDroplets >= 1;

    /// <summary>`shields` null takes the stocked count at run start; an explicit
    /// value overrides it (resumed runs).</summary>
    public void StartLevel(Level level, RunMode mode = RunMode.Softcore, int? hardcoreHearts = null,
        int? shields = null, (string id, int index)? duelRound = null)
    {
        CurrentLevel = level;
        CurrentMode = mode;
        // Duel rounds start held at AwaitingGo until the round begins.
        CurrentRun = new(level.Id, mode, IsDailyChallenge)
        {
            DuelRound = duelRound,
            AwaitingGo = duelRound.HasValue,
        };
        // A resumed run passes its saved starting shields so the replay begins from the same count
        // it had live.
        int shieldsLeft = shields ?? Progress.Instance.ShieldCount;
        // Stocked boosts are granted at run start. Duel and arena rounds grant
        // none; the daily grants no par freeze or mistake eraser.
        bool noBoosts = duelRound.HasValue || ArenaMatch.Active != null;
        int guidance = noBoosts ? 0 : Progress.Instance.GuidancePlusCount;
        // The daily grants Guidance+ but never par freeze or mistake eraser; duel and arena rounds
        // grant no boosts at all.
        int parFreeze = noBoosts || IsDailyChallenge ? 0 : Progress.Instance.ParFreezeCount;
        int mistakeEraser = noBoosts || IsDailyChallenge ? 0 : Progress.Instance.MistakeEraserCount;
        // Hearts are clamped to 1..HardcoreDropletCap, so a bank of 7 starts with 3 and a passed
        // value of 0 still starts with 1.
        RunSetup setup = mode == RunMode.Hardcore
            ? new RunSetup(RunMode.Hardcore, Mathf.Clamp(hardcoreHearts ?? Progress.Instance.BankDroplets, 1, HardcoreDropletCap), 3, null, StartingShields: shieldsLeft, StartingGuidancePlus: guidance, StartingParFreeze: parFreeze, StartingMistakeEraser: mistakeEraser)
            : new RunSetup(RunMode.Softcore, SoftcoreDroplets, 3, null, StartingShields: shieldsLeft, StartingGuidancePlus: guidance, StartingParFreeze: parFreeze, StartingMistakeEraser: mistakeEraser);
        CurrentState = new GameState(level, setup);
        // Ask for the run token before the first tap.
        OnlineRuns.RequestRunToken(CurrentRun);
    }

    /// <summary>Start a hardcore run with its issued token and begin tracking
    /// it so it can be resumed.</summary>
    internal void StartHardcoreRun(int levelId, bool daily, string token, int hearts)
    {
        Level level;
        if (daily)
        {
            IsDailyChallenge = true;
            DailyDate = GameDay.Today(DateTime.UtcNow);
            level = ReadyDailyBoard(DailyDate) ?? DailyChallenge.GenerateTodays(DailyDate);
        }
        else
        {
            if (levelId < 1 || levelId > 999) levelId = 1;
            IsDailyChallenge = false;
            level = AuthoredLevels.GetLevel(levelId);
        }
        StartLevel(level, RunMode.Hardcore, hardcoreHearts: hearts);
        // StartLevel has just replaced CurrentRun, so the token attaches to this run, not the
        // previous one.
        CurrentRun!.AttachToken(token);
        // Tracking starts after the token is attached and uses the shields StartLevel actually
        // granted.
        HardcoreRuns.Begin(CurrentRun, GameDay.Key(GameDay.Today(DateTime.UtcNow)),
            hearts, CurrentState!.ShieldsRemaining, DateTime.UtcNow);
    }

    /// <summary>Resume a hardcore run the player stepped away from: same board
    /// and run start, with the recorded taps and buys replayed to rebuild the
    /// board state.</summary>
    internal void ResumeHardcore(HardcoreRunSave save)
    {
        Level level;
        // An unparsable or absent daily date resumes the saved level id instead, clamped to
        // 1..999.
        if (save.DailyDate != null
            && DateTime.TryParseExact(save.DailyDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime date))
        {
            IsDailyChallenge = true;
            // Parsing assumes and keeps UTC, so .Date gives the UTC calendar day the run was
            // played on.
            DailyDate = date.Date;
            level = ReadyDailyBoard(date) ?? DailyChallenge.GenerateTodays(date);
        }
        else
        {
            IsDailyChallenge = false;
            level = AuthoredLevels.GetLevel(Mathf.Clamp(save.LevelId, 1, 999));
        }

        // EscrowHearts is clamped in StartLevel to 1..HardcoreDropletCap like a fresh run.
        StartLevel(level, RunMode.Hardcore, save.EscrowHearts, shields: save.StartShields);
        RunRecord run = CurrentRun!;
        run.AttachToken(save.RunToken);
        GameState state = CurrentState!;
        // The loop stops at the first tap that completes or fails the board, so taps recorded
        // after that are not replayed and not copied into the run record.
        int i = 0;
        for (; i < save.Taps.Length && !state.IsComplete && !state.IsFailed; i++)
        {
            // Buys made before this tap, applied at their recorded points so
            // the replayed board matches the live run.
            foreach (RunBuy buy in save.Buys)
            {
                // A buy's TapIndex is the number of taps made before it, so index 0 applies before
                // the first tap and several buys may share one index.
                if (buy.TapIndex != i) continue;
                if (buy.Kind == "shield")
                    state.AddShield();
                else
                    state.AddDroplet();
                run.Buys.Add(buy);
            }
            run.Taps.Add(save.Taps[i]);
            state.Apply(save.Taps[i]);
        }
        // Leaving the loop without finishing means i equals the tap count, so this pass applies
        // buys made after the final recorded tap.
        if (!state.IsComplete && !state.IsFailed)
        {
            // Buys made after the last replayed tap.
            foreach (RunBuy buy in save.Buys)
            {
                if (buy.TapIndex != i) continue;
                if (buy.Kind == "shield")
                    state.AddShield();
                else
                    state.AddDroplet();
                run.Buys.Add(buy);
            }
        }
        // ElapsedMs is stored in milliseconds and Tick takes seconds, so 90500 ms becomes 90.5
        // seconds of play restored on top of the replayed state.
        if (state.IsRunning) state.Tick(save.ElapsedMs / 1000.0);
    }

    public void RecordAutoExit(int arrowId)
    {
        // No run in flight means nothing to record.
        if (CurrentRun == null) return;

        CurrentRun.Taps.Add(arrowId);
        HardcoreRuns.RecordProgress(CurrentRun, CurrentState?.ElapsedSeconds ?? 0);
    }

    public void StartNextCasualLevel()
    {
        // Past level 999 there is no next board, and StartCasual would wrap an id of 1000 back to
        // level 1.
        if (CurrentLevel == null || !HasNextCasualLevel)
            throw new InvalidOperationException("StartNextCasualLevel called with no next level; check HasNextCasualLevel first.");
        StartCasual(CurrentLevel.Id + 1, CurrentMode);
    }

    public TapResult Tap(int arrowId)
    {
        if (CurrentState == null) return TapResult.Invalid;
        // Once the board is done, the run record stops at the finishing tap.
        if (CurrentState.IsComplete || CurrentState.IsFailed || CurrentRun == null) return CurrentState.Tap(arrowId);
        CurrentRun.Taps.Add(arrowId);
        TapResult result = CurrentState.Tap(arrowId);
        HardcoreRuns.RecordProgress(CurrentRun, CurrentState.ElapsedSeconds);
        return result;
    }

    /// <summary>Activate Guidance+; it is recorded in the run as a -1 tap
    /// marker.</summary>
    public TapResult UseGuidance()
    {
        if (CurrentState == null) return TapResult.Invalid;
        TapResult result = CurrentState.UseGuidance();
        if (result != TapResult.Invalid && CurrentRun != null)
        {
            // -1 marks a Guidance+ use in the tap sequence, so arrow ids never use -1.
            CurrentRun.Taps.Add(-1);
            HardcoreRuns.RecordProgress(CurrentRun, CurrentState.ElapsedSeconds);
        }
        return result;
    }

    // Fired by the game screen on a win: emits LevelComplete with the score and
    // the elapsed time in thousandths.
    public void ReportComplete()
    {
        if (CurrentState == null) return;
        // Score and time are sent as thousandths; a score of 12.3456 becomes 12345 because the
        // cast truncates.
        EmitSignal(SignalName.LevelComplete, (long)(CurrentState.Score * 1000), (long)(CurrentState.ElapsedSeconds * 1000));
    }

    [Signal]
    public delegate void LevelCompleteEventHandler(long scoreMilli, long elapsedMilli);

    [Signal]
    public delegate void DailyBoardReadyEventHandler();
}
