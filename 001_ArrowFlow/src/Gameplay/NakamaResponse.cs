namespace ArrowFlow.Gameplay;

/// <summary>
/// The outcome of one server call: the failure category (None on success) and the response
/// body. On success the body is the payload the caller parses; on failure it is the server's
/// error text, or the transport's reason when no answer came.
/// </summary>
internal sealed class NakamaResponse
{
    public NakamaResponse(NakamaFailure failure, string body)
    {
        Failure = failure;
        Body = body ?? "";
    }

    /// <summary>Built from an HTTP status and the body that came with it.</summary>
    public NakamaResponse(int status, string body)
        : this(FailureFor(status), body)
    {
    }

    public NakamaFailure Failure { get; }

    public string Body { get; }

    public bool Ok => Failure == NakamaFailure.None;

    /// <summary>
    /// Maps an HTTP status to its failure category. Status 0 means no answer arrived. 429 is
    /// counted with the server errors, so it is retried like them; any other 4xx is a refusal of
    /// the request itself.
    /// </summary>
    internal static NakamaFailure FailureFor(int status) => status switch
    {
        >= 200 and < 300 => NakamaFailure.None,
        0 or 408 => NakamaFailure.Network,
        400 => NakamaFailure.InvalidArgument,
        401 or 403 => NakamaFailure.Unauthenticated,
        404 => NakamaFailure.NotFound,
        409 => NakamaFailure.Conflict,
        429 or >= 500 => NakamaFailure.Server,
        >= 400 => NakamaFailure.InvalidArgument,
        _ => NakamaFailure.Unknown,
    };
}
