// Part of the plain stand-in for the game's server.
using System.Collections.Specialized;

namespace NakamaServer;

/// <summary>One HTTP request as a route handler sees it.</summary>
internal sealed record Request(string Method, string Path, NameValueCollection Query, string? Authorization, string Body);
