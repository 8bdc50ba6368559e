// Part of the plain stand-in for the game's server: the website's feedback board endpoint that
// FeedbackPost sends to (POST /api/feedback, a url-encoded form). Feedback notes and crash
// reports arrive the same way; each is kept in memory with its number. Nothing is published.
using System.Collections.Specialized;
using System.Text.Json.Nodes;
using System.Web;

namespace NakamaServer;

internal sealed partial class Server
{
    /// <summary>Every post received, in order; a post's number is its place here, from 1.</summary>
    internal readonly List<NameValueCollection> FeedbackPosts = new();

    [Setup]
    private void FeedbackRoutes()
    {
        Routes.Add("POST /api/feedback", PostFeedback);
    }

    /// <summary>Keeps a post and answers its number; a post without a message is refused with a
    /// short reason (HTTP 400), which the game shows as is.</summary>
    private Reply PostFeedback(Request request)
    {
        var form = HttpUtility.ParseQueryString(request.Body);
        if (string.IsNullOrWhiteSpace(form["message"]))
            return new Reply(400, "Please write a message.", "text/plain; charset=utf-8");
        FeedbackPosts.Add(form);
        Console.WriteLine($"feedback #{FeedbackPosts.Count} kept ({form["source"]}, {form["kind"]})");
        return Reply.Json(new JsonObject { ["num"] = FeedbackPosts.Count, ["public"] = false });
    }
}
