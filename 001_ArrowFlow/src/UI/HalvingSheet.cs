using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// "The Halving" sheet. It shows the world counter of levels cleared by all players, what a
/// level pays this era, and the top miners. Tapping a miner's row opens a popover with that
/// player's card. The popover follows its player by name as the board reorders.
/// </summary>
public partial class HalvingSheet : BottomDrawer
{
    internal const float RefreshSec = 30f;

    internal const string FunLine = "Just like Bitcoin, coins get rarer over time.";

    internal const string MinersTitle = "Top Miners";
    internal const string MinersNote = "Most levels cleared this era";
    internal const string GoLabel = "Let's go";
    internal const string Title = "The Halving";
    internal const string CounterLabel = "Levels cleared by all players";

    private HalvingBody _body;
    private ScrollContainer _scroll;

    // A refresh that didn't apply while we're online: the counter says it couldn't load
    // rather than "Connecting…". Reset by the next fetch that lands.
    private bool _refreshFailed;

    // Time since the last fetch. The sheet refetches every RefreshSec while it's up.
    private double _refreshAccum = 0;

    // Ticked once a second to rebuild the subtitle. No string is built per frame.
    private double _secondAccum;

    // What's on the counter right now: the eased readout, which crawls toward the stat
    // (NextShown) rather than stepping when a fetch lands.
    private float _shownClears = 0;

    private string _subtitle = "";

    // The open popover, its row and the miner it shows.
    private MinerPopover _pop;
    private HalvingMiner _popMiner;
    private int _popRow = -1;

    // Invalidates an answer that arrived after its popover was replaced or closed.
    private int _popToken = 0;

    // Where the content last sat. When it re-lays out at a new top, the popover closes
    // rather than following.
    private float _lastTop = 0;

    // Set on a press that closed the popover: consume the press with it.
    private bool _ignoreTap;

    // Player cards already fetched, by player name.
    private readonly Dictionary<string, PlayerCard> _cards = new(StringComparer.Ordinal);

    internal static readonly Color CoinOrange = new("EE8419");

    internal const string HalvingIconName = "currency-bitcoin";

    internal enum Status
    {
        Loading,
        Offline,
        Failed,
        Ready,
    }

    internal Status CurrentStatus { get; private set; }

    protected override string ActionLabel => GoLabel;
    protected override string ActionName => "OkayBtn";

    /// The explainer rows, in order. Title, body.
    internal static (string, string)[] Parts(HalvingState state) => new[]
    {
        ("Right now", state == null
            ? "Connect to see what levels pay."
            : HalvingClient.RewardLine(state.Era)),
        ("The catch", "When all players together clear " + HalvingClient.FormatCount(state?.Interval ?? 2100L)
            + " levels, level coins get cut in half."),
        ("The good news", "Coins you already have are never taken. Play early in each era to earn the most."),
        ("Fresh start", "Every month is a new era. On the 1st, rewards reset to full."),
    };

    /// The line under the title: when the rewards reset.
    internal static string Subtitle(HalvingState state, DateTime nowUtc)
        => HalvingClient.ResetLine(state, nowUtc);

    /// The counter's own number: the drawn value when one is given, the stat otherwise.
    /// "—" before there's any state at all.
    internal static string CounterBig(HalvingState state, long? shown = null)
        => state == null ? "—" : HalvingClient.FormatCount(shown ?? state.ClearsIntoEra);

    /// Why the counter is empty, where it's empty.
    internal static string CounterSmall(HalvingState state, Status status)
    {
        if (state != null) return "";
        return status switch
        {
            Status.Offline => "Connect to see the world counter",
            Status.Failed => "Couldn't load — will try again",
            _ => "Connecting…",
        };
    }

    /// The reward chip for the current era.
    internal static string RewardValue(HalvingState state)
        => state == null ? "—" : HalvingClient.RewardChip(state.Era);

