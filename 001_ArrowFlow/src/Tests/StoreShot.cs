using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

//App Store screenshots.
//
//  godot --path . res://tests/StoreShot.tscn -- --profile=store-shots out=<dir>
//
//Run windowed, never headless.
namespace ArrowFlow.Tests;



public partial class StoreShot : Node
{
	static readonly (int Width, int Height)[] AppStoreSizes = [(1320, 2868), (1290, 2796)];

	//Without captions: the captured frames only, nothing invented around them.
	static readonly (int Width, int Height)[] PlainSizes =
		[(1320, 2868), (1290, 2796), (1080, 1920)];

	sealed record Shot(
		string Number, string Name, string Headline,
		string Subline, Func<SubViewport, Task> Stage);

	static readonly string[] Names =
	[
		"SunnyOtter", "MapleFox", "QuietStorm", "Nova",
		"Juniper", "Wren", "Skye", "Indigo", "Bex", "Tilly", "Orbit", "Pixel",
	];

	static readonly int[] Scores = [350, 320, 190, 170, 160, 155, 140, 132, 125, 120, 112, 108];

	//The player's own demo name, avatar and League rank, and the duel's rival.
	const string OwnName = "MapleFox";
	const string RivalName = "SunnyOtter";
	const int OwnAvatar = 4;
	const int OwnRank = 2;

	//The avatars the League's users lookup answers with.
	const string AvatarUsersJson =
		"""{"users":[""" +
		"""{"username":"SunnyOtter","avatar_url":"avatar:03"},""" +
		"""{"username":"QuietStorm","avatar_url":"avatar:08"},""" +
		"""{"username":"Nova","avatar_url":"avatar:01"},""" +
		"""{"username":"Juniper","avatar_url":"avatar:06"},""" +
		"""{"username":"Wren","avatar_url":"avatar:11"},""" +
		"""{"username":"Skye","avatar_url":"avatar:09"},""" +
		"""{"username":"Bex","avatar_url":"avatar:02"},""" +
		"""{"username":"Orbit","avatar_url":"avatar:07"}]}""";

	static readonly (string Kind, string Look)[] OwnedLooks =
		[("skin", "ember"), ("skin", "teal"), ("skin", "violet"),
		 ("surface", "slate")];


	const int ClearedThrough = 39;
	//The share of the level's arrows the level shot taps away.
	const double LevelClearedShare = 0.35;
	const int WinLevelId = 39;
	//Text scale for the iPhone screenshots.
	const float IphoneTextScale = 1.15f;

	//A band a stage asks to be cut out of the rendered frame.
	(int Y, int H)? _cut;

	int _levelId = 40;
	string _outRoot = "";
	bool _caption = true;

	public override async void _Ready()
	{
		try
		{
			await Run();
		}
		catch (Exception e)
		{
			GD.PushError($"StoreShot failed: {e}");
			GetTree().Quit(1);
		}
	}

