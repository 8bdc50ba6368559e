// Part of the plain stand-in for the game's server: voice clips (see Rpc.Voice.cs).
namespace NakamaServer;

/// <summary>A report a recipient filed against a clip.</summary>
internal sealed record VoiceReport(string ReporterId, string SenderId, string ClipId, string Context, string Reason, DateTime FiledUtc);
