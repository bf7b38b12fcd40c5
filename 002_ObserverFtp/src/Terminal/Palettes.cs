using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace ObserverFtp.Terminal;

/// <summary>
/// Xterm color palettes for the integrated terminal (16 ANSI colors) in a dark and a light variant.
/// </summary>
internal static class Palettes
{
    /// <summary>
    /// Packs 0xRRGGBB into an opaque color; the byte casts keep only the low eight bits of each
    /// shift, so 0xE06C75 gives R=0xE0, G=0x6C, B=0x75.
    /// </summary>
    private static Color C(uint rgb)
        => Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Sixteen entries in ANSI order: indexes 0-7 normal colors, 8-15 their bright variants.
    /// </summary>
    public static readonly Color[] Dark =
    {
        C(0x282C34), C(0xE06C75), C(0x98C379), C(0xE5C07B),
        C(0x61AFEF), C(0xC678DD), C(0x56B6C2), C(0xDCDFE4),
        C(0x5A6374), C(0xEF8A92), C(0xAED69A), C(0xF0D29B),
        C(0x8CC6F5), C(0xD79BE6), C(0x7CCAD3), C(0xF5F7FA),
    };

    public static readonly Color[] Light =
    {
        C(0x383A42), C(0xE45649), C(0x50A14F), C(0xC18401),
        C(0x0184BC), C(0xA626A4), C(0x0997B3), C(0xA0A1A7),
        C(0x4F525D), C(0xCA1243), C(0x3E8E3D), C(0x986801),
        C(0x2F5DD9), C(0x8A1D8A), C(0x07798F), C(0x6B6E78),
    };
}
