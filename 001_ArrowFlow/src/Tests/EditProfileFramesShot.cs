/*
 * Drives EditProfileScreen through its avatar tab and frame tab, saving a PNG of the viewport
 * after each step. Run reads key=value arguments, applies the light or dark palette and reports a
 * completion to Progress. It then adds the screen as a child and presses tab and tile buttons by
 * node name, waiting frames or a timer before each of three captures, then quits the tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Screenshots EditProfileScreen's AVATAR/FRAME tabs: the grid layout and the glow on the selected frame. Run:
///   godot --path ArrowFlow res://tests/EditProfileFramesShot.tscn -- theme=light|dark [out=DIR]
/// Outputs user://shots/frames/{light|dark}-{name}.png
/// </summary>
public partial class EditProfileFramesShot : Node
{
    public override void _Ready() => Run();

    private async Task Frames(int n)
    {
        for (int i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Run()
    {
        // Each user argument is split at its first '=', so "out=a=b" gives key "out" and value
        // "a=b". Arguments with no '=' are dropped, and a repeated key makes ToDictionary throw.
        Dictionary<string, string> a = OS.GetCmdlineUserArgs()
            .Select(s => s.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        // Any theme value other than exactly "dark", or no theme at all, gives the light palette.
        bool dark = a.GetValueOrDefault("theme") == "dark";
        string outDir = a.GetValueOrDefault("out", ProjectSettings.GlobalizePath("user://shots/frames"));
        DirAccess.MakeDirRecursiveAbsolute(outDir);

        RouteStyle.ApplyPalette(dark);
        Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
        var screen = new EditProfileScreen();
        AddChild(screen);
        await Frames(30);
        Shot(outDir, dark, "avatar-tab");

        screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
        screen.GetNode<Button>("FrameTile01").EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(30);
        Shot(outDir, dark, "frame-unlocked");

        screen.GetNode<Button>("FrameTile09").EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree().CreateTimer(8.0), SceneTreeTimer.SignalName.Timeout);
        Shot(outDir, dark, "frame-locked");
        GetTree().Quit();
    }

    private void Shot(string dir, bool dark, string name)
    {
        // For example, dir "/tmp/s", dark and "avatar-tab" give "/tmp/s/dark-avatar-tab.png".
        string path = $"{dir}/{(dark ? "dark" : "light")}-{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }
}
