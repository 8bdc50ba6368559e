/*
 * Small helper objects for AutoFlowTest, each holding public fields that the test fills in and
 * methods that the test hands out as callbacks, fake servers or input drivers. The server fakes
 * record every rpc and payload pair and answer at once through the done callback, so the caller
 * sees the response before Call returns. The drivers feed synthetic events straight into
 * _GuiInput, _UnhandledInput or the viewport, and the helpers that hold an owner await its frames
 * so deferred frees and redraws take effect. No field is initialized here, so the caller must set
 * each one before any method uses it.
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

public partial class AutoFlowTest : Node
{
    // Runs a piece's exit to the end inside a draw call, tracking the wake's shape count and allocations.
    private sealed partial class ExitWakeRun
    {
        public ArrowVisual piece;
        public int frames;
        public int maxShapes;
        public long bytes;
        public int endShapes;
        public bool visibleAtEnd;

        internal void Draw(CanvasItem ci)
        {
            // Only the loop is measured, so the extra step after it does not count toward bytes.
            long before = GC.GetAllocatedBytesForCurrentThread();
            // The 600-frame cap (ten seconds at 1/60 s) stops the loop when an exit never reports
            // finished.
            while (!piece.ExitFinished && frames < 600)
            {
                piece.Step(1f / 60f);
                piece.DrawWake(ci);
                // Keeps the peak shape count seen across all frames, not the last one.
                maxShapes = Math.Max(maxShapes, piece.WakeShapesForTest);
                frames++;
            }
            bytes = GC.GetAllocatedBytesForCurrentThread() - before;
            // One more step after the exit ends records whether the wake has cleared by then.
            piece.Step(1f / 60f);
            piece.DrawWake(ci);
            endShapes = piece.WakeShapesForTest;
            visibleAtEnd = piece.WakeVisible;
        }
    }

    private sealed class EffectRowOrder
    {
        public List<ShopEffectRow> rows;
        public int whisperAt;

        /// <summary>
        /// First throws if no row has this id.
        /// </summary>
        internal ShopEffectRow Row(string id) => rows.First(r => r.Effect.Id == id);

        /// <summary>
        /// True only when the id occurs exactly once, lies after whisperAt and comes before the
        /// first row with a trail. For example, with whisperAt 2, the id at 4 and the first trail
        /// at 6, the result is true. With no trail row FindIndex gives -1, so the result is false.
        /// </summary>
        internal bool SitsBetweenWhisperAndTrails(string id)
        {
            if (rows.Count(r => r.Effect.Id == id) == 1 && rows.FindIndex(r => r.Effect.Id == id) > whisperAt)
                return rows.FindIndex(r => r.Effect.Id == id) < rows.FindIndex(r => r.Effect.Trail != null);
            return false;
        }
    }

    private sealed class SentLog
    {
        public List<string> sent;

        /// <summary>
        /// Records the value and reports success every time.
        /// </summary>
        internal bool Send(string value)
        {
            sent.Add(value);
            return true;
        }
    }

    private sealed class SeasonConflictServer
    {
        public string season;
        public List<(string, string)> calls;

        internal string GetSeason() => season;

        /// <summary>
        /// The call is logged before answering. season_get succeeds with the season text as its
        /// body, and every other rpc gets a Conflict response.
        /// </summary>
        internal bool Call(string rpc, string payload, Action<NakamaResponse> done)
        {
            calls.Add((rpc, payload));
            done(rpc == "season_get"
                ? new NakamaResponse(NakamaFailure.None, season)
                : new NakamaResponse(NakamaFailure.Conflict, "{\"message\":\"already claimed\"}"));
            return true;
        }

        internal string FetchSeason() => season;

        /// <summary>
        /// Both arguments are ignored, and the answer is built from a fixed reward list and the
        /// current season.
        /// </summary>
        internal string ClaimAnswer(string a, string b) =>
            SeasonClaimAnswer("{\"kind\":\"coins\",\"amount\":75},{\"kind\":\"flag\",\"id\":\"japan\"},{\"kind\":\"coins\",\"amount\":75}", season);
    }

    private sealed class ModalProbe
    {
        public CanvasLayer layer;
        public int sent;

        /// <summary>
        /// Skips modals already queued for deletion, so one closed this frame is not returned.
        /// Gives null when none is left.
        /// </summary>
        internal ConfirmModal TopModal() =>
            layer.GetChildren().OfType<ConfirmModal>().LastOrDefault(c => !c.IsQueuedForDeletion());

        /// <summary>
        /// Counts the send and completes it synchronously with a success response and an empty JSON
        /// object.
        /// </summary>
        internal bool Send(Action<NakamaResponse> onDone)
        {
            sent++;
            onDone(new NakamaResponse(NakamaFailure.None, "{}"));
            return true;
        }
    }

    private sealed class CrestProbe
    {
        public AutoFlowTest owner;
        public HeartsBarDrawProbe bar;

        /// <summary>
        /// The counter is static, so the difference covers any crest draw in the two frames after
        /// the redraw request, not only this bar's.
        /// </summary>
        internal async Task<int> CountCrestDraws()
        {
            int before = HeartsBar.CrestDrawsForTest;
            bar.QueueRedraw();
            await owner.WaitFrames(2);
            return HeartsBar.CrestDrawsForTest - before;
        }
    }

    private sealed class TileChecks
    {
        public ShopGridView view;

        internal bool HasSpot(int i) => view.Tile(i).Visible && view.Tile(i).Spot != null;

        /// <summary>
        /// A tile fits when its left edge is not negative and its right edge lies within the view
        /// width plus half a pixel. With a width of 300, an End.X of 300.4 passes and 300.6 fails.
        /// </summary>
        internal bool FitsRow(int i)
        {
            if (view.TileRect(i).Position.X >= 0f)
                return view.TileRect(i).End.X <= view.Size.X + 0.5f;
            return false;
        }

        /// <summary>
        /// Compares against tiles 0 to 8 and skips the tile itself.
        /// </summary>
        internal bool OverlapsNone(int i) =>
            Enumerable.Range(0, 9).All(j => i == j || !view.TileRect(i).Intersects(view.TileRect(j)));

        internal bool IsCrossHinted(int i) => view.Tile(i).CrossHint;

        internal bool HidesCrossHint(int i) => !view.Tile(i).CrossHint;

        /// <summary>
        /// Idle means neither cross-hinted nor hovered.
        /// </summary>
        internal bool IsIdle(int i) => !view.Tile(i).CrossHint && !view.Tile(i).Hovered;

        /// <summary>
        /// Exact comparisons, so a tween that stops just short of its target is not counted as
        /// settled.
        /// </summary>
        internal bool IsSettled(int i) =>
            view.Tile(i).Position == view.TileRect(i).Position && view.Tile(i).Scale == Vector2.One && view.Tile(i).Modulate.A == 1f;

        /// <summary>
        /// Same check as IsCrossHinted, named for the later step of the flow.
        /// </summary>
        internal bool IsCrossHintedAgain(int i) => view.Tile(i).CrossHint;
    }

    private sealed class BuzzCounter
    {
        public int buzzes;

        internal void OnBuzz(int _) => buzzes++;
    }

    private sealed class ShopPanelHost
    {
        public FakeStore store;
        public Control host;
        public AutoFlowTest owner;

        internal bool Purchased(string p) => store.Log.Contains("purchase:" + p);

        /// <summary>
        /// Waits three frames for the panel to be added, then Single throws unless exactly one
        /// ShopPanel sits under host.
        /// </summary>
        internal async Task<ShopPanel> Open(string kind, string id)
        {
            ShopPanel.OpenAt(host, kind, id);
            await owner.WaitFrames(3);
            return host.GetChildren().OfType<ShopPanel>().Single();
        }

        internal async Task Close(ShopPanel panel)
        {
            // QueueFree removes the node only at the end of a frame, so the two-frame wait lets it
            // leave the tree.
            panel.QueueFree();
            await owner.WaitFrames(2);
        }
    }

    private sealed class SpeedControlDriver
    {
        public int ticks;
        public ArrowSpeedControl c;

        internal void OnTick(int _) => ticks++;

        /// <summary>
        /// Every event uses y = 64, so only x varies between presses, releases and drags.
        /// </summary>
        internal void Press(float x) =>
            c._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(x, 64f) });

        internal void Release(float x) =>
            c._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = new Vector2(x, 64f) });

        internal void Drag(float x) =>
            c._GuiInput(new InputEventMouseMotion { Position = new Vector2(x, 64f) });

        /// <summary>
        /// The loop counts time in ExitStepSec steps, but each _Process call advances the control
        /// by a fixed 1/240 s, so the number of calls is sec divided by ExitStepSec, rounded up.
        /// </summary>
        internal void Run(float sec)
        {
            for (float t = 0f; t < sec; t += ExitStepSec)
                c._Process(1f / 240f);
        }
    }

    private sealed class PillRowDriver
    {
        public int best;
        public PillCarousel row;

        /// <summary>
        /// A sound counts as locked for sale when it has a coin price and is not unlocked at the
        /// current best.
        /// </summary>
        internal bool IsLockedForSale(TapSound s) => s.PriceCoins > 0 && !s.IsUnlocked(best);

        /// <summary>
        /// Press and release at the same point, giving a tap with no movement between them.
        /// </summary>
        internal void Tap(Vector2 at)
        {
            row.Press(at);
            row.Release(at);
        }
    }

    private sealed class NotchStops
    {
        public float[] stops;
        public int fired;

        /// <summary>
        /// Notches are 1-based, so notch 1 is checked against stops[0].
        /// </summary>
        internal bool MatchesStop(int n) => Mathf.IsEqualApprox(UiType.ScaleForNotch(n), stops[n - 1]);

        internal void OnFired() => fired++;
    }

    private sealed class DrawerFactory
    {
        public Type type;

        internal Node Create(Control h)
        {
            // The cast throws if type is not a BottomDrawer, and CreateInstance needs a public
            // parameterless constructor.
            var drawer = (BottomDrawer)Activator.CreateInstance(type);
            h.AddChild(drawer);
            return drawer;
        }
    }

    private sealed class PurchaseServer
    {
        public List<(string, string)> calls;

        internal bool Call(string rpc, string payload, Action<NakamaResponse> done)
        {
            calls.Add((rpc, payload));
            // purchase returns a full wallet with fixed values, and every other rpc gets an empty
            // wallet.
            done(rpc == "purchase"
                ? new NakamaResponse(NakamaFailure.None, "{\"wallet\":{\"coins\":80,\"hearts\":1,\"shields\":0,\"heart_cap\":3,\"next_heart_in_ms\":0,\"tickets\":3},\"owned\":[]}")
                : new NakamaResponse(NakamaFailure.None, "{\"wallet\":{}}"));
            return true;
        }
    }

    private sealed class MouseDriver
    {
        public long now;
        public AutoFlowTest owner;

        internal long Now() => now;

        internal void Click(Vector2 at, bool down)
        {
            Viewport viewport = owner.GetViewport();
            // GlobalPosition is set equal to Position, so both hold the same viewport point.
            var ev = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at };
            viewport.PushInput(ev, true);
        }
    }

    private sealed class VolumeDragProbe
    {
        public VolumeBarDragZone sfx;
        public float y;
        public int uiOpenPlays;
        public int ticks;
        public Window window;

        internal Vector2 BarPoint(int step) => new Vector2(sfx.BarCenterX(step), y);

        internal void OnSound(string name)
        {
            if (name == "ui_open")
                uiOpenPlays++;
        }

        internal void OnTick(int _) => ticks++;

        /// <summary>
        /// The bar point goes from the control's local space through its canvas transform and then
        /// the window's final transform into screen space.
        /// </summary>
        internal Vector2 ScreenPoint(int step) =>
            window.GetFinalTransform() * (sfx.GetGlobalTransformWithCanvas() * BarPoint(step));
    }

    private sealed class TrailRowProbe
    {
        public VBoxContainer vbox;
        public SpendResult second;
        public AutoFlowTest owner;

        internal ShopEffectRow Row(string id) =>
            vbox.GetChildren().OfType<ShopEffectRow>().First(r => r.Effect.Id == id);

        internal void OnSecond(SpendResult r) => second = r;

        /// <summary>
        /// Builds a trail piece, starts its exit and steps it for up to 600 frames. A single frame
        /// with a visible wake sets sawWake. Returns the number of frames stepped, and the piece is
        /// queued for freeing.
        /// </summary>
        internal int RunExit(ArrowEffect effect, out bool sawWake)
        {
            ArrowVisual piece = TrailPiece(effect);
            owner.AddChild(piece);
            piece.BeginExit(false);
            sawWake = false;
            int frames = 0;
            while (!piece.ExitFinished && frames < 600)
            {
                piece.Step(1f / 60f);
                frames++;
                sawWake |= piece.WakeVisible;
            }
            piece.QueueFree();
            return frames;
        }
    }

    private sealed class OverlayOpeners
    {
        public AutoFlowTest owner;
        public LevelScene ls;
        public SceneTree tree;
        public CanvasLayer ui;

        internal Control ToggleHotkeys()
        {
            // When Toggle closes the sheet, the query returns null, and SingleOrDefault throws if
            // two sheets are present.
            HotkeysSheet.Toggle(tree);
            return ui.GetChildren().OfType<HotkeysSheet>().SingleOrDefault();
        }

        internal Control AddFeedback()
        {
            var screen = new FeedbackScreen();
            ui.AddChild(screen);
            return screen;
        }

        internal Control AddPrivacyTerms()
        {
            var screen = new PrivacyTermsScreen();
            ui.AddChild(screen);
            return screen;
        }

        internal Control ShowTips() => TipsSheet.Show(ui);

        internal Control ShowFirstTip() => TipCard.ShowOne(ui, Tips.All.First().Id, true);
    }

    private sealed class HomeOverlayOpeners
    {
        public AutoFlowTest owner;
        public SceneTree tree;
        public HomeScreen home;

        internal async Task TwoFrames()
        {
            await owner.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            await owner.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        internal Control AddConfirm()
        {
            var modal = new ConfirmModal();
            // Cancel frees the modal, so closing it removes it from home.
            modal.CancelPressed += modal.QueueFree;
            home.AddChild(modal);
            return modal;
        }

        internal Control OpenInbox() => InboxDrawer.Open(home);

        internal Control OpenSettings()
        {
            SettingsPanel.Toggle(home, true);
            return home.GetChildren().OfType<SettingsPanel>().SingleOrDefault();
        }

        /// <summary>
        /// Toggling a second time closes the panel, and the argument is ignored.
        /// </summary>
        internal void CloseSettings(Control _) => SettingsPanel.Toggle(home, true);
    }

    private sealed class GridTouch
    {
        public GridNode grid;
        public float cs;
        public bool tapped;

        /// <summary>
        /// Cell centres are computed in grid-local space, then converted to global space. With cs =
        /// 64, cell (1, 2) maps to local (96, 160).
        /// </summary>
        internal Vector2 CellCenter(int x, int y) => grid.ToGlobal(new Vector2(x * cs + cs / 2f, y * cs + cs / 2f));

        internal void Touch(int idx, Vector2 p, bool down) =>
            grid._UnhandledInput(new InputEventScreenTouch { Index = idx, Position = p, Pressed = down });

        internal void Drag(int idx, Vector2 p) =>
            grid._UnhandledInput(new InputEventScreenDrag { Index = idx, Position = p });

        /// <summary>
        /// The id is ignored; only the fact that a tap fired is kept.
        /// </summary>
        internal void OnTapped(int id) => tapped = true;
    }

    private sealed partial class RefillPacks
    {
        public AutoFlowTest owner;
        public ShopRefillsView refills;
        public int packs;

        /// <summary>
        /// Exact comparison with 236, so any fractional height fails.
        /// </summary>
        internal bool IsFullHeight(int i) => refills.PackRect(i).Size.Y == 236f;
    }
}
