using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Interaction checks for the game's flows: the look drawer, its pills and the shop.
/// </summary>
public partial class AutoFlowTest : Node
{
    // --------------------------------------------------------------------------------------
    // No-trail row: the drawer's short row is a Shop pill. Pressing it must open the Shop at
    // the Arrow Grid (where trails are sold) and close the drawer. Closing that Shop must not
    // bring back the wordmark over the level's header.
    // --------------------------------------------------------------------------------------
    private async System.Threading.Tasks.Task CheckLookDrawerShopPill()
    {
        Cosmetics.Instance.ResetAll();
        Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
        if (!Progress.Instance.ShopUnlocked)
            Progress.Instance.ReportCompletion(9, 3, RunMode.Softcore);

        var host = new Control { Size = new Vector2(720f, 1280f) };
        AddChild(host);
        var drawer = LookDrawer.Open(host);
        try
        {
            var row = drawer?.NoTrailRow;
            Check(row != null, "no-trail row: (setup) the drawer shows the short row");
            if (drawer == null || row == null)
                return;

            // Waits out the drawer's open animation, capped at 30 frames so a stuck animation
            // cannot hang the run; pressing mid-animation could be ignored or race the close.
            for (int i = 0; i < 30 && drawer.IsAnimating; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Emitting Pressed directly skips input handling and layout, so the row needs no
            // on-screen position.
            row.EmitSignal(BaseButton.SignalName.Pressed);
            // Two frames let deferred work (the shop being added, the drawer starting to close)
            // land before the lookup.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // The shop is looked up among host's children, so it is expected to open under the
            // same host as the drawer.
            var shop = host.GetChildren().OfType<ShopPanel>().FirstOrDefault();
            Check(shop?.FocusedItemRow != null && shop.FocusedItemRow == shop.GridView,
                "no-trail row: the Shop pill opens the Shop at the Arrow Grid, where trails are sold ("
                + (shop?.FocusedItemRow?.GetType().Name ?? "no shop") + ")");

            // Polls up to 30 frames because the drawer may close through an animation rather than
            // at once.
            for (int i = 0; i < 30 && LookDrawer.Current != null; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            Check(LookDrawer.Current == null, "no-trail row: the drawer closes as the Shop opens");
            Check(shop != null && !shop.RestoreWordmarkOnClose, "no-trail row: closing that Shop leaves the level's header alone (no wordmark)");
            shop?.QueueFree();
        }
        finally
        {
            host.QueueFree();
            // One frame lets the queued frees run before the next check starts.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
