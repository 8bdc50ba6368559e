using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The tips waiting for Home, in the order they arrived, and the tips already seen. A tip queues
/// once and is seen once; a seen tip never queues again. Both lists survive a restart in one small
/// JSON file, <c>{"Pending":[ids],"Seen":[ids]}</c>.
/// </summary>
public static class TipsQueue
{
    private static readonly string SavePath = UserPath.For("tips.json");

    private static readonly List<string> _pending = new();
    private static readonly List<string> _seen = new();
    private static bool _loaded;

    private static bool? _diskIoEnabled;
    /// <summary>Under the headless display server the file is neither read nor written.</summary>
    private static bool DiskIoEnabled => _diskIoEnabled ??= DisplayServer.GetName() != "headless";

    /// <summary>The tips waiting for Home, oldest first.</summary>
    public static IReadOnlyList<Tip> Queued
    {
        get
        {
            EnsureLoaded();
            return ToTips(_pending);
        }
    }

    /// <summary>The tips seen so far, in the order they were seen.</summary>
    public static IReadOnlyList<Tip> SeenTips
    {
        get
        {
            EnsureLoaded();
            return ToTips(_seen);
        }
    }

    /// <summary>Queues a tip for Home. False for an unknown id, or one already queued or seen.</summary>
    public static bool Enqueue(string id)
    {
        EnsureLoaded();
        if (Tips.Find(id) == null || _pending.Contains(id) || _seen.Contains(id)) return false;
        _pending.Add(id);
        Save();
        return true;
    }

    /// <summary>Marks a tip seen and takes it out of the queue. False when it was already seen
    /// (or is unknown).</summary>
    public static bool MarkSeen(string id)
    {
        EnsureLoaded();
        if (Tips.Find(id) == null || _seen.Contains(id)) return false;
        _pending.Remove(id);
        _seen.Add(id);
        Save();
        return true;
    }

    public static string ToJson()
    {
        EnsureLoaded();
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            WriteIds(writer, "Pending", _pending);
            WriteIds(writer, "Seen", _seen);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Replaces both lists with the save's. Unknown ids are dropped, a tip listed as both
    /// queued and seen counts as seen, and a save that does not parse leaves both lists empty.</summary>
    public static void LoadFromJson(string json)
    {
        _loaded = true;
        _pending.Clear();
        _seen.Clear();
        try
        {
            using var doc = JsonDocument.Parse(json);
            ReadIds(doc.RootElement, "Seen", _seen);
            ReadIds(doc.RootElement, "Pending", _pending);
        }
        catch (JsonException)
        {
            // Cleared above: nothing queued, nothing seen.
        }
    }

    internal static void ResetForTest()
    {
        _loaded = true;
        _pending.Clear();
        _seen.Clear();
    }

    private static void ReadIds(JsonElement root, string name, List<string> into)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out var ids) || ids.ValueKind != JsonValueKind.Array) return;
        foreach (var id in ids.EnumerateArray())
        {
            // Seen is read first, so a tip in both lists stays out of the queue.
            if (id.ValueKind == JsonValueKind.String && id.GetString() is { } text
                && Tips.Find(text) != null && !_seen.Contains(text) && !into.Contains(text))
                into.Add(text);
        }
    }

    private static void WriteIds(Utf8JsonWriter writer, string name, List<string> ids)
    {
        writer.WriteStartArray(name);
        foreach (var id in ids) writer.WriteStringValue(id);
        writer.WriteEndArray();
    }

    private static Tip[] ToTips(List<string> ids)
    {
        var tips = new Tip[ids.Count];
        for (int i = 0; i < tips.Length; i++) tips[i] = Tips.Find(ids[i])!;
        return tips;
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        if (!DiskIoEnabled) return;
        string? json = SafeFile.ReadTextWithRecovery(SavePath, IsParseable);
        if (json != null) LoadFromJson(json);
    }

    private static bool IsParseable(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException) { return false; }
    }

    private static void Save()
    {
        if (DiskIoEnabled) SafeFile.WriteAtomicText(SavePath, ToJson());
    }
}
