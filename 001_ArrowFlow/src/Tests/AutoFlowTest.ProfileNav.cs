using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Scripted end-to-end flows that replay multi-step user journeys against the
/// real scenes. Each check returns a Task that is awaited before the next one
/// runs, so a flow can wait for frames and read state afterwards.
/// </summary>
public partial class AutoFlowTest : Node
{
    // Card-v2 inbox: the "added you" row opens the sender's card by id and marks
    // the entry read; team rows (kind "") still open their own page.
    private async Task CheckPlayerCardV2Inbox(Control host)
    {
        // created_ms is parsed from the raw JSON; the team row has no kind field, so Kind must
        // come back as an empty string, not null.
        var parsed = InboxClient.Parse("{\"messages\":[" +
            "{\"id\":\"f1\",\"title\":\"Ann added you as a friend\",\"body\":\"Tap to see their card.\",\"created_ms\":1,\"kind\":\"friend_add\",\"sender_user_id\":\"" + AnnId + "\",\"sender_username\":\"Ann\"}," +
            "{\"id\":\"t1\",\"title\":\"Hi\",\"body\":\"x\",\"created_ms\":0}]}");
        Check(parsed != null && parsed.Count == 2 && parsed[0].IsFriendAdd && parsed[0].SenderUserId == AnnId &&
            parsed[0].SenderUsername == "Ann" && !parsed[1].IsFriendAdd && parsed[1].Kind == "",
            "card v2 inbox: kind and sender parse; a team message has kind \"\"");
        // Reset comes before SetForTest so read state left by the parse check or earlier tests
        // cannot mark these messages read.
        InboxClient.ResetForTest();
        InboxClient.SetForTest(
        [
            new InboxMessage("f1", "Ann added you as a friend", "Tap to see their card.", InboxNowMs,
                Kind: "friend_add", SenderUserId: AnnId, SenderUsername: "Ann"),
            new InboxMessage("t1", "Welcome to arrowVON!", "Have fun.", InboxNowMs - 60000),
        ]);
        var inbox = InboxDrawer.Open(host);
        await WaitFrames(2);
        Check(inbox != null, "card v2 inbox: the drawer opens");
        if (inbox == null) return;

        // Only friend calls made from here on count, so the single expected lookup below is the
        // card opened by View profile.
        _friendCalls.Clear();
        // A team row still opens its own page (no card).
        inbox.ButtonNamed("Msg1")?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(inbox.OpenId == "t1" && Descendants<PlayerCardSheet>(host).Count() == 0,
            "card v2 inbox: a team message still opens on its own page");
        inbox.ButtonNamed("BackBtn")?.EmitSignal(BaseButton.SignalName.Pressed);

        // The "added you" row opens the message; its View profile button opens the card by id.
        inbox.ButtonNamed("Msg0")?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(inbox.OpenId == "f1" && Descendants<PlayerCardSheet>(host).Count() == 0,
            "card v2 inbox: the \"added you\" row opens the message, not the card");
        inbox.ButtonNamed("ViewProfileBtn")?.EmitSignal(BaseButton.SignalName.Pressed);
        await WaitFrames(1);
        var visit = Descendants<PlayerCardSheet>(host).SingleOrDefault();
        // Exactly one friend call, whose payload is built from Ann's id, shows the card is fetched
        // by id, not by username.
        Check(visit != null && visit.Seed.UserId == AnnId && visit.Seed.Name == "Ann" &&
            !InboxClient.IsUnread(InboxClient.Messages[0]) &&
            _friendCalls.Count == 1 &&
            _friendCalls[0].Item2 == Friends.UserIdPayload(AnnId),
            "card v2 inbox: the \"added you\" row opens Ann's card by id (View profile) " +
            "and marks the message read");
        // Any of these states counts as closing, since the drawer may be freed, queued, sliding
        // out or animating on the frame this is read.
        Check(InboxDrawer.Current == null || inbox.IsQueuedForDeletion() || inbox.Offset > 0f
            || inbox.IsAnimating, "card v2 inbox: the inbox closes under the card (no drawer on a drawer)");

        visit?.QueueFree();
        // The inbox may already be freed when the card opened, so it is checked for validity
        // before it is freed again.
        if (GodotObject.IsInstanceValid(inbox)) inbox.QueueFree();
        await WaitFrames(2);
        InboxClient.ResetForTest();
    }

