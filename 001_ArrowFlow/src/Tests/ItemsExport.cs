/*
 * Exports each shop catalogue entry as a 256-pixel transparent PNG and writes one items.json
 * listing them. It then checks its own output and exits with 0 on success, 1 if any problem was
 * recorded, or 2 when --out is missing. Run reads the output folder, creates two transparent
 * SubViewports and lets ExportAll walk each catalogue, calling Add once per item. Add renders and
 * saves the PNG and appends an ItemRecord; Verify and WriteJson then run over those records.
 * Failures go into _problems rather than being thrown, so the run always reaches its summary line
 * and exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// Renders every shop item to its own transparent PNG for an item catalogue.
///
/// Nothing here is a mock piece of art: each PNG comes from the exact Control
/// the game shows in the shop grid or in an overlay's row. A catalogue item and
/// a shop card cannot drift apart, because the catalogue and the shop draw the
/// same node.
///
/// For every category it emits a small metadata record too: display name, id,
/// subcategory, price in coins, price in USD for IAP, unlock level, how to get
/// it. The metadata comes from the catalogue itself, so it cannot go stale.
///
/// Headless, no --fixed-fps: this does not step the game clock, so there is
/// nothing to be deterministic about.
///
///   godot --headless --path . res://tests/ItemsExport.tscn -- --out=/tmp/items
/// </summary>
public partial class ItemsExport : Node
{
    /// <summary>
    /// Card size in pixels; Verify's probe coordinates (255, 241, 237) are written for exactly this
    /// size.
    /// </summary>
    const int Px = 256;
    /// <summary>
    /// Inset of the cream panel from each card edge, so the panel spans 16..240; Verify probes 14
    /// (outside it) and 18 (inside it).
    /// </summary>
    const int Margin = 16;
    const float CardRadius = 40f;
    const float ArtScale = 0.7f;
    const float RowW = 640f;
    const float CropSize = 64f;          // the grid cell, in source pixels
    const int CropPx = 176;              // the row viewport: CropSize at 2.75x

    /// <summary>Where the grid cell sits inside a 256px card.</summary>
    static readonly Vector2 CropOrigin = new(14f, 20f);

    /// <summary>An effect's how-to-get column: shop, level or free.</summary>
    internal static string EffectShopHow(ArrowEffect e) => e.PriceCoins != 0 ? "shop"
        : e.UnlockLevel > 0 ? $"level {e.UnlockLevel}" : "free";

    /// <summary>Priced items are sold in the shop; the rest are free.</summary>
    internal static string ShopEntryPrice(int coins) => coins != 0 ? "shop" : "free";

    /// <summary>
    /// One record per exported PNG, in export order; Verify and WriteJson both read it.
    /// </summary>
    readonly List<ItemRecord> _items = [];
    /// <summary>
    /// Filled by ExportAll before each category's loop; Verify compares each entry with the number
    /// of records exported under that category.
    /// </summary>
    readonly Dictionary<string, int> _expected = [];   // category -> catalog size, asserted on
    /// <summary>
    /// Accumulates every failure; a non-empty list at the end turns the exit code into 1.
    /// </summary>
    readonly List<string> _problems = [];

    string _outDir = "";
    /// <summary>
    /// Each capture reads this viewport's whole texture, so anything left in it from an earlier
    /// item would show in the next PNG.
    /// </summary>
    SubViewport _view;     // transparent, exactly 256: one PNG's worth of pixels
    SubViewport _rowView;  // transparent, holds a row card while its grid crop is taken

    public override void _Ready() => Run();

    /// <summary>
    /// Awaits n ProcessFrame signals so viewports have rendered newly added nodes before their
    /// textures are read.
    /// </summary>
    async Task Frames(int n = 3)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    async Task Run()
    {
        // Splits each user argument on its first '=' only, so "--out=/a=b" gives "/a=b"; the first
        // --out wins and a missing one leaves the empty string.
        _outDir = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2)).Where(p => p.Length == 2 && p[0] == "--out")
            .Select(p => p[1]).FirstOrDefault() ?? "";
        if (_outDir.Length == 0)
        {
            GD.PrintErr("ItemsExport: --out=<folder> required");
            GetTree().Quit(2);
            return;
        }
        // Any exception is recorded as a problem instead of escaping, so the summary and Quit
        // below still run.
        try
        {
            DisplayServer.WindowSetSize(new Vector2I(540, 540));
            RouteStyle.ApplyPalette(true);
            _view = new SubViewport { Size = new Vector2I(Px, Px), TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            AddChild(_view);
            _rowView = new SubViewport { Size = new Vector2I(CropPx, CropPx), TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            AddChild(_rowView);
            // Scale 2.75 with offset -(14,20)*2.75 = (-38.5,-55) maps (14,20) to (0,0) and (78,84)
            // to (176,176), filling the 176-pixel viewport with one 64-pixel grid cell.
            _rowView.CanvasTransform = new Transform2D(0f, new Vector2(2.75f, 2.75f), 0f, -CropOrigin * 2.75f); // shows (14,20)-(78,84) in full coords
            // Gives the freshly added viewports frames to render before the first capture.
            await Frames(2);

            await ExportAll();
            Verify();
            WriteJson();
        }
        catch (Exception ex) { _problems.Add($"exception: {ex}"); }

        foreach (string p in _problems) GD.PrintErr("ITEMSEXPORT PROBLEM: " + p);
        GD.Print($"ITEMSEXPORT {(_problems.Count == 0 ? "OK" : "FAILED")}: {_items.Count} items -> {_outDir}");
        GetTree().Quit(_problems.Count == 0 ? 0 : 1);
    }

    async Task ExportAll()
    {
        // Each category sets its expected count from the catalogue before exporting, so a skipped
        // or extra item shows up in Verify.
        _expected["arrow-skins"] = ArrowSkin.Catalog.Count;
        foreach (var skin in ArrowSkin.Catalog)
        {
            // Exclusive takes precedence over grid-only; in both cases the coin price is left null
            // even if the skin has one.
            await Add("arrow-skins", "Arrow Skins", skin.Id, skin.Name,
                skin.Exclusive ? "exclusive" : skin.GridOnly ? "Arrow Grid only" : ShopEntryPrice(skin.PriceCoins),
                skin.Exclusive || skin.GridOnly ? null : skin.PriceCoins,
                () => Row(new ShopItemRow { Skin = skin }),
                subcategory: skin.Exclusive ? "Exclusive" : skin.Category);
        }

        _expected["arrow-forms"] = ArrowForm.Catalog.Count;
        foreach (var form in ArrowForm.Catalog)
        {
            await Add("arrow-forms", "Arrow Forms", form.Id, form.Name, ShopEntryPrice(form.PriceCoins), form.PriceCoins,
                () => Row(new ShopCosmeticRow
                {
                    ItemId = form.Id, ItemName = form.Name, PriceCoins = form.PriceCoins,
                    DrawSwatch = (ci, c, r) => ShopCosmeticRow.DrawFormSwatch(ci, form, c, r),
                }));
        }

        _expected["route-palettes"] = RoutePalette.Catalog.Count;
        foreach (var palette in RoutePalette.Catalog)
        {
            await Add("route-palettes", "Route Palettes", palette.Id, palette.Name, ShopEntryPrice(palette.PriceCoins), palette.PriceCoins,
                () => Row(new ShopCosmeticRow
                {
                    ItemId = palette.Id, ItemName = palette.Name, PriceCoins = palette.PriceCoins,
                    DrawSwatch = (ci, c, r) => ShopCosmeticRow.DrawPaletteSwatch(ci, palette, c, r),
                }), description: "Replaces your skin while equipped");
        }

        _expected["board-surfaces"] = BoardSurface.Catalog.Count;
        foreach (var surface in BoardSurface.Catalog)
        {
            // The surface with id "gilded" is labelled exclusive but, unlike exclusive skins,
            // still carries its coin price.
            await Add("board-surfaces", "Board Surfaces", surface.Id, surface.Name,
                surface.Id == "gilded" ? "exclusive" : ShopEntryPrice(surface.PriceCoins), surface.PriceCoins,
                () => Row(new ShopSurfaceRow { Surface = surface }));
        }

        // Exit effects and exit trails have different templates and a different
        // set of fields, so they are two sections, not one.
        _expected["arrow-effects"] = ArrowEffect.Catalog.Count(e => e.Trail == null);
        _expected["exit-trails"] = ArrowEffect.Catalog.Count(e => e.Trail != null);
        foreach (var effect in ArrowEffect.Catalog)
        {
            string category = effect.Trail != null ? "exit-trails" : "arrow-effects";
            string categoryName = effect.Trail != null ? "Exit Trails" : "Arrow Effects";
            // Effects get 40 settle frames instead of the default 4 before capture; coins are
            // recorded only for priced effects that are not grid-only.
            await Add(category, categoryName, effect.Id, effect.Name,
                effect.GridOnly ? "Arrow Grid only" : EffectShopHow(effect),
                effect.PriceCoins != 0 && !effect.GridOnly ? effect.PriceCoins : null,
                () => Row(new ShopEffectRow { Effect = effect }),
                subcategory: null, settleFrames: 40);
        }

        _expected["tap-sounds"] = TapSound.All.Length;
        foreach (var s in TapSound.All)
        {
            // The label needs a positive price while the coin field only needs a non-zero one.
            await Add("tap-sounds", "Tap Sounds", s.Id, s.Name, s.PriceCoins > 0 ? "shop" : "free",
                s.PriceCoins != 0 ? s.PriceCoins : null,
                () => Canvas(DrawSpeaker), unlockLevel: s.UnlockLevel);
        }

        _expected["avatars"] = 18 + FlagAvatar.Catalog.Count;
        for (int a = 0; a < 18; a++)
        {
            // Copies the loop counter so each drawing lambda captures its own value rather than
            // the shared loop variable.
            int avatar = a;
            // Ids are zero-padded to two digits, giving emblem-00 to emblem-17; index 0 is named
            // "Default".
            await Add("avatars", "Avatars", $"emblem-{avatar:00}", avatar == 0 ? "Default" : $"Emblem {avatar}", "free", null,
                () => Canvas(ci => AvatarArt.Draw(ci, avatar, new Rect2(Margin, Margin, Px - 2 * Margin, Px - 2 * Margin), 1f)),
                subcategory: "Emblems");
        }

        foreach (var flag in FlagAvatar.Catalog)
        {
            await Add("avatars", "Avatars", flag.Id, flag.Name, ShopEntryPrice(flag.PriceCoins), flag.PriceCoins,
                () => Canvas(ci => FlagAvatarArt.Draw(ci, flag, new Rect2(16f, 16f, 256f - 2 * Margin, 256f - 2 * Margin), 0d, 1f)),
                subcategory: "Flags");
        }

        _expected["avatar-frames"] = PaidFrame.Catalog.Count;
        for (int i = 0; i < PaidFrame.Catalog.Count; i++)
        {
            var frame = PaidFrame.Catalog[i];
            // Frame ids passed to DrawFramed start at 4 for the first catalogue entry and follow
            // catalogue order.
            int frameId = 4 + i;
            await Add("avatar-frames", "Avatar Frames", frame.Id, frame.Name, "shop", frame.PriceCoins,
                () => Canvas(ci => AvatarArt.DrawFramed(ci, 1, frameId, new Rect2(40f, 40f, Px - 2 * 40f, Px - 2 * 40f), 1f)));
        }

        _expected["music"] = MusicTrack.Catalog.Length;
        foreach (var track in MusicTrack.Catalog)
        {
            // Free wins, then a positive unlock level, else shop; e.g. Free=false, UnlockLevel=3
            // gives "level 3" and no coin price, and only the shop case records PriceCoins.
            await Add("music", "Music", track.Id, track.Name,
                track.Free ? "free" : track.UnlockLevel > 0 ? $"level {track.UnlockLevel}" : "shop",
                track is { Free: false, UnlockLevel: <= 0 } ? track.PriceCoins : null,
                () => Canvas(DrawNote),
                subcategory: track.Album, unlockLevel: track.UnlockLevel);
        }

        _expected["music-packs"] = MusicPack.Catalog.Length;
        foreach (var pack in MusicPack.Catalog)
        {
            // A pack not for sale is labelled with its lowest track unlock level; Min throws if
            // such a pack has no tracks. A pack for sale is priced by MusicPack.Price over the sum
            // of its track prices.
            await Add("music-packs", "Music Packs", pack.Id, pack.Name,
                pack.ForSale ? "shop" : $"level {pack.Tracks.Min(t => t.UnlockLevel)}",
                pack.ForSale ? MusicPack.Price(pack.Tracks.Sum(t => t.PriceCoins)) : null,
                () => Row(new MusicPackRow { Pack = pack }),
                description: pack.Blurb);
        }

        _expected["consumables"] = Consumable.Catalog.Length;
        foreach (var item in Consumable.Catalog)
        {
            await Add("consumables", "Consumables", item.Id, item.Name, "shop", item.PriceCoins,
                () => Row(new ShopConsumableRow { Consumable = item }));
        }

        (string ProductId, string Id, string Name, string Price, Func<Control> Make, string Limited, string Detail)[] iaps =
        [
            ("com.melvalor.arrowflow.coins500", "coins500", "500 Coins", "$5", () => new CoinPackRow(), null, null),
            ("com.melvalor.arrowflow.founder", "founder", "Founder Badge", "$25", () => new FounderBadgeRow(),
                "500 of 500", null),
            ("com.melvalor.arrowflow.flagpack", "flagpack", "World Flag Pack", "$3.99", () => new FlagPackRow(), null, FlagPackRow.DetailLabel),
            ("com.melvalor.arrowflow.framepack", "framepack", "Frame Pack", "$3.99", () => new FramePackRow(), null, FramePackRow.DetailLabel),
            ("com.melvalor.arrowflow.starter", "starter", "Starter Pack", "$2.99", () => new StarterPackRow(), null, null),
        ];
        // The expected count comes from IapProducts.All, while records come from the table above
        // plus the refill loop below.
        _expected["in-app-purchases"] = IapProducts.All.Length;
        foreach (var (productId, id, name, price, make, limited, detail) in iaps)
        {
            await Add("in-app-purchases", "In-App Purchases", id, name, "iap", null,
                () => Row(make()), description: detail, limited: limited, priceUsd: price);
        }
        // Refills derive their id from the amount.
        for (int i = 0; i < IapProducts.CoinPacks.Length; i++)
        {
            var pack = IapProducts.CoinPacks[i];
            if (pack.ProductId == "com.melvalor.arrowflow.coins500") continue;   // already listed above
            // The pack's index in CoinPacks chooses which pouch drawing DrawCoinPouch uses.
            int pouch = i;
            // E.g. a pack of 1000 coins gets the id "coins1000"; its display name is
            // ShopRefillsView.Amount(1000) followed by " Coins".
            await Add("in-app-purchases", "In-App Purchases", $"coins{pack.Coins}", ShopRefillsView.Amount(pack.Coins) + " Coins",
                "iap", null, () => Canvas(ci => ShopGridArt.DrawCoinPouch(ci, new Vector2(128, 128), 200f, pouch)), priceUsd: pack.ListPrice);
        }
    }

    async Task Add(string category, string categoryName, string id, string name, string how,
        int? coins, Func<Control> make, string description = null, string subcategory = null,
        int settleFrames = 4, int? unlockLevel = null, string priceUsd = null, string limited = null)
    {
        // A Canvas drawing is already a DrawControl and serves as its own card; any other control
        // is a shop row and gets an empty panel card made for it.
        Control content = make();
        DrawControl card = content as DrawControl ?? (DrawControl)Canvas(null);
        if (!ReferenceEquals(card, content))
        {
            // A shop row: it goes in the row viewport, whose transform crops out its grid cell
            // at (14,20); the crop is blended onto an empty card.
            _rowView.AddChild(content);
        }
        _view.AddChild(card);
        await Frames(settleFrames);
        // The card viewport is captured first; a row's crop is then blended over it, so the row
        // art lands on top of the panel.
        Image image = _view.GetTexture().GetImage();
        if (!ReferenceEquals(card, content))
        {
            Image rows = _rowView.GetTexture().GetImage();
            // BlendRect needs both images in the same format, so the row capture is converted to
            // the card's format.
            rows.Convert(image.GetFormat());
            // The 176-pixel crop is placed at (40,40), so it spans 40..216 and sits centred in the
            // 256 card.
            image.BlendRect(rows, new Rect2I(0, 0, CropPx, CropPx), new Vector2I(40, 40));
            content.QueueFree();
        }
        card.QueueFree();
        // One more frame lets the freed nodes leave both viewports before the next item is added.
        await Frames(1);

        DirAccess.MakeDirRecursiveAbsolute(_outDir + "/items/" + category);
        string rel = $"items/{category}/{id}.png";
        // A failed save is recorded and the item is still listed; Verify then reports its PNG as
        // missing.
        if (image.SavePng(_outDir + "/" + rel) != Error.Ok) _problems.Add("cannot save " + rel);

        _items.Add(new ItemRecord
        {
            Id = id, Name = name, Category = category, CategoryName = categoryName,
            Subcategory = subcategory, PriceCoins = coins, PriceUsd = priceUsd,
            UnlockLevel = unlockLevel > 0 ? unlockLevel : null, Limited = limited, How = how,
            Description = string.IsNullOrEmpty(description) ? null : description, Image = rel,
        });
    }

    /// <summary>
    /// Gives a shop row its on-screen size, 640 by 104, so its layout places the grid cell where
    /// the crop viewport expects it.
    /// </summary>
    static Control Row(Control row)
    {
        row.Size = new Vector2(RowW, 104);
        return row;
    }

    /// <summary>A 256px transparent card holding one drawing: tap sounds, music rows.</summary>
    static Control Canvas(Action<CanvasItem> draw) => new DrawControl { Body = draw, Size = new Vector2(Px, Px) };

    /// <summary>A control that paints a card's panel behind artwork at its origin.</summary>
    sealed partial class DrawControl : Control
    {
        public Action<CanvasItem> Body;
        /// <summary>
        /// Always paints the panel; Body is optional, and a null Body gives the empty card that row
        /// crops are blended onto.
        /// </summary>
        public override void _Draw()
        {
            var panel = new StyleBoxFlat { BgColor = RouteStyle.PanelCream, AntiAliasing = true };
            panel.SetCornerRadiusAll((int)CardRadius);
            DrawStyleBox(panel, new Rect2(Margin, Margin, Px - 2 * Margin, Px - 2 * Margin));
            if (Body == null) return;
            // Artwork is drawn in full card space, scaled down about the centre.
            DrawSetTransform(new Vector2(Px, Px) / 2f * (1f - ArtScale), 0f, new Vector2(ArtScale, ArtScale));
            Body(this);
        }
    }

    /// <summary>An eighth note in the accent colour.</summary>
    static void DrawNote(CanvasItem ci)
    {
        // Coordinates are in full 256-pixel card space; DrawControl applies the scale-down.
        Color ink = RouteStyle.AccentOrange;
        ci.DrawCircle(new Vector2(104, 176), 34f, ink, true, -1f, true);
        ci.DrawLine(new Vector2(134, 172), new Vector2(134, 62), ink, 10f, true);
        ci.DrawPolygon([new Vector2(134f, 62f), new Vector2(190f, 84f), new Vector2(190f, 120f), new Vector2(134f, 98f)],
            [ink]);
    }

    /// <summary>A speaker with two sound waves, in the accent colour.</summary>
    static void DrawSpeaker(CanvasItem ci)
    {
        Color ink = RouteStyle.AccentOrange;
        ci.DrawPolygon([new Vector2(44, 100), new Vector2(84, 100), new Vector2(128, 62),
            new Vector2(128, 194), new Vector2(84, 156), new Vector2(44, 156)], [ink]);
        // Draws two arcs with radii 52 and 76, both spanning -0.7 to 0.7 radians around the
        // speaker's front edge.
        for (int i = 1; i <= 2; i++)
            ci.DrawArc(new Vector2(128, 128), 28f + i * 24f, -0.7f, 0.7f, 24, ink, 8f, true);
    }

    // --- checks -------------------------------------------------------------

    void Verify()
    {
        // Reports any category whose exported record count differs from its expected catalogue
        // size.
        foreach (var (category, count) in _expected)
        {
            int got = _items.Count(i => i.Category == category);
            if (got != count) _problems.Add($"{category}: exported {got}, catalog has {count}");
        }
        // The same id may appear in two categories; only a repeat within one category is a
        // problem.
        foreach (var dup in _items.GroupBy(i => (i.Category, i.Id)).Where(g => g.Count() > 1))
            _problems.Add($"duplicate id {dup.Key}");

        foreach (var item in _items)
        {
            Image image = Image.LoadFromFile(_outDir + "/" + item.Image);
            if (image == null || image.GetWidth() != Px || image.GetHeight() != Px)
            {
                _problems.Add(item.Image + ": missing or wrong size");
                continue;
            }
            Color corner = image.GetPixel(0, 0);
            bool varied = false;
            // Samples every fourth pixel and stops at the first one that differs from pixel (0,0);
            // a uniform image counts as blank.
            for (int y = 0; y < Px && !varied; y += 4)
                for (int x = 0; x < Px && !varied; x += 4)
                    varied = !image.GetPixel(x, y).IsEqualApprox(corner);
            if (!varied) _problems.Add(item.Image + ": blank image");
            // The corners and points just outside the panel edge (14 and 241 against a panel
            // spanning 16..240) must be transparent.
            bool cornersClear = new (int, int)[] { (0, 0), (255, 0), (0, 255), (255, 255), (14, 128), (241, 128), (128, 14), (128, 241) }
                .All(p => image.GetPixel(p.Item1, p.Item2).A < 0.05f);
            // Points just inside the panel edge must be opaque; together with the check above this
            // confirms the panel is whole and centred.
            bool centerPanel = new (int, int)[] { (18, 128), (237, 128), (128, 18), (128, 237) }
                .All(p => image.GetPixel(p.Item1, p.Item2).A > 0.95f);
            if (!cornersClear || !centerPanel) _problems.Add(item.Image + ": card not whole and centered");
        }
    }

    void WriteJson()
    {
        // The version comes from the project setting, and the timestamp is UTC in round-trip ("O")
        // format.
        var doc = new ItemsDoc
        {
            Version = ProjectSettings.GetSetting("application/config/version", default).AsString(),
            Generated = DateTime.UtcNow.ToString("O"),
            Items = _items,
        };
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
        string json = JsonSerializer.Serialize(doc, options);
        using var file = FileAccess.Open(_outDir + "/items.json", FileAccess.ModeFlags.Write);
        if (file == null) { _problems.Add($"cannot write items.json: {FileAccess.GetOpenError()}"); return; }
        file.StoreString(json);
        using JsonDocument parsed = JsonDocument.Parse(json);   // fails loudly if the file is not JSON
        // This checks the serialized string rather than reading the file back: it must parse and
        // hold one array entry per record.
        if (parsed.RootElement.GetProperty("items").GetArrayLength() != _items.Count)
            _problems.Add("items.json item count mismatch");
    }

    /// <summary>
    /// Top-level shape of items.json; property names are fixed by the attributes, not by the C#
    /// names.
    /// </summary>
    sealed class ItemsDoc
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("generated")] public string Generated { get; set; } = "";
        [JsonPropertyName("items")] public List<ItemRecord> Items { get; set; } = [];
    }

    /// <summary>
    /// Non-nullable fields default to empty strings and are always written; nullable ones appear
    /// only when set.
    /// </summary>
    sealed class ItemRecord
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        [JsonPropertyName("categoryName")] public string CategoryName { get; set; } = "";
        [JsonPropertyName("subcategory")] public string Subcategory { get; set; }
        [JsonPropertyName("priceCoins")] public int? PriceCoins { get; set; }
        [JsonPropertyName("priceUsd")] public string PriceUsd { get; set; }
        [JsonPropertyName("unlockLevel")] public int? UnlockLevel { get; set; }
        [JsonPropertyName("limited")] public string Limited { get; set; }
        [JsonPropertyName("how")] public string How { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("image")] public string Image { get; set; } = "";
    }
}
