namespace ArrowFlow.UI;

using System;
using System.Text.RegularExpressions;
using Godot;

// The seasonal Daily Quiver theme, overlaid on the permanent Pawn→King climb.
// ONE data table + date resolver is the single switch for every seasonal
// change — reskin, the gauge's finishing piece/label, and the per-shot claim
// ding. Active = date→season else default (pawn); the bundle always covers the
// CURRENT real year. Adding a season = one new row; adding an event = one row.
internal sealed record QuiverSeason(
    string Id,
    string Title,              // Settings row + "<Title> reward claimed"
    string CardTitle,
    string Subtitle,
    string Unit,               // noun for shots/milestone labels
    string CellIcon,           // 20px cell medallion glyph
    string BigIcon,            // 72px claim card glyph
    string Day7Pill,
    Func<Color> Accent,        // rim / medallion / progress colour
    Func<Color> Accent2,       // secondary bits
    Func<Color> CardTop,       // card medallion gradient (highlight → shadow)
    Func<Color> CardBottom,
    string ClaimSfx,
    Func<int, (DateOnly Start, DateOnly End)> Window,
    bool Royal = false
);

// Resolve-only: the act-gold colour language reserves classic
// gold for the PERMANENT climb + cause card; seasonal/event moments speak
// purple (#2B104F family). Backs QuiverSeason.Accent/Accent2 only — never
// introduce a parallel nav-gold token.
internal static class RoyalPalette
{
    /// <summary>
    /// The piece gradient swaps with the theme: cream to gold on dark, dark brown to tan on light.
    /// </summary>
    internal static Color PieceTop => RouteStyle.IsDark ? new Color("#FFF4DA") : new Color("#4E3418");

    internal static Color PieceBottom => RouteStyle.IsDark ? new Color("#DDAE55") : new Color("#B98545");

    // The chess-piece look as a Color PAIR (nothing is baked here) for the
    // structural stamps that never paint a dual-gradient medallion (crown,
    // pieces, signet, Royal card borders). In LIGHT mode a brightness inversion
    // collapses the classic #FFDFA8-family gradient to cream-on-cream, so the
    // sanctioned SWAP colours take over — light stamps are dark gold INK.
    internal static readonly Color Ink = new("#2A1C0C");

    internal static readonly Color BadgeBrownFill = new("#3A2A16");    // 7/30-day value pill (light card)
    internal static readonly Color BadgeBrownText = new("#EBCB78");

    internal static Icons.PieceLook PieceLook(bool ink)
    {
        // Ink pieces are always flagged true. The normal look sets the third flag only in light
        // mode.
        return ink ? new Icons.PieceLook(InkPieceTop, InkPieceBottom, true) : new Icons.PieceLook(PieceTop, PieceBottom, !RouteStyle.IsDark);
    }

    internal static readonly Color InkPieceTop = new("#5A3B1B");

    internal static readonly Color InkPieceBottom = new("#2A1C0C");

    internal static Color GoldRim => RouteStyle.LeagueGold;

    internal static Color GoldText => RouteStyle.IsDark ? new Color("#E3BE63") : new Color("#8A6417");

    internal static float Contrast(Color a, Color b)
    {
        float hi = Mathf.Max(Luminance(a), Luminance(b));
        float lo = Mathf.Min(Luminance(a), Luminance(b));
        // The ratio runs from 1 (identical colours) to 21 (black on white). The 0.05 offsets stop
        // division by zero on pure black.
        return (hi + 0.05f) / (lo + 0.05f);
    }

    private static float Luminance(Color c)
    {
        // Linearises sRGB channels before weighting. This uses the channels' stored values, and
        // alpha is ignored.
        static float Lin(float v) => v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
        return 0.2126f * Lin(c.R) + 0.7152f * Lin(c.G) + 0.0722f * Lin(c.B);
    }      // WCAG relative luminance

