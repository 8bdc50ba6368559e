using System;
using System.Collections.Generic;
using System.Linq;

namespace ArrowFlow.Core;

/// <summary>
/// Everything a run carries from setup into play, bundled so new run-long state
/// (hints, ...) doesn't widen every seam from menu to game.
/// </summary>
public readonly record struct RunSetup(
    RunMode Mode,
    int StartingDroplets,
    int DropletCap,
    Action OnDropletDrained = null,
    // Arcade tap-safety: shields the run starts with; 0 off. See GameState.Tap.
    int StartingShields = 0,
    // Fired when a shield absorbs a mistake.
    Action OnShieldConsumed = null,
    // Guidance+: up to 3 Hints on the run that cost no shield or droplet,
    // before the ordinary charge. 0 off. See GameState.UseGuidance.
    int StartingGuidancePlus = 0,
    // Campaign-Review star savers held for the run: ParFreeze
    // forgives up to 5 over par, MistakeEraser forgives one mistake when solved
    // Hint-free. 0 off; see GameState.SaversNeeded.
    int StartingParFreeze = 0,
    int StartingMistakeEraser = 0);

/// <summary>The Campaign-Review star-savers a clear spent: past par with
/// ParFreeze, and/or a single Mistake with MistakeEraser (no Hints).</summary>
public readonly record struct StarSavers(bool ParFreeze, bool MistakeEraser = false)
{
    public bool Any => ParFreeze || MistakeEraser;
}

/// <summary>A clear's result: the stars earned, plus the savers that earned them.</summary>
public readonly record struct StarOutcome(int Stars, StarSavers Used);

/// <summary>
/// One play-through of a <see cref="Level"/>: the board, the score readout, and the
/// droplet ritual. Pure game logic — no frame loop, no audio, no UI — so the rules are
/// testable without a graphics device.
/// </summary>
public sealed class GameState
{
    /// <summary>Sentinel <c>Apply</c> entry: use a Hint instead of tapping.</summary>
    public const int HintTap = -1;

    public const double HeartBuyGraceSeconds = 3.0;
    /// <summary>A star-ParFreeze run is forgiven up to this many seconds over par.</summary>
    public const double ParFreezeGraceSeconds = 5.0;
    private readonly Grid _grid;
    private readonly RunSetup _setup;

    public Level Level { get; }
    public Grid Grid => _grid;
    public GameMode Mode => Level.Mode;
    public RunMode RunMode => _setup.Mode;

    public bool Started { get; private set; }
    public double ElapsedSeconds { get; private set; }
    public int Moves { get; private set; }
    public int Mistakes { get; private set; }
    public int Droplets { get; private set; }
    public int DropletCap => _setup.DropletCap;
    // Arcade tap-safety: shields not yet spent, capped at 1.
    public int ShieldsRemaining { get; private set; }
    // Guidance+: Hints left before Hints are charged like a blocked tap.
    public int GuidanceUses { get; private set; }          // every Hint used this run
    public int GuidancePlusRemaining { get; private set; }  // free-tier Hints left
    /// <summary>
    /// Free-tier Hints spent so far. The start value is clamped the same way as in the constructor,
    /// so a setup asking for 10 reports at most 3 used.
    /// </summary>
    public int GuidancePlusUsed => Math.Clamp(_setup.StartingGuidancePlus, 0, 3) - GuidancePlusRemaining;

    public bool IsComplete => _grid.IsEmpty;
    public bool IsFailed => Droplets <= 0;
    /// <summary>True from the first tap until the level is solved or failed.</summary>
    public bool IsRunning => Started && !IsComplete && !IsFailed;

    /// <summary>Par time for a 3-star clear: one per arrow plus a small fixed allowance.</summary>
    public double ParSeconds => Level.Arrows.Count * 1.0 + 3.0;
    /// <summary>
    /// Two-star limit is par stretched by 1.6. For example, 10 arrows give a par of 13s and a
    /// two-star limit of 20.8s.
    /// </summary>
    public double TwoStarSeconds => ParSeconds * 1.6;

    /// <summary>Leaderboards rank lowest elapsed time first.</summary>
    public double Score => ElapsedSeconds;

