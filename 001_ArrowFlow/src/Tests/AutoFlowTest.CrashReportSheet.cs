/*
 * Tests the crash-report flow in three groups: the short summary line built from a report, the
 * crash drawer's layout and every way of sending, copying or closing it, and how a feedback POST
 * reply is turned into a post number or a reason. Each check passes a condition and a message to
 * Check. The drawer test saves the global motion, online, auto-send and send-hook settings first,
 * then swaps the send hook for a recorder so no request leaves the machine. Its finally block puts
 * all of these back and removes the note file, however the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// Crash-report drawer and the feedback POST check.
public partial class AutoFlowTest : Node {
	// --- Crash report summary line (CrashReportSheet.Summary) --

	/// The short friendly line: version + platform + exception type + first ArrowFlow.* frame only.
	private void CheckCrashReportSummary() {
		// The sample mixes a Godot frame, an ArrowFlow frame whose method is not a plain name, and
		// a plain ArrowFlow frame, plus personal paths and an email in the error text. Only the
		// third frame should survive into the summary.
		string localLine = CrashReportSheet.Summary(
			"arrowVON crash report\n" +
			"Version: 0.12.3+ab12cd3\nOS: Windows\n" +
			"Error: System.NullReferenceException: bob@example.com at C:\\Users\\Bob\\AppData\\Roaming\\save.json\n" +
			"Stack:\n" +
			"  at Godot.Node.GetNode(NodePath path) in C:\\Users\\Bob\\godot\\Node.cs:line 3\n" +
			"  at ArrowFlow.UI.ShopPanel.<Build>b__12_0() in C:\\Users\\Bob\\ShopPanel.cs:line 9\n" +
			"  at ArrowFlow.UI.ShopPanel.BuildRows(Int32 count) in C:\\Users\\Bob\\Dropbox\\ArrowFlow\\src\\UI\\ShopPanel.cs:line 88",
			"0.12.3+ab12cd3", "Windows");
		// Expected trace: the build suffix after '+' is dropped (0.12.3+ab12cd3 becomes 0.12.3),
		// the exception type is kept, and the first plain ArrowFlow frame is shortened to class
		// and method with its namespace and arguments removed, so it reads ShopPanel.BuildRows.
		Check(localLine == "Crash report · arrowVON 0.12.3 · Windows: System.NullReferenceException in ShopPanel.BuildRows",
			"crash summary: Windows sample reads type + top game frame (\"" + localLine + "\")");
		// A separate leak check: no backslash, no '@', no user folder or name, no build id and no
		// ArrowFlow namespace may appear anywhere in the line.
		Check(!localLine.Contains("Bob") && !localLine.Contains("Users") && !localLine.Contains('\\')
			&& !localLine.Contains('@') && !localLine.Contains("ArrowFlow") && !localLine.Contains("ab12cd3"),
			"crash summary: no path, user name, email, internal name or build id");

		// Same rules on forward-slash paths: the message's home-folder path and user name must
		// vanish while the type and Progress.Save remain.
		string unixLine = CrashReportSheet.Summary(
			"arrowVON crash report\nVersion: 0.12.3\nOS: Linux\n" +
			"Error: System.IO.IOException: /home/alice/.local/share/arrowflow/x.cfg denied for alice\n" +
			"Stack:\n  at ArrowFlow.Core.Progress.Save() in /home/alice/src/Progress.cs:line 12",
			"0.12.3", "Linux");
		Check(unixLine == "Crash report · arrowVON 0.12.3 · Linux: System.IO.IOException in Progress.Save" && !unixLine.Contains("alice") && !unixLine.Contains('/'),
			"crash summary: Unix sample keeps only type + frame (\"" + unixLine + "\")");

		// With no Error or frame line, the summary stops after version and platform and adds no
		// colon.
		Check(CrashReportSheet.Summary("", "0.12.3", "Linux") == "Crash report · arrowVON 0.12.3 · Linux",
			"crash summary: an empty report gives the fallback line");
		// The type here is a path and the frame is a path, so neither is a plain dotted name and
		// both are dropped, leaving the fallback line.
		Check(CrashReportSheet.Summary("Error: C:\\Users\\Bob\\evil.dll: boom\n  at /home/bob/x()", "0.12.3", "Linux") == "Crash report · arrowVON 0.12.3 · Linux",
			"crash summary: a type or frame that is not a plain name is dropped");
		// A.B() is not under the ArrowFlow namespace, so no frame is added; the type still is.
		Check(CrashReportSheet.Summary("Error: System.Exception\n  at A.B()", "0.12.3", "Linux") == "Crash report · arrowVON 0.12.3 · Linux: System.Exception",
			"crash summary: no game frame, the type alone");

		// The type alone is 30 × 18 + 4 = 544 characters, and version and platform are 300 each,
		// so the line must be cut to at most 200 while keeping its fixed opening.
		string longLine = CrashReportSheet.Summary(
			"Error: " + string.Concat(Enumerable.Repeat("VeryLongNamespace.", 30)) + "Boom\n  at ArrowFlow.A.B()",
			new string('9', 300), new string('x', 300));
		Check(longLine.Length <= 200 && longLine.StartsWith("Crash report · arrowVON", System.StringComparison.Ordinal),
			$"crash summary: capped at {200} chars ({longLine.Length})");
	}

	// --- Crash report drawer (CrashReportSheet) -----------------

	/// Open the drawer exactly the way the shared sheet is opened everywhere else.
	private static CrashReportSheet OpenCrashSheet(Control host, string report) {
		// ReportText is set in the initializer, before AddChild puts the sheet into the tree, so
		// the text is already in place when the sheet builds itself.
		CrashReportSheet sheet = new() { ReportText = report };
		host.AddChild(sheet);
		SettleDrawer(sheet);
		return sheet;
	}

	/// The one friendly drawer next to the game: it slides up on launch, names arrowVON,
	/// shows Details (which expands upward) and Copy error, and one Send report tap posts
	/// the same safe announcement the Feedback form builds (kind Crash, never the public board).
	private async Task CheckCrashReportSheet() {
		// The four values saved here are global and are restored in the finally block, so later
		// tests see the settings they had before.
		bool reducedWas = MotionSettings.ReducedMotion;
		bool onlineWas = UserSettings.Instance.OnlineEnabled;
		var sendWas = CrashReportSheet.SendForTest;
		bool autoWas = UserSettings.Instance.AutoSendCrashReports;
		// A fixed UTC timestamp makes the report text the same on every run, so later equality
		// checks against it hold.
		string report = CrashReport.Build(SampleException, "0.10.5", "Windows", SampleSnapshot,
			new DateTime(2026, 9, 23, 14, 5, 0, DateTimeKind.Utc));
		// ResetForTest points CrashReport at this note path and snapshot, so the note the drawer
		// keeps or deletes is the test's own file.
		string notePath = UserPath.For("crash_note.txt");
		CrashReport.ResetForTest(notePath, SampleSnapshot);
		// A 720 × 1280 host gives the drawer a portrait area; the 1280 bottom edge is what the
		// resting-position checks measure against.
		Control host = new() { Name = "CrashHost", Size = new Vector2(720, 1280) };
		AddChild(host);
		List<string> posted = new();
		// The recorder stands in for the network: each body is stored in posted and reported as
		// Sent, so the checks can count sends.
		CrashReportSheet.SendForTest = (string body) => {
			posted.Add(body);
			return FeedbackPost.StartResult.Sent;
		};
		try {
			// With reduced motion on, the drawer is expected to open without sliding, so Offset is
			// already 0 after one frame.
			MotionSettings.ReducedMotion = true;
			UserSettings.Instance.SetOnlineEnabled(true);
			// Writes the note as a crash would leave it, so closing and sending can be checked by
			// whether this file still exists.
			SafeFile.WriteAtomicText(notePath, report);
			CrashReportSheet sheet = OpenCrashSheet(host, report);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// Offset 0 means the drawer has finished sliding and sits fully open.
			Check(sheet != null && sheet.Offset == 0f, "crash drawer: it is the shared bottom drawer, open");
			Check(sheet.FindChild("Title", true, false) != null
					&& CrashReportSheet.TitleText == "arrowVON hit a snag last time",
				"crash drawer: the friendly line names the game arrowVON");
			Check(sheet.FindChild("Body", true, false) is Label body
					&& body.Text == "A small report helps us fix it: game version, device and the error. Nothing personal.",
				"crash drawer: the body names what is sent: game version, device and the error, nothing personal");
			Check(sheet.FindChild("DetailsBtn", true, false) is Button details && details.Text == "Details"
					&& sheet.FindChild("CopyBtn", true, false) is Button copy && copy.Text == "Copy error" && !copy.Visible
					&& sheet.FindChild("NotNowBtn", true, false) is Button notNow && notNow.Text == "Not now"
					&& sheet.FindChild("SendBtn", true, false) is Button
					&& sheet.ActionText == "Send report",
				"crash drawer: a Details link (Copy error inside it), the orange Send report, the quiet Not now");
			Check(sheet.FindChild("Card", true, false) == null, "crash drawer: no glow card left");
			Check(sheet.FindChild("AutoSendRow", true, false) is Button autoSendRow && sheet.AutoSendTicked,
				"crash drawer: the 'Always send automatically' row is there and ticked by default");
			// The drawer fits its content: it sits on the bottom edge and no longer covers the
			// top half of the screen. Everything fits, so the whole content is shown at once.
			const float patchHeight = 1280.0f;
			// The sheet must be under 880 px tall (1080 − 200) and its bottom must lie within half
			// a pixel of the host's 1280 edge.
			const float oldHeight = 1080.0f;
			bool fits = sheet.SheetRect.Size.Y < oldHeight - 200.0f
				&& Mathf.Abs(sheet.SheetRect.End.Y - patchHeight) < 0.5f;
			Check(fits, $"crash drawer: the sheet fits its content, resting on the bottom edge, no empty middle ({sheet.SheetRect.Size.Y:0} px, was {oldHeight:0})");
			// A scroll viewport at least as tall as the body means nothing is hidden behind
			// scrolling.
			Check(sheet.ScrollRect.Size.Y >= sheet.BodyHeight - 0.5f,
				"crash drawer: collapsed, everything fits without scrolling");
			Check(!sheet.Expanded && !sheet.DetailVisible, "crash drawer: details start collapsed");
			// Details grows the sheet upward until the report is shown in full, then scrolls inside it.
			float collapsed = sheet.BodyHeight;
			float collapsedSheet = sheet.SheetRect.Size.Y;
			sheet.ToggleDetails();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// Two frames pass before the expanded sizes are read.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// The bottom edge must stay at 1280 while the height grows, which means the sheet grew
			// upward.
			Check(sheet.SheetRect.Size.Y > collapsedSheet
					&& Mathf.Abs(sheet.SheetRect.End.Y - patchHeight) < 0.5f
					&& sheet.FindChild("CopyBtn", true, false) is Button copyInside && copyInside.Visible,
				"crash drawer: Details grows the sheet upward and shows Copy error");
			Check(sheet.Expanded && sheet.DetailVisible && sheet.DetailText == report,
				"crash drawer: What's included shows the exact report text");
			// The scroll area must end inside the sheet, so the longer body scrolls within it
			// instead of spilling past it.
			Check(sheet.BodyHeight > collapsed && sheet.ScrollRect.Size.Y > 0f && sheet.ScrollRect.End.Y <= sheet.SheetRect.End.Y,
				"crash drawer: the content grows and scrolls inside the sheet");
			sheet.ToggleDetails();
			// Collapsing is checked without waiting a frame, so the sheet must return to its
			// collapsed height at once.
			Check(!sheet.DetailVisible && Mathf.Abs(sheet.SheetRect.Size.Y - collapsedSheet) < 0.5f,
				"crash drawer: the expander collapses again, the sheet shrinks back");
			// Copy error copies the report and says Copied, no network.
			((Button)sheet.FindChild("CopyBtn", true, false)).EmitSignal(Button.SignalName.Pressed);
			Check(sheet.LastCopied == report && sheet.CopyText == "Copied" && posted.Count == 0 && !sheet.IsQueuedForDeletion(),
				"crash drawer: Copy error copies the full report, says Copied, sends nothing, stays open");
			// 20 steps of 0.1 s add up to 2 s, past the ~1.5 s after which the label returns.
			for (int i = 0; i < 20; i++) {
				sheet._Process(0.1); // 2 s later
			}
			Check(sheet.CopyText == "Copy error", "crash drawer: Copied goes back to Copy error after ~1.5 s");
			// Copying works while Online features are off.
			UserSettings.Instance.SetOnlineEnabled(false);
			((Button)sheet.FindChild("CopyBtn", true, false)).EmitSignal(Button.SignalName.Pressed);
			// Copy must not depend on Online features, and posted staying empty shows no send
			// happened.
			Check(sheet.LastCopied == report && posted.Count == 0,
				"crash drawer: Copy error works with Online features off");
			UserSettings.Instance.SetOnlineEnabled(true);
			// Send report posts the safe Feedback-form announcement.
			var meta = sheet.BuildPostBody().Split('&')
				.Select(kv => kv.Split('=', 2))
				.ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
			// The expected summary is built the same way the sheet builds it. The body above is
			// parsed as form data: split on '&', then on the first '=' only, so a value holding
			// '=' stays whole, and each value is unescaped before comparing.
			string expectedSummary = CrashReportSheet.Summary(report, CrashReport.VersionWithBuild, OS.GetName());
			Check(meta["kind"] == "Crash" && meta["message"] == expectedSummary && expectedSummary.StartsWith("Crash report · arrowVON", System.StringComparison.Ordinal),
				"crash drawer: posts kind Crash (admin-only on the website, never the public board) with the safe summary as the message (\"" + expectedSummary + "\")");
			Check(!meta["message"].Contains("Stack:") && !meta["message"].Contains("Scene:"),
				"crash drawer: the message is the summary, not the report");
			// Math.Min keeps this expectation valid for a report shorter than 1000 characters.
			Check(meta["report"] == report && meta["context"] == report.Substring(0, Math.Min(1000, report.Length)),
				"crash drawer: the full report rides in private meta (report, and the first 1000 chars in context)");
			Check(meta["source"] == "crash" && meta["version"] == CrashReport.VersionWithBuild
					&& meta["platform"] == OS.GetName() && meta["player"] == "" && meta["name"] == ""
					&& meta.ContainsKey("t"),
				"crash drawer: the Feedback form's meta fields, source crash, and no username or name (the privacy policy promises none)");
			// Offline says so and keeps the note.
			CrashReportSheet.SendForTest = null;
			// With the hook cleared and Online off, the press takes the sheet's offline path
			// instead of the recorder.
			UserSettings.Instance.SetOnlineEnabled(false);
			sheet.PressSendForTest();
			Check(sheet.ActionText == "Try Again" && sheet.StatusText.Contains("online features are off"),
				"crash drawer offline: says nothing was sent and offers Try Again");
			Check(!UserSettings.Instance.OnlineEnabled && Godot.FileAccess.FileExists(notePath),
				"crash drawer offline: Online stays off, the note is kept");
			// A failed send offers Send report again.
			UserSettings.Instance.SetOnlineEnabled(true);
			// The recorder is put back before the failure and send steps, so the later sends are
			// counted and leave the machine.
			CrashReportSheet.SendForTest = (string body) => {
				posted.Add(body);
				return FeedbackPost.StartResult.Sent;
			};
			// Calls the failure path directly, as a failed reply would, with a reason string.
			sheet.ShowFailure("no connection to the server.");
			Check(sheet.ActionText == "Try Again" && sheet.StatusText.StartsWith("Not sent:", System.StringComparison.Ordinal)
					&& Godot.FileAccess.FileExists(notePath),
				"crash drawer: a failed send offers Try Again and keeps the note");
			// With the box ticked, Send report sends once and switches automatic sending on.
			UserSettings.Instance.SetAutoSendCrashReports(false);
			((Button)sheet.FindChild("SendBtn", true, false)).EmitSignal(Button.SignalName.Pressed);
			((Button)sheet.FindChild("SendBtn", true, false)).EmitSignal(Button.SignalName.Pressed);
			// The button is pressed twice in a row; the second press must be ignored while
			// sending, so exactly one body is recorded.
			Check(posted.Count == 1 && sheet.ActionText == "Sending..." && ((Button)sheet.FindChild("SendBtn", true, false)).Disabled,
				"crash drawer: Send report posts exactly once, the button greyed while it sends");
			Check(UserSettings.Instance.AutoSendCrashReports,
				"crash drawer: Send report with the box ticked remembers it (AutoSendCrashReports on)");
			// Feeds a finished reply by hand: result 0, HTTP 200, no headers, and a JSON body
			// carrying report number 123.
			sheet.OnPostCompleted(0L, 200L, System.Array.Empty<string>(),
				System.Text.Encoding.UTF8.GetBytes("{\"num\":123,\"public\":false}"));
			Check(InfoToast.CurrentText == "Thanks! Sent as #123.",
				"crash drawer: the toast names the report number (privacy text: Sent as #...) (\"" + InfoToast.CurrentText + "\")");
			Check(sheet.IsQueuedForDeletion() && !Godot.FileAccess.FileExists(notePath),
				"crash drawer: a sent report closes the drawer and deletes the note");
			// Lets the queued sheet be freed before a new one is opened on the same host.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// Without the box, Send report keeps sending automatic off.
			UserSettings.Instance.SetAutoSendCrashReports(false);
			posted.Clear();
			SafeFile.WriteAtomicText(notePath, report);
			sheet = OpenCrashSheet(host, report);
			// The box starts ticked, so one toggle unticks it before sending.
			sheet.ToggleAutoSend();
			sheet.PressSendForTest();
			Check(!sheet.AutoSendTicked && posted.Count == 1 && !UserSettings.Instance.AutoSendCrashReports,
				"crash drawer: with the box unticked Send report posts but does not turn automatic sending on");
			sheet.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// Not now, back, outside tap and swipe all close it, send nothing and keep the note.
			posted.Clear();
			posted.Clear();
			// Each route starts from a fresh note and a fresh sheet, because every closing route
			// is expected to delete the note.
			foreach (string route in new[] { "Not now", "back", "outside tap", "swipe down" }) {
				SafeFile.WriteAtomicText(notePath, report);
				sheet = OpenCrashSheet(host, report);
				switch (route) {
					case "Not now":
						((Button)sheet.FindChild("NotNowBtn", true, false)).EmitSignal(Button.SignalName.Pressed);
						break;
					case "back": sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
						break;
					// (360, 40) is near the top of the 1280 px host, well above the
					// bottom-anchored sheet, so the tap lands outside it.
					case "outside tap": sheet._GuiInput(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = new Vector2(360, 40) });
						break;
					default: {
						float y = sheet.SheetRect.Position.Y;
						sheet.PointerDown(new Vector2(360, y + 20f));
						// A first 40 px move is needed before the drag counts as grabbed.
						sheet.PointerMove(new Vector2(360, y + 60f)); // grabbed
						// The final point is a quarter of the sheet's height plus 30 px below the
						// press; for a 600 px sheet that is 20 + 150 + 30, a 180 px drag, past the
						// 150 px quarter.
						sheet.PointerMove(new Vector2(360, y + 20f + (sheet.SheetRect.Size.Y * 0.25f) + 30f));
						sheet.PointerUp();
						break;
					}
				}
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// The sheet is only invalid once the queued free has run, so the check waits two
				// frames first.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // queue_free settles
				Check(!GodotObject.IsInstanceValid(sheet) && posted.Count == 0 && !Godot.FileAccess.FileExists(notePath),
					"crash drawer: " + route + " closes it without sending and deletes the note");
			}
			// None of the routes above may switch automatic sending on, since the box was left
			// alone in each.
			Check(!UserSettings.Instance.AutoSendCrashReports,
				"crash drawer: Not now (and every other way out) leaves automatic sending off");
			// A drawer freed without an answer keeps the note.
			SafeFile.WriteAtomicText(notePath, report);
			sheet = OpenCrashSheet(host, report);
			// Freed with no button, key, tap or swipe, the note must survive so the report can be
			// offered again.
			sheet.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(Godot.FileAccess.FileExists(notePath),
				"crash drawer: a drawer freed without an answer keeps the note");
			// The slide up is the same shared 240 ms motion as every other sheet.
			MotionSettings.ReducedMotion = false;
			// Motion is back on, so this sheet must slide in; it is added without SettleDrawer so
			// the slide can be stepped frame by frame.
			sheet = new CrashReportSheet { ReportText = report };
			host.AddChild(sheet);
			sheet._Process(0.016f);
			bool motionStarted = sheet.IsAnimating && sheet.Offset > 0f;
			int frames = 1;
			// The 60-frame cap stops the loop if the animation never ends; at 0.016 s per frame,
			// 240 ms is 15 frames.
			while (frames < 60 && sheet.IsAnimating) {
				sheet._Process(0.016f);
				frames++;
			}
			float duration = frames * 0.016f;
			// One frame of slack is allowed, since the frame that lands the sheet is counted too.
			Check(motionStarted && !sheet.IsAnimating && sheet.Offset == 0f && duration <= 0.24f + 0.016f,
				$"crash drawer: the slide up starts off screen and lands within the shared {240f:0} ms ({duration * 1000f:0} ms)");
			// Performance: an idle drawer allocates nothing per frame, collapsed or expanded.
			foreach (bool expanded in new[] { false, true }) {
				if (expanded) {
					sheet.ToggleDetails(); // let the sheet settle at its expanded height first
				}
				// 100 frames let the sheet settle, expanded or not, before measuring.
				for (int i = 0; i < 100; i++) {
					sheet._Process(0.016);
				}
				// GetAllocatedBytesForCurrentThread counts the bytes this thread has allocated, so
				// any per-frame allocation over 2000 frames shows as a non-zero difference.
				long before0 = GC.GetAllocatedBytesForCurrentThread();
				for (int i = 0; i < 2000; i++) {
					sheet._Process(0.016);
				}
				long allocated = GC.GetAllocatedBytesForCurrentThread() - before0;
				Check(allocated == 0,
					$"crash drawer perf ({(expanded ? "expanded" : "collapsed")}): {2000} resting frames allocate {allocated} B (must be 0)");
			}
			sheet.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		} finally {
			// Never leave a test copy behind.
			CrashReportSheet.SendForTest = sendWas;
			UserSettings.Instance.SetAutoSendCrashReports(autoWas);
			UserSettings.Instance.SetOnlineEnabled(onlineWas);
			MotionSettings.ReducedMotion = reducedWas;
			host.QueueFree();
			CrashReport.Discard(notePath);
			// Clearing the snapshot with null leaves CrashReport without the test's note path and
			// snapshot.
			CrashReport.ResetForTest(notePath, null);
		}
	}

	// --- Feedback POST reply (FeedbackPost.ParseReply) ---------

	/// What comes back is not always success: an anti-bot drop is HTTP 200 with no number,
	/// a 429 says slow down, and the form has to show the server's own reason instead.
	private void CheckFeedbackPostReply() {
		// Local helper that turns reply text into the UTF-8 bytes ParseReply takes.
		static byte[] Bytes(string s) => System.Text.Encoding.UTF8.GetBytes(s);
		// ParseReply returns null on success and sets num from the JSON; any other return value is
		// the reason shown to the player.
		Check(FeedbackPost.ParseReply(0, 200, Bytes("{\"num\":31337,\"public\":false}"), out int num) == null && num == 31337,
			"feedback reply: a saved post gives its number");
		// A 200 without a number counts as not saved, so status 200 alone is not taken as success.
		Check(FeedbackPost.ParseReply(0, 200, Bytes("ok"), out num) == "not saved, please try again in a moment.",
			"feedback reply: a bare 'ok' (the anti-bot drop) is a failure to retry");
		Check(FeedbackPost.ParseReply(0, 400, Bytes("Please write a message."), out num) == "Please write a message.",
			"feedback reply: a 400 shows the server's reason");
		// Only a 400 body is shown as written; here the 429 body is replaced by a line naming the
		// status code.
		Check(FeedbackPost.ParseReply(0, 429, Bytes("slow down"), out num) == "the server answered 429.",
			"feedback reply: other codes are named, not echoed");
		// A zero status with an empty body is reported as no connection.
		Check(FeedbackPost.ParseReply(2, 0, System.Array.Empty<byte>(), out num) == "no connection to the server.",
			"feedback reply: no connection says so");
	}
}
