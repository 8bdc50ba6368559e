using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    // Moved here from AutoFlowTest.TapSoundBuy.cs, which stays out of the build (README, "Test files out of the Godot build"):
    // these members are used by test files that compile.
    public partial class AutoFlowTest : Node
    {
        private const float InfoDrawerMaxOpenSec = 0.24f;
    }
}
