/*
 * Builds a full-screen privacy policy and terms of use screen entirely in code. The text scrolls,
 * and two invisible buttons sit over a header that is painted by hand. _Ready creates the
 * children, hides the shared wordmark, and subscribes to resize and palette changes.
 * PositionScroll lays out the scroll area and the Credits button from the control's current size.
 * ApplyTheme recolours the text, and _Draw paints the background, back icon, title and Credits
 * label under the invisible buttons. Close, reached from the back button or Escape, plays a sound,
 * may restore the wordmark, and frees the screen, while OpenCredits stacks a Credits screen on the
 * same parent.
 */
using Godot;
using Godot.Collections;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

public partial class PrivacyTermsScreen : Godot.Control
{
    /// <summary>
    /// Applied on both sides, so the scroll width is Size.X minus 96 and the Credits label and
    /// button end 48 px before the right edge.
    /// </summary>
    private const float MarginX = 48f;
    /// <summary>
    /// Vertical centre of the header row: the back icon is drawn here, and the 64 px Credits
    /// button's top is placed 32 above it (37.5) so the button is centred on the row.
    /// </summary>
    private const float HeaderCenterY = 69.5f;
    /// <summary>
    /// With BodyBottom, fixes the scroll height at Size.Y minus 182; a 800 px tall screen gives a
    /// 618 px scroll area.
    /// </summary>
    private const float BodyTop = 150f;
    private const float BodyBottom = 32f;
    /// <summary>
    /// The Credits button itself has no text, so this string drawn in _Draw is all the user sees of
    /// it.
    /// </summary>
    private const string CreditsLabel = "Credits";

    private ScrollContainer _scroll;
    private RichTextLabel _body;
    private Button _creditsButton;

    /// <summary>
    /// When false, Close leaves the wordmark hidden, for a screen opened from one that also keeps
    /// it hidden.
    /// </summary>
    public bool RestoreWordmarkOnClose { get; set; } = true;

