/*
 * Answers OnlineEconomy's RPCs from public balance fields that tests set before a call and read
 * afterwards. The constructor installs Handle as OnlineEconomy's static RPC hook, and Dispose
 * removes it, so instances must not overlap. Handle logs each call, lets a queued failure pre-empt
 * it, then dispatches by RPC name to handlers that check rules, mutate the fields and build JSON
 * replies by string formatting. Spend, BuyPack and GridChange store each successful reply under
 * its idempotency key, so a replayed key returns the first reply and charges nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

/// <summary>
/// The whole economy in-process: it answers OnlineEconomy's RPCs with server-shaped
/// replies and receipts, so a test plays pure C# end to end.
/// </summary>
internal sealed class FakeEconomy : IDisposable
{
    /// <summary>
    /// Coin balance; every price check compares against it before deducting, and GrantWallet, gems,
    /// sell-backs and coin packs add to it without a cap.
    /// </summary>
    public long Coins;
    /// <summary>
    /// Starts at one heart; purchases outside a run refuse at 3, LeaveRun caps returns at 3, and a
    /// hardcore start moves up to 3 of them into the run.
    /// </summary>
    public long Hearts = 1;
    /// <summary>
    /// NextHeartInMs is only reported while Hearts is below 2; at 2 or more the wallet shows 0.
    /// </summary>
    public long Shields, NextHeartInMs, NameChanges;
    /// <summary>
    /// NameFree and NameFloorMs are emitted by get_wallet only when both are set; otherwise the
    /// name-clock fields are left out entirely.
    /// </summary>
    public bool? NameFree;
    public long? NameFloorMs;
    /// <summary>
    /// Consumable counters; purchases cap GuidancePlus at 3 and ParFreeze and MistakeEraser at 1.
    /// </summary>
    public long GuidancePlus, ParFreeze, MistakeEraser;
    /// <summary>
    /// Gates effect purchases by unlock level and makes a tap sound count as already owned once its
    /// unlock level is cleared.
    /// </summary>
    public int ServerHighestCleared;
    /// <summary>
    /// Keys are "kind:id" mapped to purchase time in Unix ms; badges live here too under the
    /// "badge" kind, and OwnedJson splits the key back apart.
    /// </summary>
    public readonly Dictionary<string, long> Owned = new();
    /// <summary>
    /// Every RPC in arrival order, including calls answered by a queued failure.
    /// </summary>
    public readonly List<(string Rpc, string Payload)> Calls = new();
    /// <summary>
    /// Each queued failure answers exactly one call in place of the real handler, leaving all
    /// balances untouched.
    /// </summary>
    public readonly Queue<NakamaFailure> FailNext = new();
    /// <summary>
    /// Idempotency key to stored reply, shared by purchase, sell_back, track packs and grid
    /// changes; refusals are never stored, so a refused key can be retried.
    /// </summary>
    private readonly Dictionary<string, string> _receipts = new();
    /// <summary>
    /// Counter behind run tokens; it only increases, so each start_level gets a distinct token.
    /// </summary>
    private int _tokens;
    /// <summary>
    /// Non-null while a hardcore run is open; ActiveLevel and ActiveHearts describe that run in
    /// get_wallet.
    /// </summary>
    public string ActiveToken;
    public int ActiveLevel, ActiveHearts;
    /// <summary>Tickets balance, null until a balance is known.</summary>
    public long? Tickets;
    /// <summary>
    /// Raised by every successful grid change; buy, move and recycle requests must echo the current
    /// value.
    /// </summary>
    public int GridVersion = 1;
    /// <summary>
    /// Nine spots indexed 0 to 8, matching the loops in GridChange.
    /// </summary>
    public GridSpotBody[] GridSpots = SampleGrid();
    /// <summary>
    /// While above zero a recycle is free and uses one up; after that it costs 50.
    /// </summary>
    public int FreeRecycles = 2;
    /// <summary>
    /// Fixed once at construction, 5 h 12 min ahead, and echoed unchanged by every grid reply.
    /// </summary>
    public long NextSlideAt = DateTimeOffset.UtcNow.AddHours(5).AddMinutes(12).ToUnixTimeMilliseconds();
    public Func<string, NakamaResponse> Submit; // payload -> reply; null keeps the default win
    /// <summary>
    /// Transaction ids already validated; HashSet.Add returning false on a repeat is what marks a
    /// replay.
    /// </summary>
    public readonly HashSet<string> IapGranted = new();
    /// <summary>
    /// When set, every IAP validation is refused regardless of token shape.
    /// </summary>
    public bool IapRefuse;

    /// <summary>Pin the roll that refills a spot, by spot; a null result falls back to the rotating pool.</summary>
    public Func<int, GridSpotBody> GridRoll;
    /// <summary>
    /// Cursor into RollPool that persists across calls and wraps by modulo: the tenth fallback draw
    /// reads index 9 % 9 = 0 again.
    /// </summary>
    private int _rolls;
    /// <summary>
    /// A pinned roll wins whenever GridRoll returns non-null, and in that case the pool cursor does
    /// not advance.
    /// </summary>
    private GridSpotBody Roll(int spot)
        => GridRoll?.Invoke(spot) ?? RollPool[_rolls++ % RollPool.Length];

    /// <summary>
    /// RecyclePrice repeats the recycle branch's rule and MovePrice matches the 10 coins grid_move
    /// takes, so the served grid and the charges agree.
    /// </summary>
    internal string GridJson() => JsonSerializer.Serialize(new ShopGridBody
    {
        Version = GridVersion,
        Day = "2026-10-05",
        Spots = new(GridSpots),
        NextSlideAt = NextSlideAt,
        FreeRecyclesLeft = FreeRecycles,
        RecyclePrice = FreeRecycles > 0 ? 0 : 50,
        MovePrice = 10,
    }, EconomyJsonContext.Default.ShopGridBody);

    /// <summary>
    /// Serves grid_buy, grid_move and grid_recycle; the receipt lookup runs before the version
    /// check, so replaying a finished change returns its original reply even though the version has
    /// since moved on.
    /// </summary>
    private NakamaResponse GridChange(string rpc, string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        string key = root.GetProperty("idempotency_key").GetString();
        if (_receipts.TryGetValue(key, out var receipt))
            return Ok(receipt);
        // No penalty for the stale screen: nothing owed, nothing moved, just a redraw.
        if (root.GetProperty("version").GetInt32() != GridVersion)
            return Refused("grid changed, refresh");

        // Set by whichever branch succeeds; every refusal returns early, so only successful
        // replies reach the receipt store.
        string reply;
        if (rpc == "grid_buy")
        {
            int spot = root.GetProperty("spot").GetInt32();
            var body = GridSpots[spot];
            // All three refusals come before any coins move, so a refused buy leaves the wallet
            // and grid unchanged.
            if (body.Kind == "empty") return Refused("spot is empty");
            if (body.IsGem) return Refused("spot holds a gem, buy an item in its row or column");
            if (Coins < body.Price) return Refused("not enough coins");
            Coins -= body.Price;
            // A grid buy stamps ownership with no already-owned check, unlike Spend.
            Owned[body.ItemKind + ":" + body.ItemId] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // JSON fragments for each gem collected by this buy, returned in the reply's gems
            // array.
            var cleared = new List<string>();
            // Every spot in the bought spot's cross, as ShopGrid.InCross decides, is collected if
            // it holds a gem and then rerolled.
            for (int i = 0; i < 9; i++)
                if (ShopGrid.InCross(spot, i))
                {
                    if (GridSpots[i].IsGem)
                    {
                        var gem = GridSpots[i];
                        // A gem kind outside these three still appears in the reply and is
                        // cleared, but credits nothing.
                        if (gem.GemKind == "coins") Coins += gem.Amount;
                        else if (gem.GemKind == "guidance_plus") GuidancePlus += gem.Amount;
                        else if (gem.GemKind == "ticket") Tickets = (Tickets ?? 0) + gem.Amount;
                        cleared.Add($"{{\"gem\":\"{gem.GemKind}\",\"amount\":{gem.Amount}}}");
                    }
                    GridSpots[i] = Roll(i);
                }
            // Set after the loop, so the bought spot ends empty even if the cross included it and
            // it was rerolled.
            GridSpots[spot] = EmptySpot();
            GridVersion++;
            // The buy reply carries the new grid, wallet and owned list, plus what was bought and
            // which gems paid out.
            reply = $"{{\"grid\":{GridJson()},\"wallet\":{WalletJson()},\"owned\":{OwnedJson()}," +
                $"\"bought\":{{\"item_kind\":\"{body.ItemKind}\",\"item_id\":\"{body.ItemId}\",\"price\":{body.Price}}}," +
                $"\"gems\":[{string.Join(",", cleared)}]}}";
        }
        else if (rpc == "grid_move")
        {
            // A non-neighbour move is answered with code 3 rather than Refused's code 9, before
            // any charge.
            int from = root.GetProperty("from").GetInt32(), to = root.GetProperty("to").GetInt32();
            if (!ShopGrid.AreNeighbors(from, to))
                return new NakamaResponse(NakamaFailure.InvalidArgument,
                    "{\"code\":3,\"message\":\"grid_move: from and to must be neighbours\"}");
            // Fixed 10-coin fee, the same figure GridJson advertises as MovePrice.
            if (Coins < 10) return Refused("not enough coins");
            Coins -= 10;
            (GridSpots[from], GridSpots[to]) = (GridSpots[to], GridSpots[from]);
            GridVersion++;
            reply = $"{{\"grid\":{GridJson()},\"wallet\":{WalletJson()}}}";
        }
        else
        {
            // Only grid_recycle reaches this branch, since Handle routes just the three grid RPCs
            // here.
            int price = FreeRecycles > 0 ? 0 : 50;
            if (Coins < price) return Refused("not enough coins");
            Coins -= price;
            if (FreeRecycles > 0) FreeRecycles--;
            // Rerolls all nine spots in index order, advancing the pool cursor nine places unless
            // GridRoll pins them.
            for (int i = 0; i < 9; i++)
                GridSpots[i] = Roll(i);
            GridVersion++;
            // charged reports what was actually taken: 0 for a free recycle, 50 otherwise.
            reply = $"{{\"grid\":{GridJson()},\"wallet\":{WalletJson()},\"charged\":{price}}}";
        }
        _receipts[key] = reply;
        return Ok(reply);
    }

    /// <summary>
    /// The hook is static, so a second instance replaces the first instance's handler.
    /// </summary>
    public FakeEconomy()
    {
        OnlineEconomy.RpcForTest = Handle;
        OnlineEconomy.RetryDelaySec = 0; // no real backoff between retries in tests
    }

    /// <summary>
    /// Clears the hook and sets the retry delay to 1.5 seconds, so later tests do not reach this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        OnlineEconomy.RpcForTest = null;
        OnlineEconomy.RetryDelaySec = 1.5;
    }

    /// <summary>
    /// Linear scan counting exact RPC-name matches, failed attempts included.
    /// </summary>
    public int CountCalls(string rpc)
    {
        int n = 0;
        foreach (var (name, _) in Calls) if (name == rpc) n++;
        return n;
    }

    /// <summary>
    /// Example: Hearts = 1 with NextHeartInMs = 60000 reports 60000; Hearts = 2 reports 0.
    /// heart_cap is always 3.
    /// </summary>
    public string WalletJson() =>
        $"{{\"coins\":{Coins},\"hearts\":{Hearts},\"shields\":{Shields},\"heart_cap\":3," +
        $"\"next_heart_in_ms\":{(Hearts >= 2 ? 0 : NextHeartInMs)},\"name_changes\":{NameChanges}," +
        $"\"guidance_plus\":{GuidancePlus},\"par_freeze\":{ParFreeze},\"mistake_eraser\":{MistakeEraser}{TicketsJson()}}}";

    /// <summary>The optional field is omitted until a balance is known, as the server does.</summary>
    private string TicketsJson() => Tickets is long t ? $",\"tickets\":{t}" : "";

    /// <summary>
    /// Used only by get_wallet; both values must be present for either field to appear.
    /// </summary>
    private string NameClockJson() =>
        NameFree is bool free && NameFloorMs is long floor
            ? $",\"name_free\":{(free ? "true" : "false")},\"name_floor_ms\":{floor}"
            : "";

    /// <summary>
    /// refundable_until is purchase time plus 900000 ms while that is still ahead, else 0: bought
    /// at T and read at T + 600000 gives T + 900000, read at T + 900001 gives 0. Badge entries
    /// follow the window, since the exclusion list only names four kinds.
    /// </summary>
    private string OwnedJson()
    {
        var entries = new List<string>();
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        const long windowMs = 900000; // 15 min refund window
        foreach (var (key, at) in Owned)
        {
            // The kind is the part before the first colon and the item id the part after it.
            string[] parts = key.Split(':');
            string kind = parts[0];
            // Tracks, effects, forms and palettes are not refundable (0 = no 15 min window).
            long refundableUntil = kind is "track" or "effect" or "form" or "palette" ? 0
                : at + windowMs > nowMs ? at + windowMs
                : 0;
            entries.Add($"{{\"kind\":\"{parts[0]}\",\"item_id\":\"{parts[1]}\",\"purchased_at\":{at},\"refundable_until\":{refundableUntil}}}");
        }
        return "[" + string.Join(",", entries) + "]";
    }

    /// <summary>
    /// Wallet plus owned list, the reply shape shared by Spend and BuyPack.
    /// </summary>
    private string SpendJson() => $"{{\"wallet\":{WalletJson()},\"owned\":{OwnedJson()}}}";
    /// <summary>
    /// Refusals carry InvalidArgument with code 9, which callers see as a rule refusal rather than
    /// a transport failure.
    /// </summary>
    private static NakamaResponse Ok(string body) => new(NakamaFailure.None, body);
    private static NakamaResponse Refused(string message) =>
        new(NakamaFailure.InvalidArgument, "{\"code\":9,\"message\":\"" + message + "\"}");

    /// <summary>
    /// The reply is delivered synchronously through done before returning, and the method reports
    /// true for every RPC, even unknown ones.
    /// </summary>
    private bool Handle(string rpc, string payload, Action<NakamaResponse> done)
    {
        // Logged before the failure check, so every retry after a queued failure appears as its
        // own entry.
        Calls.Add((rpc, payload));
        if (FailNext.Count > 0)
        {
            // The failure body is plain text, not JSON.
            done(new NakamaResponse(FailNext.Dequeue(), "unavailable"));
            return true;
        }

        // get_wallet builds a wider reply than WalletJson: owned items, the active hardcore run
        // and the name clock, but no tickets field. The default submit reply grants 15 coins on
        // every call, repeated payloads included.
        done(rpc switch
        {
            "get_wallet" => Ok($"{{\"coins\":{Coins},\"hearts\":{Hearts},\"shields\":{Shields}," +
                $"\"heart_cap\":3,\"next_heart_in_ms\":{(Hearts >= 2 ? 0 : NextHeartInMs)}," +
                $"\"name_changes\":{NameChanges},\"guidance_plus\":{GuidancePlus}," +
                $"\"par_freeze\":{ParFreeze},\"mistake_eraser\":{MistakeEraser}," +
                $"\"owned\":{OwnedJson()},\"active_hardcore\":{ActiveJson()}{NameClockJson()}}}"),
            "purchase" or "sell_back" => Spend(rpc, payload),
            "leave_run" => LeaveRun(payload),
            "start_level" => StartLevel(payload),
            "submit_level_result" => Submit?.Invoke(payload)
                ?? Ok("{\"valid\":true,\"stars\":3,\"coins_granted\":15,\"league_points\":0," +
                      "\"hearts_left\":1,\"hearts_returned\":0,\"shields_used\":0," +
                      $"\"wallet\":{GrantWallet(15)}}}"),
            "get_streak" => Ok("{\"current\":0,\"best\":0,\"counted_today\":false}"),
            "iap_validate_apple" => ValidateIap(payload),
            "grid_get" => Ok($"{{\"grid\":{GridJson()},\"odds\":{OddsJson},\"wallet\":{WalletJson()}}}"),
            "grid_buy" or "grid_move" or "grid_recycle" => GridChange(rpc, payload),
            _ => new NakamaResponse(NakamaFailure.NotFound, "unknown rpc"),
        });
        return true;
    }

    /// <summary>
    /// Public so tests can credit coins and get the matching wallet JSON in one step.
    /// </summary>
    public string GrantWallet(int coins)
    {
        Coins += coins;
        return WalletJson();
    }

    /// <summary>
    /// expires_at is recomputed on each call as 23 hours from that moment.
    /// </summary>
    private string ActiveJson() => ActiveToken == null ? "null" :
        $"{{\"run_token\":\"{ActiveToken}\",\"level_id\":{ActiveLevel},\"hearts\":{ActiveHearts}," +
        $"\"expires_at\":{DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeMilliseconds()}}}";

    /// <summary>
    /// Every start gets a fresh token, but only hardcore mode opens a run and takes hearts;
    /// level_id defaults to 40 when absent.
    /// </summary>
    private NakamaResponse StartLevel(string payload)
    {
        // Zero-padded to 64 digits: the first token is 63 zeros followed by 1.
        string token = $"{++_tokens:D64}";
        using var doc = JsonDocument.Parse(payload);
        if (doc.RootElement.GetProperty("mode").GetString() == "hardcore")
        {
            if (Hearts < 1) return Refused("no hearts left: buy a heart or wait for the refill");
            ActiveToken = token;
            ActiveLevel = doc.RootElement.TryGetProperty("level_id", out var level) ? level.GetInt32() : 40;
            // Moves up to three hearts into the run: Hearts 5 gives ActiveHearts 3 and leaves 2;
            // Hearts 2 gives 2 and leaves 0.
            ActiveHearts = (int)Math.Min(Hearts, 3);
            Hearts -= ActiveHearts;
        }
        return Ok($"{{\"run_token\":\"{token}\"}}");
    }

    /// <summary>
    /// The jws must split into exactly three dot-separated segments; the middle one serves as the
    /// transaction id.
    /// </summary>
    private NakamaResponse ValidateIap(string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        string[] parts = doc.RootElement.GetProperty("jws").GetString().Split('.');
        if (IapRefuse || parts.Length != 3)
            return Refused("the purchase could not be verified");
        // The token's third segment doubles as the product under test: "founder" buys the
        // founder badge, "flagpack" and "framepack" their pack badges, "starter" the Starter
        // Pack, anything else the 500-coin pack.
        bool founder = parts[2] == "founder", flagPack = parts[2] == "flagpack",
            framePack = parts[2] == "framepack", starter = parts[2] == "starter";
        // Recorded before the product branches, so a badge validation also marks its transaction
        // as used.
        bool firstUse = IapGranted.Add(parts[1]);
        if (starter)
        {
            // The Starter Pack: 500 coins, the starter badge and a free frame token, only on the
            // buyer's first validated use - a replay neither re-grants nor re-stamps them.
            if (firstUse && Owned.TryAdd("badge:starter", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                // Spend consumes this token to make one frame purchase free.
                Owned["badge:frametoken"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Coins += 500; // the pack is also a bundled 500
            }
        }
        else if (founder || flagPack || framePack)
        {
            // Badges carry no coin bundle; every validation stamps them again.
            Owned[flagPack ? "badge:flagpack" : framePack ? "badge:framepack" : "badge:founder"] =
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        else if (firstUse)
        {
            // The coin pack credits only on first use; a replay reports granted false with the
            // wallet unchanged.
            Coins += 500;
        }
        // Chosen by the same flags as the grant above, so the reply names the product just
        // granted.
        string productId = founder ? "com.melvalor.arrowflow.founder"
            : flagPack ? "com.melvalor.arrowflow.flagpack"
            : framePack ? "com.melvalor.arrowflow.framepack"
            : starter ? "com.melvalor.arrowflow.starter"
            : "com.melvalor.arrowflow.coins500";
        return Ok($"{{\"product_id\":\"{productId}\",\"transaction_id\":\"{parts[1]}\"," +
            $"\"granted\":{(firstUse ? "true" : "false")},\"wallet\":{WalletJson()}," +
            $"\"owned\":{OwnedJson()}}}");
    }

    /// <summary>
    /// Clears any run either way; with grace, Hearts 1 plus ActiveHearts 3 returns to 3, not 4.
    /// </summary>
    private NakamaResponse LeaveRun(string payload)
    {
        // Grace returns the hearts only under a grace request; quitting forfeits them.
        if (ActiveToken != null && payload.Contains("\"grace\":true"))
            Hearts = Math.Min(Hearts + ActiveHearts, 3);
        ActiveToken = null;
        return Ok($"{{\"wallet\":{WalletJson()}}}");
    }

    /// <summary>
    /// Serves purchase and sell_back; the receipt check comes first, and track packs branch off
    /// before the price table.
    /// </summary>
    private NakamaResponse Spend(string rpc, string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        string key = root.GetProperty("idempotency_key").GetString();
        if (_receipts.TryGetValue(key, out var receipt))
            return Ok(receipt);

        string kind = root.GetProperty("kind").GetString(),
            item = root.TryGetProperty("item_id", out var itemEl) ? itemEl.GetString() : "";
        // Only the presence of run_token matters: a heart bought during a run skips the
        // full-hearts cap and is not added to Hearts.
        bool hasRunToken = root.TryGetProperty("run_token", out _);
        if (kind == "trackpack")
            return BuyPack(key, item);

        // -1 means not for sale; sell_back refunds the same table price. A ticket costs 20 each,
        // so quantity 3 costs 60; a ticket pack not in the list matches the default tuple, whose
        // Item1 of 0 gives -1.
        long price = kind switch
        {
            "heart" => Consumable.DropletRefill.PriceCoins,
            "shield" => Consumable.Shield.PriceCoins,
            "name_change" => Consumable.NameChange.PriceCoins,
            "guidance_plus" => Consumable.GuidancePlus.PriceCoins,
            "par_freeze" => Consumable.ParFreeze.PriceCoins,
            "mistake_eraser" => Consumable.MistakeEraser.PriceCoins,
            "skin" => ArrowSkin.Find(item) is {} skin && !skin.Exclusive && !skin.GridOnly ? skin.PriceCoins : -1,
            "surface" => BoardSurface.Find(item) is {} surface ? surface.PriceCoins : -1,
            "track" => Array.Find(MusicTrack.PaidCatalog, track => track.Id == item) is {} paid ? paid.PriceCoins : -1,
            "effect" => ArrowEffect.Find(item) is {} effect && !effect.GridOnly ? effect.PriceCoins : -1,
            "ticket_pack" => Array.Find(ArenaTickets.Packs, p => p.Item1.ToString() == item) is var pack && pack.Item1 > 0
                ? pack.Item2 : -1,
            "ticket" => 20 * (root.TryGetProperty("quantity", out var qn) ? qn.GetInt32() : 1),
            "form" => ArrowForm.Find(item) is {} form ? form.PriceCoins : -1,
            "palette" => RoutePalette.Find(item) is {} palette ? palette.PriceCoins : -1,
            "flag" => FlagAvatar.Find(item) is {} flag && !flag.Free ? flag.PriceCoins : -1,
            "frame" => PaidFrame.Find(item) is {} frame ? frame.PriceCoins : -1,
            "tapsound" => TapSound.Find(item) is { PriceCoins: > 0 } sound ? sound.PriceCoins : -1,
            _ => -1,
        };
        // An effect can only be bought once its unlock level has been cleared.
        if (kind == "effect" && rpc == "purchase" && ArrowEffect.Find(item) is { UnlockLevel: > 0 } unlocked
            && ServerHighestCleared < unlocked.UnlockLevel)
            return Refused($"unlocks at level {unlocked.UnlockLevel}");
        if (price < 0) return Refused("not for sale");

        // Same "kind:id" form as Owned keys, so a sell_back must name exactly what was bought.
        string ownKey = kind + ":" + item;
        // Sell-back refunds the full table price and does not consult the refund window OwnedJson
        // reports.
        if (rpc == "sell_back")
        {
            if (!Owned.Remove(ownKey)) return Refused("not owned");
            Coins += price;
        }
        else
        {
            // Cosmetics already in Owned are refused, tap sounds also once their unlock level is
            // cleared, and flags and frames whenever a covering badge is held.
            if ((kind is "skin" or "form" or "flag" or "surface" or "palette" or "track" or "frame" or "effect" or "tapsound") && Owned.ContainsKey(ownKey)
                || (kind == "tapsound" && ServerHighestCleared >= TapSound.Find(item).UnlockLevel)
                || (kind == "flag" && (Owned.ContainsKey("badge:flagpack") || Owned.ContainsKey("badge:founder")))
                || (kind == "frame" && (Owned.ContainsKey("badge:framepack") || Owned.ContainsKey("badge:founder"))))
                return Refused("already owned");
            // Each consumable cap is checked before coins move, so refusals cost nothing.
            if (kind == "heart" && !hasRunToken && Hearts >= 3) return Refused("hearts already full");
            if (kind == "shield" && Shields >= 1) return Refused("you already have a shield (max 1)");
            if (kind == "name_change" && NameChanges >= 1) return Refused("you already have a name change (max 1)");
            if (kind == "guidance_plus" && GuidancePlus >= 3) return Refused("you already have 3 Guidance+ (max 3)");
            if (kind == "par_freeze" && ParFreeze >= 1) return Refused("you already have a Par Freeze (max 1)");
            if (kind == "mistake_eraser" && MistakeEraser >= 1) return Refused("you already have a Mistake Eraser (max 1)");
            // The token is spent here and makes this frame free, so the coin check that follows
            // always passes for it.
            if (kind == "frame" && Owned.Remove("badge:frametoken")) price = 0; // the starter-set free slot
            if (Coins < price) return Refused("not enough coins");
            Coins -= price;
            // Credits what was paid for; the item id of a ticket pack is its ticket count, so "10"
            // adds 10 tickets.
            if (kind == "heart" && !hasRunToken) Hearts++;
            else if (kind == "shield") Shields++;
            else if (kind == "name_change") NameChanges++;
            else if (kind == "guidance_plus") GuidancePlus++;
            else if (kind == "par_freeze") ParFreeze++;
            else if (kind == "mistake_eraser") MistakeEraser++;
            else if (kind == "ticket_pack") Tickets = (Tickets ?? 0) + int.Parse(item);
            else if (kind == "ticket") Tickets = (Tickets ?? 0) + (root.TryGetProperty("quantity", out var tk) ? tk.GetInt32() : 1);
            else if (kind is "skin" or "form" or "flag" or "surface" or "palette" or "track" or "frame" or "effect" or "tapsound")
                Owned[ownKey] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        // Stored under the key so a replay returns this wallet snapshot without charging again.
        var reply = SpendJson();
        _receipts[key] = reply;
        return Ok(reply);
    }

    /// <summary>Every listed track not yet owned, the pack price rule, then each track's
    /// ownership flag and the wallet, with a receipt: a replay returns it unchanged.</summary>
    private NakamaResponse BuyPack(string key, string packId)
    {
        // Unknown or unlisted packs are refused before any ownership check.
        var pack = Array.Find(MusicPack.Catalog, p => p.Id == packId);
        if (pack == null || !pack.ForSale) return Refused("not for sale");
        // Only tracks not yet owned are stamped, so tracks bought earlier keep their original
        // purchase times.
        var fresh = Array.FindAll(pack.Tracks, t => !Owned.ContainsKey("track:" + t.Id));
        if (fresh.Length == 0) return Refused("already owned");
        // The cost comes from MusicPack.Price, fed by the pack's own MissingCoins figure for what
        // this wallet already owns.
        int cost = MusicPack.Price(pack.MissingCoins(t => Owned.ContainsKey("track:" + t.Id)));
        if (Coins < cost) return Refused("not enough coins");
        Coins -= cost;
        foreach (var track in fresh)
            Owned["track:" + track.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var reply = SpendJson();
        _receipts[key] = reply;
        return Ok(reply);
    }

    /// <summary>Spots that refill the grid after a buy or a recycle, drawn in turn, so every
    /// refill sees a varied grid without hand-writing one data row per position.</summary>
    private static readonly GridSpotBody[] RollPool =
    {
        Item("skin", "teal", "common", 40),
        Item("effect", "frost", "epic", 500, discount: 20),
        Item("surface", "slate", "common", 300),
        Item("skin", "rose", "rare", 400),
        Item("form", "chevron", "common", 250, discount: 10),
        Item("effect", "solar-crown", "legendary", 1200, gridOnly: true),
        Item("palette", "copper", "common", 300),
        Item("skin", "ocean", "rare", 400, discount: 30),
        Item("tapsound", "felt", "common", 150),
    };

    /// <summary>The odds grid_get replies with.</summary>
    internal const string OddsJson =
        "{\"empty\":25,\"gem\":8,\"item\":67," +
        "\"rarity\":{\"common\":60,\"rare\":28,\"epic\":10,\"legendary\":2}," +
        "\"discount\":{\"chance\":35,\"percent\":[10,20,30]}," +
        "\"gems\":[\"coins\",\"guidance_plus\",\"ticket\"]}";

    // Built the way a roll lands on a spot: price, discount and the grid-only flag filled
    // in, a 0-discount listing showing the same price as list, a discounted one rounded to
    // the nearest five.
    internal static GridSpotBody Item(string kind, string id, string rarity, int listPrice,
        int discount = 0, bool gridOnly = false) => new()
    {
        Kind = "item",
        ItemKind = kind,
        ItemId = id,
        Rarity = rarity,
        ListPrice = listPrice,
        Discount = discount,
        GridOnly = gridOnly,
        Price = discount == 0 ? listPrice : (int)Math.Round(listPrice * (100 - discount) / 100.0 / 5) * 5,
    };

    /// <summary>
    /// Gem spots carry only a kind and an amount; price fields stay at their defaults.
    /// </summary>
    internal static GridSpotBody Gem(string gem, int amount) =>
        new() { Kind = "gem", GemKind = gem, Amount = amount };

    /// <summary>
    /// Empty spots carry nothing but the kind; grid_buy refuses them.
    /// </summary>
    internal static GridSpotBody EmptySpot() => new() { Kind = "empty" };

    /// <summary>
    /// A mixed grid for the purchase paths, as grid_get would have served it to this
    /// session.
    /// </summary>
    internal static GridSpotBody[] SampleGrid() => new GridSpotBody[]
    {
        Item("skin", "gold", "rare", 400, discount: 10),
        EmptySpot(),
        Gem("coins", 25),
        Item("effect", "fireworks", "epic", 500),
        Item("skin", "aurora", "legendary", 1200, gridOnly: true),
        Item("surface", "oak", "common", 200, discount: 30),
        Gem("guidance_plus", 1),
        Item("form", "diamond", "common", 250),
        Item("palette", "jade", "common", 300, discount: 20),
    };
}
