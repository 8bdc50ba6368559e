// Part of the plain stand-in for the game's server.
using System.Text.Json.Nodes;

namespace NakamaServer;

/// <summary>One HTTP answer: status, body and its content type.</summary>
internal sealed record Reply(int Status, string Body, string ContentType = "application/json")
{
    public static Reply Json(JsonNode body) => new(200, body.ToJsonString(Server.Wire));
}
