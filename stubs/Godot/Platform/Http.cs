// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: HttpRequest (a real HTTP
// request made with .NET's client; the result is emitted on the main thread during a frame), HttpClient's enums.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Godot;

public partial class HttpClient : RefCounted
{
    public enum Method : long { Get = 0, Head = 1, Post = 2, Put = 3, Delete = 4, Options = 5, Trace = 6, Connect = 7, Patch = 8, Max = 9 }
    public enum Status : long { Disconnected = 0, Resolving = 1, CantResolve = 2, Connecting = 3, CantConnect = 4, Connected = 5, Requesting = 6, Body = 7, ConnectionError = 8, TlsHandshakeError = 9 }
}

public partial class HttpRequest : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName RequestCompleted = "request_completed";
    }
    public new class MethodName : Node.MethodName { }
    public new class PropertyName : Node.PropertyName { }

    public enum Result : long { Success = 0, ChunkedBodySizeMismatch = 1, CantConnect = 2, CantResolve = 3, ConnectionError = 4, TlsHandshakeError = 5, NoResponse = 6, BodySizeLimitExceeded = 7, BodyDecompressFailed = 8, RequestFailed = 9, DownloadFileCantOpen = 10, DownloadFileWriteError = 11, RedirectLimitReached = 12, Timeout = 13 }

    public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);

    public event RequestCompletedEventHandler RequestCompleted { add => AddSignalHandler(SignalName.RequestCompleted, value); remove => RemoveSignalHandler(SignalName.RequestCompleted, value); }

    private static readonly System.Net.Http.HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    private CancellationTokenSource? _busy;

    /// <summary>
    /// DownloadFile, DownloadChunkSize, UseThreads, AcceptGZip and MaxRedirects are stored but not
    /// read by this stub; Godot writes the body to DownloadFile and stops after MaxRedirects
    /// redirects.
    /// </summary>
    public string DownloadFile { get; set; } = "";
    public int DownloadChunkSize { get; set; } = 65536;
    public bool UseThreads { get; set; }
    public bool AcceptGZip { get; set; } = true;
    public int BodySizeLimit { get; set; } = -1;
    public int MaxRedirects { get; set; } = 8;
    public double Timeout { get; set; }

    public HttpClient.Status GetHttpClientStatus() => _busy != null ? HttpClient.Status.Requesting : HttpClient.Status.Disconnected;
    /// <summary>
    /// Progress is not tracked: downloaded bytes always read 0 and body size -1, while Godot
    /// reports them during the download.
    /// </summary>
    public int GetDownloadedBytes() => 0;
    public int GetBodySize() => -1;
    public void SetTimeout(double timeout) => Timeout = timeout;

    public Error Request(string url, string[]? customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
        => RequestRaw(url, customHeaders, method, Encoding.UTF8.GetBytes(requestData ?? ""));

    public Error RequestRaw(string url, string[]? customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, byte[]? requestDataRaw = null)
    {
        if (!IsInsideTree()) { GD.PushError("HttpRequest: the node is not inside the tree."); return Error.Unconfigured; }
        if (_busy != null) { GD.PushError("HttpRequest is processing a request. Wait for completion or cancel it before attempting a new one."); return Error.Busy; }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return Error.InvalidParameter;
        var cts = Timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(Timeout)) : new CancellationTokenSource();
        _busy = cts;
        var msg = new HttpRequestMessage(new System.Net.Http.HttpMethod(method.ToString().ToUpperInvariant()), uri);
        string? contentType = null;
        foreach (var h in customHeaders ?? Array.Empty<string>())
        {
            int colon = h.IndexOf(':');
            if (colon <= 0) continue;
            string name = h[..colon].Trim(), value = h[(colon + 1)..].Trim();
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else msg.Headers.TryAddWithoutValidation(name, value);
        }
        if (requestDataRaw is { Length: > 0 } || method is HttpClient.Method.Post or HttpClient.Method.Put or HttpClient.Method.Patch)
        {
            msg.Content = new ByteArrayContent(requestDataRaw ?? Array.Empty<byte>());
            if (contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        var context = SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            long result; long code = 0; string[] headers = Array.Empty<string>(); byte[] body = Array.Empty<byte>();
            try
            {
                using var resp = await Client.SendAsync(msg, cts.Token);
                code = (long)resp.StatusCode;
                headers = resp.Headers.Concat(resp.Content.Headers).SelectMany(h => h.Value.Select(v => $"{h.Key}: {v}")).ToArray();
                body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                // The limit is checked only after the whole body has been read; Godot stops
                // downloading once the body passes the limit.
                result = BodySizeLimit >= 0 && body.Length > BodySizeLimit ? (long)Result.BodySizeLimitExceeded : (long)Result.Success;
            }
            catch (OperationCanceledException) { result = cts.IsCancellationRequested && Timeout > 0 ? (long)Result.Timeout : (long)Result.RequestFailed; }
            catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound) { result = (long)Result.CantResolve; }
            catch (HttpRequestException) { result = (long)Result.CantConnect; }
            catch (Exception) { result = (long)Result.RequestFailed; }
            void Done()
            {
                if (_busy != cts) return;
                _busy = null;
                if (IsInstanceValid(this)) Emit(SignalName.RequestCompleted, result, code, headers, body);
            }
            if (context != null) context.Post(_ => Done(), null);
            else MessageQueue.Push(this, Done);
        });
        return Error.Ok;
    }

    public void CancelRequest()
    {
        _busy?.Cancel();
        _busy = null;
    }
}
