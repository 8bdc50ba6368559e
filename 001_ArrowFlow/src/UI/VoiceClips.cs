using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// Voice clips, as far as the client is concerned: one preference bit (read
/// from the server, written there too), a slow poll for waiting clips, and a
/// stack of session-only records. Nothing about a clip is written to disk.
///
/// The poll is the whole feature. A poll because there is no push channel to
/// the app, and clips expire, so the worst case is a fetch that 404s. While
/// the level scene is up the arena owns the poll (see
/// <see cref="VoiceArenaStrip"/>), and <see cref="TickAmbient"/> backs off.
/// </summary>
public static class VoiceClips
{
	// ==================================================================
	// Copy. Player-facing strings for the feature.
	// ==================================================================

	internal const string SwitchLabel         = "Voice clips";
	internal const string HoldLabel           = "Hold to talk";
	internal const string ReleaseLabel        = "Release to send";
	internal const string SlideHint           = "‹ slide to cancel";
	internal const string MicDeniedLine       = "Mic is off for arrowVON. Turn it on in iPhone Settings to send voice clips.";
	internal const string RestartLine         = "Restart arrowVON to use the mic";
	internal const string ExplainLine         = "Allow the mic, then hold again to talk";
	internal const string TurnOnToast         = "Turn on Voice clips in profile";
	internal const string SentToast           = "Clip sent";
	internal const string FailToast           = "Couldn't send. Try again.";
	internal const string NetFailToast        = "Couldn't reach the server. Try again.";
	internal const string GoneToast           = "That clip is gone";
	internal const string ReportedToast       = "Thanks, we'll take a look";
	internal const string ReportBlockedToast  = "Reported and blocked";
	internal const string BlockedToast        = "Blocked";
	internal const string PlayedLabel         = "Played";
	internal const string ReportTitle         = "Report this clip?";
	internal const string ReportBlockLabel    = "Report & block";
	internal const string TurnOnLabel         = "Turn on";
	internal const string SlowDownLine        = "Wait a moment";
	internal const string ReplayLabel         = "Play again";
	internal const string ReplayHint          = "1 left";
	internal const string DeletedLabel        = "Message deleted";

	/// <summary>“Mic off - turn it on in Settings”, or the restart line once
	/// an override has been written this session.</summary>
	internal static string MicOffLabel => MicRestartPending ? RestartLine
		: "Mic off - turn it on in Settings";

	/// <summary>The Quick-report reason. One tap, no list.</summary>
	internal static string QuickReason => PlayerCardReport.Reasons[0];

	/// <summary>"They" for an empty name.</summary>
	internal static string UnavailableLine(string name)
		=> (string.IsNullOrWhiteSpace(name) ? "They" : name) + " can't get clips right now";

	/// <summary>The toast for a refusal reason from voice_send.</summary>
	internal static string ReasonToast(string? reason) => reason switch
	{
		"too_long" => "Clip too long, try again",
		"voice_off" => TurnOnToast,
		"not_in_duel" => "The duel is over",
		"not_friends" => "Only friends can get clips",
		"unavailable" => "They can't get clips right now",
		"slow_down" => "Slow down a little",
		_ => FailToast,
	};

	// ==================================================================
	// State.
	// ==================================================================

	/// <summary>This user's toggle, once BASE has said so.</summary>
	internal static bool Enabled { get; private set; }

	/// <summary>Has BASE's answer arrived? One read per process; the value
	/// only changes by this device's own hand after that.</summary>
	internal static bool PrefKnown { get; private set; }

	/// <summary>Poll cadence; the slow one after repeated failures.</summary>
	internal const double PollSec = 3.0;
	internal const double SlowPollSec = 15.0;

	internal static double NoteSec = 4.0;

	internal static long NowMs => NowForTest?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	/// <summary>Failed polls before the cadence slows.</summary>
	private const int FailuresBeforeSlow = 3;

	/// <summary>Report window, measured from when the clip arrived here.</summary>
	internal const long ReportWindowMs = 10L * 60 * 1000;

	internal const double MaxRecordSec = 5;

	internal static Func<long>? NowForTest;

	/// <summary>Fires when anything the strip or drawer shows has changed.</summary>
	internal static event Action? Changed;

	internal static readonly List<VoiceClipInfo> Waiting = new();
	internal static readonly List<PlayedVoiceClip> Played = new();

	// One pref RPC in flight at a time.
	private static bool _prefInFlight;

	/// <summary>Reads the pref from BASE.</summary>
	internal static void LoadPref()
	{
		if (PrefKnown || _prefInFlight) return;
		_prefInFlight = true;
		var started = NetworkService.Instance?.TryVoiceRpc("voice_pref", "{}", OnPrefRead) == true;
		if (!started) _prefInFlight = false;
	}

