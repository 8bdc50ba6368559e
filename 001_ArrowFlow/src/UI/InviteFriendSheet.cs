/*
 * A bottom drawer with two routes: challenging a friend, which needs a ticket and a connection and
 * then hands off to the duel sheet, and sharing, which opens the native share prompt and expands
 * the card with a QR of the player's link. BuildContent subscribes to static ticket and palette
 * events and _ExitTree removes them, so the body refreshes while the sheet is open. Each button
 * handler first checks the Dismissed and PressWasSwipe guards. The QR texture is cached in static
 * fields keyed by link and dark mode, so it is shared across sheet instances.
 */
using System;
using ArrowFlow.Gameplay;
using ArrowFlow.Platform;
using Net.Codecrete.QrCodeGenerator;
using Godot;

namespace ArrowFlow.UI;

public partial class InviteFriendSheet : BottomDrawer
{
    internal const string IconName = "user-plus";
    internal const string ArenaCardLine = "+ Duel a friend ›";
    internal const string Title = "Play with a friend";
    internal const string Subtitle = "Beat someone you know. It's more fun.";
    internal const string ChallengeTitle = "Challenge a friend";
    internal const string ChallengeLine = "Make a duel, share the code or QR. Costs 1 ticket.";
    internal const string ShareTitle = "Share arrowVON";
    internal const string ShareLine = "Send a link or show a QR. Free, no ticket.";
    internal const string GetTickets = "Get tickets";
    internal const string NotNow = "Not now";
    internal const string SiteCaption = "play.example · link copied";
    internal const string SiteName = "play.example";
    internal const string ShareText = "Play arrowVON with me";
    private const string CopiedSuffix = " · link copied";
    internal static readonly string TicketLine =
        "3 free tickets every day. Need more? 20 coins each.";
    /// <summary>
    /// Stays empty until Share is pressed, and stays empty if there is no network service or
    /// username, which makes the link fall back to the homepage.
    /// </summary>
    internal string SharedName { get; private set; } = "";
    private InviteBody _body = null!;
    private TicketSheet? _tickets;
    // The site QR is cached per link and palette, so its texture is not rebuilt on every press.
    private static ImageTexture? _siteQr;
    /// <summary>
    /// Together with _siteQrDark, this is the cache key for _siteQr.
    /// </summary>
    private static string? _siteQrUrl;
    private static bool _siteQrDark;

    /// <summary>The card this sheet shares. With no profile yet there is no link to give out,
    /// so it falls back to the homepage rather than sharing a name that goes nowhere.</summary>
    internal static string ShareUrl(string name) =>
        name.Length > 0 ? MinerPopover.UrlFor(name) : "https://play.example";

    /// <summary>The card's bottom caption. It shows the profile path, with the name cut to fit the width.</summary>
    internal static string Caption(string name, bool copied, float width)
    {
        var tail = copied ? CopiedSuffix : "";
        // With no name, the caption is just the site, for example "play.example · link copied"
        // after a copy.
        if (name.Length == 0) return SiteName + tail;
        const string Head = "play.example/p/";
        // The name gets whatever width is left after the fixed head and tail are measured. For
        // example, with a width of 300 and a head plus tail of 220, the name is ellipsized to 80.
        var room = width - UiType.Medium.GetStringSize(Head + tail, HorizontalAlignment.Left, -1f, UiType.Body).X;
        return Head + UiType.Ellipsize(UiType.Medium, name, UiType.Body, room) + tail;
    }

    internal static InviteFriendSheet Open(Node host)
    {
        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
        var sheet = new InviteFriendSheet();
        host.AddChild(sheet);
        return sheet;
    }

    protected override string ActionLabel => NotNow;
    protected override string ActionName => "NotNowBtn";
    /// <summary>
    /// The base action button is hidden, so Not now is reached only through OnNotNow.
    /// </summary>
    protected override bool ActionVisible => false;

    /// <summary>
    /// Any non-zero ticket count enables the challenge, and zero sends the press to the ticket
    /// sheet instead.
    /// </summary>
    internal bool ChallengeEnabled => OnlineEconomy.Tickets != 0;
    internal bool ShareShown => _body.ShareOpen;
    internal string SharedUrl => ShareUrl(SharedName);
    /// <summary>
    /// This stays false while the share card is open if the QR failed to build.
    /// </summary>
    internal bool SiteQrShown => _body.ShareOpen && _body.Qr.Texture != null;

    protected override void BuildContent()
    {
        Name = nameof(InviteFriendSheet);
        _body = new(this) { Name = "Body" };
        AddChild(_body);
        // These are static events, so the handlers must be removed in _ExitTree. Otherwise the
        // event would keep calling into a freed sheet.
        OnlineEconomy.TicketsChanged += OnTicketsChanged;
        RouteStyle.PaletteChanged += OnPaletteChanged;
        ApplyLayout();
    }

