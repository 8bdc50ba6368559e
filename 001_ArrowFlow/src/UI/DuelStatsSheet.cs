/*
 * Draws a read-only sheet for one decided duel: the players, the score, the result chip and a
 * table of rounds. The constructor reads the row's duel once. It fixes names, avatar and flag
 * data, orients the win counts to the viewer, takes the result badge and keeps only rounds that
 * carry a reported result. BuildContent creates the canvas whose draw callback, DrawAll, paints
 * everything top to bottom, and adds invisible buttons over each side that open player cards. The
 * internal value members produce the same strings the drawing uses. ApplyLayout needs the canvas
 * that BuildContent creates.
 */
using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// A duel's stats as a sheet — the read-only analysis of one decided duel off "My duels": the
/// score, then every round with both players' times (forfeit where it was). A history, not a
/// result reveal (that is the live <see cref="ArenaRoundResultPanel"/>); the duel's status is in
/// the result chip and each round's call in its Result cell.
/// </summary>
internal sealed partial class DuelStatsSheet : BottomDrawer
{
    /// <summary>
    /// These strings are internal constants, so other code in the assembly can read exactly what
    /// the sheet draws.
    /// </summary>
    internal const string Title = "Duel stats";
    internal const string CloseLabel = "Close";
    internal const string NoRoundsText = "No rounds played";

    // Head: the title. Players: avatars, names, flags, score, best-of. Then the round
    // table: a 40px head row and 64px round rows, padded 24px.
    private const float HeadHeight = 92f;
    /// <summary>
    /// PlayersHeight is both the players panel height and the side buttons' height, so the tap area
    /// matches the drawn panel.
    /// </summary>
    private const float PlayersHeight = 168f;
    /// <summary>
    /// The result pill starts at 92 + 168 + 18 = 278 and is 42 tall, so the table starts at 278 +
    /// 42 + 22 = 342.
    /// </summary>
    private const float ResultGap = 18f;
    private const float ResultHeight = 42f;
    private const float ResultWidth = 200f;
    private const float TableGap = 22f;
    private const float TableHeadH = 40f;
    /// <summary>
    /// DrawTable divides the space left below the head row by this height to decide how many rounds
    /// fit.
    /// </summary>
    private const float RoundRowH = 64f;
    private const float TablePad = 24f;

    /// <summary>
    /// Avatars are 72px squares centred on a side's x, 14px below the players panel top.
    /// </summary>
    private const float Avatar = 72f;
    private const float FlagH = 22f;
    // Column x-positions: the level's left edge, then the right edges of you, opponent, result.
    private const float SideRoom = 180f;
    private const float ColLevel = 84f;
    private const float ColYouRight = 330f;
    private const float ColThemRight = 490f;
    private const float ColWinRight = 616f;
    /// <summary>
    /// A round chip is right-aligned to ColWinRight, so it spans 524..616, and it sits (64 − 36) /
    /// 2 = 14px below the row top.
    /// </summary>
    private const float ChipW = 92f;
    private const float ChipH = 36f;

    /// <summary>
    /// Kept so BuildContent and DrawAll can re-read Duel. With a null row or duel, the defaults
    /// stay and only the title is drawn.
    /// </summary>
    private readonly MyDuelsRow _row;
    /// <summary>
    /// Holds only rounds that pass HasResult, in API order. A row's displayed number is its
    /// position in this list plus one.
    /// </summary>
    private readonly List<ArenaRoundBody> _rounds = new();
    private MyDuelsCanvas _canvas;

    /// <summary>
    /// These defaults are used when the duel is missing or its names are blank.
    /// </summary>
    private string _yourName = "You";
    private string _opponentName = "Opponent";
    private int _yourWins;
    private int _opponentWins;
    private string _result = "";
    private MyDuelsSheet.ChipKind _resultKind;
    /// <summary>
    /// _hasOpponentAvatar comes from the raw avatar value being non-empty, not from what parsing
    /// returned. It picks between art and the initial disk.
    /// </summary>
    private int _opponentAvatar;
    private bool _hasOpponentAvatar;
    /// <summary>
    /// Stays null when there is neither a friend id nor a name, and then no opponent button is
    /// added.
    /// </summary>
    private PlayerCardSeed? _opponentSeed;

    protected override string ActionLabel => CloseLabel;
    protected override string ActionName => "CloseBtn";

