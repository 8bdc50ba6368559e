using Godot;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
	/// <summary>
	/// Screenshots the lobby home screen and the settings drawer at PHONE
	/// size (540x1170). A composite of the top rows of both shots, stacked
	/// one above the other, is saved too so the two can be compared.
	///   Run: godot --path . --script tests/ToolbarSizeShot.cs --quit-after 9999 2>&1 | tail -3
	/// </summary>
	public partial class ToolbarSizeShot : Node
	{
		const string OutDir = "res://build/shots/toolbar-size";
		const int RowPx = 150; // top row height at the 720px reference width

		public override void _Ready()
		{
			Run();
		}

		async System.Threading.Tasks.Task Frames(int n)
		{
			for (int i = 0; i < n; i++)
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		Image Save(string name)
		{
			var img = GetViewport().GetTexture().GetImage();
			var path = ProjectSettings.GlobalizePath(OutDir + "/" + name + ".png");
			img.SavePng(path);
			GD.Print("SHOT " + path);
			return img;
		}

		async System.Threading.Tasks.Task Run()
		{
			DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(OutDir));
			// Forces the mobile layout of the settings panel at this window size; it is reset to
			// null at the end.
			SettingsPanel.MobileOverrideForTest = true;
			DisplayServer.WindowSetSize(new Vector2I(540, 1170));
			await Frames(4);

			var home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
			AddChild(home);
			// Wait out the welcome tips so they exist before they are removed.
			await Frames(30);
			// remove the welcome/hint tips
			foreach (var n in GetTree().Root.FindChildren("*", recursive: true, owned: false))
				if (n is BottomDrawer)
					n.QueueFree();
			await Frames(30);

			var homeShot = Save("home-mobile");

			// now the settings drawer over the home screen
			var settings = new SettingsPanel { RestoreWordmarkOnClose = false };
			home.AddChild(settings);
			await Frames(10);
			var settingsShot = Save("settings-mobile");

			// composite: top = home top row, bottom = settings top row
			int scale = homeShot.GetWidth();
			// The row height is given for a 720px-wide layout, so scale it to the captured width;
			// at 540px wide, 150 becomes 113.
			int cut = Mathf.RoundToInt((float)RowPx * scale / 720f); // top row in output px
			// vertical offset of the letterboxed portrait 720x1280 viewport in the window
			int top = Mathf.Max(0, (homeShot.GetHeight() - Mathf.RoundToInt(scale * 1280f / 720f)) / 2);
			// Two row strips with a 4px black separator between them.
			var combined = Image.CreateEmpty(scale, cut * 2 + 4, false, homeShot.GetFormat());
			combined.Fill(Colors.Black);
			combined.BlitRect(homeShot, new Rect2I(0, top, scale, cut), Vector2I.Zero);
			combined.BlitRect(settingsShot, new Rect2I(0, top, scale, cut), new Vector2I(0, cut + 4));
			var cpath = ProjectSettings.GlobalizePath(OutDir + "/top-row-home-vs-settings.png");
			combined.SavePng(cpath);
			GD.Print("SHOT " + cpath);

			SettingsPanel.MobileOverrideForTest = null;
			GetTree().Quit(0);
		}
	}
}
