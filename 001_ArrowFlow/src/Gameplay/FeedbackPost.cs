using Godot;
using System;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Sends a feedback note to the server's /api/feedback endpoint: the form body to send
/// and how to read what comes back.
/// </summary>
internal static class FeedbackPost
{
    /// <summary>url-encoded "a=1&amp;b=2" built from the given name/value pairs.</summary>
    internal static string Form(params (string name, string value)[] fields) =>
        string.Join("&", Array.ConvertAll(fields, f => f.name + "=" + Uri.EscapeDataString(f.value)));

    /// <summary>How starting the request went: sent, skipped because play is offline,
    /// skipped because no server is configured, or the request could not be started.
    /// The caller words the reason.</summary>
    internal enum StartResult { Sent, Offline, NoServer, CouldNotStart }

    internal static StartResult Begin(HttpRequest http, string formBody)
    {
        if (!NetworkService.OnlineEnabled) return StartResult.Offline;
        var endpoint = OnlineConfig.Load().Item1;
        if (endpoint == null) return StartResult.NoServer;
        // The absolute path replaces any path on BaseUri, so the endpoint is always at the server
        // root.
        var url = new Uri(endpoint.BaseUri, "/api/feedback").ToString();
        var err = http.Request(url, new[] { "Content-Type: application/x-www-form-urlencoded" },
            HttpClient.Method.Post, formBody);
        // Sent means only that the request started; the outcome arrives later through ParseReply.
        return err == Error.Ok ? StartResult.Sent : StartResult.CouldNotStart;
    }

    /// <summary>Reads the finished request: null when the server saved the note, with its
    /// number in <paramref name="num"/>; otherwise the sentence to show instead. A short
    /// body on a 400 answer is returned as the message itself.</summary>
    internal static string ParseReply(long result, long code, byte[] body, out int num)
    {
        // num stays 0 on every failure path.
        num = 0;
        // Any transport failure, such as timeout or DNS, is reported before the status code is
        // looked at, since the code is not meaningful then.
        if (result != (long)HttpRequest.Result.Success)
            return "no connection to the server.";
        var text = System.Text.Encoding.UTF8.GetString(body);
        if (code != 200)
        {
            // A 400 with a short body is taken as a readable reason from the server and shown as
            // is; an empty or 200+ character body falls back to the status code.
            if (code == 400 && text.Length > 0 && text.Length < 200) return text;
            return $"the server answered {code}.";
        }
        var json = new Json();
        // The reply counts as saved only when it is a JSON object holding "num"; anything else
        // asks the player to retry.
        if (json.Parse(text) != Error.Ok || !(json.Data.VariantType == Variant.Type.Dictionary)
            || !json.Data.AsGodotDictionary().ContainsKey("num"))
            return "not saved, please try again in a moment.";
        num = json.Data.AsGodotDictionary()["num"].AsInt32();
        return null;
    }
}
