/*
 * Connects a platform store to a server that verifies each purchase, crediting the wallet and
 * owned items only after the server confirms. InitPlatform chooses a store and hands it to Init,
 * which clears all tracking state and subscribes to the store's events. Buy and Restore only start
 * their flows, and the results come back through the store callbacks. Each purchase the store
 * reports is kept in Unconfirmed and passed to Validate, which finishes the store transaction once
 * the server confirms or refuses it. Buying, Restored and _restoring together choose which message
 * the player sees.
 */
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArrowFlow.Billing;

public static class Iap
{
    internal const string NeedsConnection = "Purchases need a connection";
    internal const string Cancelled = "Purchase cancelled";
    internal const string Pending = "Purchase pending approval";
    internal const string Failed = "Purchase didn't go through";
    internal const string SavedForLater = "Purchase saved — credited when online";
    internal const string NotVerified = "Purchase couldn't be verified — contact support";
    internal const string CoinsArrived = "+500 coins — thank you!";
    internal const string FounderArrived = "Founder Badge is yours!";
    internal const string FounderRestored = "Founder Badge restored";
    internal const string FounderUnlocked = "Founder Badge unlocked — thank you!";
    internal const string FlagPackArrived = "Every flag is yours!";
    internal const string FlagPackRestored = "World Flag Pack restored";
    internal const string FlagPackUnlocked = "World Flag Pack unlocked — thank you!";
    internal const string FramePackArrived = "Every frame is yours!";
    internal const string FramePackRestored = "Frame Pack restored";
    internal const string FramePackUnlocked = "Frame Pack unlocked — thank you!";
    internal const string StarterArrived = "+500 coins and a free frame!";
    internal const string StarterRestored = "Starter Pack restored";
    internal const string StarterUnlocked = "Starter Pack unlocked — thank you!";
    internal const string SeasonPremiumArrived = "Season Pass Premium is yours!";
    internal const string SeasonPremiumRestored = "Season Pass Premium restored";
    internal const string SeasonPremiumUnlocked = "Season Pass Premium unlocked — thank you!";

    // One restore at a time.
    private static bool _restoring;
    /// <summary>
    /// Purchases reported while the current restore runs; if this is still zero when the restore
    /// ends, the player is told there was nothing to restore.
    /// </summary>
    private static int _restoredCount;

    // The sandbox's own line: it states what was skipped and no more.
    internal const string SandboxPurchase = "Sandbox purchase — nothing was charged or saved";

    internal const string NothingToRestore = "No purchases to restore";
    internal const string RestoreFailed = "App Store unreachable — try again";
    internal const string NoStore = "Coins are sold in the iPhone app, and soon on shop.example";

    /// <summary>
    /// Falls back to 500 when IapProducts has no count for the product. A product worth 1200 gives
    /// "+1,200 coins — thank you!", with invariant grouping.
    /// </summary>
    internal static string CoinsArrivedFor(string productId)
    {
        int coins = IapProducts.CoinsIn(productId) ?? 500;
        return coins == 500 ? CoinsArrived : "+" + coins.ToString("N0", CultureInfo.InvariantCulture) + " coins — thank you!";
    }

    /// <summary>
    /// Raised whenever Buying changes or a validation resolves, so buttons and prices can be
    /// redrawn.
    /// </summary>
    public static event System.Action Changed;

    internal static IStore Store { get; private set; }

    /// <summary>
    /// True for the sandbox as well as the real store.
    /// </summary>
    public static bool Available => Store != null;

    // The product whose purchase is under way, so a repeat tap on its button does nothing.
    public static string Buying { get; private set; }

    // The purchases received and not yet confirmed by the server, keyed by transaction id.
    private static readonly System.Collections.Generic.Dictionary<string, StorePurchase> Unconfirmed = new();

    // At most one validation in flight per transaction.
    private static readonly System.Collections.Generic.HashSet<string> InFlight = new();
    /// <summary>
    /// Transaction ids that arrived during a restore. An id leaves this set when its message is
    /// chosen, when the server refuses it or when the sandbox finishes it.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Restored = [];

    public static void InitPlatform()
    {
        // When neither store can be created, Init receives null and Buy shows NoStore.
        var store = GodotIapStore.TryCreate()
            ?? (IStore)SandboxStore.TryCreate();

        Init(store);
    }

    internal static void Init(IStore store)
    {
        // Detaches the previous store's handlers before state is reset.
        if (Store != null)
        {
            Store.Purchased -= OnPurchased;
            Store.Failed -= OnFailed;
            Store.ProductsChanged -= OnChanged;
            Store.RestoreFinished -= OnRestoreFinished;
        }

        // A store from before this Init must not keep handing its purchases to ours.
        Unconfirmed.Clear();
        InFlight.Clear();
        Restored.Clear();
        Buying = null;
        _restoring = false;
        // Assigned before the handlers are attached and Connect is called, so any callback raised
        // during Connect already sees the new store.
        Store = store;

        if (store == null)
        {
            return;
        }

        store.Purchased += OnPurchased;
        store.Failed += OnFailed;
        store.ProductsChanged += OnChanged;
        store.RestoreFinished += OnRestoreFinished;
        store.Connect();
    }

