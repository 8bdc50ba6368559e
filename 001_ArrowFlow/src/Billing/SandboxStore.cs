// A billing stand-in: the store Iap uses where no platform store is there. It answers unpaid; none of its purchases
// grants coins or items.
using System;
using System.Collections.Generic;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Billing;

/// <summary>A billing stand-in: the store <see cref="Iap"/> talks to where no platform store is there (a debug build
/// without the native store module). It shows <see cref="SandboxStoreSheet"/> in place of the platform's purchase sheet,
/// charges nothing and signs nothing, so its purchases are never validated and never grant coins or items: Iap finishes
/// them without a grant. <see cref="TryCreate"/> returns null in a release build.</summary>
internal sealed class SandboxStore : IStore
{
    public event Action<StorePurchase> Purchased;
    public event Action<string, StoreError> Failed;
    public event Action ProductsChanged;
    public event Action<bool> RestoreFinished;

    /// <summary>
    /// Null follows the build (<see cref="OS.IsDebugBuild"/>); a test sets true for a debug build or false for a release
    /// one.
    /// </summary>
    internal static bool? DebugBuildForTest;

    /// <summary>The sandbox's own price list: the list prices the shop rows show, one for every product in
    /// <see cref="IapProducts.All"/>.</summary>
    private static readonly Dictionary<string, string> Prices = BuildPrices();

    /// <summary>
    /// The non-consumables bought this session, which a restore delivers again. Nothing is kept past the session.
    /// </summary>
    private readonly List<StorePurchase> _owned = new();
    private int _transactions;

    private SandboxStore() { }

    /// <summary>The sandbox where this build may have one: a debug build. Null in a release build.</summary>
    public static SandboxStore TryCreate() => DebugBuildForTest ?? OS.IsDebugBuild() ? new SandboxStore() : null;

    private static Dictionary<string, string> BuildPrices()
    {
        var prices = new Dictionary<string, string>
        {
            [IapProducts.Founder] = FounderBadgeRow.PlaceholderPrice,
            [IapProducts.FlagPack] = FlagPackRow.PlaceholderPrice,
            [IapProducts.FramePack] = FramePackRow.PlaceholderPrice,
            [IapProducts.Starter] = StarterPackRow.PlaceholderPrice,
            [IapProducts.Season1Premium] = "$4.99",
        };
        foreach (var pack in IapProducts.CoinPacks)
            prices[pack.ProductId] = pack.ListPrice;
        return prices;
    }

    /// <summary>There is nothing to connect to: the prices are known at once.</summary>
    public void Connect() => ProductsChanged?.Invoke();

    public string LocalizedPrice(string productId) => Prices.TryGetValue(productId, out var price) ? price : null;

    /// <summary>Opens the sandbox sheet over the game, a frame later, as the platform sheet would; its buttons decide the
    /// outcome.</summary>
    public void Purchase(string productId)
    {
        if (Engine.GetMainLoop() is not SceneTree tree)
        {
            Failed?.Invoke(productId, StoreError.Failed);
            return;
        }

        var sheet = new SandboxStoreSheet(productId, LocalizedPrice(productId) ?? "");
        sheet.BuyPressed += () => Deliver(productId);
        sheet.CancelPressed += () => Failed?.Invoke(productId, StoreError.Cancelled);
        sheet.FailPressed += () => Failed?.Invoke(productId, StoreError.Failed);
        sheet.PendingPressed += () => Failed?.Invoke(productId, StoreError.Pending);
        tree.Root.CallDeferred(Node.MethodName.AddChild, sheet);
    }

    private void Deliver(string productId)
    {
        // An unsigned transaction: the JWS is empty, as nothing was charged.
        var transactionId = "sandbox-" + ++_transactions;
        var purchase = new StorePurchase(productId, transactionId, "",
            "{\"id\":\"" + transactionId + "\",\"productId\":\"" + productId + "\"}");
        // A non-consumable is owned once, by its first transaction.
        if (!IapProducts.IsConsumable(productId) && !_owned.Exists(p => p.ProductId == productId))
            _owned.Add(purchase);
        Purchased?.Invoke(purchase);
    }

    /// <summary>Delivers this session's non-consumables again, then closes the batch.</summary>
    public void Restore()
    {
        foreach (var purchase in _owned.ToArray())
            Purchased?.Invoke(purchase);
        RestoreFinished?.Invoke(true);
    }

    /// <summary>The sandbox never delivers a purchase again on its own, so there is nothing to finish.</summary>
    public void Finish(StorePurchase purchase) { }
}
