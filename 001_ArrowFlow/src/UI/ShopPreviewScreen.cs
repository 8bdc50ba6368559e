using System;
using System.Collections.Generic;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// Dedicated full-screen preview for ONE catalog item — reached by tapping
/// an item ICON in the shop. Never a purchase path — a preview is opt-in
/// navigation, not a buy action.
///
/// The chosen item is held in one typed field per catalog kind (Surface,
/// Skin, Effect, Form, Palette). Arrows are a small hand-built showcase
/// drawn by ArrowVisual (see PreviewPieces); the backdrop is the real
/// board surface art for the previewed, composed or equipped surface.
///
/// The header band uses the route's own background tint (HeaderBandColor),
/// with the back arrow and the item's title in the shared TopBar row.
[ScriptPath("res://src/UI/ShopPreviewScreen.cs")]
internal sealed partial class ShopPreviewScreen : Control
{
	public BoardSurface Surface;
	public ArrowSkin Skin;
	public ArrowEffect Effect;
	public ArrowForm Form;
	public RoutePalette Palette;
	// The surface and skin the chosen item is composed with — used when no
	// Surface or Skin of its own is set.
	public BoardSurface ComposedSurface;
	public ArrowSkin ComposedSkin;

	private const float HeaderCenterY = 69.5f;
	private const float HeaderRuleH = 2f;

	internal const float HeaderBandHeight = 139f;

	private PreviewPieces _pieces;

	internal static Color HeaderBandColor => RouteStyle.Background;

