using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ArrowFlow.Core;

/// <summary>
/// The baked level boards, serialized offline and shipped embedded.
///
/// File format: magic "AFBB"; uint16 LE format_version, boards_version and
/// level_count; then sha256[32] of the payload and the gzip payload. Per level:
/// width, height, path_count, then per path: a length byte followed by its
/// (x, y) cells, head first. Paths are stored in solving order.
/// </summary>
public sealed class BakedBoards
{
    public const int FormatVersion = 1;

    /// <summary>Version of the baked boards content.</summary>
    public const int BoardsVersion = 2;

    public const string ResourceName = "ArrowFlow.Core.Data.boards.bin";
    private static ReadOnlySpan<byte> Magic => "AFBB"u8;
    private const int HashSize = 32;
    /// <summary>
    /// Example: 4 magic bytes, three uint16 fields (6 bytes) and a 32-byte hash give a 42-byte
    /// header, with gzip starting at offset 42.
    /// </summary>
    private const int HeaderSize = 4 + 6 // magic, format/boards/count
        + HashSize;              // payload SHA-256

    /// <summary>Decompressed payload; boards are sliced out lazily per Get.</summary>
    private readonly byte[] _payload;

    /// <summary>Offset of each board's `width` byte within the payload.</summary>
    private readonly int[] _offsets;

    private BakedBoards(byte[] payload, int[] offsets)
    {
        _payload = payload;
        _offsets = offsets;
    }

    /// <summary>How many levels the file covers (ids 1..Count).</summary>
    public int Count => _offsets.Length;

    /// <summary>
    /// Level <paramref name="id"/> (1-based) re-declared from its baked paths
    /// via the normal Level constructor.
    /// </summary>
    public Level Get(int id)
    {
        if (id < 1 || id > Count)
            throw new ArgumentOutOfRangeException(nameof(id), id, $"baked boards cover levels 1-{Count}");

        // Offsets were bounds-checked in Read, so slicing here needs no further length checks.
        int at = _offsets[id - 1];
        int width = _payload[at++];
        int height = _payload[at++];
        int pathCount = _payload[at++];
        var arrows = new ArrowPath[pathCount];
        for (int a = 0; a < pathCount; a++)
        {
            int cells = _payload[at++];
            var path = new GridPos[cells];
            for (int c = 0; c < cells; c++)
            {
                // Coordinates are single bytes, so baked boards are limited to 0-255 on each axis.
                path[c] = new GridPos(_payload[at], _payload[at + 1]);
                at += 2;
            }

            // Insertion order IS the solving order the bake recorded.
            arrows[a] = new ArrowPath(a, path);
        }

        // Baked levels are always built with seed 0 and casual mode, whatever mode they were baked
        // from.
        return new Level(id, 0, width, height, GameMode.Casual, arrows);
    }

    /// <summary>Reads and fully validates a baked-boards file image.</summary>
    public static BakedBoards Read(byte[] file)
    {
        // The length check comes first so the magic comparison never reads past a short file.
        if (file.Length < HeaderSize || !file.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("baked boards: not an AFBB file");

        int formatVersion = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(4));
        int boardsVersion = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(6));
        int levelCount = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(8));
        if (formatVersion != FormatVersion)
            throw new InvalidDataException($"baked boards: format_version {formatVersion}, expected {FormatVersion}");
        if (boardsVersion != BoardsVersion)
            throw new InvalidDataException($"baked boards: boards_version {boardsVersion}, expected {BoardsVersion} (re-bake with tools/board-bake)");

        // The header stores the payload hash directly; decompression still
        // verifies the compressed stream's own gzip trailer.
        byte[] payload;
        try
        {
            using var gzip = new GZipStream(new MemoryStream(file, HeaderSize, file.Length - HeaderSize), CompressionMode.Decompress);
            using var raw = new MemoryStream();
            gzip.CopyTo(raw);
            payload = raw.ToArray();
        }
        catch (InvalidDataException compression)
        {
            throw new InvalidDataException("baked boards: payload is not valid gzip", compression);
        }

        // The hash covers the decompressed payload, not the gzip bytes, and starts right after the
        // 10-byte magic and version fields.
        if (!SHA256.HashData(payload).AsSpan().SequenceEqual(file.AsSpan(10, HashSize)))
            throw new InvalidDataException("baked boards: payload SHA-256 does not match the header");

        var offsets = new int[levelCount];
        int cursor = 0;
        for (int level = 0; level < levelCount; level++)
        {
            offsets[level] = cursor;
            // Each level needs its three header bytes; only the path count at cursor + 2 is needed
            // to walk it.
            Need(payload, cursor, 3, level);
            int paths = payload[cursor + 2];
            cursor += 3;
            for (int p = 0; p < paths; p++)
            {
                Need(payload, cursor, 1, level);
                int len = payload[cursor];
                // Example: a 4-cell path takes 1 + 4 * 2 = 9 bytes.
                cursor += 1 + len * 2;
                // A zero-byte check confirms the cells just skipped lie within the payload.
                Need(payload, cursor, 0, level);
            }
        }

        // Leftover bytes after the last declared level mean the count and the payload disagree, so
        // the file is rejected.
        if (cursor != payload.Length)
            throw new InvalidDataException($"baked boards: {payload.Length - cursor} trailing payload bytes");

        return new BakedBoards(payload, offsets);
    }

    /// <summary>
    /// The file image of <paramref name="levels"/>, in order (the first becomes id 1), each
    /// level's paths in its own order. A value that does not fit a byte throws ArgumentException.
    /// </summary>
    public static byte[] Write(IReadOnlyList<Level> levels)
    {
        using var raw = new MemoryStream();
        foreach (Level level in levels)
        {
            raw.WriteByte(ToByte(level.Width, level.Id));
            raw.WriteByte(ToByte(level.Height, level.Id));
            raw.WriteByte(ToByte(level.Arrows.Count, level.Id));
            foreach (ArrowPath arrow in level.Arrows)
            {
                raw.WriteByte(ToByte(arrow.Cells.Count, level.Id));
                foreach (GridPos cell in arrow.Cells)
                {
                    raw.WriteByte(ToByte(cell.X, level.Id));
                    raw.WriteByte(ToByte(cell.Y, level.Id));
                }
            }
        }
        byte[] payload = raw.ToArray();

        using var file = new MemoryStream();
        file.Write(Magic);
        Span<byte> fields = stackalloc byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(fields, FormatVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(fields[2..], BoardsVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(fields[4..], (ushort)levels.Count);
        file.Write(fields);
        file.Write(SHA256.HashData(payload));
        using (var gzip = new GZipStream(file, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(payload);
        return file.ToArray();
    }

    private static void Need(byte[] payload, int at, int bytes, int index)
    {
        if (at + bytes > payload.Length)
            throw new InvalidDataException($"baked boards: payload truncated in level {index + 1}");
    }

    private static byte ToByte(int value, int levelId)
    {
        if (value < 0 || value > byte.MaxValue)
            throw new ArgumentException($"level {levelId}: value {value} does not fit the baked format");

        return (byte)value;
    }
}