    // Null until the store has answered for this product.
    public static string Price(string productId)
    {
        return Store?.LocalizedPrice(productId);
    }

    // An early tap while offline says so before the store's dialog opens.
    public static void Buy(string productId)
    {
        if (Store == null)
        {
            Toast(NoStore);
            return;
        }

        // A second purchase is ignored while one is under way. A product whose price the store
        // hasn't reported yet is also ignored, without a message.
        if (Buying != null || Price(productId) == null)
        {
            return;
        }

        if (!OnlineEconomy.IsOnline)
        {
            Toast(NeedsConnection);
            return;
        }

        // Buying is set and Changed raised before the store's dialog opens, so the UI can lock the
        // button. The outcome arrives through OnPurchased or OnFailed.
        Buying = productId;
        OnChanged();
        Store.Purchase(productId);
    }

    public static void Restore()
    {
        if (Store == null || _restoring)
        {
            return;
        }

        if (!OnlineEconomy.IsOnline)
        {
            Toast(NeedsConnection);
            return;
        }

        // The count restarts for each restore. OnRestoreFinished clears the flag whether or not
        // the restore succeeded.
        _restoring = true;
        _restoredCount = 0;
        Store.Restore();
    }

    // Validates again every purchase the server hasn't confirmed yet.
    internal static void ResendUnconfirmed()
    {
        // Iterates over a copy because Validate can remove entries from Unconfirmed while the loop
        // runs, at once in the sandbox.
        foreach (StorePurchase purchase in new List<StorePurchase>(Unconfirmed.Values))
        {
            Validate(purchase);
        }
    }

    internal static int UnconfirmedCount => Unconfirmed.Count;

    private static void OnChanged()
    {
        Changed?.Invoke();
    }

    private static void OnPurchased(StorePurchase purchase)
    {
        // Every purchase reported while the flag is set counts as restored, including one from a
        // purchase that happens to finish during the restore.
        if (_restoring)
        {
            _restoredCount++;
            Restored.Add(purchase.TransactionId);
        }

        // Keyed by transaction id, so a transaction the store reports again replaces its entry
        // instead of adding one. It stays until it is confirmed or refused.
        Unconfirmed[purchase.TransactionId] = purchase;
        Validate(purchase);
    }

    private static void OnFailed(string productId, StoreError error)
    {
        // Only a purchase started here has anything to report.
        if (Buying == null)
        {
            return;
        }

        // Any error other than Cancelled or Pending shows the generic Failed message. The product
        // id isn't compared with Buying.
        Buying = null;
        Toast(error switch
        {
            StoreError.Cancelled => Cancelled,
            StoreError.Pending => Pending,
            _ => Failed
        });
        OnChanged();
    }

    private static void OnRestoreFinished(bool ok)
    {
        _restoring = false;

        if (!ok)
        {
            Toast(RestoreFailed);
        }
        else if (_restoredCount == 0)
        {
            Toast(NothingToRestore);
        }

        // Runs after success and after failure. Transactions already sent during the restore are
        // skipped by the InFlight check in Validate.
        ResendUnconfirmed();
    }

