using System;
using System.Linq;
using Godot;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>SettingsPanel'i açar, Hotkeys/Tips satır butonlarının varlığını kontrol eder ve paneli kapatır.</summary>
    private async System.Threading.Tasks.Task<(bool hotkeysOk, bool tipsOk)> ReadRowButtons()
    {
        var ui = new CanvasLayer { Name = "UI" };
        AddChild(ui);
        SettingsPanel.Toggle(ui, false);
        var panel = ui.GetChildren().OfType<SettingsPanel>().Single();
        // One frame lets the panel build its rows before they are searched for.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // FindChild with owned=false is needed because rows added from code have no owner and
        // would otherwise be skipped.
        var hk = panel.FindChild("HotkeysRowBtn", true, false) != null;
        var tips = panel.FindChild("TipsRowBtn", true, false) != null;
        // The second Toggle call closes the panel opened above, leaving the UI as it was before
        // the test.
        SettingsPanel.Toggle(ui, false);
        ui.QueueFree();
        // QueueFree only frees at frame end, so this wait keeps the freed layer from leaking into
        // the next test.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return (hk, tips);
    }

    /// <summary>FeedbackScreen'e Escape tuşu basışı gönderir.</summary>
    private async System.Threading.Tasks.Task EscapeClose(FeedbackScreen s)
    {
        s._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        PumpDrawer(s, 0.016);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Sheet'i üst kenarından tutup aşağı sürükler ve bırakır.</summary>
    private async System.Threading.Tasks.Task SwipeDownClose(FeedbackScreen s)
    {
        float topY = s.SheetRect.Position.Y;
        s.PointerDown(new Vector2(360, topY + 20));
        s.PointerMove(new Vector2(360, topY + 60));
        // The drag ends a quarter of the sheet height plus 30 pixels below the grab point, so a
        // 1000-pixel sheet is dragged 280 pixels down.
        s.PointerMove(new Vector2(360, topY + 20 + s.SheetRect.Size.Y * 0.25f + 30)); // Aşağı kaydırma
        s.PointerUp();
        PumpDrawer(s, 0.016);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // Tepki vermesi için bir frame bekle
    }

    /// <summary>A left press at <paramref name="at"/>, beside the sheet: the tap outside.</summary>
    private static void _RevealSheetForTest(BottomDrawer s, Vector2 at) =>
        s._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });

    /// <summary>FeedbackScreen sheet'ini test için açığa çıkarır.</summary>
    private async System.Threading.Tasks.Task TapOutsideClose(FeedbackScreen s)
    {
        _RevealSheetForTest(s, new Vector2(360, 40));
        PumpDrawer(s, 0.016);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // ---------- Dokunmatik Simülasyonu ----------

    /// <summary>Viewport.PushInput aracılığıyla ekranın belirli bir noktasına dokunup bırakır (touch down/up).</summary>
    private async System.Threading.Tasks.Task _PushTouch(Vector2 p)
    {
        GetViewport().PushInput(new InputEventScreenTouch
        {
            Index = 0,
            Pressed = true,
            Position = p,
        }, true);
        // A frame must pass between press and release, or both events arrive together and the
        // target may never see a held touch.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GetViewport().PushInput(new InputEventScreenTouch
        {
            Index = 0,
            Pressed = false,
            Position = p,
        }, true);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Verilen saniye kadar bekler (duraklatılmışken de işler).</summary>
    private async System.Threading.Tasks.Task AwaitSeconds(double sec)
    {
        // The second argument makes the timer keep counting while the scene tree is paused, so a
        // test that pauses the game still resumes here.
        await ToSignal(GetTree().CreateTimer(sec, true), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>Verilen saniye kadar bekler (duraklatılmışken de işler).</summary>
    private async System.Threading.Tasks.Task _WaitSeconds(double sec)
    {
        await ToSignal(GetTree().CreateTimer(sec, true), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>720x1280 boyutunda bir taşıyıcı Control ekler ve bir frame sonra döndürür.</summary>
    private async System.Threading.Tasks.Task<Control> BuildFitHost()
    {
        // 720x1280 matches the x of 360 used by the sheet tests, the horizontal centre of this
        // size.
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return host;
    }

    /// <summary>Dört frame bekler.</summary>
    private async System.Threading.Tasks.Task WaitForLayout()
    {
        for (int i = 0; i < 4; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
