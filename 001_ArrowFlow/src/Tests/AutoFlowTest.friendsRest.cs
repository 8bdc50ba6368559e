using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Friends & player card (0.13): the card flow — opening from a row, a found name or the arena
/// score header, the level read from the server, the quiet add / pending / accept states, the
/// network-failure card and the drawer's cost.
/// </summary>
public partial class AutoFlowTest
{
    /// <summary>No connection: the card still opens, on the seed, with the quiet note and a button
    /// that keeps asking. A broken later answer — garbage, a server error — never breaks it either.</summary>
    private async Task CheckFriendsNetworkFailure()
    {
        var host = new Control { Name = "FriendsFailHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        // Saved so the capturing seam is back in place for the checks that follow.
        var saved = NetworkService.FriendRpcForTest;
        try
        {
            // The no-connection case: the test seam says the request never left the building.
            NetworkService.FriendRpcForTest = (_, _, _) => false;
            var sheet = PlayerCardSheet.Open(host,
                new PlayerCardSeed(null, "Bob", 0, 0, "FR", LeagueTier.Gold, 4, false));
            await WaitFrames(2);
            Check(IsInstanceValid(sheet) && sheet.LoadFailed && !sheet.Loading && sheet.Body.PlayerName == "Bob"
                  && sheet.Body.RankText == "#4" && sheet.Body.TierText == "Gold" && sheet.Body.Status != null,
                "friends offline: the card opens with the row's name, rank and league and a quiet note");
            // The button asks again: another seam call, still offline.
            var asked = 0;
            NetworkService.FriendRpcForTest = (_, _, _) => { asked++; return false; };
            FriendButton(sheet).EmitSignal(BaseButton.SignalName.Pressed);
            // The retry leaves UserId null and ButtonsReady false: the button can only retry until
            // a card arrives.
            Check(IsInstanceValid(sheet) && asked == 1 && sheet.LoadFailed && sheet.UserId == null && !sheet.ButtonsReady,
                "friends offline: the quiet button asks for the card again, nothing breaks");
            // A garbage answer, and a server error (not_found): the card keeps its seed and note.
            var calls = new System.Collections.Generic.List<Action<NakamaResponse>>();
            NetworkService.FriendRpcForTest = (_, _, done) => { calls.Add(done); return true; };
            // Each Open adds one callback to calls, so calls[0] answers Cy and calls[1] answers
            // Dee.
            var bad = PlayerCardSheet.Open(host, new PlayerCardSeed(null, "Cy", 0, 0, null, null, 0, false));
            await WaitFrames(1);
            // The JSON has no user_id, so it fails to parse and must be treated as a failure.
            calls[0](new NakamaResponse(NakamaFailure.None, "{\"not\":\"a card\"}"));
            var err = PlayerCardSheet.Open(host, new PlayerCardSeed(null, "Dee", 0, 0, null, null, 0, false));
            await WaitFrames(1);
            calls[1](new NakamaResponse(NakamaFailure.NotFound, "player not found"));
            await WaitFrames(2);
            Check(IsInstanceValid(bad) && bad.LoadFailed && bad.Body.PlayerName == "Cy"
                  && IsInstanceValid(err) && err.LoadFailed,
                "friends offline: a garbage answer and a server error leave the card open on its seed");
            err.QueueFree();
            await WaitFrames(1);
            // An answer for a card that is gone must not crash.
            calls.Clear();
            var late = PlayerCardSheet.Open(host, new PlayerCardSeed(null, "Eve", 0, 0, null, null, 0, false));
            await WaitFrames(1);
            // Free, not QueueFree, so the sheet is gone before its answer arrives below.
            late.Free();
            calls[0](new NakamaResponse(NakamaFailure.None, CardJson(AnnId, "Eve", friend: false)));
            // Reaching this line is the check: a crash in the callback would have thrown first.
            Check(true, "friends offline: an answer for a closed card is ignored without a crash");
        }
        finally
        {
            NetworkService.FriendRpcForTest = saved;
            host.QueueFree();
            await WaitFrames(2);
        }
    }

    /// <summary>An arena opponent's name opens their card — with the flag they are showing — and
    /// the chip is only there while the score header shows a named opponent.</summary>
    private async Task CheckFriendsArenaChip()
    {
        // Three rounds, with this side as creator; the opponent name and flag come only from the
        // server state below.
        var match = ArenaMatch.Begin("d-friends", "0042", 3, true);
        match.ApplyServerState(new ArenaDuelBody
        {
            Status = "active", RoundLevelIds = new() { 1, 10, 33 },
            YouName = "Ada", OpponentName = "Bo", OpponentCountry = "JP",
        });
        match.SetRoundInProgress(0);
        var panel = new ArenaRoundResultPanel();
        AddChild(panel);
        panel.ConfigureProgress(match, 41.2, false);
        await WaitFrames(2);
        try
        {
            var chip = panel.GetNode<Button>("OpponentChip");
            // The chip's centre must fall inside the opponent's part of the header, not merely
            // somewhere on the panel.
            Check(chip.Visible && panel.OpponentRectForTest.HasPoint(chip.Position + chip.Size / 2),
                "friends arena: the opponent chip is on the score header");
            // A tap opens their card; the name and flag are what the header showed.
            _friendCalls.Clear();
            chip.EmitSignal(BaseButton.SignalName.Pressed);
            var sheet = Descendants<PlayerCardSheet>(panel).SingleOrDefault();
            // A null user id means the card must look the opponent up by username.
            Check(sheet is not null && sheet.Seed.Name == "Bo" && sheet.Seed.Country == "JP" && sheet.Seed.UserId == null,
                "friends arena: a tap on the opponent opens their card with their name and flag");
            Check(_friendCalls.Count == 1 && _friendCalls[0].Payload == Friends.UsernamePayload("Bo"),
                "friends arena: ...asking player_card by username");
            sheet?.QueueFree();
            // No name yet (waiting for the joiner): no chip.
            var waiting = ArenaMatch.Begin("d-friends-2", "0043", 3, true);
            waiting.SetRoundInProgress(0);
            panel.ConfigureProgress(waiting, 30.0, false);
            Check(!chip.Visible && panel.OpenOpponentCard() is null, "friends arena: no chip while the opponent has no name yet");
            // Submitting: the score header is hidden, so is the chip.
            panel.ConfigureSubmitting();
            Check(!chip.Visible, "friends arena: no chip while submitting (no score header)");
        }
        finally
        {
            panel.QueueFree();
            ArenaMatch.Cancel();
            await WaitFrames(2);
        }
    }

    /// <summary>The card's 60 fps cost, measured where the drawer really draws: Reduced Motion off,
    /// the slide started for real, zero allocation per frame for the whole slide, the resting card
    /// and the live avatar — and a still card on Reduced Motion.</summary>
    private async Task CheckFriendsDrawerPerf()
    {
        var host = new Control { Name = "FriendsPerfHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        // Catalog[0] is chosen as a flag avatar with a moving frame, the worst case for redraws.
        var drawn = FlagAvatar.Catalog[0].AvatarId; // a flag with a moving frame: the worst case
        var sheet = PlayerCardSheet.Open(host,
            new PlayerCardSeed(AnnId, "Ann", drawn, AvatarFrames.FromKey("orbit"), null, null, 0, true));
        // Allocation before this frame is not counted: creating the sheet and its request
        // allocate.
        await WaitFrames(1); // one frame first: the request fires and the slide starts
        var avatar = sheet.AvatarLayer;
        // Drive the first live frames: settled geometry, the cells drawn, the avatar moving.
        for (var i = 0; i < 2; i++)
        {
            sheet._Process(0.016);
            avatar._Process(0.016);
        }
        var mark = GC.GetAllocatedBytesForCurrentThread();
        // The loop stops at 8 frames or when the slide ends, whichever comes first.
        for (var i = 0; i < 8 && sheet.IsAnimating; i++)
            sheet._Process(0.016);
        var slideBytes = GC.GetAllocatedBytesForCurrentThread() - mark;
        // Brings the drawer to rest so the 2000 frames below measure only the resting card.
        SettleDrawer(sheet);
        mark = GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < 2000; i++)
        {
            sheet._Process(0.016);
            avatar._Process(0.016);
        }
        var restBytes = GC.GetAllocatedBytesForCurrentThread() - mark;
        // Any byte counts: over 2000 frames even a small allocation per frame would show.
        Check(slideBytes == 0 && restBytes == 0,
            $"friends perf: the slide allocates {slideBytes} B, {2000} resting frames with the avatar layer {restBytes} B (both must be 0)");
        Check(avatar.Moves && avatar.MotionRedraws > 0, "friends perf: a flag avatar with a moving frame redraws while shown");
        // Reduced Motion: the avatar stays still — no redraws at all from here on.
        MotionSettings.ReducedMotion = true;
        var redraws = avatar.MotionRedraws;
        for (var i = 0; i < 10; i++)
            avatar._Process(0.016);
        Check(!avatar.Moves && avatar.MotionRedraws == redraws, "friends perf: Reduced Motion stills the avatar (no redraws)");
        MotionSettings.ReducedMotion = false;
        // Hidden (its own closed drawer) costs nothing either.
        host.Visible = false;
        redraws = avatar.MotionRedraws;
        for (var i = 0; i < 10; i++)
            avatar._Process(0.016);
        Check(avatar.MotionRedraws == redraws, "friends perf: a hidden card asks for no redraws");
        host.QueueFree();
        await WaitFrames(2);
    }

    /// <summary>A player_card answer for a found name, with the friendship flags.</summary>
    private static string FindCardJson(string name, bool self = false, bool friend = false, bool theyAddedMe = false, bool blocked = false) =>
        $"{{\"user_id\":\"{AnnId}\",\"username\":\"{name}\",\"avatar_url\":\"avatar:03|frame:orbit\",\"level\":42,\"tier\":\"gold\"," +
        $"\"online\":true,\"is_friend\":{(friend ? "true" : "false")},\"is_self\":{(self ? "true" : "false")}," +
        $"\"they_added_me\":{(theyAddedMe ? "true" : "false")},\"blocked\":{(blocked ? "true" : "false")}}}";
}
