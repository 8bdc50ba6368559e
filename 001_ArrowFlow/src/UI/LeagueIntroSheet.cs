using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The bronze league intro sheet: header, plainspoken rules and a
/// placeholder-or-live top 4. Its single CTA ("Keep Climbing") dismisses and
/// hands off to whatever "Play now" was tapped behind it. One-shot via
/// TipsQueue ("bronze-league"). The fetch rides the existing get_league RPC,
/// read-only, and any failure leaves the standings placeholders shown. The
/// body lives in <see cref="LeagueIntroBody"/>.
/// </summary>
[ScriptPath("res://src/UI/LeagueIntroSheet.cs")]
public partial class LeagueIntroSheet : BottomDrawer
{
    internal const string Title = "Bronze League";
    internal const string Subtitle = "A weekly race against real players. Top 10 win coins.";
    internal const string CtaLabel = "Keep Climbing";
    internal const string GotItLabel = "Got it";
    internal const string NewWeekPrefix = "New week in ";
    internal const int TeaserRows = 4;
    // Height of the "Got it" row under the CTA.
    private const float UnderAction = 76f;
    // Bob of the You row.
    private const float LiftPx = 4f;
    private const double LiftCycleSec = 4.0;
    private const double DemoCycleSec = 2.6;

    // Test seams: stub the fetch and the clock.
    internal static Func<Action<NakamaResponse>, bool>? LeagueSenderForTest;
    internal static Func<DateTime>? ClockForTest;

    internal static readonly string Points = $"Hardcore clears only. Every gold arrow you clear is +{10} league points.";
    internal static readonly string PromoteLine = $"Top {20}% move up to {LeagueTierInfo.DisplayName(LeagueTier.Silver)}";

    /// <summary>
    /// Placeholder scores with name lengths. Their count also sets how many live rows are needed
    /// before the placeholders are swapped out.
    /// </summary>
    private static readonly (long Score, int Len)[] Placeholders = new[]
    {
        (420L, 9), (380L, 7), (310L, 11), (260L, 8),
    };

    private readonly Action? _onPlay;
    private ScrollContainer _scroll = null!;
    private LeagueIntroBody _body = null!;
    private Button _gotIt = null!;
    private DateTime _cycleEnd;
    // The footer is checked once a second; the countdown string rebuilds
    // only when the minute moves.
    private double _clockAccum;
    private long _countdownMinute = long.MinValue;
    private double _time;

    private LeagueIntroSheet(Action? onPlay) => _onPlay = onPlay;
    public LeagueIntroSheet() : this(null) { }

    private static DateTime Now => ClockForTest?.Invoke() ?? DateTime.UtcNow;

    /// <summary>
    /// Opens the sheet on <paramref name="host"/> unless a live one is already
    /// there, in which case it returns null.
    /// </summary>
    internal static LeagueIntroSheet? Open(Node host, Action onPlay = null)
    {
        // A sheet already queued for deletion does not block a new one, so the sheet can be
        // reopened while the old one is still being freed.
        foreach (var child in host.GetChildren())
            if (child is LeagueIntroSheet live && !live.IsQueuedForDeletion()) return null;
        var sheet = new LeagueIntroSheet(onPlay);
        host.AddChild(sheet);
        return sheet;
    }

    /// <summary>The You row text.</summary>
    internal static string YouLine(int highestCleared)
    {
        // Counts down to level 10. With 7 cleared this gives "You · 3 clears away", and at 10 or
        // more it gives just "You".
        int away = 10 - highestCleared;
        return away > 0 ? $"You · {away} {(away == 1 ? "clear" : "clears")} away" : "You";
    }

