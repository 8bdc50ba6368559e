using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// The exit trails in the effect catalog: each is sold at its price, has its
/// own particle shapes and colors, lives only briefly at every notch, and
/// matches the server's price fixture.
/// </summary>
public partial class AutoFlowTest
{
	private void CheckExitTrails()
	{
		bool motion = MotionSettings.ReducedMotion;
		bool darkTheme = RouteStyle.IsDark;
		int notch = UserSettings.Instance.TrailStrengthNotch;
		MotionSettings.ReducedMotion = false;
		UserSettings.Instance.SetTrailStrengthNotch(1);
		// The longest a trail may live for each notch.
		float[] maxLifeByNotch = { 0.45f, 0.6f, 0.8f, 1f, 1.2f };

		foreach (string id in ExitTrailIds)
		{
			ArrowEffect effect = ArrowEffect.Find(id);
			Check(effect != null && !effect.IsGift && effect.UnlockLevel == 0
					&& effect.Wake == null && effect.Trail != null
					&& effect.PriceCoins == ExitTrailPrice(id)
					&& effect.Trail.FadeSec <= 0.45f,
				$"exit trails: {id} is in the effect catalog at {ExitTrailPrice(id)} coins, "
					+ "not a gift, with a short particle trail and no wake");
			if (effect?.Trail != null)
			{
				for (int level = 1; level <= 5; level++)
				{
					var fx = new ExitTrailFx(effect.Trail, 11u, 64f, effect.Trail.FadeSec,
						reducedMotion: false, emitSpanPx: 400f, strengthNotch: level);
					Check(fx.LifeSec <= maxLifeByNotch[level - 1] + 0.001f,
						$"exit trails: {id} at notch {level} lives at most "
						+ $"{maxLifeByNotch[level - 1]} s ({fx.LifeSec:0.000})");
				}
			}
		}

		// Each trail has its own particle shapes and its own colors.
		List<ExitTrailStyle> styles = ExitTrailIds.Select(id => ArrowEffect.Find(id).Trail).ToList();
		List<string> shapesPerTrail = styles.Select(style =>
		{
			var fx = new ExitTrailFx(style, 11u, 64f, style.FadeSec,
				reducedMotion: false, emitSpanPx: 400f, strengthNotch: 1);
			var shapes = new SortedSet<ExitTrailFx.Shape>();
			fx.Splash(0f, 0f, -1f, 0f);
			for (int step = 0; step < 40; step++)
			{
				fx.Advance(1f / 60f, step * 10f, 0f, 0f, -1f, 0f);
				foreach (ExitTrailFx.Particle particle in fx.Particles)
				{
					if (particle.Alive)
					{
						shapes.Add(particle.Kind);
					}
				}
			}
			string signature = string.Join(",", shapes);
			fx.Release();
			return signature;
		}).ToList();
		Check(shapesPerTrail.Distinct().Count() == ExitTrailIds.Length
				&& shapesPerTrail.All(s => s.Length > 0)
				&& styles.Select(s => s.DarkRgb).Distinct().Count() == styles.Count
				&& styles.Select(s => s.LightRgb).Distinct().Count() == styles.Count,
			"exit trails: every trail has its own particle shapes and colors ("
				+ string.Join(" / ", shapesPerTrail) + ")");
		Check(ArrowEffect.Find("stardust") == null, "exit trails: Stardust is not for sale");
		Check(ArrowEffect.Catalog.Count(e => e.Wake != null) == 5
				&& ArrowEffect.Catalog.Count(e => e.Trail != null && !e.GridOnly) == ExitTrailIds.Length,
			"exit trails: the wakes are Arrow Trail, Whisper Trail and the three 400-coin "
				+ "wakes; the trails sit beside them in the same catalog");

		// The client catalog and the server-authoritative fixture agree on
		// every price, including the trails.
		using (var fixture = JsonDocument.Parse(System.IO.File.ReadAllText(
			ProjectSettings.GlobalizePath("res://server/nakama-go/testdata/rewards_parity.json"))))
		{
			JsonElement effects = fixture.RootElement.GetProperty("economy").GetProperty("effects");
			Check(ArrowEffect.Catalog.Where(e => e.Id != "none" && !e.GridOnly).All(e =>
					effects.TryGetProperty(e.Id, out JsonElement p) && p.GetInt32() == e.PriceCoins),
				"exit trails: every effect's price (the trails at 500, Cash Trail 750) "
					+ "matches the server parity fixture");
			Check(effects.EnumerateObject().Count() == ArrowEffect.Catalog.Count(e => !e.GridOnly) - 1,
				"exit trails: the server fixture lists no effect the client lacks");
		}

		CheckExitTrailParticles();
		CheckExitTrailReduced();
		CheckExitTrailCap();
		CheckExitTrailNoAllocation();
		CheckTrailStrength();

		// The trail tint reads on both themes.
		RouteStyle.ApplyPalette(true);
		Color tintDark = ExitTrailPainter.Tints(ExitTrailStyle.Droplet, Colors.White, dark: true).Item1;
		RouteStyle.ApplyPalette(false);
		Color tintLight = ExitTrailPainter.Tints(ExitTrailStyle.Droplet, Colors.Black, dark: false).Item1;
		Check(tintDark.Luminance > tintLight.Luminance,
			"exit trails: the trail tint is lighter on a dark board than on a light one, "
				+ "so it reads on both");
		MotionSettings.ReducedMotion = motion;
		RouteStyle.ApplyPalette(darkTheme);
		UserSettings.Instance.SetTrailStrengthNotch(notch);
	}

