/*
 * Stands in for IStore in tests without reaching any real store. Calls from the code under test
 * are only appended to Log as strings. The test drives every outcome itself through LoadPrices,
 * Complete, Fail and Restore, which raise the interface events synchronously on the calling
 * thread. Transaction builds the StorePurchase values those events carry.
 */
using System;
using System.Collections.Generic;
using ArrowFlow.Billing;

namespace ArrowFlow.Tests
{
	// A scriptable IStore for tests: one StorePurchase per processed purchase, identified by its
	// transaction id; Connect, Purchase, Finish and Restore are logged; Restore replays Owned.
	internal sealed class FakeStore : IStore
	{
		public event Action<StorePurchase> Purchased;
		public event Action<string, StoreError> Failed;
		public event Action ProductsChanged;
		public event Action<bool> RestoreFinished;

		/// <summary>
		/// Ids outside the four listed all map to the "coins500" key, so Transaction("other", "t7")
		/// gets "h.t7.coins500" as its third field and a JSON body holding both ids.
		/// </summary>
		public static StorePurchase Transaction(string productId, string transactionId) =>
			new(
				productId,
				transactionId,
				"h." + transactionId + "." + productId switch
				{
					"com.melvalor.arrowflow.founder" => "founder",
					"com.melvalor.arrowflow.flagpack" => "flagpack",
					"com.melvalor.arrowflow.framepack" => "framepack",
					"com.melvalor.arrowflow.starter" => "starter",
					_ => "coins500",
				},
				"{\"id\":\"" + transactionId + "\",\"productId\":\"" + productId + "\"}"
			);

		public readonly Dictionary<string, string> Prices = new();
		public readonly List<string> Log = new();
		public readonly List<StorePurchase> Owned = new();
		public bool RestoreOk = true;

		public void Connect() => Log.Add("connect");

		/// <summary>
		/// Gives null for any id not yet loaded, so before LoadPrices every lookup is null.
		/// </summary>
		public string LocalizedPrice(string productId) =>
			Prices.TryGetValue(productId, out string price) ? price : null;

		public void Purchase(string productId) => Log.Add("purchase:" + productId);

		public void Finish(StorePurchase purchase) => Log.Add("finish:" + purchase.TransactionId);

		public void Restore()
		{
			Log.Add("restore");
			// Replays Owned in list order, once per entry, before RestoreFinished reports
			// RestoreOk.
			foreach (StorePurchase purchase in Owned)
			{
				Purchased?.Invoke(purchase);
			}
			RestoreFinished?.Invoke(RestoreOk);
		}

		public void LoadPrices(string coins, string founder)
		{
			Prices["com.melvalor.arrowflow.coins500"] = coins;
			Prices["com.melvalor.arrowflow.founder"] = founder;
			Prices["com.melvalor.arrowflow.flagpack"] = "$3.99";
			Prices["com.melvalor.arrowflow.framepack"] = "$3.99";
			Prices["com.melvalor.arrowflow.starter"] = "$2.99";
			// Raised only after all five prices are set, so listeners see the full set.
			ProductsChanged?.Invoke();
		}

		/// <summary>
		/// Neither Complete nor Fail logs anything or adds to Owned, so a later Restore does not
		/// replay them.
		/// </summary>
		public void Complete(StorePurchase purchase) => Purchased?.Invoke(purchase);

		public void Fail(string productId, StoreError error) => Failed?.Invoke(productId, error);
	}
}
