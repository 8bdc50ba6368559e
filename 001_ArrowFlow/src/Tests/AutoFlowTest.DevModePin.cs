/*
 * Tests two things by driving engine objects by hand: the Numpad 0 dev-mode door with its PIN
 * sheet, and the scrollbar gutter on the bottom drawers. CheckDevModePin saves DevCommander's
 * static switches (OS name, debug build, devtools feature, key probe), forces its own values, and
 * steps _Process with chosen frame times. It swaps OnlineEconomy.RpcForTest for a stub that
 * records each RPC and answers at once, then restores everything in its finally block.
 * CheckDrawerGutter opens a fixed set of drawers inside a phone-sized host at two content scales
 * and compares the scrollbar's rectangle with the rectangles of the scrolled content.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests
{
    public partial class AutoFlowTest : Node
    {
        // --- dev mode PIN -----------------------------------------------------------

        async Task CheckDevModePin()
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            DevCommander.Instance?.SetProcess(false);   // the scene's own door, driven by hand here
            // The real values are kept so the finally block can put them back; without that, the
            // forced Windows or debug values would leak into later tests.
            string os = DevCommander.OsName;
            bool debug = DevCommander.DebugBuild;
            bool feature = DevCommander.DevtoolsFeature;
            Func<bool> realKey = DevCommander.Kp0Held;
            DevCommander.ResetForTest();
            var dev = new DevCommander();
            try
            {
                DevCommander.OsName = "Windows";
                DevCommander.DebugBuild = true;
                DevCommander.DevtoolsFeature = false;
                AddChild(dev);
                // The first pass uses the real key probe, so a press event is parsed and flushed
                // so that Input.IsKeyPressed sees it at once; held records that the press took,
                // and the check below needs it so it cannot pass when no key was down.
                var press = new InputEventKey { Keycode = Key.Kp0, PhysicalKeycode = Key.Kp0, Pressed = true };
                Input.ParseInputEvent(press);
                Input.FlushBufferedEvents();
                bool held = Input.IsKeyPressed(Key.Kp0);
                for (int i = 0; i < 5; i++) dev._Process(1.0);          // 5 s of 1 s frames
                // Opening the sheet is all the hold does; Enabled stays false until a server
                // answer arrives.
                Check(held && !DevCommander.Enabled, "dev mode: holding Numpad 0 without a PIN enables nothing");
                Check(dev.Sheet != null, "dev mode: a 3 s hold opens the PIN sheet (debug build, no PIN yet)");

                // The matching release is sent so Numpad 0 is not left down in the engine's input
                // state for the rest of the run.
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Kp0, PhysicalKeycode = Key.Kp0, Pressed = false });
                Input.FlushBufferedEvents();
                dev.QueueFree();

                // Below 3 s the door does nothing, and a release restarts the hold.
                bool key = false;
                // From here the probe is a closure over key, so a hold is turned on and off
                // without going through the input system.
                DevCommander.Kp0Held = () => key;
                dev = AddDev(); key = true;
                // Traced: 29 × 0.1 = 2.9 s held, one released frame, then 20 × 0.1 = 2.0 s;
                // neither run reaches 3 s, so the sheet could open only if the release failed to
                // restart the count.
                for (int i = 0; i < 29; i++) dev._Process(0.1);          // 2.9 s held
                key = false; dev._Process(0.1); key = true;              // released, and down again
                for (int i = 0; i < 20; i++) dev._Process(0.1);          // 2 s held, under the threshold
                Check(dev.Sheet == null && !DevCommander.Enabled, "dev mode: a hold under 3 s opens nothing");
                dev.QueueFree();

                // A key pressed after the boot window (a launch hotkey, a midgame hold)
                // never arms the door, even when it is still down at the 3 s mark.
                dev = AddDev(); key = false; dev._Process(10.0); key = true;
                // The first frame took 10 s with the key up, which passes the boot window, so this
                // 5 s hold must not arm the door.
                for (int i = 0; i < 5; i++) dev._Process(1.0);
                Check(dev.Sheet == null, "dev mode: a hold that starts after the boot window opens nothing");
                dev.QueueFree();

                dev = AddDev(); key = true;
                for (int i = 0; i < 4; i++) dev._Process(1.0);          // 3 s: the sheet opens
                DevPinSheet sheet = dev.Sheet;
                // A frame in the tree lets the new sheet run its own setup before its field is
                // read.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(sheet != null && !sheet.Input.Editable, "dev mode: the PIN field stays read-only while Numpad 0 is still held");
                key = false;
                // The sheet's _Process is stepped by hand so it sees the release and unlocks the
                // field.
                sheet._Process(0.016);
                Check(sheet.Input.Editable && sheet.Input.Secret && sheet.Input.Text == "", "dev mode: released, the masked field takes the PIN");

                var calls = new List<string>();
                // The canned failure carries the server message "wrong dev pin:1"; the sheet is
                // expected to turn it into the tries-left text.
                var answer = new NakamaResponse(NakamaFailure.InvalidArgument, "{\"message\":\"wrong dev pin:1\",\"code\":7}");
                // The stub records "rpc payload" strings and replies synchronously. The lambda
                // reads answer when it is called, so each later reassignment changes what
                // dev_unlock returns; any other RPC gets a Server failure.
                OnlineEconomy.RpcForTest = (rpc, payload, onReply) =>
                {
                    calls.Add(rpc + " " + payload);
                    onReply(rpc == "dev_unlock" ? answer
                        : new NakamaResponse(NakamaFailure.Server, ""));
                    return true;
                };
                // Grant must return false and make no call while the session is still locked.
                Check(!DevCommander.Grant(_ => { }) && calls.Count == 0,
                    "dev mode: Numpad 9 before the server ok sends nothing");
                sheet.Input.Text = "12a3";
                // Setting Text from code does not raise TextChanged, so the signal is emitted by
                // hand to run the sheet's digit filter: "12a3" becomes "123", three digits, so the
                // Submit below sends nothing.
                sheet.Input.EmitSignal(LineEdit.SignalName.TextChanged, sheet.Input.Text);
                sheet.Submit();                                          // below 4 digits: nothing sent
                Check(sheet.Input.Text == "123" && calls.Count == 0,
                    "dev mode: digits only, and Unlock waits for 4 digits");
                sheet.Input.Text = "0000";
                sheet.Submit();                                          // wrong: the server's message
                // Exactly one call: the PIN goes as a JSON string field, and the field is cleared
                // after the failure.
                Check(!DevCommander.Enabled && sheet.StatusText == "Wrong PIN · 1 try left"
                    && sheet.Input.Text == "" && calls.Count == 1
                    && calls[0] == "dev_unlock {\"pin\":\"0000\"}",
                    "dev mode: a wrong PIN says so with the tries left and enables nothing");
                // The server's own message for each failure, and a redeploy that stripped the hooks.
                answer = new NakamaResponse(NakamaFailure.Server, "{\"message\":\"too_many_tries:60\",\"code\":8}");
                // The "too_many_tries:60" message is expected to read as minutes to wait.
                sheet.Input.Text = TestDevPin;
                sheet.Submit();
                Check(!DevCommander.Enabled && sheet.StatusText == "Try again in 60 min",
                    "dev mode: locked out, the sheet says when to try again");
                // A missing RPC comes back as NotFound, which the sheet reports as dev mode being
                // off on the server.
                answer = new NakamaResponse(NakamaFailure.NotFound,
                    "{\"message\":\"RPC function not found\",\"code\":5}");
                sheet.Input.Text = TestDevPin;
                sheet.Submit();
                Check(!DevCommander.Enabled && sheet.StatusText == "Dev mode is off on the server",
                    "dev mode: hooks off on the server, the sheet says so");
                answer = new NakamaResponse(NakamaFailure.None, "{\"ok\":true}");
                sheet.Input.Text = TestDevPin;
                sheet.Submit();                                          // right: the session unlocks
                Check(DevCommander.Enabled && sheet.Input.Text == "",
                    "dev mode: the server's ok enables the session");
                calls.Clear();
                // After the unlock, Grant sends the same PIN with test_grant, so the PIN has to be
                // held in memory for the session. The count is only required to be at least one,
                // since just the first call is checked.
                Check(DevCommander.Grant(_ => { }) && calls.Count >= 1
                    && calls[0] == "test_grant {\"pin\":\"" + TestDevPin + "\"}",
                    "dev mode: Numpad 9 sends the session's PIN with test_grant");
                OnlineEconomy.RpcForTest = null;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                Check(!UserFilesContain("user://", TestDevPin),
                    "dev mode: the PIN is never written to settings or any save file");
                dev.QueueFree();

                DevCommander.ResetForTest();
                DevCommander.DebugBuild = false;
                // OsName is still Windows from AddDev; with debug off and the feature off there is
                // no door, and turning on the feature alone brings it back.
                Check(!DevCommander.Available,
                    "dev mode: a release build without the devtools feature has none");
                DevCommander.DevtoolsFeature = true;   // Windows Beta, Linux, Android
                Check(DevCommander.Available,
                    "dev mode: a release build with the devtools feature (Windows Beta, Linux, Android) has it");
                // On iOS and macOS a debug build and a 5 s hold must still do nothing. The new
                // DevCommander queues itself for deletion, and Unlock returns false before
                // reaching the stub, so calls stays empty.
                foreach (string mobile in new[] { "iOS", "macOS" })
                {
                    DevCommander.OsName = mobile;
                    DevCommander.DebugBuild = true;
                    calls.Clear();
                    OnlineEconomy.RpcForTest = (rpc, payload, onReply) =>
                    {
                        calls.Add(rpc);
                        onReply(new NakamaResponse(NakamaFailure.None, "{\"ok\":true}"));
                        return true;
                    };
                    dev = new DevCommander();
                    AddChild(dev);
                    key = true;
                    for (int i = 0; i < 5; i++) dev._Process(1.0);
                    bool unlocked = DevCommander.Unlock(TestDevPin, (_, _) => { });
                    Check(dev.IsQueuedForDeletion() && dev.Sheet == null && !unlocked
                        && !DevCommander.Enabled && calls.Count == 0,
                        "dev mode: " + mobile + "-forced never arms, never shows the PIN sheet, never asks the server");
                    OnlineEconomy.RpcForTest = null;
                }
            }
            finally
            {
                // Restored whatever way the test exits. dev may already be queued or freed, hence
                // the IsInstanceValid guard, and the last frame lets queued frees finish before
                // the next test.
                DevCommander.OsName = os;
                DevCommander.DebugBuild = debug;
                DevCommander.DevtoolsFeature = feature;
                DevCommander.Kp0Held = realKey;
                DevCommander.ResetForTest();
                OnlineEconomy.RpcForTest = null;
                if (GodotObject.IsInstanceValid(dev)) dev.QueueFree();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        /// <summary>
        /// Forces Windows, debug on and devtools off, the setup the first pass showed can open the
        /// sheet. The returned node has processing off, so each test frame is one hand-made
        /// _Process call.
        /// </summary>
        DevCommander AddDev()
        {
            DevCommander.OsName = "Windows";
            DevCommander.DebugBuild = true;
            DevCommander.DevtoolsFeature = false;
            var dev = new DevCommander();
            AddChild(dev);
            dev.SetProcess(false);                   // only the test's frames drive the hold
            return dev;
        }

        // True when any file under dir, at any depth, holds needle. Files over 4 MB are skipped.
        static bool UserFilesContain(string dir, string needle)
        {
            // A folder that cannot be opened counts as holding nothing.
            using var d = DirAccess.Open(dir);
            if (d == null) return false;
            foreach (string f in d.GetFiles())
            {
                using FileAccess file = FileAccess.Open((dir.EndsWith("/") ? dir : dir + "/") + f, FileAccess.ModeFlags.Read);
                // The cap is 4,000,000 bytes, so a file of exactly that length is still read. The
                // match is on the UTF-8 text, which finds the PIN wherever it is stored as plain
                // text.
                if (file == null || file.GetLength() > 4_000_000) continue;
                if (Encoding.UTF8.GetString(file.GetBuffer((long)file.GetLength())).Contains(needle)) return true;
            }
            // Subfolders are searched depth-first, and the first hit ends the whole search.
            foreach (string sub in d.GetDirectories())
                if (UserFilesContain((dir.EndsWith("/") ? dir : dir + "/") + sub, needle)) return true;
            return false;
        }

        // --- bottom-drawer consistency -------------------------------------------

        /// <summary>The drawer types the shared drawer style check leaves out, by name: none.</summary>
        static readonly HashSet<string> DrawerStyleExempt = new();

        /// <summary>
        /// Every concrete subclass of BottomDrawer in the same assembly, sorted by type name so
        /// each run meets them in the same order.
        /// </summary>
        static IEnumerable<Type> DrawerTypes() => typeof(BottomDrawer).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(BottomDrawer)) && !t.IsAbstract)
            .OrderBy(t => t.Name);

        /// <summary>The smallest constructor with value types zeroed and the rest
        /// null.</summary>
        static BottomDrawer NewDrawer(Type type)
        {
            // Non-public constructors are included, and the one with the fewest parameters wins;
            // First throws for a type with no constructor at all.
            ConstructorInfo ctor = type.GetConstructors(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(c => c.GetParameters().Length).First();
            // Value types get their default value: an enum argument gets its zero value, and a
            // (string, string, string) tuple gets a tuple of three nulls; reference types get
            // null.
            object[] args = ctor.GetParameters()
                .Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
                .ToArray();
            return (BottomDrawer)ctor.Invoke(args);
        }

        // The narrow-screen right gutter, on a phone shell: every drawer's scrollbar keeps
        // its own strip on the sheet's right edge, clear of every top-level child the sheet scrolls.
        async Task CheckDrawerGutter()
        {
            // The window scale and the current RPC stub are saved so the finally block can put
            // them back.
            Window window = GetWindow();
            float oldScale = window.ContentScaleFactor;
            var originalRpc = OnlineEconomy.RpcForTest;
            HalvingClient.ResetForTest();
            ArenaDuelStore.ResetForTest();
            InboxClient.ResetForTest();
            // Twelve inbox messages, each 60,000 ms older than the last: m0 at InboxNowMs and m11
            // at InboxNowMs − 660,000.
            InboxClient.SetForTest(Enumerable.Range(0, 12).Select(i => new InboxMessage(
                $"m{i}", $"Message {i}", "Hello from the team.", InboxNowMs - i * 60_000L, 0L,
                "", "", "", "", 0, 0, 0L, false, "", "", false)).ToArray());
            // Halving and Music read the server or their own catalog, so the walk gets
            // offline Dreadmarch tracks and a canned Halving answer.
            OnlineEconomy.RpcForTest = HalvingServer(() => HalvingJson(1, 3_440, true, 10, false), null);
            // The Dreadmarch catalog is added to the player's owned tracks, so the Music drawer
            // has offline entries to list.
            foreach (var track in MusicTrack.DreadmarchCatalog)
                MusicPlayer.Instance.AddOwnedTrack(track);
            // A 720 × 1280 host gives every drawer a phone-shaped parent.
            var host = new Control { Name = "DrawerGutterHost" };
            AddChild(host);
            host.Size = new Vector2(720, 1280);
            // Scrolls marks the drawers whose bar must be showing during the check; the others may
            // fit without a visible bar.
            var openers = new (string Name, Func<BottomDrawer> Open, bool Scrolls)[]
            {
                ("Halving", () => { var sheet = new HalvingSheet();
                    host.AddChild(sheet); return sheet; }, true),
                ("Music", () => MusicDrawer.Open(host, null), true),
                ("Inbox", () => InboxDrawer.Open(host), true),
                ("League intro", () => LeagueIntroSheet.Open(host, null), false),
                ("My Duels", () => { var sheet = new MyDuelsSheet(_ => { });
                    host.AddChild(sheet); return sheet; }, false),
                ("Founder info", () => { var help = InfoModal.FounderBadge();
                    host.AddChild(help); return help; }, false),
                ("League info", () => { var sheet = new LeagueInfoSheet(LeagueTier.Gold,
                    ("Finish top 10 to open the Gold chest", "3 days left", ""));
                    host.AddChild(sheet); return sheet; }, false),
            };
            try
            {
                // Each drawer is measured at 1× and again at 1.5×, where the larger scale leaves
                // less room on the right.
                foreach (float scale in new[] { 1f, 1.5f })
                {
                    window.ContentScaleFactor = scale;
                    foreach (var (name, open, scrolls) in openers)
                    {
                        BottomDrawer drawer = open();
                        Check(drawer != null, $"drawer gutter: the {name} drawer opens at {scale}x");
                        if (drawer == null) continue;
                        // Thirty frames give the drawer's layout time to settle before its sizes
                        // are read.
                        for (int frame = 0; frame < 30; frame++)
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        // Single throws when a drawer has no ScrollContainer or more than one, so
                        // that case stops the test instead of passing.
                        ScrollContainer sheet = drawer.FindChildren("*", "ScrollContainer", true, false)
                            .OfType<ScrollContainer>().Single();
                        VScrollBar bar = sheet.GetVScrollBar();
                        // A drawer scrolled by drag only must keep its bar hidden and has no
                        // gutter to measure.
                        if (sheet.VerticalScrollMode == ScrollContainer.ScrollMode.ShowNever)
                        {
                            Check(!bar.Visible, $"drawer gutter: at {scale}x the {name} drawer shows no scrollbar (it scrolls by drag)");
                            drawer.QueueFree();
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                            continue;
                        }
                        float barWidth = bar.GetCombinedMinimumSize().X;
                        // A hidden bar is measured where it would sit: a strip of its minimum
                        // width on the scroll container's right edge. For example, a container at
                        // x 0 that is 720 wide with a 12 px bar gives a strip from x 708 to 720.
                        Rect2 barRect = bar.Visible
                            ? new Rect2(bar.GlobalPosition, bar.Size)
                            : new Rect2(sheet.GlobalPosition.X + sheet.Size.X - barWidth, sheet.GlobalPosition.Y, barWidth, sheet.Size.Y);
                        List<Control> children = sheet.GetChildren(false).OfType<Control>().ToList();
                        // Only the direct children are measured; with none, contentRight is 0, but
                        // the next check fails anyway on the empty list.
                        float contentRight = children.Count > 0 ? children.Max(c => c.GlobalPosition.X + c.Size.X) : 0f;
                        Check(children.Count > 0 && children.All(c => !barRect.Intersects(new Rect2(c.GlobalPosition, c.Size))),
                            $"drawer gutter: at {scale}x the {name} scrollbar (x {barRect.Position.X}) does not overlap any content (right edge {contentRight})");
                        // The bar must keep at least DrawerGutterMinGap pixels to the right of the
                        // widest child and must not reach past the drawer's width.
                        Check(barRect.Position.X - contentRight >= DrawerGutterMinGap && barRect.End.X <= drawer.Size.X,
                            $"drawer gutter: at {scale}x the {name} scrollbar keeps {barRect.Position.X - contentRight} px clear of the content and stays on the sheet (bar right {barRect.End.X})");
                        // A drawer marked as scrolling must actually show the bar that was just
                        // measured.
                        Check(bar.Visible || !scrolls, $"drawer gutter: at {scale}x the {name} drawer scrolls, so the bar being checked is showing");
                        drawer.QueueFree();
                        // Three frames let the freed drawer leave the tree before the next one
                        // opens in the same host.
                        for (int frame = 0; frame < 3; frame++)
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    }
                }
            }
            finally
            {
                // The scale, RPC stub and stores are restored even when a check throws; freeing
                // the host takes any drawer still inside it with it.
                window.ContentScaleFactor = oldScale;
                OnlineEconomy.RpcForTest = originalRpc;
                HalvingClient.ResetForTest();
                ArenaDuelStore.ResetForTest();
                InboxClient.ResetForTest();
                host.QueueFree();
            }
        }
    }
}
