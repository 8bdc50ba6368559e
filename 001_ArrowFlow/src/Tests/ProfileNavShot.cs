/*
 * Captures PNGs of the arena profile popup and the league screen, first in the light palette and
 * then in the dark one. For each palette it builds a fresh home screen with an arena lobby on it
 * twice: once with the RPC hook cleared, and once with a stubbed RPC that answers the create-duel
 * call so that the league button raises the leave prompt instead. Timer waits between steps let
 * layout and animations settle. The prior RPC hook is restored in a finally block before the app
 * quits.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// Playthrough review: arena profile popup (light + dark, offline) and the league popup
/// from home + from an active duel. Run:
/// `Godot_v4.5.1-stable_mono_win64_console.exe --path . tests/ProfileNavShot.tscn -- out=&lt;dir&gt;`.
/// </summary>
public partial class ProfileNavShot : Node
{
    public override void _Ready() => Run();

    private async Task Run()
    {
        // Parses the user args after "--" as key=value pairs, and entries without '=' are dropped.
        // With split limit 2, "out=C:/a=b" yields key "out" and value "C:/a=b". A repeated key
        // makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = args.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/profile-league-nav");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        // A fixed portrait window keeps every shot the same size.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        // Saved first so the finally block can put it back even if a step throws.
        var rpcBefore = OnlineEconomy.RpcForTest;
        try
        {
            foreach (bool dark in new[] { false, true })
            {
                ArrowFlow.UI.RouteStyle.ApplyPalette(dark);
                string theme = dark ? "dark" : "light";

                // Offline popup.
                OnlineEconomy.RpcForTest = null;
                var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                await Wait(0.8);
                var arena = new ArrowFlow.UI.ArenaLobbyScreen();
                home.AddChild(arena);
                await Wait(0.5);
                ArrowFlow.UI.ProfilePopup.Toggle(arena, ArrowFlow.UI.ArenaLobbyScreen.ProfileCenter(arena.Size.X, "").X);
                await Wait(0.5);
                Save(outDir, $"arena_popup_{theme}");
                // Open is the popup that Toggle just showed, and emitting Pressed stands in for a
                // tap on its league button.
                ArrowFlow.UI.ProfilePopup.Open.GetNode<Button>("LeagueBtn")
                    .EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(1.0);
                Save(outDir, $"league_{theme}");
                home.QueueFree();
                await Wait(0.3);

                // Active duel (stubbed RPC): the league button raises the leave prompt.
                OnlineEconomy.RpcForTest = (_, _, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None,
                        "{\"duel_id\":\"d9\",\"code\":\"4821\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"expires_at\":4700000000}"));
                    return true;
                };
                home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                AddChild(home);
                await Wait(0.8);
                arena = new ArrowFlow.UI.ArenaLobbyScreen();
                home.AddChild(arena);
                await Wait(0.5);
                // This request goes through the stub above, which leaves an active duel behind.
                arena.PressCreateDuelForTest();
                await Wait(0.5);
                ArrowFlow.UI.ProfilePopup.Toggle(arena, ArrowFlow.UI.ArenaLobbyScreen.ProfileCenter(arena.Size.X, "").X);
                ArrowFlow.UI.ProfilePopup.Open.GetNode<Button>("LeagueBtn")
                    .EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(0.6);
                Save(outDir, $"arena_leave_{theme}");
                // Dismiss the leave prompt and clear the synthetic duel state.
                arena.GetChildren().OfType<ArrowFlow.UI.ConfirmModal>().FirstOrDefault()?.OnCancel();
                await Wait(0.2);
                // Clears the duel so the next palette pass starts with no active match.
                ArrowFlow.Core.ArenaMatch.Cancel();
                ArrowFlow.Gameplay.ArenaDuelStore.ResetForTest();
                home.QueueFree();
                await Wait(0.3);
            }
        }
        finally
        {
            OnlineEconomy.RpcForTest = rpcBefore;
        }

        GD.Print($"PROFILE NAV SHOTS SAVED to {outDir}");
        GetTree().Quit();
    }

    private async Task Wait(double seconds)
        => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private void Save(string dir, string name)
        => GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
}