    internal static Color InkOn(Color fill)
    {
        // Keeps the CTA title colour if it reaches 4.5:1 contrast against the fill, the WCAG AA
        // threshold for normal text. Otherwise it falls back to dark Ink.
        return Contrast(RouteStyle.CtaTitle, fill) >= 4.5f ? RouteStyle.CtaTitle : Ink;
    }
}

// CS-007. Active season = one button on the permanent Pawn→King climb, overlaid
// not replaced. Ships years ahead; the date picks which colours wash over that
// climb. Active = date→season else default (Pawn).
internal static class QuiverSeasons
{
    // Easter has no fixed date; anonymous Gregorian computus.
    internal static DateOnly EasterSunday(int year)
    {
        // Every step is integer division and modulo, and the formula relies on that truncation.
        // Example: year 2024 gives month 3, day 31.
        int a = year % 19;
        int b = year / 100;
        int n = year % 100;
        int c = b / 4;
        int d = b % 4;
        int e = (b + 8) / 25;
        int f = (b - e + 1) / 3;
        int g = (19 * a + b - c - f + 15) % 30;
        int h = n / 4;
        int i = n % 4;
        int j = (32 + 2 * d + 2 * h - g - i) % 7;
        int k = (a + 11 * g + 22 * j) / 451;
        // Month is always 3 or 4. Day is 1-based because of the + 1.
        int month = (g + j - 7 * k + 114) / 31;
        int day = ((g + j - 7 * k + 114) % 31) + 1;
        return new DateOnly(year, month, day);
    }

    private static DateOnly StPatrickEnd(int year) => new DateOnly(year, 3, 18);

    internal static (DateOnly Start, DateOnly End) EasterWindow(int year)
    {
        var sunday = EasterSunday(year);
        var start = sunday.AddDays(-7);
        var minStart = StPatrickEnd(year).AddDays(1);
        // The Easter window opens 7 days before Sunday but never before the day after St. Patrick
        // ends. Easter 2008 fell on Mar 23, so start = Mar 16 is clamped to Mar 19. Easter 2024
        // fell on Mar 31, so start = Mar 24 is kept.
        var clamped = start < minStart ? minStart : start;
        // The window ends on Easter Monday, one day after Sunday. Bounds are inclusive in For.
        return (clamped, sunday.AddDays(1));
    }

    internal static (DateOnly Start, DateOnly End) ThanksgivingWeek(int year)
    {
        var nov1 = new DateOnly(year, 11, 1);
        // Counts the days from Nov 1 to the first Thursday (0 to 6). Adding 21 lands on the fourth
        // Thursday. If Nov 1 is a Friday, daysUntilThursday = (4 - 5 + 7) % 7 = 6, so Thursday is
        // Nov 28.
        var daysUntilThursday = (((int)DayOfWeek.Thursday - (int)nov1.DayOfWeek) + 7) % 7;
        var thursday = nov1.AddDays(daysUntilThursday + 21);
        // The window runs Monday to Sunday around Thanksgiving, 7 days inclusive.
        return (thursday.AddDays(-3), thursday.AddDays(3));
    }

    // Milestone-ladder art + haptic: knight → bishop → rook → king. `MilestoneIcon`
    // maps a rung index to its chess glyph (queen is the permanent 7/30-day pill,
    // not a rung). `PieceKind` names the `Haptics.Chess_<Kind>` PCM clip a rung
    // strums on claim.
    internal static string MilestoneIcon(int index) => MilestoneIcons[index];

    /// <summary>
    /// The bare "chess" glyph (the Default CellIcon) maps to "pawn". Any other name must start with
    /// "chess-", or the slice yields the wrong text.
    /// </summary>
    internal static string PieceKind(string glyphName) => glyphName == "chess" ? "pawn" : glyphName["chess-".Length..];

    private static readonly string[] MilestoneIcons = { "chess-knight", "chess-bishop", "chess-rook", "chess-king" };