    /// <summary>
    /// Countdown format. Days and hours only from one whole day left.
    /// </summary>
    internal static string CountdownText(TimeSpan remaining)
    {
        // From 1d 2h 5m up, days are shown. Under an hour the text is minutes only, clamped to at
        // least 1, so 30 seconds left reads "1m".
        if (remaining.TotalDays >= 1d)
            return $"{remaining.Days}d {remaining.Hours}h {remaining.Minutes:00}m";
        return remaining.TotalHours >= 1d
            ? $"{remaining.Hours}h {remaining.Minutes:00}m"
            : $"{Math.Max(1, remaining.Minutes)}m"; // never shows 0m

    }

    protected override string ActionLabel => CtaLabel; // the only action
    protected override string ActionName => "KeepClimbingBtn";
    protected override float UnderActionHeight => UnderAction;

    // Test reads of the rendered strings.
    internal string SubtitleText => Subtitle;
    internal string PointsText => Points;
    internal string CtaText => ActionLabel;
    internal string GotItText => _gotIt.Text;
    internal string YouText => _body.You.Text;
    internal string FooterLeft => _body.FooterLeft;
    internal string FooterRight => _body.FooterRight;
    internal IReadOnlyList<string> PrizeTexts => _body.Prizes;
    internal IReadOnlyList<string> ScoreTexts => _body.Scores;
    internal bool ShowsPlaceholders => _body.Placeholder;
    internal IReadOnlyList<string> DrawnTexts => _body.DrawnTexts();
    internal float YouLift => LeagueIntroBody.YouTop - _body.You.Position.Y; // test seam
    internal float DemoPhase => _body.Demo.Phase;
    internal Rect2 ScrollRect => new(_scroll.Position, _scroll.Size);
    internal float BodyHeight => _body.Size.Y; // golden seam (test reads post-layout)

    /// <summary>Presses the lone CTA.</summary>
    internal void PressActionForTest() => OnAction();
    /// <summary>Presses "Got it".</summary>
    internal void PressGotItForTest() => _gotIt.EmitSignal(BaseButton.SignalName.Pressed);

