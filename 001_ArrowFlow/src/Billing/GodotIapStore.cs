using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace ArrowFlow.Billing;

/// <summary>The real App Store surface, through the native in-app purchase class registered with Godot.
/// Product ids come from <see cref="IapProducts.All"/>. The native signals carry dictionaries whose
/// payloads are JSON strings; results arrive on one channel keyed by `method`.
/// <see cref="TryCreate"/> returns null on every platform but iOS.</summary>
internal sealed class GodotIapStore : IStore
{
    public event Action<StorePurchase> Purchased;
    public event Action<string, StoreError> Failed;
    public event Action ProductsChanged;
    public event Action<bool> RestoreFinished;

    // The Godot class the iOS module registers.
    private const string NativeClass = "GodotIap";
    /// <summary>
    /// Created by TryCreate only after the class is confirmed instantiable, so it is never null
    /// here.
    /// </summary>
    private readonly GodotObject _native;
    /// <summary>
    /// Filled only by a successful fetchProducts result and kept for the whole session.
    /// </summary>
    private readonly Dictionary<string, string> _prices = new();

    private GodotIapStore(GodotObject native) => _native = native;

    /// <summary>The native store where this build can have one: the iOS export with the store module linked. Null everywhere else.</summary>
    public static GodotIapStore TryCreate()
    {
        // The class check comes first because instantiating an unregistered class would fail.
        if (OS.GetName() != "iOS" || !ClassDB.ClassExists(NativeClass) || !ClassDB.CanInstantiate(NativeClass))
            return null;
        var obj = ClassDB.Instantiate(NativeClass).AsGodotObject();
        // A null native object yields no store rather than one that fails on first use.
        return obj == null ? null : new GodotIapStore(obj);
    }

    public void Connect()
    {
        // Handlers are attached before initConnection so that early results are not missed.
        _native.Connect("connected", Callable.From<long>(OnConnected));
        _native.Connect("purchase_updated", Callable.From<Godot.Collections.Dictionary>(OnPurchaseUpdated));
        _native.Connect("purchase_error", Callable.From<Godot.Collections.Dictionary>(OnPurchaseError));
        _native.Connect("products_fetched", Callable.From<Godot.Collections.Dictionary>(OnResult));
        _native.Call("initConnection");
    }

    /// <summary>Stays empty until the store has answered for this session: no price is printed that the store did not report.</summary>
    public string LocalizedPrice(string productId) => _prices.TryGetValue(productId, out var price) ? price : null;

    public void Purchase(string productId)
    {
        // The product identifier rides under the `apple` key of the request.
        _native.Call("requestPurchaseWithPayload", "{\"type\":\"in-app\",\"requestPurchase\":{\"apple\":{\"sku\":" + Quote(productId) + "}}}");
    }

    /// <summary>
    /// For example, a"b becomes "a\"b" with its surrounding quotes.
    /// </summary>
    private static string Quote(string s) => "\"" + JsonEncodedText.Encode(s) + "\"";

    public void Restore() => _native.Call("restorePurchases");

    public void Finish(StorePurchase purchase) =>
        // The payload is a `purchase` object plus `isConsumable`.
        _native.Call("finishTransaction", $"{{\"purchase\":{purchase.PurchaseJson},\"isConsumable\":{(IapProducts.IsConsumable(purchase.ProductId) ? "true" : "false")}}}");

    private void OnConnected(long status)
    {
        // Any status other than 1 leaves prices empty, so no product fetch or replay runs.
        if (status != 1) { GD.PushWarning("Iap: the App Store connection failed; purchases stay unavailable this session"); return; }
        // The payload is {"skus":["id1","id2",...],"type":"in-app"}, one entry per product in
        // IapProducts.All.
        _native.Call("fetchProducts", "{\"skus\":[" + string.Join(",", Array.ConvertAll(IapProducts.All, Quote)) + "],\"type\":\"in-app\"}");
        // The recovery fetch: transactions still unfinished from an earlier session are
        // redelivered through the `transactionsJson` result.
        _native.Call("getPendingTransactionsIOS");
    }

