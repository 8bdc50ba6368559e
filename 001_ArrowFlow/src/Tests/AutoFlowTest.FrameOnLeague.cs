/*
 * Checks that league rows and the home avatar button draw the right avatar frame. It resets
 * progress, owned cosmetics and settings, then checks LeagueRow.FrameFor on hand-built entries.
 * Next it replaces the user lookup in NetworkService with a stub that holds its callback, so the
 * test can deliver the response when it chooses. It builds a LeagueScreen, checks the rows before
 * and after that response, and equips a frame to see the own row repaint. Finally it counts frame
 * draws on an AvatarProbe with a frame equipped and then with settings cleared.
 */
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Godot.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        private async Task CheckFrameOnLeagueAndHome(UserSettings settings)
        {
            Progress.Instance.ResetProgress();
            Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
            settings.ApplySerializedForTest("{}");

            // The rival carries frame 3 and the own entry carries frame 2. The checks below expect
            // the own row to ignore its record's frame and follow the device setting instead.
            LiveLeagueEntry rival = new LiveLeagueEntry(1, "a", 5, false, 0, avatarId: 7, frameId: 3);
            LiveLeagueEntry own = new LiveLeagueEntry(2, "me", 5, isSelf: true, 0, avatarId: 9, frameId: 2);
            LiveLeagueEntry claimedFrame = rival;
            claimedFrame.FrameId = 99;
            // The expected results are: the rival with argument 1 gives 3, the entry with frame 99
            // and argument 0 gives 0, and an entry built without a frame gives 0.
            Check(LeagueRow.FrameFor(rival, 1) == 3
                && LeagueRow.FrameFor(claimedFrame, 0) == 0
                && LeagueRow.FrameFor(new LiveLeagueEntry(1, "a", 5, false, 0), 1) == 0,
                "league frames: another player wears the frame their avatar_url reported; none or unknown is no frame");
            Check(LeagueRow.FrameFor(own, 1) == 1 && LeagueRow.FrameFor(own, 0) == 0
                && LeagueRow.FrameFor(own) == 0,
                "league frames: the own row wears the frame chosen on this device (and none while it is locked), whatever the record says");

            List<IReadOnlyList<string>> calls = new List<IReadOnlyList<string>>();
            System.Action<NakamaResponse> pending = null;
            // The stub records each list of usernames and keeps the completion callback. It
            // returns true, so the screen treats the request as sent and waits for the answer.
            NetworkService.GetUsersForTest = (usernames, onComplete) =>
            {
                calls.Add(usernames);
                pending = onComplete;
                return true;
            };
            MotionSettings.ReducedMotion = false;
            try
            {
                LeagueScreen leagueScreen = new LeagueScreen();
                AddChild(leagueScreen);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                leagueScreen.InjectForTest(
                    LiveLeague.Parse(LeagueLiveJson(true)),
                    LastWeek.Parse(LastWeekJson("{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"silver\"}")));
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // One lookup must have gone out, and every row must still have frame 0, because no
                // response has been delivered yet.
                Check(calls.Count == 1 && leagueScreen.LiveRows.All(r => r.FrameId == 0),
                    "league frames: until the answer arrives no row wears a frame");
                // FramesDrawn is a running count, so repaints are measured as the growth from this
                // baseline.
                int framesAfterDraw = AvatarFrames.FramesDrawn;
                // The names here differ in case from the row names (sunnyotter5034 against
                // SunnyOtter5034). The check at 63 expects them to match anyway. It also expects
                // "avatar:03|frame:orbit" to give (3, 1), "avatar:12|frame:halving" (12, 2),
                // "avatar:99|frame:bogus" (0, 0) and "avatar:04" (4, 0).
                pending(new NakamaResponse(NakamaFailure.None,
                    "{\"users\":[{\"username\":\"sunnyotter5034\",\"avatar_url\":\"avatar:03|frame:orbit\"},"
                    + "{\"username\":\"BRAVE-TURD\",\"avatar_url\":\"avatar:99|frame:bogus\"},"
                    + "{\"username\":\"Pounder\",\"avatar_url\":\"avatar:04\"},"
                    + "{\"username\":\"Zed\",\"avatar_url\":\"avatar:12|frame:halving\"}]}"));
                // Two frames pass so the screen can apply the response and then redraw.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var framesByName = leagueScreen.LiveRows.ToDictionary(r => r.Name, r => (r.AvatarId, r.FrameId));
                Check(framesByName["SunnyOtter5034"] is (3, 1)
                    && framesByName["Zed"] is (12, 2)
                    && framesByName["BRAVE-TURD"] is (0, 0)
                    && framesByName["Pounder"] is (4, 0),
                    "league frames: rows take the avatar AND frame from avatar_url; an unknown frame or none is no frame");
                // The frames on screen are the re-read entries: apply them, do not only record them.
                var rowsOnScreen = leagueScreen.FindChildren("*", "", true, false)
                    .OfType<LeagueRow>().Where(r => r.IsVisibleInTree()).ToList();
                // This reads the rows actually visible in the tree and needs at least two new
                // frame draws. Updated entry data alone would not pass.
                Check(rowsOnScreen.Single(r => r.Entry.Name == "Zed").Entry.FrameId == 2
                    && AvatarFrames.FramesDrawn >= framesAfterDraw + 2,
                    "league frames: the rows on screen were repainted with their frames (drawn " + (AvatarFrames.FramesDrawn - framesAfterDraw) + ")");

                // Equipping a frame repaints the own row right away.
                Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
                // Progress is recorded before SetFrame(1), since the earlier checks expect a
                // locked frame to show as none.
                settings.SetFrame(1);
                framesAfterDraw = AvatarFrames.FramesDrawn;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(LeagueRow.FrameFor(leagueScreen.OwnRow.Entry) == 1 && AvatarFrames.FramesDrawn > framesAfterDraw,
                    "league frames: equipping a frame repaints the own row with it");
                // Freeing the screen and waiting a frame removes it before the home-button checks
                // start counting draws.
                leagueScreen.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally { NetworkService.GetUsersForTest = null; }

            // The home button.
            AvatarProbe avatarProbe = new AvatarProbe();
            avatarProbe.Size = new Vector2(120, 120);
            AddChild(avatarProbe);
            int baseline = AvatarFrames.FramesDrawn;
            avatarProbe.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(AvatarFrames.FramesDrawn > baseline, "home frame: the avatar button draws the equipped frame");
            // Empty settings leave no frame equipped, so the redraw below must not add to
            // FramesDrawn.
            settings.ApplySerializedForTest("{}");
            baseline = AvatarFrames.FramesDrawn;
            avatarProbe.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(AvatarFrames.FramesDrawn == baseline, "home frame: with no frame the button draws none");
            avatarProbe.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
