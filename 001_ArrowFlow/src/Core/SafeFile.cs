using System;
using Godot;

namespace ArrowFlow.Core;

/// <summary>
/// Text files that survive a crash mid-save. A save is written whole to <c>path.tmp</c> and then
/// renamed over <c>path</c>; a read that finds the main file missing or damaged falls back to the
/// <c>.tmp</c> copy an interrupted save left behind.
/// </summary>
internal static class SafeFile
{
    /// <summary>The file's text, or null when it is missing or cannot be opened.</summary>
    internal static string? ReadText(string path)
    {
        if (!FileAccess.FileExists(path)) return null;
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        return file?.GetAsText();
    }

    /// <summary>
    /// The main file's text when <paramref name="isValid"/> accepts it, else the <c>.tmp</c>
    /// copy's when that is accepted, else null.
    /// </summary>
    internal static string? ReadTextWithRecovery(string path, Func<string, bool> isValid)
    {
        string? main = ReadText(path);
        if (main != null && isValid(main)) return main;
        string? backup = ReadText(path + ".tmp");
        return backup != null && isValid(backup) ? backup : null;
    }

    /// <summary>
    /// Writes <paramref name="text"/> to <c>path.tmp</c>, then replaces <paramref name="path"/>
    /// with it. Returns false, without throwing, when any step fails; the previous file is then
    /// left as it was, or only the <c>.tmp</c> copy remains.
    /// </summary>
    internal static bool WriteAtomicText(string path, string text)
    {
        string temp = path + ".tmp";
        using (var file = FileAccess.Open(temp, FileAccess.ModeFlags.Write))
        {
            if (file == null) return false;
            file.StoreString(text);
            file.Flush();
            if (file.GetError() != Error.Ok) return false;
        }
        using DirAccess dir = DirAccess.Open(path.GetBaseDir());
        if (dir == null) return false;
        // The old file is removed before the rename. A stop in between leaves only the .tmp copy,
        // which ReadTextWithRecovery falls back to.
        if (dir.FileExists(path.GetFile())) dir.Remove(path.GetFile());
        return dir.Rename(temp.GetFile(), path.GetFile()) == Error.Ok;
    }
}
