/*
 * Captures the arena lobby's friend strip in two friend-list states, in both palettes, at 540x960.
 * Each PNG goes into a subfolder named by a command-line label. Economy RPCs are declined, and the
 * friend hook answers "friend_list" from the shared `list` string. That string is rewritten before
 * each fresh lobby is mounted, so every lobby reads the current state.
 */
using System;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>Zero online + three friends, both themes, at the shipped 540x960 size.</summary>
public partial class FriendsStripFitShot : Node
{
	private const string OutRoot =
		"C:/" + "Users/devuser/Dropbox/ArrowFlow-dev-shots/friends-strip-fit";

	/// <summary>
	/// The value n is padded to twelve digits to form the user_id tail, so n=3 ends in
	/// 000000000003.
	/// </summary>
	private static string Friend(int n, string name, string avatar, bool online, int level) =>
		"{\"user_id\":\"00000000-0000-4000-8000-" + n.ToString("000000000000") + "\"" +
		",\"username\":\"" + name + "\",\"avatar_url\":\"" + avatar + "\"" +
		",\"online\":" + (online ? "true" : "false") + ",\"level\":" + level + "}";

	public override void _Ready() => Run();

	private async Task Frames(int n = 3)
	{
		for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	private async Task Run()
	{
		// Output folder passed after "--": `-- before`. One binary, two runs.
		string label = Array.Find(OS.GetCmdlineUserArgs(), (a) => !a.StartsWith("--")) ?? "after";
		string dir = OutRoot + "/" + label;
		DirAccess.MakeDirRecursiveAbsolute(dir);
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		MotionSettings.ReducedMotion = true;
		OnlineEconomy.RpcForTest = (_, _, _) => false;
		string list = "";
		NetworkService.FriendRpcForTest = (rpc, _, done) =>
		{
			// Other RPCs report true but never call done, so they are claimed and left unanswered.
			if (rpc == "friend_list") done(new NakamaResponse(NakamaFailure.None, list));
			return true;
		};
		await Frames(2);
		foreach (bool dark in new[] { false, true })
		{
			RouteStyle.ApplyPalette(dark);
			foreach (string state in new[] { "zero-online", "three-frames" })
			{
				// zero: two friends, none online. three: all online,
				// including the longest username and a single-digit level.
				list = state == "zero-online"
					? "{\"friends\":[" + Friend(1, "NotNow", "avatar:03|frame:orbit", false, 18)
						+ "," + Friend(2, "SunnyOtter88", "avatar:05|frame:neon", false, 42) + "]}"
					: "{\"friends\":[" + Friend(1, "NotNowNobody", "avatar:03|frame:orbit", true, 18)
						+ "," + Friend(2, "SunnyOtter88", "avatar:05|frame:neon", true, 42)
						+ "," + Friend(3, "BRAVE-TURD-77", "avatar:07|frame:halving", true, 7) + "]}";
				// A full-screen background hosts each lobby, and freeing it at the end removes the
				// lobby too.
				var bg = new ColorRect { Color = RouteStyle.Background };
				bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
				AddChild(bg);
				var lobby = new ArenaLobbyScreen();
				bg.AddChild(lobby);
				await Frames(6);
				string p = $"{dir}/{state}-{(dark ? "dark" : "light")}.png";
				GetViewport().GetTexture().GetImage().SavePng(p);
				GD.Print("SHOT " + p);
				bg.QueueFree();
				await Frames(2);
			}
		}
		// The hooks are cleared only when every shot completes without throwing.
		NetworkService.FriendRpcForTest = null;
		OnlineEconomy.RpcForTest = null;
		GetTree().Quit(0);
	}
}
