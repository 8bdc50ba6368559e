using System;
using ArrowFlow.Core;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Gameplay;

/// <summary>
/// The home-screen shortcut actions a platform hands the game when it comes to the front: the
/// native side leaves the chosen action's name in <see cref="FilePath"/>, and the game reads it,
/// deletes it and acts on it. An action that needs Home waits until Home is there.
/// </summary>
internal static class QuickActions
{
    /// <summary>Where the native side leaves the action: one word, start_game, community or feedback.</summary>
    internal const string FilePath = "user://quick_action.txt";

    internal static Action<string> OpenUrl = url => OS.ShellOpen(url);
    internal static Action<HomeScreen> PressPlay = home => home.OnStartPressed();

    // An action read while Home was not on show, kept for Home.
    static string? _pending;
    internal static string? PendingForTest => _pending;

    /// <summary>Acts on a waiting shortcut action; <paramref name="home"/> is the Home screen
    /// when it is the one asking, or null.</summary>
    public static void Poll(SceneTree tree, HomeScreen? home = null)
    {
        if (FileAccess.FileExists(FilePath))
        {
            string action = FileAccess.GetFileAsString(FilePath).StripEdges();
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(FilePath));
            switch (action)
            {
                case "community":
                    OpenUrl(StoreLinks.SiteUrl + "/community");
                    break;
                case "start_game":
                case "feedback":
                    _pending = action;
                    break;
            }
        }
        home ??= tree.CurrentScene as HomeScreen;
        if (_pending == null || home == null) return;
        string pending = _pending;
        _pending = null;
        if (pending == "feedback")
        {
            FeedbackScreen.Open(home);
            return;
        }
        // Play is pressed once Home has arrived: never inside its _Ready, and after its intro.
        void Arrived()
        {
            if (!GodotObject.IsInstanceValid(home) || !home.IsInsideTree())
            {
                tree.ProcessFrame -= Arrived;
                return;
            }
            if (!home.IntroSettled) return;
            tree.ProcessFrame -= Arrived;
            PressPlay(home);
        }
        tree.ProcessFrame += Arrived;
    }
}
