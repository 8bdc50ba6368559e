// The start of the stand-in build: it does the Godot engine's part, and no more, where the Godot
// engine can't be had. It creates the SceneTree, adds the autoloads of 001_ArrowFlow/project.godot
// in order, opens run/main_scene (a scene path res://…/Name.tscn opens the game class Name, since the
// scenes are not written), runs frames at 60 per second of game time and reads typed commands.
// Program.cs and the xunit tests both go through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot;

namespace GodotHost;

public static class Host
{
    public const double FrameSec = 1.0 / 60;

    /// <summary>Creates the tree and joins the game to it: the scene factory, the autoloads (when
    /// asked) and the given scene (none when null).</summary>
    public static SceneTree Start(bool autoloads, string? mainScene, TextWriter? log = null)
    {
        log ??= Console.Out;
        var tree = new SceneTree();
        PackedScene.Factory = path => CreateScene(path, log);
        if (autoloads)
        {
            foreach (var (name, path) in Autoloads())
                AddAutoload(tree, name, path, log);
        }

        if (!string.IsNullOrEmpty(mainScene))
        {
            if (FindClass(ClassName(mainScene)) == null)
                log.WriteLine($"main scene {mainScene}: class {ClassName(mainScene)} not in the build yet");
            else
                Guard(log, () => AddMainScene(tree, mainScene));
        }

        return tree;
    }

    /// <summary>As the engine starts a game: the scene is the current one and in the tree, its _Ready
    /// run, before the first frame (a scene change instead swaps at the end of a frame).</summary>
    private static void AddMainScene(SceneTree tree, string path)
    {
        var scene = ResourceLoader.Load<PackedScene>(path).Instantiate();
        tree.CurrentScene = scene;
        tree.Root.AddChild(scene);
    }

    /// <summary>The project's <c>application/run/main_scene</c>.</summary>
    public static string MainScene => ProjectSettings.GetSetting("application/run/main_scene", "").AsString();

