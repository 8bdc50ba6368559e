using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Screenshot harness for animated avatars on the league screen's rows: users_get is
/// canned so the rows receive their avatars, and each palette is shot twice, frames
/// apart, so the motion shows between the image pair.
/// </summary>
public partial class AnimatedAvatarsShot : Node
{
    private const string OutDir = "C:/Users/shotbot/Dropbox/ArrowFlow-dev-shots/animated-avatars";

    /// <summary>The avatar ids users_get answers with for four of the rows.</summary>
    private const string UsersJson =
        "{\"users\":["
        + "{\"username\":\"SunnyOtter5034\",\"avatar_url\":\"avatar:124\"},"
        + "{\"username\":\"BRAVE-TURD\",\"avatar_url\":\"avatar:131\"},"
        + "{\"username\":\"Zed\",\"avatar_url\":\"avatar:127\"},"
        + "{\"username\":\"Nova\",\"avatar_url\":\"avatar:06\"}]}";

    private static readonly string[] Names =
        { "SunnyOtter5034", "Not Now Mom", "BRAVE-TURD", "Pounder", "Zed", "MapleFox", "Nova" };
    private static readonly int[] Scores = { 350, 320, 100, 70, 60, 55, 40 };

    public override void _Ready() => Run();

    private async Task Frames(int n = 3)
    {
        for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void Save(string name)
    {
        var path = OutDir + "/" + name + ".png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }

    private static string LiveJson()
    {
        string records = string.Join(",",
            Names.Select((n, i) => $"{{\"rank\":\"{i + 1}\",\"username\":\"{n}\",\"score\":\"{Scores[i]}\",\"is_self\":{(i == 1 ? "true" : "false")}}}"));
        // The cycle end is set five days from now, so the countdown stays in range whenever the
        // shot runs.
        return "{\"tier\":\"bronze\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(5).ToUnixTimeSeconds() +
               ",\"records\":[" + records + "],\"own\":{\"rank\":\"2\",\"username\":\"Not Now Mom\",\"score\":\"320\",\"is_self\":true}" +
               ",\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // One device pixel per UI pixel.
        GetWindow().ContentScaleFactor = 1f;

        // Own avatar: the Italy flag.
        string authored = "{\"AvatarId\":" + FlagAvatar.Find("italy").AvatarId + "}";
        // The own avatar is applied through the settings serializer, so the self row shows the
        // flag.
        UserSettings.Instance.ApplySerializedForTest(authored);

        // Every users_get call gets the same four users. Rows missing from the list keep no
        // fetched avatar.
        NetworkService.GetUsersForTest = (_, done) =>
        {
            done(new NakamaResponse(NakamaFailure.None, UsersJson));
            return true;
        };

        // Each palette: build the league screen, inject the live board, and shoot two
        // poses some frames apart.
        foreach (var dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            var league = new LeagueScreen();
            AddChild(league);
            // The screen settles before the board is injected. The extra frames let avatar fetches
            // resolve.
            await Frames(20);
            league.InjectForTest(LiveLeague.Parse(LiveJson()), null);
            await Frames(40);

            var mode = dark ? "dark" : "light";
            Save($"league-rows-{mode}-a");
            // The 25-frame gap between the a and b images is what shows the avatar motion.
            await Frames(25);
            Save($"league-rows-{mode}-b");
            league.QueueFree();
            await Frames(2);
        }

        NetworkService.GetUsersForTest = null;
        GetTree().Quit(0);
    }
}
