using Godot;
using System;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using static ArrowFlow.UI.RouteStyle;

namespace ArrowFlow.Tests;

/// <summary>
/// Visual shots for the pawn-polish pass.
///
/// Usage: godot --headless res://tests/PawnPolishShot.tscn -- [--tag=NAME]
///
/// tag "after" shoots the four hero-art/badge variants, and "sets" shoots the
/// three alternate piece sets. Any other tag shoots the default look. Every
/// run covers both palettes and every state.
///
/// Every state is its own SubViewport, sized from 720x1280 by the scale, with
/// Icons.DeviceScale() overridden per viewport (Icons.ScaleOverrideForTest).
/// Before that, the root window's ContentScaleFactor is switched to 1.5 once.
/// This logs how the device scale and the glyph raster width follow it.
/// </summary>
public partial class PawnPolishShot : Node
{
    private const string OutDir = "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/pawn-polish";
    private static readonly Vector2I Base = new(720, 1280);

    /// <summary>
    /// Discarding the task means an exception inside Run is not observed here, and Quit is never
    /// reached.
    /// </summary>
    public override void _Ready() => _ = Run();

    private async Task Run()
    {
        // With no --tag argument the run defaults to the four hero-art/badge variants.
        var tag = "after";
        foreach (var m in OS.GetCmdlineUserArgs())
            if (m.StartsWith("--tag=")) tag = m[6..];

        DirAccess.MakeDirRecursiveAbsolute(OutDir);
        // Waits one frame so the window has a settled size before the base device scale is logged.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GD.Print($"SCALE window={GetWindow().Size} base={Icons.DeviceScale()}");
        // A one-off probe of how the device scale follows the window's content scale factor. It is
        // reset to 1 before any shot is taken.
        GetWindow().ContentScaleFactor = 1.5f;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Two frames give the scale change time to reach Icons.DeviceScale before it is read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GD.Print($"SCALE contentScaleFactor=1.5 -> {Icons.DeviceScale()}");
        GD.Print($"SCALE 44px glyph right after the resize: {Icons.Tex("chess", 44f).GetWidth()}px " +
                 "(old raster kept while it moves)");
        // Waits past the window's settle period, so the glyph is re-rastered at the new scale
        // before it is measured again.
        await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
        GD.Print($"SCALE 44px glyph once it holds still: {Icons.Tex("chess", 44f).GetWidth()}px (re-rastered)");
        GetWindow().ContentScaleFactor = 1f;

        // These overrides are global statics. The palette and the RPC hook are restored at the
        // end, but the season override is not.
        QuiverSeasons.SetOverrideForTest("pawn");
        var wasDark = IsDark;
        var originalRpc = OnlineEconomy.RpcForTest;
        // (name, art, badge) triples; the unnamed one is the default look.
        var variants = tag == "sets"
            ? Array.Empty<(string Name, int Art, int Badge)>()
            : (tag == "after" ? new (string Name, int Art, int Badge)[] {
                ("fluent-cream", 0, 0), ("fluent-brown", 0, 1),
                ("queen-cream", 1, 0), ("queen-brown", 1, 1),
            } : new (string Name, int Art, int Badge)[] { ("", 0, 0) });

        // For "sets" the array is empty, so this loop does nothing and only the piece-set block
        // below runs.
        foreach (var (variant, art, badge) in variants)
        {
            SetVariant(art, badge);
            foreach (var dark in new[] { false, true })
            {
                ApplyPalette(dark);
                foreach (var state in States)
                {
                    foreach (var scale in new[] { 1f, 1.5f })
                    {
                        // In "after", only fluent-cream is shot at both scales.
                        if (tag == "after" && variant != "fluent-cream" && scale != 1f) continue;
                        // In "after", the variants other than fluent-cream and
                        // queen-brown only need the day3 state.
                        if (tag == "after" && variant != "fluent-cream" && variant != "queen-brown" &&
                            state.Name != "day3") continue;
                        // Gives names like after_fluent-cream_dark_day3_1.5x.png. The default look
                        // drops the variant part, giving e.g. default_light_claimed_1.0x.png.
                        var name = $"{tag}{(variant == "" ? "" : "_" + variant)}_{(dark ? "dark" : "light")}_{state.Name}_{scale:0.0}x.png";
                        await Shoot(name, state, scale);
                    }
                }
            }
        }

        // ---- the three alternate piece sets, both palettes, every state.
        if (tag == "sets")
        {
            foreach (var (setName, set) in new[] { ("A", Icons.PieceSet.Tabler), ("B", Icons.PieceSet.FontAwesome), ("C", Icons.PieceSet.Cburnett) })
            {
                DailyQuiverModal.PieceSetOverride = set;
                foreach (var dark in new[] { false, true })
                {
                    ApplyPalette(dark);
                    foreach (var state in States)
                        await Shoot($"variant{setName}_{(dark ? "dark" : "light")}_{state.Name}_1.0x.png", state, 1f);
                }
            }
            // Cleared so that later shots use the modal's normal piece set.
            DailyQuiverModal.PieceSetOverride = null;
        }

        // Restores the hook captured before any Shoot replaced it.
        OnlineEconomy.RpcForTest = originalRpc;
        ApplyPalette(wasDark);
        GetTree().Quit(0);
    }

