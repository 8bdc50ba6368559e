using System;
using Godot;
using GColor = Godot.Color;

namespace ArrowFlow.UI;

// Fills its rect from a backdrop_*.gdshader.
//
// Mouse filter Ignore, so input passes through to the controls beneath.
public partial class AnimatedBackdrop : Control
{
	// One decorative animation. The number is what gets serialized, so keep
	// appending rather than reordering.
	public enum BackdropMode
	{
		GildedDust = 0,
		RoyalBoard = 1,
		ArrowWeave = 2,
	}

	// Full periods in seconds: 14, 16 and 9 s give a combined cycle of 1008 s.
	internal const float DustPeriod = 14f;
	internal const float BoardPeriod = 16f;
	internal const float WeavePeriod = 9f;

	// Phase of the still frame reduced motion gets.
	private const float StillPhase = 0.25f;

	private const float TwoPi = 6.28318530f;

	// Mote brightness bounds.
	private const float DustMinAlpha = 0.10f;
	private const float DustMaxAlpha = 0.35f;

	// Arrow weave brightness: a faint ledger strip that lifts to a glint at the
	// sweeping crest.
	private const float WeaveBaseAlpha = 0.06f;
	private const float WeavePeakAlpha = 0.22f;

	private BackdropMode _mode;
	public BackdropMode Mode
	{
		get => _mode;
		set
		{
			_mode = value;
			// Before _Ready no shader is loaded, so the setter only stores the mode and _Ready
			// loads it later.
			if (_material.Shader != null)
			{
				UseShader();
			}
		}
	}

	// Multiplier on the per-mode peak opacity.
	private float _strength = 1f;
	public float Strength
	{
		get => _strength;
		set
		{
			_strength = value;
			QueueRedraw();
		}
	}

	// Paint the opaque game-board colour before the animation.
	private bool _paintBase;
	public bool PaintBase
	{
		get => _paintBase;
		set
		{
			_paintBase = value;
			QueueRedraw();
		}
	}

	private readonly ShaderMaterial _material = new ShaderMaterial();

	// Counted so a test can prove the animation step and the draw body ran.
	internal int RedrawRequests { get; private set; }
	internal int DrawCount { get; private set; }

	// Explicit phase for frame capture. Null animates from the clock; a set
	// value wins over reduced motion.
	internal float? PhaseOverride
	{
		get => _phaseOverride;
		set
		{
			_phaseOverride = value;
			QueueRedraw();
		}
	}

	// Which shader each mode loads, in enum declaration order.
	private static readonly string[] ShaderPaths =
	{
		"res://assets/shaders/backdrop_dust.gdshader",
		"res://assets/shaders/backdrop_board.gdshader",
		"res://assets/shaders/backdrop_weave.gdshader",
	};

	// Uniform names the shaders read. Cached because SetShaderParameter
	// takes a StringName and these are set every animated frame.
	private static readonly StringName ParamPhase = "phase";
	private static readonly StringName ParamShift = "shift";
	private static readonly StringName ParamRayAngles = "ray_angles";
	private static readonly StringName ParamRectSize = "rect_size";
	private static readonly StringName ParamInk = "ink";
	private static readonly StringName ParamGain = "gain";
	private static readonly StringName ParamBase = "base_color";

	private float? _phaseOverride;
	// Last uniform values written to _material, for change suppression in
	// PushUniforms. Stale on construction and after every UseShader(), since a
	// new shader program has no uniform state worth matching.
	private GColor _inkSent;
	private GColor _baseSent;
	private float _gainSent;
	private Vector2 _sizeSent;
	private bool _styleStale = true;

