/*
 * Renders the voice-clip UI offscreen and saves each state as a PNG, once for every pairing of the
 * light or dark palette with a 1x or 1.5x scale. Run swaps the friend, voice and economy RPC hooks
 * for canned replies and walks through the scenes. Each scene goes through Shoot, which resets
 * voice state, installs ShotMic, builds a fresh SubViewport, opens the scene, runs an optional
 * action and then writes the image. A finally block clears every hook and restores the palette,
 * even if a shot throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

public partial class VoiceClipsShot : Node
{
	/// <summary>
	/// Logical layout size: Shoot stretches it over a SubViewport of Base times scale, so 1.5
	/// renders 1080x1920 pixels while the layout still sees 720x1280.
	/// </summary>
	static readonly Vector2I Base = new(720, 1280);
	const string Pounder = "00000000-0000-4000-8000-0000000000b2";

	public override void _Ready() => _ = Run();

	async Task Run()
	{
		// Reads user args of the form key=value, splitting on the first '=' only; args without '='
		// are dropped, and a repeated key makes ToDictionary throw.
		var args = OS.GetCmdlineUserArgs().Select(a => a.Split('=', 2))
			.Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
		var outDir = args.GetValueOrDefault("out", @"C:/Users/shotuser/Dropbox/ArrowFlow-dev-shots/voice-client");
		DirAccess.MakeDirRecursiveAbsolute(outDir);
		MotionSettings.ReducedMotion = false;
		// Kept so the finally block can put back the palette that was active before the loop
		// switched it.
		var wasDark = RouteStyle.IsDark;

		// Identity through the real card module: a row scoped "friend" is THIS player's clip.
		NetworkService.FriendRpcForTest = (rpc, _, done) =>
		{
			// Only player_card gets a real card body; every other friend RPC just answers ok.
			done(new NakamaResponse(NakamaFailure.None,
				rpc == "player_card" ? AutoFlowTest.V2Json("QuietHeron2207", true, true, false, false, false, 3, 1, true, 12, "US", 14L) : "{\"ok\":true}"));
			return true;
		};
		NetworkService.VoiceRpcForTest = (rpc, _, done) =>
		{
			// voice_list returns three clips: two from Pounder (one arena-scoped, one
			// friend-scoped) and one friend-scoped clip from another user, so the inbox shows rows
			// from two senders.
			var body = rpc switch
			{
				"voice_list" => "{\"clips\":[{\"clip_id\":\"a1\",\"from_user_id\":\"" + Pounder + "\",\"from_username\":\""
					+ "QuietHeron2207" + "\",\"context\":\"arena:d-shot\",\"ms\":3200,\"created_at\":1790000000000},"
					+ "{\"clip_id\":\"f1\",\"from_user_id\":\"" + Pounder + "\",\"from_username\":\"" + "QuietHeron2207"
					+ "\",\"context\":\"friend\",\"ms\":4100,\"created_at\":1790000000001},"
					+ "{\"clip_id\":\"f2\",\"from_user_id\":\"x\",\"from_username\":\"SunnyOtter5034\",\"context\":\"friend\","
					+ "\"ms\":2000,\"created_at\":1790000000002}]}",
				"voice_pref" => "{\"enabled\":true}",
				"voice_fetch" => "{\"data_b64\":\"" + Convert.ToBase64String(new byte[1600]) + "\"}",   // 0.1s — no decode cost
				_ => "{\"ok\":true}"
			};
			done(new NakamaResponse(NakamaFailure.None, body));
			return true;
		};
		OnlineEconomy.RpcForTest = (_, _, _) => false;
		try
		{
			foreach (var dark in new[] { false, true })
			{
				RouteStyle.ApplyPalette(dark);
				foreach (var scale in new[] { 1f, 1.5f })
				{
					// Builds the file-name suffix, for example "dark_1.5x".
					var tag = (dark ? "dark" : "light") + "_" + (scale == 1f ? "1x" : "1.5x");

					// Hold to talk; recording feedback; the inline permission line; the mic declined.
					await Shoot(outDir, "card_hold_to_talk_" + tag, scale, Card);
					await Shoot(outDir, "card_recording_" + tag, scale, Card, async (host, card) =>
					{
						VoiceClips.MicExplained = true;          // recording through the hold, no popup framing
						card.MicButton.Press(Vector2.Zero);
						await Wait(1.6);                         // tone bursts through the real module + timer
					});
					await Shoot(outDir, "card_permission_line_" + tag, scale, Card, async (host, card) =>
					{
						VoiceClips.MicExplained = false;         // the first tap asks
						SettingsContent.MobileOverrideForTest = true;   // a web phone: the inline line
						card.MicButton.Press(Vector2.Zero);
						await Wait(0.3);
						// Cleared right after the press so later shots do not inherit the mobile
						// override.
						SettingsContent.MobileOverrideForTest = null;
					});
					await Shoot(outDir, "card_mic_off_" + tag, scale, Card, async (host, card) =>
					{
						VoiceClips.MicDeclined = true;           // declined: the button dims
						card.MicButton.QueueRedraw();
						await Wait(0.1);
					});

					// Arena round result panel and the report drawer for a friend-scoped clip.
					await Shoot(outDir, "arena_mic_chip_" + tag, scale, host =>
					{
						var match = ArenaMatch.Begin("d-shot", "0042", 3, true, "QuietHeron2207");
						match.ApplyServerState(new ArenaDuelBody { Status = "active", RoundLevelIds = new() { 1, 10, 33 },
							YouName = "Ada", OpponentName = "QuietHeron2207", YouCountry = "US", OpponentCountry = "JP" });
						match.SetRoundInProgress(0);
						var panel = new ArenaRoundResultPanel();
						host.AddChild(panel);
						panel.ConfigureProgress(match, 41.2);
						// Returning null gives Shoot no card, so the card?. guard in Shoot skips
						// the mic cancel for this shot.
						return null;
					});
					await Shoot(outDir, "report_drawer_" + tag, scale, host =>
					{
						VoiceClips.AskReport(host, new VoiceClipInfo("f1", Pounder, "QuietHeron2207", "friend", 4100, 1790000000001));
						return null;
					});

					// Inbox: the voice rows, then the second row's play button pressed twice.
					await Shoot(outDir, "inbox_voice_rows_" + tag, scale, host =>
					{
						InboxDrawer.Open(host);
						return null;
					});
					await Shoot(outDir, "inbox_voice_deleted_" + tag, scale, host =>
					{
						InboxDrawer.Open(host);
						return null;
					}, async (host, _) =>
					{
						VoiceClips.NoteSec = 60;
						var rows = InboxDrawer.Current.VoiceRows;
						// The same button is pressed twice, with a pause after each press, before
						// the image is taken.
						rows.PlayButton(1).EmitSignal(BaseButton.SignalName.Pressed);
						await Wait(0.3);
						rows.PlayButton(1).EmitSignal(BaseButton.SignalName.Pressed);
						await Wait(0.3);
						return;
					});
				}
			}
		}
		finally
		{
			// Runs even if a shot throws, so no stubbed hook or active arena match outlives the
			// run.
			NetworkService.FriendRpcForTest = null;
			NetworkService.VoiceRpcForTest = null;
			OnlineEconomy.RpcForTest = null;
			VoiceClips.ResetForTest();
			ArenaMatch.Cancel();
			RouteStyle.ApplyPalette(wasDark);
		}
		GD.Print("VOICE CLIPS SHOTS SAVED to " + outDir);
		GetTree().Quit(0);
	}

	static PlayerCardSheet Card(Control host) => PlayerCardSheet.Open(host,
		new PlayerCardSeed(Pounder, "QuietHeron2207", 0, 0, "US"));

	async Task Shoot(string outDir, string name, float scale, Func<Control, PlayerCardSheet> open,
		Func<Control, PlayerCardSheet, Task>? then = null)
	{
		// Every shot starts from reset voice state, so flags set in an earlier action, such as
		// MicDeclined, do not leak into the next image.
		VoiceClips.ResetForTest();
		VoiceClips.SetEnabledForTest(true);              // the shot needs voice ON
		VoiceClips.MicExplained = true;                  // no mic explainer popup in the shot
		VoiceClips.MicFactory = () => new ShotMic();     // the real hold UI on a tone, no device

		// Always-update mode makes the offscreen viewport keep rendering, so GetTexture returns
		// the current frame.
		var sub = new SubViewport
		{
			Size = new Vector2I((int)(Base.X * scale), (int)(Base.Y * scale)),
			Size2DOverride = Base, Size2DOverrideStretch = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
		};
		AddChild(sub);
		var host = new Control { Size = Base };
		sub.AddChild(host);

		var card = open(host);
		await Wait(0.6);                                 // card enter-time
		if (then != null) await then(host, card);

		var path = outDir + "/" + name + ".png";
		((sub.GetTexture()).GetImage()).SavePng(path);
		GD.Print("SHOT " + path);
		// Stops any hold begun by the action before the viewport is freed.
		card?.MicButton.Cancel();
		sub.QueueFree();
		// Waits one frame so the queued free completes before the arena match is cancelled and the
		// next shot builds its viewport.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		ArenaMatch.Cancel();
	}

	async Task Wait(double seconds) => await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	// A 220Hz tone shaped into speech-like bursts, with a visible level for the mic meter.
	sealed class ShotMic : VoiceMic
	{
		int _n;
		public override bool Start() => true;
		public override int MixRate => 48000;
		public override int Read(float[] into, int offset, int max)
		{
			// Hands out at most 800 samples per call; _n keeps counting across calls, so the
			// waveform carries on smoothly from one read to the next.
			var n = Math.Min(800, max);
			for (var i = 0; i < n; i++, _n++)
			{
				// The amplitude stays between 0.15 and 0.65, because the product of two slow sines
				// adds between 0 and 0.5 to the 0.15 floor.
				into[offset + i] = MathF.Sin(1382.3008f * _n / 48000f) * (0.15f + 0.5f * MathF.Abs(MathF.Sin(_n * 0.00013f) * MathF.Sin(_n * 0.00041f)));
			}
			return n;
		}
		public override void Stop() { }
	}
}