    /// The label on the track's halving marker.
    internal static string MarkerText(HalvingState state)
        => "Halving at " + HalvingClient.FormatCount(state?.Interval ?? 2100L);

    /// The label at the track's end: two intervals.
    internal static string MaxText(HalvingState state)
        => HalvingClient.FormatCount((state?.Interval ?? 2100L) * 2L);

    /// The track's fill, 0..1: the shown count over two intervals.
    internal static float TrackFill(HalvingState state, float shown)
        => state == null
            ? 0
            : Mathf.Clamp(shown / (state.Interval * 2f), 0f, 1f);

    /// One frame of the counter's drift: an exponential ease toward the target, floored at
    /// 90 levels a second. A target at or below the shown value is taken at once.
    internal static float NextShown(float shown, float target, double delta, bool reducedMotion)
    {
        // Taking a lower target at once lets a new era's smaller count reset the readout, rather
        // than easing downward.
        if (reducedMotion || target <= shown) return target;
        // Eases at 1 - e^(-4·delta) of the gap per frame, floored at 90·delta. At 60 fps with a
        // gap of 1000, the eased step is about 66 and the floor is 1.5, so it eases. With a gap of
        // 10, the floor gives 1.5 per frame. The floor keeps small gaps from creeping forever.
        float eased = Mathf.Max((target - shown) * (1f - Mathf.Exp(-4f * (float)delta)),
            90f * (float)delta);
        // The floor can overshoot a small gap, so the step is capped at the target.
        return Mathf.Min(target, shown + eased);
    }

    internal HalvingState Shown => HalvingClient.Current;
    internal long DisplayedClears => (long)Mathf.Round(_shownClears);

    internal float ScrollAreaHeight => _scroll.Size.Y;

    /// The open popover, its row and the body: test reach only.
    internal MinerPopover Popover => _pop;
    internal int PopoverRow => _popRow;
    internal HalvingBody Body => _body;

