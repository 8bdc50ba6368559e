using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Linq;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// The music drawer on Home: opening, playback, skipping, volume,
    /// track picks, scrolling, every way of closing it, and its pinned
    /// button into the Shop.
    /// </summary>
    private async System.Threading.Tasks.Task CheckMusicDrawerOnHome()
    {
        var player = MusicPlayer.Instance;

        // Motion stays on here so the drawer's slide can be watched frame
        // by frame; the ReducedMotion case is checked last.
        MusicControls.AvailableOverrideForTest = true;
        MotionSettings.ReducedMotion = false;

        // The scene is built fresh here, and the awaited frame lets it enter the tree and lay out
        // before the top bar's button and sizes are read.
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        AddChild(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Whatever check fails or returns early, the finally block restores ReducedMotion, shuts
        // the Shop and frees Home, so later tests start from a clean tree.
        try
        {
            // LeftIcon0 on the top bar is the note that opens the drawer.
            var btn = home.GetChildren().OfType<TopBar>().Single().GetNode<Button>("LeftIcon0");
            Check(MusicDrawer.Current == null, "music drawer: nothing is built before the first tap");

            btn.EmitSignal(BaseButton.SignalName.Pressed);
            var drawer = MusicDrawer.Current;
            Check(drawer != null && drawer.GetParent() == home,
                "music drawer: tapping the note builds the drawer on Home");
            // Every later step needs a drawer; without one the test stops here instead of throwing
            // on null.
            if (drawer == null) return;
            // One 16 ms tick, roughly a frame at 60 fps, should leave the slide part way, so
            // Offset is still above zero.
            drawer._Process(0.016);
            Check(drawer.IsAnimating && drawer.Offset > 0f,
                "music drawer: it slides up like the Halving and Ticket drawers");
            SettleDrawer(drawer);
            Check(!drawer.IsAnimating && drawer.Offset == 0f
                    && Mathf.Abs(drawer.SheetRect.End.Y - drawer.Size.Y) < 0.5f,
                "music drawer: it rests as a bottom sheet");

            // A second tap on the note while the drawer is up must not
            // build another one.
            btn.EmitSignal(BaseButton.SignalName.Pressed);
            Check(home.GetChildren().OfType<MusicDrawer>().Count() == 1,
                "music drawer: a second tap on the note does not stack another drawer");

            // The expected name and album come from the drawer's own Describe on the player's real
            // track, so the check holds whatever track happens to be playing.
            var (name, album) = MusicDrawer.Describe(player.CurrentTrackPath);
            Check(drawer.NowPlayingName == name && drawer.NowPlayingAlbum == album && name.Length > 0,
                $"music drawer: it names what is playing (\"{drawer.NowPlayingName}\" / \"{drawer.NowPlayingAlbum}\")");
            Check(drawer.Playing == player.MusicEnabled,
                "music drawer: the Play/Pause icon starts on the real music state");

            var before = player.CurrentTrackPath;
            drawer.ButtonNamed("NextBtn").EmitSignal(BaseButton.SignalName.Pressed);
            var next = player.CurrentTrackPath;
            Check(next != before && drawer.NowPlayingName == MusicPlayer.TrackDisplayName(next),
                $"music drawer: Next skips to the next track and the label follows (\"{drawer.NowPlayingName}\")");
            Check(drawer.CurrentRow >= 0 && drawer.RowPath(drawer.CurrentRow) == next,
                "music drawer: the playing track's row is the marked one");
            // Previous is compared against the track Next picked, so a Previous that did nothing
            // would fail here.
            drawer.ButtonNamed("PrevBtn").EmitSignal(BaseButton.SignalName.Pressed);
            var prev = player.CurrentTrackPath;
            Check(prev != next && drawer.NowPlayingName == MusicPlayer.TrackDisplayName(prev),
                $"music drawer: Previous goes back and the label follows (\"{drawer.NowPlayingName}\")");

            var playing = player.MusicEnabled;
            drawer.ButtonNamed("PlayBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(player.MusicEnabled == !playing && drawer.Playing == !playing,
                "music drawer: Play/Pause toggles the music and its icon follows");
            // The second press must put both the music and the icon back, so the later steps start
            // from the same playing state.
            drawer.ButtonNamed("PlayBtn").EmitSignal(BaseButton.SignalName.Pressed);
            Check(player.MusicEnabled == playing && drawer.Playing == playing,
                "music drawer: ...and back");

            // The four bars each set the one saved 0-3 music volume step.
            foreach (var index in new[]{1, 3, 0, 2})
            {
                // Steps 1, 3, 0, 2 are out of order so every press changes the value; step 3 must
                // give a fraction of 1 and step 0 a fraction of 0, with 1 and 2 giving about 0.33
                // and 0.67.
                drawer.ButtonNamed($"VolBar{index}").EmitSignal(BaseButton.SignalName.Pressed);
                Check(UserSettings.Instance.MusicVolumeStep == index
                        && drawer.VolumeStep == index
                        && Mathf.IsEqualApprox(UserSettings.Instance.MusicVolumeFraction, index / 3f),
                    $"music drawer: volume bar {index} sets the one saved music volume (Settings reads {UserSettings.Instance.MusicVolumeStep})");
            }
            var head = drawer.GetNode<Control>("Head");
            var barZero = drawer.ButtonNamed("VolBar0");
            var barOne = drawer.ButtonNamed("VolBar1");
            // At least 24 wide and 48 tall per bar; each bar must start where the last one ends,
            // within half a pixel, and the last bar checked must end inside Head.
            Check(barZero.Size.X >= 24f && barZero.Size.Y >= 48f
                    && Mathf.Abs(barOne.Position.X - (barZero.Position.X + barZero.Size.X)) < 0.5f
                    && barOne.Position.X + barOne.Size.X <= head.Size.X,
                "music drawer: each volume bar has a finger-sized hit area, side by side inside the drawer");

            Check(drawer.TrackCount == player.Playlist.Count && drawer.TrackCount >= 2,
                $"music drawer: it lists all {player.Playlist.Count} owned tracks");
            // The first row that is not the current track, so the tap has to change the track; at
            // least two tracks are required above, so such a row exists.
            var target = Enumerable.Range(0, drawer.TrackCount)
                .First(i => drawer.RowPath(i) != player.CurrentTrackPath);
            drawer.ButtonNamed($"Track{target}").EmitSignal(BaseButton.SignalName.Pressed);
            Check(player.CurrentTrackPath == drawer.RowPath(target) && drawer.CurrentRow == target
                    && drawer.NowPlayingName == MusicPlayer.TrackDisplayName(drawer.RowPath(target)),
                "music drawer: tapping a track plays it, marks its row and updates the label");

            // Picked again after the last tap, so this row is not the one now playing.
            var idle = Enumerable.Range(0, drawer.TrackCount)
                .First(i => drawer.RowPath(i) != player.CurrentTrackPath);
            // Music is turned off first to prove that a track tap turns it back on, not just that
            // it changes the path.
            player.SetMusicEnabled(false);
            drawer.ButtonNamed($"Track{idle}").EmitSignal(BaseButton.SignalName.Pressed);
            Check(player.MusicEnabled && player.CurrentTrackPath == drawer.RowPath(idle),
                "music drawer: tapping a track while music is off turns music on and plays it");

            var scroll = drawer.GetNode<ScrollContainer>("TracksScroll");
            // The list must end above the bottom of the sheet, leaving room for the pinned button
            // below it.
            Check(scroll.VerticalScrollMode == ScrollContainer.ScrollMode.Auto
                    && scroll.HorizontalScrollMode == ScrollContainer.ScrollMode.Disabled
                    && scroll.Size.Y > 0f
                    && scroll.Position.Y + scroll.Size.Y <= drawer.SheetRect.End.Y,
                "music drawer: the track list scrolls inside the drawer and stays above the pinned button");
            // A Control with MouseFilter Stop under the scroll area swallows
            // every press on it, so a finger drag there would not scroll.
            // Every Control under the scroll area, shown or hidden, is
            // checked; the engine's own ScrollBar is the one thing that may
            // take a grab.
            var blockers = scroll.FindChildren("*", "Control", true, false)
                .OfType<Control>()
                .Where(c => c.MouseFilter == Control.MouseFilterEnum.Stop && c is not ScrollBar)
                .Select(c => c.Name.ToString())
                .ToList();
            Check(blockers.Count == 0,
                $"music drawer: nothing in the track list eats a finger drag (Stop on: {string.Join(", ", blockers)})");

            // Escape closes the drawer; once it has finished closing, the
            // drawer and every row it holds are gone.
            drawer._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            await CloseMusicDrawer(drawer);
            Check(!GodotObject.IsInstanceValid(drawer) && MusicDrawer.Current == null,
                "music drawer: closing frees the drawer and every row in it (nothing stays behind)");

            // A tap on the sheet itself leaves the drawer open.
            btn.EmitSignal(BaseButton.SignalName.Pressed);
            var blocking = MusicDrawer.Current;
            SettleDrawer(blocking);
            var sheetTap = new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left };
            // 300 px below the top of the sheet is meant to land inside it; the 20 ticks give any
            // close started by the tap time to run.
            sheetTap.Position = new Vector2(360f, blocking.SheetRect.Position.Y + 300f);
            blocking._GuiInput(sheetTap);
            for (var i = 0; i < 20; i++) blocking._Process(0.016);
            Check(!blocking.IsQueuedForDeletion(),
                "music drawer: a tap on the sheet leaves it open");

            // A tap on the dimmed page closes it, like the Halving and
            // Ticket drawers' scrim.
            var scrimTap = new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left };
            // y = 40 lies above the top of the resting sheet, on the dimmed page.
            scrimTap.Position = new Vector2(360f, 40f);
            blocking._GuiInput(scrimTap);
            await CloseMusicDrawer(blocking);
            Check(!GodotObject.IsInstanceValid(blocking),
                "music drawer: a tap outside the sheet closes and frees it");

            // The pinned button: "Get more music" closes the drawer and
            // opens the Shop. A second tap makes nothing stack.
            btn.EmitSignal(BaseButton.SignalName.Pressed);
            var pinned = MusicDrawer.Current;
            SettleDrawer(pinned);
            Check(pinned.ActionText == "Get more music" && !ShopPanel.IsOpen,
                "music drawer: the pinned button reads \"Get more music\"");
            pinned.ButtonNamed("GetMoreBtn").EmitSignal(BaseButton.SignalName.Pressed);
            // A second tap while the drawer is already closing must not open a second Shop or
            // stack anything.
            pinned.ButtonNamed("GetMoreBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await CloseMusicDrawer(pinned);
            // Three frames give the Shop time to open once the drawer has been freed.
            for (var i = 0; i < 3; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(ShopPanel.IsOpen && !GodotObject.IsInstanceValid(pinned),
                "music drawer: \"Get more music\" closes the drawer and opens the Shop");
            // Shop is closed again so it does not sit over Home during the ReducedMotion step.
            if (ShopPanel.IsOpen) ShopPanel.Toggle(home, true);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            // ReducedMotion: an open or close is one step, so the sheet
            // appears and vanishes at once.
            MotionSettings.ReducedMotion = true;
            btn.EmitSignal(BaseButton.SignalName.Pressed);
            var instant = MusicDrawer.Current;
            // No _Process tick runs before this check, so with ReducedMotion the drawer must
            // already be at rest as soon as it is built.
            Check(!instant.IsAnimating && instant.Offset == 0f,
                "music drawer: with ReducedMotion it appears at once");
            instant._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
            // No frame or tick runs before this check, so the close must queue the drawer for
            // deletion at once.
            Check(instant.IsQueuedForDeletion(),
                "music drawer: ...and closes at once");
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        finally
        {
            MotionSettings.ReducedMotion = false;
            // Home is still valid here, so the Shop can be closed against it before Home is freed.
            if (ShopPanel.IsOpen) ShopPanel.Toggle(home, true);
            home.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
