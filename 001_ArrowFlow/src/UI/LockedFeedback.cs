using System;
using ArrowFlow.Core;
using ArrowFlow.Gameplay;
using Godot;

namespace ArrowFlow.UI;

/// <summary>
/// The "this isn't for you yet" gesture the game and the map share — a knock on the locked item and
/// a toast saying when it opens.
/// </summary>
public static class LockedFeedback
{
    /// <summary>A drag across several items is one tap each, and one buzz per tap would read as a
    /// stuck controller.</summary>
    public const ulong GapMsec = 120;
    private const float ThudVolume = 0.4f;

    internal static readonly string ShopLockedToast = $"Shop unlocks at level {10}";

    private static ulong _shopKnockAt;

    /// <summary>The thud and the buzz.</summary>
    public static void Knock()
    {
        AudioManager.Instance?.Play("thud", ThudVolume);
        HapticFeedback.Light();
    }

    /// <summary>Whether the shop may open — true when its level is reached, else a knock and a toast
    /// at most once per gap.</summary>
    public static bool ShopOpens(ulong nowMsec)
    {
        // Once the shop is unlocked this never knocks or touches the gap timer.
        if (Progress.Instance.ShopUnlocked) return true;
        // Zero means no knock yet, so the first refusal always knocks; later ones within GapMsec
        // of the last are silent.
        if (_shopKnockAt != 0 && nowMsec - _shopKnockAt < GapMsec) return false;
        // The gap counts from the last knock, so steady taps faster than GapMsec knock only once.
        _shopKnockAt = nowMsec;
        Knock();
        // While the same toast is already showing it is left as it is.
        if (InfoToast.CurrentText != ShopLockedToast)
            InfoToast.Show(ShopLockedToast, "");
        return false;
    }
}
