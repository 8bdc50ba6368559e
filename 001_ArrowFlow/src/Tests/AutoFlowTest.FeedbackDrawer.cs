/*
 * Drives the feedback drawer end to end on a real HomeScreen, with a recording hook standing in
 * for the network post so each request body can be inspected. The same checks then run on a bare
 * 720x1280 host for the hotkey, and a grouped flag-avatar check follows. These checks change
 * shared static state: the saved draft, the send hook, ReducedMotion, the palette and the online
 * setting. Each one is captured first and restored in the finally block, and each color pass
 * resets the draft, the recorded bodies and any open drawers before it opens Settings and presses
 * the Feedback row.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;
using ArrowFlow.Gameplay;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    /// <summary>The feedback drawer, end to end, in both color modes. Settings's
    /// "Feedback" row opens one bottom drawer above Settings with every field (kind
    /// pills, name, message), the build line and Attached Info, and a form that scrolls
    /// with the shared gutter and follows the focused field. It slides up from the
    /// bottom with the Inbox's surface, radius, slide time and size; a second one does
    /// not stack. Resting frames allocate 0 bytes. The pinned Send button asks for a
    /// message when it is empty, reads Sending... while it posts, offers Try Again
    /// after a failure, Go Online &amp; Send with online features off, and Sent with
    /// See It On The Board after a post. A drag on the message field leaves the sheet
    /// alone, a short pull springs back; swipe, tap-outside and Escape keep the draft,
    /// a post or emptied fields drop it, and an untouched reply leaves it alone.
    /// ReducedMotion opens and closes at once with no slide.</summary>
    private async Task CheckFeedbackDrawer()
    {
        // One frame first, so deferred work from before this check has run before the global
        // settings are captured.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // These three values are changed inside the loop and written back in the finally block, so
        // later checks see the settings they had before.
        bool reducedBefore = MotionSettings.ReducedMotion;
        bool darkBefore = RouteStyle.IsDark;
        bool onlineBefore = UserSettings.Instance.OnlineEnabled;
        // The draft lives in static state and outlives any single drawer, so it is cleared here so
        // the first open starts with an empty form.
        FeedbackScreen.ClearDraftForTest();
        var posted = new List<string>();
        // Every body the sheet would post is added to posted instead. RecordPost reports the
        // request as started, so the sheet moves into its sending state.
        FeedbackScreen.SendForTest = body => RecordPost(posted, body);
        var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
        // A second parent, apart from home, where the Inbox can be opened for side-by-side
        // comparison and where opening over an existing drawer can be tried.
        var host = new Control { Size = new Vector2(720f, 1280f) };
        try
        {
            AddChild(home);
            AddChild(host);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Light mode runs first, then dark, with the same steps for each.
            foreach (bool dark in new[] { false, true })
            {
                RouteStyle.ApplyPalette(dark);
                MotionSettings.ReducedMotion = false;
                string tag = "(" + (dark ? "dark" : "light") + ")";
                // Reset at the start of every pass so the dark pass does not inherit a draft or
                // recorded bodies from the light pass.
                FeedbackScreen.ClearDraftForTest();
                posted.Clear();
                ClearOtherDrawers(home);
                SettingsPanel.Toggle(home, true);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var settings = home.GetChildren().OfType<SettingsPanel>().Single();
                var feedbackRow = settings.FindChild("FeedbackRowBtn", true, false) as Button;
                Check(feedbackRow != null, "feedback drawer " + tag + ": Settings carries the Feedback row");
                // The null-conditional call keeps a missing row from throwing; the Check above has
                // already logged the failure.
                feedbackRow?.EmitSignal(BaseButton.SignalName.Pressed);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var drawers = home.GetChildren().OfType<BottomDrawer>().ToArray();
                var sheet = home.GetChildren().OfType<FeedbackScreen>().SingleOrDefault();
                // A higher child index means a later sibling, which Godot draws on top, so the
                // sheet must sit after Settings.
                Check(sheet != null && drawers.Length == 1 && drawers[0] == sheet && sheet.GetIndex() > settings.GetIndex(),
                    "feedback drawer " + tag + ": the row opens one bottom drawer above Settings");
                // Every later step dereferences the sheet, so the rest of this pass is skipped
                // when it did not open.
                if (sheet == null)
                    continue;

                Check(sheet.GetNodeOrNull<Button>("SendBtn") != null && sheet.SendText == "Send Feedback" && sheet.SendReady,
                    "feedback drawer " + tag + ": the shared Send button is pinned to the sheet");
                Check(sheet.FindChildren("*", "LineEdit", true, false).Count == 1
                      && sheet.FindChildren("*", "TextEdit", true, false).Count == 1
                      && new[] { "Idea", "Bug", "Other" }.All(k => ButtonByText(sheet, k) != null),
                    "feedback drawer " + tag + ": every field is there (kind pills, name, message)");
                Check(sheet.FindChildren("*", "Label", true, false).OfType<Label>().Any(l => l.Text == FeedbackScreen.BuildLabel)
                      && sheet.FindChildren("*", "Label", true, false).OfType<Label>().Any(l => l.Text.StartsWith("Attached Info")),
                    "feedback drawer " + tag + ": Attached Info and the build line are there");
                // The expected scroll width is 640 plus whatever ScrollGutter.Extra adds for this
                // scroll container.
                Check(Mathf.IsEqualApprox(sheet.Scroll.Size.X, 640f + ScrollGutter.Extra(sheet.Scroll)) && sheet.Scroll.FollowFocus,
                    "feedback drawer " + tag + ": the form scrolls inside the drawer with the shared gutter and follows the focused field");
                // Checked one frame after opening, before the slide can finish, so a positive
                // Offset means the sheet is still travelling up.
                Check(sheet.IsAnimating && sheet.Offset > 0f, "feedback drawer " + tag + ": slides up from the bottom");

                // The Inbox opens on host, not home, so it is not a second drawer on the feedback
                // sheet's parent.
                var inbox = InboxDrawer.Open(host);
                Check(sheet.SurfaceColor == inbox.SurfaceColor && sheet.SurfaceColor == RouteStyle.PanelCream
                      && sheet.SurfaceRadius == inbox.SurfaceRadius && sheet.SurfaceRadius > 0
                      && Mathf.IsEqualApprox(sheet.SlideDuration, inbox.SlideDuration)
                      && Mathf.IsEqualApprox(sheet.SlideDuration, InfoDrawerMaxOpenSec)
                      && sheet.SheetRect.Size == inbox.SheetRect.Size,
                    "feedback drawer " + tag + ": same surface, radius, slide time and size as the Inbox");
                // Open returns null when it refuses. On host the open Inbox blocks it, and on home
                // the feedback sheet already open blocks it; in both cases the parent's drawer
                // count must stay at one.
                Check(FeedbackScreen.Open(host) == null && host.GetChildren().OfType<BottomDrawer>().Count() == 1
                      && FeedbackScreen.Open(home) == null && home.GetChildren().OfType<BottomDrawer>().Count() == 1,
                    "feedback drawer " + tag + ": opening over another drawer, or again while open, opens nothing");
                inbox.QueueFree();
                // Stepped in 16 ms frames here so the opening slide is over before frames are
                // counted as resting.
                PumpDrawer(sheet, 0.016);

                MotionSettings.ReducedMotion = true;
                // Five warm-up frames absorb one-time work from switching ReducedMotion on,
                // keeping it out of the measured window.
                for (int warm = 0; warm < 5; warm++)
                    sheet._Process(0.016);
                // Managed bytes allocated on this thread are compared across 600 frames of 0.016
                // s, about 9.6 s of game time. Any per-frame allocation at all makes the
                // difference nonzero.
                long before = GC.GetAllocatedBytesForCurrentThread();
                for (int frame = 0; frame < 600; frame++)
                    sheet._Process(0.016);
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                Check(allocated == 0, $"feedback drawer {tag}: 600 resting frames (ReducedMotion) allocate {allocated} B (must be 0)");
                MotionSettings.ReducedMotion = false;

                // Setting LineEdit.Text from code does not emit text_changed in Godot, so the
                // signal is raised by hand to make the sheet react as if the name were typed.
                NameEdit(sheet).Text = "Ann";
                NameEdit(sheet).EmitSignal(LineEdit.SignalName.TextChanged, "Ann");
                // One frame outside the measured window takes any work triggered by the name
                // change.
                sheet._Process(0.016);
                before = GC.GetAllocatedBytesForCurrentThread();
                for (int frame = 0; frame < 600; frame++)
                    sheet._Process(0.016);
                allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                Check(allocated == 0, $"feedback drawer {tag}: 600 frames with a name typed allocate {allocated} B (must be 0)");
                // The name is cleared again so the empty-message check below starts from a blank
                // form.
                NameEdit(sheet).Text = "";
                NameEdit(sheet).EmitSignal(LineEdit.SignalName.TextChanged, "");

                var send = sheet.GetNode<Button>("SendBtn");
                // The toast is reset so CurrentText reflects only what this press shows.
                InfoToast.ResetForTest();
                send.EmitSignal(BaseButton.SignalName.Pressed);
                Check(posted.Count == 0 && InfoToast.CurrentText == "Please type a message" && sheet.SendText == "Send Feedback",
                    "feedback drawer " + tag + ": an empty message sends nothing and asks for one");

                // The space and the ampersand test form encoding. The expected body carries
                // "hello%20%26%20thanks", with each space as %20 and the & as %26.
                MessageEdit(sheet).Text = "hello & thanks";
                NameEdit(sheet).Text = "Ann";
                ButtonByText(sheet, "Bug").EmitSignal(BaseButton.SignalName.Pressed);
                send.EmitSignal(BaseButton.SignalName.Pressed);
                Check(posted.Count == 1 && posted[0].Contains("message=hello%20%26%20thanks") && posted[0].Contains("name=Ann")
                      && posted[0].Contains("kind=Bug") && posted[0].Contains("source=game"),
                    "feedback drawer " + tag + ": Send posts the same form body (message, name, kind, source)");
                // The hook reported the request as started, so the sheet stays in its sending
                // state until OnPostCompleted is called.
                Check(sheet.SendText == "Sending..." && !sheet.SendReady,
                    "feedback drawer " + tag + ": while it sends the pinned button reads Sending... and takes no tap");

                // A completion is delivered by hand with a result of 2, response code 0 and no
                // body. The check below expects the sheet to treat this as a failure.
                sheet.OnPostCompleted(2, 0, Array.Empty<string>(), Array.Empty<byte>());
                var tryAgain = ButtonByText(sheet, "Try Again");
                Check(sheet.SendReady && sheet.SendText == "Send Feedback" && tryAgain.Visible && MessageEdit(sheet).Text == "hello & thanks"
                      && sheet.FindChildren("*", "Label", true, false).OfType<Label>().Any(l => l.Visible && l.Text.StartsWith("Not sent:")),
                    "feedback drawer " + tag + ": a failed post keeps the text, shows the reason and offers Try Again");
                // Try Again goes through the same hook, which brings the recorded count to two.
                tryAgain.EmitSignal(BaseButton.SignalName.Pressed);
                Check(posted.Count == 2, "feedback drawer " + tag + ": Try Again sends again");

                // With online features off and the hook removed, pressing Send takes the sheet's
                // own path. The failed completion first returns the sheet to a ready state so Send
                // can be pressed again.
                UserSettings.Instance.SetOnlineEnabled(false);
                FeedbackScreen.SendForTest = null;
                sheet.OnPostCompleted(2, 0, Array.Empty<string>(), Array.Empty<byte>());
                send.EmitSignal(BaseButton.SignalName.Pressed);
                Check(ButtonByText(sheet, "Go Online & Send").Visible && !UserSettings.Instance.OnlineEnabled && MessageEdit(sheet).Text == "hello & thanks",
                    "feedback drawer " + tag + ": with Online features off it keeps the text and offers Go Online & Send");
                // The online setting and a recording hook are put back before the success
                // completion, so any later send in this pass is recorded rather than posted.
                UserSettings.Instance.SetOnlineEnabled(onlineBefore);
                FeedbackScreen.SendForTest = body => RecordRetryPost(posted, body);

                // A success completion with result 0, HTTP 200 and the JSON body {"num":7}. The
                // sheet reads num from it and the label must read "Thanks! Posted as #7.".
                sheet.OnPostCompleted(0, 200, Array.Empty<string>(), System.Text.Encoding.UTF8.GetBytes("{\"num\":7}"));
                Check(sheet.SendText == "Sent" && !sheet.SendReady && ButtonByText(sheet, "See It On The Board").Visible
                      && sheet.FindChildren("*", "Label", true, false).OfType<Label>().Any(l => l.Visible && l.Text == "Thanks! Posted as #7."),
                    "feedback drawer " + tag + ": a posted message reads Sent, shows its number and the board button");
                await EscapeClose(sheet);
                // After a post the drawer must be gone and must leave no draft behind.
                Check(!IsInstanceValid(sheet) && !FeedbackScreen.HasDraft, "feedback drawer " + tag + ": closing after a send leaves no draft");

                sheet = ReopenFeedback(home);
                Check(MessageEdit(sheet).Text == "" && NameEdit(sheet).Text == "", "feedback drawer " + tag + ": a form opened after a send starts empty");

                var message = MessageEdit(sheet);
                // The global-with-canvas transform applied to half the field's size gives the
                // field's center in canvas coordinates, which is where the press lands.
                Vector2 fieldCenter = message.GetGlobalTransformWithCanvas() * (message.Size / 2f);
                // Press, move 40 px then 400 px down, and release, all starting inside the message
                // field. A pull that long on the sheet would move it, so an Offset of 0 with no
                // animation shows the drag was left to the field.
                sheet._Input(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = fieldCenter });
                sheet._Input(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left, Position = fieldCenter + new Vector2(0f, 40f) });
                sheet._Input(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left, Position = fieldCenter + new Vector2(0f, 400f) });
                sheet._Input(new InputEventMouseButton { Pressed = false, ButtonIndex = MouseButton.Left, Position = fieldCenter + new Vector2(0f, 400f) });
                Check(sheet.Offset == 0f && !sheet.IsAnimating, "feedback drawer " + tag + ": a drag that starts on the message field does not pull the sheet down");

                // A point 80 px below the top of the sheet rect, used as a grab on the sheet
                // itself for comparison with the field drag.
                var grab = new Vector2(360f, sheet.SheetRect.Position.Y + 80f);
                sheet._Input(new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left, Position = grab });
                sheet._Input(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left, Position = grab + new Vector2(0f, 40f) });
                sheet._Input(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left, Position = grab + new Vector2(0f, 90f) });
                Check(sheet.Offset > 0f, "feedback drawer " + tag + ": a drag that starts on the sheet still pulls it down");
                // Released after a 90 px pull; the check below expects this to count as short, so
                // the sheet settles back to Offset 0 instead of closing.
                sheet._Input(new InputEventMouseButton { Pressed = false, ButtonIndex = MouseButton.Left, Position = grab + new Vector2(0f, 90f) });
                PumpDrawer(sheet, 0.016);
                Check(!sheet.IsQueuedForDeletion() && sheet.Offset == 0f, "feedback drawer " + tag + ": a short pull springs back");

                // All three parts of the draft (message, name and kind) are set to values other
                // than the defaults, so the reopen check proves each one was kept.
                MessageEdit(sheet).Text = "keep me";
                NameEdit(sheet).Text = "Bo";
                ButtonByText(sheet, "Other").EmitSignal(BaseButton.SignalName.Pressed);
                await SwipeDownClose(sheet);
                Check(!IsInstanceValid(sheet) && FeedbackScreen.HasDraft, "feedback drawer " + tag + ": a swipe down closes it and keeps the draft");
                sheet = ReopenFeedback(home);
                Check(MessageEdit(sheet).Text == "keep me" && NameEdit(sheet).Text == "Bo" && sheet.Kind == "Other",
                    "feedback drawer " + tag + ": reopened, the message, name and kind are back");
                await TapOutsideClose(sheet);
                sheet = ReopenFeedback(home);
                Check(!sheet.IsQueuedForDeletion() && MessageEdit(sheet).Text == "keep me", "feedback drawer " + tag + ": a tap outside keeps it too");
                // The text is edited after the reopen, so the check proves Escape saves the latest
                // text rather than the copy kept by the earlier swipe.
                MessageEdit(sheet).Text = "keep me, edited";
                await EscapeClose(sheet);
                sheet = ReopenFeedback(home);
                Check(MessageEdit(sheet).Text == "keep me, edited", "feedback drawer " + tag + ": Escape keeps the latest text");
                await EscapeClose(sheet);

                ClearOtherDrawers(home);
                // A reply is built directly with ReplyTo rather than through Open, and the test
                // expects it to prefill "Re: Hello" and the Other kind.
                var reply = new FeedbackScreen { ReplyTo = "Hello" };
                home.AddChild(reply);
                PumpDrawer(reply, 0.016);
                Check(MessageEdit(reply).Text.StartsWith("Re: Hello") && reply.Kind == "Other", "feedback drawer " + tag + ": a reply starts with its own text");
                await EscapeClose(reply);
                sheet = ReopenFeedback(home);
                // Closing the reply without edits must leave the saved plain draft as it was.
                Check(MessageEdit(sheet).Text == "keep me, edited", "feedback drawer " + tag + ": closing an untouched reply leaves the plain draft alone");

                // Emptying both fields before closing must drop the draft entirely rather than
                // save an empty one.
                MessageEdit(sheet).Text = "";
                NameEdit(sheet).Text = "";
                await EscapeClose(sheet);
                Check(!FeedbackScreen.HasDraft, "feedback drawer " + tag + ": emptied fields keep no draft");
                sheet = ReopenFeedback(home);
                Check(MessageEdit(sheet).Text == "" && NameEdit(sheet).Text == "", "feedback drawer " + tag + ": and the form opens empty");
                await EscapeClose(sheet);

                // With ReducedMotion on, Open must place the sheet at rest at once, and Escape
                // must queue it for deletion in the same call.
                MotionSettings.ReducedMotion = true;
                ClearOtherDrawers(home);
                sheet = FeedbackScreen.Open(home);
                Check(!sheet.IsAnimating && sheet.Offset == 0f, "feedback drawer " + tag + ": ReducedMotion opens at once, no slide");
                sheet._UnhandledKeyInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
                Check(sheet.IsQueuedForDeletion(), "feedback drawer " + tag + ": ReducedMotion closes at once");
                // One frame lets the queued deletion run before ReducedMotion is switched off.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                MotionSettings.ReducedMotion = false;
                // Settings is opened again at the end of each pass, before the next pass or the
                // hotkey check.
                SettingsPanel.Toggle(home, true);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // Runs after both color passes, on the same home screen.
            await CheckFeedbackHotkey(home);
        }
        finally
        {
            // Runs even when a check throws, so no later test inherits the hook, the draft, online
            // settings, motion settings or palette set here.
            FeedbackScreen.SendForTest = null;
            FeedbackScreen.ClearDraftForTest();
            UserSettings.Instance.SetOnlineEnabled(onlineBefore);
            MotionSettings.ReducedMotion = reducedBefore;
            RouteStyle.ApplyPalette(darkBefore);
            host.QueueFree();
            home.QueueFree();
            // One frame so the queued frees of host and home go through before the next check
            // starts.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    // ---- feedback drawer helpers ----

    /// <summary>Records what Send would post and reports the request as started.</summary>
    private static FeedbackPost.StartResult RecordPost(List<string> posted, string body)
    {
        // Keeps only the body; nothing is sent.
        posted.Add(body);
        return FeedbackPost.StartResult.Sent;
    }

    /// <summary>The recorder for the sends after a retry: the same record, the same start.</summary>
    private static FeedbackPost.StartResult RecordRetryPost(List<string> posted, string body) => RecordPost(posted, body);

    /// <summary>The first button under <paramref name="root"/> that reads <paramref name="text"/>.</summary>
    private static Button ButtonByText(Node root, string text) =>
        root.FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text == text);

    /// <summary>
    /// Single throws unless there is exactly one LineEdit under the sheet; the form check near the
    /// top confirms the name field is the only one.
    /// </summary>
    private static LineEdit NameEdit(FeedbackScreen sheet) =>
        sheet.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().Single();

    /// <summary>
    /// Likewise, the message field is expected to be the only TextEdit under the sheet.
    /// </summary>
    private static TextEdit MessageEdit(FeedbackScreen sheet) =>
        sheet.FindChildren("*", "TextEdit", true, false).OfType<TextEdit>().Single();

    /// <summary>The feedback drawers open on <paramref name="host"/>.</summary>
    private static FeedbackScreen[] FeedbackDrawers(Node host) =>
        host.GetChildren().OfType<FeedbackScreen>().Where(d => !d.IsQueuedForDeletion()).ToArray();

    /// <summary>Opens the form again on <paramref name="home"/> and lets it settle.</summary>
    private static FeedbackScreen ReopenFeedback(Node home)
    {
        // Open returns null when refused; in that case nothing is stepped and null is returned to
        // the caller.
        var sheet = FeedbackScreen.Open(home);
        if (sheet != null) PumpDrawer(sheet, 0.016);
        return sheet;
    }

    /// <summary>An F5 key press; <paramref name="echo"/> makes it the repeat of a held key.</summary>
    private static InputEventKey F5Press(bool echo) =>
        new() { Keycode = Key.F5, PhysicalKeycode = Key.F5, Pressed = true, Echo = echo };

    /// <summary>
    /// Checks the F5 path both through AudioManager's input handler on the scene host and through
    /// the direct OpenFeedbackFromHotkey call on home.
    /// </summary>
    private async Task CheckFeedbackHotkey(Node home)
    {
        ClearOtherDrawers(home);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The hotkeys list must carry a row pairing "Send feedback" with "F5".
        Check(HotkeysSheet.Rows.Any(r => r.Label == "Send feedback" && r.Keys == "F5"),
            "feedback hotkey: the Hotkeys sheet lists F5 - Send feedback");

        // F5 opens on the host that HotkeysSheet.DefaultHost picks for the current scene, so the
        // counts below look there, cleared first so they start at zero.
        Node sceneHost = HotkeysSheet.DefaultHost(GetTree().CurrentScene);
        ClearOtherDrawers(sceneHost);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // An echo, the repeat of a held key, must be ignored; only a fresh press opens the drawer.
        AudioManager.Instance._UnhandledInput(F5Press(true));
        Check(FeedbackDrawers(sceneHost).Length == 0, "feedback hotkey: a held-key echo opens nothing");
        AudioManager.Instance._UnhandledInput(F5Press(false));
        Check(FeedbackDrawers(sceneHost).Length == 1, "feedback hotkey: F5 opens the feedback drawer on the current scene");
        AudioManager.Instance._UnhandledInput(F5Press(false));
        Check(FeedbackDrawers(sceneHost).Length == 1, "feedback hotkey: a second F5 while it is open opens no second drawer");
        // FeedbackDrawers skips nodes queued for deletion, so the next count starts from zero once
        // these are queued.
        foreach (var open in FeedbackDrawers(sceneHost))
            open.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // Called twice in a row; the first returns the new drawer and the second returns null
        // because one is already open on home.
        var first = AudioManager.OpenFeedbackFromHotkey(home);
        var second = AudioManager.OpenFeedbackFromHotkey(home);
        Check(first != null && second == null && FeedbackDrawers(home).Length == 1,
            "feedback hotkey: one drawer on the host, the second press is refused");
        first?.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // A focused LineEdit stands for the player typing; while it has focus the hotkey must not
        // open anything or steal focus.
        var field = new LineEdit { Name = "HotkeyTypingField" };
        home.AddChild(field);
        field.GrabFocus();
        var whileTyping = AudioManager.OpenFeedbackFromHotkey(home);
        Check(field.HasFocus() && whileTyping == null && FeedbackDrawers(home).Length == 0,
            "feedback hotkey: F5 while a text field has focus opens nothing");
        // Only frees the drawer if one was opened against the rule, so it does not leak into later
        // checks.
        whileTyping?.QueueFree();
        field.QueueFree();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Runs the flag checks in a fixed order, awaiting the async ones so each finishes before the
    /// next one starts.
    /// </summary>
    private async Task CheckFlagAvatars()
    {
        CheckFlagCatalog();
        CheckFlagOwnership();
        await CheckFlagBuyInEditProfile();
        CheckFlagPackIap();
        await CheckFlagShopRows();
        await CheckFlagArtDrawing();
        await CheckFlagMotionInEditProfile();
    }
}
