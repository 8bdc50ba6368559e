/*
 * Captures stills of keyboard focus inside two popups, once per palette. It reads key=value user
 * args, sizes the window, then for light and dark builds each modal, feeds synthetic key events
 * straight to that modal's KeyNav child, and saves the viewport as PNGs between scene-timer waits.
 * The palette, wallet and keyboard-input marker are applied before each modal is added to the
 * tree, and each capture is preceded by a wait. After both passes it prints the output folder and
 * quits with code 0.
 */
using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>Evidence stills for keyboard navigation inside popups: the
/// out-of-hearts modal before and after a focus move, and the confirm modal
/// after a move to the right, in both palettes. Args: --out=DIR.</summary>
public partial class KeyNavShot : Node
{
    /// <summary>
    /// Run is started but not awaited, so _Ready returns at once and the awaits inside Run resume
    /// on later frames.
    /// </summary>
    public override void _Ready() => Run();

    private async System.Threading.Tasks.Task Run()
    {
        // Only arguments containing '=' are kept, split at the first '=' only, and leading dashes
        // are trimmed from the key, so "--out=D:/shots" gives key "out". A key given twice makes
        // ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
        string outDir = args.GetValueOrDefault("out",
            "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/keyboard-popups");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        MotionSettings.ReducedMotion = true;
        await Wait(0.5);
        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            Progress.Instance.ApplyWallet(240, 0, 0, 754000L, DateTime.UtcNow, false);
            // Mark the session as keyboard-driven so focus rings show.
            KeyNav.NoteInput(new InputEventKey { PhysicalKeycode = Key.Right, Pressed = true });
            var modal = new OutOfHeartsModal { HardcoreBankEmpty = true, Mode = RunMode.Hardcore };
            AddChild(modal);
            await Wait(0.6);
            Save(outDir, "bank_empty_buy_" + theme);
            // Single() throws unless exactly one direct child of the modal is a KeyNav.
            var modalNav = modal.GetChildren().OfType<KeyNav>().Single();
            // A press and then a release are sent directly to the modal's KeyNav, bypassing the
            // viewport's input dispatch. The next capture therefore shows focus after one Down
            // step.
            modalNav._UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Down, Pressed = true });
            modalNav._UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Down, Pressed = false });
            await Wait(0.3);
            Save(outDir, "bank_empty_home_" + theme);
            // QueueFree removes the modal only at the end of the frame, and the 0.4 s wait after
            // adding the confirm modal covers that.
            modal.QueueFree();

            var confirm = new ConfirmModal
            {
                Title = "Leave this run?",
                Body = "Leaving ends this run.",
                ConfirmLabel = "Leave run",
            };
            AddChild(confirm);
            await Wait(0.4);
            var confirmNav = confirm.GetChildren().OfType<KeyNav>().Single();
            confirmNav._UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Right, Pressed = true });
            confirmNav._UnhandledInput(new InputEventKey { PhysicalKeycode = Key.Right, Pressed = false });
            await Wait(0.3);
            Save(outDir, "confirm_right_" + theme);
            confirm.QueueFree();
            // This wait lets the freed confirm modal leave the tree before the next palette pass
            // adds new popups.
            await Wait(0.3);
        }
        GD.Print("KEY NAV SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    /// <summary>
    /// This completes when a one-shot SceneTreeTimer emits timeout, so the delays are counted in
    /// scene-tree time.
    /// </summary>
    private async System.Threading.Tasks.Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private void Save(string dir, string name)
    {
        // The image is read back from the viewport's last rendered frame, so whatever was drawn
        // after the preceding wait is what gets saved.
        var img = GetViewport().GetTexture().GetImage();
        img.SavePng(dir + "/" + name + ".png");
    }
}
