using System.Text.Json;
using System.Text.RegularExpressions;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// Dev mode: the PIN that DevPinSheet takes is checked by the server (dev_unlock); its ok
/// enables the session. The door: Numpad 0 held for 3 s from the start of the game opens the
/// PIN sheet, in a build that has dev mode at all. The commander is an autoload, a canvas layer
/// of its own, so the sheet it opens draws over the scene.
/// </summary>
public partial class DevCommander : CanvasLayer
{
    private const double HoldSec = 3.0;
    /// <summary>A hold only counts when it began this early after the commander arrived.</summary>
    private const double BootWindowSec = 1.0;

    /// <summary>Whether the server accepted the PIN this session.</summary>
    internal static bool Enabled { get; private set; }

    // The PIN the server accepted, kept in memory only, for test_grant.
    private static string? _pin;

    /// <summary>The commander in the scene, if one is there.</summary>
    internal static DevCommander? Instance { get; private set; }

    internal static string OsName = OS.GetName();
    internal static bool DebugBuild = OS.IsDebugBuild();
    internal static bool DevtoolsFeature = OS.HasFeature("devtools");

    /// <summary>Apple platforms never have dev mode; elsewhere a debug build has it, and a
    /// release build only with the devtools feature.</summary>
    internal static bool Available => OsName is not ("iOS" or "macOS") && (DebugBuild || DevtoolsFeature);

    /// <summary>The PIN sheet the door opened, while it is open.</summary>
    internal DevPinSheet? Sheet { get; private set; }

    private double _clock;
    private double _holdStart = -1;

    internal static void ResetForTest()
    {
        Enabled = false;
        _pin = null;
    }

    public override void _EnterTree() => Instance = this;

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        if (!Available) QueueFree();
    }

    public override void _Process(double delta)
    {
        double frameStart = _clock;
        _clock += delta;
        if (!Available || Enabled || Sheet != null) return;
        if (!Kp0Held())
        {
            _holdStart = -1;
            return;
        }
        if (_holdStart < 0) _holdStart = frameStart;
        // A key first pressed after the boot window never arms the door.
        if (_holdStart > BootWindowSec || _clock - _holdStart < HoldSec) return;
        var sheet = new DevPinSheet();
        sheet.TreeExited += () => Sheet = null;
        Sheet = sheet;
        AddChild(sheet);
    }

    /// <summary>Whether Numpad 0, the door's trigger, is down.</summary>
    internal static Func<bool> Kp0Held = () => Input.IsKeyPressed(Key.Kp0);

    /// <summary>A PIN is digits only, 4 at least.</summary>
    internal static bool PinFormatOk(string pin) => pin.Length >= 4 && pin.All(char.IsAsciiDigit);

    /// <summary>
    /// Sends the PIN to dev_unlock. onDone gets whether the session is now enabled and, on a
    /// refusal, the server's reason as a status line. Returns false when nothing was sent
    /// (offline); onDone then still gets its answer.
    /// </summary>
    internal static bool Unlock(string pin, Action<bool, string> onDone)
    {
        if (!Available)
        {
            onDone(false, "Dev mode is not in this build");
            return false;
        }
        if (!OnlineEconomy.IsOnline || !OnlineEconomy.Rpc("dev_unlock",
                "{\"pin\":\"" + JsonEncodedText.Encode(pin) + "\"}", response =>
                {
                    if (response.Ok)
                    {
                        Enabled = true;
                        _pin = pin;
                        onDone(true, "");
                        return;
                    }
                    onDone(false, RefusalFor(response));
                }))
        {
            onDone(false, "Dev mode needs the server online");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Numpad 9: asks the server's test_grant for coins, hearts and shields with the session's
    /// PIN, then reads the wallet back. Nothing is sent before the server accepted the PIN; the
    /// server decides whether to grant. <paramref name="toast"/> gets the outcome. Returns false
    /// when nothing was sent.
    /// </summary>
    internal static bool Grant(Action<string> toast)
    {
        if (!Enabled || _pin == null) return false;
        if (!OnlineEconomy.IsOnline || !OnlineEconomy.Rpc("test_grant",
                "{\"pin\":\"" + JsonEncodedText.Encode(_pin) + "\"}", response =>
                {
                    if (response.Ok)
                    {
                        OnlineEconomy.RefreshWallet();
                        toast("Dev grant: +100 coins, hearts and shields topped up");
                    }
                    else if (response.Failure == NakamaFailure.NotFound)
                        toast("Dev grant: server test hooks are off — turn dev mode on (server/tools/devmode.sh on)");
                    else
                        toast("Dev grant failed (" + response.Failure + ")");
                }))
        {
            toast("Dev grant needs the server online");
            return false;
        }
        return true;
    }

    /// <summary>Before the commander jumps away from a live Hardcore run, the run is left on the
    /// server, so its escrow settles instead of staying stuck.</summary>
    internal static void SettleLiveHardcoreRun()
    {
        if (GameManager.Instance?.CurrentRun is { Mode: RunMode.Hardcore, Cleared: false, Token: { } token })
            HardcoreRuns.Leave(token);
    }

    /// <summary>The status line for a refused unlock: "wrong dev pin:N" carries the tries left,
    /// "too_many_tries:N" the minutes of the lockout; a server without the dev hooks has no such
    /// RPC.</summary>
    private static string RefusalFor(NakamaResponse response)
    {
        if (response.Failure == NakamaFailure.NotFound)
            return "Dev mode is off on the server";
        var wrong = Regex.Match(response.Body, @"wrong dev pin:(\d+)");
        if (wrong.Success)
            return "Wrong PIN · " + wrong.Groups[1].Value + (wrong.Groups[1].Value == "1" ? " try left" : " tries left");
        var locked = Regex.Match(response.Body, @"too_many_tries:(\d+)");
        if (locked.Success)
            return "Try again in " + locked.Groups[1].Value + " min";
        return "Couldn't reach the server — try again";
    }
}
