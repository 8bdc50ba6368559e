// Visual proof for the keyboard-cursor skin: a cursored arrow on every shipped
// arrow color, on both palettes. Host passes the tag on argv
// (tools/shot.ps1 -S cursor --tag=<cursor-off|cursor-clear-dark|...>).
// Headless can't capture viewport pixels (dummy renderer →
// blank), so like every single-arrow shot this drives its own window live.
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class CursorShot : Node
{
	public override void _Ready() => Run();

	private const string OutDir = "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/keyboard-cursor";
	private const float Cell = 90f;

	private async Task Run()
	{
		// Unlike the other harnesses, this split is unbounded, so a tag containing '=' is cut at
		// its first '='; with no tag the files are named "shot-dark"/"shot-light".
		string tag = OS.GetCmdlineUserArgs()
			.Select(a => a.Split('='))
			.Where(p => p[0] == "--tag" && p.Length > 1)
			.Select(p => p[1]).FirstOrDefault() ?? "shot";
		DirAccess.MakeDirRecursiveAbsolute(OutDir);
		// Remembered so the palette the run found is put back before quitting.
		bool wasDark = RouteStyle.IsDark;

		foreach (bool dark in new[] { true, false })
		{
			RouteStyle.ApplyPalette(dark);
			var root = new Node2D();
			AddChild(root);
			root.AddChild(new ColorRect
			{
				Color = RouteStyle.Background,
				Size = new Vector2(720, 1280),
			});
			// One board per shipped skin: the default plus each selectable color.
			for (int i = 0; i < Skins.Length; i++)
				AddBoard(root, new Vector2(Cell, 30f + i * 305f), Skins[i].Skin);

			// Several frames let the new boards, cursor and highlight draw before the viewport is
			// read.
			for (int f = 0; f < 6; f++)
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			string path = $"{OutDir}/{tag}-{(dark ? "dark" : "light")}.png";
			GetViewport().GetTexture().GetImage().SavePng(path);
			GD.Print("SHOT " + path);
			root.QueueFree();
			// One frame lets the freed boards leave the tree so they don't show in the next
			// palette's shot.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		RouteStyle.ApplyPalette(wasDark);
		GetTree().Quit();
	}

	private static readonly (string Name, Color? Skin)[] Skins =
	{
		("default", null),
		("neon-pink", new Color("#FF2E88")),
		("teal", new Color("#2E9C8F")),
		("ember", new Color("#D94F3D")),
	};

	private static void AddBoard(Node parent, Vector2 at, Color? skin)
	{
		// 6x3 grid; every path below stays within x 0..5 and y 0..2, and the same 6 and 3 are
		// passed to each ArrowVisual.
		var grid = new Grid(6, 3);
		var arrows = new List<ArrowPath>
		{
			P(1, (2, 0), (1, 0), (0, 0)),
			P(2, (5, 0), (5, 1), (4, 1)),
			P(3, (0, 2), (0, 1), (1, 1)),
			P(4, (5, 2), (4, 2), (3, 2), (2, 2)),    // highlighted
		};
		// TryAdd's result is ignored; the paths are laid out not to overlap.
		foreach (var a in arrows)
			grid.TryAdd(a);

		var node = new GridNode { CellSize = Cell, Position = at };
		var cursor = new BoardCursor(node, () => grid, _ => { }, () => { }, () => { }, () => true);
		node.AddChild(cursor);
		var visuals = new Dictionary<int, ArrowVisual>();
		foreach (var a in arrows)
		{
			var v = new ArrowVisual(a, Cell,
				new Vector2((a.X + 0.5f) * Cell, (a.Y + 0.5f) * Cell),
				6, 3, skin);
			node.AddChild(v);
			visuals[a.Id] = v;
		}
		parent.AddChild(node);

		// a D press and release, then focus arrow 2 and mount the ring on arrow 4
		cursor._Input(new InputEventKey { PhysicalKeycode = Key.D, Pressed = true });
		cursor._Input(new InputEventKey { PhysicalKeycode = Key.D, Pressed = false });
		cursor.FocusOn(2);
		visuals[4].SetHighlighted(true);
	}

	private static ArrowPath P(int id, params (int X, int Y)[] cells) =>
		new(id, cells.Select(c => new GridPos(c.X, c.Y)).ToList());
}
