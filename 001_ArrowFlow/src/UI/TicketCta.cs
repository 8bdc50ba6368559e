using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

[Tool]
internal sealed partial class TicketCta : Control
{
    private const float CoinSize = 36f;
    private const float CoinGap = 8f;

    internal bool Muted { get; private set; }

    private readonly StyleBoxFlat _box = new();
    /// <summary>
    /// -1 means nothing shown yet, so the first Show call always redraws, and _Draw falls back to
    /// the muted text until then.
    /// </summary>
    private int _choice = -1;

    public TicketCta()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _box.SetCornerRadiusAll(24);
    }

    /// <summary>
    /// Total and colour in one call so two consecutive redraws can't observe
    /// the tombstone — the amount and its affordability move together. Returns
    /// whether anything visual changed, so the caller can hold off its
    /// bounce-in on a stepper no-op (a re-entry at the disabled cap).
    /// </summary>
    internal bool Show(int choice, bool muted)
    {
        // Returning false on an unchanged pair lets the caller skip its bounce-in animation.
        if (choice == _choice && muted == Muted) return false;
        _choice = choice;
        Muted = muted;
        QueueRedraw();
        return true;
    }

    public override void _Draw()
    {
        _box.BgColor = Muted ? RouteStyle.DropletEmpty : RouteStyle.AccentOrange;
        DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));

        float baseline = Size.Y / 2f + UiType.Title / 3f;
        // A negative choice would index out of range below, so it shares the muted branch.
        if (Muted || _choice < 0)
        {
            float w = UiType.SemiBold.GetStringSize("Not enough coins",
                HorizontalAlignment.Left, -1f, UiType.Title).X;
            DrawString(UiType.SemiBold,
                new Vector2((Size.X - w) / 2f, baseline), "Not enough coins",
                HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.PanelCream);
            return;
        }

        string lead = TicketSheet.CtaLeads[_choice];
        string cost = TicketSheet.Totals[_choice];
        float leadW = UiType.SemiBold.GetStringSize(lead, HorizontalAlignment.Left,
            -1f, UiType.Title).X;
        float costW = UiType.SemiBold.GetStringSize(cost, HorizontalAlignment.Left,
            -1f, UiType.Title).X;
        // Centres the whole lead, coin and cost group horizontally inside the button.
        float startX = (Size.X - leadW - CoinSize - CoinGap - costW) / 2f;
        DrawString(UiType.SemiBold, new Vector2(startX, baseline), lead,
            HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.PanelCream);
        // 18 is the coin's half size, centring it just past the lead label.
        CoinIcon.DrawCoin(this, new Vector2(startX + leadW + 18f, Size.Y / 2f), CoinSize);
        DrawString(UiType.SemiBold,
            new Vector2(startX + leadW + CoinSize + CoinGap, baseline), cost,
            HorizontalAlignment.Left, -1f, UiType.Title, RouteStyle.PanelCream);
    }
}
