/*
 * These are end-to-end UI checks for two features. The first drives a friend's player card through
 * its ⋯ menu, standing in for the server by answering each queued friend call with a canned
 * NakamaResponse. That lets it assert the block, unblock and report flows and the state the card
 * shows after each reply. The second feeds sample safe-area rectangles to the inset calculation.
 * It then checks how the top bar, Home's status row and a drawer's pinned button shift, and that
 * they return to their baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest
{
    // Card v2 end to end. The ⋯ holds what LEAVES the relationship: Report,
    // plus Remove friend once they are a friend, plus Block / Unblock last.
    // Block asks first, then sends player_block, and Unblock flips back at
    // once with no confirm since it loses nothing. Report opens the
    // three-reason sheet and sends player_report with the reason, the note
    // and context name.
    private async Task CheckPlayerCardV2BlockReport(Control host)
    {
        // A friend's card: the ⋯ holds Report, Remove friend and Block.
        PlayerCardSheet card = await OpenV2(host, V2Json("Pounder", friend: true), "Pounder");
        // Pressing ⋯ builds the menu as the card's Overlay, which is why the next line reads it
        // from there.
        card.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
        PlayerCardMenu menu = card.Overlay as PlayerCardMenu;
        Check(menu != null && menu.Labels.SequenceEqual(new[] { "Report", "Remove friend", "Block" }),
            $"card v2 menu: Report, Remove friend, Block ({string.Join(", ", menu?.Labels ?? new List<string>())})");

        menu?.Item("Block")?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(card.Confirm != null && _friendCalls.Count == 0 && card.Overlay == null,
            "card v2 block: asks first (ConfirmModal), nothing sent yet");
        // Confirming the modal is what sends the request; until then the queue stays empty.
        card.Confirm?.OnConfirm();
        Check(_friendCalls.Count == 1 && _friendCalls[0].Rpc == "player_block" &&
            _friendCalls[0].Payload == Friends.BlockPayload(PounderId, true),
            "card v2 block: Block sends player_block {block:true}");
        // Done plays the server's reply. The card only updates its state once the reply arrives,
        // so the checks below depend on this call.
        _friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"blocked\":true}"));
        Check(card.Blocked && card.IsFriend == false && Friends.IsFriend(PounderId) == false &&
            card.CtaLabel == "Blocked" && !card.DuelButton.Visible && !card.FriendButton.Visible,
            "card v2 block: the card shows \"Blocked\", no Add or Duel, and the friend is gone");
        await WaitFrames(1);

        // Clearing the queue lets each later step assert on index 0 as its own call.
        _friendCalls.Clear();
        card.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
        (card.Overlay as PlayerCardMenu)?.Item("Unblock")?.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_friendCalls.Count == 1 && _friendCalls[0].Payload == Friends.BlockPayload(PounderId, false),
            "card v2 unblock: sends at once, no confirm");
        _friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"blocked\":false}"));
        Check(!card.Blocked && card.CtaLabel == "+ Add Friend" && card.DuelButton.Visible,
            "card v2 unblock: back to + Add Friend and Duel");

        _friendCalls.Clear();
        card.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);
        (card.Overlay as PlayerCardMenu)?.Item("Report")?.EmitSignal(BaseButton.SignalName.Pressed);
        // Gives the new sheet a frame before its nodes and layout are read.
        await WaitFrames(1);
        PlayerCardReport cardReport = card.Overlay as PlayerCardReport;
        Check(cardReport != null, "card v2 report: \"Report\" opens the reason sheet");
        if (cardReport != null)
        {
            Check(cardReport.Drawer.TitleText == "Report",
                $"card v2 report: menu item and drawer title read \"Report\" ({"Report"} / {cardReport.Drawer.TitleText})");
            // The subtitle names who this one is about.
            Check(cardReport.Drawer.Who == "What's wrong with Pounder?",
                $"card v2 report: subtitle asks about the player ({cardReport.Drawer.Who})");
            // One small "?" at the corner of the drawer, opening how reporting
            // works on the site; inside the padding and well right of the centered
            // title half, so it reads as the drawer's, not the title's.
            Godot.Button reportHow = cardReport.Drawer.GetNodeOrNull<Godot.Button>("BrokenArrowsBtn");
            // OpenUrl is a static hook. Swapping in a list's Add captures the URL instead of
            // opening it. The hook is restored right away so later tests see the real opener.
            System.Action<string> restore = ShopPanel.OpenUrl;
            var opened = new List<string>();
            ShopPanel.OpenUrl = opened.Add;
            reportHow?.EmitSignal(BaseButton.SignalName.Pressed);
            ShopPanel.OpenUrl = restore;
            Check(reportHow != null && opened.SequenceEqual(new[] { "https://game.example/broken-arrows" }) &&
                "https://game.example/broken-arrows" == opened[0],
                $"card v2 report: the corner icon opens the Broken Arrows page ({string.Join(",", opened)})");
            // The right edge must sit at or left of 680.5, the width must be at most 64, and the
            // left edge must be at or past 460, so the icon stays clear of the title.
            Check(reportHow != null && reportHow.Position.X + reportHow.Size.X <= 680.5f &&
                reportHow.Size.X <= 64 && reportHow.Position.X >= 460f,
                "card v2 report: the corner icon is small, inside the padding and well right of the centered title");

            // No reason is picked yet, so Send must queue nothing.
            cardReport.SendButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(_friendCalls.Count == 0, "card v2 report: Send waits for a reason");

            // Three reasons, exact and in order. Picking one enables Send.
            Check(PlayerCardReport.Reasons.SequenceEqual(new[] { "Offensive or rude", "Pretends to be someone else", "Other" }),
                "card v2 report: exactly three reasons, in order");
            // Reason0 is the first entry, "Offensive or rude". The note's surrounding spaces are
            // expected to be trimmed and joined after a colon, as in "Offensive or rude: rude
            // word".
            cardReport.Drawer.GetNode<Godot.Button>("Reason0").EmitSignal(BaseButton.SignalName.Pressed);
            cardReport.Note.Text = "  rude word  ";
            cardReport.SendButton.EmitSignal(BaseButton.SignalName.Pressed);
            // The second press checks de-duplication: while Sending is true, the repeat must not
            // queue another report.
            cardReport.SendButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(_friendCalls.Count == 1 && _friendCalls[0].Rpc == "player_report" &&
                _friendCalls[0].Payload == Friends.ReportPayload(PounderId, "Offensive or rude: rude word", "name") && cardReport.Sending,
                $"card v2 report: one player_report with the reason, the note and context name ({(_friendCalls.Count > 0 ? _friendCalls[0].Payload : "none")})");

            // A Server failure with this text maps to the daily-limit toast. The sheet stays open
            // and Sending resets, so the user can retry.
            _friendCalls[0].Done(new NakamaResponse(NakamaFailure.Server, "too many reports today, try again tomorrow"));
            Check(card.Overlay == cardReport && !cardReport.Sending && InfoToast.CurrentText == "Daily report limit reached",
                "card v2 report: the daily limit says so and keeps the sheet");

            _friendCalls.Clear();
            // The retry reuses the kept reason and note without picking again. A success then
            // closes the sheet and shows the thanks toast.
            cardReport.SendButton.EmitSignal(BaseButton.SignalName.Pressed);
            _friendCalls[0].Done(new NakamaResponse(NakamaFailure.None, "{\"ok\":true}"));
            Check(card.Overlay == null && InfoToast.CurrentText == "Thanks, we'll take a look",
                "card v2 report: sent → \"Thanks, we'll take a look\" and it closes");
        }
        // CloseV2 is awaited so the card is torn down before the next check starts.
        await CloseV2(card);
    }

    // The safe area the OS reports turns into top and bottom insets in canvas
    // units, which push the chrome down and the pinned drawer buttons up.
    private async Task CheckSafeArea()
    {
        // The screen matches the canvas size, so pixels equal canvas units in the first three
        // cases.
        var screen = new Vector2I(720, 1280);
        // Bottom inset is 1280 − (44 + 1202) = 34.
        var notched = new Rect2I(0, 44, 720, 1202);
        (float top, float bottom) = SafeAreaForTest(notched, screen);
        Check(Mathf.IsEqualApprox(top, 44f) && Mathf.IsEqualApprox(bottom, 34f),
            $"safe area: a 44 top / 34 bottom rect gives those insets (got {top}/{bottom})");
        (top, bottom) = SafeAreaForTest(new Rect2I(0, 0, 720, 1280), screen);
        Check(top == 0f && bottom == 0f, "safe area: a full-screen rect gives zero insets");
        (top, bottom) = SafeAreaForTest(default(Rect2I), screen);
        Check(top == 0f && bottom == 0f, "safe area: an empty rect (nothing reported) gives zero insets");
        (top, bottom) = SafeAreaForTest(new Rect2I(0, 100, 1080, 2240), new Vector2I(1080, 2400));
        // The screen is taller than the canvas aspect. A 100 px notch falls inside the extra bar,
        // so the expected insets are zero.
        Check(top == 0f && bottom == 0f, "safe area: a notch inside the letterbox bar needs no inset");
        (top, bottom) = SafeAreaForTest(new Rect2I(0, 66, 1080, 1803), new Vector2I(1080, 1920));
        // In pixels the insets are top 66 and bottom 1920 − (66 + 1803) = 51. Scaling 720/1080
        // turns these into 44 and 34.
        Check(Mathf.IsEqualApprox(top, 44f) && Mathf.IsEqualApprox(bottom, 34f),
            $"safe area: window pixels convert to canvas units (got {top}/{bottom})");

        // The baseline positions are read before any SafeArea.Set, while the insets are still
        // zero.
        var root = new Control();
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);
        var topBar = new TopBar { ShowProfile = false };
        root.AddChild(topBar);
        InfoModal daily = InfoModal.Daily();
        float actionTop = daily.ActionTopForTest;
        float heartsY = HomeScreen.HeartsRect().Position.Y;
        float barTop = topBar.OffsetTop;

        SafeArea.Set(notched, screen);
        // A 44 inset minus the bar's 40 unit headroom gives a 4 unit shift.
        Check(Mathf.IsEqualApprox(topBar.OffsetTop, barTop + 4f),
            "safe area: the top bar moves down by the inset past its own 40 unit headroom");
        Check(Mathf.IsEqualApprox(HomeScreen.HeartsRect().Position.Y, heartsY + 4f),
            "safe area: Home's status row moves down with it");
        // The full bottom inset of 34 applies, with no headroom subtracted.
        Check(Mathf.IsEqualApprox(daily.ActionTopForTest, actionTop - 34f),
            "safe area: a drawer's pinned button moves up by the bottom inset");

        SafeArea.Set(new Rect2I(0, 60, 720, 1186), screen);
        // 60 − 40 = 20.
        Check(Mathf.IsEqualApprox(SafeArea.TopChrome, 20f), "safe area: a 60 unit notch pushes the chrome down 20");
        SafeArea.Set(new Rect2I(0, 120, 720, 1126), screen);
        // 120 − 40 would be 80, but the expected value is capped at 24.
        Check(Mathf.IsEqualApprox(SafeArea.TopChrome, 24f),
            "safe area: a very deep notch is capped so the level clock stays visible");

        // Setting the default rect restores zero insets, so later tests see the unshifted layout.
        SafeArea.Set(default(Rect2I), screen);
        Check(topBar.OffsetTop == barTop && HomeScreen.HeartsRect().Position.Y == heartsY && daily.ActionTopForTest == actionTop,
            "safe area: with no safe area the layout is the old layout");

        // The root is in the tree and is queued for freeing. The modal was never added, so it is
        // freed directly. The awaited frame lets the queued free finish.
        root.QueueFree();
        daily.Free();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
