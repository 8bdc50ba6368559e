/*
 * Draws a full-screen Godot card that reports an arena round through three states: submitting,
 * retry, and progress or result, each set by one of the Configure methods. Every Configure call
 * sets plain fields, then UpdateLiveLine, then RefreshLayout. Drawing and input share one
 * geometry: ComputeLayout is recomputed on each redraw and each refresh. The buttons are unstyled
 * Button nodes placed over rectangles that _Draw paints, and their presses raise the panel's
 * events. While the duel is Active, _pollMatch is non-null and _Process drives the server poll,
 * the opponent's waiting clock and the next-round countdown. OnPolled feeds server state back in
 * and reconfigures the card once the duel ends, which stops the polling.
 */
using System;
using System.Collections.Generic;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>Card shown after an arena round: submitting, retry, the round or duel result, and the wait for the next round.</summary>
public partial class ArenaRoundResultPanel : Control
{
    /// <remarks>The card spans 80-640 on the 720 px canvas.</remarks>
    private const float CenterX = 360f;
    private const float CardWidth = 560f;
    private const float CardX = 80f;
    private const float CardRadius = 32f;
    private const float ContentInset = 32f;
    /// <summary>
    /// Equals CardWidth minus two ContentInset (560 − 64 = 496); the title fit and the subtitle
    /// wrap both measure against it.
    /// </summary>
    private const float ContentWidth = 496f;

    /// <remarks>
    /// Vertical rhythm, shared by <see cref="ComputeLayout"/> and the draw pass because baselines come from here.
    /// </remarks>
    private const float PadTop = 40f;
    private const float PadBottom = 32f;
    private const float GapAfterKicker = 10f;
    private const float GapAfterTitle = 10f;
    private const float GapBeforeInset = 26f;
    private const float GapAfterInset = 28f;
    private const float InsetRadius = 24f;
    private const float InsetInset = 24f;

    /// <summary>
    /// Holds the two 52 px score rows after a 4 px offset, plus the best-of line whose baseline
    /// sits 4 + 104 + 28 = 136 px into the block.
    /// </summary>
    private const float ScoreBlockH = 150f;
    private const float ScoreRowH = 52f;
    private const float TimeRowH = 54f;
    private const float InsetPad = 10f;

    private const float CtaHeight = 88f;
    private const float CtaGap = 16f;
    private const float CtaRadius = 24f;
    private const float CtaInset = 24f;
    /// <remarks>The inset, the live line and the buttons: 24 px in from the card's edges.</remarks>
    private const float RowWidth = CardWidth - CtaInset * 2;

    private const float CountdownH = 44f;

    /// <summary>One line per whole second left, built once so a change of line can be spotted by reference.</summary>
    private static readonly string[] CountdownLines =
    {
        "", "Next round in 1", "Next round in 2", "Next round in 3", "Next round in 4", "Next round in 5",
    };

    private static readonly Color LeftGrey = new Color(0.55f, 0.52f, 0.48f, 1f);

    /// <summary>Decodes a flag SVG once: the score rows ask for one on every draw.</summary>
    private static readonly Dictionary<string, Texture2D> FlagCache = new Dictionary<string, Texture2D>();

    private static int TitleMaxSize => UiType.Display;
    private static int TitleMinSize => UiType.Heading;

    private string _kicker = "";
    private string _title = "Submitting your result…";
    private Color _titleColor = RouteStyle.TextDark;
    /// <summary>
    /// Null or empty means no note is drawn and no height is reserved for one.
    /// </summary>
    private string _subtitle;
    private bool _showScore;
    private string _yourCountry;
    private string _opponentCountry;
    private string _yourWins = "0";
    private string _opponentWins = "0";
    private string _bestOfLine = "";
    private string _opponentName = "Opponent";
    private string _yourName = "You";
    private bool _showTimes;
    /// <summary>
    /// In seconds; a null time draws as a dash in muted colour.
    /// </summary>
    private double? _yourTime;
    private double? _opponentTime;
    private bool _showPrimary;
    private string _primaryLabel = "";
    /// <summary>
    /// Starts as a no-op so that a press before any configuration does nothing; the primary button
    /// reads this field at press time.
    /// </summary>
    private Action _primaryAction = () => { };
    private bool _showSecondary;

    private Button _primaryBtn;
    private Button _secondaryBtn;
    private Button _opponentBtn;
    private bool _opponentKnown;

    /// <summary>One per action, so a consumer can answer each on its own.</summary>
    public event Action NextRoundPressed;
    public event Action RetryPressed;
    public event Action HomePressed;

    /// <summary>Raised whenever the panel shows a decided duel, so a listener can stop following it.</summary>
    public event Action<ArenaMatch> DuelDecided;

    /// <summary>Seconds before the next round starts on its own, unless the player taps Ready first.</summary>
    internal const double NextRoundCountdownSec = 5;

    /// <summary>What the ready row reads when present as a button.</summary>
    internal const string ReadyLabel = "Ready";

    // ---- Opponent card (only once we know their name) ---

    private PlayerCardSheet _opponentCard;

    /// <summary>Height of the live line when it is a single line.</summary>
    internal const float LiveRowH = 52f;

    /// <summary>Height of the live line with a second line under it.</summary>
    internal const float LiveRowTwoH = 72f;

    /// <summary>
    /// An empty head means the live row takes no height and is not drawn.
    /// </summary>
    private string _liveHead = "";
    private string _liveTail = "";
    private Color _liveDot;
    private int _liveAvatar;
    private ArenaOpponentLine _liveState;
    /// <summary>
    /// Seconds the opponent has spent in WaitingOnYou, counted up by _Process between polls.
    /// </summary>
    private double _readySince;
    /// <summary>
    /// The whole second last written into the live text, so _Process can tell when the shown clock
    /// must change.
    /// </summary>
    private int _readyShownSec = -1;
    private Button _readyBtn;
    private readonly ArenaDuelPoll _poll;
    /// <summary>
    /// Non-null only while the duel is Active. It gates polling, the live line, the countdown and
    /// the Ready button.
    /// </summary>
    private ArenaMatch _pollMatch;
    /// <summary>
    /// Kept so that the reconfigure OnPolled does at the end of the duel still shows the locally
    /// measured time.
    /// </summary>
    private double? _yourElapsedSeconds;