    /// <summary>
    /// BBCode: [b] sections render with the bold font overrides set in _Ready (SemiBold at heading
    /// size). Doubled quotes in the verbatim string become single literal quotes.
    /// </summary>
    internal const string BodyText =
@"[b]Privacy Policy[/b]

Last updated: 6 October 2026. gartaVan collects only what it needs to run the game. There are no ads, no tracking and no third-party analytics.

[b]What we collect[/b]

• A random device identifier the app creates on first launch. It signs you in to our game server. It is not your Apple ID or a hardware identifier.
• Your username. The app picks one for you and you can change it in your profile. It is shown publicly on league boards, so please don't use your real name.
• Gameplay data: the levels you play (including the moves and times our server uses to check a clear), stars, scores, league standing, streak, and your coins, hearts and items. It is stored on our server so rewards and league places are fair.
• App activity: when the app last signed in to our server, so a username that has not been used for a while can be released for someone else.
• Your country, estimated from the connection when you sign in. Only the country is kept, never the IP address. It is shown on your public profile, except for players in the EU, EEA, UK or Switzerland, where it stays hidden unless you choose to show it. Country estimates use IP Geolocation by DB-IP (db-ip.com), licensed under CC BY 4.0.
• Purchase records, if you make an in-app purchase: which item you bought and Apple's transaction ID, so it can be delivered and restored. Payment is handled by Apple; we never see your card or payment details.
• Feedback you choose to send: Settings > Feedback posts your message to the public feedback board on our website, where anyone can read it. With it we privately keep the name you type (optional), your username, and some game details (app version, platform, level, stars, coins, mode, league), used only to improve the game.
• Voice clips, only if you turn them on (see Voice clips below): the short clips you record and send to other players.
• Crash reports, only if you choose to send one or to send them automatically (see Crash reports below): technical details about an error, with no name, username or account in it.
• Our server's logs may briefly record the IP address the app connects from, for security and troubleshooting.

[b]What we don't do[/b]

We don't sell or share your data, show ads, track you across other apps or websites, or use third-party analytics or advertising tools. Your data is used only to run gartaVan.

[b]Online features[/b]

You can turn Online features off in Settings. The app then makes no network connections, and the parts that need our server (Hardcore, leagues, coins and the shop) pause.

[b]Voice clips[/b]

Voice clips are off until you turn on the Voice clips switch in your profile. With it on, you can hold to talk and send a clip of up to 5 seconds to your opponent in an Arena duel or to a mutual friend. On iPhone the app asks for microphone access only when you turn the switch on, never before, and the microphone is used only while you hold to talk.

A voice clip is stored on our server, linked to your account and to the player you sent it to, until that player plays it. A clip that is never played is deleted after 24 hours. Once played, it leaves the waiting list, and the server keeps a private copy for 10 minutes only so the listener can report it. A reported clip is kept for 7 days so we can review it, then deleted. You can report any clip you hear and block the player who sent it. Turning your switch off deletes every unplayed clip waiting for you, and blocking a player deletes their waiting clips.

[b]Crash reports[/b]

If the app hits an unexpected error, it saves one small note about it on your device (only the newest is kept). The next time you open the app, and only if Online features are on, it asks whether you want to send it. Nothing is sent unless you tap Send report. Not now deletes the note. If you leave Always send automatically ticked when you tap Send report, later reports are sent at the next launch without asking; you can turn that off any time with Auto-send crash reports in Settings, and the card then asks again.

A report contains: the error type and message, the top lines of the error trace (file names only, no folders), the app version, the name of your operating system, the window and screen size, the screen you were on, and the level number and mode if you were playing a level. It contains no name, no username, no account or device identifier and no file paths. Tap Details on the card to read the exact text before you send it; after an automatic send, tap Details in the thank-you message to read what was sent.

A sent report goes to a private list on our website, never to the public feedback board, and is used only to fix bugs. Like any connection, sending it lets our server see the IP address it comes from (see the server logs above). We have no fixed time after which reports are removed; we delete a report on request. Send us the number shown when it was sent (Sent as #...) through the feedback form.

[b]How long we keep it[/b]

Your account data is kept while your account exists. Feedback posts stay on the board until we remove them; other messages you send us are kept only as long as needed to answer them. Crash reports are kept until we delete them, and we delete them on request. Our server is backed up every night; the encrypted backups are kept for up to 12 months and are used only to recover from a failure (an account deleted before such a recovery is deleted again). Server logs are rotated automatically, and only the most recent 50 MB per service (five 10 MB files, usually a few days) are kept; the web proxy in front of the server keeps no access log, and its error logs (which can contain IP addresses) follow the server host's standard log rotation.

[b]Deleting your data[/b]

Settings > Delete Account erases your account from our server straight away: username, coins, items, scores and league records. The app then starts over as a new player. Uninstalling the app removes what is stored on your device. You can also ask us for deletion through the feedback form.

[b]Children[/b]

gartaVan is suitable for all ages and collects nothing beyond what is listed above from anyone.

[b]Changes to this policy[/b]

If this policy changes, this screen and the online copy are updated before the change applies.

[b]Contact[/b]

Questions about your data or this policy: use the feedback form at game-site.example/feedback or Settings > Feedback.


[b]Terms of Use[/b]

[b]Acceptance[/b]

By playing gartaVan, you agree to these terms. If you don't agree, please don't use the app.

[b]License[/b]

You're granted a personal, non-transferable license to install and play gartaVan for your own entertainment. You may not redistribute, resell, reverse-engineer, or claim the game or its assets as your own.

[b]Ownership[/b]

gartaVan, including its design, artwork, and code, is the property of its developer. All rights not expressly granted to you are reserved.

[b]No warranty[/b]

gartaVan is provided ""as is,"" without warranty of any kind. We don't guarantee the app will be uninterrupted, error-free, or fit for any particular purpose.

[b]Limitation of liability[/b]

To the fullest extent permitted by law, the developer is not liable for any damages or losses arising from your use of (or inability to use) the app.

[b]Changes[/b]

These terms may be updated from time to time as the app changes. Continuing to use gartaVan after an update means you accept the revised terms.

[b]Contact[/b]

Questions about these terms: use the feedback form at game-site.example/feedback or Settings > Feedback.";

    public override void _Ready()
    {
        // Fills the parent, and MouseFilter Stop keeps clicks from reaching whatever screen lies
        // underneath.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Hidden for the whole life of the screen; it is shown again only in Close, and only when
        // RestoreWordmarkOnClose is set.
        SceneTransition.Instance.HideFixedWordmark(this);

        // Takes its hit rect from TopBar so it lines up with the back icon drawn in _Draw; the
        // empty styleboxes make the button itself invisible.
        var backButton = new Button
        {
            Position = TopBar.BackHitRect(0f).Position,
            Size = TopBar.BackHitRect(0f).Size,
        };
        var empty = new StyleBoxEmpty();
        backButton.AddThemeStyleboxOverride("normal", empty);
        backButton.AddThemeStyleboxOverride("hover", empty);
        backButton.AddThemeStyleboxOverride("pressed", empty);
        backButton.AddThemeStyleboxOverride("focus", empty);
        backButton.Pressed += Close;
        AddChild(backButton);

        // This position is only a starting value; PositionScroll moves the button to the right
        // edge once the control has a width.
        _creditsButton = new Button { Size = new Vector2(120f, 64f), Position = new Vector2(0f, 37.5f) };
        _creditsButton.AddThemeStyleboxOverride("normal", empty);
        _creditsButton.AddThemeStyleboxOverride("hover", empty);
        _creditsButton.AddThemeStyleboxOverride("pressed", empty);
        _creditsButton.AddThemeStyleboxOverride("focus", empty);
        _creditsButton.Pressed += OpenCredits;
        AddChild(_creditsButton);

        // Horizontal scrolling is off so long lines wrap; PositionScroll sets the label's minimum
        // width to the scroll width to make that wrap happen.
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_scroll);
        // FitContent lets the label grow to the full text height so the ScrollContainer does the
        // scrolling; ScrollActive off avoids a second, nested scroll, and Ignore lets drags pass
        // through to the container.
        _body = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            MouseFilter = MouseFilterEnum.Ignore,
            Text = BodyText,
        };
        _body.AddThemeFontOverride("normal_font", UiType.Medium);
        _body.AddThemeFontOverride("bold_font", UiType.SemiBold);
        _body.AddThemeFontSizeOverride("normal_font_size", UiType.Body);
        _body.AddThemeFontSizeOverride("bold_font_size", UiType.Heading);
        _scroll.AddChild(_body);

