/*
 * Checks the game's music features end to end: the music player's track API and its TrackChanged
 * event, the drawer's labels and volume bar geometry, when the touch-only note icon appears on
 * Home and in levels, how the open drawer blocks board input and routes its pinned button, its
 * per-frame allocations, and music pack pricing against a server fixture. Every result goes
 * through Check with a message. The async checks add scenes under this node and wait a
 * ProcessFrame signal before inspecting or after freeing them. Shared static state (the
 * availability override, reduced motion, the arena match, the Shop) is put back in finally blocks
 * so later checks start from defaults.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest
    {
        // ----- the music player API and the music drawer -----

        private void CheckMusicPlayerApi()
        {
            // Works on the live singleton and its real rotation; at least two tracks are needed so
            // there is another track to jump to.
            var mp = MusicPlayer.Instance;
            var playlist = mp.Playlist;
            Check(playlist.Count >= 2 && mp.CurrentTrackPath != null && playlist.Contains(mp.CurrentTrackPath),
                  $"music api: the rotation has {playlist.Count} tracks and CurrentTrackPath is one of them");

            string first = mp.CurrentTrackPath;
            // Any rotation track other than the current one, so the first PlayTrack has a real
            // change to make.
            string other = playlist.First(t => t != first);
            int changes = 0;
            // Counts TrackChanged raises; each following check compares against this running
            // total.
            Action countChange = () => changes++;
            // Subscribed to the singleton, so the handler is removed in finally even when a step
            // throws.
            mp.TrackChanged += countChange;
            try
            {
                mp.PlayTrack(other);
                Check(mp.CurrentTrackPath == other && changes == 1,
                      "music api: PlayTrack jumps to the track and raises TrackChanged once");
                // Replaying the current track and then asking for a path not in the rotation must
                // both leave the count at 1.
                mp.PlayTrack(other);
                mp.PlayTrack("res://assets/music/no-such-track.mp3");
                Check(mp.CurrentTrackPath == other && changes == 1,
                      "music api: the track already on, and an unknown path, do nothing");
                // Music goes off before asking for the first track; it comes back on before the
                // skip so SkipNext has something to change.
                mp.SetMusicEnabled(false);
                mp.PlayTrack(first);
                Check(mp.CurrentTrackPath == other && changes == 1,
                      "music api: while music is off PlayTrack changes nothing (nothing starts behind a mute)");
                mp.SetMusicEnabled(true);
                // Expected to move off the current track and bring the count to 2.
                mp.SkipNext();
                Check(mp.CurrentTrackPath != other && changes == 2,
                      "music api: a skip raises TrackChanged too");
            }
            finally
            {
                mp.TrackChanged -= countChange;
            }
        }

        private void CheckMusicDescribe()
        {
            // A catalog track answers with its catalog name and album, not the file stem.
            var track = MusicTrack.Dreadmarch01;
            // Describe returns a (main line, sub line) pair for a track path.
            var (trackMain, trackSub) = MusicDrawer.Describe(track.Path);
            Check(trackMain == track.Name && trackSub == track.Album,
                  $"music drawer: a catalog track shows the shop's name and album (\"{track.Name}\" / \"{track.Album}\")");

            // A track the catalog does not know (music dropped in assets/music) still reads as
            // its own name: the file stem with underscores and dashes made spaces.
            var (rainMain, rainSub) = MusicDrawer.Describe("res://assets/music/playlist/night_rain-loop.ogg");
            // Worked case: "night_rain-loop.ogg" has stem "night_rain-loop", and turning "_" and
            // "-" into spaces with each word capitalised gives "Night Rain Loop"; the sub line is
            // empty.
            Check(rainMain == "Night Rain Loop" && rainSub == "",
                  "music drawer: a file the catalog does not know shows a tidied name and no album");

            // With nothing from the rotation playing the drawer names the main theme.
            var (mainTitle, mainSub) = MusicDrawer.Describe(null);
            // A null path means nothing from the rotation is on, and the sub line is expected to
            // be the main theme's album.
            string mainAlbum = MusicTrack.MainTheme.Album;
            Check(mainTitle == "Main Theme" && mainSub == mainAlbum,
                  "music drawer: with nothing from the rotation playing it names the main theme");

            // Each higher bar is six pixels taller; they end at the right edge and share one vertical center.
            var bars = Enumerable.Range(0, 4).Select(i => MusicDrawer.BarRect(i, 600f, 300f)).ToArray();
            // BarRect takes the bar index, the right edge x (600) and the center y (300). Heights
            // follow 10 + 6·i, so i = 0 gives 10 and i = 3 gives 28. Only the last bar's right
            // edge is pinned to 600; the centers may differ by less than 0.01.
            Check(bars.All(b => b.Size.X == 8f)
                  && bars.Select(b => b.Size.Y).SequenceEqual(new[] { 10f, 16f, 22f, 28f })
                  && bars[3].End.X == 600f
                  && bars.All(b => Mathf.Abs(b.GetCenter().Y - 300f) < 0.01f),
                  "music drawer: the four volume bars are Settings' bars (8 wide, 10/16/22/28 tall), right-aligned and centered");
        }

        // The note appears only on devices with touch, on Home and on every level; and the
        // drawer a tap opens is built only then.
        private async Task CheckMusicIconRule()
        {
            try
            {
                // The override wins over the device rule in both directions; setting it back to
                // null in finally restores the real rule.
                MusicControls.AvailableOverrideForTest = false;
                Check(!MusicControls.Available, "music icon: the test override turns the rule off");
                MusicControls.AvailableOverrideForTest = true;
                Check(MusicControls.Available, "music icon: ...and on");

                // Each scene is built once with no touch and once with touch, through the
                // override.
                foreach (bool touch in new[] { false, true })
                {
                    MusicControls.AvailableOverrideForTest = touch;
                    var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
                    AddChild(home);
                    // One frame lets the new Home scene build its top bar before the icons are
                    // looked up.
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    var bar = home.GetChildren().OfType<TopBar>().Single();
                    // On Home the note is the first left icon; null means it was not built.
                    var note = bar.GetNodeOrNull<Button>("LeftIcon0");
                    Check(touch == (note != null),
                          $"music icon: on Home the note is {(touch ? "shown" : "hidden")} when the device {(touch ? "has" : "has no")} touch");
                    if (note != null)
                    {
                        // Its size, row and exact position match the settings icon one slot left of the avatar.
                        var settings = bar.GetNode<Button>("SettingsBtn");
                        // The note's center x must sit 88 px left of the avatar's center, within
                        // half a pixel, and share the settings button's size and y.
                        Check(bar.LeftIcons.Count == 1 && bar.LeftIcons[0].IconName == "music"
                              && note.Size == settings.Size
                              && Mathf.Abs(note.Position.Y - settings.Position.Y) < 0.01f
                              && Mathf.Abs(note.Position.X + note.Size.X / 2 - (bar.ProfileCenterX - 88f)) < 0.5f,
                              "music icon: on Home it is the settings icon's size, on the same row, one slot left of the avatar");
                    }
                    // The drawer is built lazily: neither the static Current nor a child drawer
                    // may exist before a tap.
                    Check(MusicDrawer.Current == null && !home.GetChildren().OfType<MusicDrawer>().Any(),
                          "music icon: no drawer exists before the first tap");

                    // Freed and waited out before the next iteration builds a fresh Home.
                    home.QueueFree();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }

                foreach (bool touch in new[] { false, true })
                {
                    MusicControls.AvailableOverrideForTest = touch;
                    // A casual run at level 1 is started before the level scene is created.
                    GameManager.Instance.StartCasual(1, RunMode.Softcore, null);
                    var ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
                    AddChild(ls);
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    // In a level the note is the fourth left icon, directly after the hint bulb.
                    var note = ls.GetNodeOrNull<Button>("UI/TopBar/LeftIcon3");
                    Check(touch == (note != null),
                          $"music icon: in a level the note is {(touch ? "shown" : "hidden")} when the device {(touch ? "has" : "has no")} touch");
                    if (note != null)
                    {
                        var hint = ls.GetNode<Button>("UI/TopBar/LeftIcon2");
                        // Same size and row as the hint bulb, with its x exactly 90 px after it
                        // (within half a pixel).
                        Check(note.Size == hint.Size
                              && Mathf.Abs(note.Position.Y - hint.Position.Y) < 0.01f
                              && Mathf.Abs(note.Position.X - hint.Position.X - 90f) < 0.5f,
                              "music icon: in a level it is the hint bulb's size and row, one pitch after it");
                    }

                    ls.QueueFree();
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
            }
            finally
            {
                // Restores the device rule whatever failed above.
                MusicControls.AvailableOverrideForTest = null;
            }
        }

        // Closes an open drawer and waits out the deferred free it frees itself with.
        private async Task CloseMusicDrawer(MusicDrawer drawer)
        {
            // The wait lets the drawer's deferred free happen before the caller checks what is
            // left.
            CloseDrawer(drawer);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        private async Task CheckMusicDrawerInLevel()
        {
            // Forces the note to exist and turns off motion so the drawer appears without a slide.
            MusicControls.AvailableOverrideForTest = true;
            MotionSettings.ReducedMotion = true;
            var gm = GameManager.Instance;
            // Any running arena match is remembered and cancelled so this level plays as a plain
            // run; finally starts it again.
            var matchBefore = ArenaMatch.Active;
            ArenaMatch.Cancel();

            // A level with real arrows: a stray touch on one of them would add a move, so the
            // move count is the check that a touch on the board and the drawer coexist.
            ArrowPath[] boardArrows =
            {
                new(0, new[] { new GridPos(2, 1), new GridPos(1, 1) }),
                new(1, new[] { new GridPos(2, 3), new GridPos(1, 3) }),
                new(2, new[] { new GridPos(2, 5), new GridPos(1, 5) }),
            };
            // The level scene goes into the tree before StartLevel; finally frees it.
            var ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
            AddChild(ls);
            try
            {
                gm.StartLevel(new Level(-31, 0, 6, 7, GameMode.Casual, boardArrows), RunMode.Softcore);
                // Rebuilds the grid from the level just started, so the clicks below land on these
                // three arrows.
                ls.RefreshGrid();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var grid = ls.GetNode<GridNode>("GridNode");
                var ui = ls.GetNode<CanvasLayer>("UI");
                var note = ls.GetNode<Button>("UI/TopBar/LeftIcon3");
                // Clicks target the world center of each arrow's first cell.
                Vector2 Center(ArrowPath p) => grid.GridToWorldCenter(p.Cells[0]);

                // Closed: a touch on an arrow makes a move, as always.
                await GetTree().Root.ClickAt(Center(boardArrows[0]), this);
                // With no drawer, the board takes the click and counts one move.
                Check(gm.CurrentState.Moves == 1, $"music drawer level: a touch on an arrow makes a move when no drawer is open (moves {gm.CurrentState.Moves})");

                // Emitting Pressed acts as a tap on the note, which builds the drawer and sets
                // MusicDrawer.Current.
                note.EmitSignal(BaseButton.SignalName.Pressed);
                var drawer = MusicDrawer.Current;
                Check(drawer != null && drawer.GetParent() == ui,
                      "music drawer level: the note builds the drawer on the level's UI layer");
                // Later steps all use the drawer, so a missing one ends the check here; finally
                // still cleans up.
                if (drawer == null) return;
                // Two separate guards: the drawer stops mouse input itself, and
                // BoardCursor.OverlayUp reports an overlay given the UI layer, top bar and hearts.
                Check(drawer.MouseFilter == Control.MouseFilterEnum.Stop
                      && BoardCursor.OverlayUp(ui, ls.GetNode<TopBar>("UI/TopBar"), ls.GetNode<Control>("UI/Hearts")),
                      "music drawer level: it is a full-screen input stopper the board cursor also sees as an overlay");

                // Open: a touch on an arrow makes no move and the drawer stays open.
                await GetTree().Root.ClickAt(Center(boardArrows[1]), this);
                // A click on another arrow must leave moves at 1 and the same drawer still
                // current.
                Check(gm.CurrentState.Moves == 1 && MusicDrawer.Current == drawer,
                      $"music drawer level: the board takes no tap while the drawer is open (moves {gm.CurrentState.Moves})");

                // The drawer does not touch a run's clock; only the Shop does.
                Check(!ShopPanel.IsOpen, "music drawer level: the drawer does not hold the run's clock (only the Shop does, as before)");
                Check(drawer.ActionText == "Get more music", "music drawer level: in a run the pinned button offers the Shop");
                // Three frames cover the drawer closing and the Shop opening; afterwards the
                // drawer must be freed.
                drawer.ButtonNamed("GetMoreBtn").EmitSignal(BaseButton.SignalName.Pressed);
                for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(ShopPanel.IsOpen && !IsInstanceValid(drawer),
                      "music drawer level: \"Get more music\" opens the in-game Shop");
                // Shuts the Shop again so the next steps start with it closed.
                if (ShopPanel.IsOpen) ShopPanel.Toggle(ui, true);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

                // Back closes the drawer; and in a duel the button says Done and opens no Shop.
                note.EmitSignal(BaseButton.SignalName.Pressed);
                var second = MusicDrawer.Current;
                // Escape sent straight to the drawer's key handler acts as back; the drawer must
                // go while the level and its move count stay.
                second._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(!IsInstanceValid(second) && IsInstanceValid(ls) && gm.CurrentState.Moves == 1,
                      "music drawer level: back closes the drawer, not the level");

                // Starting an arena match switches the drawer's pinned button to "Done".
                ArenaMatch.Begin("d-music", "4321", 3, true, null);
                note.EmitSignal(BaseButton.SignalName.Pressed);
                var duel = MusicDrawer.Current;
                Check(duel.ActionText == "Done", $"music drawer level: in a duel the pinned button only closes (\"{duel.ActionText}\")");
                duel.ButtonNamed("GetMoreBtn").EmitSignal(BaseButton.SignalName.Pressed);
                for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // In a duel the button only closes the drawer; the Shop must stay shut.
                Check(!IsInstanceValid(duel) && !ShopPanel.IsOpen,
                      "music drawer level: ...and no Shop opens in a duel");
            }
            finally
            {
                ArenaMatch.Cancel();
                // Restarts a match that was running before, with the same id, code, best-of,
                // creator flag and opponent.
                if (matchBefore != null) ArenaMatch.Begin(matchBefore.DuelId, matchBefore.Code, matchBefore.BestOf, matchBefore.IsCreator, matchBefore.OpponentName);
                // Closes the Shop if a failed step left it open, then restores motion and frees
                // the level.
                if (ShopPanel.IsOpen) ShopPanel.Toggle(ls, true);
                MotionSettings.ReducedMotion = false;
                ls.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        // The slide moves things every frame: it must make no garbage, and a
        // resting frame costs nothing. Exact 0.
        private async Task CheckMusicDrawerPerf()
        {
            // Motion must be on so the drawer really slides while being measured.
            MotionSettings.ReducedMotion = false;
            var host = new Control { Name = "MusicPerfHost" };
            AddChild(host);
            // Opened on a bare host with a no-op callback, so only the drawer's own frames are
            // measured.
            var drawer = MusicDrawer.Open(host, () => { });
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // Two frames run before the measurement starts, so anything the first calls allocate
            // falls outside it.
            for (int i = 0; i < 2; i++) drawer._Process(0.016);
            // Counts managed bytes allocated on this thread; the difference over each loop is what
            // those frames allocated.
            long a0 = System.GC.GetAllocatedBytesForCurrentThread();
            // Runs at most 8 frames and stops as soon as the slide ends.
            for (int i = 0; i < 8 && drawer.IsAnimating; i++) drawer._Process(0.016);
            long sliding = System.GC.GetAllocatedBytesForCurrentThread() - a0;
            // Puts the drawer at rest, then 100 frames pass before the resting window is measured.
            SettleDrawer(drawer);
            for (int i = 0; i < 100; i++) drawer._Process(0.016);
            long r0 = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 2000; i++) drawer._Process(0.016);
            long resting = System.GC.GetAllocatedBytesForCurrentThread() - r0;
            Check(sliding == 0 && resting == 0,
                  $"music drawer perf: the slide allocates {sliding} B, {2000} resting frames {resting} B (both must be 0)");

            // Frees the drawer and its host and waits a frame so they are gone before the next
            // check.
            drawer.QueueFree();
            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        // ----- music packs -----

        private static Cosmetics.ServerOwnedItem OwnedTrack(string id) => new("track", id, 1, 0);

        /// <summary>
        /// Runs the pack checks in order; the async ones each wait on frames.
        /// </summary>
        private async Task CheckMusicPacks()
        {
            CheckMusicPackPrices();
            CheckMusicPackParity();
            await CheckMusicPackShopRows();
            await CheckMusicPackDrawerStates();
            await CheckMusicPackDemo();

            // Clears owned items and progress so nothing bought or unlocked during these checks
            // carries over.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            Progress.Instance.ResetProgress();
        }

        // A pack's price is 75% of what it adds, counted one song at a time, rounded down to the
        // nearest 50.
        private void CheckMusicPackPrices()
        {
            // Worked cases: 1050 × 0.75 = 787.5, down to 750; 700 × 0.75 = 525, down to 500; 200
            // gives 150; 0 stays 0.
            Check(MusicPack.Price(1200) == 900 && MusicPack.Price(1000) == 750
                  && MusicPack.Price(700) == 500 && MusicPack.Price(200) == 150
                  && MusicPack.Price(0) == 0 && MusicPack.Price(1050) == 750,
                  "music packs: 75% of the missing songs, rounded down to 50 (the board's 900 / 750 / 500 / 150)");
            var pack = MusicPack.Ambient;
            // MissingCoins sums the prices of tracks the predicate says are not owned. 1,200 with
            // none owned and 700 with the "ambient" track owned put that track at 500.
            Check(pack.MissingCoins(_ => false) == 1200 && pack.MissingCoins(t => t.Id == "ambient") == 700
                  && pack.MissingCoins(_ => true) == 0 && pack.TotalMinutes == 96,
                  "music packs: the Ambient Pack's one-by-one price counts only missing songs (1,200 / 700 / 0), 96 min");
            // Seven Dreadmarch songs unlock at levels 10 through 70, in steps of 10.
            Check(MusicPack.Dreadmarch.Tracks.Select(t => t.UnlockLevel).SequenceEqual(new[] { 10, 20, 30, 40, 50, 60, 70 })
                  && !MusicPack.Dreadmarch.ForSale && MusicPack.Ambient.ForSale,
                  "music packs: Dreadmarch songs unlock at levels 10..70 and the pack is not for sale until the license is confirmed");
            // Long tracks read in whole minutes, short ones as minutes:seconds.
            Check(MusicTrack.PeteFrogs.LengthLabel == "33 min" && MusicTrack.Dreadmarch01.LengthLabel == "3:29",
                  "music packs: song lengths read \"33 min\" / \"3:29\"");
        }

        // Every pack, song, price and unlock level on this device is the same book as the server.
        private void CheckMusicPackParity()
        {
            // The server's fixture file is read through a globalized project path; the using
            // disposes the parsed document.
            using var doc = System.Text.Json.JsonDocument.Parse(
                System.IO.File.ReadAllText(ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json")));
            var econ = doc.RootElement.GetProperty("economy");
            var packs = econ.GetProperty("track_packs");
            // Every client pack must exist under its id with the same for_sale flag and the same
            // track ids in the same order.
            bool catalog = MusicPack.Catalog.All(p => packs.TryGetProperty(p.Id, out var json)
                && json.GetProperty("for_sale").GetBoolean() == p.ForSale
                && json.GetProperty("tracks").EnumerateArray().Select(e => e.GetString()).SequenceEqual(p.Tracks.Select(t => t.Id)));
            var prices = econ.GetProperty("pack_song_prices");
            var levels = econ.GetProperty("track_unlock_levels");
            // Each track's price must match. A track with unlock level 0 must be absent from the
            // server's unlock map; any other must match it.
            bool songs = MusicPack.Catalog.SelectMany(p => p.Tracks).All(t =>
                prices.GetProperty(t.Id).GetInt32() == t.PriceCoins
                && (t.UnlockLevel != 0
                    ? levels.GetProperty(t.Id).GetInt32() == t.UnlockLevel
                    : !levels.TryGetProperty(t.Id, out _)));
            // Each case is a two-element array: the missing-coin input, then the expected price.
            bool price = econ.GetProperty("pack_price_cases").EnumerateArray()
                .All(c => MusicPack.Price(c[0].GetInt32()) == c[1].GetInt32());
            // Equal pack counts mean the server has no extra pack beyond the client catalog.
            Check(catalog && songs && price && packs.EnumerateObject().Count() == MusicPack.Catalog.Length,
                  "music packs: packs, song prices, unlock levels and the price rule match the server parity fixture");
        }
    }
}
