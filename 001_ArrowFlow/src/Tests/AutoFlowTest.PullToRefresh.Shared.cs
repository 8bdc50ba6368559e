using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.PullToRefresh.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest : Node
{
    private static string MedalLastWeekJson()
    {
        // Fixed UTC instants keep the week's start and end the same on every machine and time
        // zone.
        long start = new DateTimeOffset(2026, 9, 14, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        long end = new DateTimeOffset(2026, 9, 20, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        return "{\"cycle_start\":" + start + ",\"cycle_end\":" + end + ",\"tier\":\"silver\",\"players\":5,"
             + "\"entries\":[{\"rank\":1,\"name\":\"A\",\"country\":null,\"score\":410,\"moved\":\"up\",\"coins\":150},"
             + "{\"rank\":2,\"name\":\"B\",\"country\":null,\"score\":380,\"moved\":\"stay\",\"coins\":100},"
             + "{\"rank\":3,\"name\":\"C\",\"country\":null,\"score\":240,\"moved\":\"stay\",\"coins\":50},"
             + "{\"rank\":4,\"name\":\"D\",\"country\":null,\"score\":90,\"moved\":\"down\",\"coins\":0},"
             + "{\"rank\":5,\"name\":\"E\",\"country\":null,\"score\":0,\"moved\":\"down\",\"coins\":0}],\"you\":null}";
    }
}
