using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// Headless test of the settings panel's host. A screen parented straight to the scene root sits
/// beneath a level's top bar and is out of reach, so these checks cover where the panel's screens
/// hang and the Shift+? overlay that shares the same host.
public partial class AutoFlowTest
{
    private async Task CheckSettingsSubScreenParent()
    {
        // A bare CanvasLayer stands in for a level's HUD layer: it hosts the panel but is not the
        // current scene.
        CanvasLayer scene = new() { Name = "UI" };
        AddChild(scene);
        SettingsPanel.Toggle(scene, false);
        SettingsPanel panel = scene.GetChildren().OfType<SettingsPanel>().Single();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The frame wait lets the panel finish entering the tree; the check only means something
        // if the host differs from the current scene, as in a real level.
        Check(GetTree().CurrentScene != scene, "settings parent: the panel's host is not the current scene (as in a level)");

        // Every row that opens a screen drops it on the panel's own host, above the panel, never on
        // the scene root. A screen that grew up under a level's top bar lands beneath it.
        (string row, Type screen, string what)[] rows =
        [
            ("FeedbackRowBtn", typeof(FeedbackScreen), "Feedback"),
            ("PrivacyRowBtn", typeof(PrivacyTermsScreen), "Privacy & Terms"),
            ("HotkeysRowBtn", typeof(HotkeysSheet), "Hotkeys"),
            ("TipsRowBtn", typeof(TipsSheet), "Tips"),
        ];
        foreach ((string row, Type screen, string what) in rows)
        {
            Button button = panel.FindChild(row, true, false) as Button;
            Check(button != null, $"settings parent: the Settings panel carries a {what} row");
            button?.EmitSignal(BaseButton.SignalName.Pressed);
            Control opened = scene.GetChildren().Where(c => c.GetType() == screen).Cast<Control>()
                .SingleOrDefault();
            // A higher index draws later within the same CanvasLayer, so the screen must sit after
            // the panel to be on top of it.
            Check(opened != null && opened.GetIndex() > panel.GetIndex(),
                $"settings parent: {what} opens on the panel's own host, above it, not on the scene root beneath");
            // Each screen is freed and a frame awaited before the next row, so the Single lookup
            // never sees a leftover screen of the same type.
            opened?.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        // Toggling a second time is expected to close the panel before its host is freed.
        SettingsPanel.Toggle(scene, false);
        scene.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The overlay shares that host. On a scene with no UI layer of its own it resolves to the
        // scene, so it stays where it always was.
        HotkeysSheet.Toggle(GetTree());
        // Null-conditional so that a missing current scene fails the check instead of throwing.
        HotkeysSheet sheet = GetTree().CurrentScene?.GetChildren().OfType<HotkeysSheet>().SingleOrDefault();
        Check(sheet != null, "settings parent: Shift+? opens Hotkeys on a scene with no UI layer of its own");
        HotkeysSheet.Toggle(GetTree());
        // The toggle defers the close, so pump once before the frame is awaited.
        PumpDrawer(sheet, 0.016);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // IsInstanceValid turns false only once the queued free has run, which needs the awaited
        // frame.
        Check(!IsInstanceValid(sheet), "settings parent: Shift+? still toggles the panel shut");

        LevelScene level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        AddChild(level);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        CanvasLayer levelUi = level.GetNode<CanvasLayer>("UI");
        // DefaultHost is called on an instance added under the test node, not on the current
        // scene, so the lookup must go by the passed node.
        Check(HotkeysSheet.DefaultHost(level) == levelUi,
            "settings parent: in a level Shift+? resolves to the HUD's own CanvasLayer, not the layer-0 scene root");

        HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Check(HotkeysSheet.DefaultHost(home) == home, "settings parent: on a scene with no UI layer of its own it still resolves to the scene");

        HotkeysSheet.Show(GetTree(), HotkeysSheet.DefaultHost(level));
        HotkeysSheet fromLevel = levelUi.GetChildren().OfType<HotkeysSheet>().SingleOrDefault();
        // The top bar and the overlay share the level's UI layer, so sibling order alone decides
        // which one receives input first.
        Check(fromLevel != null && fromLevel.GetIndex() >
              levelUi.GetChildren().OfType<TopBar>().First().GetIndex(),
            "settings parent: the panel sits above the level's top bar, so its back arrow is reachable");
        fromLevel.QueueFree();

        level.QueueFree();
        home.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