    /// <summary>
    /// Everything shown is derived here once, so later changes to the row's duel are not reflected
    /// in names, wins or rounds.
    /// </summary>
    internal DuelStatsSheet(MyDuelsRow row)
    {
        _row = row;
        var duel = row?.Duel;
        if (duel == null) return;

        _yourName = string.IsNullOrWhiteSpace(duel.YouName) ? "You" : duel.YouName.Trim();
        _opponentName = string.IsNullOrWhiteSpace(duel.OpponentName) ? "Opponent" : duel.OpponentName.Trim();
        var (opponentKind, opponentArt) = AvatarArt.ParseServerValue(duel.OpponentAvatarUrl);
        _hasOpponentAvatar = !string.IsNullOrEmpty(duel.OpponentAvatarUrl);
        _opponentAvatar = opponentKind;
        // An empty friend id becomes null, so the card seed never receives an empty id.
        var opponentFriendId = string.IsNullOrEmpty(duel.OpponentFriendId) ? null : duel.OpponentFriendId;
        if (opponentFriendId != null || !string.IsNullOrWhiteSpace(duel.OpponentName))
            _opponentSeed = new PlayerCardSeed(
                opponentFriendId, _opponentName, opponentKind, opponentArt, duel.OpponentCountry);
        // Counts are oriented to the viewer. With CreatorWins 2, OpponentWins 1 and IsCreator
        // false, yours is 1 and the score reads "1 – 2".
        _yourWins = row.IsCreator ? duel.CreatorWins : duel.OpponentWins;
        _opponentWins = row.IsCreator ? duel.OpponentWins : duel.CreatorWins;
        (_result, _resultKind) = MyDuelsSheet.Badge(row, ArenaDuelStatusParser.Parse(duel.Status));

        // A null round list leaves _rounds empty, so the table shows NoRoundsText.
        if (duel.Rounds != null)
            foreach (var round in duel.Rounds)
                if (round != null && HasResult(round)) _rounds.Add(round);
    }

    // A row only counts when the API reported something about it — a padded stub adds nothing.
    private static bool HasResult(ArenaRoundBody r) =>
        r.YouSubmitted || r.OpponentSubmitted || r.YouForfeit || r.OpponentForfeit || r.Winner != null;

    /// <summary>
    /// The side buttons are children of the canvas, so their positions are in canvas coordinates.
    /// They are added before ApplyLayout sizes the canvas.
    /// </summary>
    protected override void BuildContent()
    {
        Name = nameof(DuelStatsSheet);
        _canvas = new MyDuelsCanvas(DrawAll) { Name = "Stats" };
        AddChild(_canvas);

        var duel = _row?.Duel;
        if (duel != null)
        {
            // An invisible button over each side's avatar + name — opens that player's card.
            var you = new PlayerCardSeed(null, _yourName, UserSettings.Instance?.AvatarId ?? 0,
                AvatarFrames.Equipped, duel.YouCountry, Self: true);
            // Your seed has no friend id and is marked Self. It uses the local avatar setting,
            // which falls back to 0 without settings.
            AddSideButton("YouSideBtn", YouX, you);
            if (_opponentSeed is { } theirs) AddSideButton("OpponentSideBtn", ThemX, theirs);
        }

        ApplyLayout();
        // GetNodeOrNull means a missing close button just skips focusing instead of throwing.
        GetNodeOrNull<Button>(ActionName)?.GrabFocus();
    }

    /// <summary>
    /// The sheet's single action only closes it.
    /// </summary>
    protected override void OnAction() => Dismiss();

    /// <summary>
    /// 114 and 526 are symmetric about x = 320, the centre used for the score, pill and empty-table
    /// text.
    /// </summary>
    private float YouX => 114f;
    private float ThemX => 526f;

    /// <summary>
    /// Makes a transparent hit area 180 wide from y = 92 (HeadHeight). An empty style box in every
    /// state hides it, FocusMode None keeps focus off it, and Pass lets the input also reach
    /// ancestors.
    /// </summary>
    private void AddSideButton(string name, float centerX, PlayerCardSeed seed)
    {
        var button = new Button
        {
            Name = name,
            FocusMode = Control.FocusModeEnum.None,
            MouseFilter = Control.MouseFilterEnum.Pass,
            Position = new Vector2(centerX - SideRoom / 2f, 92f),
            Size = new Vector2(SideRoom, PlayersHeight),
        };
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        // Each button captures its own seed, so the two buttons open different cards.
        button.Pressed += () => OpenCard(seed);
        _canvas.AddChild(button);
    }

