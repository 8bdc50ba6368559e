using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The "Get Tickets" sheet. Pure chrome: it states how arena tickets work and offers
/// the two ways to get more - the daily free three, and buying any quantity for coins. A
/// purchase goes through the server, and the balance updates when the request answers.</summary>
public partial class TicketSheet : BottomDrawer
{
    internal const string Title = "Arena Tickets";
    internal const string CostLine = "Each duel costs 1 ticket.";
    internal const string NotEnoughLabel = "Not enough coins";
    internal const string UnknownCount = "—";

    private const float StepperHeight = 64f;
    private const float StepperGap = 20f;

    /// <summary>
    /// These tables are built once in the order of QuantityChoices and indexed by _choice. Any new
    /// quantity needs a matching entry in each.
    /// </summary>
    private static readonly string[] BuyLabels =
        ArenaTickets.QuantityChoices.Select(BuyLabel).ToArray();

    internal static readonly string[] CtaLeads =
        ArenaTickets.QuantityChoices.Select(q => $"Buy {q} · ").ToArray();

    internal static readonly string[] TotalLeads =
        ArenaTickets.QuantityChoices.Select(q => $"{TicketsWord(q)} · ").ToArray();

    internal static readonly string[] Totals =
        ArenaTickets.QuantityChoices.Select(q => ArenaTickets.TotalCoins(q).ToString()).ToArray();

    internal static readonly string[] ChoiceLabels =
        ArenaTickets.QuantityChoices.Select(q => q.ToString()).ToArray();

    internal static readonly string FreeLine = $"You get {3} free tickets every day.";
    internal static readonly string BuyLine =
        $"Buy more for {20} coins each. Bought tickets never expire.";

    internal static string BuyLabel(int quantity) =>
        $"Buy {quantity} · {ArenaTickets.TotalCoins(quantity)}";

    internal static string TotalLine(int quantity) =>
        $"{TicketsWord(quantity)} · {ArenaTickets.TotalCoins(quantity)}";

    internal static string BoughtToast(int quantity) =>
        $"+{TicketsWord(quantity)} · −{ArenaTickets.TotalCoins(quantity)} coins";

    /// <summary>
    /// For example, 1 gives "1 ticket" and 5 gives "5 tickets".
    /// </summary>
    private static string TicketsWord(int quantity) =>
        quantity == 1 ? "1 ticket" : $"{quantity} tickets";

    internal static string PayLine(bool grind) =>
        $"Win: +{ArenaTickets.WinCoins(grind)} coins. Loss: +{1}.";

    internal static string[] Lines(bool grind) => new[] { CostLine, FreeLine, BuyLine, PayLine(grind) };

    internal static string RefillLine(DateTime utcNow) =>
        "Refills in " + HomeScreen.DailyCountdown(GameDay.NextStartUtc(utcNow) - utcNow);

    internal static string TopUpItemName(int quantity) =>
        quantity == 1 ? "A ticket" : $"Buying {quantity}";

    private TicketBody _body = null!;
    private TicketStepper _stepper = null!;
    private TicketCta _cta = null!;
    private ShineSweep _shine = null!;
    private Button _buy = null!;
    private int _choice;              // index into ArenaTickets.QuantityChoices
    private double _secondAccum;      // keeps the countdown ticking while the drawer is open
    /// <summary>
    /// This starts at -1 so the first one-second tick always reloads. The remaining-minute count is
    /// never expected to match it.
    /// </summary>
    private int _refillMinute = -1;   // which minute the countdown was last drawn at

    private int Quantity => ArenaTickets.QuantityChoices[_choice];

    /// <summary>
    /// The label tracks the same CoinsShort test that OnAction uses, so the text and the tap's
    /// effect agree.
    /// </summary>
    protected override string ActionLabel => CoinsShort ? NotEnoughLabel : BuyLabels[_choice];

    protected override string ActionName => "BuyBtn";

    // The buy pill answers to what the player can afford at the current quantity:
    // short of it, the tap opens the top-up sheet.
    private bool CoinsShort => Progress.Instance.Coins < ArenaTickets.TotalCoins(Quantity);

    internal string CountText => _body.CountText;
    internal string CoinText => _body.CoinText;
    internal int CountFont => _body.NumberFont;
    internal int CoinFont => _body.NumberFont;
    internal string ActionText => ActionLabel;
    internal bool CtaMuted => _cta.Muted;
    internal ShineSweep Shine => _shine;
    internal int QuantityShown => Quantity;
    /// <summary>
    /// For example, with quantity 3 this reads "3 tickets · " followed by TotalCoins(3).
    /// </summary>
    internal string TotalText => TotalLeads[_choice] + Totals[_choice];
    internal string RefillText => _body.RefillText;
    internal string[] LinesShown => _body.LinesShown;
    internal Rect2 BodyRect => new(_body.Position, _body.Size);
    internal Rect2 StepperRect => new(_stepper.Position, _stepper.Size);
    internal Rect2 CtaRect => new(_buy.Position, _buy.Size);

    internal void PressBuyForTest() => OnAction();

    internal void PickQuantityForTest(int quantity) =>
        Pick(Array.IndexOf(ArenaTickets.QuantityChoices, quantity));

