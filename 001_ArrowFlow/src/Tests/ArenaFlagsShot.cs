using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Flag-badge shot over the REAL ArenaRoundResultPanel (Ideas.md 2026-07-14
/// follow-up) - country badges next to each name, in context: both flags,
/// the Unknown badge and hide-when-unset, dark and light at 1.0x and 1.5x,
/// docs/DEVELOPMENT.md#dev-screenshot-harness.
/// </summary>
public partial class ArenaFlagsShot : Node
{
    private const string OutDir = "C:/Users/shotuser/Dropbox/ArrowFlow-dev-shots/arena-flags";

    public override void _Ready() => _ = Run();

    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private void Save(string name)
    {
        var path = OutDir + "/" + name + ".png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // us+jp = both flags on one row; us+zz = the Unknown badge;
        // us+blank = the hide leg, us your side
        (string Tag, string YouC, string OppC)[] pairs =
        {
            ("us-jp", "US", "JP"), ("us-zz", "US", "ZZ"), ("us-hidden", "US", null),
        };
        // the readable LABEL_WIDTH bump is 1.5x-tested only, so the within-budget
        // claim needs QA at that zoom
        foreach (var scale in new[] { 1f, 1.5f })
        {
            // Changing the factor takes effect on later frames, hence the wait before the first
            // panel.
            GetWindow().ContentScaleFactor = scale;
            await Frames(2);
            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                foreach (var (tag, youC, oppC) in pairs)
                {
                    // Each pass begins a fresh match under the same id and code, so panels differ
                    // only in country pair, scale and palette.
                    var match = ArenaMatch.Begin("d-shot", "0042", 3, true);
                    match.ApplyServerState(new ArrowFlow.Gameplay.ArenaDuelBody
                    {
                        Status = "active",
                        RoundLevelIds = new() { 1, 10, 33 },
                        YouName = "Ada",
                        OpponentName = "Bo",
                        YouCountry = youC,
                        OpponentCountry = oppC,
                    });
                    // Round 0 in progress with a time of 41.2 drives the panel's progress layout,
                    // where the name badges sit.
                    match.SetRoundInProgress(0);
                    var panel = new ArenaRoundResultPanel();
                    AddChild(panel);
                    panel.ConfigureProgress(match, 41.2, false);
                    await Frames(4);
                    Save($"{tag}-{(scale == 1f ? "1x" : "1.5x")}-{(dark ? "dark" : "light")}");
                    panel.QueueFree();
                    await Frames(2);
                }
            }
        }

        // end the shot session
        ArenaMatch.Cancel();
        GetTree().Quit(0);
    }
}
