/*
 * Confirmation modal for a grid spot purchase: it builds a preview body for Spot when one is
 * available and labels its action button with ConfirmLabel. Its action calls Dismiss, then raises
 * Confirmed. Pressed Space, Enter and keypad Enter are not passed to the base key handler.
 */
using System;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

internal sealed partial class ShopGridConfirmSheet : InfoModal
{
    internal string ConfirmLabel { get; init; } = "Buy";

    internal GridSpotBody Spot { get; init; }

    protected override Control MakeBody(float width)
    {
        // Uses the base body when Spot is null or no preview is produced for it.
        if (Spot != null && ShopGridItemPreview.For(Spot, width) is { } preview)
        {
            return new ShopGridBuyBody(Title, Lines, width, preview);
        }

        return base.MakeBody(width);
    }

    internal event Action Confirmed;

    protected override string ActionLabel => ConfirmLabel;

    protected override string ActionName => "ConfirmBtn";

    protected override void OnAction()
    {
        // Dismiss runs before Confirmed, so handlers run after it.
        Dismiss();
        Confirmed?.Invoke();
    }

    internal void ConfirmForTest() => OnAction();

    internal string ActionTextForTest => ActionLabel;

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true } key &&
            (key.Keycode == Key.Space || key.Keycode == Key.Enter || key.Keycode == Key.KpEnter))
        {
            return;
        }

        base._UnhandledKeyInput(@event);
    }
}
