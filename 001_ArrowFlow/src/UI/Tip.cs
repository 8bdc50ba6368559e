namespace ArrowFlow.UI;

/// <summary>One tip: a stable id (the queue's save key), its card title, 1-3 lines of text, the
/// icon drawn beside it and the group the Tips list files it under.</summary>
public sealed record Tip(string Id, string Title, string[] Lines, string Icon, string Group);