	private static void OnPrefRead(NakamaResponse response)
	{
		_prefInFlight = false;
		// A failed call and an unreadable body both leave PrefKnown false, so a later LoadPref can
		// try again.
		bool? on = response.Ok ? ParseEnabled(response.Body) : null;
		if (on is not { } value)
		{
			// A readable but malformed body arrives with Ok true and is dropped without a warning.
			if (response.Failure != NakamaFailure.Cancelled && !response.Ok)
				GD.PushWarning($"VoiceClips: voice_pref read failed ({response.Failure}): {response.Body}");
			return;
		}
		PrefKnown = true;
		SetEnabledLocal(value);
	}

	/// <summary>Optimistic write: the switch moves at once and snaps back if
	/// BASE refuses (the consent rule is server-side).</summary>
	internal static void SetPref(bool on)
	{
		// Only one pref call at a time; a switch flip while a read or write is out is ignored.
		if (_prefInFlight) return;
		// Kept so a refused or unsent write snaps the switch back to where it was.
		bool before = Enabled;
		SetEnabledLocal(on);
		_prefInFlight = true;
		var started = NetworkService.Instance?.TryVoiceRpc(
			"voice_pref", on ? "{\"enabled\":true}" : "{\"enabled\":false}",
			response =>
			{
				_prefInFlight = false;
				if (response.Ok && ParseEnabled(response.Body) is { } value)
				{
					PrefKnown = true;
					// The server's answer wins over the requested value, so a server-side consent
					// rule can leave the switch off.
					SetEnabledLocal(value);
					return;
				}
				if (response.Failure != NakamaFailure.Cancelled)
					GD.PushWarning($"VoiceClips: voice_pref write failed ({response.Failure}): {response.Body}");
				SetEnabledLocal(before);
				InfoToast.Show(NetFailToast);
			}) == true;
		if (!started)
		{
			_prefInFlight = false;
			SetEnabledLocal(before);
			InfoToast.Show(NetFailToast);
		}
	}

	private static void SetEnabledLocal(bool on)
	{
		// No change means no event and no clearing, so repeated answers with the same value cost
		// nothing.
		if (Enabled == on) return;
		Enabled = on;
		if (!on)
		{
			// Played records survive a flip-off; waiting clips and replay copies do not.
			Waiting.Clear();
			// Replay copies go with the toggle, so turning clips back on gives no replay of
			// earlier clips.
			Replays.Clear();
		}
		Changed?.Invoke();
	}

	/// <summary>{"enabled":bool}; anything else (missing key, wrong type) is an
	/// unreadable answer, not false.</summary>
	internal static bool? ParseEnabled(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			// Only a JSON boolean counts; "false" as a string or a missing key gives null, not
			// off.
			if (doc.RootElement.ValueKind != JsonValueKind.Object
				|| !doc.RootElement.TryGetProperty("enabled", out var v)
				|| v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
			return v.GetBoolean();
		}
		catch (JsonException) { return null; }
	}

	/// <summary>Seconds until the next list RPC.</summary>
	internal static double PollInterval => _pollFailures < FailuresBeforeSlow ? PollSec : SlowPollSec;

	/// <summary>Calls that left this device (tests read it; no other use).</summary>
	internal static int PollsSent { get; private set; }

	private static double _pollElapsed;
	private static bool _pollStale = true;
	private static bool _pollInFlight;
	/// <summary>
	/// ulong.MaxValue marks "never ticked"; TickAmbient reads it to tell whether the level poll has
	/// run at all.
	/// </summary>
	private static ulong _pollFrame = ulong.MaxValue;
	private static int _pollFailures;
	private static readonly Action<NakamaResponse> OnListAnswer = HandleList;

	/// <summary>Effect-driven poll: tick whenever the screen process runs (a
	/// frame with no physics step still counts), one call in flight, a gap at
	/// most about one interval. Skipped while <paramref name="allowed"/> is
	/// false.</summary>
	internal static void TickPoll(double delta, bool allowed)
	{
		if (!allowed || !Enabled) return;
		var frame = Godot.Engine.GetProcessFrames();
		// Several screens can tick in one frame; only the first one counts, so the elapsed time is
		// added once per frame.
		if (frame == _pollFrame) return;
		// A frame number that is not the one right after the last tick means the screen process
		// paused or another owner ran; the next tick polls at once instead of waiting out the
		// interval.
		if (_pollFrame == ulong.MaxValue || frame != _pollFrame + 1) _pollStale = true;
		_pollFrame = frame;
		if (_pollInFlight) return;
		_pollElapsed += delta;
		if (!_pollStale && _pollElapsed < PollInterval) return;
		PollNow();
	}

	/// <summary>Test seam (headless).</summary>
	internal static void TickPollForTest(double delta, bool allowed)
	{
		_pollFrame = ulong.MaxValue;
		TickPoll(delta, allowed);
	}