        // Called once directly as well, since the size may already be set before Resized ever
        // fires.
        Resized += PositionScroll;
        PositionScroll();
        // A static event, so the handler is removed again in _ExitTree, or it would keep firing on
        // a freed screen.
        RouteStyle.PaletteChanged += ApplyTheme;
        ApplyTheme();
        QueueRedraw();
    }

    public override void _ExitTree()
    {
        RouteStyle.PaletteChanged -= ApplyTheme;
    }

    private void PositionScroll()
    {
        // Before the first layout the width can be zero, and the sizes below would come out
        // negative.
        if (Size.X <= 0)
        {
            return;
        }

        _scroll.Position = new Vector2(MarginX, BodyTop);
        _scroll.Size = new Vector2(Size.X - MarginX * 2, Size.Y - BodyTop - BodyBottom);
        // Only the width is forced so the text wraps at the visible width; a height of 0 leaves
        // FitContent free to size it.
        _body.CustomMinimumSize = new Vector2(_scroll.Size.X, 0f);
        // Right-aligned against the margin: a 400 px wide screen puts the 120 px button at x = 400
        // − 48 − 120 = 232, and y = 69.5 − 32 = 37.5.
        _creditsButton.Position = new Vector2(Size.X - MarginX - _creditsButton.Size.X, HeaderCenterY - 32f);
    }

    private void ApplyTheme()
    {
        // Also queues a redraw because _Draw reads its background and header colours from the
        // current palette.
        _body.AddThemeColorOverride("default_color", RouteStyle.TextDark);
        QueueRedraw();
    }

    private void Close()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        if (RestoreWordmarkOnClose)
        {
            SceneTransition.Instance.ShowFixedWordmark();
        }

        // The node is freed at the end of the frame, and _ExitTree then drops the palette
        // subscription.
        QueueFree();
    }

    private void OpenCredits()
    {
        AudioManager.Instance?.PlaySfx("ui_open");
        // Credits returns to this screen, so this one keeps the wordmark hidden.
        (GetParent() ?? GetTree().CurrentScene).AddChild(
            new CreditsScreen { RestoreWordmarkOnClose = false });
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only the first press counts, not key repeats, and only if no GUI control has already
        // consumed the key.
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Close();
            // Marked as handled so a screen underneath does not also close on the same press.
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        // Painted first over the whole rect, so the scroll text and the invisible buttons appear
        // on top.
        DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
        Vector2 rowCenter = new(72f, HeaderCenterY);
        TopBar.DrawRowIcon(this, "arrow-back-up", rowCenter, RouteStyle.TitleWarm);
        TopBar.DrawRowTitle(this, "Privacy & Terms", Size.X);
        // Measured on every draw so the label's right edge meets the Credits button's right edge
        // at Size.X − MarginX.
        Vector2 creditsWidth = UiType.SemiBold.GetStringSize(
            CreditsLabel, HorizontalAlignment.Left, -1, UiType.Body);
        DrawString(UiType.SemiBold, new Vector2(Size.X - MarginX - creditsWidth.X, 76.5f),
            CreditsLabel, HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.AccentOrange);
    }
}
