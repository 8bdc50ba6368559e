using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;



/// <summary>
/// Shield Guardian coat — shot sheet. Each surface is captured through a
/// 720-wide stretched viewport at 720 and 1080 pixels: the level HUD without
/// and with the Shield, the HUD 0.30s into the break beat, and the shop's
/// shield row, in both palettes. Run:
///   godot --headless --path . tests/ShieldGuardianShot.tscn -- --out=...
/// </summary>
public partial class ShieldGuardianShot : Node
{
    string _out = "";

    public override async void _Ready()
    {
        try { await Run(); }
        catch (Exception e) { GD.PushError("SHIELD GUARDIAN SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    async System.Threading.Tasks.Task Run()
    {
        var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
        // This default is used only when no "out=" argument is given.
        _out = args.GetValueOrDefault("out", "C:/Users/qauser/Dropbox/ArrowFlow-dev-shots/shield-guardian");
        DirAccess.MakeDirRecursiveAbsolute(_out);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);
        // Marking every tip seen up front keeps banners out of all later captures.
        foreach (var tip in Tips.All) TipsQueue.MarkSeen(tip.Id);   // no tip banner covers the bars

        foreach (var dark in new[] { false, true })
        {
            // Before any level/screen builds.
            RouteStyle.ApplyPalette(dark);
            var theme = dark ? "dark" : "light";

            // The level HUD without, then with the Shield, and 0.30s into the break beat.
            foreach (var width in new[] { 720, 1080 })
            {
                var tag = $"{theme}_{width}";
                // A breakAt of -1 means no break beat; any value of 0 or more advances the break
                // to that time.
                await Capture("hud_no_shield_" + tag, width, 1280, sub => Level(sub, false, -1));
                await Capture("hud_shield_" + tag, width, 1280, sub => Level(sub, true, -1));
                await Capture("hud_mid_break_" + tag, width, 1280, sub => Level(sub, true, 0.30f));

                // Shop: the Shield row at each width.
                await Capture("shop_row_" + tag, width, 340, sub =>
                {
                    sub.AddChild(new ShieldRowsProbe { Size = new Vector2(720, 340) });
                    return Wait(0.5);
                });
            }
        }
        GD.Print("SHIELD GUARDIAN SHOTS SAVED to " + _out);
        GetTree().Quit(0);
    }

    async System.Threading.Tasks.Task Level(SubViewport sub, bool shield, float breakAt)
    {
        // Without a shield, guidance is spent until none remain; with one, a shield is added.
        GameManager.Instance.StartCasual(22);
        var state = GameManager.Instance.CurrentState;
        while (state.ShieldsRemaining > 0 && !shield) state.UseGuidance();
        if (shield) state.AddShield();
        var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
        sub.AddChild(level);
        await Wait(1.0);
        if (breakAt >= 0)
        {
            var hearts = level.GetNode<HeartsBar>("UI/Hearts");
            // The shield is spent before the absorb is triggered, so the HUD state matches the
            // break animation.
            state.UseGuidance();
            hearts.TriggerShieldAbsorb();
            // Processing is disabled so the frame loop cannot move the break past the fixed point
            // set by hand.
            hearts.ProcessMode = Node.ProcessModeEnum.Disabled;
            hearts._Process(breakAt);          // advance the break by hand to a fixed point
            await Wait(0.2);
        }
    }

    async System.Threading.Tasks.Task Capture(string file, int width, int height, Func<SubViewport, System.Threading.Tasks.Task> stage)
    {
        Icons.ScaleOverrideForTest = width / 720f; // icons at the capture width's scale
        var sub = new SubViewport
        {
            Size = new Vector2I(width, (int)Math.Round(height * (double)width / 720)),
            Size2DOverride = new Vector2I(720, height),
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };
        AddChild(sub);
        await stage(sub);
        var image = sub.GetTexture().GetImage();
        var path = $"{_out}/{file}.png";
        var err = image.SavePng(path);
        if (err != Error.Ok) throw new InvalidOperationException($"SavePng {path} failed: {err}");
        GD.Print("SHOT " + path);
        sub.QueueFree();
        // The override is cleared only after a successful save; a throw leaves it set.
        Icons.ScaleOverrideForTest = 0;        // clear the override for whatever runs next
        await Wait(0.3);
    }

    async System.Threading.Tasks.Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
}