	internal static void PollNow()
	{
		if (_pollInFlight) return;
		_pollElapsed = 0.0;
		_pollStale = false;
		_pollInFlight = true;
		PollsSent++;
		if (NetworkService.Instance?.TryVoiceRpc("voice_list", "{}", OnListAnswer) != true)
		{
			_pollInFlight = false;
			_pollFailures++;
		}
	}

	private static void HandleList(NakamaResponse response)
	{
		_pollInFlight = false;
		_pollElapsed = 0.0;
		if (!response.Ok)
		{
			// A cancelled call does not count toward the slow cadence; every other failure does,
			// and after three the interval goes from 3 to 15 seconds.
			if (response.Failure != NakamaFailure.Cancelled) _pollFailures++;
			return;
		}
		_pollFailures = 0;
		var clips = ParseList(response.Body);
		// A successful answer that cannot be parsed still resets the failure count, but the list
		// on screen stays as it was.
		if (clips is null) return;   // unreadable: never erase what is on screen
		PrunePlayed();
		// Clips already played or turned into the deleted note can still be listed by the server;
		// dropping them here keeps them from coming back as waiting or being announced again.
		clips.RemoveAll(c => Deleted.ContainsKey(c.ClipId) || Played.Exists(p => p.Clip.ClipId == c.ClipId));
		Announce(clips);
		// An unchanged id list leaves Waiting and its rows untouched, so each row keeps its own
		// node state such as a running timer.
		if (SameIds(clips)) return;   // cassettes carry per-node state (their own timer)
		Waiting.Clear();
		Waiting.AddRange(clips);
		Changed?.Invoke();
	}

	private static bool SameIds(List<VoiceClipInfo> clips)
	{
		if (clips.Count != Waiting.Count) return false;
		for (int i = 0; i < clips.Count; i++) if (clips[i].ClipId != Waiting[i].ClipId) return false;
		return true;
	}

