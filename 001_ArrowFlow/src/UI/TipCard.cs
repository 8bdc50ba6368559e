using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Pending tips, one page at a time in a bottom sheet. "Next" turns the page
/// in place and the last page reads "Got it". Closing the card restores the
/// fixed wordmark unless the caller takes that over.
/// </summary>
public partial class TipCard : BottomDrawer
{
    const float PagerHeight = 44f;
    internal const string NextLabel = "Next";
    internal const string GotItLabel = "Got it";

    readonly Tip[] _pages;
    int _page;
    ulong _openedAt;
    ScrollContainer _scroll = null!;
    InfoBody _body = null!;
    /// <summary>Raised, deferred, once a dismissed card leaves the tree.</summary>
    public event System.Action? Closed;
    string _pagerText = "";

    /// <summary>Callers that hand the wordmark back themselves pass false.</summary>
    public bool RestoreWordmarkOnClose { get; init; } = true;

    TipCard(Tip[] pages) => _pages = pages;

    /// <summary>Parameterless constructor for Godot; shows the first tip of
    /// the catalog.</summary>
    public TipCard() : this([Tips.All[0]]) { }

    internal int Page => _page;
    internal int PageCount => _pages.Length;
    internal Tip Current => _pages[_page];
    internal string PagerText => _pagerText;
    internal string ButtonText => _page >= PageCount - 1 ? GotItLabel : NextLabel;

    /// <summary>Opens every queued tip as a page of one card. The league intro
    /// is not a page: it opens once the card has closed, or on its own when it
    /// is the only queued tip. Null when nothing is queued or a tip card or
    /// league intro is already open under the host.</summary>
    public static TipCard? ShowQueued(Node host, bool restoreWordmarkOnClose = true)
    {
        var queued = TipsQueue.Queued;
        // At most one tip card or league intro per host; a second call while one is up, and not
        // queued for deletion, returns null without touching the queue.
        if (queued.Count == 0 || IsOpenUnder(host)) return null;
        // The league intro is filtered out by id, so a shorter array is what tells the caller it
        // was queued alongside other tips.
        var pages = queued.Where(t => t.Id != "bronze-league").ToArray();
        bool leagueIntro = pages.Length < queued.Count;
        if (pages.Length == 0)
        {
            // Only the league intro is queued: it opens on its own.
            OpenLeagueIntro(host);
            return null;
        }
        var card = new TipCard(pages) { RestoreWordmarkOnClose = restoreWordmarkOnClose };
        // The league intro opens once the card has closed.
        if (leagueIntro)
            card.Closed += () => OpenLeagueIntro(host);
        host.AddChild(card);
        return card;
    }

    /// <summary>One tip in the same sheet. Null while a tip card or league
    /// intro is up, or when the id is not in the catalog; the league intro's
    /// id opens the intro instead of a card.</summary>
    public static TipCard? ShowOne(Node host, string tipId, bool restoreWordmarkOnClose = false)
    {
        var tip = Tips.Find(tipId);
        if (tip == null || IsOpenUnder(host)) return null;
        if (tipId == "bronze-league")
        {
            OpenLeagueIntro(host);
            return null;
        }
        var card = new TipCard([tip]) { RestoreWordmarkOnClose = restoreWordmarkOnClose };
        host.AddChild(card);
        return card;
    }

    static void OpenLeagueIntro(Node host)
    {
        // The intro is opened from a deferred Closed handler, so the host may already be freed or
        // on its way out by then.
        if (!GodotObject.IsInstanceValid(host) || host.IsQueuedForDeletion()) return;
        // A HomeScreen host hands its Start press to the intro.
        LeagueIntroSheet.Open(host, host is HomeScreen home ? home.OnStartPressed : null);
    }

    static bool IsOpenUnder(Node host) => host.GetChildren()
        .Any(c => (c is TipCard or LeagueIntroSheet) && !c.IsQueuedForDeletion());

