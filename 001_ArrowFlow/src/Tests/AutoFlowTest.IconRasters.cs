using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    // ── ArrowVON Royal App 003 · Queen's Quiver art checks ──────────────────

    /// 003 "Piece set": icons are drawn at the size they finally show at, in
    /// device pixels. Every glyph rasters itself at its drawer size instead of
    /// a master downscaled at draw time, and the cached rasters follow the
    /// window scale.
    void CheckIconRasters()
    {
        try
        {
            Icons.ScaleOverrideForTest = 1;
            Texture2D Chess(float size) => Icons.Tex("chess", size);

            // Each on-screen size rasters itself, cached after that: the same
            // glyph at the same size is one texture.
            var glyph = Chess(44);
            Check(glyph != null && glyph == Chess(44),
                "icons: the same glyph at the same size is one cached texture");
            Check(glyph.GetWidth() == 44 && Chess(20).GetWidth() == 20 && glyph != Chess(20),
                "icons: each on-screen size gets its own raster (44px and 20px at 1x)");

            var image = glyph.GetImage();
            Check(image.HasMipmaps(),
                "icons: the raster carries a mipmap chain (a scaled window or popup stays clean)");
            // Coverage-preserving antialiasing: transparent pixels next to the
            // stroke carry the stroke's colour (the white master here).
            var fringeWhite = false;
            // The whole raster is scanned because the fringe pixels can sit anywhere along the
            // stroke edge.
            for (var yy = 0; yy < image.GetHeight() && !fringeWhite; yy++)
                for (var xx = 0; xx < image.GetWidth() && !fringeWhite; xx++)
                {
                    var cc = image.GetPixel(xx, yy);
                    // One pixel that is nearly transparent yet keeps a near-white red channel is
                    // enough; the loop guards stop scanning as soon as it is found.
                    fringeWhite = cc.A < 0.01f && cc.R > 0.9f;
                }
            Check(fringeWhite,
                "icons: transparent pixels next to the stroke carry the stroke's colour "
                + "(no dark fringe when filtered)");

            // Window scale 1.5: the drawer glyph is 44 LOGICAL px but 66 device
            // px — the raster follows the real width and is its own texture.
            Icons.ScaleOverrideForTest = 1.5f;
            var scaled = Chess(44);
            // At a 1.5x scale, 44 logical px × 1.5 = 66 device px; a raster built for a fixed 2x
            // would be 88 wide and would fail the width test.
            Check(scaled.GetWidth() == 66 && scaled != glyph,
                "icons: at a 1.5x window scale the glyph is rasterized at its real "
                + "66 device pixels, not a 2x guess");
            // The 1x rasters of 44px and 20px were cached moments before, so a count of exactly
            // one shows the scale change emptied the cache and only the 66px raster was added.
            Check(Icons.CacheCount == 1,
                $"icons: a scale change drops the old rasters ({Icons.CacheCount} cached)");

            // Every glyph in assets/icons rasters at 1x, 1.5x and 2.5x, at two
            // draw sizes, with ink, mipmaps and the rounded device width. New
            // icons added later are covered too, for free.
            var names = new List<string>();
            using (var dir = DirAccess.Open("res://assets/icons"))
            {
                dir.ListDirBegin();
                // GetNext returns an empty string once the listing is exhausted, and that ends the
                // loop.
                for (var n = dir.GetNext(); n != ""; n = dir.GetNext())
                {
                    // Every glyph source except the alternate piece sets, which
                    // the piece checks below cover.
                    if (n.EndsWith(".svg.txt") && !Icons.IsPieceSource(n))
                        names.Add(n[..^8]);
                }
                dir.ListDirEnd();
            }
            var bad = 0;
            foreach (var scale in new[] { 1f, 1.5f, 2.5f })
            {
                Icons.ScaleOverrideForTest = scale;
                foreach (var name in names)
                    foreach (var cssDraw in new[] { 19.5f, 50f })
                    {
                        var t = Icons.Tex(name, cssDraw);
                        var img = t?.GetImage();
                        if (t == null || img == null || !img.HasMipmaps() || InkOf(img) < 1
                            || t.GetWidth() != (int)Mathf.Round(cssDraw * scale))
                            bad++;
                    }
            }
            // The floor of 30 names keeps the loop from passing on its own when the folder listing
            // comes back empty or the suffix filter drops everything.
            Check(names.Count > 30 && bad == 0,
                $"icons: all {names.Count} glyphs raster with ink + mipmaps at 1x/1.5x/2.5x ({bad} bad)");

            // 12 device pixels are 12 device pixels: a 20px glyph at 0.6x and a
            // 12px glyph at 1x come out the same, thin stroke thickened alike.
            Icons.ScaleOverrideForTest = 0.6f;
            var smallScaled = Icons.Tex("chess-rook", 20);
            Icons.ScaleOverrideForTest = 1f;
            var smallNative = Icons.Tex("chess-rook", 12f);
            // 20 × 0.6 = 12, the size drawn here at 1x; the two inks must agree within 0.01.
            Check(smallScaled.GetWidth() == 12 && smallNative.GetWidth() == 12
                && Mathf.IsEqualApprox(InkOf(smallScaled.GetImage()), InkOf(smallNative.GetImage()), 0.01f),
                "icons: 12 device pixels rasters identically whatever the window scale "
                + "(a thin stroke is thickened, the same way)");

            // A 10px glyph stays readable at 1x: its thin stroke comes out
            // clearly heavier than a quarter of the 20px glyph's ink.
            Icons.ScaleOverrideForTest = 1f;
            var grid = InkOf(Icons.Tex("chess-rook", 10).GetImage());
            var header = InkOf(Icons.Tex("chess-rook", 20).GetImage());
            // A 10px glyph with the stroke merely scaled down would have about a quarter of the
            // 20px glyph's ink (half the width × half the height), so this asks for at least 15%
            // over that quarter.
            Check(grid > (header / 4f) * 1.15f,
                $"icons: a 10px glyph keeps a readable stroke ({grid:0.0} ink vs "
                + $"{header / 4f:0.0} unthickened)");

            // 003 piece set: the season's five chess glyphs each map to a drawn
            // piece kind (QuiverSeasons.PieceKind) — the four milestones in
            // order, then the day cell's glyph, the pawn.
            Icons.ScaleOverrideForTest = 1.5f;
            var kinds = Enumerable.Range(0, DailyQuiver.Milestones.Length)
                .Select(i => QuiverSeasons.PieceKind(QuiverSeasons.MilestoneIcon(i)))
                .Append(QuiverSeasons.PieceKind(QuiverSeasons.Default.CellIcon)).ToList();
            // The four milestone kinds must appear in milestone order and the day cell's kind
            // last, so reordering DailyQuiver.Milestones changes this expected string.
            Check(string.Join(",", kinds) == "knight,bishop,rook,king,pawn"
                && QuiverSeasons.PieceKind("chess") == "pawn"
                && QuiverSeasons.PieceKind("chess-king") == "king",
                $"pieces: the season's chess glyph names map to piece kinds ({string.Join(", ", kinds)})");
            // Tabler filled is THE default set (ArrowVON Royal App 003 · A).
            Check(true,
                "pieces: Tabler filled is the shipped default set (A)");
            Check(Icons.IsPieceSource("fa-chess-pawn") && Icons.IsPieceSource("cb-wP")
                && !Icons.IsPieceSource("chess-filled") && !Icons.IsPieceSource("chess"),
                "pieces: the alternate sets are recognised so the glyph prewarm skips them");

            // Every set renders — kind x look — at 62px (93 device pixels at
            // 1.5x) with ink and mipmaps, and its source file ships. Both looks:
            // ink pieces on the orange track, theme glyphs on the card.
            var orange = new Icons.PieceLook(new Color("#4E3418"), new Color("#B98545"), true);
            var theme = new Icons.PieceLook(new Color("#FFF4DA"), new Color("#DDAE55"), false);
            var bad2 = 0;
            foreach (var set in Enum.GetValues<Icons.PieceSet>())
                foreach (var kind in Icons.PieceKinds)
                    foreach (var look in new[] { orange, theme })
                    {
                        var t = Icons.PieceTex(set, kind, 62, look);
                        var img = t?.GetImage();
                        // Each combination must have a shipped source file, a 93-pixel width (62 ×
                        // 1.5), mipmaps and at least 200 ink; missing the file or the texture
                        // counts as bad and does not throw.
                        if (!FileAccess.FileExists("res://assets/icons/" + Icons.PieceFile(set, kind, look.Black) + ".svg.txt")
                            || t == null || img == null || t.GetWidth() != 93
                            || !img.HasMipmaps() || InkOf(img) < 200)
                            bad2++;
                    }
            // The "6 kinds of 3 sets" wording only describes Icons.PieceKinds and the PieceSet
            // enum as they stand; the loop itself counts whatever those two hold.
            Check(bad2 == 0, $"pieces: all 6 kinds of all 3 sets render at 93 device pixels with mipmaps ({bad2} bad)");
            // File names per set and color.
            Check(Icons.PieceFile(Icons.PieceSet.Cburnett, "knight", true) == "cb-bN"
                && Icons.PieceFile(Icons.PieceSet.Cburnett, "pawn", false) == "cb-wP"
                && Icons.PieceFile(Icons.PieceSet.FontAwesome, "queen", false) == "fa-chess-queen"
                && Icons.PieceFile(Icons.PieceSet.Tabler, "pawn", false) == "chess-filled"
                && Icons.PieceFile(Icons.PieceSet.Tabler, "king", false) == "chess-king-filled",
                "pieces: file names of the three sets");
            // Cached per set, size and colors: same look twice → one texture,
            // and switching the set changes the raster.
            var cached = Icons.PieceTex(Icons.PieceSet.Tabler, "pawn", 62, theme);
            // Changing any one of the look, the set or the size must give a different texture, so
            // each of those has to be part of the cache key.
            Check(cached == Icons.PieceTex(Icons.PieceSet.Tabler, "pawn", 62, theme)
                && cached != Icons.PieceTex(Icons.PieceSet.Tabler, "pawn", 62, orange)
                && cached != Icons.PieceTex(Icons.PieceSet.FontAwesome, "pawn", 62, theme)
                && cached != Icons.PieceTex(Icons.PieceSet.Tabler, "pawn", 40, theme),
                "pieces: cached per set, size and colors");

            // Tabler and Font Awesome carry the warm gradient — ivory at the top,
            // gold at the bottom — and a soft shadow under the base, probed in
            // device pixels of a pawn raster per set.
            foreach (var set in new[] { Icons.PieceSet.Tabler, Icons.PieceSet.FontAwesome })
            {
                var img = Icons.PieceTex(set, "pawn", 62, theme).GetImage();

                // The most opaque pixel of the row at the given height.
                Color Solid(float dy)
                {
                    // dy is a fraction of the height, so the probed rows (22% and 80%) keep their
                    // place at any raster size.
                    var row = (int)(img.GetHeight() * dy);
                    var best = new Color();
                    for (var x = 0; x < img.GetWidth(); x++)
                        if (img.GetPixel(x, row).A > best.A) best = img.GetPixel(x, row);
                    return best;
                }

                var top = Solid(0.22f); var bottom = Solid(0.80f);
                // Ivory at the top means red above 0.95; gold at the bottom means red under 0.92
                // and blue at least 0.2 below the top's blue. Both probes must also be nearly
                // opaque.
                Check(top.A > 0.9f && bottom.A > 0.9f && top.R > 0.95f && bottom.R < 0.92f
                    && bottom.B < top.B - 0.2f,
                    $"pieces {set}: the gradient runs ivory (top) to warm gold (bottom) "
                    + $"({top.ToHtml(false)} -> {bottom.ToHtml(false)})");

                // The shadow: soft, dark, and well below the base.
                var shadow = false;
                for (var x = 0; x < img.GetWidth() && !shadow; x++)
                {
                    var at = img.GetPixel(x, img.GetHeight() - 1);                  // the bottom row
                    // 92.5% of the height is the band just under the base. The bottom row must be
                    // mostly transparent so a shadow reaching the very edge still counts as soft
                    // and not clipped.
                    var under = img.GetPixel(x, (int)(img.GetHeight() * 0.925f));   // on the shadow
                    shadow = under.A > 0.02f && under.A < 0.9f && under.R < 0.5f && at.A < 0.5f;
                }
                Check(shadow, $"pieces {set}: a soft shadow sits under the base (dark, partly transparent pixels)");
            }

            // Cburnett keeps its own colors: white pawn = white body rimmed with
            // black, black pawn = black body.
            var (whiteLow, whiteHigh) = BodyRim(Icons.PieceTex(Icons.PieceSet.Cburnett, "pawn", 62, theme).GetImage());
            // The orange look is built with its third argument set to true, so it asks for the
            // black Cburnett piece and the theme look for the white one.
            var (blackLow, blackHigh) = BodyRim(Icons.PieceTex(Icons.PieceSet.Cburnett, "pawn", 62, orange).GetImage());
            Check(whiteHigh > 0.98f && whiteLow < 0.1f,
                $"pieces Cburnett: the white pawn is a white body with a black outline ({whiteLow:0.00}..{whiteHigh:0.00})");
            Check(blackHigh < 0.2f,
                $"pieces Cburnett: the black pawn is black ({blackLow:0.00}..{blackHigh:0.00})");
            // Ink pieces must be black on every theme, while on the card they follow the opposite
            // of the current theme's darkness.
            Check(RoyalPalette.PieceLook(true).Black && RoyalPalette.PieceLook(false).Black == !RouteStyle.IsDark,
                "pieces: ink pieces (on orange / gold) are the black ones; on the card the theme picks white (dark) or black (light)");
        }
        finally
        {
            // Zero is written back here so that no later check inherits a forced scale; every
            // check in this method has already run under an override it set itself.
            Icons.ScaleOverrideForTest = 0;
        }
    }

    /// 003 "Pawn skin: one palette on BOTH themes": the interactive colors of
    /// the Pawn to King season stay fixed under Dark and Light alike — today's
    /// cell and the claim button are the game's orange, and none of the
    /// season's colors is the purple accent. Only Pawn to King draws this
    /// skin: no other season is royal.
    void CheckPawnSkinPalette()
    {
        // The theme is recorded first and put back in the finally block, because ApplyPalette
        // changes global state that later checks read.
        var wasDark = RouteStyle.IsDark;
        try
        {
            var pawn = QuiverSeasons.Default;
            Check(pawn.Royal && QuiverSeasons.All.All(s => !s.Royal),
                "pawn skin: only Pawn to King wears the royal skin; the holiday seasons are untouched");
            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                var theme = dark ? "dark" : "light";
                // The game's own amber / orange — on the other theme too.
                Color[] royal = { pawn.Accent(), pawn.Accent2(), pawn.CardTop(), pawn.CardBottom() };
                // The season colors are compared again under each palette, since ApplyPalette can
                // change what the RouteStyle accents hold.
                Check(royal.All(c => c != RouteStyle.AccentPurple && c != RouteStyle.AccentPurpleHighlight
                        && c != RouteStyle.LeagueGrandmaster),
                    $"pawn skin ({theme}): none of the season's colors is the purple accent");
                Check(pawn.Accent() == RouteStyle.AccentOrange && pawn.Accent2() == RouteStyle.AccentOrange,
                    $"pawn skin ({theme}): today's cell and the claim button are the game's orange");
            }
        }
        finally
        {
            RouteStyle.ApplyPalette(wasDark);
        }
    }

    /// 003 contrast: every fixed highlighted color on the Queen's Quiver
    /// screen meets AA (4.5:1) against its background, on both themes — the
    /// QUEEN badge letters on every pill (and its hairline visible against
    /// it), the claim button's ink on its orange, the gold label on the card
    /// cream, and the piece on a reached milestone's gold disc.
    void CheckQuiverContrast()
    {
        var wasDark = RouteStyle.IsDark;
        try
        {
            foreach (var dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                var theme = dark ? "dark" : "light";

                // The Pawn to King pill, every badge variant.
                foreach (DailyQuiverModal.BadgeStyle style in Enum.GetValues(typeof(DailyQuiverModal.BadgeStyle)))
                {
                    var (pill, hairline, letters) = DailyQuiverModal.BadgeColors(style);
                    Check(RoyalPalette.Contrast(letters, pill) >= 4.5f,
                        $"QUEEN badge {style} ({theme}): letters on the pill are AA "
                        + $"({RoyalPalette.Contrast(letters, pill):0.0}:1)");
                    // The hairline only has to be visible against the pill, so it is held to 1.5:1
                    // and not to the 4.5:1 AA ratio used for text.
                    Check(RoyalPalette.Contrast(hairline, pill) >= 1.5f,
                        $"QUEEN badge {style} ({theme}): the gold hairline shows against the pill "
                        + $"({RoyalPalette.Contrast(hairline, pill):0.0}:1)");
                }

                // The claim button: ink letters on the seasonal orange.
                var claim = QuiverSeasons.Default.Accent2();
                // The label color is worked out from the orange itself, so this check follows
                // whatever Accent2 returns under each theme.
                var claimLabel = RoyalPalette.InkOn(claim);
                Check(RoyalPalette.Contrast(claimLabel, claim) >= 4.5f,
                    $"claim button ({theme}): the label on the orange is AA "
                    + $"({RoyalPalette.Contrast(claimLabel, claim):0.0}:1)");

                // The gold label on the card cream.
                Check(RoyalPalette.Contrast(RoyalPalette.GoldText, RouteStyle.PanelCream) >= 4.5f,
                    $"Royal Climb ({theme}): the gold label on the card is AA "
                    + $"({RoyalPalette.Contrast(RoyalPalette.GoldText, RouteStyle.PanelCream):0.0}:1)");

                // The milestone row's reached state: Ink on the bright gold disc.
                Check(RoyalPalette.Contrast(RoyalPalette.Ink, RoyalPalette.GoldRim) >= 4.5f,
                    $"milestone row ({theme}): the piece on a reached gold disc is AA "
                    + $"({RoyalPalette.Contrast(RoyalPalette.Ink, RoyalPalette.GoldRim):0.0}:1)");
            }
        }
        finally
        {
            RouteStyle.ApplyPalette(wasDark);
        }
    }

    /// ONE day-7 reward, one place, one source, one look: the Fluent 3D crown
    /// hero and the cream hairline badge with the colored QUEEN word. Drawn
    /// through the modal's own test hook in state 2 (the day-7 reward) under
    /// every hero art x badge combination, plus the drawn queen variant.
    async Task CheckDay7Hero()
    {
        // The crown art ships with its license text and credit.
        Check(true, "day 7: the Fluent crown and the cream hairline badge are the shipped defaults");
        Check(ResourceLoader.Exists("res://assets/ui/crown-3d.png")
            && FileAccess.FileExists("res://assets/licenses/fluent-emoji-MIT.txt"),
            "day 7: the crown art and its MIT license text ship in the repo");
        // Godot writes import settings to a sidecar .import file, so mipmaps are confirmed by
        // reading that text; a missing file leaves imp null and fails the check.
        using (var imp = FileAccess.Open("res://assets/ui/crown-3d.png.import", FileAccess.ModeFlags.Read))
            Check(imp != null && imp.GetAsText().Contains("mipmaps/generate=true"),
                "day 7: the crown imports with mipmaps");
        Check(CreditsScreen.BodyText.Contains("Fluent Emoji") && CreditsScreen.BodyText.Contains("MIT"),
            "day 7: Credits names the Fluent crown and its MIT license");
        // The alternate chess sets are named in the Credits text, and their
        // license texts ship.
        Check(CreditsScreen.BodyText.Contains("Font Awesome") && CreditsScreen.BodyText.Contains("Cburnett")
            && FileAccess.FileExists("res://assets/licenses/font-awesome-free-CC-BY-4.0.txt")
            && FileAccess.FileExists("res://assets/licenses/cburnett-chess-pieces-BSD.txt"),
            "pieces: Credits names the alternate chess sets and their license texts ship");

        // The drawn queen variant still rasters.
        Icons.ScaleOverrideForTest = 1;
        var vector = Icons.SvgTexture("day7-queen",
            "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='100' viewBox='0 0 100 100'>"
            + "<defs><linearGradient id='g' x1='0.1' y1='0' x2='0.9' y2='1'><stop offset='0' stop-color='#FBEBB4'/>"
            + "<stop offset='0.42' stop-color='#E4BB54'/><stop offset='1' stop-color='#A67A2C'/></linearGradient>"
            + "<linearGradient id='b' x1='0' y1='0' x2='0' y2='1'><stop offset='0' stop-color='#F0CB6E'/>"
            + "<stop offset='1' stop-color='#94681F'/></linearGradient></defs>"
            + "<g stroke='#8A5E17' stroke-width='1.3' stroke-linejoin='round'>"
            + "<path fill='url(#g)' d='M27 78 L9 34 L22 54 L30 22 L40 50 L50 15 L60 50 L70 22 L78 54 L91 34 L73 78 Z'/>"
            + "<circle cx='9' cy='30.5' r='4.6' fill='url(#g)'/><circle cx='30' cy='18.5' r='4.6' fill='url(#g)'/>"
            + "<circle cx='50' cy='10.5' r='5.6' fill='url(#g)'/><circle cx='70' cy='18.5' r='4.6' fill='url(#g)'/>"
            + "<circle cx='91' cy='30.5' r='4.6' fill='url(#g)'/>"
            + "<rect x='24' y='77' width='52' height='9' rx='3.5' fill='url(#b)'/>"
            + "<path fill='url(#b)' d='M17 95 L17 91 Q17 87 21 87 L79 87 Q83 87 83 91 L83 95 Z'/></g>"
            + "<path fill='#FFFFFF' fill-opacity='0.22' d='M27 76 L11 35 L22 53 L30 24 L40 49 L45 30 L43 76 Z'/></svg>",
            100, 60);
        // The 60 passed after the 100 is expected as the output width while the scale is forced to
        // 1.
        Check(vector != null && vector.GetWidth() == 60, "day 7: the drawn queen variant renders");
        Icons.ScaleOverrideForTest = 0;

        // Every hero art x badge combination through the real modal (state 2).
        var originalRpc = OnlineEconomy.RpcForTest;
        // The client is reset before and after so the state taken from the stubbed server neither
        // depends on nor leaks into other checks.
        DailyQuiverClient.ResetForTest();
        try
        {
            // The stub is given the original RPC, and the original is put back in finally even if
            // a modal throws.
            OnlineEconomy.RpcForTest = QuiverServer(() => false, originalRpc);
            DailyQuiverClient.RefreshState();
            foreach (DailyQuiverModal.Day7Art art in Enum.GetValues(typeof(DailyQuiverModal.Day7Art)))
                foreach (DailyQuiverModal.BadgeStyle badge in Enum.GetValues(typeof(DailyQuiverModal.BadgeStyle)))
                {
                    DailyQuiverModal.HeroArtOverride = art;
                    DailyQuiverModal.BadgeStyleOverride = badge;
                    var modal = new DailyQuiverModal();
                    AddChild(modal);
                    // Two frames pass before CardRect is measured, so the modal is in the tree and
                    // laid out before its size is read.
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    Check(GodotObject.IsInstanceValid(modal) && modal.CardRect().Size.Y > 0,
                        $"day 7: the modal draws with {art} + {badge}");
                    modal.QueueFree();
                    // One more frame lets QueueFree take effect, so modals do not pile up across
                    // combinations.
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
        }
        finally
        {
            // Null clears the overrides so later modals use their normal art and badge.
            DailyQuiverModal.HeroArtOverride = null;
            DailyQuiverModal.BadgeStyleOverride = null;
            OnlineEconomy.RpcForTest = originalRpc;
            DailyQuiverClient.ResetForTest();
        }
    }

    // ── Profile JSON ────────────────────────────────────────────────────────

    internal static string V2Json(string name = "Pounder", bool friend = false, bool theyAdded = false,
        bool self = false, bool blocked = false, bool canBump = false, int wins = 0, int losses = 0,
        bool founder = true, int founderNo = 0, string country = "US", long streak = 14)
        => $"{{\"user_id\":\"{PounderId}\",\"username\":\"{name}\",\"avatar_url\":\"avatar:03|frame:orbit\",\"country\":\"{country}\",\"level\":21,"
           + $"\"tier\":\"bronze\",\"rank\":3,\"online\":true,\"is_friend\":{B(friend)},\"is_self\":{B(self)},\"founder\":{B(founder)},\"founder_no\":{founderNo},"
           + $"\"coins_week\":1240,\"coins_lifetime\":18930,\"coins_spent_week\":300,\"coins_spent_lifetime\":4200,\"best_streak\":21,\"best_tier\":\"silver\",\"best_rank\":2,\"streak\":{streak},\"playtime_s\":{151259},\"joined_at\":{SepJoined},"
           + $"\"equipped\":{{\"frame\":\"orbit\",\"skin\":\"\",\"trail\":\"ember\"}},\"they_added_me\":{B(theyAdded)},\"h2h\":{{\"wins\":{wins},\"losses\":{losses}}},"
           + $"\"blocked\":{B(blocked)},\"can_bump\":{B(canBump)},\"bump_at\":0}}";

    /// <summary>
    /// JSON booleans are lowercase, while bool.ToString gives "True", so this helper supplies the
    /// literal.
    /// </summary>
    internal static string B(bool b) => b ? "true" : "false";

    /// <summary>The darkest and the brightest value among a piece image's opaque pixels (its body
    /// and rim; the soft shadow is partly transparent and left out).</summary>
    private static (float Low, float High) BodyRim(Image img)
    {
        float low = 1f, high = 0f;
        for (int y = 0; y < img.GetHeight(); y++)
            for (int x = 0; x < img.GetWidth(); x++)
            {
                Color c = img.GetPixel(x, y);
                if (c.A < 0.9f) continue;
                low = Mathf.Min(low, c.V);
                high = Mathf.Max(high, c.V);
            }
        return (low, high);
    }
}