    private const float VoiceGap = 24f;

    private ArenaMatch _voiceMatch;
    private VoiceArenaStrip _voice;

    private const int WinsSize = 44;
    /// <summary>Content padding inside the score row, both sides.</summary>
    private const float RowPad = ScoreRowH - ChipH - FlagGap;
    private const float ChipH = 26f;
    private const float FlagRadius = 4f;
    private const float FlagGap = 12f;

    public ArenaRoundResultPanel()
    {
        // The poll only advances when _Process ticks it, and its answers come back through
        // OnPolled.
        _poll = new ArenaDuelPoll(OnPolled);
    }

    public void ConfigureSubmitting()
    {
        _kicker = RoundKicker();
        _title = "Submitting your result…";
        _titleColor = RouteStyle.TextDark;
        _subtitle = null;
        _showScore = false;
        _showTimes = false;
        _showPrimary = false;
        // Clearing the polled match before UpdateLiveLine empties the live line and resets the
        // countdown.
        _pollMatch = null;
        UpdateLiveLine();
        _showSecondary = false;
        RefreshLayout();
    }

    public void ConfigureRetry(string message)
    {
        _kicker = RoundKicker();
        _title = "Round not counted";
        _titleColor = RouteStyle.TextDark;
        _subtitle = message;
        _showScore = false;
        _showTimes = false;
        _showPrimary = true;
        _primaryLabel = "Retry Round";
        _pollMatch = null;
        UpdateLiveLine();
        // With _pollMatch null, Between is false, so Home shows alongside Retry.
        _primaryAction = OnRetry;
        _showSecondary = true;
        RefreshLayout();
    }

    public void ConfigureProgress(ArenaMatch match, double? yourElapsedSeconds = null, bool isOffline = false)
    {
        _voiceMatch = match;
        _yourElapsedSeconds = yourElapsedSeconds;
        ArenaRoundInfo thisRound = match.RoundAt(match.RoundIndexInProgress);
        // Prefers the locally measured seconds. Otherwise it converts the server's milliseconds,
        // so 12345 ms becomes 12.345 s.
        _yourTime = yourElapsedSeconds ?? (thisRound?.YourElapsedMs is { } your ? your / 1000.0 : null);
        _opponentTime = thisRound?.OpponentElapsedMs is { } theirs ? theirs / 1000.0 : null;
        // Time rows show only once your own time is known; the opponent's may still be missing and
        // shows as a dash.
        _showTimes = _yourTime != null;
        _showScore = true;
        _yourWins = match.YourWins.ToString();
        _opponentWins = match.OpponentWins.ToString();

        // A BestOf of zero or less leaves the line empty, and DrawScoreHeader then skips it.
        _bestOfLine = match.BestOf > 0 ? $"Best of {match.BestOf}" : "";
        _opponentKnown = !string.IsNullOrWhiteSpace(match.OpponentName);
        _opponentName = _opponentKnown ? match.OpponentName : "Opponent";
        _yourName = string.IsNullOrWhiteSpace(match.YouName) ? "You" : match.YouName;
        _yourCountry = match.YouCountry;
        _opponentCountry = match.OpponentCountry;

        // A decided duel outranks an undecided round: the round that settled it may itself still read as undecided.
        bool duelDecided = match.Status is ArenaDuelStatus.Complete or ArenaDuelStatus.Expired && match.IsDecided;
        bool roundDecided = thisRound?.IsDecided == true;
        // An Expired duel is worded as someone running out of time rather than as a normal finish.
        bool forfeited = match.Status == ArenaDuelStatus.Expired;
        string offlineNote = isOffline
            ? "Playing offline — this will count once you're back online. Nothing is lost." : null;
        if (duelDecided)
        {
            bool won = match.YouWonDuel == true;
            _kicker = forfeited ? "DUEL ENDED" : "DUEL COMPLETE";
            _title = match.IsDraw ? "It's a draw" : won ? "You won the duel!" : "Duel lost";
            _titleColor = match.IsDraw ? RouteStyle.TextGold
                : won ? RouteStyle.AccentPurple : RouteStyle.LockedPiece;
            // A draw carries no note. A forfeit names who ran out. Otherwise only the offline
            // note, which may be null, applies.
            string note = match.IsDraw ? null
                : forfeited ? won ? "Your opponent didn't finish in time." : "You didn't finish in time."
                : offlineNote;
            // PayoutLine returns null for a null, zero or negative payout, so no coin line appears
            // then.
            string payout = PayoutLine(match.PayoutCoins(Rewards.InGrind(Progress.Instance.HighestClearedLevel)));
            // Joins the note and the payout on two lines, for example "You didn't finish in time."
            // then "+3 coins". Either one alone stands by itself, and two nulls leave no subtitle.
            _subtitle = note == null ? payout : payout == null ? note : note + "\n" + payout;
        }
        else if (!roundDecided)
        {
            _kicker = RoundKicker(match);
            _title = "Waiting on opponent";
            _titleColor = RouteStyle.TextDark;
            _subtitle = offlineNote ?? "Your time is in. The round is decided once they finish.";
        }
        else if (thisRound.Tie)
        {
            _kicker = RoundKicker(match);
            _title = "Tie!";
            _titleColor = RouteStyle.TextGold;
            // The offline note, when set, replaces every round-specific line.
            _subtitle = offlineNote
                ?? (match.TieAddedRound(match.RoundIndexInProgress)
                    ? "Within 0.25 s · sudden-death round added" : "Within 0.25 s");
        }
        else
        {
            bool won = thisRound.YouWon == true;
            _kicker = RoundKicker(match);
            _title = won ? "Round won!" : "Round lost";
            _titleColor = won ? RouteStyle.AccentPurple : RouteStyle.LockedPiece;
            // Forfeits are checked before the gap. GapLine gives null when either finish time is
            // missing, which leaves no subtitle.
            _subtitle = offlineNote
                ?? (thisRound.YouForfeit ? "You ran out of time."
                    : thisRound.OpponentForfeit ? "Your opponent ran out of time."
                    : GapLine(thisRound));
        }

        // Every progress state hides the primary button. Home is offered, though ShowHome still
        // hides it while the next round is on offer.
        _showPrimary = false;
        _showSecondary = true;

        // Only an Active duel keeps being polled. Complete or Expired duels drop out here, and
        // _Process then stops ticking the poll.
        _pollMatch = match.Status == ArenaDuelStatus.Active ? match : null;

        UpdateLiveLine();
        RefreshLayout();
        // Raised after layout, on every call that finds the duel decided, not only the first one.
        if (duelDecided) DuelDecided?.Invoke(match);
    }

