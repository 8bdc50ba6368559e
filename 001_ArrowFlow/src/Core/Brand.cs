namespace ArrowFlow.Core;

/// <summary>
/// The brand name shown to players.
/// </summary>
public static class Brand
{
    public const string Name = "arrowVON";

    /// <summary>
    /// Only null omits the suffix; an empty profile still appends it.
    /// </summary>
    public static string WindowTitle(string? profile) =>
        profile is null ? Name : $"{Name} [profile: {profile}]";
}
