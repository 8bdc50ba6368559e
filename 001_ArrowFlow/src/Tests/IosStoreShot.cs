/*
 * Renders a fixed series of store-review screens into phone-sized offscreen viewports and writes
 * each one as a PNG. Run reads the user arguments, fixes the season clock and stubs the season
 * RPC, then works through the screens one at a time. Each screen gets a fresh viewport from
 * NewPhone, timed waits so layout and animation settle, optional scrolling or presses, then Save,
 * and the viewport is freed. Phone is the shared state, and any --size must replace it before the
 * first NewPhone call.
 */
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Durable iOS review evidence: fresh renders of the store-review screens.
///
/// DUAL HOST (this repo's standard):
///   dotnet run      (from tests/) -> res://tests/IosStoreShot.tscn
///   Godot --headless -- --out=DIR -> res://scenes/IosStoreShot.tscn
/// Arguments MUST come after `--`.
/// </summary>
public partial class IosStoreShot : Node
{
    /// <summary>
    /// Defaults to 720x1280; --size=1080x1920 replaces it with (1080, 1920), and every viewport and
    /// backdrop reads it.
    /// </summary>
    private Vector2I Phone = new(720, 1280);

    public override async void _Ready()
    {
        try { await Run(); }
        catch (System.Exception e) { GD.PushError("IOS STORE SHOTS FAILED: " + e); GetTree().Quit(1); }
    }

    private async Task Run()
    {
        // Each argument after `--`, such as --out=DIR, is split at its first '=' into the key
        // "out" and the value DIR; arguments without '=' are dropped, and a repeated key makes
        // ToDictionary throw, which _Ready turns into exit code 1.
        var args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
        string outDir = args.GetValueOrDefault(
            "out", ProjectSettings.GlobalizePath("user://shots/ios-store-fixes"));
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        RouteStyle.ApplyPalette(true);
        if (args.TryGetValue("size", out var size))
        {
            var p = size.Split('x');
            // A size without exactly one 'x' is ignored, while non-numeric parts make int.Parse
            // throw.
            if (p.Length == 2)
            {
                Phone = new Vector2I(int.Parse(p[0]), int.Parse(p[1]));
            }
        }

        // A fixed clock and a canned season snapshot, so the pass renders without a server.
        SeasonPassScreen.NowMsForTest = 1_791_000_000_000;
        string season = AutoFlowTest.SeasonFixture(6, false, false, "full", true,
                                                   week2Chest: "ready");
        // Only "season_get" is answered, with the canned snapshot; every other RPC name returns
        // false without calling done.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            if (rpc != "season_get")
            {
                return false;
            }
            done.Invoke(new NakamaResponse(NakamaFailure.None, season));
            return true;
        };

        var sub = NewPhone();
        SeasonPassScreen.Remember(null);
        var pass = new SeasonPassScreen();
        sub.AddChild(pass);
        await Wait(0.6);
        Save(sub, outDir, "1_season_pass");
        // Presses the tier row at index 1 so the next shot shows the drawer it opens.
        pass.TierRowsForTest[1].PressForTest(true);
        await Wait(0.6);
        Save(sub, outDir, "2_season_pass_premium_drawer");
        sub.QueueFree();

        sub = NewPhone();
        var edit = new EditProfileScreen();
        sub.AddChild(edit);
        await Wait(0.4);
        // An oversized value scrolls to the end of the avatar list, because the scroll range is
        // clamped to its maximum.
        edit.GetNode<ScrollContainer>("AvatarScroll").ScrollVertical = 100000;
        await Wait(0.4);
        Save(sub, outDir, "3_edit_profile_end");
        sub.QueueFree();

        sub = NewPhone();
        sub.AddChild(InfoModal.FounderBadge());
        await Wait(0.8);
        Save(sub, outDir, "4_founder_card");
        sub.QueueFree();

        sub = NewPhone();
        var privacy = new PrivacyTermsScreen();
        sub.AddChild(privacy);
        await Wait(0.5);
        Save(sub, outDir, "5_privacy_top");
        var scroll = privacy.FindChildren("*", "ScrollContainer", true, false)
                            .OfType<ScrollContainer>().First();
        var label = privacy.FindChildren("*", "RichTextLabel", true, false)
                           .OfType<RichTextLabel>().First();
        // Maps the heading's index in the parsed text to its wrapped line, then maps that line to
        // a pixel offset. The 20 px margin keeps the heading slightly below the top, and an offset
        // of 0 scrolls to the top instead of to -20.
        int voiceLine = label.GetCharacterLine(
            label.GetParsedText().IndexOf("Voice clips\n", System.StringComparison.Ordinal));
        float voiceOffset = label.GetLineOffset(voiceLine);
        // Bring the voice clips heading near the top.
        scroll.ScrollVertical = voiceOffset > 0 ? (int)voiceOffset - 20 : 0;
        await Wait(0.3);
        Save(sub, outDir, "6_privacy_voice_clips");
        int contactLine = label.GetCharacterLine(
            label.GetParsedText().IndexOf("Questions about your data",
                                          System.StringComparison.Ordinal));
        // Subtracting 600 leaves the contact line about 600 px below the top of the scroll area.
        scroll.ScrollVertical = (int)label.GetLineOffset(contactLine) - 600;
        await Wait(0.3);
        Save(sub, outDir, "7_privacy_contact");
        sub.QueueFree();

        sub = NewPhone();
        var shop = new ShopPanel();
        sub.AddChild(shop);
        await Wait(0.6);
        // The cast assumes the shop's second child is its ScrollContainer and throws otherwise.
        var shopScroll = (ScrollContainer)shop.GetChild(1);
        var trails = shop.FindChildren("*", "", true, false)
                         .OfType<ShopSectionHeader>()
                         .First(h => h.Category == "Exit Trails");
        var below = trails.GetParent().GetChildren().Skip(trails.GetIndex() + 1)
                          .OfType<ShopSectionHeader>().First();
        // Moves the header that follows Exit Trails to Phone.Y - 580 px below the scroll top: at
        // 1280 high that is 700 px, which leaves the Exit Trails section in view above it.
        shopScroll.ScrollVertical += (int)(below.GlobalPosition.Y -
                                           shopScroll.GlobalPosition.Y) -
                                     (Phone.Y - 580);
        await Wait(0.6);
        Save(sub, outDir, "8_shop_exit_trails");
        sub.QueueFree();

        AppStoreShot.SettleFirstRunCards();
        CrashReport.DiscardPending();
        CrashReport.MarkOffered();
        sub = NewPhone();
        sub.AddChild(GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>());
        // The home screen gets the longest wait, 2.5 s, before its shot.
        await Wait(2.5);
        Save(sub, outDir, "9_home");
        sub.QueueFree();

        // Clears the clock and RPC overrides before quitting.
        SeasonPassScreen.NowMsForTest = null;
        OnlineEconomy.RpcForTest = null;
        GD.Print("IOS STORE SHOTS SAVED to " + outDir);
        GetTree().Quit(0);
    }

    private SubViewport NewPhone()
    {
        var sub = new SubViewport
        {
            Size = Phone,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        // An opaque backdrop, so translucent panels don't composite over a transparent clear.
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = (Vector2)Phone });
        return sub;
    }

    private async Task Wait(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    private static void Save(SubViewport sub, string dir, string name)
    {
        string path = dir + "/" + name + ".png";
        sub.GetTexture().GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }
}
