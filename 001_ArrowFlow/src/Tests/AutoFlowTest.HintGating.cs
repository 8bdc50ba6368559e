/*
 * Runs headless gameplay checks from a partial test node: each method builds real game objects,
 * feeds them synthetic clicks, emitted signals or direct `_Process` calls, and asserts outcomes
 * through `Check`. The methods cover the hearts bar's tap gestures, the in-run refill, rewind and
 * shield helpers on a `GameState`, the synchronous Daily Challenge start, and the hint bulb driven
 * through an instantiated `LevelScene`. State is shared through the `GameManager.Instance` and
 * `Progress.Instance` singletons, the static `InfoToast` and the `OnlineEconomy.RpcForTest` hook.
 * Within a method each step relies on what the steps before it left behind. The async checks await
 * process frames so that deferred work can run before it is checked.
 */
using Godot;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.Tools.ParityDump;
using ArrowFlow.UI;
using System;
using System.Linq;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // Hearts gestures: a tap arms a window and settles as
        // single-tap or double-tap; a rapid pair fires only the double's
        // action, a lone tap fires the single's action once the window ends.
        private async Task CheckHeartsGestures()
        {
            // The bar is added under the test node so it is inside the scene tree while frames are
            // awaited below. It is freed with `QueueFree` at the end.
            var bar = new HeartsBar();
            AddChild(bar);
            int singles = 0, doubles = 0;
            bar.Tapped += () => singles++;
            bar.DoubleTapped += () => doubles++;

            // Both clicks are sent in the same frame, so the second one lands inside the window
            // the first one opened and turns the pair into a double-tap.
            bar._GuiInput(Click()); bar._GuiInput(Click());
            Check(doubles == 1 && singles == 0, "hearts: a rapid pair escalates to double-tap only");
            // This third click opens a fresh window. The counters are read straight away to show
            // that a lone tap fires nothing synchronously.
            bar._GuiInput(Click());
            Check(singles == 0 && doubles == 1, "hearts: a lone tap fires nothing inside the window");
            // The loop waits frame by frame until the deferred single fires. The 1200-frame cap
            // ends the wait if it never fires, so the test cannot hang.
            for (int frame = 0; frame < 1200 && singles == 0; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(singles == 1, "hearts: the deferred single-tap action fires after the window");
            bar.QueueFree();
        }

        /// <summary>
        /// Exercises the run-only `GameState` helpers (refill to cap, rewind of the clock, mid-run
        /// shield) on a small hand-built 5x5 board. `ResetProgress` runs first so the persistent
        /// bank has a known value to compare against afterwards.
        /// </summary>
        private void CheckInRunPurchase()
        {
            var progress = Progress.Instance;
            progress.ResetProgress();
            int coinsBefore = progress.BankDroplets;

            // The board holds four paths. The checks below expect the arrow on (4,4) to clear and
            // the arrows on (2,2) and (0,2) to be blocked, so moving any cell changes which taps
            // clear.
            var route = new ArrowPath(0, new[] {
                new GridPos(2, 2), new GridPos(3, 2), new GridPos(4, 2) });
            var paths = new[] { route,
                new ArrowPath(1, new[] {
                    new GridPos(4, 4), new GridPos(3, 4), new GridPos(2, 4), new GridPos(1, 4) }),
                new ArrowPath(2, new[] {
                    new GridPos(0, 2), new GridPos(0, 1), new GridPos(0, 0) }),
                new ArrowPath(3, new[] {
                    new GridPos(0, 4), new GridPos(0, 3) }) };

            // The run's hearts ride the RunSetup from the start.
            var state = new GameState(
                new Level(-4, 0, 5, 5, GameMode.Casual, paths),
                new RunSetup(RunMode.Softcore, 3, 3));

            // The first successful clear is what starts the clock. Without it, the `Tick` below
            // would leave `ElapsedSeconds` at zero.
            Check(TapAt(state, 4, 4) == TapResult.Cleared, "in-run: the open route clears and starts the clock");
            state.Tick(5.0);
            Check(state.ElapsedSeconds > 0, "in-run: elapsed time accumulates once started");

            // The pool starts at 3, so one blocked tap leaves 2. That gap is what `RefillToCap`
            // has to close next.
            Check(TapAt(state, 2, 2) == TapResult.DropletLost && state.Droplets == 2,
                "in-run: a blocked tap costs one ephemeral droplet");
            state.RefillToCap();
            Check(state.Droplets == 3, "in-run: RefillToCap tops the run pool back to cap");
            Check(progress.BankDroplets == coinsBefore, "in-run: the refill never touches the persistent bank");

            // After 5 ticked seconds, rewinding 10 would give -5, and the expected result is 0.
            // Then 0 + 2.5 - 1.0 gives 1.5, compared with a small tolerance because the values are
            // doubles.
            state.RewindSeconds(10.0);
            Check(state.ElapsedSeconds == 0.0, "in-run: RewindSeconds floors at zero, never negative");
            state.Tick(2.5);
            state.RewindSeconds(1.0);
            Check(Math.Abs(state.ElapsedSeconds - 1.5) < 0.0001, "in-run: RewindSeconds gives back exactly the grace");

            // The run begins with no shields, so one `AddShield` gives 1. The next blocked tap at
            // (0,2) uses it up and returns `Shielded` instead of costing a droplet.
            state.AddShield();
            Check(state.ShieldsRemaining == 1, "in-run: AddShield joins the live run immediately");
            Check(TapAt(state, 0, 2) == TapResult.Shielded && state.ShieldsRemaining == 0,
                "in-run: the mid-run shield absorbs a blocked tap like a starting one");
        }

        // The Daily Challenge path, headless half: pre-generation is a no-op,
        // the start is synchronous, the mode rides the run record, and the
        // reward is flat per mode.
        private void CheckDailyBoardSyncPath()
        {
            // `GameDay.Today` turns the current UTC time into the game day. The same day value is
            // passed to both `PrepareDailyBoard` and `GenerateTodays`, so the two sides agree on
            // which board is meant.
            var gm = GameManager.Instance;
            DateTime today = GameDay.Today(DateTime.UtcNow);
            // In a headless run, preparing the board leaves nothing pending. That is why the start
            // below can be checked immediately, without waiting.
            gm.PrepareDailyBoard(today);
            Check(!gm.IsDailyBoardPending(today), "daily board: headless pre-generation is a no-op (nothing pending)");

            gm.StartDailyChallenge(RunMode.Softcore);
            // The expected board is generated separately and compared by its canonical text, so
            // the check passes on matching board content rather than on object identity.
            Level expected = DailyChallenge.GenerateTodays(today);
            Check(gm.IsDailyChallenge && gm.CurrentLevel is not null
                  && BoardFingerprint.CanonicalText("daily", gm.CurrentLevel) == BoardFingerprint.CanonicalText("daily", expected),
                "daily board: StartDailyChallenge starts today's board synchronously");

            // Starting a second Daily replaces the Softcore run. The mode has to agree in three
            // places: the manager, the live state and the run record.
            gm.StartDailyChallenge(RunMode.Hardcore);
            Check(gm.IsDailyChallenge && gm.CurrentMode == RunMode.Hardcore
                  && gm.CurrentState?.RunMode == RunMode.Hardcore
                  && gm.CurrentRun is RunRecord run && run.Daily && run.Mode == RunMode.Hardcore,
                "daily mode: a Hardcore Daily runs Hardcore rules and records a Hardcore Daily run");
            // Both calls pass `false` as the second argument. The Softcore and Hardcore figures
            // are checked side by side.
            Check(DailyChallenge.RewardCoinsFor(RunMode.Softcore, false) == 50
                  && DailyChallenge.RewardCoinsFor(RunMode.Hardcore, false) == 60,
                "daily mode: the flat reward is 50 Softcore, 60 Hardcore");
        }

        // Hints, headless half: the gate (HintsAllowed), the press
        // (press-down shows the price, release inside commits, release
        // outside cancels), the lit hint (full strength, no fade, a second
        // press refused), the cooldown and its ring, the price notice ahead
        // of an unlock toast, the hold while a heart buy is in flight, and
        // the last heart: a hint is never fatal, Softcore or Hardcore, and a
        // shield keeps the bulb live (D5). All through the real LevelScene
        // bulb button handler.
        private async Task CheckHintGating()
        {
            // A real `LevelScene` is instantiated so the actual bulb button handlers run. The node
            // paths below tie this test to the scene's layout, so renaming those nodes breaks it.
            var gm = GameManager.Instance;
            var ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn")
                .Instantiate<LevelScene>();
            AddChild(ls);
            var topBar = ls.GetNode<TopBar>("UI/TopBar");
            var hintBtn = ls.GetNode<Button>("UI/TopBar/LeftIcon2");
            var level = AuthoredLevels.GetLevel(1);

            // `HintsAllowed` is checked as a pure function first: both run modes pass, and a null
            // state is refused.
            Check(LevelScene.HintsAllowed(new GameState(level,
                      new RunSetup(RunMode.Softcore, 3, 3)))
                  && LevelScene.HintsAllowed(new GameState(level,
                      new RunSetup(RunMode.Hardcore, 3, 5)))
                  && !LevelScene.HintsAllowed(null),
                "hint gate: allowed in Softcore and Hardcore (D3), blocked with no run in flight");

            // Guidance on: the toolbar leaves the bulb live.
            gm.StartCasual(1, RunMode.Softcore);
            // The toolbar is refreshed by calling `_Process(0)` directly instead of waiting a
            // frame. That keeps `Disabled` current at the moment it is read.
            topBar._Process(0);
            Check(!hintBtn.Disabled, "hint gate: the Softcore toolbar leaves the bulb enabled");

            // A paid hint counts once and charges a heart.
            int usesBefore = gm.CurrentState.GuidanceUses;
            // A bare `Pressed` signal is treated as a committed hint. The Softcore pool drops from
            // 3 to 2 and one mistake is logged.
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(gm.CurrentState.GuidanceUses == usesBefore + 1,
                $"hint gate: a Softcore hint works and counts (uses {usesBefore} -> {gm.CurrentState.GuidanceUses})");
            Check(gm.CurrentState.Droplets == 2 && gm.CurrentState.Mistakes == 1,
                "hint gate: the pressed hint cost a heart and logged a mistake");

            var grid = ls.GetNode<GridNode>("GridNode");
            ClearLitHint(ls);
            // A Hardcore run with 3 hearts and no shields makes every later charge come out of
            // hearts, starting from a known count of 3.
            gm.StartLevel(level, RunMode.Hardcore, hardcoreHearts: 3, shields: 0);
            ClearLitHint(ls);

            // Press down shows the price and commits nothing.
            InfoToast.ResetForTest();
            // Only `ButtonDown` is emitted. The check expects the price notice alone, with hearts
            // still at 3, no tap recorded and nothing lit.
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            Check(InfoToast.CurrentText == "Hint costs a heart" && gm.CurrentState.Droplets == 3
                  && gm.CurrentRun.Taps.Count == 0 && !grid.HintLit,
                "hint press: press-down shows the cost and commits nothing - no charge, no tap-stream entry, nothing lit");
            Check(TipsQueue.Queued.Any(t => t.Id == "hint-price")
                  || TipsQueue.SeenTips.Any(t => t.Id == "hint-price"),
                "hint press: the long \"no 3★ this run\" reading is a tip, queued or already seen");
            // A `ButtonUp` with no `Pressed` stands for a release outside the bulb. One frame is
            // awaited before checking, since the notice is expected to be gone only by then.
            hintBtn.EmitSignal(Button.SignalName.ButtonUp);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(InfoToast.CurrentText == "" && gm.CurrentState.Droplets == 3 && gm.CurrentRun.Taps.Count == 0
                  && !grid.HintLit && ls.HintCooldownLeft == 0,
                "hint press: released outside the bulb = cancelled - notice dismissed, nothing charged, no cooldown");

            // Emitting down, pressed and up together is the release-inside path. It charges 3 to 2
            // and writes one entry into the run's tap stream.
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            hintBtn.EmitSignal(Button.SignalName.ButtonUp);
            Check(gm.CurrentState.Droplets == 2 && gm.CurrentRun.Taps.Count == 1,
                "hint press: released inside = committed - charged and recorded");

            // The lit hint: full strength, no fade, a second press refused.
            int hinted = gm.CurrentState.HintTargets()[0];
            // The hinted arrow id is captured before anything else happens, so the same arrow can
            // be tapped later to clear the light.
            topBar._Process(0);
            Check(grid.HintLit && gm.CurrentState.Droplets == 2 && hintBtn.Disabled,
                "hint lit: the first press charges, lights the hinted arrow and dims the bulb");
            Color? litColor = grid.LitHintColor;
            // One grid frame with a 60-second delta stands in for a long wait. Colour and alpha
            // must still match `RouteStyle.GuidanceArrow` exactly.
            grid._Process(60);
            Check(grid.HintLit && litColor == RouteStyle.GuidanceArrow && grid.LitHintColor == litColor
                  && litColor.Value.A == RouteStyle.GuidanceArrow.A,
                "hint lit: the hint stays lit at full strength, same colour, no fade, however long the player waits");
            // This press while the hint is lit must leave hearts at 2, guidance uses at 1 and the
            // tap stream at 1.
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(gm.CurrentState.Droplets == 2 && gm.CurrentState.GuidanceUses == 1 && gm.CurrentRun.Taps.Count == 1,
                "hint lit: a press while a hint is lit is refused — one charge, one -1 in the tap stream");

            // Tapping the hinted arrow clears the light and starts the cooldown.
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, hinted);
            // The tap on the hinted arrow adds a second tap-stream entry. The toolbar is refreshed
            // so the dim bulb can be checked.
            topBar._Process(0);
            Check(!grid.HintLit, "hint lit: tapping the hinted arrow clears the light");
            Check(ls.HintCooldownLeft > 0 && hintBtn.Disabled,
                "hint cooldown: the light is gone but the bulb stays dim inside the cooldown");
            // The refused press leaves the count at 2: the hint plus the arrow tap, with nothing
            // new.
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(gm.CurrentState.Droplets == 2 && gm.CurrentRun.Taps.Count == 2 && !grid.HintLit,
                "hint cooldown: a press inside the cooldown is refused - no charge, no tap-stream entry, nothing lit");
            // The scene's two `_Process` steps bracket the cooldown's end. After 4.9 seconds of
            // scene time it is still running; after 5.1 seconds it has finished.
            ls._Process(4.9);
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(gm.CurrentState.Droplets == 2, "hint cooldown: still refused just before it ends");
            ls._Process(0.2);
            topBar._Process(0);
            Check(ls.HintCooldownLeft == 0 && !hintBtn.Disabled, "hint cooldown: the bulb re-arms when the cooldown ends");
            // The fraction must reach zero, not stop just above it. Otherwise the drained ring
            // would stay drawn.
            Check(Mathf.IsZeroApprox(topBar.LastCooldownFraction(2)),
                "hint cooldown: the bar follows the fraction all the way to 0, so the drained ring is cleared");
            // A third stream entry and a second charge (2 to 1) show that the bulb works normally
            // after the cooldown.
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(grid.HintLit && gm.CurrentState.Droplets == 1 && gm.CurrentRun.Taps.Count == 3,
                "hint lit: the next press charges again (stream: hint, tap, hint)");
            InfoToast.ResetForTest();
            // The bulb is dim again because of the new lit hint. Here a press-down must not put up
            // the price notice.
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            Check(InfoToast.CurrentText == "",
                "hint press: a press-down on a dimmed bulb (hint lit / cooling down) shows nothing");
            // The hinted arrow is tapped so the next section starts without a hint lit.
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, gm.CurrentState.HintTargets()[0]);

            // The cooldown ring clears on time even while the lit hint keeps the bulb dim.
            gm.StartCasual(1, RunMode.Softcore);
            ClearLitHint(ls);
            // A fresh Softcore run gives a paid hint whose arrow is deliberately never tapped.
            // This separates the lit-hint dimming from the cooldown ring.
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            topBar._Process(0);
            Check(grid.HintLit && topBar.LastCooldownFraction(2) > 0f,
                "hint ring: (setup) a paid hint leaves the arrow lit and the ring draining");
            // 5.1 seconds passes the cooldown. The ring must read zero even though the bulb stays
            // dim for the still-lit hint.
            ls._Process(5.1);
            topBar._Process(0);
            Check(ls.HintCooldownLeft == 0 && grid.HintLit && hintBtn.Disabled && Mathf.IsZeroApprox(topBar.LastCooldownFraction(2)),
                "hint ring: the ring clears when the cooldown ends even though the bulb stays dim for the lit hint");
            // The lit arrow is tapped and the cooldown run out, so the next section begins with
            // the bulb live.
            grid.EmitSignal(GridNode.SignalName.ArrowTapped, gm.CurrentState.HintTargets()[0]);
            ls._Process(5.1);
            topBar._Process(0);

            // A stale cancel cannot dismiss the current press's notice.
            InfoToast.ResetForTest();
            // Down, up, down happen within one frame. The first release's cancel must not remove
            // the notice put up by the second press, which the check after the awaited frame
            // confirms.
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            hintBtn.EmitSignal(Button.SignalName.ButtonUp);
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(InfoToast.CurrentText == "Hint costs a heart",
                "hint press: a stale cancel from the previous press cannot dismiss the current press's notice");
            hintBtn.EmitSignal(Button.SignalName.ButtonUp);
            // The second press's own release still dismisses its notice once a frame has passed.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(InfoToast.CurrentText == "", "hint press: the current press's own cancel still dismisses its notice");

            // The price notice takes the pill ahead of an unlock toast, which comes back afterwards.
            InfoToast.ResetForTest();
            // An unlock toast is put up first, with an empty callback, to test priority when the
            // price notice arrives.
            InfoToast.ShowUnlock("Gold arrows!", "trophy", () => { });
            Check(InfoToast.CurrentText == "Gold arrows!" && InfoToast.UnlockShowing,
                "hint notice: (setup) an unlock toast holds the pill");
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            Check(InfoToast.CurrentText == "Hint costs a heart" && !InfoToast.UnlockShowing,
                "hint notice: the price notice takes the pill immediately, ahead of the unlock toast");
            int heartsBeforeHint = gm.CurrentState.Droplets;
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            hintBtn.EmitSignal(Button.SignalName.ButtonUp);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(gm.CurrentState.Droplets == heartsBeforeHint - 1, "hint notice: the press still charges normally");
            // `AdvanceForTest` ends the price notice at once. The unlock toast it pushed aside
            // must then be back in the pill.
            InfoToast.AdvanceForTest();
            Check(InfoToast.CurrentText == "Gold arrows!" && InfoToast.UnlockShowing,
                "hint notice: the pushed-aside unlock toast comes back when the notice ends — never dropped");
            InfoToast.ResetForTest();

            // A restart starts clean.
            gm.StartCasual(1, RunMode.Softcore);
            ClearLitHint(ls);
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(grid.HintLit, "hint lit: (setup) a Softcore hint is lit");
            // A restart has to reset the lit hint, the cooldown and the guidance count together.
            ls.OnRestartPressed();
            topBar._Process(0);
            Check(!grid.HintLit && ls.HintCooldownLeft == 0 && !hintBtn.Disabled && gm.CurrentState.GuidanceUses == 0,
                "hint lit: a restart starts with no hint lit and no cooldown running");

            // The bulb holds while an in-run heart buy waits for the server.
            gm.StartLevel(level, RunMode.Hardcore, hardcoreHearts: 2, shields: 0);
            // The run gets a 64-character token before the in-run heart buy is attempted.
            gm.CurrentRun.AttachToken(new string('b', 64));
            // The real RPC hook is saved and put back in the `finally` block, so later tests never
            // see the fake whatever happens inside.
            Func<string, string, Action<NakamaResponse>, bool> savedRpc = OnlineEconomy.RpcForTest;
            Action<NakamaResponse> answerBuy = null;
            // The fake keeps the answer callback and returns `true` for the call. This leaves the
            // buy pending until the test invokes `answerBuy` itself.
            OnlineEconomy.RpcForTest = (rpcId, payload, answer) =>
            {
                answerBuy = answer;
                return true;
            };
            try
            {
                ls.OnInGameHeartRefill(_ => { });
                Check(ls.BuyInFlight && answerBuy != null, "hint hold: an in-run heart buy is waiting for the server");
                hintBtn.EmitSignal(Button.SignalName.Pressed);
                Check(gm.CurrentRun.Taps.Count == 0 && gm.CurrentState.Droplets == 2 && gm.CurrentState.GuidanceUses == 0,
                    "hint hold: a bulb press while a buy is in flight changes neither Taps nor hearts");
                // A failure answer is fed in. Hearts stay at 2, and the hold is still expected to
                // lift.
                answerBuy?.Invoke(new NakamaResponse(NakamaFailure.InvalidArgument, "{}"));
                Check(!ls.BuyInFlight, "hint hold: the buy's answer releases the hold");
                hintBtn.EmitSignal(Button.SignalName.Pressed);
                Check(gm.CurrentRun.Taps.Count == 1 && gm.CurrentState.Droplets == 1,
                    "hint hold: after the answer the bulb works again");
            }
            finally
            {
                OnlineEconomy.RpcForTest = savedRpc;
            }

            // Hardcore: the bulb stays enabled above the last heart and a
            // hint is never fatal at the last heart.
            ClearLitHint(ls);
            // Two hearts with no shield means a single hint brings the run down to its last heart.
            gm.StartLevel(level, RunMode.Hardcore, hardcoreHearts: 2, shields: 0);
            topBar._Process(0);
            Check(!hintBtn.Disabled, "hint gate: the Hardcore toolbar keeps the bulb enabled (D3)");
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            topBar._Process(0);
            Check(gm.CurrentState.Droplets == 1 && hintBtn.Disabled,
                "hint gate: at the last heart with no shield the bulb disables");
            ClearLitHint(ls);
            topBar._Process(0);
            Check(!grid.HintLit && hintBtn.Disabled,
                "hint gate: the bulb stays disabled at the last heart with nothing lit");
            // This press at the last heart is refused. Hearts stay at 1, guidance uses stay at 1
            // and the run does not fail.
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(gm.CurrentState.Droplets == 1 && gm.CurrentState.GuidanceUses == 1 && !gm.CurrentState.IsFailed,
                "hint gate: a hint is never fatal — OnGuidance refuses at the last heart");
            // In the tap stream, -1 marks a paid hint. Only the first press appears there.
            Check(gm.CurrentRun.Taps.Count == 1 && gm.CurrentRun.Taps[0] == -1,
                "hint gate: the paid hint is recorded in the run's tap stream; the refused one is not");

            // The save records 3 escrow hearts and one -1 entry. Resuming replays that hint,
            // giving 2 hearts, 1 mistake and a tap stream of length 1.
            var save = new HardcoreRunSave
            {
                RunToken = new string('a', 64),
                LevelId = 1,
                EscrowHearts = 3,
                Taps = new[] { -1 },
            };
            gm.ResumeHardcore(save);
            Check(gm.CurrentState.Droplets == 2 && gm.CurrentState.Mistakes == 1 && gm.CurrentRun.Taps.Count == 1,
                "hint gate: a resumed Hardcore run charges its recorded hint again");

            // A shield keeps the bulb live at the last heart and pays for the hint.
            gm.StartLevel(level, RunMode.Hardcore, hardcoreHearts: 1, shields: 1);
            // With one heart and one shield the bulb stays live, because the shield pays for the
            // hint instead of the last heart.
            topBar._Process(0);
            Check(!hintBtn.Disabled, "hint gate: a shield keeps the bulb live at the last heart (D5)");
            InfoToast.ResetForTest();
            hintBtn.EmitSignal(Button.SignalName.ButtonDown);
            Check(InfoToast.CurrentText == "Hint uses a shield",
                "hint press: with a shield in hand the notice says a shield pays, not a heart");
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            hintBtn.EmitSignal(Button.SignalName.ButtonUp);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // After a committed release the shield notice is left showing; only a cancel dismisses
            // it.
            Check(InfoToast.CurrentText == "Hint uses a shield" && gm.CurrentState.ShieldsRemaining == 0 && gm.CurrentState.Droplets == 1,
                "hint press: released inside = committed (the shield paid), and the notice is left to run its course");

            // Daily: Softcore keeps hints; a Hardcore Daily follows the last-heart rule.
            gm.StartDailyChallenge(RunMode.Softcore);
            ClearLitHint(ls);
            topBar._Process(0);
            Check(gm.IsDailyChallenge && !hintBtn.Disabled, "hint gate: a Softcore Daily keeps hints");
            Check(gm.CurrentState.GuidanceUses == 0, "hint gate: a fresh run starts at zero guidance uses");

            // The wallet is snapshotted so it can be restored at the end. The second `ApplyWallet`
            // argument sets the bank to 2, and the Hardcore Daily's starting hearts follow it, as
            // the check expects 2. The third argument sets shields to 0.
            var progress = Progress.Instance;
            int coins = progress.Coins;
            int bank = progress.BankDroplets;
            int shieldCount = progress.ShieldCount;
            progress.ApplyWallet(coins, 2, 0, 0, default, false);
            ClearLitHint(ls);
            gm.StartDailyChallenge(RunMode.Hardcore);
            topBar._Process(0);
            Check(gm.IsDailyChallenge && gm.CurrentState.RunMode == RunMode.Hardcore && gm.CurrentState.Droplets == 2 && !hintBtn.Disabled,
                "hint gate: a Hardcore Daily keeps the bulb enabled above one heart (D3)");
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            topBar._Process(0);
            Check(gm.CurrentState.Droplets == 1 && hintBtn.Disabled,
                "hint gate: a Hardcore Daily disables the bulb at the last heart with no shield");
            ClearLitHint(ls);
            topBar._Process(0);
            Check(!grid.HintLit && hintBtn.Disabled,
                "hint gate: ...and stays disabled with nothing lit (the last-heart rule, not the lit-hint rule)");
            hintBtn.EmitSignal(Button.SignalName.Pressed);
            Check(gm.CurrentState.Droplets == 1 && !gm.CurrentState.IsFailed,
                "hint gate: a Hardcore Daily hint is never fatal either");
            // The saved coins, bank and shield count are put back, so later tests see the wallet
            // as it was.
            progress.ApplyWallet(coins, bank, shieldCount, 0, default, false);
            ClearLitHint(ls);
            // The scene is freed, and the method ends on a fresh Softcore casual run so the
            // manager is not left in the Hardcore Daily.
            ls.QueueFree();
            gm.StartCasual(1, RunMode.Softcore);
        }

        /// <summary>Taps the arrow whose head is on cell (<paramref name="x"/>, <paramref name="y"/>).</summary>
        private static TapResult TapAt(GameState state, int x, int y) => state.Tap(state.Grid.GetAt(x, y).Id);

        /// <summary>A left mouse press, the start of a click.</summary>
        private static InputEventMouseButton Click() => new() { ButtonIndex = MouseButton.Left, Pressed = true };
    }
}
