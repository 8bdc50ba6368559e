/*
 * Reads key=value user arguments to choose the palette and output folder, then adds a Director
 * node to the root on a deferred call. The Director runs every capture against a FakeEconomy with
 * set coin, heart and consumable counts. It captures the shop twice with different counts, a
 * casual level scene, and two win cards built from replayed game states. Each shot waits a fixed
 * number of process frames and then saves the root viewport's texture as a PNG.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;

namespace ArrowFlow.Tests;

/// <summary>
/// Review captures for consumables: the shop's consumables band for a fresh
/// and a maxed wallet, the in-level guidance badge, and the win card's
/// Par Freeze / Mistake Eraser headlines. For review only; never referenced
/// from the app.
/// </summary>
public partial class ConsumablesShot : Godot.Node
{
    public override void _Ready()
    {
        // Splits only at the first '=', so "out=a=b" keeps "a=b"; arguments without '=' are
        // dropped, and a repeated key makes ToDictionary throw.
        Dictionary<string, string> args = OS.GetCmdlineUserArgs()
            .Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        // Any value other than "dark", or no theme argument, gives the light palette.
        bool dark = args.GetValueOrDefault("theme") == "dark";
        string outDir = args.GetValueOrDefault("out",
            ProjectSettings.GlobalizePath("user://shots/consumables"));
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        RouteStyle.ApplyPalette(dark);
        // The prefix lets light and dark runs write to the same folder without overwriting each
        // other.
        Director director = new() { OutDir = outDir, Prefix = dark ? "dark_" : "light_" };
        GetTree().Root.CallDeferred(Node.MethodName.AddChild, director);
    }

    /// <summary>
    /// Added to the root deferred, so the captures run once the scene tree
    /// has finished its ready pass.
    /// </summary>
    private partial class Director : Node
    {
        public string OutDir = "";
        public string Prefix = "";

        public override void _Ready() => Run();

        async Task Frames(int n)
        {
            for (int i = 0; i < n; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        void Save(string name)
        {
            string path = OutDir + "/" + Prefix + name;
            GetTree().Root.GetTexture().GetImage().SavePng(path);
            GD.Print("SHOT " + path);
        }

        /// <summary>
        /// Opens the shop under this node and finds it with Single, which throws unless exactly one
        /// ShopPanel child exists; the five frames after QueueFree let the old panel go before the
        /// next call.
        /// </summary>
        async Task ShopAtConsumables(string shot)
        {
            ShopPanel.Open(this, ShopPanel.ShopFocus.None, restoreWordmarkOnClose: true);
            await Frames(10);
            ShopPanel shop = GetChildren().OfType<ShopPanel>().Single();
            await Frames(30);
            Save(shot);
            shop.QueueFree();
            await Frames(5);
        }

        async Task Run()
        {
            // These starting counts give the "fresh earner" wallet, and later steps change them on
            // the server.
            FakeEconomy server = new()
            {
                Coins = 640, Hearts = 3, GuidancePlus = 2, ParFreeze = 0, MistakeEraser = 1,
            };
            Level board;
            List<int> solve;
            try
            {
                OnlineEconomy.RefreshWallet();
                await Frames(5);

                // Fresh earner
                await ShopAtConsumables("01_shop_consumables.png");

                // Maxed holder
                server.GuidancePlus = 3;
                server.ParFreeze = 1;
                // The wallet is refreshed after the counts change so the second shop reads them;
                // afterwards only GuidancePlus goes back to 2 and ParFreeze stays at 1.
                OnlineEconomy.RefreshWallet();
                await ShopAtConsumables("02_shop_consumables_maxed.png");
                server.GuidancePlus = 2;
                OnlineEconomy.RefreshWallet();

                // In-level guidance badge on a casual level
                GameManager.Instance.StartCasual(12);
                // The casual run for level 12 is started before the scene is created, and the
                // scene gets 60 frames to settle before the shot.
                var scene = GD.Load<PackedScene>("res://src/Gameplay/LevelScene.tscn");
                LevelScene level = scene.Instantiate<LevelScene>();
                AddChild(level);
                await Frames(60);
                Save("03_level_bulb_guidance_badge.png");
                level.QueueFree();
                await Frames(10);

                // Win card headlines
                board = AuthoredLevels.GetLevel(12);
                // The solution is computed once and shared by both win cards through the CardState
                // local function.
                solve = BoardSolver.Solve(board.CreateGrid());
                foreach (var (shot, state) in new (string, GameState)[]
                {
                    ("04_win_card_par_freeze.png", CardState(2.4, slip: false)),
                    ("05_win_card_mistake_eraser.png", CardState(-2.0, slip: true)),
                })
                {
                    CompletePanel panel = new();
                    // Each card gets a freshly built state and is given 200 frames before its
                    // shot.
                    panel.Configure(state, false, 5, CompletePanel.SyncState.Local,
                        state.ComputeStars(2));
                    AddChild(panel);
                    await Frames(200);
                    Save(shot);
                    panel.QueueFree();
                    await Frames(5);
                }

                // Quitting happens inside try, so the finally block still disposes the server.
                GetTree().Quit(0);
            }
            finally
            {
                server.Dispose();
            }

            // slip: one illegal tap after the first move;
            // overPar: seconds past par before finishing
            GameState CardState(double overPar, bool slip)
            {
                GameState state = new(board, new RunSetup(RunMode.Softcore, 3, 3));
                state.Tap(solve[0]);
                if (slip)
                    state.Tap(state.Grid.Arrows.Keys.First(id =>
                        !state.Grid.MovableIds().Contains(id)));
                state.Tick(state.ParSeconds + overPar);
                foreach (int id in solve.Skip(1)) state.Tap(id);
                return state;
            }
        }
    }
}
