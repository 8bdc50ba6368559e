using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// SettingsProbe — one-shot script-mode check that the settings gear opens the
/// settings panel, in two flows:
///
///   fresh-open:        gear from the freshly loaded home screen
///   after-level-menu:  gear after a casual L1 is started and its level menu pressed
///
/// Each flow: clicks the gear like a real tap, logs the hovered control, whether
/// Pressed fired and how many SettingsPanel nodes are in the scene, then emits
/// pressed directly as a control when no panel opened.
/// </summary>
public partial class SettingsProbe : Node
{
    public override void _Ready()
    {
        var w = new SettingsWorker();
        // Deferred add lets the worker outlive the scene change it triggers, since it hangs off
        // the root rather than the current scene.
        GetTree().Root.CallDeferred("add_child", w);
    }
}

public partial class SettingsWorker : Node
{
    public override async void _Ready()
    {
        // 540x960 window.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Delay(0.3);
        // ChangeSceneToFile swaps scenes only at the end of the frame, hence the delay before the
        // scene is read.
        GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
        await Delay(0.6);
        await ClickSettings("fresh-open");

        // Flow 2: start a casual L1, press the level menu button, then the gear.
        GameManager.Instance.StartCasual(1, RunMode.Softcore);
        GetTree().ChangeSceneToFile("res://src/Gameplay/LevelScene.tscn");
        await Delay(0.8);
        var gm = GameManager.Instance;
        var probeScene = GetTree().CurrentScene as LevelScene;
        // Diagnose: are we actually on the level scene, or did the change not take?
        GD.Print($"PROBE: level scene = {GetTree().CurrentScene?.Name} state={gm.CurrentState != null}");
        ((Button)probeScene.GetNode("UI/TopBar/LeftIcon0")).EmitSignal("pressed"); // level menu button
        await Delay(1.2);
        GD.Print($"PROBE: current scene after level-menu = {GetTree().CurrentScene?.Name}");
        await ClickSettings("after-level-menu");

        GD.Print("SETTINGS PROBE DONE");
        GetTree().Quit();
    }

    // Clicks the settings gear like a real tap (motion + press + release through Input),
    // logs the hovered control and whether Pressed fired, then emits pressed directly
    // when no panel opened.
    private async Task ClickSettings(string label)
    {
        var home = GetTree().CurrentScene;
        // Screenshot of the current frame for review.
        Godot.DirAccess.MakeDirRecursiveAbsolute("user://shots");
        GetTree().Root.GetTexture().GetImage().SavePng($"user://shots/settings_probe_{label}.png");
        // Panels are matched by type name, and only as direct children of the current scene.
        GD.Print($"PROBE[{label}]: scene={home.Name} panelsBefore={home.GetChildren().Count(c => c.GetType().Name == "SettingsPanel")}");
        // Log every TopBar button's global rect first.
        var bar2 = home.GetChildren().OfType<TopBar>().FirstOrDefault();
        if (bar2 == null) { GD.Print($"PROBE[{label}]: NO TOPBAR FOUND"); return; }
        var btns = bar2.GetChildren().OfType<Button>().ToList();
        GD.Print($"PROBE[{label}]: topbar buttons={btns.Count} " + string.Join(" ", btns.Select(b => $"{b.Name}@{b.GlobalPosition},{b.Size}")));
        // The first TopBar button is taken as the gear; an empty bar gives null and the next line
        // throws.
        var gearA = btns.FirstOrDefault();
        var rectA = new Rect2(gearA.GlobalPosition, gearA.Size);
        Vector2 clickPt = rectA.GetCenter();
        bool pressedFired = false;
        // The handler is never removed, so a second call on the same button would log once per
        // earlier subscription.
        gearA.Pressed += () => { pressedFired = true; GD.Print($"PROBE[{label}]: settings Pressed signal fired"); };
        // Map design coords (720x1280) -> window coords.
        var ws = DisplayServer.WindowGetSize();
        // Canvas is 720x1280 in design units; in the 540x960 window the factor is 0.75, so
        // (360,640) maps to (270,480).
        Vector2 map = new Vector2(ws.X, ws.Y) / new Vector2(720f, 1280f);
        Vector2 windowPt = clickPt * map;
        var m = new InputEventMouseMotion();
        m.Position = windowPt; m.GlobalPosition = windowPt;
        Input.ParseInputEvent(m);
        await Delay(0.1);
        var ev = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
        ev.Position = windowPt;
        Input.ParseInputEvent(ev);
        var up = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false };
        up.Position = windowPt;
        await Delay(0.1);
        // Release is sent apart from the press so the button sees a full tap, not a single event.
        Input.ParseInputEvent(up);
        await Delay(0.5);
        var hovered = GetTree().Root.GuiGetHoveredControl();
        GD.Print($"PROBE[{label}]: click at canvas {clickPt} window {windowPt} -> panelsAfter={home.GetChildren().Count(c => c.GetType().Name == "SettingsPanel")} pressedFired={pressedFired} hovered={hovered?.GetType().Name}@{hovered?.GlobalPosition}");
        // Direct emit tells a hit-test miss (panel opens now) from a broken handler (still none).
        if (home.GetChildren().Count(c => c.GetType().Name == "SettingsPanel") == 0 && gearA != null)
        { gearA.EmitSignal("pressed"); await Delay(0.4); GD.Print($"PROBE[{label}]: direct emit -> panelsAfter={home.GetChildren().Count(c => c.GetType().Name == "SettingsPanel")}"); }
    }
    private async Task Delay(double sec)
    {
        await ToSignal(GetTree().CreateTimer(sec), SceneTreeTimer.SignalName.Timeout);
    }
}
