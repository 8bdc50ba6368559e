using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// A live ladder reply: the rows ranked in the order given, self marked both in the records
    /// and as "own" (so self must be one of the rows); ranks and scores are sent as strings.
    /// </summary>
    private static string LadderJson(string self, params (string Name, long Score, bool Online)[] rows)
    {
        string Row(int i) => $"{{\"rank\":\"{i + 1}\",\"username\":\"{rows[i].Name}\",\"score\":\"{rows[i].Score}\",\"is_self\":{(rows[i].Name == self ? "true" : "false")},\"online\":{(rows[i].Online ? "true" : "false")}}}";
        int index = Array.FindIndex(rows, r => r.Name == self);
        return "{\"tier\":\"bronze\",\"cycle_end\":" + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).ToUnixTimeSeconds()
            + ",\"records\":[" + string.Join(",", rows.Select((_, i) => Row(i))) + "],\"own\":" + Row(index)
            + ",\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
    }

    /// <summary>The player_card requests the miners popover sent, each with its callback.</summary>
    private readonly List<(string name, string payload, Action<NakamaResponse> done)> _minerCalls = new();

    /// <summary>
    /// A get_halving reply: the month's clears in the era, miner1..minerN with 99, 98, … clears
    /// this era, and, when active, the player's own row "me" with 4 clears; the month resets in
    /// six days.
    /// </summary>
    private static string HalvingJson(int era = 1, long epoch = 3440, bool active = true, int miners = 10, bool final = false)
    {
        string Miner(int i) => $"{{\"rank\":{i + 1},\"username\":\"miner{i + 1}\",\"flag\":\"\",\"clears\":{99 - i},\"is_self\":false}}";
        return $"{{\"period\":\"2026-09\",\"era\":{era},\"max_era\":4,\"interval\":2100,\"clears\":{epoch},"
            + $"\"final\":{(final ? "true" : "false")},\"next_reset\":{DateTimeOffset.UtcNow.AddDays(6).ToUnixTimeSeconds()},"
            + "\"miners\":[" + string.Join(",", Enumerable.Range(0, miners).Select(Miner)) + "],"
            + "\"own\":" + (active ? "{\"rank\":0,\"username\":\"me\",\"flag\":\"\",\"clears\":4,\"is_self\":true}" : "null") + "}";
    }

    /// <summary>Answers get_halving with the fixture's current body; every other rpc goes to the fallback.</summary>
    private static Func<string, string, Action<NakamaResponse>, bool> HalvingServer(Func<string> json,
        Func<string, string, Action<NakamaResponse>, bool>? fallback = null)
    {
        return (rpc, payload, done) =>
        {
            if (rpc != "get_halving") return fallback?.Invoke(rpc, payload, done) ?? false;
            done(new NakamaResponse(NakamaFailure.None, json()));
            return true;
        };
    }

    /// <summary>Lets a closing Halving sheet run its exit and free itself.</summary>
    private async Task HalvingSettle()
    {
        for (int i = 0; i < 60 && FindChildren("*", "", true, false).OfType<HalvingSheet>().Any(); i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Steps a settled drawer through 2000 frames after one warm-up frame and returns the
    /// bytes those frames allocated on this thread.</summary>
    private static long MeasureFrameAllocations(BottomDrawer drawer)
    {
        drawer._Process(0.016);
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 2000; i++) drawer._Process(0.016);
        return GC.GetAllocatedBytesForCurrentThread() - before;
    }

    /// <summary>Opens the duel's stats card on host, presses the named side and returns the
    /// player card it opened, or null when none did; the stats card and the player card are
    /// freed again.</summary>
    private static PlayerCardSheet? TapDuelSide(string duelJson, string side, Control host)
    {
        var duel = ArenaDuels.ParseDuel(duelJson);
        var row = new MyDuelsRow { DuelId = duel?.DuelId ?? "", Code = duel?.Code ?? "", IsCreator = true, Duel = duel, Loading = false };
        var stats = new DuelStatsSheet(row);
        host.AddChild(stats);
        (stats.FindChild(side, true, false) as Button)?.EmitSignal(BaseButton.SignalName.Pressed);
        var card = host.GetChildren().OfType<PlayerCardSheet>().LastOrDefault();
        card?.QueueFree();
        stats.QueueFree();
        return card;
    }

    /// <summary>Puts out the scene's lit hint: the scene shows the manager's current run afresh,
    /// with no arrow lit and no hint cooldown running.</summary>
    private static void ClearLitHint(LevelScene scene) => scene.RefreshGrid();
}

internal static class AutoFlowTestInput
{
    /// <summary>A left click at a point of the window's viewport: the press, a frame, the release
    /// and a frame, the frames awaited on <paramref name="waiter"/>.</summary>
    internal static async Task ClickAt(this Window window, Vector2 at, Node waiter)
    {
        window.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at, GlobalPosition = at }, true);
        await waiter.ToSignal(waiter.GetTree(), SceneTree.SignalName.ProcessFrame);
        window.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at, GlobalPosition = at }, true);
        await waiter.ToSignal(waiter.GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
