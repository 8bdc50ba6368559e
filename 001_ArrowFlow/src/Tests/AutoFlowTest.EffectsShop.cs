using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

/// <summary>
/// The three new wakes: Lantern Tiles, Breadcrumbs and Prism Thread look calm, fade away completely,
/// and keep the two standing rules — 0 bytes a frame, static under ReducedMotion.
/// </summary>
public partial class AutoFlowTest
{
	/// <summary>
	/// The new effects, head-on: each draws during an exit and leaves nothing behind, on both boards, with 0 B a frame
	/// (and Lantern Tiles under the 15-tile cap); Lantern Tiles rises then goes dark — under Reduced Motion it only fades;
	/// Breadcrumbs shrink as they fall behind, but not under Reduced Motion; Prism Thread drifts, holds still under Reduced
	/// Motion, and is paler on a dark board, deeper on a light one — and keeps the gold look on a gold ladder route.
	/// </summary>
	private async Task CheckNewEffects()
	{
		// Both globals are saved here and restored at the end; the loops below change them.
		bool savedMotion = MotionSettings.ReducedMotion;
		bool savedDark = RouteStyle.IsDark;
		MotionSettings.ReducedMotion = false;
		var effects = NewEffectIds.Select(id => ArrowEffect.Find(id)).ToArray();
		Check(effects.All(e => e != null && e.PriceCoins == 400 && !e.IsGift && e.UnlockLevel == 0 && e.Trail == null &&
				e.Wake != null && e.Wake.Kind != WakeKind.Line) && effects.Select(e => e.Wake.Kind).Distinct().Count() == 3,
			"new effects: Lantern Tiles, Breadcrumbs and Prism Thread are 400-coin wakes, each its own kind");
		Check(ArrowEffect.Find("arrow-trail").Wake.Kind == WakeKind.Line && ArrowEffect.Find("whisper-trail").Wake.Kind == WakeKind.Line,
			"new effects: Arrow Trail and Whisper Trail keep the line wake");

		// Each wake draws while exiting, on a dark or a light board, with 0 B a frame; Lantern Tiles never
		// lights more than its cap at once; and once the exit has played out the wake has left nothing behind.
		var probe = new LeagueDrawProbe { Size = new Vector2(64, 64) };
		AddChild(probe);
		// Reduced runs still draw and free each piece, so the passes are exercised, but checks run
		// only with motion on.
		foreach (bool reduced in new[] { true, false })
		{
			foreach (bool dark in new[] { true, false })
			{
				foreach (var effect in effects)
				{
					var piece = new ExitWakeRun();
					// The palette is applied before the piece is built, so it picks up the board's
					// colors.
					RouteStyle.ApplyPalette(dark);
					piece.piece = TrailPiece(effect);
					AddChild(piece.piece);
					piece.piece.BeginExit(clearWave: false);
					// Counters are reset per effect; endShapes starts at -1 so an effect whose
					// probe never reaches the end fails the == 0 check.
					piece.maxShapes = 0; piece.frames = 0; piece.endShapes = -1; piece.bytes = 0; piece.visibleAtEnd = true;
					probe.Body = piece.Draw;
					probe.QueueRedraw();
					await WaitFrames(2);
					// The probe is detached before the piece is freed, so its next draw does not
					// touch a freed node.
					probe.Body = null;
					piece.piece.Free();
					if (!reduced)
					{
						string board = dark ? "dark" : "light";
						Check(piece.maxShapes > 0, $"new effects: {effect.Id} draws during an exit on a {board} board ({piece.maxShapes} shapes at most)");
						// 600 frames bounds how long the fade may run before the wake must be
						// gone.
						Check(piece.frames < 600 && piece.endShapes == 0 && !piece.visibleAtEnd,
							$"new effects: {effect.Id} leaves nothing behind after its fade ({board})");
						Check(piece.bytes == 0, $"new effects: {effect.Id} allocates 0 bytes per frame while it draws ({piece.bytes} B over {piece.frames} frames, {board})");
						if (effect.Wake.Kind == WakeKind.Tiles)
							Check(piece.maxShapes <= 15, $"new effects: Lantern Tiles lights at most ~15 tiles at once (got {piece.maxShapes})");
					}
				}
			}
		}

		probe.Free();

		// Lantern Tiles read by a rendered frame — bright at first, dark at the end — and under ReducedMotion
		// the lift is skipped (a calm fade in place).
		RouteStyle.ApplyPalette(true);
		List<float> light = LanternBrightness(false, effects), lightCalm = LanternBrightness(true, effects);
		Check(light.Count > 2 && RisesThenFalls(light), "new effects: a Lantern tile glows up, then goes dark");
		// The calm fade starts brighter than the animated one because it skips the rise from dark.
		Check(lightCalm.Count > 2 && !RisesThenFalls(lightCalm) && lightCalm[0] > light[0], "new effects: Lantern Tiles under ReducedMotion only fade (no rise)");

		// Breadcrumbs shrink as they fall behind — and not under ReducedMotion.
		var crumb = TrailPiece(effects[1]);
		AddChild(crumb);
		crumb.BeginExit(clearWave: false);
		// Reduced Motion is set before each CrumbRadius call, which reads it at call time.
		MotionSettings.ReducedMotion = false;
		// A crumb at 0.2 must be under 60% of the radius of one at 1.
		Check(crumb.CrumbRadius(0.2f) < crumb.CrumbRadius(1f) * 0.6f, "new effects: Breadcrumbs shrink as they fall behind");
		MotionSettings.ReducedMotion = true;
		Check(Mathf.IsEqualApprox(crumb.CrumbRadius(0.2f), crumb.CrumbRadius(1f)), "new effects: Breadcrumbs under ReducedMotion do not shrink");
		crumb.Free();

		// Prism Thread: the hue drifts along it, Reduced Motion holds it still, on a dark board it is paler.
		var prism = PrismEnds(false, effects);
		var prismStill = PrismEnds(true, effects);
		Check(!prism.head.IsEqualApprox(prism.tail), "new effects: Prism Thread's colors drift along it");
		Check(prismStill.head.IsEqualApprox(prismStill.tail), "new effects: Prism Thread under ReducedMotion keeps its colors still");
		Check(prism.head.S < 0.5f, $"new effects: Prism Thread stays calm (saturation {prism.head.S:0.00})");
		RouteStyle.ApplyPalette(false);
		// Read with Reduced Motion on, to compare against prismStill under the same setting.
		Color lightHead = PrismEnds(true, effects).head;
		RouteStyle.ApplyPalette(true);
		Check(prismStill.head.Luminance > lightHead.Luminance, "new effects: Prism Thread is paler on a dark board, deeper on a light one");
		MotionSettings.ReducedMotion = false;
		var prismPath = new ArrowPath(0, [new GridPos(2, 1), new GridPos(3, 1), new GridPos(3, 2)]);
		// The true argument is read here as the gold ladder flag, since the check expects the gold
		// look on this piece.
		var goldPiece = new ArrowVisual(prismPath, 64, new Vector2(160, 96), 6, 3, null, true, effects[2]);
		var plainPiece = TrailPiece(effects[2]);
		AddChild(goldPiece);
		AddChild(plainPiece);
		goldPiece.BeginExit(clearWave: false);
		plainPiece.BeginExit(clearWave: false);
		// Both are measured against the gold piece's own color, so closer means the gold look
		// held.
		Check(ColorDistance(goldPiece.PrismColorAt(64), goldPiece.CurrentColor) < ColorDistance(plainPiece.PrismColorAt(64), goldPiece.CurrentColor),
			"new effects: on a gold ladder route Prism Thread keeps the gold look");
		goldPiece.Free();
		plainPiece.Free();

		// Shop: buying, adopting and selling back the new effects.
		await CheckNewEffectsShop();

		MotionSettings.ReducedMotion = savedMotion;
		RouteStyle.ApplyPalette(savedDark);
	}

	/// <summary>Straight-line distance between two colours in RGB.</summary>
	private static float ColorDistance(Color a, Color b) =>
		Mathf.Sqrt((a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B));

	/// <summary>True when the readings climb from the first to a peak inside the run, then fall
	/// from it to the last.</summary>
	private static bool RisesThenFalls(List<float> values)
	{
		int peak = values.IndexOf(values.Max());
		return peak > 0 && peak < values.Count - 1;
	}
}
