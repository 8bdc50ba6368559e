using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using ArrowFlow.UI;
using Xunit;

namespace ArrowFlow.Tests;

/// <summary>The start: the autoloads of project.godot, then the main scene.</summary>
public class StartTests
{
    [Fact]
    public void StartOpensTheSplashWithEveryAutoload()
    {
        using var game = new GameRun(GodotHost.Host.MainScene);
        game.Frames(5);
        foreach (var (name, _) in GodotHost.Host.Autoloads())
            Assert.NotNull(game.Tree.Root.GetNodeOrNull(name));
        Assert.Same(game.Tree.Root.GetNode("Progress"), Progress.Instance);
        Assert.IsType<SplashScreen>(game.Tree.CurrentScene);
    }
}