    /// <summary>
    /// Ids of blocked arrows already charged a mistake. They stay listed after the arrow is freed
    /// or removed, but Tap only checks the set while the arrow is still blocked.
    /// </summary>
    private readonly HashSet<int> _penalized = new();

    public GameState(Level level, RunSetup setup)
    {
        Level = level;
        _grid = level.CreateGrid();
        _setup = setup;
        Droplets = setup.StartingDroplets;
        // Shields are clamped to 0..1 here and in AddShield, so the run never holds more than one.
        ShieldsRemaining = Math.Clamp(setup.StartingShields, 0, 1);
        GuidancePlusRemaining = Math.Clamp(setup.StartingGuidancePlus, 0, 3);
    }

    /// <summary>
    /// The clock runs only between the first tap and a solve or fail. Ticks before play starts, or
    /// after it ends, are dropped.
    /// </summary>
    public void Tick(double deltaSeconds)
    {
        if (!IsRunning) return;
        ElapsedSeconds += deltaSeconds;
    }

    /// <summary>Apply a tap on an arrow. A blocked arrow is charged a mistake once;
    /// tapping it again while still blocked is refused as locked.</summary>
    public TapResult Tap(int arrowId)
    {
        if (IsComplete || IsFailed) return TapResult.Invalid;
        // A tap on an unknown id still starts the clock. Only a finished run rejects a tap before
        // Started is set.
        if (!Started) Started = true;

        if (!_grid.Arrows.TryGetValue(arrowId, out var route)) return TapResult.Invalid;

        bool free = _grid.IsMovable(route);
        // A second tap on an arrow that is still blocked costs nothing and adds no move. This
        // stops repeat taps draining the whole pool.
        if (!free && _penalized.Contains(arrowId)) return TapResult.Locked;

        // Moves counts clears and first-time blocked taps. Locked and invalid taps are excluded.
        Moves++;
        if (!free)
        {
            _penalized.Add(arrowId);
            return ChargeMistake();
        }

        _grid.Remove(arrowId);
        return _grid.IsEmpty ? TapResult.ClearedBoardComplete : TapResult.Cleared;
    }

    /// <summary>The ladder charge for a mistake: a shield if one's held, else a droplet.</summary>
    private TapResult ChargeMistake()
    {
        // A mistake is counted even when a shield absorbs it, so a shielded miss still costs the
        // plain three stars.
        Mistakes++;
        if (ShieldsRemaining > 0)
        {
            ShieldsRemaining--;
            _setup.OnShieldConsumed?.Invoke();
            return TapResult.Shielded;
        }
        Droplets--;
        // Uses <= rather than == so that a pool already at zero or below also reports GameOver.
        if (Droplets <= 0)
        {
            _setup.OnDropletDrained?.Invoke();
            return TapResult.GameOver;
        }
        return TapResult.DropletLost;
    }

    /// <summary>Whether a Hint can be used at all: the free tier still has uses, or a
    /// shield, or a droplet to spare. At the final droplet the rule protects you — no Hint.</summary>
    public bool CanUseGuidance =>
        !IsComplete && !IsFailed &&
        (GuidancePlusRemaining > 0 || ShieldsRemaining > 0 || Droplets > 1);

    /// <summary>Guidance+: spend the next Hint — from the free tier first (counted as a
    /// mistake, but costing no shield or droplet), then charged like a blocked tap.</summary>
    public TapResult UseGuidance()
    {
        // Hints never start the clock or add a move. The free tier adds a Mistake without touching
        // shields or droplets.
        if (!CanUseGuidance) return TapResult.Invalid;
        GuidanceUses++;
        if (GuidancePlusRemaining > 0)
        {
            GuidancePlusRemaining--;
            Mistakes++;
            return TapResult.Guided;
        }
        return ChargeMistake();
    }

    /// <summary>Apply a played move: tap, or -1 = a Hint.</summary>
    public TapResult Apply(int entry) => entry == HintTap ? UseGuidance() : Tap(entry);

    /// <summary>Top the droplet pool up to its cap. Restore, not award, so no
    /// OnDropletDrained.</summary>
    public void RefillToCap() => Droplets = _setup.DropletCap;

