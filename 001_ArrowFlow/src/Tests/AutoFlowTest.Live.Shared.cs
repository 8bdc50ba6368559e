using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.Live.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest
{
    // The ladder's rows in list order, top to bottom.
    private static List<LeagueRow> Rows(LeagueScreen screen) =>
        screen.LiveScroll.FindChildren("*", "", recursive: true, owned: false).OfType<LeagueRow>().ToList();

    private static LeagueRow Row(LeagueScreen screen, string name) => Rows(screen).First(r => r.Entry.Name == name);

    private static string[] Names(LeagueScreen screen) => Rows(screen).Select(r => r.Entry.Name).ToArray();
}