	// ------------------- trail strength (notches 1-5) --------------------

	/// <summary>
	/// The arrow exit trail's "Trail strength" setting (notch 1-5, default 3):
	/// notch 1 keeps the original trail exactly, stronger notches shed more
	/// bits for longer and notch 5 adds an edge pop, an arrow exit at notch 5
	/// still ends within its trail's life and leaves nothing alive, reduced
	/// motion ignores the notch, and the notch round-trips through a save.
	/// </summary>
	private void CheckTrailStrength()
	{
		UserSettings settings = UserSettings.Instance;
		int notchWas = settings.TrailStrengthNotch;
		Check(new UserSettings().TrailStrengthNotch == 3,
			"trail strength: notch 3 is the default for every player");

		foreach (string id in ExitTrailIds)
		{
			// Notch 1 is the original trail (pool, emission count, life, no
			// pop, the same particles every time).
			ExitTrailStyle style = ArrowEffect.Find(id).Trail;
			var original = new ExitTrailFx(style, 11u, 64f, style.FadeSec, false, 400f, 1);
			var again = new ExitTrailFx(style, 11u, 64f, style.FadeSec, false, 400f, 1);
			int emitTotal = Math.Clamp((int)MathF.Round(6.25f / style.EmitEveryCells),
				2, style.Emits);
			Check(original.Particles.Length == style.Pool && original.EmitTotal == emitTotal
					&& original.LifeSec == style.FadeSec && original.PopBits == 0,
				$"trail strength: {id} at notch 1 keeps the original pool {style.Pool}, "
					+ $"{emitTotal} bits, {style.FadeSec} s, no pop");
			string signature = "";
			string againSignature = "";
			original.Splash(0f, 0f, -1f, 0f);
			again.Splash(0f, 0f, -1f, 0f);
			for (int step = 0; step < 40; step++)
			{
				original.Advance(1f / 60f, step * 10f, 0f, 0f, -1f, 0f);
				again.Advance(1f / 60f, step * 10f, 0f, 0f, -1f, 0f);
				if (step == 20)
				{
					signature = string.Join("|", original.Particles.Where(p => p.Alive)
						.Select(p => $"{p.X:0.00},{p.Y:0.00},{p.Size:0.00}"));
					againSignature = string.Join("|", again.Particles.Where(p => p.Alive)
						.Select(p => $"{p.X:0.00},{p.Y:0.00},{p.Size:0.00}"));
				}
			}
			Check(signature.Length > 0 && signature == againSignature,
				$"trail strength: {id} at notch 1 sheds exactly the original particles");
			original.Release();
			again.Release();

			// Stronger notches: more bits and a longer life, and the edge pop
			// only at notch 5.
			// Notch 3 must shed at least ~2x the bits of notch 1 over a life
			// at least 1.7x as long.
			var strong = new ExitTrailFx(style, 11u, 64f, style.FadeSec, false, 400f, 3);
			// Notch 5 must shed at least ~3x over at least 2.6x as long, and
			// pop bits at the edge.
			var strongest = new ExitTrailFx(style, 11u, 64f, style.FadeSec, false, 400f, 5);
			Check(strong.EmitTotal >= 2 * emitTotal - 1
					&& strong.LifeSec >= 1.7f * style.FadeSec && strong.PopBits == 0,
				$"trail strength: {id} at notch 3 sheds ~2x ({strong.EmitTotal} vs {emitTotal}) "
					+ $"for ~1.8x as long ({strong.LifeSec:0.00} s), no pop");
			int aliveBefore = strongest.Live;
			strongest.Splash(0f, 0f, -1f, 0f);
			int popped = strongest.Live - aliveBefore;
			Check(strongest.EmitTotal >= 3 * emitTotal - 1
					&& strongest.LifeSec >= 2.6f * style.FadeSec
					&& strongest.PopBits > 0 && popped >= strongest.PopBits,
				$"trail strength: {id} at notch 5 sheds ~3x ({strongest.EmitTotal}) "
					+ $"for ~2.7x as long ({strongest.LifeSec:0.00} s) and pops {popped} bits at the edge");
			// The notch-5 splash stays within 2 cells, and after a second only
			// splash and burst particles are left.
			float maxReach = 0f;
			for (int step = 0; step < 60; step++)
			{
				strongest.Advance(1f / 60f, 0f, 0f, 0f, -1f, 0f);
				foreach (ExitTrailFx.Particle p in strongest.Particles.Where(p => p.Alive))
				{
					maxReach = MathF.Max(maxReach, MathF.Sqrt(p.X * p.X + p.Y * p.Y));
				}
			}
			Check(maxReach <= 128f && strongest.Particles.All(p =>
					!p.Alive || p.Kind is ExitTrailFx.Shape.Splash
						or ExitTrailFx.Shape.Burst),
				$"trail strength: {id}'s edge pop stays within 2 cells ({maxReach / 64f:0.00}) "
					+ "and is gone within 1 s");
			strong.Release();
			strongest.Release();

			// Reduced motion: one calm trail, no length boost, no pop.
			var reduced1 = new ExitTrailFx(style, 11u, 64f, style.FadeSec, true, 400f, 1);
			var reduced5 = new ExitTrailFx(style, 11u, 64f, style.FadeSec, true, 400f, 5);
			Check(reduced5.EmitTotal == reduced1.EmitTotal && reduced5.LifeSec == reduced1.LifeSec
					&& reduced5.PopBits == 0 && reduced5.Particles.Length == reduced1.Particles.Length,
				$"trail strength: {id} under ReducedMotion ignores the notch");
		}

		// Full arrow exits: at notch 5 each trail ends within the default
		// exit plus its own life, and a board piece shows more bills than at
		// notch 1.
		settings.SetTrailStrengthNotch(1);
		{
			var (peak1, _, _, _) = RunTrailExit(ArrowEffect.Find("cash-trail"), out _);
			var (_, framesDefault, _, _) = RunTrailExit(ArrowEffect.Default, out _);
			settings.SetTrailStrengthNotch(5);
			foreach (string id in ExitTrailIds)
			{
				ArrowEffect effect = ArrowEffect.Find(id);
				var (_, frames, survivors, _) = RunTrailExit(effect, out bool sawTrail);
				float fadeMax = effect.Trail.FadeSec * TrailStrength.ForNotch(5).LifeScale;
				int extraFrames = frames - framesDefault;
				Check(sawTrail && survivors == 0 && ExitTrailFx.LiveTotal == 0
						&& extraFrames <= (int)MathF.Ceiling(fadeMax * 60f) + 2,
					$"trail strength: {id} at notch 5 ends within the exit plus its "
						+ $"{fadeMax:0.00} s life ({extraFrames} extra frames), nothing left alive");
			}
			var (peakLive5, _, _, _) = RunTrailExit(ArrowEffect.Find("cash-trail"), out _);
			Check(peakLive5 > peak1,
				$"trail strength: a board piece at notch 5 shows more bills than at notch 1 "
					+ $"({peakLive5} vs {peak1})");
		}

		// The notch round-trips through a save, an old save without the field
		// gets the default, and out-of-range values are clamped.
		settings.SetTrailStrengthNotch(5);
		string saved = settings.SerializeForTest();
		settings.ApplySerializedForTest("{\"SfxEnabled\":true}");
		Check(settings.TrailStrengthNotch == 3,
			$"trail strength: an old save without the field loads as notch 3 "
				+ $"(got {settings.TrailStrengthNotch})");
		settings.ApplySerializedForTest(saved);
		Check(saved.Contains("\"TrailStrengthNotch\":5") && settings.TrailStrengthNotch == 5,
			"trail strength: the notch survives a save and load");
		settings.ApplySerializedForTest("{\"TrailStrengthNotch\":9}");
		Check(settings.TrailStrengthNotch == 5,
			"trail strength: an out-of-range saved notch is clamped to 5");
		settings.SetTrailStrengthNotch(0);
		Check(settings.TrailStrengthNotch == 1,
			"trail strength: the setter clamps too");

		settings.SetTrailStrengthNotch(notchWas);
	}

