/*
 * Runs the live ladder checks in a fixed order with reduced motion off, the ladder's test clock
 * and an engine error logger installed. It then restores every global it changed, whatever
 * happens, and fails if the engine logged anything.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {

        private async Task CheckLiveLadder()
        {
            // The prior global values are saved so the finally block can put them back even when a
            // check throws.
            bool reducedBefore = MotionSettings.ReducedMotion;
            var clockBefore = FlipDigits.NowSec;
            var catcher = new EngineErrorCatcher();
            OS.AddLogger(catcher); // an engine error or warning fails the run
            FlipDigits.NowSec = () => _ladderNow; // the ladder reads its own test clock
            try
            {
                MotionSettings.ReducedMotion = false;
                CheckLiveLadderParseAndDiff();
                CheckLivePollClock();
                await CheckFlipDigits();
                await CheckLiveLadderScreen();
                await CheckLiveLadderRepeatedGains();
            }
            finally
            {
                FlipDigits.NowSec = clockBefore;
                MotionSettings.ReducedMotion = reducedBefore;
                // Clears the NetworkService test hook so it does not carry over beyond this run.
                NetworkService.GetUsersForTest = null;
                OS.RemoveLogger(catcher);
            }
            Check(catcher.Count == 0, $"live ladder: no engine error or warning through the whole run ({catcher.Count}: {catcher.First})");
        }
    }
}
