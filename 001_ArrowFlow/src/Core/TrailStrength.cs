/*
 * Maps a 1–5 strength notch to the multipliers the trail reads: Bits scales particle counts and
 * pool size, LifeScale lifetime, SizeScale size, and EdgePop enables impact fragments.
 */
using System;

namespace ArrowFlow.Core;

/// <summary>「奖励强度」的档位量纲——尾迹只读这些倍率，不认档位名。</summary>
public readonly record struct TrailStrength(float Bits, float LifeScale, float SizeScale, bool EdgePop)
{
    public const int MinNotch = 1;
    public const int MaxNotch = 5;
    public const int DefaultNotch = 3;

    /// <summary>把档位夹到 1..5。</summary>
    public static int Clamp(int notch) => Math.Clamp(notch, MinNotch, MaxNotch);

    /// <param name="notch">1..5</param>
    public static TrailStrength ForNotch(int notch) => Notches[Clamp(notch) - 1];

    /// <summary>当前设定的档位；未设时取默认档。</summary>
    public static int CurrentNotch => UserSettings.Instance?.TrailStrengthNotch ?? DefaultNotch;

    /// <summary>破片的份数：现金 5，其余 8。</summary>
    public static int PopBits(TrailKind kind) => kind == TrailKind.Cash ? 5 : 8;

    /// <summary>
    /// Indexed by notch − 1. Only notches 4 and 5 enable edge pops; notch 3, for example, doubles
    /// counts, stretches life about 1.78× and enlarges size by 10%.
    /// </summary>
    static readonly TrailStrength[] Notches =
    {
        new(1.0f, 1.00f, 1.0f, false),
        new(1.5f, 1.3333334f, 1.0f, false),
        new(2.0f, 1.7777779f, 1.1f, false),
        new(2.5f, 2.2222223f, 1.2f, true),
        new(3.0f, 2.6666667f, 1.3f, true),
    };
}
