using System;
using Godot;

namespace ArrowFlow.UI;

/// <summary>The Duel sheet minus its action row: the invite QR (folds down while the
/// section opens, on the sheet's own ease — never a new motion language), the two
/// header buttons, the three invite steps, and the quiet Cancel below them.</summary>
internal sealed partial class DuelBody : Control
{
    private static readonly Color Done = new("#3FAE5A");
    private static readonly string[] CountText = new[] { "0", "1", "2", "3" };
    private const float SubtitleBaseline = 94;
    private const int CodeFont = 88;
    private const float CodeBaseline = 206;
    private const float QrTop = 268, QrMaxSide = 224, QrBelow = 24;
    private const float RowH = 88, RowGap = 16, GroupGap = 48;
    private const float BarH = 10, StepGap = 16, StepLabelBelow = 38, WaitBelowSteps = 64;
    private const float DotR = 7, DotGap = 22;
    private const double BreathSec = 1.4, DotSec = 1.2;
    private const float AvatarR = 60;

    private readonly DuelFriendSheet _sheet;
    private readonly StyleBoxFlat _box = new();
    private readonly StyleBoxFlat _ghost = new();
    private readonly Button _share, _qrBtn, _cancel;
    internal readonly TextureRect Qr;
    private float _quietTop;
    private double _clock;
    internal int Redraws;
    /// <summary>Test counter: GC-heap bytes `_Draw` allocated on the UI thread.
    /// Main-thread only — this node is pinned to it, so no concurrent draw can
    /// bias the count; measurement is off unless a test turns it on.</summary>
    internal bool MeasureDrawForTest;
    internal long DrawAllocatedForTest;

    public DuelBody(DuelFriendSheet sheet)
    {
        _sheet = sheet;
        MouseFilter = MouseFilterEnum.Ignore;
        _ghost.SetBorderWidthAll(2);
        _ghost.SetCornerRadiusAll(44);
        _share = HitButton("ShareLinkBtn", sheet.OnShareLink);
        _qrBtn = HitButton("ShowQrBtn", sheet.OnShowQr);
        _cancel = HitButton("CancelDuelBtn", sheet.OnCancel);
        Qr = new TextureRect { Name = "DuelQr", MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, Visible = false };
        AddChild(Qr);
    }

