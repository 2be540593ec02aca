using System.Globalization;
using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

/// <summary>Text for names, counts, sizes, dates and rates as the dialogs show them.</summary>
internal static class Formatters
{
    /// <summary>A name or message with its hidden and reordering characters made visible.</summary>
    internal static string SafeName(string? text) => DisplayNameEscaping.Escape(text ?? "");

    /// <summary>What the hidden characters of a name are; null when it has none.</summary>
    internal static string? DescribeHiddenNameCharacters(string name) =>
        DisplayNameEscaping.DescribeHiddenNameCharacters(name);

    /// <summary>A count with the word for one or for many, e.g. "1 file", "12 files".</summary>
    internal static string Plural(long count, string one, string many) =>
        count.ToString("N0", CultureInfo.CurrentCulture) + " " + (count == 1 ? one : many);

    /// <summary>
    /// A size with its unit: exact bytes below one KiB, otherwise one or two decimals of the
    /// largest unit that keeps the number at or above one.
    /// </summary>
    internal static string SizeWithUnit(long bytes)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        if (bytes < 0) return "unknown size";
        if (bytes < 1024) return bytes == 1 ? "1 byte" : bytes.ToString("N0", culture) + " bytes";
        ReadOnlySpan<string> units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        double scaled = bytes / 1024d;
        int unit = 0;
        while (scaled >= 1024d && unit < units.Length - 1) { scaled /= 1024d; unit++; }
        return scaled.ToString(scaled < 10 ? "0.##" : scaled < 100 ? "0.#" : "0", culture) + " " + units[unit];
    }

    /// <summary>A local date and time in the current culture, with seconds.</summary>
    internal static string Date(DateTime local) => local.ToString("G", CultureInfo.CurrentCulture);

    /// <summary>
    /// An entry's modification time in local time, no finer than the entry records it: a day
    /// precision shows the date only, a minute precision no seconds. Unknown times read so.
    /// </summary>
    internal static string Date(EntryData data, bool withSeconds)
    {
        if (data.ModifiedUtc is not { } utc) return "unknown";
        DateTime local = utc.ToLocalTime();
        TimeSpan precision = EntryTimes.PrecisionOf(data.Flags);
        if (precision >= TimeSpan.FromDays(1)) return local.ToString("d", CultureInfo.CurrentCulture);
        return local.ToString(withSeconds && precision == TimeSpan.Zero ? "G" : "g", CultureInfo.CurrentCulture);
    }

    /// <summary>Bytes per second over the elapsed time; null when nothing moved or no time passed.</summary>
    internal static string? AverageDataRate(long bytes, TimeSpan elapsed)
    {
        if (bytes <= 0 || elapsed <= TimeSpan.Zero) return null;
        double rate = bytes / elapsed.TotalSeconds;
        return SizeWithUnit((long)Math.Round(rate)) + "/s";
    }
}
