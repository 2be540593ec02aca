using System.Globalization;

namespace LanteZo.Themes;

/// <summary>
/// Colour arithmetic for themes: parsing token values, flattening translucent tokens, the WCAG
/// contrast ratio and the OKLab colour difference.
/// </summary>
internal static class ThemeColor
{
    /// <summary>
    /// Reads "#RRGGBB" or "#AARRGGBB" (the leading '#' optional) into its alpha and colour.
    /// Anything else throws <see cref="FormatException"/>.
    /// </summary>
    internal static (byte, Rgb) ParseArgb(string text)
    {
        var hex = text.Trim();
        if (hex.StartsWith('#'))
            hex = hex[1..];
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            throw new FormatException($"\"{text}\" is not #RRGGBB or #AARRGGBB.");
        var alpha = hex.Length == 8 ? (byte)(value >> 24) : (byte)0xFF;
        return (alpha, Rgb.FromPacked((int)(value & 0xFFFFFF)));
    }

    /// <summary>A token laid over <paramref name="under"/>: its alpha blends it into that colour.</summary>
    internal static Rgb Opaque(string token, Rgb under)
    {
        var (alpha, color) = ParseArgb(token);
        return alpha == 0xFF ? color : Mix(under, color, alpha / 255.0);
    }

    /// <summary>A token laid over the theme's window colour.</summary>
    internal static Rgb Flat(ThemeTokens tokens, string token) => Opaque(token, ParseArgb(tokens.Window).Item2);

    /// <summary>The colour <paramref name="share"/> of the way from <paramref name="from"/> to <paramref name="to"/>.</summary>
    internal static Rgb Mix(Rgb from, Rgb to, double share)
    {
        share = Math.Clamp(share, 0, 1);
        static byte Step(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);
        return new(Step(from.R, to.R, share), Step(from.G, to.G, share), Step(from.B, to.B, share));
    }

    /// <summary>The WCAG relative luminance, 0 for black to 1 for white.</summary>
    internal static double Luminance(Rgb color)
        => 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);

    /// <summary>The WCAG contrast ratio of two colours, 1 to 21, whichever is lighter.</summary>
    internal static double Contrast(Rgb a, Rgb b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>The perceptual distance of two colours: the Euclidean distance in OKLab (0 to about 1).</summary>
    internal static double DeltaE(Rgb a, Rgb b)
    {
        var (l1, a1, b1) = OkLab(a);
        var (l2, a2, b2) = OkLab(b);
        return Math.Sqrt((l1 - l2) * (l1 - l2) + (a1 - a2) * (a1 - a2) + (b1 - b2) * (b1 - b2));
    }

    /// <summary>Black or white, whichever reads better on <paramref name="background"/>.</summary>
    internal static Rgb OnColor(Rgb background)
    {
        Rgb black = new(0, 0, 0), white = new(255, 255, 255);
        return Contrast(black, background) >= Contrast(white, background) ? black : white;
    }

    /// <summary>
    /// Moves <paramref name="color"/> away from <paramref name="text"/> until the two are at least
    /// <paramref name="apart"/> apart, keeping <paramref name="contrast"/> against <paramref name="page"/>.
    /// The colour comes back unchanged when it already is; null when no step reaches both.
    /// </summary>
    internal static Rgb? Nudge(Rgb color, Rgb text, Rgb page, double apart, double contrast)
    {
        if (DeltaE(color, text) >= apart && Contrast(color, page) >= contrast)
            return color;
        // Steps first towards the pole that keeps contrast on the page, then the other way.
        var pageDark = Luminance(page) < 0.5;
        Rgb[] poles = pageDark ? [new(255, 255, 255), new(0, 0, 0)] : [new(0, 0, 0), new(255, 255, 255)];
        foreach (var pole in poles)
        {
            for (var step = 1; step <= 20; step++)
            {
                var candidate = Mix(color, pole, step / 20.0);
                if (DeltaE(candidate, text) >= apart && Contrast(candidate, page) >= contrast)
                    return candidate;
            }
        }
        return null;
    }

    private static double Linear(byte channel)
    {
        var c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    private static (double L, double A, double B) OkLab(Rgb color)
    {
        double r = Linear(color.R), g = Linear(color.G), b = Linear(color.B);
        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return (0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
            0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }
}
