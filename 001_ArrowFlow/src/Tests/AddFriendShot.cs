using System;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Screenshot harness for the Add Friend drawer — each answer the player_card look-up can
/// give, beside the empty state, in both palettes. The look-up is answered through the
/// friend RPC seam with a canned card, so no live server is involved. Reduced motion, so
/// repeated runs are identical.
/// </summary>
public partial class AddFriendShot : Node
{
    private const string OutDir = "C:/Users/shotbot/Dropbox/ArrowFlow-dev-shots/add-friend";

    /// <summary>The card a found player answers with: a name, level and tier, an
    /// avatar + frame pair, and NOT yet a friend — so the Add button reads.</summary>
    private const string CardJson =
        "{\"user_id\":\"00000000-0000-4000-8000-000000000a11\","
        + "\"username\":\"SunnyOtter88\","
        + "\"avatar_url\":\"avatar:03|frame:orbit\","
        + "\"level\":42,\"tier\":\"gold\",\"online\":true,\"is_friend\":false,\"is_self\":false}";

    public override void _Ready() => Run();

    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Run()
    {
        // A fixed window size makes every shot the same dimensions, so runs can be compared image
        // to image.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        MotionSettings.ReducedMotion = true;

        // Economy RPCs report "not handled", so nothing reaches the network.
        OnlineEconomy.RpcForTest = (_, _, _) => false;

        // The answer the fake server hands back for player_card.
        NakamaResponse answer = new(NakamaFailure.None, CardJson);
        // The hook reads the captured variable answer at call time. Reassigning answer per state
        // changes what Find receives without reinstalling the hook.
        NetworkService.FriendRpcForTest = (rpc, _, done) =>
        {
            if (rpc == "player_card") done(answer);
            // Returns true for every friend RPC, not just player_card. Other friend calls are
            // swallowed unanswered, so none reaches the network.
            return true;
        };

        await Frames(2);

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            foreach (string state in new[] { "empty", "found", "notfound", "slow" })
            {
                // The drawer's static state is cleared before each shot, so one state's result
                // cannot leak into the next image.
                FriendsDrawer.ResetForTest();
                if (state != "empty")
                    FriendsDrawer.SetKnown(new[]
                    {
                        new FriendFace("a", "BRAVE-TURD", 0, 0, false, 18, false),
                        new FriendFace("b", "Olga", 0, 0, true, 12, false),
                    });
                else
                    FriendsDrawer.SetKnown(Array.Empty<FriendFace>());
                // Set before Open, so the first look-up in this state already gets the right
                // answer.
                answer = state switch
                {
                    "notfound" => new NakamaResponse(NakamaFailure.NotFound, "HTTP 404: player not found"),
                    "slow" => new NakamaResponse(NakamaFailure.Server, "HTTP 429: too many requests"),
                    _ => new NakamaResponse(NakamaFailure.None, CardJson),
                };

                FriendsDrawer drawer = FriendsDrawer.Open(this);
                await Frames(3);
                // The empty state is shot without a search, showing only the drawer with no known
                // friends.
                if (state != "empty")
                {
                    // Type the name in lower case; a misspelling for the failing states.
                    drawer.NameEdit.Text = state == "found" ? "sunnyotter88" : "sunyotter";
                    drawer.Find();
                }
                // Allows frames for the canned answer to render before capture.
                await Frames(4);

                string path = $"{OutDir}/{state}-{(dark ? "dark" : "light")}.png";
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print("SHOT " + path);
                drawer.QueueFree();
                await Frames(2);
            }
        }

        // The static hooks are cleared before quitting, so they do not outlive this harness.
        NetworkService.FriendRpcForTest = null;
        OnlineEconomy.RpcForTest = null;
        GetTree().Quit(0);
    }
}
