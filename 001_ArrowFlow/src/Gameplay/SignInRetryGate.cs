namespace ArrowFlow.Gameplay;

// Decides what a failed session request does next. Only a device sign-in
// refused as unauthenticated stops further attempts, until Reset is called.
internal sealed class SignInRetryGate
{
    /// <summary>
    /// Cleared by a stopped device sign-in and set again only by Reset, so callers can check it
    /// before starting another session request.
    /// </summary>
    public bool MayAttempt { get; private set; } = true;

    public SessionFailureAction OnFailure(string kind, NakamaFailure failure)
    {
        if (failure != NakamaFailure.Unauthenticated)
        {
            return SessionFailureAction.RetryWithBackoff;
        }

        // A rejected refresh token falls back to a fresh device sign-in.
        if (kind == "refresh")
        {
            return SessionFailureAction.DeviceSignIn;
        }

        MayAttempt = false;
        return SessionFailureAction.StopUntilToggle;
    }

    public void Reset()
    {
        MayAttempt = true;
    }
}
