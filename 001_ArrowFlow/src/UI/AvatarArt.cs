using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The illustrated avatar emblems: small SVG marks shown wherever a player
/// is shown. The learner only ever picks a number from the catalog; the
/// glyphs themselves are ours.
///
/// Loading stays lazy: an avatar is decoded on first draw, and when an SVG
/// fails to load the emblem falls back to the person glyph rather than a
/// blank tile.
/// </summary>
public static class AvatarArt
{
    public const int Count = 18; // avatar-01..17 in res://assets/avatars
    public const int DefaultId = 0; // drawn as the person glyph
    public const string DefaultLabel = "Default";

    // The canonical wire form: an "avatar:" prefixed catalog_id.
    private const string ServerPrefix = "avatar:";
    /// <summary>
    /// Fallback tile corner radius as a share of its height: a 64 px tile gets 16 px.
    /// </summary>
    private const float CornerFraction = 0.25f;
    // Carries a frame's identity on the same single free-form field, so no
    // schema change: "avatar:05|frame:neon" = emblem 05 in the Neon ring.
    private const string FramePrefix = "frame:";
    private const char Separator = '|';
    // Charm extensions ride the same field after the frame: emblem 05 in the
    // Ember ring with the Angler skin and the Confetti trail is written as
    // "avatar:05|frame:ember|skin:angler|trail:confetti". Each kind has its
    // own prefix, additive on a free-form field.
    private const string SkinPrefix = "skin:";
    private const string TrailPrefix = "trail:";
    private const int RingCornerSteps = 8;

    /// <summary>Clamps a catalog_id from the wire to a shippable emblem:
    /// standard 0..17, signature ids in their reserved bands, everything else
    /// the default.</summary>
    public static int Sanitize(int id)
        => id is >= 0 and < Count || FlagAvatar.ByAvatarId(id) is not null ? id : DefaultId;

    /// <summary>Encodes "an emblem with a frame": the emblem id plus the
    /// frame's identity as the "frame:" extension key (never a numeric frame
    /// id - old clients simply skip an unknown extension key). Frame 0 is the
    /// implicit default and encodes as the bare value, so a catalog without
    /// the cosmetics bonus round-trips unchanged.</summary>
    public static string ToServerValue(
        int id, int frameId = 0, string? skinId = null, string? effectId = null)
    {
        // Charm extensions ride the same free-form field in a fixed order:
        // frame, then skin, then trail - a trail or skin alone is a valid
        // value (and shows nothing in the plain emblem).
        var value = AvatarFrames.Sanitize(frameId) == 0
            ? ServerPrefix + Sanitize(id).ToString("00")
            : ServerPrefix + Sanitize(id).ToString("00") + Separator + FramePrefix
                + AvatarFrames.Key(frameId);
        // "default" and "none" are the implicit skin and trail, so they are left out. An id
        // failing IsWord is dropped without error.
        if (IsWord(skinId) && skinId != "default")
            value += Separator + SkinPrefix + skinId;
        if (IsWord(effectId) && effectId != "none")
            value += Separator + TrailPrefix + effectId;
        return value;
    }

