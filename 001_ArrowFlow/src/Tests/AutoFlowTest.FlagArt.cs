using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
	public partial class AutoFlowTest : Node


	{

	private async Task CheckFlagShopRows()
	{
		var shop = new ShopPanel();
		AddChild(shop);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var list = ShopList(shop);
		var rows = list.GetChildren();
		// FindIndex returns -1 when the row is missing. The founder > 0 test then stops the
		// neighbour lookups before they index out of range.
		int founder = rows.ToList().FindIndex(c => c is FounderBadgeRow);
		// founder > 0 also leaves room for the header above. The row below is read directly, so
		// the Founder row is expected to have a row after it.
		Check(founder > 0 && rows[founder - 1] is ShopSectionHeader { Category: "The Vault" } && rows[founder + 1] is FlagPackRow,
			"shop: the World Flag Pack sits in The Vault, right under the Founder Badge");

		string flagDetail = FlagPackRow.DetailLabel;
		Check(flagDetail == $"All {FlagAvatar.Catalog.Count} flags + future flags"
			&& flagDetail.Split(' ').Length <= 6
			&& ShopPills.SubPillRect(52, flagDetail).End.X < ShopPills.MoneyPriceRect(504, 52, "Owned").Position.X,
			$"flag pack: the row says future flags are included (\"{flagDetail}\"), in six words, clear of the price on a narrow shop");

		var visible = rows.OfType<ShopSectionHeader>().Where(h => h.Visible).Select(h => h.Category).ToList();
		// Take/Skip allow any number of "Your …" sections after the four fixed ones, including
		// none.
		Check(visible.Take(4).SequenceEqual(new[] { "Always in stock", "The Vault", "Coins", "Music" }) && visible.Skip(4).All(h => h.StartsWith("Your ")),
			"shop: Always in stock, The Vault, Coins and Music, then only the player's own looks (" + string.Join(" | ", visible) + ")");

		// The Founder Badge row is one row high: its "World Flag Pack" pill stays
		// inside the row and clear of the ⓘ on a narrow shop.
		var founderRow = (FounderBadgeRow)rows[founder];
		float half = founderRow.Size.Y / 2f;
		var pill = FounderBadgeRow.PillRect(half);
		// 15 keeps a margin between the pill's right edge and the ⓘ centre.
		Check(Mathf.IsEqualApprox(founderRow.Size.Y, 104f)
				&& pill.End.Y <= founderRow.Size.Y
				&& pill.End.X < FounderBadgeRow.InfoCenter(504, half).X - 15,
			"shop: the Founder row keeps the one row height; its \"Includes the World Flag Pack\" pill fits clear of the ⓘ on a narrow shop");

		shop.QueueFree();
		// One frame lets the queued free complete, so the next check never finds this panel's
		// rows.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task CheckFlagArtDrawing()
	{
		bool wasReduced = MotionSettings.ReducedMotion;
		MotionSettings.ReducedMotion = false;
		Check(FlagAvatarArt.Animates && AvatarArt.Animates(FlagAvatar.Find("uk").AvatarId) && !AvatarArt.Animates(3),
			"flag art: a flag moves when drawn with a clock; an emblem never does");

		// Godot reports a canvas-item script fault only in a log line, so catch them.
		var catcher = new EngineErrorCatcher();
		// Registered before any drawing and removed in finally, so errors from other checks are
		// never counted here.
		OS.AddLogger(catcher);
		var probe = new LeagueDrawProbe { Size = new Vector2(400, 400) };
		// Starts at -1 so the zero-allocation checks fail if the draw callback never ran.
		long allocated = -1;
		int draws = 0;
		var flags = FlagAvatar.Catalog.ToArray();
		probe.Body = ci =>
		{
			// Warm up: each flag's first draw builds its cached shape arrays. Then
			// every flag at every size across its whole motion, and this line has to
			// allocate nothing — a flag redrawn for as long as its profile is on screen.
			float[] sizes = { 128, 112, 96, 64, 60, 44, 40, 32 };
			foreach (var flag in flags)
			{
				foreach (float side in sizes)
				{
					FlagAvatarArt.Draw(ci, flag, new Rect2(20, 20, side, side), 1.7);
				}
			}

			// Measured only after the warm-up pass, so first-draw caching is not counted. Each
			// step changes the clock, offset and alpha, so the cached arrays have to cover all of
			// them.
			long before = GC.GetAllocatedBytesForCurrentThread();
			for (int step = 0; step < 120; step++)
			{
				double clock = step * 0.137;
				foreach (var flag in flags)
				{
					foreach (float side in sizes)
					{
						FlagAvatarArt.Draw(ci, flag, new Rect2(10 + step % 5, 30, side, side), clock, step % 3 == 0 ? 0.5f : 1);
						// The selection ring around the real size.
						AvatarArt.DrawRing(ci, new Rect2(8, 28, side + 4, side + 4), Colors.White, 3, side * 0.25f + 2);
						draws++;
					}
				}
			}

			// GetAllocatedBytesForCurrentThread counts only this thread. This is valid because the
			// draw callback runs on the main thread that took the starting reading.
			allocated = GC.GetAllocatedBytesForCurrentThread() - before;
		};
		AddChild(probe);

		try
		{
			int drawnBefore = FlagAvatarArt.FlagsDrawn;
			probe.QueueRedraw();
			// Several frames so the queued redraw has surely reached the draw callback before the
			// values are read.
			await WaitFrames(3);
			Check(probe.Ran && allocated == 0 && draws > 0 && FlagAvatarArt.FlagsDrawn > drawnBefore,
				$"flag art: every flag (and its selection ring) at every size across its whole motion draws without allocating (allocated {allocated} bytes over {draws} draws)");

			// Reduced Motion: the still flag path, same no-allocation guarantee.
			MotionSettings.ReducedMotion = true;
			// Reset so that a zero here comes from the second redraw and not from the first.
			allocated = -1;
			probe.QueueRedraw();
			await WaitFrames(3);
			Check(allocated == 0 && !FlagAvatarArt.Animates,
				$"flag art: Reduced Motion draws the still flags without allocating (allocated {allocated})");

			// The one shared helper draws a flag like every other avatar — and counts it.
			int drawn = FlagAvatarArt.FlagsDrawn;
			var tile = new Rect2(0, 0, 48, 48);
			probe.Body = ci => AvatarArt.Draw(ci, FlagAvatar.Find("canada").AvatarId, tile);
			probe.QueueRedraw();
			await WaitFrames(2);
			Check(FlagAvatarArt.FlagsDrawn > drawn, "flag art: the shared avatar helper draws a flag wherever avatars show");

			Check(catcher.Count == 0, $"flag art: no engine errors while drawing ({catcher.Count}: {catcher.First})");
		}
		finally
		{
			OS.RemoveLogger(catcher);
			// The motion setting is global, so it is restored even when a check throws. Otherwise
			// later checks would run with a still flag.
			MotionSettings.ReducedMotion = wasReduced;
			probe.QueueFree();
		}
	}

	// The Avatar tab's flags move; on the Frame tab they stop unless a flag is
	// the picked avatar in the preview. The avatar under test is an emblem and is
	// restored afterwards.
	private async Task CheckFlagMotionInEditProfile()
	{
		bool wasReduced = MotionSettings.ReducedMotion;
		int avatarBefore = UserSettings.Instance.AvatarId;
		// Emblem 3 is never animated (checked in CheckFlagArtDrawing). That keeps the Frame-tab
		// check from passing only because the saved avatar happened to be a flag.
		UserSettings.Instance.SetAvatar(3);
		var parent = new Control { Size = new Vector2(720, 1280) };
		AddChild(parent);

		try
		{
			MotionSettings.ReducedMotion = false;
			var screen = new EditProfileScreen();
			parent.AddChild(screen);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(screen.FlagsMoving, "flags: on the Avatar tab the flags move");

			screen.SelectTab(EditProfileScreen.Tab.Frame);
			Check(!screen.FlagsMoving, "flags: on the Frame tab with an emblem picked nothing of theirs repaints");

			screen.SelectTab(EditProfileScreen.Tab.Avatar);
			// Pressing the tile picks the flag as the previewed avatar. The finally block restores
			// the saved avatar.
			screen.GetNode<Button>("AvatarScroll/AvatarGrid/FlagTile-uk").EmitSignal(BaseButton.SignalName.Pressed);
			screen.SelectTab(EditProfileScreen.Tab.Frame);
			Check(screen.FlagsMoving, "flags: a flag in the preview keeps moving on the Frame tab (under its frame)");
			screen.QueueFree();

			// Under Reduced Motion the flags are still.
			MotionSettings.ReducedMotion = true;
			var still = new EditProfileScreen();
			parent.AddChild(still);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Check(!still.FlagsMoving, "flags: under Reduced Motion the flags are still and nothing repaints every frame");
			still.QueueFree();
		}
		finally
		{
			MotionSettings.ReducedMotion = wasReduced;
			UserSettings.Instance.SetAvatar(avatarBefore);
			parent.QueueFree();
			// Waits a frame so the freed screens are gone before the next check builds its own.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
	}

	// The shop's list is the card content's scroll → margin → rows path.
	private static VBoxContainer ShopList(ShopPanel panel) =>
		panel.GetChild<ScrollContainer>(1).GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);

	private static float PolygonArea(Vector2[] p)
	{
		float area = 0;
		for (int i = 0; i < p.Length; i++)
			area += p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y;
		return Mathf.Abs(area) / 2;
	}

	private static float RelativeLuminance(Color c)
	{
		// sRGB channel to linear light. Values at or below 0.04045 use the linear segment, larger
		// values the 2.4 power curve.
		static float Lin(float v) => v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
		return 0.2126f * Lin(c.R) + 0.7152f * Lin(c.G) + 0.0722f * Lin(c.B);
	}

	private static float ContrastRatio(Color a, Color b)
	{
		float la = RelativeLuminance(a), lb = RelativeLuminance(b);
		// Both luminances are offset by the same constant before dividing, so the ratio stays at
		// least 1 and the divide never sees zero when one colour is pure black.
		float hi = Mathf.Max(la, lb) + 0.05f, lo = Mathf.Min(la, lb) + 0.05f;
		return hi / lo;
	}

	// Arrow forms: every catalog form resolves and sits inside the classic
	// triangle's head box (so it can never reach a neighbour).
	private void CheckArrowForms()
	{
		Check(ArrowForm.Find("diamond") is { PriceCoins: 250 } && ArrowForm.Find("chevron") is { PriceCoins: 250 }
				&& ArrowForm.Find("rounded") is { PriceCoins: 300 } && ArrowForm.Default.PriceCoins == 0
				&& ArrowForm.Find("nope") == null && ArrowForm.Find("classic") == ArrowForm.Default,
			"arrow forms: Diamond 250, Chevron 250, Rounded 300; Classic is the free default; unknown ids are not for sale");
		Check(ArrowForm.Resolve("nope") == ArrowForm.Default, "arrow forms: an unknown id resolves to Classic");
		Check(Cosmetics.Instance.IsFormOwned("classic") && Cosmetics.Instance.EquippedFormId == "classic",
			"arrow forms: a fresh profile owns and wears Classic");

		var anchor = new Vector2(100, 100);
		foreach (var dir in new[] { Vector2.Right, Vector2.Left, Vector2.Up, Vector2.Down })
		{
			var normal = new Vector2(-dir.Y, dir.X);
			var classicPts = new Vector2[ArrowFormArt.HeadPointCount(ArrowForm.Default)];
			ArrowFormArt.Head(ArrowForm.Default, anchor, dir, 20f, 12f, classicPts);
			// With a head length of 20 the classic tip sits 10 ahead of the anchor and the base 10
			// behind it, with wings 12 either side of the exit axis.
			var halfBase = anchor - dir * 10f;
			// Classic is today's triangle, to the point.
			Check(classicPts.Length == 3 && classicPts[0].IsEqualApprox(anchor + dir * 10f)
					&& classicPts[1].IsEqualApprox(halfBase + normal * 12f) && classicPts[2].IsEqualApprox(halfBase - normal * 12f),
				$"arrow forms: Classic is still today's triangle (exit {dir})");
			foreach (var form in ArrowForm.Catalog)
			{
				var pts = new Vector2[ArrowFormArt.HeadPointCount(form)];
				ArrowFormArt.Head(form, anchor, dir, 20f, 12f, pts);
				// Inside the classic head box: the forward tip, the back and the
				// wings, with the nose on the exit axis.
				float front = pts.Max(p => (p - anchor).Dot(dir));
				float back = pts.Min(p => (p - anchor).Dot(dir));
				float side = pts.Max(p => Mathf.Abs((p - anchor).Dot(normal)));
				var tip = pts.OrderByDescending(p => (p - anchor).Dot(dir)).First();
				// The 10.01 bounds are the classic ±10 with a float tolerance. front >= 6 rejects
				// a head that is cut too short. The tip may drift at most 1.2 off the exit axis.
				Check(front <= 10.01f && front >= 6 && back >= -10.01f && side <= 13.210001f
						&& Mathf.Abs((tip - anchor).Dot(normal)) <= 1.2f,
					$"arrow forms: {form.Name} points along the exit and stays inside the classic head box (exit {dir})");
				// A solid head, never a thin wedge.
				Check(PolygonArea(pts) >= PolygonArea(classicPts) * 0.5f,
					$"arrow forms: {form.Name} is a solid head, at least half the classic area (exit {dir})");
				if (form != ArrowForm.Default)
					Check(!pts.Length.Equals(classicPts.Length) || !pts.Zip(classicPts).All(pair => pair.First.IsEqualApprox(pair.Second)),
						$"arrow forms: {form.Name} is not the classic triangle (exit {dir})");
			}
		}

		// The cap at the shaft's tail. Classic keeps the round dot it always had,
		// so only a styled form has a cap point; Rounded takes a fuller round tail
		// instead.
		Check(ArrowFormArt.TailPointCount(ArrowForm.Default) == 0
				&& ArrowFormArt.TailPointCount(ArrowForm.Find("rounded")) == 0
				&& ArrowFormArt.TailPointCount(ArrowForm.Find("diamond")) > 0
				&& ArrowFormArt.TailPointCount(ArrowForm.Find("chevron")) > 0
				&& ArrowFormArt.TailDiscRadius(ArrowForm.Default) == 0.5f
				&& ArrowFormArt.TailDiscRadius(ArrowForm.Find("rounded")) > ArrowFormArt.TailDiscRadius(ArrowForm.Default),
			"arrow forms: Classic keeps today's round tail; Diamond and Chevron get a matching tail cap; Rounded a fuller round one");
		foreach (float cell in new[] { 16f, 24f, 36f, 64f, 128f })
		{
			// The shaft width is 8% of the cell, e.g. 5.12 at a 64 px cell. A cap's half-reach
			// must fall within ±10% of that.
			float shaft = cell * 0.08f;
			bool ok = true;
			foreach (var cap in ArrowForm.Catalog.Where(f => ArrowFormArt.TailPointCount(f) > 0))
			{
				var pts = new Vector2[ArrowFormArt.TailPointCount(cap)];
				ArrowFormArt.Tail(cap, anchor, Vector2.Right, shaft, pts);
				float reach = pts.Max(p => Mathf.Abs(p.Y - anchor.Y));
				ok &= reach >= shaft * 0.9f && reach <= shaft * 1.1f && PolygonArea(pts) > 0;
			}
			Check(ok, $"arrow forms: tail caps read at a {cell}px cell (about as wide as the shaft plus its cap, never degenerate)");
		}

		// The arrow piece actually wears the given form, and its shaft ends
		// where that form's length meets the inset head.
		var path = new ArrowPath(0, new[] { new GridPos(2, 1), new GridPos(3, 1), new GridPos(3, 2) });
		foreach (var form in ArrowForm.Catalog)
		{
			var visual = new ArrowVisual(path, 64f, new Vector2(160, 96), 6, 3, null, false, null, form);
			AddChild(visual);
			visual.UpdateGeometry(20f, 12f);
			var (ox, oy) = path.ExitDir.ToVector();
			// ShaftReach is in head lengths measured from the head cell centre, minus half a head
			// length. For example, a reach of 1 with a length of 20 puts the shaft end 10 px along
			// the exit.
			var expectBasePt = new Vector2(ox, oy) * ((ArrowFormArt.ShaftReach(form) - 0.5f) * 20f);
			Check(visual.FormForTest == form && visual.ShaftForTest[^1].IsEqualApprox(expectBasePt),
				$"arrow forms: a {form.Name} piece ends its shaft {(ArrowFormArt.ShaftReach(form) - 0.5f) * 20f}px from the head cell center along the exit");
			visual.BeginEnter(0);
			for (int i = 0; i < 90; i++) visual.Step(1f / 60);
			visual.BeginExit(false);
			int steps = 0;
			while (!visual.ExitFinished && steps++ < 600) visual.Step(1f / 60);
			Check(visual.ExitFinished, $"arrow forms: a {form.Name} piece enters and exits like any other");
			visual.QueueFree();
		}

		// A tap selects exactly where it lands with any form equipped: two pieces
		// on a board, compared point for point against the Classic map.
		var dropPath = new ArrowPath(0, new[] { new GridPos(3, 3), new GridPos(3, 4) });
		var rimPath = new ArrowPath(1, new[] { new GridPos(1, 1), new GridPos(2, 1), new GridPos(2, 2) });
		var level = new Level(-25, 0, 6, 6, GameMode.Casual, new[] { dropPath, rimPath });
		var node = new GridNode { CellSize = 64 };
		AddChild(node);
		// Each form needs owning before it can be worn.
		Cosmetics.Instance.ApplyServerOwned(ArrowForm.Catalog.Where(f => f != ArrowForm.Default).Select(f => new Cosmetics.ServerOwnedItem("form", f.Id, 0, 0)).ToArray());
		int[] classicMap = null;
		foreach (var form in ArrowForm.Catalog)
		{
			Cosmetics.Instance.EquipForm(form.Id);
			node.SetGrid(level.CreateGrid());
			// Pieces from the previous SetGrid may still be queued for deletion this frame, so
			// they are excluded.
			var visuals = node.GetChildren().OfType<ArrowVisual>().Where(v => !v.IsQueuedForDeletion()).ToList();
			var map = new System.Collections.Generic.List<int>();
			// Samples at one eighth of a cell across the 6×6 board, with -1 where nothing is hit.
			float step = node.CellSize / 8f;
			for (float y = 0; y < 6 * node.CellSize; y += step)
				for (float x = 0; x < 6 * node.CellSize; x += step)
					map.Add(node.ArrowAtForTest(new Vector2(x, y))?.Id ?? -1);
			// Classic is the catalog's first form, so its map is the baseline every later form is
			// compared against. This is why the loop's order matters.
			classicMap ??= map.ToArray();
			Check(visuals.Count == 2 && visuals.All(v => v.FormForTest == form), $"arrow forms: the board's pieces wear the equipped {form.Name} form");
			// Any(id >= 0) rules out a pass where every map is uniformly empty.
			Check(map.SequenceEqual(classicMap) && map.Any(id => id >= 0), $"arrow forms: with {form.Name} equipped every tap point hits exactly what it hits with Classic");
		}
		node.QueueFree();
		Cosmetics.Instance.ResetAll();
		CheckArrowFormShop();
	}
	}
}
