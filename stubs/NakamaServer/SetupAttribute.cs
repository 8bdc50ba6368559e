// Part of the plain stand-in for the game's server.
namespace NakamaServer;

/// <summary>
/// Marks a parameterless <see cref="Server"/> method that fills the registries (RPCs, routes,
/// wallet fields, clear hooks). Every marked method runs once when the server is built.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class SetupAttribute : Attribute
{
}
