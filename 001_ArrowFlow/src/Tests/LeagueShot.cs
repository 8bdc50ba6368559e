/*
 * Captures the real League screen in the main 540×960 window, fed from fixture standings for this
 * week and last week, in both palettes. Run reads key=value user arguments, where an out key
 * overrides the output folder, and stubs get_halving with HalvingJson. For each palette it then
 * adds a new LeagueScreen and takes turns between InjectForTest or SelectWeek, short waits and
 * Save. A second round repeats the three views with an avatar chosen and a user-lookup hook
 * serving AvatarUsersJson. The finally block puts back the RPC hook and resets HalvingClient, even
 * if a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// The league screen, seen: content rendered by the real LeagueScreen from
/// fixture standings (this week and last week), with and without avatars,
/// in both themes.
public partial class LeagueShot : Node
{
    /// <summary>
    /// Only six of the twelve fixture names appear, and one of them has an empty avatar_url, so the
    /// avatar shots mix players with and without a served entry.
    /// </summary>
    private const string AvatarUsersJson =
        "{\"users\":["
        + "{\"username\":\"SunnyOtter5034\",\"avatar_url\":\"avatar:03\"},"
        + "{\"username\":\"BRAVE-TURD\",\"avatar_url\":\"avatar:08\"},"
        + "{\"username\":\"Zed\",\"avatar_url\":\"avatar:11\"},"
        + "{\"username\":\"MapleFox\",\"avatar_url\":\"avatar:06\"},"
        + "{\"username\":\"Nova\",\"avatar_url\":\"avatar:01\"},"
        + "{\"username\":\"Pounder of the Poosy\",\"avatar_url\":\"\"}"
        + "]}";

    /// <summary>
    /// Names and Scores are parallel arrays read by the same index in LiveJson, so they must stay
    /// the same length. Scores go down as the index rises, which keeps rank order and score order
    /// the same.
    /// </summary>
    private static readonly string[] Names =
        { "SunnyOtter5034", "Not Now Mom", "BRAVE-TURD", "Pounder of the Poosy", "Zed",
          "MapleFox", "quietstorm", "Nova", "Bex", "Tilly", "Orbit", "Wren" };
    private static readonly int[] Scores =
        { 350, 320, 100, 70, 60, 55, 40, 32, 25, 20, 12, 8 };

    /// <summary>
    /// Flags the record whose rank equals ownRank as is_self. With ownRank 2, the own block copies
    /// the second name and its score of 320. With ownRank 40, no record is flagged and own becomes
    /// a made-up "Me" at rank 40 with score 3. ownRank must be at least 1, because Names[ownRank −
    /// 1] is read for any value up to 12.
    /// </summary>
    private static string LiveJson(int ownRank)
    {
        string records = string.Join(",",
            Names.Select((n, i) => "{\"rank\":\"" + (i + 1) + "\",\"username\":\"" + n
                + "\",\"score\":\"" + Scores[i] + "\",\"is_self\":"
                + (i + 1 == ownRank ? "true" : "false") + "}"));
        string own = ownRank <= Names.Length
            ? "{\"rank\":\"" + ownRank + "\",\"username\":\"" + Names[ownRank - 1]
                + "\",\"score\":\"" + Scores[ownRank - 1] + "\",\"is_self\":true}"
            : "{\"rank\":\"" + ownRank + "\",\"username\":\"Me\",\"score\":\"3\",\"is_self\":true}";
        // cycle_end is taken from the current UTC time, so the countdown reads about five days and
        // sixteen hours on every run.
        return "{\"tier\":\"bronze\",\"cycle_end\":"
            + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds()
            + ",\"records\":[" + records + "],\"own\":" + own + ",\"prizes\":"
            + "{\"min_ranked\":10,\"ranked\":12,"
            + "\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
    }

    /// <summary>
    /// The last cycle ran from nine days ago to two days ago. It reports 8 players but lists only
    /// five entries, and the you block puts the viewer at rank 2, moving up to silver.
    /// </summary>
    private static string LastJson() =>
        "{\"cycle_start\":"
        + DateTimeOffset.UtcNow.AddDays(-9).ToUnixTimeSeconds()
        + ",\"cycle_end\":"
        + DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds()
        + ",\"tier\":\"bronze\",\"players\":8,"
        + "\"entries\":[{\"rank\":1,\"name\":\"SunnyOtter5034\",\"country\":\"US\",\"score\":410,"
        + "\"moved\":\"up\",\"coins\":150},"
        + "{\"rank\":2,\"name\":\"Not Now Mom\",\"country\":null,\"score\":380,"
        + "\"moved\":\"up\",\"coins\":100},"
        + "{\"rank\":3,\"name\":\"BRAVE-TURD\",\"country\":null,\"score\":240,"
        + "\"moved\":\"up\",\"coins\":50},"
        + "{\"rank\":4,\"name\":\"Pounder of the Poosy\",\"country\":null,\"score\":90,"
        + "\"moved\":\"stay\",\"coins\":0},"
        + "{\"rank\":5,\"name\":\"Zed\",\"country\":null,\"score\":60,"
        + "\"moved\":\"stay\",\"coins\":0}],"
        + "\"you\":{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}}";

    /// Halving fixture: first era, period resetting in six days.
    private static string HalvingJson() =>
        "{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100,"
        + "\"clears\":1040,\"clears_into_era\":1040,"
        + "\"clears_to_next\":1060,\"final\":false,"
        + "\"next_reset\":"
        + DateTimeOffset.UtcNow.AddDays(6).ToUnixTimeSeconds()
        + ",\"miners\":[],\"own\":null}";

    public override void _Ready()
    {
        _ = Run();
    }

    private async Task Run()
    {
        // Splitting with a limit of 2 keeps any further '=' inside the value. Arguments without
        // '=' are dropped, and a repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = args.GetValueOrDefault("out",
            "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/league-redesign");
        DirAccess.MakeDirRecursiveAbsolute(outDir);

        // The window is resized and given 0.5 s to settle before the first screen is added,
        // because Save captures the window's own viewport.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        var originalRpc = OnlineEconomy.RpcForTest;
        // HalvingClient is reset both before the stub goes in and in the finally block, so the
        // reset brackets this run.
        HalvingClient.ResetForTest();
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            if (rpc != "get_halving") return false;
            done(new NakamaResponse(NakamaFailure.None, HalvingJson()));
            return true;
        };
        try
        {
        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            // Each palette gets a new LeagueScreen as a child of this node, so it is drawn into
            // the main viewport that Save reads.
            var screen = new LeagueScreen();
            AddChild(screen);
            await Wait(0.3);

            // Rank 2 in this week.
            screen.InjectForTest(LiveLeague.Parse(LiveJson(2)), LastWeek.Parse(LastJson()));
            await Wait(0.4);
            Save(outDir, "this_week_" + theme);

            // Outside the listed records (rank 40 of 12).
            screen.InjectForTest(LiveLeague.Parse(LiveJson(40)), LastWeek.Parse(LastJson()));
            await Wait(0.4);
            Save(outDir, "this_week_outside_" + theme);

            // This week ↔ Last week.
            screen.SelectWeek(true);
            await Wait(0.4);
            Save(outDir, "last_week_" + theme);
            // Switching back to this week before the avatar round means the next injections show
            // the live standings.
            screen.SelectWeek(false);

            // Avatars on: user rows served through the test hook.
            UserSettings.Instance.SetAvatar(4);
            // The stub answers every user lookup with AvatarUsersJson and returns true after
            // calling done.
            NetworkService.GetUsersForTest = (_, done) =>
            {
                done(new NakamaResponse(NakamaFailure.None, AvatarUsersJson));
                return true;
            };
            // The same fixtures are injected again now that the avatar setting and the lookup hook
            // are in place.
            screen.InjectForTest(LiveLeague.Parse(LiveJson(2)), LastWeek.Parse(LastJson()));
            await Wait(0.4);
            Save(outDir, "this_week_avatars_" + theme);
            screen.InjectForTest(LiveLeague.Parse(LiveJson(40)), LastWeek.Parse(LastJson()));
            await Wait(0.4);
            Save(outDir, "this_week_avatars_outside_" + theme);
            screen.SelectWeek(true);
            await Wait(0.4);
            Save(outDir, "last_week_avatars_" + theme);
            // The hook and the avatar choice are cleared before the screen is freed, so the next
            // palette's first shots are taken without avatars.
            NetworkService.GetUsersForTest = null;
            UserSettings.Instance.SetAvatar(0);
            screen.QueueFree();
            await Wait(0.2);
        }
        }
        finally
        {
            OnlineEconomy.RpcForTest = originalRpc;
            HalvingClient.ResetForTest();
        }

        GD.Print("LEAGUE SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    private async Task Wait(double seconds)
    {
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>
    /// Reads the main viewport rather than a SubViewport, so the window size set in Run fixes the
    /// image size.
    /// </summary>
    private void Save(string dir, string name)
    {
        GetViewport().GetTexture().GetImage().SavePng(dir + "/" + name + ".png");
    }
}
