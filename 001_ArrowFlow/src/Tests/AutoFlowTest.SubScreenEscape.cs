/*
 * Runs two checks inside the Godot scene tree and records each result through Check.
 * CheckPrivacyText splits one policy string at its terms heading, then matches its bold headings
 * and key phrases against the HTML pages and server template read from the project folder.
 * CheckSettingsSubScreenEscape builds the home screen and opens Settings. It then layers each
 * sub-screen over Settings, sends Escape, and checks that only the sub-screen closes while the
 * shared SceneTransition wordmark stays hidden. Waits on ProcessFrame let ready callbacks run and
 * queued frees take effect between steps.
 */
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using System.Text.RegularExpressions;

namespace ArrowFlow.Tests
{
	public partial class AutoFlowTest : Node
	{
		private void CheckPrivacyText()
		{
			// Privacy sections come first and terms sections after, in one string; headings use
			// BBCode bold tags, which the regex below turns into the section list, and paragraphs
			// are separated by CRLF pairs.
			string text = "[b]Privacy Policy[/b]\r\n\r\nLast updated: 6 October 2026. gartaVan collects only what it needs to run the game. There are no ads, no tracking and no third-party analytics.\r\n\r\n[b]What we collect[/b]\r\n\r\n• A random device identifier the app creates on first launch. It signs you in to our game server. It is not your Apple ID or a hardware identifier.\r\n• Your username. The app picks one for you and you can change it in your profile. It is shown publicly on league boards, so please don't use your real name.\r\n• Gameplay data: the levels you play (including the moves and times our server uses to check a clear), stars, scores, league standing, streak, and your coins, hearts and items. It is stored on our server so rewards and league places are fair.\r\n• App activity: when the app last signed in to our server, so a username that has not been used for a while can be released for someone else.\r\n• Your country, estimated from the connection when you sign in. Only the country is kept, never the IP address. It is shown on your public profile, except for players in the EU, EEA, UK or Switzerland, where it stays hidden unless you choose to show it. Country estimates use IP Geolocation by DB-IP (db-ip.com), licensed under CC BY 4.0.\r\n• Purchase records, if you make an in-app purchase: which item you bought and Apple's transaction ID, so it can be delivered and restored. Payment is handled by Apple; we never see your card or payment details.\r\n• Feedback you choose to send: Settings > Feedback posts your message to the public feedback board on our website, where anyone can read it. With it we privately keep the name you type (optional), your username, and some game details (app version, platform, level, stars, coins, mode, league), used only to improve the game.\r\n• Voice clips, only if you turn them on (see Voice clips below): the short clips you record and send to other players.\r\n• Crash reports, only if you choose to send one or to send them automatically (see Crash reports below): technical details about an error, with no name, username or account in it.\r\n• Our server's logs may briefly record the IP address the app connects from, for security and troubleshooting.\r\n\r\n[b]What we don't do[/b]\r\n\r\nWe don't sell or share your data, show ads, track you across other apps or websites, or use third-party analytics or advertising tools. Your data is used only to run gartaVan.\r\n\r\n[b]Online features[/b]\r\n\r\nYou can turn Online features off in Settings. The app then makes no network connections, and the parts that need our server (Hardcore, leagues, coins and the shop) pause.\r\n\r\n[b]Voice clips[/b]\r\n\r\nVoice clips are off until you turn on the Voice clips switch in your profile. With it on, you can hold to talk and send a clip of up to 5 seconds to your opponent in an Arena duel or to a mutual friend. On iPhone the app asks for microphone access only when you turn the switch on, never before, and the microphone is used only while you hold to talk.\r\n\r\nA voice clip is stored on our server, linked to your account and to the player you sent it to, until that player plays it. A clip that is never played is deleted after 24 hours. Once played, it leaves the waiting list, and the server keeps a private copy for 10 minutes only so the listener can report it. A reported clip is kept for 7 days so we can review it, then deleted. You can report any clip you hear and block the player who sent it. Turning your switch off deletes every unplayed clip waiting for you, and blocking a player deletes their waiting clips.\r\n\r\n[b]Crash reports[/b]\r\n\r\nIf the app hits an unexpected error, it saves one small note about it on your device (only the newest is kept). The next time you open the app, and only if Online features are on, it asks whether you want to send it. Nothing is sent unless you tap Send report. Not now deletes the note. If you leave Always send automatically ticked when you tap Send report, later reports are sent at the next launch without asking; you can turn that off any time with Auto-send crash reports in Settings, and the card then asks again.\r\n\r\nA report contains: the error type and message, the top lines of the error trace (file names only, no folders), the app version, the name of your operating system, the window and screen size, the screen you were on, and the level number and mode if you were playing a level. It contains no name, no username, no account or device identifier and no file paths. Tap Details on the card to read the exact text before you send it; after an automatic send, tap Details in the thank-you message to read what was sent.\r\n\r\nA sent report goes to a private list on our website, never to the public feedback board, and is used only to fix bugs. Like any connection, sending it lets our server see the IP address it comes from (see the server logs above). We have no fixed time after which reports are removed; we delete a report on request. Send us the number shown when it was sent (Sent as #...) through the feedback form.\r\n\r\n[b]How long we keep it[/b]\r\n\r\nYour account data is kept while your account exists. Feedback posts stay on the board until we remove them; other messages you send us are kept only as long as needed to answer them. Crash reports are kept until we delete them, and we delete them on request. Our server is backed up every night; the encrypted backups are kept for up to 12 months and are used only to recover from a failure (an account deleted before such a recovery is deleted again). Server logs are rotated automatically, and only the most recent 50 MB per service (five 10 MB files, usually a few days) are kept; the web proxy in front of the server keeps no access log, and its error logs (which can contain IP addresses) follow the server host's standard log rotation.\r\n\r\n[b]Deleting your data[/b]\r\n\r\nSettings > Delete Account erases your account from our server straight away: username, coins, items, scores and league records. The app then starts over as a new player. Uninstalling the app removes what is stored on your device. You can also ask us for deletion through the feedback form.\r\n\r\n[b]Children[/b]\r\n\r\ngartaVan is suitable for all ages and collects nothing beyond what is listed above from anyone.\r\n\r\n[b]Changes to this policy[/b]\r\n\r\nIf this policy changes, this screen and the online copy are updated before the change applies.\r\n\r\n[b]Contact[/b]\r\n\r\nQuestions about your data or this policy: use the feedback form at gartaVan.com/feedback or Settings > Feedback.\r\n\r\n\r\n[b]Terms of Use[/b]\r\n\r\n[b]Acceptance[/b]\r\n\r\nBy playing gartaVan, you agree to these terms. If you don't agree, please don't use the app.\r\n\r\n[b]License[/b]\r\n\r\nYou're granted a personal, non-transferable license to install and play gartaVan for your own entertainment. You may not redistribute, resell, reverse-engineer, or claim the game or its assets as your own.\r\n\r\n[b]Ownership[/b]\r\n\r\ngartaVan, including its design, artwork, and code, is the property of its developer. All rights not expressly granted to you are reserved.\r\n\r\n[b]No warranty[/b]\r\n\r\ngartaVan is provided \"as is,\" without warranty of any kind. We don't guarantee the app will be uninterrupted, error-free, or fit for any particular purpose.\r\n\r\n[b]Limitation of liability[/b]\r\n\r\nTo the fullest extent permitted by law, the developer is not liable for any damages or losses arising from your use of (or inability to use) the app.\r\n\r\n[b]Changes[/b]\r\n\r\nThese terms may be updated from time to time as the app changes. Continuing to use gartaVan after an update means you accept the revised terms.\r\n\r\n[b]Contact[/b]\r\n\r\nQuestions about these terms: use the feedback form at gartaVan.com/feedback or Settings > Feedback.";
			// Ordinal search, so culture rules cannot change the match; the index found marks
			// where the privacy part ends.
			int termsStart = text.IndexOf("[b]Terms of Use[/b]", System.StringComparison.Ordinal);
			// The guard treats both -1 (heading not found) and 0 (heading at the very start) as
			// "no split", so every later privacy check then runs on the whole text, terms
			// included.
			string privacy = termsStart > 0 ? text.Substring(0, termsStart) : text;
			// Runs on the full text, not just the privacy part; the phrases are exact substrings,
			// so the Online features line "no network connections." passes because the banned
			// phrase continues with "of any kind".
			Check(
				!text.Contains("no network connections of any kind") && !text.Contains("no user accounts"),
				"privacy: the text no longer claims no accounts and no network use");
			// Uses the Contains method group, a case-sensitive ordinal match against the privacy
			// part only; "Feedback" is satisfied by "Settings > Feedback" as well as the heading.
			Check(
				new[] { "device identifier", "username", "league", "last signed in", "Apple", "Feedback", "no ads", "Delete Account", FeedbackContact }.All(privacy.Contains),
				"privacy: names the device id, public username, gameplay data, Apple purchases, feedback email, no ads, Delete Account and the contact");
			string page = System.IO.File.ReadAllText(ProjectSettings.GlobalizePath("res://docs/privacy.html"));
			// The lazy .+? stops at the first closing tag, so two headings on one line stay
			// separate; for this text it yields eleven headings, from "Privacy Policy" through
			// "Contact".
			List<string> sections = Regex.Matches(privacy, @"\[b\](.+?)\[/b\]").Select(m => m.Groups[1].Value).ToList();
			// A heading counts as present only as an exact bare h1 or h2 element, so an attribute
			// on the tag or an HTML entity in place of the apostrophe in "What we don't do" makes
			// it missing.
			List<string> missing = sections.Where(h => !page.Contains("<h2>" + h + "</h2>") && !page.Contains("<h1>" + h + "</h1>")).ToList();
			// The count floor of 6 stops an empty regex result from passing by default, since an
			// empty missing list would otherwise pass. The http test rejects any absolute link or
			// remote asset in the page, https included.
			Check(
				sections.Count >= 6 && missing.Count == 0 && page.Contains(FeedbackContact) && !page.Contains("http"),
				"privacy: docs/privacy.html carries every in-app section and the contact, no external assets (missing: " + string.Join(", ", missing) + ")");
			// Each phrase must appear word for word in both the in-app privacy part and the HTML
			// page.
			Check(
				new[] { "backups are kept for up to 12 months", "deleted again", "most recent 50 MB per service", "keeps no access log" }
					.All(s => privacy.Contains(s) && page.Contains(s)),
				"privacy: both copies say how long backups (12 months) and rotated server logs (50 MB per service) are kept, and that the proxy keeps no access log");
			// The heading is checked in each copy's own markup, BBCode bold in the app and an h2
			// element on the page.
			Check(
				privacy.Contains("[b]Crash reports[/b]") && page.Contains("<h2>Crash reports</h2>") &&
				new[] { "Nothing is sent unless you tap Send report", "only if Online features are on", "never to the public feedback board",
					"no username", "no account or device identifier", "we delete a report on request", FeedbackContact }
					.All(s => privacy.Contains(s) && page.Contains(s)),
				"privacy: both copies have a Crash reports section (opt-in, what is in it, no ids, deleted on request)");
			// "voice clip" and "report" are lowercase and case-sensitive, so they are matched by
			// sentences such as "A voice clip is stored" rather than by the heading.
			Check(
				privacy.Contains("[b]Voice clips[/b]") && page.Contains("<h2>Voice clips</h2>") &&
				new[] { "voice clip", "24 hours", "10 minutes", "7 days", "report" }
					.All(s => privacy.Contains(s) && page.Contains(s)),
				"privacy: both copies have a Voice clips section (stored until played or 24 hours, 10-minute report copy, reported clips 7 days)");
			// The in-app text is checked for a literal "Settings > Feedback", while the HTML copy
			// must carry the escaped form "Settings &gt; Feedback". Writing a raw ">" in the page
			// fails here.
			Check(
				new[] { "Voice clips are off until you turn on", "up to 5 seconds", "mutual friend", "Arena duel", "only when you turn the switch on",
					"block the player", "Only the country is kept", "Purchase records", "no account or device identifier" }
					.All(s => privacy.Contains(s) && page.Contains(s)) &&
				!text.Contains("melvalor") && !page.Contains("melvalor") && text.Contains("Settings > Feedback") && page.Contains("Settings &gt; Feedback"),
				"privacy: both copies match the App Privacy label (voice clips, country only, purchases, crash data without ids) and use the feedback form, no melvalor email");
			// The deployed site template is read from the same project tree, so the policy claim
			// about access logs is tied to the shipped config.
			string nginx = System.IO.File.ReadAllText(ProjectSettings.GlobalizePath("res://server/deploy/nginx/arrowflow.conf"));
			// Multiline lets ^ match at every line start, so a commented-out directive is not
			// counted; exactly two live lines are required, and a third block or a missing one
			// both fail.
			Check(
				Regex.Matches(nginx, @"^\s*access_log off;", RegexOptions.Multiline).Count == 2,
				"privacy: the Nginx site template turns the access log off in both server blocks, as the policy says");
			// The support page has its own rules: one feedback link, escaped menu path, no email.
			string support = System.IO.File.ReadAllText(ProjectSettings.GlobalizePath("res://docs/support.html"));
			// Removing the single allowed feedback href before the http search means any other
			// absolute URL on the page fails the check.
			Check(
				support.Contains("href=\"https://gartavan.com/feedback\"") && support.Contains("Settings &gt; Feedback") && support.Contains("Delete Account") &&
				!support.Contains("melvalor") && !support.Contains("mailto:") && !support.Replace("href=\"https://gartavan.com/feedback\"", "").Contains("http"),
				"privacy: docs/support.html points to the feedback form (no email), says how to delete the account, no external assets");
		}
		private async Task CheckSettingsSubScreenEscape()
		{
			// Instantiate<HomeScreen> casts the scene root and throws if the root is not a
			// HomeScreen.
			var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
			AddChild(home);
			// One frame lets the home screen's ready callbacks run before Settings is opened over
			// it.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			// One pressed Escape event is reused for every direct call and for the viewport push
			// below.
			var escape = new InputEventKey { Keycode = Key.Escape, Pressed = true };

			// Escape asked of the sub-screen while Settings is open behind it
			// must close only the sub-screen, and the wordmark the sub-screen
			// lifted must not come back over Settings.
			foreach ((string name, System.Func<Control> make) in new (string, System.Func<Control>)[]
			{
				("Feedback", () => new FeedbackScreen { RestoreWordmarkOnClose = false }),
				("Privacy & Terms", () => new PrivacyTermsScreen { RestoreWordmarkOnClose = false }),
				("Hotkeys", () => new HotkeysSheet()),
			})
			{
				// The wordmark is shown first so that any hiding seen afterwards can only come
				// from the sub-screen.
				SceneTransition.Instance.ShowFixedWordmark();
				// Single() throws on zero or several panels, so a Settings panel left open by the
				// previous case fails loudly.
				SettingsPanel.Toggle(home, true);
				var settings = home.GetChildren().OfType<SettingsPanel>().Single();

				// Feedback and Privacy are told not to restore the wordmark on close, because
				// Settings is still open beneath them.
				var screen = make();
				home.AddChild(screen);
				// A frame passes before the wordmark check, so the sub-screen's ready code has
				// run.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Check(
					!SceneTransition.Instance.FixedWordmarkVisible,
					"settings esc: " + name + " hides the wordmark while open");
				// Calling the handler directly skips viewport routing.
				screen._UnhandledKeyInput(escape);
				// The second press checks that a repeated Escape is absorbed and does not fall
				// through to close Settings as well.
				screen._UnhandledKeyInput(escape);
				// Only BottomDrawer subclasses are pumped; 0.016 is about one frame at 60 fps.
				if (screen is BottomDrawer drawer)
				{
					PumpDrawer(drawer, 0.016);
				}
				// Checked before the next frame, so the screen is still a valid object and only
				// queued for deletion.
				Check(
					screen.IsQueuedForDeletion() && GodotObject.IsInstanceValid(settings) && !settings.IsQueuedForDeletion(),
					"settings esc: Escape closes " + name + " and leaves Settings open behind it");

				// After this frame the queued free has run, so the screen instance is no longer
				// valid.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Check(
					!GodotObject.IsInstanceValid(screen) && !SceneTransition.Instance.FixedWordmarkVisible,
					"settings esc: the wordmark stays hidden behind the still-open Settings after " + name + " closes");