    protected override void BuildContent()
    {
        Name = "HalvingSheet";
        _scroll = new ScrollContainer
        {
            Name = "MinersScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };

        _body = new HalvingBody() { Name = "Body", ContentWidth = ContentWidth };
        _scroll.AddChild(_body);
        AddChild(_scroll);

        DragScroll = _scroll;
        _body.RowPressed += OnRowPressed;
        // Scrolling the list closes the popover.
        _scroll.GetVScrollBar().ValueChanged += _ => ClosePopover();

        HalvingClient.Changed += OnChanged;
        // Reload shows the cached state at once, then a fetch is started. The accumulator starts
        // at 0, so the next refetch comes RefreshSec later.
        Reload();
        HalvingClient.Refresh(applied => OnRefreshed(applied));
    }

    public override void _ExitTree()
    {
        // Unhooking the static event keeps a freed sheet from being reloaded.
        HalvingClient.Changed -= OnChanged;
        base._ExitTree();
    }

    private void OnChanged() => Reload();

    private void OnRefreshed(bool applied)
    {
        // A fetch that returns after the sheet was freed is ignored.
        if (!GodotObject.IsInstanceValid(this)) return;
        // A failed fetch counts as Failed only while online. Offline is shown as Offline instead.
        _refreshFailed = !applied && OnlineEconomy.IsOnline;
        Reload();
    }

    private void Reload()
    {
        var state = Shown;
        CurrentStatus = state != null ? Status.Ready
            : !OnlineEconomy.IsOnline ? Status.Offline
            : _refreshFailed ? Status.Failed
            : Status.Loading;

        _body.Set(state, CurrentStatus);

        // With a delta of 0 the ease step is 0 and the floor is 0. So a rise keeps the old readout
        // for the frame loop to ease, while a drop or reduced motion snaps at once.
        _shownClears = state == null ? 0
            : NextShown(_shownClears, state.ClearsIntoEra, 0, MotionSettings.ReducedMotion);
        _subtitle = Subtitle(state, DateTime.UtcNow);

        _body.SetLive(_shownClears, _subtitle);
        ApplyLayout();
        SyncPopover();
        QueueRedraw();
    }

    protected override void ApplyLayout()
        => _scroll.Size = ScrollSize(_scroll, ContentHeight);

    protected override void MoveContent(float top)
    {
        _scroll.Position = new(40f, top + 48f);
        // With no popover the top is still recorded, so a popover opened later compares against
        // the current top.
        if (_pop == null)
        {
            _lastTop = top;
            return;
        }

        // A move closes the popover; otherwise it re-anchors.
        if (!Mathf.IsEqualApprox(top, _lastTop)) ClosePopover();
        else PlacePopover();
        _lastTop = top;
    }

    private void OnRowPressed(int index, bool byKey)
    {
        IReadOnlyList<HalvingMiner> rows = _body.Rows;
        // A drag that ends on a row is a swipe, not a tap. A key press never is. The index is
        // checked because rows may have changed since the press.
        if (Dismissed || (PressWasSwipe && !byKey) || index < 0 || index >= rows.Count) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        HapticFeedback.Selection();
        // Pressing the open row again closes the popover, like a toggle.
        if (_pop != null && _popRow == index)
        {
            ClosePopover();
            return;
        }
        OpenPopover(index, rows[index]);
    }

    private void OpenPopover(int index, HalvingMiner miner)
    {
        if (_pop == null)
        {
            _pop = new MinerPopover() { Name = "MinerPopover" };
            AddChild(_pop);
        }
        _popRow = index;
        _popMiner = miner;
        _body.SelectedRow = index;

        // Each open bumps the token, so a card answer for an earlier open or row is dropped once
        // it lands.
        int token = ++_popToken;
        // Names are compared ordinally, so cards are cached by the exact name only.
        if (_cards.TryGetValue(miner.Name, out PlayerCard card))
        {
            _pop.Set(miner, card, false);
        }
        else
        {
            _pop.Set(miner, null, true);
            NetworkService net = NetworkService.Instance;
            if (net == null
                || !net.TryPlayerCard(null, miner.Name,
                    response => OnPopCard(token, miner.Name, response)))
                _pop.Set(miner, null, false);
        }
        PlacePopover();
        _pop.FadeIn();
    }

    private void OnPopCard(int token, string name, NakamaResponse response)
    {
        // The card can answer after the sheet is freed or queued for deletion. Touching it then
        // would fail.
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion()) return;
        PlayerCard card = response.Ok ? PlayerCard.Parse(response.Body) : null;
        // A cancelled request is expected, for example when the sheet closes, so only real
        // failures warn.
        if (card == null && response.Failure != NakamaFailure.Cancelled)
            GD.PushWarning("HalvingSheet: player_card failed (" + response.Failure + "): " + response.Body);
        // A fetched card is cached even when its popover has since changed, so reopening that
        // miner shows it at once.
        if (card != null) _cards[name] = card;
        // A stale token still leaves the cache filled above, but it must not overwrite a popover
        // now showing another miner.
        if (_pop == null || token != _popToken) return;
        _pop.Set(_popMiner, card, false);
        PlacePopover();
    }

    private void ClosePopover()
    {
        if (_pop == null) return;
        // _pop is cleared before the node is freed, so a callback during removal sees no popover.
        MinerPopover closing = _pop;
        _pop = null;
        _popRow = -1;
        _popToken++; // an answer still coming for it finds nothing to update
        _body.SelectedRow = -1;
        // It is removed at once rather than only queued, so a new popover can be added this frame
        // with nothing stale left in the tree.
        RemoveChild(closing);
        closing.QueueFree();
    }