    public override void _ExitTree()
    {
        OnlineEconomy.TicketsChanged -= OnTicketsChanged;
        RouteStyle.PaletteChanged -= OnPaletteChanged;
        base._ExitTree();
    }

    private void OnTicketsChanged() => _body.Refresh();

    private void OnPaletteChanged()
    {
        // The cache key includes dark mode, so a palette flip here rebuilds the QR in the new
        // colours. With the card collapsed, only a redraw is needed.
        if (_body.ShareOpen) _body.Qr.Texture = SiteQrTexture(SharedUrl);
        _body.QueueRedraw();
    }

    /// <summary>
    /// The 48 units held back at the top match the 48 offset in MoveContent.
    /// </summary>
    protected override void ApplyLayout() =>
        _body.Layout(new(ContentWidth, SheetHeight - 48f), ActionTop - 48f);

    protected override void MoveContent(float top) => _body.Position = new(40f, top + 48f);

    protected override void OnAction() => Dismiss();

    internal void OnChallenge()
    {
        if (Dismissed || PressWasSwipe) return;

        // The ticket check comes before the connection check, so a player who is offline with no
        // tickets is still offered the ticket sheet.
        if (!ChallengeEnabled) { OnGetTickets(); return; }
        if (!OnlineEconomy.IsOnline) { InfoToast.Show("Arena needs a connection", ""); return; }

        // The host is read before Dismiss so the duel sheet is added under the same parent.
        var host = GetParent()!;
        Dismiss();
        DuelFriendSheet.Open(host);
    }

    internal void OnShare()
    {
        if (Dismissed || PressWasSwipe) return;

        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
        SharedName = NetworkService.Instance?.Username ?? "";
        // If the callback reports that the native prompt was not shown, the card is marked as
        // copied, which adds the suffix to the caption.
        NativeShare.Share(ShareText, SharedUrl, shown => _body.LinkCopied = !shown);
        _body.Qr.Texture = SiteQrTexture(SharedUrl);
        _body.ShareOpen = true;
        _body.Refresh();
    }

    internal void OnGetTickets()
    {
        if (Dismissed || PressWasSwipe) return;
        // This stops a second ticket sheet from stacking while one is still alive and not queued
        // for deletion.
        if (_tickets != null && GodotObject.IsInstanceValid(_tickets) && !_tickets.IsQueuedForDeletion()) return;

        AudioManager.Instance?.PlaySfx("ui_open", 1f, false);
        _tickets = new();
        GetParent()!.AddChild(_tickets);
    }

    internal void OnNotNow()
    {
        if (!PressWasSwipe) Dismiss();
    }

    // Drives the buttons without a cursor for the harness. It goes through the same guards a
    // real press does.
    internal void PressChallengeForTest() => OnChallenge();
    internal void PressShareForTest() => OnShare();
    internal void PressGetTicketsForTest() => OnGetTickets();
    internal void PressNotNowForTest() => OnNotNow();

    // The expanded card, exposed for the harness.
    internal Texture2D? SiteQr => _body.Qr.Texture;
    internal string QrCaption => Caption(SharedName, _body.LinkCopied, _body.Size.X);
    internal float ContentWidthForTest => _body.Size.X;

    internal static Texture2D? SiteQrTexture(string url)
    {
        var dark = RouteStyle.IsDark;
        if (_siteQrUrl == url && dark == _siteQrDark) return _siteQr;

        _siteQrUrl = url;
        _siteQrDark = dark;
        // Clearing the texture before the try means a failed encode returns null instead of the
        // previous link's QR.
        _siteQr = null;
        try
        {
            var code = QrCode.EncodeText(url, QrCode.Ecc.Medium);
            // The image has one pixel per module. It is filled with paper first, then dark modules
            // are set to ink.
            var image = Image.CreateEmpty(code.Size, code.Size, false, Image.Format.Rgba8);
            image.Fill(DuelQr.Paper);
            var ink = DuelQr.Ink;
            for (var y = 0; y < code.Size; y++)
                for (var x = 0; x < code.Size; x++)
                    if (code.GetModule(x, y)) image.SetPixel(x, y, ink);
            _siteQr = ImageTexture.CreateFromImage(image);
        }
        catch (Exception e)
        {
            // Share without the QR still works, so a failure here must not stop the sheet.
            GD.PushWarning($"Site QR skipped: {e.Message}");
        }
        // Returns null when encoding failed, and the caller then shows the card without a QR.
        return _siteQr;
    }
}