    /// <summary>True while there is a next round to play and the opponent has not left.</summary>
    private bool Between => _pollMatch?.NextUnplayedRoundIndex is not null
        && _liveState != ArenaOpponentLine.Left;

    /// <summary>Whether the voice strip shows: while the duel is live and the opponent has not recorded yet.</summary>
    private bool VoiceRow => _pollMatch is { OpponentRecorded: false };

    /// <remarks>Home steps back while the next round is offered.</remarks>
    private bool ShowHome => _showSecondary && !Between;

    /// <summary>The countdown pauses while voice focus mutes it or the opponent card is open.</summary>
    private bool CountdownHeld =>
        VoiceClips.FocusMuted
        || (_opponentCard != null && GodotObject.IsInstanceValid(_opponentCard) && _opponentCard.IsInsideTree());

    /// <summary>Set when the wait for the next round begins and cleared when it ends.</summary>
    private double _countdownLeft = -1;

    /// <summary>Which round the countdown is running for, so a poll result for the same one does not restart it.</summary>
    private int _countdownRound = -1;

    /// <summary>What the countdown reads right now; empty when it is not running.</summary>
    internal string CountdownLine
    {
        get
        {
            if (_countdownLeft <= 0) return "";
            // Takes the ceiling of the seconds left, so 4.2 s reads "Next round in 5" and 0.3 s
            // reads "Next round in 1". The clamp keeps larger values on the last entry.
            return CountdownLines[Math.Clamp((int)Math.Ceiling(_countdownLeft), 0, CountdownLines.Length - 1)];
        }
    }

    /// <summary>
    /// Runs at the end of every UpdateLiveLine. It starts a fresh 5 s only when the next unplayed
    /// round index changes. Leaving Between resets both fields, so a later return restarts the
    /// count.
    /// </summary>
    private void SyncCountdown()
    {
        if (!Between)
        {
            _countdownLeft = -1;
            _countdownRound = -1;
            return;
        }

        int round = _pollMatch.NextUnplayedRoundIndex.Value;
        // OnNextRound stops the count but leaves _countdownRound alone, so a later poll for the
        // same round does not start it again.
        if (round == _countdownRound) return;
        _countdownRound = round;
        _countdownLeft = NextRoundCountdownSec;
    }

    /// <summary>Runs the countdown down, unless it is held, and starts the next round when it runs out.</summary>
    private void TickCountdown(double delta)
    {
        // A held countdown keeps its remaining time and resumes from there.
        if (_countdownLeft <= 0 || CountdownHeld) return;

        // The line is captured before the subtraction. The comparison after it works by reference
        // because CountdownLine hands back entries of the static array.
        string line = CountdownLine;
        _countdownLeft -= delta;
        if (_countdownLeft <= 0)
        {
            // Straight into the next round rather than a Ready beat.
            OnNextRound();
            return;
        }
        if (!ReferenceEquals(line, CountdownLine)) QueueRedraw();
    }

    // ---- Seams kept for the tests ------------------------------------------

    /// <summary>What the live line reads as a whole: head, then tail on a second line when there is one.</summary>
    internal string LiveLineForTest =>
        _liveTail.Length > 0 ? _liveHead + "\n" + _liveTail : _liveHead;

    internal ArenaOpponentLine LiveStateForTest => _liveState;

    /// <summary>Rebuilds the opponent's live line from the polled duel.</summary>
    private void UpdateLiveLine()
    {
        // With no polled match the state is None, and the switch yields empty text.
        ArenaMatch match = _pollMatch;
        ArenaOpponentLine state = match?.RoundLine ?? ArenaOpponentLine.None;
        // The dwell is charged only while WaitingOnYou, so the clock is cleared the moment that stops being true.
        if (state != ArenaOpponentLine.WaitingOnYou) _readySince = 0;
        _liveState = state;
        _liveAvatar = AvatarArt.ParseServerValue(match?.OpponentAvatarUrl).Item1;
        // The shown second is fixed before the text is built. For example, 75 s waiting reads
        // "1:15" after the round number.
        _readyShownSec = (int)_readySince;

        (string head, string tail, Color dot) = state switch
        {
            // Which round, without a clock.
            ArenaOpponentLine.Playing => (
                $"{_opponentName} is playing",
                $"Round {match.OpponentPlayingRound + 1}…",
                RouteStyle.AccentOrange
            ),
            // Rounds are 0-based on the wire.
            ArenaOpponentLine.WaitingOnYou when match.NextUnplayedRoundIndex is { } nextRound =>
                (
                    $"{_opponentName} is ready",
                    $"Waiting on you for round {nextRound + 1} · {_readyShownSec / 60}:{_readyShownSec % 60:00}",
                    LeagueRow.OnlineDot
                ),
            ArenaOpponentLine.WaitingOnYou => ($"{_opponentName} is here", "", LeagueRow.OnlineDot),
            ArenaOpponentLine.YouAhead => ("You're ahead", $"Waiting on {_opponentName}", LeagueRow.OnlineDot),
            ArenaOpponentLine.Left => ($"{_opponentName} left the game", "", LeftGrey),
            _ => ("", "", LeftGrey),
        };
        _liveHead = head;
        _liveTail = tail;
        _liveDot = dot;

        // This runs last because Between reads the _liveState just set: a Left state ends the
        // countdown.
        SyncCountdown();
    }

