using System;

namespace ArrowFlow.Gameplay;

/// <summary>
/// A signed-in session: the bearer token for account and RPC calls, the refresh token that
/// renews it, the account it belongs to, and when the token was issued and expires (read from
/// the token's own claims). A token without an issue time leaves <see cref="IssuedAtUtc"/> null.
/// </summary>
internal sealed record NakamaSession(
    string Token,
    string RefreshToken,
    string UserId,
    DateTime ExpiresAtUtc,
    DateTime? IssuedAtUtc);
