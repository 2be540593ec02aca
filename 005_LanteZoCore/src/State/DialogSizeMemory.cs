using System.Diagnostics.CodeAnalysis;

using System.Linq;

namespace LanteZo.Core.State;

/// <summary>
/// Bounded memory of windows dragged and left at a user-made size. Every key is
/// client-chosen and every value is clamped, so the cost is a few hundred bytes.
/// </summary>
public static class DialogSizeMemory
{
    /// <summary>How many distinct windows are remembered; the most recently used survive.</summary>
    public const int MaxEntries = 64;
    public const int MaxKeyLength = 64;
    /// <summary>Clamp for every remembered extent, so externally edited settings cannot
    /// reopen an enormous tool window larger than any screen.</summary>
    public const double MaxExtent = 8192;

    public static bool IsValidKey([NotNullWhen(true)] string? key) =>
        key is not null && key.Length is > 0 and <= MaxKeyLength && key.All(c => c > 32 && c <= 126);

    /// <summary>Remembered (width, height), already valid: finite, inside the screen clamp,
    /// from a well-formed key.</summary>
    public static (double Width, double Height)? Find(AppSettings settings, string key)
    {
        DialogSizeSetting? entry = settings.DialogSizes?.FirstOrDefault(entry => Usable(entry) && entry.Key == key);
        return entry is not null ? (entry.Width, entry.Height) : null;
    }

    /// <summary>Move (or insert) the entry to most recent, cap the bank, and return whether
    /// anything changed so the caller can skip a disk write. Invalid input changes nothing.</summary>
    public static bool Remember(AppSettings settings, string key, double width, double height)
    {
        // Limits are checked before rounding, so 0.9 is rejected even though it would round to 1.
        if (!IsValidKey(key) || !double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1)
            return false;
        // Halves round to even, so 100.5 becomes 100; 10000 is clamped to 8192.
        width = Math.Min(Math.Round(width), MaxExtent);
        height = Math.Min(Math.Round(height), MaxExtent);
        // Compared after rounding, so a drag that rounds to the stored size is not a change.
        if (Find(settings, key) is (var oldWidth, var oldHeight) && oldWidth == width && oldHeight == height)
            return false;
        List<DialogSizeSetting> entries = Kept(settings.DialogSizes, key);
        entries.Insert(0, new DialogSizeSetting { Key = key, Width = width, Height = height });
        // The insert can reach 65 entries; trimming drops the least recently used.
        if (entries.Count > MaxEntries) entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
        settings.DialogSizes = entries;
        return true;
    }

    /// <summary>Remove a key, coalescing an emptied bank back to no property on disk.</summary>
    public static bool Forget(AppSettings settings, string key)
    {
        // Unusable entries also match, so forgetting one also cleans the rest of the list.
        if (settings.DialogSizes?.Any(entry => entry?.Key == key) != true) return false;
        List<DialogSizeSetting> entries = Kept(settings.DialogSizes, key);
        settings.DialogSizes = entries.Count == 0 ? null : entries;
        return true;
    }

    /// <summary>The persisted-load half of the cap and of the screen clamp, so external
    /// JSON edits are bounded like in-app remembering.</summary>
    public static void Normalize(AppSettings settings)
    {
        if (settings.DialogSizes is null) return;
        List<DialogSizeSetting> entries = Kept(settings.DialogSizes, null);
        settings.DialogSizes = entries.Count == 0 ? null : entries;
    }

    /// <summary>Usable entries only (well-formed, finite, inside the screen clamp, no
    /// duplicate keys — the first wins — capped at the bank size), optionally without one key.</summary>
    private static List<DialogSizeSetting> Kept(List<DialogSizeSetting>? entries, string? except)
    {
        List<DialogSizeSetting> kept = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (DialogSizeSetting? entry in entries ?? [])
            if (kept.Count < MaxEntries && Usable(entry) && entry.Key != except && seen.Add(entry.Key))
                kept.Add(entry);
        return kept;
    }

    /// <summary>
    /// NaN fails both range tests and infinity exceeds MaxExtent, so no separate finite check is
    /// needed; fractional extents pass unrounded.
    /// </summary>
    private static bool Usable([NotNullWhen(true)] DialogSizeSetting? entry) => entry is not null
        && IsValidKey(entry.Key)
        && entry.Width is >= 1 and <= MaxExtent && entry.Height is >= 1 and <= MaxExtent;
}
