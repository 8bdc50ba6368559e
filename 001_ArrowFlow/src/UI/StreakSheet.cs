/*
 * Shows the daily-streak bottom drawer: a title, a subtitle about the daily bonus, a flame badge
 * and two rows for the current and best streak. Open creates the sheet with the streak values and
 * adds it to the parent. The BottomDrawer overrides create one custom-drawn StreakBody and then
 * size and position it. That body reads the sheet's fields on every redraw. A static reference to
 * the most recently opened sheet lets callers find it through Current.
 */
using System.Linq;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The daily-streak popup (mockup 05-misc-screens.html).
/// </summary>
public partial class StreakSheet : BottomDrawer
{
    internal const string Title = "Daily Streak";
    internal const string OkayLabel = "Okay";
    internal const string CurrentLabel = "Current record";
    internal const string BestLabel = "Best record";

    /// <summary>
    /// Holds the most recently opened sheet; Current treats a freed or queued-for-deletion instance
    /// as no sheet.
    /// </summary>
    private static StreakSheet? _open;

    private readonly int _current;
    private readonly int _best;
    private readonly string _subtitle;

    /// <summary>
    /// For example, Subtitle(3) gives "Today's Daily adds +3 streak coins", while 0 or any negative
    /// value falls back to the keep-it-lit hint.
    /// </summary>
    internal static string Subtitle(int dailyBonus) =>
        dailyBonus > 0
            ? $"Today's Daily adds +{dailyBonus} streak coins"
            : "Clear a level each day to keep it lit";

    internal static StreakSheet? Current
        => _open != null && GodotObject.IsInstanceValid(_open) && !_open.IsQueuedForDeletion()
            ? _open
            : null;

    public static StreakSheet? Open(Node parent, int currentStreak, int bestStreak,
        int dailyBonus = 0)
    {
        // Refuses to open, returning null with no haptic, while a sheet is current or the parent
        // already has any drawer not queued for deletion, so drawers never stack on one parent.
        if (Current != null || parent.GetChildren().OfType<BottomDrawer>()
            .Any(d => !d.IsQueuedForDeletion()))
        {
            return null;
        }

        HapticFeedback.Selection();
        // Assigned before AddChild so Current already returns this sheet when the node enters the
        // tree.
        _open = new StreakSheet(currentStreak, bestStreak, dailyBonus);
        parent.AddChild(_open);
        return _open;
    }

    private StreakSheet(int currentStreak, int bestStreak, int dailyBonus)
    {
        _current = currentStreak;
        _best = bestStreak;
        _subtitle = Subtitle(dailyBonus);
    }

    /// <summary>
    /// With a zero bonus this gives the fallback subtitle, and with a zero current streak the flame
    /// is unlit.
    /// </summary>
    public StreakSheet() : this(0, 0, 0)
    {
    }

    protected override string ActionLabel => OkayLabel;
    protected override string ActionName => "OkayBtn";

    internal string CurrentText => _current.ToString();
    internal string BestText => _best.ToString();
    internal string SubtitleText => _subtitle;
    /// <summary>
    /// Only a positive current streak lights the badge flame; zero or negative draws it faded at
    /// the idle alpha.
    /// </summary>
    internal bool FlameLit => _current > 0;

    /// <summary>
    /// The flame + two stat rows are one custom-drawn body, laid out in the
    /// mockup's coordinates, so it is one drawing pass instead of a stack of
    /// separately-laid-out pieces.
    /// </summary>
    private StreakBody? _body;

    protected override void BuildContent()
    {
        Name = nameof(StreakSheet);
        _body = new StreakBody(this)
        {
            Name = "Body",
            Size = new Vector2(ContentWidth, ContentHeight),
        };
        AddChild(_body);
    }

    protected override void ApplyLayout()
    {
        // The null-forgiving dereference assumes BuildContent has already created the body.
        _body!.Size = new Vector2(ContentWidth, ContentHeight);
    }

    protected override void MoveContent(float top)
    {
        // Places the body 40 units in from the left and 48 below the given content top.
        _body!.Position = new Vector2(40f, top + 48f);
    }