    // King = the FINISH, not a destination (nothing sits past it). "Reached" =
    // the player is standing ON the final rung. `>= 30` / `>= 25` spellings
    // would strand anyone who claims a day before their first finish again.
    internal static bool KingReached(int totalDays)
    {
        // Milestones[^1].Item1 is the day count of the last rung, so KingReached stays true for
        // every total at or above it.
        return totalDays >= ArrowFlow.Core.DailyQuiver.Milestones[^1].Item1;
    }

    // Self-contained so it stays pure/testable (GetDaysRemaining rounds UP to
    // days; the season label wants an hour-precision countdown). Covers both
    // gates: the 20h cadence wait and the 12am first-claim wait for a new user.
    internal static string CountdownText(QuiverSeason season, long remainingMs)
    {
        // Zero or a negative remaining time means the wait is over but the next claim hasn't
        // registered yet.
        if (remainingMs <= 0)
            return "Next " + season.Unit + " soon";
        var ts = TimeSpan.FromMilliseconds(remainingMs);
        // TotalHours is truncated toward zero, so 5h59m reads "5h 59m" and never rounds up to 6h.
        var hours = (int)ts.TotalHours;
        // Under one hour, the minute count is clamped to at least 1, so 30 seconds left reads
        // "1m", not "0m".
        if (hours <= 0)
            return $"Next {season.Unit} in {System.Math.Max(1, ts.Minutes)}m"; // final hour: only the minutes approximation reads true
        return $"Next {season.Unit} in {hours}h {ts.Minutes}m";
    }

  // CS-009 stacking. The milestone fanfare outranks the seasonal sound on the
  // claim that lands on the final rung — the end-of-run default wins. An absent
  // sound asset falls back to the generic pop; the gameplay ping never waits on content.
  internal static string ClaimSfxFor(QuiverSeason season, int totalDaysAfterClaim, Func<string, bool> exists)
  {
    // The equality check matches only the claim that lands exactly on the last rung, not the
    // claims after it. The king sound is used only when its asset exists, and otherwise the
    // seasonal sound rules.
    if (totalDaysAfterClaim == ArrowFlow.Core.DailyQuiver.Milestones[^1].Item1 && exists(KingSfx))
      return KingSfx;
    if (!exists(season.ClaimSfx))
      return FallbackSfx;
    return season.ClaimSfx;
  }

  // Godot resource probe, separated so ClaimSfxFor stays Godot-free.
  internal static bool SfxFileExists(string name) =>
      ResourceLoader.Exists($"res://assets/sfx/{name}.mp3");

    private const string FlagPrefix = "--season=";

    internal const string FallbackSfx = "confetti-pop";

    // CS-009. The bundle carries no king audio, so a real crown tune must land
    // at assets/sfx/daily-claim-king.mp3 to earn the override.
    internal const string KingSfx = "daily-claim-king";

    // ONE label per climb across all three surfaces (nav row, day-7, day-30).
    internal const string RoyalClimbLabel = "Royal Climb";

    private static string _override;

    private static bool _resolved;

    // Resolved once per process (the gauge reads it per claim event). Debug-only;
    // an unknown value is one PushWarning, never a crash (CS-007/CS-008).
    internal static string Override
    {
        get
        {
            // The value is cached after the first read, including a null result. Changing launch
            // args later has no effect until SetOverrideForTest is called.
            if (!_resolved)
            {
                _override = ResolveOverride(OS.IsDebugBuild(), OS.GetCmdlineUserArgs());
                _resolved = true;
            }

            return _override;
        }
    }

