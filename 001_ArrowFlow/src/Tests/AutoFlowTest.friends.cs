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
    /// <summary>One row of the <c>player_card</c> answer as the server writes it.</summary>
    private static string CardJson(string id, string name, bool friend) =>
        $"{{\"user_id\":\"{id}\",\"username\":\"{name}\",\"avatar_url\":\"avatar:03|frame:orbit\",\"country\":\"DE\",\"level\":42," +
        $"\"tier\":\"silver\",\"rank\":7,\"online\":true,\"is_friend\":{(friend ? "true" : "false")},\"is_self\":false}}";

    private async Task CheckFriends()
    {
        // Make sure the tree is up before the panels below parent themselves — `add_child` from
        // `_Ready` trips Godot's "Parent node is busy" error.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The card asks the server; the test stands in for it.
        var reducedBefore = MotionSettings.ReducedMotion;
        // The match is saved so the finally block can restore it, because the arena check begins
        // and cancels matches of its own.
        var matchBefore = ArenaMatch.Active;
        _friendCalls.Clear();
        // Every friend call is captured, never sent, and reports that the request left; each check
        // answers it by invoking the stored callback.
        NetworkService.FriendRpcForTest = (rpc, payload, done) => { _friendCalls.Add((rpc, payload, done)); return true; };
        Friends.Clear();
        try
        {
            // Reduced Motion off, before anything slides — a test run that left it on would skip
            // the slide this checks.
            MotionSettings.ReducedMotion = false;
            // The only synchronous check runs first and ends with Friends.Clear, so the card
            // checks start from an empty friend cache.
            CheckFriendsCore();
            await CheckFriendsValidatedLevel();
            await CheckFriendsLeagueRowTap();
            await CheckFriendsToggle();
            await CheckFriendsNetworkFailure();
            await CheckFriendsArenaChip();
            await CheckFriendsDrawerPerf();
            await CheckFriendsFind();
        }
        finally
        {
            // Every override is undone even when a check throws, so later checks talk to the real
            // network again.
            NetworkService.FriendRpcForTest = null;
            NetworkService.GetUsersForTest = null;
            Friends.Clear();
            MotionSettings.ReducedMotion = reducedBefore;
            // The arena test begins matches of its own — put the match back as it was.
            ArenaMatch.Cancel();
            // Cancel runs first so no match begun during the checks outlives them; the saved match
            // is then begun again from its own fields.
            if (matchBefore != null)
                ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf, matchBefore.IsCreator, matchBefore.OpponentName);
        }
    }

    /// <summary>The reply parser and the friend cache.</summary>
    private void CheckFriendsCore()
    {
        var ann = PlayerCard.Parse(CardJson(AnnId, "Ann", friend: true));
        Check(ann is not null && ann.UserId == AnnId && ann.Username == "Ann" && ann.Country == "DE"
              && ann.Level == 42 && ann.Tier == "silver" && ann.Rank == 7 && ann.Online && ann.IsFriend && !ann.IsSelf,
            $"friends: a player_card answer parses ({ann})");
        // All three must fail: text that is not JSON, JSON that is not an object, and an object
        // without user_id.
        Check(PlayerCard.Parse("nope") is null && PlayerCard.Parse("[]") is null && PlayerCard.Parse("{\"username\":\"x\"}") is null,
            "friends: garbage, a non-object and a card with no user id parse to null");
        var bits = PlayerCard.Parse("{\"user_id\":\"x\",\"level\":\"9\",\"rank\":-4}");
        // A string "9" still reads as level 9, a rank below zero is clamped to 0, and a missing
        // country stays null, not empty.
        Check(bits is not null && bits.Level == 9 && bits.Rank == 0 && bits.Tier == "bronze" && bits.Country is null,
            "friends: numbers as strings read, a negative rank reads 0, a missing tier is Bronze");
        Check(Friends.UserIdPayload(AnnId) == "{\"user_id\":\"" + AnnId + "\"}"
              && Friends.UsernamePayload("a\"b") == "{\"username\":\"a\\u0022b\"}",
            "friends: the payloads are JSON with the value escaped");
        Friends.Remember(AnnId, true);
        // IsFriend answers in three states: true or false once remembered, null for an unknown or
        // null id.
        Check(Friends.IsFriend(AnnId) == true && Friends.IsFriend("other") == null && Friends.IsFriend(null) == null,
            "friends: the cache knows what it was told");
        Friends.Clear();
        Check(Friends.IsFriend(AnnId) == null, "friends: Clear forgets");
    }

    /// <summary>The card asks <c>player_card</c>; the level it shows comes back from the server,
    /// never from the row (and never from what the card would have shown as a placeholder).</summary>
    private async Task CheckFriendsValidatedLevel()
    {
        var host = new Control { Name = "FriendsLevelHost", Size = new Vector2(720, 1280) };
        AddChild(host);
        _friendCalls.Clear();
        // The seed has level 0, so any level on the card can only come from the server answer.
        var sheet = PlayerCardSheet.Open(host, new PlayerCardSeed(AnnId, "Ann", 0, 0, null, null, 0, false));
        await WaitFrames(1);
        try
        {
            Check(sheet.Body.LevelText == "—", $"friends level: no level shows before the server answers ({sheet.Body.LevelText})");
            Check(_friendCalls.Count == 1, "friends level: the card asks the server");
            // The answer carries 77, not the 42 in CardJson, so the tile is seen to show the
            // server value and nothing cached.
            _friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, CardJson(AnnId, "Ann", friend: false).Replace("\"level\":42", "\"level\":77")));
            Check(!sheet.Loading && sheet.Card?.Level == 77 && sheet.Body.LevelText == "77",
                $"friends level: the Level tile shows the validated level 77 ({sheet.Body.LevelText})");
        }
        finally
        {
            host.QueueFree();
            await WaitFrames(2);
        }
    }

    /// <summary>A row tap on somebody else's name opens their card; on the player's own row, their
    /// own card (0.13.2) — same sheet, self mode. And a drag is not a tap.</summary>
    private async Task CheckFriendsLeagueRowTap()
    {
        // User lookups report that nothing was sent, so the ladder stays on the injected data.
        NetworkService.GetUsersForTest = (_, _) => false;
        var screen = new LeagueScreen { PollSender = _ => false };
        AddChild(screen);
        await WaitFrames(2);
        screen.InjectForTest(LiveLeague.Parse(LadderJson("Me",
            ("Ann", 300, true), ("Bob", 120, false), ("Me", 50, false))));
        await WaitFrames(3);
        try
        {
            var rows = Descendants<LeagueRow>(screen.LiveScroll);
            var ann = rows.Single(r => r.Entry.Name == "Ann");
            var self = rows.Single(r => r.Entry.IsPlayer);
            // The own row: the sheet opens in self mode.
            var mine = self.Tap(self.GetGlobalRect().GetCenter());
            Check(mine is not null && mine.IsSelf && Descendants<PlayerCardSheet>(screen).Count == 1,
                "friends league: the own row opens the card in self mode (self-card, 0.13.2)");
            mine?.QueueFree();
            await WaitFrames(2);
            // Read before the tap so the check below sees polling switch off at the moment the
            // card opens.
            var pollBefore = screen.PollAllowed;
            _friendCalls.Clear();
            var center = ann.GetGlobalRect().GetCenter();
            ann._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, GlobalPosition = center, Position = center });
            // The release lands 3 px right and 2 px down, which is within the tap range and still
            // counts as a tap.
            ann._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, GlobalPosition = center + new Vector2(3, 2), Position = center });
            await WaitFrames(1);
            var sheet = Descendants<PlayerCardSheet>(screen).SingleOrDefault();
            // Ann is first of the three on the ladder, so the seed's rank 1 comes from the row and
            // not from the server.
            Check(sheet is not null && sheet.Seed.Name == "Ann" && sheet.Seed.Online && sheet.Seed.Rank == 1 && sheet.Seed.Tier == LeagueTier.Bronze,
                "friends league: a tap on Ann's row opens her card with what the row knows");
            Check(_friendCalls.Count == 1 && _friendCalls[0].Rpc == "player_card" && _friendCalls[0].Payload.Contains("\"Ann\""),
                $"friends league: the card asks player_card for Ann ({string.Join(" | ", _friendCalls.Select(c => c.Rpc + " " + c.Payload))})");
            Check(pollBefore && !screen.PollAllowed, "friends league: the ladder stops polling while the card covers it");
            // Loading: the row's name shown, the button already the add action.
            Check(sheet is not null && sheet.Loading && sheet.CtaLabel == "+ Add Friend" && sheet.Body.PlayerName == "Ann",
                "friends league: while loading the card shows the row's name and \"+ Add Friend\"");
            // Nothing updates until this callback runs, so the loading checks above see only the
            // seed.
            _friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, CardJson(AnnId, "Ann", friend: false)));
            Check(sheet is not null && sheet.UserId == AnnId && !sheet.Loading
                  && sheet.Body.LevelText == "42" && sheet.Body.TierText == "Silver" && sheet.Body.RankText == "#7"
                  && sheet.AvatarLayer.AvatarId == 3 && sheet.AvatarLayer.FrameId == AvatarFrames.FromKey("orbit"),
                "friends league: the answer fills in the card for that user id: level, league, rank, avatar and frame");
            _friendCalls.Clear();
            // A drag past the tap range is not a tap, and the open card is not opened twice.
            ann._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, GlobalPosition = center, Position = center });
            // A 60 px vertical move is past the tap range: no new call and still one sheet.
            ann._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, GlobalPosition = center + new Vector2(0, 60), Position = center });
            Check(_friendCalls.Count == 0 && Descendants<PlayerCardSheet>(screen).Count == 1,
                "friends league: a drag is not a tap, and nothing opens twice");
        }
        finally
        {
            screen.QueueFree();
            await WaitFrames(2);
        }
    }

}