    private void OpenCard(PlayerCardSeed seed)
    {
        // Ignores presses after dismissal or that ended a swipe. The card is hosted on this
        // sheet's parent, which must be a Control.
        if (Dismissed || PressWasSwipe || GetParent() is not Control host) return;
        PlayerCardSheet.Open(host, seed);
    }

    // ----- Layout ----------------------------------------------------------------------

    protected override void ApplyLayout() =>
        _canvas.Size = new Vector2(ContentWidth, Mathf.Max(0f, ContentHeight));

    /// <summary>
    /// Content sits 40px in from the left and 48px below the top the base supplies.
    /// </summary>
    protected override void MoveContent(float top) =>
        _canvas.Position = new Vector2(40f, top + 48f);

    // ----- Value surface ---------------------------------------------------------------

    internal string ResultText => _result;
    /// <summary>
    /// Your wins always come first, separated by an en dash.
    /// </summary>
    internal string ScoreText => $"{_yourWins} – {_opponentWins}";
    /// <summary>
    /// Counts filtered rounds, including any that DrawTable cannot fit.
    /// </summary>
    internal int RoundCount => _rounds.Count;
    internal bool IsClosing => Dismissed;

    /// <summary>Your verdict in round <paramref name="index"/> — Won, Lost or Tie.</summary>
    internal string RoundWinnerText(int index) =>
        ArenaWinnerParser.ParseRoundWinner(_rounds[index].Winner) is { } won ? won ? "Won" : "Lost"
        : ArenaWinnerParser.IsTie(_rounds[index].Winner) ? "Tie" : "";

    /// <summary>A round's elapsed time, "Forfeit", or "—" when unsubmitted.</summary>
    internal static string TimeText(long? ms, bool forfeit) =>
        forfeit ? "Forfeit" :
        ms is { } value ? GameState.FormatElapsed(value / 1000d) : "—";

    /// <summary>
    /// Forfeit takes precedence over any time. A null time gives "—", and 83500 ms is passed to
    /// FormatElapsed as 83.5 seconds.
    /// </summary>
    internal string YourTimeText(int index) =>
        TimeText(_rounds[index].YourElapsedMs, _rounds[index].YouForfeit);

    internal string OpponentTimeText(int index) =>
        TimeText(_rounds[index].OpponentElapsedMs, _rounds[index].OpponentForfeit);

    // ----- Drawing ------------------------------------------------------------

    private static Color Muted => MyDuelsSheet.Muted;

    /// <summary>
    /// The title is always drawn. The players, pill and table need a duel and stack downward from
    /// HeadHeight.
    /// </summary>
    private void DrawAll(Control ci)
    {
        DrawTitle(ci, Title, 0f, 0f, ContentWidth, 0f);

        var duel = _row?.Duel;
        if (duel == null) return;

        const float playersTop = HeadHeight;
        DrawPlayers(ci, duel, playersTop);

        var resultTop = playersTop + PlayersHeight + ResultGap;
        var (chip, ink) = MyDuelsSheet.ChipColors(_resultKind);
        // x 220 plus width 200 centres the pill on 320.
        MyDuelsSheet.DrawPill(ci, new Rect2(220f, resultTop, ResultWidth, ResultHeight),
            _result, UiType.Heading, chip, ink);

        DrawTable(ci, resultTop + ResultHeight + TableGap);
    }

