/*
 * Captures the edit-profile flow as numbered PNGs with a light_ or dark_ prefix. _Ready parses
 * arguments, sets the palette, and hands the folder and prefix to a Director node on the window
 * root. Director first draws a ContactSheet of the avatar art at four sizes. It then loads the
 * home scene, opens the profile popup and its edit screen, and presses controls in turn, saving a
 * shot after each wait until it quits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Screenshots the Edit Profile screen: {light|dark}_&lt;name&gt;.png to user://shots/edit-profile.
///
/// godot --path ArrowFlow res://tests/EditProfileShot.tscn -- theme=light|dark [out=DIR]
/// </summary>
public partial class EditProfileShot : Node
{
    public override void _Ready()
    {
        Dictionary<string, string> a = OS.GetCmdlineUserArgs()
            .Select(s => s.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        bool dark = a.GetValueOrDefault("theme") == "dark";
        string outDir = a.GetValueOrDefault("out", ProjectSettings.GlobalizePath("user://shots/edit-profile"));
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        RouteStyle.ApplyPalette(dark);
        var director = new Director { OutDir = outDir, Prefix = dark ? "dark_" : "light_" };
        // The add is deferred because the root is still setting up its children while _Ready runs.
        // Placing the Director under the root rather than in the current scene keeps it alive when
        // ChangeSceneToFile later frees that scene.
        GetTree().Root.CallDeferred(Node.MethodName.AddChild, director);
    }

    private partial class Director : Node
    {
        public string OutDir = "";
        public string Prefix = "";

        public override void _Ready() => Run();

        private async Task Frames(int n)
        {
            for (int i = 0; i < n; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        private void Save(string name)
        {
            // The prefix sits directly before the name, so "dark_" and
            // "01_edit_profile_default.png" give "OUT/dark_01_edit_profile_default.png".
            string path = $"{OutDir}/{Prefix}{name}";
            GetTree().Root.GetTexture().GetImage().SavePng(path);
            GD.Print($"SHOT {path}");
        }

        private async Task Run()
        {
            // Frame 0: the avatar contact sheet (all 17 images)
            var sheet = new ContactSheet();
            sheet.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            GetTree().Root.AddChild(sheet);
            await Frames(10);
            Save("00_contact_sheet.png");
            sheet.QueueFree();
            // QueueFree only removes the sheet at the end of a frame, so this wait keeps it out of
            // the later shots.
            await Frames(2);

            UserSettings.Instance.SetAvatar(0);  // no portrait: the default avatar shows
            GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
            // ChangeSceneToFile swaps scenes later rather than at once, so this wait is what makes
            // CurrentScene the HomeScreen before the cast below.
            await Frames(120);

            ((HomeScreen)GetTree().CurrentScene).GetNode<Button>("TopBar/ProfileBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);
            ProfilePopup popup = ProfilePopup.Open;
            popup.GetNode<Button>("EditNameBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);
            // Single throws unless the popup has exactly one EditProfileScreen child, so a missing
            // or duplicated edit view stops the run here.
            var edit = popup.GetChildren().OfType<EditProfileScreen>().Single();

            Save("01_edit_profile_default.png");                                                // avatar grid tab
            edit.GetNode<Button>("AvatarScroll/AvatarGrid/AvatarTile05").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(30);
            Save("02_edit_profile_avatar_tab.png");                                             // portrait avatar chosen
            edit.GetNode<Button>("FrameTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(30);
            Save("03_edit_profile_frame_tab.png");                                              // frame grid
            edit.GetNode<Button>("AvatarTabBtn").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(10);
            // The oversized value is clamped to the scroll range, which scrolls the grid to its
            // bottom.
            edit.GetNode<ScrollContainer>("AvatarScroll").ScrollVertical = 100000;
            await Frames(10);
            Save("04_edit_profile_scrolled.png");                                               // scrolled down inside the grid

            edit.GetNode<Button>("SaveBtn").EmitSignal(BaseButton.SignalName.Pressed);          // commit: close the edit view
            await Frames(30);
            Save("05_profile_popup_with_avatar.png");                                           // Player Profile popup, committed avatar
            popup.Close();
            await Frames(20);
            Save("06_home_top_bar_avatar.png");                                                 // Home TopBar with the committed avatar
            GetTree().Quit();
        }
    }

    private partial class ContactSheet : Control
    {
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), RouteStyle.Background);
            // Avatar indices run from 1 to 17, three per row, giving six rows. For i = 5, col 1
            // and row 1 put the origin at (264, 340).
            for (int i = 1; i <= 17; i++)
            {
                int col = (i - 1) % 3, row = (i - 1) / 3;
                // A column pitch of 224 leaves 24 px between 200 px cells. A row pitch of 300 fits
                // the cell, a 20 px gap and the strip of small sizes, whose tallest, at 64 px,
                // ends 284 px below the origin.
                Vector2 origin = new(40 + col * 224, 40 + row * 300);
                AvatarArt.Draw(this, i, new Rect2(origin, new(200, 200)));                       // grid-size cell
                AvatarArt.Draw(this, i, new Rect2(origin + new Vector2(0, 220), new(32, 32)));   // topbar-size
                AvatarArt.Draw(this, i, new Rect2(origin + new Vector2(48, 220), new(48, 48)));  // popup-size
                AvatarArt.Draw(this, i, new Rect2(origin + new Vector2(112, 220), new(64, 64))); // card-size
            }
        }
    }
}
