using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
	/// <summary>
	/// The Player Card V2 tests: /player_card speaks its own language – coins_lifetime, best_streak,
	/// best_tier/best_rank, joined_at, the equipped trio, and the you/them h2h pair. Whatever a card doesn't
	/// carry reads 0 (the web rolls out first). For a stranger the card offers Duel and + Add Friend, and a
	/// remind flips to "Reminder sent".
	/// </summary>
	public partial class AutoFlowTest
	{
		private async Task CheckPlayerCardV2()
		{
			// Waits one frame so the host tree has finished its current process step before any
			// sheet is added to it.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// The motion setting, the URL opener and the friend RPC hook are process-wide statics;
			// they are saved here and put back in the finally block so later tests see them as
			// they were.
			bool reducedBefore = MotionSettings.ReducedMotion;
			Action<string> openUrlBefore = ShopPanel.OpenUrl;
			_friendCalls.Clear();
			// Every friend RPC is captured instead of sent, with its completion callback kept so a
			// test can answer it later, fail it, or never answer it. Returning true tells the
			// sheet the send went out.
			NetworkService.FriendRpcForTest = (rpc, payload, done) =>
				{
					_friendCalls.Add((rpc, payload, done));
					return true;
				};
			Friends.Clear();
			// A fixed 720x1280 host gives the layout checks below a known canvas; the pixel
			// figures they test depend on this size.
			var host = new Control { Name = "CardV2Host", Size = new Vector2(720, 1280) };
			AddChild(host);
			try
			{
				// Animations stay on so the layout and state checks run against the normal motion
				// path, not the reduced one.
				MotionSettings.ReducedMotion = false;
				CheckPlayerCardV2Parse();
				await CheckPlayerCardV2States(host);
				await CheckPlayerCardV2Remind(host);
				await CheckPlayerCardV2BlockReport(host);
				await CheckPlayerCardV2Name(host);
				await CheckPlayerCardV2ButtonWidths(host);
				await CheckPlayerCardV2WebAndTip(host);
				await CheckPlayerCardV2Offline(host);
				await CheckPlayerCardV2Inbox(host);
				await CheckPlayerCardV2Flip(host);
				await CheckPlayerCardV2Perf(host);
				await CheckPlayerCardPolish(host);
			}
			finally
			{
				// Cleanup runs even when a step throws, so a failed check cannot leave the RPC
				// hook, the URL opener or the friend list pointing at test state.
				NetworkService.FriendRpcForTest = null;
				ShopPanel.OpenUrl = openUrlBefore;
				Friends.Clear();
				InboxClient.ResetForTest();
				MotionSettings.ReducedMotion = reducedBefore;
				host.QueueFree();
				// Two frames let the queued frees finish before the caller goes on.
				await WaitFrames(2);
			}
		}

		/// <summary>OpenV2, then answer the open's own player_card read with the supplied row (or leave it failed).</summary>
		private async Task<PlayerCardSheet> OpenV2(Control host, string json, string name = "Pounder", string country = null)
		{
			_friendCalls.Clear();
			var sheet = PlayerCardSheet.Open(host, new PlayerCardSeed(PounderId, name, 0, 0, country));
			await WaitFrames(1); // one idle frame lands the card request
			// Only the first captured call is answered, and only when it is the card read. A null
			// json leaves the read unanswered, so the sheet keeps whatever the seed gave it.
			if (json != null && _friendCalls.Count > 0 && _friendCalls[0].Rpc == "player_card")
				_friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, json));
			// Clearing here means index 0 in each test is the first send caused by that test's own
			// tap, never the open's card read.
			_friendCalls.Clear(); // the test drives every send itself
			return sheet;
		}

		private async Task CloseV2(PlayerCardSheet sheet)
		{
			// Some tests may already have freed the sheet, so the validity check avoids a second
			// free.
			if (GodotObject.IsInstanceValid(sheet))
				sheet.QueueFree();
			await WaitFrames(1);
		}

		/// <summary>The v2 card row parses every new field, with 0 for whatever the web hasn't rolled out yet.</summary>
		private void CheckPlayerCardV2Parse()
		{
			// Argument order of V2Json as used throughout: name, added, they-added, self, blocked,
			// can_bump, h2h wins, h2h losses, founder, founder number, country, streak.
			PlayerCard card = PlayerCard.Parse(V2Json("Pounder", true, true, false, false, true, 3, 1, true, 12, "US", 14));
			Check(card != null && card.Founder && card.FounderNo == 12 && card.CoinsWeek == 1240
				&& card.CoinsLifetime == 18930 && card.CoinsSpentWeek == 300 && card.CoinsSpentLifetime == 4200
				&& card.Streak == 14 && card.BestStreak == 21 && card.BestTier == "silver" && card.BestRank == 2
				&& card.JoinedAt > 0 && card.EquippedFrame == "orbit" && card.EquippedSkin == "" && card.EquippedTrail == "ember"
				&& card.TheyAddedMe && card.H2hWins == 3 && card.H2hLosses == 1 && !card.Blocked && card.CanBump
				&& card.IsMutual && card.PlaytimeS == 151259,
				$"card v2: every new field parses ({card})");

			// a web that hasn't shipped the new columns yet: the row reads its zero values
			PlayerCard bare = PlayerCard.Parse("{\"user_id\":\"x\",\"equipped\":\"nope\",\"h2h\":[1,2],\"coins_week\":-5}");
			// The bare row carries wrong types on purpose: a string for "equipped", an array for
			// "h2h" and a negative coins_week. Each must fall back to its zero value rather than
			// throw.
			Check(bare != null && !bare.Founder && bare.CoinsWeek == 0 && bare.CoinsSpentWeek == 0 && bare.CoinsSpentLifetime == 0
				&& bare.BestStreak == 0 && bare.BestTier == "" && bare.BestRank == 0 && bare.EquippedFrame == ""
				&& bare.EquippedTrail == "" && bare.H2hWins == 0 && !bare.TheyAddedMe && !bare.IsMutual,
				"card v2: a card with missing or odd new fields reads their zero values");

			// block and report bodies are JSON
			Check(Friends.BlockPayload("a", true) == "{\"user_id\":\"a\",\"block\":true}"
				&& Friends.ReportPayload("a", "  bad \"x\"  ", "name") == "{\"user_id\":\"a\",\"reason\":\"bad \\u0022x\\u0022\",\"context\":\"name\"}"
				&& Friends.ReportPayload("a", new string('r', 600), "name").Length < 600,
				"card v2: block and report payloads are JSON, the reason trimmed, escaped and cut to 500");
			// Worked example: 151259 s ÷ 3600 is about 42.0, so "42 h". 1500 s is exactly 25 min.
			// A joined time of 0 drops the "since" part.
			Check(PlayerCardBody.PlayedLineText(151259, SepJoined) == "Played 42 h · since Sep 2026"
				&& PlayerCardBody.PlayedLineText(1500, 0) == "Played 25 min"
				&& PlayerCardBody.Thousands(18930) == "18,930",
				"card v2: the played line and thousands (" + PlayerCardBody.PlayedLineText(151259, SepJoined) + ")");
			// the pinned button row's states: Add | + Add Friend, + Add Back, ✓ Added, ✓ Friends, Blocked, self → none
			Check(PlayerCardSheet.ActionFor(false, false, false, false) == PlayerCardAction.Add
				&& PlayerCardSheet.ActionFor(false, false, false, true) == PlayerCardAction.AddBack
				&& PlayerCardSheet.ActionFor(false, false, true, false) == PlayerCardAction.Added
				&& PlayerCardSheet.ActionFor(false, false, true, true) == PlayerCardAction.Friends
				&& PlayerCardSheet.ActionFor(false, true, true, true) == PlayerCardAction.Blocked
				&& PlayerCardSheet.ActionFor(true, false, false, false) == PlayerCardAction.None,
				"card v2: the right button follows stranger / add back / added / friends / blocked / self");
		}

		/// <summary>A stranger, a requester, a friend, a mutual, a self-card and a blocked one: the right button, the named tiles, the muted bars.</summary>
		private async Task CheckPlayerCardV2States(Control host)
		{
			// a stranger with founder + streak: the chip reads without a number, the frame/trail read (no skin = the default)
			PlayerCardSheet stranger = await OpenV2(host, V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14));
			PlayerCardBody front = stranger.Body;
			// With 0 wins and 0 losses there is no h2h bar at all, and its rect has zero width
			// rather than a hidden bar of full size.
			Check(front.FounderText == "FOUNDER" && !front.FriendsChip && !stranger.ShowsH2h && front.H2hRect.Size.X == 0,
				$"card v2 stranger: founder chip without a number, no friends chip, no h2h bar at 0/0 (founder \"{front.FounderText}\")");
			Check(stranger.CtaLabel == "+ Add Friend" && stranger.FriendButton.Visible && stranger.DuelButton.Visible
				&& stranger.MenuButton.Visible && !stranger.ShowsHint && !stranger.ShowsRemind && stranger.ButtonsReady,
				"card v2 stranger: Duel | + Add Friend, the \"···\" menu, no add-back line");
			// The tiles are read by index: 0 is best streak, 1 is best tier with rank, 2 is
			// streak, 3 is coins this week, 4 is coins spent this week. Moving a tile shifts every
			// index in these checks.
			Check(front.TileValues[0] == "21" && front.TileValues[1] == "Bronze #3" && front.TileValues[2] == "14"
				&& front.TileValues[3] == "1,240" && front.TileValues[4] == "300",
				$"card v2 stranger: the tiles ({string.Join(" | ", front.TileValues)})");
			Check(front.FrameName == AvatarFrames.Name(AvatarFrames.FromKey("orbit")) && front.SkinName == ArrowSkin.Default.Name
				&& front.TrailName == "Ember" && front.PlayedText == "Played 42 h · since Sep 2026",
				$"card v2 stranger: equipped names (\"\" = the default) and the played line ({front.FrameName} / {front.SkinName} / {front.TrailName})");
			Check(stranger.Flame.StreakActive && stranger.AvatarLayer.Online, "card v2 stranger: the streak flame burns, the online dot shows");
			// the block sits under the top band, the buttons pinned at the bottom
			Check(stranger.DuelButton.Position.Y + stranger.DuelButton.Size.Y <= front.Size.Y - 36 + 1
				&& front.AvatarRect.Position.Y > front.MenuRect.End.Y && front.PlayedRect.End.Y < front.RightRect.Position.Y,
				$"card v2 stranger: the block sits between the top band and the pinned buttons (avatar {front.AvatarRect}, played {front.PlayedRect}, buttons {front.RightRect})");

			// + Add Friend: one send; the pills read "✓ Added" + the add-back line, no Remind yet (24 h to wait)
			_friendCalls.Clear();
			// Pressing the button flips the label at once, before the send is answered. The label
			// and hint checks below rely on that.
			stranger.FriendButton.EmitSignal(Button.SignalName.Pressed);
			Check(_friendCalls.Count == 1 && _friendCalls[0].Rpc == "friend_add"
				&& stranger.CtaLabel == "✓ Added" && stranger.ShowsHint && stranger.Body.HintShown == PlayerCardSheet.AddBackHint("Pounder")
				&& !stranger.ShowsRemind,
				"card v2 stranger: + Add Friend → \"✓ Added\" with the add-back line (no Remind before 24 h)");
			// The captured send is answered so the sheet does not hold a pending callback when it
			// is freed.
			_friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"is_friend\":true,\"count\":1}"));
			stranger.QueueRedraw();
			await WaitFrames(1);
			await CloseV2(stranger);

			// "FOUNDER #12" is the real number; no chip when the row carries no founder flag
			PlayerCardSheet numbered = await OpenV2(host, V2Json("Pounder", false, false, false, false, false, 0, 0, true, 12, "US", 14));
			PlayerCardSheet noFounder = await OpenV2(host, V2Json("Pounder", false, false, false, false, false, 0, 0, false, 0, "US", 14));
			Check(numbered.Body.FounderText == "FOUNDER #12" && noFounder.Body.FounderText == null,
				"card v2: \"FOUNDER #12\" with a number, no chip without the badge");
			await CloseV2(numbered);
			await CloseV2(noFounder);

			// I added them: "✓ Added", You 3 – 1 Them
			PlayerCardSheet v2 = await OpenV2(host, V2Json("Pounder", true, false, false, false, false, 3, 1, true, 0, "US", 14));
			Check(v2.CtaLabel == "✓ Added" && !v2.Body.FriendsChip && v2.ShowsH2h && v2.Body.H2hRect.Size.X > 0
				&& v2.Body.H2hWins == 3 && v2.Body.H2hLosses == 1,
				"card v2 added: \"✓ Added\", no friends chip yet, the You 3 – 1 Them bar shows");
			await CloseV2(v2);

			// mutual: "✓ FRIENDS", the chip lights, the button goes quiet enabled
			PlayerCardSheet mutual = await OpenV2(host, V2Json("Pounder", true, true, false, false, false, 0, 0, true, 0, "US", 14));
			Check(mutual.CtaLabel == "✓ Friends" && mutual.Body.FriendsChip && !mutual.ShowsHint && !mutual.ShowsRemind,
				"card v2 mutual: \"✓ FRIENDS\" chip and a quiet \"✓ Friends\" button");
			await CloseV2(mutual);

			// they added me first: "+ Add Back" → one send, ✓ Friends straight away (the optimistic rule)
			PlayerCardSheet requester = await OpenV2(host, V2Json("Pounder", false, true, false, false, false, 0, 0, true, 0, "US", 14));
			Check(requester.CtaLabel == "+ Add Back" && !requester.Body.FriendsChip,
				"card v2: they added me first → \"+ Add Back\"");
			_friendCalls.Clear();
			requester.FriendButton.EmitSignal(Button.SignalName.Pressed);
			Check(_friendCalls.Count == 1 && _friendCalls[0].Rpc == "friend_add"
				&& requester.CtaLabel == "✓ Friends" && requester.Body.FriendsChip,
				"card v2: + Add Back makes it mutual at once");
			_friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"is_friend\":true,\"count\":1}"));
			await CloseV2(requester);

			// a self-card: no Add, no Duel, no "···" – and Edit profile stays
			PlayerCardSheet noHandCheck = await OpenV2(host, V2Json("Pounder", false, false, true, false, false, 0, 0, true, 0, "US", 14));
			// Self-card is the third flag. It removes Add, Duel and the menu, and gives Duel a
			// zero-width rect.
			Check(noHandCheck.RightAction == PlayerCardAction.None && !noHandCheck.FriendButton.Visible && !noHandCheck.DuelButton.Visible && !noHandCheck.MenuButton.Visible
				&& noHandCheck.Body.DuelRect.Size.X == 0, "card v2 self: no Add/Duel, no \"···\"");
			Check(noHandCheck.ShowsEdit && noHandCheck.EditButton.Visible && noHandCheck.Body.RightRect.Size.X > 0,
				"card v2 self: one quiet Edit profile button (self-card, 0.13.2)");
			await CloseV2(noHandCheck);

			// blocked: "Blocked", the "···" offers Unblock
			PlayerCardSheet blocked = await OpenV2(host, V2Json("Pounder", false, false, false, true, false, 1, 0, true, 0, "US", 14));
			Check(blocked.CtaLabel == "Blocked" && !blocked.FriendButton.Visible && !blocked.DuelButton.Visible
				&& blocked.Body.RightRect.Size.X > 0, "card v2 blocked: \"Blocked\" instead of Add and Duel");
			// The menu opens as the sheet's overlay. A blocked card must offer only Unblock, never
			// Block.
			blocked.MenuButton.EmitSignal(Button.SignalName.Pressed);
			PlayerCardMenu sheetMenu = blocked.Overlay as PlayerCardMenu;
			Check(sheetMenu != null && sheetMenu.Labels.Contains("Unblock") && !sheetMenu.Labels.Contains("Block"),
				"card v2 blocked: the menu offers Unblock (" + string.Join(", ", sheetMenu?.Labels ?? new List<string>()) + ")");
			await CloseV2(blocked);
		}

		/// <summary>"Remind them" waits for can_bump, sends friend_bump with the user id and reads "Reminder sent" at once; a failed send brings the button back.</summary>
		private async Task CheckPlayerCardV2Remind(Control host)
		{
			// no can_bump: no remind
			PlayerCardSheet fresh = await OpenV2(host, V2Json("Pounder", true, false, false, false, false, 0, 0, true, 0, "US", 14));
			Check(!fresh.ShowsRemind && !fresh.RemindButton.Visible, "card v2 remind: hidden without can_bump");
			await CloseV2(fresh);

			// can_bump is the fifth flag. Only with it set does Remind appear; the row before this
			// one leaves it off.
			PlayerCardSheet waiting = await OpenV2(host, V2Json("Pounder", true, false, false, false, true, 3, 1, true, 0, "US", 14));
			Check(waiting.ShowsRemind && waiting.RemindButton.Visible && !waiting.BumpSent, "card v2 remind: \"Remind them\" shows with can_bump");
			PlayerCardBody body = waiting.Body;
			// the tallest state (founder chip + streak icon + equipped names + wide You 3 – 1 Them + hint + Remind): no overlaps, no overflow
			Check(body.PlayedRect.End.Y <= body.H2hRect.Position.Y && body.H2hRect.End.Y <= body.HintRect.Position.Y
				&& body.HintRect.End.Y <= body.RemindRect.Position.Y && body.RemindRect.End.Y <= body.RightRect.Position.Y
				&& body.AvatarRect.Position.Y >= 0,
				$"card v2 remind: the tallest state (bar + line + Remind) fits 720x1280 without overlaps (played {body.PlayedRect}, bar {body.H2hRect}, avatar {body.AvatarRect})");

			waiting.RemindButton.EmitSignal(Button.SignalName.Pressed);
			// The button hides right after one tap while ShowsRemind stays true, so the "Reminder
			// sent" text replaces it and there is no way to send a second bump.
			Check(_friendCalls.Count == 1 && _friendCalls[0].Rpc == "friend_bump"
				&& _friendCalls[0].Payload == Friends.UserIdPayload(PounderId) && waiting.BumpSent && waiting.ShowsRemind && !waiting.RemindButton.Visible,
				"card v2 remind: one tap sends friend_bump and reads \"Reminder sent\" (no second tap)");
			// the server's answer changes nothing visible
			_friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"ok\":true,\"bumped\":true}"));
			Check(waiting.BumpSent, "card v2 remind: stays \"Reminder sent\"");
			await CloseV2(waiting);

			// a failed send (offline server) brings the button back with a quiet toast, so they can tap again
			PlayerCardSheet offline = await OpenV2(host, V2Json("Pounder", true, false, false, false, true, 0, 0, true, 0, "US", 14));
			offline.RemindButton.EmitSignal(Button.SignalName.Pressed);
			// A network failure must undo the sent state and show the retry toast with this exact
			// text.
			_friendCalls[0].Done(new NakamaResponse(NakamaFailure.Network, "offline"));
			Check(!offline.BumpSent && offline.RemindButton.Visible && InfoToast.CurrentText == "Couldn't reach the server. Try again.",
				"card v2 remind: a failed send puts \"Remind them\" back with a quiet toast");
			await CloseV2(offline);
		}

		/// <summary>Long names shrink to fit next to the country column and end with "…" when they can't, at the capped scale too.</summary>
		private async Task CheckPlayerCardV2Name(Control host)
		{
			Window window = GetWindow();
			float oldScale = window.ContentScaleFactor;
			try
			{
				// Runs at 1x and at 1.5x, the highest scale tested. The name size and width limits
				// must hold at both.
				foreach (float scale in new[] { 1f, 1.5f })
				{
					window.ContentScaleFactor = scale;
					PlayerCardSheet sheet = await OpenV2(host, V2Json("Pounder of the Poosy the Magnificent Seventh", false, false, false, false, false, 0, 0, true, 0, "US", 14),
						"Pounder of the Poosy the Magnificent Seventh", "US");
					PlayerCardBody front = sheet.Body;
					// The shown text is measured with the card's own bold font and size, so the
					// fit check compares it in the same units as NameMaxWidth.
					float width = UiType.Bold.GetStringSize(front.NameShown, HorizontalAlignment.Left, -1, front.NameSize).X;
					// Size 30 is where the shrinking stops; a name still too long at that size
					// gets cut and ends with "…".
					Check(front.NameSize == 30 && front.NameShown.EndsWith("…") && width <= front.NameMaxWidth
						&& front.NameMaxWidth < 600,
						$"card v2 name at {scale}x: a long name shrinks to {front.NameSize}, ends with \"…\" and fits {width:0} ≤ {front.NameMaxWidth:0} next to the flag (\"{front.NameShown}\")");
					await CloseV2(sheet);

					// a name that fits comes back whole
					PlayerCardSheet fits = await OpenV2(host, V2Json("Pounder of the Poosy", false, false, false, false, false, 0, 0, true, 0, "US", 14),
						"Pounder of the Poosy", "US");
					Check(!fits.Body.NameShown.EndsWith("…") && fits.Body.NameSize >= 30,
						$"card v2 name at {scale}x: a mid-length name fits whole at size {fits.Body.NameSize}");
					await CloseV2(fits);
				}
			}
			finally
			{
				// The window scale is a global setting, so it is put back even when a check
				// throws.
				window.ContentScaleFactor = oldScale;
			}
		}

		/// <summary>Duel and the right button are exactly the same width in every button state the card can be in, at 1x and the capped 1.5x.</summary>
		private async Task CheckPlayerCardV2ButtonWidths(Control host)
		{
			Window window = GetWindow();
			float oldScale = window.ContentScaleFactor;
			var states = new (string label, string json)[]
			{
				("stranger", V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14)),
				("added", V2Json("Pounder", true, false, false, false, false, 0, 0, true, 0, "US", 14)),
				("mutual", V2Json("Pounder", true, true, false, false, false, 0, 0, true, 0, "US", 14)),
				("add back", V2Json("Pounder", false, true, false, false, false, 0, 0, true, 0, "US", 14)),
				("blocked", V2Json("Pounder", false, false, false, true, false, 0, 0, true, 0, "US", 14)),
			};
			try
			{
				foreach (float scale in new[] { 1f, 1.5f })
				{
					window.ContentScaleFactor = scale;
					foreach ((string label, string json) in states)
					{
						PlayerCardSheet sheet = await OpenV2(host, json);
						PlayerCardBody front = sheet.Body;
						// blocked hides Duel: its single button spans both columns, the gap vanishes
						bool fits = label == "blocked"
							? !sheet.DuelButton.Visible && front.DuelRect.Size.X == 0
								&& front.RightRect.Size.X == 640
							: front.DuelRect.Size.X > 0 && front.DuelRect.Size.X == front.RightRect.Size.X
								&& front.DuelRect.Size.Y == front.RightRect.Size.Y
								&& Mathf.IsEqualApprox(front.RightRect.Position.X - front.DuelRect.End.X, 16f);
						Check(fits, $"card v2 buttons at {scale}x, {label}: Duel {front.DuelRect} and right button {front.RightRect} are the same width with the 16 gap");
						await CloseV2(sheet);
					}
				}
			}
			finally
			{
				window.ContentScaleFactor = oldScale;
			}
		}

		/// <summary>View online opens the player's web page (escaped); the Played line opens a bubble above it, any tap closing it.</summary>
		private async Task CheckPlayerCardV2WebAndTip(Control host)
		{
			// The name is encoded as one path segment, so "/" and "?" turn into %2F and %3F
			// instead of changing the URL.
			Check(PlayerCardSheet.ViewOnlineUrl("Not Now Mom") == "https://player-pages.example/p/Not%20Now%20Mom"
				&& PlayerCardSheet.ViewOnlineUrl("a/b?c") == "https://player-pages.example/p/a%2Fb%3Fc",
				"card v2 web: View online encodes the name (" + PlayerCardSheet.ViewOnlineUrl("Not Now Mom") + ")");
			string opened = null;
			// Captures the URL instead of opening a browser. The value saved at the start is put
			// back in the finally block.
			ShopPanel.OpenUrl = url => opened = url;
			PlayerCardSheet sheet = await OpenV2(host, V2Json("Not Now Mom", false, false, false, false, false, 0, 0, true, 0, "US", 14), "Not Now Mom");
			sheet.WebButton.EmitSignal(Button.SignalName.Pressed);
			Check(opened == "https://player-pages.example/p/Not%20Now%20Mom", $"card v2 web: the pill opens the player's page ({opened})");

			sheet.PlayedButton.EmitSignal(Button.SignalName.Pressed);
			PlayerCardTip tip = sheet.Overlay as PlayerCardTip;
			Check(tip != null && tip.Panel.End.Y < sheet.Body.PlayedRect.Position.Y,
				"card v2 tip: a tap on the Played line opens the bubble above it");
			// Waits one frame so the tap that opened the bubble is not also read as a tap that
			// closes it.
			await WaitFrames(1); // the tap that opened it must not be the one that closes it
			tip?._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = tip.Panel.GetCenter() });
			await WaitFrames(1);
			Check(sheet.Overlay == null && GodotObject.IsInstanceValid(sheet) && !sheet.IsQueuedForDeletion(),
				"card v2 tip: any tap closes it, the card stays");

			sheet.PlayedButton.EmitSignal(Button.SignalName.Pressed);
			// With the bubble open, Escape closes only the bubble. The card stays open for a
			// second Escape.
			sheet._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
			Check(sheet.Overlay == null && GodotObject.IsInstanceValid(sheet) && !sheet.IsQueuedForDeletion(),
				"card v2 tip: Escape closes the bubble first, not the card");
			await CloseV2(sheet);
		}

		/// <summary>An offline open shows what it knew with a quiet note; the buttons stay down until a read lands (a stale card means nothing).</summary>
		private async Task CheckPlayerCardV2Offline(Control host)
		{
			var saved = NetworkService.FriendRpcForTest;
			// A hook that returns false means no send can go out, which stands in for being
			// offline.
			NetworkService.FriendRpcForTest = (_, _, _) => false;
			// This seed carries a Silver tier and rank 5. Those are all the card can show until a
			// read arrives.
			PlayerCardSheet sheet = PlayerCardSheet.Open(host, new PlayerCardSeed(PounderId, "Pounder", 0, 0, "US", LeagueTier.Silver, 5));
			await WaitFrames(2);
			Check(GodotObject.IsInstanceValid(sheet) && sheet.LoadFailed && !sheet.ButtonsReady && sheet.Body.Status != null
				&& sheet.Body.PlayedText == null && sheet.Body.TileValues[1] == "Silver #5" && !sheet.PlayedButton.Visible,
				"card v2 offline: shows what the opener knew, a quiet note, no Played tip");
			// With the buttons not ready, Duel, the first gear tile and the menu must open
			// nothing: no overlay and no arena lobby under the host.
			sheet.DuelButton.EmitSignal(Button.SignalName.Pressed);
			sheet.GearButton(0).EmitSignal(Button.SignalName.Pressed);
			sheet.MenuButton.EmitSignal(Button.SignalName.Pressed);
			await WaitFrames(1);
			Check(GodotObject.IsInstanceValid(sheet) && !sheet.IsQueuedForDeletion() && sheet.Overlay == null
				&& !Descendants<ArenaLobbyScreen>(host).Any(),
				"card v2 offline: Duel, the Shop tiles and \"···\" do nothing");
			await CloseV2(sheet);
			// The capture hook is put back so the bare-card open below can be answered.
			NetworkService.FriendRpcForTest = saved;

			// a card the web sends with no new fields at all: the row reads its zero values, the card still renders
			PlayerCardSheet bare = await OpenV2(host, "{\"user_id\":\"" + PounderId + "\",\"username\":\"Bare\"}", "Bare");
			bare.QueueRedraw();
			bare.Body.QueueRedraw();
			await WaitFrames(2);
			Check(GodotObject.IsInstanceValid(bare) && bare.Card != null && bare.CtaLabel == "+ Add Friend"
				&& bare.Body.TileValues[3] == "0" && bare.Body.FounderText == null && !bare.ShowsH2h,
				"card v2: a card missing every new field renders with zeros");
			await CloseV2(bare);
		}
	}
}
