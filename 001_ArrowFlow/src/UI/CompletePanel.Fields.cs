/*
 * Holds the completion panel's per-instance state and its shared static tables. The instance
 * fields cover the confetti and coin-flight effects, the league, duel, status and stat-strip text,
 * and the coin counter. The static tables hold the tiered title phrases, the strip toasts, the
 * home countdown lines and the confetti layout. ExpandPair turns one ConfettiLayout entry into two
 * pieces by calling NewConfettiPiece with indices 0 and 1.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The compact completion panel: icon badges, a rounded card, a translated title,
/// star seal and CTA.</summary>
public partial class CompletePanel : Control
{
    /// <summary>GetTime stamp when the emphasized league row appeared, or +Inf while hidden.</summary>
    private double _leagueShownAt = double.PositiveInfinity;
    /// <summary>
    /// Seeded with 0, so this generator yields the same sequence on every run unless the field is
    /// replaced.
    /// </summary>
    private Random _rng = new(0);
    /// <summary>
    /// Starting with empty arrays rather than null lets loops over the pieces run zero times before
    /// any effect is built.
    /// </summary>
    private ConfettiPiece[] _confetti = Array.Empty<ConfettiPiece>();
    private CoinFlightPiece[] _coinFlights = Array.Empty<CoinFlightPiece>();
    internal String LeagueLine { get; private set; } = "";

    private String _duelOpponent = "";
    private String _duelKicker = "";
    internal String StatusLine { get; private set; } = "";
    /// Stat text drawn by the strip.
    private String _gScore = "";
    private String _gBest = "";
    private String _gBestSub = "";
    private String _gRounds = "";
    private String _sRounds = "";
    private String _sTime = "";
    private String _sTickets = "";
    /// <summary>
    /// Starts as "+0" while _coinShown starts at -1, so the shown count differs from any count of
    /// zero or more.
    /// </summary>
    private String _coinText = "+0";
    private int _coinShown = -1;
    /// Bold face with tabular figures ('tnum'), so counting numbers keep their width.
    private static readonly FontVariation CoinFont = new FontVariation {
        BaseFont = UiType.Bold,
        OpentypeFeatures = new Godot.Collections.Dictionary { [1953396077] = 1 },
    };
    /// <summary>Live opponent line on the duel panel; "" when hidden.</summary>
    private String _liveLine = "";
    private bool _focused = true;
    /// <summary>
    /// Starts at -1, a value below any real countdown; it is a distinct starting value for the home
    /// countdown.
    /// </summary>
    private double _homeLeft = -1;

    /// <summary>
    /// There are three tiers of ten phrases each. Every TitlePhrase pairs the displayed Text with
    /// an English gloss, which is the same string for the English entries.
    /// </summary>
    private static readonly TitlePhrase[] FlawlessTitles =
    {
        new TitlePhrase("Flawless!", "Flawless!"),
        new TitlePhrase("Perfect!", "Perfect!"),
        new TitlePhrase("Legend!", "Legend!"),
        new TitlePhrase("Amazing!", "Amazing!"),
        new TitlePhrase("Genial!", "Genius!"),
        new TitlePhrase("Perfekt!", "Perfect!"),
        new TitlePhrase("Perfetto!", "Perfect!"),
        new TitlePhrase("Fantastico!", "Fantastic!"),
        new TitlePhrase("Magnifique!", "Magnificent!"),
        new TitlePhrase("Parfait!", "Perfect!"),
    };

    private static readonly TitlePhrase[] GreatTitles =
    {
        new TitlePhrase("Great!", "Great!"),
        new TitlePhrase("Nice!", "Nice!"),
        new TitlePhrase("Crushed it!", "Crushed it!"),
        new TitlePhrase("Solid!", "Solid!"),
        new TitlePhrase("Klasse!", "Great!"),
        new TitlePhrase("Super!", "Super!"),
        new TitlePhrase("Bravo!", "Well done!"),
        new TitlePhrase("Ottimo!", "Excellent!"),
        new TitlePhrase("Formidable!", "Terrific!"),
        new TitlePhrase("Chouette!", "Cool!"),
    };

    private static readonly TitlePhrase[] CompleteTitles =
    {
        new TitlePhrase("Complete!", "Complete!"),
        new TitlePhrase("Done!", "Done!"),
        new TitlePhrase("Cleared!", "Cleared!"),
        new TitlePhrase("Finished!", "Finished!"),
        new TitlePhrase("Fertig!", "Done!"),
        new TitlePhrase("Geschafft!", "Made it!"),
        new TitlePhrase("Fatto!", "Done!"),
        new TitlePhrase("Finito!", "Finished!"),
        new TitlePhrase("Terminé!", "Done!"),
        new TitlePhrase("Voilà!", "There it is!"),
    };

    /// <summary>Authored one-shot success stings.</summary>
    internal static readonly string[] SuccessStings = { "confetti-pop", "success-wow" };

    /// <summary>
    /// The three toasts follow the order of the strip's three cells.
    /// </summary>
    internal static readonly string[] StripCellToasts =
    {
        "Accuracy · taps that weren't blocked",
        "Blocked taps · each costs a heart",
        "Hints used · each blocks 3★",
    };

    /// <summary>
    /// This is static, so textures cached under an (int, bool) key are shared by every
    /// CompletePanel instance.
    /// </summary>
    private static readonly Dictionary<(int, bool), Texture2D> StarTextures = new();

    /// <summary>
    /// Index n holds the line for a count of n, and index 0 is empty. The eleven entries cover
    /// counts from 0 to 10, so a count of 3 reads HomeLines[3], which is "Home in 3".
    /// </summary>
    private static readonly string[] HomeLines =
    {
        "", "Home in 1", "Home in 2", "Home in 3", "Home in 4", "Home in 5",
        "Home in 6", "Home in 7", "Home in 8", "Home in 9", "Home in 10",
    };

    /// <summary>
    /// This is black at 16% opacity, so it darkens whatever it covers without hiding it.
    /// </summary>
    private static readonly Color LossDim = new Color(0f, 0f, 0f, 0.16f);
    private static readonly Color LeftGrey = new Color(0.55f, 0.52f, 0.48f, 1f);

    /// <summary>
    /// Like StripCellToasts, these three entries follow the duel strip's cell order.
    /// </summary>
    internal static readonly string[] DuelStripToasts =
    {
        "Rounds you won in this duel",
        "Your time over every round",
        "Tickets left · a duel costs 1",
    };

    /// <summary>
    /// Each spec becomes exactly two pieces, with indices 0 and 1, so the 19 ConfettiLayout entries
    /// give 38 pieces when all are expanded.
    /// </summary>
    private IEnumerable<ConfettiPiece> ExpandPair((float baseX, float y, float rotDeg, Color color, bool inFront) spec) =>
        new[] { NewConfettiPiece(spec, 0), NewConfettiPiece(spec, 1) };

    /// <summary>Confetti layout: base x, launch height, rotation, colour and depth; each entry
    /// expands to a pair of pieces.</summary>
    private static readonly (float baseX, float y, float rotDeg, Color color, bool inFront)[] ConfettiLayout =
    {
        (15, 8, 20, RouteStyle.Droplet, false), (-30, 7, 18, RouteStyle.AccentPurple, false),
        (40, 8, 20, RouteStyle.StarShadow, false), (-10, 7, 16, RouteStyle.LockedPiece, false),
        (60, 6, 16, RouteStyle.AccentOrange, false), (-45, 8, 18, RouteStyle.Droplet, false),
        (25, 7, 16, RouteStyle.AccentPurple, false), (15, 7, 18, RouteStyle.StarShadow, false),
        (-20, 6, 14, RouteStyle.LockedPiece, false), (35, 7, 16, RouteStyle.AccentOrange, false),
        (10, 7, 16, RouteStyle.AccentPurple, false), (-25, 6, 14, RouteStyle.StarShadow, false),
        (50, 8, 18, RouteStyle.Droplet, false), (-40, 6, 15, RouteStyle.AccentOrange, false),
        (-15, 6, 14, RouteStyle.AccentPurple, false), (25, 6, 13, RouteStyle.StarShadow, true),
        (-30, 5, 12, RouteStyle.Droplet, true), (40, 6, 13, RouteStyle.AccentPurple, true),
        (-20, 5, 12, RouteStyle.LockedPiece, true),
    };

    /// <summary>
    /// Text is what is shown and English is its gloss. As a record struct, two phrases with equal
    /// strings compare equal.
    /// </summary>
    private readonly record struct TitlePhrase(String Text, String English);

    /// <summary>
    /// NewBest flags a new best time, and Best carries the text that goes with it.
    /// </summary>
    internal readonly record struct TimeCue(bool NewBest, String Best);

    /// <summary>
    /// Fields marked required must be set in the object initializer. Vx and Vy are not required, so
    /// they start at 0.
    /// </summary>
    private sealed class ConfettiPiece
    {
        /// <summary>
        /// BaseX, Y and RotDeg come from a layout entry. The other required fields are set per
        /// piece.
        /// </summary>
        public required float BaseX;
        public required float Y;
        public required float RotDeg;
        public float Vx;
        public float Vy;
        public required float W;
        public required float H;
        public required Color Color;
        public required bool InFront;
        public required float FallSpeed;
        public required float SwayAmp;
        public required float SwayFreq;
        public required float Phase;
        public required float RotSpeed;
    }

    /// <summary>
    /// Start, Control, End, StartTime and Duration must be set on creation. Launched and Landed
    /// start false.
    /// </summary>
    private sealed class CoinFlightPiece
    {
        public required Vector2 Start;
        public required Vector2 Control;
        public required Vector2 End;
        public required float StartTime;
        public required float Duration;
        /// <summary>
        /// These two flags track a flight's progress as separate booleans, so each can be checked
        /// on its own.
        /// </summary>
        public bool Launched;
        public bool Landed;
    }
}
