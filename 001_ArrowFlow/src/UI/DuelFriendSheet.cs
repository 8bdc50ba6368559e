using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.Platform;

namespace ArrowFlow.UI;

// §11.23 — bottom sheet "Duel a friend". Pick ticket → duel code
// (copy/share/QR) → wait for join → 3·2·1. Wire and step order: §11.21.
public partial class DuelFriendSheet : BottomDrawer
{
    // §11.23 copy
    internal const string Title = "Duel a friend";
    internal const string Subtitle = "Send the code or let them scan";
    internal const string CreatingLine = "Making your duel…";
    internal const string WaitingLine = "Waiting for your friend…";
    internal const string TicketLine = "Nobody joins in time? Your ticket comes back.";
    internal const string CancelLabel = "Cancel duel";
    internal const string ShareLabel = "Share link";
    internal const string CopiedLabel = "Link copied";
    private const string NeedsConnection = "Arena needs a connection";
    // §11.16 — Bo3.
    internal const int BestOf = 3;

    // §11.23 motion.
    internal const double QrFoldSec = 0.25;
    internal const double CountStepSec = 1.0;
    private const double LinkFeedbackSec = 1.5;

    internal static readonly string[] StepLabels = { "Code ready", "Friend joined", "Duel on" };

    // Challenge sheet copy (§11.2 / Friends).
    internal const string ChallengeSubtitle = "It's in their Inbox. Or send the code.";
    internal const string ChallengeCreatingLine = "Sending your challenge…";
    internal const string AlreadyOpenToast = "Already challenged · still waiting";

    // Non-null when opened as a challenge.
    private FriendChallenge? _challenge;

    private DuelBody _body;
    private ArenaDuelPoll _poll;
    private Phase _phase;
    private string _duelId;
    private string _title = Title;
    private string _subtitle = Subtitle;
    private string[] _stepLabels = StepLabels;
    private string _code = "";
    private string _spacedCode = "";
    private string _waitingText = CreatingLine;
    private string _joinedTitle = "";
    private string _opponentInitial = "";
    private string _name;
    private bool _qrOpen;
    private float _qrReveal;
    private double _linkFeedback;
    private int _stepsDone;
    private int _count;
    private double _countLeft;
    private bool _leaving;
    private bool _entered;

    private readonly DuelQr _qr = new();

    // Preview toasts.
    internal const string CancelledToast = "Duel cancelled · ticket back";
    internal const string CancelFailedToast = "Couldn't cancel · see My Duels";
    internal const string BackgroundToast = "Still waiting · see My Duels";

    // §11.23 share text — "Duel me in arrowVON!" plus the raw code the
    // friend pastes back.
    internal static string ShareText(string code)
        => "Duel me in arrowVON! Code " + code;

    internal static DuelFriendSheet Open(Node host, FriendChallenge? challenge = null)
    {
        var sheet = new DuelFriendSheet { _challenge = challenge };
        if (challenge != null)
        {
            var c = challenge.Value;
            sheet._title = "Challenge " + c.Name;
            sheet._subtitle = ChallengeSubtitle;
            sheet._waitingText = ChallengeCreatingLine;
            sheet._stepLabels = new[] { "Challenge sent", c.Name + " joined", "Duel on" };
        }
        host.AddChild(sheet);
        return sheet;
    }

    internal string TitleText => _title;
    internal string SubtitleText => _subtitle;
    internal string CreatingText => _challenge == null ? CreatingLine : ChallengeCreatingLine;
    internal string[] StepTexts => _stepLabels;
    internal Phase Stage => _phase;
    internal string Code => _code;
    internal string SpacedCode => _spacedCode;
    internal int StepsDone => _stepsDone;
    internal string WaitingText => _waitingText;
    internal string JoinedTitle => _joinedTitle;
    internal string OpponentInitial => _opponentInitial;
    internal string JoinedName => _name;
    internal int Countdown => _count;
    internal bool QrOpen => _qrOpen;
    internal float QrReveal => _qrReveal;

