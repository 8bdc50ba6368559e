using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Godot;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The host drives a game node on the stand-in engine: it enters the tree, a signal reaches its
/// handler, a deferred call runs at the end of the frame.</summary>
public class HostTests
{
    [Fact]
    public void AGameNodeEntersTheTreeTakesASignalAndRunsADeferredCall()
    {
        using var game = new GameRun("res://src/Gameplay/HomeScreen.tscn");
        var home = game.Find<HomeScreen>()!;
        Assert.True(home.IsInsideTree());
        Assert.Same(home, game.Tree.CurrentScene);
        Assert.NotNull(home.GetNodeOrNull<Button>("CtaButton"));   // its _Ready found the scene's child

        // The gear's Pressed signal reaches Home's handler, which opens Settings.
        home.GetNode("TopBar").GetNode<Button>("SettingsBtn").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.NotNull(game.Find<SettingsPanel>());

        // SceneTransition swaps the scene by a deferred call: not now, at the end of the frame.
        SceneTransition.Instance!.TransitionTo("res://src/Gameplay/LevelScene.tscn");
        Assert.Same(home, game.Tree.CurrentScene);
        game.Frames(1);
        Assert.IsType<LevelScene>(game.Tree.CurrentScene);
        Assert.False(GodotObject.IsInstanceValid(home));
    }
}