	public AnimatedBackdrop()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Material = _material;
	}

	public override void _Ready()
	{
		UseShader();
	}

	// Loads the current mode's shader and marks every uniform for resending.
	private void UseShader()
	{
		// Indexes ShaderPaths by the enum's value, so the array order must match the enum; a mode
		// outside 0..2 throws IndexOutOfRangeException here.
		_material.Shader = GD.Load<Shader>(ShaderPaths[(int)_mode]);
		_styleStale = true;
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		// Zero work under reduced motion or while hidden: no uniform push.
		if (MotionSettings.ReducedMotion || !IsVisibleInTree())
		{
			return;
		}
		// This only counts calls and does not request a redraw.
		RedrawRequests++;
		PushUniforms();
	}

	// Position through the current period, in [0, 1). A set override wins over
	// reduced motion.
	private float CurrentPhase()
	{
		if (PhaseOverride is float phase)
		{
			return phase;
		}
		if (!MotionSettings.ReducedMotion)
		{
			// At 30.5 s in dust mode the phase is 2.5 / 14 ≈ 0.179.
			return PhaseAt(Time.GetTicksMsec() / 1000.0, PeriodOf(_mode));
		}
		return StillPhase;
	}

	// Ink colour for the current theme. Intensity lives on the gain uniform.
	private static Color Ink => RouteStyle.IsDark
		? RouteStyle.StarHighlight.Lerp(RouteStyle.TextGold, 0.45f)
		: RouteStyle.TextGold;

	// 0.7 on the light theme rises to 1.0 on the dark theme, where the same ink
	// has to fight a near-black board to stay visible.
	private static float ThemeGain => RouteStyle.IsDark ? 1.0f : 0.7f;

	// Style uniforms are resent only when stale or changed; the phase-driven
	// uniforms for the current mode go out on every call.
	private void PushUniforms()
	{
		Color ink = Ink;
		float gain = Strength * ThemeGain;
		// When PaintBase is off, base_color gets default, which is transparent black.
		Color paint = PaintBase ? RouteStyle.Background : default;
		Vector2 size = Size;

		// Right after UseShader every uniform is stale, so the first push sends all four whatever
		// they hold.
		if (_styleStale || ink != _inkSent)
		{
			_material.SetShaderParameter(ParamInk, _inkSent = ink);
		}
		if (_styleStale || gain != _gainSent)
		{
			_material.SetShaderParameter(ParamGain, _gainSent = gain);
		}
		if (_styleStale || paint != _baseSent)
		{
			_material.SetShaderParameter(ParamBase, _baseSent = paint);
		}
		if (_styleStale || size != _sizeSent)
		{
			_material.SetShaderParameter(ParamRectSize, _sizeSent = size);
		}
		// Cleared only after all four style uniforms have gone out, so a new shader never misses
		// one.
		_styleStale = false;

		float phase = CurrentPhase();
		switch (_mode)
		{
			case BackdropMode.GildedDust:
				_material.SetShaderParameter(ParamPhase, phase);
				_material.SetShaderParameter(ParamRayAngles, new Vector3(
					RayAngle(0, phase), RayAngle(1, phase), RayAngle(2, phase)));
				break;
			case BackdropMode.RoyalBoard:
				_material.SetShaderParameter(ParamShift, BoardShift(phase));
				break;
			case BackdropMode.ArrowWeave:
				_material.SetShaderParameter(ParamPhase, phase);
				break;
		}
	}

	// Columns needed to cover `width`, times the four motes each column carries.
	internal static int DustCountFor(float width) => (int)MathF.Ceiling(width / DustColumnWidth) * DustPerColumn;

	internal const float DustColumnWidth = 40f;
	internal const int DustPerColumn = 4;

	// PCG hash, which lets the C# path reproduce a mote's position without
	// rendering it.
	internal static uint Pcg(uint v)
	{
		v = v * 747796405u + 2891336453u;
		uint w = ((v >> (int)((v >> 28) + 4u)) ^ v) * 277803737u;
		return (w >> 22) ^ w;
	}

	// Seconds are doubles so the modulo stays precise over long sessions.
	internal static float PhaseAt(double seconds, float period) => (float)((seconds % period) / period);

	internal static float PeriodOf(BackdropMode mode) => mode switch
	{
		BackdropMode.RoyalBoard => BoardPeriod,
		BackdropMode.ArrowWeave => WeavePeriod,
		_ => DustPeriod,
	};

	// Position, radius and alpha of mote `i` at phase `p`.
	internal static DustMote DustAt(int i, float p, Vector2 size)
	{
		uint h = Pcg((uint)(i + 1_013));
		// i / DustPerColumn picks the column, and the hash adds an offset in [0, 1). Mote 5
		// therefore lands at x in [40, 80).
		float x = (i / DustPerColumn + (h & 0xFF) / 256f) * DustColumnWidth;
		float f0 = ((h >> 8) & 0xFF) / 256f;
		// Lane is 1 or 2. Because it is a whole number, phase 0 and phase 1 give the same y, so
		// the loop has no jump.
		int lane = 1 + (int)((h >> 16) & 1);
		// Radius ranges from 0.6 to 2.4.
		float rise = 0.6f + ((h >> 17) & 0x7F) / 127f * 1.8f;

		// Y runs from -10 to size.Y + 10, so motes enter and leave past the edges instead of
		// popping in.
		float y = Frac(f0 - p * lane) * (size.Y + 20f) - 10f;
		float x2 = x + MathF.Sin(TwoPi * (p * lane + f0)) * 8f;
		float twinkle = 0.5f + 0.5f * MathF.Sin(TwoPi * (p * 3f + f0));
		return new DustMote(new Vector2(x2, y), rise, DustMinAlpha + 0.25f * twinkle);
	}

	/// <summary>
	/// The three rays sit at -0.35, -0.05 and 0.25, each swaying by ±0.05 and offset by a third of
	/// a period from the next.
	/// </summary>
	internal static float RayAngle(int i, float p) =>
		-0.35f + i * 0.3f + MathF.Sin(TwoPi * (p + i / 3f)) * 0.05f;

	/// <summary>
	/// Runs from 0 at p = 0 up to 2 at p = 0.5, then back to 0, so the board wraps without a jump.
	/// </summary>
	internal static float BoardShift(float p) => 1f - MathF.Cos(TwoPi * p);

	// CPU reference for the weave alpha at a point.
	internal static float WeaveAlphaAt(float x, float y, Vector2 size, float p)
	{
		float sum = Frac((x + y) / (size.X + size.Y) - p + 1f);
		// The glint is nonzero only within 0.125 of the crest at 0.5. At sum = 0.6 it is 0.2,
		// squared to 0.04, which gives an alpha of about 0.066. At the crest the alpha reaches
		// 0.22.
		float glint = MathF.Max(0f, 1f - MathF.Abs(sum - 0.5f) * 8f);
		return WeaveBaseAlpha + (WeavePeakAlpha - WeaveBaseAlpha) * glint * glint;
	}

	private static float Frac(float v) => v - MathF.Floor(v);

	internal readonly record struct DustMote(Vector2 Position, float Radius, float Alpha);

	public override void _Draw()
	{
		DrawCount++;
		// _Draw runs after any QueueRedraw, including Strength and PaintBase changes, and it still
		// runs under reduced motion when _Process skips. Forcing a full resend here lets those
		// changes reach the shader.
		_styleStale = true;
		PushUniforms();
		// The rect only gives the shader a surface covering the whole control. White is a neutral
		// input; the visible colour comes from the shader.
		DrawRect(new Rect2(Vector2.Zero, Size), Colors.White);
	}
}
