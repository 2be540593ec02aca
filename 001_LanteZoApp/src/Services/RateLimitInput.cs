using System.Globalization;

namespace LanteZo.App.Services;

static class RateLimitInput
{
    // Bound the operator-defined ceiling to the smallest integer byte ceiling;
    // decimal→long conversion is otherwise backend-dependent for extreme but
    // accepted binary64 inputs. The threshold lies just below 2^63/1048576.
    private static readonly decimal BytesPerMb = 1048576m;

    /// <summary>
    /// Twenty fractional places hold every exact value, since one byte is 2^-20 MB =
    /// 0.00000095367431640625; e.g. 1572864 B/s shows as "1.5".
    /// </summary>
    internal static string Format(long bytesPerSecond) =>
        bytesPerSecond <= 0 ? "0"
        // Normalized: 1 MB/s = 1048576 B/s exactly. Keep whole numbers as
        // "1"; binary odd units still expand to every exact output decimal.
        : ((decimal)bytesPerSecond / BytesPerMb).ToString("0.####################", CultureInfo.CurrentCulture);

    /// <summary>
    /// 0 is unlimited; else the decimal field below is MB/s (2^20 bytes/s).
    /// Round-trip output and every normalized power-of-two fraction convert
    /// exactly; ordinary values use deterministic truncation to whole B/s.
    /// </summary>
    internal static bool TryParse(string? text, out long bytesPerSecond, out string? error)
    {
        bytesPerSecond = 0;
        error = null;
        const decimal UnsignedMaxDecimal = 8_796_093_022_207.999999046325684m; // just below 2^63/2^20
        // The text is rejected only if both cultures fail to parse it. E.g. "1.5" fails in a
        // comma-decimal culture, then parses invariantly. The upper bound keeps the truncated
        // product within long.
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var megabytes) &&
            !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out megabytes) ||
            megabytes < 0 || megabytes >= UnsignedMaxDecimal)
        {
            error = "Speed limit: enter a finite, nonnegative number of MB/s.";
            return false;
        }

        decimal scaled = megabytes * BytesPerMb;
        // Stops a tiny positive rate from truncating to 0, which means unlimited; e.g. 0.0000005
        // MB is 0.524288 B/s.
        if (megabytes > 0 && scaled < 1)
        {
            error = "Speed limit: enter 0 for unlimited, or at least 1 byte per second.";
            return false;
        }
        // Truncate served byte rate per whole second rather than accepting fractional B/s.
        bytesPerSecond = (long)scaled;
        return true;
    }
}
