// Part of the plain stand-in for the game's server: the name-change clock behind set_username
// (Rpc.Core.cs) and the game's NameChangeClock. The first rename is free; after any rename the
// name is held for a day; past that a rename takes one Name Change from the wallet. Refusals read
// "name_cooldown:<seconds>" and "need_name_change", as the game's EditProfileScreen parses them.
// Every wallet carries name_free and name_floor_ms. The look (avatar, flag, frame, skin, trail)
// is the account's avatar_url, saved through PUT /v2/account (Rest.Core.cs).
using System.Text.Json.Nodes;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>How long a new name is held before it may change again.</summary>
    private static readonly TimeSpan NameHold = TimeSpan.FromHours(24);

    [Setup]
    private void ProfileParts()
    {
        WalletParts.Add((account, wallet) =>
        {
            wallet["name_free"] = account.RenamedUtc is null;
            wallet["name_floor_ms"] = (long)NameHoldLeft(account).TotalMilliseconds;
        });
    }

    /// <summary>Lets a rename of <paramref name="account"/> to <paramref name="name"/> through,
    /// taking a Name Change when it is not free, or refuses it. Keeping the same name is no
    /// rename.</summary>
    internal static void ChargeRename(Account account, string name)
    {
        if (name == account.Username)
            return;
        var left = NameHoldLeft(account);
        if (left > TimeSpan.Zero)
            throw new RpcError(RpcError.FailedPrecondition, "name_cooldown:" + (long)Math.Ceiling(left.TotalSeconds));
        if (account.RenamedUtc is not null)
        {
            if (account.NameChanges <= 0)
                throw new RpcError(RpcError.FailedPrecondition, "need_name_change");
            account.NameChanges--;
        }
        account.RenamedUtc = Now;
    }

    private static TimeSpan NameHoldLeft(Account account) =>
        account.RenamedUtc is { } at && at + NameHold > Now ? at + NameHold - Now : TimeSpan.Zero;
}

internal sealed partial class Account
{
    /// <summary>When the name last changed; null while the free first rename is unused.</summary>
    public DateTime? RenamedUtc { get; set; }
}
