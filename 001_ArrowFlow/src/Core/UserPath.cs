using System;
using System.Text.RegularExpressions;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// Where the game's own files live under <c>user://</c>. A debug build started with
/// <c>--profile=&lt;name&gt;</c> keeps its files in <c>user://profiles/&lt;name&gt;/</c>, so two
/// instances on one machine play as two players.
/// </summary>
internal static class UserPath
{
    private const string ProfileFlag = "--profile=";

    /// <summary>Lowercase letters, digits, '_' and '-', 1 to 16 characters.</summary>
    private static readonly Regex ProfileName = new("^[a-z0-9_-]{1,16}$");

    /// <summary>
    /// The active profile, or null for the plain <c>user://</c> folder. Read once, from the
    /// command line's user arguments.
    /// </summary>
    internal static string? Profile { get; private set; } =
        ResolveProfile(OS.IsDebugBuild(), OS.GetCmdlineUserArgs());

    /// <summary>
    /// The profile named by the first <c>--profile=</c> argument, or null when there is none,
    /// its name is not valid, or the build is a release build.
    /// </summary>
    internal static string? ResolveProfile(bool debugBuild, string[] userArgs)
    {
        if (!debugBuild) return null;
        foreach (string arg in userArgs)
        {
            if (!arg.StartsWith(ProfileFlag, StringComparison.Ordinal)) continue;
            string name = arg[ProfileFlag.Length..];
            return ProfileName.IsMatch(name) ? name : null;
        }
        return null;
    }

    /// <summary>
    /// The path of <paramref name="fileName"/>: <c>user://name</c>, or under the profile's folder,
    /// which is created on first use.
    /// </summary>
    internal static string For(string fileName)
    {
        if (Profile is null) return "user://" + fileName;
        string dir = "user://profiles/" + Profile;
        if (!DirAccess.DirExistsAbsolute(dir))
            DirAccess.MakeDirRecursiveAbsolute(dir);
        return dir + "/" + fileName;
    }

    /// <summary>Test-only: switches the profile in effect (null for none).</summary>
    internal static void SetForTest(string? profile) => Profile = profile;
}
