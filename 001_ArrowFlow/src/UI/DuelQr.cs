using Godot;
using Net.Codecrete.QrCodeGenerator;
using ArrowFlow.Core;

namespace ArrowFlow.UI;

/// <summary>Renders the duel link as a QR code texture.</summary>
internal sealed class DuelQr
{
    internal const int QuietZone = 4;
    internal static bool FailForTest;

    /// <summary>Background colour of the code, the same in every theme mode.</summary>
    internal static readonly Color Paper = RouteStyleLight.PanelCream;

    /// <summary>Fallback module colour when the theme's dark text lacks 7:1 contrast on paper.</summary>
    private static readonly Color NearBlack = new("#1A1612");

    /// <summary>Module colour: the theme's dark text if it meets 7:1 on paper, else near-black.</summary>
    internal static Color Ink =>
        RoyalPalette.Contrast(RouteStyle.TextDark, Paper) >= 7.0f ? RouteStyle.TextDark : NearBlack;

    /// <summary>
    /// Upper-cased, so the link must still resolve in upper case.
    /// </summary>
    internal static string Payload(string code) =>
        StoreLinks.DuelLink(code).ToUpperInvariant();

    internal static QrCode Encode(string code) =>
        QrCode.EncodeText(Payload(code), QrCode.Ecc.Medium);

    private string? _code;
    private bool _dark;
    private Texture2D? _texture;
    internal int BuildCount { get; private set; }

    /// <summary>null signals a failed build.</summary>
    internal Texture2D? Texture(string code)
    {
        var dark = RouteStyle.IsDark;
        // Caches one texture for the last code and theme; BuildCount > 0 keeps the first call from
        // matching the null defaults, and a failed build is also cached, so the same code and
        // theme return null again without a retry.
        if (BuildCount > 0 && code == _code && dark == _dark) return _texture;
        _code = code;
        _dark = dark;
        // Cleared before building so an exception leaves null rather than the previous code's
        // texture.
        _texture = null;
        BuildCount++;
        try
        {
            if (FailForTest) throw new System.InvalidOperationException("forced for test");
            var qr = Encode(code);
            // One pixel per module and no quiet-zone border; a size-25 code gives a 25x25 image.
            var image = Image.CreateEmpty(qr.Size, qr.Size, false, Image.Format.Rgba8);
            image.Fill(Paper);
            var ink = Ink;
            for (var y = 0; y < qr.Size; y++)
            for (var x = 0; x < qr.Size; x++)
                if (qr.GetModule(x, y)) image.SetPixel(x, y, ink);
            _texture = ImageTexture.CreateFromImage(image);
        }
        catch (System.Exception e)
        {
            GD.PushWarning($"Duel QR skipped: {e.Message}");
        }
        return _texture;
    }
}