	/// <summary>
	/// The Look drawer's live preview inside a real level scene with the
	/// equipped Cash Trail at notch 3. The palette icon opens one drawer with
	/// the three speed sliders; the preview sheds visibly, the Trail strength
	/// slider saves notch 5 and the preview shows the edge pop, the stack
	/// fits above Done, the running preview allocates nothing, the Dark Mode
	/// row flips and saves the theme, reduced motion gives the calm trail,
	/// Done closes the drawer, and removing the level hands every particle
	/// back.
	/// </summary>
	private async Task CheckLookDrawer()
	{
		UserSettings settings = UserSettings.Instance;
		int notchWas = settings.TrailStrengthNotch;
		bool darkWas = RouteStyle.IsDark;
		bool reducedWas = MotionSettings.ReducedMotion;
		MotionSettings.ReducedMotion = false;
		// Own and equip the Cash Trail without granting coins.
		Cosmetics.Instance.ApplyServerOwned(new[]
			{ new Cosmetics.ServerOwnedItem("effect", "cash-trail", 0, 0) });
		Cosmetics.Instance.EquipEffect("cash-trail");
		settings.SetTrailStrengthNotch(3);

		LevelScene ls = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn").Instantiate<LevelScene>();
		AddChild(ls);
		// Wait one frame so the level builds its UI and top bar.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		var uiLayer = ls.GetNode<CanvasLayer>("UI");
		var palette = ls.FindChild("ThemeBtn", recursive: true, owned: false) as Button;
		Check(palette != null, "look drawer: a level's top bar has the palette icon");
		palette?.EmitSignal(BaseButton.SignalName.Pressed);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		LookDrawer drawer = uiLayer.GetChildren(false).OfType<LookDrawer>().SingleOrDefault();
		Check(drawer != null && LookDrawer.Current == drawer,
			"look drawer: the palette icon opens the Look drawer, not the old dropdown");
		// A second tap never stacks a second drawer.
		palette?.EmitSignal(BaseButton.SignalName.Pressed);
		Check(uiLayer.GetChildren(false).OfType<LookDrawer>().Count() == 1,
			"look drawer: a second tap never stacks a second drawer");

		if (drawer != null)
		{
			string[] speedLabels = { "TrailStrength", "ArrowSpeed", "RippleSpeed" };
			Check(speedLabels.All(n => drawer.FindChild(n, recursive: true, owned: false)
					is ArrowSpeedControl)
					&& drawer.StrengthSlider.Setting
						== ArrowSpeedControl.SpeedSetting.TrailStrength,
				"look drawer: Trail strength, Arrow speed and Ripple speed rows "
					+ "(the shared slider)");
			// Live preview: sheds visibly with the equipped Cash Trail.
			for (int i = 0; i < 20; i++)
			{
				drawer.Preview.Step(1f / 30f);
			}
			ExitTrailFx fx = drawer.Preview.FxForTest;
			Check(fx != null && fx.Live > 0 && fx.Style == ExitTrailStyle.Cash && fx.PopBits == 0,
				"look drawer: the preview sheds the equipped Cash Trail at notch 3");
			// Drag the Trail strength slider to Big: the notch saves and the
			// preview shows the edge pop.
			ArrowSpeedControl slider = drawer.StrengthSlider;
			slider._GuiInput(new InputEventMouseButton
			{
				ButtonIndex = MouseButton.Left, Pressed = true,
				Position = new Vector2(slider.PipX(5), 64f)
			});
			slider._GuiInput(new InputEventMouseButton
			{
				ButtonIndex = MouseButton.Left, Pressed = false,
				Position = new Vector2(slider.PipX(5), 64f)
			});
			drawer.Preview.Step(1f / 30f);
			Check(settings.TrailStrengthNotch == 5
					&& drawer.Preview.FxForTest is { PopBits: > 0 } ,
				"look drawer: dragging Trail strength to Big saves notch 5 and the preview "
					+ "shows it (edge pop)");
			// Layout: preview, the three sliders and Dark Mode stack without
			// overlap above Done, and the whole stack is visible in the scroll
			// area.
			Control[] column = speedLabels.Select(n =>
					(Control)drawer.FindChild(n, recursive: true, owned: false))
				.Prepend(drawer.Preview).Append(drawer.DarkModeButton).ToArray();
			Rect2 scrollRect = drawer.Scroll.GetGlobalRect();
			Check(column.Zip(column.Skip(1)).All(p =>
					p.Item2.Position.Y >= p.Item1.Position.Y + p.Item1.Size.Y - 0.01f)
				&& scrollRect.End.Y <= drawer.GetNode<Button>("DoneBtn").GetGlobalRect().Position.Y + 0.01f
				&& column.All(r => scrollRect.Encloses(r.GetGlobalRect())),
				"look drawer: preview, three sliders and Dark Mode stack without overlap "
					+ "above Done, all visible at phone size");
			// The preview is a live exit: it must not allocate per frame.
			drawer.Preview.Step(1f / 30f);
			long allocBefore = GC.GetAllocatedBytesForCurrentThread();
			for (int i = 0; i < 200; i++)
			{
				drawer.Preview.Step(1f / 30f);
			}
			long allocDelta = GC.GetAllocatedBytesForCurrentThread() - allocBefore;
			Check(allocDelta == 0,
				$"look drawer: the running preview allocates 0 bytes per step at notch 5 ({allocDelta} B)");
			// Dark Mode lives in the same drawer: flipping it switches the
			// theme, saves it and leaves the drawer open.
			bool darkBefore = RouteStyle.IsDark;
			drawer.DarkModeButton.EmitSignal(BaseButton.SignalName.Pressed);
			Check(RouteStyle.IsDark == !darkBefore && settings.DarkModeEnabled == !darkBefore
					&& LookDrawer.Current == drawer,
				"look drawer: the Dark Mode row flips the theme, saves it and leaves the drawer open");
			// Under reduced motion the preview is the calm trail with no edge
			// pop.
			MotionSettings.ReducedMotion = true;
			drawer.Preview.Step(0f);
			fx = drawer.Preview.FxForTest;
			Check(fx != null && fx.Reduced && fx.PopBits == 0,
				"look drawer: under ReducedMotion the preview is the calm trail");
			MotionSettings.ReducedMotion = false;
			// Done closes the drawer.
			drawer.GetNode<Button>("DoneBtn").EmitSignal(BaseButton.SignalName.Pressed);
			for (int i = 0; i < 30 && GodotObject.IsInstanceValid(drawer) && !drawer.IsQueuedForDeletion(); i++)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			Check(LookDrawer.Current == null, "look drawer: Done closes it");
		}
		RemoveChild(ls);
		ls.QueueFree();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		Check(ExitTrailFx.LiveTotal == 0,
			$"look drawer: the preview hands its particles back when it closes "
				+ $"({ExitTrailFx.LiveTotal} left)");
		Cosmetics.Instance.ResetAll();
		Cosmetics.Instance.ApplyServerOwned(Array.Empty<Cosmetics.ServerOwnedItem>());
		settings.SetTrailStrengthNotch(notchWas);
		RouteStyle.ApplyPalette(darkWas);
		settings.SetDarkModeEnabled(darkWas);
		MotionSettings.ReducedMotion = reducedWas;
	}

