using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;

namespace ArrowFlow.UI;

/// Flat icon set, rasterized from SVG (Image.LoadSvgFromString ->
/// Image.FixAlphaEdges -> ImageTexture).
///
/// All icons and chess pieces are rasterized at physical pixel size and
/// drawn back at logical size (DrawSharp), otherwise DrawTextureRect
/// upscaling makes symbols look soft on high-density screens.
///
/// DeviceScale() answers from the root viewport's final transform and falls
/// back to 1.0 when no scene tree is running, so the prewarm path stays
/// headless-safe.
public static class Icons
{
    /// SVGs live in res://assets/icons and are stored as .svg.txt.
    private const float SvgBaseSize = 24f;
    private const string SourceExt = ".svg.txt";

    /// Upper bound for rasterized target size in px (per axis).
    private const int MaxTexturePx = 1024;

    /// Stroke width of the Tabler glyphs in viewBox units.
    private const float TablerStrokeUnits = 2f;

    /// Small rasters get a thicker stroke so lines stay at least MinStrokePx
    /// pixels wide, up to MaxStrokeUnits in viewBox units.
    private const float MinStrokePx = 1.75f;
    private const float MaxStrokeUnits = 3.2f;

    internal static float ScaleOverrideForTest;

    /// Opacity of the translucent chip behind on-surface icons.
    private const float ChipOpacity = 0.7f;
    private const float ChipPad = 10f;       // chip margin around the icon
    private const float ChipRadius = 14f;
    private const float ChipLabelGap = 8f;   // space between icon and label text
    private const float PieceShadowDrop = 0.7f; // logical px below the face art

    /// The piece faces' nominal 22 x 20 box (viewBox 1 2 22 20).
    private const float PieceBoxX = 1f;
    private const float PieceBoxW = 22f;
    private const float PieceBoxTop = 2f;
    private const float PieceBoxH = 20f;

    // ---- Resize settle ----
    // A scale change while textures are cached waits until the ratio has
    // held still for ResizeSettleSec before the cache is rebuilt.
    private const double ResizeSettleSec = 0.25;
    /// Latest ratio observed during a still-running settle timer.
    private static float _pendingScale;
    /// Engine-clock deadline (Godot.Time.GetTicksMsec) of the settle timer.
    private static ulong _settleAtMsec;
    private static bool _settleTimerArmed;

    /// Rasterization cache, keyed by (name, target px size). AdoptScale
    /// clears it on a ratio change.
    private static readonly Dictionary<(string, int), Godot.Texture2D> Cache = new();

    /// The root viewport's scale, rounded to 2 decimals; 1.0 without a scene
    /// tree or for a degenerate value. Every call re-reads the live value.
    internal static float DeviceScale()
    {
        var forcedScale = ScaleOverrideForTest;
        // A positive override beats the viewport and also bypasses the settle delay in SyncScale.
        float liveScale = forcedScale > 0
            ? forcedScale
            : (Engine.GetMainLoop() is SceneTree tree
                ? tree.Root.GetFinalTransform().Scale.X
                : 1f);
        // Non-finite or near-zero scales would produce absurd raster sizes, so they fall back to
        // 1. Rounding to 2 decimals stops tiny float jitter from counting as a change.
        return !float.IsFinite(liveScale) || liveScale <= 0.05f
            ? 1f
            : Mathf.Round(liveScale * 100f) / 100f;
    }

    internal static int CacheCount => Cache.Count;

    public static void Prewarm()
    {
        // Rasterizes every non-piece icon at the two common sizes.
        using var dir = DirAccess.Open("res://assets/icons");
        if (dir == null) return;
        dir.ListDirBegin();
        var file = dir.GetNext();
        while (file != "")
        {
            if (file.EndsWith(SourceExt) && !dir.CurrentIsDir())
            {
                // This strips the extension, so the name matches what Tex expects.
                var name = file[..^SourceExt.Length];
                // Piece sources are skipped because they need a look and are composed by PieceTex
                // instead.
                if (!IsPieceSource(name))
                {
                    // Prewarming only helps when these sizes and the current scale match later
                    // draws, because the cache is keyed in pixels.
                    Tex(name, 50f);
                    Tex(name, 34f);
                }
            }
            file = dir.GetNext();
        }
        dir.ListDirEnd();
    }

