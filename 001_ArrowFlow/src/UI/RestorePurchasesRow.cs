// Restore-purchases action row - a cream card like the settings rows,
// just an action NOT a toggle: tap fires the store restore. The visible
// pill is purely decorative - an invisible Button spans the row and
// fires ArrowFlow.Billing.Iap.Restore.
using Godot;

namespace ArrowFlow.UI;

internal sealed partial class RestorePurchasesRow : Control
{
    internal const string Label = "Restore Purchases";
    internal const string PillLabel = "Restore";
    private const float CardRadius = 20f;

    public RestorePurchasesRow()
    {
        Name = "RestorePurchasesRow";
        // The row itself ignores input so taps reach the child button instead.
        MouseFilter = MouseFilterEnum.Ignore;
        // The transparent button is hit-testing only; pressing fires the
        // purchase restore.
        var btn = new Button
        {
            Name = "RestorePurchasesBtn",
            MouseFilter = MouseFilterEnum.Pass
        };
        // One shared empty stylebox for every state keeps the button invisible in all of them,
        // including hover and keyboard focus.
        var empty = new StyleBoxEmpty();
        foreach (var s in new[] { "normal", "hover", "pressed", "focus" })
            btn.AddThemeStyleboxOverride(s, empty);
        btn.Pressed += ArrowFlow.Billing.Iap.Restore;
        AddChild(btn);
        // The button is not anchored, so it must be resized by hand; without this it keeps its
        // initial size and the row is only partly tappable.
        Resized += () => btn.Size = Size;
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        var bg = new StyleBoxFlat { BgColor = RouteStyle.PanelCream };
        // Uses a literal 20 rather than CardRadius; changing the constant alone does not change
        // the card.
        bg.SetCornerRadiusAll(20);
        DrawStyleBox(bg, r);
        float cy = r.Size.Y / 2;
        Icons.Draw(this, "rotate", new Vector2(46, cy), 50f, RouteStyle.TitleWarm);
        DrawString(UiType.SemiBold, new Vector2(92, cy + 9.285714f), Label, HorizontalAlignment.Left, -1, 26, RouteStyle.TextDark);
        // The pill - same geometry as the shop's equip pill. Purely
        // decorative: the hit target is the whole row.
        var pr = ShopPills.EquipRect(r.Size.X, cy);
        var pillBg = new StyleBoxFlat { BgColor = RouteStyle.AccentOrange };
        pillBg.SetCornerRadiusAll(24);
        DrawStyleBox(pillBg, pr);
        var psz = UiType.SemiBold.GetStringSize(PillLabel, HorizontalAlignment.Left, -1, 20);
        // Centers the label horizontally in a 108-wide pill, e.g. a 60-wide string starts at (108
        // - 60) / 2 = 24.
        DrawString(UiType.SemiBold, pr.Position + new Vector2((108 - psz.X) / 2, 31.142857f), PillLabel, HorizontalAlignment.Left, -1, 20, RouteStyle.PanelCream);
    }
}
