// Part of the plain stand-in for the game's server: voice clips (see Rpc.Voice.cs).
namespace NakamaServer;

/// <summary>A clip from one account to another: its audio until the recipient fetches it, and
/// what a report needs after that.</summary>
internal sealed class VoiceClip
{
    public VoiceClip(string id, string fromId, string toId, string context, int ms, byte[] data, DateTime createdUtc)
    {
        Id = id;
        FromId = fromId;
        ToId = toId;
        Context = context;
        Ms = ms;
        Data = data;
        CreatedUtc = createdUtc;
    }

    public string Id { get; }
    public string FromId { get; }
    public string ToId { get; }
    /// <summary>"friend" or "arena:&lt;duel id&gt;".</summary>
    public string Context { get; }
    public int Ms { get; }
    /// <summary>The μ-law bytes; null once fetched.</summary>
    public byte[]? Data { get; set; }
    public DateTime CreatedUtc { get; }
}
