// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: the Godot.Bridge namespace
// (the game imports it; nothing of it is used).
namespace Godot.Bridge;

public static class ScriptManagerBridge
{
}
