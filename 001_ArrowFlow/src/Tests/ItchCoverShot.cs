using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Renders the three itch.io cover pages: each scene laid out for its exact 630x500 png,
/// plus a half-size copy. Covers 1 and 2 are the hero board on the two palettes; cover 3 is
/// the shop card grid, rendered against a fake economy. Every cover shares one layout:
/// wordmark top band, content, tagline strip.
/// </summary>
public partial class ItchCoverShot : Node
{
    private const int W = 630;
    private const int H = 500;
    private const string Tagline = "Tap arrows. Clear the board.";

    /// <summary>Top band reserved for the wordmark lockup (px).</summary>
    private const float WordmarkBand = 150f;

    /// <summary>Bottom band reserved for the tagline strip (px).</summary>
    private const float TaglineBand = 44f;

    private string _out = "build/store-shots/itch";

    public override void _Ready()
    {
        // Fire-and-forget: _Ready cannot await, so RunOrQuit owns every failure and turns it into
        // a logged error plus exit code 1 instead of an unobserved task exception.
        _ = RunOrQuit();
    }

    private async Task RunOrQuit()
    {
        try
        {
            await Run();
        }
        catch (Exception failure)
        {
            GD.PushError($"ItchCoverShot failed: {failure}");
            GetTree().Quit(1);
        }
    }

    private async Task Run()
    {
        // The run changes settings and the wallet, so it refuses to start without a separate
        // profile, which keeps the real save untouched.
        if (UserPath.Profile == null)
        {
            GD.PushError("ItchCoverShot mutates the save: run it with -- --profile=itch-cover");
            GetTree().Quit(1);
            return;
        }

        GD.Print("ItchCoverShot start");
        // Only "key=value" user args are kept, split at the first '=' so a value may itself
        // contain '='. A repeated key makes ToDictionary throw, which RunOrQuit reports as a
        // failure.
        Dictionary<string, string> args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        _out = args.GetValueOrDefault("out", _out);
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath($"res://{_out}"));

        // Sound is muted and full motion forced so the timed waits below capture the animated
        // state the same way on every run.
        UserSettings.Instance.SetSfxEnabled(false);
        MotionSettings.ReducedMotion = false;

        RouteStyle.ApplyPalette(true);
        await Cover(1, BoardContent);
        RouteStyle.ApplyPalette(false);
        await Cover(2, BoardContent);
        // The palette is switched back to the first scheme so cover 3 does not inherit the second
        // palette from cover 2.
        RouteStyle.ApplyPalette(true);
        await Cover(3, GridContent);

