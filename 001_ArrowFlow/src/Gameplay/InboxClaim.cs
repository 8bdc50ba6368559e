using System.Collections.Generic;
using System.Text.Json;

namespace ArrowFlow.Gameplay;

/// <summary>A claim result.</summary>
internal readonly record struct InboxClaim(
    long Coins,
    WalletBody Wallet,
    bool AlreadyClaimed = false,
    bool ItemGranted = false,
    bool ItemAlreadyOwned = false,
    bool SoldOut = false,
    List<OwnedItemBody> Owned = null);
