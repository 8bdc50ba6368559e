/*
 * Records the league medal animations as strips of magnified crops, once per palette. Each pass
 * hosts a LeagueScreen in an offscreen SubViewport, stubs the halving RPC and injects a parsed
 * league payload. It then polls frames, evaluating AmbientMotion's twinkle and glint values and
 * cropping the top three medals when those values cross set thresholds. Guarded turns any
 * exception into a logged error and exit code 1. On success the RPC hook and the palette are
 * restored and the process quits with code 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

// Multi-frame medal shots: captures one row's medal three times in one
// twinkle cycle (onset, peak, decay) and the glint with three reliable ticks
// free-running, so the reading shows the twinkle in motion, not one frame.
public partial class LeagueMedalTwinkleShot : Node
{
    /// <summary>
    /// This fixed canvas sizes both the SubViewport and its background rect, so the captures do not
    /// depend on the window size.
    /// </summary>
    private static readonly Vector2I Base = new(720, 1280);
    private const string OutDir = "C:/Users/dev/Dropbox/ArrowFlow-dev-shots/league-medal-twinkle";
    /// <summary>
    /// Each crop is a 64 px square around a medal centre, scaled 5x to 320 px; 320 is the height
    /// used for every strip.
    /// </summary>
    private const int CropSize = 64;
    private const int Zoom = 5;

    public override void _Ready() => Guarded();

    private async Task Guarded()
    {
        try
        {
            await Run();
        }
        catch (Exception e)
        {
            GD.PushError($"LeagueMedalTwinkleShot failed: {e}");
            GetTree().Quit(1);
        }
    }

    /// <summary>
    /// The payload has eight records with string ranks "1" to "8" and scores starting at 420 and
    /// falling by 31 (420, 389, …, 203). The second record is flagged self, matching "own" at rank
    /// 2 with score 389. cycle_end is computed from the current time, so the countdown is always in
    /// the future.
    /// </summary>
    private static string LiveJson() =>
        "{\"tier\":\"silver\",\"cycle_end\":" +
        DateTimeOffset.UtcNow.AddDays(5).AddHours(16).AddMinutes(30).ToUnixTimeSeconds() +
        ",\"records\":[" + string.Join(",", new[] { "SunnyOtter5034", "Not Now Mom", "BRAVE-TURD",
            "Pounder", "Zed", "Mango", "Quill", "Nia" }
            .Select((n, i) => "{\"rank\":\"" + (i + 1) + "\",\"username\":\"" + n + "\",\"score\":\"" +
                              (420 - i * 31) + "\",\"is_self\":" + (i == 1 ? "true" : "false") + "}")) +
        "],\"own\":{\"rank\":\"2\",\"username\":\"Not Now Mom\",\"score\":\"389\",\"is_self\":true}," +
        "\"prizes\":{\"min_ranked\":10,\"ranked\":8,\"coins\":[" +
        string.Join(",", new[] { 250, 165, 125, 50, 42, 33, 27, 22, 18, 16 }) + "]}}";

    private async Task Run()
    {
        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Ambient motion must read here.
        MotionSettings.ReducedMotion = false;
        bool wasDark = RouteStyle.IsDark;
        // Stub the league chip's contender-count fetch.
        var originalRpc = OnlineEconomy.RpcForTest;
        // The stub answers only "get_halving", calling done synchronously with a canned success
        // response; for any other RPC name it returns false.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            if (rpc != "get_halving") { return false; }
            done(new NakamaResponse(NakamaFailure.None,
                "{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100,\"clears\":1040," +
                "\"clears_into_era\":1040,\"clears_to_next\":1060,\"final\":false,\"divisor\":1," +
                "\"multiplier\":1.0,\"next_reset\":1790000000,\"miners\":[],\"own\":null}"));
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
        // UpdateMode.Always keeps the SubViewport rendering even though its texture is never shown
        // on screen, so GetImage sees current frames.
        var sub = new SubViewport { Size = Base, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(sub);
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = Base });
        var screen = new LeagueScreen();
        sub.AddChild(screen);
        await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
        screen.InjectForTest(LiveLeague.Parse(LiveJson()));
        // Longer settle: the delayed league-chip contender fetch rebuilds the
        // column at ~0.35 s.
        await ToSignal(GetTree().CreateTimer(0.7), SceneTreeTimer.SignalName.Timeout);

        // Recursive search with owned=false also finds rows created in code without an owner.
        // Sorting by rank makes index k rank k+1, which matches RibbonSeed(k + 1) below.
        var rows = screen.FindChildren("*", "", true, false).OfType<LeagueRow>()
            .Where(r => r.IsVisibleInTree() && LeagueRow.HasRibbon(r.Entry.Rank))
            .OrderBy(r => r.Entry.Rank).ToList();
        GD.Print($"ROWS {rows.Count}");
        // Each centre is the row's position inside the SubViewport plus the rank slot centre
        // computed in row-local coordinates.
        var centers = rows.Select(r => r.GlobalPosition +
            LeagueRow.Slots(new Rect2(Vector2.Zero, r.Size), r.Entry.Score, r.Scale).RankCenter).ToList();

        // Run the real twinkle curve against mirrored state and capture one
        // medal at each stage: onset (second ramp-up), peak, closing decay.
        var stages = new Image[3, 3];
        // prev holds the last twinkle value sampled for each rank, which is used to tell a rising
        // curve from a falling one.
        var prev = new float[3];
        Image fullShot = null;
        // At most 2400 samples are taken, two process frames each. The loop exits early once all
        // nine crops and the full shot are filled.
        for (int frame = 0; frame < 2400 && (stages.Cast<Image>().Any(i => i == null) || fullShot == null); frame++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Image whole = null;
            for (int k = 0; k < 3; k++)
            {
                float v = AmbientMotion.Twinkle(screen.MotionTime, RowMotionLayer.RibbonSeed(k + 1),
                    out _, 1f);
                int stage = -1;
                // The checks run in order. Onset needs v above 0.12 and rising; peak needs v above
                // 0.85; decay is allowed only after the peak and needs v falling between 0.05 and
                // 0.5. For example, samples of 0.1 then 0.3 capture onset at 0.3, while a first
                // rising sample of 0.9 goes to onset, not peak.
                if (stages[k, 0] == null && v > 0.12f && v > prev[k]) { stage = 0; }
                else if (stages[k, 1] == null && v > 0.85f) { stage = 1; }
                else if (stages[k, 1] != null && stages[k, 2] == null && v > 0.05f && v < 0.5f && v < prev[k])
                {
                    stage = 2;
                }
                // prev is updated on every sample, including skipped ones, so the rising and
                // falling tests compare consecutive samples.
                prev[k] = v;
                if (stage < 0) { continue; }
                // The viewport is read back at most once per sample, and that one image is shared
                // by every rank captured on that frame.
                whole ??= ((Viewport)sub).GetTexture().GetImage();
                stages[k, stage] = Crop(whole, centers[k]);
                // The full-frame still is the frame on which rank 1 hits its peak.
                if (stage == 1 && k == 0 && fullShot == null) { fullShot = whole; }
            }
        }
        for (int k = 0; k < 3; k++)
        {
            // Each strip is 64·5·3 = 960 by 320, with slot s starting at x = s·320. A stage that
            // was never captured leaves its slot unfilled.
            var strip = Image.CreateEmpty(CropSize * 5 * 3, 320, false, Image.Format.Rgba8);
            for (int s = 0; s < 3; s++)
            {
                var img = stages[k, s];
                if (img != null) { strip.BlitRect(img, new Rect2I(Vector2I.Zero, img.GetSize()), new Vector2I(s * CropSize * 5, 0)); }
            }
            Save(strip, $"{name}_rank{k + 1}_twinkle");
        }
        if (fullShot != null) { Save(fullShot, name + "_full_twinkle"); }

        // Three consecutive glint ticks on rank 1, captured free-running.
        var glints = new List<Image>();
        int seed = RowMotionLayer.RibbonSeed(1);
        var wanted = new[] { 0.25f, 0.5f, 0.75f };
        int next = 0;
        // Thresholds are taken in order, with at most one per sample, and only while the glint
        // value is positive. If p jumps from 0.2 to 0.8, that sample fills only 0.25, and 0.5 is
        // taken on the next qualifying sample.
        for (int frame = 0; frame < 2400 && next < wanted.Length; frame++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (AmbientMotion.Glint(screen.MotionTime, seed, out float p, 1f) > 0f && p >= wanted[next])
            {
                glints.Add(Crop(((Viewport)sub).GetTexture().GetImage(), centers[0]));
                next++;
            }
        }
        // Math.Max keeps the strip at least 320 px wide when no glint was captured.
        var gstrip = Image.CreateEmpty(CropSize * 5 * Math.Max(glints.Count, 1), 320, false, Image.Format.Rgba8);
        for (int k = 0; k < glints.Count; k++)
        {
            gstrip.BlitRect(glints[k], new Rect2I(Vector2I.Zero, glints[k].GetSize()), new Vector2I(k * CropSize * 5, 0));
        }
        Save(gstrip, name + "_rank1_glint");

        sub.QueueFree();
        // Waiting one frame lets the freed SubViewport leave before the next palette builds its
        // own.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private static Image Crop(Image img, Vector2 center)
    {
        // The square is centred on the truncated medal centre.
        var rect = new Rect2I((int)center.X - CropSize / 2, (int)center.Y - CropSize / 2, CropSize, CropSize);
        var crop = Image.CreateEmpty(CropSize, CropSize, false, img.GetFormat());
        crop.BlitRect(img, rect, Vector2I.Zero);
        crop.Resize(CropSize * 5, CropSize * 5, Image.Interpolation.Nearest);
        // The crop is converted to Rgba8 so that its format matches the Rgba8 strips it is blitted
        // into.
        crop.Convert(Image.Format.Rgba8);
        return crop;
    }

    private static void Save(Image img, string name)
    {
        string path = OutDir + "/" + name + ".png";
        img.SavePng(path);
        GD.Print("SHOT " + path);
    }
}
