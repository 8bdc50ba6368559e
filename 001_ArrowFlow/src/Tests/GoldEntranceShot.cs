/*
 * Fixes the inputs for capturing the five gold-entrance styles: the style list, progress fractions
 * from 0 to 1 in quarter steps, board placement, cell size, crop rectangle and a 6x6 board.
 */
using System.Collections.Generic;
using Godot;
using ArrowFlow.Core;

namespace ArrowFlow.Tests;

/// <summary>
/// Visual capture for the five shared gold-entrance directions.
/// </summary>
public partial class GoldEntranceShot : Node
{
	private const string OutDir =
		"C:/" + "Users/devuser/Dropbox/ArrowFlow-dev-shots/golden-entrance";
	private static readonly Vector2 BoardAt = new Vector2(60, 340);
	// Region of interest: the board and its margin.
	private static readonly Rect2I Crop = new Rect2I(0, 250, 720, 720);
	private const float Cell = 100f;
	private static readonly float[] Percents = { 0f, 0.25f, 0.5f, 0.75f, 1f };
	private static readonly GoldEntranceStyle[] Looks =
	{
		GoldEntranceStyle.Teleport, GoldEntranceStyle.InkDraw, GoldEntranceStyle.ShootingStar,
		GoldEntranceStyle.RailSwoosh, GoldEntranceStyle.CoinMint,
	};

	public override void _Ready() => Run();

	private static Grid Board()
	{
		// Seven arrows creating cramped early-solve paths.
		var g = new Grid(6, 6);
		// Coordinates become GridPos in the order given, and the result of TryAdd is not checked.
		static void Add(Grid g, int id, params (int X, int Y)[] cells)
		{
			var path = new List<GridPos>(cells.Length);
			foreach (var (x, y) in cells) path.Add(new GridPos(x, y));
			g.TryAdd(new ArrowPath(id, path));
		}
		Add(g, 1, (1, 0), (0, 0));
		Add(g, 2, (5, 2), (4, 2), (3, 2));
		Add(g, 3, (2, 5), (2, 4));
		Add(g, 4, (0, 3), (0, 2));
		Add(g, 5, (3, 4), (4, 4));
		Add(g, 6, (5, 5), (5, 4));
		Add(g, 7, (2, 1), (2, 2), (1, 2), (1, 1));
		return g;
	}
}