	public ShopPreviewScreen()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Stop keeps taps from falling through to the shop underneath and lets _GuiInput receive
		// them.
		MouseFilter = MouseFilterEnum.Stop;
	}

	public override void _Ready()
	{
		// This is an invisible hit area placed over the back arrow drawn in _Draw. Because it is a
		// child, it takes the tap before this control's _GuiInput sees it.
		var back = new Button { Name = "BackBtn", Position = TopBar.BackHitRect(268f).Position, Size = TopBar.BackHitRect(268f).Size };
		// One empty stylebox is shared by all four states, so the button never draws over the
		// painted header.
		var noStyle = new StyleBoxEmpty();
		back.AddThemeStyleboxOverride("normal", noStyle);
		back.AddThemeStyleboxOverride("hover", noStyle);
		back.AddThemeStyleboxOverride("pressed", noStyle);
		back.AddThemeStyleboxOverride("focus", noStyle);
		back.Pressed += Close;
		AddChild(back);

		SpawnSamplePieces();
	}

	private void Close()
	{
		// Close plays the sound and frees the screen. Every exit route (the button, Escape, a tap
		// or the mouse back button) goes through here.
		AudioManager.Instance?.PlaySfx("ui_open");
		QueueFree();
	}

	// Escape closes the preview; the header row's TopBar.BackHitRect arrow
	// is the mouse/tap way out.
	public override void _UnhandledKeyInput(InputEvent @event)
	{
		if (@event is InputEventKey ek && ek.Pressed && !ek.Echo
			&& ek.Keycode == Key.Escape)
		{
			Close();
			// Marking the key as handled stops Escape from also reaching screens underneath this
			// one.
			GetViewport().SetInputAsHandled();
		}
	}

	// Everything on this screen is a preview — any tap (the back arrow's own
	// hit is swallowed by its Button above this and never reaches here) or
	// the mouse back button closes it.
	public override void _GuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton mb && mb.Pressed
			&& (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Xbutton1))
		{
			Close();
			AcceptEvent();
		}
	}

	/// <summary>
	/// The title comes from the first item kind that is set, checked in this fixed order. When
	/// nothing is set it is empty.
	/// </summary>
	private string Title => Surface?.Name ?? Skin?.Name ?? Effect?.Name ?? Form?.Name ?? Palette?.Name ?? "";

	// The surface the preview is drawn over — the chosen Surface, else the
	// composed one, else the equipped surface. Null when the equipped
	// surface is the `default` one.
	private BoardSurface BackdropSurface
	{
		get
		{
			BoardSurface bs = Surface ?? ComposedSurface;
			if (bs == null)
			{
				// The `default` surface yields null, so _Draw paints the flat route background
				// instead of surface art.
				if (Cosmetics.Instance.EquippedSurfaceId == "default") { return null; }
				bs = BoardSurface.Resolve(Cosmetics.Instance.EquippedSurfaceId);
			}
			return bs;
		}
	}

	private bool DarkMaterial
	{
		get
		{
			BoardSurface bs = BackdropSurface;
			// When there is no backdrop surface, the lifted comparison is false and the route
			// background decides instead. Both checks treat a value below 0.5 as dark.
			return bs?.BaseColor.V < 0.5f || (bs == null && RouteStyle.Background.V < 0.5f);
		}
	}

	internal bool DarkMaterialForTest => DarkMaterial;

	public override void _Draw()
	{
		Vector2 vp = GetViewport().GetVisibleRect().Size;

		// Each selection's preview is rendered the way the real board renders
		// its surface — the surface art itself, not a flat route tint.
		BoardSurface bs = BackdropSurface;
		if (bs != null)
		{
			// The surface art is requested at the viewport's pixel size. When it returns null,
			// nothing is drawn under the header, with no flat fallback.
			Texture2D art = BoardSurfaceArt.Get(bs, (int)vp.X, (int)vp.Y);
			if (art != null) { DrawTextureRect(art, new Rect2(Vector2.Zero, vp), false); }
		}
		else
		{
			// `default` selection only.
			DrawRect(new Rect2(Vector2.Zero, vp), RouteStyle.Background);
		}

		// A dark material gets light ink so the hint text stays readable.
		Color ink = DarkMaterial ? RouteStyle.PanelCream : RouteStyle.TextDark;

		// The menu's header band with its warm rule, back arrow and title.
		DrawRect(new Rect2(0, 0, vp.X, HeaderBandHeight), HeaderBandColor);
		// The 2 px rule sits inside the bottom of the 139 px band, from y = 137 to y = 139.
		DrawRect(new Rect2(0, HeaderBandHeight - HeaderRuleH, vp.X, HeaderRuleH),
			new Color(RouteStyle.TitleWarm, 0.35f));

		TopBar.DrawRowIcon(this, "arrow-back-up", new Vector2(72f, HeaderCenterY), RouteStyle.TitleWarm);
		DrawString(UiType.SemiBold, new Vector2(72f + TopBar.IconPx / 2f + 12f, HeaderCenterY + UiType.Body / 2.8f),
			"Back", HorizontalAlignment.Left, -1f, UiType.Body, RouteStyle.TextDark);
		TopBar.DrawRowTitle(this, Title, Size.X);

		var hint = UiType.Medium.GetStringSize("This is how the level will look", HorizontalAlignment.Center, -1f, UiType.Body);
		// The hint lines sit 88 and 56 px above the bottom edge and are centred using their
		// measured width.
		DrawString(UiType.Medium, new Vector2((Size.X - hint.X) / 2f, Size.Y - 88f + UiType.Body / 2.8f),
			"This is how the level will look", HorizontalAlignment.Left, -1f, UiType.Body, new Color(ink, 0.6f));
		var dismiss = UiType.Medium.GetStringSize("Tap anywhere to close", HorizontalAlignment.Center, -1f, UiType.Body);
		DrawString(UiType.Medium, new Vector2((Size.X - dismiss.X) / 2f, Size.Y - 56f + UiType.Body / 2.8f),
			"Tap anywhere to close", HorizontalAlignment.Left, -1f, UiType.Body, new Color(ink, 0.6f));
	}

	private void SpawnSamplePieces()
	{
		Vector2 vp = GetViewport().GetVisibleRect().Size;
		const float cell = 64f;
		const int columns = 6;
		const int rows = 3;

		_pieces = new PreviewPieces
		{
			Cell = cell,
			Skin = Skin ?? ComposedSkin,
			Effect = Effect,
			Form = Form,
			Palette = Palette,
			Position = new Vector2(vp.X / 2f - columns * cell / 2f, vp.Y / 2f - rows * cell / 2f),
		};
		AddChild(_pieces);
	}

	internal int WakeCountForTest => _pieces?.WakeCount ?? 0;
	internal void StepForTest(double delta) => _pieces?.Advance(delta);

	public override void _Process(double delta)
	{
		// The animation is advanced from here rather than from PreviewPieces' own _Process, so
		// tests can drive it through StepForTest.
		_pieces?.Advance(delta);
	}
}

/// A small static-grid showcase of sample paths — a bend, a vertical and a
/// horizontal straight run, plus a second straight run only when a form or
/// palette is previewed. Drawn through ArrowVisual itself rather than
/// re-deriving path geometry, so the shop preview can never drift from the
/// actual board.
internal sealed partial class PreviewPieces : Node2D
{
	private static readonly (int headIndex, GridPos[])[] Shapes = new (int, GridPos[])[]
	{
		(0, new[] { new GridPos(1, 1), new GridPos(2, 1), new GridPos(2, 2) }), // L-bend
		(1, new[] { new GridPos(3, 0), new GridPos(3, 1), new GridPos(3, 2) }), // vertical straight
		(2, new[] { new GridPos(4, 2), new GridPos(5, 2) }),                    // horizontal straight
		(3, new[] { new GridPos(4, 0), new GridPos(5, 0) }),                    // horizontal straight, form/palette only
	};
	internal const int Columns = 6;
	internal const int Rows = 3;

