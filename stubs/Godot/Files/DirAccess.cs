// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: DirAccess on real folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public partial class DirAccess : RefCounted
{
    [ThreadStatic] private static Error _openError;

    private string _dir;
    private List<(string Name, bool IsDir)>? _listing;
    private int _next;
    private bool _currentIsDir;

    private DirAccess(string dir) { _dir = dir; }

    public bool IncludeNavigational { get; set; }
    public bool IncludeHidden { get; set; }

    private static string Full(string path) => ProjectSettings.GlobalizePath(path);
    private string Resolve(string path)
    {
        if (path.StartsWith("res://") || path.StartsWith("user://") || Path.IsPathRooted(path)) return Full(path);
        return Path.Combine(Full(_dir), path);
    }

    public static DirAccess? Open(string path)
    {
        if (!Directory.Exists(Full(path))) { _openError = Error.CantOpen; return null; }
        _openError = Error.Ok;
        return new DirAccess(path);
    }

    public static Error GetOpenError() => _openError;

    public Error ListDirBegin()
    {
        string full = Full(_dir);
        if (!Directory.Exists(full)) return Error.CantOpen;
        var entries = new List<(string, bool)>();
        if (IncludeNavigational) { entries.Add((".", true)); entries.Add(("..", true)); }
        foreach (var d in Directory.GetDirectories(full).OrderBy(x => x, StringComparer.Ordinal)) entries.Add((Path.GetFileName(d), true));
        foreach (var f in Directory.GetFiles(full).OrderBy(x => x, StringComparer.Ordinal)) entries.Add((Path.GetFileName(f), false));
        if (!IncludeHidden) entries.RemoveAll(e => e.Item1.StartsWith('.') && e.Item1 != "." && e.Item1 != "..");
        _listing = entries;
        _next = 0;
        return Error.Ok;
    }

    public string GetNext()
    {
        if (_listing == null || _next >= _listing.Count) { _currentIsDir = false; return ""; }
        var e = _listing[_next++];
        _currentIsDir = e.IsDir;
        return e.Name;
    }

    public bool CurrentIsDir() => _currentIsDir;
    public void ListDirEnd() { _listing = null; _next = 0; }

    public string[] GetFiles()
    {
        string full = Full(_dir);
        if (!Directory.Exists(full)) return System.Array.Empty<string>();
        return Directory.GetFiles(full).Select(Path.GetFileName).Where(n => IncludeHidden || !n!.StartsWith('.')).OrderBy(n => n, StringComparer.Ordinal).ToArray()!;
    }

    public string[] GetDirectories()
    {
        string full = Full(_dir);
        if (!Directory.Exists(full)) return System.Array.Empty<string>();
        return Directory.GetDirectories(full).Select(Path.GetFileName).Where(n => IncludeHidden || !n!.StartsWith('.')).OrderBy(n => n, StringComparer.Ordinal).ToArray()!;
    }

    public static string[] GetFilesAt(string path) => Open(path)?.GetFiles() ?? System.Array.Empty<string>();
    public static string[] GetDirectoriesAt(string path) => Open(path)?.GetDirectories() ?? System.Array.Empty<string>();

    /// <summary>
    /// includeDrive is ignored in this stub, which returns the stored path as given; Godot uses it
    /// on Windows to drop the drive letter.
    /// </summary>
    public string GetCurrentDir(bool includeDrive = true) => _dir;

    public Error ChangeDir(string toDir)
    {
        string target = toDir.StartsWith("res://") || toDir.StartsWith("user://") ? toDir : _dir.TrimEnd('/') + "/" + toDir;
        if (!Directory.Exists(Full(target))) return Error.InvalidParameter;
        _dir = target;
        return Error.Ok;
    }

    public bool FileExists(string path) => File.Exists(Resolve(path));
    public bool DirExists(string path) => Directory.Exists(Resolve(path));
    public static bool DirExistsAbsolute(string path) => Directory.Exists(Full(path));

    public Error MakeDir(string path) => MakeDirAt(Resolve(path), false);
    public Error MakeDirRecursive(string path) => MakeDirAt(Resolve(path), true);
    public static Error MakeDirAbsolute(string path) => MakeDirAt(Full(path), false);
    public static Error MakeDirRecursiveAbsolute(string path) => MakeDirAt(Full(path), true);

    private static Error MakeDirAt(string full, bool recursive)
    {
        try
        {
            if (Directory.Exists(full)) return recursive ? Error.Ok : Error.AlreadyExists;
            if (!recursive && !Directory.Exists(Path.GetDirectoryName(full.TrimEnd('/')))) return Error.CantCreate;
            Directory.CreateDirectory(full);
            return Error.Ok;
        }
        catch (Exception) { return Error.CantCreate; }
    }

    public Error Remove(string path) => RemoveAt(Resolve(path));
    public static Error RemoveAbsolute(string path) => RemoveAt(Full(path));

    private static Error RemoveAt(string full)
    {
        try
        {
            if (File.Exists(full)) { File.Delete(full); return Error.Ok; }
            if (Directory.Exists(full)) { Directory.Delete(full, false); return Error.Ok; }
            return Error.Failed;
        }
        catch (Exception) { return Error.Failed; }
    }

    public Error Rename(string from, string to) => RenameAt(Resolve(from), Resolve(to));
    public static Error RenameAbsolute(string from, string to) => RenameAt(Full(from), Full(to));

    private static Error RenameAt(string from, string to)
    {
        try
        {
            if (File.Exists(from)) { File.Move(from, to, true); return Error.Ok; }
            if (Directory.Exists(from)) { Directory.Move(from, to); return Error.Ok; }
            return Error.Failed;
        }
        catch (Exception) { return Error.Failed; }
    }

    /// <summary>
    /// Both copy methods ignore chmodFlags in this stub, while Godot sets those Unix permissions on
    /// the copy when the value is not -1.
    /// </summary>
    public Error Copy(string from, string to, int chmodFlags = -1) => CopyAt(Resolve(from), Resolve(to));
    public static Error CopyAbsolute(string from, string to, int chmodFlags = -1) => CopyAt(Full(from), Full(to));

    private static Error CopyAt(string from, string to)
    {
        try { File.Copy(from, to, true); return Error.Ok; }
        catch (Exception) { return Error.Failed; }
    }

    public ulong GetSpaceLeft()
    {
        try { return (ulong)new DriveInfo(Full(_dir)).AvailableFreeSpace; }
        catch (Exception) { return 0; }
    }
}
