using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// The ripple-speed notch: how fast a shot (and a blocked shot's bounce-back) travels. Pure
/// helpers over the Settings slider value. Turning the ripple OFF is a separate flag the ripple
/// layer checks first; the notch defaults to <see cref="Default"/> and clamps to
/// <see cref="MinNotch"/>..<see cref="MaxNotch"/>.
///
/// The slider offers 1..5, slowest to fastest, linearly interpolated between the two ends:
/// notch 1 keeps the original pace (1.00×) and notch 5 gives the fastest 0.1×.
/// </summary>
public static class RippleSpeed
{
	/// <summary>
	/// The lerp divides by MaxNotch - MinNotch, so these two must never be equal. Changing either
	/// end respaces every notch's scale.
	/// </summary>
	public const int MinNotch = 1;
	public const int MaxNotch = 5;
	/// <summary>
	/// At 1.0 to 0.1 over four even steps of 0.225, notch 3 gives t = 0.5 and a scale of 0.55.
	/// Notch 2 gives 0.775.
	/// </summary>
	public const int Default = 3;

	/// <summary>The fastest scale the top notch reaches (0.1×). The slowest, notch 1, is exactly 1.0×.</summary>
	private const float FastestScale = 0.1f;

	/// <summary>Clamp a notch into the supported 1..5 range.</summary>
	public static int Clamp(int notch) => Mathf.Clamp(notch, MinNotch, MaxNotch);

	/// <summary>
	/// Duration multiplier for a notch (1..5): 1.00× at 1 → 0.1× at 5, linearly interpolated so the
	/// per-notch step is even. The ripple/bounce duration becomes <c>duration * scale</c>, so a
	/// larger scale means a longer, slower animation — notch 1 is the original speed.
	/// </summary>
	public static float DurationScale(int notch) =>
		Mathf.Lerp(1f, FastestScale, (Clamp(notch) - 1) / (float)(MaxNotch - MinNotch));

	/// <summary>The live ripple duration scale: the saved notch (or <see cref="Default"/>) mapped to 1.00..0.1×.</summary>
	public static float CurrentDurationScale => DurationScale(UserSettings.Instance?.RippleSpeedNotch ?? Default);
}