    /// <summary>The round a Ready press is sent for.</summary>
    private int? ReadyRound => _pollMatch?.NextUnplayedRoundIndex;

    /// <summary>Whether the Ready button is offered.</summary>
    internal bool ReadyShown => Between;

    /// <remarks>
    /// The ready mark is cleared again if the send fails, so a later press can retry it.
    /// </remarks>
    internal void OnReady()
    {
        // The press is ignored unless a next round is on offer for a polled match.
        ArenaMatch match = _pollMatch;
        if (!Between || match == null || ReadyRound is not { } round) return;

        // A ready signal goes out only if the opponent has not recorded yet and TryMarkReadySent
        // returns true. The mark is cleared when SendReady returns false at once, and also when
        // its response later fails.
        if (!match.OpponentRecorded && match.TryMarkReadySent(round)
            && !ArenaDuels.SendReady(match.DuelId, round, response =>
            {
                if (!response.Ok) match.ClearReadySent(round);
            }))
        {
            match.ClearReadySent(round);
        }

        // The round starts whether or not a ready signal was sent.
        OnNextRound();
    }

    private void ShowOpponentReady(ArenaMatch match)
    {
        // TryMarkReadySeen must return true, which keeps the toast for a given round to a single
        // showing within this flow.
        if (match.OpponentReadyRound is not { } round || !match.TryMarkReadySeen(round)) return;

        InfoToast.ShowTap(
            match.NextUnplayedRoundIndex is { } next
                ? $"{_opponentName}: Ready! Tap to start round {next + 1}"
                : $"{_opponentName}: Ready!",
            "",
            () =>
            {
                // The tap can come after the panel is freed or after the offer has ended, so both
                // are checked before starting a round.
                if (GodotObject.IsInstanceValid(this) && Between) OnNextRound();
            });
    }

    // ---------------------------------------------------------------------

    private void OnPolled(ArenaDuelBody body)
    {
        // A poll that lands after the player has moved on, or after the screen is gone, is simply dropped.
        ArenaMatch match = _pollMatch;
        if (match == null || !GodotObject.IsInstanceValid(this) || IsQueuedForDeletion()) return;

        // Server state lands on the shared match object before the status is read.
        match.ApplyServerState(body);
        // While the duel runs, only the live line, the opponent's ready toast and the layout are
        // refreshed.
        if (match.Status is not (ArenaDuelStatus.Complete or ArenaDuelStatus.Expired))
        {
            UpdateLiveLine();
            ShowOpponentReady(match);
            RefreshLayout();
            return;
        }

        // The wallet is refreshed only for a Complete duel, not an Expired one.
        if (match.Status == ArenaDuelStatus.Complete) OnlineEconomy.RefreshWallet();
        // This passes isOffline as false because a poll answer means the server was reached.
        // ConfigureProgress then sets _pollMatch to null when the duel is no longer Active, which
        // stops polling.
        ConfigureProgress(match, _yourElapsedSeconds, false);
    }

    public override void _Process(double delta)
    {
        ArenaMatch match = _pollMatch;
        // A hidden panel or an unpolled duel does nothing here, which also freezes the countdown.
        if (match == null || !IsVisibleInTree()) return;

        // The poll receives the frame time and the duel id, and it answers through OnPolled.
        _poll.Tick(delta, match.DuelId);

        // The dwell for WaitingOnYou, the one thing ticking between polls: the line is rebuilt only when the whole second it shows changes.
        if (_liveState == ArenaOpponentLine.WaitingOnYou)
        {
            _readySince += delta;
            if ((int)_readySince != _readyShownSec)
            {
                UpdateLiveLine();
                QueueRedraw();
            }
        }

        // Runs last because it may start the next round through OnNextRound.
        TickCountdown(delta);
    }

    /// <summary>Test seams: drive a frame and hand in a poll result directly.</summary>
    internal void TickForTest(double seconds) => _Process(seconds);
    internal void OnPolledForTest(ArenaDuelBody body) => OnPolled(body);
    internal bool PollingForTest => _pollMatch != null;

    /// <summary>
    /// For example, 1 gives "+1 coin" and 40 gives "+40 coins"; null, zero or a negative amount
    /// gives null.
    /// </summary>
    internal static string PayoutLine(int? coins)
    {
        if (coins is not > 0) return null;
        return $"+{coins} coin{(coins == 1 ? "" : "s")}";
    }

    /// <remarks>
    /// The gap between the two finish times, to a tenth of a second; null unless both are known.
    /// </remarks>
    internal static string GapLine(ArenaRoundInfo round)
    {
        // For example, 12300 ms against 11100 ms is a 1200 ms gap, which reads "by 1.2 s".
        if (round?.YourElapsedMs is not { } yours || round.OpponentElapsedMs is not { } theirs)
            return null;

        return "by " + (Math.Abs(yours - theirs) / 1000.0).ToString("0.0") + " s";
    }

