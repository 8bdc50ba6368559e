using System;
using System.Threading.Tasks;
using Godot;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// Permanent held proof pass for the Frames wave 2: a full-screen sheet of
/// every frame at three showcase times in both palettes, the Frame tab with a
/// for-sale preview and with the frame pack owned, and the FRAME PACK shop row
/// scrolled open. The runtime breathes between every shot so a frame gets out.
public partial class FramesWave2Shot : Node
{
    private const string OutDir =
        "C:/Users/qa-shooter/Dropbox/ArrowFlow-dev-shots/frames-wave2";

    public override void _Ready() => _ = Run();

    /// <summary>
    /// Waiting whole frames lets layout and _Draw run before the viewport is read.
    /// </summary>
    private async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private void Save(string name)
    {
        string path = $"{OutDir}/{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"SHOT {path}");
    }

    /// A `_Draw` hook for ad-hoc canvases.
    private sealed partial class Canvas : Control
    {
        public Action<CanvasItem> Body;
        /// <summary>
        /// Null Body draws nothing beyond Godot's default.
        /// </summary>
        public override void _Draw() => Body?.Invoke(this);
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // A scale of 1 keeps a captured pixel equal to a layout pixel, so the fixed 720x1280
        // canvases map directly.
        GetWindow().ContentScaleFactor = 1.0f;
        MotionSettings.ReducedMotion = false;
        UserSettings.Instance.ApplySerializedForTest("{\"AvatarId\":5}");
        Progress.Instance.ResetProgress();
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
        await Frames(2);

        foreach (bool dark in new[] { true, false })
            await ShootSheet(dark);
        foreach (bool dark in new[] { true, false })
            await ShootFrameTab(dark);
        await ShootShop();

        GD.Print($"FRAMES WAVE 2 SHOTS SAVED to {OutDir}");
        GetTree().Quit(0);
    }

    /// A full-screen sheet of all eleven frames at t = 0 / 2.6 / 5.3.
    private async Task ShootSheet(bool dark)
    {
        RouteStyle.ApplyPalette(dark);
        string theme = dark ? "dark" : "light";
        // Each t is passed to DrawAt as the animation time, so the three sheets show fixed poses
        // regardless of real time.
        foreach (double t in new[] { 0.0, 2.6, 5.3 })
        {
            var canvas = new Canvas { Size = new Vector2(720, 1280) };
            canvas.Body = ci =>
            {
                ci.DrawRect(new Rect2(0, 0, 720, 1280), RouteStyle.Background);
                ci.DrawRect(new Rect2(12, 12, 696, 1256), RouteStyle.PanelCream);
                // 11 frames in a 6+5 grid: a 112 px tile and a 40 px plate.
                for (int idx = 1; idx < 12; idx++)
                {
                    int i = idx - 1;
                    // Integer division puts ids 1-6 in the left column and 7-11 in the right
                    // column 350 px over; i % 6 gives a 206 px row step.
                    float x = 24 + i / 6 * 350;
                    float y = 24 + i % 6 * 206;
                    ci.DrawString(UiType.SemiBold, new Vector2(x + 8, y + 20),
                        AvatarFrames.Name(idx), HorizontalAlignment.Left, -1,
                        UiType.Body, RouteStyle.TextDark);
                    var tile = new Rect2(x + 42, y + 64, 112, 112);
                    AvatarArt.Draw(ci, 5, tile);
                    // The frame is drawn over the face at the same rect, so it has to come after
                    // AvatarArt.Draw.
                    AvatarFrames.DrawAt(ci, idx, tile, t, 1.0f, null);
                    var plate = new Rect2(x + 236, y + 100, 40, 40);
                    AvatarArt.Draw(ci, 5, plate);
                    AvatarFrames.DrawAt(ci, idx, plate, t, 1.0f, null);
                }
            };
            AddChild(canvas);
            await Frames(4);
            Save($"sheet-{theme}-t{t:0.0}");
            canvas.QueueFree();
            // One frame lets QueueFree remove the old canvas before the next is added.
            await Frames(1);
        }
    }

    private async Task ShootFrameTab(bool dark)
    {
        RouteStyle.ApplyPalette(dark);
        string theme = dark ? "dark" : "light";

        // 08 The Frame tab with nothing owned.
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
        var host = new Control { Size = new Vector2(720, 1280) };
        AddChild(host);
        var screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
        host.AddChild(screen);
        await Frames(6);
        Save($"edit-profile-frames-{theme}");

        // 09 A locked-but-for-sale frame previews its CTA on the showcase.
        screen.GetNode<Button>($"FrameTile{7:00}")
            .EmitSignal(BaseButton.SignalName.Pressed);
        // Twenty frames give the preview time to settle before capture.
        await Frames(20);
        Save($"edit-profile-aurora-for-sale-{theme}");
        screen.QueueFree();
        await Frames(2);

        // 10 With the frame pack owned, frame 11 worn.
        Cosmetics.Instance.ApplyServerOwned(
            new[] { new Cosmetics.ServerOwnedItem("badge", "framepack", 1, 0) });
        UserSettings.Instance.SetFrame(11);
        screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
        host.AddChild(screen);
        await Frames(20);
        Save($"edit-profile-pack-owned-chess-{theme}");

        host.QueueFree();
        // The worn frame is reset so the next palette pass starts from nothing worn.
        UserSettings.Instance.SetFrame(0);
        await Frames(2);
    }

    private async Task ShootShop()
    {
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            var shop = new ShopPanel();
            AddChild(shop);
            await Frames(6);
            // Scroll the Frame Pack row into view.
            var scroll = shop.FindChildren("*", "ScrollContainer", true, false)
                .OfType<ScrollContainer>().First();
            var row = shop.FindChildren("FramePackRow").OfType<Control>().First();
            // The scroll moves only after the layout has run, so the six-frame wait above comes
            // first.
            scroll.EnsureControlVisible(row);
            await Frames(6);
            Save($"shop-vault-frame-pack-{(dark ? "dark" : "light")}");
            shop.QueueFree();
            await Frames(2);
        }
    }
}
