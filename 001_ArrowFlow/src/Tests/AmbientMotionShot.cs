using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Screenshot harness for the idle-shimmer primitive (AmbientMotion) on the Daily Quiver
/// king tile's glint, in both palettes.
///
/// Setup: pawn-season override, full motion, sound off, and the get_daily_quiver RPC
/// stubbed so the modal's state read resolves to the targeted cycle day.
/// </summary>
public partial class AmbientMotionShot : Node
{
    private const string OutDir = "C:/Users/shotbot/Dropbox/ArrowFlow-dev-shots/ambient-motion";

    /// <summary>720x1280 viewport for the modal.</summary>
    private static readonly Vector2I Base = new(720, 1280);

    /// <summary>The two cycle states to capture: day 3 unclaimed, and day 7 claimed.</summary>
    private static readonly (string Name, int Total, int Cycle, bool Claimed)[] States =
    {
        ("day3", 9, 3, false),
        ("claimed", 31, 7, true),
    };

    public override void _Ready() => Run();

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        QuiverSeasons.SetOverrideForTest("pawn");
        // Full motion is required here, since the glint under test is animation.
        MotionSettings.ReducedMotion = false;
        bool wasDark = RouteStyle.IsDark;
        // The RPC hook, palette and sound setting are saved, then restored after the loop.
        Func<string, string, Action<NakamaResponse>, bool> originalRpc = OnlineEconomy.RpcForTest;
        bool sfxWas = UserSettings.Instance.SfxEnabled;
        UserSettings.Instance.SetSfxEnabled(false);

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            foreach ((string name, int total, int cycle, bool claimed) in States)
                await Shoot($"{(dark ? "dark" : "light")}_{name}", total, cycle, claimed);
        }

        OnlineEconomy.RpcForTest = originalRpc;
        RouteStyle.ApplyPalette(wasDark);
        UserSettings.Instance.SetSfxEnabled(sfxWas);
        GetTree().Quit(0);
    }

    private async Task Shoot(string name, int total, int cycle, bool claimed)
    {
        DailyQuiverClient.ResetForTest();
        // Each shot installs its own stub. Other RPCs return false and fall through.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            if (rpc != "get_daily_quiver") return false;
            done(new NakamaResponse(NakamaFailure.None,
                                    $"{{\"total_days\":{total},\"claimed_today\":{(claimed ? "true" : "false")}," +
                                    $"\"day_in_cycle\":{cycle}," +
                                    $"\"next_claim_at\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15_000_000L}}}"));
            return true;
        };
        // Refreshing after installing the stub makes the modal's state read resolve to this cycle
        // day.
        DailyQuiverClient.RefreshState();

        // UpdateMode.Always keeps the offscreen viewport rendering, so its texture holds the
        // current frame when saved.
        SubViewport sub = new()
        {
            Size = Base,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        // A solid background fills the subviewport, so the saved image is not transparent around
        // the modal.
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = (Vector2)Base });
        DailyQuiverModal modal = new();
        sub.AddChild(modal);

        // Two moments of real playback.
        await ToSignal(GetTree().CreateTimer(0.7f), SceneTreeTimer.SignalName.Timeout);
        Save(sub, $"{name}_a");
        await ToSignal(GetTree().CreateTimer(0.9f), SceneTreeTimer.SignalName.Timeout);
        Save(sub, $"{name}_b");

        // Wait, up to 600 frames, for the king tile's glint to peak mid-band.
        int kingSeed = 40 + DailyQuiver.Milestones.Length - 1;
        // Capped at 600 frames. If the glint never peaks, the _glint image is still saved at
        // whatever frame the loop ended on.
        for (int i = 0; i < 600; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (AmbientMotion.Glint(modal.MotionTime, kingSeed, out float band) > 0.85f
                && band > 0.4f && band < 0.6f)
                break;
        }
        Save(sub, $"{name}_glint");

        sub.QueueFree();
        // Lets the freed subviewport leave the tree before the next state builds its own.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private static void Save(SubViewport sub, string name)
    {
        string path = OutDir + "/" + name + ".png";
        sub.GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }
}
