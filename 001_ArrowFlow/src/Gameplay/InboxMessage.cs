/*
 * Holds one inbox message as an immutable value and derives from its raw fields whether it is a
 * friend request, a match challenge or a gift still waiting to be claimed. The constructor sets
 * every property, with strings defaulting to empty and numbers and flags to zero or false.
 * Deconstruct hands the same values back in the constructor's parameter order.
 */
namespace ArrowFlow.Gameplay;

/// <summary>One message body.</summary>
public readonly record struct InboxMessage
{
    public string Id { get; init; }
    public string Title { get; init; }
    public string Body { get; init; }
    public long CreatedMs { get; init; }
    public long ExpiresMs { get; init; }
    public string Kind { get; init; }
    public string SenderUserId { get; init; }
    public string SenderUsername { get; init; }
    public string Code { get; init; }
    public int BestOf { get; init; }
    public int MinArrows { get; init; }
    public long GiftCoins { get; init; }
    public bool GiftClaimed { get; init; }
    public string GiftItemKind { get; init; }
    public string GiftItemId { get; init; }
    public bool GiftSoldOut { get; init; }

    /// <summary>
    /// The sender check uses Length, so a friend_add message with an empty sender id is not counted
    /// as a friend request.
    /// </summary>
    public bool IsFriendAdd => Kind == "friend_add" && SenderUserId.Length > 0;
    /// <summary>
    /// A challenge needs a code of exactly four characters: "AB12" qualifies, while "AB1" or
    /// "AB123" does not.
    /// </summary>
    public bool IsChallenge => Kind == "challenge" && Code.Length == 4;
    /// <summary>
    /// Both the item kind and the item id must be non-empty; either one alone is not an item gift.
    /// </summary>
    public bool HasGiftItem => GiftItemKind.Length > 0 && GiftItemId.Length > 0;
    /// <summary>
    /// Coins of zero or less with no item mean there is no gift at all.
    /// </summary>
    public bool HasGift => GiftCoins > 0L || HasGiftItem;
    /// <summary>
    /// With 50 gift coins, not claimed and not sold out, this is true; setting either flag makes it
    /// false.
    /// </summary>
    public bool GiftWaiting => HasGift && !GiftClaimed && !GiftSoldOut;

    /// <summary>
    /// The parameters share the property names, so the body assigns through this.
    /// </summary>
    public InboxMessage(string Id, string Title, string Body, long CreatedMs,
                        long ExpiresMs = 0L, string Kind = "", string SenderUserId = "",
                        string SenderUsername = "", string Code = "", int BestOf = 0,
                        int MinArrows = 0, long GiftCoins = 0L, bool GiftClaimed = false,
                        string GiftItemKind = "", string GiftItemId = "",
                        bool GiftSoldOut = false)
    {
        this.Id = Id;
        this.Title = Title;
        this.Body = Body;
        this.CreatedMs = CreatedMs;
        this.ExpiresMs = ExpiresMs;
        this.Kind = Kind;
        this.SenderUserId = SenderUserId;
        this.SenderUsername = SenderUsername;
        this.Code = Code;
        this.BestOf = BestOf;
        this.MinArrows = MinArrows;
        this.GiftCoins = GiftCoins;
        this.GiftClaimed = GiftClaimed;
        this.GiftItemKind = GiftItemKind;
        this.GiftItemId = GiftItemId;
        this.GiftSoldOut = GiftSoldOut;
    }

    public void Deconstruct(out string Id, out string Title, out string Body, out long CreatedMs,
                            out long ExpiresMs, out string Kind, out string SenderUserId,
                            out string SenderUsername, out string Code, out int BestOf,
                            out int MinArrows, out long GiftCoins, out bool GiftClaimed,
                            out string GiftItemKind, out string GiftItemId,
                            out bool GiftSoldOut)
    {
        (Id, Title, Body, CreatedMs) = (this.Id, this.Title, this.Body, this.CreatedMs);
        (ExpiresMs, Kind, SenderUserId, SenderUsername) = (this.ExpiresMs, this.Kind, this.SenderUserId, this.SenderUsername);
        (Code, BestOf, MinArrows, GiftCoins) = (this.Code, this.BestOf, this.MinArrows, this.GiftCoins);
        (GiftClaimed, GiftItemKind, GiftItemId, GiftSoldOut) = (this.GiftClaimed, this.GiftItemKind, this.GiftItemId, this.GiftSoldOut);
    }
}
