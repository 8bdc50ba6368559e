/*
 * Runs the inbox checks inside the live scene tree. CheckInboxMarkup first tests InboxMarkup's
 * parsing, plain-text and URL rules directly. It then lays out a formatted body with InboxDrawer,
 * opens it in a real drawer, and presses its link button. CheckInboxReadable runs the new-mail
 * sound, preview wrapping, full-text layout and friend-add checks in that order. Each check swaps
 * static test seams (OnlineEconomy.RpcForTest, ShopPanel.OpenUrl, InboxClient.SfxForTest,
 * NetworkService hooks) for local lambdas and restores the saved values in a finally block, so
 * later checks see the normal behavior.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

// Auto end-to-end scenario walk: starts each major path, asserts the expected
// line appears.
namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        /// <summary>
        /// Parse returns one Line per input line, each holding its Spans; the inline cases below
        /// read the spans of line [0] only.
        /// </summary>
        async Task CheckInboxMarkup()
        {
            // The parser: the rule is the star pair, so "2 * 3 * 4" reads as
            // italic.
            IReadOnlyList<InboxMarkup.Span> spans = InboxMarkup.Parse("a **b** c")[0].Spans;
            // Checks the neighbours as well as the middle run, so a parser that bolded the whole
            // line would fail.
            Check(spans.Count == 3 && spans[1].Text == "b" && spans[1].Bold && !spans[1].Italic
                && spans[1].Url == null && !spans[0].Bold && !spans[2].Bold,
                "inbox markup: **bold** makes one bold run between plain ones");
            spans = InboxMarkup.Parse("a *b* c")[0].Spans;
            Check(spans.Count == 3 && spans[1].Text == "b" && spans[1].Italic && !spans[1].Bold,
                "inbox markup: *italic* makes one italic run");
            // The outer bold pair is split into three runs around the italic pair, and the middle
            // run carries both flags.
            spans = InboxMarkup.Parse("**x *y* z**")[0].Spans;
            Check(spans.Count == 3 && spans[1].Text == "y" && spans[1].Bold && spans[1].Italic
                && spans[0].Bold && spans[2].Bold,
                "inbox markup: italic inside bold keeps both");
            spans = InboxMarkup.Parse("see [our site](https://studio.example/news) now")[0].Spans;
            Check(spans.Count == 3 && spans[1].Text == "our site" && spans[1].Url == "https://studio.example/news"
                && spans[0].Url == null && spans[2].Text == " now",
                "inbox markup: [text](https://url) is a link run carrying its url");
            // The fourth line has no space after its dash, so it must stay a normal line with the
            // dash kept in its text.
            IReadOnlyList<InboxMarkup.Line> lines = InboxMarkup.Parse("intro\n- one\n- **two**\n-not a bullet");
            Check(lines.Count == 4 && !lines[0].Bullet && lines[1] is { Bullet: true }
                && Joined(lines[1]) == "one" && lines[2].Bullet && lines[2].Spans[0].Bold
                && !lines[3].Bullet && Joined(lines[3]) == "-not a bullet",
                "inbox markup: lines starting with \"- \" are bullets (the marker is dropped), \"-x\" is not");
            // Each case must be rejected as a link: http, a script scheme, ftp, scheme-relative, a
            // space inside the URL, an empty URL and empty link text.
            foreach (string url in new[] { "[x](http://a.com)", "[x](javascript:alert(1))", "[x](ftp://a.com)",
                "[x](//a.com)", "[x](https://a b.com)", "[x]()", "[](https://a.com)" })
            {
                IReadOnlyList<InboxMarkup.Span> bad = InboxMarkup.Parse(url)[0].Spans;
                // Joining the span texts must give back the exact input, so a rejected link loses
                // no characters.
                Check(bad.All(s => s.Url == null) && string.Concat(bad.Select(s => s.Text)) == url,
                    $"inbox markup: \"{url}\" stays plain text, no link");
            }
            // A mail cannot smuggle styling: brackets are plain text, nothing
            // else — the game draws bold and italic itself, from its own marks.
            const string bbcode = "[b]bold[/b] [url=https://x.com]y[/url] [color=red]z[/color] [img]https://x.com/a.png[/img]";
            // The whole BBCode-like string must come back as a single unstyled span with no URL.
            IReadOnlyList<InboxMarkup.Span> tags = InboxMarkup.Parse(bbcode)[0].Spans;
            Check(tags.Count == 1 && tags[0].Text == bbcode && tags[0].Url == null,
                "inbox markup: BBCode-like brackets are literal text (the game draws runs, it never parses markup)");
            // These inputs have no matching partner for their marker, except the last one.
            foreach (string open in new[] { "**open", "*open", "a ** b", "**", "*", "[open", "[x](https://a.com", "2 * 3 * 4" })
            {
                IReadOnlyList<InboxMarkup.Span> runs = InboxMarkup.Parse(open)[0].Spans;
                // In "2 * 3 * 4" the two stars pair up around " 3 ", so at least one italic run is
                // expected rather than literal text.
                if (open == "2 * 3 * 4")
                    Check(runs.Any(s => s.Italic), "inbox markup: spaced stars still pair as italic (the rule is the star pair)");
                else
                    Check(string.Concat(runs.Select(s => s.Text)) == open && runs.All(s => !s.Bold && !s.Italic && s.Url == null),
                        $"inbox markup: unpaired \"{open}\" stays literal");
            }
            // Plain turns the "- " bullet marker into "•" and drops the bold and link markers. An
            // empty body still yields one line, and "\r\n" splits into exactly two lines.
            Check(InboxMarkup.Plain("**Hi** [site](https://a.com)\n- one") == "Hi site\n• one"
                && InboxMarkup.Parse("").Count == 1 && InboxMarkup.Parse("a\r\nb").Count == 2,
                "inbox markup: Plain drops the markers for the list preview; empty and CRLF bodies are safe");
            Check(!InboxMarkup.IsSafeUrl("https://") && InboxMarkup.IsSafeUrl("https://a.co") && !InboxMarkup.IsSafeUrl("HTTP://a.co"),
                "inbox markup: only https links are safe");

            // Through the drawer: exactly one link button under the open
            // message, and pressing it opens the https URL (OpenUrl seam),
            // never the http one.
            Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
            Action<string> openBefore = ShopPanel.OpenUrl;
            List<string> opened = new();
            // URLs the drawer tries to open are collected into the list instead of being opened.
            ShopPanel.OpenUrl = opened.Add;
            // The body has one https link and one http link, so exactly one link button is
            // expected, and it must be the https one.
            const string body = "Hello **team**, *please* read\n- first point\n- second [link](https://studio.example/news) and [bad](http://evil.example)\n[b]not bold[/b]";
            Control host = new() { Name = "InboxMarkupHost", Size = new Vector2(720f, 1280f) };
            AddChild(host);
            try
            {
                InboxClient.ResetForTest();
                // Stringify is called with an empty indent, sorted keys and full precision off,
                // giving a compact sync payload with one message.
                string syncJson = Json.Stringify(new Dictionary
                {
                    [(Variant)"messages"] = new Array { new Dictionary
                    {
                        [(Variant)"id"] = (Variant)"f", [(Variant)"title"] = (Variant)"Formatted",
                        [(Variant)"body"] = (Variant)body, [(Variant)"created_ms"] = (Variant)InboxNowMs,
                    } },
                }, "", true, false);
                // The fake RPC answers every call at once with the sync payload and returns true
                // only for "inbox_sync".
                OnlineEconomy.RpcForTest = (rpc, _, done) =>
                {
                    done(new NakamaResponse(NakamaFailure.None, syncJson));
                    return rpc == "inbox_sync";
                };
                // The client is also seeded directly, so the drawer has the message without
                // waiting for a sync.
                InboxClient.SetForTest(new[] { new InboxMessage("f", "Formatted", body, InboxNowMs) });
                // The layout is computed once and cached: the very same object
                // comes back, so the draw loop does no markup work.
                InboxDrawer.BodyLayout first = InboxDrawer.BodyLayoutFor(body);
                // Comparing references, not contents, proves the second call returns the cached
                // layout object.
                Check(ReferenceEquals(first, InboxDrawer.BodyLayoutFor(body)),
                    "inbox markup: the body is laid out once, the same layout comes back (no work per draw)");
                // Exactly one piece may carry a URL, because the http link must not become a link
                // piece.
                Check(first.Pieces.Any(p => p.Bold && p.Text.Contains("team"))
                    && first.Pieces.Any(p => p.Italic && p.Text.Contains("please"))
                    && first.Pieces.Count(p => p.Url != null) == 1
                    && first.Pieces.Any(p => p.Text.Contains("[b]not bold[/b]"))
                    && first.Pieces.Any(p => p.Text == "•"),
                    "inbox markup: the layout has the bold and italic runs, one link, the bullets, and the BBCode text untouched");
                // The card holds the whole text: four lines, all of them.
                Check(first.Height >= UiType.Medium.GetHeight(UiType.Body) * 4f - 0.5f
                    && InboxDrawer.BodyHeight(body) == first.Height,
                    "inbox markup: the body is as tall as its lines");
                // One frame is awaited after opening so the drawer's buttons exist before any is
                // pressed.
                InboxDrawer drawer = InboxDrawer.Open(host);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Pressing the first row opens the message; the link button only appears on an
                // open message.
                drawer.ButtonNamed("Msg0").EmitSignal(BaseButton.SignalName.Pressed);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Button link = drawer.ButtonNamed("Link0");
                // A missing "Link1" shows that the http link got no button.
                Check(drawer.OpenId == "f" && link != null && link.Visible && drawer.ButtonNamed("Link1") == null,
                    "inbox markup: an open message has one link button, over the https link only");
                link.EmitSignal(BaseButton.SignalName.Pressed);
                // The list must hold exactly the https URL, once.
                Check(opened.SequenceEqual(new[] { "https://studio.example/news" }),
                    $"inbox markup: tapping the link opens it ({string.Join(",", opened)})");
                // The card grew for the text: the formatted row is taller than
                // a one-line row.
                Check(InboxDrawer.MessageHeight(InboxClient.Messages[0])
                    > InboxDrawer.MessageHeight(new InboxMessage("p", "Formatted", "one line", InboxNowMs))
                    + UiType.Medium.GetHeight(UiType.Body) * 2f,
                    "inbox markup: the card grows with the formatted body");
                // One more frame lets the drawer process before the seams are restored.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            finally
            {
                // Restoring happens in the reverse role of the setup: the URL seam, the RPC seam,
                // then the inbox state.
                ShopPanel.OpenUrl = openBefore;
                OnlineEconomy.RpcForTest = rpcBefore;
                InboxClient.ResetForTest();
                // QueueFree frees the host at the end of the frame, taking the drawer with it as a
                // child.
                host.QueueFree();
            }
        }

        // A body that takes 2 lines skimmed as 1: the preview wraps the first
        // message to two lines, wraps it to the row's own width, the second
        // line is what ellipsizes, and the row grows to carry it.
        static string LongBody() => string.Join(' ', Enumerable.Range(1, 140).Select(i => $"word{i}")) + " end.";

        /// <summary>
        /// Saves every static hook the four sub-checks may change, runs them, and restores the
        /// hooks whatever the outcome.
        /// </summary>
        async Task CheckInboxReadable()
        {
            // Waits one frame before starting so earlier checks have finished processing.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            bool reducedBefore = MotionSettings.ReducedMotion;
            Func<string, string, Action<NakamaResponse>, bool> rpcBefore = OnlineEconomy.RpcForTest;
            Func<string, string, Action<NakamaResponse>, bool> friendBefore = NetworkService.FriendRpcForTest;
            Func<IReadOnlyList<string>, Action<NakamaResponse>, bool> usersBefore = NetworkService.GetUsersForTest;
            // Every user lookup returns false for the whole group of checks.
            NetworkService.GetUsersForTest = (_, _) => false;
            try
            {
                // The sub-checks share InboxClient state; the sound and full-text checks reset it
                // themselves before use.
                CheckInboxNewMailSound();
                await CheckInboxLongPreview();
                await CheckInboxFullTextOpened();
                await CheckInboxFriendAddOpens();
            }
            finally
            {
                OnlineEconomy.RpcForTest = rpcBefore;
                NetworkService.FriendRpcForTest = friendBefore;
                NetworkService.GetUsersForTest = usersBefore;
                MotionSettings.ReducedMotion = reducedBefore;
                // The sound hook is cleared and the inbox reset even though the sound check also
                // clears its hook, so a failure part-way leaves nothing behind.
                InboxClient.SfxForTest = null;
                InboxClient.ResetForTest();
                Friends.Clear();
            }
        }

        /// <summary>
        /// Builds a sync payload with one message per id, created_ms counting up from 100. For
        /// example, ("a","b") gives ids a and b, titles "Ta" and "Tb", body "B", and times 100 and
        /// 101.
        /// </summary>
        static string ListJson(params string[] ids) =>
            "{\"messages\":[" + string.Join(",", ids.Select((id, i) =>
                $"{{\"id\":\"{id}\",\"title\":\"T{id}\",\"body\":\"B\",\"created_ms\":{100 + i}}}")) + "]}";

        // The badge sound: a fresh id in a later poll plays incoming-whisper
        // once no matter how many arrived; messages already read here, and the
        // first load (everything unread), stay silent.
        void CheckInboxNewMailSound()
        {
            // Resetting makes the next apply count as the first load.
            InboxClient.ResetForTest();
            List<string> heard = new();
            InboxClient.SfxForTest = heard.Add;

            // Both messages are unread, but this is the first load, so nothing plays.
            InboxClient.ApplyForTest(ListJson("a", "b"));
            Check(heard.Count == 0, $"inbox new-mail: the first load (old unread) is silent, heard {heard.Count}");

            // Only "c" is new, so one sound plays.
            InboxClient.ApplyForTest(ListJson("a", "b", "c"));
            Check(heard.Count == 1 && heard[0] == "incoming-whisper",
                $"inbox new-mail: a fresh id plays incoming-whisper once, heard [{string.Join(",", heard)}]");

            // The same ids again contain nothing new.
            InboxClient.ApplyForTest(ListJson("a", "b", "c"));
            Check(heard.Count == 1, $"inbox new-mail: the same poll again is silent, heard {heard.Count}");

            // "d" and "e" arrive together but add only one sound, bringing the total to 2.
            InboxClient.ApplyForTest(ListJson("a", "b", "c", "d", "e"));
            Check(heard.Count == 2, $"inbox new-mail: several new messages in one poll play one sound, heard {heard.Count}");

            // "f" is marked read before it ever arrives, so its arrival must not play a sound.
            InboxClient.MarkRead("f");
            InboxClient.ApplyForTest(ListJson("a", "b", "c", "d", "e", "f"));
            Check(heard.Count == 2, "inbox new-mail: a message already read on this device is silent");

            // Disappearing messages don't count as new.
            InboxClient.ApplyForTest(ListJson("a", "b"));
            // The first apply drops c–f from the list, and the second repeats that shorter list;
            // neither may count as new mail.
            InboxClient.ApplyForTest(ListJson("a", "b"));
            Check(heard.Count == 2, "inbox new-mail: messages leaving the list make no sound");
            // The hook is cleared here as well as in the caller's finally.
            InboxClient.SfxForTest = null;
        }

        /// <summary>
        /// Builds a test message titled "Title " plus its id, with a default time of 1000 ms.
        /// </summary>
        static InboxMessage Msg(string id, string body, long ms = 1_000) =>
            new(id, "Title " + id, body, ms);

        // A body that wrapped to more than one line: the preview wraps it to
        // two lines, wraps it to the row's own width, and ellipsizes the
        // second — and the row grows to show it, and the plain one-line row
        // does not.
        Task CheckInboxLongPreview()
        {
            // LongBody has 140 words, enough to need more than two preview lines.
            InboxMessage longMail = Msg("p1", LongBody());
            InboxMessage shortMail = Msg("p2", "Back at noon.");

            // PreviewLines returns one string per shown line, so the array length is the line
            // count.
            string[] lines = InboxDrawer.PreviewLines(longMail);
            Check(lines.Length == 2 && !lines[0].Contains('…') && lines[1].EndsWith('…'),
                $"inbox preview: a long body wraps to 2 lines, the ellipsis only after line 2 ({lines.Length} lines)");
            // Each line's drawn width at PreviewSize is measured against PreviewRoom, allowing 0.5
            // px for rounding.
            float room = InboxDrawer.PreviewRoom(longMail);
            Check(lines.All(l => UiType.Medium.GetStringSize(l, HorizontalAlignment.Left, -1, InboxDrawer.PreviewSize,
                    TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction.Auto, TextServer.Orientation.Horizontal).X <= room + 0.5f),
                "inbox preview: both lines fit the row");
            // The preview size must equal the Heading size and be larger than the Body size.
            Check(InboxDrawer.PreviewSize > UiType.Body && InboxDrawer.PreviewSize == UiType.Heading,
                $"inbox preview: bigger than before ({InboxDrawer.PreviewSize} vs Body {UiType.Body})");
            // 104 px is the plain row height; only the two-line preview may exceed it.
            Check(InboxDrawer.PreviewLines(shortMail).Length == 1
                && InboxDrawer.RowHeightFor(shortMail) == 104f
                && InboxDrawer.RowHeightFor(longMail) > 104f,
                "inbox preview: a short body is one line in the plain row; a 2-line preview grows the row");
            // The check is synchronous but returns a Task so the caller can await it in sequence.
            return Task.CompletedTask;
        }

        // Opening a message shows all the words: every character of every body
        // is laid out, wrapped to the column, and the card is tall enough to
        // hold all of it — a long mail and a friend request.
        async Task CheckInboxFullTextOpened()
        {
            // Reduced motion stays on through the later checks; the caller's finally restores it.
            MotionSettings.ReducedMotion = true;
            InboxClient.ResetForTest();
            // The friend request comes through InboxClient.Parse, so its kind and sender fields go
            // through the real parser; [0] takes the only message.
            InboxMessage request = InboxClient.Parse(
                "{\"messages\":[{\"id\":\"f1\",\"title\":\"Sam added you as a friend\",\"body\":\"Tap to see their card.\"," +
                "\"kind\":\"friend_add\",\"sender_user_id\":\"00000000-0000-4000-8000-000000000a11\"," +
                "\"sender_username\":\"Sam\",\"created_ms\":2000}]}")[0];
            InboxMessage[] messages = new[]
            {
                Msg("L", LongBody()),
                request,
            };
            // The drawer reads this list; RPCs are switched off next, so nothing replaces it from
            // the network.
            InboxClient.SetForTest(messages);
            OnlineEconomy.RpcForTest = null;
            Control host = new() { Name = "InboxReadableHost", Size = new Vector2(720f, 1280f) };
            AddChild(host);
            // The drawer is opened on its own host, and one frame passes before SettleDrawer runs.
            InboxDrawer drawer = InboxDrawer.Open(host);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            SettleDrawer(drawer);

            // "Msg1", not "Msg0", opens the long message; the check below confirms the drawer's
            // row order differs from the array order here.
            drawer.ButtonNamed("Msg1").EmitSignal(BaseButton.SignalName.Pressed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Check(drawer.OpenId == "L", "inbox opened: the long message is open");

            foreach (InboxMessage message in messages)
            {
                // DisplayBody is what the card shows, which may differ from the stored Body, so
                // the layout is checked against it.
                string display = InboxClient.DisplayBody(message);
                // The whole text, laid out in this column: every character of
                // it is a piece, nothing is cut off.
                InboxDrawer.BodyLayout layout = InboxDrawer.BodyLayoutFor(display);
                // Spaces are removed from both sides before comparing, so only the non-space
                // characters must all appear.
                string shown = string.Concat(layout.Pieces.Select(p => p.Text)).Replace(" ", "");
                // The right edge is the largest X + W over all pieces, or 0 with no pieces. It
                // must stay within ListWidth - 80 plus 0.5 px.
                float right = layout.Pieces.Count == 0 ? 0f : layout.Pieces.Max(p => p.X + p.W);
                Check(shown == display.Replace(" ", "") && !shown.Contains('…') && right <= InboxDrawer.ListWidth - 80f + 0.5f,
                    $"inbox opened: {message.Id}: every character is laid out, no ellipsis, inside the column (right edge {right})");
                float line = UiType.Medium.GetHeight(UiType.Body);
                // The line count is derived from the lowest piece. Pieces at Y = 0 and Y = 2·line
                // give 2 + 1 = 3 lines, so the height must be at least three line heights.
                Check(layout.Height >= line * (layout.Pieces.Max(p => p.Y) / line + 1f) - 0.5f
                    && InboxDrawer.MessageHeight(message) >= layout.Height,
                    $"inbox opened: {message.Id}: the message card is tall enough for {layout.Height} px of text");
            }
            // The scroll content must match the open long message's card height and be taller than
            // its bare body text.
            Check(Mathf.IsEqualApprox(drawer.ContentHeightForTest, InboxDrawer.MessageHeight(messages[0]))
                && drawer.ContentHeightForTest > InboxDrawer.BodyHeight(messages[0].Body),
                $"inbox opened: the scrolling content ({drawer.ContentHeightForTest}) holds the whole text ({InboxDrawer.BodyHeight(messages[0].Body)})");
            // The drawer and host are freed, and one frame is awaited so they are gone before the
            // next check.
            drawer.QueueFree();
            host.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Looks only at the host's direct, non-internal children for a PlayerCardSheet.
        /// </summary>
        static bool HasCardOpen(Node host) => host.GetChildren(false).OfType<PlayerCardSheet>().Any();
    }
}
