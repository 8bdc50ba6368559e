using System.Globalization;
using ArrowFlow.Billing;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The shop on the server stand-in: a consumable bought with coins, one the wallet can't
/// cover, a look equipped, a coin pack from the sandbox store, an Arrow Grid item bought and moved;
/// then the rules under them. A new player earns the coins as the game pays them: clearing levels
/// (which also opens the shop, at level 10) and the inbox's welcome gift.</summary>
public class ShopTests : IDisposable
{
    /// <summary>The toasts are the process's: the unlock toasts the level clears raise don't wait
    /// for the next test's game.</summary>
    public void Dispose() => InfoToast.ResetForTest();

    // ---- the jobs ----

    [Fact]
    public void BuyingAConsumableTakesItsPriceAndAddsOne()
    {
        using var server = new ServerStandIn();
        using var game = NewPlayerInTheShop();
        int coins = Progress.Instance.Coins, held = Progress.Instance.GuidancePlusCount;

        Press(game, "Stock" + ShopStockStrip.IndexOf(Consumable.GuidancePlus.Id));

        Until(game, () => Progress.Instance.GuidancePlusCount == held + 1);
        Assert.Equal(coins - Consumable.GuidancePlus.PriceCoins, Progress.Instance.Coins);
    }

    [Fact]
    public void AConsumableTheWalletCannotCoverIsRefusedAndTheCoinsStay()
    {
        using var server = new ServerStandIn();
        using var game = NewPlayerInTheShop();
        int coins = Progress.Instance.Coins;
        Assert.True(coins < Consumable.NameChange.PriceCoins);

        Press(game, "Stock" + ShopStockStrip.IndexOf(Consumable.NameChange.Id));
        game.Frames(30);

        // The shop offers coins instead of buying.
        Assert.NotNull(game.Find<TopUpDrawer>());
        Assert.Equal(coins, Progress.Instance.Coins);
        Assert.Equal(0, Progress.Instance.NameChangeCount);
    }

    [Fact]
    public void AnOwnedLookIsEquippedFromTheShop()
    {
        using var server = new ServerStandIn();
        using var game = NewPlayerInTheShop();
        // A look to own besides the defaults: the Arrow Grid sells them. A look with a row of its
        // default beside it (a skin, a surface or a form).
        int spot = AffordableGridSpot(game, s => Defaults.ContainsKey(s.ItemKind));
        var item = ShopGridClient.Grid!.Spots[spot];
        BuyGridSpot(game, spot);
        Press(game, "NiceBtn");
        game.Frames(10);

        RowButton(game, item.ItemKind, Defaults[item.ItemKind]).EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(Defaults[item.ItemKind], Equipped(item.ItemKind));
        RowButton(game, item.ItemKind, item.ItemId).EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(item.ItemId, Equipped(item.ItemKind));
    }

    [Fact]
    public void ACoinPackFromTheSandboxStoreAddsNoCoins()
    {
        using var server = new ServerStandIn();
        using var game = NewPlayerInTheShop();
        int coins = Progress.Instance.Coins;
        Assert.IsType<SandboxStore>(Iap.Store);

        Press(game, "Pack1200Btn");
        Assert.Equal(IapProducts.CoinPacks.First(p => p.Coins == 1200).ProductId, Iap.Buying);
        Until(game, () => game.Find<SandboxStoreSheet>() != null, 5);
        Press(game, "SandboxBuyBtn");
        game.Frames(30);

        Assert.Null(Iap.Buying);
        Assert.Null(game.Find<SandboxStoreSheet>());
        Assert.Equal(0, Iap.UnconfirmedCount);
        Assert.Equal(coins, Progress.Instance.Coins);
        OnlineEconomy.RefreshWallet();
        game.Frames(30);
        Assert.Equal(coins, Progress.Instance.Coins);
    }