    /// <summary>
    /// With no match passed, as when submitting or retrying, it uses ArenaMatch.Active. It falls
    /// back to "ARENA" when there is none.
    /// </summary>
    private static string RoundKicker(ArenaMatch match = null)
    {
        match ??= ArenaMatch.Active;
        if (match == null) return "ARENA";

        // Rounds are 0-based, so index 1 in a best of 3 reads "ROUND 2 OF 3". A sudden-death round
        // swaps the "OF" part for the sudden-death tag.
        int round = match.RoundIndexInProgress + 1;
        return ArenaMatch.IsSuddenDeathRound(match.RoundIndexInProgress, match.BestOf)
            ? $"ROUND {round} · SUDDEN DEATH"
            : $"ROUND {round} OF {match.BestOf}";
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps taps on the panel from reaching controls underneath it.
        MouseFilter = MouseFilterEnum.Stop;

        // The lambda reads _primaryAction when pressed, so a later ConfigureRetry takes effect
        // without rebinding the button.
        _primaryBtn = MakeButton(() => _primaryAction());
        _secondaryBtn = MakeButton(OnHome);

        // An invisible hit area laid over the opponent's score row; it is positioned in
        // RefreshLayout.
        _opponentBtn = new Button { Name = "OpponentChip", Flat = true, FocusMode = FocusModeEnum.None };
        _opponentBtn.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        _opponentBtn.AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
        _opponentBtn.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
        _opponentBtn.Pressed += () => OpenOpponentCard();
        AddChild(_opponentBtn);

        _readyBtn = MakeButton(OnReady);
        _readyBtn.Name = "ReadyBtn";

        // Configure calls made before _Ready could not place the buttons, because RefreshLayout
        // returns early while _primaryBtn is null. This call catches up.
        RefreshLayout();
    }

    private bool OpponentTappable => _showScore && _opponentKnown;

    internal PlayerCardSheet OpenOpponentCard()
    {
        if (!OpponentTappable) return null;
        // The sheet is kept so CountdownHeld can pause the countdown while it is open. The seed
        // carries only the name and country known here.
        return _opponentCard = PlayerCardSheet.Open(this,
            new PlayerCardSeed(null, _opponentName, 0, 0, _opponentCountry, null, 0, false, false));
    }

    private static Rect2 OpponentRect(PanelLayout layout) => ScoreRow(layout, 1);

    /// <summary>
    /// Row i sits at ScoreTop + 4 + i × 52 and spans the inset less 12 px each side, so row 1
    /// starts 56 px below ScoreTop.
    /// </summary>
    private static Rect2 ScoreRow(PanelLayout layout, int index) =>
        new Rect2(layout.Inset.Position.X + 12f, layout.ScoreTop + 4f + index * ScoreRowH,
            layout.Inset.Size.X - 24f, ScoreRowH);

    /// <summary>
    /// Reads only fields, never nodes. It stacks sections in card-local y, then shifts every rect
    /// by the card top it works out at the end.
    /// </summary>
    private PanelLayout ComputeLayout()
    {
        float y = PadTop;
        // The fractions of the font size used here and below are baseline estimates within each
        // line's height.
        float kickerBaseline = y + UiType.Body * 0.8f;
        y += UiType.Body + GapAfterKicker;

        // The title shrinks from Display towards Heading until it fits the 496 px content width.
        int titleSize = UiType.FitSize(UiType.Bold, _title, TitleMaxSize, TitleMinSize, ContentWidth);
        float titleBaseline = y + titleSize * 0.86f;
        y += titleSize * 1.16f + GapAfterTitle;

        var note = new Rect2(0f, y, ContentWidth, 0f);
        if (!string.IsNullOrEmpty(_subtitle))
        {
            // Wraps with the same font, width, size and three-line limit that _Draw uses, so the
            // measured height matches what is drawn.
            float noteH = UiType.Medium.GetMultilineStringSize(
                _subtitle, HorizontalAlignment.Center, ContentWidth, UiType.Body, 3).Y;
            note = new Rect2(0f, y, ContentWidth, noteH);
            y += noteH;
        }

        float insetTop = 0f;
        float scoreTop = 0f;
        float timesTop = 0f;
        float insetH = 0f;
        if (_showScore || _showTimes)
        {
            y += GapBeforeInset;
            insetTop = y;
            // With both blocks shown this is 20 + 150 + 108 = 278 px.
            insetH = InsetPad * 2 + (_showScore ? ScoreBlockH : 0f) + (_showTimes ? TimeRowH * 2 : 0f);
            scoreTop = insetTop + InsetPad;
            timesTop = scoreTop + (_showScore ? ScoreBlockH : 0f);
            y += insetH + GapAfterInset;
        }
        else
        {
            y += GapAfterInset;
        }

        float liveTop = y - RowPad;
        // A head alone takes 52 px, a head with a tail takes 72 px, and no head takes none.
        float liveH = _liveHead.Length == 0 ? 0f : _liveTail.Length > 0 ? LiveRowTwoH : LiveRowH;
        y += liveH;

        bool voice = VoiceRow;
        bool between = Between;
        // The mic and the Ready button share one 80 px band, split into centred 248 px slots.
        int duelSlots = (voice ? 1 : 0) + (between ? 1 : 0);
        float duelTop = y;
        float countdownBaseline = 0f;
        if (duelSlots > 0)
        {
            y += 80f;
            if (between)
            {
                // The countdown text sits in the 44 px strip under the band.
                countdownBaseline = y + 22f + UiType.Body * 0.36f;
                y += CountdownH;
            }
            else if (_showPrimary || ShowHome)
            {
                // The gap is added only when a button follows the band.
                y += CtaGap;
            }
        }

        float primaryTop = y;
        float secondaryTop = y;
        if (_showPrimary)
        {
            secondaryTop = primaryTop + CtaHeight + CtaGap;
            // Home stacks under the primary button only while ShowHome holds.
            y = ShowHome ? secondaryTop + CtaHeight : primaryTop + CtaHeight;
        }
        else if (ShowHome)
        {
            y = secondaryTop + CtaHeight;
        }
        else if (duelSlots == 0)
        {
            // With nothing under the inset, the 28 px added after it is taken back.
            y -= GapAfterInset;
        }
        y += PadBottom;

        // Centres the card on the 1280 px canvas and lifts it by 40 px, but never above 90 px. A
        // height of 600 gives a top of 300; a height of 1200 gives 0, which is raised to 90.
        float cardTop = Mathf.Max(90f, (1280f - y) / 2f - 40f);
        var origin = new Vector2(CardX, cardTop);
        // The mic takes slot 0 and Ready the last slot. With both they take slots 0 and 1; Ready
        // alone takes slot 0 of 1.
        Rect2 micSlot = voice ? DuelButtons.Slot(CenterX, cardTop + duelTop, 248f, 0, duelSlots) : default;
        Rect2 readySlot = between ? DuelButtons.Slot(CenterX, cardTop + duelTop, 248f, duelSlots - 1, duelSlots) : default;
        float rowX = CardX + CtaInset;

        // The card's height is the final y, which is the whole stacked content including
        // PadBottom.
        return new PanelLayout(
            new Rect2(CardX, cardTop, CardWidth, y),
            cardTop + kickerBaseline,
            titleSize,
            _title,
            cardTop + titleBaseline,
            new Rect2(origin + new Vector2(ContentInset, note.Position.Y), note.Size),
            new Rect2(rowX, cardTop + insetTop, RowWidth, insetH),
            cardTop + scoreTop,
            cardTop + timesTop,
            new Rect2(rowX, cardTop + primaryTop, RowWidth, CtaHeight),
            new Rect2(rowX, cardTop + secondaryTop, RowWidth, CtaHeight),
            new Rect2(rowX, cardTop + liveTop, RowWidth, liveH),
            micSlot,
            readySlot,
            cardTop + countdownBaseline);
    }

