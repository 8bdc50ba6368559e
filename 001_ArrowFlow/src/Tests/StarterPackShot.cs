using Godot;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>Ship sweep for the Starter Pack and the quoted bits packs. It shots the Bits Shop
/// drawer with its "Starter Pack" row, then the Customize screen's Frame tab with the featured
/// frame owned, before and after tapping it. Each shot is taken light and dark on a 720x1280 host,
/// against a scripted fake store and a fake economy.
///   godot --headless --resolution 540x960 --quit-after 9000 res://tests/shots/StarterPackShot.tscn
public partial class StarterPackShot : Node
{
    const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/starter-pack";

    /// <summary>
    /// Run is started without awaiting, so an exception inside it goes unobserved and the scene
    /// then only ends by the quit-after limit.
    /// </summary>
    public override void _Ready() { _ = Run(); }

    async Task Frames(int n = 3) { for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }

    async Task Save(string name)
    {
        // Clears any pending toast so it cannot overlap the shot; the two frames let the layout
        // redraw first.
        InfoToast.ResetForTest();
        await Frames(2);
        var path = OutDir + "/" + name + ".png";
        // Grabs what the viewport last rendered, so the frames awaited above have to come before
        // this.
        var image = GetViewport().GetTexture().GetImage();
        if (image == null)
        {
            GD.PrintErr("NO IMAGE for " + path);
            return;
        }
        image.SavePng(path);
        GD.Print("SHOT " + path);
    }

    async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        GetWindow().ContentScaleFactor = 1f;   // 1:1 so the saved PNG is logical-size native
        MotionSettings.ReducedMotion = true;   // no confetti settling into the shot

        // A known state: avatar 5 equipped, progress reset and levels 1-10 completed with 3 stars.
        UserSettings.Instance.ApplySerializedForTest("{\"AvatarId\":5}");
        Progress.Instance.ResetProgress();
        for (int c = 1; c <= 10; c++)
            Progress.Instance.ReportCompletion(c, 3, RunMode.Softcore);

        // The fake economy is disposed only when Run returns, so it outlives both theme passes.
        using var server = new FakeEconomy();
        var fake = new FakeStore();
        // The store goes to Iap before prices load, so the price load flows through the same
        // wiring as the live app.
        Iap.Init(fake);                                // prices arrive via StoreKit (fake), per the live wiring
        fake.LoadPrices("$4.99", "$24.99");            // + the substrate bits packs
        await Frames(2);
        foreach (bool dark in new[] { true, false })
        {
            RouteStyle.ApplyPalette(dark);
            string theme = dark ? "dark" : "light";
            var host = new Control { Size = new Vector2(720, 1280) };
            AddChild(host);
            host.AddChild(new ColorRect { Color = RouteStyle.Background, Size = host.Size });

            // Clears owned cosmetics on every pass so the drawer shot never shows the badges
            // granted later in the previous pass.
            Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());

            // 1. The Bits Shop drawer on its own, with the "Starter Pack" row.
            var drawer = TopUpDrawer.Open(host, AvatarFrames.Name(7), 420);
            // Forty frames leave time for the row's price to arrive before the shot.
            await Frames(40);   // the row's price loads on first show, like every other row
            await Save("topup-starter-row-" + theme);
            drawer.QueueFree();
            await Frames(2);

            // 2. The Customize (global profile) screen on its Frame tab. The starter and
            // frame-token badges read owned, both in the fake economy and in Cosmetics.
            server.Owned["badge:starter"] = server.Owned["badge:frametoken"] = 1L;
            // The same two badges go into Cosmetics, so the screen and the fake economy agree on
            // what is owned.
            Cosmetics.Instance.ApplyServerOwned(new[]
            {
                new Cosmetics.ServerOwnedItem("badge", "starter", 1, 0),
                new Cosmetics.ServerOwnedItem("badge", "frametoken", 1, 0),
            });
            var screen = new EditProfileScreen { StartTab = EditProfileScreen.Tab.Frame };
            host.AddChild(screen);
            await Frames(6);
            await Save("frame-tab-free-" + theme);
            // The format gives "FrameTile07", so the tile name has to keep its two-digit,
            // zero-padded form.
            screen.GetNode<Button>($"FrameTile{7:00}").EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(20);      // let the tap settle before the shot
            await Save("frame-tab-aurora-free-" + theme);
            host.QueueFree();
            // Empties the fake economy so the next theme pass starts with nothing owned.
            server.Owned.Clear();
            await Frames(2);
        }

        // Puts the billing and cosmetics singletons back so later scenes do not inherit the fake
        // state.
        Iap.ResetForTest();  Cosmetics.Instance.ApplyServerOwned(System.Array.Empty<Cosmetics.ServerOwnedItem>());
        Progress.Instance.ResetProgress();
        GD.Print("STARTER PACK SHOTS SAVED to " + OutDir);
        GetTree().Quit(0);
    }
}