	async Task Run()
	{
		//Seed overwrites the save, so a separate profile is required.
		if (UserPath.Profile is null)
		{
			GD.PushError("StoreShot mutates the save: run it with -- --profile=store-shots");
			GetTree().Quit(1);
			return;
		}
		// Only key=value arguments are kept; bare flags such as --profile are dropped, and a
		// repeated key throws.
		var args = OS.GetCmdlineUserArgs()
			.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0], p => p[1]);
		if (args.TryGetValue("level", out string? lvl))
		{
			// A non-numeric level value throws here, before anything is seeded.
			_levelId = int.Parse(lvl);
		}
		_caption = args.GetValueOrDefault("caption", "on") != "off";
		_outRoot = args.GetValueOrDefault("out",
			ProjectSettings.GlobalizePath("res://build/store-shots"));
		string[] only = args.TryGetValue("only", out string? only2)
			? only2.Split(',') : [];
		(int Width, int Height)[] sizes = (_caption ? AppStoreSizes : PlainSizes);
		if (args.TryGetValue("sizes", out string? wanted))
		{
			// Sizes are matched as WIDTHxHEIGHT, such as 1290x2796; a size not in the list is
			// ignored, and if nothing matches no files are written.
			sizes = [.. sizes.Where(z =>
				wanted.Split(',').Contains($"{z.Width}x{z.Height}"))];
		}

		RouteStyle.ApplyPalette(true);
		MotionSettings.ReducedMotion = false;
		UiType.SetTextScale(IphoneTextScale);

		// Seed runs before any shot, so every screen reads from the same account.
		Seed();

		// The short wait lets the seeded state settle before the first screen is built.
		await Wait(0.5);
		var shots = Shots();
		int written = 0;
		// An empty only list means every shot; otherwise shots are picked by their two-digit
		// number.
		foreach (var shot in shots.Where(x => only.Length == 0 || only.Contains(x.Number)))
		{
			foreach (var size in sizes)
			{
				await Capture(shot, size, shots);
				// Counts one file for each shot and size.
				written++;
			}
		}
		// The contact sheet and readme describe the captioned App Store set, so plain runs skip
		// them.
		if (_caption)
		{
			WriteContactSheet(shots);
			WriteReadme(shots);
		}
		GD.Print($"STORE SHOTS DONE: {written} files under {_outRoot}");
		GetTree().Quit(0);
	}

	Shot[] Shots() =>
	[
		new("01", "level", "Tap. Slide. Clear.", "A calm logic puzzle", StageLevel),
		new("02", "level-complete", "Earn three stars", "Calm to start. Clever later.", StageComplete),
		new("03", "arena-duel", "Duel your friends", "Same boards, round by round", StageArena),
		new("04", "shop", "Build your look", "Skins, boards and effects", StageShop),
		new("05", "unlock", "Unlock something new", "Rare finds on the Arrow Grid", StageReveal),
		new("06", "season-pass", "Season Pass rewards", "A free track and a Premium track", StageSeason),
		new("07", "pawn-to-king", "Daily rewards", "From pawn to king, day by day", StagePawn),
		new("08", "league", "Climb the weekly League", "Finish high to move up a tier", StageLeague),
	];

	/// <summary>
	/// The two store sizes get folder names by display size; any other size uses its pixels as the
	/// folder name.
	/// </summary>
	static string SizeLabel((int Width, int Height) size) => (size.Width, size.Height) switch
	{
		(1320, 2868) => "6.9in",
		(1290, 2796) => "6.7in",
		_ => $"{size.Width}x{size.Height}",
	};





	//A settled account, rendered the way a player lives: mid-journey, a
	//silver Live League, coins, and looks on the shelf. Every shop
	//picture reads as accumulated, never as freshly bought.
	static void Seed()
	{
		UserSettings.Instance.SetRunMode(RunMode.Softcore);
		UserSettings.Instance.SetAvatar(OwnAvatar);
		Progress.Instance.ResetProgress();
		// Levels up to WinLevelId are cleared, every fifth with two stars and the rest with three,
		// so the map reads as played rather than perfect.
		for (int id = 1; id <= WinLevelId; id++)
		{
			Progress.Instance.ReportCompletion(id, id % 5 == 0 ? 2 : 3, RunMode.Softcore);
		}
		Progress.Instance.ApplyWallet(1240, 5, 2, 0, DateTime.UtcNow, false);
		Progress.Instance.ApplyServerStreak(12, 12, true);
		LeagueProgress.Instance.ApplyServerTier(LeagueTier.Silver);
		CrashReport.DiscardPending();
		CrashReport.MarkOffered();
		SettleFirstRunCards();
		// Looks are stamped a day old, so the shop shows them as owned, not as new.
		long aDayAgo = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 86_400_000;
		Cosmetics.Instance.ApplyServerOwned([.. OwnedLooks.Select(l =>
			new Cosmetics.ServerOwnedItem(l.Kind, l.Look, aDayAgo, 0))]);
		// Teal is one of the owned skins, so equipping it stays within what the account holds.
		Cosmetics.Instance.Equip("teal");
		//The default board surface stays equipped.
		Cosmetics.Instance.EquipSurface("default");
	}

	//Marks every first-run tip and League explainer as already seen.
	static void SettleFirstRunCards()
	{
		foreach (var t in Tips.All)
		{
			TipsQueue.MarkSeen(t.Id);
		}
		var league = LeagueProgress.Instance;
		league.TryMarkLadderJoined();
		league.TryMarkUnlockCelebrated();
		league.TryMarkGoldArrowsExplained();
		league.TryMarkEagleEyeExplained();
	}

	async Task Capture(Shot shot, (int Width, int Height) size, Shot[] shots)
	{
		var layout = StoreShotFrame.Layout.For(size.Width, size.Height);
		// With captions the screen renders at the frame's card width; without them it fills the
		// full file width.
		int renderWidth = _caption ? layout.CardW : size.Width;
		//The screen keeps the game's 720x1280 aspect at the render width.
		int renderH = (int)Math.Round(renderWidth * 1280d / 720d);
		//Icons follow the render's pixel scale; reset after the capture.
		Icons.ScaleOverrideForTest = renderWidth / 720f;
		var sub = new SubViewport
		{
			Size = new Vector2I(renderWidth, renderH),
			Size2DOverride = new Vector2I(720, 1280),
			Size2DOverrideStretch = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
		};
		AddChild(sub);
		// Cleared before each stage so a cut requested by one shot never carries into the next.
		_cut = null;
		await shot.Stage(sub);
		
		var direct = sub.GetTexture().GetImage();
		direct.Convert(Image.Format.Rgba8);
		var rendered = direct;
		if (_cut is (int y, int h))
		{
			rendered = CutStrip(direct, y, h, renderH);
		}
		// The image was already read back, so the viewport can go before the frame is composed.
		sub.QueueFree();
		// Zero switches the icon override off, so later screens draw at their normal scale.
		Icons.ScaleOverrideForTest = 0f;
		Image image = _caption
			? await StoreShotFrame.Compose(this, rendered,
				shot.Headline, shot.Subline, layout,
				StoreShotFrame.HeadlineSize(layout, shots.Select(x => x.Headline)))
			: Letterbox(rendered, size);
		image.Convert(Image.Format.Rgb8);
		Save(image, $"{_outRoot}/{SizeLabel(size)}/{shot.Number}-{shot.Name}.png");
		// A few frames pass so the freed viewport is gone before the next one is created.
		await Frames(3);
	}

	static void Save(Image image, string path)
	{
		DirAccess.MakeDirRecursiveAbsolute(path.GetBaseDir());
		var err = image.SavePng(path);
		if (err != Error.Ok)
		{
			throw new InvalidOperationException($"SavePng {path} failed: {err}");
		}
		GD.Print($"SHOT {path} {image.GetWidth()}x{image.GetHeight()}");
	}

	//Cuts the band y..y+h out of a portrait image and closes the gap,
	//leaving an image of the given height.
	static Image CutStrip(Image src, int y, int h, int height)
	{
		var out_ = Image.CreateEmpty(src.GetWidth(), height, false, src.GetFormat());
		out_.BlitRect(src, new Rect2I(0, 0, src.GetWidth(), y), Vector2I.Zero);
		// The lower part starts at y+h and fills the height - y rows left under the first part, so
		// the result is exactly height rows.
		out_.BlitRect(src, new Rect2I(0, y + h, src.GetWidth(), height - y), new Vector2I(0, y));
		return out_;
	}

	//Fits the screen into the file's size without stretching it: the
	//bars above and below take the game's own edge colours, and the
	//screen keeps its natural aspect and every pixel.
	static Image Letterbox(Image screen, (int Width, int Height) size)
	{
		int sh = screen.GetHeight();
		var frame = Image.CreateEmpty(size.Width, size.Height, false, Image.Format.Rgba8);
		// Zero when the screen is taller than the file; the screen is then cropped at the bottom.
		int topH = Math.Max(0, (size.Height - sh) / 2);
		// Sampled two pixels in from the corners so the bars take the screen's edge colours, not a
		// border pixel.
		frame.FillRect(new Rect2I(0, 0, size.Width, topH), screen.GetPixel(2, 2));
		// This fill covers everything below the top bar; the screen is drawn over it, leaving only
		// the bottom bar visible.
		frame.FillRect(new Rect2I(0, topH, size.Width, size.Height - topH),
			screen.GetPixel(2, sh - 3));
		frame.BlitRect(screen, new Rect2I(0, 0, size.Width, Math.Min(sh, size.Height)),
			new Vector2I(0, topH));
		return frame;
	}

	//A preview contact sheet of the 6.9in set. Not uploaded.
	void WriteContactSheet(Shot[] shots)
	{
		// Only the 6.9in files that exist are used, so a run limited by only or sizes still builds
		// a partial sheet, or none.
		var thumbs = shots.Select(x => $"{_outRoot}/6.9in/{x.Number}-{x.Name}.png")
			.Where(FileAccess.FileExists).Select(Image.LoadFromFile).ToList();
		if (thumbs.Count == 0)
		{
			return;
		}
		Save(StoreShotFrame.ContactSheet(thumbs, 300), _outRoot + "/contact-6.9.png");
	}

	void WriteReadme(Shot[] shots)
	{
		var sb = new StringBuilder()
			.AppendLine("arrowVON - App Store screenshots (iPhone)")
			.AppendLine()
			.AppendLine("6.9in/  1320 x 2868  (App Store Connect: iPhone 6.9\" Display)")
			.AppendLine("6.7in/  1290 x 2796  (App Store Connect: iPhone 6.7\" Display, if the slot is asked for)")
			.AppendLine("PNG, RGB (no alpha), sRGB. Same eight files, same order, in both folders.")
			.AppendLine("contact-6.9.png is a preview of the set only: do not upload it.")
			.AppendLine()
			.AppendLine("Upload order (drag in this order; the first three show in search results):")
			.AppendLine();
		foreach (var shot in shots)
		{
			sb.AppendLine($"{shot.Number}  {shot.Number}-{shot.Name}.png")
				.AppendLine($"    {shot.Headline}")
				.AppendLine($"    {shot.Subline}")
				.AppendLine();
		}
		sb.AppendLine("Every frame shows the real game screen, rendered by the game itself at the file's pixel size")
			.AppendLine("(Apple 2.3.7: screenshots show the app in use; the caption band is marketing text above it).")
			.AppendLine("Demo names only, no debug text, prices as listed in App Store Connect.")
			.AppendLine()
			.AppendLine("Made by tests/StoreShot.tscn in the game repo (windowed, not headless):")
			.AppendLine("  godot --path . res://tests/StoreShot.tscn -- --profile=store-shots out=<this folder>");
		// A file that cannot be opened stops the run with the open error, not a silent missing
		// readme.
		using var file = FileAccess.Open(_outRoot + "/README.txt", FileAccess.ModeFlags.Write)
			?? throw new InvalidOperationException(
				$"cannot write {_outRoot}/README.txt: {FileAccess.GetOpenError()}");
		// The readme uses CRLF line endings.
		file.StoreString(sb.ToString().Replace("\n", "\r\n"));
		GD.Print("README " + _outRoot + "/README.txt");
	}

	async Task Wait(double seconds) =>
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	async Task Frames(int n)
	{
		for (int i = 0; i < n; i++)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	//The game's own scene, driven to a known board: the level looks the
	//same every run and leaves arrows standing on the final screen.
	async Task StageLevel(SubViewport host)
	{
		GameManager.Instance.StartCasual(_levelId, RunMode.Softcore);
		var level = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		host.AddChild(level);
		await Wait(2.0);
		//The real tap path, driven for a share of the arrows only.
		var tap = typeof(LevelScene).GetMethod("OnArrowTapped",
			BindingFlags.Instance | BindingFlags.NonPublic)!;
		var state = GameManager.Instance.CurrentState;
		// A share of the level's arrows; the IsComplete check and the empty check end it early, so
		// arrows are left on the board.
		int taps = (int)(state.Grid.Arrows.Count * LevelClearedShare);
		for (int n = 0; n < taps && !state.IsComplete; n++)
		{
			var ids = state.Grid.MovableIds();
			if (ids.Count == 0)
			{
				break;
			}
			// The first movable arrow is tapped, so the board ends the same way on every run.
			tap.Invoke(level, [ids.First()]);
			await Wait(0.25);
		}
		await Wait(2.0);
		// Playing can queue first-run tips again, so they are marked seen once more before the
		// capture.
		SettleFirstRunCards();
	}

	//A clear inside par, played out on a fresh state and shown on the
	//real completion panel, followed by its League points.
	async Task StageComplete(SubViewport host)
	{
		var state = new GameState(AuthoredLevels.GetLevel(WinLevelId),
			new RunSetup(RunMode.Softcore, 5, 5));
		// The first tap, with -1, starts the run before any time passes.
		state.Tap(-1);
		// The clock advances to 90% of par before the clear, so the finish lands inside par.
		state.Tick(state.ParSeconds * 0.9);
		while (!state.IsComplete)
		{
			var ids = state.Grid.MovableIds();
			if (ids == null || ids.Count <= 0)
			{
				break;
			}
			state.Tap(ids.First());
		}
		// A slower best time on record, 1.4 times par, makes this clear read as an improvement.
		Progress.Instance.RecordClearTime(WinLevelId, state.ParSeconds * 1.4);
		var panel = new CompletePanel();
		host.AddChild(panel);
		panel.Configure(state, false, 12, CompletePanel.SyncState.Local, null);
		await Wait(3.0);
		// The points come after the panel has settled, so both appear in the frame.
		panel.ShowLeaguePoints(30, false, LeagueTier.Silver, 3);
		await Wait(1.0);
	}

	//A best-of-three duel one round in, the rival online, built from a
	//fixture instead of a live server.
	async Task StageArena(SubViewport host)
	{
		const string duel = "{\"duel_id\":\"d-store\",\"status\":\"active\"," +
			"\"best_of\":3,\"round_level_ids\":[31,32,33]," +
			"\"creator_wins\":1,\"opponent_wins\":0," +
			$"\"you_name\":\"{OwnName}\",\"you_country\":\"US\"," +
			$"\"opponent_name\":\"{RivalName}\",\"opponent_country\":\"CA\"," +
			"\"opponent_here\":true," +
			"\"rounds\":[{\"level_id\":31,\"you_submitted\":true," +
			"\"opponent_submitted\":true,\"your_elapsed_ms\":18400,\"opponent_elapsed_ms\":21900,\"winner\":\"you\"}," +
			"{\"level_id\":32,\"you_submitted\":false,\"opponent_submitted\":false}," +
			"{\"level_id\":33,\"you_submitted\":false,\"opponent_submitted\":false}]}";
		VoiceClips.SetEnabledForTest(true);
		var match = ArenaMatch.Begin("d-store", "", 3, true, RivalName);
		match.ApplyServerState(ArenaDuels.ParseDuel(duel));
		// Round index 0 is the next round after the one already won.
		match.SetRoundInProgress(0);
		host.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(720, 1280) });
		var panel = new ArenaRoundResultPanel();
		host.AddChild(panel);
		panel.ConfigureProgress(match, 18.4);
		panel.OnPolledForTest(ArenaDuels.ParseDuel(duel));
		await Wait(1.2);
		// The duel is cancelled so no match stays open for later screens.
		ArenaMatch.Cancel();
	}

	//The Shop, scrolled to its Arrow Grid section.
	async Task<ShopPanel> OpenShop(SubViewport host)
	{
		var shop = new ShopPanel();
		host.AddChild(shop);
		await Wait(0.8);
		shop.JumpTo(ShopPanel.Section.ArrowGrid);
		await Wait(1.6);
		return shop;
	}

	//A fake economy server holding the seeded wallet and the owned looks.
	static FakeEconomy ShopServer()
	{
		var server = new FakeEconomy
		{
			Coins = 1240,
			Tickets = 3,
		};
		long aDayAgo = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 86_400_000;
		foreach (var (kind, id) in OwnedLooks)
		{
			server.Owned[kind + ":" + id] = aDayAgo;
		}
		OnlineEconomy.RefreshWallet();
		return server;
	}

	//The Shop against the fake server.
	async Task StageShop(SubViewport host)
	{
		// The fake server lives only for the length of this stage.
		using var server = ShopServer();
		await OpenShop(host);
	}

	//A rare skin revealed on the Arrow Grid, with a coin bonus.
	async Task StageReveal(SubViewport host)
	{
		using var server = ShopServer();
		var shop = await OpenShop(host);
		ShopGridReveal.Open(shop,
			FakeEconomy.Item("skin", "gold", "rare", 400, 10),
			[new() { Gem = "coins", Amount = 25 }], true);
		await Wait(0.8);
	}

	//The Season Pass with its clock held at a fixed moment and the
	//season answered from a fixture.
	async Task StageSeason(SubViewport host)
	{
		var rpcBefore = OnlineEconomy.RpcForTest;
		// A fixed clock keeps the season's countdown the same on every run.
		SeasonPassScreen.NowMsForTest = 1_791_000_000_000;
		// Only season_get is answered here; returning false leaves every other call to the normal
		// path.
		OnlineEconomy.RpcForTest = (rpc, _, done) =>
		{
			if (rpc != "season_get")
			{
				return false;
			}
			done(new NakamaResponse(NakamaFailure.None,
				AutoFlowTest.SeasonFixture(6, false, false, "full", true,
					null, null, "ready")));
			return true;
		};
		SeasonPassScreen.Remember(null);
		host.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(720, 1280) });
		host.AddChild(new SeasonPassScreen());
		await Wait(1.4);
		// The earlier handler and the real clock come back after capture.
		OnlineEconomy.RpcForTest = rpcBefore;
		SeasonPassScreen.NowMsForTest = null;
	}

	//The daily reward modal on day 3 of 9, the next claim a few hours away.
	async Task StagePawn(SubViewport host)
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		// Reset first so an earlier fetch does not stand in for the fixture.
		DailyQuiverClient.ResetForTest();
		QuiverSeasons.SetOverrideForTest("pawn");
		OnlineEconomy.RpcForTest = (rpc, _, done) =>
		{
			if (rpc != "get_daily_quiver")
			{
				return false;
			}
			done(new NakamaResponse(NakamaFailure.None,
				$"{{\"total_days\":9,\"claimed_today\":false,\"day_in_cycle\":3," +
				$"\"next_claim_at\":" +
				$"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15_000_000}}}"));
			return true;
		};
		DailyQuiverClient.RefreshState();
		host.AddChild(new ColorRect { Color = RouteStyle.Background, Size = new Vector2(720, 1280) });
		host.AddChild(new DailyQuiverModal());
		await Wait(1.5);
		OnlineEconomy.RpcForTest = originalRpc;
	}

	//The weekly League from fixtures; the Halving chip's strip is
	//measured and cut out of the frame afterwards.
	async Task StageLeague(SubViewport host)
	{
		var originalRpc = OnlineEconomy.RpcForTest;
		HalvingClient.ResetForTest();
		OnlineEconomy.RpcForTest = (rpc, _, done) =>
		{
			if (rpc != "get_halving")
			{
				return false;
			}
			done(new NakamaResponse(NakamaFailure.None, HalvingJson()));
			return true;
		};
		//Avatars for the ladder's users.
		NetworkService.GetUsersForTest = (_, done) =>
		{
			done(new NakamaResponse(NakamaFailure.None, AvatarUsersJson));
			return true;
		};
		UserSettings.Instance.SetRunMode(RunMode.Hardcore);

		var screen = new LeagueScreen();
		host.AddChild(screen);
		await Wait(0.4);
		screen.InjectForTest(LiveLeague.Parse(LiveJson()), LastWeek.Parse(LastJson()));
		await Wait(0.3);

		//Grow the frame by the strip, then check it stayed put before cutting it.
		float strip = screen.ChipRect().End.Y - screen.StepperRect().End.Y;
		float scale = host.Size.X / 720f;
		int stripPx = (int)Math.Round(strip * scale);
		// The design height and the pixel height grow by the same strip, so the 720x1280 layout
		// above the strip keeps its pixel scale and the cut closes the frame back to renderH.
		host.Size2DOverride = new Vector2I(720,
			1280 + (int)Math.Round(strip));
		host.Size = new Vector2I(host.Size.X, host.Size.Y + stripPx);
		await Wait(1.2);
		// The cut is taken from a measurement made before the resize; if the chip vanished or the
		// strip changed size, cutting would remove the wrong band, so the run stops instead.
		if (!screen.ShowsHalvingChip
			|| !Mathf.IsEqualApprox(screen.ChipRect().End.Y - screen.StepperRect().End.Y, strip))
		{
			throw new InvalidOperationException("StoreShot: the League's Halving strip moved; update the cut");
		}
		// The band starts at the chip's top edge in pixels and spans the measured strip, which is
		// what CutStrip removes.
		_cut = ((int)Math.Round(screen.ChipRect().Position.Y * scale), stripPx);
		// The League needed Ranked mode to render; the later shots expect the seeded Casual mode,
		// so every override set above is put back here.
		UserSettings.Instance.SetRunMode(RunMode.Softcore);
		NetworkService.GetUsersForTest = null;
		OnlineEconomy.RpcForTest = originalRpc;
		HalvingClient.ResetForTest();
	}

	//A live Silver ladder of twelve, the player second, ending in three days.
	static string LiveJson()
	{
		// The is_self flag goes on rank OwnRank, which must match the own record below.
		string records = string.Join(",", Names.Select((n, i) =>
			$"{{\"rank\":\"{i + 1}\",\"username\":\"{n}\",\"score\":\"{Scores[i]}\",\"is_self\":{(i + 1 == OwnRank ? "true" : "false")}}}"));
		// Scores[OwnRank - 1] is 320, the same score the ladder shows at rank 2.
		string own = $"{{\"rank\":\"{OwnRank}\",\"username\":\"{OwnName}\",\"score\":\"{Scores[OwnRank - 1]}\",\"is_self\":true}}";
		return "{\"tier\":\"silver\",\"cycle_end\":" +
			DateTimeOffset.UtcNow.AddDays(3).AddHours(6).ToUnixTimeSeconds() +
			",\"records\":[" + records + "],\"own\":" + own +
			",\"prizes\":{\"min_ranked\":10,\"ranked\":12," +
			"\"coins\":[150,100,75,30,25,20,16,13,11,10]}}";
	}

	static string LastJson()
	{
		return "{\"cycle_start\":" +
			DateTimeOffset.UtcNow.AddDays(-10).ToUnixTimeSeconds() +
			",\"cycle_end\":" +
			DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds() +
			",\"tier\":\"silver\",\"players\":8," +
			"\"entries\":[{\"rank\":1,\"name\":\"SunnyOtter\",\"country\":\"US\",\"score\":410,\"moved\":\"up\",\"coins\":150}," +
			"{\"rank\":2,\"name\":\"MapleFox\",\"country\":null,\"score\":380,\"moved\":\"up\",\"coins\":100}]," +
			"\"you\":{\"rank\":2,\"moved\":\"up\",\"coins\":100,\"next_tier\":\"gold\"}}";
	}

	//The Halving chip's fixture: era 0, the next reset six days away.
	static string HalvingJson() =>
		"{\"period\":\"2026-09\",\"era\":0,\"max_era\":4,\"interval\":2100," +
		"\"clears\":1040,\"clears_into_era\":1040,\"clears_to_next\":1060," +
		"\"final\":false,\"next_reset\":" +
		DateTimeOffset.UtcNow.AddDays(6).ToUnixTimeSeconds() +
		",\"miners\":[],\"own\":null}";
}
