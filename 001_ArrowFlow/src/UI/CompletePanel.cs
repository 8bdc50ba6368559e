/*
 * Shows the end-of-level result panel with its celebration: confetti, coins flying into a wallet
 * badge, a star-based title phrase, stats and action buttons. Configure copies the run's figures
 * from a GameState and seeds a random generator from the level and star count. It then builds the
 * confetti pieces and one coin flight per awarded coin. Every frame _Process advances a shared
 * clock that drives the fades, confetti, coin landings and the badge counter, and it does nothing
 * until Configure has run. Server sync calls (ApplyServerResult, ShowPending, ShowRejected) later
 * replace the coins, stars and status line. _Ready lays invisible buttons over the drawn regions,
 * and _ExitTree unsubscribes and stops the sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

public partial class CompletePanel : Control
{
    /// <summary>
    /// Layout constants are panel pixels for a 720-wide, 1280-tall layout, matching the backdrop
    /// tap rect; CenterX is half that width.
    /// </summary>
    private const float CenterX = 360f;
    private const float BurstCenterY = 320f;
    private const float CardWidth = 520f;
    private const float CardX = 100f;
    private const float CardTop = 400f;
    private const float CardRadius = 32f;
    private const float CardPadTop = 86f;
    private const float TitleH = 72f;
    private const float TitleY = 525f;
    private const float GapAfterTitle = 16f;
    private const float InsetPad = 20f;
    private const float InsetRowH = 56f;
    private const int InsetRows = 4;
    private const float GapAfterInset = 20f;
    private const int GridRows = 2;
    private const int GridCols = 2;
    private const float LeagueSlotH = 44f;
    private const float GridRowH = 90f;
    internal const string HintUsedLabel = "Hint used";
    private const float CellGutter = 16f;
    private const int MinValueSize = 20;
    private const float CellLabelY = 19f;
    private const float CellValueY = 53f;
    private const float CellSubTop = 59f;
    private const float CellSubH = 20f;
    private const float CellMidY = 42f;
    private const float CellMaxTextScale = 1.15f;

    /// <summary>
    /// Cell text grows with the UI type scale but never past 1.15 times its base size.
    /// </summary>
    private static float CellScale => UiType.ScaleCapped(CellMaxTextScale);

    /// <summary>
    /// Pushes a y offset away from the cell's middle line in proportion to the text scale, so
    /// content stays centred as it grows; at scale 1.15 the value row moves from 53 to 42 + 11 ×
    /// 1.15 = 54.65.
    /// </summary>
    private static float CellY(float y) => CellMidY + (y - CellMidY) * CellScale;
    private int _stars;
    private int _coinsAwarded;
    /// <summary>
    /// Chooses the primary action: Play Again when true, Next otherwise.
    /// </summary>
    private bool _prototypeDone;
    /// <summary>
    /// Set only at the end of Configure; until then _Process skips all animation.
    /// </summary>
    private bool _configured;
    private TitlePhrase _titlePhrase;
    private bool _showTranslation;
    private TimeCue _timeCue;
    private const float CoinGap = 8f;
    private const float LeagueSlideSec = 0.25f;
    private const float StripH = 88f;
    private const float CardPadBottom = 28f;
    /// <summary>
    /// Sums to 86 + 72 + 16 + 40 + 224 + 20 + 88 + 28 = 574, so the card spans y 400 to 974.
    /// </summary>
    private const float CardHeight = CardPadTop + TitleH + GapAfterTitle + InsetPad * 2f + InsetRowH * InsetRows +
                                     GapAfterInset + StripH + CardPadBottom;
    private const float CoinBadgeMargin = 24f;
    private const float CoinBadgeRowCenterY = 69.5f;
    /// <summary>
    /// Measured as a minimum width so the badge keeps its size while the counter ticks up to five
    /// digits; a wider target number widens it.
    /// </summary>
    private const string CoinBadgeFieldReference = "99999";
    private const float CtaTop = 1030f;
    private const float CtaHeight = 96f;
    private const float BackdropFadeSec = 0.25f;
    private const float CardDelaySec = 0.35f;
    private const float CardFadeSec = 0.45f;
    /// <summary>
    /// The title starts revealing once the card has fully faded in, at 0.35 + 0.45 = 0.8 s; coin
    /// flights are scheduled from the same moment.
    /// </summary>
    private const float TitleRevealDelaySec = CardDelaySec + CardFadeSec;
    private const float TitleCharIntervalSec = 0.09f;
    private const float TitlePunchDurationSec = 0.15f;
    /// <summary>
    /// Static, so it outlives each panel and lets the next Configure avoid repeating the previous
    /// title.
    /// </summary>
    private static string _lastTitleText;
    /// <summary>
    /// Confetti launches upward at 1000 to 1500 px/s and is slowed toward its fall speed at 1500
    /// px/s²; sideways speed of up to ±300 px/s decays at 700 px/s².
    /// </summary>
    private const float LaunchVyMin = -1000f;
    private const float LaunchVyRange = 500f;
    private const float LaunchDamping = 1500f;
    private const float LaunchVxRange = 300f;
    private const float LaunchVxDamping = 700f;
    private int _levelId;
    private double _elapsedSeconds;
    private int _moves;
    private int _mistakes;
    private int _guidanceUses;
    private RunMode _runMode;
    private bool _daily;
    private const float RayRotationSpeedDegPerSec = 8f;
    private const float ScreenH = 1280f;
    /// <summary>
    /// Seconds since Configure; all fades, delays and flight timings are measured against it.
    /// </summary>
    private double _time;
    private float _cardAlpha;
    /// <summary>
    /// Counter drawn in the badge; it starts at the wallet value and climbs by one per landed coin
    /// toward _badgeTarget.
    /// </summary>
    private int _displayedCoins;
    private Button _primaryBtn;
    private int _badgeBase;
    private int _badgeTarget;
    private CoinIcon _coinBadgeIcon;
    private Button _coinBadgeBtn;
    private Button _homeBtn;
    private Button _feedbackBtn;
    private const float TopBadgeGap = 16f;
    private const string ConfettiLoopPath = "res://assets/sfx/confetti-loop.wav";
    private const float ConfettiLoopVolume = 0.64f;
    private const float ConfettiPopVolume = 0.8f;
    private AudioStreamPlayer _confettiLoop;
    /// <summary>
    /// One-way latch: once set, the celebration sound is neither started nor ended again.
    /// </summary>
    private bool _soundOver;
    private const float ConfettiFadeOutSec = 0.15f;
    private const float TopIconGlowR = 30f;
    internal const string NewBestLabel = "New best";
    private const float StarBreathPeriod = 2.8f;
    private const float StarGlintPeriod = 3.6f;
    private const float StarGlintLength = 0.45f;
    internal const string StarSvgPath = "res://assets/ui/star-flat.svg.txt";
    private const float StarSvgSize = 500f;
    private const float StarSupersample = 2f;
    internal const float UnearnedStarAlpha = 0.4f;
    internal const string DuelWonTitle = "You won the duel!";
    internal const string DuelLostTitle = "Duel lost";
    internal const string DuelDrawTitle = "It's a draw";
    internal const string AddFriendLabel = "Add friend";
    internal const string RequestedLabel = "Requested";
    internal const string FriendsLabel = "Friends";
    internal const string ViewProfileLabel = "View profile";
    internal const double HomeCountdownSec = 10d;
    private const float CoinCountSec = 1.2f;
    private const int MaxDuelCoinPieces = 20;
    private const float CountdownTop = 1122f;
    private const float CountdownH = 44f;
    private ArenaMatch _duel;
    private bool _duelWon;
    private Color _liveDot;
    private int _liveAvatar;
    private ArenaDuelPoll _poll;
    private PlayerCard _opponentCard;
    private bool _cardLookupFailed;
    private bool _cardRequested;
    private bool _cardRetry;
    private bool _adding;
    private PlayerCardSheet _profileSheet;
    private Button _addFriendBtn;
    private Button _profileBtn;
    private static Texture2D _crown;
    private static bool _crownTried;

    public event Action NextPressed;
    public event Action PlayAgainPressed;
    public event Action MenuPressed;

    private static float CoinBadgeH => 58f * TopBar.Scale;
    private static float CoinBadgeIconX => 30f * TopBar.Scale;
    private static float CoinBadgeTextStartX => CoinBadgeIconX + TopBar.IconPx / 2f + 6f * TopBar.Scale;
    private static int CoinFontPx => Mathf.RoundToInt(UiType.Heading * TopBar.Scale);

    /// <summary>
    /// Width is the icon area plus the wider of the reference and target strings, plus right
    /// padding.
    /// </summary>
    private float CoinBadgeW => CoinBadgeTextStartX + Mathf.Max(
        CoinFont.GetStringSize(CoinBadgeFieldReference, fontSize: CoinFontPx).X,
        CoinFont.GetStringSize(_badgeTarget.ToString(), fontSize: CoinFontPx).X) + 12f * TopBar.Scale;

    /// <summary>
    /// Fixed point where coin flights end and the badge icon is centred: x = 24 + 30 ×
    /// TopBar.Scale, y = 69.5.
    /// </summary>
    private static Vector2 CoinBadgeIconCenter => new(
        CoinBadgeMargin + CoinBadgeIconX,
        CoinBadgeRowCenterY);
    internal static Color TopBandColor => RouteStyle.Background;
    internal static Color CoinBadgeFill =>
        HomeScreen.CoinPillFill(false, 1f);

    internal static Color CoinTextColor => RouteStyle.TitleWarm;
    internal Rect2 CoinBadgeRectForTest => CoinBadgeRect;
    private Rect2 CoinBadgeRect =>
        new(CoinBadgeMargin,
            CoinBadgeRowCenterY - CoinBadgeH / 2f,
            CoinBadgeW, CoinBadgeH);

    internal const string ParFreezeUsedLabel = "Par Freeze used";
    internal const string MistakeEraserUsedLabel = "Mistake Eraser used";
    internal bool HintCostThirdStar { get; private set; }

    /// <summary>
    /// True when at least one hint was used, every counted mistake came from a hint, and the time
    /// was within par; e.g. 2 hints, 2 mistakes, 50 s against 60 s par gives true, but 2 hints with
    /// 3 mistakes gives false.
    /// </summary>
    internal static bool HintCostStar(GameState state) =>
        state.GuidanceUses > 0 &&
        state.Mistakes == state.GuidanceUses &&
        state.ElapsedSeconds <= state.ParSeconds;

    /// <summary>
    /// A new best gives a flagged cue with no text; otherwise an earlier best shows "Best" with the
    /// lower of the two times, and with no earlier best the text is empty.
    /// </summary>
    internal static TimeCue BestTimeCue(double? previousBest, double seconds)
    {
        if (Progress.BeatsBest(previousBest, seconds)) return new TimeCue(true, "");
        return previousBest is double earlier
            ? new TimeCue(false, "Best " + GameState.FormatElapsed(Math.Min(earlier, seconds)))
            : new TimeCue(false, "");
    }

    internal TimeCue TimeCueForTest => _timeCue;

    public int Stars => _stars;
    public bool ShowsPlayAgain => _prototypeDone;

    /// <summary>
    /// _leagueShownAt is stamped only when the row goes from hidden to shown, so repeated calls
    /// don't restart its timing.
    /// </summary>
    public void ShowLeaguePoints(int points, bool firstLadderClear, LeagueTier tier, int goldCleared = 0)
    {
        bool wasShowing = ShowsLeagueRow;
        LeagueLine = LeaguePointsLine(points, firstLadderClear, tier, goldCleared);
        if (ShowsLeagueRow && !wasShowing) _leagueShownAt = _time;
        QueueRedraw();
    }

    /// <summary>
    /// Zero or negative points give an empty line; e.g. 12 points with 3 gold cleared gives "+3
    /// gold ★ → +12 league score", prefixed with the ladder name on a first ladder clear.
    /// </summary>
    internal static string LeaguePointsLine(int points, bool firstLadderClear, LeagueTier tier, int goldCleared = 0)
    {
        if (points <= 0) return "";
        string core = goldCleared > 0
            ? $"+{goldCleared} gold ★ → +{points} league score"
            : $"+{points} league points";
        return firstLadderClear
            ? "You're on the " + LeagueTierInfo.DisplayName(tier) + " ladder — " + core
            : core;
    }

    public SyncState Sync { get; private set; } = SyncState.Local;
    /// <summary>
    /// Pending sync adds a "pending" suffix so the awarded coins read as not yet credited.
    /// </summary>
    internal string CoinsText => Sync == SyncState.Pending ? $"+{_coinsAwarded} pending" : $"+{_coinsAwarded}";

    internal static string SaverNote(StarSavers used) => (used.ParFreeze, used.MistakeEraser) switch
    {
        (true, true) => ParFreezeUsedLabel + " · " + MistakeEraserUsedLabel,
        (true, false) => ParFreezeUsedLabel,
        (false, true) => MistakeEraserUsedLabel,
        _ => ""
    };

    /// <summary>
    /// Server values take over: stars are replaced only when in 1–3, otherwise the local count
    /// stays. The status line is rebuilt, dropping whatever Configure or ShowPending set.
    /// </summary>
    internal void ApplyServerResult(SubmitLevelResponseBody result)
    {
        Sync = SyncState.Server;
        if (result.Stars is >= 1 and <= 3) _stars = result.Stars;
        // PlaysWow is false while WowEnabled is false, so this branch does not play.
        if (!_soundOver && PlaysWow(result.Stars, GD.Randi()))
            AudioManager.Instance?.PlaySfx("success-wow", 1f, true);
        // The server wallet, when present, becomes the badge target instead of base plus awarded.
        SetCoins(result.CoinsGranted, result.Wallet == null ? null : (int?)result.Wallet.Coins);
        List<string> lines = new();
        if (result.HalvingEra > 0) lines.Add(HalvingClient.WinCardLine(result.HalvingEra));
        string note = SaverNote(new StarSavers(result.ParFreezeUsed, result.MistakeEraserUsed));
        if (note != null && note.Length > 0) lines.Add(note);
        if (result.StreakBonus > 0) lines.Add($"Includes +{result.StreakBonus} streak bonus");
        StatusLine = string.Join(" · ", lines);
        QueueRedraw();
    }

    /// <summary>
    /// Ignored once a server or rejected result has arrived, so a late pending notice can't
    /// override the final outcome.
    /// </summary>
    internal void ShowPending()
    {
        if (Sync is SyncState.Server or SyncState.Rejected) return;
        Sync = SyncState.Pending;
        StatusLine = "Waiting to sync — coins arrive once online";
        QueueRedraw();
    }

    internal void ShowRejected()
    {
        Sync = SyncState.Rejected;
        // With zero coins and no wallet, the badge target falls back to the starting balance.
        SetCoins(0, null);
        StatusLine = "Couldn't validate this run — no coins";
        QueueRedraw();
    }

    /// <summary>
    /// Negative grants clamp to zero. When fewer coins remain than flights, the list is cut, but
    /// pieces already launched are kept. Start times rise with index, so launched pieces are at the
    /// front; e.g. 10 flights, 3 launched, 2 coins keeps the first max(2, 3) = 3.
    /// </summary>
    private void SetCoins(int coins, int? walletCoins)
    {
        _coinsAwarded = Math.Max(0, coins);
        _badgeTarget = walletCoins ?? _badgeBase + _coinsAwarded;
        if (_coinFlights.Length > _coinsAwarded)
        {
            int launched = Math.Max(_coinsAwarded, _coinFlights.Count(f => f.Launched));
            _coinFlights = _coinFlights.Take(launched).ToArray();
        }
    }

    internal int BadgeCoins => _displayedCoins;
    internal int BadgeTarget => _badgeTarget;

    /// <summary>
    /// Jumps the counter only after every flight has landed; mid-flight, StepCoinFlights snaps to
    /// the new target when the last coin lands.
    /// </summary>
    private void OnWalletChanged()
    {
        _badgeTarget = Progress.Instance.Coins;
        if (_coinFlights.All(f => f.Landed)) _displayedCoins = _badgeTarget;
        QueueRedraw();
    }

    public void Configure(GameState state, bool prototypeDone, int coinsAwarded,
        SyncState sync = SyncState.Local, StarOutcome? stars = null)
    {
        Sync = sync;
        // Seeds the status line from the sync state; the saver note is prepended further down.
        StatusLine = sync switch
        {
            SyncState.Checking => "Checking…",
            SyncState.Pending => "Waiting to sync — coins arrive once online",
            _ => ""
        };
        _levelId = state.Level.Id;
        _elapsedSeconds = state.ElapsedSeconds;
        _moves = state.Moves;
        // Mistakes here exclude hint uses, which GameState counts among its mistakes.
        _mistakes = state.Mistakes - state.GuidanceUses;
        _guidanceUses = state.GuidanceUses;
        _runMode = state.RunMode;
        _daily = GameManager.Instance?.IsDailyChallenge ?? false;
        _stars = stars?.Stars ?? state.ComputeStars();
        StatusLine = string.Join(" · ", new[] { SaverNote(stars?.Used ?? default), StatusLine }.Where(s => s.Length > 0));
        HintCostThirdStar = HintCostStar(state);
        _coinsAwarded = coinsAwarded;
        _prototypeDone = prototypeDone;
        // Daily runs pass no previous best, so their time is not recorded and never shows as a
        // best.
        _timeCue = BestTimeCue(
            _daily ? null : Progress.Instance.RecordClearTime(_levelId, _elapsedSeconds),
            _elapsedSeconds);
        _time = 0;
        _cardAlpha = 0;
        // Deterministic seed, so the same level and star count replay the same confetti and coin
        // paths; e.g. level 5 with 3 stars seeds 2718 + 155 + 3 = 2876.
        _rng = new Random(2718 + _levelId * 31 + _stars);
        // Two pieces per layout entry: wave 0 matches the spec exactly, wave 1 is jittered.
        _confetti = ConfettiLayout
            .SelectMany(spec => new[] { NewConfettiPiece(spec, 0), NewConfettiPiece(spec, 1) })
            .ToArray();
        // Coins burst from 46 px below the burst centre, at (360, 366).
        BuildCoinFlights(new Vector2(CenterX, BurstCenterY + 46f), TitleRevealDelaySec, _coinsAwarded);
        TitlePhrase[] pool = _stars >= 3 ? FlawlessTitles : _stars == 2 ? GreatTitles : CompleteTitles;
        // Drops the previous title from the pool; if that leaves nothing, the full pool is used.
        var fresh = Array.FindAll(pool, p => p.Text != _lastTitleText);
        if (fresh.Length == 0) fresh = pool;
        _titlePhrase = fresh[_rng.Next(fresh.Length)];
        _lastTitleText = _titlePhrase.Text;
        _showTranslation = false;
        _configured = true;
        QueueRedraw();
    }

    /// <summary>
    /// Snapshots the wallet as the badge base. Each coin's Control point lies halfway across in x
    /// and 160–220 px above the higher of start and end. Starts are 0.09 s apart plus up to 0.05 s
    /// jitter, so order is kept, and each flight lasts 0.6–0.8 s.
    /// </summary>
    private void BuildCoinFlights(Vector2 from, float delay, int pieces)
    {
        _displayedCoins = Progress.Instance.Coins;
        _badgeBase = _displayedCoins;
        _badgeTarget = _badgeBase + _coinsAwarded;
        CoinFlightPiece[] flights = new CoinFlightPiece[pieces];
        for (int i = 0; i < pieces; i++)
        {
            Vector2 start = from + new Vector2(NextFloat(24f) - 12f, NextFloat(16f) - 8f);
            Vector2 peak = new(
                (start.X + CoinBadgeIconCenter.X) / 2f,
                Mathf.Min(start.Y, CoinBadgeIconCenter.Y) - 160f - NextFloat(60f));
            flights[i] = new CoinFlightPiece
            {
                Start = start,
                Control = peak,
                End = CoinBadgeIconCenter,
                StartTime = delay + i * TitleCharIntervalSec + NextFloat(0.05f),
                Duration = 0.6f + NextFloat(0.2f),
            };
        }
        _coinFlights = flights;
    }

    // === Celebration motion ===

    private ConfettiPiece NewConfettiPiece((float Deg, float W, float H, Color Color, bool InFront) spec, int wave)
    {
        float staggerY = wave == 0 ? 0f : 1f;
        return new ConfettiPiece
        {
            BaseX = CenterX + (NextFloat(2f) - 1f) * 240f,
            Y = 1260f - NextFloat(120f),
            RotDeg = spec.Deg + staggerY * (NextFloat(60f) - 30f),
            W = spec.W * (1f - staggerY * 0.15f * NextFloat(1f)),
            H = spec.H * (1f - staggerY * 0.15f * NextFloat(1f)),
            Color = spec.Color,
            InFront = spec.InFront,
            Vx = (NextFloat(2f) - 1f) * LaunchVxRange,
            Vy = LaunchVyMin - NextFloat(LaunchVyRange),
            FallSpeed = 18f + NextFloat(28f),
            SwayAmp = 8f + NextFloat(14f),
            SwayFreq = 0.8f + NextFloat(1.4f),
            Phase = NextFloat(Mathf.Pi * 2f),
            RotSpeed = (NextFloat(1f) > 0.5f ? 1f : -1f) * (20f + NextFloat(50f))
        };
    }

    /// <summary>
    /// Uniform value in [0, range) from the seeded generator.
    /// </summary>
    private float NextFloat(float range) => (float)_rng.NextDouble() * range;

    public override void _Process(double delta)
    {
        // Runs before the configured check, so opening the shop or feedback silences the
        // celebration even early on.
        if (!_soundOver && (ShopPanel.IsOpen || HasFeedbackOpen()))
            EndCelebrationSound();
        if (!_configured || !IsVisibleInTree()) return;
        _time += delta;

        // Confetti: fall with damped side velocity, tumble, recycle
        StepConfetti(delta);
        StepCoinFlights();

        // Backdrop alpha ramps 0 to 1 over 0.25 s; the card waits 0.35 s, then fades over 0.45 s,
        // e.g. at 0.5 s it is at (0.5 − 0.35) / 0.45 ≈ 0.33.
        Modulate = new Color(1, 1, 1, Mathf.Clamp((float)_time / BackdropFadeSec, 0f, 1f));
        _cardAlpha = Mathf.Clamp(((float)_time - CardDelaySec) / CardFadeSec, 0f, 1f);
        if (_duel != null) ProcessDuel(delta);
        QueueRedraw();
    }

    /// <summary>
    /// Launch speed decays into a steady fall; from −1200 px/s a piece reaches a fall speed of 30
    /// px/s after about 1230 / 1500 ≈ 0.82 s. Pieces passing 1320 px re-enter at the top at a
    /// random x, falling straight at their fall speed.
    /// </summary>
    private void StepConfetti(double delta)
    {
        float dt = (float)delta;
        foreach (var p in _confetti)
        {
            p.Vy = Mathf.MoveToward(p.Vy, p.FallSpeed, LaunchDamping * dt);
            p.Vx = Mathf.MoveToward(p.Vx, 0f, LaunchVxDamping * dt);
            p.BaseX += p.Vx * dt;
            p.Y += p.Vy * dt;
            p.RotDeg += p.RotSpeed * dt;
            if (p.Y > ScreenH + 40f)
            {
                p.Y = -40f;
                p.BaseX = NextFloat(720f);
                p.Vx = 0f;
                p.Vy = p.FallSpeed;
            }
        }
    }

    /// <summary>
    /// Each landing adds one to the counter without passing the target, and never lowers a counter
    /// already above it. After all coins land the counter snaps to the target, which covers a
    /// server wallet that differs from base plus coin count.
    /// </summary>
    private void StepCoinFlights()
    {
        foreach (var f in _coinFlights)
        {
            if (!f.Launched && (float)_time >= f.StartTime)
            {
                f.Launched = true;
                AudioManager.Instance?.PlaySfx("coin-click", 0.7f);
            }
            if (!f.Landed && (float)_time - f.StartTime >= f.Duration)
            {
                f.Landed = true;
                _displayedCoins = Math.Min(_displayedCoins + 1, Math.Max(_badgeTarget, _displayedCoins));
            }
        }
        if (_coinFlights.All(f => f.Landed)) _displayedCoins = _badgeTarget;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        TextureFilter = TextureFilterEnum.Linear;
        // Deferred to after the current call stack, so state set right after the panel enters the
        // tree, such as a duel, is in place before the loop decides to play.
        CallDeferred(MethodName.StartConfettiLoop);

        _coinBadgeIcon = new CoinIcon
        {
            Position = CoinBadgeIconCenter - Vector2.One * TopBar.IconPx / 2f,
            Size = Vector2.One * TopBar.IconPx
        };
        AddChild(_coinBadgeIcon);
        Progress.Instance.Changed += OnWalletChanged;

        // Backdrop tap continues (after the input-lock window)
        var tap = MakeInvisibleButton("TapAnywhereBtn", new Rect2(0, 0, 720f, ScreenH));
        tap.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        tap.Pressed += () =>
        {
            if (_time < CardDelaySec) return;
            if (_duel != null) return;
            ActivatePrimary();
        };
        // Topbar coin badge → Shop; consumes the tap before backdrop-continue.
        _coinBadgeBtn = MakeInvisibleButton("CoinBadgeBtn", CoinBadgeRect.Grow(Mathf.Max(0f,
            (TopBar.HitPx(CoinBadgeH) - CoinBadgeH) / 2f)));
        _coinBadgeBtn.Pressed += () =>
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            ShopPanel.Toggle(this, false);
        };
        // The title phrase tap flips it to its translation and back.
        var titleBtn = MakeInvisibleButton("TitleBtn", new Rect2(CardX, CardTop + 76f, CardWidth, 92));
        titleBtn.Pressed += () =>
        {
            // Toggles only after the title has fully revealed, and only when the phrase has a
            // distinct English form.
            if (!TitleFullyRevealed || _titlePhrase.English == _titlePhrase.Text) return;
            _showTranslation = !_showTranslation;
            QueueRedraw();
        };
        // Each strip cell shows a toast explaining it.
        for (int i = 0; i < StripCellToasts.Length; i++)
        {
            // Copies the loop index because the lambdas would otherwise all see the final value of
            // i.
            int cell = i;
            var cellBtn = MakeInvisibleButton($"StatCell{i}Btn", StripCellRect(i));
            cellBtn.Pressed += () =>
            {
                if (_time < CardDelaySec) return;
                InfoToast.Show(_duel != null ? DuelStripToasts[cell] : StripCellToasts[cell], "");
            };
        }
        _primaryBtn = MakeInvisibleButton("PrimaryBtn", new Rect2(CardX, CtaTop, CardWidth, CtaHeight));
        _primaryBtn.Pressed += ActivatePrimary;
        _homeBtn = MakeInvisibleButton("HomeBtn", HomeBadgeRect);
        _homeBtn.Pressed += ActivateHome;
        _feedbackBtn = MakeInvisibleButton("FeedbackBtn", FeedbackBadgeRect);
        _feedbackBtn.Pressed += () =>
        {
            if (_time < CardDelaySec) return;
            AudioManager.Instance?.PlaySfx("ui_open");
            AddChild(new FeedbackScreen
            {
                RestoreWordmarkOnClose = false,
                LevelContext = FeedbackContext(_levelId, _runMode, _daily, _stars, _elapsedSeconds, _moves,
                    _mistakes, _guidanceUses)
            });
        };
        if (_duel != null) BuildDuelControls();
    }

    /// <summary>
    /// Feedback sits at the right end of the badge row; Home sits one badge width plus a 16 px gap
    /// to its left.
    /// </summary>
    private static Rect2 FeedbackBadgeRect => CenteredHit(696f - CoinBadgeH / 2f);
    private static Rect2 HomeBadgeRect => CenteredHit(696f - CoinBadgeH * 1.5f - TopBadgeGap);

    /// <summary>
    /// A square hit area of the shared hit size, centred on the badge row.
    /// </summary>
    private static Rect2 CenteredHit(float centerX)
    {
        float s = TopBar.HitPx(CoinBadgeH);
        return new Rect2(centerX - s / 2f, CoinBadgeRowCenterY - s / 2f, s, s);
    }

    /// <summary>
    /// e.g. 1 star prints "1 star", 2 prints "2 stars". The panel passes its hint-free mistake
    /// count as the blocked taps.
    /// </summary>
    internal static string FeedbackContext(int levelId, RunMode mode, bool daily, int stars,
        double elapsedSeconds, int moves, int blockedTaps, int hints) =>
        $"• This run: Level {levelId} · {mode}{(daily ? " · Daily" : "")} · {stars} star{(stars == 1 ? "" : "s")}\n" +
        $"• Time {GameState.FormatElapsed(elapsedSeconds)} · Moves {moves} · Blocked taps {blockedTaps} · Hints {hints}";

    public override void _ExitTree()
    {
        // Progress.Instance is longer-lived than the panel, so the handler must be removed or it
        // would keep calling into a freed node.
        Progress.Instance.Changed -= OnWalletChanged;
        OnlineEconomy.TicketsChanged -= OnDuelTicketsChanged;
        EndCelebrationSound(false); // scene change/pool reuse: always stop immediately, never dangle a fade
    }

    public override void _Notification(int what)
    {
        // Hiding the panel ends the celebration sound with a fade.
        if (what == NotificationVisibilityChanged && !IsVisibleInTree()) { EndCelebrationSound(); return; }
        if (what == NotificationApplicationFocusOut) { _focused = false; return; }
        if (what == NotificationApplicationFocusIn) _focused = true;
    }

    // === Celebration sound: one loop + one pop ===

    internal AudioStreamPlayer ConfettiLoopForTest => _confettiLoop;
    internal const bool WowEnabled = false;
    /// <summary>
    /// Requires the feature flag, a three-star result and an even roll, so about half of eligible
    /// clears would play it.
    /// </summary>
    internal static bool PlaysWow(int serverStars, uint roll) => WowEnabled && serverStars >= 3 && roll % 2 == 0;

    /// <summary>
    /// Latches _soundOver and clears the field first, so a repeat call or the deferred start finds
    /// nothing to act on. With fading, volume tweens to −80 dB over 0.15 s before the player is
    /// stopped and freed.
    /// </summary>
    private void EndCelebrationSound(bool fade = true)
    {
        _soundOver = true;
        var loop = _confettiLoop;
        _confettiLoop = null;
        if (loop == null || !GodotObject.IsInstanceValid(loop)) return;
        if (!fade || !loop.IsInsideTree()) // never outlive the panel; off-tree → kill clean (no dangling fade)
        {
            loop.Stop();
            loop.QueueFree();
            return;
        }
        var tw = loop.CreateTween();
        tw.TweenProperty(loop, "volume_db", -80f, ConfettiFadeOutSec);
        tw.TweenCallback(Callable.From(() => { loop.Stop(); loop.QueueFree(); }));
    }

    private void StartConfettiLoop()
    {
        if (_soundOver) return; // skip under fast navigation: no deferred leak if the panel already closed
        if (AudioManager.Instance == null) return;
        // No confetti sound in a duel unless it is known to be won.
        if (_duel != null && _duel.YouWonDuel != true) return;
        AudioManager.Instance.PlaySfx("confetti-pop", ConfettiPopVolume, true);
        var loop = GD.Load<AudioStreamWav>(ConfettiLoopPath);
        if (loop == null) { GD.PushWarning("SFX not found: " + ConfettiLoopPath); return; }
        loop.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
        loop.LoopBegin = 0;
        // Loop end is in sample frames: length in seconds times mix rate, e.g. 2 s at 44100 Hz
        // gives 88200.
        loop.LoopEnd = (int)(loop.GetLength() * loop.MixRate);
        _confettiLoop = new AudioStreamPlayer
        {
            Bus = "Game",
            Stream = loop,
            VolumeDb = Mathf.LinearToDb(Mathf.Clamp(ConfettiLoopVolume * UserSettings.Instance.SfxVolumeFraction, 0.0001f, 1f))
        };
        AddChild(_confettiLoop); // panel child: frees with it; _ExitTree also kills it explicitly
        _confettiLoop.Play();
    }

    private void ActivatePrimary()
    {
        // In a duel the primary action is disabled here and by the backdrop tap.
        if (_duel != null) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        if (_prototypeDone) PlayAgainPressed?.Invoke();
        else NextPressed?.Invoke();
    }

    private void ActivateHome()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        MenuPressed?.Invoke();
    }
}
