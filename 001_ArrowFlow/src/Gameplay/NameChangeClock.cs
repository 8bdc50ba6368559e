using System;

namespace ArrowFlow.Gameplay;

/// <summary>
/// A parsed <c>name_free</c> plus its server-declared expiry in milliseconds, held against the
/// moment it was synced. Pure: the current time is passed in, so nothing here owns a node or a
/// wall clock and it's testable off-line.
/// </summary>
internal readonly record struct NameChangeClock(bool Free, long FloorMs, DateTime SyncedUtc)
{
    /// <summary>
    /// Whole seconds left on the server-declared deadline, rounded up (a sub-second remainder
    /// still shows as 1). 0 means the deadline has passed.
    /// </summary>
    public int FloorSeconds(DateTime nowUtc) =>
        (int)Math.Clamp(Math.Ceiling((FloorMs - (nowUtc - SyncedUtc).TotalMilliseconds) / 1000.0), 0, int.MaxValue);
}