	/// <summary>
	/// Drives one arrow's exit to completion (at most 600 frames) and reports
	/// the peak of simultaneously-live trail particles, the frames it took,
	/// the trail particles still alive afterwards and the live particles'
	/// positions at frame 20.
	/// </summary>
	private (int PeakLive, int Frames, int Survivors, string FirstFrame) RunTrailExit(
		ArrowEffect effect, out bool sawTrail)
	{
		ArrowVisual visual = TrailPiece(effect);
		AddChild(visual);
		visual.BeginExit(clearWave: false);
		sawTrail = false;
		int frames = 0;
		int peakLive = 0;
		string firstSignature = "";
		while (!visual.ExitFinished && frames < 600)
		{
			visual.Step(1f / 60f);
			frames++;
			sawTrail |= visual.WakeVisible;
			peakLive = Math.Max(peakLive, visual.TrailFxForTest?.Live ?? 0);
			if (frames == 20)
			{
				ExitTrailFx post = visual.TrailFxForTest;
				if (post != null)
				{
					firstSignature = string.Join("|", post.Particles.Where(p => p.Alive)
						.Select(p => $"{p.X:0.0},{p.Y:0.0}"));
				}
			}
		}
		// Third element: particles still alive after the flight (should be 0).
		int survivors = visual.TrailFxForTest?.Live ?? 0;
		visual.Free();
		return (peakLive, frames, survivors, firstSignature);
	}

	/// <summary>The exit trails sold for coins, in shop order (the grid-only crown is not one of them).</summary>
	private static readonly string[] ExitTrailIds =
	{
		ArrowEffect.DropletId, ArrowEffect.ChampagneId, ArrowEffect.EmberId, "fireworks", "coin-shower", "cash-trail",
		"blue-comet", "pixel-dust", "confetti-pop", "bubbles", "rose-petals", "frost",
	};

	/// <summary>An exit trail's coin price: 500, and 750 for the Cash Trail.</summary>
	private static int ExitTrailPrice(string id) => id == "cash-trail" ? 750 : 500;
}