    private void DrawPlayers(Control ci, ArenaDuelBody duel, float top)
    {
        // The panel wraps the whole players row — the score and best-of read as part of the
        // head-to-head, not against flat background.
        CanvasDrawing.DrawRoundedFlatRect(ci, new Rect2(0f, top, ContentWidth, PlayersHeight), RouteStyle.PanelInset, 24f);

        var youX = YouX;
        var themX = ThemX;
        // Your avatar always comes from local settings, not from the duel data.
        AvatarArt.Draw(ci, UserSettings.Instance?.AvatarId ?? 0,
            new Rect2(youX - Avatar / 2f, top + 14f, Avatar, Avatar));
        var opponentDisk = new Rect2(themX - Avatar / 2f, top + 14f, Avatar, Avatar);
        // A non-empty raw avatar value draws the parsed art. Otherwise the disk shows an initial,
        // or "?" when the API name was blank.
        if (_hasOpponentAvatar)
            AvatarArt.Draw(ci, _opponentAvatar, opponentDisk);
        else
            DrawInitialDisk(ci, opponentDisk, string.IsNullOrWhiteSpace(duel.OpponentName) ? null : _opponentName);

        DrawSide(ci, _yourName, duel.YouCountry, youX, top);
        DrawSide(ci, _opponentName, duel.OpponentCountry, themX, top);

        // The score is 60pt at baseline top + 82, centred on 320. The best-of line appears only
        // for a positive BestOf.
        DrawCentered(ci, UiType.ExtraBold, ScoreText, top + 82f, 60, RouteStyle.TextDark, 320f);
        if (duel.BestOf > 0)
            DrawCentered(ci, UiType.Medium, $"Best of {duel.BestOf}", top + 120f, UiType.Body, Muted, 320f);
    }

