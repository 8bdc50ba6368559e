namespace ArrowFlow.Gameplay;

/// <summary>
/// Words each change of <see cref="OnlineState"/> as a toast, or null when it needs none. A
/// state machine over the successive states: going offline is announced once per cut, as a lost
/// connection after being online or as a failed connection otherwise, and turning online
/// features off is announced unless the game started with them off.
/// </summary>
internal sealed class OnlineToasts
{
    private OnlineState? _previous;
    private bool _wasOnline;
    private bool _offlineAnnounced;

    public string? Next(OnlineState state)
    {
        var previous = _previous;
        _previous = state;
        switch (state)
        {
            case OnlineState.Online:
                _wasOnline = true;
                _offlineAnnounced = false;
                return null;
            case OnlineState.Offline:
                // Retries while offline pass through Connecting and back; only the first offline
                // of a cut is worded.
                if (_offlineAnnounced)
                    return null;
                _offlineAnnounced = true;
                return _wasOnline
                    ? "Connection lost — playing offline"
                    : "Couldn't connect — playing offline";
            case OnlineState.Disabled:
                // Turning the features back on starts a fresh story: the next offline reads as a
                // failed connection.
                _wasOnline = false;
                _offlineAnnounced = false;
                return previous is null or OnlineState.Disabled
                    ? null
                    : "Online features off — playing offline";
            default:
                return null;
        }
    }
}