    protected override void OnAction() => Dismiss();

    /// <summary>The mockup's flame badge, subtitle, and stat rows, drawn in
    /// body-local coordinates (the mockup's own absolute coordinates minus
    /// its container's own start position).</summary>
    internal sealed partial class StreakBody : Control
    {
        // Mockup 05 coordinates, relative to the body's own top-left.
        private const float SubtitleBaseline = 100f;
        private const float BadgeCenterY = 214f;
        private const float BadgeRadius = 64f;
        private const float BadgeIconSize = 72f;
        private const float InsetTop = 326f;
        private const float InsetPad = 16f;
        private const float InsetRowH = 56f;
        private const float InsetTextPad = 24f;
        private const float InsetRadius = 18f;

        private readonly StreakSheet _sheet;
        private readonly StyleBoxFlat _box = new();

        public StreakBody(StreakSheet sheet)
        {
            _sheet = sheet;
            MouseFilter = MouseFilterEnum.Ignore;
            _box.SetCornerRadiusAll((int)InsetRadius);
        }

        public override void _Draw()
        {
            BottomDrawer.DrawTitle(this, StreakSheet.Title, 0f, 0f, Size.X, 0f);

            // Centers the subtitle by measuring its width: x = (Size.X - width) / 2.
            var subtitleSize = UiType.Medium.GetStringSize(_sheet._subtitle,
                HorizontalAlignment.Left, -1f, (int)UiType.Body);
            DrawString(UiType.Medium, new Vector2((Size.X - subtitleSize.X) / 2f,
                SubtitleBaseline), _sheet._subtitle, HorizontalAlignment.Left, -1f,
                (int)UiType.Body, RouteStyle.TitleWarm);

            // Flame badge: solid circle fill + warm border ring.
            var badgeCenter = new Vector2(Size.X / 2f, BadgeCenterY);
            DrawCircle(badgeCenter, BadgeRadius, RouteStyle.PanelInset);
            // Draws a closed 2-unit ring of 48 segments around the filled circle, forming the
            // badge border.
            DrawArc(badgeCenter, BadgeRadius, 0f, Mathf.Tau, 48, RouteStyle.TitleWarm,
                2f, antialiased: false);
            StreakFlame.DrawFlame(this, badgeCenter, BadgeIconSize, _sheet.FlameLit, 0);

            _box.BgColor = RouteStyle.PanelInset;
            // Inset height is 16 * 2 + 56 * 2 = 144, so the rounded panel spans y 326 to 470
            // across the full width.
            var inset = new Rect2(0f, InsetTop, Size.X, InsetPad * 2 + InsetRowH * 2);
            DrawStyleBox(_box, inset);

            DrawStatRow(inset, 0, StreakSheet.CurrentLabel, _sheet.CurrentText);
            DrawStatRow(inset, 1, StreakSheet.BestLabel, _sheet.BestText);
        }

        private void DrawStatRow(Rect2 inset, int index, string label, string value)
        {
            // For row 0 the baseline is 326 + 16 + 0 + 28 plus Heading / 2.8. Row 1 adds another
            // 56, so each label sits roughly centred in its 56-unit row.
            var rowBaseline = inset.Position.Y + InsetPad + index * InsetRowH + InsetRowH / 2f
                + UiType.Heading / 2.8f;
            DrawString(UiType.Medium, new Vector2(inset.Position.X + InsetTextPad, rowBaseline),
                label, HorizontalAlignment.Left, -1f, (int)UiType.Heading,
                RouteStyle.TitleWarm);
            // The value is measured so its right edge ends 24 units inside the inset's right edge;
            // the label stays left-aligned at the same inset.
            var valueWidth = UiType.SemiBold.GetStringSize(value, HorizontalAlignment.Left,
                -1f, (int)UiType.Heading).X;
            DrawString(UiType.SemiBold, new Vector2(
                inset.End.X - InsetTextPad - valueWidth, rowBaseline), value,
                HorizontalAlignment.Left, -1f, (int)UiType.Heading, RouteStyle.TextDark);
        }
    }
}
