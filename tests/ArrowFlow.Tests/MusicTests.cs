using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>Sound and music: the Settings switches, the playlist, a bought pack, the ducks.</summary>
public class MusicTests
{
    const string HomeScene = "res://src/Gameplay/HomeScreen.tscn";

    // The Settings rows as a person taps them (the page's first rows: Sound, then Music), once Home has
    // settled: a first start's welcome sheet slides in over whatever is open at the end of Home's entrance.
    const string SoundRow = "click 200 392";
    /// <summary>
    /// These points work only while Settings lists Sound and Music first and no sheet covers them,
    /// so the tests call SettledHome before opening Settings.
    /// </summary>
    const string MusicRow = "click 200 480";

    /// <summary>
    /// With music on, the player keeps one AudioStreamPlayer child; with music off it keeps none,
    /// so this count tells whether music is playing.
    /// </summary>
    static int Players(MusicPlayer music) => music.GetChildren().OfType<AudioStreamPlayer>().Count();

    [Fact]
    public void MusicOffInSettingsPersistsSkipMovesTheNamedTrackAndABoughtPackJoins()
    {
        using var server = new ServerStandIn(startCoins: 1000);
        using var game = new GameRun(HomeScene);
        Assert.True(game.WaitUntil(() => Progress.Instance.Coins == 1000));
        Assert.Equal(1, Players(MusicPlayer.Instance));

        // Settings → Music: the player stops, and the choice outlives a restart.
        StartTests.SettledHome(game);
        game.Do("press SettingsBtn");
        game.Frames(2);
        game.Do(MusicRow);
        Assert.False(MusicPlayer.Instance.MusicEnabled);
        Assert.Equal(0, Players(MusicPlayer.Instance));
        // A restart keeps saved settings, so music must come back disabled and with no player.
        game.Restart(HomeScene);
        Assert.True(game.WaitUntil(() => Progress.Instance.Coins == 1000));
        var music = MusicPlayer.Instance;
        Assert.False(music.MusicEnabled);
        Assert.Equal(0, Players(music));

        // Next in the music drawer: the drawer names the playlist's second track.
        var drawer = MusicDrawer.Open(game.Tree.CurrentScene, null);
        game.Frames(2);
        game.Do("press NextBtn");
        Assert.Equal(music.Playlist[1], music.CurrentTrackPath);
        Assert.Equal(MusicPlayer.TrackDisplayName(music.Playlist[1]), drawer.NowPlayingName);

        // The Ambient Pack bought in the shop: its songs join the playlist.
        ShopPanel.Toggle(game.Tree.CurrentScene);
        game.Frames(2);
        game.Do("press PackBtn");
        game.Frames(2);
        game.Do("press PackActionBtn");
        Assert.True(game.WaitUntil(() => music.Playlist.Contains(MusicTrack.Night.Path)));
        Assert.Equal(1000 - MusicPack.Price(1200), Progress.Instance.Coins);
        // The first two playlist entries are the base tracks; the pack's three songs follow them
        // in this order.
        Assert.Equal(new[] { MusicTrack.PeteFrogs.Path, MusicTrack.AmbientTrack.Path, MusicTrack.Night.Path },
            music.Playlist.Skip(2));
    }