        GD.Print("ITCH COVERS DONE");
        GetTree().Quit(0);
    }

    /// <summary>
    /// Renders one cover at 630x500: backdrop from the palette in force, caller content,
    /// then the fixed lockup layout (wordmark band, content, tagline strip).
    /// </summary>
    private async Task Cover(int n, Func<SubViewport, Task> content)
    {
        SubViewport sub = new()
        {
            Size = new Vector2I(W, H),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(sub);
        // The background and backdrop read the palette now, so ApplyPalette must be called before
        // Cover starts.
        sub.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(W, H) });
        AnimatedBackdrop backdrop = new()
        {
            Mode = AnimatedBackdrop.BackdropMode.RoyalBoard,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        sub.AddChild(backdrop);

        await content(sub);
        // The lockup is added after the content so it draws on top of the board or cropped shop
        // grid.
        sub.AddChild(new Lockup());

        // A few frames let the always-updating viewport render the new children before its texture
        // is read back.
        await Frames(4);
        Image top = sub.GetTexture().GetImage();
        top.Convert(Image.Format.Rgba8);
        Save(top, $"itch-cover-{n}");
        Image half = (Image)top.Duplicate();
        // Integer halves of 630x500 give 315x250 for the half-size copy.
        half.Resize(W / 2, H / 2, Image.Interpolation.Lanczos);
        Save(half, $"itch-cover-{n}-half");
        sub.QueueFree();
        // Waiting after QueueFree lets the viewport be freed before the next cover builds its own.
        await Frames(3);
    }

    private void Save(Image img, string name)
    {
        string path = ProjectSettings.GlobalizePath($"res://{_out}/{name}.png");
        Error err = img.SavePng(path);
        if (err != Error.Ok)
            throw new InvalidOperationException($"SavePng {path} failed: {err}");
        GD.Print($"SHOT {path} {img.GetWidth()}x{img.GetHeight()}");
    }

    private async Task Wait(double seconds)
    {
        await ToSignal(GetTree().CreateTimer(seconds),
            SceneTreeTimer.SignalName.Timeout);
    }

    private async Task Frames(int n)
    {
        for (int i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Covers 1 and 2: the authored 6..8 board with the most arrows, fitted between the
    /// bands and played for up to three taps on clearable arrows.
    /// </summary>
    private async Task BoardContent(SubViewport sub)
    {
        // MaxBy returns the first level with the highest arrow count, so ties go to the lowest id.
        // It throws if no level from 1 to 400 is 6 to 8 cells on both sides.
        int id = Enumerable.Range(1, 400)
            .Where(i => AuthoredLevels.GetLevel(i) is { Width: >= 6 and <= 8, Height: >= 6 and <= 8 })
            .MaxBy(i => AuthoredLevels.GetLevel(i).Arrows.Count);
        Level level = AuthoredLevels.GetLevel(id);
        GD.Print($"cover board: level {id} {level.Width}x{level.Height}, {level.Arrows.Count} arrows");
        GameState state = new(level, new RunSetup(RunMode.Softcore, 5, 5));

        const float sidePad = 45f;
        float regionH = H - WordmarkBand - TaglineBand;
        // The region between the bands is 500 - 150 - 44 = 306 px tall and 630 - 90 = 540 px wide,
        // so an 8x8 board gets floor(min(38.25, 67.5)) = 38 px cells.
        float cellFit = Mathf.Floor(Mathf.Min(regionH / level.Height,
            (W - 2f * sidePad) / level.Width));
        GridNode grid = new() { CellSize = cellFit };
        sub.AddChild(grid);
        grid.SetGrid(state.Grid);
        float w = level.Width * cellFit;
        float h = level.Height * cellFit;
        float gridY = WordmarkBand + (regionH - h) / 2f;
        grid.SetLayout(new Vector2((W - w) / 2f, gridY), new Vector2(w, h));

        await Wait(2.2);
        // At most three taps; the loop stops early when the level completes or no arrow can leave
        // the board.
        for (int move = 0; move < 3 && !state.IsComplete; move++)
        {
            var clearable = state.Grid.MovableIds().ToList();
            if (clearable.Count == 0)
                break;
            // The last move prefers an arrow that exits to the right.
            state.Tap(clearable.FirstOrDefault(
                id => move == 2 && state.Grid.Arrows[id].ExitDir == Direction.Right, clearable[0]));
            grid.UpdateGrid(state.Grid);
            // The first two taps get time to animate; the last wait is short, so the third tap is
            // caught mid-motion.
            await Wait(move < 2 ? 1.2 : 0.2);
        }
    }

    /// <summary>
    /// Cover 3: the shop card grid rendered against a fake economy, cropped to the nine
    /// cards and fitted between the wordmark band and the tagline strip.
    /// </summary>
    private async Task GridContent(SubViewport sub)
    {
        using FakeEconomy server = new() { Coins = 2000, Hearts = 1 };
        OnlineEconomy.RefreshWallet(null);
        // The shop client is reset both before and after the panel is used, so no test state set
        // here outlives this cover.
        ShopGridClient.SetForTest(null, null);
        // The shop panel is laid out on its own full 720x1280 viewport, then only the card area is
        // copied onto the cover.
        const float panelW = 720f, panelH = 1280f;
        SubViewport viewport = new()
        {
            Size = new Vector2I((int)panelW, (int)panelH),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(viewport);
        viewport.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(panelW, panelH) });
        ShopPanel panel = new();
        viewport.AddChild(panel);
        await Wait(1.2);
        ShopGridView grid = panel.GridView;
        Rect2 cards = grid.TileRect(0);
        // The crop is the union of tiles 0 to 8, so the shop grid must show at least nine cards.
        for (int i = 1; i < 9; i++)
            cards = cards.Merge(grid.TileRect(i));
        // Tile rects are local to the grid view, so the grid's global position is added to get
        // viewport pixels.
        Rect2I rect = new((Vector2I)(grid.GlobalPosition + cards.Position), (Vector2I)cards.Size);
        await Wait(2.0);
        Image shot = viewport.GetTexture().GetImage();
        shot.Convert(Image.Format.Rgba8);
        viewport.QueueFree();
        ShopGridClient.SetForTest(null, null);

        Image crop = shot.GetRegion(rect);
        const float gridH = H - WordmarkBand - TaglineBand;
        // The crop is scaled to fit 306 px high and 540 px wide, matching the board covers' region
        // and side padding.
        float fit = Mathf.Min(gridH / crop.GetHeight(), 540f / crop.GetWidth());
        crop.Resize((int)(crop.GetWidth() * fit), (int)(crop.GetHeight() * fit),
            Image.Interpolation.Lanczos);
        sub.AddChild(new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(crop),
            Position = new Vector2((W - crop.GetWidth()) / 2f, WordmarkBand + (gridH - crop.GetHeight()) / 2f),
            Size = crop.GetSize(),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
    }

    /// <summary>
    /// Top band: the wordmark at TitleWarm, fit to 84% of the cover width, centered in the
    /// band. Bottom strip: the tagline, centered.
    /// </summary>
    private partial class Lockup : Control
    {
        public Lockup()
        {
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            Font wordmark = UiType.ExtraBold;
            const float maxWidth = W * 0.84f;
            int size = UiType.FitSize(wordmark, "arrowVON", 112, 24, maxWidth);
            float width = wordmark.GetStringSize("arrowVON", HorizontalAlignment.Left,
                -1f, size).X;
            // The baseline is placed so the text's ascent-to-descent span centres in the 150 px
            // band, then pushed 6 px down.
            float baseline = (WordmarkBand
                + wordmark.GetAscent(size) - wordmark.GetDescent(size)) / 2f + 6f;
            DrawString(wordmark, new Vector2((W - width) / 2f, baseline), "arrowVON",
                fontSize: size, modulate: RouteStyle.TitleWarm);

            Font small = UiType.SemiBold;
            const int taglineSize = 22;
            float tagWidth = small.GetStringSize(ItchCoverShot.Tagline,
                HorizontalAlignment.Left, -1f, taglineSize).X;
            // The tagline baseline sits 8 px below the middle of the 44 px strip, at y = 500 - 22
            // + 8 = 486.
            DrawString(small, new Vector2((W - tagWidth) / 2f, H - TaglineBand / 2f + 8f),
                ItchCoverShot.Tagline, fontSize: taglineSize,
                modulate: new Color(RouteStyle.TitleWarm, 0.75f));
        }
    }
}
