using Godot;
using System;
using System.Linq;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Editor-state screenshots for the profile name change: the edit-profile row with the
/// Change-Name button in each cost state (free / floor / one-token), then the shop row
/// before and after it is bought.
///
///   godot --path . --rendering-driver opengl3 --write-movie out/shots/name-change/f.png \
///     --fixed-fps 20 --quit-after 30 res://tests/NameChangeShot.tscn -- \
///     theme=dark|light out="C:/Users/dev/Dropbox/ArrowFlow-dev-shots/name-change"
/// </summary>
public partial class NameChangeShot : Node
{
	public override void _Ready()
	{
		// Arguments after "--" only, split on the first '=' so values may hold '='; items without
		// '=' are dropped, and a repeated key throws.
		var opts = OS.GetCmdlineUserArgs()
			.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
			.ToDictionary(p => p[0], p => p[1]);
		// Any theme value other than exactly "dark", or none at all, gives the light palette.
		bool dark = opts.GetValueOrDefault("theme") == "dark";
		string outDir = opts.GetValueOrDefault("out", ProjectSettings.GlobalizePath("user://shots/name-change"));
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		RouteStyle.ApplyPalette(dark);

		var director = new Director { OutDir = outDir, Prefix = dark ? "dark_" : "light_" };
		// Deferred because the root is still setting up its children during _Ready; the director
		// outlives this scene when the scene is changed.
		GetTree().Root.CallDeferred(Node.MethodName.AddChild, director);
	}

	partial class Director : Node
	{
		public string OutDir = "", Prefix = "";

		/// <summary>
		/// Run is not awaited here, so an exception inside it does not reach Godot's caller.
		/// </summary>
		public override void _Ready() => Run();

		async System.Threading.Tasks.Task Frames(int n)
		{
			for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		void Save(string name)
		{
			// Prefix keeps the dark and light runs from overwriting each other in the same folder.
			string path = OutDir + "/" + Prefix + name;
			GetTree().Root.GetTexture().GetImage().SavePng(path);
			GD.Print("SHOT " + path);
		}

		async System.Threading.Tasks.Task Run()
		{
			// Disposed in finally, so the economy is released even if a node lookup or cast
			// throws.
			var server = new FakeEconomy { Coins = 700 };
			try
			{
				GetTree().ChangeSceneToFile("res://src/Gameplay/HomeScreen.tscn");
				// 120 frames lets the home scene load and settle before its nodes are looked up.
				await Frames(120);
				// From the home screen: the profile menu, then its Edit Name.
				HomeScreen home = (HomeScreen)GetTree().CurrentScene;
				((Button)home.GetNode("TopBar/ProfileBtn")).EmitSignal(BaseButton.SignalName.Pressed);
				await Frames(20);
				((Button)ProfilePopup.Open.GetNode("EditNameBtn")).EmitSignal(BaseButton.SignalName.Pressed);
				await Frames(20);
				// Single() throws unless exactly one edit screen is open.
				EditProfileScreen edit = ProfilePopup.Open.GetChildren(false)
					.OfType<EditProfileScreen>().Single();

				// Applies one cost state to the open dialog and saves the shot.
				async System.Threading.Tasks.Task Shot(string shot, bool free, long floor, long tokens,
					string name)
				{
					server.NameFree = free;
					server.NameFloorMs = floor;
					server.NameChanges = tokens;
					// The wallet is refreshed after all three fields are set so the dialog reads
					// one consistent cost state.
					OnlineEconomy.RefreshWallet();
					edit.NameInput.Text = name;
					edit.QueueRedraw();
					await Frames(20);
					Save(shot);
				}

				// 01 — the identity's first change: free of charge.
				string baseline = NetworkService.Instance.Username;
				// Passing the current username keeps the first shot showing an unchanged name.
				await Shot("01_edit_profile_free.png", free: true, floor: 0, tokens: 0, baseline);
				// 02 — one token, change available now.
				await Shot("02_edit_profile_token.png", free: false, floor: 0, tokens: 1, "NewArcher");
				// 03 — no tokens left.
				await Shot("03_edit_profile_none_change_now.png", free: false, floor: 0, tokens: 0, "NewArcher");
				// 04 — earned-floor cooldown.
				await Shot("04_edit_profile_floor.png", free: false,
					floor: 18_720_000, tokens: 1,
					"NewArcher");
				// 05 — back to the no-token state, save, then the shop row.
				await Shot("03_edit_profile_none_change_now.png", free: false, floor: 0, tokens: 0, "NewArcher");
				// Saving with no tokens left is what opens the shop panel looked up below.
				edit.Save();
				await Frames(40);
				Save("05_shop_name_change_row.png");
				// Single() requires the save to have opened exactly one shop panel.
				ShopPanel shop = edit.GetChildren(false).OfType<ShopPanel>().Single();
				((Button)shop.Strip.GetNode($"Stock{ShopStockStrip.IndexOf("name_change")}"))
					.EmitSignal(BaseButton.SignalName.Pressed);
				// 90 frames covers the purchase round trip before the owned state is captured.
				await Frames(90);
				Save("06_shop_name_change_owned.png");
				GetTree().Quit();
			}
			finally
			{
				server.Dispose();
			}
		}
	}
}