    /// <summary>A single +1 droplet up to the cap. Returns false at the cap.</summary>
    public bool AddDroplet()
    {
        // Returns false when Droplets is already at or above the cap, for example after setup
        // started above DropletCap.
        if (Droplets >= DropletCap) return false;
        Droplets++;
        return true;
    }

    /// <summary>Hold one shield for the next miss, capped at 1 (the number lives in
    /// one place — this and ShieldsRemaining's init).</summary>
    public bool AddShield()
    {
        if (ShieldsRemaining >= 1) return false;
        ShieldsRemaining++;
        return true;
    }

    /// <summary>Turn the clock back — a ParFreeze star-saver's grace window.</summary>
    public void RewindSeconds(double seconds) =>
        ElapsedSeconds = Math.Max(0.0, ElapsedSeconds - Math.Max(0.0, seconds));

    public int ComputeStars()
    {
        if (!IsComplete) return 0;
        return StarsFor(Mistakes, ElapsedSeconds, ParSeconds);
    }

    /// <summary>The star rule as a pure function, so the outcome screen can re-rate a
    /// result without a stopwatch.</summary>
    public static int StarsFor(int mistakes, double elapsedSeconds, double parSeconds)
    {
        // Three stars need both no mistakes and finishing within par. A run with a mistake can
        // reach two stars at most, however fast it is.
        if (mistakes == 0 && elapsedSeconds <= parSeconds) return 3;
        if (elapsedSeconds <= parSeconds * 1.6) return 2;
        return 1;
    }

    /// <summary>The Campaign-Review savers a clear spent — nothing unless one was owed
    /// AND held: going past par needs ParFreeze, a Mistake needs MistakeEraser with
    /// zero Hints.</summary>
    public StarSavers SaversNeeded()
    {
        if (!IsComplete) return default;
        return SaversFor(Mistakes, GuidanceUses, ElapsedSeconds, ParSeconds,
            _setup.StartingParFreeze > 0, _setup.StartingMistakeEraser > 0);
    }

    /// <summary>The trade as a pure function, so the outcome screen can re-rate a
    /// result without a stopwatch (the ComputeStars pattern).</summary>
    public static StarSavers SaversFor(int mistakes, int hints, double elapsedSeconds,
        double parSeconds, bool parFreezeHeld, bool eraserHeld)
    {
        // Finishing exactly on par counts as within par, matching the <= used in StarsFor.
        bool overPar = elapsedSeconds > parSeconds;
        bool missed = mistakes > 0;
        if (!overPar && !missed) return default;
        // ParFreeze forgives up to 5s over par.
        if (overPar && (!parFreezeHeld || elapsedSeconds > parSeconds + ParFreezeGraceSeconds))
            return default;
        // MistakeEraser forgives one mistake — only Hint-free runs can spend it.
        if (missed && (!eraserHeld || mistakes != 1 || hints != 0)) return default;
        // Reports each saver only where it was needed. A slow run with no mistakes returns (true,
        // false).
        return new StarSavers(overPar, missed);
    }

    /// <summary>The savers as a pure function (ComputeStars pattern): a clear that
    /// already earns 3 plain stars, or a level already at 3 stars, spends no saver.</summary>
    public static StarOutcome Rate(int plainStars, StarSavers needed, int previousBest)
    {
        // Savers are spent only to lift a clear to three stars. They are never spent when the
        // level already has three stars from an earlier best.
        if (!needed.Any || plainStars >= 3 || previousBest >= 3) return new(plainStars, default);
        return new(3, needed);
    }

    public StarOutcome ComputeStars(int previousBest) =>
        Rate(ComputeStars(), SaversNeeded(), previousBest);

    /// <summary>Lowest time → fastest. Bests and results share this rendering.</summary>
    public static string FormatElapsed(double seconds)
    {
        // The variable counts tenths of a second, despite its name. 600 tenths is one minute, so
        // 75.24s gives 752, printed as "1m 15.2s".
        int fifths = (int)Math.Round(seconds * 10);
        if (fifths < 600) return $"{fifths / 10.0:0.0}s";
        return $"{fifths / 600}m {fifths % 600 / 10.0:0.0}s";
    }

    public List<int> HintTargets() => _grid.MovableIds();
}
