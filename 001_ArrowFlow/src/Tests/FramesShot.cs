/*
 * Captures PNG screenshots of the avatar-frame cosmetics: first a hand-drawn grid of every frame,
 * then the Frame tab, the unlock toast and the league rows. Run reads an optional out= argument,
 * fixes a portrait window and makes two passes, dark palette then light. Each shot resets or edits
 * the shared Progress, Cosmetics and UserSettings singletons, adds a screen, waits on a timer,
 * saves the viewport and frees the screen. State carries over between shots, so their order
 * matters. After both passes the process quits with code 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// HELD visual evidence for the Frames layout pass.
/// Run with:
///   godot --path prototypes/godot-spike res://tests/FramesShot.tscn
///
/// Output: the `out=` user argument, else the default dev-shots folder.
public partial class FramesShot : Node
{
    /// <summary>
    /// LiveJson indexes Scores by each name's position, so both arrays must keep the same length;
    /// index 1 is the self row.
    /// </summary>
    static readonly string[] Names =
        { "SunnyOtter5034", "Not Now Mom", "BRAVE-TURD", "Pounder", "Zed", "MapleFox", "Nova" };
    static readonly int[] Scores = { 350, 320, 100, 70, 60, 55, 40 };

    /// <summary>
    /// Users payload served by the stubbed user lookup in shot 07. Each avatar_url holds an avatar
    /// id with an optional frame after a pipe; one entry has no frame, one is empty, and the self
    /// name has no entry.
    /// </summary>
    const string UsersJson =
        "{\"users\":[{\"username\":\"SunnyOtter5034\",\"avatar_url\":\"avatar:03|frame:orbit\"},"
        + "{\"username\":\"BRAVE-TURD\",\"avatar_url\":\"avatar:08|frame:neon\"},"
        + "{\"username\":\"Zed\",\"avatar_url\":\"avatar:11|frame:halving\"},"
        + "{\"username\":\"MapleFox\",\"avatar_url\":\"avatar:06\"},"
        + "{\"username\":\"Nova\",\"avatar_url\":\"avatar:01|frame:orbit\"},"
        + "{\"username\":\"Pounder\",\"avatar_url\":\"\"}]}";

    /// <summary>
    /// Ranks and scores are written as JSON strings and is_self is true only at index 1, which
    /// "own" repeats. cycle_end is five days from now in Unix seconds.
    /// </summary>
    static string LiveJson()
    {
        // For i = 0 this yields rank "1", SunnyOtter5034, score "350", is_self false.
        var records = string.Join(",", Names.Select((n, i) =>
            $"{{\"rank\":\"{i + 1}\",\"username\":\"{n}\",\"score\":\"{Scores[i]}\","
            + $"\"is_self\":{(i == 1 ? "true" : "false")}}}"));
        return $"{{\"tier\":\"bronze\",\"cycle_end\":{DateTimeOffset.UtcNow.AddDays(5).ToUnixTimeSeconds()},"
            + $"\"records\":[{records}],"
            + $"\"own\":{{\"rank\":\"2\",\"username\":\"Not Now Mom\",\"score\":\"320\",\"is_self\":true}},"
            + $"\"prizes\":{{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}}}";
    }

    /// The frame grid with worn faces, drawn by the real
    /// AvatarFrames/AvatarArt runtime path.
    private partial class ContactSheet : Control
    {
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
            DrawRect(new Rect2(24, 24, Size.X - 48, Size.Y - 48), RouteStyle.PanelCream);
            // Each row draws the worn face at these four sizes and then one locked tile.
            float[] sizes = { 128, 60, 44, 32 };
            // Frame ids 1 to 11 are drawn; each one gets a 250 px band, so row 11 starts at y = 60
            // + 10 * 250 = 2560. The grid is scaled down so all rows end above the Home button label.
            float gridScale = (800f - 2 * UiType.Body) / (60 + 11 * 250);
            DrawSetTransform(Vector2.Zero, 0, Vector2.One * gridScale);
            for (int i = 1; i < 12; i++)
            {
                // These are unscaled coordinates: row 1 sits at y = 60 and row 2 at y = 310,
                // before gridScale is applied.
                float y = 60 + (i - 1) * 250;
                DrawString(UiType.SemiBold, new Vector2(40, y - 10),
                    AvatarFrames.Name(i), HorizontalAlignment.Left, -1, UiType.Body,
                    RouteStyle.TextDark);
                float x = 60;
                foreach (float s in sizes)
                {
                    // Centres each size in a 128 px band: for s = 60 the top is y + 30 + 34 + 20 =
                    // y + 84.
                    var rect = new Rect2(x + s * 0.3f, y + 30 + (128 - s) / 2f + 20, s, s);
                    AvatarArt.DrawFramed(this, 1, i, rect);
                    // For s = 128, x moves from 60 to 60 + 204.8 + 20 = 284.8.
                    x += s * 1.6f + 20;
                }
                // The locked tile.
                var lockRect = new Rect2(x + 40, y + 50, 100, 100);
                AvatarArt.DrawFramed(this, 0, i, lockRect);
            }
            // Restores an identity transform so the Home label and avatar use unscaled pixel
            // positions.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            DrawString(UiType.SemiBold, new Vector2(40, 800),
                "Home button: frame worn, dot on",
                HorizontalAlignment.Left, -1, UiType.Body, RouteStyle.TextDark);
            // Shows the Home button state that Run sets up just before this sheet is added.
            ProfileAvatar.Draw(this, new Vector2(80, 860), 18);
        }
    }

    /// <summary>
    /// _Ready returns at once; Run then drives every shot through its awaits across later frames.
    /// </summary>
    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        // Splits only on the first '=', so values may contain '='; arguments without '=' are
        // dropped, and a repeated key makes ToDictionary throw.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        string outDir = args.GetValueOrDefault("out",
            "C:/Users/qa-shooter/Dropbox/ArrowFlow-dev-shots/avatar-frames");
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        // The half-second wait lets the window resize take effect before the first capture.
        DisplayServer.WindowSetSize(new Vector2I(540, 960));
        await Wait(0.5);

        var settings = UserSettings.Instance;
        // Motion stays on so animated frames render as they do in play.
        MotionSettings.ReducedMotion = false;

        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";

            // 00 Contact sheet — every frame worn on the owned avatar, on
            // cream; then the Home button with frame AND dot.
            Progress.Instance.ResetProgress();
            // Clears server-owned items, so unlocks in this shot come only from reported plays.
            Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
            settings.ApplySerializedForTest("{\"AvatarId\":1}");
            settings.SetAvatar(1);
            Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
            settings.SetFrame(1);
            settings.TryMarkFrameAnnounced(1);
            var sheet = new ContactSheet();
            sheet.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            AddChild(sheet);
            // Each timed wait gives the new node time to lay out and draw before the viewport is
            // read.
            await Wait(0.4);
            Save(outDir, $"00_contact_sheet_{theme}");
            sheet.QueueFree();

            // 01-03 The Frame tab with Orbit chosen, then the Neon and
            // Halving tiles tapped.
            Progress.Instance.ResetProgress();
            settings.ApplySerializedForTest("{\"AvatarId\":1}");
            await Wait(0.1);
            Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
            settings.SetAvatar(5);
            settings.SetFrame(1);
            // StartTab is set before AddChild, so the screen opens on the Frame tab when it enters
            // the tree.
            var screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
            AddChild(screen);
            await Wait(0.6);
            Save(outDir, $"01_frame_tab_orbit_chosen_{theme}");
            // Tiles are found by the name FrameTile plus a two-digit id; emitting Pressed acts as
            // a tap, and the 0.9 s wait lets the preview settle.
            screen.GetNode<Button>("FrameTile03").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.9);
            Save(outDir, $"02_frame_tab_neon_locked_preview_{theme}");
            screen.GetNode<Button>("FrameTile02").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.9);
            Save(outDir, $"03_frame_tab_halving_locked_preview_{theme}");
            screen.QueueFree();

            // 04 Orbit tapped while still locked, at 34 plays.
            await Wait(0.1);
            // The short wait above lets the freed screen leave the tree before the state is reset.
            Progress.Instance.ResetProgress();
            Progress.Instance.ReportCompletion(34, 3, RunMode.Softcore);
            settings.ApplySerializedForTest("{\"AvatarId\":5}");
            screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
            AddChild(screen);
            await Wait(0.4);
            screen.GetNode<Button>("FrameTile01").EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(0.9);
            Save(outDir, $"04_frame_tab_orbit_locked_progress_{theme}");
            screen.QueueFree();

            // 05 All unlocked, Neon worn.
            await Wait(0.1);
            // There is no ResetProgress here, so this completion is added to the state left by
            // shot 04.
            Progress.Instance.ReportCompletion(50, 3, RunMode.Softcore);
            Cosmetics.Instance.ApplyServerOwned(new[]
                { new Cosmetics.ServerOwnedItem("skin", "neon-pink", 0, 0) });
            // Together with the owned skin above, this is the extra state this shot sets for its
            // all-unlocked view.
            settings.SetTopMiner(true);
            settings.SetFrame(3);
            screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
            AddChild(screen);
            await Wait(0.9);
            Save(outDir, $"05_frame_tab_all_unlocked_neon_{theme}");
            screen.QueueFree();

            // 06 The unlock toast.
            await Wait(0.1);
            settings.ApplySerializedForTest("{\"AvatarId\":5}");
            // Runs against the unlock state left by shot 05; ResetForTest then clears the toast so
            // it does not carry into the league shot.
            AvatarFrames.AnnounceNewlyUnlocked();
            await Wait(0.6);
            Save(outDir, $"06_unlock_toast_{theme}");
            InfoToast.ResetForTest();

            // 07 League rows: faces wear their frames.
            settings.ApplySerializedForTest("{\"AvatarId\":4}");
            settings.SetFrame(1);
            // The stub calls done synchronously with a success response and returns true; it is
            // cleared after the shot so later work uses the real lookup.
            NetworkService.GetUsersForTest =
                (_, done) => { done(new NakamaResponse(NakamaFailure.None, UsersJson)); return true; };
            var league = new LeagueScreen();
            AddChild(league);
            await Wait(0.3);
            // Injection waits until the screen has been in the tree for 0.3 s.
            league.InjectForTest(LiveLeague.Parse(LiveJson()));
            await Wait(0.6);
            Save(outDir, $"07_league_rows_frames_{theme}");
            NetworkService.GetUsersForTest = null;
            league.QueueFree();
            await Wait(0.1);
        }

        GD.Print($"FRAMES SHOTS SAVED to {outDir}");
        GetTree().Quit(0);
    }

    /// <summary>
    /// A timer made with processAlways true still fires while the tree is paused.
    /// </summary>
    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds, true, false), SceneTreeTimer.SignalName.Timeout);

    /// <summary>
    /// Reads whatever the viewport last rendered; a file with the same name is overwritten.
    /// </summary>
    private void Save(string dir, string name) =>
        GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
}
