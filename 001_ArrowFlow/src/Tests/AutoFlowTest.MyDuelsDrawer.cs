/*
 * Two async checks run on the AutoFlowTest node. The first drives the arena lobby's My Duels
 * drawer. It swaps the shared RPC hook for a stub that answers arena_get_duel at once for known
 * ids and parks every other lookup in a list. It then walks the rows, the loading state, resuming,
 * the stats card, each way to close, the slide and per-frame allocation, and restores the hook,
 * reduced-motion flag, duel store and active match in a finally block. The second checks
 * name-change wording and refusal mapping, then runs the edit-profile and shop flow against a
 * FakeEconomy, which it disposes at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Each Check records one pass or fail, so later steps still run after a failed one. The only
    /// early exit is a missing sheet, and the finally block still restores the shared statics then.
    /// </summary>
    private async Task CheckMyDuelsDrawer()
    {
        // My Duels is a bottom drawer on Choose: it stacks every duel on this device, newest first,
        // each row reading waiting / complete scores / expired and opening the code screen or the stats card.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // These three statics are shared with other checks. Capturing them before anything changes
        // lets the finally block put them back, so later checks do not inherit the stub, the
        // motion flag or a half-made match.
        var rpcBefore = OnlineEconomy.RpcForTest;
        bool reducedBefore = MotionSettings.ReducedMotion;
        var matchBefore = ArenaMatch.Active;
        var lobby = new ArenaLobbyScreen();
        try
        {
            MotionSettings.ReducedMotion = true; // snap, like every drawer
            ArenaDuelStore.ResetForTest();
            // The duels are remembered oldest first, so the store lists d-new, d-mid, d-old. The
            // status check further down depends on that order: row 0 waiting, row 1 complete, row
            // 2 expired.
            ArenaDuelStore.Remember("d-old", "1111", ArenaDuelRole.Opponent);
            ArenaDuelStore.Remember("d-mid", "2222", ArenaDuelRole.Creator);
            ArenaDuelStore.Remember("d-new", "3333", ArenaDuelRole.Creator);
            // The drawer sees these lookups as unanswered until the list is run by hand, which is
            // how a slow server is simulated below.
            var pending = new List<Action>(); // answers that have not come back yet
            // The stub matches by payload.Contains, so one id must not contain another. Any
            // unmatched id is queued and later answered as d-slow waiting, whatever id was asked
            // for. Other RPC names return false, and a handled or queued call returns true.
            OnlineEconomy.RpcForTest = (rpc, payload, done) =>
            {
                if (rpc != "arena_get_duel") return false;
                if (payload.Contains("d-new"))
                    done(new NakamaResponse(NakamaFailure.None, MyDuelJson("d-new", "3333", "waiting_for_opponent", 0, 0, null, "")));
                else if (payload.Contains("d-mid"))
                    done(new NakamaResponse(NakamaFailure.None, MyDuelJson("d-mid", "2222", "complete", 2, 1, "creator", "")));
                else if (payload.Contains("d-old"))
                    done(new NakamaResponse(NakamaFailure.None, MyDuelJson("d-old", "1111", "expired", 0, 0, null, "")));
                else if (payload.Contains("s-done"))
                    done(new NakamaResponse(NakamaFailure.None, MyDuelJson("s-done", "5555", "complete", 2, 1, "creator", StatsRounds)));
                else if (payload.Contains("s-exp"))
                    done(new NakamaResponse(NakamaFailure.None, MyDuelJson("s-exp", "6666", "expired", 0, 0, null, "")));
                else if (payload.Contains("s-miss"))
                    done(new NakamaResponse(NakamaFailure.None, MyDuelJson("s-miss", "7777", "complete", 1, 0, "creator", MissingFieldRound)));
                else pending.Add(() => done(new NakamaResponse(NakamaFailure.None, MyDuelJson("d-slow", "4444", "waiting_for_opponent", 0, 0, null, ""))));
                return true;
            };

            // The lobby gets one process frame in the tree before My Duels is pressed.
            AddChild(lobby);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            lobby.PressMyDuelsForTest();
            var sheet = lobby.MyDuelsSheetForTest;
            // The sheet must be a BottomDrawer parented directly to the lobby, and the lobby must
            // not leave its Choose state.
            Check(sheet != null && sheet is BottomDrawer && sheet.GetParent() == lobby && lobby.IsChooseForTest,
                "my duels drawer: pressing My Duels opens a MyDuelsSheet (BottomDrawer) over the lobby, which stays on Choose");
            // Every later step dereferences sheet, so the check stops here without one.
            if (sheet == null) return;

            // Only the lobby's direct children are counted, so a second sheet added anywhere else
            // would not be caught.
            lobby.PressMyDuelsForTest(); // a second press must not stack another drawer
            Check(lobby.GetChildren(false).OfType<MyDuelsSheet>().Count() == 1,
                "my duels drawer: a second press does not stack another drawer");

            SettleDrawer(sheet);
            // At rest the offset is 0 and the sheet rect's bottom is within half a pixel of the
            // control's height, so the sheet sits on the bottom edge.
            Check(!sheet.IsAnimating && sheet.Offset == 0f
                && sheet.SheetRect.End.Y > sheet.Size.Y - 0.5f && sheet.ActionText == "Done",
                "my duels drawer: it rests as a bottom sheet titled My Duels with a Done button");
            // Row buttons are named "Duel" plus the duel id and compared position by position with
            // the store, so order and count are checked together.
            Check(sheet.RowCount == ArenaDuelStore.All.Count && sheet.RowCount == 3
                && Enumerable.Range(0, 3).Select(i => sheet.RowButton(i).Name.ToString()).SequenceEqual(ArenaDuelStore.All.Select(e => "Duel" + e.DuelId)),
                "my duels drawer: one row per remembered duel, newest first");
            // The d-mid answer is complete, 2 to 1, winner "creator", and the duel was remembered
            // with the Creator role, so it reads as a win. The row text uses an unspaced en dash.
            Check(sheet.RowStatus(0) == "Waiting for someone to join"
                && sheet.RowStatus(1) == "You won 2–1" && sheet.RowStatus(2) == "Expired",
                $"my duels drawer: rows read as before (\"{sheet.RowStatus(0)}\", \"{sheet.RowStatus(1)}\", \"{sheet.RowStatus(2)}\")");
            var tops = sheet.VisibleRowTops();
            // The first row top is 0 and the third is 296, so the first two rows together span 296
            // px in the scroll area.
            Check(tops.Count == 3 && tops[0] == 0f && Mathf.IsEqualApprox(tops[2], 296f)
                && sheet.Scroll.Size.Y > 0f, "my duels drawer: the rows stack in a scroll area under the title");

            CloseMyDuelsSheet(sheet);

            // a duel whose answer has not come back: nothing opens, and there is a line to read
            ArenaDuelStore.ResetForTest();
            // d-slow matches no branch in the stub, so its lookup goes into pending and the row
            // stays unloaded.
            ArenaDuelStore.Remember("d-slow", "4444", ArenaDuelRole.Creator);
            // The toast is cleared so CurrentText can only come from the press below.
            InfoToast.ResetForTest();
            sheet = OpenMyDuelsSheet(lobby);
            sheet.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            Check(!sheet.IsQueuedForDeletion() && lobby.MyDuelsSheetForTest == sheet && lobby.IsChooseForTest
                && InfoToast.CurrentText == "Still loading that duel — try again",
                "my duels drawer: a row that has not loaded keeps the drawer open and says it is still loading");
            // Running the parked closures delivers the late answer while the sheet is still open.
            // The row must then read waiting and not be marked unreachable.
            pending.ForEach(answer => answer());
            Check(sheet.RowStatus(0) == "Waiting for someone to join" && !sheet.RowUnreachable(0),
                "my duels drawer: the late answer fills the row while the drawer is open");

            CloseMyDuelsSheet(sheet);

            // a waiting duel resumes on the code screen
            ArenaDuelStore.ResetForTest();
            // d-new is remembered last, so it is row 0, the waiting duel.
            ArenaDuelStore.Remember("d-mid", "2222", ArenaDuelRole.Creator);
            ArenaDuelStore.Remember("d-new", "3333", ArenaDuelRole.Creator);
            sheet = OpenMyDuelsSheet(lobby);
            sheet.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            // Resuming must close the sheet, put the lobby on the create-wait screen with code
            // 3333, and start an ArenaMatch for d-new.
            Check(sheet.IsQueuedForDeletion() && lobby.MyDuelsSheetForTest == null && lobby.IsCreateWaitForTest
                && lobby.PendingCodeForTest == "3333" && ArenaMatch.Active is { } duel && duel.DuelId == "d-new",
                "my duels drawer: tapping a waiting duel closes the drawer and resumes it on the code screen");
            // Back from the resumed duel must cancel the match and land on Choose, not reopen the
            // drawer.
            lobby.PressBackForTest();
            Check(lobby.IsChooseForTest && ArenaMatch.Active == null,
                "my duels drawer: back from the resumed duel returns to Choose (no second My Duels state)");

            // a finished duel opens its score card, in place, over the drawer
            InfoToast.ResetForTest();
            // The store still holds d-mid and d-new, so row 1 is the finished 2–1 duel.
            sheet = OpenMyDuelsSheet(lobby);
            sheet.RowButton(1).EmitSignal(BaseButton.SignalName.Pressed);
            // The card's score is "2 – 1" with spaces, unlike the row. The toast check makes sure
            // the tap did not just repeat the row text as a toast.
            Check(!sheet.IsQueuedForDeletion() && sheet.StatsSheet is { } stats
                && stats.ScoreText == "2 – 1" && lobby.IsChooseForTest
                && ArenaMatch.Active == null && InfoToast.CurrentText != "You won 2–1",
                "my duels drawer: tapping a finished duel opens its stats card over the drawer (no toast, nothing resumed)");
            // The null-conditional call means a missing stats card makes the next Check fail
            // instead of throwing.
            sheet.StatsSheet?._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(sheet.StatsSheet == null && !sheet.IsQueuedForDeletion(),
                "my duels drawer: Escape closes the stats card and leaves the drawer open");
            CloseMyDuelsSheet(sheet);
            // These run while the stub is still installed, so any arena_get_duel lookup they make
            // gets the stub's answers.
            CheckDuelStatsCard(lobby);
            CheckDuelStatsPlayerCards(lobby);

            // back closes the drawer; so does a tap outside it, and a swipe down
            sheet = OpenMyDuelsSheet(lobby);
            // Escape goes to the sheet's own unhandled-key handler, and the lobby must survive it.
            sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(sheet.IsQueuedForDeletion() && !lobby.IsQueuedForDeletion() && lobby.IsChooseForTest,
                "my duels drawer: back (Escape) closes the drawer, not the lobby");

            sheet = OpenMyDuelsSheet(lobby);
            // The sheet rests at the bottom, so y 40 is above its rect and counts as outside.
            var press = new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360f, 40f) };
            sheet._GuiInput(press);
            Check(sheet.IsQueuedForDeletion(), "my duels drawer: a tap outside the sheet closes it");

            sheet = OpenMyDuelsSheet(lobby);
            float top = sheet.SheetRect.Position.Y;
            // The drag ends h/4 + 30 below its start, where h is the sheet height. For h = 600
            // that is 180 px of travel against a 150 px threshold, so it must close.
            sheet.PointerDown(new Vector2(360f, top + 20f));
            sheet.PointerMove(new Vector2(360f, top + 60f));
            sheet.PointerMove(new Vector2(360f, top + 20f + sheet.SheetRect.Size.Y / 4f + 30f));
            sheet.PointerUp();
            Check(sheet.IsQueuedForDeletion(), "my duels drawer: a swipe down past a quarter of the height closes it");

            sheet = OpenMyDuelsSheet(lobby);
            // The button is found by its node name, DoneBtn.
            sheet.GetNode<Button>("DoneBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(sheet.IsQueuedForDeletion() && lobby.IsChooseForTest, "my duels drawer: Done closes it");

            // reduced motion: the drawer does not slide
            MotionSettings.ReducedMotion = true;
            sheet = OpenMyDuelsSheet(lobby);
            // A second press while the sheet is open must not restart its animation.
            lobby.PressMyDuelsForTest();
            Check(!sheet.IsAnimating && sheet.Offset == 0f, "my duels drawer: with ReducedMotion it opens at once, no slide");
            CloseMyDuelsSheet(sheet);

            // the shared motion: it slides up off screen and lands within BottomDrawer.SlideSec plus one step
            MotionSettings.ReducedMotion = false;
            // A fixed 1/60 s step makes the timing independent of the real frame rate.
            const float step = 1f / 60f;  // one frame at 60 fps
            lobby.PressMyDuelsForTest();
            sheet = lobby.MyDuelsSheetForTest;
            sheet._Process(step);
            // After one tick the sheet must be animating with a positive offset, which shows it
            // starts below its resting place.
            bool slid = sheet.IsAnimating && sheet.Offset > 0f;
            int frames = 1;
            // The 60-frame limit keeps the loop finite if the animation never ends. It should
            // finish within BottomDrawer.SlideSec plus one step of slack.
            while (frames < 60 && sheet.IsAnimating) { sheet._Process(step); frames++; }
            // frames includes the first tick, so the slide must end by the tick whose total time
            // is at most SlideSec plus one step.
            Check(slid && !sheet.IsAnimating && sheet.Offset == 0f
                && frames * step <= BottomDrawer.SlideSec + step,
                $"my duels drawer: the slide up starts off screen and lands within the shared {BottomDrawer.SlideSec * 1000f:0} ms ({frames * step * 1000f:0} ms)");
            CloseMyDuelsSheet(sheet);

            // no per-frame GC growth once it rests, waiting / expired rows included, and ticking doing nothing
            lobby.PressMyDuelsForTest();
            sheet = lobby.MyDuelsSheetForTest;
            SettleDrawer(sheet);
            // The first 100 ticks absorb one-time allocations, so only steady-state ticks are
            // measured.
            for (int i = 0; i < 100; i++) sheet._Process(0.016);
            // GetAllocatedBytesForCurrentThread counts managed allocations on this thread only, so
            // any heap allocation in 2000 resting ticks shows as nonzero growth.
            long before = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) sheet._Process(0.016);
            long growth = System.GC.GetAllocatedBytesForCurrentThread() - before;
            Check(growth == 0, $"my duels drawer perf: {2000} resting frames allocate {growth} B (must be 0)");
            CloseMyDuelsSheet(sheet);
        }
        finally
        {
            OnlineEconomy.RpcForTest = rpcBefore;
            MotionSettings.ReducedMotion = reducedBefore;
            ArenaDuelStore.ResetForTest();
            // Cancel clears whatever match the steps left behind. A match that existed before is
            // then begun again from its saved fields.
            ArenaMatch.Cancel();
            if (matchBefore != null) ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf, matchBefore.IsCreator, matchBefore.OpponentName);
            lobby.QueueFree();
        }
    }

    /// <summary>
    /// Helper wording is checked first, then the live screen and shop against a fake server.
    /// NameWait takes seconds: 356,400 is 4×86,400 + 3×3,600 and 18,720 is 5×3,600 + 12×60. A
    /// single second reads "1 m", so under a minute never shows zero.
    /// </summary>
    private async Task CheckNameChange()
    {
        // The format step the owner asked for: "4 d 3 h", "5 h 12 m", "12 m" — never "0 m", round down.
        Check(EditProfileScreen.NameWait(356_400) == "4 d 3 h"
            && EditProfileScreen.NameWait(18_720) == "5 h 12 m"
            && EditProfileScreen.NameWait(720) == "12 m"
            && EditProfileScreen.NameWait(1) == "1 m",
            "name change: waits read \"4 d 3 h\", \"5 h 12 m\", \"12 m\", never \"0 m\"");
        var now = DateTime.UtcNow;
        // The long argument is the remaining floor in milliseconds. 5×3,600,000 + 12×60,000 =
        // 18,720,000 ms, the same 5 h 12 m as 18,720 s.
        var free = new NameChangeClock(true, 0L, now);
        var paid = new NameChangeClock(false, 0L, now);
        var floor = new NameChangeClock(false, 5 * 3_600_000L + 12 * 60_000L, now);
        // The second argument is the token count. The free clock shows no line whether or not a
        // token is held.
        Check(EditProfileScreen.NameLineText(free, 0, now) == "" && EditProfileScreen.NameLineText(free, 1, now) == "",
            "name change: the one free change shows no line on the card (owner removed the note)");
        Check(EditProfileScreen.NameLineText(paid, 1, now) == "This change uses 1 Name Change.",
            $"name change: with a token the line says it pays (got \"{EditProfileScreen.NameLineText(paid, 1, now)}\")");
        Check(EditProfileScreen.NameLineText(paid, 0, now) == "",
            "name change: after the free one, with no token no hint shows (the field opens the Shop, owner 2026-10-06)");
        // Thirty days later the paid clock with no tokens is still NeedToken, so no free change
        // comes back with time.
        Check(EditProfileScreen.StateOf(paid, 0, now.AddDays(30)) == EditProfileScreen.RenameState.NeedToken,
            "name change: no free change comes back, even 30 days on (D107)");
        // Six hours on is past the 5 h 12 m floor measured from now, so the state moves to Token
        // without asking the server.
        Check(EditProfileScreen.NameLineText(floor, 1, now) == "You can change your name again in 5 h 12 m."
            && EditProfileScreen.StateOf(floor, 1, now.AddHours(6)) == EditProfileScreen.RenameState.Token,
            "name change: inside the 24 h floor the calm line says when, token or not; the floor counts down locally");
        // A null clock gives no line and the Unknown state.
        Check(EditProfileScreen.NameLineText(null, 1, now) == ""
            && EditProfileScreen.StateOf(null, 1, now) == EditProfileScreen.RenameState.Unknown,
            "name change: no line while the clock is unknown (offline, older server)");

        // set_username's refusal replies, as the server composes them, read as the same calm sentences
        bool refusalsRead =
            EditProfileScreen.RenameRefusalText("{\"message\":\"name_cooldown:18720\"}") == "You can change your name again in 5 h 12 m."
            && EditProfileScreen.RenameRefusalText("{\"message\":\"need_name_change\"}") == "Name changes cost a Name Change (Shop)."
            && EditProfileScreen.RenameRefusalText("need_name_change:356400") == "Name changes cost a Name Change (Shop)."
            && EditProfileScreen.RenameRefusalText("that username is taken") == null;
        // A cooldown reply is read from its seconds, while a need_name_change reply ignores any
        // trailing number. Unrelated text maps to null, so the caller must supply its own wording.
        Check(refusalsRead, "name change: set_username's name_cooldown / need_name_change refusals read as calm sentences");

        // A rename cut off in flight reads as the connection it was, and the rename clock still wins.
        Check(NetworkService.UsernameRefusalText(NakamaFailure.Cancelled, "cancelled") == "No connection — try again later"
            && NetworkService.UsernameRefusalText(NakamaFailure.Network, "timeout") == "No connection — try again later"
            && NetworkService.UsernameRefusalText(NakamaFailure.Conflict, "taken") == "That name isn't available, try another."
            && NetworkService.UsernameRefusalText(NakamaFailure.InvalidArgument, "that username is reserved") == "That name isn't available, try another."
            && NetworkService.UsernameRefusalText(NakamaFailure.InvalidArgument, "{\"message\":\"name_cooldown:18720\"}") == "You can change your name again in 5 h 12 m.",
            "name change: a rename cut off by a sign-in restart reads \"No connection\"; the rename clock still answers first");
        // Headless and signed out, TrySetUsername returns false without sending.
        Check(!NetworkService.Instance.TrySetUsername("NewArcher"), "name change: signed out (headless), a rename sends nothing");
        // The Save label, the consumable's price and its lookup by id must all agree on one
        // 300-coin item.
        Check(EditProfileScreen.ChangeNowLabel == "Change now · 300 coins"
            && Consumable.NameChange.PriceCoins == 300 && Consumable.Find("name_change") == Consumable.NameChange,
            "name change: a 300-coin consumable, max 1, and Save says so");

        // The fake starts with 700 coins, no tokens, no free change and no floor. One purchase
        // should leave 400.
        var server = new FakeEconomy { Coins = 700, NameChanges = 0, NameFree = false, NameFloorMs = 0 };
        try
        {
            // The wallet refresh goes through the fake, which fills both the token count and
            // OnlineEconomy.NameClock.
            OnlineEconomy.RefreshWallet();
            Check(Progress.Instance.NameChangeCount == 0 && OnlineEconomy.NameClock is { Free: false, FloorMs: 0 },
                "name change: get_wallet brings the token count and the rename clock");
            // A 720×1280 host gives the screen a fixed size, and two frames let it lay out before
            // fields are read.
            var host = new Control { Size = new Vector2(720, 1280) };
            AddChild(host);
            var edit = new EditProfileScreen();
            host.AddChild(edit);
            await WaitFrames(2);

            // An unchanged name is not a rename, so Save keeps its label and no line shows with no
            // tokens.
            edit.NameInput.Text = NetworkService.Instance.Username;
            Check(edit.SaveLabel == "Save" && edit.NameLine == "",
                $"edit profile: the unchanged name saves as usual; the line shows the clock (got \"{edit.SaveLabel}\" / \"{edit.NameLine}\")");
            edit.NameInput.Text = "NewArcher";
            Check(edit.NameChangeNeeded && edit.SaveLabel == EditProfileScreen.ChangeNowLabel,
                "edit profile: a new name with no free change and no token turns Save into \"Change now · 300 coins\"");
            // With no token, Save opens a ShopPanel child focused on the Name Change slot. An
            // empty status means no rename was attempted.
            edit.Save();
            await WaitFrames(2);
            var shop = edit.GetChildren(false).OfType<ShopPanel>().FirstOrDefault();
            int nameSlot = ShopStockStrip.IndexOf("name_change");
            var nameBtn = shop?.Strip?.GetNodeOrNull<Button>($"Stock{nameSlot}");
            Check(shop != null && nameBtn != null && shop.Strip.FocusIndex == nameSlot
                && shop.Strip.FocusAlpha > 0f && edit.StatusText == "",
                "edit profile: \"Change now\" opens the Shop on its Name Change card (emphasized), and sends no rename");
            nameBtn.EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(2);
            // 700 − 300 = 400 coins, and the token count reaches 1 on both the fake and Progress,
            // which is the cap.
            Check(server.Coins == 400 && server.NameChanges == 1 && Progress.Instance.NameChangeCount == 1
                && ShopConsumableRow.Maxed(Consumable.NameChange),
                $"shop: Name Change costs 300 coins and lands in the wallet (coins {server.Coins}, tokens {Progress.Instance.NameChangeCount})");
            // Counting purchase calls on the fake before and after the second press shows the cap
            // stops the request before it is sent.
            int buys = server.CountCalls("purchase");
            nameBtn.EmitSignal(BaseButton.SignalName.Pressed);
            Check(server.CountCalls("purchase") == buys && ShopConsumableRow.OwnedCount(Consumable.NameChange) == 1,
                "shop: at the cap the Name Change card is Max 1 and sends nothing");
            shop.QueueFree();
            await WaitFrames(2);
            // After the shop closes, the screen reads the new token: state Token, a plain Save,
            // and a line naming the cost.
            Check(edit.NameState == EditProfileScreen.RenameState.Token && edit.SaveLabel == "Save"
                && edit.NameLine == "This change uses 1 Name Change.",
                "edit profile: with a token Save is Save again and the line offers the token");

            // inside the floor: the line is a calm "again in", Save sends nothing and opens nothing
            OnlineEconomy.NameClock = floor;
            Check(edit.SaveLabel == "Save"
                && edit.NameLine == "You can change your name again in 5 h 12 m.",
                "edit profile: inside the floor the line is the calm \"again in\" sentence");
            // Inside the floor, Save must neither set a status nor open the shop, even with a
            // token held.
            edit.Save();
            Check(edit.StatusText == "" && !edit.GetChildren(false).OfType<ShopPanel>().Any(),
                "edit profile: Save inside the floor sends nothing and opens nothing");

            // the one free change: no line
            OnlineEconomy.NameClock = free;
            // Next, each name line, including the 86,340 s floor text (23 h 59 m, the longest
            // under 24 h), is measured at the font size NameLineFontSize picks for the status
            // rect's width and must not be wider.
            Check(edit.NameLine == "" && edit.SaveLabel == "Save",
                "edit profile: the one free change shows no name line");

            // every line fits its card
            foreach (string line in new[] { "This change uses 1 Name Change.", "Name changes cost a Name Change (Shop).",
                EditProfileScreen.FloorText(86_340) })
                Check(UiType.Medium.GetStringSize(line, HorizontalAlignment.Left, -1f, EditProfileScreen.NameLineFontSize(line, edit.StatusRect().Size.X)).X <= edit.StatusRect().Size.X,
                    $"edit profile: the name line \"{line}\" fits the card");

            // The host is freed and a frame passes so the edit screen is gone before the shops are
            // built.
            host.QueueFree();
            await WaitFrames(1);

            // the in-game line: Always in stock has the card to buy with, mid-game does not sell a name
            var homeShop = new ShopPanel();
            AddChild(homeShop);
            await WaitFrames(1);
            // The home shop must offer Name Change as a stock button and have no ShopConsumableRow
            // anywhere beneath it.
            Check(StockButton(homeShop, Consumable.NameChange) != null
                && !homeShop.FindChildren("*", "", true, false).OfType<ShopConsumableRow>().Any(),
                "shop: Always in stock has a Name Change card");
            homeShop.QueueFree();
            // An in-game shop, opened here on heart refill, may list consumable rows but none for
            // name_change.
            var runShop = ShopPanel.OpenInGame(this, ShopPanel.ShopFocus.HeartRefill);
            Check(!runShop.FindChildren("*", "", true, false).OfType<ShopConsumableRow>().Any(r => r.Consumable.Id == "name_change"),
                "shop: a run's shop does not sell a Name Change");
            runShop.QueueFree();

            // the server's cap, as it words its refusal
            string refused = "";
            // Tokens are already at 1, so the fake refuses. Its message must reach the callback
            // unchanged, and the coins stay at 400.
            OnlineEconomy.Purchase("name_change", null, null, default, r => refused = r.Message);
            Check(refused == "Max 1 name change" && server.Coins == 400,
                $"shop: the server's cap refusal reads \"Max 1 name change\" (got \"{refused}\")");

            // The clock, the fake's tokens, the wallet and the economy caches are reset so later
            // checks start without a token or a rename clock.
            OnlineEconomy.NameClock = null;
            server.NameChanges = 0;
            OnlineEconomy.RefreshWallet();
            ResetEconomyCaches();
            await WaitFrames(1);
        }
        finally
        {
            // server is always assigned before the try, so the null-conditional is only a guard.
            server?.Dispose();
        }
    }
}