    // Pure, for the headless test. User args only — engine-owned launch args are
    // stripped under --headless and would make this silently untestable.
    internal static string ResolveOverride(bool isDebugBuild, string[] args)
    {
        // Release builds always ignore the flag, so players can't force a season.
        if (!isDebugBuild)
            return null;
        foreach (var arg in args)
        {
            // Only the first --season= argument counts. A later one is never read, even if the
            // first is rejected.
            if (!arg.StartsWith(FlagPrefix, StringComparison.Ordinal))
                continue;
            var value = arg[FlagPrefix.Length..];
            // The pattern check comes first, so lookup only sees short lowercase ids. ById also
            // accepts "pawn" and "default", so either forces the default climb.
            if (NamePattern.IsMatch(value) && ById(value) != null)
                return value;
            // A bad value warns once and falls back to the date, with no exception.
            GD.PushWarning("QuiverSeasons: ignoring unknown --season value '" + value + "'");
            return null;
        }

        return null;
    }

    // Tests drive Active exhaustively through the same seam RouteSmoke uses.
    internal static void SetOverrideForTest(string id)
    {
        // This also marks the value as resolved, so real launch args are never read afterwards.
        // Passing null restores date-based selection.
        _override = id;
        _resolved = true;
    }

    private static readonly Regex NamePattern = new(@"^[a-z0-9_-]{1,16}$", RegexOptions.Compiled);

    internal static readonly QuiverSeason Default = new(
        Id: "pawn", Title: "Pawn to King", CardTitle: "Pawn to King", Subtitle: "One move a day. Climb to the King.",
        Unit: "move", CellIcon: "chess", BigIcon: "chess-queen", Day7Pill: "QUEEN",
        Accent: () => RouteStyle.AccentOrange, Accent2: () => RouteStyle.AccentOrange,    // the permanent climb is classic gold; PURPLE is reserved for seasonal/event overlays
        CardTop: () => RouteStyle.CardGoldTop, CardBottom: () => RouteStyle.CardGoldBottom,
        ClaimSfx: "daily-claim-pawn", Window: null, Royal: true);

