using System;
using System.IO;
using System.Threading;

namespace ArrowFlow.Core;

/// <summary>
/// The authored level catalogue. Boards L1-L999 are baked offline and shipped
/// as an embedded resource; at runtime <see cref="GetLevel(int)"/> reads one
/// board. On a missing or incomplete resource the level is generated live,
/// with a warning.
/// </summary>
public static class AuthoredLevels
{
    public const int FirstId = 1;
    public const int LastId = 999;

    /// <summary>Lazily loads the embedded boards once.</summary>
    private static readonly Lazy<(BakedBoards? Boards, string? Error)> Baked = new(LoadEmbedded,
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Why the embedded boards are unavailable (null when they loaded). Every
    /// level request then generates live.
    /// </summary>
    public static string? BakedLoadError => Baked.Value.Error;

    public static Level GetLevel(int id) => GetLevel(id, Baked.Value.Boards, Baked.Value.Error);

    /// <summary>
    /// Level <paramref name="id"/> from an explicit source -the embedded
    /// boards, or the live generator when that source has no board for the
    /// level.
    /// </summary>
    internal static Level GetLevel(int id, BakedBoards? boards, string? loadError)
    {
        // Ids above the loaded count or below FirstId fall through to live generation instead of
        // throwing from Get.
        if (boards is not null && id >= FirstId && id <= boards.Count)
            return boards.Get(id);

        Console.Error.WriteLine(
            $"ArrowFlow.Core warning: no baked board for level {id} ({loadError ?? "outside the baked range"}); generating it.");
        // Generation uses seed 0 and a pinned generator version, so the fallback board for an id
        // stays the same across runs.
        return LevelGenerator.GenerateLevel(id, 0, LevelGenerator.GeneratorVersion.V4);
    }

    private static (BakedBoards? Boards, string? Error) LoadEmbedded()
    {
        using Stream? resource = typeof(AuthoredLevels).Assembly.GetManifestResourceStream(BakedBoards.ResourceName);
        if (resource is null)
            return (null, $"embedded resource {BakedBoards.ResourceName} is missing");

        // The whole resource is copied into memory because Read validates a complete byte image.
        var file = new MemoryStream();
        resource.CopyTo(file);
        try
        {
            var boards = BakedBoards.Read(file.ToArray());
            // A file holding fewer or more than LastId levels is treated as unusable as a whole,
            // so every level then generates live.
            return boards.Count == LastId ? (boards, null)
                : (null, $"baked boards cover {boards.Count} levels, expected {LastId}");
        }
        catch (InvalidDataException corrupt)
        {
            // Only format errors are turned into a load error; other exceptions from reading still
            // propagate out of the lazy loader.
            return (null, corrupt.Message);
        }
    }
}