    protected override void BuildContent()
    {
        Name = nameof(LeagueIntroSheet);
        // The tip is marked seen as soon as the sheet is built, not when it is dismissed, so
        // closing it early still counts as seen.
        TipsQueue.MarkSeen("bronze-league");

        _scroll = new ScrollContainer { Name = "LeagueIntroScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        _body = new LeagueIntroBody { Name = "Body" };
        _scroll.AddChild(_body);
        AddChild(_scroll);
        DragScroll = _scroll;

        _gotIt = new Button { Name = "GotItBtn", Text = GotItLabel, Flat = true };
        var flat = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            _gotIt.AddThemeStyleboxOverride(state, flat);
        _gotIt.AddThemeFontOverride("font", UiType.SemiBold);
        _gotIt.AddThemeFontSizeOverride("font_size", UiType.Body);
        foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            _gotIt.AddThemeColorOverride(state, RouteStyle.TitleWarm);
        // Dismiss only, and never after a swipe.
        _gotIt.Pressed += () => { if (!PressWasSwipe) Dismiss(); };
        AddChild(_gotIt);

        _body.You.Text = YouLine(Progress.Instance.HighestClearedLevel);
        ShowPlaceholders();
        // The cycle end is computed locally first so the footer has a value before the RPC
        // answers, and a later reply can overwrite it.
        _cycleEnd = LeagueProgress.NextCycleEndUtc(Now); // immediate: the footer paints before the fetch returns
        UpdateFooter(force: true);
        ApplyLayout();
        RequestBoard();
    }

    private void ShowPlaceholders()
    {
        var rows = new (long Rank, long Score, int Len)[Placeholders.Length];
        for (int i = 0; i < rows.Length; i++) rows[i] = (i + 1, Placeholders[i].Score, Placeholders[i].Len);
        _body.SetRows(rows, placeholder: true);
    }

    private void RequestBoard()
    {
        var sender = LeagueSenderForTest ?? (done => NetworkService.Instance.TryRpc("get_league", "{}", done));
        sender(OnBoard);
    }

    private void OnBoard(NakamaResponse response)
    {
        // The reply can arrive after the sheet has been freed or dismissed. In either case, and on
        // any failed call, the placeholder rows and the local cycle end stay as they are.
        if (!GodotObject.IsInstanceValid(this) || Dismissed || !response.Ok) return; // stay on the placeholders
        var board = LiveLeague.Parse(response.Body);
        if (board == null) return;
        // A default end time means the reply had none, so the locally computed cycle end is kept.
        if (board.CycleEndUtc != default)
        {
            _cycleEnd = board.CycleEndUtc;
            UpdateFooter(force: true);
        }
        // The cycle end from the reply is applied first, so a player outside Bronze still gets the
        // server countdown while the rows stay placeholders.
        if (board.Tier != LeagueTier.Bronze) return; // a promoted player keeps the placeholder strip
        var rows = new List<(long Rank, long Score, int Len)>(Placeholders.Length);
        foreach (var entry in board.Records)
        {
            // The player's own record and unranked entries (rank below 1) are skipped, so the You
            // row is never counted among the four rivals.
            if (entry.IsPlayer || entry.Rank < 1) continue;
            rows.Add((entry.Rank, entry.Score, entry.Name.Length));
            if (rows.Count == Placeholders.Length) break;
        }
        // Live rows replace the placeholders only when a full set of four is found. A shorter
        // board leaves all four placeholders in place.
        if (rows.Count == Placeholders.Length) _body.SetRows(rows.ToArray(), placeholder: false);
    }

    private void UpdateFooter(bool force)
    {
        var remaining = _cycleEnd - Now;
        // Time left is floored to whole minutes, with -1 for a cycle end that is past or exactly
        // now. With 90.5 minutes left the value is 90, so the footer text is rebuilt only when
        // this number changes.
        long minute = remaining <= TimeSpan.Zero ? -1 : (long)remaining.TotalMinutes;
        if (!force && minute == _countdownMinute) return;
        _countdownMinute = minute;
        // Past the cycle end the countdown text is left empty.
        _body.SetFooter(minute < 0 ? "" : CountdownText(remaining), PromoteLine);
    }

    protected override void ApplyLayout() =>
        _scroll.Size = ScrollSize(_scroll, ContentHeight);

    protected override void MoveContent(float top)
    {
        _scroll.Position = new Vector2(40f, top + 48f);
        _gotIt.Position = new Vector2(40f, top + ActionTop + 88f);
        _gotIt.Size = new Vector2(ContentWidth, UnderAction);
    }

    protected override void OnAction()
    {
        if (Dismissed) return; // double-fire guard
        Dismiss();
        // The sheet is dismissed before the play handoff, so a second press meets the Dismissed
        // guard and play starts only once.
        _onPlay?.Invoke(); // same semantics as the trigger card's "Play now"
    }

    protected override void OnFrame(double delta)
    {
        if (!IsVisibleInTree()) return;
        _clockAccum += delta;
        // The accumulator is reset to zero rather than reduced by one second, so the checks drift
        // a little later than real seconds. Only the minute boundary matters here.
        if (_clockAccum >= 1d) { _clockAccum = 0d; UpdateFooter(force: false); }
        // With reduced motion the You row stays at its resting position and the demo phase is
        // frozen, while the countdown keeps running.
        if (MotionSettings.ReducedMotion) return;
        _time += delta;
        float t = (float)((_time % LiftCycleSec) / LiftCycleSec);
        // Raised cosine from 0 to 1 and back to 0 over one cycle. The row starts at rest, peaks
        // LiftPx higher at 2 seconds, and is back at rest by 4 seconds.
        float wave = 0.5f - 0.5f * Mathf.Cos(t * Mathf.Tau);
        _body.You.Position = new Vector2(0, LeagueIntroBody.YouTop - LiftPx * wave);
        _body.Demo.Phase = (float)(_time % DemoCycleSec / DemoCycleSec);
        _body.Demo.QueueRedraw();
    }
}