    /// The bottom tiles flip between this week and the rolling week: the current
    /// values show on open, a tap plays the turn, the middle swaps the face, the
    /// turn finishes on its own, the other side lands there, and the shared
    /// process switches off; Reduced Motion swaps at once.
    private async Task CheckPlayerCardV2Flip(Control host)
    {
        var sheet = await OpenV2(host, V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14L),
            "Pounder", null);
        var body = sheet.Body;
        Check(body.ShownLabel(1) == "This week" && body.ShownLabel(2) == "Day streak" &&
            body.ShownLabel(3) == "Coins this week" && body.ShownLabel(4) == "Spent this week" &&
            body.ShownValue(3) == "1,240" && body.ShownValue(4) == "300" && !body.IsProcessing(),
            $"card flip: a fresh card shows the weekly side, still " +
            $"({body.ShownLabel(3)} {body.ShownValue(3)} / {body.ShownLabel(4)} {body.ShownValue(4)})");

        // One tap starts the turn; at its middle the face swaps and the rolling
        // value shows for the tile that turned.
        sheet.TileButton(3).EmitSignal(BaseButton.SignalName.Pressed);
        Check(body.Flips[3].Moving && body.ShownValue(3) == "1,240" && body.IsProcessing() &&
            !body.Flips[4].Moving, "card flip: a tap starts the turn (the old side shows until the middle); " +
            "the other tiles stay");
        // 0.07 s is past the middle of the turn but short of its end, so the scale read next must
        // lie strictly between 0 and 1; a larger step would land on the settled value of 1.
        body._Process(0.07f); // past the middle while still turning
        double mid = body.Flips[3].ScaleX;
        // 0.28 s is more than the rest of the turn, so one call settles the tile and must switch
        // the shared process off; the check reads both in the same frame with no await.
        body._Process(0.28f); // past the end: settles, the shared process switches off
        Check(mid > 0f && mid < 1f && !body.Flips[3].Moving && body.Flips[3].ScaleX == 1f &&
            !body.IsProcessing() && body.ShownLabel(3) == "Lifetime coins" &&
            body.ShownValue(3) == "18,930" && body.ShownLabel(4) == "Spent this week",
            $"card flip: the coins tile turns to Lifetime coins 18,930 and stops " +
            $"processing (mid-turn scale {mid:0.00})");
        sheet.TileButton(3).EmitSignal(BaseButton.SignalName.Pressed);
        body._Process(0.28f);
        Check(body.ShownLabel(3) == "Coins this week" && body.ShownValue(3) == "1,240",
            "card flip: a second tap turns it back");

        // Reduced motion: a turn swaps at once with no glide and no per-frame
        // process running afterwards.
        MotionSettings.ReducedMotion = true;
        foreach (int tile in new[] { 1, 2, 4 }) // Best / Streak / Spent
            sheet.TileButton(tile).EmitSignal(BaseButton.SignalName.Pressed);
        Check(!body.Flips[1].Moving && !body.Flips[2].Moving && !body.Flips[4].Moving &&
            !body.IsProcessing() && body.ShownLabel(1) == "Best ever" && body.ShownValue(1) == "Silver #2" &&
            body.ShownLabel(2) == "Best streak" && body.ShownValue(2) == "21" &&
            body.ShownLabel(4) == "Lifetime spent" && body.ShownValue(4) == "4,200" &&
            body.ShownLabel(3) == "Coins this week",
            $"card flip: Reduced Motion swaps at once: {body.ShownValue(1)} / {body.ShownValue(2)} / " +
            $"{body.ShownValue(4)}");
        MotionSettings.ReducedMotion = false;

        // The card is closed before the next open so that open must build a new card, not reuse
        // this one with its tile already turned.
        await CloseV2(sheet);

