using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using GodotHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArrowFlow.Tests;

/// <summary>The game started as the host starts it (autoloads, then a scene), in a user folder of its own.</summary>
public sealed class GameRun : IDisposable
{
    public string UserDir { get; }
    public SceneTree Tree { get; private set; }
    public StringWriter Log { get; } = new();

    /// <summary>res:// is the game's folder, wherever the tests were built to.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointAtTheGame() => Environment.SetEnvironmentVariable("GODOT_RES_DIR", ResDir());

    private static string ResDir([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../001_ArrowFlow"));

    public GameRun(string? scene = null, string? userDir = null)
    {
        UserDir = userDir ?? Directory.CreateTempSubdirectory("arrowflow-user-").FullName;
        Tree = Open(scene);
    }

    private SceneTree Open(string? scene)
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
        return Host.Start(autoloads: true, scene, Log);
    }

    /// <summary>Quits and starts the game again on the same user folder, as a person closing the app would.</summary>
    public void Restart(string? scene = null)
    {
        Tree.Quit();
        Host.Frames(Tree, 1);
        Tree = Open(scene);
    }

    public void Frames(int count) => Host.Frames(Tree, count);

    /// <summary>Runs frames until the condition holds; false when it never did.</summary>
    public bool FramesUntil(Func<bool> done, int max = 600)
    {
        for (int i = 0; i < max; i++)
        {
            if (done()) return true;
            Host.Frames(Tree, 1);
        }
        return done();
    }

    /// <summary>Runs frames until the condition holds, giving real time to what happens outside the frames (the
    /// server's answers); false when it never did within <paramref name="seconds"/>.</summary>
    public bool WaitUntil(Func<bool> done, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Host.Frames(Tree, 1);
            Thread.Sleep(2);
        }
        return true;
    }

    /// <summary>One host command (press, click, key, type…), with what it printed.</summary>
    public string Do(string command)
    {
        var output = new StringWriter();
        Host.Command(Tree, command, output);
        return output.ToString();
    }

    public string Dump() => Host.Dump(Tree);

    public T? Find<T>() where T : Node => Find<T>(Tree.Root);

    private static T? Find<T>(Node node) where T : Node
    {
        if (node is T found) return found;
        foreach (Node child in node.GetChildren())
            if (Find<T>(child) is { } inner) return inner;
        return null;
    }

    /// <summary>The home screen of a device (a new one unless a user folder is given), signed in,
    /// with its account's wallet read.</summary>
    public static GameRun OnHome(string? userDir = null)
    {
        var game = new GameRun("res://src/Gameplay/HomeScreen.tscn", userDir);
        Assert.True(game.WaitUntil(() => NetworkService.Instance.State == OnlineState.Online
            && NetworkService.Instance.Username.Length > 0));
        ServerCoins(game);
        return game;
    }

    /// <summary>The coins of the account's wallet on the server, read as the game reads it.</summary>
    public static long ServerCoins(GameRun game)
    {
        game.AskUntilAnswered(done => OnlineEconomy.RefreshWallet(done));
        return Progress.Instance.Coins;
    }

    /// <summary>Asks the server (one request out at a time) until an answer is ok.</summary>
    public void AskUntilAnswered(Action<Action<bool>> ask)
    {
        bool read = false, asking = false;
        Assert.True(WaitUntil(() =>
        {
            if (!read && !asking)
            {
                asking = true;
                ask(ok => (read, asking) = (ok, false));
            }
            return read;
        }));
    }

    /// <summary>A duel round played as a player plays it: the 3-2-1, then a tap on an arrow whose
    /// way out is free until the board is empty; the round card once the server has the time.</summary>
    public static ArenaRoundResultPanel PlayRound(GameRun game)
    {
        Assert.True(game.WaitUntil(() => game.Find<LevelScene>() is { IsInputHeld: false }
            && GameManager.Instance.CurrentState is { IsComplete: false }, 15));
        var state = GameManager.Instance.CurrentState!;
        while (!state.IsComplete)
        {
            var arrow = state.Grid.GetArrow(state.Grid.MovableIds()[0]);
            var at = game.Find<GridNode>()!.GridToWorldCenter(arrow.Cells[0]);
            int left = state.Grid.Count;
            // A tap that lands before the round's run token has come back is dropped, as on a phone:
            // the player taps again.
            Assert.True(game.WaitUntil(() =>
            {
                game.Do(string.Create(CultureInfo.InvariantCulture, $"click {at.X} {at.Y}"));
                return state.Grid.Count == left - 1;
            }, 5));
        }
        var scene = game.Find<LevelScene>()!;
        Assert.True(game.WaitUntil(() => scene.ArenaOverlay is { ScoreVisibleForTest: true }));
        return scene.ArenaOverlay!;
    }

    /// <summary>Quits the game. The toasts are the process's: those still due (the unlocks a test's clears
    /// raised) go with the game, not into the next test's.</summary>
    public void Dispose()
    {
        Tree.Quit();
        Host.Frames(Tree, 1);
        InfoToast.ResetForTest();
    }
}

/// <summary>The game's server stand-in (stubs/NakamaServer) as its own process on a free loopback port,
/// with the game pointed at it through ARROWFLOW_NAKAMA_PORT.</summary>
public sealed class ServerStandIn : IDisposable
{
    private readonly Process _process;
    public int Port { get; }

    /// <param name="startCoins">The coins every new account starts with (ARROWFLOW_NAKAMA_START_COINS).</param>
    public ServerStandIn(long startCoins = 0)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var start = new ProcessStartInfo("dotnet", $"\"{ServerDll()}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["ARROWFLOW_NAKAMA_PORT"] = Port.ToString();
        start.Environment["ARROWFLOW_NAKAMA_START_COINS"] = startCoins.ToString();
        _process = Process.Start(start)!;
        // The server says when it listens. A connection made while its HttpListener is still
        // starting can crash it (.NET's listener accepts before it has finished setting up), so
        // nothing connects before that line.
        var listening = new ManualResetEventSlim();
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains(" listening on ") == true) listening.Set(); };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("ARROWFLOW_NAKAMA_PORT", Port.ToString());
        if (!listening.Wait(TimeSpan.FromSeconds(10)))
            throw new InvalidOperationException("the server stand-in did not start");
    }

    private static string ServerDll([System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        // Built with --artifacts-path, the server sits beside the tests' own output folder.
        string beside = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../NakamaServer/debug/NakamaServer.dll"));
        if (File.Exists(beside)) return beside;
        string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../stubs/NakamaServer/bin"));
        return Directory.GetFiles(root, "NakamaServer.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

    /// <summary>Days go by on the server: its `days N` command moves its clock ahead, and it says when.</summary>
    public void DaysLater(int days)
    {
        using var moved = new ManualResetEventSlim();
        DataReceivedEventHandler said = (_, e) => { if (e.Data?.StartsWith("clock ") == true) moved.Set(); };
        _process.OutputDataReceived += said;
        _process.StandardInput.WriteLine($"days {days}");
        bool done = moved.Wait(TimeSpan.FromSeconds(10));
        _process.OutputDataReceived -= said;
        if (!done)
            throw new InvalidOperationException("the server stand-in did not move its clock");
    }

    /// <summary>Stops the server; the game stays pointed at its port, where nothing answers now.</summary>
    public void Stop()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ARROWFLOW_NAKAMA_PORT", null);
        Stop();
        _process.Dispose();
    }
}
