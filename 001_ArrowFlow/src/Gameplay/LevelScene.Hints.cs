using System;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The level's hint bulb and its in-run buys. A press shows what the hint will cost; a release on
/// the bulb spends it (a Guidance+, else a shield, else a heart), lights one movable arrow and
/// starts the cooldown. The light stays until that arrow is played; one hint is lit at a time.
/// </summary>
public partial class LevelScene
{
    private int? _hintLitId;
    private double _hintCooldown;
    private int _hintPress;
    private int _hintNoticePress = -1;
    private int _hintCommittedPress = -1;

    /// <summary>Seconds left before the bulb takes another hint.</summary>
    public double HintCooldownLeft => _hintCooldown;

    /// <summary>True while an in-run heart or shield buy waits for the server.</summary>
    public bool BuyInFlight { get; private set; }

    /// <summary>Hints are open whenever a run is in play, Softcore or Hardcore.</summary>
    public static bool HintsAllowed(GameState? state) =>
        state != null && !state.IsComplete && !state.IsFailed;

    /// <summary>What the next hint costs, in the order it is paid.</summary>
    public static string HintNotice(GameState state) =>
        state.GuidancePlusRemaining > 0 ? "Hint uses a Guidance+"
        : state.ShieldsRemaining > 0 ? "Hint uses a shield"
        : "Hint costs a heart";

    /// <summary>The bulb is live: a run in play that can pay for a hint, no hint lit, no
    /// cooldown, no buy waiting and nothing holding the board.</summary>
    private bool HintReady
    {
        get
        {
            GameState? state = GameManager.Instance?.CurrentState;
            return HintsAllowed(state) && state!.CanUseGuidance && _hintLitId == null
                && _hintCooldown <= 0 && !BuyInFlight && !IsInputHeld;
        }
    }

    private void ResetHints()
    {
        _hintLitId = null;
        _hintCooldown = 0;
        _hintCommittedPress = -1;
    }

    private void TickHints(double delta)
    {
        if (_hintCooldown > 0) _hintCooldown = Math.Max(0, _hintCooldown - delta);
        // The light goes with its arrow, however the arrow left.
        if (_hintLitId is int lit && GameManager.Instance?.CurrentState is { } state && !state.Grid.Arrows.ContainsKey(lit))
            _hintLitId = null;
    }

    /// <summary>Press-down on a live bulb shows the price; nothing is spent yet.</summary>
    private void OnHintDown()
    {
        _hintPress++;
        if (!HintReady) return;
        _hintNoticePress = _hintPress;
        InfoToast.ShowNow(HintNotice(GameManager.Instance.CurrentState!), "guidance-bulb");
        TipsQueue.Enqueue("hint-price");
    }

    /// <summary>Release: a press that did not spend a hint (released off the bulb) takes its
    /// notice back, one frame later, and only its own notice.</summary>
    private void OnHintUp()
    {
        int press = _hintPress;
        Callable.From(() => CancelHintPress(press)).CallDeferred();
    }

    private void CancelHintPress(int press)
    {
        if (!GodotObject.IsInstanceValid(this) || press != _hintPress || _hintNoticePress != press
            || _hintCommittedPress == press) return;
        GameState? state = GameManager.Instance?.CurrentState;
        if (state != null) InfoToast.Dismiss(HintNotice(state));
    }

    /// <summary>Spends a hint and lights the arrow it points at.</summary>
    private void UseHint()
    {
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        if (state == null || !HintReady) return;
        var targets = state.HintTargets();
        if (targets.Count == 0) return;
        TapResult result = gm!.UseGuidance();
        if (result == TapResult.Invalid) return;
        _hintCommittedPress = _hintPress;
        _hintCooldown = RouteStyle.GuidanceCooldownSec;
        _hintLitId = targets[0];
        _grid.HighlightMovable(targets[0]);
        if (result == TapResult.Shielded) _hearts.TriggerShieldAbsorb();
        UpdateHearts();
        UpdateMeta();
    }

    /// <summary>Playing the lit arrow puts the light out and starts a fresh cooldown.</summary>
    private void OnLitHintCleared()
    {
        _hintLitId = null;
        _hintCooldown = RouteStyle.GuidanceCooldownSec;
    }

    // ---- In-run buys ----

    /// <summary>The hearts open the run's shop on the refill.</summary>
    private void OpenInGameShop()
    {
        if (ShopPanel.IsOpen) return;
        var shop = ShopPanel.OpenInGame(_ui, ShopPanel.ShopFocus.HeartRefill,
            () => GameManager.Instance?.CurrentState is not { } s || s.Droplets >= s.DropletCap);
        shop.HeartRefillRequested += OnInGameHeartRefill;
        shop.ShieldRequested += OnInGameShield;
    }

    /// <summary>Buys one heart into the running board; <paramref name="done"/> hears whether it
    /// landed.</summary>
    internal void OnInGameHeartRefill(Action<bool> done) => BuyIntoRun("heart", state => state.AddDroplet(), done);

    /// <summary>Buys one shield into the running board.</summary>
    internal void OnInGameShield(Action<bool> done) => BuyIntoRun("shield", state => state.AddShield(), done);

    private void BuyIntoRun(string kind, Func<GameState, bool> apply, Action<bool> done)
    {
        var gm = GameManager.Instance;
        GameState? state = gm?.CurrentState;
        RunRecord? run = gm?.CurrentRun;
        if (state == null || BuyInFlight || state.IsComplete)
        {
            done(false);
            return;
        }
        int tapIndex = run?.Taps.Count ?? 0;
        bool answered = false;
        bool sent = OnlineEconomy.Purchase(kind, null!, run?.Token!, tapIndex, result =>
        {
            answered = true;
            BuyInFlight = false;
            // The answer can come after the board changed or the scene left.
            bool landed = result.Ok && GodotObject.IsInstanceValid(this) && gm!.CurrentState == state && apply(state);
            if (landed && run != null)
            {
                var buy = new RunBuy { TapIndex = tapIndex, Kind = kind };
                run.Buys.Add(buy);
                HardcoreRuns.RecordBuy(run, tapIndex, kind);
            }
            if (!result.Ok) InfoToast.Show(result.Message);
            if (GodotObject.IsInstanceValid(this)) UpdateHearts();
            done(landed);
        });
        // An answer may already have come back inside the call.
        BuyInFlight = sent && !answered;
        if (!sent)
        {
            InfoToast.Show("Buying needs a connection");
            done(false);
        }
    }
}
