using Godot;
using System;
using System.Collections.Generic;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// One leaderboard tile: the rank or a medal ribbon, an avatar chip,
/// the name and its score.
/// 
/// The medal ribbon marks the top three. The player's own row is
/// outlined in the app's orange on a warmer panel hue. Tapping any row
/// opens its card.
/// </summary>
internal partial class LeagueRow : Control
{
    /// <summary>The standing this row carries.</summary>
    public LiveLeagueEntry Entry;
    /// <summary>This season's finish, `null` while the race is running.</summary>
    public RowResult? Result;
    /// <summary>The league screen that hosts the row.</summary>
    internal LeagueScreen Host;
    private RowMotionLayer _layer;

    /// <summary>What still reads as a tap rather than a swipe.</summary>
    internal const float TapSlop = 12f;
    private Vector2? _tapStart;

    /// <summary>How often the row drew its face. A diagnostic for
    /// tests.</summary>
    internal int Draws;

    /// <summary>The score, ticking its cells to the new value.</summary>
    private FlipDigits _flip;

    /// <summary>The derived motion: score gains, avatar fades and
    /// rank rises.</summary>
    private RowFx _fx;

    /// <summary>The score's font size.</summary>
    internal const int ScoreSize = 22;

    private const float BadgeHeight = 46f;
    private const float MedalSize = 34f;

    /// <summary>The medal ribbon's scale against the row's.</summary>
    internal const float RibbonScale = 1.5f;

    /// <summary>The row's rest scale. Short screens shrink it.</summary>
    internal float Scale = 1f;

    /// <summary>The chip's diameter at rest.</summary>
    internal const float AvatarSize = 44f;
    internal const float AvatarShift = 10f;
    private const float AvatarNameGap = 18f;

    /// <summary>The green of an avatar's live presence dot.</summary>
    internal static readonly Color OnlineDot = ArrowFlow.UI.OnlineDot.Green;

    public LeagueRow()
    {
        // Pass lets the event reach this row and then the scrolling parent, so swipes still scroll
        // the list.
        MouseFilter = MouseFilterEnum.Pass;
    }

