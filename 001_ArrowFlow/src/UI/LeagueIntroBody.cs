/*
 * Lays out and paints a fixed-width league preview: a title and crest, a subtitle, sample ranked
 * rows, an ellipsis row, a pending player row, a countdown footer and a points card. SetRows and
 * SetFooter store formatted strings and queue a redraw, and _Draw then paints from those arrays.
 * Until the setters run, only the fixed parts appear. Vertical positions are static values chained
 * from RowsTop. The YouRow and GoldArrowDemo children are placed once, in the constructor, at
 * those positions. DrawnTexts gathers the same strings the drawing uses so they can be checked
 * together.
 */
using System.Collections.Generic;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Drawn league intro, shown before the player's first run. It has the tier title and
/// crest, a subtitle, sample ranked rows with their coin prizes, the player's pending "you" row,
/// the week countdown footer and the points card beside the gold-arrow demo.</summary>
[Tool]
internal sealed partial class LeagueIntroBody : Control
{
    internal const float Width = 640;
    const float CrestSize = 60;
    const float SubtitleTop = 84;
    const float RowsTop = 136;
    internal const float RowHeight = 64;
    const float RowGap = 12;
    const float GapRowHeight = 40;
    const float CardHeight = 150;
    const float CardPad = 24;
    const float CardRadius = 24;
    internal const float RankX = 30, AvatarX = 84, AvatarR = 20, NameX = 120,
        ChipWidth = 88, ChipHeight = 38, ScoreRight = 512;
    internal const float RowRadius = 18;
    internal const string Gap = "…";
    const string Subtitle = "A weekly race against real players. Top 10 win coins.";
    /// <summary>
    /// Leaves room for four sample rows and then the ellipsis row: 136 + 4 × 76 + 40 + 12 = 492.
    /// From there the footer baseline lands at 600, the card at 636 and the body height at 794.
    /// </summary>
    internal static readonly float YouTop = RowsTop + 4 * (RowHeight + RowGap) + GapRowHeight + RowGap;
    static readonly float FooterBaseline = YouTop + 64 + 44;
    static readonly float CardTop = FooterBaseline + 36;
    static readonly float BodyHeight = CardTop + CardHeight + 8;
    /// <summary>
    /// One style box is shared by every instance and every draw call. Each use sets its colour and
    /// corner radius first, because the previous use leaves them changed.
    /// </summary>
    static readonly StyleBoxFlat Box = new();

    internal bool Placeholder { get; private set; }
    internal IReadOnlyList<string> Scores => _scores;
    internal IReadOnlyList<string> Prizes => _prizes;
    internal string FooterLeft => _countdown.Length > 0 ? "New week in " + _countdown : "";
    internal string FooterRight => _footerRight;

    internal readonly YouRow You = new() { Name = "YouRow" };
    internal readonly GoldArrowDemo Demo = new() { Name = "GoldArrowDemo" };
    string[] _ranks = [], _scores = [], _prizes = [];
    /// <summary>
    /// Width in pixels of each row's grey name placeholder, derived from the row's n in SetRows.
    /// </summary>
    float[] _blobs = [];
    string _countdown = "", _footerRight = "";

    public LeagueIntroBody()
    {
        // Ignores the mouse so clicks reach whatever lies under the body. ShrinkBegin keeps a
        // container from stretching the body past its 640 × 794 minimum.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        CustomMinimumSize = new Vector2(Width, BodyHeight);
        Size = CustomMinimumSize;

        You.Position = new Vector2(0, YouTop);
        You.Size = new Vector2(Width, RowHeight);
        AddChild(You);

        // The demo sits inside the card's left padding, and the card text in _Draw starts after
        // this 150-pixel column.
        Demo.Position = new Vector2(CardPad, CardTop + CardPad + 1);
        Demo.Size = new Vector2(150, 100);
        AddChild(Demo);
    }