    private void RefreshLayout()
    {
        // The redraw is queued first, so drawn state updates even before _Ready has made the
        // buttons.
        QueueRedraw();
        if (_primaryBtn == null) return;

        PanelLayout layout = ComputeLayout();
        _primaryBtn.Visible = _showPrimary;
        _primaryBtn.Position = layout.Primary.Position;
        _primaryBtn.Size = layout.Primary.Size;
        _secondaryBtn.Visible = ShowHome;
        _secondaryBtn.Position = layout.Secondary.Position;
        _secondaryBtn.Size = layout.Secondary.Size;

        Rect2 opponent = OpponentRect(layout);
        _opponentBtn.Visible = OpponentTappable;
        _opponentBtn.Position = opponent.Position;
        _opponentBtn.Size = opponent.Size;

        // The voice strip is created once, as soon as a match is known from the last
        // ConfigureProgress or ArenaMatch.Active.
        if (_voice == null)
        {
            ArenaMatch match = _voiceMatch ?? ArenaMatch.Active;
            if (match != null)
            {
                _voice = new VoiceArenaStrip(match);
                AddChild(_voice);
            }
        }
        if (_voice != null)
        {
            // A null _voiceMatch keeps the match the strip already has.
            _voice.Match = _voiceMatch ?? _voice.Match;
            _voice.Visible = VoiceRow;
            _voice.Position = Vector2.Zero;
            // The strip covers the whole 720×1280 canvas, and its slots are given in that same
            // space.
            _voice.Size = new Vector2(720f, 1280f);
            _voice.MicSlot = layout.MicSlot;
            // The chip slot sits 24 px under the card's bottom edge, at the card's width.
            _voice.ChipSlot = new Rect2(CardX, layout.Card.End.Y + VoiceGap, CardWidth, LiveRowTwoH);
            _voice.Refresh();
        }

        // The Ready button follows Between, just as _Draw does.
        _readyBtn.Visible = Between;
        _readyBtn.Position = layout.ReadySlot.Position;
        _readyBtn.Size = layout.ReadySlot.Size;
    }

    internal Rect2 ReadyRectForTest => ComputeLayout().ReadySlot;
    internal Rect2 MicSlotForTest => ComputeLayout().MicSlot;
    internal Rect2 LiveRectForTest => ComputeLayout().Live;
    internal VoiceArenaStrip VoiceStripForTest => _voice;
    internal Rect2 OpponentRectForTest => OpponentRect(ComputeLayout());

    private Button MakeButton(Action onPressed)
    {
        // Empty styleboxes leave the Button invisible; _Draw paints what the player sees under it.
        var button = new Button();
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        button.Pressed += () =>
        {
            // The sound plays before the handler, so it still plays if the handler moves the scene
            // on.
            AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
            onPressed();
        };
        AddChild(button);
        return button;
    }

    internal void OnNextRound()
    {
        // Stop the countdown so a tap and the timer cannot both start a round.
        _countdownLeft = -1;
        NextRoundPressed?.Invoke();
    }

    internal void OnRetry() => RetryPressed?.Invoke();

    private void OnHome() => HomePressed?.Invoke();

    internal void OnHomeForTest() => OnHome();

    internal string TitleForTest => _title;
    internal string SubtitleForTest => _subtitle;
    internal string KickerForTest => _kicker;
    internal bool PrimaryVisibleForTest => _showPrimary;
    internal string PrimaryLabelForTest => _primaryLabel;
    internal bool NextRoundOfferedForTest => Between;
    internal bool ScoreVisibleForTest => _showScore;
    internal bool SecondaryVisibleForTest => ShowHome;
    internal Rect2 CardRectForTest => ComputeLayout().Card;
    internal Rect2 PrimaryRectForTest => ComputeLayout().Primary;
    internal Rect2 SecondaryRectForTest => ComputeLayout().Secondary;
    internal int TitleSizeForTest => ComputeLayout().TitleSize;

    internal Rect2 TitleRectForTest
    {
        get
        {
            PanelLayout layout = ComputeLayout();
            float width = UiType.Bold.GetStringSize(layout.Title, HorizontalAlignment.Left, -1f, layout.TitleSize).X;
            return new Rect2(CenterX - width / 2f, layout.TitleBaseline - layout.TitleSize, width, layout.TitleSize);
        }
    }

    internal ((string, int, float), (string, int, float)) NamesForTest
    {
        get
        {
            PanelLayout layout = ComputeLayout();
            var you = ScoreRowParts(ScoreRow(layout, 0), _yourName, _yourCountry, _yourWins);
            var them = ScoreRowParts(ScoreRow(layout, 1), _opponentName, _opponentCountry, _opponentWins);
            return ((you.Name, you.Size, you.MaxWidth), (them.Name, them.Size, them.MaxWidth));
        }
    }

