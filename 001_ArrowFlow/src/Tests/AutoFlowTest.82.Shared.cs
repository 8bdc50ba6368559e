using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    // Moved here from AutoFlowTest.82.cs, which stays out of the build (README, "Test files out of the Godot build"):
    // these members are used by test files that compile.
    public partial class AutoFlowTest : Node
    {
        // ---------- one roomy drawer per kind: opening one covers the rest ----------

        /// <summary>Steps a drawer's animation until it settles (at most 2000 frames).
        /// Returns the number of frames stepped.</summary>
        private static int PumpDrawer(BottomDrawer drawer, double step = 0.016)
        {
            int frames = 0;
            // The 2000-frame cap stops a drawer that never settles from hanging the run.
            while (drawer.IsAnimating && frames < 2000) { drawer._Process(step); frames++; }
            return frames;
        }

        private static void ClearOtherDrawers(Node parent)
        {
            // Only direct children are searched, so drawers nested deeper are left in place.
            foreach (var drawer in parent.GetChildren(false).OfType<BottomDrawer>()
                .Where(d => d is not StreakSheet && d is not InboxDrawer))                // mail and the streak own their roles
                drawer.QueueFree();                                 // one open at a time
        }

        /// <summary>Open the streak drawer with every other drawer closed first. Returns the sheet.</summary>
        private static StreakSheet OpenStreakForTest(Node parent, int current, int best)
        {
            ClearOtherDrawers(parent);
            return StreakSheet.Open(parent, current, best, 0);
        }
    }
}
