using System;
using System.Collections.Generic;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// A bundle of route colours bought from the Cosmetics page. Each palette carries a
/// light-theme and a dark-theme colour array; a route's colour is the palette's array at that
/// theme. The default palette "none" has empty arrays, which means NO recolour — the game keeps
/// the exact colours it shipped with.
///
/// A route's colour is <c>palette[Abs(route.Id) % palette.Length]</c>, so colours cycle over distinct
/// ids. Which palette is in effect is a single global (see <see cref="Cosmetics.ActivePaletteId"/>).
///
/// Pure data; <c>ColorFor</c> is the lookup.
/// </summary>
public sealed record RoutePalette(string Id, string Name, int PriceCoins, Color[] Light, Color[] Dark)
{
	/// <summary>The "no recolour" sentinel — empty colour arrays, so every route keeps its original colour.</summary>
	public const string NoneId = "none";

	/// <summary>
	/// Both arrays are empty, so ColorFor always returns null for this palette in either theme.
	/// Resolve returns this instance for any unknown id.
	/// </summary>
	public static readonly RoutePalette None = new(NoneId, "None", 0, System.Array.Empty<Color>(), System.Array.Empty<Color>());

	/// <summary>
	/// Backs the public Category property, so the shop header text lives in one place.
	/// </summary>
	private const string PalettesCategory = "Route Palettes";

	/// <summary>Catalogue palettes; "none" is excluded (no shop row for it). Each has three colours per theme.</summary>
	private static readonly RoutePalette[] All = new RoutePalette[]
	{
		new("champagne", "Champagne", 300,
			new Color[] { new("#A1806B"), new("#8A6A58"), new("#977563") },
			new Color[] { new("#EBD5BE"), new("#E0C4AC"), new("#F0DEC8") }),
		new("jade", "Jade", 300,
			new Color[] { new("#1F8A70"), new("#2A6F5E"), new("#2F9484") },
			new Color[] { new("#5CC3A5"), new("#7AD3BC"), new("#4AA892") }),
		new("copper", "Copper", 300,
			new Color[] { new("#A8672D"), new("#8F5A33"), new("#B8733A") },
			new Color[] { new("#DE8A55"), new("#E8A070"), new("#E5946A") }),
	};

	/// <summary>The catalogue palettes; "none" is not listed (it's the implicit
	/// default — no shop row, never buyable).</summary>
	public static IReadOnlyList<RoutePalette> Catalog => All;

	/// <summary>Shop section header for the Route Palettes block.</summary>
	public static string Category => PalettesCategory;

	/// <summary>The route colour for <paramref name="routeId"/> under this palette at the given theme, or
	/// null when this palette has no colour for that theme (the "none" default) — null = leave ownColor.</summary>
	public Color? ColorFor(int routeId, bool dark)
	{
		// The theme picks the array on its own. A palette with colours for only one theme would
		// return null for the other and leave those routes uncoloured.
		var palette = dark ? Dark : Light;
		// Abs lets negative ids cycle too. With three colours, id 7 gives index 1 and id -4 also
		// gives index 1. Math.Abs throws OverflowException for int.MinValue. An empty array
		// returns null instead of dividing by zero.
		return palette.Length > 0 ? palette[Math.Abs(routeId) % palette.Length] : null;
	}

	/// <summary>Resolve a persisted id → the palette. Null/unknown id → <see cref="None"/> (reads
	/// empty arrays → no recolour). Case-sensitive.</summary>
	public static RoutePalette Resolve(string id) =>
		System.Array.Find(All, p => p.Id == id) ?? None;

	/// <summary>Find a purchasable (non-None) palette by id, or null when unknown. The shop's
	/// resolve-by-id step.</summary>
	public static RoutePalette? Find(string id) =>
		System.Array.Find(All, p => p.Id == id);
}