    internal OpponentLineView.Layout LiveLayoutForTest =>
        OpponentLineView.Measure(ComputeLayout().Live, _liveHead, _liveTail);

    internal (string, string) LivePartsForTest => (_liveHead, _liveTail);

    /// <summary>
    /// Dark text blended 30% towards the cream panel colour.
    /// </summary>
    private static Color Muted => RouteStyle.TextDark.Lerp(RouteStyle.PanelCream, 0.3f);

    public override void _Draw()
    {
        // Recomputed from the same fields RefreshLayout used, so painted rectangles match the
        // button positions.
        PanelLayout layout = ComputeLayout();
        // The backdrop is anchored 40 px above the card's top edge.
        CanvasDrawing.DrawAuraBackdrop(this, new Vector2(CenterX, layout.Card.Position.Y - 40f), 0, false);

        var card = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        card.SetCornerRadiusAll((int)CardRadius);
        DrawStyleBox(card, layout.Card);

        DrawCentered(UiType.SemiBold, _kicker, layout.KickerBaseline, UiType.Body, RouteStyle.TextGold);
        DrawCentered(UiType.Bold, layout.Title, layout.TitleBaseline, layout.TitleSize, _titleColor);
        if (!string.IsNullOrEmpty(_subtitle))
        {
            // DrawMultilineString takes the first line's baseline, hence the 0.9 × Body drop into
            // the note rect.
            DrawMultilineString(UiType.Medium,
                new Vector2(layout.NoteRect.Position.X, layout.NoteRect.Position.Y + UiType.Body * 0.9f),
                _subtitle, HorizontalAlignment.Center, ContentWidth, UiType.Body, 3, Muted);
        }

        if (_showScore || _showTimes)
        {
            var inset = new StyleBoxFlat { BgColor = RouteStyle.PanelInset };
            inset.SetCornerRadiusAll((int)InsetRadius);
            DrawStyleBox(inset, layout.Inset);
            if (_showScore) DrawScoreHeader(layout);
            if (_showTimes)
            {
                if (_showScore)
                {
                    // A 2 px divider drawn just above the time rows, only when the score block
                    // sits over them.
                    DrawRect(new Rect2(layout.Inset.Position.X + InsetInset, layout.TimesTop - 2f,
                        layout.Inset.Size.X - InsetInset * 2, 2f), new Color(RouteStyle.TextDark, 0.1f));
                }
                DrawTimeRow(layout.Inset, layout.TimesTop, 0, "Your time", _yourTime);
                DrawTimeRow(layout.Inset, layout.TimesTop, 1, "Opponent", _opponentTime);
            }
        }

        if (_liveHead.Length > 0)
        {
            // A Left opponent gets muted head text as well as the grey dot.
            OpponentLineView.Draw(this, OpponentLineView.Measure(layout.Live, _liveHead, _liveTail),
                _liveHead, _liveTail, _liveAvatar, _liveDot,
                _liveState == ArenaOpponentLine.Left ? Muted : RouteStyle.TextDark, Muted, 1f);
        }

        if (Between)
        {
            // The Ready button node itself is invisible, so its face is painted here.
            DuelButtons.Draw(this, layout.ReadySlot, ReadyLabel, false, 1f);
            if (CountdownLine.Length > 0)
                DrawCentered(UiType.Medium, CountdownLine, layout.CountdownBaseline, UiType.Body, Muted);
        }

        if (_showPrimary) DrawButton(layout.Primary, _primaryLabel, true);
        // Home takes the filled style only when no primary button competes with it.
        if (ShowHome) DrawButton(layout.Secondary, "Home", !_showPrimary);
    }

    private void DrawScoreHeader(PanelLayout layout)
    {
        DrawScoreRow(ScoreRow(layout, 0), _yourName, _yourCountry, _yourWins);
        DrawScoreRow(ScoreRow(layout, 1), _opponentName, _opponentCountry, _opponentWins);
        if (_bestOfLine.Length > 0)
        {
            // Places the best-of baseline 28 px under the second score row.
            DrawCentered(UiType.Medium, _bestOfLine, layout.ScoreTop + 4f + ScoreRowH * 2 + 28f, UiType.Body, Muted);
        }
    }

    /// <summary>
    /// Shared by DrawScoreRow and NamesForTest. The name starts after the padding and the country
    /// tag, and may not reach within 16 px of the wins number. It shrinks from Heading towards
    /// Caption, then is ellipsized if it still overflows.
    /// </summary>
    private static (float X, string Name, int Size, float MaxWidth) ScoreRowParts(Rect2 row, string name, string country, string wins)
    {
        float x = row.Position.X + RowPad + CountryTagWidth(country);
        float winsWidth = UiType.ExtraBold.GetStringSize(wins, HorizontalAlignment.Left, -1f, WinsSize).X;
        float maxWidth = row.End.X - RowPad - winsWidth - 16f - x;
        int size = UiType.FitSize(UiType.SemiBold, name, UiType.Heading, UiType.Caption, maxWidth);
        string shown = UiType.SemiBold.GetStringSize(name, HorizontalAlignment.Left, -1f, size).X <= maxWidth
            ? name
            : UiType.Ellipsize(UiType.SemiBold, name, size, maxWidth);
        return (x, shown, size, maxWidth);
    }

    private void DrawScoreRow(Rect2 row, string name, string country, string wins)
    {
        float midY = row.GetCenter().Y;
        // The tag is vertically centred on the row, starting at the row padding.
        DrawCountryTag(country, row.Position.X + RowPad, midY - ChipH / 2);

        var (x, shown, size, _) = ScoreRowParts(row, name, country, wins);
        DrawString(UiType.SemiBold, new Vector2(x, midY + size * 0.36f), shown,
            HorizontalAlignment.Left, -1f, size, RouteStyle.TextDark);

        // Right-aligns the wins number against the row padding, matching the space ScoreRowParts
        // set aside.
        float winsWidth = UiType.ExtraBold.GetStringSize(wins, HorizontalAlignment.Left, -1f, WinsSize).X;
        DrawString(UiType.ExtraBold, new Vector2(row.End.X - RowPad - winsWidth, midY + WinsSize * 0.36f), wins,
            HorizontalAlignment.Left, -1f, WinsSize, RouteStyle.TextDark);
    }

