// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: ResourceLoader (real files
// by extension: images, fonts, sounds, shaders, JSON; scenes through PackedScene.Factory), ResourceSaver.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public static partial class ResourceLoader
{
    public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }
    public enum ThreadLoadStatus : long { InvalidResource = 0, InProgress = 1, Failed = 2, Loaded = 3 }

    private static readonly object Lock = new();
    private static readonly Dictionary<string, WeakReference<Resource>> Cache = new();
    private static readonly Dictionary<string, Resource?> Threaded = new();

    private static bool IsScene(string path) => path.EndsWith(".tscn", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".scn", StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path)
        => path.StartsWith("res://") || path.StartsWith("user://") || Path.IsPathRooted(path) ? path : "res://" + path;

    public static bool Exists(string path, string typeHint = "")
    {
        path = Normalize(path);
        // Any .tscn or .scn path counts as present once PackedScene.Factory is set, without
        // checking the file, unlike Godot.
        if (IsScene(path) && PackedScene.Factory != null) return true;
        return File.Exists(ProjectSettings.GlobalizePath(path));
    }

    public static bool HasCached(string path)
    {
        lock (Lock) return Cache.TryGetValue(Normalize(path), out var w) && w.TryGetTarget(out _);
    }

    public static Resource? GetCachedRef(string path)
    {
        lock (Lock) return Cache.TryGetValue(Normalize(path), out var w) && w.TryGetTarget(out var r) ? r : null;
    }

    public static Resource? Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        path = Normalize(path);
        if (cacheMode is CacheMode.Reuse)
        {
            var cached = GetCachedRef(path);
            if (cached != null) return cached;
        }
        var res = LoadUncached(path);
        if (res == null)
        {
            GD.PushError($"Resource file not found: {path} (expected type: {(typeHint.Length > 0 ? typeHint : "unknown")})");
            return null;
        }
        res.ResourcePath = path;
        if (cacheMode is not (CacheMode.Ignore or CacheMode.IgnoreDeep))
            lock (Lock) Cache[path] = new WeakReference<Resource>(res);
        return res;
    }

    public static T? Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        var res = Load(path, typeHint ?? typeof(T).Name, cacheMode);
        if (res == null) return null;
        if (res is T t) return t;
        throw new InvalidCastException($"Resource '{path}' is a {res.GetType().Name}, not a {typeof(T).Name}.");
    }

    private static Resource? LoadUncached(string path)
    {
        if (IsScene(path)) return new PackedScene();
        string full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return null;
        string ext = Path.GetExtension(full).ToLowerInvariant();
        switch (ext)
        {
            case ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".svg":
            {
                var img = new Image();
                if (img.Load(path) != Error.Ok) return null;
                return ImageTexture.CreateFromImage(img);
            }
            case ".ttf" or ".otf" or ".woff" or ".woff2" or ".pfb" or ".pfm":
            {
                var f = new FontFile();
                return f.LoadDynamicFont(path) == Error.Ok ? f : null;
            }
            case ".wav": return AudioStreamWav.LoadFromFile(path);
            case ".ogg": return AudioStreamOggVorbis.LoadFromFile(path);
            case ".mp3": return AudioStreamMP3.LoadFromFile(path);
            case ".gdshader" or ".shader": return new Shader { Code = File.ReadAllText(full) };
            case ".json":
            {
                var j = new Json();
                j.Parse(File.ReadAllText(full), true);
                return j;
            }
            // An unknown extension gives a plain Resource here, while Godot finds no loader and
            // returns null.
            default: return new Resource();
        }
    }

    public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, CacheMode cacheMode = CacheMode.Reuse)
    {
        // Loads at once on the calling thread, so a status check never sees InProgress, unlike
        // Godot's background load.
        var r = Load(path, typeHint, cacheMode);
        lock (Lock) Threaded[Normalize(path)] = r;
        return r == null ? Error.CantOpen : Error.Ok;
    }

    public static ThreadLoadStatus LoadThreadedGetStatus(string path, Collections.Array? progress = null)
    {
        lock (Lock)
        {
            if (!Threaded.TryGetValue(Normalize(path), out var r)) return ThreadLoadStatus.InvalidResource;
            progress?.Add(1.0);
            return r == null ? ThreadLoadStatus.Failed : ThreadLoadStatus.Loaded;
        }
    }

    public static Resource? LoadThreadedGet(string path)
    {
        lock (Lock)
        {
            Threaded.Remove(Normalize(path), out var r);
            return r;
        }
    }

    /// <summary>
    /// The same fixed list comes back whatever type is passed, unlike Godot.
    /// </summary>
    public static string[] GetRecognizedExtensionsForType(string type) => new[] { "tscn", "png", "svg", "ttf", "otf", "wav", "ogg", "mp3", "gdshader", "json" };
    /// <summary>
    /// Always empty here, while Godot lists the file's dependencies.
    /// </summary>
    public static string[] GetDependencies(string path) => Array.Empty<string>();
}

public static partial class ResourceSaver
{
    [Flags] public enum SaverFlags : long { None = 0, RelativePaths = 1, BundleResources = 2, ChangePath = 4, OmitEditorProperties = 8, SaveBigEndian = 16, Compress = 32, ReplaceSubresourcePaths = 64 }

    public static Error Save(Resource resource, string path = "", SaverFlags flags = SaverFlags.None)
    {
        string target = path.Length > 0 ? path : resource.ResourcePath;
        if (target.Length == 0) return Error.InvalidParameter;
        switch (resource)
        {
            case AudioStreamWav wav: return wav.SaveToWav(target);
            case Json json:
                try { File.WriteAllText(ProjectSettings.GlobalizePath(target), Json.Stringify(json.Data)); return Error.Ok; }
                catch (Exception) { return Error.FileCantWrite; }
            default:
                GD.PushError($"ResourceSaver: no saver for {resource.GetClass()} in this stand-in.");
                return Error.FileUnrecognized;
        }
    }
}
