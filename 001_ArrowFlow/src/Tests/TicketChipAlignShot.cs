using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Manual visual check that the lobby's ticket chip shows the icon and the figure as the
/// matched pair they now are: one flex flow, gap 6, the glyph's content box flush
/// with the centre line, the figure right behind it.
///
/// Runs the REAL ArenaLobbyScreen — the chip is lobby chrome, so no stub substitutes the
/// design being checked. The matchmaking RPC is stubbed at OnlineEconomy's one seam so the
/// wallet keeps the ticket counts this iteration reasons about. Captures the chip's top
/// band per state/theme from the window viewport; the band is all the geometry
/// needs: chip x [24..160], mid y 26.
///
/// Shots to C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/ticket-chip-align/:
///   <phase>-{count6,count12}-{light,dark}.png  (phase comes from SHOT_TAG, default "after")
///   <phase>-clock-{light,dark}.png
/// </summary>
public partial class TicketChipAlignShot : Node
{
    /// <summary>
    /// Shots land in a fixed folder; the phase tag from SHOT_TAG, not the path, separates before
    /// and after runs.
    /// </summary>
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/ticket-chip-align";

    public override void _Ready() => _ = Run();

    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Run()
    {
        // Portrait baseline, same as the ticket-strip shots.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Reduced motion stops chip animations, so a fixed frame count is enough before each
        // capture.
        MotionSettings.ReducedMotion = true;

        // Do not block on a live Nakama server: every RPC reports as not sent.
        OnlineEconomy.RpcForTest = (_, _, _) => false;
        // Tags keep the unchanged ("clock") and changed ("count6"/"count12") chip states
        // side by side in one gallery; SHOT_TAG names the phase (before/after).
        var tag = OS.GetEnvironment("SHOT_TAG");
        // An unset or empty SHOT_TAG falls back to "after", so a bare run never overwrites
        // "before" shots.
        if (string.IsNullOrEmpty(tag)) tag = "after";
        await Frames(2);

        foreach (var dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            // Count 0 is the clock state: the file name maps it to "clock" instead of "count0".
            foreach (var count in new[] { 6, 12, 0 })
            {
                OnlineEconomy.SetTickets(count);

                var lobby = new ArenaLobbyScreen();
                AddChild(lobby);
                // Four frames let the new lobby lay out and draw once before the viewport is read.
                await Frames(4);

                var image = GetViewport().GetTexture().GetImage();
                // The chip band only: header + chip row sit above y=220.
                var band = image.GetRegion(new Rect2I(0, 0, image.GetWidth(), Mathf.Min(image.GetHeight(), 220)));
                var file = $"{OutDir}/{tag}-{(count == 0 ? "clock" : "count" + count)}-{(dark ? "dark" : "light")}.png";
                band.SavePng(file);
                GD.Print("SHOT " + file);
                // The lobby is freed before the next state so two lobbies never overlap in one
                // capture.
                lobby.QueueFree();
                await Frames(2);
            }
        }

        // The stub is cleared here, but the ticket count is left at the last value set, 0.
        OnlineEconomy.RpcForTest = null;
        GetTree().Quit();
    }
}
