using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Dev screenshots: the WIN card across the finish states, in light and dark. They cover a new
/// personal best with league points settling in, a personal best, and a long pending clear. This
/// lets the stats/bonus layout be checked without playing each.
/// Run:  godot --headless --scene res://tests/WinCardShot.tscn -- --tag=before|after
/// </summary>
public partial class WinCardShot : Node
{
    /// <summary>
    /// Screenshots land under this fixed folder, which is created if it does not exist.
    /// </summary>
    private const string OutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/wincard-layout";

    public override async void _Ready()
    {
        try { await Run(); }
        catch (System.Exception e) { GD.PushError("WIN CARD SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Without --tag the files are prefixed "after"; the tag lets two runs be compared by file
        // name.
        var tag = "after";
        foreach (var a in OS.GetCmdlineUserArgs())
            if (a.StartsWith("--tag=")) tag = a["--tag=".Length..];
        foreach (var dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            var theme = dark ? "dark" : "light";
            // Clearing in 10.5 s against a prior best of 12.4 s gives a new personal best.
            await Shoot($"{tag}_{theme}_newbest", levelId: 21, seconds: 10.5, priorBest: 12.4, coins: 12,
                league: true);
            // A prior best of 9.8 s is faster than 10.5 s, so this shot covers the personal-best
            // state without a new best.
            await Shoot($"{tag}_{theme}_best", levelId: 22, seconds: 10.5, priorBest: 9.8, coins: 12);
            // Large time and coin values check the widest layout the stats and bonus area may have
            // to fit.
            await Shoot($"{tag}_{theme}_longest", levelId: 999, seconds: 6000, priorBest: 6100, coins: 9999,
                pending: true);
        }
        GD.Print($"WIN CARD SHOTS SAVED to {OutDir}");
        GetTree().Quit(0);
    }

    private async Task Shoot(string name, int levelId, double seconds, double priorBest, int coins,
        bool league = false, bool pending = false)
    {
        var state = new GameState(AuthoredLevels.GetLevel(levelId),
            new RunSetup(RunMode.Softcore, StartingDroplets: 5, DropletCap: 5));
        // A tap and a tick of the given seconds set the clear time the card shows.
        state.Tap(-1);
        state.Tick(seconds);
        // Progress is reset before the prior best is recorded so no earlier clear time affects the
        // card.
        Progress.Instance.ResetProgress();
        Progress.Instance.RecordClearTime(levelId, priorBest);
        var panel = new CompletePanel();
        AddChild(panel);
        panel.Configure(state, prototypeDone: false, coins, CompletePanel.SyncState.Local);
        if (pending) panel.ShowPending();
        await ToSignal(GetTree().CreateTimer(3.0), SceneTreeTimer.SignalName.Timeout); // past the coin pop + stat stagger
        if (league)                                // the league points settling in over a beat
        {
            panel.ShowLeaguePoints(30, false, LeagueTier.Bronze, 3);
            await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
        }
        var path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
        panel.QueueFree();
        // The short wait lets the queued free finish before the next card is added.
        await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
    }
}