    // An opponent with no portrait shows their name's initial on a cream ring.
    private static void DrawInitialDisk(Control ci, Rect2 disk, string name)
    {
        // A corner radius of half the width makes the rectangle a circle.
        CanvasDrawing.DrawRoundedFlatRect(ci, disk, RouteStyle.PanelCream, disk.Size.X / 2f);
        // The name passed here is a trimmed, non-blank string or null, so name[0] exists.
        var initial = name == null ? "?" : char.ToUpperInvariant(name[0]).ToString();
        var size = UiType.SemiBold.GetStringSize(initial, HorizontalAlignment.Left, -1f, UiType.Title,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        // Centred horizontally by measured width. The baseline sits at the disk's middle plus a
        // third of the font size to look vertically centred.
        ci.DrawString(UiType.SemiBold,
            new Vector2(disk.Position.X + (disk.Size.X - size.X) / 2f, disk.Position.Y + disk.Size.Y / 2f + UiType.Title / 3f),
            initial, HorizontalAlignment.Left, -1f, UiType.Title, name == null ? Muted : RouteStyle.TextDark,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
    }

    // Each side's name (fitted to its half) and nationality flag under its avatar.
    private static void DrawSide(Control ci, string name, string country, float centerX, float top)
    {
        // Picks a size from Heading down to Caption to fit 180px, then ellipsizes if the name is
        // still too wide.
        var nameSize = UiType.FitSize(UiType.SemiBold, name, UiType.Heading, UiType.Caption, SideRoom);
        DrawCentered(ci, UiType.SemiBold, UiType.Ellipsize(UiType.SemiBold, name, nameSize, SideRoom),
            top + 122f, nameSize, RouteStyle.TextDark, centerX);
        if (ArenaRoundResultPanel.FlagTexture(country) is { } flag)
        {
            // The flag keeps a 4:3 ratio, about 29.3 × 22.
            var width = FlagH * 4f / 3f;
            CanvasDrawing.DrawRoundedTexturedRect(ci, new Rect2(centerX - width / 2f, top + 132f, width, FlagH), flag, 4f);
        }
    }

    private void DrawTable(Control ci, float top)
    {
        // With no rounds, no panel or head row is drawn, only the centred message.
        if (_rounds.Count == 0)
        {
            DrawCentered(ci, UiType.Medium, NoRoundsText, top + 30f, UiType.Body, RouteStyle.TitleWarm, 320f);
            return;
        }

        // Rows that fit the sheet below the head row and the panel's bottom padding.
        var fitRows = Mathf.Min(_rounds.Count,
            Mathf.Max(0, (int)((ContentHeight - top - TableHeadH - 8f) / RoundRowH)));
        // With ContentHeight 800 and top 342, (800 − 342 − 40 − 8) / 64 = 6.4, which truncates to
        // 6 rows and a panel of 40 + 384 + 8 = 432. Further rounds are not drawn. A negative
        // result clamps to 0, leaving only the head row.
        var panelHeight = TableHeadH + fitRows * RoundRowH + 8f;
        CanvasDrawing.DrawRoundedFlatRect(ci, new Rect2(0f, top, ContentWidth, panelHeight), RouteStyle.PanelInset, 24f);

        // The head labels sit on a baseline near the middle of the 40px head row, lowered by 0.36
        // of the caption size.
        var headTextY = top + 20f + UiType.Caption * 0.36f;
        ci.DrawString(UiType.Medium, new Vector2(TablePad, headTextY), "Round",
            HorizontalAlignment.Left, -1f, UiType.Caption, Muted,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
        DrawRight(ci, UiType.Medium, "You", ColYouRight, headTextY, UiType.Caption, Muted);
        DrawRight(ci, UiType.Medium, "Opponent", ColThemRight, headTextY, UiType.Caption, Muted);
        DrawRight(ci, UiType.Medium, "Result", ColWinRight, headTextY, UiType.Caption, Muted);

        for (var row = 0; row < fitRows; row++)
        {
            var rowTop = top + TableHeadH + row * RoundRowH;
            // A faint 2px separator straddles the row's top edge and runs from 24 to 616, the
            // table's padded width.
            ci.DrawRect(new Rect2(24f, rowTop - 1f, 592f, 2f), new Color(RouteStyle.TextDark, 0.1f));
            DrawRound(ci, row, rowTop);
        }
    }

    private void DrawRound(Control ci, int index, float rowTop)
    {
        var round = _rounds[index];
        var textY = rowTop + 32f + UiType.Body * 0.36f;
        // The number is the list position plus one, drawn at the 24px pad.
        ci.DrawString(UiType.Bold, new Vector2(24f, textY), $"{index + 1}",
            HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
        // Level ids of zero or below are treated as unknown and leave the cell blank.
        if (round.LevelId > 0)
            ci.DrawString(UiType.Medium, new Vector2(ColLevel, textY), $"Level {round.LevelId}",
                HorizontalAlignment.Left, -1f, UiType.Body, Muted,
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
                TextServer.Direction.Auto, TextServer.Orientation.Horizontal);

        // Times are dark only when a time exists and the side did not forfeit. "—" and "Forfeit"
        // are muted.
        DrawTime(ci, YourTimeText(index), round.YourElapsedMs.HasValue, round.YouForfeit, ColYouRight, textY);
        DrawTime(ci, OpponentTimeText(index), round.OpponentElapsedMs.HasValue, round.OpponentForfeit,
            ColThemRight, textY);

        var won = ArenaWinnerParser.ParseRoundWinner(round.Winner);
        var tied = ArenaWinnerParser.IsTie(round.Winner);
        // With neither a winner nor a tie, the Result cell stays empty.
        if (won == null && !tied) return;

        // (64 − 36) / 2 = 14 centres the chip vertically in the row.
        const float chipY = RoundRowH / 2f - ChipH / 2f;
        var (chip, ink) = MyDuelsSheet.ChipColors(
            tied ? MyDuelsSheet.ChipKind.Neutral :
            won.GetValueOrDefault() ? MyDuelsSheet.ChipKind.Win : MyDuelsSheet.ChipKind.Loss);
        MyDuelsSheet.DrawPill(ci, new Rect2(ColWinRight - ChipW, rowTop + chipY, ChipW, ChipH),
            RoundWinnerText(index), UiType.Body, chip, ink);
    }

    /// <summary>
    /// "Forfeit" uses the smaller Body size, and times use Heading.
    /// </summary>
    private static void DrawTime(Control ci, string text, bool hasTime, bool forfeit, float right, float baseline) =>
        DrawRight(ci, UiType.Bold, text, right, baseline, forfeit ? UiType.Body : UiType.Heading,
            hasTime && !forfeit ? RouteStyle.TextDark : Muted);

    /// <summary>
    /// Right-aligns by measuring the text and starting it that far left of the right edge.
    /// Alignment is left with no width limit, so the placement is manual.
    /// </summary>
    private static void DrawRight(CanvasItem ci, Font font, string text, float right, float baseline, int size, Color color)
    {
        var width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        ci.DrawString(font, new Vector2(right - width, baseline), text,
            HorizontalAlignment.Left, -1f, size, color,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
    }

    /// <summary>
    /// Same measuring as DrawRight, but it starts half the width left of centerX.
    /// </summary>
    private static void DrawCentered(CanvasItem ci, Font font, string text, float baseline, int size, Color color, float centerX)
    {
        var width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        ci.DrawString(font, new Vector2(centerX - width / 2f, baseline), text,
            HorizontalAlignment.Left, -1f, size, color,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
    }
}