    internal static Texture2D FlagTexture(string country)
    {
        // Only a two-letter code that is ASCII letters in either case is looked up. Anything else
        // returns null without touching the cache.
        if (country == null || country.Length != 2) return null;

        string code = country.ToLowerInvariant();
        if (code[0] is < 'a' or > 'z' || code[1] is < 'a' or > 'z') return null;

        if (!FlagCache.TryGetValue(code, out Texture2D texture))
        {
            string path = "res://assets/flags/" + code + ".svg";
            // A missing file is cached as null, so the fallback text chip is chosen without
            // probing again.
            texture = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
            FlagCache[code] = texture;
        }
        return texture;
    }

    private static float CountryTagWidth(string country)
    {
        if (string.IsNullOrEmpty(country)) return 0f;
        // Must match DrawCountryTag. A flag is 4:3 at 26 px high, about 34.7 px, plus the 12 px
        // gap. The text chip is its text width, plus 20 px padding and the gap.
        if (FlagTexture(country) != null) return ChipH * 4f / 3f + FlagGap;
        return UiType.SemiBold.GetStringSize(country.ToUpperInvariant(), HorizontalAlignment.Left, -1f, UiType.Caption).X
            + 20f + FlagGap;
    }

    private void DrawCountryTag(string country, float x, float top)
    {
        if (string.IsNullOrEmpty(country)) return;

        Texture2D flag = FlagTexture(country);
        if (flag != null)
        {
            // Draws the flag 4:3 at chip height and outlines it with a faint 1 px border of the
            // same corner radius.
            var rect = new Rect2(x, top, ChipH * 4f / 3f, ChipH);
            CanvasDrawing.DrawRoundedTexturedRect(this, rect, flag, FlagRadius);
            var border = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0f), BorderColor = new Color(Muted, 0.35f) };
            border.SetBorderWidthAll(1);
            border.SetCornerRadiusAll((int)FlagRadius);
            DrawStyleBox(border, rect);
            return;
        }

        string code = country.ToUpperInvariant();
        Vector2 textSize = UiType.SemiBold.GetStringSize(code, HorizontalAlignment.Left, -1f, UiType.Caption);
        // Adds 10 px of padding on each side of the upper-case code, in a fully rounded outline
        // pill.
        var chip = new Rect2(x, top, textSize.X + 20f, ChipH);
        var pill = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0f), BorderColor = new Color(Muted, 0.55f) };
        pill.SetBorderWidthAll(1);
        pill.SetCornerRadiusAll((int)(ChipH / 2));
        DrawStyleBox(pill, chip);
        DrawString(UiType.SemiBold,
            new Vector2(chip.Position.X + 10f, chip.Position.Y + ChipH / 2 + UiType.Caption * 0.36f),
            code, HorizontalAlignment.Left, -1f, UiType.Caption, Muted);
    }

    private void DrawTimeRow(Rect2 inset, float top, int index, string label, double? seconds)
    {
        // Each row is 54 px high, and the baseline sits at its middle plus 0.36 of the Heading
        // size.
        float baseline = top + index * TimeRowH + TimeRowH / 2 + UiType.Heading * 0.36f;
        DrawString(UiType.Medium, new Vector2(inset.Position.X + 26f, baseline), label,
            HorizontalAlignment.Left, -1f, UiType.Heading, Muted);

        // A missing time shows a muted dash instead of a formatted value.
        string time = seconds.HasValue ? GameState.FormatElapsed(seconds.Value) : "—";
        Vector2 size = UiType.Bold.GetStringSize(time, HorizontalAlignment.Left, -1f, UiType.Heading);
        DrawString(UiType.Bold, new Vector2(inset.End.X - 26f - size.X, baseline), time,
            HorizontalAlignment.Left, -1f, UiType.Heading, seconds.HasValue ? RouteStyle.TextDark : Muted);
    }

    private void DrawButton(Rect2 rect, string label, bool primary)
    {
        // The primary button is filled orange, and the other button takes the inset colour with
        // dark text.
        CanvasDrawing.DrawRoundedFlatRect(this, rect, primary ? RouteStyle.AccentOrange : RouteStyle.PanelInset, CtaRadius);
        Vector2 size = UiType.SemiBold.GetStringSize(label, HorizontalAlignment.Left, -1f, UiType.Title);
        DrawString(UiType.SemiBold,
            new Vector2(rect.Position.X + (rect.Size.X - size.X) / 2f, rect.Position.Y + rect.Size.Y / 2f + UiType.Title / 3f),
            label, HorizontalAlignment.Left, -1f, UiType.Title, primary ? RouteStyle.CtaTitle : RouteStyle.TextDark);
    }

    private void DrawCentered(Font font, string text, float baseline, int size, Color color)
    {
        // Centres on the canvas centre line at 360 px, not on any particular rectangle.
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
        DrawString(font, new Vector2(CenterX - width / 2f, baseline), text, HorizontalAlignment.Left, -1f, size, color);
    }

    /// <summary>
    /// All rects and baselines are in canvas coordinates, already offset by the card top.
    /// </summary>
    private readonly record struct PanelLayout(
        Rect2 Card,
        float KickerBaseline,
        int TitleSize,
        string Title,
        float TitleBaseline,
        Rect2 NoteRect,
        Rect2 Inset,
        float ScoreTop,
        float TimesTop,
        Rect2 Primary,
        Rect2 Secondary,
        Rect2 Live,
        Rect2 MicSlot,
        Rect2 ReadySlot,
        float CountdownBaseline);
}