    /// <summary>Test fires the real Cancel press through the real handler —
    /// Control has no visible-to-tree-with-events path in a headless test, so
    /// this is the entire reachable handler.</summary>
    internal void PressCancelButtonForTest() => _cancel.EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>One action button: no own StyleBox (it has to fade through the
    /// sheet's stage crossfade), the whole invisible row is the hit target and
    /// the visible pill sits inside it.</summary>
    private Button HitButton(string name, Action pressed)
    {
        var b = new Button { Name = name, FocusMode = FocusModeEnum.None };
        // One shared empty box for every state removes all button chrome. The sheet draws the
        // visible pill in _Draw.
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(state, empty);
        // A press that ends a swipe gesture on the sheet is swallowed, so dragging the sheet never
        // triggers an action.
        b.Pressed += () => { if (!_sheet.PressEndedSwipe) pressed(); };
        AddChild(b);
        return b;
    }

    /// <summary>
    /// Smoothstep: 0 at 0, 1 at 1, with flat ends; 0.5 maps to 0.5.
    /// </summary>
    private static float Smooth(float t) => t * t * (3 - 2 * t);

    private float QrSide()
    {
        // The QR is drawn with a 4-module quiet zone on each side, so the grid is texture width +
        // 8 modules; with no texture a 25-module grid is assumed so the fold still has a height.
        var last = (Qr.Texture?.GetWidth() ?? 25) + 8;
        var s = Icons.DeviceScale();
        // Snaps the side to a whole number of device pixels per module. For example, a 25-module
        // code (33 with margin) at scale 2 gives floor(448 / 33) = 13 px per module, so the side
        // is 13 * 33 / 2 = 214.5 logical units.
        return Mathf.Floor(QrMaxSide * s / last) * last / s;
    }

    /// <summary>
    /// The fold runs on the sheet's QrReveal eased by smoothstep, and it opens the QR side plus the
    /// gap below it. Every row under the header is pushed down by this amount, so the whole layout
    /// moves with the reveal.
    /// </summary>
    private float Fold => Smooth(_sheet.QrReveal) * (QrSide() + QrBelow);
    private float RowTop => QrTop + Fold;
    private float StepsTop => RowTop + RowH + GroupGap;
    private float WaitY => StepsTop + BarH + StepLabelBelow + WaitBelowSteps;
    private float NoteTop => WaitY + GroupGap - 8;
    private Rect2 NoteRect => new(0, NoteTop, Size.X, 104);
    /// <summary>The ticket note's real position in parent space, for the
    /// dotted-path measurer — child drawing has no other public reach.</summary>
    internal Rect2 TicketNoteContent(float originX)
    {
        // This uses the same text and rectangle as DrawTicketNote, so the measured content matches
        // what is drawn. Keep the two strings identical.
        var c = InviteDrawing.NoteContent(NoteRect, "Nobody joins in time? Your ticket comes back.", true);
        return new Rect2(c.Position + new Vector2(originX, 0), c.Size);
    }
    private Rect2 ShareRect => new(0, RowTop, (Size.X - 16) / 2, RowH);
    private Rect2 QrBtnRect => new((Size.X + 16) / 2, RowTop, (Size.X - 16) / 2, RowH);

    /// <summary>Called by the sheet to size this body and place the quiet Cancel
    /// row; the layout is then refreshed and a redraw queued.</summary>
    internal void Layout(Vector2 size, float quietTop)
    {
        Size = size;
        _quietTop = quietTop;
        Refresh();
    }

    /// <summary>Places the header buttons, the Cancel row and the QR, and shows
    /// each only in the stage it belongs to.</summary>
    internal void Refresh()
    {
        var waiting = _sheet.Stage == DuelFriendSheet.Phase.Waiting;
        Place(_share, ShareRect);
        Place(_qrBtn, QrBtnRect);
        // Share and QR accept input only while waiting. During Creating their rows are laid out
        // but hidden.
        _share.Visible = _qrBtn.Visible = waiting;
        Place(_cancel, new Rect2(0, _quietTop, Size.X, RowH));
        // Cancel stays hit-testable in both Creating and Waiting; it goes away only once the
        // friend has joined.
        _cancel.Visible = _sheet.Stage != DuelFriendSheet.Phase.Joined;

        var side = QrSide();
        var folded = Fold - QrBelow;
        // The threshold of 1 keeps a sub-pixel sliver from flashing on screen at the start of the
        // fold.
        Qr.Visible = waiting && Qr.Texture != null && folded > 1;
        if (Qr.Visible)
        {
            // One module in layout units; the texture sits 4 modules in from the paper frame,
            // leaving the quiet zone blank.
            var px = side / (Qr.Texture.GetWidth() + 8);
            var top = QrTop + folded - side;
            Qr.Position = new Vector2((Size.X - side) / 2 + px * 4, top + px * 4);
            Qr.Size = Vector2.One * px * Qr.Texture.GetWidth();
            // The texture only shows once the fold has fully opened it; while opening, only the
            // clipped paper box is drawn, so a half-revealed code never appears.
            Qr.Visible = folded >= side;
        }
        QueueRedraw();
    }

    private static void Place(Control c, Rect2 r) { c.Position = r.Position; c.Size = r.Size; }

    /// <summary>
    /// The clock drives the breathing bar and dots. It only grows; the modulo and the fractional
    /// part keep the animation phases bounded.
    /// </summary>
    public override void _Process(double delta) => _clock += delta;

    public override void _Draw()
    {
        Redraws++;
        // Allocation is only sampled while a test turns it on, so normal frames skip the GC query.
        var before = MeasureDrawForTest ? GC.GetAllocatedBytesForCurrentThread() : 0;
        DrawAll();
        if (MeasureDrawForTest)
            DrawAllocatedForTest += GC.GetAllocatedBytesForCurrentThread() - before;
    }

    private void DrawAll()
    {
        var w = Size.X;
        DrawCentered(_sheet.TitleText, UiType.Bold, BottomDrawer.TitleSize, 50, RouteStyle.TextDark);
        DrawCentered(_sheet.SubtitleText, UiType.Medium, UiType.Body, SubtitleBaseline, RouteStyle.TitleWarm);

        if (_sheet.Stage == DuelFriendSheet.Phase.Creating)
        {
            DrawCentered(_sheet.CreatingText, UiType.SemiBold, UiType.Heading, 176, RouteStyle.TitleWarm);
            DrawQuiet();
            return;
        }

        // ---- the header's waiting state: code, QR, the two buttons, the steps ----
        DrawCentered(_sheet.SpacedCode, UiType.Bold, CodeFont, CodeBaseline, RouteStyle.TextDark);

        var side = QrSide();
        var folded = Fold - QrBelow;
        if (folded > 0)
        {
            var top = QrTop + folded - side;
            var frame = new Rect2((w - side) / 2, top, side, side);
            // While folding, the paper is cut to the part below QrTop, so it grows downward from
            // the header instead of sliding over the code text.
            var clip = new Rect2(frame.Position.X, QrTop, side, frame.End.Y - QrTop);
            Box(folded >= side ? frame : clip, DuelQr.Paper, (int)(side / 16));
        }

        var sr = ShareRect;
        Box(sr, RouteStyle.AccentOrange, 44);
        DrawLabel(sr, _sheet.LinkCopiedShown ? "Link copied" : "Share link", RouteStyle.CtaTitle);
        var qb = QrBtnRect;
        // The ghost pill's colours are set on every draw so they follow the current RouteStyle
        // palette.
        _ghost.BgColor = new Color(RouteStyle.PanelInset, 0.6f);
        _ghost.BorderColor = new Color(RouteStyle.TitleWarm, 0.35f);
        DrawStyleBox(_ghost, qb);
        DrawLabel(qb, _sheet.QrButtonLabel, RouteStyle.TextDark);

        DrawSteps();
        DrawWaiting();
        InviteDrawing.DrawTicketNote(this, _box, NoteRect, "Nobody joins in time? Your ticket comes back.", true);
        DrawQuiet();
        if (_sheet.Stage == DuelFriendSheet.Phase.Joined)
            DrawJoined();
    }

    private void DrawSteps()
    {
        // Three equal cells with two gaps fill the full width.
        var cell = (Size.X - 2 * StepGap) / 3;
        var breath = MotionSettings.ReducedMotion
            ? 0.25f
            : (float)((_clock % BreathSec) / BreathSec);
        for (var i = 0; i < 3; i++)
        {
            var x = i * (cell + StepGap);
            var bar = new Rect2(x, StepsTop, cell, BarH);
            Box(bar, new Color(RouteStyle.TitleWarm, 0.18f), 5);
            var done = i < _sheet.StepsDone;
            var current = i == _sheet.StepsDone;
            // The current step breathes between 0.1 and 0.9 of the bar width. With reduced motion
            // the phase is fixed at 0.25, which gives a steady 0.5.
            var w = done ? 1f : current ? 0.5f - 0.4f * Mathf.Cos(breath * Mathf.Tau) : 0f;
            if (w > 0)
                Box(new Rect2(x, StepsTop, Mathf.Max(cell * w, BarH), BarH), RouteStyle.AccentOrange, 5);

            var text = _sheet.StepTexts[i];
            var size = UiType.SemiBold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Body);
            var check = done ? UiType.Bold.GetStringSize(" ✓", HorizontalAlignment.Left, -1, UiType.Body).X : 0;
            var tx = x + (cell - size.X - check) / 2;
            var ty = StepsTop + BarH + StepLabelBelow;
            DrawString(UiType.SemiBold, new Vector2(tx, ty), text,
                HorizontalAlignment.Left, -1, UiType.Body, done ? RouteStyle.TextDark : RouteStyle.TitleWarm);
            if (done)
                DrawString(UiType.Bold, new Vector2(tx + size.X, ty), " ✓",
                    HorizontalAlignment.Left, -1, UiType.Body, Done);
        }
    }