    public static void Draw(CanvasItem ci, string name, Vector2 center, float size, Color tint)
    {
        var tex = Tex(name, size);
        if (tex != null) DrawSharp(ci, tex, center, tint);
    }

    /// Draws the rasterized texture at its true pixel size: logical size and
    /// position are snapped to physical pixels via the cache scale.
    internal static void DrawSharp(CanvasItem ci, Texture2D tex, Vector2 center, Color tint)
    {
        // The textures carry mipmaps, so an unset filter becomes linear
        // with mipmaps.
        if (ci.TextureFilter == CanvasItem.TextureFilterEnum.ParentNode)
            ci.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        var pixel = _cacheScale;
        // Dividing by the cache scale, not the live one, keeps the size in step with the scale the
        // texture was rasterized at while a resize is still settling.
        var logicalSize = new Vector2(tex.GetWidth(), tex.GetHeight()) / pixel;
        // Rounding in physical pixels puts the texture's top-left on a whole device pixel. At
        // scale 1.5 with a 75 px texture, the logical size is 50; a center of 100.3 gives (100.3 -
        // 25) * 1.5 = 112.95, which rounds to 113, so the logical position is about 75.33.
        var logicalPos = ((center - logicalSize / 2f) * pixel).Round() / pixel;
        ci.DrawTextureRect(tex, new Rect2(logicalPos, logicalSize), false, tint);
    }

    /// An icon drawn on a translucent chip (white on dark surfaces, black on
    /// light ones), with an optional label to its right.
    public static void DrawOnChip(CanvasItem ci, string name, Vector2 center, float size,
        bool surfaceIsDark, string label = null, Font labelFont = null, int labelFontSize = 0)
    {
        var chip = surfaceIsDark
            ? new Color(1f, 1f, 1f, ChipOpacity)
            : new Color(0f, 0f, 0f, ChipOpacity);
        var piece = surfaceIsDark ? RouteStyle.TextDark : RouteStyle.PanelCream;
        var labelWidth = label != null && labelFont != null
            ? labelFont.GetStringSize(label, HorizontalAlignment.Left, -1f, labelFontSize).X : 0f;
        float chipWidth = size + (labelWidth > 0f ? ChipLabelGap + labelWidth : 0f);
        var chipSize = new Vector2(chipWidth + 2 * ChipPad, size + 2 * ChipPad);
        var chipRect = new Rect2(
            new Vector2(center.X - size / 2f - ChipPad, center.Y - chipSize.Y / 2f), chipSize);
        var box = new StyleBoxFlat { BgColor = chip };
        box.SetCornerRadiusAll((int)ChipRadius);
        ci.DrawStyleBox(box, chipRect);
        Draw(ci, name, center, size, piece);
        if (labelWidth > 0f)
        {
            ci.DrawString(labelFont,
                new Vector2(center.X + size / 2f + ChipLabelGap, center.Y + labelFontSize / 2.8f),
                label, HorizontalAlignment.Left, -1, labelFontSize, piece);
        }
    }

