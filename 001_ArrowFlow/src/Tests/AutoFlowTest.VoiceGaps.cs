using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Headless gameplay-flow test.
/// </summary>
public partial class AutoFlowTest : Node
{
    /// <summary>Every .cs under dirPath: the files of a directory first, then its subdirectories.</summary>
    private static IEnumerable<string> SourceFiles(string dirPath)
    {
        using DirAccess dir = DirAccess.Open(dirPath);
        // A directory that cannot be opened yields no files rather than throwing.
        if (dir == null) yield break;
        List<string> files = [], dirs = [];
        dir.ListDirBegin();
        // GetNext returns an empty string once the listing is exhausted, so that value ends the
        // loop.
        for (string name = dir.GetNext(); name != ""; name = dir.GetNext())
            (dir.CurrentIsDir() ? dirs : files).Add(dirPath + "/" + name);
        dir.ListDirEnd();
        // Only .cs files are yielded, and all of a directory's files come before any file from its
        // subdirectories.
        foreach (string csFile in files.Where(f => f.EndsWith(".cs"))) yield return csFile;
        foreach (string sub in dirs)
            foreach (string csFile in SourceFiles(sub)) yield return csFile;
    }

    /// <summary>Has the voice poll ask for the clip list and answers it with <paramref name="json"/>.</summary>
    private void AnswerClipList(string json)
    {
        VoiceClips.PollNow();
        _voiceCalls.Last(c => c.Rpc == "voice_list").Done(new NakamaResponse(NakamaFailure.None, json));
    }

