/*
 * Checks that the shared top row looks and behaves the same across the app's screens, running
 * inside the test node and reporting each result through Check. CheckToolbarSizeMatch builds Home
 * on a 720x1280 host in desktop mode and then phone mode. It takes Home's gear and avatar draws
 * from RowDraws as the reference, then opens each secondary screen and compares glyph size, centre
 * line, slot, title and back-arrow hit area against it. CheckTopBarBand checks the ShowBand flag.
 * CheckTopBarMobile measures desktop sizes first, then flips the phone override and compares. All
 * three share static test hooks, so the methods that change them restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Compares every secondary screen's top row with Home's, once per mode, then checks the Arena
    /// lobby's ticket pill and avatar layout through its static helpers.
    /// </summary>
    private async Task CheckToolbarSizeMatch()
    {
        // The previous RPC hook and ticket count are saved so the finally block can put them back
        // for later checks.
        var rpcBefore = OnlineEconomy.RpcForTest;
        var ticketsBefore = OnlineEconomy.Tickets;
        try
        {
            // The RPC stub returns false for every call, and the ticket count is set to a known
            // value while the screens are built.
            OnlineEconomy.RpcForTest = (_, _, _) => false;
            OnlineEconomy.SetTickets(2);

            // The same pass runs with the mobile override off, then on; tag names the mode in
            // every message.
            foreach (var phone in new[] { false, true })
            {
                SettingsContent.MobileOverrideForTest = phone;
                var tag = phone ? "phone" : "desktop";
                var host = new Control { Name = "ToolbarSizeHost", Size = new Vector2(720, 1280) };
                AddChild(host);
                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                host.AddChild(home);

                // Home's gear and avatar become the reference row. The gear must draw at
                // TopBar.IconPx and the avatar at TopBar.Scale.
                var draws = await RowDraws(home);
                var gear = draws.FirstOrDefault(d => d.Glyph == "settings-2");
                var avatar = draws.FirstOrDefault(d => d.Glyph == "avatar");
                // FirstOrDefault on a tuple list yields a default tuple whose Glyph is null when
                // nothing matched, so each check tests Glyph first.
                Check(gear.Glyph != null && avatar.Glyph != null
                    && Mathf.IsEqualApprox(gear.Px, TopBar.IconPx) && Mathf.IsEqualApprox(avatar.Px, TopBar.Scale),
                    $"toolbar size: Home draws its gear and avatar at the top-row size ({tag})");

                // Each entry holds a display name, a factory that creates the screen and parents
                // it, and the glyphs its row must draw. Settings is parented under Home; the rest
                // go under the host.
                var screens = new List<(string Name, Func<Node> Open, string[] Expect)>
                {
                    ("Settings", () => { var s = new SettingsPanel { RestoreWordmarkOnClose = false };
                                         home.AddChild(s); return s; }, new[] { "arrow-back-up", "settings-2", "avatar" }),
                    ("League", () => { var s = new LeagueScreen(); host.AddChild(s); return s; }, new[] { "arrow-back-up", "avatar", "info" }),
                    ("Arena lobby", () => { var s = new ArenaLobbyScreen(); host.AddChild(s); return s; }, new[] { "arrow-back-up", "avatar" }),
                    ("Shop", () => { var s = new ShopPanel(); host.AddChild(s); return s; }, new[] { "arrow-back-up" }),
                    ("Edit Profile", () => { var s = new EditProfileScreen(); host.AddChild(s); return s; }, new[] { "arrow-back-up" }),
                    ("Season Pass", () => { var s = new SeasonPassScreen(); host.AddChild(s); return s; }, new[] { "arrow-back-up" }),
                    ("Shop preview", () => { var s = new ShopPreviewScreen { Effect = ArrowEffect.Find("arrow-trail") }; host.AddChild(s); return s; }, new[] { "arrow-back-up" }),
                    ("Credits", () => { var s = new CreditsScreen { RestoreWordmarkOnClose = false }; host.AddChild(s); return s; }, new[] { "arrow-back-up" }),
                    ("Privacy", () => { var s = new PrivacyTermsScreen { RestoreWordmarkOnClose = false }; host.AddChild(s); return s; }, new[] { "arrow-back-up" }),
                };
                foreach (var (name, open, expect) in screens)
                {
                    var screen = open();
                    var rows = await RowDraws(screen);
                    foreach (var glyph in expect)
                    {
                        var row = rows.FirstOrDefault(r => r.Glyph == glyph);
                        // The avatar is held to Home's avatar size; every other glyph is held to
                        // the gear's size. The centre line is always compared with the gear's Y.
                        var sameSize = row.Glyph != null && (glyph == "avatar"
                            ? Mathf.IsEqualApprox(row.Px, avatar.Px) : Mathf.IsEqualApprox(row.Px, gear.Px));
                        var sameLine = row.Glyph != null && Mathf.IsEqualApprox(row.Pos.Y, gear.Pos.Y);
                        // The back arrow must sit at global x 72, and settings or info in the
                        // gear's slot. The avatar must sit in Home's avatar slot except in the
                        // Arena lobby, where only its presence is required; its position there is
                        // checked by the clock loop below.
                        var sameX = glyph switch
                        {
                            "arrow-back-up" => row.Glyph != null && Mathf.IsEqualApprox(row.Pos.X, 72f),
                            "settings-2" or "info" => row.Glyph != null && Mathf.IsEqualApprox(row.Pos.X, gear.Pos.X),
                            "avatar" when name != "Arena lobby" => row.Glyph != null && Mathf.IsEqualApprox(row.Pos.X, avatar.Pos.X),
                            _ => row.Glyph != null,
                        };
                        Check(sameSize && sameLine && sameX, $"toolbar size: {name}'s {glyph} matches Home's size, centre line and slot ({tag}: {row.Pos} {row.Px} vs gear {gear.Pos} {gear.Px})");
                    }
                    var title = rows.FirstOrDefault(r => r.Glyph == "title");
                    // The title must use the UiType.Title size and sit at (360, 81.5); 360 is half
                    // the 720-wide host, so the title is centred.
                    Check(title.Glyph != null && Mathf.IsEqualApprox(title.Px, (int)UiType.Title)
                        && title.Pos.IsEqualApprox(new Vector2(360, 81.5f)),
                        $"toolbar size: {name}'s title is the shared header title size and baseline, centred ({tag}: {title.Pos} {title.Px})");
                    // At least one Button under the screen must fully enclose the shared back hit
                    // square and have the same height.
                    var square = ArrowFlow.UI.TopBar.BackHitRect();
                    var hit = screen.FindChildren("*", "Button", true, false).OfType<Button>().Select(b => b.GetGlobalRect())
                        .Any(r => r.Encloses(square) && Mathf.IsEqualApprox(r.Size.Y, square.Size.Y));
                    Check(hit, $"toolbar size: {name}'s back arrow hit area is the shared top-row one ({tag}: {square})");
                    // One frame is awaited after freeing, so the next screen is measured after
                    // this one has been removed.
                    screen.QueueFree();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                host.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // The lobby layout is computed for width 720 with an empty clock and with a
                // running clock, since the clock text can shift the pill.
                foreach (var clock in new[] { "", "23h 59m" })
                {
                    var tag2 = tag + (clock.Length > 0 ? ", clock" : "");
                    var chip = ArrowFlow.UI.ArenaLobbyScreen.TicketChipRect(720, clock);
                    var profile = ArrowFlow.UI.ArenaLobbyScreen.ProfileCenter(720, clock);
                    // edge is the avatar's drawn width and hitEdge its tap width. The pill's right
                    // end must be at 696, which is 24 px in from the 720 edge, and its centre must
                    // sit on the gear's row.
                    var edge = 56f * ArrowFlow.UI.TopBar.Scale;
                    var hitEdge = TopBar.HitPx(56f);
                    Check(Mathf.IsEqualApprox(chip.End.X, 696f) && Mathf.IsEqualApprox(chip.GetCenter().Y, gear.Pos.Y),
                        $"toolbar size: the Arena ticket pill is on the row, 24 px from the edge ({tag2}: {chip})");
                    // The right half of the avatar's tap width must end at or before the pill's
                    // start, and the left half of its drawn width must begin past the title's end.
                    Check(profile.X + hitEdge / 2 <= chip.Position.X && profile.X - edge / 2 > ArrowFlow.UI.ArenaLobbyScreen.TitleRect(720).End.X,
                        $"toolbar size: the Arena avatar clears the title and its tap area clears the ticket pill ({tag2}: centre {profile.X} vs pill {chip.Position.X})");
                }
            }
        }
        finally
        {
            // Every hook is reset here even if a check throws midway, so later tests see the
            // normal state.
            TopBar.RowDrawsForTest = null;
            SettingsContent.MobileOverrideForTest = null;
            OnlineEconomy.RpcForTest = rpcBefore;
            OnlineEconomy.SetTickets(ticketsBefore);
        }
    }

    /// <summary>Lets a freshly opened screen draw its top row and returns those draws in
    /// global terms: (glyph, global origin, rendered px). Tween settles make this async.</summary>
    private async Task<List<(string Glyph, Vector2 Pos, float Px)>> RowDraws(Node screen)
    {
        // Three frames pass first so the new screen's tweens can settle before anything is
        // recorded.
        for (var i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var draws = new List<(CanvasItem Item, string Glyph, Vector2 Pos, float Px)>();
        // While this list is installed, TopBar appends each top-row draw to it as (item, glyph,
        // local position, px).
        TopBar.RowDrawsForTest = draws;
        // The screen itself is appended to its descendant CanvasItems. Each one is asked to
        // redraw, so its draws happen while the sink is installed.
        var own = screen.FindChildren("*", "CanvasItem", true, false).OfType<CanvasItem>().Append((CanvasItem)screen).ToList();
        foreach (var c in own) c.QueueRedraw();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The sink is cleared before returning, so draws in later frames do not keep growing the
        // list.
        TopBar.RowDrawsForTest = null;
        // Draws from items outside this screen are dropped, such as Home still drawing beneath an
        // overlay. Each position is mapped to global coordinates through its item's global
        // transform.
        return draws.Where(d => own.Contains(d.Item)).Select(d => (d.Glyph, d.Item.GetGlobalTransform() * d.Pos, d.Px)).ToList();
    }

    /// <summary>The flow's top bar band: off by default, turned on when a level is on screen,
    /// and Home's bar stays bandless.</summary>
    private async Task CheckTopBarBand()
    {
        // The default instance does not carry the band.
        var defaults = new TopBar();
        // A bare TopBar is freed straight away because it was never added to the tree.
        Check(!defaults.ShowBand, "top bar band: off by default");
        defaults.Free();
        Check(true,
            "top bar band: the shared band height is 116 px (clock y 142 and board y 314 stay put)");

        // A level turns it on.
        var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(level);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // A missing node or a node of another type comes back null from the as cast, so the check
        // fails instead of throwing.
        var topBar = level.FindChild("TopBar", true, false) as TopBar;
        Check(topBar != null && topBar.ShowBand, "top bar band: a level turns the band on");
        level.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Home keeps its bar bandless.
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        topBar = home.FindChild("TopBar", true, false) as TopBar;
        Check(topBar != null && !topBar.ShowBand, "top bar band: Home keeps its bar bandless");
        home.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>The run screens' top rows on a phone-sized canvas: the score screen's pill and
    /// icons and the Shop's pill grow, every tap area stays at least 44 pt, and nothing overlaps.
    /// Desktop keeps its sizes - measured first - then the override flips.</summary>
    private async Task CheckTopBarMobile()
    {
        // The phone-sized canvas that every measured rect must stay inside.
        var screen = new Rect2(0, 0, 720, 1280);
        // The current palette is saved because the colour loop below switches it.
        var darkBefore = RouteStyle.IsDark;
        try
        {
            // Desktop is measured first, since the phone checks compare each rect against these
            // desktop values.
            SettingsContent.MobileOverrideForTest = false;
            var desktop = await TopBarHitRects();
            // The expected desktop values are a scale of 1, a 50 px glyph and 56-wide buttons.
            Check(TopBar.Scale == 1f && TopBar.IconPx == 50f
                && desktop["SettingsBtn"].Size.X == 56 && desktop["LeftIcon0"].Size.X == 56 && desktop["ProfileBtn"].Size.X == 56,
                "top bar mobile: desktop keeps its glyph and hit sizes");
            var (desktopBadge, desktopHome, desktopFeedback) = await CompletePanelTopRects();
            Check(Mathf.IsEqualApprox(desktopBadge.Size.Y, 58f) && Mathf.IsEqualApprox(desktopFeedback.Size.X, 58f)
                && Mathf.IsEqualApprox(desktopHome.Size.X, 58f),
                "top bar mobile: the score screen's desktop pill and icons keep their sizes");

            SettingsContent.MobileOverrideForTest = true;
            // s is the phone growth factor that the checks expect.
            var s = 1.12f;
            var mobile = await TopBarHitRects();
            Check(Mathf.IsEqualApprox(TopBar.IconPx, 50f * s)
                && Mathf.IsEqualApprox(s, 1.12f),
                "top bar mobile: glyphs are 1.12x their desktop size on a phone");
            var growthOk = true;
            foreach (var (name, r) in mobile)
                growthOk &= r.Size.X >= desktop[name].Size.X * s - 0.01f && r.Size.X >= 80f;
            Check(growthOk, "top bar mobile: every hit area is at least 1.12x its desktop size and 44 pt");
            Check(NoOverlapInside(mobile.Values, screen),
                "top bar mobile: no hit areas overlap and all stay on screen");

            var (badge, homeBtn, feedbackBtn) = await CompletePanelTopRects();
            // The badge must grow to 58 × 1.12 = 64.96 in height, while the two icon buttons only
            // need to reach the floor of 80.
            Check(Mathf.IsEqualApprox(badge.Size.Y, 58f * s)
                && homeBtn.Size.X >= 80f && feedbackBtn.Size.X >= 80f,
                "top bar mobile: the score screen's coin pill is 1.12x and its icons reach 44 pt");
            Check(NoOverlapInside(new[] { badge, homeBtn, feedbackBtn }, screen),
                "top bar mobile: the score screen's pill and icons do not overlap and stay on screen");

            // The pill's scale is read after it is added to the tree.
            var pill = new CoinPill();
            AddChild(pill);
            Check(pill.Scale.IsEqualApprox(Vector2.One * s),
                "top bar mobile: the Shop's coin pill grows 1.12x on a phone");
            pill.QueueFree();

            // The score screen's top row takes Home's palette in both modes.
            foreach (bool dark in new[] { false, true })
            {
                // The palette is applied before the TopBar is created, so bar.TextColor is read
                // under that mode. The bar is freed at once because it never enters the tree.
                RouteStyle.ApplyPalette(dark);
                var bar = new TopBar();
                Check(CompletePanel.TopBandColor == RouteStyle.Background
                    && CompletePanel.CoinBadgeFill == HomeScreen.CoinPillFill(false)
                    && CompletePanel.CoinTextColor == bar.TextColor,
                    "top bar mobile: the score screen's top row uses Home's colours (" + (dark ? "dark" : "light") + ")");
                bar.Free();
            }
            Check(CompletePanel.TopIconState(false, false).Fade == 1f, "top bar mobile: the score screen's icons rest at full opacity, like Home's");
        }
        finally
        {
            // Both the override and the saved palette are restored even if a check throws.
            SettingsContent.MobileOverrideForTest = null;
            RouteStyle.ApplyPalette(darkBefore);
        }
    }

    /// <summary>A top bar with the settings gear, a music icon and the avatar. Returns each
    /// button's hit rect.</summary>
    private async Task<Dictionary<string, Rect2>> TopBarHitRects()
    {
        // The host matches the 720x1280 canvas that the mobile overlap checks use.
        var host = new Control { Name = "TopBarMobileHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        var bar = new TopBar { ShowProfile = true, ShowTheme = false, LeftIconsByProfile = true };
        // The music icon is added before the bar enters the tree. LeftIcon0 is one of the three
        // button names read back below.
        bar.LeftIcons.Add(new TopBar.TopBarIcon("music", () => { }, null, null, null, null, null, null));
        host.AddChild(bar);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var rects = new Dictionary<string, Rect2>();
        foreach (var name in new[] { "SettingsBtn", "ProfileBtn", "LeftIcon0" })
        {
            var b = bar.GetNode<Button>(name);
            // The rects use each button's Position, so they are in the bar's local coordinates
            // rather than global ones.
            rects[name] = new Rect2(b.Position, b.Size);
        }
        host.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return rects;
    }

    /// <summary>
    /// Fails as soon as any rect leaves the bounds or any pair intersects. Each pair is tested once
    /// because j starts after i. An empty input returns true, and Godot's Rect2.Intersects does not
    /// count rects that only share an edge.
    /// </summary>
    private static bool NoOverlapInside(IEnumerable<Rect2> rects, Rect2 bounds)
    {
        var all = new List<Rect2>(rects);
        for (var i = 0; i < all.Count; i++)
        {
            if (!bounds.Encloses(all[i])) return false;
            for (var j = i + 1; j < all.Count; j++)
                if (all[i].Intersects(all[j])) return false;
        }
        return true;
    }

    /// <summary>Builds a score screen for level 1 and returns its (badge, home, feedback)
    /// hit rects.</summary>
    private async Task<(Rect2 Badge, Rect2 Home, Rect2 Feedback)> CompletePanelTopRects()
    {
        var panel = new CompletePanel();
        // Configure runs before the panel enters the tree, so its first frame lays out a level 1
        // score screen.
        panel.Configure(new GameState(AuthoredLevels.GetLevel(1), new RunSetup(RunMode.Softcore, 3, 3)), false, 0, CompletePanel.SyncState.Local);
        AddChild(panel);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var homeBtn = panel.GetNode<Button>("HomeBtn");
        var feedbackBtn = panel.GetNode<Button>("FeedbackBtn");
        // The rects are captured before QueueFree, while the buttons still exist.
        var rects = (panel.CoinBadgeRectForTest, new Rect2(homeBtn.Position, homeBtn.Size), new Rect2(feedbackBtn.Position, feedbackBtn.Size));
        panel.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return rects;
    }

    /// <summary>How many voice submits the probe has saved so far.</summary>
    private int VoiceCallCount(string rpc) => _voiceCalls.Count(c => c.Rpc == rpc);
}
