// Part of the plain stand-in for the game's server: the inbox (the game's InboxClient). Letters
// are kept per account for 30 days; other areas leave them with SendLetter (a friend_add letter,
// a reminder…). A new account finds one welcome letter carrying a coin gift. A gift is claimed
// once: its coins go into the wallet and its item into the owned list; a second claim reports
// already_claimed and pays nothing.
using System.Text.Json.Nodes;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>How long a letter stays in the inbox.</summary>
    private static readonly TimeSpan LetterLifetime = TimeSpan.FromDays(30);

    /// <summary>The coins the welcome letter carries.</summary>
    private const long WelcomeGiftCoins = 100;

    [Setup]
    private void InboxRpcs()
    {
        Rpcs.Add("inbox_sync", InboxSync);
        Rpcs.Add("inbox_claim", InboxClaim);
        Rpcs.Add("inbox_delete", InboxDelete);
    }

    /// <summary>Leaves a letter in the account's inbox: an id, the creation and expiry stamps
    /// are added to the fields given (title, body, kind, sender_*, code, gift…).</summary>
    internal static void SendLetter(Account to, JsonObject letter)
    {
        var created = new DateTimeOffset(Now);
        letter["id"] = Guid.NewGuid().ToString();
        letter["created_ms"] = created.ToUnixTimeMilliseconds();
        if (letter["expires_ms"] is null)
            letter["expires_ms"] = (created + LetterLifetime).ToUnixTimeMilliseconds();
        to.Inbox.Add(letter);
    }

    /// <summary>The inbox: every letter not yet expired nor deleted.</summary>
    private JsonNode InboxSync(Account account, JsonObject body)
    {
        account.LastSeenUtc = Now;
        if (!account.Welcomed)
        {
            account.Welcomed = true;
            SendLetter(account, new JsonObject
            {
                ["title"] = "Welcome to arrowVON!",
                ["body"] = "Tap arrows that have a clear path off the board.\nClear every arrow to win. Have fun!",
                ["gift"] = new JsonObject { ["coins"] = WelcomeGiftCoins, ["claimed"] = false },
            });
        }
        var now = new DateTimeOffset(Now).ToUnixTimeMilliseconds();
        account.Inbox.RemoveAll(letter => letter["expires_ms"]!.GetValue<long>() <= now);
        return new JsonObject
        {
            ["messages"] = new JsonArray(account.Inbox.Select(letter => letter.DeepClone()).ToArray()),
        };
    }

    /// <summary>Claims a letter's gift once: coins into the wallet, an item into the owned
    /// list (reported as item_already_owned when it already is).</summary>
    private JsonNode InboxClaim(Account account, JsonObject body)
    {
        var id = Text(body, "message_id") ?? throw RpcError.Refuse("message_id required");
        var letter = account.Inbox.FirstOrDefault(l => l["id"]!.GetValue<string>() == id)
            ?? throw new RpcError(RpcError.NotFound, "message not found");
        if (letter["gift"] is not JsonObject gift)
            throw RpcError.Refuse("this letter carries no gift");
        if (gift["claimed"]?.GetValue<bool>() == true)
            return new JsonObject { ["coins"] = 0, ["already_claimed"] = true };

        gift["claimed"] = true;
        var coins = gift["coins"]?.GetValue<long>() ?? 0;
        account.Coins += coins;
        var reply = new JsonObject { ["coins"] = coins };
        if (gift["item"] is JsonObject item)
        {
            var kind = item["kind"]!.GetValue<string>();
            var itemId = item["id"]!.GetValue<string>();
            if (account.Owned.Any(o => o["kind"]?.GetValue<string>() == kind && o["item_id"]?.GetValue<string>() == itemId))
            {
                reply["item_already_owned"] = true;
            }
            else
            {
                account.Owned.Add(new JsonObject
                {
                    ["kind"] = kind,
                    ["item_id"] = itemId,
                    ["purchased_at"] = new DateTimeOffset(Now).ToUnixTimeMilliseconds(),
                    ["refundable_until"] = 0,
                });
                reply["item"] = item.DeepClone();
            }
        }
        reply["wallet"] = WalletJson(account);
        reply["owned"] = new JsonArray(account.Owned.Select(o => o.DeepClone()).ToArray());
        return reply;
    }

    /// <summary>Deletes the letters named in ids; unknown ids are skipped.</summary>
    private JsonNode InboxDelete(Account account, JsonObject body)
    {
        var ids = (body["ids"] as JsonArray ?? throw RpcError.Refuse("ids required"))
            .Select(node => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null)
            .OfType<string>()
            .ToHashSet();
        var deleted = account.Inbox.RemoveAll(letter => ids.Contains(letter["id"]!.GetValue<string>()));
        return new JsonObject { ["deleted"] = deleted };
    }
}

internal sealed partial class Account
{
    /// <summary>The letters, oldest first, as the inbox sends them.</summary>
    public List<JsonObject> Inbox { get; } = new();

    /// <summary>Whether the welcome letter has been left.</summary>
    public bool Welcomed { get; set; }
}
