using System;

namespace ArrowFlow.Billing;

/// <summary>A finished store purchase: the product, the transaction id, the signed transaction for server verification, and the raw purchase JSON.</summary>
public sealed record StorePurchase(string ProductId, string TransactionId, string Jws, string PurchaseJson);

/// <summary>
/// How a purchase attempt ended without a delivered purchase.
/// </summary>
public enum StoreError
{
    /// <summary>The player backed out of the sheet; not a failure, just nothing happened.</summary>
    Cancelled,
    /// <summary>An Ask-to-Buy request or a pending purchase: the item lands later, and nothing should be shown as sold.</summary>
    Pending,
    /// <summary>The store rejected the purchase (or the call): nothing happened.</summary>
    Failed,
}

/// <summary>The app's one view of its in-app purchase store. Abstract so other implementations can stand in for the native one.</summary>
public interface IStore
{
    /// <summary>Begin connecting; products arrive through <see cref="ProductsChanged"/>.</summary>
    void Connect();

    /// <summary>The store's locale-formatted price for the product once the store has answered for this session, else null.</summary>
    string LocalizedPrice(string productId);

    /// <summary>Open the platform purchase sheet for a product. The outcome arrives through <see cref="Purchased"/> or <see cref="Failed"/>.</summary>
    void Purchase(string productId);

    /// <summary>Re-deliver the player's purchases — <see cref="Purchased"/> fires per product and <see cref="RestoreFinished"/> once for the batch.</summary>
    void Restore();

    /// <summary>Finish a processed transaction so the store stops redelivering it.</summary>
    void Finish(StorePurchase purchase);

    /// <summary>A purchase processed: the app must <see cref="Finish"/> it.</summary>
    event Action<StorePurchase> Purchased;
    /// <summary>
    /// Product id and outcome; the id is an empty string when the native error omits it.
    /// </summary>
    event Action<string, StoreError> Failed;
    /// <summary>
    /// Raised after a successful product fetch, so prices read again may now be filled.
    /// </summary>
    event Action ProductsChanged;
    /// <summary>
    /// True when the restore call reported success; it fires once per restore.
    /// </summary>
    event Action<bool> RestoreFinished;
}