    internal static Texture2D Tex(string name, float size)
    {
        SyncScale();
        // This is the physical pixel size that the cache key uses, clamped to 1..1024. For
        // example, size 34 at scale 2 gives 68, and a size of 0 still gives a 1 px raster.
        var target = Mathf.Clamp((int)Mathf.Round(size * _cacheScale), 1, MaxTexturePx);
        var key = (name, target);
        // The key holds the pixel size, not the logical size, so two logical sizes that round to
        // the same pixels share one texture.
        if (Cache.TryGetValue(key, out var cached)) return cached;

        using var file = FileAccess.Open($"res://assets/icons/{name}{SourceExt}", FileAccess.ModeFlags.Read);
        if (file == null)
        {
            GD.PushWarning($"Icon not found: {name}");
            return null;
        }
        // Paint is forced to white so the tint passed to DrawTextureRect sets the final color.
        var source = file.GetAsText().Replace("currentColor", "#FFFFFF");
        // Small rasters get a thicker stroke so lines stay at least
        // MinStrokePx pixels wide.
        var floored = Mathf.Clamp(SvgBaseSize * MinStrokePx / target, TablerStrokeUnits, MaxStrokeUnits);
        // Only the exact text stroke-width="2" is rewritten, because the float 2 formats as "2".
        // Any other spelling in the source keeps its width.
        if (floored > TablerStrokeUnits)
            source = source.Replace($"stroke-width=\"{TablerStrokeUnits}\"",
                $"stroke-width=\"{floored.ToString("0.##", CultureInfo.InvariantCulture)}\"");
        var tex = Rasterize(source, target / SvgBaseSize);
        if (tex == null) GD.PushWarning($"Failed to parse icon SVG: {name}");
        else Cache[key] = tex;
        return tex;
    }

    internal static Texture2D Rasterize(string svg, float scale)
    {
        var image = new Image();
        if (image.LoadSvgFromString(svg, scale) != Error.Ok)
            return null;
        image.FixAlphaEdges();
        // Mipmaps keep icons readable when drawn below their raster size.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// Rasterizes an arbitrary SVG at the current scale, cached under the
    /// given key.
    internal static Texture2D SvgTexture(string key, string svg, float viewBox, float logicalSize)
    {
        SyncScale();
        var target = Mathf.Clamp((int)Mathf.Round(logicalSize * _cacheScale), 1, MaxTexturePx);
        if (Cache.TryGetValue((key, target), out var cached)) return cached;
        // Scale is target over viewBox, so a viewBox of 48 at a target of 96 px rasterizes at 2x.
        var tex = Rasterize(svg, target / viewBox);
        if (tex != null) Cache[(key, target)] = tex;
        return tex;
    }

    /// Piece sets.
    internal enum PieceSet
    {
        /// Local flat glyphs, kind -> file:
        /// pawn->chess-filled, knight->chess-knight-filled,
        /// bishop->chess-bishop-filled, rook->chess-rook-filled,
        /// queen->chess-queen-filled, king->chess-king-filled.
        Tabler,
        /// FontAwesome chess-piece solid paths, recolored with the look's
        /// face gradient.
        FontAwesome,
        /// Cburnett pieces: original art with soft black shadows, not
        /// recolored.
        Cburnett,
    }

    internal static readonly string[] PieceKinds = ["pawn", "knight", "bishop", "rook", "queen", "king"];

    /// Face gradient colors and piece side.
    internal readonly record struct PieceLook(Godot.Color Top, Godot.Color Bottom, bool Black);

    /// res:// SVG source's file name without the .svg.txt extension.
    internal static string PieceFile(PieceSet set, string kind, bool black) => set switch
    {
        PieceSet.FontAwesome => $"fa-chess-{kind}",
        PieceSet.Cburnett => $"cb-{(black ? 'b' : 'w')}{(kind == "knight" ? 'N' : char.ToUpperInvariant(kind[0]))}",
        _ => kind == "pawn" ? "chess-filled" : $"chess-{kind}-filled",
    };

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator, as SVG requires, on any system
    /// locale.
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// Full colored piece SVG, fit-scaled into the 24x24 canvas: Cburnett art
    /// gets stacked black drop silhouettes beneath it, the other sets get
    /// dark outline layers under a gradient-filled copy of their paths.
    internal static string PieceSvg(PieceSet set, string source, PieceLook look)
    {
        // The art's viewBox decides the fit.
        var vbMatch = Regex.Match(source, @"viewBox=""([-\d.]+) ([-\d.]+) ([-\d.]+) ([-\d.]+)""");
        var vb = vbMatch.Success
            ? Enumerable.Range(1, 4).Select(i => float.Parse(vbMatch.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray()
            : [0f, 0f, SvgBaseSize, SvgBaseSize];
        float vx = vb[0], vy = vb[1], vbW = vb[2], vbH = vb[3];
        // Fit box: the nominal 22 x 20 piece box; Tabler glyphs fill the
        // whole canvas, Cburnett art uses a fixed crop.
        float boxX = PieceBoxX, boxY = PieceBoxTop, boxW = PieceBoxW, boxH = PieceBoxH;
        if (set == PieceSet.Tabler)
        {
            boxX = 0f; boxY = 0f; boxW = SvgBaseSize; boxH = SvgBaseSize;
        }
        else if (set == PieceSet.Cburnett)
        {
            // Cburnett uses a fixed crop whatever viewBox the file declares, fitted into a
            // 22-unit-high box. For example, s = min(22/39, 22/36) ≈ 0.564.
            vx = 3f; vy = 4f; vbW = 39f; vbH = 36f;
            boxY = 1f; boxH = 22f;
        }
        // center the art in the fit box
        var s = Mathf.Min(boxW / vbW, boxH / vbH);
        var tx = boxX + (boxW - vbW * s) / 2f - vx * s;
        var ty = boxY + (boxH - vbH * s) / 2f - vy * s;
        var fit = $"translate({F(tx)} {F(ty)}) scale({F(s)})";

        if (set == PieceSet.Cburnett) // soft black shadow, untouched art
        {
            var body = Regex.Match(source, @"<svg[^>]*>(.*)</svg>", RegexOptions.Singleline).Groups[1].Value;
            // All of the art's colors go to black for the shadow copies.
            var silhouette = Regex.Replace(body, @"#[0-9a-fA-F]{3,6}\b", "#000");
            string Silhouette(float drop, float opacity) =>
                $"<g opacity=\"{F(opacity)}\" transform=\"translate(0 {F(drop)}) {fit}\">{silhouette}</g>";
            return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\">" +
                   Silhouette(1.3f, 0.05f) +
                   Silhouette(1.0f, 0.07f) +
                   Silhouette(0.7f, 0.10f) +
                   $"<g transform=\"{fit}\">{body}</g></svg>";
        }

        // Gradient range in the art's own units: the piece box for Tabler,
        // the viewBox height otherwise.
        float gradTop = set == PieceSet.Tabler ? 2f : vy;
        float gradBottom = set == PieceSet.Tabler ? PieceBoxTop + PieceBoxH : vy + vbH;
        // Only self-closing path elements are copied. Other shapes in the source are not drawn in
        // the outline or face layers.
        var paths = string.Concat(Regex.Matches(source, @"<path[^>]*/>").Select(m => m.Value));
        // One translucent black layer of the paths; grow>0 adds a stroke of
        // that many canvas units around them.
        string Outline(float opacity, float grow) =>
            $"<g fill=\"#000\" opacity=\"{F(opacity)}\"" +
            (grow > 0f ? $" stroke=\"#000\" stroke-linejoin=\"round\" stroke-width=\"{F(grow / s)}\">" : ">") +
            $"{paths}</g>";
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\">" +
               $"<defs><linearGradient id=\"pg\" gradientUnits=\"userSpaceOnUse\" " +
               $"x1=\"0\" y1=\"{F(gradTop)}\" x2=\"0\" y2=\"{F(gradBottom)}\"><stop offset=\"0\" stop-color=\"#{look.Top.ToHtml(false)}\"/>" +
               $"<stop offset=\"1\" stop-color=\"#{look.Bottom.ToHtml(false)}\"/></linearGradient></defs>" +
               // dark shadow layers, dropped below the face
               $"<g transform=\"translate(0 {F(PieceShadowDrop)})\"><g transform=\"{fit}\">" +
               Outline(0.07f, 1.6f) +
               Outline(0.09f, 0.8f) +
               Outline(0.12f, 0f) +
               $"</g></g><g transform=\"{fit}\"><g fill=\"url(#pg)\">{paths}</g></g></svg>";
    }

    /// Composed piece texture (cached per file, look colors and size).
    internal static Texture2D PieceTex(PieceSet set, string kind, float size, PieceLook look)
    {
        SyncScale();
        var target = Mathf.Clamp((int)Mathf.Round(size * _cacheScale), 1, MaxTexturePx);
        var file = PieceFile(set, kind, look.Black);
        // Cburnett art is not recolored, so its key leaves out the look colors and all looks share
        // one texture.
        var colors = set == PieceSet.Cburnett ? "" : $"|{look.Top.ToHtml(false)}|{look.Bottom.ToHtml(false)}";
        var key = (file + colors, target);
        if (Cache.TryGetValue(key, out var cached)) return cached;
        using var src = FileAccess.Open($"res://assets/icons/{file}{SourceExt}", FileAccess.ModeFlags.Read);
        if (src == null) { GD.PushWarning($"Piece not found: {file}"); return null; }
        var tex = Rasterize(PieceSvg(set, src.GetAsText(), look), target / SvgBaseSize);
        if (tex == null) GD.PushWarning($"Failed to parse piece SVG: {file}");
        else Cache[key] = tex;
        return tex;
    }

    /// Draws a piece texture with the given opacity.
    internal static void DrawPiece(CanvasItem ci, PieceSet set, string kind, Vector2 center,
        float size, PieceLook look, float alpha = 1f)
    {
        var tex = PieceTex(set, kind, size, look);
        if (tex != null) DrawSharp(ci, tex, center, new Color(1f, 1f, 1f, alpha));
    }

    internal static bool IsPieceSource(string name) =>
        name.StartsWith("fa-") || name.StartsWith("cb-");

    /// Brings the cache to the current display scale. While textures are
    /// cached and a scene tree runs, a change is only adopted once the ratio
    /// has held still for ResizeSettleSec; every later divergence pushes the
    /// deadline out.
    private static void SyncScale()
    {
        var cur = DeviceScale();
        if (Mathf.IsEqualApprox(cur, _cacheScale)) return;
        // A test override, an empty cache or no scene tree adopts at once.
        if (!(ScaleOverrideForTest > 0) && Cache.Count > 0 && Engine.GetMainLoop() is SceneTree tree)
        {
            _pendingScale = cur;
            // Every call that sees a different ratio moves the deadline out again, so the cache is
            // rebuilt only after 0.25 s without a change.
            _settleAtMsec = Time.GetTicksMsec() + (ulong)(ResizeSettleSec * 1000);
            // Only one timer runs at a time. Later changes just update the pending ratio and the
            // deadline.
            if (!_settleTimerArmed) ArmSettleTimer(tree);
            return;
        }
        AdoptScale(cur);
    }

    private static void ArmSettleTimer(SceneTree tree)
    {
        _settleTimerArmed = true;
        tree.CreateTimer(ResizeSettleSec).Timeout += () =>
        {
            _settleTimerArmed = false;
            // A divergence after this timer was armed pushed the deadline
            // out: wait for the rest.
            if (Time.GetTicksMsec() < _settleAtMsec) { ArmSettleTimer(tree); return; }
            // The ratio went back to the cached one before settling, so the cache stays as it is.
            if (Mathf.IsEqualApprox(_pendingScale, _cacheScale)) return;
            AdoptScale(_pendingScale);
            // Cached textures are gone, so every canvas item repaints and rasterizes again at the
            // new scale.
            QueueRedrawAll(tree.Root);
        };
    }

    /// Drops every cached texture and switches to the new scale.
    private static void AdoptScale(float scale)
    {
        Cache.Clear();
        _cacheScale = scale;
    }

    private static void QueueRedrawAll(Node node)
    {
        if (node is CanvasItem ci) ci.QueueRedraw();
        for (var i = 0; i < node.GetChildCount(); i++)
            QueueRedrawAll(node.GetChild(i));
    }

    private static float _cacheScale = 1f;
}