    [Fact]
    public void OnAPhoneHomesMusicIconOpensTheDrawerThatPicksATrack()
    {
        // Makes the run report Android so Home shows its phone layout; the finally clears the
        // variable because it outlives this test.
        Environment.SetEnvironmentVariable("GODOT_OS_NAME", "Android");
        try
        {
            using var game = new GameRun(HomeScene);
            game.Frames(2);
            game.Do("press LeftIcon0");
            Assert.NotNull(game.Find<MusicDrawer>());
            game.Do("press Track1");
            Assert.Equal(MusicPlayer.Instance.Playlist[1], MusicPlayer.Instance.CurrentTrackPath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GODOT_OS_NAME", null);
        }
    }

    [Fact]
    public void SoundSwitchInSettingsSilencesEffectsAndPersists()
    {
        using var game = new GameRun(HomeScene);
        var played = new List<string>();
        // Each effect the AudioManager plays is recorded here by name in place of being heard.
        AudioManager.TestPlayCallback = played.Add;
        try
        {
            StartTests.SettledHome(game);
            game.Do("press SettingsBtn");
            game.Frames(2);
            game.Do(SoundRow);
            Assert.False(AudioManager.Instance.SfxEnabled);
            played.Clear();
            game.Do("press ReduceMotionRowBtn");
            // Pressing the row would normally play an effect, so an empty list proves the switch
            // silenced it.
            Assert.Empty(played);

            game.Restart(HomeScene);
            StartTests.SettledHome(game);
            Assert.False(AudioManager.Instance.SfxEnabled);
            game.Do("press SettingsBtn");
            game.Frames(2);
            game.Do(SoundRow);
            Assert.True(AudioManager.Instance.SfxEnabled);
            played.Clear();
            game.Do("press ReduceMotionRowBtn");
            // Turning sound back on makes the same press play exactly one effect, "ui_open".
            Assert.Equal(new[] { "ui_open" }, played);
        }
        finally
        {
            AudioManager.TestPlayCallback = null;
        }
    }

    [Fact]
    public void TheFirstDreadmarchSongIsEarnedByClearingLevelTen()
    {
        using var server = new ServerStandIn();
        using var game = GameRun.OnHome();
        game.Do("press CtaButton");
        // Clears levels 1 through the song's unlock level in order: Next after each one, then Home
        // after the last.
        for (int level = 1; level <= MusicTrack.Dreadmarch01.UnlockLevel; level++)
        {
            LeagueTests.ClearBoard(game, level);
            game.Do(level < MusicTrack.Dreadmarch01.UnlockLevel ? "press PrimaryBtn" : "press HomeBtn");
        }
        LeagueTests.WaitFor<HomeScreen>(game);

        // The shop's Dreadmarch pack: its sheet reads the wallet and shows song 1 owned, song 2 still to earn.
        ShopPanel.Toggle(game.Tree.CurrentScene);
        game.Frames(2);
        var row = game.Find<ShopPanel>()!.FindChild("Pack_" + MusicPack.Dreadmarch.Id, true, false)!;
        row.GetNode<Button>("PackBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.NotNull(MusicPackSheet.Current);
        Assert.True(game.WaitUntil(() => MusicPackSheet.Owns(MusicTrack.Dreadmarch01)));
        Assert.False(MusicPackSheet.Owns(MusicTrack.Dreadmarch02));
        // While the pack still has an unowned song, its action reads the earn label rather than a
        // buy label.
        Assert.Equal(MusicPackSheet.EarnAction, MusicPackSheet.ActionText(MusicPack.Dreadmarch, MusicPackSheet.Owns, false));

        // From the next start, the song plays among the player's music.
        game.Restart(HomeScene);
        // A song earned through progress joins the playlist only when MusicPlayer is built on the
        // next start.
        Assert.Contains(MusicTrack.Dreadmarch01.Path, MusicPlayer.Instance.Playlist);
    }

    [Fact]
    public void BoughtTracksJoinAtTheirCatalogPlaceOnce()
    {
        using var game = new GameRun();
        var music = MusicPlayer.Instance;
        Assert.Equal(new[] { MusicTrack.MainTheme.Path, MusicTrack.MudwallKeep.Path }, music.Playlist);
        // Tracks are added out of catalog order, and Night is added twice; the result must follow
        // catalog order and hold Night only once.
        music.AddOwnedTrack(MusicTrack.Night);
        music.AddOwnedTrack(MusicTrack.Dreadmarch02);
        music.AddOwnedTrack(MusicTrack.Dreadmarch01);
        music.AddOwnedTrack(MusicTrack.Night);
        Assert.Equal(new[]
        {
            MusicTrack.MainTheme.Path, MusicTrack.MudwallKeep.Path, MusicTrack.Dreadmarch01.Path,
            MusicTrack.Dreadmarch02.Path, MusicTrack.Night.Path,
        }, music.Playlist);
    }

    [Fact]
    public void SkipsWrapAtBothEndsAndWithMusicOffMoveWithoutPlaying()
    {
        using var game = new GameRun();
        var music = MusicPlayer.Instance;
        var list = music.Playlist;
        // The run starts on the first track, so previous wraps to the last track and next then
        // wraps back to the first.
        music.SkipPrevious();
        Assert.Equal(list[^1], music.CurrentTrackPath);
        music.SkipNext();
        Assert.Equal(list[0], music.CurrentTrackPath);

        music.SetMusicEnabled(false);
        game.Frames(1);
        // With music off, skipping still moves the current track, but no player is created.
        music.SkipNext();
        game.Frames(1);
        Assert.Equal(list[1], music.CurrentTrackPath);
        Assert.Equal(0, Players(music));
        // PlayTrack does nothing while music is off, so the current track stays list[1].
        music.PlayTrack(list[0]);
        Assert.Equal(list[1], music.CurrentTrackPath);

        // Turning music back on creates one player, on the track that was skipped to while silent.
        music.SetMusicEnabled(true);
        Assert.Equal(1, Players(music));
        Assert.Equal(list[1], music.CurrentTrackPath);
    }

    [Fact]
    public void DucksFadeToSilenceAndTheLastReleaseRestoresTheExactLevel()
    {
        using var game = new GameRun();
        var music = MusicPlayer.Instance;
        music.SetMusicVolumeStep(2);
        Assert.True(game.FramesUntil(() => music.ActiveSteady, 120));
        float level = music.ActiveVolumeDb;
        // The test expects step 2 to map to two thirds of full linear volume: 20·log10(2/3) ≈
        // -3.52 dB, checked to three decimals.
        Assert.Equal(Mathf.LinearToDb(2f / 3f), level, 3);

        music.SetPreviewDucking(true);
        music.SetModalDucking(true);
        Assert.True(game.FramesUntil(() => music.ActiveVolumeDb <= -80f, 120));
        // Releasing one of the two ducks keeps the music at the -80 dB floor while the other duck
        // is still held.
        music.SetPreviewDucking(false);
        game.Frames(60);
        Assert.Equal(-80f, music.ActiveVolumeDb);
        music.SetModalDucking(false);
        Assert.True(game.FramesUntil(() => music.ActiveSteady, 120));
        // The last release fades back to exactly the level measured before ducking.
        Assert.Equal(level, music.ActiveVolumeDb);

        music.SetMusicVolumeStep(0);
        // Volume step 0 drops the music straight to the -80 dB floor.
        Assert.Equal(-80f, music.ActiveVolumeDb, 3);
    }
}