    [Fact]
    public void AGridItemIsBoughtAndAnotherMovedToANeighbour()
    {
        using var server = new ServerStandIn();
        using var game = NewPlayerInTheShop();
        int spot = AffordableGridSpot(game, _ => true, ShopGrid.MovePrice);
        var item = ShopGridClient.Grid!.Spots[spot];
        int coins = Progress.Instance.Coins;

        BuyGridSpot(game, spot);
        Assert.True(Cosmetics.Instance.IsOwned(item.ItemId) || Cosmetics.Instance.IsSurfaceOwned(item.ItemId)
            || Cosmetics.Instance.IsFormOwned(item.ItemId) || Cosmetics.Instance.IsPaletteOwned(item.ItemId));
        int paid = coins - Progress.Instance.Coins;
        Assert.True(paid <= item.Price, $"paid {paid} for a {item.Price} item"); // gems in its cross may pay back
        Press(game, "NiceBtn");
        game.Frames(10);

        // Move mode: the first tap picks a spot with something on it, the second its neighbour.
        var grid = ShopGridClient.Grid!;
        int from = Enumerable.Range(0, ShopGrid.Spots).First(i => grid.Spots[i].Kind != "empty");
        int to = Enumerable.Range(0, ShopGrid.Spots).First(i => ShopGrid.AreNeighbors(from, i));
        var (fromKind, toKind) = (grid.Spots[from].Kind, grid.Spots[to].Kind);
        coins = Progress.Instance.Coins;
        var view = game.Find<ShopGridView>()!;
        Until(game, () => !view.Animating);
        Press(game, "MoveBtn");
        Assert.True(view.MoveMode);
        view.PressSpotForTest(from);
        view.PressSpotForTest(to);

        Until(game, () => ShopGridClient.Grid!.Version > grid.Version);
        Assert.Equal(fromKind, ShopGridClient.Grid!.Spots[to].Kind);
        Assert.Equal(toKind, ShopGridClient.Grid.Spots[from].Kind);
        Assert.Equal(coins - ShopGridClient.Grid.MovePrice, Progress.Instance.Coins);
        Assert.False(view.MoveMode);
    }

    [Fact]
    public void AGridBoughtSkinIsSoldBackInItsWindowForWhatItCost()
    {
        using var server = new ServerStandIn(startCoins: 5000);
        using var game = NewPlayerInTheShop();
        int spot = AffordableGridSpot(game, s => s.ItemKind == "skin");
        var item = ShopGridClient.Grid!.Spots[spot];
        BuyGridSpot(game, spot);
        // The reveal (a card with Nice!, or for a rarer look a spotlight with none) closes on Escape.
        game.Do("key Escape");
        Until(game, () => game.Find<ShopGridReveal>() == null);
        int coins = Progress.Instance.Coins;

        // The skin's row in "your looks" shows Sell while the window runs; Sell gives the price back.
        var row = (ShopItemRow)RowButton(game, "skin", item.ItemId).GetParent();
        Until(game, () => row.SellCountdownLive);
        row.GetChildren().OfType<Button>().ElementAt(1).EmitSignal(BaseButton.SignalName.Pressed);
        Until(game, () => !Cosmetics.Instance.IsOwned(item.ItemId));
        Assert.Equal(coins + item.Price, Progress.Instance.Coins);
        Assert.Equal(coins + item.Price, GameRun.ServerCoins(game));
    }

