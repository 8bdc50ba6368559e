/*
 * Renders the League screen in an offscreen 720×1280 SubViewport from a fixture payload and writes
 * PNG stills, first in the light palette and then in the dark one. Run turns reduced motion off
 * and stubs the get_halving RPC with a fixed reply. It then calls Shoot once per palette, puts
 * back the RPC hook and the starting palette, and quits with code 0. Shoot captures two timed
 * frames, a frame timed to the rank-1 glint, a cropped filmstrip, the info sheet and a scrolled
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// Game-time motion shots of the League sheet: the ribbon marching past gold
/// while the sheet is open. A short filmstrip of cropped rank-1 frames shows
/// the crawl directly.
public partial class LeagueRibbonMotionShot : Node
{
    private const string OutDir =
        "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/league-ribbon-motion";
    /// <summary>
    /// Eight crops taken FilmStepSec apart cover 7 × 0.3 = 2.1 s of ribbon motion from the first
    /// crop to the last.
    /// </summary>
    private const int FilmFrames = 8;
    private const double FilmStepSec = 0.3;

    private static readonly Vector2I Base = new Vector2I(720, 1280);

    public override void _Ready()
    {
        _ = Run();
    }

    /// <summary>
    /// Builds twelve silver-tier records where rank i+1 scores 420 − 31·i, so rank 1 has 420 and
    /// rank 12 has 79. Only index 1 is flagged is_self, which matches the own block (rank 2, score
    /// 420 − 31 = 389).
    /// </summary>
    private static string LiveJson()
    {
        var names = new[]
        {
            "SunnyOtter5034", "Not Now Mom", "BRAVE-TURD", "Pounder", "Zed",
            "Mango", "Quill", "AVeryLongPlayerNameThatCannotFitAtAll",
            "Nia", "Otto", "Pip", "Rex",
        };
        var records = string.Join(",", names.Select((n, i) =>
            "{\"rank\":\"" + (i + 1) + "\",\"username\":\"" + n + "\",\"score\":\"" + (420 - i * 31)
                + "\",\"is_self\":" + (i == 1 ? "true" : "false") + "}"));
        // cycle_end is taken from the current UTC clock, so the countdown reads about five days
        // and sixteen and a half hours whenever the shot runs.
        return "{\"tier\":\"silver\",\"cycle_end\":"
            + DateTimeOffset.UtcNow.AddDays(5).AddHours(16).AddMinutes(30).ToUnixTimeSeconds()
            + ",\"records\":[" + records + "],\"own\":{\"rank\":\"2\",\"username\":\"Not Now Mom\","
            + "\"score\":\"389\",\"is_self\":true},"
            + "\"prizes\":{\"min_ranked\":10,\"ranked\":12,"
            + "\"coins\":[250,165,125,50,42,33,27,22,18,16]}}";
    }

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        MotionSettings.ReducedMotion = false;
        bool wasDark = RouteStyle.IsDark;
        var originalRpc = OnlineEconomy.RpcForTest;
        // Only get_halving gets the fixed reply; any other RPC name makes the stub return false
        // without calling done.
        OnlineEconomy.RpcForTest = (rpc, payload, done) =>
        {
            if (rpc != "get_halving") return false;
            done(new NakamaResponse(NakamaFailure.None,
                "{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100,"
                + "\"clears\":1040,\"clears_into_era\":1040,\"clears_to_next\":1060,"
                + "\"final\":false,\"divisor\":1,\"multiplier\":1.0,"
                + "\"next_reset\":1790000000,\"miners\":[],\"own\":null}"));
            return true;
        };

        foreach (bool dark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(dark);
            await Shoot(dark ? "dark" : "light");
        }

        OnlineEconomy.RpcForTest = originalRpc;
        RouteStyle.ApplyPalette(wasDark);
        GetTree().Quit(0);
    }

    private async Task Shoot(string name)
    {
        // Always-update mode keeps the offscreen target rendering every frame, which the timed
        // captures below read back.
        var sub = new SubViewport
        {
            Size = Base,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        // The panel background is RouteStyle.Background, not the viewport
        // clear color — a bare SubViewport renders black behind translucent
        // pixels.
        sub.AddChild(new ColorRect
        {
            Color = RouteStyle.Background,
            Size = (Vector2)Base,
        });
        var screen = new LeagueScreen();
        sub.AddChild(screen);

        // The screen has 0.4 s in the tree before the data is injected; the fixture has no
        // last-week part, so null is passed.
        await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
        screen.InjectForTest(LiveLeague.Parse(LiveJson()), null);
        // Two shots ~0.8 s apart, so the ribbon's motion shows between them.
        await ToSignal(GetTree().CreateTimer(0.7), SceneTreeTimer.SignalName.Timeout);
        Save(sub, name + "_a");
        await ToSignal(GetTree().CreateTimer(0.8), SceneTreeTimer.SignalName.Timeout);
        Save(sub, name + "_b");
        // Wait for the gold glint to cross the middle of the rank-1 row.
        int goldSeed = RowMotionLayer.RibbonSeed(1);
        // Polls once per frame for up to 800 frames. If the glint never passes the test, the loop
        // simply ends and the _glint still is saved anyway.
        for (int s = 0; s < 800; s++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Stops when the glint for the rank-1 ribbon seed is stronger than 0.85 and its
            // position gx lies strictly between 0.40 and 0.60, measured on the screen's own
            // MotionTime.
            if (AmbientMotion.Glint(screen.MotionTime, goldSeed,
                out float gx, 1f, 5f, 8f) > 0.85f
                && gx > 0.40f && gx < 0.60f)
            {
                break;
            }
        }
        Save(sub, name + "_glint");
        var frames = new List<Image>();
        // Fixed crop around the top rank's row, the same in every frame.
        var crop = new Rect2I(20, 470, 680, 300);
        for (int i = 0; i < FilmFrames; i++)
        {
            Image full = ((ViewportTexture)sub.GetTexture()).GetImage();
            var cropped = Image.CreateEmpty(crop.Size.X, crop.Size.Y, false,
                full.GetFormat());
            cropped.BlitRect(full, crop, Vector2I.Zero);
            frames.Add(cropped);
            await ToSignal(GetTree().CreateTimer(FilmStepSec),
                SceneTreeTimer.SignalName.Timeout);
        }
        // The crops are stacked top to bottom into a 680 × (300 × 8 = 2400) image, with frame i at
        // y = i × 300; frame 3, for example, starts at y = 900.
        var strip = Image.CreateEmpty(crop.Size.X, crop.Size.Y * FilmFrames, false,
            frames[0].GetFormat());
        for (int i = 0; i < FilmFrames; i++)
        {
            strip.BlitRect(frames[i], new Rect2I(Vector2I.Zero, crop.Size),
                new Vector2I(0, i * crop.Size.Y));
        }
        {
            string roPath = OutDir + "/" + name + "_filmstrip.png";
            strip.SavePng(roPath);
            GD.Print("SHOT " + roPath);
        }
        ((Button)screen.GetNode("InfoBtn")).EmitSignal(BaseButton.SignalName.Pressed);
        await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        Save(sub, name + "_info");
        ((Button)screen.GetNode("LeagueInfoSheet").GetNode("OkayBtn"))
            .EmitSignal(BaseButton.SignalName.Pressed);
        // The info sheet is closed through its OkayBtn before scrolling, so it does not cover the
        // bottom shot.
        await ToSignal(GetTree().CreateTimer(FilmStepSec), SceneTreeTimer.SignalName.Timeout);
        // Scroll every visible list to the bottom.
        foreach (var scroller in screen.GetChildren().OfType<ScrollContainer>().Where(s => s.Visible))
            scroller.ScrollVertical = 2000;
        // Only ScrollContainers that are direct children of the screen are scrolled; the 0.4 s
        // wait lets the new offset render.
        await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
        Save(sub, name + "_bottom");
        // Waiting one frame after QueueFree lets the viewport leave the tree before the next
        // palette builds a new one.
        sub.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Writes the SubViewport's current frame to OutDir/name.png and prints the path after SHOT.
    /// </summary>
    private static void Save(SubViewport sub, string name)
    {
        string path = OutDir + "/" + name + ".png";
        ((ViewportTexture)sub.GetTexture()).GetImage().SavePng(path);
        GD.Print("SHOT " + path);
    }
}