    private static void Validate(StorePurchase purchase)
    {
        // Add returns false for an id already in flight, so no transaction is sent twice at the
        // same time.
        if (!InFlight.Add(purchase.TransactionId))
        {
            return;
        }

        // Matched by product id, so another transaction of the product being bought also counts as
        // the player's own purchase.
        bool mine = Buying == purchase.ProductId;

        // The sandbox has no server: the transaction is finished and the wallet is not credited.
        if (Store is SandboxStore)
        {
            InFlight.Remove(purchase.TransactionId);
            Unconfirmed.Remove(purchase.TransactionId);
            Restored.Remove(purchase.TransactionId);
            Store.Finish(purchase);

            if (mine)
            {
                Buying = null;
            }

            Toast(SandboxPurchase);
            OnChanged();
            return;
        }

        // Taken before the request is sent and passed with the wallet when the response applies
        // it.
        long sequence = OnlineEconomy.NextSequence();
        var body = JsonSerializer.Serialize(
            new IapValidateBody { Jws = purchase.Jws },
            IapJsonContext.Default.IapValidateBody);

        // Offline or not sent: the purchase stays unconfirmed for a later retry.
        if (!OnlineEconomy.IsOnline || !OnlineEconomy.Rpc("iap_validate_apple", body, response =>
        {
            // Released first, so a transaction still unconfirmed after this response can be sent
            // again by ResendUnconfirmed.
            InFlight.Remove(purchase.TransactionId);

            var result = response.Ok
                ? OnlineEconomy.Parse(response.Body, IapJsonContext.Default.IapValidateResponseBody)
                : null;

            // Both Wallet and Owned must be present. A successful response missing either one
            // takes the failure branch.
            if (result?.Wallet != null && result.Owned != null)
            {
                OnlineEconomy.ApplyWallet(result.Wallet, WalletChange.Grant, sequence);
                OnlineEconomy.ApplyOwned(result.Owned);
                Unconfirmed.Remove(purchase.TransactionId);
                // Uses the null check because Init may have cleared the store while the request
                // was out.
                Store?.Finish(purchase);
                GD.Print($"Iap: {purchase.ProductId} transaction {purchase.TransactionId} confirmed (granted {result.Granted})");

                // Each one-time product shows its Arrived text for the player's own purchase. A
                // restored transaction shows the Restored text and leaves Restored. Any other,
                // such as one confirmed by a later retry, shows the Unlocked text.
                if (purchase.ProductId == "com.melvalor.arrowflow.founder")
                {
                    Toast(mine ? FounderArrived
                        : Restored.Remove(purchase.TransactionId) ? FounderRestored : FounderUnlocked);
                }
                else if (purchase.ProductId == "com.melvalor.arrowflow.flagpack")
                {
                    Toast(mine ? FlagPackArrived
                        : Restored.Remove(purchase.TransactionId) ? FlagPackRestored : FlagPackUnlocked);
                }
                else if (purchase.ProductId == "com.melvalor.arrowflow.framepack")
                {
                    Toast(mine ? FramePackArrived
                        : Restored.Remove(purchase.TransactionId) ? FramePackRestored : FramePackUnlocked);
                }
                else if (purchase.ProductId == "com.melvalor.arrowflow.starter")
                {
                    Toast(mine ? StarterArrived
                        : Restored.Remove(purchase.TransactionId) ? StarterRestored : StarterUnlocked);
                }
                else if (purchase.ProductId == "com.melvalor.arrowflow.season1premium")
                {
                    Toast(mine ? SeasonPremiumArrived
                        : Restored.Remove(purchase.TransactionId) ? SeasonPremiumRestored : SeasonPremiumUnlocked);
                }
                // Coins get their thanks only when something was granted.
                else if (result.Granted)
                {
                    Toast(CoinsArrivedFor(purchase.ProductId));
                }
            }
            else
            {
                GD.PushWarning($"Iap: iap_validate_apple for {purchase.TransactionId} failed ({response.Failure}): {response.Body}");

                // A receipt the server refuses is finished without a grant; no retry
                // will change that verdict.
                bool refused = false;

                // Only InvalidArgument counts as a refusal. Any other failure leaves the
                // transaction in Unconfirmed for a later retry.
                if (response.Failure == NakamaFailure.InvalidArgument)
                {
                    Unconfirmed.Remove(purchase.TransactionId);
                    refused = Restored.Remove(purchase.TransactionId);
                    Store?.Finish(purchase);
                    GD.PushWarning($"Iap: {purchase.ProductId} transaction {purchase.TransactionId} refused by the server; finished without a grant");
                }

                if (mine)
                {
                    // A transient or cancelled failure tells the buyer the purchase will be
                    // credited later. Any other failure shows NotVerified.
                    Toast(OnlineEconomy.IsTransient(response.Failure) || response.Failure == NakamaFailure.Cancelled
                        ? SavedForLater : NotVerified);
                }
                else if (refused)
                {
                    Toast(NotVerified);
                }
            }

            if (mine)
            {
                Buying = null;
            }

            OnChanged();
        }))
        {
            // The request was never sent, so the id is released for a retry. Only the player's own
            // purchase gets a message and a redraw.
            InFlight.Remove(purchase.TransactionId);

            if (mine)
            {
                Buying = null;
                Toast(SavedForLater);
                OnChanged();
            }
        }
    }

    /// <summary>
    /// Init(null) detaches the current store and clears every collection and flag.
    /// </summary>
    internal static void ResetForTest() => Init(null);

    /// <summary>
    /// A field rather than a method, so tests can replace it and capture the messages instead of
    /// showing them.
    /// </summary>
    internal static System.Action<string> Toast = message => InfoToast.Show(message, "");
}

// The validation RPC's request body.
internal sealed class IapValidateBody
{
    /// <summary>
    /// Serialized through the source-generated IapJsonContext.
    /// </summary>
    [JsonPropertyName("jws")]
    public string Jws { get; set; } = "";
}

// The validation RPC's response body.
internal sealed class IapValidateResponseBody
{
    /// <summary>
    /// For coin products, false means no thanks message is shown, though Wallet and Owned are still
    /// applied.
    /// </summary>
    [JsonPropertyName("granted")]
    public bool Granted { get; set; }

    [JsonPropertyName("product_id")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = "";

    /// <summary>
    /// Confirmation needs this and Owned both non-null.
    /// </summary>
    [JsonPropertyName("wallet")]
    public WalletBody Wallet { get; set; }

    [JsonPropertyName("owned")]
    public List<OwnedItemBody> Owned { get; set; }
}