    [Fact]
    public void ATapSoundIsBoughtAtItsPriceBeforeItsLevel()
    {
        using var server = new ServerStandIn(startCoins: 1000);
        using var game = GameRun.OnHome();
        var felt = TapSound.Find("felt");
        Assert.True(Progress.Instance.HighestClearedLevel < felt.UnlockLevel);

        // On a level, the top bar's look drawer and its tap sounds: Felt's price chip, then Buy.
        LevelTests.PlayFromHome(game);
        Press(game, "ThemeBtn");
        var sounds = LookDrawer.Current!.TapSounds;
        int index = Array.IndexOf(TapSound.All, felt);
        Assert.Equal(PillState.Buy, sounds.StateOf(index));
        sounds.ScrollToShow(index, true);
        var at = sounds.GetGlobalRect().Position + sounds.PriceChipRect(index).GetCenter();
        game.Do(string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
        Press(game, "ConfirmBtn");

        Until(game, () => TapSound.IsBought(felt.Id));
        Assert.Equal(1000 - felt.PriceCoins, Progress.Instance.Coins);
        Assert.Equal(felt, TapSound.Current);
        Assert.Equal(PillState.InUse, sounds.StateOf(index));
    }

    // ---- the rules under them ----

    [Fact]
    public void ASpendTheServerRefusesLeavesTheWalletAsItWas()
    {
        using var server = new ServerStandIn();
        using var game = SignedIn(new GameRun("res://src/Gameplay/HomeScreen.tscn"));
        Assert.Equal(0, Progress.Instance.Coins);

        // Straight to the server, past the shop's own coin check: it refuses, charges nothing,
        // and the wallet the game holds stays.
        var result = Spend(game, done => OnlineEconomy.Purchase("guidance_plus", null, null, null, done));
        Assert.False(result.Ok);
        Assert.Equal(NakamaFailure.InvalidArgument, result.Failure);
        Assert.Equal(OnlineEconomy.NotEnoughCoins, result.Message);
        Assert.Equal(0, Progress.Instance.GuidancePlusCount);

        // A look nobody sells, and a sell-back of a look never bought: refused alike.
        Assert.False(Spend(game, done => OnlineEconomy.Purchase("skin", "no-such-skin", null, null, done)).Ok);
        Assert.False(Spend(game, done => OnlineEconomy.SellBack("skin", "teal", done)).Ok);
        OnlineEconomy.RefreshWallet();
        game.Frames(30);
        Assert.Equal(0, Progress.Instance.Coins);
    }

    [Fact]
    public void NoStorePurchaseGrantsAnything()
    {
        using var server = new ServerStandIn();
        using var game = SignedIn(new GameRun("res://src/Gameplay/HomeScreen.tscn"));
        var toasts = new List<string>();
        var toast = Iap.Toast;
        Iap.Toast = toasts.Add;
        try
        {
            // This run is a debug run (as from the editor): the sandbox stands in for the platform
            // store. A release build gets no store at all.
            Assert.True(OS.IsDebugBuild());
            Assert.IsType<SandboxStore>(Iap.Store);
            SandboxStore.DebugBuildForTest = false;
            Iap.InitPlatform();
            Assert.False(Iap.Available);
            SandboxStore.DebugBuildForTest = null;
            Iap.InitPlatform();

            // Every outcome of the sandbox sheet ends the purchase; Buy grants nothing.
            foreach (var (button, said) in new[] { ("SandboxCancelBtn", Iap.Cancelled), ("SandboxFailBtn", Iap.Failed),
                         ("SandboxPendingBtn", Iap.Pending), ("SandboxBuyBtn", Iap.SandboxPurchase) })
            {
                Iap.Buy(IapProducts.Founder);
                Until(game, () => game.Find<SandboxStoreSheet>() != null, 5);
                Press(game, button);
                game.Frames(2);
                Assert.Equal(said, toasts.Last());
                Assert.Null(Iap.Buying);
            }
            Iap.Restore();
            Assert.Equal(Iap.SandboxPurchase, toasts.Last());
            Assert.False(OnlineEconomy.FounderOwned);

            // A store that hands over a signed-looking transaction: the server can verify none and
            // refuses it; the purchase is finished without coins.
            var store = new OneTransactionStore();
            Iap.Init(store);
            Iap.Buy(IapProducts.CoinPacks[0].ProductId);
            Until(game, () => Iap.Buying == null);
            Assert.Equal(Iap.NotVerified, toasts.Last());
            Assert.Single(store.Finished);
            Assert.Equal(0, Iap.UnconfirmedCount);
            Assert.Equal(0, Progress.Instance.Coins);
        }
        finally
        {
            Iap.Toast = toast;
            SandboxStore.DebugBuildForTest = null;
            Iap.InitPlatform();
        }
    }

    [Fact]
    public void GridMovesNeedANeighbourTheCoinsAndTheGridAsItStands()
    {
        using var server = new ServerStandIn();
        using var game = SignedIn(new GameRun("res://src/Gameplay/HomeScreen.tscn"));
        Assert.True(Refreshed(game));
        var grid = ShopGridClient.Grid!;

        // No coins: refused, the grid as it was.
        var result = Spend(game, done => ShopGridClient.Move(0, 1, done));
        Assert.False(result.Ok);
        Assert.Equal(OnlineEconomy.NotEnoughCoins, result.Message);
        Assert.Same(grid, ShopGridClient.Grid);

        ClaimWelcomeGift(game);
        int coins = Progress.Instance.Coins;
        // Spots that don't touch (a corner and the centre) are no move, and nothing is charged.
        Assert.False(ShopGrid.AreNeighbors(0, 4));
        Assert.False(Spend(game, done => ShopGridClient.Move(0, 4, done)).Ok);
        Assert.Equal(coins, Progress.Instance.Coins);

        // A move swaps the two spots for its price and makes a new grid version.
        Assert.True(Spend(game, done => ShopGridClient.Move(0, 1, done)).Ok);
        Assert.Equal(coins - grid.MovePrice, Progress.Instance.Coins);
        Assert.Equal((grid.Spots[1].Kind, grid.Spots[0].Kind), (ShopGridClient.Grid!.Spots[0].Kind, ShopGridClient.Grid.Spots[1].Kind));
        Assert.True(ShopGridClient.Grid.Version > grid.Version);

        // A buy asked on the grid as it was before is refused uncharged, and the grid is read again.
        var moved = ShopGridClient.Grid;
        result = Spend(game, done => ShopGridClient.Buy(0, grid.Version, done));
        Assert.False(result.Ok);
        Assert.Equal(OnlineEconomy.GridChanged, result.Message);
        Assert.Equal(coins - grid.MovePrice, Progress.Instance.Coins);
        Until(game, () => !ReferenceEquals(ShopGridClient.Grid, moved));
        Assert.Equal(moved.Version, ShopGridClient.Grid!.Version);
    }

    [Fact]
    public void RecyclesAreFreeTwiceADayThenCostTheirPrice()
    {
        using var server = new ServerStandIn();
        using var game = SignedIn(new GameRun("res://src/Gameplay/HomeScreen.tscn"));
        ClaimWelcomeGift(game);
        Assert.True(Refreshed(game));
        int coins = Progress.Instance.Coins;

        for (int free = ShopGrid.FreeRecyclesPerDay; free > 0; free--)
        {
            Assert.Equal(free, ShopGridClient.Grid!.FreeRecyclesLeft);
            Assert.Equal($"Free ({free} left today)", ShopGridView.RecycleSubLabel(ShopGridClient.Grid));
            var recycled = Spend(game, done => ShopGridClient.Recycle(done));
            Assert.True(recycled.Ok);
            Assert.Equal(0, recycled.Body!.Charged);
        }
        Assert.Equal(coins, Progress.Instance.Coins);
        Assert.Equal($"{ShopGrid.RecyclePrice} coins", ShopGridView.RecycleSubLabel(ShopGridClient.Grid!));

        var paid = Spend(game, done => ShopGridClient.Recycle(done));
        Assert.True(paid.Ok);
        Assert.Equal(ShopGrid.RecyclePrice, paid.Body!.Charged);
        Assert.Equal(coins - ShopGrid.RecyclePrice, Progress.Instance.Coins);
    }

    // ---- how a player gets there ----

    /// <summary>A new player from Home: the welcome sheet's Play, levels cleared until the shop
    /// opens, the day's quiver and the inbox's welcome gift claimed, then the coin pill opens the
    /// shop.</summary>
    private static GameRun NewPlayerInTheShop()
    {
        var game = SignedIn(new GameRun("res://src/Gameplay/HomeScreen.tscn"));
        // Play: on the welcome sheet when it shows (once a process), else Home's own button.
        game.Frames(60);
        Press(game, game.Find<WelcomeSheet>() != null ? "LetsPlayBtn" : "CtaButton");
        while (true)
        {
            ClearLevel(game);
            if (Progress.Instance.ShopUnlocked) break;
            Press(game, "PrimaryBtn");
        }
        Press(game, "HomeBtn");
        Until(game, () => game.Tree.CurrentScene is HomeScreen);
        game.Frames(30);
        if (game.Find<DailyQuiverModal>() != null)
        {
            Press(game, "ClaimBtn");
            game.Frames(30);
            Press(game, "CloseBtn");
        }
        ClaimWelcomeGift(game);
        Press(game, "CoinPillBtn");
        Until(game, () => game.Find<ShopPanel>() != null && ShopGridClient.Grid != null);
        return game;
    }

    /// <summary>The level on show cleared as a player clears it: a tap on an arrow whose way out
    /// is free, until the board is empty; then its result reaches the server.</summary>
    private static void ClearLevel(GameRun game)
    {
        Until(game, () => game.Find<LevelScene>() is { IsInputHeld: false }
            && GameManager.Instance.CurrentState is { IsComplete: false });
        var state = GameManager.Instance.CurrentState!;
        int validated = 0;
        Action<RunRecord, SubmitLevelResponseBody> onValidated = (_, _) => validated++;
        OnlineRuns.RunValidated += onValidated;
        while (!state.IsComplete)
        {
            Until(game, () => !game.Find<LevelScene>()!.IsInputHeld);
            var arrow = state.Grid.GetArrow(state.Grid.MovableIds()[0]);
            var at = game.Find<GridNode>()!.GridToWorldCenter(arrow.Cells[0]);
            int left = state.Grid.Count;
            game.Do(string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
            Assert.Equal(left - 1, state.Grid.Count);
        }
        Until(game, () => game.Find<CompletePanel>() != null && validated == 1);
        OnlineRuns.RunValidated -= onValidated;
    }

    /// <summary>Profile, Inbox, the welcome letter, its Claim; back to Home.</summary>
    private static void ClaimWelcomeGift(GameRun game)
    {
        int coins = Progress.Instance.Coins;
        // The letters of this account (the inbox client keeps the last ones it read for the process);
        // a read refused while the game's own is in flight is asked again.
        bool? synced = false;
        Until(game, () =>
        {
            if (synced == false) { synced = null; InboxClient.Refresh(ok => synced = ok); }
            return synced == true;
        });
        Press(game, "ProfileBtn");
        Press(game, "InboxBtn");
        Until(game, () => game.Find<InboxDrawer>() is { Rows.Count: > 0 });
        Press(game, "Msg0");
        Press(game, "ClaimBtn");
        Until(game, () => Progress.Instance.Coins > coins);
        Press(game, "BackBtn");
        Press(game, "DoneBtn");
        game.Frames(30);
    }

    private static GameRun SignedIn(GameRun game)
    {
        Until(game, () => OnlineEconomy.IsOnline && OnlineEconomy.WalletReadThisSession);
        return game;
    }

    /// <summary>Frames until the condition holds, with real time for the server's replies; on a
    /// timeout, what the screen shows.</summary>
    private static void Until(GameRun game, Func<bool> done, double seconds = 10)
    {
        if (!game.WaitUntil(done, seconds))
            Assert.Fail($"online {OnlineEconomy.IsOnline}, coins {Progress.Instance.Coins}\n{game.Dump()}");
    }

    /// <summary>A grid spot whose item the coins cover (with <paramref name="spare"/> left), the
    /// grid recycled (free first) until one shows.</summary>
    private static int AffordableGridSpot(GameRun game, Func<GridSpotBody, bool> wanted, int spare = 0)
    {
        while (true)
        {
            var grid = ShopGridClient.Grid!;
            var spots = Enumerable.Range(0, ShopGrid.Spots)
                .Where(i => grid.Spots[i].IsItem && wanted(grid.Spots[i]) && grid.Spots[i].Price + spare <= Progress.Instance.Coins);
            if (spots.Any()) return spots.MinBy(i => grid.Spots[i].Price);
            int cheapest = ArrowSkin.Catalog.Where(skin => skin.PriceCoins > 0).Min(skin => skin.PriceCoins);
            Assert.True(grid.RecyclePrice + cheapest + spare <= Progress.Instance.Coins, "no look the coins cover");
            Press(game, "RecycleBtn");
            Press(game, "ConfirmBtn");
            Until(game, () => ShopGridClient.Grid!.Version > grid.Version && !OnlineEconomy.SpendInFlight);
            game.Frames(120); // the reroll's reveal
        }
    }

    /// <summary>A tap on the spot's tile, then Buy on the sheet it opens.</summary>
    private static void BuyGridSpot(GameRun game, int spot)
    {
        int version = ShopGridClient.Grid!.Version;
        game.Find<ShopGridView>()!.PressSpotForTest(spot);
        Assert.NotNull(game.Find<ShopGridConfirmSheet>());
        Press(game, "ConfirmBtn");
        Until(game, () => ShopGridClient.Grid!.Version > version && game.Find<ShopGridReveal>() != null);
    }

    /// <summary>The default of each kind of look that has a row in the shop's "your looks".</summary>
    private static readonly Dictionary<string, string> Defaults = new()
    {
        ["skin"] = ArrowSkin.Default.Id, ["surface"] = BoardSurface.Default.Id, ["form"] = ArrowForm.Default.Id,
    };

    private static string Equipped(string kind) => kind switch
    {
        "skin" => Cosmetics.Instance.EquippedSkinId,
        "surface" => Cosmetics.Instance.EquippedSurfaceId,
        _ => Cosmetics.Instance.EquippedFormId,
    };

    /// <summary>The row's own button (its first) of a look in "your looks".</summary>
    private static Button RowButton(GameRun game, string kind, string id)
    {
        var row = Descendants(game.Find<ShopPanel>()!).OfType<Control>().First(c => c.IsVisibleInTree() && c switch
        {
            ShopItemRow r => kind == "skin" && r.Skin.Id == id,
            ShopSurfaceRow r => kind == "surface" && r.Surface.Id == id,
            ShopCosmeticRow r => kind == "form" && r.ItemId == id && ArrowForm.Find(id) != null,
            _ => false,
        });
        return row.GetChildren().OfType<Button>().First();
    }

    private static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));