				// Leaves Settings closed to start the next case.
				SettingsPanel.Toggle(home, true);
				// The frame lets the closed Settings panel be freed before the next case opens a
				// new one.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}

			// Feedback is the screen with a focusable control (the message
			// field): Escape raised while it has focus must close Feedback on
			// the first press and still leave Settings in place.
			SceneTransition.Instance.ShowFixedWordmark();
			// A fresh Settings is opened for the focus case, since each loop case closed its own.
			SettingsPanel.Toggle(home, true);
			var settingsPanel = home.GetChildren().OfType<SettingsPanel>().Single();
			var feedback = new FeedbackScreen { RestoreWordmarkOnClose = false };
			home.AddChild(feedback);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// owned: false is needed because nodes built in code have no owner and would be
			// skipped otherwise; First() throws if the screen has no TextEdit.
			var field = feedback.FindChildren("*", nameof(TextEdit), recursive: true, owned: false)
				.OfType<TextEdit>().First();
			field.GrabFocus();
			Check(field.HasFocus(), "settings esc: the Feedback message field takes focus");
			// PushInput goes through the viewport, so the focused TextEdit receives the key before
			// any unhandled-input handler, unlike the direct calls in the loop.
			GetViewport().PushInput(escape);
			// The drawer is pumped first and then a frame is awaited, so its close animation and
			// queued free both finish before the checks.
			PumpDrawer(feedback, 0.016);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(
				!GodotObject.IsInstanceValid(feedback),
				"settings esc: Escape closes Feedback even with the message field focused");
			// Settings must still be valid here; Escape reaching it would close Settings, not just
			// Feedback.
			Check(
				GodotObject.IsInstanceValid(settingsPanel) && !SceneTransition.Instance.FixedWordmarkVisible,
				"settings esc: a focused-field Escape never reaches Settings, so no wordmark is drawn over Feedback");
			// Toggling again closes Settings before the home screen is torn down.
			SettingsPanel.Toggle(home, true);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			// Freeing the home screen also frees its children, including any Settings panel still
			// attached; the last frame lets that finish.
			home.QueueFree();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}
}