    // Swiping a row scrolls the list. A still tap opens its card.
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } e)
            return;
        // The press position is kept so the release can tell a tap from a drag. Any release clears
        // it, so a later release without a press opens nothing.
        if (e.Pressed)
            _tapStart = e.GlobalPosition;
        else if (_tapStart is { } start && (e.GlobalPosition - start).Length() < TapSlop)
            Tap(e.GlobalPosition);
        if (!e.Pressed)
            _tapStart = null;
    }

    /// <summary>Opens the tapped player's card.</summary>
    internal PlayerCardSheet Tap(Vector2 globalAt) => Host?.OpenPlayerCard(Entry, globalAt);

    public override void _Ready()
    {
        // The motion layer covers the whole row and is added after the face is set up, so its
        // drawing sits above the face.
        _layer = new RowMotionLayer { Name = "Motion", Host = Host };
        _layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_layer);
        _layer.Configure(Entry, scale: Scale);
    }

    /// <summary>Sets the rest scale and the tile height, for short
    /// screens.</summary>
    internal void ApplyScale(float scale, float height)
    {
        Scale = scale;
        // Only the height changes; the minimum width stays as it was.
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, height);
        _layer?.Configure(Entry, scale: scale);
        QueueRedraw();
    }

    // The face under the decorative layer, in the row's own frame.
    public override void _Draw()
    {
        Draws++;
        // medals: false leaves ribbon and medal out of the row's own face; the motion layer
        // configured with the same entry is the other layer drawn over it.
        DrawRowContent(this, new Rect2(Vector2.Zero, Size), Entry, Entry.IsPlayer, Result, Scale, medals: false);
    }

    /// <summary>The score cells, for a test that counts what the
    /// turnover animates. `Null` until the row turns a score over.</summary>
    internal FlipDigits Flip => _flip;
    internal RowFx Fx => _fx;

    /// <summary>
    /// Applies one turnover: the new face with its motion started off
    /// the old one. A row that is not in the tree or has no width yet
    /// shows the new face outright.
    /// </summary>
    internal void ApplyChange(in RowChange change)
    {
        var from = Entry;
        Entry = change.New;
        _layer?.Configure(Entry, scale: Scale);
        QueueRedraw();

        // A row outside the tree or with no width has no slots to animate from, so only the new
        // face is set; the redraw above still runs.
        if (!IsInsideTree() || Size.X <= 0)
            return;
        // Slots are laid out against the new score, so the flip and the gain float land where the
        // new badge sits.
        var slots = Slots(new Rect2(Vector2.Zero, Size), Entry.Score, Scale);

        if (change.ScoreChanged)
        {
            // The flip layer is made on the first score change and reused after that.
            _flip ??= NewFlip();
            _flip.Start(from.Score, Entry.Score, slots.ScoreX, Size.Y / 2f, UiType.Bold,
                        ScoreSize, RouteStyle.TextDark, LeagueArt.Chip, MotionSettings.ReducedMotion);
            // A gain shows a positive float; a drop passes the negative difference (for example
            // 120 to 100 gives -20).
            if (change.ScoreGain > 0)
                (_fx ??= NewFx()).ShowGain(change.ScoreGain, slots.Badge);
            else if (change.New.Score < change.Old.Score)
                (_fx ??= NewFx()).ShowGain(change.New.Score - change.Old.Score, slots.Badge);
        }
        // The avatar crossfade skips the player's own row, whose face comes from local settings,
        // and is skipped under reduced motion.
        if (change.AvatarChanged && !Entry.IsPlayer && !MotionSettings.ReducedMotion)
            (_fx ??= NewFx()).FadeAvatar(from, slots.Avatar);
        // A row that passed others climbs.
        if (change.Old.Rank > 0 && change.New.Rank < change.Old.Rank)
            (_fx ??= NewFx()).Rise();
    }

    private FlipDigits NewFlip()
    {
        var layer = new FlipDigits
        {
            Name = "Flip",
            CanDraw = () => Host?.CanAnimate ?? true,
        };
        layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    private RowFx NewFx()
    {
        var fx = new RowFx { Name = "Fx", Row = this };
        fx.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(fx);
        return fx;
    }

    /// <summary>A hue for a name, for the plain dot shown behind the
    /// first letter when no avatar is resolved.</summary>
    internal static Color AvatarColorFor(string name)
    {
        // The hash is cast to uint before the modulo so a negative hash still gives an index from
        // 0 to 5. string.GetHashCode is randomized per process on .NET, so the same name can get a
        // different hue on the next launch.
        var idx = (int)((uint)name.GetHashCode() % (uint)AvatarPalette.Length);
        return AvatarPalette[idx];
    }
    private static readonly Color[] AvatarPalette =
    [
        RouteStyle.AccentOrange, RouteStyle.AccentPurple, RouteStyle.LeagueBronze,
        RouteStyle.LeagueSilver, RouteStyle.LeagueGold, RouteStyle.FireMid,
    ];

    /// <summary>The chip's letter, or `?` for an empty name.</summary>
    internal static string InitialFor(string name) => name.Length > 0 ? name[..1].ToUpperInvariant() : "?";

    /// <summary>The medal ribbon only marks the top three.</summary>
    internal static bool HasRibbon(long rank) => rank is >= 1 and <= 3;

    /// <summary>The row's fill. The player's row sits on the panel
    /// inset pulled a step toward the app's orange.</summary>
    internal static Color FillFor(bool own) => own
        ? RouteStyle.PanelInset.Lerp(RouteStyle.AccentOrange, 0.22f)
        : RouteStyle.PanelInset;

    /// <summary>The own-row outline: the app's orange, transparent on
    /// every other row.</summary>
    internal static Color OutlineFor(bool own) => own ? RouteStyle.AccentOrange : Colors.Transparent;

    /// <summary>An online entry's presence dot on its avatar chip's
    /// rim.</summary>
    internal static void DrawOnlineDot(CanvasItem ci, LiveLeagueEntry entry, Rect2 tile, bool highlightPlayer)
    {
        if (!entry.Online)
            return;
        var center = ProfileAvatar.PresenceDotCenter(tile.GetCenter(), tile.Size.X / 2f);
        ArrowFlow.UI.OnlineDot.Draw(ci, center, 6.3f, FillFor(highlightPlayer), ArrowFlow.UI.OnlineDot.PhaseFor(entry.Rank));
    }

    /// <summary>Where each part of a row sits, in the row's frame.</summary>
    internal readonly record struct RowSlots(
        Vector2 RankCenter, Rect2 Avatar, float NameX, Rect2 Badge,
        Vector2 MedalCenter, float MedalSize, float ScoreX);

    /// <summary>Every slot's start on a row, as local positions inside
    /// it. The row's own face lays its slots out from these and the
    /// numbers tween the same ones against the new row.</summary>
    internal static RowSlots Slots(Rect2 rect, long score, float k)
    {
        float cy = rect.GetCenter().Y;
        // Every offset is multiplied by k. At k = 1 the rank centre sits 42 px in, and the avatar
        // starts at 78 px.
        float pad = 16f * k;
        float x = rect.Position.X + pad;
        var rankCenter = new Vector2(x + 26f * k, cy);

        x += 62f * k;
        float s = AvatarSize * k;
        var avatar = new Rect2(x, cy - s / 2f, s, s);
        float nameX = avatar.End.X + AvatarNameGap * k;

        float medalSz = MedalSize * k;
        float scoreW = LeagueArt.Width(UiType.Bold, score.ToString(), ScoreSize);
        // Badge width is inner pad, medal, gap, score text and outer pad. At k = 1 with a 40 px
        // score that is 8+34+8+40+16 = 106 px.
        float badgeW = 8f * k + medalSz + 8f * k + scoreW + pad;
        var badge = new Rect2(rect.End.X - pad - badgeW, cy - BadgeHeight * k / 2f, badgeW, BadgeHeight * k);
        var medalCenter = new Vector2(badge.Position.X + 8f * k + medalSz / 2f, cy);
        // The score's left edge is at badge start + pad + medal, so the flip and the face put the
        // digits in the same place.
        return new RowSlots(rankCenter, avatar, nameX, badge, medalCenter, medalSz, badge.Position.X + pad + medalSz);
    }

    /// <summary>The row's full face, drawn into any canvas item.
    /// `scale` grows every slot.</summary>
    public static void DrawRowContent(
        CanvasItem ci, Rect2 rect, LiveLeagueEntry entry, bool highlightPlayer,
        RowResult? result = null, float scale = 1f, bool medals = true)
    {
        var k = scale;
        var center = rect.Position + rect.Size / 2f;
        if (highlightPlayer)
        {
            // Two outlines are drawn before the fill: a faint outer glow and a solid orange ring.
            // The fill drawn after covers everything but a thin rim.
            CanvasDrawing.DrawRoundedFlatRect(ci, rect.Grow(5f), new Color(OutlineFor(true), 0.2f), 30f);
            CanvasDrawing.DrawRoundedFlatRect(ci, rect.Grow(2.5f), OutlineFor(true), 26f);
        }

        CanvasDrawing.DrawRoundedFlatRect(ci, rect, FillFor(highlightPlayer), 24f);
        float cy = rect.GetCenter().Y;
        var slots = Slots(rect, entry.Score, k);
        var rankCenter = slots.RankCenter;
        if (HasRibbon(entry.Rank))
        {
            if (medals)
                LeagueArt.DrawRibbon(ci, slots.RankCenter, entry.Rank, RibbonScale * k);
        }
        else
        {
            // An unranked entry (rank 0 or below) shows a dash in place of a number.
            LeagueArt.TextCentered(ci, UiType.SemiBold, entry.Rank > 0 ? entry.Rank.ToString() : "–", rankCenter, UiType.Heading, RouteStyle.TitleWarm);
        }

        string displayName = DisplayName(entry);
        DrawAvatar(ci, entry, slots.Avatar, highlightPlayer, k);

        float nameX = slots.NameX;
        var badge = slots.Badge;
        CanvasDrawing.DrawRoundedFlatRect(ci, badge, LeagueArt.Chip, badge.Size.Y / 2f);
        if (medals)
            LeagueArt.DrawMedal(ci, slots.MedalCenter, slots.MedalSize);
        LeagueArt.Text(ci, UiType.Bold, entry.Score.ToString(), new Vector2(slots.ScoreX, center.Y), ScoreSize, RouteStyle.TextDark);

        // The name stops short of the badge by a gap that scales with k; Fit ellipsizes it to that
        // width.
        float maxRight = badge.Position.X - 12f * k;
        var nameFont = highlightPlayer ? UiType.Bold : UiType.SemiBold;
        // With a result line the name moves up to make room for the tag line below it.
        float nameY = result is null ? center.Y : cy - 15f;
        LeagueArt.Text(ci, nameFont, Fit(nameFont, displayName, UiType.Body, maxRight - nameX), new Vector2(nameX, nameY), UiType.Body, highlightPlayer ? RouteStyle.AccentOrange : RouteStyle.TextDark);

        if (result is { } finish)
            DrawResultLine(ci, new Vector2(nameX, cy + 16f), finish, maxRight);
    }

    /// <summary>The row's avatar chip with its frame. A row without an
    /// avatar shows a coloured dot with the name's first letter.</summary>
    internal static void DrawAvatar(CanvasItem ci, LiveLeagueEntry entry, Rect2 tile, bool highlightPlayer, float k = 1f)
    {
        int faceId = AvatarFor(entry);
        // An avatar id of 0 after sanitizing means none, so the lettered dot is drawn instead.
        if (faceId != 0)
        {
            AvatarArt.DrawLive(ci, faceId, tile, 1f);
            // The gold ring marks first place on both the image chip and the letter dot.
            if (entry.Rank == 1)
                AvatarArt.DrawRing(ci, tile.Grow(3f * k), RouteStyle.LeagueGold, 4, tile.Size.X * 0.25f + 3f * k);
        }
        else
        {
            string name = DisplayName(entry);
            float r = tile.Size.X / 2f;
            ci.DrawCircle(tile.GetCenter(), r, AvatarColorFor(name));
            if (entry.Rank == 1)
                ci.DrawArc(tile.GetCenter(), r + 3f * k, 0f, Mathf.Tau, 48, RouteStyle.LeagueGold, 4f, antialiased: true);
            LeagueArt.TextCentered(ci, UiType.Bold, InitialFor(name), tile.GetCenter(), UiType.Heading, RouteStyle.PanelCream);
        }
        // The frame is drawn last, over the face and ring.
        AvatarArt.DrawFrame(ci, FrameFor(entry), tile, 1f);
    }

    /// <summary>Whether a row's avatar is animating right now.</summary>
    internal static bool AvatarMoves(LiveLeagueEntry entry) => AvatarArt.Animates(AvatarFor(entry));

    private static void DrawResultLine(CanvasItem ci, Vector2 origin, RowResult result, float maxRight)
    {
        float x = origin.X;
        // Moved is matched as a plain string: "stay", "up", and anything else is shown as another
        // move.
        if (result.Moved == "stay")
        {
            LeagueArt.Text(ci, UiType.Medium, "Stayed", new Vector2(x, origin.Y), 16, RouteStyle.TitleWarm);
            x += LeagueArt.Width(UiType.Medium, "Stayed", 16) + 10f;
        }
        else
        {
            // A promotion reads in the up ink, any other move in grey.
            var ink = result.Moved == "up" ? LeagueArt.UpInk : RouteStyle.LockedPiece;
            x += DrawTag(ci, x, origin.Y, LastWeek.MovedTag(result.Moved, result.Tier), ink) + 8f;
        }
        // Coins are drawn only while the cursor is left of the name limit. A tag that starts
        // inside the limit can still run past it.
        if (result.Coins > 0 && x < maxRight)
            DrawTag(ci, x, origin.Y, $"+{result.Coins}", RouteStyle.TextGold);
    }

    /// <summary>
    /// A rounded tag pill whose left edge is `x`. Returns its width.
    /// </summary>
    private static float DrawTag(CanvasItem ci, float x, float cy, string text, Color ink)
    {
        float w = LeagueArt.Width(UiType.Bold, text, 15) + 18f;
        // The pill is 24 px tall, centred on cy.
        var pill = new Rect2(x, cy - 12f, w, 24f);
        CanvasDrawing.DrawRoundedFlatRect(ci, pill, new Color(ink, 0.16f), 8f);
        LeagueArt.TextCentered(ci, UiType.Bold, text, pill.GetCenter(), 15, ink);
        return w;
    }

    /// <summary>The player's own row carries their signed-in username
    /// when there is one; every other row keeps its stored name.</summary>
    internal static string DisplayName(LiveLeagueEntry entry, string ownUsername)
    {
        // A blank or whitespace username falls back to the stored name.
        if (!entry.IsPlayer || string.IsNullOrWhiteSpace(ownUsername))
            return entry.Name;
        return ownUsername;
    }
    internal static string DisplayName(LiveLeagueEntry entry)
        => DisplayName(entry, NetworkService.Instance?.Username ?? "");

    /// <summary>A row's avatar: the player's chosen face on his own row,
    /// the entry's face on every other, sanitized to a known id.</summary>
    internal static int AvatarFor(LiveLeagueEntry entry, int ownAvatarId)
        => AvatarArt.Sanitize(entry.IsPlayer ? ownAvatarId : entry.AvatarId);
    internal static int AvatarFor(LiveLeagueEntry entry)
        => AvatarFor(entry, UserSettings.Instance?.AvatarId ?? 0);

    /// <summary>
    /// A row's frame: the equipped frame on the player's own row, the
    /// entry's frame on every other, sanitized to a known id.
    /// </summary>
    internal static int FrameFor(LiveLeagueEntry entry, int ownFrameId)
        => AvatarFrames.Sanitize(entry.IsPlayer ? ownFrameId : entry.FrameId);
    internal static int FrameFor(LiveLeagueEntry entry)
        => FrameFor(entry, entry.IsPlayer ? AvatarFrames.Equipped : 0);

    /// <summary>Swaps another player's avatar and frame for the live
    /// map's word, so someone changing either mid-season repaints in
    /// place. The player's own row is left alone.</summary>
    internal void ApplyAvatars(IReadOnlyDictionary<string, int> avatars, IReadOnlyDictionary<string, int> frames = null)
    {
        // The player's own row takes its face and frame from local settings, not from the live
        // map.
        if (Entry.IsPlayer)
            return;
        // A name missing from the map keeps the current id. The map is looked up by name.
        int id = avatars.TryGetValue(Entry.Name, out var known) ? known : Entry.AvatarId;
        int frame = frames is not null && frames.TryGetValue(Entry.Name, out var frameKnown) ? frameKnown : Entry.FrameId;
        // Nothing changed, so there is no reconfigure or redraw.
        if (id == Entry.AvatarId && frame == Entry.FrameId)
            return;
        Entry = Entry with { AvatarId = id, FrameId = frame };
        _layer?.Configure(Entry, scale: Scale);
        QueueRedraw();
    }

    /// <summary>Cuts `text` to `maxWidth` with an ellipsis. `measure`
    /// decides how wide a candidate reads, in whatever units the
    /// caller draws in.</summary>
    internal static string Ellipsize(string text, float maxWidth, Func<string, float> measure)
    {
        if (measure(text) <= maxWidth)
            return text;
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            // Rounding the midpoint up keeps the search moving when lo and hi differ by one;
            // rounding down would loop forever once lo = mid.
            int mid = (lo + hi + 1) / 2;
            // Each candidate is measured with its ellipsis, so the kept prefix plus "…" fits.
            // Trailing spaces are trimmed before the ellipsis is added.
            if (measure(text[..mid].TrimEnd() + "…") <= maxWidth) lo = mid;
            else hi = mid - 1;
        }
        // Backing off one char keeps a surrogate pair whole, so the cut never leaves half of an
        // emoji before the ellipsis.
        if (lo > 0 && char.IsHighSurrogate(text[lo - 1])) lo--; // whole surrogate pair only
        // If not even one char plus the ellipsis fits, only the ellipsis is returned.
        return lo == 0 ? "…" : text[..lo].TrimEnd() + "…";
    }

    /// <summary>Same, measured with the given font and size.</summary>
    internal static string Fit(Font font, string text, int size, float maxWidth)
        => Ellipsize(text, maxWidth, s => font.GetStringSize(s, HorizontalAlignment.Left, fontSize: size).X);
}
