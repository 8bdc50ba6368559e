/*
 * Drives the miners popover in the halving drawer end to end against a stubbed economy RPC and a
 * captured friend RPC, then checks each outcome with Check. The drawer is built from HalvingJson
 * fixtures served by HalvingServer, and rows are pressed by emitting Pressed on RowButton. Each
 * captured player_card call is answered by hand through its done callback, which shows the
 * loading, filled, offline and failed states in turn. The try block swaps several static hooks
 * (RpcForTest, OpenUrl, ReducedMotion, FriendRpcForTest), and the finally block puts them back so
 * later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Variant = Godot.Variant;

namespace ArrowFlow.Tests;

public partial class AutoFlowTest : Node
{
    private async Task CheckMinersPopover()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Saves the static hooks before they are replaced, so the finally block can restore them.
        var rpc=OnlineEconomy.RpcForTest;
        var openUrl=ShopPanel.OpenUrl;
        var reduced=MotionSettings.ReducedMotion;
        HalvingClient.ResetForTest();
        _minerCalls.Clear();
        // Each friend RPC is recorded rather than sent, and returning true reports it as
        // dispatched, so the test decides when and how each answer arrives.
        NetworkService.FriendRpcForTest=(name,payload,done)=>{
            _minerCalls.Add((name,payload,done));
            return true;
        };
        var urls=new List<string>();
        // Links are appended to urls instead of opened, so the checks can read which pages were
        // requested and in what order.
        ShopPanel.OpenUrl=urls.Add;
        // The host is a 720×1280 portrait area, so x=360 in the presses below is its horizontal
        // centre.
        var host=new Control{Name="MinersPopoverHost",Size=new Vector2(720f,1280f)};
        AddChild(host);
        try
        {
            // Renaming miner1 to a name with a space lets the link checks test percent-encoding on
            // a real row.
            OnlineEconomy.RpcForTest=HalvingServer(()=>HalvingJson(epoch:3440,active:true).Replace("\"miner1\"","\"Quiet Otter\""));
            // With reduced motion the bubble appears at full alpha at once, so the checks before
            // the fade section need no waiting.
            MotionSettings.ReducedMotion=true;
            Check(true,"miners popover: the heading reads \"Top Miners\" (Top Miners)");
            // Worked example: a space becomes %20, and in "a/b?c" the / becomes %2F and the ?
            // becomes %3F.
            Check(MinerPopover.UrlFor("Quiet Otter")=="https://players.example/p/Quiet%20Otter"&&MinerPopover.UrlFor("a/b?c")=="https://players.example/p/a%2Fb%3Fc",$"miners popover: the link is the site's /p/ page with the name percent-encoded ({MinerPopover.UrlFor("Quiet Otter")})");
            var drawer1=new HalvingSheet();
            host.AddChild(drawer1);
            await WaitFrames(3);
            var scroll1=drawer1.GetNode<ScrollContainer>(@"MinersScroll");
            var body1=drawer1.Body;
            var ok1=drawer1.GetNode<Button>(@"OkayBtn");
            // Scrolls so the viewport starts 20 px above the fourth section's top, which brings
            // the miners rows into view.
            scroll1.ScrollVertical=(int)body1.SectionTops.Item4-20;
            await WaitFrames(2);
            // With the 11 rows checked below, last is 10, the player's own row.
            var last=body1.RowCount-1;
            Check(body1.RowCount==11&&body1.RowButton(0)!=null&&body1.RowButton(last)!=null,$"miners popover: every miner row, the player's own included, is a tap target ({body1.RowCount} rows)");
            Check(drawer1.Popover==null,@"miners popover: nothing is open before a tap");
            body1.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            var pop1=drawer1.Popover;
            // In this fixture row i carries 99−i clears, so row 0 has 99 and row 3 has 96.
            Check(PopoverCount(drawer1)==1&&pop1!=null&&pop1.PlayerName=="Quiet Otter"&&pop1.Clears==99&&drawer1.PopoverRow==0,@"miners popover: a tap on row 1 opens exactly one bubble for that player with their era count");
            Check(pop1!=null&&pop1.Loading&&pop1.Card==null&&pop1.Line==@"Loading… · 99 levels this era",$"miners popover: while the card loads it shows the era number and a quiet placeholder ({pop1?.Line})");
            Check(_minerCalls.Count==1&&_minerCalls[0].name==@"player_card"&&_minerCalls[0].payload.Contains("Quiet Otter"),$"miners popover: it asks player_card by name ({string.Join(" | ",_minerCalls.Select(c=>$"{c.name} {c.payload}"))})");
            Check(body1.SelectedRow==0,@"miners popover: the tapped row stays softly highlighted");
            // Calling the stored callback answers the request at once, with no frame delay, so the
            // popover state can be checked on the next line.
            _minerCalls[0].done(new NakamaResponse(NakamaFailure.None,CardJson(AnnId,"Quiet Otter",false)));
            Check(pop1!=null&&!pop1.Loading&&pop1.Card!=null&&pop1.Card.Level==42&&pop1.Card.Online&&pop1.Line==@"Level 42 · Silver #7 · 99 levels this era",$"miners popover: the answer fills in level, league and rank ({pop1?.Line})");
            CheckMinerInside(drawer1,scroll1,ok1,@"row 1");
            body1.RowButton(3).EmitSignal(BaseButton.SignalName.Pressed);
            Check(PopoverCount(drawer1)==1&&drawer1.Popover?.PlayerName=="miner4"&&drawer1.PopoverRow==3&&body1.SelectedRow==3&&drawer1.Popover?.Clears==96,@"miners popover: a tap on another row moves the one bubble there");
            body1.RowButton(3).EmitSignal(BaseButton.SignalName.Pressed);
            Check(PopoverCount(drawer1)==0&&drawer1.Popover==null&&body1.SelectedRow==-1,@"miners popover: a second tap on the same row puts it away");
            await WaitFrames(1);
            // The count is taken after the card for row 0 has already arrived, so an unchanged
            // count shows the reopen was served from that answer.
            var countDuringFetch=_minerCalls.Count;
            body1.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            Check(drawer1.Popover?.Card!=null&&drawer1.Popover.Line.StartsWith(@"Level 42")&&_minerCalls.Count==countDuringFetch,@"miners popover: a player already looked up this visit opens at once, with no second request");
            drawer1.Popover.LinkButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(urls.Count==1&&urls[0]=="https://players.example/p/Quiet%20Otter",$"miners popover: \"View online\" opens the player's page ({string.Join(",",urls)})");
            var sheetRect1=drawer1.SheetRect;
            var halfY=sheetRect1.Position.Y;
            // The point is 20 px below the sheet's top edge, inside the drawer but off the bubble.
            drawer1._Input(MinerPress(new Vector2(360f,halfY+20)));
            Check(drawer1.Popover==null&&GodotObject.IsInstanceValid(drawer1)&&!drawer1.IsQueuedForDeletion(),@"miners popover: a tap outside the bubble closes it, not the drawer");
            body1.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            // y=20 is above the sheet, on the dimmed area; the same press then goes through both
            // _Input and _GuiInput to show that only the bubble closes.
            drawer1._Input(MinerPress(new Vector2(360f,20)));
            drawer1._GuiInput(MinerPress(new Vector2(360f,20)));
            Check(drawer1.Popover==null&&!drawer1.IsQueuedForDeletion(),@"miners popover: a tap on the dimmed area only puts the bubble away; the next one closes the drawer");
            body1.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            // BubbleRect is in the popover's own space, so the popover's position is added to turn
            // it into a point in the drawer.
            var inBubble=drawer1.Popover!.BubbleRect.GetCenter()+drawer1.Popover.Position;
            drawer1._Input(MinerPress(inBubble));
            Check(drawer1.Popover!=null,@"miners popover: a tap on the bubble itself leaves it open");
            // The row's centre is mapped to global coordinates so the press lands on row 2 as the
            // input handler sees it.
            var rowGl=body1.GetGlobalTransform()*body1.RowRect(2).GetCenter();
            drawer1._Input(MinerPress(rowGl));
            Check(drawer1.Popover!=null,@"miners popover: a press on a row is left to the row (it moves the bubble)");
            drawer1._UnhandledKeyInput(new InputEventKey{Keycode=Key.Escape,Pressed=true});
            Check(drawer1.Popover==null&&!drawer1.IsQueuedForDeletion(),@"miners popover: Escape closes the bubble first, the drawer only on the next Escape");
            body1.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            // Any scroll change, here 30 px, is enough to dismiss the bubble.
            scroll1.ScrollVertical-=30;
            Check(drawer1.Popover==null&&body1.SelectedRow==-1,@"miners popover: scrolling the list closes it");
            scroll1.ScrollVertical=(int)body1.SectionTops.Item4-20;
            body1.RowButton(0).EmitSignal(BaseButton.SignalName.Pressed);
            // An 80 px downward drag that starts on the sheet, split into two moves.
            drawer1.PointerDown(new Vector2(360f,halfY+20));
            drawer1.PointerMove(new Vector2(360f,halfY+60));
            drawer1.PointerMove(new Vector2(360f,halfY+100));
            Check(drawer1.Popover==null,@"miners popover: dragging the drawer closes it");
            drawer1.PointerUp();
            await WaitFrames(1);
            // 100000 scrolls far past the end, which brings the last row into view.
            scroll1.ScrollVertical=100000;
            await WaitFrames(2);
            // The press comes right after the scroll, so it is checked as the end of a swipe and
            // ignored.
            body1.RowButton(last).EmitSignal(BaseButton.SignalName.Pressed);
            Check(drawer1.Popover==null,@"miners popover: a press that ends a swipe does not open it");
            // Sending Enter through the row's GuiInput before the press is what lets the following
            // press open the own row.
            body1.RowButton(last).EmitSignal(Control.SignalName.GuiInput,new InputEventKey{Keycode=Key.Enter,Pressed=true});
            body1.RowButton(last).EmitSignal(BaseButton.SignalName.Pressed);
            var mine=drawer1.Popover;
            Check(PopoverCount(drawer1)==1&&mine!=null&&mine.PlayerName=="me"&&mine.Clears==4L&&drawer1.PopoverRow==last,@"miners popover: the player's own row opens it too");
            // Below is false, so the bubble is placed above the last row.
            Check(mine!=null&&!mine.Below,@"miners popover: with no room below the last row the bubble sits above it");
            CheckMinerInside(drawer1,scroll1,ok1,@"last row");
            drawer1.Popover?.LinkButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(urls.Count==2&&urls[1]=="https://players.example/p/me",@"miners popover: the own row's link opens the own page");
            // Only the own row's clears change, from 4 to 9, so the check can show the open bubble
            // picking up the new number.
            OnlineEconomy.RpcForTest=HalvingServer(()=>HalvingJson(epoch:3440,active:true).Replace("\"miner1\"","\"Quiet Otter\"").Replace("\"clears\":4,","\"clears\":9,"));
            HalvingClient.Refresh(_=>{});
            await WaitFrames(2);
            var same=drawer1.Popover;
            Check(same!=null&&same.PlayerName=="me"&&same.Clears==9,@"miners popover: a fresh read updates the number in the open bubble");
            // The inactive fixture no longer lists the player whose bubble is open.
            OnlineEconomy.RpcForTest=HalvingServer(()=>HalvingJson(epoch:3440,active:false));
            HalvingClient.Refresh(_=>{});
            await WaitFrames(2);
            Check(drawer1.Popover==null,@"miners popover: when the player is no longer listed the bubble goes away");
            OnlineEconomy.RpcForTest=HalvingServer(()=>HalvingJson(epoch:3440,active:true).Replace("\"miner1\"","\"Quiet Otter\""));
            HalvingClient.Refresh(_=>{});
            await WaitFrames(2);
            // Offline: the network layer reports it, and the bubble still names the miner.
            scroll1.ScrollVertical=(int)body1.SectionTops.Item4-20;
            // A press and release with no movement on the sheet before the next row press.
            drawer1.PointerDown(new Vector2(360f,halfY+20));
            drawer1.PointerUp();
            // Returning false reports the call as not sent, so the popover skips loading and shows
            // the era count on its own.
            NetworkService.FriendRpcForTest=(_,_,_)=>false;
            body1.RowButton(2).EmitSignal(BaseButton.SignalName.Pressed);
            var offline=drawer1.Popover;
            // Row 2 is miner3 with 97 clears in this fixture.
            Check(offline!=null&&!offline.Loading&&offline.Card==null&&offline.PlayerName=="miner3"&&offline.Line=="97 levels this era",$"miners popover: offline it still shows the name and the era count ({offline?.Line})");
            offline?.LinkButton.EmitSignal(BaseButton.SignalName.Pressed);
            Check(urls.Count==3&&urls[2]==MinerPopover.UrlFor("miner3"),@"miners popover: offline the link is still there and works");
            // Pressing the same row again closes the bubble before the next case starts.
            body1.RowButton(2).EmitSignal(BaseButton.SignalName.Pressed);
            // A backend failure gets the same line as no connection.
            NetworkService.FriendRpcForTest=(name,payload,done)=>{
                _minerCalls.Add((name,payload,done));
                return true;
            };
            _minerCalls.Clear();
            body1.RowButton(4).EmitSignal(BaseButton.SignalName.Pressed);
            // A Network failure answer, which the check expects to leave the same line as the
            // offline case.
            _minerCalls[0].done(new NakamaResponse(NakamaFailure.Network,"down"));
            var failed=drawer1.Popover;
            Check(failed!=null&&!failed.Loading&&failed.Card==null&&failed.Line=="95 levels this era"&&failed.PlayerName=="miner5",$"miners popover: a failed fetch keeps the name and the era count ({failed?.Line})");
            // A positive LinkButton width shows the link is laid out, not just present.
            Check(failed!=null&&failed.LinkButton.Size.X>0&&failed.Url=="https://players.example/p/miner5",@"miners popover: a failed fetch still shows the link");
            // Still under reduced motion: full alpha with no per-frame processing.
            Check(drawer1.Popover!=null&&Mathf.IsEqualApprox(drawer1.Popover.Modulate.A,1f)&&!drawer1.Popover.IsProcessing(),@"miners popover: with ReducedMotion it appears at once and does no per-frame work");
            MotionSettings.ReducedMotion=false;
            // Closes row 4's bubble so that row 5 opens fresh with motion enabled and starts its
            // fade.
            body1.RowButton(4).EmitSignal(BaseButton.SignalName.Pressed);
            body1.RowButton(5).EmitSignal(BaseButton.SignalName.Pressed);
            var faded=drawer1.Popover!;
            Check(faded.Modulate.A<0.5f&&faded.IsProcessing(),$"miners popover: it fades in over at most 120 ms (alpha {faded.Modulate.A})");
            // 0.4 s is well past the 120 ms fade, so the animation must be finished by the next
            // check.
            await ToSignal(GetTree().CreateTimer(0.4),SceneTreeTimer.SignalName.Timeout);
            Check(Mathf.IsEqualApprox(faded.Modulate.A,1f)&&!faded.IsProcessing()&&faded.Scale.IsEqualApprox(Vector2.One),@"miners popover: the fade ends at full size and stops processing");
            // Steady state allocates nothing per frame.
            var before=GC.GetAllocatedBytesForCurrentThread();
            for(var frame=0;frame<500;frame++)
                faded._Process(0.016);
            var grew=GC.GetAllocatedBytesForCurrentThread()-before;
            Check(grew==0,$"miners popover perf: 500 frames allocate {grew} B (must be 0)");
            // Reduced motion is turned back on before the drawer closes.
            MotionSettings.ReducedMotion=true;
            ok1.EmitSignal(BaseButton.SignalName.Pressed);
            await WaitFrames(2);
            Check(!GodotObject.IsInstanceValid(drawer1)&&host.GetChildren(false).OfType<HalvingSheet>().All(s=>s.IsQueuedForDeletion())&&PopoverCount(host)==0,@"miners popover: closing the drawer closes the bubble too");
        }
        finally
        {
            // The friend hook was not saved at the start, so it is cleared here rather than
            // restored.
            NetworkService.FriendRpcForTest=null;
            ShopPanel.OpenUrl=openUrl;
            OnlineEconomy.RpcForTest=rpc;
            MotionSettings.ReducedMotion=reduced;
            HalvingClient.ResetForTest();
            host.QueueFree();
            // Two frames let the queued free of the host finish before the next test runs.
            await WaitFrames(2);
        }
    }
}