    protected override string ActionLabel => ButtonText;

    protected override string ActionName => "TipButton";

    protected override void BuildContent()
    {
        _openedAt = ModalKeys.Now();
        Name = "TipCard";
        _scroll = new ScrollContainer
        {
            Name = "TipScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        AddChild(_scroll);
        DragScroll = _scroll;
        ShowPage();
    }

    /// <summary>Lays out the current page fresh: marks it seen, sets the pager
    /// text, swaps in a new body and puts the scroll back at the top.</summary>
    void ShowPage()
    {
        // Reading the page is what marks it seen.
        TipsQueue.MarkSeen(Current.Id);
        // With several pages the counter is one-based, e.g. page index 1 of 3 reads "2/3"; a
        // single page gets empty text and no counter.
        _pagerText = PageCount > 1 ? $"{_page + 1}/{PageCount}" : "";
        if (_body != null)
        {
            // The old body is detached before QueueFree so the scroll never holds two bodies
            // during the frame before the free happens.
            _scroll.RemoveChild(_body);
            _body.QueueFree();
        }
        _body = new InfoBody(Current.Title, Current.Lines, ContentWidth,
            Current.Icon) { Name = "Body" };
        _scroll.AddChild(_body);
        // Each page starts at the top even if the previous one was scrolled down.
        _scroll.ScrollVertical = 0;
        ApplyLayout();
    }

    protected override void ApplyLayout()
    {
        // The pager strip is reserved only when there is a counter to draw, keeping the scroll
        // height in step with _Draw.
        _scroll.Size = ScrollSize(_scroll,
            ContentHeight - (PageCount > 1 ? PagerHeight : 0f));
    }

    protected override void MoveContent(float top)
    {
        _scroll.Position = new Vector2(40f, top + 48f);
    }

    /// <summary>The button turns the page.</summary>
    protected override void OnAction() => Advance();

    internal void Advance()
    {
        // A key press after dismissal must not dismiss twice or turn a page on a closing card.
        if (Dismissed) return;
        // On the last page the button dismisses instead of turning; _page never passes PageCount -
        // 1.
        if (_page >= PageCount - 1) { Dismiss(); return; }
        HapticFeedback.Selection();
        AudioManager.Instance?.PlaySfx("ui_open");
        _page++;
        ShowPage();
        ApplyOffset();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // The open time is passed along, presumably so a key press from before the card opened
        // does not advance it.
        if (ModalKeys.IsPrimary(@event, _openedAt))
        {
            Advance();
            // Marking the input handled keeps the same key from reaching nodes behind the sheet.
            GetViewport().SetInputAsHandled();
            return;
        }
        base._UnhandledKeyInput(@event);
    }

    // Only a dismissed card restores the wordmark and raises Closed, deferred
    // past the exit.
    public override void _ExitTree()
    {
        // Leaving the tree for any reason other than dismissal, such as the host being freed,
        // skips both the wordmark and Closed.
        if (!Dismissed) return;
        if (RestoreWordmarkOnClose)
            SceneTransition.Instance.ShowFixedWordmark();
        if (Closed != null)
            Callable.From(Closed).CallDeferred();
    }

    /// <summary>The page counter, centered above the button; omitted for a
    /// single page.</summary>
    public override void _Draw()
    {
        base._Draw();
        if (PageCount < 2) return;
        var size = UiType.SemiBold.GetStringSize(PagerText,
            HorizontalAlignment.Left, -1, UiType.Body);
        // The counter is vertically centred in the PagerHeight strip just above the action button,
        // raised by a further 4 pixels.
        var baseline = SheetRect.Position.Y + ActionTop
            - (PagerHeight - UiType.Body) / 2f - 4f;
        DrawString(UiType.SemiBold,
            new Vector2((Size.X - size.X) / 2f, baseline),
            PagerText, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TitleWarm);
    }
}
