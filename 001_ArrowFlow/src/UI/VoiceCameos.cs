/*
 * Immutable records for a voice clip and a played clip.
 */
namespace ArrowFlow.UI;

public sealed record VoiceClipInfo(string ClipId, string FromUserId, string FromUsername, string Context, int Ms, long CreatedAt);

public sealed record PlayedVoiceClip(VoiceClipInfo Clip, long FetchedAt);