    private void DrawWaiting()
    {
        // One text; only its lead-in changes — pulsing dots while waiting, none
        // once the friend is in. The dots keep a fixed width so the line never
        // shifts under the eye while they pulse.
        var text = _sheet.WaitingText;
        var joined = _sheet.Stage != DuelFriendSheet.Phase.Waiting;
        var size = UiType.Medium.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Body);
        // A fixed 74-unit lead-in is kept for the three dots (2 * 22 gap + 2 * 7 radius, with
        // slack), so the text stays still while they pulse. Once joined it drops to 0 and the line
        // recentres.
        var dots = joined ? 0f : 74;
        var left = (Size.X - size.X - dots) / 2;
        if (!joined)
            for (var i = 0; i < 3; i++)
            {
                var a = 1f;
                if (!MotionSettings.ReducedMotion)
                {
                    // Each dot runs 0.2 s behind the previous one. Taking the fractional part
                    // keeps the phase in [0, 1) even while the early clock makes the cycle
                    // negative. The alpha ranges from 0.25 to 1.
                    var cycle = (_clock - i * 0.2) / DotSec;
                    a = 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Cos(((float)(cycle - Math.Floor(cycle))) * Mathf.Tau));
                }
                DrawCircle(new Vector2(left + DotR, WaitY - UiType.Body * 0.35f) + new Vector2(i * DotGap, 0),
                    DotR, new Color(RouteStyle.AccentOrange, a));
            }
        DrawString(UiType.Medium, new Vector2(left + dots, WaitY), text,
            HorizontalAlignment.Left, -1, UiType.Body, joined ? RouteStyle.TextDark : RouteStyle.TitleWarm);
    }

    /// <summary>Cancel is a quiet text action, never a filled button. Hidden once
    /// the friend is in.</summary>
    private void DrawQuiet()
    {
        if (_sheet.Stage == DuelFriendSheet.Phase.Joined) return;
        // The baseline at row middle plus a third of the font size roughly centres the cap height
        // in the row. DrawLabel and the VS text use the same rule.
        DrawCentered("Cancel duel", UiType.SemiBold, UiType.Title, _quietTop + RowH / 2 + UiType.Title / 3f, RouteStyle.TitleWarm);
    }

    private void DrawJoined()
    {
        // The joined view covers the whole body, and 40 units past each side, with the cream panel
        // drawn over the waiting content painted earlier in the same pass.
        Box(new Rect2(-40, -8, Size.X + 80, Size.Y), RouteStyle.PanelCream);
        const float y = 300;
        var left = new Vector2(Size.X / 2 - 150, y);
        var right = new Vector2(Size.X / 2 + 150, y);
        var avatarRect = new Rect2(left - Vector2.One * AvatarR, Vector2.One * AvatarR * 2);
        var shown = ArrowFlow.Core.UserSettings.Instance?.AvatarId ?? 0;
        if (shown != 0) AvatarArt.Draw(this, shown, avatarRect);
        else
        {
            DrawCircle(left, AvatarR, RouteStyle.AccentOrange);
            Icons.Draw(this, "user", left, AvatarR - 10, RouteStyle.CtaTitle);
        }
        AvatarArt.DrawFrame(this, AvatarFrames.Equipped, avatarRect);
        DrawCircle(right, AvatarR, RouteStyle.AccentPurple);
        var initial = _sheet.OpponentInitial;
        var ini = UiType.Bold.GetStringSize(initial, HorizontalAlignment.Left, -1, UiType.Display);
        DrawString(UiType.Bold, new Vector2(right.X - ini.X / 2, y + UiType.Display / 3f), initial,
            HorizontalAlignment.Left, -1, UiType.Display, RouteStyle.CtaTitle);

        DrawCentered("VS", UiType.Bold, UiType.Headline, y + UiType.Headline / 3f, RouteStyle.TextGold);
        DrawCentered(_sheet.JoinedTitle, UiType.Bold, UiType.Title, y + AvatarR + 90, RouteStyle.TextDark);
        // The countdown is clamped to 1..3, so 0 or a negative value still shows "1", and values
        // above 3 show "3". CountText is preallocated so that _Draw does not build a new string
        // every frame.
        var n = Math.Max(_sheet.Countdown, 1);
        DrawCentered(CountText[Math.Min(n, CountText.Length - 1)],
            UiType.Bold, UiType.CursiveTitle + 24, y + AvatarR + 230, RouteStyle.AccentOrange);
    }

    private void DrawLabel(Rect2 r, string text, Color color)
    {
        var size = UiType.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, UiType.Heading);
        DrawString(UiType.Bold, new Vector2(r.Position.X + (r.Size.X - size.X) / 2,
            r.Position.Y + r.Size.Y / 2 + UiType.Heading / 3f), text,
            HorizontalAlignment.Left, -1, UiType.Heading, color);
    }

    private void Box(Rect2 r, Color c, int radius = 0)
    {
        // One StyleBox is reused for every filled rectangle, so drawing allocates no new objects.
        // Each call overwrites its colour and radius first.
        _box.BgColor = c;
        _box.SetCornerRadiusAll(radius);
        DrawStyleBox(_box, r);
    }

    private void DrawCentered(string text, Font font, int size, float baseline, Color color)
    {
        var s = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        DrawString(font, new Vector2((Size.X - s.X) / 2, baseline), text,
            HorizontalAlignment.Left, -1, size, color);
    }
}