    /// <summary>Every string this body and its children draw, so a test can check them in one place.</summary>
    internal List<string> DrawnTexts()
    {
        List<string> list = ["Bronze League",
            Subtitle, Gap, LeagueIntroSheet.Points,
            GoldArrowDemo.Plus];
        list.AddRange(_ranks);
        list.AddRange(_scores);
        list.AddRange(_prizes);
        list.Add(You.Text);
        list.Add(YouRow.Rank);
        list.Add(YouRow.Score);
        // Prefix and countdown are listed separately because the footer draws them as two strings
        // in different fonts.
        if (_countdown.Length > 0) { list.Add("New week in "); list.Add(_countdown); }
        list.Add(_footerRight);
        return list;
    }

    internal void SetRows((long rank, long score, int n)[] rows, bool placeholder)
    {
        // Uses the tier 0 prize table. A row of rank r gets coins[r - 1] when r is within the
        // table; otherwise its prize is empty and no chip is drawn.
        IReadOnlyList<long> coins = LeaguePrizes.RewardCoins[0];
        _ranks = new string[rows.Length];
        _scores = new string[rows.Length];
        _prizes = new string[rows.Length];
        _blobs = new float[rows.Length];
        for (int i = 0; i < rows.Length; i++)
        {
            _ranks[i] = rows[i].rank.ToString();
            _scores[i] = rows[i].score.ToString();
            _prizes[i] = rows[i].rank <= coins.Count ? $"+{coins[(int)rows[i].rank - 1]}" : "";
            // Placeholder width grows 12 px per n but is clamped: n = 3 gives 60, raised to 84; n
            // = 10 gives 144; n = 20 gives 264, cut to 220.
            _blobs[i] = Mathf.Clamp(24 + rows[i].n * 12f, 84, 220);
        }
        Placeholder = placeholder;
        QueueRedraw();
    }

    internal void SetFooter(string countdown, string right)
    {
        _countdown = countdown;
        _footerRight = right;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // DrawTitle returns the point where the crest is drawn beside the title.
        Vector2 y = BottomDrawer.DrawTitle(this, "Bronze League", 0, 0, Width, CrestSize);
        LeagueArt.DrawCrest(this, y, CrestSize, LeagueTierInfo.AccentColor(LeagueTier.Bronze), 0);
        // Starts the subtitle at size 20 and lets FitScaled pick a size that fits the 640-pixel
        // width. Adding the ascent turns SubtitleTop into a baseline, so the text's top sits at
        // SubtitleTop.
        int subS = UiType.FitScaled(UiType.Medium, Subtitle, 20, Width);
        DrawMultilineString(UiType.Medium, new Vector2(0, SubtitleTop + UiType.Medium.GetAscent(subS)),
            Subtitle,
            HorizontalAlignment.Center, Width, subS, -1, RouteStyle.TitleWarm);

        float y0 = RowsTop;
        // Stacks one row per stored rank, so y0 ends just below the last row, where the ellipsis
        // row is centred.
        for (int i = 0; i < _ranks.Length; i++) { DrawRow(new(0, y0, Width, RowHeight), i); y0 += RowHeight + RowGap; }

        LeagueArt.TextCentered(this, UiType.Bold, Gap, new Vector2(RankX, y0 + GapRowHeight / 2), UiType.Heading, RouteStyle.TitleWarm);
        DrawFooter();

        Rect2 cardRect = new(0, CardTop, Width, CardHeight);
        Box.BgColor = RouteStyle.PanelInset;
        Box.SetCornerRadiusAll((int)CardRadius);
        DrawStyleBox(Box, cardRect);
        // The text column begins after the demo's padded column: 24 + 150 + 24 = 198, which leaves
        // 640 − 198 − 24 = 418 for wrapping.
        const float textX = CardPad + 150 + CardPad;
        float textW = Width - textX - CardPad;
        float thTxtH = UiType.Medium.GetMultilineStringSize(LeagueIntroSheet.Points,
            HorizontalAlignment.Left, textW, UiType.Body).Y;
        // The wrapped height is measured first so the block is centred vertically in the 150-pixel
        // card. The ascent is added because DrawMultilineString takes a baseline.
        DrawMultilineString(UiType.Medium, new Vector2(textX, CardTop + (CardHeight - thTxtH) / 2 + UiType.Medium.GetAscent(UiType.Body)),
            LeagueIntroSheet.Points,
            HorizontalAlignment.Left, textW, UiType.Body, modulate: RouteStyle.TextDark);
    }

