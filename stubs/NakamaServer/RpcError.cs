// Part of the plain stand-in for the game's server.
namespace NakamaServer;

/// <summary>
/// A refusal, thrown by a handler: the gRPC status code Nakama would answer with and its
/// message. The server turns it into the HTTP status and error body Nakama sends.
/// </summary>
internal sealed class RpcError : Exception
{
    public const int InvalidArgument = 3;
    public const int NotFound = 5;
    public const int AlreadyExists = 6;
    public const int FailedPrecondition = 9;
    public const int Internal = 13;
    public const int Unauthenticated = 16;

    public RpcError(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; }

    /// <summary>The HTTP status grpc-gateway maps the code to.</summary>
    public int HttpStatus => Code switch
    {
        InvalidArgument or FailedPrecondition => 400,
        NotFound => 404,
        AlreadyExists => 409,
        Unauthenticated => 401,
        _ => 500,
    };

    /// <summary>A request the rules refuse (HTTP 400).</summary>
    public static RpcError Refuse(string message) => new(InvalidArgument, message);
}