    // §11.23 action label and footer wiring — waiting only.
    protected override string ActionLabel => CancelLabel;
    protected override string ActionName => "CancelBtn";
    protected override bool ActionVisible => false;
    /// <summary>
    /// Only while waiting, or once leaving, can the sheet be dismissed; this blocks swipe-away
    /// during creation and during the countdown.
    /// </summary>
    protected override bool CanDismiss => _phase == Phase.Waiting || _leaving;
    // §11.23 — reveal button flips its label with the sheet state.
    internal string QrButtonLabel => _qrOpen ? "Hide QR" : "Show QR";
    // §11.23 — "Link copied" echoes where the share sheet isn't native.
    internal bool LinkCopiedShown => _linkFeedback > 0;

    // Test seams over the body's draw results (headless can't read pixels).
    internal bool QrShownForTest
        => _qrReveal >= 1f && _body.Qr.Visible && _body.Qr.Texture != null;

    // Test seam — the body's per-frame repaint count.
    internal int RedrawCount => _body.Redraws;

    protected override void BuildContent()
    {
        Name = "DuelFriendSheet";
        _poll = new ArenaDuelPoll(OnPolled);
        _body = new DuelBody(this) { Name = "Body" };
        AddChild(_body);
        RouteStyle.PaletteChanged += OnPaletteChanged;

        ApplyLayout();
        // Deferred: opening the drawer inside the host's tree callback (the
        // mail wire opens straight from _Ready) is still busy then.
        Callable.From(StartCreate).CallDeferred();
    }

    public override void _ExitTree()
    {
        RouteStyle.PaletteChanged -= OnPaletteChanged;
        // Backing out with the code still unspent keeps the server-side duel
        // alive.
        KeepWaiting();
        base._ExitTree();
    }

    private void OnPaletteChanged()
    {
        // §2 — the QR art is baked per palette.
        if (_qrOpen && _code.Length > 0)
            _body.Qr.Texture = _qr.Texture(_code);
        _body.Refresh();
    }

    protected override void ApplyLayout()
    {
        _body.Layout(new Vector2(ContentWidth, SheetHeight - 48f),
            ActionTop - 48f);
    }

    protected override void MoveContent(float top)
        => _body.Position = new Vector2(40f, top + 48f);

    protected override void OnAction() => OnCancel();

