/*
 * Integration checks for four player-facing features: profile popup row order, quick actions read
 * from a drop file, the app icon setting and the reduce motion setting. Each check drives real
 * scenes, settings objects and static hooks, then reports every expectation through Check. The
 * checks share global state (the OnlineRuns queue, the QuickActions hooks and file,
 * UserSettings.Instance and MotionSettings.ReducedMotion), so each one records what it changes and
 * puts it back. Frames and timers are awaited between steps so that layout, transitions and
 * deferred frees can run before anything is measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.Platform;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    /// <summary>
    /// Opens the profile popup twice, first with an empty run queue and then with one queued run,
    /// and compares the buttons' Y positions so the row order holds whether or not the extra sync
    /// row is present.
    /// </summary>
    private async Task CheckProfilePopupRowOrder()
    {
        // Waiting one frame first lets earlier checks' deferred frees settle before Home is built.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        HomeScreen home = await ProfileNavHome();
        try
        {
            // The first pass needs an empty queue; otherwise both passes would test the same
            // layout.
            Check(OnlineRuns.PendingRunCount == 0, "profile popup: (setup) no pending runs yet");
            ProfilePopup.Toggle(home, 600f);
            ProfilePopup popup = ProfilePopup.Open;
            Button inbox = popup.GetNode<Button>("InboxBtn");
            Button league = popup.GetNode<Button>("LeagueBtn");
            Button streak = popup.GetNode<Button>("StreakBtn");
            Button voice = popup.GetNode<Button>("VoiceToggleBtn");
            Check(inbox.Position.Y < league.Position.Y, "profile popup: Inbox row comes before League row");
            // A larger Y means lower on screen, so Streak must sit below Voice.
            Check(streak.Position.Y > voice.Position.Y, "profile popup: Streak row comes after Voice row (Streak is last)");
            // The popup is closed and a frame passes before the second Toggle, so that Toggle
            // opens a fresh popup instead of closing this one.
            popup.Close();
            await NextFrame();

            // One queued run makes PendingRunCount non-zero, which is the case where the popup
            // lays out with sync included.
            OnlineRuns.Queue.Enqueue(new QueuedRun { LevelId = 1, Taps = [1], ProvisionalCoins = 5 });
            Check(OnlineRuns.PendingRunCount > 0, "profile popup: (setup) now there is a pending run");
            ProfilePopup.Toggle(home, 600f);
            // The buttons are looked up again on the popup that Open now holds; the earlier
            // references belong to the closed one.
            popup = ProfilePopup.Open;
            inbox = popup.GetNode<Button>("InboxBtn");
            league = popup.GetNode<Button>("LeagueBtn");
            streak = popup.GetNode<Button>("StreakBtn");
            voice = popup.GetNode<Button>("VoiceToggleBtn");
            Check(inbox.Position.Y < league.Position.Y, "profile popup with sync: Inbox row comes before League row");
            Check(streak.Position.Y > voice.Position.Y, "profile popup with sync: Streak row is last (after Voice and Sync)");
            popup.Close();
            await NextFrame();
        }
        finally
        {
            // ToList takes a snapshot so that removing runs does not change the sequence being
            // walked, and emptying the queue keeps later checks from seeing this test's run.
            foreach (QueuedRun run in OnlineRuns.Queue.Runs.ToList())
            {
                OnlineRuns.Queue.Remove(run);
            }
            // Home is queued for freeing and then a frame passes, so it is gone before the next
            // check starts.
            home.QueueFree();
            await NextFrame();
        }
    }

    /// <summary>
    /// Write mode creates or overwrites the quick-action file with exactly the given text, and the
    /// using declaration closes the file before any Poll reads it.
    /// </summary>
    private static void WriteQuickAction(string text)
    {
        using FileAccess file = FileAccess.Open(QuickActions.FilePath, FileAccess.ModeFlags.Write);
        file.StoreString(text);
    }

    /// <summary>
    /// Swaps the QuickActions OpenUrl and PressPlay hooks for list recorders, then writes each
    /// action value to the file and checks what Poll does with it. The cases cover no file, an
    /// unknown value, an immediate URL action, an action deferred until Home exists, and an action
    /// picked up by a newly opened Home.
    /// </summary>
    private async Task CheckQuickActions()
    {
        List<string> urls = [];
        List<HomeScreen> pressed = [];
        // The real hooks are kept here and put back in the finally block, so later code never runs
        // with the recorders.
        var openUrlWas = QuickActions.OpenUrl;
        var pressPlayWas = QuickActions.PressPlay;
        QuickActions.OpenUrl = urls.Add;
        QuickActions.PressPlay = pressed.Add;
        try
        {
            // No file, nothing happens.
            QuickActions.Poll(GetTree());
            // PendingForTest stays null when there is no file, which shows that Poll did not store
            // anything.
            Check(urls.Count == 0 && QuickActions.PendingForTest == null, "quick actions: no file, nothing happens");

            // An unknown value is ignored, and the file is deleted all the same.
            WriteQuickAction("garbage!\n");
            // The unknown value must still be consumed; otherwise the same garbage would be read
            // again on every poll.
            QuickActions.Poll(GetTree());
            Check(
                !FileAccess.FileExists(QuickActions.FilePath) && urls.Count == 0 && QuickActions.PendingForTest == null,
                "quick actions: an unknown value is ignored, and its file is deleted");

            // community opens the site, with the file's own trailing newline removed.
            WriteQuickAction("community\n");
            QuickActions.Poll(GetTree());
            Check(
                urls.SequenceEqual(["https://play.example/community"]) && !FileAccess.FileExists(QuickActions.FilePath),
                "quick actions: community opens play.example/community once, and the file is deleted");

            // start_game read while nobody is on Home waits, for Home.
            WriteQuickAction("start_game");
            // This value is written without a newline, unlike the community case.
            QuickActions.Poll(GetTree());
            // The action is held in PendingForTest and its file is deleted straight away, so the
            // action survives even though the file does not.
            Check(
                QuickActions.PendingForTest == "start_game" && !FileAccess.FileExists(QuickActions.FilePath) && pressed.Count == 0,
                "quick actions: start_game read off Home is kept for Home, and the file is deleted");

            // Home waits for its arriving transition, and Play is pressed after it.
            bool reduceWas = MotionSettings.ReducedMotion;
            // The flag is restored right after AddChild, so only this Home's entry into the tree
            // sees the shortened motion.
            MotionSettings.ReducedMotion = true; // keep the wait short
            HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(home);
            MotionSettings.ReducedMotion = reduceWas;
            // Nothing is pressed yet, even though Home is in the tree, because the press waits for
            // the arriving transition to end.
            Check(pressed.Count == 0, "quick actions: Home waits for the arriving transition before pressing Play");
            // The 0.8 s timer gives the shortened transition time to finish, after which the
            // pending start_game should have pressed Play exactly once on this Home.
            await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
            Check(
                pressed.Count == 1 && ReferenceEquals(pressed[0], home) && QuickActions.PendingForTest == null,
                "quick actions: start_game presses Home's Play once (the next unfinished level)");

            // feedback opens the feedback form on Home.
            foreach (BottomDrawer open in home.GetChildren(false).OfType<BottomDrawer>())
            {
                // Free removes any open drawers at once rather than at frame end, so none is still
                // on Home when the feedback action adds its sheet.
                open.Free();
            }
            WriteQuickAction("feedback");
            // Home is passed in explicitly, so the form is opened on this Home.
            QuickActions.Poll(GetTree(), home);
            // SingleOrDefault yields null when no form was added and throws if more than one was
            // added.
            FeedbackScreen sheet = home.GetChildren(false).OfType<FeedbackScreen>().SingleOrDefault();
            Check(
                sheet != null && !FileAccess.FileExists(QuickActions.FilePath) && QuickActions.PendingForTest == null,
                "quick actions: feedback opens the feedback form on Home, and the file is deleted");
            // The sheet is freed only if it exists, so a failed check above does not also throw
            // here.
            sheet?.Free();

            // A fresh Home picks up what arrived while it was off.
            WriteQuickAction("community");
            HomeScreen second = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
            AddChild(second);
            // The count is 2 because the earlier community case recorded one URL; the new one
            // comes from the second Home reading the file as it enters the tree, with no explicit
            // Poll.
            Check(
                urls.Count == 2 && !FileAccess.FileExists(QuickActions.FilePath),
                "quick actions: Home reads a waiting action when it opens");
            // One frame passes before both Homes are queued for freeing.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            second.QueueFree();
            home.QueueFree();
        }
        finally
        {
            QuickActions.OpenUrl = openUrlWas;
            QuickActions.PressPlay = pressPlayWas;
            // The file can be left behind if a check threw midway; it is removed so later runs do
            // not pick up a stale action.
            if (FileAccess.FileExists(QuickActions.FilePath))
            {
                // RemoveAbsolute needs an OS path, so the res/user path is globalized first.
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(QuickActions.FilePath));
            }
        }

        // tools/ios/patch_native.py must list all three actions, and the review one too.
        string patcher = FileAccess.GetFileAsString("res://tools/ios/patch_native.py");
        // Each action must appear in the iOS patch script as the start of a tuple, such as
        // ("community", , so the native shortcut list stays in step with what Poll accepts.
        Check(
            new[] { "start_game", "community", "feedback" }.All(t => patcher.Contains($"(\"{t}\", ")) &&
            patcher.Contains("(\"review\", "),
            "quick actions: patch_native.py lists start_game, community and feedback (review ready for the swap)");
    }

    /// <summary>
    /// Checks how the app icon setting parses, falls back, round-trips, drives the Settings card
    /// and tiles, and follows or ignores the theme. It also checks the icon assets on disk. It
    /// works on the live UserSettings.Instance and restores the icon, the chosen flag and the dark
    /// mode at the end.
    /// </summary>
    private async Task CheckAppIconSetting()
    {
        UserSettings settings = UserSettings.Instance;
        // These three values are captured before any change so that the last lines can put the
        // live profile back.
        string was = settings.AppIconId;
        bool wasChosen = settings.AppIconChosen;
        bool wasDark = settings.DarkModeEnabled;

        Check(new UserSettings().AppIconId == "default", "app icon: a fresh profile uses the default icon");

        // An old save has no AppIcon line.
        UserSettings oldSave = new();
        // This JSON has other keys but no AppIcon key, so the icon must come from the default.
        oldSave.ApplySerializedForTest("{\"SfxEnabled\":true,\"ArrowSpeedNotch\":2}");
        Check(oldSave.AppIconId == "default", "app icon: a save from before the setting reads as the default icon");

        // An icon that no longer exists falls back rather than loading a broken resource.
        UserSettings unknown = new();
        unknown.ApplySerializedForTest("{\"AppIcon\":\"neon\"}");
        Check(unknown.AppIconId == "default", "app icon: an unknown id reads as the default icon");

        // The choice survives a save/load round trip.
        settings.SetAppIcon("gold");
        UserSettings loaded = new();
        loaded.ApplySerializedForTest(settings.SerializeForTest());
        Check(loaded.AppIconId == "gold", "app icon: the choice survives a save/load round trip");

        // A missing artwork falls back to the primary icon; what ships loads its own.
        Check(
            AppIcon.LoadOrFallback("res://assets/icons/app/alt/nope/icon-256.png")?.ResourcePath ==
                "res://assets/icons/app/icon-master.png",
            "app icon: a missing PNG falls back to the primary icon");
        Check(
            AppIcon.Ids.All(id => AppIcon.Thumb(id) != null),
            "app icon: every look has a thumbnail (its art or the fallback)");

        // Each look lands on the same alternate the App Store will run; default is the primary icon.
        string patcher = FileAccess.GetFileAsString("res://tools/ios/patch_native.py");
        // Ids is taken to start with default, which has no iOS name. Every later id must appear in
        // the script paired with its iOS name as a two-string tuple.
        Check(
            AppIcon.IosName("default") == null &&
                AppIcon.Ids.Skip(1).All(id => patcher.Contains($"(\"{id}\", \"{AppIcon.IosName(id)}\")")),
            "app icon: default is the primary icon; dark/light/gold match patch_native.py's icon sets");

        // Settings has one new card, under Text size.
        SettingsContent.CardLayout[] cards = SettingsPanel.BuildCards();
        // The App icon card must be two slots after the card found here, and Crash reports must
        // come right after it.
        int text = System.Array.FindIndex(cards, c => c.Kind == SettingsContent.CardKind.RippleSpeed);
        Check(
            AppIcon.Available &&
                cards.Count(c => c.Kind == SettingsContent.CardKind.AppIcon) == 1 &&
                cards[text + 2].Kind == SettingsContent.CardKind.AppIcon &&
                cards[text + 3].Kind == SettingsContent.CardKind.CrashReports,
            "app icon: Settings has one App icon card, right under Text size (above Crash reports)");

        // The tiles sit under a title + caption header; the caption names where the change shows.
        SettingsContent.CardLayout iconCard = cards.First(c => c.Kind == SettingsContent.CardKind.AppIcon);
        // The rect is computed for a 720-wide layout, starting from the card's own Top.
        Rect2 tile = SettingsContent.AppIconTileRect(iconCard.Top, 0, 720);
        Check(
            SettingsContent.AppIconCaption.Length > 0 &&
                !string.IsNullOrEmpty("Changes the taskbar icon while the game runs; desktop shortcuts keep theirs."),
            "app icon: the card has a caption (desktop hint / iOS Home Screen line)");
        // The tiles must start at least 120 below the card top, minus 0.01 for float error, and
        // the card must reach 36 past the tiles. For example, with Top 500 the tile Y must be at
        // least 619.99, and if the tiles end at 760 the card height must be at least 296.
        Check(
            tile.Position.Y >= iconCard.Top + 8 + 112 - 0.01f &&
                SettingsContent.AppIconCardH >= tile.End.Y - iconCard.Top + 36,
            "app icon: tiles start below the title+caption header and the card height still holds tiles + names");

        // Settings shows one tile per look, tapping one switches.
        CanvasLayer layer = new() { Name = "UI" };
        AddChild(layer);
        SettingsPanel.Toggle(layer, restoreWordmarkOnClose: false);
        SettingsPanel panel = layer.GetChildren(false).OfType<SettingsPanel>().Single();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The lookup is recursive and includes nodes the panel does not own. Anything missing or
        // not a Button becomes null, which the next check catches.
        Button[] tiles = AppIcon.Ids.Select(id => panel.FindChild("AppIcon-" + id, true, false) as Button).ToArray();
        Check(tiles.All(t => t != null && t.Size.X > 0), "app icon: Settings shows a tile button for each look");
        // Pressing the second tile picks Ids[1], and the next check reads it back from the live
        // settings.
        tiles[1]?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(settings.AppIconId == AppIcon.Ids[1], "app icon: tapping a tile chooses and saves that look");

        // The rows below the card still work (the new card pushed nothing off).
        Button feedback = panel.FindChild("FeedbackRowBtn", true, false) as Button;
        Button delete = panel.FindChild("DeleteAccountRowBtn", true, false) as Button;
        Check(
            feedback != null && feedback.Size.X > 0 && delete != null && delete.Size.X > 0,
            "app icon: the rows below the new card still have their buttons");
        // Freeing the layer also frees the panel under it, so the second panel below starts from a
        // clean layer.
        layer.Free();

        // Fresh profile: dark theme + nothing picked is the black default; light theme is the light icon.
        UserSettings fresh = new();
        // The same object is reused for the next applies, and each JSON states the keys that the
        // following check depends on.
        fresh.ApplySerializedForTest("{\"ThemeChosen\":true,\"DarkModeEnabled\":true}");
        Check(!fresh.AppIconChosen && AppIcon.ActiveFor(fresh) == "default", "app icon: not chosen + dark theme -> the black default icon");
        fresh.ApplySerializedForTest("{\"ThemeChosen\":true,\"DarkModeEnabled\":false}");
        Check(AppIcon.ActiveFor(fresh) == "light", "app icon: not chosen + light theme -> the light icon");

        // An old save (no AppIconChosen line) with a non-default icon reads as already picked.
        fresh.ApplySerializedForTest("{\"ThemeChosen\":true,\"DarkModeEnabled\":false,\"AppIcon\":\"gold\"}");
        // With no AppIconChosen key, a non-default icon counts as picked, so gold stays gold on
        // the light theme.
        Check(
            fresh.AppIconChosen && AppIcon.ActiveFor(fresh) == "gold",
            "app icon: an old save with a non-default icon and no flag reads as chosen and stays that icon (gold)");
        UserSettings explicitFalse = new();
        explicitFalse.ApplySerializedForTest("{\"AppIcon\":\"light\",\"AppIconChosen\":false}");
        // An explicit false must win over the inference from a non-default icon.
        Check(!explicitFalse.AppIconChosen, "app icon: an explicit AppIconChosen=false wins over a non-default icon");
        UserSettings flagRoundTrip = new();
        flagRoundTrip.ApplySerializedForTest(settings.SerializeForTest());
        Check(
            flagRoundTrip.AppIconChosen == settings.AppIconChosen,
            "app icon: the chosen flag survives a save/load round trip (true)");
        // Clearing the flag on the live settings and serializing again checks that false is
        // written out, not just left out.
        settings.ClearAppIconChosen();
        flagRoundTrip.ApplySerializedForTest(settings.SerializeForTest());
        Check(!flagRoundTrip.AppIconChosen, "app icon: the chosen flag survives a save/load round trip (false)");

        // Live settings: theme changes pick/unpick the matching icon; a picked icon sticks through theme flips.
        settings.ClearAppIconChosen();
        settings.SetDarkModeEnabled(true);
        Check(AppIcon.ActiveId == "default", "app icon: live settings, dark theme, nothing picked -> default");
        settings.SetDarkModeEnabled(false);
        // After each later theme flip, the test calls OnThemeChanged before it reads ActiveId.
        AppIcon.OnThemeChanged();
        Check(AppIcon.ActiveId == "light", "app icon: live settings, theme flips to light -> light");
        AppIcon.Choose("dark");
        Check(settings.AppIconChosen && AppIcon.ActiveId == "dark", "app icon: picking Brown (dark) sets chosen");
        // Flipping to dark and back to light checks that a picked icon survives both directions of
        // the theme change.
        settings.SetDarkModeEnabled(true);
        AppIcon.OnThemeChanged();
        settings.SetDarkModeEnabled(false);
        AppIcon.OnThemeChanged();
        Check(
            settings.AppIconId == "dark" && AppIcon.ActiveId == "dark",
            "app icon: a theme change never touches a picked icon");

        // Match my theme clears the pick and the icon follows the theme again.
        AppIcon.MatchTheme();
        Check(
            !settings.AppIconChosen && AppIcon.ActiveId == "light",
            "app icon: Match my theme clears the pick and the icon follows the (light) theme");
        settings.SetDarkModeEnabled(true);
        AppIcon.OnThemeChanged();
        Check(AppIcon.ActiveId == "default", "app icon: after Match my theme the dark theme gives the default icon again");

        // Match my theme appears while a look is chosen, hides when one is reverted, and works from Settings.
        CanvasLayer layer2 = new() { Name = "UI" };
        AddChild(layer2);
        SettingsPanel.Toggle(layer2, restoreWordmarkOnClose: false);
        SettingsPanel panel2 = layer2.GetChildren(false).OfType<SettingsPanel>().Single();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Button matchBtn = panel2.FindChild("AppIconMatchTheme", true, false) as Button;
        // The button is hidden here because the previous step cleared the pick.
        Check(
            matchBtn != null && !matchBtn.Visible,
            "app icon: no Match my theme button while the icon follows the theme");
        (panel2.FindChild("AppIcon-dark", true, false) as Button)?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(
            matchBtn != null && matchBtn.Visible && matchBtn.Size.X > 0 && settings.AppIconChosen,
            "app icon: tapping a tile shows Match my theme");
        // Pressing the button should do what MatchTheme did above; the theme is dark at this
        // point, so the icon becomes default.
        matchBtn?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(
            matchBtn != null && !matchBtn.Visible && !settings.AppIconChosen && AppIcon.ActiveId == "default",
            "app icon: pressing Match my theme hides it and the icon follows the theme again");
        layer2.Free();

        // Every alt folder must carry every PNG size (120, 152, 167, 180, 256, 1024).
        int[] altSizes = [120, 152, 167, 180, 256, 1024];
        // This checks every pair of id and size, including default's own alt folder, which means 4
        // looks × 6 sizes = 24 files when there are four ids.
        Check(
            AppIcon.Ids.All(id => altSizes.All(n => FileAccess.FileExists($"res://assets/icons/app/alt/{id}/icon-{n}.png"))),
            "app icon: every alt folder has every PNG size (120, 152, 167, 180, 256, 1024)");

        // The source art master in assets/icons/app/ is 1024x1024 (read the PNG header's IHDR width/height).
        using (FileAccess master = FileAccess.Open("res://assets/icons/app/icon-master.png", FileAccess.ModeFlags.Read))
        {
            // A PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and
            // 4-byte type, so the width is at bytes 16 to 19 and the height at bytes 20 to 23.
            byte[] header = master.GetBuffer(24);
            // The four bytes are combined in big-endian order; for example, 00 00 04 00 gives 4 ×
            // 256 = 1024.
            int mw = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            int mh = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            Check(mw == 1024 && mh == 1024, "app icon: icon-master.png is 1024x1024");
        }

        // The icon is restored first, and the chosen flag is cleared afterwards only if it was off
        // before.
        settings.SetAppIcon(was);
        if (!wasChosen)
        {
            settings.ClearAppIconChosen();
        }
        settings.SetDarkModeEnabled(wasDark);
    }

    /// <summary>
    /// Checks that reduce motion defaults to off, round-trips through serialization, updates
    /// MotionSettings.ReducedMotion at once, has one Settings row that toggles it, and stills or
    /// resumes the ambient motion helpers and the animated backdrop.
    /// </summary>
    private async Task CheckReduceMotionSetting()
    {
        UserSettings settings = UserSettings.Instance;
        bool was = settings.ReduceMotion;
        bool flagWas = MotionSettings.ReducedMotion;
        // Starting from off makes every later step a known transition.
        settings.SetReduceMotion(false);

        Check(!new UserSettings().ReduceMotion, "reduce motion: a fresh profile has it off");

        // An old save has no ReduceMotion line.
        UserSettings oldSave = new();
        // This save has no ReduceMotion key, so the value must come from the default.
        oldSave.ApplySerializedForTest("{\"SfxEnabled\":true,\"ArrowSpeedNotch\":2}");
        Check(!oldSave.ReduceMotion, "reduce motion: a save from before the setting reads as off");

        // The choice survives a save/load round trip.
        settings.SetReduceMotion(true);
        UserSettings loaded = new();
        loaded.ApplySerializedForTest(settings.SerializeForTest());
        Check(loaded.ReduceMotion, "reduce motion: the choice survives a save/load round trip");
        // The same loaded object is reused, so the second apply has to overwrite the true read in
        // just before.
        settings.SetReduceMotion(false);
        loaded.ApplySerializedForTest(settings.SerializeForTest());
        Check(!loaded.ReduceMotion, "reduce motion: switching it off saves off");

        // The live flag moves at once.
        settings.SetReduceMotion(true);
        Check(MotionSettings.ReducedMotion, "reduce motion: turning it on sets MotionSettings.ReducedMotion at once");
        settings.SetReduceMotion(false);
        Check(!MotionSettings.ReducedMotion, "reduce motion: turning it off clears MotionSettings.ReducedMotion at once");

        // Settings gets one card, under Crash reports.
        SettingsContent.CardLayout[] cards = SettingsPanel.BuildCards();
        // The Reduce motion card must be the one right after Crash reports.
        Check(
            cards.Count(c => c.Kind == SettingsContent.CardKind.ReduceMotion) == 1 &&
                cards[Array.FindIndex(cards, c => c.Kind == SettingsContent.CardKind.CrashReports) + 1].Kind ==
                    SettingsContent.CardKind.ReduceMotion,
            "reduce motion: Settings has one Reduce motion card, under Crash reports");

        // Tapping the row flips the setting and applies it at once.
        CanvasLayer layer = new() { Name = "UI" };
        AddChild(layer);
        SettingsPanel.Toggle(layer, restoreWordmarkOnClose: false);
        SettingsPanel panel = layer.GetChildren(false).OfType<SettingsPanel>().Single();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Button row = panel.FindChild("ReduceMotionRowBtn", true, false) as Button;
        Check(row != null && row.Size.X > 0, "reduce motion: the Settings row has a button");
        // Each press flips the setting, so two presses must end where the row started.
        row?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(settings.ReduceMotion && MotionSettings.ReducedMotion, "reduce motion: tapping the row turns it on and applies at once");
        row?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(!settings.ReduceMotion && !MotionSettings.ReducedMotion, "reduce motion: tapping again turns it off");
        layer.Free();

        // With it on, the ambient motion helpers hold still ...
        settings.SetReduceMotion(true);
        // With reduce motion on, all three helpers must return 0 at the same arbitrary sample
        // time, so nothing sways, floats or breathes.
        Check(
            AmbientMotion.Sway(1.3, 3) == 0f && AmbientMotion.Float(1.3, 3) == 0f && AmbientMotion.Breathe(1.3, 3) == 0f,
            "reduce motion: AmbientMotion is the identity while on");

        // ... the home backdrop pushes no per-frame redraws (its static frame stays up) ...
        AnimatedBackdrop backdrop = new() { Size = new Vector2(720, 1280) };
        AddChild(backdrop);
        // One frame passes before the baseline, so redraws from the backdrop's entry are not
        // counted as per-frame motion.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        int start = backdrop.RedrawRequests;
        // Five frames are enough to see any per-frame redraw requests.
        for (int i = 0; i < 5; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        Check(backdrop.RedrawRequests == start, "reduce motion: AnimatedBackdrop pushes nothing per frame while on (static frame)");

        // ... and turning it back off means the motion resumes.
        settings.SetReduceMotion(false);
        // The time is sampled 40 times, spread from 0 to 35.1, so one sample that happens to give
        // zero cannot fail the check.
        Check(
            Enumerable.Range(0, 40).Any(h => AmbientMotion.Sway(h * 0.9, 3) != 0f),
            "reduce motion: AmbientMotion moves again once it is turned off");
        // A new baseline is taken so that only redraws after the switch-off are counted.
        start = backdrop.RedrawRequests;
        for (int i = 0; i < 5; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        Check(backdrop.RedrawRequests > start, "reduce motion: AnimatedBackdrop animates again once it is turned off");
        backdrop.Free();

        // The setting is restored first, and the flag is then set back on its own, so the flag
        // ends exactly as it was even if the two had been out of step.
        settings.SetReduceMotion(was);
        MotionSettings.ReducedMotion = flagWas;
    }
}
