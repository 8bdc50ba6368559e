using ArrowFlow.Core;
using Godot;

namespace ArrowFlow.UI;

/// <summary>Data bundle used to paint a player card.</summary>
public readonly record struct PlayerCardSeed(
    string UserId,
    string Name,
    int AvatarId = 0,
    int FrameId = 0,
    string Country = null,
    LeagueTier? Tier = default,
    long Rank = 0,
    bool Online = false,
    bool Self = false);
