// A plain stand-in for the game's server: listens where OnlineConfig points the game by default
// (http://127.0.0.1:7350/, server key "defaultkey"); ARROWFLOW_NAKAMA_HOST, ARROWFLOW_NAKAMA_PORT
// and ARROWFLOW_NAKAMA_SERVER_KEY override them as they do for the game. Plain http only.
// ARROWFLOW_NAKAMA_START_COINS gives every new account that many coins (none unless set), so the
// shop's spends can be tried without first earning the coins. With its standard input redirected (a pipe, as the
// tests start it) it reads commands, one a line: `days N` moves its clock N days ahead, as days going by would (a
// missed day of the streak, a new league week), and prints the clock it reads now.
using NakamaServer;

static string Env(string name, string fallback) =>
    Environment.GetEnvironmentVariable("ARROWFLOW_NAKAMA_" + name) is { Length: > 0 } value ? value.Trim() : fallback;

var host = Env("HOST", "127.0.0.1");
var port = int.TryParse(Env("PORT", "7350"), out var parsed) && parsed is >= 1 and <= 65535 ? parsed : 7350;
var server = new Server(Env("SERVER_KEY", "defaultkey"))
{
    StartCoins = long.TryParse(Env("START_COINS", "0"), out var coins) && coins > 0 ? coins : 0,
};

if (Console.IsInputRedirected)
    _ = Task.Run(() =>
    {
        for (string? line; (line = Console.ReadLine()) is not null;)
            if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["days", var n] && int.TryParse(n, out var days))
            {
                Server.Ahead += TimeSpan.FromDays(days);
                Console.WriteLine($"clock {Server.Now:yyyy-MM-dd HH:mm} UTC ({days:+0;-0} days)");
            }
    });

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
await server.RunAsync($"http://{host}:{port}/", stop.Token);
