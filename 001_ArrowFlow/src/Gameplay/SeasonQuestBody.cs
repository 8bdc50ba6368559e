using System.Text.Json.Serialization;

namespace ArrowFlow.Gameplay;

/// <summary>One of the week's season quests: its id, title, progress toward the target, the XP it
/// pays and whether it is done.</summary>
internal sealed class SeasonQuestBody
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("progress")] public int Progress { get; set; }
    [JsonPropertyName("target")] public int Target { get; set; }
    [JsonPropertyName("xp")] public int Xp { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
}
