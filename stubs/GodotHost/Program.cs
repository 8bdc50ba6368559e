// The start of the stand-in build: it does the Godot engine's part when the Godot engine can't be
// had. It creates the SceneTree, adds the autoloads of 001_ArrowFlow/project.godot, opens its main
// scene and runs frames, reading commands on standard input (see Host.Command):
//   frames N | dump | press TEXT|NAME | click X Y | down X Y | up X Y | wheel X Y N | inspect NAME | key NAME | keydown NAME | keyup NAME | type TEXT | quit
using System;

namespace GodotHost;

public static class Program
{
    public static int Main()
    {
        var tree = Host.Start(autoloads: true, Host.MainScene);
        Host.Frames(tree, 1);
        Host.Run(tree, Console.In, Console.Out);
        return tree.ExitCode ?? 0;
    }
}
