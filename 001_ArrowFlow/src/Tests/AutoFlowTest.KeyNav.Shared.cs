using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;
// Moved here from AutoFlowTest.KeyNav.cs, which stays out of the build (README, "Test files out of the Godot build"):
// these members are used by test files that compile.
public partial class AutoFlowTest : Node
{
	private static void Tap(KeyNav nav, Key key)
	{
		nav._UnhandledInput(KeyPress(key, pressed: true));
		nav._UnhandledInput(KeyPress(key, pressed: false));
	}
}
