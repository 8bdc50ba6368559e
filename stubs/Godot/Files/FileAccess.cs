// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: FileAccess on real files
// (res:// and user:// mapped by ProjectSettings).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
    public enum CompressionMode : long { Fastlz = 0, Deflate = 1, Zstd = 2, Gzip = 3, Brotli = 4 }
    [Flags] public enum UnixPermissionFlags : long { ReadOwner = 256, WriteOwner = 128, ExecuteOwner = 64, ReadGroup = 32, WriteGroup = 16, ExecuteGroup = 8, ReadOther = 4, WriteOther = 2, ExecuteOther = 1, SetUserId = 2048, SetGroupId = 1024, RestrictedDelete = 512 }

    [ThreadStatic] private static Error _openError;

    private FileStream? _stream;
    private readonly string _path;
    private readonly string _fullPath;
    private Error _error;
    private bool _eof;

    private FileAccess(string path, string fullPath, FileStream stream)
    {
        _path = path;
        _fullPath = fullPath;
        _stream = stream;
    }

    public bool BigEndian { get; set; }

    public static FileAccess? Open(string path, ModeFlags flags)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try
        {
            FileStream fs = flags switch
            {
                ModeFlags.Read => new FileStream(full, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                ModeFlags.Write => new FileStream(full, FileMode.Create, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                ModeFlags.ReadWrite => new FileStream(full, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete),
                _ => new FileStream(full, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete),
            };
            _openError = Error.Ok;
            return new FileAccess(path, full, fs);
        }
        catch (FileNotFoundException) { _openError = Error.FileNotFound; }
        catch (DirectoryNotFoundException) { _openError = flags == ModeFlags.Read ? Error.FileNotFound : Error.FileCantOpen; }
        catch (UnauthorizedAccessException) { _openError = Error.FileNoPermission; }
        catch (IOException) { _openError = Error.FileCantOpen; }
        return null;
    }

    public static Error GetOpenError() => _openError;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static string GetFileAsString(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try { _openError = Error.Ok; return File.ReadAllText(full); }
        catch (Exception) { _openError = Error.FileCantOpen; return ""; }
    }

    public static byte[] GetFileAsBytes(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try { _openError = Error.Ok; return File.ReadAllBytes(full); }
        catch (Exception) { _openError = Error.FileCantOpen; return System.Array.Empty<byte>(); }
    }

    public static ulong GetModifiedTime(string file)
    {
        string full = ProjectSettings.GlobalizePath(file);
        return File.Exists(full) ? (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(full)).ToUnixTimeSeconds() : 0;
    }

    public static string GetMd5(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        return File.Exists(full) ? Convert.ToHexString(MD5.HashData(File.ReadAllBytes(full))).ToLowerInvariant() : "";
    }

    public static string GetSha256(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        return File.Exists(full) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))).ToLowerInvariant() : "";
    }

    private FileStream S => _stream ?? throw new InvalidOperationException("File must be opened before use.");

    public bool IsOpen() => _stream != null;
    public string GetPath() => _path;
    public string GetPathAbsolute() => _fullPath;
    public Error GetError() => _error;
    public ulong GetLength() => (ulong)S.Length;
    public ulong GetPosition() => (ulong)S.Position;
    public void Seek(ulong position) { S.Position = (long)position; _eof = false; }
    public void SeekEnd(long position = 0) { S.Seek(position, SeekOrigin.End); _eof = false; }
    public bool EofReached() => _eof;
    public Error Resize(long length) { S.SetLength(length); return Error.Ok; }

    public void Flush() => S.Flush();

    public void Close()
    {
        _stream?.Flush();
        _stream?.Dispose();
        _stream = null;
    }

    protected override void Dispose(bool disposing)
    {
        Close();
        base.Dispose(disposing);
    }

    private byte[] ReadBytes(long length)
    {
        var buf = new byte[Math.Max(0, length)];
        int read = 0;
        while (read < buf.Length)
        {
            int n = S.Read(buf, read, buf.Length - read);
            if (n == 0) break;
            read += n;
        }
        if (read < buf.Length)
        {
            _eof = true;
            _error = Error.FileEof;
            System.Array.Resize(ref buf, read);
        }
        return buf;
    }

    public string GetAsText(bool skipCr = false)
    {
        long pos = S.Position;
        S.Position = 0;
        var bytes = ReadBytes(S.Length);
        S.Position = pos;
        string text = new UTF8Encoding(false).GetString(bytes);
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        return skipCr ? text.Replace("\r", "") : text;
    }

    public byte[] GetBuffer(long length) => ReadBytes(length);

    public string GetLine()
    {
        var bytes = new System.Collections.Generic.List<byte>();
        while (true)
        {
            int b = S.ReadByte();
            if (b < 0) { _eof = true; break; }
            if (b == '\n') break;
            bytes.Add((byte)b);
        }
        return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    /// <summary>
    /// Splits at every delimiter with no quote handling, unlike Godot, which keeps a quoted field
    /// whole, so "a,b" in quotes is one value there but two here.
    /// </summary>
    public string[] GetCsvLine(string delim = ",") => GetLine().Split(delim);

    public byte Get8() => ReadBytes(1) is { Length: 1 } b ? b[0] : (byte)0;
    public ushort Get16() => BitConverter.ToUInt16(Order(ReadBytes(2), 2), 0);
    public uint Get32() => BitConverter.ToUInt32(Order(ReadBytes(4), 4), 0);
    public ulong Get64() => BitConverter.ToUInt64(Order(ReadBytes(8), 8), 0);
    public float GetFloat() => BitConverter.ToSingle(Order(ReadBytes(4), 4), 0);
    public double GetDouble() => BitConverter.ToDouble(Order(ReadBytes(8), 8), 0);
    public string GetPascalString() => Encoding.UTF8.GetString(ReadBytes(Get32()));

    private byte[] Order(byte[] b, int size)
    {
        if (b.Length < size) System.Array.Resize(ref b, size);
        if (BigEndian == BitConverter.IsLittleEndian) System.Array.Reverse(b);
        return b;
    }

    /// <summary>
    /// Each store is flushed to disk at once in this stub, while Godot buffers writes until Flush
    /// or Close.
    /// </summary>
    private bool Write(byte[] data)
    {
        try
        {
            S.Write(data, 0, data.Length);
            S.Flush();
            return true;
        }
        catch (Exception)
        {
            _error = Error.FileCantWrite;
            return false;
        }
    }

    public bool StoreBuffer(byte[] buffer) => Write(buffer);
    public bool StoreString(string @string) => Write(Encoding.UTF8.GetBytes(@string));
    public bool StoreLine(string line) => Write(Encoding.UTF8.GetBytes(line + "\n"));
    /// <summary>
    /// Values are joined without quoting, unlike Godot, which quotes a value holding the delimiter
    /// or a quote, so such a value reads back as several fields.
    /// </summary>
    public bool StoreCsvLine(string[] values, string delim = ",") => StoreLine(string.Join(delim, values));
    public bool StorePascalString(string @string)
    {
        var b = Encoding.UTF8.GetBytes(@string);
        return Store32((uint)b.Length) && Write(b);
    }
    public bool Store8(byte value) => Write(new[] { value });
    public bool Store16(ushort value) => Write(Order(BitConverter.GetBytes(value), 2));
    public bool Store32(uint value) => Write(Order(BitConverter.GetBytes(value), 4));
    public bool Store64(ulong value) => Write(Order(BitConverter.GetBytes(value), 8));
    public bool StoreFloat(float value) => Write(Order(BitConverter.GetBytes(value), 4));
    public bool StoreDouble(double value) => Write(Order(BitConverter.GetBytes(value), 8));
}
