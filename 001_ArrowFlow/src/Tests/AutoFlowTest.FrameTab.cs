/*
 * Exercises the avatar-frame feature through the live scene tree: the Frame tab of
 * EditProfileScreen, the unlock toast and its pending dot, the frame art tiers and allocation-free
 * drawing, and Top miner parsing from HalvingState. Each method first resets the shared singletons
 * (Progress, Cosmetics, UserSettings through serialized JSON, InfoToast) so its checks do not
 * depend on earlier ones. It then drives buttons by emitting Pressed and awaits a ProcessFrame
 * before reading layout that exists only once a node is in the tree. CheckFramesWave2 snapshots
 * settings and Reduced Motion and restores them in a finally block, so later checks see the device
 * unchanged even if a wave-2 check throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using static ArrowFlow.Core.Cosmetics;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest
    {
        /// <summary>
        /// Walks one player through the Frame tab: a fresh screen, a locked preview, an unlock, a
        /// save, a reopen, a switch to None, and a stored frame that is no longer unlocked, then
        /// the toast's shortcut into the tab. A new screen is built after each close because the
        /// checks read Closed, ChosenFrame and PreviewFrame from the instance just created.
        /// </summary>
        private async Task CheckFrameTab(UserSettings settings, Godot.Control host)
        {
            // Progress is reset before the single completion report, so the locked caption checked
            // later can quote only the progress reported here.
            Progress.Instance.ResetProgress();
            Progress.Instance.ReportCompletion(0x22, 3, RunMode.Softcore);
            // Passing an empty array clears server-owned cosmetics, so the paid Neon Pink frame
            // starts locked.
            Cosmetics.Instance.ApplyServerOwned(new ServerOwnedItem[0]);
            // The seed carries only AvatarId 5; the save checks later expect that avatar to
            // survive beside the chosen frame.
            settings.ApplySerializedForTest("{\"AvatarId\":5}");
            InfoToast.ResetForTest();

            EditProfileScreen screen = new EditProfileScreen();
            host.AddChild(screen);
            // Layout and child buttons are read only after one processed frame, once the screen
            // has entered the tree.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Tiles are looked up by the two-digit names FrameTile00 onward; a missing one becomes
            // null and fails the next check rather than throwing here.
            Button[] tiles = Enumerable.Range(0, 12).Select(id => screen.GetNodeOrNull<Button>("FrameTile" + id.ToString("00"))).ToArray();
            Check(tiles.All(t => t != null) && tiles.All(t => !t.Visible),
                  "frame tab: four frame tiles (None + three), hidden on the Avatar tab");
            Check(screen.ChosenFrame == 0 && screen.PreviewFrame == 0
               && !screen.PreviewLocked && screen.SaveLabel == "Save" && !screen.FramesMoving,
                  "frame tab: opens with no frame, Save reads Save, and nothing moves on the Avatar tab");

            // ---- the tab: the four frames, in one row ----
            screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // The tab is switched by emitting Pressed on its button, the same path a click takes,
            // so the real handler runs.
            Check(tiles.All(t => t.Visible) && !screen.GetNode<ScrollContainer>("AvatarScroll").Visible,
                  "frame tab: the Frame tab shows the four tiles in place of the avatar grid");
            // Tile 1's X minus tile 0's X must equal the avatar grid's column pitch, and tile 3
            // must share tile 0's Y, which keeps the row intact.
            Check(screen.FrameTileRect(0).Size == screen.TileRect(0).Size && Mathf.IsEqualApprox(screen.FrameTileRect(0).Position.X, screen.TileRect(0).Position.X)
                  && Mathf.IsEqualApprox(screen.FrameTileRect(1).Position.X - screen.FrameTileRect(0).Position.X, screen.TileRect(1).Position.X - screen.TileRect(0).Position.X)
                  && screen.FrameTileRect(3).Position.Y == screen.FrameTileRect(0).Position.Y,
                  "frame tab: the tiles are the Avatar tab's size and column pitch, None first, in one row");
            // The first tile's Y must be the grid top plus 3, and the grid must start at or below
            // the tabs' bottom edge, so no line fits between them.
            Check(Enumerable.Range(0, 12).All(id => tiles[id].Position == screen.FrameTileRect(id).Position && tiles[id].Size == screen.FrameTileRect(id).Size)
                  && Mathf.IsEqualApprox(screen.FrameTileRect(0).Position.Y, screen.GridRect().Position.Y + 3f)
                  && screen.GridRect().Position.Y >= screen.TabsRect().End.Y,
                  "frame tab: every hit button sits on its tile; the tiles start right under the tabs (no hint line between)");
            // FrameNameShown returns the drawn text and its width through out parameters. The 0.01
            // tolerance absorbs float rounding, and the cap itself must leave 12 px spare across a
            // tile plus one TileGap.
            Check(Enumerable.Range(0, 12).All(id => screen.FrameNameShown(id, out int _, out float width) != "" && width <= screen.FrameNameMaxWidth + 0.01f
                      && screen.FrameNameMaxWidth <= screen.FrameTileRect(id).Size.X + EditProfileScreen.TileGap - 12f),
                  "frame tab: no frame name is wider than its tile (a little margin each side)");
            // The Y comparison subtracts the grid's top from FrameTileRect before matching
            // TileRect, so the two are checked as offsets from the same origin.
            Check(Enumerable.Range(0, 4).All(i => screen.FrameTileRect(i).Size == screen.TileRect(i).Size
                      && Mathf.IsEqualApprox(screen.FrameTileRect(i).Position.X, screen.TileRect(i).Position.X)
                      && Mathf.IsEqualApprox(screen.FrameTileRect(i).Position.Y - screen.GridRect().Position.Y, screen.TileRect(i).Position.Y)),
                  "frame tab: the first row's tiles equal the Avatar tab's tile rects (same size, columns, gap, padding)");
            // the frame reach is small enough that every tile could draw it whole (nothing is cut off)
            Rect2 glyph = screen.FrameAvatarRect(1), tile = screen.FrameTileRect(1);
            // The reach is 0.3 of the avatar glyph's width. For a 60 px glyph that is 18 px on
            // every side, and the grown rect, less 0.01 of slack, must still fit inside tile 1.
            float reach = 0.3f * glyph.Size.X;
            Check(tile.Encloses(glyph.Grow(reach - 0.01f)),
                  "frame tab: the avatar inside a tile is small enough that the frame's whole reach stays in the tile");
            // An empty caption means no status line. FramesMoving must now be true, unlike on the
            // Avatar tab where it was false.
            Check(screen.FrameLockedCaption == "" && screen.FramesMoving,
                  "frame tab: with nothing previewed there is no status line, and the frames move");

            // ---- previewing a locked frame (the top card shows it), then moving on ----
            tiles[1].EmitSignal(BaseButton.SignalName.Pressed);
            // Previewing a locked frame changes PreviewFrame only; ChosenFrame and the stored
            // FrameId stay 0, so tapping alone never makes a locked frame the choice.
            Check(screen.PreviewFrame == 1 && screen.ChosenFrame == 0
               && screen.PreviewLocked && settings.FrameId == 0,
                  "frame tab: tapping a locked frame previews it in the top card without choosing it");
            // The caption must end at or above Save's top and share its horizontal center.
            Rect2 caption = screen.FrameCaptionRect(), save = screen.SaveRect();
            Check(caption.End.Y <= save.Position.Y && caption.Position.Y < save.Position.Y
                  && Mathf.IsEqualApprox(caption.GetCenter().X, save.GetCenter().X),
                  "frame tab: a locked frame's caption sits directly above Save, centered on it");
            // The caption is built from live progress, so the expected count holds only because
            // Progress was reset and given one completion at the start.
            Check(screen.FrameLockedCaption == "Arrow Orbit · clear level 50 · you're at 34",
                  "frame tab: the line under the tabs shows the real progress (\"" + screen.FrameLockedCaption + "\")");
            Check(screen.SaveLabel == "Locked" && screen.GetNode<Button>("SaveBtn").Disabled,
                  "frame tab: while a locked frame is previewed Save reads Locked and is disabled");
            // Save is called directly, not through the disabled button, so the locked guard is
            // checked inside the method and not only through the button's Disabled flag.
            screen.Save();
            Check(!screen.Closed && settings.FrameId == 0 && !settings.AvatarSyncPending,
                  "frame tab: Save (or Enter) with a locked preview does nothing");
            // Moving between locked tiles replaces the preview and its caption each time, while
            // ChosenFrame stays at None.
            tiles[2].EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.FrameLockedCaption == "Halving Ring · be a Top miner in a Halving era" && screen.ChosenFrame == 0,
                  "frame tab: the Halving Ring line asks for a Top miner finish");
            tiles[3].EmitSignal(BaseButton.SignalName.Pressed);
            // GetNodeOrNull returns null when no node has that name, which is how the check shows
            // the code pill is absent.
            Check(screen.FrameLockedCaption == "Neon Pink · a limited giveaway frame" && screen.GetNodeOrNull<Button>("GotCodeBtn") == null,
                  "frame tab: the Neon Pink line names a giveaway, points at no code page, and there is no Got a code? pill (\"" + screen.FrameLockedCaption + "\")");

            // ---- leaving the Frame tab drops a locked preview ----
            tiles[1].EmitSignal(BaseButton.SignalName.Pressed);
            // Tile 1 is previewed again just before, so leaving the tab has a locked preview to
            // drop.
            screen.GetNode<Button>("AvatarTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.PreviewFrame == 0 && !screen.PreviewLocked && screen.SaveLabel == "Save"
               && !screen.GetNode<Button>("SaveBtn").Disabled,
                  "frame tab: leaving the Frame tab drops the locked preview and Save is back");
            MotionSettings.ReducedMotion = true;   // tiles do not animate under Reduced Motion
            // The tab is opened while the flag is on. Because the flag is static, it is turned off
            // again right after so that later checks are unaffected.
            screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(!screen.FramesMoving,
                  "frame tab: under Reduced Motion the frames are static and nothing repaints every frame");
            MotionSettings.ReducedMotion = false;
            screen.GetNode<Button>("AvatarTabBtn").EmitSignal(BaseButton.SignalName.Pressed);

            // Back closes this screen, and one processed frame lets the close finish before a new
            // screen is added.
            screen.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // ---- Arrow Orbit is unlocked now: tapping it is the choice, shown in the top card ----
            Progress.Instance.ReportCompletion(0x32, 3, RunMode.Softcore);   // clear level 50
            // With the new completion reported, the fresh screen treats tile 1 as unlocked.
            screen = new EditProfileScreen();
            host.AddChild(screen);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // The tile is found by name on the new screen, because the tiles array still holds the
            // closed screen's buttons.
            screen.GetNode<Button>("FrameTile01").EmitSignal(BaseButton.SignalName.Pressed);
            // Tapping an unlocked frame sets both ChosenFrame and PreviewFrame, yet FrameId stays
            // 0 until Save.
            Check(screen.ChosenFrame == 1 && screen.PreviewFrame == 1
               && !screen.PreviewLocked && screen.FrameLockedCaption == "" && settings.FrameId == 0,
                  "frame tab: an unlocked frame becomes the choice and shows in the top card; nothing is saved yet");

            // ---- Save: stored with the account's avatar (waiting), and the screen closes with the toast ----
            screen.NameInput.Text = NetworkService.Instance.Username;
            // The name field is first set to the account's current username, so the name matches
            // the account when Save runs.
            screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // AvatarSyncPending must be true: the frame and avatar are stored on the device and
            // marked as waiting for the account. AvatarId is still 5 from the seed.
            Check(screen.Closed && settings.FrameId == 1 && settings.AvatarId == 5
               && settings.AvatarSyncPending && InfoToast.CurrentText == "Profile saved",
                  "frame tab: Save stores the chosen frame beside the avatar (waiting for the account) and closes with the toast");

            // ---- reopening shows the saved frame; None takes it off ----
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The wait above lets the previous screen's close finish before another screen opens.
            screen = new EditProfileScreen();
            host.AddChild(screen);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // A new screen reads the saved FrameId, so it opens with frame 1 both chosen and
            // previewed.
            Check(screen.ChosenFrame == 1 && screen.PreviewFrame == 1,
                  "frame tab: reopens wearing the saved frame");
            screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // Saving tile 00 (None) must write FrameId 0.
            screen.GetNode<Button>("FrameTile00").EmitSignal(BaseButton.SignalName.Pressed);   // None
            screen.NameInput.Text = NetworkService.Instance.Username;
            screen.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(screen.Closed && settings.FrameId == 0,
                  "frame tab: choosing None and saving takes the frame off");

            // ---- a saved frame that is no longer unlocked is not the starting choice ----
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // FrameId 3 is seeded while no cosmetics are owned, so the Neon Pink frame is locked
            // even though it is stored.
            settings.ApplySerializedForTest("{\"AvatarId\":5,\"FrameId\":3}");   // a giveaway frame, stored on this device
            screen = new EditProfileScreen();
            host.AddChild(screen);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The screen falls back to None as its choice without rewriting the stored FrameId,
            // which stays 3.
            Check(screen.ChosenFrame == 0 && screen.PreviewFrame == 0
               && settings.FrameId == 3,
                  "frame tab: a stored frame that is no longer unlocked is not the starting choice");

            screen.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The seed sets only FrameDotPending; OpenOnFrameTab must clear it once the Frame tab
            // is showing.
            settings.ApplySerializedForTest("{\"FrameDotPending\":true}");
            EditProfileScreen.OpenOnFrameTab(host);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Single, filtered on not Closed, also asserts that exactly one open screen exists
            // among host's children.
            EditProfileScreen e = host.GetChildren().OfType<EditProfileScreen>().Single(s => !s.Closed);
            Check(e.CurrentTab == EditProfileScreen.Tab.Frame && e.GetNode<Button>("FrameTile00").Visible && !settings.FrameDotPending,
                  "frame tab: the toast's tap opens Edit Profile on the Frame tab, and that clears the dot");
            // A second call right after the first must reuse the open screen rather than add
            // another.
            EditProfileScreen.OpenOnFrameTab(host);
            Check(host.GetChildren().OfType<EditProfileScreen>().Count(s => !s.Closed) == 1,
                  "frame tab: a second tap reuses the open screen");
            e.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Checks the unlock announcement. AnnounceNewlyUnlocked must toast each newly unlocked
        /// frame once, light FrameDotPending, and keep what it announced in settings so a restart
        /// does not repeat it. The method then checks that the toast draws a frame and that opening
        /// the Frame tab clears the dot.
        /// </summary>
        private async Task CheckFrameToastAndDot(UserSettings settings, Godot.Control host)
        {
            Progress.Instance.ResetProgress();
            Cosmetics.Instance.ApplyServerOwned(new ServerOwnedItem[0]);
            // Loading "{}" clears the announced record and the dot before the first announce.
            settings.ApplySerializedForTest("{}");
            InfoToast.ResetForTest();

            // ---- nothing unlocked, nothing said ----
            AvatarFrames.AnnounceNewlyUnlocked();
            // With progress reset and nothing owned, no frame qualifies, so neither a toast nor a
            // dot may appear.
            Check(!InfoToast.UnlockShowing && !settings.FrameDotPending,
                  "frame toast: nothing unlocked, nothing announced, no dot");

            // ---- clearing level 50 announces Arrow Orbit, once, and lights the dot ----
            Progress.Instance.ReportCompletion(0x32, 3, RunMode.Softcore);
            AvatarFrames.AnnounceNewlyUnlocked();
            Check(InfoToast.UnlockShowing && InfoToast.CurrentText == "New frame unlocked: Arrow Orbit" && settings.FrameDotPending,
                  "frame toast: clearing level 50 shows \"New frame unlocked: Arrow Orbit\" and lights the dot (\"" + InfoToast.CurrentText + "\")");
            // ResetForTest clears the toast but not settings, so the next announce is stopped only
            // by the stored announced record.
            InfoToast.ResetForTest();
            AvatarFrames.AnnounceNewlyUnlocked();
            Check(!InfoToast.UnlockShowing && InfoToast.CurrentText == "",
                  "frame toast: the same frame is not announced twice");
            // A restart is modelled by serializing, loading empty settings, then loading the saved
            // string back. The dot stays lit across it because nothing cleared it.
            string announced = settings.SerializeForTest();
            settings.ApplySerializedForTest("{}");                  // restart
            settings.ApplySerializedForTest(announced);
            AvatarFrames.AnnounceNewlyUnlocked();
            Check(!InfoToast.UnlockShowing && settings.FrameDotPending,
                  "frame toast: and not again after a restart");

            // ---- a paid frame: the Neon Pink skin announces its frame ----
            Cosmetics.Instance.ApplyServerOwned(new[] { NeonSkin });
            // Owning NeonSkin, reached through the static Cosmetics import, makes the Neon Pink
            // frame count as unlocked for this announce.
            AvatarFrames.AnnounceNewlyUnlocked();
            Check(InfoToast.UnlockShowing && InfoToast.CurrentText == "New frame unlocked: Neon Pink",
                  "frame toast: the Neon Pink skin announces its frame (\"" + InfoToast.CurrentText + "\")");
            InfoToast.ResetForTest();
            // SetTopMiner's bool result must be true here; the check treats it as a precondition
            // for the Halving Ring announce.
            Check(settings.SetTopMiner(true), "frame toast: precondition — the server named a Top miner");
            AvatarFrames.AnnounceNewlyUnlocked();
            Check(InfoToast.UnlockShowing && InfoToast.CurrentText == "New frame unlocked: Halving Ring",
                  "frame toast: a Top miner finish announces the Halving Ring (\"" + InfoToast.CurrentText + "\")");
            // The announced record is a single number in settings, and after the three
            // announcements it must read 14.
            Check(settings.FramesAnnounced == 14,
                  "frame toast: all three are marked announced");
            InfoToast.ResetForTest();
            AvatarFrames.AnnounceNewlyUnlocked();
            Check(!InfoToast.UnlockShowing, "frame toast: nothing is left to announce");

            // ---- the toast's frame is one the player can wear — drawn around the avatar in its icon slot ----
            int drawnBefore = AvatarFrames.FramesDrawn;
            // Only the draw counter is checked, not how the "frame:orbit" key is interpreted.
            InfoToast.ShowUnlock("New frame unlocked: Arrow Orbit", "frame:orbit", () => { });
            // Two frames are awaited so the toast is both added and drawn before FramesDrawn is
            // read.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(AvatarFrames.FramesDrawn > drawnBefore,
                  "frame toast: the toast draws the frame around the player's avatar in its icon slot");
            InfoToast.ResetForTest();

            // ---- the dot clears when the Frame tab is opened ----
            settings.ApplySerializedForTest("{\"FrameDotPending\":true}");
            // The dot was seeded directly above rather than lit by an unlock.
            EditProfileScreen screen = new EditProfileScreen();
            host.AddChild(screen);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(settings.FrameDotPending,
                  "frame dot: opening Edit Profile on the Avatar tab leaves the dot");
            screen.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // The dot is cleared by the tab press itself, with no processed frame in between.
            Check(!settings.FrameDotPending,
                  "frame dot: opening the Frame tab clears it");
            string cleared = settings.SerializeForTest();
            settings.ApplySerializedForTest("{}");
            settings.ApplySerializedForTest(cleared);
            Check(!settings.FrameDotPending,
                  "frame dot: and it stays cleared after a restart");

            screen.GetNode<Button>("BackBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Checks the frame art: the size tiers (45 and up Full, 33 to 44 Small, 32 and below
        /// Tiny), which frames animate, and that drawing every frame at every size in both palettes
        /// allocates nothing in steady state and logs no engine error.
        /// </summary>
        private async Task CheckFrameDrawing()
        {
            // ---- the art: full above 44 px, the plain avatar at 44 and below, and a solid ring at 32 and below ----
            Check(AvatarFrames.TierFor(128) == AvatarFrames.Tier.Full && AvatarFrames.TierFor(45) == AvatarFrames.Tier.Full
                  && AvatarFrames.TierFor(44) == AvatarFrames.Tier.Small && AvatarFrames.TierFor(33) == AvatarFrames.Tier.Small
                  && AvatarFrames.TierFor(32) == AvatarFrames.Tier.Tiny && AvatarFrames.TierFor(20) == AvatarFrames.Tier.Tiny,
                  "frame art: full above 44 px, plain at 44 and below, a solid ring at 32 and below");

            // ---- motion rides the frame: only the Arrow Orbit head and the Neon Pink breath move, only in the full version ----
            MotionSettings.ReducedMotion = false;
            // Animates takes a frame id and a pixel size. Id 1 at 128 and id 3 at 60 animate, but
            // id 1 at 44 (Small) and id 3 at 32 (Tiny) do not, nor do ids 0 and 2 at any size.
            Check(AvatarFrames.Animates(1, 128) && AvatarFrames.Animates(3, 60)
                  && !AvatarFrames.Animates(2, 128) && !AvatarFrames.Animates(1, 44)
                  && !AvatarFrames.Animates(3, 32) && !AvatarFrames.Animates(0, 128),
                  "frame art: only the Arrow Orbit head and the Neon Pink breath move, and only in the full version");
            MotionSettings.ReducedMotion = true;
            Check(!AvatarFrames.Animates(1, 128) && !AvatarFrames.Animates(3, 128),
                  "frame art: Reduced Motion stops every frame");
            MotionSettings.ReducedMotion = false;

            // ---- no Godot error while the frames draw — in both palettes, at every size, animated and static ----
            EngineErrorCatcher logErrors = new EngineErrorCatcher();
            // The logger is added before any drawing and removed in finally, so engine errors
            // raised during the draws are counted.
            OS.AddLogger(logErrors);
            // The current palette is remembered so the finally block can put it back.
            bool wasDark = RouteStyle.IsDark;
            LeagueDrawProbe frameProbe = new LeagueDrawProbe { Size = new Vector2(400, 400) };
            // allocated starts at -1 so a probe whose Body never ran fails the zero-allocation
            // check.
            long allocated = -1;
            int drawn = 0;
            frameProbe.Body = ci =>
            {
                // Three warm-up runs at different times draw ids 1 to 11 at every size before
                // measuring starts, so one-time setup is not counted as steady state.
                float[] sizes = { 128f, 60f, 44f, 32f, 20f };
                for (int run = 0; run < 3; run++)
                    foreach (float size in sizes)
                        for (int id = 1; id < 12; id++)
                            AvatarFrames.DrawAt(ci, id, new Rect2(100, 100, size, size), run * 1.3);
                // the steady state allocates nothing
                long beforeBytes = System.GC.GetAllocatedBytesForCurrentThread();
                // The measured loop makes 400 passes over 5 sizes and 12 ids, 24,000 draws
                // including id 0, with a last argument of 0.5 for id 2.
                // GetAllocatedBytesForCurrentThread counts managed allocation on the drawing
                // thread.
                for (int i = 0; i < 400; i++)
                {
                    // time steps by 0.173 each pass and the X offset cycles through i % 7, so
                    // animated frames get fresh inputs on every pass.
                    double time = i * 0.173;
                    foreach (float size in sizes)
                        for (int id = 0; id < 12; id++)
                        {
                            AvatarFrames.DrawAt(ci, id, new Rect2(60 + (i % 7), 90, size, size), time, id == 2 ? 0.5f : 1f);
                            drawn++;
                        }
                }
                allocated = System.GC.GetAllocatedBytesForCurrentThread() - beforeBytes;
            };
            AddChild(frameProbe);
            try
            {
                foreach (bool light in new[] { false, true })
                {
                    // ApplyPalette takes a dark flag, so the first pass (light false) applies the
                    // dark palette.
                    RouteStyle.ApplyPalette(!light);
                    // drawn is zeroed before each redraw so the count in the message belongs to
                    // this palette alone.
                    drawn = 0;
                    frameProbe.QueueRedraw();
                    // Three frames give the queued redraw time to run Body.
                    await WaitFrames(3);
                    Check(frameProbe.Ran && allocated == 0 && drawn > 0,
                          "frame art (" + (light ? "light" : "dark") + "): drawing every frame at every size allocates nothing (allocated " + allocated + " bytes over " + drawn + " draws)");
                }
                MotionSettings.ReducedMotion = true;
                // allocated is reset to -1, so this check passes only if the Body runs again under
                // Reduced Motion.
                allocated = -1;
                frameProbe.QueueRedraw();
                await WaitFrames(3);
                Check(allocated == 0, "frame art: Reduced Motion draws the static frames without allocating (allocated " + allocated + ")");
            }
            finally
            {
                // Palette, motion and logger are restored and the probe is freed even when a check
                // throws; the final wait lets QueueFree complete.
                RouteStyle.ApplyPalette(wasDark);
                MotionSettings.ReducedMotion = false;
                OS.RemoveLogger(logErrors);
                frameProbe.QueueFree();
                await WaitFrames(1);
            }
            // The count is read after the logger is removed, so it covers exactly the draws above.
            Check(logErrors.Count == 0, "frame art: drawing the frames at every size logs no engine error (" + logErrors.Count + ": " + logErrors.First + ")");
        }

        /// <summary>The server is the truth about Top miner: the era answer's stamped field turns the ring on here, and an
        /// answer without it takes the ring off again.</summary>
        private void CheckTopMinerParsing(UserSettings settings)
        {
            settings.ApplySerializedForTest("{}");
            Progress.Instance.ResetProgress();
            InfoToast.ResetForTest();
            HalvingClient.ResetForTest();

            // plain lacks top_miner and stamped sets it true; the third parse gives a string
            // instead of a bool and must not count as Top miner.
            HalvingState plain = HalvingState.Parse("{\"era\":1,\"max_era\":4,\"interval\":2100,\"clears\":3000}");
            HalvingState stamped = HalvingState.Parse("{\"era\":1,\"max_era\":4,\"interval\":2100,\"clears\":3000,\"top_miner\":true}");
            Check(!plain.TopMiner && stamped.TopMiner && !HalvingState.Parse("{\"top_miner\":\"yes\"}").TopMiner,
                  "top miner: get_halving's top_miner reads as a bool; an older server (no field) or a bad value is false");

            Check(!settings.TopMiner && !AvatarFrames.IsUnlocked(2), "top miner: precondition — the Halving Ring is locked");
            // ApplyForTest feeds a parsed answer through HalvingClient as though it came from the
            // server.
            HalvingClient.ApplyForTest(plain);
            Check(!settings.TopMiner && !InfoToast.UnlockShowing, "top miner: a normal answer changes nothing");
            HalvingClient.ApplyForTest(stamped);
            Check(settings.TopMiner && AvatarFrames.IsUnlocked(2) && InfoToast.CurrentText == "New frame unlocked: Halving Ring",
                  "top miner: the server's word unlocks the Halving Ring on this device and announces it");
            InfoToast.ResetForTest();
            // A later answer without the field clears TopMiner and relocks the ring, so the
            // server's answer sets the local flag in both directions.
            HalvingClient.ApplyForTest(plain);   // the lead changed hands while this device was closed
            Check(!settings.TopMiner && !AvatarFrames.IsUnlocked(2),
                  "top miner: the server is the truth, so another account (or a corrected record) that is no Top miner takes it away");
            HalvingClient.ApplyForTest(stamped);
            // The announced record survives losing and regaining the ring, so the second unlock
            // shows no toast.
            Check(settings.TopMiner && !InfoToast.UnlockShowing, "top miner: told again, it is announced only once");
            HalvingClient.ResetForTest();
        }

        // =====================  Frames — wave 2  =====================

        /// Everything here leaves the device as it found it.
        private async Task CheckFramesWave2()
        {
            UserSettings settings = UserSettings.Instance;
            // The snapshot is taken before seeding so that finally can put the device's settings
            // back.
            string settingsBefore = settings.SerializeForTest();
            bool reducedBefore = MotionSettings.ReducedMotion;
            settings.ApplySerializedForTest("{\"AvatarId\":5}");
            Progress.Instance.ResetProgress();
            Cosmetics.Instance.ApplyServerOwned(new ServerOwnedItem[0]);
            InfoToast.ResetForTest();
            MotionSettings.ReducedMotion = false;
            try
            {
                // The six checks run in this order and share the seeded settings, progress and
                // cosmetics; the awaited ones drive the scene tree.
                CheckPaidFrameCatalog();
                CheckPaidFrameOwnership();
                await CheckPaidFrameBuyInEditProfile(settings);
                CheckFramePackIap();
                await CheckFramePackSandboxAndShop();
                await CheckPaidFrameDrawing();
            }
            finally
            {
                // Only settings and Reduced Motion are restored from snapshots; progress and
                // cosmetics are reset to empty instead.
                settings.ApplySerializedForTest(settingsBefore);
                Progress.Instance.ResetProgress();
                Cosmetics.Instance.ApplyServerOwned(new ServerOwnedItem[0]);
                MotionSettings.ReducedMotion = reducedBefore;
                InfoToast.ResetForTest();
                // One processed frame lets any freed nodes go before the next check runs.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
    }
}