    private static void SetVariant(int art, int badge)
    {
        DailyQuiverModal.HeroArtOverride = (DailyQuiverModal.Day7Art)art;
        DailyQuiverModal.BadgeStyleOverride = (DailyQuiverModal.BadgeStyle)badge;
    }

    private async Task Shoot(string name, (string Name, int Total, int DayInCycle, bool Claimed) state, float scale)
    {
        // Clears cached daily state so RefreshState must go through the stubbed RPC below.
        DailyQuiverClient.ResetForTest();
        // Only get_daily_quiver is answered, from the state tuple. Returning false passes every
        // other RPC on.
        OnlineEconomy.RpcForTest = (rpc, _, done) =>
        {
            if (rpc != "get_daily_quiver") return false;
            var d = done;
            // next_claim_at is about 4h10m (15,000,000 ms) from now, so a countdown can show.
            var reply = $"{{\"total_days\":{state.Total},\"claimed_today\":{(state.Claimed ? "true" : "false")}," +
                        $"\"day_in_cycle\":{state.DayInCycle},\"next_claim_at\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15_000_000}}}";
            d(new NakamaResponse(NakamaFailure.None, reply));
            return true;
        };
        DailyQuiverClient.RefreshState();

        var viewport = new SubViewport
        {
            Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
            // Size2DOverride keeps the UI at its design resolution, and the
            // stretch fills the scaled backing size with it.
            Size2DOverride = Base,
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(viewport);
        // Set before the modal is created, so its glyphs are rastered at this viewport's scale. It
        // is reset to 0 after the capture.
        Icons.ScaleOverrideForTest = scale;
        viewport.AddChild(new ColorRect { Color = Background, Size = Base });
        var modal = new DailyQuiverModal();
        viewport.AddChild(modal);
        // 0.7 s lets the modal's open animation finish before capture.
        await ToSignal(GetTree().CreateTimer(0.7), SceneTreeTimer.SignalName.Timeout);

        var path = $"{OutDir}/{name}";
        var image = viewport.GetTexture().GetImage();
        if (image == null)
            GD.PrintErr($"SHOT {path} skipped: no rendered image (needs a renderer, not --headless)");
        else
        {
            image.SavePng(path);
            GD.Print($"SHOT {path}");
        }
        viewport.QueueFree();
        Icons.ScaleOverrideForTest = 0f;
        // One frame for the QueueFree before the next viewport is added.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Each entry is (name, total days, day in cycle, claimed today).
    /// </summary>
    private static readonly (string Name, int Total, int DayInCycle, bool Claimed)[] States = {
        ("day3",    9, 3, false), ("day7", 13, 7, false), ("claimed", 31, 7, true),
    };
}
