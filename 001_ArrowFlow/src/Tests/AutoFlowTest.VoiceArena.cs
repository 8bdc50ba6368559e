using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    // The duel the voice checks run in: active, 3 rounds, 0042, opponent Pounder.
    private ArenaMatch VoiceMatch(string status = "active")
    {
        // Each call starts a fresh duel with VoiceDuelId and then applies the server state.
        // Passing "complete" is how the checks end the duel.
        var m = ArenaMatch.Begin(VoiceDuelId, "0042", 3, true, "Pounder");
        m.ApplyServerState(new ArenaDuelBody
        {
            Status = status,
            RoundLevelIds = new List<int> { 1, 10, 33 },
            YouName = "Ada",
            OpponentName = "Pounder",
        });
        // Round 0 is marked as in progress, which puts the card in the waiting state that the
        // strip checks expect.
        m.SetRoundInProgress(0);
        return m;
    }

    private static string ClipsJson(params (string Id, string Context, int Ms)[] clips) =>
        "{\"clips\":[" + string.Join(",", clips.Select(
            (c, i) => $"{{\"clip_id\":\"{c.Id}\",\"from_user_id\":\"{PounderId}\",\"from_username\":\"Pounder\",\"context\":\"{c.Context}\",\"ms\":{c.Ms},\"created_at\":{1_790_000_000_000L + i}}}")) + "]}";

    /// <summary>
    /// Builds a voice_fetch answer whose payload is `bytes` copies of one u-law byte, base64
    /// encoded. The ms field comes from MuLaw.MsFor, so the duration and the data always agree.
    /// </summary>
    private static string FetchJson(int bytes = 1600) =>
        $"{{\"data_b64\":\"{Convert.ToBase64String(Enumerable.Repeat((byte)0x80, bytes).ToArray())}\",\"ms\":{MuLaw.MsFor(bytes)},\"from_user_id\":\"{PounderId}\",\"context\":\"friend\"}}";

    // --- Voice clips: arena strip ---

    private async Task CheckVoiceArena()
    {
        VoiceClips.ResetForTest();
        VoiceClips.MicExplained = true;
        _voiceCalls.Clear();
        _friendCalls.Clear();
        var played = new List<AudioStreamWav>();
        VoiceClips.PlayForTest = played.Add;

        // Off: exactly like before the feature.
        var off = new ArenaRoundResultPanel();
        AddChild(off);
        off.ConfigureProgress(VoiceMatch(), 41.2, false);
        await WaitFrames(3);
        VoiceArenaStrip offStrip = off.VoiceStripForTest;
        // With the switch off, the strip object still exists, but neither the mic nor the chip
        // shows, and no voice_list goes out.
        Check(offStrip != null && !offStrip.Mic.Visible && !offStrip.ChipButton.Visible && VoiceCallCount("voice_list") == 0,
            "voice arena off: no mic button, no chip, no polling");
        off.QueueFree();
        await WaitFrames(1);

        // From here the switch is on. The list is cleared so the call counts below only count this
        // panel's polls.
        VoiceClips.SetEnabledForTest(true);
        _voiceCalls.Clear();
        var panel = new ArenaRoundResultPanel();
        AddChild(panel);
        panel.ConfigureProgress(VoiceMatch(), 41.2, false);
        await WaitFrames(3);
        VoiceArenaStrip strip = panel.VoiceStripForTest;
        // Hold to talk sits in the round card's own row; the clip chip is alone under
        // the card, on screen at the 1280 check height.
        var micRect = new Rect2(strip.Position + strip.Mic.Position, strip.Mic.Size);
        var clear = strip.Mic.Visible && panel.CardRectForTest.Encloses(micRect) &&
                    strip.ChipSlot.Position.Y >= panel.CardRectForTest.End.Y && strip.ChipSlot.End.Y <= 1280f;
        Check(clear, $"voice arena: Hold to talk sits in the round card's row, the clip chip under the card ({micRect}, card {panel.CardRectForTest})");

        // The duel's opponent: who the voice goes to, and the id it can be allowed for.
        var ask = _friendCalls.FirstOrDefault(c => c.Rpc == "player_card");
        Check(ask.Rpc != null && ask.Payload.Contains("Pounder"), "voice arena: the opponent's account id is asked by name (player_card)");
        // Answers the player_card lookup as a friend call. Only after this does OpponentId return
        // PounderId, and voice_send needs that id as its target.
        ask.Done?.Invoke(new NakamaResponse(NakamaFailure.None, V2Json("Pounder", false, false, false, false, false, 0, 0, true, 0, "US", 14)));
        Check(VoiceClips.OpponentId(VoiceDuelId) == PounderId, "voice arena: the opponent's id is known");

        // The duel screen polls for clips, and only while it is on show, about every 3 s.
        Check(VoiceCallCount("voice_list") == 1, $"voice poll: the duel screen asks voice_list when it shows ({VoiceCallCount("voice_list")})");
        _voiceCalls.First(c => c.Rpc == "voice_list")
            .Done(new NakamaResponse(NakamaFailure.None, ClipsJson(("a1", "arena:d-voice", 3000))));
        Check(strip.Incoming?.ClipId == "a1" && strip.ChipButton.Visible, "voice arena: an incoming clip shows the \"▶ Pounder 0:03\" chip");

        // Heard is a choice: the clip is on the server, and nothing plays by itself.
        await WaitFrames(5);
        // Five frames pass with the clip known, and still no fetch and no playback may happen.
        // Only a tap on the chip may start either.
        Check(VoiceCallCount("voice_fetch") == 0 && played.Count == 0, "voice arena: an incoming clip never plays by itself");

        // The strip's PollAllowed decides whether a poll may go out.
        VoiceClips.TickPollForTest(3.1, strip.PollAllowed);
        await WaitFrames(1);
        Check(VoiceCallCount("voice_list") == 2, "voice poll: about every 3 s while the duel screen is on show");
        // Each voice_list is answered so that no call is left pending. The same clip a1 is
        // returned each time, so the chip does not change.
        _voiceCalls.Last(c => c.Rpc == "voice_list")
            .Done(new NakamaResponse(NakamaFailure.None, ClipsJson(("a1", "arena:d-voice", 3000))));

        panel.Visible = false;
        await WaitFrames(2);
        int before = VoiceCallCount("voice_list");
        // The tick is far past the 3 s interval, so a poll would surely be due. The only thing
        // that can hold it back is PollAllowed going false while the panel is hidden.
        VoiceClips.TickPollForTest(60, strip.PollAllowed);
        await WaitFrames(3);
        Check(!strip.PollAllowed && VoiceCallCount("voice_list") == before,
            "voice poll: hidden, the duel screen stops polling");
        panel.Visible = true;
        await WaitFrames(2);
        // Showing the panel again must poll at once, without waiting for a tick. That makes this
        // one more call than the count taken while hidden.
        Check(VoiceCallCount("voice_list") == before + 1, "voice poll: shown again, it asks at once");
        _voiceCalls.Last(c => c.Rpc == "voice_list")
            .Done(new NakamaResponse(NakamaFailure.None, ClipsJson(("a1", "arena:d-voice", 3000))));

        // Tap the chip: fetch, decode, play. The chip then reads "Played ···".
        strip.ChipButton.EmitSignal(BaseButton.SignalName.Pressed);
        var spent = _voiceCalls.Single(c => c.Rpc == "voice_fetch");
        Check(spent.Payload == "{\"clip_id\":\"a1\"}", "voice arena: a tap on the chip fetches that clip");
        spent.Done(new NakamaResponse(NakamaFailure.None, FetchJson(1600)));
        // Each u-law byte decodes to one 16-bit sample, so the 1600 fetched bytes must come out as
        // 3200 bytes of mono PCM at 16000 Hz. Changing the FetchJson size means changing the
        // expected length with it.
        Check(played.Count == 1 && played[0].MixRate == 16000 && played[0].Format == AudioStreamWav.FormatEnum.Format16Bits &&
              !played[0].Stereo && played[0].Data.Length == 3200 && strip.Incoming == null && strip.LastPlayed != null &&
              strip.DotsButton.Visible,
            "voice arena: the clip plays as 16 kHz mono 16-bit, then the chip reads \"Played ···\"");

        // Hold to talk: press and release sends u-law bytes to the opponent.
        VoiceClips.MicFactory = () => new FakeVoiceMic();
        // Clears the calls so the voice_send below can be picked out with SingleOrDefault. A
        // second send would make the check fail rather than pass unnoticed.
        _voiceCalls.Clear();
        strip.Mic.Press(Vector2.Zero);
        // Six 0.1 s frames hold the mic down for about 0.6 s, so some bytes are recorded before
        // the release.
        for (int i = 0; i < 6; i++)
        {
            strip.Mic._Process(0.1);
        }

        strip.Mic.Release();
        var send = _voiceCalls.SingleOrDefault(c => c.Rpc == "voice_send");
        Check(send.Rpc != null && SendBytes(send.Payload, out _, out string target, out string sentContext).Length > 0 &&
              target == PounderId && sentContext == "arena:d-voice", "voice arena: Hold to talk sends to the opponent with context arena:<duel id>");
        // A refusal with reason not_in_duel must map to the single toast text checked below.
        send.Done?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"ok\":false,\"reason\":\"not_in_duel\"}"));
        Check(InfoToast.CurrentText == "The duel is over", "voice arena: a refusal is one calm line");

        // Over: no strip at all (no Turn on either).
        panel.ConfigureProgress(VoiceMatch("complete"), 41.2, false);
        // A duel in state "complete" hides every part of the strip, including Turn on. This
        // happens even though the switch is on here.
        Check(!strip.Mic.Visible && !strip.ChipButton.Visible && !strip.TurnOnButton.Visible && !strip.Shown,
            "voice arena: once the duel is over the mic, chip and Turn on row all go");

        panel.QueueFree();
        await WaitFrames(2);
        // Clears the duel so the next check starts without an active match.
        ArenaMatch.Cancel();
    }

    // --- Voice clips: the strip's own job (visible while off, Turn on, the lines) ---

    private async Task CheckVoiceStripVisible()
    {
        VoiceClips.ResetForTest();
        VoiceClips.MicExplained = true;
        _voiceCalls.Clear();
        _friendCalls.Clear();
        var mic = new FakeVoiceMic();
        VoiceClips.MicFactory = () => mic;
        var panel = new ArenaRoundResultPanel
        {
            // The check size.
            Size = new Vector2(704f, 1252f),
        };
        AddChild(panel);
        panel.ConfigureProgress(VoiceMatch(), 41.2, false);
        await WaitFrames(3);
        VoiceArenaStrip strip = panel.VoiceStripForTest;

        // Waiting state, switch off: the strip is still there (the switch's only way
        // back in), as the Turn on row.
        Check(panel.TitleForTest == "Waiting on opponent" && strip.Shown && !strip.Live &&
              strip.TurnOnButton.Visible && !strip.Mic.Visible && !strip.ChipButton.Visible,
            "voice strip: \"Waiting on opponent\" with the switch off shows the Turn on row and no mic");
        // Holds exactly Hold to talk's rectangle, in that place.
        Check(strip.TurnOnButton.GetRect() == new Rect2(panel.MicSlotForTest.Position, panel.MicSlotForTest.Size),
            "voice strip: switch off, Turn on takes Hold to talk's place in the card's row");
        // The argument with numbers, at this card's own size.
        Check(StripClear(panel, strip), $"voice strip: the mic in the card's row, the chip under the card, clear of the card's buttons, on screen at 704x1252 ({panel.MicSlotForTest}, {strip.ChipSlot})");
        Check(VoiceCallCount("voice_list") == 0, "voice strip: switch off, no clip polling");

        // Nothing moves while nothing happens, in the Turn on row either.
        strip._Process(0.016);
        // The warm-up frame above runs first, so one-time setup is not counted. Any allocation at
        // all in these 600 frames fails the check, including boxing and string building.
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 600; i++)
        {
            strip._Process(0.016);
        }

        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        Check(allocated == 0, $"voice strip: the Turn on row allocates 0 B over 600 idle frames ({allocated} B)");

        // With the offline note the strip still stays clear.
        panel.ConfigureProgress(VoiceMatch(), 41.2, true);
        await WaitFrames(1);
        bool tallStrip = StripClear(panel, strip);

        // Submitting and retry cards have no voice row.
        panel.ConfigureSubmitting();
        await WaitFrames(1);
        bool submitting = !strip.Visible;
        // The retry text is long on purpose, so the retry card gets its own layout. Even then the
        // strip must stay hidden.
        panel.ConfigureRetry("Something went wrong with the round result on our side, please try again in a moment.");
        await WaitFrames(1);
        bool retry = !strip.Visible;
        Check(tallStrip && submitting && retry, $"voice strip: the offline note keeps it clear; submitting / retry cards have no voice row ({tallStrip}, {submitting}, {retry})");
        panel.ConfigureProgress(VoiceMatch(), 41.2, false);
        await WaitFrames(1);

        // The switch's server value is read once (voice_pref {}): off here.
        var pref = _voiceCalls.SingleOrDefault(c => c.Rpc == "voice_pref" && c.Payload == "{}");
        Check(pref.Rpc != null, "voice strip: the strip reads the server's switch once (voice_pref {})");
        // The server reports the switch as off. The strip must not turn it on from this answer.
        pref.Done?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"enabled\":false}"));
        // Clears the calls so the Turn on press below is the only voice_pref.
        _voiceCalls.Clear();
        Check(!VoiceClips.Enabled, "voice strip: nothing turns the switch on by itself");

        // Turn on: the switch goes on, Hold to talk appears where the row was (the mic
        // is not opened yet), one voice_pref {enabled:true} goes up.
        strip.TurnOnButton.EmitSignal(BaseButton.SignalName.Pressed);
        var pref2 = _voiceCalls.SingleOrDefault(c => c.Rpc == "voice_pref");
        // Turning on only shows the mic button. The microphone itself (mic.Started) stays closed
        // until Hold to talk is pressed.
        Check(pref2.Payload == "{\"enabled\":true}" && VoiceClips.Enabled && strip.Mic.Visible &&
              !strip.TurnOnButton.Visible && mic.Started == 0 && !strip.Mic.Recording,
            "voice strip: Turn on sends voice_pref {enabled:true}, flips the switch and shows Hold to talk (the mic is not opened yet)");
        // The server agrees: nothing changes.
        pref2.Done?.Invoke(new NakamaResponse(NakamaFailure.None, "{\"enabled\":true}"));
        Check(VoiceClips.Enabled && strip.Mic.Visible && strip.Mic.Label == "Hold to talk", "voice strip: the server agrees, the mic stays");

        // Switch off, Turn on pressed again, the write refused: the switch goes back off
        // and the Turn on row is back, with one toast.
        VoiceClips.SetEnabledForTest(false);
        _voiceCalls.Clear();
        strip.TurnOnButton.EmitSignal(BaseButton.SignalName.Pressed);
        _voiceCalls.Last(c => c.Rpc == "voice_pref")
            .Done(new NakamaResponse(NakamaFailure.Network, ""));
        Check(!VoiceClips.Enabled && strip.TurnOnButton.Visible && !strip.Mic.Visible &&
              InfoToast.CurrentText == "Couldn't reach the server. Try again.",
            "voice strip: a failed Turn on goes back to the row with one toast");

        // The two send lines. Switch on, mic enabled.
        VoiceClips.SetEnabledForTest(true);
        VoiceClips.RememberOpponent(VoiceDuelId, PounderId);
        // Sets a known toast so the checks below can prove that the quiet lines raise no toast of
        // their own.
        InfoToast.Show("Clip sent", "");
        string toastBefore = InfoToast.CurrentText;
        string line = await SendFromStrip(strip, mic, "{\"ok\":false,\"reason\":\"unavailable\"}");
        Check(line == "Pounder can't get clips right now" && !line.Contains("block", StringComparison.OrdinalIgnoreCase)
              && !strip.ChipButton.Visible && InfoToast.CurrentText == toastBefore,
            $"voice strip: \"unavailable\" is one quiet line naming the opponent, never \"blocked\", no toast (\"{line}\")");
        // The line must still be up at 3 s and gone by 8 s in total, so it clears itself somewhere
        // between those two times.
        strip._Process(3.0);
        Check(strip.Note != null, "voice strip: the line is still there a few seconds later");
        strip._Process(5.0);
        Check(strip.Note == null, "voice strip: the line goes by itself");
        line = await SendFromStrip(strip, mic, "{\"ok\":false,\"reason\":\"slow_down\"}");
        Check(line == "Wait a moment" && InfoToast.CurrentText == toastBefore, $"voice strip: \"slow_down\" reads \"Wait a moment\" (\"{line}\")");
        // Lets the slow_down line expire, so the next check sees no line left over from this send.
        strip._Process(5.0);
        await SendFromStrip(strip, mic, "{\"ok\":false,\"reason\":\"weird\"}");
        Check(strip.Note == null && InfoToast.CurrentText == "Couldn't send. Try again.",
            "voice strip: any other answer skips the line and keeps the calm toast");
        // An answer that is not JSON must leave the strip usable, with no line and the mic still
        // shown.
        await SendFromStrip(strip, mic, "not json");
        Check(strip.Note == null && strip.Mic.Visible, "voice strip: an unreadable answer never breaks the strip");

        // A finished duel: no strip, switch on or off.
        panel.ConfigureProgress(VoiceMatch("complete"), 41.2, false);
        await WaitFrames(1);
        VoiceClips.SetEnabledForTest(false);
        Check(!strip.Shown && !strip.TurnOnButton.Visible && !strip.Mic.Visible && !strip.ChipButton.Visible,
            "voice strip: a finished duel shows no strip, switch on or off");
        panel.QueueFree();
        await WaitFrames(2);
        ArenaMatch.Cancel();
    }

    // Mic or Turn on (whichever this state shows), the chip and the card's own
    // button row, side by side on screen.
    private static bool StripClear(ArenaRoundResultPanel panel, VoiceArenaStrip strip)
    {
        Rect2 slot = panel.MicSlotForTest;
        Rect2 chip = strip.ChipSlot;
        // The chip must sit below the card and inside a 720x1280 area. This bound holds even when
        // the panel is set to 704x1252.
        bool on = chip.Position.Y >= panel.CardRectForTest.End.Y && chip.End.Y <= 1280f &&
                  chip.Position.X >= 0f && chip.End.X <= 720f;
        // A zero-size slot: the chip is checked on its own.
        if (slot.Size != Vector2.Zero)
        {
            on = on && panel.CardRectForTest.Encloses(slot);
        }

        // The mic slot must not overlap the card's primary or secondary button while that button
        // shows.
        return on && (!panel.PrimaryVisibleForTest || !slot.Intersects(panel.PrimaryRectForTest)) &&
               (!panel.SecondaryVisibleForTest || !slot.Intersects(panel.SecondaryRectForTest));
    }

    // Presses Hold to talk and lets go, returns the one line the strip shows after it.
    private async Task<string> SendFromStrip(VoiceArenaStrip strip, FakeVoiceMic mic, string answer)
    {
        _voiceCalls.Clear();
        strip.Mic.Press(Vector2.Zero);
        for (int i = 0; i < 6; i++)
        {
            strip.Mic._Process(0.1);
        }

        strip.Mic.Release();
        // When no voice_send went out, `send` is the default tuple. The null-conditional then
        // skips the answer and the method returns "".
        var send = _voiceCalls.SingleOrDefault(c => c.Rpc == "voice_send");
        send.Done?.Invoke(new NakamaResponse(NakamaFailure.None, answer));
        await WaitFrames(1);
        // An empty string means the strip shows no line.
        return strip.Note ?? "";
    }

    /// <summary>
    /// True when the game's own sounds are muted while bus 0 stays unmuted, so a clip can still be
    /// heard.
    /// </summary>
    private static bool GameQuiet => AudioManager.GameMutedForTest && !AudioServer.IsBusMute(0);

    /// <summary>
    /// Goes through a full poll, a tap and a fetch for one clip. The last voice_list and
    /// voice_fetch must each still be pending when this runs.
    /// </summary>
    private void PlayArenaClip(VoiceArenaStrip strip, string id)
    {
        VoiceClips.PollNow();
        _voiceCalls.Last(c => c.Rpc == "voice_list")
            .Done(new NakamaResponse(NakamaFailure.None, ClipsJson((id, "arena:d-voice", 3000))));
        strip.ChipButton.EmitSignal(BaseButton.SignalName.Pressed);
        _voiceCalls.Last(c => c.Rpc == "voice_fetch").Done(new NakamaResponse(NakamaFailure.None, FetchJson(1600)));
    }
}
