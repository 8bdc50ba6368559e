// Part of the plain stand-in for the game's server: the game's tap sound catalogue (TapSound.cs, compiled here as it
// is) also says which sound a device has on, through the game's autoloads. The server is no device and has none of
// them: these stand in for the three with no instance, so only the catalogue itself (All, Find, the prices and unlock
// levels, IsOwned) is read here.
namespace ArrowFlow.Core;

internal sealed class Cosmetics
{
    public static Cosmetics? Instance => null;
    public bool IsTapSoundBought(string soundId) => false;
}

internal sealed class UserSettings
{
    public static UserSettings? Instance => null;
    public string TapSound => ArrowFlow.Core.TapSound.DefaultId;
}

internal sealed class Progress
{
    public static Progress? Instance => null;
    public int HighestClearedLevel => 0;
}
