using System;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;

namespace ArrowFlow.UI;

/// <summary>
/// Sends a pending crash report in the background. On success it shows
/// a toast thanking the player; tapping the toast reveals the full
/// report. On failure the report is kept for the next launch.
/// </summary>
public partial class CrashAutoSend : Node
{
    internal const string ToastText = "Crash report sent, thanks!";
    internal const string ThanksLine = "Thanks, it helps us fix it.";
    internal const string ToastIcon = "shield";
    internal const string DetailsTitle = "Crash report sent";

    public string ReportText { get; init; } = "";

    private HttpRequest _http;

    // Test seam: replaces the real network call.
    internal static Func<string, FeedbackPost.StartResult> SendForTest;

    public override void _Ready()
    {
        Name = "CrashAutoSend";
        // Timeout is in seconds; a timeout reaches OnPostCompleted as a failed result and keeps
        // the report.
        _http = new HttpRequest { Timeout = 15.0 };
        _http.RequestCompleted += OnPostCompleted;
        AddChild(_http);

        // Wall time this process started: current time minus uptime.
        long crashMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            - (long)Time.GetTicksMsec();
        string body = CrashReportSheet.PostBody(ReportText, crashMs);

        // When the test seam is set, no request is issued on _http, so OnPostCompleted runs only
        // if a test calls it.
        FeedbackPost.StartResult start = SendForTest != null
            ? SendForTest(body)
            : FeedbackPost.Begin(_http, body);
        if (start != FeedbackPost.StartResult.Sent)
        {
            Quit($"could not start ({start})");
        }
    }

    internal void OnPostCompleted(long result, long code,
        string[] headers, byte[] body)
    {
        string err = FeedbackPost.ParseReply(result, code, body, out _);
        if (err != null)
        {
            Quit(err);
            return;
        }

        // The stored report is discarded only after the reply parses without error; every failure
        // path leaves it for the next launch.
        CrashReport.DiscardPending();

        // Copied into a local so the tap callback keeps the report text after this node is freed
        // below.
        string report = ReportText;
        InfoToast.ShowTap(ToastText, ToastIcon, () =>
        {
            OpenDetails(report);
        });
        // Freed right after showing the toast; the toast's callback must not touch this node, only
        // the captured string.
        QueueFree();
    }

    private void Quit(string why)
    {
        GD.Print("CrashAutoSend: not sent, kept for next launch: " + why);
        QueueFree();
    }

    private static void OpenDetails(string report)
    {
        SceneTree tree = Engine.GetMainLoop() as SceneTree;
        Node scene = tree?.CurrentScene;
        // With no current scene, the tap does nothing rather than attaching the dialog elsewhere.
        if (scene == null)
        {
            return;
        }
        scene.AddChild(new InfoModal
        {
            Title = DetailsTitle,
            Lines = new[] { ThanksLine, report },
            NodeName = "CrashSentModal",
        });
    }
}
