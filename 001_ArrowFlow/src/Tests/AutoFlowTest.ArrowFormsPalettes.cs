/*
 * Exercises the shop and cosmetics rules for arrow forms and route palettes against shared global
 * state: Cosmetics.Instance, Progress.Instance, OnlineEconomy and a FakeEconomy that stands in for
 * the server. Each step changes that state, by tapping shop rows, equipping items or applying a
 * server-owned list, and then passes a condition and a message to Check. Both methods clean up
 * what they change, so later checks start from a fresh profile. CheckRoutePalettes ends by handing
 * off to CheckRoutePaletteShop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // ---------------------------------------------------------- arrow forms

    private void CheckArrowFormShop()
    {
        // The fake starts with 2000 coins and is disposed when the method returns. RefreshWallet
        // runs after each change to the fake's state so the client picks it up.
        using var economy = new FakeEconomy { Coins = 2000 };
        OnlineEconomy.RefreshWallet();

        var panel = new ShopPanel();
        AddChild(panel);
        // Only rows whose ItemId resolves to a form are kept, keyed by id. ToDictionary would
        // throw if two rows shared an id.
        var rows = ShopList(panel).GetChildren().OfType<ShopCosmeticRow>()
            .Where(r => ArrowForm.Find(r.ItemId) != null)
            .ToDictionary(r => r.ItemId, r => r);
        // The number of form rows must match the catalog, and each row's price must match its
        // form's catalog price.
        Check(rows.Count == ArrowForm.Catalog.Count
            && ArrowForm.Catalog.All(f => rows.ContainsKey(f.Id) && rows[f.Id].PriceCoins == f.PriceCoins),
            "arrow forms: the shop has a row for Classic, Diamond, Chevron and Rounded");
        // Classic is owned and equipped by default. Unowned forms are hidden rather than sold
        // here.
        Check(rows["classic"].IsOwned() && rows["classic"].IsEquipped() && rows["classic"].Visible
            && !rows["diamond"].IsOwned() && !rows["diamond"].Visible,
            "arrow forms: on a fresh profile Classic shows Equipped and the forms not owned are hidden (the Arrow Grid sells them)");

        // Tapping an unowned form's row buys nothing.
        rows["diamond"].GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
        // Child 0 is the row's main button. A purchase count of zero means no buy request reached
        // the fake server.
        Check(!Cosmetics.Instance.IsFormOwned("diamond") && economy.CountCalls("purchase") == 0,
            "arrow forms: an unowned form's row sells nothing");

        // Once a form is owned, its row shows and tapping it wears it, for free.
        foreach (var f in ArrowForm.Catalog.Where(f => f != ArrowForm.Default))
        {
            // Ownership in the fake is keyed as "form:" plus the id, with a millisecond Unix
            // timestamp as the value. Every form except the default is granted.
            economy.Owned["form:" + f.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        OnlineEconomy.RefreshWallet();
        foreach (var form in ArrowForm.Catalog.Where(f => f != ArrowForm.Default))
        {
            rows[form.Id].GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
            // Coins staying at 2000 shows that wearing an owned form costs nothing.
            Check(rows[form.Id].Visible && Cosmetics.Instance.EquippedFormId == form.Id
                && Progress.Instance.Coins == 2000,
                $"arrow forms: owned, {form.Name} shows and a tap wears it");
            // Only one form shows Equipped at a time, so Classic loses its Equipped state.
            Check(rows[form.Id].IsEquipped() && !rows["classic"].IsEquipped(),
                $"arrow forms: only {form.Name} shows Equipped");
        }
        // Switching back to Classic must not drop ownership of the other forms.
        rows["classic"].GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
        Check(Cosmetics.Instance.EquippedFormId == "classic" && Cosmetics.Instance.IsFormOwned("diamond"),
            "arrow forms: equipping Classic keeps the others owned");
        rows["diamond"].GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
        // A second tap on an owned form sends no purchase, so the count stays at zero.
        Check(Cosmetics.Instance.EquippedFormId == "diamond" && economy.CountCalls("purchase") == 0,
            "arrow forms: re-equipping an owned form is free and asks the server nothing");

        // Each form's Preview shows the sample board in that form.
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
        // Ownership is cleared on both the client and the fake, so the previews run with every
        // non-default form unowned.
        economy.Owned.Clear();
        OnlineEconomy.RefreshWallet();
        foreach (var form in ArrowForm.Catalog)
        {
            // Child 1 is the Preview button, which adds a ShopPreviewScreen under the panel.
            rows[form.Id].GetChild<Button>(1).EmitSignal(BaseButton.SignalName.Pressed);
            // QueueFree only deletes at frame end, so earlier previews are still children here.
            // LastOrDefault picks the newest one.
            var preview = panel.GetChildren().OfType<ShopPreviewScreen>().LastOrDefault();
            var pieces = preview?.GetNodeOrNull<Node2D>("SamplePieces")
                ?.GetChildren().OfType<ArrowVisual>().ToList();
            // The sample board has exactly four ArrowVisual pieces, and each must report this
            // row's form.
            Check(preview?.Form == form && pieces != null && pieces.Count == 4
                && pieces.All(p => p.FormForTest == form),
                $"arrow forms: the {form.Name} row's Preview shows the sample board (with a gold ladder piece) in that form");
            preview?.QueueFree();
        }

        // Owned and equipped forms survive a save round-trip, and older saves still load.
        var cosmetics = JsonSerializer.Deserialize<Cosmetics.CosmeticsData>(JsonSerializer.Serialize(
            new Cosmetics.CosmeticsData { OwnedFormIds = new List<string> { "classic", "chevron" }, EquippedFormId = "chevron" },
            ArrowFlowJsonContext.Default.CosmeticsData), ArrowFlowJsonContext.Default.CosmeticsData);
        // The data is serialized and read back through the source-generated JSON context, and the
        // chosen form must come back intact.
        Check(cosmetics != null && cosmetics.EquippedFormId == "chevron" && cosmetics.OwnedFormIds.Contains("chevron"),
            "arrow forms: owned/equipped form survive the save round-trip");
        var old = JsonSerializer.Deserialize<Cosmetics.CosmeticsData>(
            "{\"OwnedSkinIds\":[\"default\"],\"EquippedSkinId\":\"default\"}", ArrowFlowJsonContext.Default.CosmeticsData);
        // A save that carries only the skin fields deserializes with the form and palette fields
        // left null.
        Check(old != null && old.OwnedFormIds == null && old.EquippedFormId == null
            && old.OwnedPaletteIds == null && old.EquippedPaletteId == null,
            "arrow forms: an older save without the new fields still loads (nothing owned beyond the defaults)");

        var server = new Cosmetics.ServerOwnedItem[] { new Cosmetics.ServerOwnedItem("form", "rounded", 1, 0) };
        // The server list grants a single form, "rounded", which makes it equippable.
        Cosmetics.Instance.ApplyServerOwned(server);
        Cosmetics.Instance.EquipForm("rounded");
        Check(Cosmetics.Instance.EquippedFormId == "rounded", "arrow forms: a server-owned form can be equipped");
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
        // Applying an empty list revokes "rounded" locally, and because it was equipped, the
        // equipped form drops back to Classic.
        Check(!Cosmetics.Instance.IsFormOwned("rounded") && Cosmetics.Instance.EquippedFormId == "classic",
            "arrow forms: gone from the server's list, gone here (the equipped form falls back to Classic)");
        Cosmetics.Instance.EquipForm("rounded");
        // EquipForm ignores an unowned id and leaves Classic on.
        Check(Cosmetics.Instance.EquippedFormId == "classic", "arrow forms: an unowned form cannot be equipped");

        // Cleanup frees the panel, clears the economy caches and resets cosmetics so the next
        // check starts fresh.
        panel.QueueFree();
        ResetEconomyCaches();
        Cosmetics.Instance.ResetAll();
    }

    // -------------------------------------------------------- route palettes

    private void CheckRoutePalettes()
    {
        // 1. The catalog: three real palettes and no free default in the shop.
        Check(RoutePalette.Catalog.Count == 3
            && RoutePalette.Catalog.All(p => p.PriceCoins == 300)
            && RoutePalette.Find("champagne") != null && RoutePalette.Find("jade") != null
            && RoutePalette.Find("copper") != null && RoutePalette.Find("nope") == null
            && RoutePalette.Find("none") == null,
            "route palettes: Champagne, Jade and Copper at 300 each; there is no buyable None; unknown ids are not for sale");
        // Resolve maps unknown ids to None. None.ColorFor returns null, meaning "no recolor".
        Check(RoutePalette.Resolve("nope") == RoutePalette.None && RoutePalette.None.ColorFor(3, false) == null,
            "route palettes: an unknown id resolves to None, which recolors nothing");

        // 2. Every palette gives each of the three route ids its own tone, in both themes, and every
        // tone reads on the board while staying clear of gold, locked red and the hint green.
        bool dark = RouteStyle.IsDark;
        // The current theme was saved just above and is restored after the render loops. Each
        // palette is checked in both themes against that theme's background, locked-piece and hint
        // colors.
        foreach (bool isDark in new[] { false, true })
        {
            var background = isDark ? RouteStyleDark.Background : RouteStyleLight.Background;
            var locked = isDark ? RouteStyleDark.LockedPiece : RouteStyleLight.LockedPiece;
            var guide = isDark ? RouteStyleDark.GuidanceArrow : RouteStyleLight.GuidanceArrow;
            string theme = isDark ? "dark" : "light";
            foreach (var palette in RoutePalette.Catalog)
            {
                // The ! asserts that ColorFor gives a value for route ids 0 to 2 in a real
                // palette.
                var tones = Enumerable.Range(0, 3).Select(i => palette.ColorFor(i, isDark)!.Value).ToArray();
                // Route ids wrap every three: id 3 must give the same tone as id 0, while ids 0, 1
                // and 2 give three different tones.
                Check(tones.Distinct().Count() == 3 && palette.ColorFor(3, isDark) == tones[0],
                    $"route palettes: {palette.Name} ({theme}) has three distinct tones, picked by route id");
                // Each tone needs a contrast ratio of at least 3:1 against the background.
                Check(tones.All(t => ContrastRatio(t, background) >= 3f),
                    $"route palettes: every {palette.Name} tone reads on the {theme} background (contrast at least 3:1)");
                // A CIEDE2000 distance of at least 15 keeps each tone apart from gold.
                // LadderStyle.For must still pick Gold for a tone, so ladder arrows are not
                // recolored.
                Check(tones.All(t => LadderStyle.DeltaE2000(t, LadderStyle.Gold) >= 15f
                    && LadderStyle.For(t).Item1 == LadderStyle.Gold),
                    $"route palettes: {palette.Name} ({theme}) never comes near the ladder gold, so gold ladder arrows stay gold");
                Check(tones.All(t => LadderStyle.DeltaE2000(t, locked) >= 15f),
                    $"route palettes: {palette.Name} ({theme}) stays clear of the locked-piece red");
                Check(tones.All(t => LadderStyle.DeltaE2000(t, guide) >= 15f),
                    $"route palettes: {palette.Name} ({theme}) stays clear of the hint green");
            }
        }

        // 3. A board built with a palette colors every route, whichever of the three ids it is, and never
        // its ladder arrows or the other states.
        foreach (bool isDark in new[] { false, true })
        {
            RouteStyle.ApplyPalette(isDark);
            foreach (var palette in RoutePalette.Catalog)
            {
                bool routes = true, ladders = true, locked = true, guidance = true;
                // dir is passed as the path's route id. Running it from 0 to 3 also covers the
                // wrap at 3 back to the first tone.
                for (int dir = 0; dir < 4; dir++)
                {
                    var cells = new[] { new GridPos(2, 1), new GridPos(3, 1) };
                    var plain = new ArrowVisual(new ArrowPath(dir, cells), 64f, Vector2.Zero, 6, 3, palette: palette);
                    // A plain piece built with the palette must show the palette's tone for its
                    // id.
                    routes &= plain.CurrentColor == palette.ColorFor(dir, isDark);
                    var ladder = new ArrowVisual(new ArrowPath(dir, cells), 64f, Vector2.Zero, 6, 3,
                        ladder: true, palette: palette);
                    ladders &= ladder.CurrentColor == LadderStyle.Gold;
                    // The same plain piece is locked after its route color has been read, so the
                    // locked red has to override the palette.
                    plain.MarkLocked();
                    locked &= plain.CurrentColor == RouteStyle.LockedPiece;
                    var hint = new ArrowVisual(new ArrowPath(dir, cells), 64f, Vector2.Zero, 6, 3, palette: palette);
                    // Highlighting must switch the piece to the hint green, not the palette tone.
                    hint.SetHighlighted(true);
                    guidance &= hint.CurrentColor == RouteStyle.GuidanceArrow;
                    // These pieces never enter the scene tree, so they are freed at once.
                    plain.Free(); ladder.Free(); hint.Free();
                }
                string theme = isDark ? "dark" : "light";
                Check(routes, $"route palettes: {palette.Name} ({theme}) gives each board route its own tone");
                Check(ladders, $"route palettes: with {palette.Name} ({theme}) the ladder arrows are still gold");
                Check(locked && guidance,
                    $"route palettes: with {palette.Name} ({theme}) a locked piece is still red and a hint is still green");
            }
        }
        // The theme that was current before the loops changed RouteStyle per theme is restored
        // here.
        RouteStyle.ApplyPalette(dark);

        // 4. A previewed skin's color outranks the palette.
        var withSkin = new ArrowVisual(new ArrowPath(0, new[] { new GridPos(2, 1), new GridPos(3, 1) }),
            64f, Vector2.Zero, 6, 3, ArrowSkin.Find("teal").FixedStroke, palette: RoutePalette.Find("jade"));
        // A fixed skin stroke passed to the piece wins over the jade palette passed alongside it.
        Check(withSkin.CurrentColor == ArrowSkin.Find("teal").FixedStroke, "route palettes: a skin preview's color still outranks the palette");
        withSkin.Free();

        // 5. Equipping is one choice: a skin and a palette cannot both be worn.
        Cosmetics.Instance.ApplyServerOwned(new[]
        {
            new Cosmetics.ServerOwnedItem("skin", "ember", 1, 0),
            new Cosmetics.ServerOwnedItem("palette", "jade", 1, 0),
            new Cosmetics.ServerOwnedItem("palette", "copper", 1, 0),
        });
        // Equipping a skin leaves the palette at "none".
        Cosmetics.Instance.Equip("ember");
        Check(Cosmetics.Instance.EquippedSkinId == "ember" && Cosmetics.Instance.EquippedPaletteId == "none",
            "route palettes: a skin alone recolors the routes");
        Cosmetics.Instance.EquipPalette("jade");
        // Equipping a palette resets the skin to "default", so a skin and a palette are never worn
        // together.
        Check(Cosmetics.Instance.EquippedPaletteId == "jade" && Cosmetics.Instance.EquippedSkinId == "default",
            "route palettes: equipping a palette takes the skin off");

        // 6. The board's own pieces render the equipped palette.
        var piece = new ArrowVisual(new ArrowPath(1, new[] { new GridPos(2, 1), new GridPos(3, 1) }),
            64f, Vector2.Zero, 6, 3);
        // No palette is passed here, so the piece must take the equipped jade tone for route id 1
        // in the current theme.
        Check(piece.CurrentColor == RoutePalette.Find("jade").ColorFor(1, RouteStyle.IsDark), "route palettes: the board's own pieces wear the equipped palette");
        piece.Free();

        Cosmetics.Instance.EquipPalette("copper");
        // Switching to copper unequips jade, but jade stays owned.
        Check(Cosmetics.Instance.EquippedPaletteId == "copper" && Cosmetics.Instance.IsPaletteOwned("jade"),
            "route palettes: only one palette at a time, and the other stays owned");
        Cosmetics.Instance.Equip("ember");
        // Equipping ember again takes the copper palette off.
        Check(Cosmetics.Instance.EquippedSkinId == "ember" && Cosmetics.Instance.EquippedPaletteId == "none",
            "route palettes: equipping a skin takes the palette off");
        Cosmetics.Instance.EquipPalette("champagne");
        // Champagne is not in the server list, so the request is ignored and the palette stays
        // "none".
        Check(Cosmetics.Instance.EquippedPaletteId == "none", "route palettes: an unowned palette cannot be equipped");

        // 7. Resetting progress clears the equipped palette (and form) but keeps what the server owns.
        Cosmetics.Instance.EquipPalette("jade");
        // ResetAll clears what is equipped, returning to palette "none" and form Classic, but
        // server-granted ownership survives it.
        Cosmetics.Instance.ResetAll();
        Check(Cosmetics.Instance.EquippedPaletteId == "none"
            && Cosmetics.Instance.EquippedFormId == "classic" && Cosmetics.Instance.IsPaletteOwned("jade"),
            "route palettes: Reset Progress clears the equipped palette and form but keeps what the server says is owned");
        // Clearing the server list leaves no palettes owned for the shop checks that follow.
        Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());

        // 8. The shop's palette rows.
        CheckRoutePaletteShop();
    }
}
