namespace ArrowFlow.Core;

/// <summary>一条穿出尾迹的合数值设计——颜色、量、寿命一起定，换一套就整体换一种笔触。</summary>
public sealed record ExitTrailStyle(
    TrailKind Kind,
    int Pool,
    int Emits,
    float EmitEveryCells,
    float FadeSec,
    uint DarkRgb,
    uint LightRgb,
    uint DarkAccent,
    uint LightAccent)
{
    /// <summary>气泡：水珠左右分流，落点弹开水花。</summary>
    public static readonly ExitTrailStyle Droplet = new(TrailKind.Droplet, 14, 8, 0.5f, 0.38f,
        0x7FD3FF, 0x2E97D4, 0xFFFFFF, 0xFFFFFF);

    /// <summary>香槟：气泡上浮，间或一闪高光。</summary>
    public static readonly ExitTrailStyle Champagne = new(TrailKind.Champagne, 14, 9, 0.4f, 0.40f,
        0xF3D27A, 0xC08F1F, 0xFFF1C2, 0xE0A21B);

    /// <summary>火焰：火星上飘，每三颗里抽出一颗火花。</summary>
    public static readonly ExitTrailStyle Ember = new(TrailKind.Ember, 14, 9, 0.4f, 0.42f,
        0xFF8E3C, 0xE4571A, 0xC97B4A, 0xB5622E);

    /// <summary>烟花：火星拖尾，落点炸开，再补一朵小的。</summary>
    public static readonly ExitTrailStyle Fireworks = new(TrailKind.Fireworks, 10, 6, 0.5f, 0.44f,
        0xFF6F91, 0xD6385C, 0xFFE08A, 0xC98F12);

    /// <summary>金币：左右抛起后下落。</summary>
    public static readonly ExitTrailStyle Coins = new(TrailKind.Coins, 12, 8, 0.45f, 0.44f,
        0xF2B632, 0xB97A0C, 0xFFF1B8, 0xFFE38A);

    /// <summary>现金：纸钞逆飞行方向飘落。</summary>
    public static readonly ExitTrailStyle Cash = new(TrailKind.Cash, 10, 6, 0.6f, 0.44f,
        0x86D596, 0x3E9A4E, 0x2E6B39, 0x1C4A26);

    /// <summary>彗星：火焰尾拖在身后，间或向两侧抽出火花。</summary>
    public static readonly ExitTrailStyle Comet = new(TrailKind.Comet, 14, 10, 0.35f, 0.32f,
        0x4C8DFF, 0x2A5FD8, 0xE2F1FF, 0xA9D1FF);

    /// <summary>像素：大小两种方块逆飞行方向散落，光度分段衰减。</summary>
    public static readonly ExitTrailStyle Pixel = new(TrailKind.Pixel, 12, 8, 0.45f, 0.42f,
        0xB093FF, 0x6A4CC4, 0x6FE0A0, 0x2E9E5B);

    /// <summary>彩屑：纸片向两侧抛起后下落。</summary>
    public static readonly ExitTrailStyle Confetti = new(TrailKind.Confetti, 12, 8, 0.45f, 0.44f,
        0xFF8FB1, 0xE0567F, 0x7CC8FF, 0x2E8FD4);

    /// <summary>泡泡：肥皂泡晃着缓缓上浮。</summary>
    public static readonly ExitTrailStyle Bubbles = new(TrailKind.Bubbles, 8, 6, 0.5f, 0.44f,
        0x8FEFE0, 0x23A08F, 0xF7B8E8, 0xC266B0);

    /// <summary>花瓣：花瓣晃着飘落。</summary>
    public static readonly ExitTrailStyle Petals = new(TrailKind.Petals, 10, 7, 0.5f, 0.44f,
        0xF7A1BA, 0xD9577A, 0xFFD6E2, 0xF4A3BC);

    /// <summary>雪花：雪片晃着缓缓飘落。</summary>
    public static readonly ExitTrailStyle Frost = new(TrailKind.Frost, 10, 7, 0.5f, 0.44f,
        0xE6F5FF, 0x5E9CCB, 0xFFFFFF, 0xA9D8F5);

    /// <summary>皇冠：火星与高光交替；落点接连两圈光芒炸开。</summary>
    public static readonly ExitTrailStyle Crown = new(TrailKind.Crown, 12, 6, 0.5f, 0.46f,
        0xFFC94A, 0xD9930E, 0xFFF3C4, 0xF2B632);
}
