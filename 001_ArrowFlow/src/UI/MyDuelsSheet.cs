/*
 * Lists the player's stored Arena duels in a bottom sheet, fetches each duel's current state from
 * the server and draws the rows on custom canvases. BuildContent makes one transparent button per
 * stored duel, plus a cancel button for duels the player created, then lays out and starts one GET
 * per row. Each response fills in its row, or drops the row when the server reports it not found,
 * and then re-runs the layout. LayoutRows picks and orders the visible rows through Select, places
 * the buttons over the rows DrawRows paints, and puts a "Show older" control after the capped
 * finished duels. A finished or expired duel opens a stats sheet on top, which blocks dismissal
 * and other presses until it closes; any other loaded duel closes this sheet and goes to the pick
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// The user's duels over every Arena, shown in a bottom sheet.
internal sealed partial class MyDuelsSheet : BottomDrawer
{
    internal const string Title = "My Duels";
    internal const string DoneLabel = "Done";
    internal const string EmptyText = "No duels yet. Challenge a friend.";
    /// Told at zero shown rows when a GET failed, not only when the server answered empty.
    internal const string UnreachableText = "Couldn't reach the Arena. Try again soon.";
    internal const string StillLoadingText = "Still loading that duel — try again";
    internal const float RowHeight = 132f;
    internal const float RowGap = 16f;
    internal const float HeadHeight = 92f;
    /// <summary>
    /// Baseline y, inside the head canvas, of the empty or unreachable note.
    /// </summary>
    private const float NoteBaseline = 132f;
    /// <summary>
    /// Keep expired duels listed for 21600 seconds (six hours) past their expiry; Keep drops them
    /// after that.
    /// </summary>
    internal const long ExpiredKeepSec = 21600L;
    /// <summary>
    /// Cap on completed (rank 3) duels listed before the "Show older" control takes the rest.
    /// </summary>
    internal const int FinishedShown = 30;
    internal const float OlderRowHeight = 56f;
    internal const string CancelLabel = "Cancel";
    internal const string CancellingLabel = "Cancelling…";
    internal const string RefundedText = "Expired · ticket refunded";
    private const float RowPad = 24f;
    private const float RowAvatar = 60f;
    /// <summary>
    /// Width of the right-hand pill column, which is also taken away from the row's text width.
    /// </summary>
    private const float RowRightW = 132f;
    private const float RowTextGap = 16f;
    private const float RowFlagH = 22f;
    private static readonly Color WinGreen = new Color("#6E9B4A");
    private static readonly Color WinGreenLight = new Color("#4F7A2E");
    /// <summary>
    /// Called after Dismiss with the row the player chose, only for loaded duels that are neither
    /// complete nor expired.
    /// </summary>
    private readonly Action<MyDuelsRow> _onPick;
    private MyDuelsCanvas _head;
    private ScrollContainer _scroll;
    private MyDuelsCanvas _list;
    private DuelStatsSheet _stats;
    /// <summary>
    /// Set once by the older button and never cleared by this sheet, so every finished duel stays
    /// listed afterwards.
    /// </summary>
    private bool _showOlder;
    /// <summary>
    /// Finished rows past FinishedShown that are hidden; zero once _showOlder is set.
    /// </summary>
    private int _olderHidden;
    /// <summary>
    /// Slot before which the older button sits: the number of shown rows ranked 3 or lower.
    /// </summary>
    private int _olderIndex;
    private Button _olderBtn;
    /// <summary>
    /// Every row, including loading and unreachable ones; _shown is the filtered, ordered subset
    /// that LayoutRows and DrawRows walk with the same slot numbering.
    /// </summary>
    private List<MyDuelsRow> _rows = new List<MyDuelsRow>();
    private List<MyDuelsRow> _shown = new List<MyDuelsRow>();

    internal enum ChipKind
    {
        Neutral = 0,
        Win = 1,
        Loss = 2,
    }

    internal MyDuelsSheet(Action<MyDuelsRow> onPick) { _onPick = onPick; }

    protected override string ActionLabel => DoneLabel;
    protected override string ActionName => "DoneBtn";

    /// <summary>
    /// A stats sheet counts as open only while it is valid, not queued for deletion and not
    /// closing, so a sheet that is closing no longer blocks input.
    /// </summary>
    private bool StatsOpen => _stats != null && GodotObject.IsInstanceValid(_stats)
        && !_stats.IsQueuedForDeletion() && !_stats.IsClosing;

    /// <summary>
    /// Keeps the base drawer from dismissing underneath an open stats sheet.
    /// </summary>
    protected override bool CanDismiss => !StatsOpen;

    protected override void BuildContent()
    {
        Name = nameof(MyDuelsSheet);

        _head = new MyDuelsCanvas(DrawHead) { Name = "Head" };
        AddChild(_head);

        _scroll = new ScrollContainer
        {
            Name = "DuelsScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto
        };
        _list = new MyDuelsCanvas(DrawRows) { Name = "Duels" };
        _scroll.AddChild(_list);
        AddChild(_scroll);
        // Hands the scroll container to the base drawer as its drag-scroll target.
        DragScroll = _scroll;

        // Only the exact role "creator" marks a row as created by the player; any other role
        // counts as the opponent's side.
        _rows = ArenaDuelStore.All
            .Select(e => new MyDuelsRow { DuelId = e.DuelId, Code = e.Code, IsCreator = e.Role == "creator" })
            .ToList();
        foreach (var row in _rows)
        {
            // Buttons are invisible hit areas; everything visible comes from DrawRows.
            row.Button = MakeButton(row);
            _list.AddChild(row.Button);
        }
        // Cancel buttons are added after all row buttons, so as later siblings they sit above the
        // row buttons they overlap and receive the press first.
        foreach (var row in _rows.Where(r => r.IsCreator))
        {
            row.CancelButton = MakeButton(CancelLabel + row.DuelId, () => OnCancelPressed(row));
            _list.AddChild(row.CancelButton);
        }
        _olderBtn = MakeButton("ShowOlderBtn", OnOlderPressed);
        _list.AddChild(_olderBtn);

        // Laid out before any response arrives: rows with no duel yet rank 5 and pass Keep, so
        // they show at the bottom as loading.
        LayoutRows();
        ApplyLayout();
        // Walks a copy because a response handled during the loop may remove its row from _rows.
        foreach (var row in _rows.ToList())
            Refresh(row);
    }

    protected override void OnAction() => Dismiss();

    private Button MakeButton(MyDuelsRow row) => MakeButton($"Duel{row.DuelId}", () => OnRowPressed(row));

    private static Button MakeButton(string name, Action onPressed)
    {
        // Pass lets the scroll container still see the input, so drags over a row can scroll the
        // list.
        var b = new Button { Name = name, MouseFilter = Control.MouseFilterEnum.Pass };
        // One empty style box for normal, hover, pressed and focus, so the button never paints
        // over the canvas.
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            b.AddThemeStyleboxOverride(state, empty);
        b.Pressed += onPressed;
        return b;
    }

    private void OnRowPressed(MyDuelsRow row)
    {
        // Ignores presses after dismissal, presses that ended a swipe, and presses made while the
        // stats sheet is up.
        if (Dismissed || PressWasSwipe || StatsOpen) return;
        if (row.Duel == null)
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            InfoToast.Show(StillLoadingText);
            return;
        }
        var status = ArenaDuelStatusParser.Parse(row.Duel.Status);
        // Finished or expired duels open their stats as a child sheet and leave this sheet open.
        if (status is ArenaDuelStatus.Complete or ArenaDuelStatus.Expired)
        {
            AudioManager.Instance?.PlaySfx("ui_open");
            _stats = new DuelStatsSheet(row);
            AddChild(_stats);
            return;
        }
        // Dismisses first, then hands the row on.
        Dismiss();
        _onPick(row);
    }

    private void Refresh(MyDuelsRow row)
    {
        // GetDuel returning false means no request was started, so the row finishes loading at
        // once and, having no duel, becomes unreachable.
        if (!ArenaDuels.GetDuel(row.DuelId, response =>
        {
            // The response can arrive after the sheet was freed or the row removed; it is then
            // dropped.
            if (!GodotObject.IsInstanceValid(this) || !_rows.Contains(row)) return;
            var body = response.Ok ? ArenaDuels.ParseDuel(response.Body) : null;
            if (body != null)
            {
                // Only an OK response is parsed; otherwise Duel keeps whatever it held, so a row
                // that already had data does not become unreachable.
                row.Duel = body;
            }
            else if (response.Failure == NakamaFailure.NotFound)
            {
                // A not-found duel is forgotten from the store and removed from the list instead
                // of being shown as unreachable.
                ArenaDuelStore.Forget(row.DuelId);
                _rows.Remove(row);
                row.Button?.QueueFree();
                LayoutRows();
                return;
            }
            // Any other failure leaves Duel null, so EndLoad marks the row unreachable and Ordered
            // filters it out.
            EndLoad(row);
            LayoutRows();
        })) { EndLoad(row); LayoutRows(); }
    }

    /// Nothing in flight and nothing known → the Arena couldn't be reached.
    private static void EndLoad(MyDuelsRow row)
    {
        row.Loading = false;
        row.Unreachable = row.Duel == null;
    }

    /// <summary>
    /// Walks the ordered rows and counts completed ones; unless showOlder is set, completed rows
    /// after the 30th are skipped. Example: 35 completed duels show the first 30 by newest expiry,
    /// and expired rows that follow are still added, because the counter only moves for rank 3.
    /// </summary>
    internal static List<MyDuelsRow> Select(IEnumerable<MyDuelsRow> rows, long nowSeconds, bool showOlder = false)
    {
        var shown = new List<MyDuelsRow>();
        int finished = 0;
        foreach (var row in Ordered(rows, nowSeconds))
        {
            if (!showOlder && Rank(row) == 3 && ++finished > FinishedShown) continue;
            shown.Add(row);
        }
        return shown;
    }

    /// <summary>
    /// Hidden completed rows, never negative: 35 completed gives 35 − 30 = 5, and 12 gives 0.
    /// </summary>
    internal static int OlderCount(IEnumerable<MyDuelsRow> rows, long nowSeconds) =>
        Math.Max(0, Ordered(rows, nowSeconds).Count(r => Rank(r) == 3) - FinishedShown);

    /// <summary>
    /// Drops unreachable rows and stale expired ones, sorts by Rank, then orders completed and
    /// expired rows by ExpiresAt, newest first; other ranks tie at zero and keep store order, since
    /// OrderBy is stable. Ranks 3 and 4 need a loaded duel, so Duel is not null there.
    /// </summary>
    private static IEnumerable<MyDuelsRow> Ordered(IEnumerable<MyDuelsRow> rows, long nowSeconds) =>
        rows.Where(r => !r.Unreachable && Keep(r, nowSeconds))
            .OrderBy(r => Rank(r))
            .ThenBy(r => Rank(r) is 3 or 4 ? -r.Duel.ExpiresAt : 0L);

    /// <summary>
    /// Keeps a row unless it is expired with a known expiry more than ExpiredKeepSec ago: with
    /// expiry E, now = E + 21600 is kept and E + 21601 is dropped.
    /// </summary>
    private static bool Keep(MyDuelsRow row, long nowSeconds)
    {
        var duel = row.Duel;
        return duel == null || duel.ExpiresAt <= 0L
            || ArenaDuelStatusParser.Parse(duel.Status) != ArenaDuelStatus.Expired
            || nowSeconds - duel.ExpiresAt <= ExpiredKeepSec;
    }

    /// <summary>
    /// Sort key: 0 active with a round the player hasn't submitted, 1 active with every round
    /// submitted, 2 open, 3 complete, 4 expired or any other status, 5 not loaded.
    /// </summary>
    private static int Rank(MyDuelsRow row)
    {
        var duel = row.Duel;
        if (duel == null) return 5;
        switch (ArenaDuelStatusParser.Parse(duel.Status))
        {
            case ArenaDuelStatus.Active:
                return HasUnplayedRound(duel) ? 0 : 1;
            case ArenaDuelStatus.WaitingForOpponent:
                return 2;
            case ArenaDuelStatus.Complete:
                return 3;
            default:
                return 4;
        }
    }

    private string OlderText => $"Show older ({_olderHidden})";

    /// <summary>
    /// Slot y is slot × 148, plus 56 + 16 = 72 for slots at or after the older button while it
    /// shows. Example: with _olderIndex 30, the button sits at 4440 and slot 30 starts at 4512.
    /// </summary>
    private float RowTop(int slot) =>
        slot * (RowHeight + RowGap) + (_olderHidden > 0 && slot >= _olderIndex ? OlderRowHeight + RowGap : 0f);

    private void OnOlderPressed()
    {
        if (Dismissed || PressWasSwipe || StatsOpen) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        // Showing older makes Select keep every finished row and OlderCount unused, so the button
        // hides on relayout.
        _showOlder = true;
        LayoutRows();
    }

    private void LayoutRows()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _shown = Select(_rows, now, _showOlder);
        _olderHidden = _showOlder ? 0 : OlderCount(_rows, now);
        // Finished rows are the last to rank 3 or lower, so this count is the slot right after the
        // last finished row shown; expired and loading rows come below the button.
        _olderIndex = _shown.Count(r => Rank(r) <= 3);
        // Hides everything first, so rows that dropped out of _shown and cancel buttons of rows no
        // longer cancellable stay hidden.
        foreach (var row in _rows)
        {
            if (row.Button != null) row.Button.Visible = false;
            if (row.CancelButton != null) row.CancelButton.Visible = false;
        }
        int slot = 0;
        foreach (var row in _shown)
        {
            if (row.Button == null) continue;
            var pos = new Vector2(0f, RowTop(slot));
            row.Button.Visible = true;
            row.Button.Position = pos;
            row.Button.Size = new Vector2(ContentWidth, RowHeight);
            // The cancel button is shown only over cancellable rows, at the same rect DrawRow
            // paints the cancel pill in.
            if (row.CancelButton != null && Cancellable(row))
            {
                var pill = CancelPillRect(new Rect2(pos, new Vector2(ContentWidth, RowHeight)));
                row.CancelButton.Visible = true;
                row.CancelButton.Position = pill.Position;
                row.CancelButton.Size = pill.Size;
            }
            slot++;
        }
        _olderBtn.Visible = _olderHidden > 0;
        // Placed where the slot at _olderIndex would start without the shift; RowTop pushes that
        // slot and later ones below it.
        _olderBtn.Position = new Vector2(0f, _olderIndex * (RowHeight + RowGap));
        _olderBtn.Size = new Vector2(ContentWidth, OlderRowHeight);
        // List height is the bottom of the last row, or zero with none; for 3 rows and no button,
        // 2 × 148 + 132 = 428.
        float y = slot == 0 ? 0f : RowTop(slot - 1) + RowHeight;
        if (_olderHidden > 0)
            y = Mathf.Max(y, _olderBtn.Position.Y + OlderRowHeight);
        // The minimum size sets how far the scroll container can scroll.
        _list.CustomMinimumSize = new Vector2(ContentWidth, y);
        _list.QueueRedraw();
        _head.QueueRedraw();
    }

    internal static bool Cancellable(MyDuelsRow row)
    {
        // Only the creator's own duels still waiting for an opponent can be cancelled.
        if (!row.IsCreator || row.Duel == null) return false;
        return ArenaDuelStatusParser.Parse(row.Duel.Status) == ArenaDuelStatus.WaitingForOpponent;
    }

    /// <summary>
    /// Right-column pill at 74 below the row top, 34 high: the same rect as the lower pill in
    /// DrawRow and the cancel hit area.
    /// </summary>
    private static Rect2 CancelPillRect(Rect2 row) =>
        new Rect2(row.End.X - RowPad - RowRightW, row.Position.Y + 74f, RowRightW, 34f);

    private void OnCancelPressed(MyDuelsRow row)
    {
        // The Cancelling check stops a second request while one is in flight.
        if (Dismissed || PressWasSwipe || StatsOpen || row.Cancelling || !Cancellable(row)) return;
        AudioManager.Instance?.PlaySfx("ui_open");
        // While set, DrawRow labels the pill "Cancelling…" until a response or send failure clears
        // it.
        row.Cancelling = true;
        _list.QueueRedraw();
        // CancelDuel returning false means nothing was sent, so the flag resets and the failure
        // toast shows at once.
        if (!ArenaDuels.CancelDuel(row.DuelId, response =>
        {
            // Cleared before the validity check, so the row's flag resets even if the sheet is
            // gone.
            row.Cancelling = false;
            if (!GodotObject.IsInstanceValid(this) || !_rows.Contains(row)) return;
            var body = response.Ok ? ArenaDuels.ParseDuel(response.Body) : null;
            if (body != null)
            {
                // The returned duel replaces the row's data, and the relayout hides the cancel
                // button once the duel is no longer waiting.
                row.Duel = body;
                InfoToast.Show("Duel cancelled · ticket back");
            }
            else
            {
                InfoToast.Show("Couldn't cancel · see My Duels");
            }
            LayoutRows();
        }))
        {
            row.Cancelling = false;
            InfoToast.Show("Couldn't cancel · see My Duels");
            _list.QueueRedraw();
        }
    }

    protected override void ApplyLayout()
    {
        _head.Size = new Vector2(ContentWidth, HeadHeight);
        // The scroll area takes the content height left under the head, clamped at zero.
        _scroll.Size = ScrollSize(_scroll, Mathf.Max(0f, ContentHeight - HeadHeight));
    }

    protected override void MoveContent(float top)
    {
        // Head and scroll share a 40 inset; the scroll starts right under the head.
        _head.Position = new Vector2(40f, top + 48f);
        _scroll.Position = new Vector2(40f, top + 48f + HeadHeight);
    }

    /// <summary>
    /// Status line from the player's side: for a creator with 2 wins to 1 and a creator win, "You
    /// won 2–1"; a winner that parses to neither side reads as a draw.
    /// </summary>
    internal static string StatusText(MyDuelsRow row)
    {
        var duel = row.Duel;
        if (duel == null) return "Loading…";
        switch (ArenaDuelStatusParser.Parse(duel.Status))
        {
            case ArenaDuelStatus.WaitingForOpponent:
                return "Waiting for someone to join";
            case ArenaDuelStatus.Complete:
                int mine = row.IsCreator ? duel.CreatorWins : duel.OpponentWins;
                int theirs = row.IsCreator ? duel.OpponentWins : duel.CreatorWins;
                bool? won = ArenaWinnerParser.ParseDuelWinner(duel.Winner, row.IsCreator);
                return won == true ? $"You won {mine}–{theirs}"
                    : won == false ? $"Duel lost {mine}–{theirs}" : $"Draw {mine}–{theirs}";
            case ArenaDuelStatus.Expired:
                return "Expired";
            default:
                // Active and any other status fall here: "Your turn" while any round lacks the
                // player's submission.
                bool unplayed = duel.Rounds != null && duel.Rounds.Any(r => !r.YouSubmitted);
                return unplayed ? "Your turn" : "Waiting for opponent";
        }
    }

    private static bool HasUnplayedRound(ArenaDuelBody duel) =>
        duel.Rounds != null && duel.Rounds.Any(r => !r.YouSubmitted);

    private static string Subline(MyDuelsRow row, ArenaDuelStatus status)
    {
        // Parts are joined with " · ", for example "Code … · Best of 3 · Expires in 5h".
        var parts = new List<string> { "Code " + row.Code };
        var duel = row.Duel;
        if (duel != null)
        {
            // A refund note replaces both the best-of part and the time part.
            bool refunded = TicketRefunded(row);
            if (refunded)
                parts.Add(RefundedText);
            else if (duel.BestOf > 0)
                parts.Add($"Best of {duel.BestOf}");
            if (!refunded)
            {
                string time = TimeText(status, duel.ExpiresAt, DateTimeOffset.UtcNow);
                if (time != null) parts.Add(time);
            }
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// True only for the creator of an expired duel that nobody joined, with no wins on either side
    /// and no round submitted by either player or decided.
    /// </summary>
    internal static bool TicketRefunded(MyDuelsRow row)
    {
        if (!row.IsCreator) return false;
        var duel = row.Duel;
        if (duel == null || ArenaDuelStatusParser.Parse(duel.Status) != ArenaDuelStatus.Expired
            || !string.IsNullOrWhiteSpace(duel.OpponentName) || duel.CreatorWins + duel.OpponentWins != 0)
            return false;
        return duel.Rounds == null
            || duel.Rounds.All(r => !r.YouSubmitted && !r.OpponentSubmitted && r.Winner == null);
    }

    internal static string TimeText(ArenaDuelStatus status, long expiresAtSeconds, DateTimeOffset now)
    {
        // No time text when expiry is unknown or the duel is complete.
        if (expiresAtSeconds <= 0L || status == ArenaDuelStatus.Complete) return null;
        long left = expiresAtSeconds - now.ToUnixTimeSeconds();
        if (status == ArenaDuelStatus.Expired)
            return -left >= 60L ? "Expired " + ShortSpan(-left) + " ago" : "Expired just now";
        // A past expiry on a duel not yet marked expired shows no time.
        if (left <= 0L) return null;
        return status != ArenaDuelStatus.WaitingForOpponent
            ? "Expires in " + ShortSpan(left)
            : "Open for " + ShortSpan(left);
    }

    /// <summary>
    /// Floors to the largest whole unit: 90000 gives "1d", 7200 gives "2h", and 30 gives "1m"
    /// because of the minimum of one.
    /// </summary>
    private static string ShortSpan(long seconds)
    {
        if (seconds >= 86400L) return $"{seconds / 86400L}d";
        if (seconds >= 3600L) return $"{seconds / 3600L}h";
        return $"{Math.Max(1L, seconds / 60L)}m";
    }

    private bool AnyUnreachable => _rows.Any(r => r.Unreachable);

    private void DrawHead(Control head)
    {
        float width = head.Size.X;
        DrawTitle(head, Title, 0f, 0f, width, 0f);
        // The note appears only when no rows are shown; if any row failed to load, the unreachable
        // text wins over the empty text.
        if (_shown.Count == 0)
            DrawCentered(head, UiType.Medium, UiType.Body, AnyUnreachable ? UnreachableText : EmptyText,
                NoteBaseline, width, RouteStyle.TitleWarm);
    }

    private static void DrawCentered(CanvasItem ci, Font font, int size, string text, float baseline, float width, Color color)
    {
        // Ellipsizes to the width first, then centres what is left horizontally.
        string shown = UiType.Ellipsize(font, text, size, width);
        float x = (width - font.GetStringSize(shown, HorizontalAlignment.Left, -1f, size).X) / 2f;
        ci.DrawString(font, new Vector2(x, baseline), shown, HorizontalAlignment.Left, -1f, size, color);
    }

    private void DrawRows(Control list)
    {
        // Uses the same slot numbering as LayoutRows, so each drawn row sits under its button.
        int slot = 0;
        foreach (var row in _shown)
            DrawRow(list, row, new Rect2(0f, RowTop(slot++), ContentWidth, RowHeight));
        if (_olderHidden > 0)
            DrawCentered(list, UiType.SemiBold, UiType.Body, OlderText,
                _olderBtn.Position.Y + OlderRowHeight / 2f + UiType.Body / 3f, ContentWidth, RouteStyle.AccentPurple);
    }

    /// <summary>
    /// Dark text blended 30% toward the cream panel.
    /// </summary>
    internal static Color Muted => RouteStyle.TextDark.Lerp(RouteStyle.PanelCream, 0.3f);

    private static void DrawRow(CanvasItem ci, MyDuelsRow row, Rect2 rect)
    {
        CanvasDrawing.DrawRoundedFlatRect(ci, rect, RouteStyle.PanelInset, 20f);
        var duel = row.Duel;
        // A row with no duel is drawn as if waiting for an opponent.
        var status = duel == null ? ArenaDuelStatus.WaitingForOpponent : ArenaDuelStatusParser.Parse(duel.Status);
        string opponent = string.IsNullOrWhiteSpace(duel?.OpponentName) ? null : duel.OpponentName.Trim();

        var avatar = new Rect2(rect.Position.X + RowPad, rect.Position.Y + (rect.Size.Y - RowAvatar) / 2f, RowAvatar, RowAvatar);
        CanvasDrawing.DrawRoundedFlatRect(ci, avatar, RouteStyle.PanelCream, RowAvatar / 2f);
        // Avatar shows the opponent's upper-cased initial, or a muted "?" when no name is known.
        string initial = opponent != null ? char.ToUpperInvariant(opponent[0]).ToString() : "?";
        var initialSize = UiType.SemiBold.GetStringSize(initial, HorizontalAlignment.Left, -1f, UiType.Title);
        ci.DrawString(UiType.SemiBold,
            new Vector2(avatar.Position.X + (avatar.Size.X - initialSize.X) / 2f, avatar.Position.Y + RowAvatar / 2f + UiType.Title / 3f),
            initial, HorizontalAlignment.Left, -1f, UiType.Title, opponent == null ? Muted : RouteStyle.TextDark);

        float textX = avatar.End.X + RowTextGap;
        float right = rect.End.X - RowPad - RowRightW;
        // Text runs from after the avatar to a gap before the right pill column.
        float textW = right - RowTextGap - textX;

        // With no opponent name: "Loading…" while loading, "Open duel" when waiting, otherwise
        // "Duel " plus the code.
        string name = opponent ?? (row.Loading ? "Loading…"
            : status == ArenaDuelStatus.WaitingForOpponent ? "Open duel" : "Duel " + row.Code);
        Texture2D flag = duel == null ? null : ArenaRoundResultPanel.FlagTexture(duel.OpponentCountry);
        // Flag width is 4:3 of its 22 height (about 29.3), and 10 more is reserved before it.
        float flagW = flag == null ? 0f : RowFlagH * 4f / 3f;
        float nameW = textW - (flag == null ? 0f : flagW + 10f);
        // Shrinks from heading size toward caption size to fit, then ellipsizes whatever still
        // overflows.
        int nameSize = UiType.FitSize(UiType.SemiBold, name, UiType.Heading, UiType.Caption, nameW);
        name = UiType.Ellipsize(UiType.SemiBold, name, nameSize, nameW);
        float nameBaseline = rect.Position.Y + 58f;
        ci.DrawString(UiType.SemiBold, new Vector2(textX, nameBaseline), name, HorizontalAlignment.Left, -1f, nameSize, RouteStyle.TextDark);
        if (flag != null)
        {
            float drawnW = UiType.SemiBold.GetStringSize(name, HorizontalAlignment.Left, -1f, nameSize).X;
            // The flag follows the name's actual drawn width, not the reserved width.
            var flagRect = new Rect2(textX + drawnW + 10f, nameBaseline - RowFlagH + 2f, flagW, RowFlagH);
            CanvasDrawing.DrawRoundedTexturedRect(ci, flagRect, flag, 4f);
        }

        string sub = Subline(row, status);
        int subSize = UiType.FitSize(UiType.Medium, sub, UiType.Body, UiType.Caption, textW);
        sub = UiType.Ellipsize(UiType.Medium, sub, subSize, textW);
        ci.DrawString(UiType.Medium, new Vector2(textX, rect.Position.Y + 100f), sub, HorizontalAlignment.Left, -1f, subSize, RouteStyle.TitleWarm);

        // Active or complete loaded duels get a score pill above the badge; cancellable ones get
        // the badge above the cancel pill; the rest get one badge at 49, which centres a 34-high
        // pill in a 132-high row.
        bool scored = duel != null && status is ArenaDuelStatus.Active or ArenaDuelStatus.Complete;
        var (badge, kind) = Badge(row, status);
        float top = rect.Position.Y;
        if (scored)
        {
            int mine = row.IsCreator ? duel.CreatorWins : duel.OpponentWins;
            int theirs = row.IsCreator ? duel.OpponentWins : duel.CreatorWins;
            var (fg, fill) = ChipColors(kind);
            DrawPill(ci, new Rect2(right, top + 20f, RowRightW, 42f), $"{mine}–{theirs}", UiType.Heading, fg, fill);
            DrawPill(ci, new Rect2(right, top + 74f, RowRightW, 34f), badge, UiType.Caption, RouteStyle.TitleWarm, RouteStyle.PanelCream);
            return;
        }
        if (Cancellable(row))
        {
            DrawPill(ci, new Rect2(right, top + 24f, RowRightW, 34f), badge, UiType.Caption, RouteStyle.TitleWarm, RouteStyle.PanelCream);
            DrawPill(ci, CancelPillRect(rect), row.Cancelling ? CancellingLabel : CancelLabel, UiType.Caption,
                RouteStyle.AccentPurple, new Color(RouteStyle.AccentPurple, 0.12f));
            return;
        }
        DrawPill(ci, new Rect2(right, top + 49f, RowRightW, 34f), badge, UiType.Caption, RouteStyle.TitleWarm, RouteStyle.PanelCream);
    }

    internal static (Color, Color) ChipColors(ChipKind kind)
    {
        Color color;
        switch (kind)
        {
            case ChipKind.Win:
                color = RouteStyle.IsDark ? WinGreen : WinGreenLight;
                break;
            case ChipKind.Loss:
                color = Muted;
                break;
            default:
                color = RouteStyle.TextDark;
                break;
        }
        // Fill is the text colour at 10% alpha for neutral chips and 18% for win or loss.
        return (color, new Color(color, kind == ChipKind.Neutral ? 0.1f : 0.18f));
    }

    internal static void DrawPill(CanvasItem ci, Rect2 rect, string text, int size, Color fg, Color fill)
    {
        // Radius of half the height gives fully round ends.
        CanvasDrawing.DrawRoundedFlatRect(ci, rect, fill, rect.Size.Y / 2f);
        var textSize = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1f, size);
        ci.DrawString(UiType.SemiBold,
            new Vector2(rect.Position.X + (rect.Size.X - textSize.X) / 2f, rect.Position.Y + rect.Size.Y / 2f + size / 3f),
            text, HorizontalAlignment.Left, -1f, size, fg);
    }

    /// <summary>
    /// Active duels with every round submitted, open duels and any other status fall through to
    /// "Waiting".
    /// </summary>
    internal static (string, ChipKind) Badge(MyDuelsRow row, ArenaDuelStatus status)
    {
        var duel = row.Duel;
        if (duel == null) return ("Loading", ChipKind.Neutral);
        switch (status)
        {
            case ArenaDuelStatus.Complete:
                bool? won = ArenaWinnerParser.ParseDuelWinner(duel.Winner, row.IsCreator);
                return won == true ? ("Won", ChipKind.Win)
                    : won == false ? ("Lost", ChipKind.Loss) : ("Draw", ChipKind.Neutral);
            case ArenaDuelStatus.Expired:
                return ("Expired", ChipKind.Neutral);
            case ArenaDuelStatus.Active:
                if (HasUnplayedRound(duel)) return ("Your turn", ChipKind.Neutral);
                break;
        }
        return ("Waiting", ChipKind.Neutral);
    }

    /// <summary>
    /// Read-only views of the sheet's state by index into _rows, not into the shown order.
    /// </summary>
    internal string ActionText => ActionLabel;
    internal int RowCount => _rows.Count;
    internal string RowStatus(int index) => StatusText(_rows[index]);
    internal bool RowUnreachable(int index) => _rows[index].Unreachable;
    internal Button RowButton(int index) => _rows[index].Button;
    internal Button RowCancelButton(int index) => _rows[index].CancelButton;
    internal int OlderHidden => _olderHidden;
    internal Button OlderButton => _olderBtn;
    internal int ShownCount => _shown.Count;

    /// <summary>
    /// A row without a duel passes an empty status string to the parser.
    /// </summary>
    internal string RowSubline(int index) =>
        Subline(_rows[index], ArenaDuelStatusParser.Parse(_rows[index].Duel?.Status ?? ""));

    internal DuelStatsSheet StatsSheet => StatsOpen ? _stats : null;
    /// <summary>
    /// These two mirror the choice DrawHead makes for its note.
    /// </summary>
    internal bool EmptyState => _shown.Count == 0 && !AnyUnreachable;
    internal bool UnreachableNote => _shown.Count == 0 && AnyUnreachable;
    internal ScrollContainer Scroll => _scroll;
    internal float ListHeight => _list.CustomMinimumSize.Y;

    /// <summary>
    /// Tops of the row buttons currently shown, in shown order.
    /// </summary>
    internal List<float> VisibleRowTops() =>
        _shown.Where(r => r.Button != null && r.Button.Visible)
            .Select(r => r.Button.Position.Y)
            .ToList();
}
