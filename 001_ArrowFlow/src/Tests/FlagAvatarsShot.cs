/*
 * Renders the flag avatar views into PNG files under OutDir and then quits the tree with code 0.
 * Run shoots the flag sheets in dark then light palette. Unless the --sheet-only user argument is
 * present, it goes on to the edit-profile popup, the shop pages and the league rows, in that
 * order. Each step adds its nodes and waits some process frames so layout and drawing settle. It
 * then saves the viewport image, frees the nodes and waits again, so the next shot starts from a
 * clear tree.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests
{
	// Screenshot receipts for the flag avatars (wave 2).
	//   sheet    every catalog flag across the timeline, light + dark
	//   big      each flag at display size
	//   editprof the EditProfile popup - top shot, plus the flags section scrolled into view
	//   shop     ShopPanel scrolled through page by page
	//   league   league rows for a flag-wearing user
	//   --sheet-only   only the light+dark flag sheets
	public partial class FlagAvatarsShot : Node
	{
		const string OutDir = "C:/Users/shotbot/Dropbox/ArrowFlow-dev-shots/flag-avatars";

		/// <summary>
		/// The returned Task is not awaited: _Ready returns at once and the shots run on across
		/// later frames.
		/// </summary>
		public override void _Ready() => Run();

		private async Task Frames(int n = 3)
		{
			for (int i = 0; i < n; i++)
			{
				// Each pass resumes after one ProcessFrame signal, so n = 3 waits three frames.
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}

		private void Save(string name)
		{
			string path = OutDir + "/" + name + ".png";
			// Captures whatever the viewport last rendered, which is why every caller waits frames
			// first.
			GetViewport().GetTexture().GetImage().SavePng(path);
			GD.Print("SHOT " + path);
		}

		private async Task Run()
		{
			DirAccess.MakeDirRecursiveAbsolute(OutDir);
			GetWindow().ContentScaleFactor = 1f;
			await Frames(2);
			foreach (bool dark in new[] { true, false })
			{
				await ShootFlagSheet(dark);
			}
			if (OS.GetCmdlineUserArgs().Contains("--sheet-only"))
			{
				GetTree().Quit(0);
				return;
			}
			await ShootEditProfile();
			await ShootShop();
			await ShootLeagueRow();
			GetTree().Quit(0);
		}

		private async Task ShootFlagSheet(bool dark)
		{
			RouteStyle.ApplyPalette(dark);
			string theme = dark ? "dark" : "light";
			double[] times = { 0.0, 1.7, 3.4 };
			var flags = FlagAvatar.Catalog;
			// timeline sheet - 9 a row
			var canvas = new Canvas { Size = new Vector2(720, 1280) };
			canvas.Body = ci =>
			{
				ci.DrawRect(new Rect2(0, 0, 720, 1280), RouteStyle.Background);
				for (int t = 0; t < times.Length; t++)
				{
					for (int i = 0; i < flags.Count; i++)
					{
						// Nine tiles a row at a 78px pitch (72px tile, 6px gap), each timeline
						// block 250px below the last: flag 10 at t = 1 lands at (86, 338).
						float cx = 8f + (i % 9) * 78f;
						float cy = 8f + t * 250f + (i / 9) * 80f;
						FlagAvatarArt.Draw(ci, flags[i], new Rect2(cx, cy, 72f, 72f), times[t]);
					}
				}
				// the chip strip
				for (int i = 0; i < flags.Count; i++)
				{
					// Twelve 40px chips a row at a 50px pitch from y = 780, all drawn at time 2.3.
					FlagAvatarArt.Draw(ci, flags[i], new Rect2(8f + (i % 12) * 50f, 780f + (i / 12) * 50f, 40f, 40f), 2.3);
				}
			};
			AddChild(canvas);
			await Frames(4);
			Save("wave2-sheet-" + theme);
			// large hero tiles
			canvas.Body = ci =>
			{
				ci.DrawRect(new Rect2(0, 0, 720, 1280), RouteStyle.Background);
				for (int i = 0; i < flags.Count; i++)
				{
					// Six 112px tiles a row, 118px apart across and 124px down, all at time 3.4.
					FlagAvatarArt.Draw(ci, flags[i], new Rect2(8f + (i % 6) * 118f, 8f + (i / 6) * 124f, 112f, 112f), 3.4);
				}
			};
			// Assigning a new Body does not redraw by itself, so the redraw is queued explicitly.
			canvas.QueueRedraw();
			await Frames(4);
			Save("wave2-big-" + theme);
			canvas.QueueFree();
			await Frames(2);
		}

		private async Task ShootEditProfile()
		{
			RouteStyle.ApplyPalette(true);
			var host = new Control { Size = new Vector2(720, 1280) };
			AddChild(host);
			var screen = new EditProfileScreen();
			host.AddChild(screen);
			await Frames(6);
			Save("edit-profile-top");
			// scroll the body to the flags section
			var scroll = screen.GetNode<ScrollContainer>("AvatarScroll");
			scroll.ScrollVertical = (int)screen.FlagsHeaderRect().Position.Y;
			await Frames(6);
			Save("edit-profile-flags");
			// tap a flag tile - the locked state
			screen.GetNode<Button>("AvatarScroll/AvatarGrid/FlagTile-japan").EmitSignal(BaseButton.SignalName.Pressed);
			await Frames(10);
			Save("edit-profile-flag-locked");
			host.QueueFree();
			await Frames(2);
		}

		private async Task ShootShop()
		{
			RouteStyle.ApplyPalette(true);
			var shop = new ShopPanel();
			AddChild(shop);
			await Frames(6);
			// Takes the first ScrollContainer found anywhere beneath the shop.
			ScrollContainer scroll = shop.FindChildren("*", "ScrollContainer", true, false).OfType<ScrollContainer>().First();
			int page = 0;
			for (int y = 0; ; y += 900)
			{
				scroll.ScrollVertical = y;
				await Frames(4);
				Save($"shop-{page:00}");
				// The container clamps the offset, so a read-back below y means the bottom was
				// reached. Page is counted after each save, so at most 13 shots (shop-00 to
				// shop-12) are written.
				if (scroll.ScrollVertical < y || ++page > 12) // bottom reached, or page cap
				{
					break;
				}
			}
			shop.QueueFree();
			await Frames(2);
		}

		/// <summary>
		/// Names and Scores pair by index, and index 1 is the row flagged is_self, matching "own"
		/// in LiveJson.
		/// </summary>
		static readonly string[] Names = { "QuietHeron2217", "Player Two", "SWIFT-BADGER", "Pebble", "Quill", "CedarLynx", "Vega" };
		static readonly int[] Scores = { 350, 320, 100, 70, 60, 55, 40 };

		private static string LiveJson()
		{
			string rows = string.Join(
				",",
				Names.Select(
					(n, i) =>
						$"{{\"rank\":\"{i + 1}\",\"username\":\"{n}\",\"score\":\"{Scores[i]}\",\"is_self\":{(i == 1 ? "true" : "false")}}}"
				)
			);
			// Rank and score go out as strings; cycle_end is five days from now in Unix seconds.
			return "{\"tier\":\"bronze\",\"cycle_end\":"
				+ DateTimeOffset.UtcNow.AddDays(5).ToUnixTimeSeconds()
				+ ",\"records\":["
				+ rows
				+ "],\"own\":{\"rank\":\"2\",\"username\":\"Player Two\",\"score\":\"320\",\"is_self\":true},"
				+ "\"prizes\":{\"min_ranked\":10,\"ranked\":12,\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
		}

		// League rows with the own user wearing a flag.
		// The data is inline against the canned users payload, so no endpoint is needed.
		private async Task ShootLeagueRow()
		{
			RouteStyle.ApplyPalette(true);
			UserSettings.Instance.ApplySerializedForTest($"{{\"AvatarId\":{FlagAvatar.Find("italy").AvatarId}}}");
			// Answers the users request synchronously with UsersJson. The hook is cleared again
			// after the shot so later code sees no override.
			NetworkService.GetUsersForTest = (_, done) =>
			{
				done(new NakamaResponse(NakamaFailure.None, UsersJson));
				return true;
			};
			var league = new LeagueScreen();
			AddChild(league);
			await Frames(20);
			league.InjectForTest(LiveLeague.Parse(LiveJson()), null);
			await Frames(40);
			Save("league-rows");
			NetworkService.GetUsersForTest = null;
			league.QueueFree();
			await Frames(2);
		}

		/// <summary>
		/// "Player Two" has no entry here.
		/// </summary>
		const string UsersJson =
			"{\"users\":[" + "{\"username\":\"QuietHeron2217\",\"avatar_url\":\"avatar:124\"},"
			+ "{\"username\":\"SWIFT-BADGER\",\"avatar_url\":\"avatar:131|frame:orbit\"},"
			+ "{\"username\":\"Quill\",\"avatar_url\":\"avatar:127\"},"
			+ "{\"username\":\"CedarLynx\",\"avatar_url\":\"avatar:135\"},"
			+ "{\"username\":\"Vega\",\"avatar_url\":\"avatar:06\"},"
			+ "{\"username\":\"Pebble\",\"avatar_url\":\"avatar:108\"}]}";

		private sealed partial class Canvas : Control
		{
			public Action<CanvasItem> Body;

			/// <summary>
			/// With Body unset nothing is drawn.
			/// </summary>
			public override void _Draw() => Body?.Invoke(this);
		}
	}
}