	public ArrowSkin Skin;
	public ArrowEffect Effect;
	public ArrowForm Form;
	public RoutePalette Palette;
	// Exit loop, only while an effect is previewed: every piece lives for
	// ExitStartSec, then exits staggered by ExitStaggerSec in spawn order,
	// and the whole batch respawns every CycleSec.
	private const double ExitStartSec = 1.0;
	private const double ExitStaggerSec = 0.45;
	private const double CycleSec = 3.4;
	public float Cell = 64f;

	private readonly List<ArrowVisual> _pieces = new();
	private double _cycleT;

	public PreviewPieces()
	{
		Name = "SamplePieces";
	}

	public override void _Ready()
	{
		Spawn();
	}

	// Number of pieces whose wake is currently visible.
	internal int WakeCount => _pieces.Count(p => p.WakeVisible);

	// Free and rebuild every piece. Called from _Ready (first batch) and on
	// each cycle boundary (replays the full staggered exit).
	private void Spawn()
	{
		// QueueFree only frees each piece at the end of the frame, so the list is cleared at once
		// and the new batch is built alongside the old nodes.
		foreach (ArrowVisual p in _pieces) { p.QueueFree(); }
		_pieces.Clear();

		// A form or palette preview adds the fourth sample and leaves the
		// stroke to the form/palette; otherwise the stroke is the chosen
		// skin's, else the equipped skin's when an effect is previewed,
		// else the route stroke.
		bool formRequested = Form != null || Palette != null;
		// A null stroke hands the colour to the form or palette. For an effect preview without a
		// skin, the equipped skin's fixed stroke is used. The route stroke is the fallback when
		// neither gives one.
		Color? previewStroke = formRequested
			? null
			: (Skin?.FixedStroke ?? (Effect != null ? ArrowSkin.Resolve(Cosmetics.Instance.EquippedSkinId).FixedStroke : (Color?)null) ?? RouteStyle.Stroke);

		foreach ((int headIndex, GridPos[] path) in Shapes)
		{
			// The fourth shape appears only for a form or palette preview, so an effect-only
			// preview cycles three pieces.
			if (headIndex == 3 && !formRequested) { continue; }
			// Only the fourth sample is drawn with mirrorHolding set.
			bool mirrorHolding = headIndex == 3;
			var formPath = new ArrowPath(headIndex, path);
			var origin = new Vector2((formPath.X + 0.5f) * Cell, (formPath.Y + 0.5f) * Cell);
			// The showcase grid's own bounds.
			var visual = new ArrowVisual(formPath, Cell, origin, Columns, Rows, previewStroke,
				mirrorHolding, Effect, Form, Palette);
			AddChild(visual);
			_pieces.Add(visual);
			// Only an effect preview animates: a staggered entrance, unless
			// motion is reduced.
			if (Effect != null && !MotionSettings.ReducedMotion)
			{
				// _pieces.Count already includes this piece, so the entrance delays run 0.12,
				// 0.24, 0.36 (and 0.48) seconds, and even the first piece waits 0.12 seconds.
				visual.BeginEnter(_pieces.Count * 0.12);
			}
		}
	}

	// Drives the exit loop; does nothing unless an effect is previewed, so
	// the plain preview stays still.
	internal void Advance(double delta)
	{
		if (Effect == null) { return; }
		double before = _cycleT;
		_cycleT += delta;
		if (_cycleT >= CycleSec)
		{
			Spawn();
			_cycleT = 0.0;
			// Resetting before to -1 makes every fade threshold count as not yet crossed, so the
			// fresh batch replays its whole exit from the start. The cycle resets to zero rather
			// than carrying the overshoot, so each new cycle begins exactly at the respawn.
			before = -1.0;
		}
		for (int i = 0; i < _pieces.Count; i++)
		{
			double fadeAt = ExitStartSec + i * ExitStaggerSec;
			// A piece exits once, on the frame _cycleT first reaches its threshold. With three
			// pieces the exits start at 1.0, 1.45 and 1.9 seconds; with four, the last starts at
			// 2.35, still inside the 3.4 second cycle.
			if (before < fadeAt && _cycleT >= fadeAt) { _pieces[i].BeginExit(false); }
		}
		float step = (float)delta;
		foreach (ArrowVisual piece in _pieces) { piece.Step(step); }
	}
}