    // Ships years ahead of its window (only the debug `--season=` override flips
    // it early). Anchors: Valentine Feb 1-15, St. Patrick Mar 10-18, Easter = 7 days
    // to Sunday + 1 day, Summer Jun 28-Jul 6, Halloween Oct 15-Nov 1, Thanksgiving
    // = Thursday ± 3 days, Winter Dec 10-Jan 2.
    internal static readonly QuiverSeason[] All =
    {
        new(Id: "valentine", Title: "Sweetheart Stash", CardTitle: "Sweethearts",
            Subtitle: "Collect one heart a day.", Unit: "heart",
            CellIcon: "heart", BigIcon: "heart", Day7Pill: "BIG HEART",
            Accent: () => RouteStyle.LockedPiece, Accent2: () => RouteStyle.AccentPurple,
            CardTop: () => RouteStyle.CardClayTop, CardBottom: () => RouteStyle.CardClayBottom,
            ClaimSfx: "daily-claim-valentine", Window: year => (new DateOnly(year, 2, 1), new DateOnly(year, 2, 15))),

        new(Id: "stpatrick", Title: "Lucky Clover Patch", CardTitle: "Lucky Clover",
            Subtitle: "Find one clover a day.", Unit: "clover",
            CellIcon: "clover", BigIcon: "clover", Day7Pill: "GOLDEN CLOVER",
            Accent: () => RouteStyle.GuidanceArrow, Accent2: () => RouteStyle.AccentPurple,
            CardTop: () => RouteStyle.CardMossTop, CardBottom: () => RouteStyle.CardMossBottom,
            ClaimSfx: "daily-claim-stpatrick", Window: year => (new DateOnly(year, 3, 10), StPatrickEnd(year))),

        new(Id: "easter", Title: "Easter Egg Hunt", CardTitle: "Egg Hunt",
            Subtitle: "Find one egg a day.", Unit: "egg",
            CellIcon: "egg", BigIcon: "egg", Day7Pill: "GOLDEN EGG",
            Accent: () => RouteStyle.AccentPurpleHighlight, Accent2: () => RouteStyle.AccentPurple,
            CardTop: () => RouteStyle.CardGoldTop, CardBottom: () => RouteStyle.CardGoldBottom,
            ClaimSfx: "daily-claim-easter", Window: EasterWindow),

        new(Id: "summer", Title: "Fireworks Show", CardTitle: "Fireworks",
            Subtitle: "Light one sparkler a day.", Unit: "sparkler",
            CellIcon: "sparkles", BigIcon: "sparkles", Day7Pill: "GRAND FINALE",
            Accent: () => RouteStyle.ShieldAegis, Accent2: () => RouteStyle.LockedPiece,
            CardTop: () => RouteStyle.CardRustTop, CardBottom: () => RouteStyle.CardRustBottom,
            ClaimSfx: "daily-claim-summer", Window: year => (new DateOnly(year, 6, 28), new DateOnly(year, 7, 6))),

        new(Id: "halloween", Title: "Pumpkin Patch", CardTitle: "Pumpkin Patch",
            Subtitle: "Pick one pumpkin a day.", Unit: "pumpkin",
            CellIcon: "pumpkin-scary", BigIcon: "pumpkin-scary", Day7Pill: "GREAT PUMPKIN",
            Accent: () => RouteStyle.AccentOrange, Accent2: () => RouteStyle.AccentPurple,
            CardTop: () => RouteStyle.CardRustTop, CardBottom: () => RouteStyle.CardRustBottom,
            ClaimSfx: "daily-claim-halloween", Window: year => (new DateOnly(year, 10, 15), new DateOnly(year, 11, 1))),

        new(Id: "thanksgiving", Title: "Harvest Table", CardTitle: "Harvest Table",
            Subtitle: "Gather one leaf a day.", Unit: "leaf",
            CellIcon: "leaf", BigIcon: "leaf", Day7Pill: "FEAST",
            Accent: () => RouteStyle.AccentOrange, Accent2: () => RouteStyle.TextGold,
            CardTop: () => RouteStyle.CardGoldTop, CardBottom: () => RouteStyle.CardGoldBottom,
            ClaimSfx: "daily-claim-thanksgiving", Window: ThanksgivingWeek),

        new(Id: "winter", Title: "Winter Wonderland", CardTitle: "Winter Wonder",
            Subtitle: "Open one gift a day.", Unit: "gift",
            CellIcon: "christmas-tree", BigIcon: "christmas-tree", Day7Pill: "BIG GIFT",
            Accent: () => RouteStyle.LockedPiece, Accent2: () => RouteStyle.GuidanceArrow,
            CardTop: () => RouteStyle.CardMossTop, CardBottom: () => RouteStyle.CardMossBottom,
            ClaimSfx: "daily-claim-winter", Window: year => (new DateOnly(year, 12, 10), new DateOnly(year + 1, 1, 2))),
    };

    internal static QuiverSeason Active
    {
        get
        {
            // A forced id goes through ById again. An id that isn't found falls through to the
            // date.
            var forced = Override != null ? ById(Override) : null;
            // DateTime.Now is local time, so a season flips at the device's local midnight.
            return forced ?? For(DateOnly.FromDateTime(DateTime.Now));
        }
    }

    internal static QuiverSeason For(DateOnly date)
    {
        // The first season in All whose window holds the date wins, so table order decides any
        // overlap. St. Patrick ends on the 18th and Easter is clamped to start after it, so those
        // two never overlap.
        foreach (var season in All)
        {
            // Checks this year's window and last year's, so a window that crosses New Year (winter
            // ends Jan 2 of year + 1) still matches on Jan 1 and Jan 2. The loop runs two years at
            // most, so no window may span more than one year boundary.
            for (var year = date.Year; year >= date.Year - 1; year--)
            {
                var (start, end) = season.Window(year);
                if (date >= start && date <= end)
                    return season;
            }
        }

        return Default;
    }

    internal static QuiverSeason ById(string id)
    {
        // "default" is an alias for the pawn climb, used only by the override.
        if (id == Default.Id || id == "default")
            return Default;
        foreach (var season in All)
        {
            if (season.Id == id)
                return season;
        }

        return null;
    }
}