        // A new card always shows this week's side, even right after a turn.
        var again = await OpenV2(host, V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14L),
            "Pounder", null);
        Check(!again.Body.Flips[1].Back && !again.Body.Flips[3].Back &&
            again.Body.ShownLabel(4) == "Spent this week",
            "card flip: a card opened again starts on the weekly side");
        await CloseV2(again);

        // A card from an older server (no rolling values): every tile still turns
        // and the backs show what the card has.
        var older = await OpenV2(host, "{\"user_id\":\"" + PounderId + "\",\"username\":\"Old\",\"tier\":\"gold\",\"rank\":4,\"streak\":6}", "Old", null);
        // Tapped under Reduced Motion, so a failure can't leave the shared FX on.
        MotionSettings.ReducedMotion = true;
        foreach (int tile in new[] { 1, 2, 3, 4 }) older.TileButton(tile).EmitSignal(BaseButton.SignalName.Pressed);
        MotionSettings.ReducedMotion = false;
        var olderBody = older.Body;
        Check(olderBody.ShownValue(1) == "Gold #4" && olderBody.ShownValue(2) == "6" &&
            olderBody.ShownValue(3) == "0" && olderBody.ShownValue(4) == "0" &&
            olderBody.ShownLabel(1) == "Best ever",
            $"card flip: an older server's card shows this week's values on the back " +
            $"({olderBody.ShownValue(1)} / {olderBody.ShownValue(2)})");
        await CloseV2(older);

        // Performance: the card's own _Process allocates nothing while tiles keep turning.
        var perf = await OpenV2(host, V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14L),
            "Pounder", null);
        var perfBody = perf.Body;
        // A turn is already moving before the baseline is taken, so any one-time setup a turn does
        // happens outside the measured window.
        perfBody.FlipTile(1); // a turn in flight while the loop runs
        perfBody._Process(0.016);
        // The counter is per thread, and _Process runs here on the test's own thread, so only the
        // card's own per-frame work is counted. Every string, boxed value or closure in the loop
        // would show up as bytes.
        long before = System.GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 20; i++)
        {
            // Flipping all four tiles every 20 frames keeps them turning through the window: 20
            // outer passes times 20 frames is the 400 frames in the message.
            for (int tile = 1; tile <= 4; tile++) perfBody.FlipTile(tile); // keep turning
            for (int j = 0; j < 20; j++) perfBody._Process(0.016);
        }
        long turning = System.GC.GetAllocatedBytesForCurrentThread() - before;
        // The message is built only after the counter is read, so its own allocation is not
        // counted.
        Check(turning == 0, $"card flip perf: 400 turning frames allocate {turning} B (must be 0)");

        perfBody.FlipTile(2);
        await WaitFrames(3);
        await CloseV2(perf);
    }

    /// Player Card v2 performance: no per-frame allocation for the card's live
    /// parts (the avatar and the streak flame) while the card is open, and
    /// Reduced Motion stills the avatar.
    private async Task CheckPlayerCardV2Perf(Control host)
    {
        var perfAvatar = FlagAvatar.Catalog[0].AvatarId;
        _friendCalls.Clear();
        var perfSheet = PlayerCardSheet.Open(host,
            new PlayerCardSeed(PounderId, "Pounder", perfAvatar, AvatarFrames.FromKey("orbit"),
                null, null, 0, true, false));
        await WaitFrames(1);
        // The card's profile request is answered by hand through the captured callback with a
        // success payload. Item3 is the third element of the first recorded friend call, so
        // exactly one call has to be recorded between the Clear above and this point.
        _friendCalls[0].Item3(new NakamaResponse(NakamaFailure.None,
            V2Json("Pounder", true, false, false, false, true, 2, 2, true, 0, "US", 14L).Replace(
                "avatar:03", $"avatar:{perfAvatar:00}")));
        await WaitFrames(1);
        var perfAvatarLayer = perfSheet.AvatarLayer;
        var perfFlame = perfSheet.Flame;
        // Two warm-up frames run first, so any lazy first-frame setup in the sheet, avatar layer
        // or flame happens before the baseline.
        for (int i = 0; i < 2; i++)
        {
            perfSheet._Process(0.016);
            perfAvatarLayer._Process(0.016);
            perfFlame._Process(0.016);
        }
        // The drawer's slide-in is settled before measuring, so its motion is not counted against
        // the card's steady state.
        SettleDrawer(perfSheet);
        long before = System.GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 600; i++)
        {
            perfSheet._Process(0.016);
            perfAvatarLayer._Process(0.016);
            perfFlame._Process(0.016);
        }
        long perSweep = System.GC.GetAllocatedBytesForCurrentThread() - before;
        // StreakActive is checked as well, so a zero reading is not just a flame that stopped
        // running.
        Check(perSweep == 0 && perfFlame.StreakActive,
            $"card v2 perf: {600} frames with the card open allocate {perSweep} B (must be 0)");
        await WaitFrames(3);

        // The same for Reduced Motion: the avatar stops redrawing.
        MotionSettings.ReducedMotion = true;
        // The redraw count is read after Reduced Motion is switched on; ten frames after that must
        // leave it unchanged.
        int reducedRedraws = perfAvatarLayer.MotionRedraws;
        for (int i = 0; i < 10; i++) perfAvatarLayer._Process(0.016);
        Check(perfAvatarLayer.MotionRedraws == reducedRedraws,
            "card v2 perf: Reduced Motion stills the avatar");
        MotionSettings.ReducedMotion = false;
        await CloseV2(perfSheet);
    }

    /// <summary>
    ///     Profile popup navigation: the League, Streak and Inbox rows work from
    ///     every screen the popup opens on, and the League row lands on Home's
    ///     League screen or only closes the popup where there is nowhere to go.
    /// </summary>
    private async Task CheckProfileNav()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Reduced Motion and the rpc hook are global state. They are saved first and restored in
        // finally, so a failing sub-check cannot leak them into later checks.
        bool reducedBefore = MotionSettings.ReducedMotion;
        var rpcBefore = OnlineEconomy.RpcForTest;
        // Reduced Motion makes popups and screens open and close without animation, so one or two
        // frames are enough for each check below.
        MotionSettings.ReducedMotion = true;
        try
        {
            await CheckProfileNavFromArenaChoose();
            await CheckProfileNavFromSettings();
            await CheckProfileNavFromLeague();
            await CheckProfileNavFromHome();
            await CheckProfileNavWhileHosting();
            await CheckProfileNavWithoutHome();
            await CheckProfileNavStreakAndInboxEverywhere();
        }
        finally
        {
            OnlineEconomy.RpcForTest = rpcBefore;
            MotionSettings.ReducedMotion = reducedBefore;
            // Cleanup runs even if a sub-check throws: it cancels a pending duel and clears the
            // stored duel and inbox data, so they cannot leak into later checks.
            ArenaMatch.Cancel();
            ArenaDuelStore.ResetForTest();
            InboxClient.ResetForTest();
        }
    }

    /// A real Home screen in the test layer. The League screen opens on Home, so
    /// every League row check needs a Home above it. Loaded from its scene, so
    /// the test runs the same setup as the game.
    private async Task<HomeScreen> ProfileNavHome()
    {
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return home;
    }

    /// Presses the League row on the open profile popup by its Pressed signal.
    private static void PressLeagueRow() => ProfilePopup
        .Open.GetNode<Button>("LeagueBtn").EmitSignal(BaseButton.SignalName.Pressed);

    private async Task NextFrame() => await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

    // From the Arena lobby's chooser, League closes the popup and the Arena and
    // opens the League screen on Home.
    private async Task CheckProfileNavFromArenaChoose()
    {
        var home = await ProfileNavHome();
        var arena = new ArenaLobbyScreen();
        home.AddChild(arena);
        await NextFrame();
        Check(arena.IsChooseForTest, "profile nav: (setup) the Arena lobby is on its chooser");

        ProfilePopup.Toggle(arena, 600f);
        PressLeagueRow();
        await NextFrame();
        // A second frame is needed because the League screen is added to Home one frame after the
        // popup closes.
        await NextFrame(); // the League screen is added to Home
        Check(ProfilePopup.Open == null && !GodotObject.IsInstanceValid(arena) &&
              home.GetChildren().OfType<ArenaLobbyScreen>().Count() == 0,
            "profile nav: League from the Arena lobby closes the popup and the Arena");
        Check(home.GetChildren().OfType<LeagueScreen>().Count() == 1,
            "profile nav: League from the Arena lobby opens exactly one League screen");

        home.QueueFree();
        await NextFrame();
    }

    // Settings has no League of its own: the League lives on Home beneath it, so a
    // League tap closes the popup and opens the League screen there (Settings goes).
    private async Task CheckProfileNavFromSettings()
    {
        var home = await ProfileNavHome();
        SettingsPanel.Toggle(home);
        var settings = home.GetChildren().OfType<SettingsPanel>().FirstOrDefault();
        Check(settings != null && settings.ShowProfile, "profile nav: (setup) Settings opened from Home shows the avatar");
        if (settings == null)
        {
            home.QueueFree();
            return;
        }

        ProfilePopup.Toggle(settings, 600f);
        PressLeagueRow();
        await NextFrame();
        await NextFrame();
        // Two frames are awaited so Settings is freed and the League screen is on Home before the
        // counts are read.
        Check(ProfilePopup.Open == null && !GodotObject.IsInstanceValid(settings),
            "profile nav: League from Settings closes the popup and Settings");
        Check(home.GetChildren().OfType<LeagueScreen>().Count() == 1,
            "profile nav: League from Settings opens exactly one League screen");

        home.QueueFree();
        await NextFrame();
    }

    // From a League screen a League tap only closes the popup: no second screen.
    private async Task CheckProfileNavFromLeague()
    {
        var home = await ProfileNavHome();
        home.OpenLeague();
        await NextFrame();
        var league = home.GetChildren().OfType<LeagueScreen>().Single();
        ProfilePopup.Toggle(league, 600f);
        PressLeagueRow();
        await NextFrame();
        await NextFrame();
        // Exactly one League screen, and the same node still live, shows the tap did not rebuild
        // or replace it.
        Check(ProfilePopup.Open == null && GodotObject.IsInstanceValid(league) &&
              !league.IsQueuedForDeletion() && home.GetChildren().OfType<LeagueScreen>().Count() == 1,
            "profile nav: League from the League screen only closes the popup (still one League screen)");

        home.QueueFree();
        await NextFrame();
    }

    // From Home the League row closes the popup and opens the League screen.
    private async Task CheckProfileNavFromHome()
    {
        var home = await ProfileNavHome();
        ProfilePopup.Toggle(home, 600f);
        PressLeagueRow();
        await NextFrame();
        Check(ProfilePopup.Open == null && home.GetChildren().OfType<LeagueScreen>().Count() == 1,
            "profile nav: League from Home still opens the League screen");

        home.QueueFree();
        await NextFrame();
    }

    // Hosting a duel, League from the popup first asks whether to leave the duel:
    // Stay keeps everything, Leave drops the duel and opens the League.
    private async Task CheckProfileNavWhileHosting()
    {
        // The hook answers every rpc at once with a created duel, so PressCreateDuelForTest
        // reaches the waiting state with no network. Returning true marks the call as handled.
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            done(new NakamaResponse(NakamaFailure.None,
                "{\"duel_id\":\"d9\",\"code\":\"ABCDEF\",\"best_of\":3,\"round_level_ids\":[1,2,3],\"expires_at\":1700000000}"));
            return true;
        };
        var home = await ProfileNavHome();
        var arena = new ArenaLobbyScreen();
        home.AddChild(arena);
        await NextFrame();
        arena.PressCreateDuelForTest();
        Check(arena.IsCreateWaitForTest && ArenaMatch.Active != null, "profile nav: (setup) a created duel is waiting");

        ProfilePopup.Toggle(arena, 600f);
        PressLeagueRow();
        await NextFrame();
        var modal = arena.GetChildren().OfType<ConfirmModal>().FirstOrDefault();
        Check(ProfilePopup.Open == null && modal != null && modal.Title == "Leave the duel?" &&
              GodotObject.IsInstanceValid(arena) &&
              home.GetChildren().OfType<LeagueScreen>().Count() == 0,
            "profile nav: League while hosting a duel asks \"Leave the duel?\" and goes nowhere yet");

        // OnCancel is the Stay path; the modal must be gone while the Arena and the duel remain.
        modal?.OnCancel();
        await NextFrame();
        Check(GodotObject.IsInstanceValid(arena) && !arena.IsQueuedForDeletion() &&
              arena.IsCreateWaitForTest && ArenaMatch.Active != null &&
              arena.GetChildren().OfType<ConfirmModal>().Count() == 0 &&
              home.GetChildren().OfType<LeagueScreen>().Count() == 0,
            "profile nav: Stay keeps the Arena and the waiting duel");

        ProfilePopup.Toggle(arena, 600f);
        PressLeagueRow();
        await NextFrame();
        // The modal is looked up again because the first one was dismissed; the second League tap
        // raises a fresh one.
        arena.GetChildren().OfType<ConfirmModal>().FirstOrDefault()?.OnConfirm();
        await NextFrame();
        await NextFrame(); // the League screen opens on Home
        Check(!GodotObject.IsInstanceValid(arena) && ArenaMatch.Active == null &&
              home.GetChildren().OfType<LeagueScreen>().Count() == 1,
            "profile nav: Leave closes the Arena, drops the duel and opens the League");

        home.QueueFree();
        await NextFrame();
        // The fake duel reply leaves entries in the duel store; clearing them here keeps the
        // following checks independent of this one.
        ArenaDuelStore.ResetForTest();
    }

    // No Home screen in the tree: the League row closes the popup and does nothing
    // else (no crash, no orphan League).
    private async Task CheckProfileNavWithoutHome()
    {
        var tree = GetTree();
        var host = new Control { Name = "NoHomeHost" };
        AddChild(host);
        // The host is given a phone-sized area so the popup has room to lay out even with no Home
        // to size against.
        host.Size = new Vector2(720f, 1280f);
        ProfilePopup.Toggle(host, 600f);
        PressLeagueRow();
        await NextFrame();
        Check(ProfilePopup.Open == null &&
              !tree.Root.FindChildren("*", "LeagueScreen", true, false).Any(),
            "profile nav: with no Home screen the League row only closes the popup (no crash)");

        // An Arena lobby with no Home above it: the League row still only closes the popup.
        var arena = new ArenaLobbyScreen();
        host.AddChild(arena);
        await NextFrame();
        ProfilePopup.Toggle(arena, 600f);
        PressLeagueRow();
        await NextFrame();
        Check(ProfilePopup.Open == null && GodotObject.IsInstanceValid(arena) &&
              !arena.IsQueuedForDeletion(),
            "profile nav: an Arena lobby with no Home above it stays put");

        host.QueueFree();
        await NextFrame();
    }

    /// From every screen the popup opens on (Home, Arena, Settings, League), the
    /// Streak row opens the streak sheet and the Inbox row opens the inbox drawer
    /// on that screen. Inbox reads and every rpc are pinned empty so nothing real
    /// is touched.
    private async Task CheckProfileNavStreakAndInboxEverywhere()
    {
        InboxClient.ResetForTest();
        InboxClient.SetForTest(InboxSample());
        // Every rpc fired while the popup, sheet or drawer is open gets an empty
        // success: nothing touches the network in this test.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            // The empty message list keeps inbox reads from replacing the sample set above, and
            // every other rpc accepts the same success reply.
            done(new NakamaResponse(NakamaFailure.None, "{\"messages\":[]}"));
            return true;
        };
        // A real Home with an Arena lobby, Settings and the League screen on it.
        var home = await ProfileNavHome();
        var arena = new ArenaLobbyScreen();
        home.AddChild(arena);
        // All three screens sit on one Home at once, so each row is tried from a screen that has
        // siblings above and below it.
        SettingsPanel.Toggle(home);
        var settings = home.GetChildren().OfType<SettingsPanel>().Single();
        home.OpenLeague();
        await NextFrame();
        var league = home.GetChildren().OfType<LeagueScreen>().Single();

        foreach (var (label, host) in new (string, Control)[]
                 { ("Home", home), ("Arena", arena), ("Settings", settings), ("League", league) })
        {
            // Streak row -> the popup closes and the streak sheet opens on the screen.
            ProfilePopup.Toggle(host, 600f);
            ProfilePopup.Open.GetNode<Button>("StreakBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await NextFrame();
            var sheet = host.GetChildren().OfType<StreakSheet>().FirstOrDefault();
            Check(ProfilePopup.Open == null && sheet != null,
                $"profile nav: the Streak row works from {label}");
            // Each sheet and drawer is freed and a frame awaited before the next pass, so the next
            // lookup does not find a leftover from an earlier screen.
            sheet?.QueueFree();
            await NextFrame();

            // Inbox row -> the popup closes and the drawer opens on the screen.
            ProfilePopup.Toggle(host, 600f);
            ProfilePopup.Open.GetNode<Button>("InboxBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await NextFrame();
            var drawer = InboxDrawer.Current;
            // The parent check pins the drawer to the screen the popup was opened from, not merely
            // to some drawer existing.
            Check(ProfilePopup.Open == null && drawer != null && drawer.GetParent() == host,
                $"profile nav: the Inbox row works from {label}");
            drawer?.QueueFree();
            await NextFrame();
        }

        home.QueueFree();
        await NextFrame();
    }
}
