/*
 * Renders a row of quantity pills plus a right-anchored cost readout, and turns taps on the pills
 * into a callback. The constructor adds one invisible flat Button per QuantityChoices entry, each
 * reporting its own index to pick. On each resize those buttons are moved onto the slots PillRect
 * computes, so hit areas match the painted pills. Show stores the selected index and queues a
 * redraw, and _Draw paints the pills, highlighting the selected one, then the lead text, a coin
 * and that index's total.
 */
using System;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

[Tool]
internal sealed partial class TicketStepper : Control
{
    private const float PillW = 96f;
    private const float PillGap = 12f;
    private const float CoinSize = 32f;
    private const float CoinGap = 8f;

    private int _choice;

    public TicketStepper(Action<int> pick)
    {
        // The parent view owns the touch, drag-scroll included — this control
        // only drives the twin labels, so a press on it must fall through.
        MouseFilter = MouseFilterEnum.Ignore;

        var clear = new StyleBoxEmpty();
        for (int c = 0; c < ArenaTickets.QuantityChoices.Length; c++)
        {
            // Copy the loop counter, since the lambda would otherwise capture the shared c and
            // every pill would report the final count.
            int choice = c;
            var pill = new Button
            {
                Name = "Qty" + ArenaTickets.QuantityChoices[c],
                Flat = true,
                FocusMode = FocusModeEnum.None,
            };
            // Empty style boxes in every state make the Button draw nothing; its look comes from
            // _Draw, and it only supplies the hit area.
            foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
                pill.AddThemeStyleboxOverride(state, clear);
            pill.Pressed += () => pick(choice);
            AddChild(pill);
        }
    }

    // Editor-only parameterless ctor — see CharacterPreview.
    public TicketStepper() : this(_ => { }) { }

    /// <summary>Pill rects in the strip's own coordinates, at 0,0.</summary>
    internal static Rect2 PillRect(int index, float height)
    {
        // Slots step by width plus gap, so index 2 starts at x = 2 * (96 + 12) = 216 and is 96
        // wide at full strip height.
        return new Rect2(index * (PillW + PillGap), 0f, PillW, height);
    }

    public override void _Notification(int what)
    {
        // 40 == NOTIFICATION_RESIZED
        if (what != (int)NotificationResized) return;
        int i = 0;
        foreach (Node node in GetChildren(false))
        {
            // Only Button children advance i, so pills take slots in the order they were added,
            // matching QuantityChoices.
            if (node is Button pill)
            {
                Rect2 r = PillRect(i++, Size.Y);
                pill.Position = r.Position;
                pill.Size = r.Size;
            }
        }
    }

    /// <summary>
    /// The index must be valid for TicketSheet's arrays, because _Draw looks the totals up by it;
    /// there is no change check, so every call redraws.
    /// </summary>
    internal void Show(int choice)
    {
        _choice = choice;
        QueueRedraw();
    }

    public override void _Draw()
    {
        for (int i = 0; i < ArenaTickets.QuantityChoices.Length; i++)
        {
            Rect2 rect = PillRect(i, Size.Y);
            bool selected = i == _choice;
            CanvasDrawing.DrawRoundedFlatRect(this, rect,
                selected ? RouteStyle.AccentPurple : RouteStyle.PanelInset, rect.Size.Y / 2f);
            string label = TicketSheet.ChoiceLabels[i];
            float lw = UiType.SemiBold
                .GetStringSize(label, HorizontalAlignment.Left, -1f, UiType.Heading).X;
            DrawString(UiType.SemiBold,
                new Vector2(rect.Position.X + (rect.Size.X - lw) / 2f,
                    rect.Position.Y + rect.Size.Y / 2f + 9f),
                label, HorizontalAlignment.Left, -1f, UiType.Heading,
                selected ? RouteStyle.CtaTitle : RouteStyle.TextDark);
        }

        // Twin labels right-anchored, one coin glyph between them.
        string leads = TicketSheet.TotalLeads[_choice];
        string total = TicketSheet.Totals[_choice];
        float leadsW = UiType.Medium
            .GetStringSize(leads, HorizontalAlignment.Left, -1f, UiType.Body).X;
        float totalW = UiType.Bold.GetStringSize(total, HorizontalAlignment.Left,
            -1f, UiType.Heading).X;
        // Laid out right to left: total flush with the right edge, then the 8 gap, the 32 coin and
        // the lead text; the coin centre adds half its size to sit inside that 32 span.
        float leadsX = Size.X - totalW - CoinGap - CoinSize - leadsW;
        float baseline = Size.Y / 2f + 8f;
        DrawString(UiType.Medium, new Vector2(leadsX, baseline), leads,
            HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TitleWarm);
        CoinIcon.DrawCoin(this, new Vector2(leadsX + leadsW + CoinSize / 2f,
            Size.Y / 2f), CoinSize);
        DrawString(UiType.Bold, new Vector2(Size.X - totalW, baseline + 1f), total,
            HorizontalAlignment.Left, -1f, UiType.Heading, RouteStyle.TextDark);
    }
}
