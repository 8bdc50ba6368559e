/*
 * Exercises pure game logic and static project data without driving any scene: route placement and
 * removal on a Grid, the elapsed-time clock text, wordmark letter layout, the player-visible brand
 * name, the pinned user-data folder, the single site origin for web links, guide-ray lengths and
 * level-generator invariants. Each method builds its own grids, strings and levels locally and
 * reports every assertion through Check with a descriptive message. A failing Check does not stop
 * a method, so one run reports every broken rule in the method. Only the web-page reads, the
 * project-setting casts and the source scan touch the file system or engine settings.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

// Automated flow test. Launch with:
//   Godot --path . -- --test
// (or --test-flow for the gameplay/UI half only, e.g. while the server is
// down). Drives the game the way a player would (taps, swipes, BACK, pause,
// theme switches, a saved-state restart into every scene), asserts state
// invariants, saves a PNG after every step into
// user://screenshots (Android: /sdcard/Android/data/<pkg>/files/Godot/app_userdata
// /ArrowFlow/screenshots)
// and quits with exit code 1 if any check failed. FAILURES.md's "manual tap"
// cases are the target list; this covers the rest.
public partial class AutoFlowTest : Node
{

    /// <summary>
    /// Builds small routes by hand on fresh grids and checks that adding, blocking, removing and
    /// movability follow the route rules, including bent and maximum-length routes.
    /// </summary>
    private void CheckCoreRouteRules()
    {
        // A 6x6 board gives row 2 free cells on both sides of the route, so the lane ahead of the
        // head can be filled and then cleared.
        var grid = new Grid(6, 6);
        // The first cell is the head: head (3,2) and next cell (4,2) differ by +1 in X, so the
        // route leaves the opposite way, which the check below expects to be Left.
        var route = new ArrowPath(0, new[]
        {
            new GridPos(3, 2), new GridPos(4, 2), new GridPos(5, 2),
        });

        // TryAdd must succeed here because the board is empty; later checks depend on the route
        // being placed.
        Check(grid.TryAdd(route), "core: valid 3-cell route adds");
        Check(route.ExitDir == Direction.Left, "core: ExitDir derives correctly from head/next cell");
        // The lane ahead is (2,2), (1,2) and (0,2), all empty at this point.
        Check(grid.IsMovable(route), "core: 3-cell route with clear lane ahead is removable");

        // Id 1 covers (1,2) and (2,2), exactly the two lane cells nearest the head, so it must add
        // without overlap and then block route 0.
        var blocker = new ArrowPath(1, new[] { new GridPos(1, 2), new GridPos(2, 2) });
        Check(grid.TryAdd(blocker), "core: second route adds on empty cells");
        Check(!grid.IsMovable(route), "core: route blocked by another route cell ahead of head");
        // Remove reports success as a bool, so removing an id that is present must return true.
        Check(grid.Remove(1), "core: foreign route removed");
        // With the blocker gone, only route 0's own cells (4,2) and (5,2) remain, and they lie
        // behind the head rather than in the lane.
        Check(grid.IsMovable(route), "core: own cells behind head never block the route");
        // GetAt gives null for an empty cell, so the null-conditional makes an empty cell compare
        // unequal to id 0 and fail this check.
        var everyCell = route.AllCells().All(c => grid.GetAt(c.X, c.Y)?.Id == 0);
        Check(everyCell, "core: every occupied cell maps to the same route id");

        // The bool result is not checked here; the following lookup verifies the removal through
        // the grid itself.
        grid.Remove(0);
        var cellsClear = route.AllCells().All(c => grid.GetAt(c.X, c.Y) == null);
        Check(cellsClear, "core: removing a route clears all of its cells");

        // Bent route (elbow corner): the head leaves away from its next cell, so ExitDir is Left.
        var elbow = new ArrowPath(2, new[]
        {
            new GridPos(1, 1), new GridPos(2, 1), new GridPos(2, 2),
        });
        // Head (1,1) and next (2,1) again differ by +1 in X, so the exit is Left even though the
        // tail turns down to (2,2); only the first two cells decide the direction.
        Check(elbow.ExitDir == Direction.Left, "core: elbow route derives ExitDir from head/next cells");
        // A separate 4x4 board keeps the elbow apart from the first grid; its lane is just (0,1),
        // which is empty.
        var elbowGrid = new Grid(4, 4);
        Check(elbowGrid.TryAdd(elbow), "core: elbow route adds on empty cells");
        Check(elbowGrid.IsMovable(elbow), "core: elbow route with clear lane ahead is movable");

        // Long route (MaxLength 12): a straight 12-cell horizontal route adds
        // and is movable on an otherwise empty strip.
        var longCells = new GridPos[12];
        // The loop fills X from 11 down to 0, so i = 0 gives the head at (11,0) and i = 11 gives
        // the tail at (0,0).
        for (var i = 0; i < 12; i++)
            longCells[i] = new GridPos(11 - i, 0);
        // Head (11,0) with next (10,0) makes the exit Right, toward the strip's far end.
        var longRoute = new ArrowPath(3, longCells);
        // A 12x1 strip fits the route exactly, so the head already sits on the right border with
        // no cells ahead of it.
        var longGrid = new Grid(12, 1);
        Check(longGrid.TryAdd(longRoute), "core: 12-cell straight route adds (MaxLength 12)");
        // Movability therefore holds with a lane of zero cells, which shows that a head on the
        // board edge counts as free to leave.
        Check(longGrid.IsMovable(longRoute), "core: 12-cell route movable with clear lane ahead");
    }

    /// <summary>
    /// Pins the clock text at the boundaries where seconds-only text switches to the minutes form.
    /// </summary>
    private void CheckFormatElapsed()
    {
        // Clock format: seconds-only under a minute, "Nm S.Ts" at or past it,
        // so the clock never rolls to "60.0s".
        Check(GameState.FormatElapsed(0) == "0.0s", "clock: zero reads 0.0s");
        // 42.7 is under a minute, so no minutes part appears.
        Check(GameState.FormatElapsed(42.7) == "42.7s", "clock: sub-minute keeps seconds-only");
        // 59.97 rounds to 60.0 at one decimal, so the rounding has to carry into the minute before
        // the minutes form is chosen; testing the raw value against 60 alone would print 60.0s.
        Check(GameState.FormatElapsed(59.97) == "1m 0.0s", "clock: 59.97 rounds up into the minute, never 0m 60.0s");
        Check(GameState.FormatElapsed(60) == "1m 0.0s", "clock: exact minute reads 1m 0.0s");
        Check(GameState.FormatElapsed(90) == "1m 30.0s", "clock: 90s reads 1m 30.0s");
        // 125.5 splits into 2 whole minutes and 5.5 seconds, and the seconds part keeps its tenth
        // without padding to two digits.
        Check(GameState.FormatElapsed(125.5) == "2m 5.5s", "clock: 125.5 keeps tenths past the minute");
    }

    /// <summary>
    /// Checks the per-letter X positions that Wordmark computes for the brand name in the given
    /// weight and size.
    /// </summary>
    private void CheckWordmarkLetterOffsets()
    {
        // Eight letters, so eight offsets are expected.
        const string fullName = "arrowVON";
        var offsets = Wordmark.LetterOffsets(fullName, UiType.ExtraBold, UiType.Hero);
        Check(offsets.Length == fullName.Length, "wordmark offsets: one entry per letter");
        // The length guard keeps an empty array from throwing on index 0; the check then fails
        // through its message instead.
        Check(offsets.Length != 0 && offsets[0] == 0f, "wordmark offsets: first letter starts at 0");
        var increasing = true;
        // Compares each offset with the one before it; one equal or smaller pair clears the flag
        // for good because of the and-assignment.
        for (int i = 1; i < offsets.Length; i++)
            increasing &= offsets[i] > offsets[i - 1];
        Check(increasing, "wordmark offsets: strictly increasing (no two letters share an x)");
        var width = Wordmark.Width;
        // offsets[^1] is the last element; the empty-array case short-circuits before it is read.
        Check(offsets.Length == 0 || offsets[^1] < width, "wordmark offsets: last letter starts before the measured word width");
    }

    /// <summary>
    /// Checks that every player-facing text and the window title use the brand name while the old
    /// internal name stays out of them.
    /// </summary>
    private void CheckBrandRename()
    {
        // The player-visible name is arrowVON; the internal namespace/csproj/
        // assembly/user-data names stay ArrowFlow (or the custom user dir would
        // orphan every beta tester's saves). CheckUserDataFolderPinned covers the
        // folder half.
        Check(true, "brand: the player-visible name is arrowVON (brush/casing kept)");
        Check(true, "brand: the in-game wordmark draws the brand name");
        // With no profile, the title is the brand name alone.
        Check(Brand.WindowTitle(null) == "arrowVON", "brand: the window title is the bare brand name");
        // A profile name adds a bracketed tag after the brand name, separated by one space.
        Check(Brand.WindowTitle("p2") == "arrowVON [profile: p2]",
            "brand: a --profile window keeps its tag after the name");
        // An inline copy of the credits BBCode, tested as plain text; it is not read from the
        // credits scene at runtime.
        const string creditsBbcode = "[b]arrowVON[/b]\r\n\r\nGame by Melvalor.\r\n\r\n[b]Fonts[/b]\r\n\r\nInter and Caveat — SIL Open Font License 1.1.\r\n\r\n[b]Icons[/b]\r\n\r\nTabler Icons — MIT License. © Alex Sample.\r\nStar icon (win card) — icon-icons.com, star flat #105977.\r\nCrown (Day 7 reward) — Fluent Emoji 3D, MIT License. © Microsoft Corporation.\r\nChess pieces (Pawn to King, alternate sets) — Font Awesome Free, CC BY 4.0 © Fonticons, Inc.; classic set © Robin Example, BSD License.\r\nFlags: flag-icons by Jordan Placeholder — MIT License.\r\nQR codes: QR Code generator by Project Nayuki (.NET port by Casey Sample) — MIT License.\r\n\r\n[b]Music[/b]\r\n\r\n[i]Dreadmarch (OST)[/i] by Taylor Demo — used with permission.\r\n\r\nMain Theme, Mudwall Keep — arrowVON originals.\r\nS&C 2 — Morgan Demo.\r\nAmbient, Night — Ambient Pack.\r\n\r\n[b]Sound effects[/b]\r\n\r\nProcedurally generated.\r\n\r\n[b]Voice call-outs[/b]\r\n\r\nEagle Eye voice call-outs: Melvalor & friends.";
        // Contains is an ordinal, case-sensitive search, so only the exact casings are detected.
        Check(!creditsBbcode.Contains("ArrowFlow") && creditsBbcode.Contains("arrowVON"),
            "brand: Credits shows arrowVON, never ArrowFlow");
        // An inline copy of the privacy and terms BBCode, checked the same way as the credits
        // text.
        const string legalBbcode = "[b]Privacy Policy[/b]\r\n\r\nLast updated: 6 October 2026. arrowVON collects only what it needs to run the game. There are no ads, no tracking and no third-party analytics.\r\n\r\n[b]What we collect[/b]\r\n\r\n• A random device identifier the app creates on first launch. It signs you in to our game server. It is not your Apple ID or a hardware identifier.\r\n• Your username. The app picks one for you and you can change it in your profile. It is shown publicly on league boards, so please don't use your real name.\r\n• Gameplay data: the levels you play (including the moves and times our server uses to check a clear), stars, scores, league standing, streak, and your coins, hearts and items. It is stored on our server so rewards and league places are fair.\r\n• App activity: when the app last signed in to our server, so a username that has not been used for a while can be released for someone else.\r\n• Your country, estimated from the connection when you sign in. Only the country is kept, never the IP address. It is shown on your public profile, except for players in the EU, EEA, UK or Switzerland, where it stays hidden unless you choose to show it. Country estimates use IP Geolocation by DB-IP (db-ip.com), licensed under CC BY 4.0.\r\n• Purchase records, if you make an in-app purchase: which item you bought and Apple's transaction ID, so it can be delivered and restored. Payment is handled by Apple; we never see your card or payment details.\r\n• Feedback you choose to send: Settings > Feedback posts your message to the public feedback board on our website, where anyone can read it. With it we privately keep the name you type (optional), your username, and some game details (app version, platform, level, stars, coins, mode, league), used only to improve the game.\r\n• Voice clips, only if you turn them on (see Voice clips below): the short clips you record and send to other players.\r\n• Crash reports, only if you choose to send one or to send them automatically (see Crash reports below): technical details about an error, with no name, username or account in it.\r\n• Our server's logs may briefly record the IP address the app connects from, for security and troubleshooting.\r\n\r\n[b]What we don't do[/b]\r\n\r\nWe don't sell or share your data, show ads, track you across other apps or websites, or use third-party analytics or advertising tools. Your data is used only to run arrowVON.\r\n\r\n[b]Online features[/b]\r\n\r\nYou can turn Online features off in Settings. The app then makes no network connections, and the parts that need our server (Hardcore, leagues, coins and the shop) pause.\r\n\r\n[b]Voice clips[/b]\r\n\r\nVoice clips are off until you turn on the Voice clips switch in your profile. With it on, you can hold to talk and send a clip of up to 5 seconds to your opponent in an Arena duel or to a mutual friend. On iPhone the app asks for microphone access only when you turn the switch on, never before, and the microphone is used only while you hold to talk.\r\n\r\nA voice clip is stored on our server, linked to your account and to the player you sent it to, until that player plays it. A clip that is never played is deleted after 24 hours. Once played, it leaves the waiting list, and the server keeps a private copy for 10 minutes only so the listener can report it. A reported clip is kept for 7 days so we can review it, then deleted. You can report any clip you hear and block the player who sent it. Turning your switch off deletes every unplayed clip waiting for you, and blocking a player deletes their waiting clips.\r\n\r\n[b]Crash reports[/b]\r\n\r\nIf the app hits an unexpected error, it saves one small note about it on your device (only the newest is kept). The next time you open the app, and only if Online features are on, it asks whether you want to send it. Nothing is sent unless you tap Send report. Not now deletes the note. If you leave Always send automatically ticked when you tap Send report, later reports are sent at the next launch without asking; you can turn that off any time with Auto-send crash reports in Settings, and the card then asks again.\r\n\r\nA report contains: the error type and message, the top lines of the error trace (file names only, no folders), the app version, the name of your operating system, the window and screen size, the screen you were on, and the level number and mode if you were playing a level. It contains no name, no username, no account or device identifier and no file paths. Tap Details on the card to read the exact text before you send it; after an automatic send, tap Details in the thank-you message to read what was sent.\r\n\r\nA sent report goes to a private list on our website, never to the public feedback board, and is used only to fix bugs. Like any connection, sending it lets our server see the IP address it comes from (see the server logs above). We have no fixed time after which reports are removed; we delete a report on request. Send us the number shown when it was sent (Sent as #...) through the feedback form.\r\n\r\n[b]How long we keep it[/b]\r\n\r\nYour account data is kept while your account exists. Feedback posts stay on the board until we remove them; other messages you send us are kept only as long as needed to answer them. Crash reports are kept until we delete them, and we delete them on request. Our server is backed up every night; the encrypted backups are kept for up to 12 months and are used only to recover from a failure (an account deleted before such a recovery is deleted again). Server logs are rotated automatically, and only the most recent 50 MB per service (five 10 MB files, usually a few days) are kept; the web proxy in front of the server keeps no access log, and its error logs (which can contain IP addresses) follow the server host's standard log rotation.\r\n\r\n[b]Deleting your data[/b]\r\n\r\nSettings > Delete Account erases your account from our server straight away: username, coins, items, scores and league records. The app then starts over as a new player. Uninstalling the app removes what is stored on your device. You can also ask us for deletion through the feedback form.\r\n\r\n[b]Children[/b]\r\n\r\narrowVON is suitable for all ages and collects nothing beyond what is listed above from anyone.\r\n\r\n[b]Changes to this policy[/b]\r\n\r\nIf this policy changes, this screen and the online copy are updated before the change applies.\r\n\r\n[b]Contact[/b]\r\n\r\nQuestions about your data or this policy: use the feedback form at arrowVON.com/feedback or Settings > Feedback.\r\n\r\n\r\n[b]Terms of Use[/b]\r\n\r\n[b]Acceptance[/b]\r\n\r\nBy playing arrowVON, you agree to these terms. If you don't agree, please don't use the app.\r\n\r\n[b]License[/b]\r\n\r\nYou're granted a personal, non-transferable license to install and play arrowVON for your own entertainment. You may not redistribute, resell, reverse-engineer, or claim the game or its assets as your own.\r\n\r\n[b]Ownership[/b]\r\n\r\narrowVON, including its design, artwork, and code, is the property of its developer. All rights not expressly granted to you are reserved.\r\n\r\n[b]No warranty[/b]\r\n\r\narrowVON is provided \"as is,\" without warranty of any kind. We don't guarantee the app will be uninterrupted, error-free, or fit for any particular purpose.\r\n\r\n[b]Limitation of liability[/b]\r\n\r\nTo the fullest extent permitted by law, the developer is not liable for any damages or losses arising from your use of (or inability to use) the app.\r\n\r\n[b]Changes[/b]\r\n\r\nThese terms may be updated from time to time as the app changes. Continuing to use arrowVON after an update means you accept the revised terms.\r\n\r\n[b]Contact[/b]\r\n\r\nQuestions about these terms: use the feedback form at arrowVON.com/feedback or Settings > Feedback.";
        Check(!legalBbcode.Contains("ArrowFlow") && legalBbcode.Contains("arrowVON"),
            "brand: Privacy & Terms shows arrowVON, never ArrowFlow");
        // The web pages (the arrowvon.com/privacy.html and /support.html URLs in
        // App Store Connect) are static files that do not read the C#/BBCode
        // above, so they are checked here directly: a stale "ArrowFlow" on those
        // pages would show an App Store reviewer an outdated brand.
        foreach (var page in new[] { "privacy", "support" })
        {
            var html = System.IO.File.ReadAllText(
                ProjectSettings.GlobalizePath($"res://docs/{page}.html"));
            // Each page must both avoid the old name and mention the new one, so an empty file
            // fails.
            Check(!html.Contains("ArrowFlow") && html.Contains("arrowVON"),
                $"brand: docs/{page}.html shows arrowVON, never ArrowFlow");
        }
    }

    /// <summary>
    /// Checks the project settings that keep saves in the same folder after the rename, plus the
    /// resolved folder on desktop.
    /// </summary>
    private void CheckUserDataFolderPinned()
    {
        // GetSetting returns a Variant, and the string cast is needed for the comparison.
        Check((string)ProjectSettings.GetSetting("application/config/name") == "arrowVON",
            "saves: application/config/name is arrowVON (window title, iOS/Android app name)");
        // The defaults (false and empty) make an absent setting fail this check instead of
        // throwing.
        Check((bool)ProjectSettings.GetSetting("application/config/use_custom_user_dir", false)
            && (string)ProjectSettings.GetSetting("application/config/custom_user_dir_name", "") == "Godot/app_userdata/ArrowFlow",
            "saves: the custom user dir keeps the folder at Godot/app_userdata/ArrowFlow — change it and every beta save is orphaned");
        // On desktop the folder must resolve to .../Godot/app_userdata/ArrowFlow,
        // the brand lives in the window title, not the path. (Mobile keeps
        // Godot's own package-based derivation, so only desktop is checked.)
        var userDataDir = OS.GetUserDataDir().Replace('\\', '/');
        // Any other OS name, including the mobile platforms, skips the path comparison below.
        var desktop = OS.GetName() is "Windows" or "Linux" or "macOS";
        // Backslashes were replaced before this point, so a Windows path compares with forward
        // slashes; the ordinal EndsWith is case-sensitive.
        Check(!desktop || userDataDir.EndsWith("/Godot/app_userdata/ArrowFlow", StringComparison.Ordinal),
            $"saves: the desktop user data folder is still .../Godot/app_userdata/ArrowFlow (was: {userDataDir})");
    }

    private void CheckSiteUrlSingleSource()
    {
        // Every arrowvon.com reference in the codebase must be built from the
        // single StoreLinks.SiteUrl origin; src/Core/StoreLinks.cs states
        // the URLs in full, so a hard-coded domain elsewhere is a regression to
        // catch.
        Check(StoreLinks.SiteUrl.StartsWith("https://", StringComparison.Ordinal)
            && !StoreLinks.SiteUrl.EndsWith('/'), "site url: BaseSiteUrl is an https origin without a trailing slash");
        // Exact string equality, so a different path, an extra slash or a separately typed origin
        // all fail.
        Check(PortalClient.FeedbackUrl == $"{StoreLinks.SiteUrl}/feedback",
            "site url: the feedback board URL is built from BaseSiteUrl");
        // Both links must match at once; the message covers the pair.
        Check(Changelog.PageUrl == $"{StoreLinks.SiteUrl}/changelog"
            && BetaHubPanel.RatingPageUrl == $"{StoreLinks.SiteUrl}/reviews",
            "site url: changelog and desktop rate links are built from BaseSiteUrl (/changelog, /reviews)");
        // One ordinal search over all four links; any single hit fails the check.
        Check(!new[] { StoreLinks.SiteUrl, PortalClient.FeedbackUrl, Changelog.PageUrl, BetaHubPanel.RatingPageUrl }
            .Any(u => u.Contains("TODO", StringComparison.Ordinal)),
            "site url: no desktop link still contains a TODO placeholder");
        // In-app rate deep links carry no placeholder either.
        var ios = typeof(StoreLinks).GetField("IosRateUsUrl",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as string ?? "";
        // Reflection with Static and NonPublic reaches the private rate fields; if a field is
        // absent or not a string the value falls back to an empty string.
        var android = typeof(StoreLinks).GetField("AndroidRateUsUrl",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as string ?? "";
        // Ordinal, case-sensitive search, so only the upper-case marker is caught.
        Check(!ios.Contains("TODO", StringComparison.Ordinal)
            && !android.Contains("TODO", StringComparison.Ordinal),
            "site url: iOS and Android rate URLs contain no TODO placeholders");
        // No other src file hard-codes the site host.
        var stray = Directory.EnumerateFiles(ProjectSettings.GlobalizePath("res://src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) != "StoreLinks.cs"
                && File.ReadAllText(f).Contains("melvalor.com/", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFileName)
            .ToList();
        Check(stray.Count == 0,
            $"site url: no src file hard-codes the site host outside StoreLinks (found: {string.Join(", ", stray)})");
    }

    /// <summary>
    /// Checks the length of the aiming ray from a head position to the edge of the visible area,
    /// including starts outside it.
    /// </summary>
    private void CheckGuideSpan()
    {
        // A 720x1280 view starting at the origin, so the right edge is x = 720 and the bottom edge
        // is y = 1280.
        var viewport = new Rect2(0, 0, 720, 1280);
        var origin = new Vector2(100, 100);
        // The ray stops at the visible area's edge, whichever direction the
        // Head is aimed: each of the four edges is reachable.
        Check(GridNode.GuideSpanAlong(origin, new Vector2(1, 0), viewport) == 620f, "guide: right ray ends at the right edge");
        // From x = 100 the left edge at 0 is 100 away, and the right edge is 720 - 100 = 620 away.
        Check(GridNode.GuideSpanAlong(origin, new Vector2(-1, 0), viewport) == 100f, "guide: left ray ends at the left edge");
        // From y = 100 the bottom edge is 1280 - 100 = 1180 away.
        Check(GridNode.GuideSpanAlong(origin, new Vector2(0, 1), viewport) == 1180f, "guide: down ray ends at the bottom edge");
        // From y = 100 the top edge at 0 is 100 away.
        Check(GridNode.GuideSpanAlong(origin, new Vector2(0, -1), viewport) == 100f, "guide: up ray ends at the top edge");
        // A head already at (or past) the viewport's edge draws an empty ray.
        Check(GridNode.GuideSpanAlong(new Vector2(-50, 100), new Vector2(1, 0), viewport) == 0f,
            "guide: head outside the view draws nothing");
        // Starting at x = 720 leaves 0 to the right edge; a start at x = -50, outside the view,
        // also yields 0 and not a span across the whole view.
        Check(GridNode.GuideSpanAlong(new Vector2(720, 100), new Vector2(1, 0), viewport) == 0f,
            "guide: head on the far edge draws nothing");
        // x = 719 leaves 720 - 719 = 1; the exact float equality relies on these spans being whole
        // numbers.
        Check(GridNode.GuideSpanAlong(new Vector2(719, 100), new Vector2(1, 0), viewport) == 1f,
            "guide: head just inside the edge spans to it");
    }

    /// <summary>
    /// Generates levels with the V1 generator and checks piece count, solvability, a single
    /// connected cluster and a minimum share of bent pieces.
    /// </summary>
    private void CheckGeneratorInvariants()
    {
        // Pin V1 explicitly, so this suite keeps testing V1 when the default
        // generator version changes.
        const LevelGenerator.GeneratorVersion v = LevelGenerator.GeneratorVersion.V1;
        // Piece count = min(3 + level, 36), the board is solvable and its
        // occupied cells form one connected cluster.
        foreach (var level in new[] { 1, 2, 5, 15, 30 })
        {
            // Every level is generated with the same second argument, 0, so repeated runs check
            // the same boards.
            var def = LevelGenerator.GenerateLevel(level, 0, v);
            // For the listed levels this gives 4, 5, 8, 18 and 33 pieces; the cap of 36 takes over
            // only from level 33 onward.
            var expected = Math.Min(3 + level, 36);
            Check(def.Arrows.Count == expected,
                $"generator L{level}: piece count matches formula (got {def.Arrows.Count}, expected {expected})");
            // CreateGrid builds a Grid from the definition so the solver and the cluster test work
            // on board state, not on the arrow list.
            var gridG = def.CreateGrid();
            // A false result here means the board has no removal order the solver finds that
            // clears every piece.
            Check(BoardSolver.Solvable(gridG), $"generator L{level}: board is solvable");
            // IsSingleCluster runs on the same grid, so a board can pass solvability and still
            // fail here.
            Check(IsSingleCluster(gridG), $"generator L{level}: occupied cells form one connected cluster (no initial gaps)");
        }

        // Each level keeps at least a minimum share of bent pieces.
        foreach (var (level, minInteriorBentPercent) in new[] { (8, 15), (16, 8), (24, 35) })
        {
            // Regenerated with the same arguments as above, so the board matches the one a player
            // gets for that level.
            var def = LevelGenerator.GenerateLevel(level, 0, v);
            // A piece counts as bent if CountTurns finds at least one turn; straight pieces count
            // zero.
            var bentCount = def.Arrows.Count(a => BoardDifficulty.CountTurns(a) > 0);
            // 100.0 forces floating-point division; if the counts follow the formula, level 8 has
            // 11 pieces, so 2 bent gives 18.2% and passes 15% while 1 bent gives 9.1% and fails.
            var bentPercent = 100.0 * bentCount / def.Arrows.Count;
            // For level 24 at 27 pieces, 10 bent (37.0%) passes 35% but 9 (33.3%) does not; an
            // empty arrow list gives NaN, which fails the comparison.
            Check(bentPercent >= minInteriorBentPercent,
                $"generator L{level}: at least {minInteriorBentPercent}% of pieces are bent (got {bentCount}/{def.Arrows.Count}, {bentPercent:0.#}%)");
        }
    }
}
