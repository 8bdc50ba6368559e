using System;
using System.Net;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Where the Nakama server is and the server key it expects, as <see cref="OnlineConfig"/>
/// resolved them. Plain http is only allowed to a loopback host.
/// </summary>
internal sealed class NakamaEndpoint
{
    private readonly string _scheme;
    private readonly string _host;
    private readonly int _port;

    public NakamaEndpoint(string scheme, string host, int port, string serverKey)
    {
        _scheme = scheme;
        _host = host;
        _port = port;
        ServerKey = serverKey;
    }

    /// <summary>Sent as the basic-auth user name of the sign-in and refresh calls.</summary>
    public string ServerKey { get; }

    /// <summary>The server root, e.g. http://127.0.0.1:7350/. Built on each read, so a host
    /// that is not a valid URI host only fails once a request is made.</summary>
    public Uri BaseUri => new UriBuilder(_scheme, _host, _port).Uri;

    /// <summary>https to any host, or plain http to a loopback host.</summary>
    public bool IsTransportAllowed => _scheme == "https" || IsLoopbackHost(_host);

    /// <summary>"localhost" (any case) or a loopback IP address, IPv6 with or without
    /// brackets.</summary>
    public static bool IsLoopbackHost(string host)
    {
        var bare = host.Trim().TrimStart('[').TrimEnd(']');
        if (bare.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        return IPAddress.TryParse(bare, out var address) && IPAddress.IsLoopback(address);
    }
}