    // The grammar charm ids use: lowercase letters, digits, dash, 1..32.
    // Anything else is left out of the value.
    private static bool IsWord(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= 32
           && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>The emblem id of a server avatar_id string: the "avatar:NN"
    /// catalog id, sanitized (signature ids in FlagAvatar's reserved bands
    /// are kept). Anything else, or anonymous, means the default
    /// emblem.</summary>
    public static int FromServerValue(string? value)
        => ParseServerValue(value).avatarId;

    /// <summary>Splits the value at each "|": the <c>avatar:NN</c> segment is
    /// the emblem, a "frame:&lt;key&gt;" segment is the frame being worn.
    /// Other extensions are skipped without complaint - that is how the
    /// extension point evolves without a schema change - and a malformed
    /// emblem reads as the default.</summary>
    public static (int avatarId, int frameId) ParseServerValue(string? value)
    {
        var avatarId = DefaultId;
        var frameId = 0;
        if (string.IsNullOrEmpty(value))
            return (avatarId, frameId);
        // Span slicing walks the value without allocating a substring per segment.
        var rest = value.AsSpan();
        while (!rest.IsEmpty)
        {
            var cut = rest.IndexOf(Separator);
            var part = cut < 0 ? rest : rest[..cut];
            rest = cut < 0 ? default : rest[(cut + 1)..];
            // Segments are read left to right, so a later avatar or frame segment overrides an
            // earlier one. Empty segments from "||" or a trailing "|" match no prefix and are
            // skipped. Skin and trail segments are never returned from here.
            if (part.StartsWith(ServerPrefix, StringComparison.Ordinal))
            {
                // Numeric only, culture-invariantly.
                if (int.TryParse(part[ServerPrefix.Length..],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    avatarId = Sanitize(parsed);
            }
            else if (part.StartsWith(FramePrefix, StringComparison.Ordinal))
            {
                frameId = AvatarFrames.FromKey(part[FramePrefix.Length..]);
            }
        }
        return (avatarId, frameId);
    }

    private static readonly Dictionary<int, Texture2D?> Cache = new();

    /// <summary>How many emblems have been handed to draw calls since
    /// startup.</summary>
    internal static int EmblemsDrawn { get; private set; }

    internal static string TexturePath(int id)
        => "res://assets/avatars/avatar-" + id.ToString("00") + ".svg";

    /// <summary>The decoded avatar, or null when it can't load (the emblem
    /// then draws the person glyph). Ids outside 1..17 return null, so a bad
    /// value can never string together a missing asset path.</summary>
    internal static Texture2D? Tex(int id)
    {
        // With Count 18 only ids 1..17 reach the loader.
        if (id is <= 0 or >= Count) // 0 is the default - caller handles it
            return null;
        // A failed load is cached as null too, so a broken asset warns once and is not retried on
        // later draws.
        if (!Cache.TryGetValue(id, out var t))
        {
            t = ResourceLoader.Load<Texture2D>(TexturePath(id), cacheMode: ResourceLoader.CacheMode.Reuse);
            if (t is null)
                GD.PushWarning($"AvatarArt: {TexturePath(id)} did not load; drawing the default");
            Cache[id] = t;
        }
        return t;
    }

    /// <summary>Draws one emblem into <paramref name="rect"/> at a constant
    /// <paramref name="alpha"/>, at motion time zero.</summary>
    public static void Draw(CanvasItem ci, int id, Rect2 rect, float alpha = 1f)
        => DrawAt(ci, id, rect, 0.0, alpha);

    /// <summary>
    /// Holds 4 corners × (RingCornerSteps + 1) points plus one closing point: 4 × 9 + 1 = 37.
    /// Changing RingCornerSteps means resizing this, or DrawRing writes past the end. The buffer is
    /// refilled on every DrawRing call.
    /// </summary>
    private static readonly Vector2[] RingLoop = new Vector2[37];

    /// <summary>Draws one emblem on the shared frame clock; only signature
    /// avatars move with it.</summary>
    public static void DrawLive(CanvasItem ci, int id, Rect2 rect, float alpha = 1f)
        => DrawAt(ci, id, rect, AvatarFrames.Clock, alpha);

    /// <summary>Whether an avatar's emblem is an animated signature
    /// drawing.</summary>
    public static bool Animates(int id) => FlagAvatarArt.Animates && ArrowFlow.Core.FlagAvatar.ByAvatarId(id) is not null;

    /// <summary>The motion time the last signature-avatar draw used (zero
    /// under reduced motion).</summary>
    internal static double LastFlagTime { get; private set; }

    public static void DrawAt(CanvasItem ci, int id, Rect2 rect, double t,
        float alpha = 1f)
    {
        if (ArrowFlow.Core.FlagAvatar.ByAvatarId(id) is { } signature)
        {
            // The recorded time is zero under reduced motion.
            LastFlagTime = MotionSettings.ReducedMotion ? 0.0 : t;
            FlagAvatarArt.Draw(ci, signature, rect, t, alpha);
            return;
        }
        // Signature ids have already returned above. Here an out-of-range id sanitizes to 0, and
        // Tex(0) is null, so it draws the person glyph.
        var tex = Tex(Sanitize(id));
        if (tex is null)
        {
            CanvasDrawing.DrawRoundedFlatRect(ci, rect, new Color(RouteStyle.PanelInset, alpha),
                rect.Size.Y * CornerFraction);
            Icons.Draw(ci, "user", rect.GetCenter(), Mathf.Round(rect.Size.Y * 0.5f),
                new Color(RouteStyle.TitleWarm, alpha));
            return;
        }
        // Only an inherited filter is replaced; one the item sets explicitly is kept. The change
        // stays on the CanvasItem after this call.
        if (ci.TextureFilter == CanvasItem.TextureFilterEnum.ParentNode)
            ci.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps; // inherited smoothing
        ci.DrawTextureRect(tex, rect, false, new Color(1f, 1f, 1f, alpha));
        // Counts texture draws only; the fallback glyph and signature drawings do not increment
        // it.
        EmblemsDrawn++;
    }

    /// <summary>Outlines whatever grows inside <paramref name="rect"/> with a
    /// ring that follows it around its corners instead of boxing it: the
    /// frame rect is inset by half the width (so the stroke sits inside it)
    /// and corner-rounded at <paramref name="radius"/>.</summary>
    public static void DrawRing(CanvasItem ci, Rect2 rect, Color color,
        int width, float radius)
    {
        var inset = width / 2f;
        var r = rect.Grow(-inset);
        // Keeps the radius between zero and half the shorter side so opposite arcs never cross.
        // E.g. width 4, radius 10 gives inset 2 and rr 8.
        var rr = Mathf.Clamp(radius - inset, 0f, Mathf.Min(r.Size.X, r.Size.Y) / 2f);
        var c0 = new Vector2(r.Position.X + rr, r.Position.Y + rr);
        var c1 = new Vector2(r.End.X - rr, r.Position.Y + rr);
        var c2 = new Vector2(r.End.X - rr, r.End.Y - rr);
        var c3 = new Vector2(r.Position.X + rr, r.End.Y - rr);
        var i = 0;
        foreach (var (center, q) in new[] { (c0, 0), (c1, 1), (c2, 2), (c3, 3) })
            for (var s = 0; s <= RingCornerSteps; s++)
            {
                // Each corner sweeps a quarter turn, starting at π (pointing left) for the
                // top-left corner. With Godot's y-down axis the loop runs clockwise on screen;
                // e.g. q = 1, s = 4 gives π + 1.5·π/2 = 7π/4, the middle of the top-right arc.
                var a = Mathf.Pi + (q + s / (float)RingCornerSteps) * Mathf.Pi / 2f;
                RingLoop[i++] = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
            }
        // Repeats the first point so the polyline closes the loop.
        RingLoop[i] = RingLoop[0];
        ci.DrawPolyline(RingLoop, color, width, true);
    }

    /// <summary>Draws a frame around whatever grows in
    /// <paramref name="avatarRect"/>.</summary>
    public static void DrawFrame(CanvasItem ci, int frameId, Rect2 avatarRect, float alpha = 1f)
        => AvatarFrames.Draw(ci, frameId, avatarRect, alpha);

    /// <summary>Draws a framed emblem at a constant <paramref name="alpha"/> on
    /// the shared frame clock; signature avatars
    /// ride their own cycle inside the frame.</summary>
    public static void DrawFramed(CanvasItem ci, int avatarId, int frameId, Rect2 rect,
        float alpha = 1f)
    {
        // The emblem is drawn first so the frame lands on top of it.
        DrawLive(ci, avatarId, rect, alpha);
        DrawFrame(ci, frameId, rect, alpha);
    }
}