    void DrawRow(Rect2 row, int i)
    {
        Box.BgColor = RouteStyle.PanelInset;
        Box.SetCornerRadiusAll((int)RowRadius);
        DrawStyleBox(Box, row);

        float cy = row.Position.Y + row.Size.Y / 2;
        LeagueArt.TextCentered(this, UiType.Bold, _ranks[i], new Vector2(RankX, cy), UiType.Body, RouteStyle.TitleWarm);
        DrawCircle(new Vector2(AvatarX, cy), AvatarR, new Color(RouteStyle.TextDark, 0.14f));

        float blob = _blobs[i];
        Box.SetCornerRadiusAll(12);
        Box.BgColor = new Color(RouteStyle.TextDark, 0.06f);
        // The outer pill starts at 116 and is 8 px wider than the inner bar at NameX 120, so the
        // bar is inset 4 px on each side.
        DrawStyleBox(Box, new(116, cy - 12, blob + 8, 24));
        Box.SetCornerRadiusAll(8);
        Box.BgColor = new Color(RouteStyle.TextDark, 0.14f);
        DrawStyleBox(Box, new(NameX, cy - 7, blob, 14));

        LeagueArt.TextRight(this, UiType.SemiBold, _scores[i], ScoreRight, cy, UiType.Body, RouteStyle.TextDark);
        if (_prizes[i].Length > 0)
        {
            // The chip starts 20 px right of the score edge, spanning 532 to 620 with ChipWidth
            // 88. Its radius is half its height, which makes it a pill.
            Rect2 chip = new(ScoreRight + 20, cy - ChipHeight / 2, ChipWidth, ChipHeight);
            Box.SetCornerRadiusAll((int)(ChipHeight / 2));
            Box.BgColor = new Color(RouteStyle.TextGold, 0.14f);
            DrawStyleBox(Box, chip);
            LeagueArt.TextCentered(this, UiType.Bold, _prizes[i], chip.GetCenter(), UiType.Body, RouteStyle.TextGold);
        }
    }

    void DrawFooter()
    {
        // Shrink from the default rather than dropping to SemiBold: the countdown is the footer's
        // whole point, and a thinner weight reads as a missing value, not a smaller one.
        float y = FooterBaseline;
        const string prefix = "New week in ";
        int fsize = UiType.Body;
        while (fsize > Mathf.Min(UiType.Body, 20) && FooterWidth(prefix, fsize) > Width) fsize -= 2;
        if (_countdown.Length > 0)
        {
            // The countdown starts where the prefix ends at this same size, so both pieces share
            // one baseline.
            float x = UiType.Medium.GetStringSize(prefix, fontSize: fsize).X;
            DrawString(UiType.Medium, new Vector2(0, y), prefix,
                fontSize: fsize, modulate: RouteStyle.TitleWarm);
            DrawString(UiType.SemiBold, new Vector2(x, y), _countdown,
                fontSize: fsize, modulate: RouteStyle.TextDark);
        }
        // Right-aligns the right-hand text to the body's edge; it is drawn even when the countdown
        // is empty.
        float w = UiType.Medium.GetStringSize(_footerRight, fontSize: fsize).X;
        DrawString(UiType.Medium, new Vector2(Width - w, y), _footerRight,
            fontSize: fsize, modulate: RouteStyle.TitleWarm);
    }

    float FooterWidth(string prefix, int size)
    {
        float left = _countdown.Length > 0
            ? UiType.Medium.GetStringSize(prefix, fontSize: size).X +
              UiType.SemiBold.GetStringSize(_countdown, fontSize: size).X
            : 0;
        // The 16 px is the gap kept between the left and right parts. With no countdown, only the
        // right text and this gap count toward the width.
        return left + 16 + UiType.Medium.GetStringSize(_footerRight, fontSize: size).X;
    }
}
