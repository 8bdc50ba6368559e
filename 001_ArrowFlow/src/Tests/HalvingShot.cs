using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
///     Drag the Top-miners sheet around and dump a frame at each point.
///     <code>Godot --rendering-method gl_compatibility --path client res://tests/HalvingShot.tscn -- out=DIR</code>
///     Saves the sheet sliding in, open, mid-drag, the Miners section scrolled to, and
///     the row popover for the first and the last row — at 1x and at 1.5x, light and
///     dark — so the scaling can be checked by eye.
/// </summary>
public partial class HalvingShot : Node
{
    public override void _Ready() => Run();

    private async Task Run()
    {
        var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        var outDir = args.GetValueOrDefault("out", "C:/Users/sampleuser/Dropbox/ArrowFlow-dev-shots/miners-popover");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5); // the window only resizes on an idle frame

        bool OnRpc(string rpc, string payload, Action<NakamaResponse> done)
        {
            if (rpc != "player_card") return false;
            // The card's username follows the request: "me" for the viewer's own row, otherwise
            // miner1.
            var name = payload.Contains("\"me\"") ? "me" : "miner1";
            done(new(NakamaFailure.None,
                "{\"user_id\":\"00000000-0000-4000-8000-000000000a11\",\"username\":\"" + name +
                "\",\"avatar_url\":\"avatar:03|frame:orbit\",\"country\":\"US\",\"level\":34," +
                "\"tier\":\"gold\",\"rank\":1,\"online\":true,\"is_friend\":false,\"is_self\":false}"));
            return true;
        }

        // The economy hook is restored in finally, so a throw part-way through still leaves the
        // game's RPC path as it was.
        var originalRpc = OnlineEconomy.RpcForTest;
        HalvingClient.ResetForTest();
        NetworkService.FriendRpcForTest = OnRpc;
        // Only get_halving is answered; returning false lets every other RPC through to the normal
        // handling.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            if (rpc != "get_halving") return false;
            done(new(NakamaFailure.None, HalvingJson()));
            return true;
        };
        try
        {
            // 1x and 1.5x, each in both palettes, with the league screen underneath.
            foreach (var scale in new[] { 1f, 1.5f })
            foreach (var dark in new[] { false, true })
            {
            RouteStyle.ApplyPalette(dark);
            // The window is sized to 540×960 times the scale, so 1.5x gives 810×1440.
            DisplayServer.WindowSetSize(new Vector2I((int)(540 * scale), (int)(960 * scale)));
            await Wait(0.4);
            var theme = $"{(scale == 1 ? "1x" : "1.5x")}_{(dark ? "dark" : "light")}";
            var screen = new LeagueScreen();
            AddChild(screen);
            await Wait(0.3);
            screen.InjectForTest(LiveLeague.Parse(LeagueJson()));
            await Wait(0.3);

            screen.GetNode<Button>("HalvingChipBtn").EmitSignal(Button.SignalName.Pressed);
            // 0.12 s catches the sheet part-way through its slide, before it settles.
            await Wait(0.12); // part-way in
            Save(outDir, "sliding_" + theme);
            await Wait(1.6); // settled
            Save(outDir, "open_" + theme);

            // Drag the top edge down and capture it mid-drag.
            var sheet = screen.GetChildren().OfType<HalvingSheet>().Single();
            var oldTop = sheet.SheetRect.Position.Y;
            // Press 20 px below the sheet's top edge, then move 30 px and 200 px down, so the
            // capture shows a drag in progress.
            sheet.PointerDown(new Vector2(360, oldTop + 20));
            sheet.PointerMove(new Vector2(360, oldTop + 50));
            sheet.PointerMove(new Vector2(360, oldTop + 220));
            await Wait(0.2);
            Save(outDir, "dragging_" + theme);
            sheet.PointerUp();
            await Wait(0.5); // settled at the new height

            // Scrolled so the Miners rows head out the top.
            var scroll = sheet.GetNode<ScrollContainer>("MinersScroll");
            var body = scroll.GetNode<HalvingBody>("Body");
            // Scrolling to 20 px above the Miners section puts its heading near the top of the
            // view.
            scroll.ScrollVertical = (int)body.SectionTops.miners - 20;
            await Wait(0.3);
            Save(outDir, "miners_" + theme);

            // The row popover: a tap on the sheet, then the card opens by the row that was tapped.
            sheet.PointerDown(new Vector2(360, oldTop + 20));
            sheet.PointerUp();
            body.RowButton(0).EmitSignal(Button.SignalName.Pressed);
            await Wait(0.4);
            Save(outDir, "popover_row1_" + theme);

            // An overly large value is clamped by the ScrollContainer to its maximum, reaching the
            // last row.
            scroll.ScrollVertical = 100000;
            await Wait(0.3);
            body.RowButton(body.RowCount - 1).EmitSignal(Button.SignalName.Pressed);
            await Wait(0.4);
            Save(outDir, "popover_last_" + theme);

            screen.QueueFree();
            await Wait(0.2);
            }
        }
        finally
        {
            NetworkService.FriendRpcForTest = null;
            OnlineEconomy.RpcForTest = originalRpc;
            HalvingClient.ResetForTest();
        }

        GD.Print($"HALVING SHOTS SAVED to {outDir}");
        GetTree().Quit(0);
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);

    private void Save(string dir, string name) =>
        GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");

    /// <remarks>
    ///     An interval of 2,100 clears, era 0 of 4, 1,040 clears in and 1,060 to go;
    ///     ten miners in rank order and the viewer sitting 12th, outside the list.
    /// </remarks>
    private static string HalvingJson() =>
        "{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100," +
        "\"clears\":1040,\"clears_into_era\":1040,\"clears_to_next\":1060,\"final\":false," +
        "\"next_reset\":" + DateTimeOffset.UtcNow.AddDays(6).AddHours(23).AddMinutes(37).AddSeconds(12).ToUnixTimeSeconds() + "," +
        "\"miners\":[" + string.Join(",", Enumerable.Range(1, 10).Select(i =>
            $"{{\"rank\":{i},\"username\":\"miner{i}\",\"flag\":\"{(i == 1 ? "us" : i == 2 ? "de" : "")}\",\"clears\":{(1000 - i * 37).ToString(System.Globalization.CultureInfo.InvariantCulture)},\"is_self\":false}}")) + "]," +
        "\"own\":{\"rank\":12,\"username\":\"me\",\"flag\":\"\",\"clears\":41,\"is_self\":true}}";

    private static string LeagueJson()
    {
        var names = new[] { "SunnyOtter5034", "Not Now Mom", "BRAVE-TURD", "Zed", "MapleFox" };
        var scores = new[] { 350, 320, 100, 60, 55 };
        var records = string.Join(",", names.Select((n, i) =>
            $"{{\"rank\":\"{i + 1}\",\"username\":\"{n}\",\"score\":\"{scores[i]}\",\"is_self\":{(i == 1 ? "true" : "false")}}}"));
        return "{\"tier\":\"bronze\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds() +
               ",\"records\":[" + records + "],\"own\":{\"rank\":\"2\",\"username\":\"Not Now Mom\",\"score\":\"320\",\"is_self\":true}," +
               "\"prizes\":{\"min_ranked\":10,\"ranked\":5,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
    }
}
