// Visual proof for CrashReportSheet — the collapsed-with-CTA and
// expanded-with-full-diagnostics states, in every palette. Renders in-process
// so the dark shots can run on Godot's software Vulkan path: some Windows GPU
// drivers crash on dark shaders on-screen, AND headless dummy-renderer frames
// capture blank, so the host (tools/shot.ps1 -Crash) drives this on the window.
//
// Args (after --): --out=DIR
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class CrashDrawerShot : Node
{
	/// <summary>
	/// _Ready does not await Run, so the harness runs as a fire-and-forget task driven by timers
	/// and frame signals; an exception inside it surfaces only through the task.
	/// </summary>
	public override void _Ready() => Run();

	private const string SampleException =
		"System.NullReferenceException: Object reference not set to an instance of an object.\n" +
		"   at ArrowFlow.UI.ShopPanel.BuildRows(Int32 count) in C:\\src\\UI\\ShopPanel.cs:line 88\n" +
		"   at ArrowFlow.UI.ShopPanel._Ready() in C:\\src\\UI\\ShopPanel.cs:line 41\n" +
		"   at Godot.Node.InvokeGodotClassMethod(godot_string_name& method) in Node.cs:line 2310";

	private async Task Run()
	{
		// Only "--key=value" args survive; the split keeps any later '=' in the value, and a
		// repeated key throws in ToDictionary.
		var args = OS.GetCmdlineUserArgs()
			.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
		string outDir = args.GetValueOrDefault("out", "C:/Users/builder/Dropbox/ArrowFlow-dev-shots/crash-drawer");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		// Fixed portrait window so every shot has the same size regardless of the host display.
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		await Wait(0.5);

		// The build timestamp is taken now, so the rendered report text differs on every run.
		string report = CrashReport.Build(SampleException, "0.12.3+ab12cd3", "Windows",
			new CrashReport.Snapshot("ShopScene", "—", "720x1280", "1170x2532"), DateTime.UtcNow);

		// start collapsed (the CTA default), prove the Details tap, in light then dark
		foreach (bool dark in new[] { false, true })
		{
			// The palette is switched before the backdrop and sheet are built, so both pick up the
			// new colors when created.
			RouteStyle.ApplyPalette(dark);
			string theme = dark ? "dark" : "light";
			var backdrop = new ColorRect { Color = RouteStyle.Background };
			backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			AddChild(backdrop);
			var sheet = new CrashReportSheet { ReportText = report };
			backdrop.AddChild(sheet);
			await Wait(0.6);                       // slide-in tween
			Save(outDir, $"collapsed_{theme}");
			// The sheet starts collapsed, so this single toggle is what yields the expanded shot.
			sheet.ToggleDetails();
			await Wait(0.3);
			Save(outDir, $"expanded_{theme}");
			// The backdrop owns the sheet, so freeing it removes both before the next palette's
			// pass.
			backdrop.QueueFree();
			await Wait(0.3);
		}
		GD.Print("CRASH DRAWER SHOTS SAVED to " + outDir);
		GetTree().Quit();
	}

	private async Task Wait(double seconds) =>
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	private void Save(string dir, string name) =>
		GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
}
