using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.IapAndInbox.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest : Node
{
    /// <summary>Three unread messages before the frozen clock: "a" three hours old, "b" the newest, "c" five days old.</summary>
    private static InboxMessage[] InboxSample() =>
    [
        new("a", "Welcome to gartaVan!", "Tap arrows that have a clear path off the board.\nClear every arrow to win. Have fun!",
            InboxNowMs - 3 * 3600_000L, 0L, "", "", "", "", 0, 0, 0L, false, "", "", false),
        new("b", "Tip: hearts and shields", "In Hardcore, each mistake costs a heart. A shield blocks one mistake.",
            InboxNowMs - 60_000L, 0L, "", "", "", "", 0, 0, 0L, false, "", "", false),
        new("c", "Maintenance tonight", "Back at noon.",
            InboxNowMs - 5 * 24 * 3600_000L, 0L, "", "", "", "", 0, 0, 0L, false, "", "", false),
    ];
}
