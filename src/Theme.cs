using System.Windows.Media;

namespace Orate;

/// <summary>
/// Orate's design language: Cormorant Garamond for brand and headings,
/// Manrope for everything else, one cobalt accent, a sidebar of tinted white.
/// Fonts resolve from the bundled Assets/Fonts.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Takes 0xRRGGBB; for 0x2A55C9 that is red 0x2A, green 0x55, blue 0xC9, always fully opaque.
    /// </summary>
    private static Color Hex(uint hex) => Color.FromRgb(
        (byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF));

    public static readonly Color Cobalt = Hex(0x2A55C9);
    public static readonly Color Ink = Hex(0x13254F);
    public static readonly Color InkSoft = Hex(0x3E4F78);
    public static readonly Color Muted = Hex(0x5D6E94);
    public static readonly Color Faint = Hex(0x8592AE);
    public static readonly Color NavText = Hex(0x46557A);
    public static readonly Color Warning = Hex(0xB4532A);
    public static readonly Color Danger = Hex(0xC2362F);
    public static readonly Color DangerWash = Hex(0xFDF0EF);
    public static readonly Color DangerRing = Hex(0xF2CFCC);

    public static readonly Color Page = Colors.White;
    public static readonly Color Sidebar = Hex(0xFAFBFD);
    public static readonly Color Selection = Hex(0xEAF0FC);
    public static readonly Color Hover = Hex(0xF2F5FB);
    public static readonly Color Hairline = Hex(0xEDF0F6);
    public static readonly Color RowLine = Hex(0xF1F3F8);
    public static readonly Color Track = Hex(0xE6EBF5);
    public static readonly Color Ring = Hex(0xD9E2F5);

    /// <summary>Frozen brush over a color.</summary>
    public static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes can be shared across threads and can't be changed afterwards by whoever
        // uses them.
        brush.Freeze();
        return brush;
    }

    // "#Family" is the WPF way to address a face in a font directory file.
    private static readonly Uri FontsUri = new("pack://application:,,,/Assets/Fonts/");
    public static readonly FontFamily Serif = new(FontsUri, "./#Cormorant Garamond");
    public static readonly FontFamily Sans = new(FontsUri, "./#Manrope");
}