    /// <summary>The <c>[autoload]</c> entries of project.godot in their order: name and path.</summary>
    public static List<(string Name, string Path)> Autoloads()
    {
        var list = new List<(string, string)>();
        var section = "";
        foreach (var raw in File.ReadAllLines(ProjectSettings.GlobalizePath("res://project.godot")))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                section = line.Trim('[', ']');
            }
            else if (section == "autoload" && line.IndexOf('=') is > 0 and var eq)
            {
                list.Add((line[..eq].Trim(), line[(eq + 1)..].Trim().Trim('"').TrimStart('*')));
            }
        }

        return list;
    }

    private static void AddAutoload(SceneTree tree, string name, string path, TextWriter log)
    {
        var type = FindClass(ClassName(path));
        if (type == null)
        {
            log.WriteLine($"autoload {name}: class not in the build yet");
            return;
        }

        var node = (Node)Activator.CreateInstance(type)!;
        node.Name = name;
        Guard(log, () => tree.Root.AddChild(node));
    }

    /// <summary>What a scene file would give: its root is the game class named like the file; a
    /// Control root fills the window; it gets the children its code looks up (<see cref="SceneChildren"/>).</summary>
    public static Node? CreateScene(string path, TextWriter log)
    {
        var type = FindClass(ClassName(path));
        if (type == null)
        {
            log.WriteLine($"scene {path}: class {ClassName(path)} not in the build yet");
            return null;
        }

        var node = (Node)Activator.CreateInstance(type)!;
        node.Name = type.Name;
        if (node is Control control)
            control.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        if (SceneChildren.TryGetValue(type.Name, out var children))
        {
            foreach (var child in children())
                node.AddChild(child);
        }

        return node;
    }

    /// <summary>The child nodes that a scene's own code looks up by path, as its .tscn would hold them.</summary>
    public static readonly Dictionary<string, Func<Node[]>> SceneChildren = new()
    {
        // HomeScreen._Ready: GetNode<Button>("CtaButton"), the Play button's invisible hit area.
        ["HomeScreen"] = () => new Node[] { new Button { Name = "CtaButton" } },
    };

    private static string ClassName(string path) => System.IO.Path.GetFileNameWithoutExtension(path);

    /// <summary>The game class of that simple name (a Node, not nested), or null.</summary>
    public static Type? FindClass(string name)
        => typeof(Host).Assembly.GetTypes()
            .FirstOrDefault(t => t.Name == name && !t.IsNested && !t.IsAbstract && typeof(Node).IsAssignableFrom(t));

    public static void Frames(SceneTree tree, int count)
    {
        for (var i = 0; i < count && tree.ExitCode == null; i++)
            tree.Step(FrameSec);
        if (tree.ExitCode != null)
            tree.Finish();
    }

    /// <summary>Reads commands, one a line, until <c>quit</c>, the game quits, or the input ends.</summary>
    public static void Run(SceneTree tree, TextReader input, TextWriter output)
    {
        while (tree.ExitCode == null && input.ReadLine() is { } line)
        {
            if (line.Trim().Length == 0)
                continue;
            output.WriteLine("> " + line.Trim());
            if (!Command(tree, line, output))
                break;
        }

        if (tree.ExitCode == null)
            tree.Quit();
        tree.Finish();
    }

    /// <summary>Carries out one command; false on <c>quit</c>.</summary>
    public static bool Command(SceneTree tree, string line, TextWriter output)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "frames" when int.TryParse(arg, out var n):
                Guard(output, () => Frames(tree, n));
                return true;
            case "dump":
                output.Write(Dump(tree));
                return true;
            case "inspect" when arg.Length > 0:
                output.Write(Inspect(tree, arg));
                return true;
            case "press":
                Guard(output, () => Press(tree, arg, output));
                break;
            case "click" when arg.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var xs, var ys]
                && float.TryParse(xs, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(ys, NumberStyles.Float, CultureInfo.InvariantCulture, out var y):
                Guard(output, () => Click(tree, new Vector2(x, y)));
                break;
            // The two halves of a click, for a press held over frames (a hold-to-act row).
            case "down" or "up" when arg.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var xs, var ys]
                && float.TryParse(xs, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(ys, NumberStyles.Float, CultureInfo.InvariantCulture, out var y):
                Guard(output, () => MouseButton(tree, new Vector2(x, y), parts[0] == "down"));
                break;
            // Mouse-wheel steps at a point: down for a positive count, up for a negative one.
            case "wheel" when arg.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var xs, var ys, var ns]
                && float.TryParse(xs, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(ys, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && int.TryParse(ns, out var steps):
                Guard(output, () => Wheel(tree, new Vector2(x, y), steps));
                break;
            case "key" when Enum.TryParse<Key>(arg, true, out var key):
                Guard(output, () => KeyPress(tree, key, '\0'));
                break;
            // The two halves of a key press, for a key held over frames (Numpad 0 at the start).
            case "keydown" or "keyup" when Enum.TryParse<Key>(arg, true, out var key):
                Guard(output, () => KeyButton(tree, key, '\0', parts[0] == "keydown"));
                break;
            case "type" when arg.Length > 0:
                Guard(output, () =>
                {
                    foreach (var c in arg)
                        KeyPress(tree, Key.None, c);
                });
                break;
            case "quit":
                tree.Quit();
                return false;
            default:
                output.WriteLine($"not a command: \"{line.Trim()}\" (frames N | dump | press TEXT|NAME | click X Y | down X Y | up X Y | wheel X Y N | inspect NAME | key NAME | keydown NAME | keyup NAME | type TEXT | quit)");
                return true;
        }

        Guard(output, () => Frames(tree, 1));
        return true;
    }

    /// <summary>The visible tree: one line a node, indented by depth, with the type, the name, the
    /// global rect of a Control or the global position of a Node2D, and the text of a Label, Button,
    /// LineEdit or RichTextLabel (of another control, the text it draws or its tooltip); {focus} marks
    /// the control with the keyboard focus.</summary>
    public static string Dump(SceneTree tree)
    {
        var text = new StringBuilder();
        void Walk(Node node, int depth)
        {
            // Hidden, or faded out to nothing (a toast keeps its node once it has faded).
            if (node is CanvasItem item && (!item.IsVisibleInTree() || item.Modulate.A <= 0f))
                return;
            text.Append(' ', depth * 2).Append(node.GetType().Name).Append(' ').Append(node.Name);
            if (node is Window window)
                text.Append($" [{window.Size.X}x{window.Size.Y}]");
            if (node is Control control)
            {
                var rect = control.GetGlobalRect();
                text.Append(string.Create(CultureInfo.InvariantCulture,
                    $" [{rect.Position.X:0.#},{rect.Position.Y:0.#} {rect.Size.X:0.#}x{rect.Size.Y:0.#}]"));
            }
            else if (node is Node2D node2D)
            {
                var at = node2D.GlobalPosition;
                text.Append(string.Create(CultureInfo.InvariantCulture, $" ({at.X:0.#},{at.Y:0.#})"));
            }

            var shown = node switch
            {
                Label l => l.Text,
                Button b => b.Text,
                LineEdit e => e.Text,
                RichTextLabel r => r.Text,
                // A control that draws its own text: its Text (a toast), else its tooltip (a home card).
                Control c => c.GetType().GetProperty("Text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(c) as string is { Length: > 0 } drawn ? drawn : c.TooltipText,
                _ => null,
            };
            if (node is Control && node == tree.Root.GuiGetFocusOwner())
                text.Append(" {focus}");
            if (!string.IsNullOrEmpty(shown))
                text.Append(" \"").Append(shown.Replace("\r", "").Replace("\n", "\\n")).Append('"');
            text.AppendLine();
            foreach (var child in node.GetChildren())
                Walk(child, depth + 1);
        }

        Walk(tree.Root, 0);
        return text.ToString();
    }

    /// <summary>What a drawn node holds, as Godot's remote inspector shows a script's members: the
    /// fields the game's own classes declare on the node named (the last in tree order), one a
    /// line, a collection as its items.</summary>
    public static string Inspect(SceneTree tree, string name)
    {
        var node = Descendants(tree.Root).LastOrDefault(n => n.Name == name);
        if (node == null)
            return $"no node \"{name}\"\n";
        var text = new StringBuilder().Append(node.GetType().Name).Append(' ').Append(node.Name).AppendLine();
        for (var type = node.GetType(); type != null && type.Assembly != typeof(Node).Assembly; type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var label = field.Name.StartsWith('<') ? field.Name[1..field.Name.IndexOf('>')] : field.Name;
                text.Append("  ").Append(label).Append(" = ").Append(Shown(field.GetValue(node))).AppendLine();
            }
        }

        return text.ToString();
    }

    private static string Shown(object? value) => value switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        System.Collections.IEnumerable items => "[" + string.Join(", ", items.Cast<object?>().Take(50).Select(Shown)) + "]",
        _ => value.ToString() ?? "",
    };

    /// <summary>A tap on the visible button whose text or name is given (the last one in tree
    /// order, which draws on top): button down, pressed, button up, as a click gives them.</summary>
    public static void Press(SceneTree tree, string textOrName, TextWriter output)
    {
        var button = Descendants(tree.Root).OfType<BaseButton>()
            .LastOrDefault(b => b.IsVisibleInTree() && ((b is Button t && t.Text == textOrName) || b.Name == textOrName));
        if (button == null)
        {
            output.WriteLine($"no visible button \"{textOrName}\"");
            return;
        }

        if (button.Disabled)
        {
            output.WriteLine($"button \"{textOrName}\" is disabled");
            return;
        }

        button.EmitSignal(BaseButton.SignalName.ButtonDown);
        button.EmitSignal(BaseButton.SignalName.Pressed);
        button.EmitSignal(BaseButton.SignalName.ButtonUp);
    }

    /// <summary>A left mouse press and release at that point, through the window's input.</summary>
    public static void Click(SceneTree tree, Vector2 at)
    {
        MouseButton(tree, at, true);
        MouseButton(tree, at, false);
    }

    /// <summary>A left mouse press or release at that point, through the window's input.</summary>
    public static void MouseButton(SceneTree tree, Vector2 at, bool pressed)
        => tree.Root.PushInput(new InputEventMouseButton
        {
            ButtonIndex = Godot.MouseButton.Left,
            Pressed = pressed,
            Position = at,
            GlobalPosition = at,
        });

    /// <summary>Mouse-wheel steps at that point (down when positive), each a press and a release.</summary>
    public static void Wheel(SceneTree tree, Vector2 at, int steps)
    {
        var button = steps > 0 ? Godot.MouseButton.WheelDown : Godot.MouseButton.WheelUp;
        for (var i = 0; i < Math.Abs(steps); i++)
        {
            foreach (var pressed in new[] { true, false })
                tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at });
        }
    }

    /// <summary>A key press and release: a named key, or a typed character (its Unicode).</summary>
    public static void KeyPress(SceneTree tree, Key key, char unicode)
    {
        KeyButton(tree, key, unicode, true);
        KeyButton(tree, key, unicode, false);
    }

    /// <summary>A key press or release, through the window's input.</summary>
    public static void KeyButton(SceneTree tree, Key key, char unicode, bool pressed)
        => tree.Root.PushInput(new InputEventKey
        {
            Keycode = key,
            PhysicalKeycode = key,
            Unicode = unicode,
            Pressed = pressed,
        });

    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            yield return child;
            foreach (var d in Descendants(child))
                yield return d;
        }
    }

    /// <summary>As the engine does, an exception in the game's code is printed and the run goes on.</summary>
    private static void Guard(TextWriter log, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            log.WriteLine("error: " + e);
        }
    }
}