	// Strict so bad input answers null, never junk.
	internal static List<VoiceClipInfo>? ParseList(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			if (doc.RootElement.ValueKind != JsonValueKind.Object
				|| !doc.RootElement.TryGetProperty("clips", out var arr)
				|| arr.ValueKind != JsonValueKind.Array) return null;
			// Entries that are not objects or have no clip_id are skipped; missing or wrongly
			// typed fields become "" or 0 instead of failing the whole list.
			var list = new List<VoiceClipInfo>(arr.GetArrayLength());
			foreach (var item in arr.EnumerateArray())
			{
				if (item.ValueKind != JsonValueKind.Object) continue;
				string? id = Str(item, "clip_id");
				if (string.IsNullOrEmpty(id)) continue;
				list.Add(new VoiceClipInfo(id,
					Str(item, "from_user_id") ?? "", Str(item, "from_username") ?? "",
					Str(item, "context") ?? "", Int(item, "ms"), Long(item, "created_at")));
			}
			return list;
		}
		catch (JsonException) { return null; }
	}
	private static string? Str(JsonElement o, string name)
		=> o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
	private static int Int(JsonElement o, string name)
		=> o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
	private static long Long(JsonElement o, string name)
		=> o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

	private static void PrunePlayed()
	{
		long now = NowMs;
		// Played records last exactly the report window from fetch, e.g. fetched at 0 ms, gone
		// from 600000 ms on.
		Played.RemoveAll(p => now - p.FetchedAt >= ReportWindowMs);
		foreach (var key in Replays.Where(r => now >= r.Value.ExpiresAt).Select(r => r.Key).ToList())
			Replays.Remove(key);
	}

	// ------------------------------------------------------------------
	// Ambient announcements. One screen-level toast for newly listed clips,
	// whoever sent them: tapping opens the drawer. Ids seen this session are
	// remembered, so a clip is announced once however many polls see it; the
	// first poll that answers is summed up as a count.
	// ------------------------------------------------------------------
	private const int SeenMax = 256;
	private static readonly HashSet<string> Seen = new();
	private static readonly Queue<string> SeenOrder = new();
	private static bool _listedOnce;

	/// <summary>Test seam: the announcing click's effect, without touching a
	/// scene tree.</summary>
	internal static Action<VoiceClipInfo>? OpenClipForTest;

	internal static bool SuppressAmbientNode;

	internal const string FriendContext = "friend";

	/// <summary>Every clip in the poll: mark seen, and announce the new ones
	/// from one sender by name. "Someone" for an empty name.</summary>
	private static void Announce(List<VoiceClipInfo> clips)
	{
		// The very first answering poll sums everything as a count, since names of many old clips
		// would mean little.
		bool firstPoll = !_listedOnce;
		_listedOnce = true;
		int fresh = 0;
		VoiceClipInfo? opening = null;
		bool oneSender = true;
		foreach (var clip in clips)
		{
			// HashSet.Add returns false for an id seen before, so a clip is counted once however
			// many polls list it.
			if (!Seen.Add(clip.ClipId)) continue;
			SeenOrder.Enqueue(clip.ClipId);
			// The seen set is capped at 256 ids, oldest first; an id evicted this way would be
			// announced again if the server still lists it.
			if (SeenOrder.Count > SeenMax) Seen.Remove(SeenOrder.Dequeue());
			fresh++;
			opening ??= clip;
			// opening is the first fresh clip; any later fresh clip from another user makes the
			// toast a plain count.
			if (opening.FromUserId != clip.FromUserId) oneSender = false;
		}
		if (fresh == 0 || opening is null) return;
		string name = string.IsNullOrWhiteSpace(opening.FromUsername) ? "Someone" : opening.FromUsername;
		string text = firstPoll
			? $"{fresh} voice clip{(fresh == 1 ? "" : "s")} waiting"
			: fresh == 1 ? $"{name} sent you a voice clip"
			: oneSender ? $"{name} sent you {fresh} voice clips"
			: $"{fresh} new voice clips";   // mixed senders: never misattributed
		// Copied to a local so the tap callback keeps this clip.
		VoiceClipInfo first = opening;
		InfoToast.ShowTap(text, "voice:mic", () => OpenClip(first));
	}

	/// <summary>Opening action for the ambient toast: the inbox drawer, from
	/// anywhere. A duel clip whose strip is already showing needs nothing; in
	/// the level scene the drawer goes on its UI layer.</summary>
	internal static void OpenClip(VoiceClipInfo clip)
	{
		if (OpenClipForTest is { } f) { f(clip); return; }
		if (Godot.Engine.GetMainLoop() is not SceneTree tree || tree.CurrentScene is not { } scene) return;
		// Any context other than "friend" is treated as a duel clip.
		bool fromDuel = clip.Context != FriendContext;
		if (fromDuel)
			foreach (var n in tree.Root.FindChildren("VoiceArenaStrip", recursive: true, owned: false))
				if (n is VoiceArenaStrip s && s.Context == clip.Context && s.IsVisibleInTree())
					return;  // the strip already shows it
		// In the level scene the drawer goes on its "UI" canvas layer when present, else on the
		// scene itself.
		Node host = scene is LevelScene lvl ? (Node?)lvl.GetNodeOrNull<CanvasLayer>("UI") ?? scene : scene;
		InboxDrawer.Open(host);
	}

	/// <summary>
	/// Starting at SlowPollSec lets the first ambient tick act at once rather than after a full
	/// wait.
	/// </summary>
	private static double _ambientElapsed = 15.0;

	/// <summary>Clips outside an Arena: every SlowPollSec, and never while
	/// the level's own poll ticked this frame or the last. Skipped while
	/// <paramref name="allowed"/> is false (the host screen did not ask).</summary>
	internal static void TickAmbient(double delta, bool allowed)
	{
		if (!allowed) return;
		if (!Enabled)
		{
			// The value is per account, so a one-time load does for the
			// process; until it lands, re-read slowly.
			if (PrefKnown || (_ambientElapsed += delta) < SlowPollSec) return;
			_ambientElapsed = 0.0;
			LoadPref();
			return;
		}
		// The level poll ticked this frame or the one before, so it owns polling; the ambient
		// timer restarts so both never call within the same window.
		if (_pollFrame != ulong.MaxValue && Godot.Engine.GetProcessFrames() - _pollFrame <= 1)
		{
			_ambientElapsed = 0.0;
			return;
		}
		if (_pollInFlight || ((_ambientElapsed += delta) < SlowPollSec)) return;
		_ambientElapsed = 0.0;
		PollNow();
	}

	internal static string ArenaContext(string duelId) => "arena:" + duelId;

	/// <summary>"0:05" style, whole seconds rounded up, 1 to 59.</summary>
	internal static string Duration(int ms) => $"0:{Math.Clamp((ms + 999) / 1000, 1, 59):00}";

	internal static bool CanReport(PlayedVoiceClip played) => NowMs - played.FetchedAt < ReportWindowMs;

	internal static bool IsFetching(string clipId) => Fetching.Contains(clipId);

	// ------------------------------------------------------------------
	// Opening a clip: fetch plays it and keeps one copy for a replay.

	/// <summary>Clip ids with a fetch in flight (double taps no-op).</summary>
	private static readonly HashSet<string> Fetching = new();

	/// <summary>Decoded copies for replay, keyed by clip id. Session-only;
	/// each expires with the report window.</summary>
	private static readonly Dictionary<string, ReplayCopy> Replays = new();

	private readonly record struct ReplayCopy(AudioStreamWav Stream, long ExpiresAt, string Context, string FromUserId);

	/// <summary>Friend clip ids whose rows read "Message deleted" after their
	/// replay; the value is whether the note is still up (~NoteSec).</summary>
	private static readonly Dictionary<string, bool> Deleted = new();

	/// <summary>Fetches the clip from BASE and plays it, keeping the copy for
	/// one replay.</summary>
	internal static void Play(VoiceClipInfo clip)
	{
		// Add fails while the same clip is already being fetched, so a double tap sends one
		// request.
		if (!Fetching.Add(clip.ClipId)) return;
		HapticFeedback.Selection();
		var started = NetworkService.Instance?.TryVoiceRpc("voice_fetch",
			"{\"clip_id\":\"" + JsonEncodedText.Encode(clip.ClipId) + "\"}",
			response => OnFetched(clip, response)) == true;
		if (!started)
		{
			Fetching.Remove(clip.ClipId);
			InfoToast.Show(NetFailToast);
		}
		// Raised even when the call failed to start, so the row's fetching state is redrawn either
		// way.
		Changed?.Invoke();
	}

	private static void OnFetched(VoiceClipInfo clip, NakamaResponse response)
	{
		Fetching.Remove(clip.ClipId);
		if (!response.Ok)
		{
			if (response.Failure == NakamaFailure.NotFound)
			{
				// A 404 means the clip expired on the server; it leaves the list with no Played
				// record.
				Waiting.RemoveAll(c => c.ClipId == clip.ClipId);
				InfoToast.Show(GoneToast);
			}
			else if (response.Failure != NakamaFailure.Cancelled)
			{
				GD.PushWarning($"VoiceClips: voice_fetch failed ({response.Failure}): {response.Body}");
				InfoToast.Show(NetFailToast);
			}
			Changed?.Invoke();
			return;
		}
		Waiting.RemoveAll(c => c.ClipId == clip.ClipId);
		// The clip counts as played once the server hands it over, even when the audio then fails
		// to decode, so it is not offered again.
		Played.Add(new PlayedVoiceClip(clip, NowMs));
		var stream = DecodeFetched(response.Body);
		if (stream is not null)
		{
			// The replay copy expires with the report window counted from this fetch.
			Replays[clip.ClipId] = new ReplayCopy(stream, NowMs + ReportWindowMs, clip.Context, clip.FromUserId);
			PlayStream(stream);
		}
		else GD.PushWarning("VoiceClips: voice_fetch answered with no playable audio");
		Changed?.Invoke();
	}

	internal static int ReplayCount => Replays.Count;

	internal static bool CanReplay(PlayedVoiceClip played)
		=> Replays.TryGetValue(played.Clip.ClipId, out var copy) && NowMs < copy.ExpiresAt;

	/// <summary>The one replay: the copy is used up, and a friend clip's row
	/// turns into the deleted note.</summary>
	internal static void PlayAgain(PlayedVoiceClip played)
	{
		// Remove happens before the expiry check, so an expired copy is thrown away rather than
		// kept.
		if (!Replays.Remove(played.Clip.ClipId, out var copy) || NowMs >= copy.ExpiresAt) return;
		HapticFeedback.Selection();
		PlayStream(copy.Stream);
		// Only friend clips become the deleted note; duel clips just lose their replay.
		if (played.Clip.Context == FriendContext) DeleteRow(played.Clip.ClipId);
		Changed?.Invoke();
	}

	internal static bool IsDeleted(string clipId) => Deleted.ContainsKey(clipId);

	internal static bool ShowsNote(string clipId) => Deleted.TryGetValue(clipId, out var shown) && shown;

	private static void DeleteRow(string clipId)
	{
		// Without a scene tree there is no timer, so the row is marked deleted with the note
		// already off.
		if (Godot.Engine.GetMainLoop() is not SceneTree tree)
		{
			Deleted[clipId] = false;
			return;
		}
		Deleted[clipId] = true;
		tree.CreateTimer(NoteSec).Timeout += () =>
		{
			// The entry may have been cleared since the timer started, e.g. by ResetForTest; then
			// nothing is raised.
			if (!Deleted.ContainsKey(clipId)) return;
			Deleted[clipId] = false;
			Changed?.Invoke();
		};
	}

	internal static void DropReplaysFor(string context)
	{
		foreach (var key in Replays.Where(r => r.Value.Context == context).Select(r => r.Key).ToList())
			Replays.Remove(key);
	}

	internal static void DropReplaysFrom(string userId)
	{
		// An empty id would match every copy whose sender is unknown, so it removes nothing.
		if (userId.Length == 0) return;
		foreach (var key in Replays.Where(r => r.Value.FromUserId == userId).Select(r => r.Key).ToList())
			Replays.Remove(key);
	}

	/// <summary>{"data_b64": μ-law} into 16 kHz mono PCM16; null when the
	/// answer is unreadable, empty or over the size cap.</summary>
	internal static AudioStreamWav? DecodeFetched(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			if (doc.RootElement.ValueKind != JsonValueKind.Object
				|| Str(doc.RootElement, "data_b64") is not { Length: > 0 } b64) return null;
			byte[] ulaw = Convert.FromBase64String(b64);
			// Over 83200 bytes of μ-law, one byte per sample at 16 kHz, is about 5.2 seconds,
			// matching the 5200 ms cap on sending.
			if (ulaw.Length == 0 || ulaw.Length > 83200) return null;
			return new AudioStreamWav
			{
				Format = AudioStreamWav.FormatEnum.Format16Bits,
				MixRate = 16000,
				Stereo = false,
				Data = MuLaw.DecodePcm16(ulaw),
			};
		}
		catch (Exception e) when (e is JsonException or FormatException)
		{
			GD.PushWarning("VoiceClips: unreadable voice_fetch answer (" + e.Message + ")");
			return null;
		}
	}

	internal static Action<AudioStreamWav>? PlayForTest;
	private static AudioStreamPlayer? _player;
	internal const float PlaybackBoostDb = 0.8f;

	internal static AudioStreamPlayer NewPlayer()
		=> new AudioStreamPlayer { Name = "VoiceClipPlayer", VolumeDb = PlaybackBoostDb };

	private static void PlayStream(AudioStreamWav stream)
	{
		// Focus is taken before the test hook or the audio check so both paths go through the same
		// mute bookkeeping.
		BeginClipFocus(stream.GetLength());
		var hook = PlayForTest;
		if (hook is not null) { hook(stream); return; }
		if (AudioManager.Instance is not { } manager || !GodotObject.IsInstanceValid(manager))
		{
			EndClipFocus();
			return;
		}
		if (_player is null || !GodotObject.IsInstanceValid(_player))
		{
			_player = NewPlayer();
			// Finished ends focus as soon as playback stops normally.
			_player.Finished += EndClipFocus;
			manager.AddChild(_player);
		}
		_player.Stream = stream;
		_player.Play();
	}

	// Other game audio is muted for as long as anything in this feature is
	// on the air (clip playback or the recorder).
	private static bool _clipFocus;
	private static bool _recordFocus;
	private static int _clipGeneration;

	internal static bool FocusMuted => _clipFocus || _recordFocus;

	private static void ApplyFocus() => AudioManager.SetGameMuted(_clipFocus || _recordFocus);

	/// <summary>The recorder holds its own focus. Turning either off while
	/// the other holds leaves the mute in place.</summary>
	internal static void SetRecordFocus(bool on)
	{
		_recordFocus = on;
		ApplyFocus();
	}
	private static void BeginClipFocus(double seconds)
	{
		_clipFocus = true;
		ApplyFocus();
		// The timer at length plus one second is a fallback end; the generation check stops an
		// older clip's timer from cutting off a newer one.
		int generation = ++_clipGeneration;
		if (Engine.GetMainLoop() is SceneTree tree)
			tree.CreateTimer(seconds + 1.0).Timeout += () =>
			{
				if (generation == _clipGeneration) EndClipFocus();
			};
	}
	internal static void EndClipFocus()
	{
		// Bumping the generation cancels any fallback timer still pending.
		_clipGeneration++;
		_clipFocus = false;
		ApplyFocus();
	}

	internal static void StopPlayback()
	{
		if (_player is not null && GodotObject.IsInstanceValid(_player) && _player.Playing) _player.Stop();
		if (_clipFocus) EndClipFocus();
	}

	/// <summary>Acked removal: only a successful report removes the clip and
	/// every replay copy from its sender.</summary>
	internal static void Report(string clipId, string reason = "", Action<bool>? done = null, bool quiet = false)
	{
		var started = NetworkService.Instance?.TryVoiceRpc("voice_report",
			"{\"clip_id\":\"" + JsonEncodedText.Encode(clipId) + "\",\"reason\":\"" + JsonEncodedText.Encode(reason) + "\"}",
			response =>
			{
				if (response.Ok)
				{
					// The sender is looked up before the clip is removed below, since both lists
					// are searched for it.
					string? from = Played.Find(p => p.Clip.ClipId == clipId)?.Clip.FromUserId
						?? Waiting.Find(c => c.ClipId == clipId)?.FromUserId;
					DropReplaysFrom(from ?? "");
					Replays.Remove(clipId);
					Waiting.RemoveAll(c => c.ClipId == clipId);
					Played.RemoveAll(p => p.Clip.ClipId == clipId);
					if (!quiet) InfoToast.Show(ReportedToast);
					Changed?.Invoke();
				}
				else if (response.Failure != NakamaFailure.Cancelled)
				{
					GD.PushWarning($"VoiceClips: voice_report failed ({response.Failure}): {response.Body}");
					// A failure body mentioning "today" is shown as the daily report limit.
					if (!quiet) InfoToast.Show(response.Body.Contains("today", StringComparison.Ordinal)
						? "Daily report limit reached" : NetFailToast);
				}
				done?.Invoke(response.Ok);
			}) == true;
		if (!started)
		{
			if (!quiet) InfoToast.Show(NetFailToast);
			done?.Invoke(false);
		}
	}

	internal static void ReportAndBlock(string clipId, string fromUserId)
		=> Report(clipId, QuickReason, reported => Block(fromUserId, reported ? ReportBlockedToast : BlockedToast), quiet: true);

	internal static void Block(string userId, string toast = BlockedToast)
	{
		// With no sender id there is nothing to block, so it reads as a network failure.
		if (userId.Length == 0) { InfoToast.Show(NetFailToast); return; }
		var started = NetworkService.Instance?.TryPlayerBlock(userId, true, response =>
		{
			if (response.Ok)
			{
				Friends.Remember(userId, false);
				DropReplaysFrom(userId);
				Waiting.RemoveAll(c => c.FromUserId == userId);
				InfoToast.Show(toast);
				Changed?.Invoke();
			}
			else if (response.Failure != NakamaFailure.Cancelled)
			{
				GD.PushWarning($"VoiceClips: player_block failed ({response.Failure}): {response.Body}");
				InfoToast.Show(NetFailToast);
			}
		}) == true;
		if (!started) InfoToast.Show(NetFailToast);
	}

	/// <summary>Opens the report drawer for a clip; over a bottom drawer it
	/// goes on that drawer's parent instead of inside it.</summary>
	internal static VoiceReportDrawer AskReport(Node host, VoiceClipInfo clip)
	{
		var drawer = new VoiceReportDrawer(clip) { Name = "VoiceReportDrawer" };
		// A report drawer added inside a bottom drawer would live in it; it goes one level up
		// instead.
		Node parent = host is BottomDrawer && host.GetParent() is { } above ? above : host;
		parent.AddChild(drawer);
		return drawer;
	}

	// ------------------------------------------------------------------
	// Sending.

	internal static string SendPayload(string toUserId, string context, byte[] ulaw)
		=> "{\"to_user_id\":\"" + JsonEncodedText.Encode(toUserId)
			+ "\",\"context\":\"" + JsonEncodedText.Encode(context)
			+ "\",\"ms\":" + Math.Clamp(MuLaw.MsFor(ulaw.Length), 1, 5200)
			+ ",\"data_b64\":\"" + Convert.ToBase64String(ulaw) + "\"}";

	/// <summary>Sends a recorded clip. A refusal reason goes to
	/// <paramref name="refusal"/> first; unhandled ones become a toast.</summary>
	internal static void Send(string toUserId, string context, byte[] ulaw, Action<bool>? done = null, Func<string?, bool>? refusal = null)
	{
		// An empty recording is never sent and reports false at once.
		if (ulaw.Length == 0)
		{
			done?.Invoke(false);
			return;
		}
		var started = NetworkService.Instance?.TryVoiceRpc("voice_send", SendPayload(toUserId, context, ulaw), response =>
		{
			// An Ok call whose body cannot be read counts as a refusal with no reason.
			var answer = response.Ok ? ParseSend(response.Body) : null;
			bool sent = answer is { Ok: true };
			if (sent) InfoToast.Show(SentToast);
			else if (response.Ok)
			{
				string? reason = answer?.Reason;
				// The refusal callback gets first say; any answer but true falls back to the
				// reason toast, an unknown reason to the generic one.
				if (refusal?.Invoke(reason) != true) InfoToast.Show(ReasonToast(reason));
			}
			else if (response.Failure != NakamaFailure.Cancelled)
			{
				GD.PushWarning($"VoiceClips: voice_send failed ({response.Failure}): {response.Body}");
				InfoToast.Show(response.Failure == NakamaFailure.Network ? NetFailToast : FailToast);
			}
			done?.Invoke(sent);
		}) == true;
		if (!started)
		{
			InfoToast.Show(NetFailToast);
			done?.Invoke(false);
		}
	}

	/// <summary>{"ok":bool,"reason":string?}; null when unreadable.</summary>
	internal static (bool Ok, string? Reason)? ParseSend(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("ok", out var ok)
				|| ok.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
			return (ok.GetBoolean(), Str(root, "reason"));
		}
		catch (JsonException) { return null; }
	}

	// ------------------------------------------------------------------
	// Microphone.

	/// <summary>Builds the microphone capture. Tests swap this for a fake.</summary>
	internal static Func<VoiceMic> MicFactory = () => new GodotVoiceMic();

	internal static bool MicExplained { get; set; }

	internal static bool MicDeclined { get; set; }

	/// <summary>The turn-on ask is waiting for the system answer.</summary>
	internal static bool MicAsking { get; private set; }

	/// <summary>An input override was written this session: the mic works
	/// only after a restart.</summary>
	internal static bool MicRestartPending { get; private set; }

	internal static int MicAsks { get; private set; }

	internal static string MicNote { get; private set; } = "";

	/// <summary>Focused seconds to wait for the system answer.</summary>
	internal const double MicAnswerSec = 2.0;
	private static double _micWait;

	/// <summary>The profile switch. Turning on asks for the mic first where
	/// the platform asks on the switch; turning off just writes the pref.</summary>
	internal static void FlipSwitch()
	{
		if (Enabled || !MicAccess.AsksOnSwitch())
		{
			SetPref(!Enabled);
			return;
		}
		// A pref write in flight would swallow the SetPref at the end, so no ask starts until it
		// lands.
		if (MicAsking || _prefInFlight) return;   // one turn-on ask at a time
		MicAsks++;
		MicNote = "";
		// An immediate grant skips the wait entirely.
		if (MicAccess.Request())
		{
			MicAnswered(true);
			return;
		}
		MicAsking = true;
		_micWait = MicAnswerSec;
		Changed?.Invoke();
	}

	/// <summary>The wait only runs while the app is focused (the system
	/// dialog takes focus); when it runs out, the current grant decides.</summary>
	internal static void TickMicAsk(double delta, bool focused)
	{
		if (!MicAsking) return;
		if (!focused)
		{
			// Losing focus restarts the full two-second wait, so time in the system dialog never
			// runs it out.
			_micWait = MicAnswerSec;
			return;
		}
		if ((_micWait -= delta) <= 0.0) MicAnswered(MicAccess.Granted());
	}

	internal static void OnMicPermission(string permission, bool granted)
	{
		if (permission != "appleembedded.permission.AUDIO_RECORD") return;
		// A grant after an earlier denial still completes the turn-on, so coming back from
		// Settings switches clips on.
		if (MicAsking || (granted && MicNote == MicDeniedLine)) MicAnswered(granted);
	}

	private static void MicAnswered(bool granted)
	{
		MicAsking = false;
		if (!granted)
		{
			MicNote = MicDeniedLine;
			Changed?.Invoke();
			return;
		}
		MicExplained = true;
		// Granted yet with input off needs an override and a restart before the mic works.
		if (!MicAccess.InputOn()) NeedRestart();
		MicNote = MicRestartPending ? RestartLine : "";
		SetPref(true);
		Changed?.Invoke();
	}

	internal static void CheckMicAtLaunch()
	{
		if (!MicAccess.AsksOnSwitch() || !MicAccess.Granted()) return;
		MicExplained = true;
		if (!MicAccess.InputOn()) NeedRestart();
	}

	private static void NeedRestart()
	{
		// When the override cannot be written, neither flag is set and no restart line is shown.
		if (!MicAccess.WriteInputOverride()) return;
		MicRestartPending = true;
		MicDeclined = true;
	}

	// ------------------------------------------------------------------
	// Duel opponents, learned from the clips they send.

	private static readonly Dictionary<string, string> OpponentIds = new();

	internal static string? OpponentId(string duelId)
	{
		if (OpponentIds.TryGetValue(duelId, out var known)) return known;
		string context = ArenaContext(duelId);
		foreach (var clip in Waiting)
			if (clip.Context == context && clip.FromUserId.Length > 0)
				return OpponentIds[duelId] = clip.FromUserId;
		foreach (var played in Played)
			if (played.Clip.Context == context && played.Clip.FromUserId.Length > 0)
				return OpponentIds[duelId] = played.Clip.FromUserId;
		return null;
	}

	internal static void RememberOpponent(string duelId, string userId)
	{
		if (userId.Length > 0) OpponentIds[duelId] = userId;
	}

	// ------------------------------------------------------------------
	// Test seams.

	internal static void ResetForTest()
	{
		Enabled = false;
		PrefKnown = false;
		_prefInFlight = false;
		Waiting.Clear();
		Played.Clear();
		Replays.Clear();
		Deleted.Clear();
		NoteSec = 4.0;
		Fetching.Clear();
		OpponentIds.Clear();
		Seen.Clear();
		SeenOrder.Clear();
		_listedOnce = false;
		_ambientElapsed = 0.0;
		_recordFocus = false;
		EndClipFocus();
		_pollElapsed = 0.0;
		_pollInFlight = false;
		_pollStale = true;
		_pollFailures = 0;
		_pollFrame = ulong.MaxValue;
		PollsSent = 0;
		MicExplained = false;
		MicDeclined = false;
		MicFactory = () => new GodotVoiceMic();
		MicAsking = false;
		MicRestartPending = false;
		MicNote = "";
		MicAsks = 0;
		MicAccess.ResetForTest();
		NowForTest = null;
		PlayForTest = null;
		OpenClipForTest = null;
	}

	internal static void SetEnabledForTest(bool on)
	{
		PrefKnown = true;
		SetEnabledLocal(on);
	}
}