    // The rows may have reordered: the popover follows its miner by name.
    private void SyncPopover()
    {
        if (_pop == null) return;
        IReadOnlyList<HalvingMiner> rows = _body.Rows;
        for (int i = 0; i < rows.Count; i++)
        {
            // Rows are matched by name, not index, because a refresh can reorder the board under
            // an open popover.
            if (rows[i].Name != _popMiner.Name) continue;
            _popRow = i;
            _popMiner = rows[i];
            _body.SelectedRow = i;
            _pop.Update(rows[i]);
            PlacePopover();
            return;
        }
        // When the miner is no longer in the list, nothing is left to anchor to.
        ClosePopover(); // they dropped off the board
    }

    private void PlacePopover()
    {
        if (_pop == null || _popRow < 0 || _popRow >= _body.RowCount) return;
        Rect2 row = _body.RowRect(_popRow);
        // The row rect is in body space. The scroll offset is added and the scrolled distance
        // subtracted to get sheet space.
        row.Position += _scroll.Position - new Vector2(0, _scroll.ScrollVertical);
        _pop.Place(row, new(_scroll.Position, new(ContentWidth, _scroll.Size.Y)));
    }

    /// Whether a press keeps the popover open: on the bubble, or on a row inside the list.
    private bool KeepsPopover(Vector2 globalAt)
    {
        // Clicks come in viewport space and are mapped into this sheet's space. The bubble rect is
        // relative to the popover, so its position is subtracted.
        Vector2 at = GetGlobalTransformWithCanvas().AffineInverse() * globalAt;
        if (_pop.BubbleRect.HasPoint(at - _pop.Position)) return true;
        if (!new Rect2(_scroll.Position, _scroll.Size).HasPoint(at)) return false;
        // A press on another row keeps the popover so OnRowPressed can switch or toggle it. Empty
        // list space does not keep it.
        return _body.RowIndexAt(_body.GetGlobalTransformWithCanvas().AffineInverse()
            * globalAt) >= 0;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventMouseButton click && click.Pressed && click.ButtonIndex == MouseButton.Left)
        {
            // This runs in _Input, before the GUI sees the press. An outside press closes the
            // popover, and the same press is then swallowed in _GuiInput so it doesn't also open a
            // row.
            _ignoreTap = _pop != null && !KeepsPopover(click.Position);
            if (_ignoreTap) ClosePopover();
        }
        base._Input(@event);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (_ignoreTap && @event is InputEventMouseButton up && up.Pressed && up.ButtonIndex == MouseButton.Left)
        {
            // Only the one press that closed the popover is consumed. The flag is cleared right
            // away.
            _ignoreTap = false;
            return;
        }
        base._GuiInput(@event);
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Echo repeats are ignored, so holding Escape closes only once. It is marked handled so
        // the drawer doesn't also act on it.
        if (_pop != null && @event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.Escape)
        {
            ClosePopover();
            GetViewport().SetInputAsHandled();
            return;
        }
        base._UnhandledKeyInput(@event);
    }

    protected override void OnAction() => Dismiss();

    protected override void OnFrame(double delta)
    {
        _refreshAccum += delta;
        if (_refreshAccum >= RefreshSec)
        {
            // The accumulator resets to 0 and the overshoot is dropped, so refreshes drift
            // slightly later than exactly every 30 s.
            _refreshAccum = 0;
            HalvingClient.Refresh(applied => OnRefreshed(applied));
        }

        // The counter drifts toward the stat every frame.
        bool counted = false;
        HalvingState state = Shown;
        if (state != null)
        {
            float next = NextShown(_shownClears, state.ClearsIntoEra, delta, MotionSettings.ReducedMotion);
            counted = next != _shownClears;
            _shownClears = next;
        }

        _secondAccum += delta;
        bool second = _secondAccum >= 1;
        if (second)
        {
            // The subtitle is rebuilt once a second because the reset line depends on the current
            // time.
            _secondAccum = 0;
            _subtitle = Subtitle(Shown, DateTime.UtcNow);
        }

        // The body is only pushed when something changed, so an idle sheet does no per-frame
        // updates.
        if (second || counted)
            _body.SetLive(_shownClears, _subtitle);
    }
}
