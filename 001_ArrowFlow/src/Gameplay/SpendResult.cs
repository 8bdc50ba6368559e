/*
 * Holds the outcome of a spend call. The constructor is private, so only Succeeded and Failed
 * create instances: success pairs NakamaFailure.None and an empty message with a body, and failure
 * pairs a null Body.
 */
using Godot;

namespace ArrowFlow.Gameplay;

internal sealed class SpendResult
{
    private SpendResult(bool ok, NakamaFailure failure, string message, SpendResponseBody? body)
    {
        Ok = ok;
        Failure = failure;
        Message = message;
        Body = body;
    }

    public bool Ok { get; }
    internal NakamaFailure Failure { get; }
    public string Message { get; }
    internal SpendResponseBody? Body { get; }

    internal static SpendResult Succeeded(SpendResponseBody body) =>
        new(true, NakamaFailure.None, "", body);

    internal static SpendResult Failed(NakamaFailure failure, string message) =>
        new(false, failure, message, null);
}
