/*
 * Formats byte counts compactly: grouped exact digits below one million, otherwise 1024-scaled
 * units.
 */
using System.Globalization;

namespace LanteZo.Core.Resources;

public static class SizeText
{
    public static string Compact(long bytes) => Compact(bytes, CultureInfo.CurrentCulture);

    internal static string Compact(long bytes, CultureInfo culture)
    {
        if (bytes < 0) return string.Empty;
        if (bytes < 1_000_000) return bytes.ToString("N0", culture);

        ReadOnlySpan<string> units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        var scaled = bytes / 1024d;
        var unit = 0;
        // Example: 5,000,000 bytes gives 4882.8 KB, which is at least 1000, so it divides again to
        // 4.77 MB.
        while (scaled >= 1000d && unit < units.Length - 1) { scaled /= 1024d; unit++; }
        return scaled.ToString(scaled < 10 ? "0.0#" : scaled < 100 ? "0.0" : "0", culture) + " " + units[unit];
    }
}