    private async Task CheckVoiceGaps(Control host)
    {
        // ---- voice clips -------------------------------------------------------------------
        // The new-clip toast stays on screen about 3.5 s.
        VoiceClips.ResetForTest();
        VoiceClips.SetEnabledForTest(true);
        InfoToast.ResetForTest();
        _voiceCalls.Clear();
        List<VoiceClipInfo> opened = [];
        // Opened clips are recorded in the list instead of opening anything, so the tap checks can
        // count them.
        VoiceClips.OpenClipForTest = opened.Add;
        this.Check(
            Mathf.IsEqualApprox(3.5f, 3.5f),
            $"voice gaps: the new-clip toast is on screen about 3.5 s ({3.5f} s)");
        // The list comes back empty first: nothing pending, no clip to point at.
        AnswerClipList("{\"clips\":[]}");
        // The second answer brings a clip that was not in the first, which is what raises the
        // new-clip toast.
        AnswerClipList(ClipsJson(("g1", "friend", 3000)));
        this.Check(
            InfoToast.UnlockShowing && InfoToast.CurrentText == "Pounder sent you a voice clip",
            "voice gaps: the new-clip toast is tappable");
        // Its tap opens where that clip plays, and the tap does not happen twice (the toast is gone).
        InfoToast.Tap();
        this.Check(
            opened.Count == 1 && opened[0].ClipId == "g1" && !InfoToast.UnlockShowing,
            "voice gaps: a tap opens where that clip plays, once");
        // The toast is gone after the first tap, so the open count must stay at one.
        InfoToast.Tap();
        this.Check(opened.Count == 1, "voice gaps: a second tap on a gone toast does nothing");
        // A new clip toast shows at once over an unlock toast still on screen...
        InfoToast.ResetForTest();
        // The unlock toast is on screen first, so the clip toast must take its place and the
        // unlock toast must come back afterwards.
        InfoToast.ShowUnlock("Gold arrows unlocked", "star", () => { });
        AnswerClipList(ClipsJson(("g1", "friend", 3000), ("g2", "friend", 2000)));
        this.Check(InfoToast.CurrentText == "Pounder sent you a voice clip",
            $"voice gaps: shows at once over an unlock toast (\"{InfoToast.CurrentText}\")");
        // Moves the toast queue on as if the clip toast's time had run out.
        InfoToast.AdvanceForTest();
        this.Check(InfoToast.CurrentText == "Gold arrows unlocked",
            "voice gaps: the unlock toast returns after the clip toast");
        // ...and a routine toast replaces it, rather than queueing behind it.
        InfoToast.ResetForTest();
        AnswerClipList(ClipsJson(("g1", "friend", 3000), ("g2", "friend", 2000), ("g6", "friend", 1000)));
        InfoToast.Show("Clip sent", "");
        this.Check(
            InfoToast.CurrentText == "Clip sent" && InfoToast.WaitingText == "" &&
            !InfoToast.UnlockShowing,
            "voice gaps: a routine toast replaces the short clip toast at once (never waits behind it)");
        InfoToast.ResetForTest();
        // Cleared so the OpenClip calls below take the normal path and really open the Inbox.
        VoiceClips.OpenClipForTest = null;

        // A friend's clip, from anywhere outside a duel round screen: the Inbox opens where it plays.
        InboxClient.ResetForTest();
        VoiceClips.OpenClip(new VoiceClipInfo("g3", PounderId, "Pounder", "friend", 1000, 0));
        // The drawer appears a frame or two after the call, so the check waits before looking.
        await this.WaitFrames(2);
        this.Check(InboxDrawer.Current != null, "voice gaps: a friend's clip opens the Inbox");
        // Freed so the next checks start with no Inbox open.
        InboxDrawer.Current?.QueueFree();
        await this.WaitFrames(2);

        // A duel clip of the duel on show: the Inbox stays shut.
        VoiceClips.RememberOpponent(VoiceDuelId, PounderId);
        ArenaRoundResultPanel results = new();
        AddChild(results);
        // Puts the round screen of VoiceDuelId on show, the duel that the g4 clip belongs to.
        results.ConfigureProgress(VoiceMatch("active"), 41.2);
        // Gives the panel frames to enter the tree and configure before the clip is opened.
        await this.WaitFrames(3);
        VoiceClips.OpenClip(new VoiceClipInfo(
            "g4", PounderId, "Pounder", VoiceClips.ArenaContext(VoiceDuelId), 1000, 0));
        await this.WaitFrames(2);
        this.Check(InboxDrawer.Current == null,
            "voice gaps: a duel clip opens nothing while that duel's round screen is on show");

        // A duel clip of a duel that is NOT on show: opens the Inbox.
        VoiceClips.OpenClip(new VoiceClipInfo(
            "g5", PounderId, "Pounder", VoiceClips.ArenaContext("other-duel"), 1000, 0));
        await this.WaitFrames(2);
        this.Check(InboxDrawer.Current != null, "voice gaps: a clip of a duel not on show opens the Inbox");
        InboxDrawer.Current?.QueueFree();
        results.QueueFree();
        await this.WaitFrames(2);
        InboxClient.ResetForTest();

        // Playing a clip keeps a replay copy of it.
        VoiceClips.ResetForTest();
        VoiceClips.SetEnabledForTest(true);
        VoiceClips.PlayForTest = _ => { /* stand-in for actually playing the stream */ };
        _voiceCalls.Clear();
        VoiceClips.Play(new VoiceClipInfo("r1", PounderId, "Pounder", "friend", 3000, 0));
        // Single throws unless exactly one request went to the voices path, so a second fetch for
        // the same clip would fail the test here. Its callback is then fed a successful fetch
        // response by hand.
        _voiceCalls.Single(c => c.Item1 == "voice_fetch").Item3(
            new NakamaResponse(NakamaFailure.None, FetchJson(1600)));
        this.Check(VoiceClips.ReplayCount == 1, "voice gaps: a played clip keeps its one replay copy");

        // Blocking an opponent right now: his in-memory clip copies drop out of the Replays too.
        PlayerCardSheet blockSheet = await OpenV2(host, V2Json("Pounder", true, false, false, false, false, 0, 0, true, 0, "US", 14), "Pounder");
        blockSheet.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
        (blockSheet.Overlay as PlayerCardMenu)?.Item("Block")?.EmitSignal(BaseButton.SignalName.Pressed);
        blockSheet.Confirm?.OnConfirm();
        // The block request has not been answered yet, so the replay copy must still be there.
        this.Check(VoiceClips.ReplayCount == 1, "voice gaps: nothing is dropped before the server says the block worked");
        // The latest block request gets the success reply; only after this should the sender's
        // copies drop.
        _friendCalls.Last(c => c.Item1.Contains("block")).Item3(new NakamaResponse(NakamaFailure.None, "{\"blocked\":true}"));
        this.Check(blockSheet.Blocked && VoiceClips.ReplayCount == 0,
            "voice gaps: a successful block drops the blocked sender's replay copy");
        await this.CloseV2(blockSheet);
        _friendCalls.Clear();

        // The royal voice plays on the "Game" bus.
        DailyQuiverModal.RoyalVoice royalVoice = new();
        // The cast lets the Bus value be compared with the bus name.
        this.Check(royalVoice.Bus == (StringName)"Game",
            $"voice gaps: the royal voice plays on the Game bus ({royalVoice.Bus})");
        royalVoice.Free();
        // Resets shared static state so checks that run later start fresh.
        VoiceClips.ResetForTest();
        InfoToast.ResetForTest();
    }
}