    private static void Press(GameRun game, string button)
    {
        string said = game.Do("press " + button);
        Assert.True(said.Length == 0, said);
        game.Frames(3);
    }

    /// <summary>One spend through the game's own call, run until it answers.</summary>
    private static SpendResult Spend(GameRun game, Func<Action<SpendResult>, bool> start)
    {
        SpendResult? result = null;
        Assert.True(start(r => result = r));
        Until(game, () => result != null);
        return result!;
    }

    private static bool Refreshed(GameRun game)
    {
        bool? read = null;
        ShopGridClient.Refresh(ok => read = ok);
        Until(game, () => read != null);
        return read == true;
    }

    /// <summary>A platform store that delivers a signed-looking transaction for every purchase.</summary>
    private sealed class OneTransactionStore : IStore
    {
        public event Action<StorePurchase>? Purchased;
        public event Action<string, StoreError>? Failed { add { } remove { } }
        public event Action? ProductsChanged;
        public event Action<bool>? RestoreFinished;
        public List<StorePurchase> Finished { get; } = new();

        public void Connect() => ProductsChanged?.Invoke();
        public string LocalizedPrice(string productId) => "$0.99";
        public void Purchase(string productId) =>
            Purchased?.Invoke(new StorePurchase(productId, "t-1", "header.payload.signature", "{}"));
        public void Restore() => RestoreFinished?.Invoke(true);
        public void Finish(StorePurchase purchase) => Finished.Add(purchase);
    }
}