    // Escape reads as the cancel path (§11.23 exits).
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.Escape)
        {
            OnCancel();
            GetViewport().SetInputAsHandled();
        }
    }

    private void StartCreate()
    {
        // A deferred call can land after the sheet left the tree or began leaving; creating a duel
        // then would leave no sheet to track it.
        if (!IsInsideTree() || _leaving)
            return;
        // Both paths need OnlineEconomy.IsOnline; a missing NetworkService counts as not created,
        // so the sheet leaves with the connection toast.
        var created = _challenge is { } ch
            ? OnlineEconomy.IsOnline
                && (NetworkService.Instance?.TryArenaChallenge(
                        ch.UserId, ch.BestOf, ch.MinArrows, OnCreated) ?? false)
            : OnlineEconomy.IsOnline && ArenaDuels.Create(BestOf, OnCreated);
        if (!created)
        {
            InfoToast.Show(NeedsConnection);
            Leave();
        }
    }

    private void OnCreated(NakamaResponse response)
    {
        // Taken before the validity check so the response is consumed even when the sheet was
        // dismissed while the request was in flight.
        var created = ArenaDuels.TakeCreated(response);
        if (!IsInstanceValid(this) || _leaving)
            return;   // dismissed mid-flight.
        if (created == null)
        {
            // ReportNoTicket returns true when it already told the player, which holds back a
            // second, generic toast.
            if (!ArenaLobbyScreen.ReportNoTicket(response))
            {
                var message = _challenge is { } ch
                    ? ChallengeError(response, ch.Name)
                    : "Couldn't create a duel — try again";
                InfoToast.Show(message);
            }
            Leave();
            return;
        }
        // Plain substring test on the raw body; the duel is still adopted below, with only a toast
        // telling the player an earlier challenge is the one being waited on.
        if (response.Body.Contains("\"already_open\":true", StringComparison.Ordinal))
            InfoToast.Show(AlreadyOpenToast);
        ArenaDuels.BeginCreated(created);
        _duelId = created.DuelId;
        _code = created.Code;
        _spacedCode = ArenaLobbyScreen.SpacedCode(created.Code);
        _phase = Phase.Waiting;
        _stepsDone = 1;
        _waitingText = WaitingLine;
        // Restarting the poll here means the wait is measured from when the duel exists, not from
        // when the sheet opened during creation.
        _poll.Reset();   // the wait runs from the created duel, not sheet open
        _body.Refresh();
    }

    // Why a challenge couldn't be sent (§11.24 · DESIGN.md Challenge). The
    // server message already names the rule it stopped for.
    internal static string ChallengeError(NakamaResponse response, string name)
    {
        if (response.Body.Contains("not_friends", StringComparison.Ordinal))
            return $"{name} needs to add you back first";
        if (response.Body.Contains("unavailable", StringComparison.Ordinal))
            return $"Can't challenge {name} right now";
        return "Couldn't send the challenge — try again";
    }

    private void OnPolled(ArenaDuelBody body)
    {
        if (!IsInstanceValid(this) || _phase != Phase.Waiting || _leaving || Dismissed)
            return;
        var match = ArenaMatch.Active;
        // A null or different active match means this result belongs to another duel; it must not
        // move this sheet's phase.
        if (match == null || match.DuelId != _duelId)
            return;   // an expiring older duel's poll lost the race.
        match.ApplyServerState(body);
        if (match.Status == ArenaDuelStatus.Active)
        {
            OnJoined(string.IsNullOrWhiteSpace(match.OpponentName)
                ? "Your friend" : match.OpponentName);
        }
        else if (match.Status != ArenaDuelStatus.WaitingForOpponent)
        {
            // Declined or expired — same copy as declining in the mailbox
            // (§11.21 · net/duel.ts).
            ArenaMatch.Cancel();
            InfoToast.Show("Duel expired — nobody joined");
            Leave();
        }
    }

    // §11.23 · 3·2·1 — the state route Back eats.
    private void OnJoined(string name)
    {
        _phase = Phase.Joined;
        _stepsDone = 2;
        _name = name;
        _waitingText = name + " joined ✓";
        _joinedTitle = name + " joined!";
        // Substring(0, 1) needs a non-empty name; OnPolled swaps in "Your friend" for a blank
        // opponent name.
        _opponentInitial = name.Substring(0, 1).ToUpperInvariant();
        _count = 3;
        _countLeft = CountStepSec;
        AudioManager.Instance?.PlaySfx("ui_open");
        _body.Refresh();
    }

    private void StartDuel()
    {
        _stepsDone = 3;
        _entered = true;
        var match = ArenaMatch.Active;
        // The round is entered only if the active match is still this duel; QueueFree runs either
        // way, so the sheet always closes at the end of the countdown.
        if (match != null && match.DuelId == _duelId)
            ArenaDuels.EnterRound(match, 0);
        QueueFree();
    }

    private void Leave()
    {
        _leaving = true;
        Dismiss();   // plays the exit slide; the sheet frees at its end
    }

    // §11.23 share/copy — never navigates; on web falls back to the clipboard.
    internal void OnShareLink()
    {
        if (_code.Length == 0 || _leaving)
            return;
        AudioManager.Instance?.PlaySfx("ui_open");
        NativeShare.Share(ShareText(_code), StoreLinks.DuelLink(_code), shown =>
        {
            if (shown)
                return;   // the native share sheet's already open
            // Only when no native sheet opened does the copied echo show; OnFrame counts it down
            // and repaints once it expires.
            _linkFeedback = LinkFeedbackSec;
            _body.QueueRedraw();
        });
    }

    // §11.23 QR toggle (fold expand). Local only, no server call; reduced
    // motion snaps to open. The texture maps palette ink to widget ink.
    internal void OnShowQr()
    {
        if (_code.Length == 0 || _leaving)
            return;
        AudioManager.Instance?.PlaySfx("ui_open");
        _qrOpen = !_qrOpen;
        if (_qrOpen)
            _body.Qr.Texture = _qr.Texture(_code);
        if (MotionSettings.ReducedMotion)
            _qrReveal = _qrOpen ? 1f : 0f;
        _body.Refresh();
    }

    // §11.23 · backing out of a created duel — the ticket comes back.
    internal void OnCancel()
    {
        // Once Joined, the countdown can't be cancelled; Creating and Waiting both fall through to
        // Leave.
        if (_leaving || _phase == Phase.Joined)
            return;   // the duel is on
        AudioManager.Instance?.PlaySfx("ui_open");
        if (_phase == Phase.Waiting)
        {
            // The id is read before Cancel clears the active match; with no id, or when CancelDuel
            // won't send, the failure toast shows at once instead of in the callback.
            var id = ArenaMatch.Active?.DuelId;
            ArenaMatch.Cancel();
            // The callback toast is the only signal for the server result; a failed cancel points
            // the player at My Duels.
            if (id == null || !ArenaDuels.CancelDuel(id, response =>
            {
                // §11.23 preview copy.
                InfoToast.Show(response.Ok ? CancelledToast : CancelFailedToast);
            }))
            {
                InfoToast.Show(CancelFailedToast);
            }
        }
        Leave();
    }

    // §11.23 dismissal keeper: swiping away (or backing out by the area route)
    // keeps the server-side duel open — nobody else can take it — with a
    // toast pointing at My Duels. Plain Back still cancels.
    private void KeepWaiting()
    {
        // Runs from both OnFrame and _ExitTree; _leaving is set right away, so the toast and the
        // cancel happen at most once, and only for a swipe dismissal while waiting, never after
        // Leave or StartDuel.
        if (!Dismissed || _leaving || _entered || _phase != Phase.Waiting)
            return;
        _leaving = true;
        // Only the local adoption ends; no server cancel is sent, so the duel stays open and the
        // ticket is not refunded on this path.
        ArenaMatch.Cancel();   // the memory adoption ends here
        InfoToast.Show(BackgroundToast);
    }

    protected override void OnFrame(double delta)
    {
        KeepWaiting();
        // After leaving or entering the duel, polling, countdown and animation stop while the exit
        // slide plays.
        if (_leaving || _entered)
            return;
        if (_linkFeedback > 0 && (_linkFeedback -= delta) <= 0)
            _body.QueueRedraw();
        // QR fold expand — a live value, so the body repaints while it moves.
        float want = _qrOpen ? 1f : 0f;
        if (_qrReveal != want)
        {
            // MoveToward steps by delta/QrFoldSec per frame, so a full fold takes QrFoldSec: at 60
            // fps (delta ≈ 0.0167) each frame moves about 0.067, reaching 1 after 15 frames (0.25
            // s).
            _qrReveal = Mathf.MoveToward(_qrReveal, want, (float)(delta / QrFoldSec));
            _body.Refresh();
        }
        switch (_phase)
        {
            case Phase.Waiting:
            {
                // Only the active duel round trip — the poll requeues on its
                // own cadence.
                var match = ArenaMatch.Active;
                // Polling is limited to this sheet's duel; another active match is left to its own
                // owner.
                if (match != null && match.DuelId == _duelId)
                    _poll.Tick(delta, match.DuelId);
                // §11.23 animation law: the share dot's breathe is a live
                // value, so the scene repaints while waiting — unless reduced.
                if (!MotionSettings.ReducedMotion)
                    _body.QueueRedraw();
                break;
            }
            case Phase.Joined:
                _countLeft -= delta;
                if (_countLeft <= 0)
                {
                    // Pre-decrement, so the match starts when the count leaves 1: 3 → 2 → 1 →
                    // start, three CountStepSec steps, about 3 s after the join.
                    if (--_count <= 0)
                        StartDuel();
                    else
                    {
                        _countLeft = CountStepSec;
                        _body.QueueRedraw();
                    }
                }
                break;
        }
    }

    internal void PressShareLinkForTest() => OnShareLink();

    internal void PressShowQrForTest() => OnShowQr();

    internal void PressCancelForTest() => OnCancel();

    internal void ResetPollForTest() => _poll.Reset();

    internal void FrameForTest(double delta) => OnFrame(delta);

    internal bool DismissedForTest => Dismissed;

    internal bool PressEndedSwipe => PressWasSwipe;

    internal Rect2 TicketNoteContentForTest
        => _body.TicketNoteContent(_body.Position.X);

    internal DuelBody BodyForTest => _body;

    internal enum Phase
    {
        Creating,
        Waiting,
        Joined,
    }
}