    private void OnPurchaseUpdated(Godot.Collections.Dictionary update)
    {
        // `purchaseJson` is a JSON string; an update without a signed transaction is only logged.
        var purchase = ToPurchase(update.TryGetValue("purchaseJson", out var json) ? json.AsString() : "");
        // Subscribers must Finish the purchase, or the store delivers it again.
        if (purchase != null) Purchased?.Invoke(purchase);
        else GD.PushWarning($"Iap: a purchase update without a signed transaction: {update}");
    }

    private void OnPurchaseError(Godot.Collections.Dictionary error)
    {
        // The error carries `code`, `productId` and `message`.
        var reason = error.TryGetValue("code", out var code) ? code.AsString() : "";
        var productId = error.TryGetValue("productId", out var sku) ? sku.AsString() : "";
        GD.PushWarning($"Iap: purchase error {reason}: {(error.TryGetValue("message", out var message) ? message.AsString() : "")}");
        // An unknown or missing code counts as Failed, which is the outcome that shows nothing as
        // sold.
        Failed?.Invoke(productId, reason switch
        {
            "user-cancelled" => StoreError.Cancelled,
            "deferred-payment" or "pending" => StoreError.Pending,
            _ => StoreError.Failed,
        });
    }

    private void OnResult(Godot.Collections.Dictionary result)
    {
        var method = result.TryGetValue("method", out var m) ? m.AsString() : "";
        // A missing success flag counts as failure.
        var ok = result.TryGetValue("success", out var s) && s.AsBool();
        if (!ok)
            GD.PushWarning($"Iap: {method} failed: {(result.TryGetValue("error", out var error) ? error.AsString() : "")}");

        // One result channel serves every `method`, so the product fetch, the pending
        // transactions and the restore are told apart here. Pending transactions are
        // decoded the same way purchase updates are.
        switch (method)
        {
            case "fetchProducts":
                if (ok && result.TryGetValue("productsJson", out var productsJson))
                {
                    foreach (var element in Elements(productsJson.AsString()))
                        if (element.TryGetProperty("id", out var id) && element.TryGetProperty("displayPrice", out var displayPrice))
                            _prices[id.GetString() ?? ""] = displayPrice.GetString() ?? "";
                    // This fires only on success, so a failed fetch leaves listeners untouched.
                    ProductsChanged?.Invoke();
                }
                break;
            case "getPendingTransactionsIOS":
                if (ok && result.TryGetValue("transactionsJson", out var transactionsJson))
                    foreach (var element in Elements(transactionsJson.AsString()))
                    {
                        // The raw element text becomes PurchaseJson, which Finish sends back
                        // unchanged.
                        var replayed = ToPurchase(element.GetRawText());
                        if (replayed != null) Purchased?.Invoke(replayed);
                    }
                break;
            case "restorePurchases":
                // Individual restored products arrive through purchase_updated; this only closes
                // the batch.
                RestoreFinished?.Invoke(ok);
                break;
        }
    }

    /// <summary>Decodes a native transaction into the app's purchase shape: the product id, the transaction id, and the signed transaction (`purchaseToken`) — null where either id is absent or the token is not a three-part JWS.
    /// The same decode the update and replay paths share.</summary>
    internal static StorePurchase ToPurchase(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var productId = root.TryGetProperty("productId", out var p) ? p.GetString() ?? "" : "";
            var transactionId = root.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            var jws = root.TryGetProperty("purchaseToken", out var t) ? t.GetString() ?? "" : "";
            // A JWS token has three dot-separated parts, as in "a.b.c"; a token of any other shape
            // is rejected.
            return productId == "" || transactionId == "" || jws.Split('.').Length != 3
                ? null : new StorePurchase(productId, transactionId, jws, json);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The objects of a JSON-array payload, cloned out of their document so they outlive it.</summary>
    private static List<JsonElement> Elements(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var list = new List<JsonElement>();
            // A root that is not an array yields an empty list rather than an error.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var element in doc.RootElement.EnumerateArray())
                    list.Add(element.Clone());
            return list;
        }
        catch (JsonException error)
        {
            GD.PushWarning($"Iap: unreadable store result: {error.Message}");
            return new List<JsonElement>();
        }
    }
}