    protected override void BuildContent()
    {
        Name = "TicketSheet";

        // Body, stepper and CTA stacked into one column; the shine sweeps the CTA pill.
        _body = new TicketBody
        {
            Name = "Body",
            Size = new Vector2(ContentWidth, ContentHeight),
        };
        AddChild(_body);

        _stepper = new TicketStepper(Pick) { Name = "Stepper", Size = new Vector2(ContentWidth, StepperHeight) };
        AddChild(_stepper);

        _cta = new TicketCta { Name = "Cta", Size = new Vector2(ContentWidth, 88f) };
        AddChild(_cta);

        _shine = new ShineSweep { Name = "CtaShine", Radius = 24f };
        AddChild(_shine);

        _buy = GetNode<Button>(ActionName);

        // Subscribe before the first Reload so a change arriving during setup is not missed.
        OnlineEconomy.TicketsChanged += Reload;
        Progress.Instance.Changed += OnWalletChanged;
        Reload();
    }

    public override void _ExitTree()
    {
        // These are events on long-lived objects, so without unsubscribing they would keep calling
        // into this freed sheet.
        OnlineEconomy.TicketsChanged -= Reload;
        Progress.Instance.Changed -= OnWalletChanged;
        base._ExitTree();
    }

    // One call for every server-driven change: the ticket count, the coin balance,
    // the refill countdown and the rule lines.
    private void Reload()
    {
        _body.Set(OnlineEconomy.Tickets, Progress.Instance.Coins, RefillLine(DateTime.UtcNow), Lines(Rewards.InGrind(Progress.Instance.HighestClearedLevel)));
        _body.QueueRedraw();
        ShowCta();
    }

    // A local wallet change (a buy) redraws just the balance; the CTA's reachability can move with it.
    private void OnWalletChanged()
    {
        // Redraw only when the shown balance actually changed.
        if (_body.SetCoins(Progress.Instance.Coins)) _body.QueueRedraw();
        ShowCta();
    }

    /// <summary>Takes a quantity choice. Choices switch like tabs: each press buys its own
    /// quantity, rather than adding to the one before it.</summary>
    private void Pick(int choice)
    {
        // A quantity missing from QuantityChoices gives -1 from IndexOf and is dropped. Re-picking
        // the current choice does nothing, with no sound and no redraw. A press that ended as a
        // swipe of the drawer is not taken as a pick.
        if (choice < 0 || choice == _choice || PressWasSwipe) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        _choice = choice;
        _stepper.Show(choice);
        ShowCta();
    }

    private void ShowCta()
    {
        bool muted = CoinsShort;
        _shine.Visible = !muted;
        // The sheet redraws only when the CTA reports its state changed. The shine is hidden
        // whenever the pill is muted.
        if (_cta.Show(_choice, muted)) QueueRedraw();
    }

    protected override void ApplyLayout() =>
        _body.Size = new Vector2(ContentWidth, ContentHeight);

    protected override void MoveContent(float top)
    {
        _body.Position = new Vector2(40f, top + 48f);
        // The stepper bottom sits StepperGap above the action row.
        _stepper.Position = new Vector2(40f, top + ActionTop - StepperGap - StepperHeight);
        // The drawn CTA and its shine overlay the real button, so they must follow its position
        // and size.
        _cta.Position = _buy.Position;
        _shine.Position = _buy.Position;
        _shine.Size = _buy.Size;
    }

    // One tap handles both states: enough coins buys, short of them tops up.
    protected override void OnAction()
    {
        // Affordability is rechecked at tap time against the live balance, not against the state
        // drawn last.
        if (CoinsShort) OpenTopUp();
        else Buy(Quantity);
    }

    /// <summary>Buys tickets from the server and toasts the outcome; also the follow-up
    /// action of the top-up sheet.</summary>
    internal static void Buy(int quantity)
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // BuyTickets returning false means the request was not sent. The offline toast shows only
        // when no other spend is in flight, so a repeat tap during a pending purchase stays
        // silent.
        if (!OnlineEconomy.BuyTickets(quantity, result =>
            InfoToast.Show(result.Ok ? BoughtToast(quantity) : result.Message))
            && !OnlineEconomy.SpendInFlight) InfoToast.Show("Spending needs a connection");
    }

    // Short of coins, the buy pill offers the obvious fix instead of silently refusing.
    private void OpenTopUp()
    {
        // The quantity is captured now, so the top-up's follow-up buys what the player saw, even
        // if the choice changes before the top-up closes.
        int quantity = Quantity;
        var top = TopUpDrawer.Open(this, TopUpItemName(quantity),
            ArenaTickets.TotalCoins(quantity), () => Buy(quantity));
        // Key input is switched off as well, so keys do not reach this sheet while the top-up is
        // open.
        SetProcessInput(false);                      // the sheet underneath takes no input while the top-up is open
        SetProcessUnhandledKeyInput(false);
        top.TreeExited += () =>
        {
            // The sheet can be freed before the top-up leaves the tree. Touching it then would hit
            // a disposed node.
            if (!IsInstanceValid(this)) return;
            SetProcessInput(true);
            SetProcessUnhandledKeyInput(true);
        };
    }

    protected override void OnFrame(double delta)
    {
        _secondAccum += delta;
        if (_secondAccum < 1.0) return;
        _secondAccum = 0;
        DateTime now = DateTime.UtcNow;
        // Truncated whole minutes remain until the next game day. For example, 90.7 minutes left
        // gives 90. The check runs about once a second, but the body is rebuilt only when this
        // number changes.
        int minute = (int)(GameDay.NextStartUtc(now) - now).TotalMinutes;
        if (minute == _refillMinute) return;
        _refillMinute = minute;
        Reload();
    }
}
