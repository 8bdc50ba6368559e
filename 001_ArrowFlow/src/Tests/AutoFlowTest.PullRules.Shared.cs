using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace ArrowFlow.Tests
{
    // Moved here from AutoFlowTest.PullRules.cs, which stays out of the build (README, "Test files out of the Godot build"):
    // these members are used by test files that compile.
    public partial class AutoFlowTest : Node
    {
        private const string UsersJson = "{\"users\":[{\"id\":\"u1\",\"username\":\"sunnyotter5034\",\"avatar_url\":\"avatar:03\"},"
            + "{\"id\":\"u2\",\"username\":\"BRAVE-TURD\",\"avatar_url\":\"avatar:99\"},"
            + "{\"id\":\"u3\",\"username\":\"Pounder\",\"avatar_url\":\"\"},"
            + "{\"id\":\"u4\",\"username\":\"Zed\",\"avatar_url\":\"avatar:12\"}]}";

        private double _ladderNow;
    }
}
