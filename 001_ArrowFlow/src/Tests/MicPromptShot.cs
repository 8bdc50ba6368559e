/*
 * Captures the mic prompt behind the voice toggle, first in the light palette and then in the dark
 * one. Each pass loads the home screen, stubs the voice RPC and the MicAccess checks so access
 * reads as not granted, then opens the profile popup and presses its voice toggle. It saves three
 * PNGs as the ask times out and a late grant arrives. The finally block clears the RPC stub and
 * the ambient suppression, and deletes the override settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

// The send-voice mic prompt: tap "Send my voice" when mic access is not
// granted and this shot captures, in BOTH light and dark,
//  - "Asking..."       : access undetermined; the OS dialog unresolved.
//  - "Turn on in …"    : the asked-and-lost end state, after the ask times out.
//  - restart           : the grant lands afterwards; the toggle offers a restart.
public partial class MicPromptShot : Node
{
	public override void _Ready()
	{
		Run();
	}

	private async Task Run()
	{
		Dictionary<string, string> kv = Godot.OS.GetCmdlineUserArgs().Select((string a) => a.Split('=', 2)).Where((string[] p) => p.Length == 2)
			.ToDictionary((string[] p) => p[0], (string[] p) => p[1]);
		string outDir = kv.GetValueOrDefault("out", "C:/Users/devuser/Dropbox/ArrowFlow-dev-shots/mic-prompt");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		DisplayServer.WindowSetSize(new Vector2I(540, 960));
		await Wait(0.5);
		NetworkService.VoiceRpcForTest = (string _, string payload, Action<NakamaResponse> done) =>
		{
			// Echoes the requested state: any payload containing true is answered as enabled.
			done(new NakamaResponse(NakamaFailure.None, payload.Contains("true") ? "{\"enabled\":true}" : "{\"enabled\":false}"));
			return true;
		};
		try
		{
			bool[] array = new bool[2] { false, true };
			foreach (bool dark in array)
			{
				RouteStyle.ApplyPalette(dark);
				string theme = (dark ? "dark" : "light");
				HomeScreen home = GD.Load<PackedScene>("res://src/Gameplay/HomeScreen.tscn").Instantiate<HomeScreen>();
				AddChild(home);
				await Wait(0.8);
				// VoiceClips is reset before the MicAccess stubs and the disabled state are
				// applied, so each palette pass starts from the same not-granted state.
				VoiceClips.ResetForTest();
				VoiceClips.SuppressAmbientNode = true;
				MicAccess.AsksOnSwitch = () => true;
				MicAccess.Request = () => false;
				MicAccess.Granted = () => false;
				MicAccess.InputOn = () => false;
				// Points the mic settings at a scratch file, which the finally block deletes.
				MicAccess.OverridePath = "user://mic-prompt-shot.cfg";
				VoiceClips.SetEnabledForTest(false);
				// Anchors the popup 60 px in from the home screen's right edge.
				ProfilePopup.Toggle(home, home.Size.X - 60f);
				await Wait(0.4);
				Button toggle = ProfilePopup.Open.GetNode<Button>("VoiceToggleBtn");
				// Emitting Pressed runs the toggle's handler without any input event.
				toggle.EmitSignal(BaseButton.SignalName.Pressed);
				await Wait(0.3);
				Save(outDir, "asking_" + theme);
				// Advancing the ask timer by 2.1 s moves the prompt into the lost-ask state shown
				// next.
				VoiceClips.TickMicAsk(2.1, true);
				await Wait(0.3);
				Save(outDir, "denied_" + theme);
				// A second press followed by a granted permission callback produces the restart
				// offer.
				toggle.EmitSignal(BaseButton.SignalName.Pressed);
				VoiceClips.OnMicPermission("appleembedded.permission.AUDIO_RECORD", true);
				await Wait(0.3);
				Save(outDir, "restart_" + theme);
				ProfilePopup.Open?.Close();
				home.QueueFree();
				await Wait(0.3);
			}
		}
		finally
		{
			NetworkService.VoiceRpcForTest = null;
			VoiceClips.SuppressAmbientNode = false;
			VoiceClips.ResetForTest();
			DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath("user://mic-prompt-shot.cfg"));
		}
		GD.Print("MIC PROMPT SHOTS SAVED to " + outDir);
		GetTree().Quit();
	}

	private async Task Wait(double seconds)
	{
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
	}

	private void Save(string dir, string name)
	{
		GetViewport().GetTexture().GetImage()
			.SavePng(dir + "/" + name + ".png");
	}
}
