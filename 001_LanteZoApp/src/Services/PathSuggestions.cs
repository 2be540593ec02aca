/*
 * Suggests existing subdirectories that complete a typed absolute path. For splits the text into a
 * parent folder and a name prefix, then scans the parent's subdirectories. It keeps the names that
 * start with the prefix, ignoring case, and returns at most Max full paths in sorted order.
 * Invalid, relative, missing or unreadable input gives an empty list instead of an error.
 */
namespace LanteZo.App.Services;

internal static class PathSuggestions
{
    internal const int Max = 12;
    /// <summary>
    /// This caps how many subdirectories are examined per call, whether they match or not, which
    /// bounds the work in very large folders.
    /// </summary>
    private const int MaxScanned = 20_000;

    // Directory only. A hidden child remains absent until the user's preference asks for it.
    internal static IReadOnlyList<string> For(string? typed, bool includeHidden, CancellationToken ct)
    {
        var value = (typed ?? string.Empty).Trim();
        if (value.Length == 0 || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return Array.Empty<string>();
        }
        // A bare drive such as C: is not fully qualified, so a separator is appended and the
        // drive's root is listed.
        if (OperatingSystem.IsWindows() && value.Length == 2 && value[1] == ':')
        {
            value += Path.DirectorySeparatorChar;
        }
        if (!Path.IsPathFullyQualified(value))
        {
            return Array.Empty<string>();
        }
        var last = value[^1];
        var endsWithSeparator = last == Path.DirectorySeparatorChar || last == Path.AltDirectorySeparatorChar;
        // /home/us gives parent /home and prefix us, while /home/ lists everything in /home with
        // an empty prefix.
        var parent = endsWithSeparator ? value : Path.GetDirectoryName(value);
        var prefix = endsWithSeparator ? string.Empty : Path.GetFileName(value);
        if (parent is null)
        {
            return Array.Empty<string>();
        }
        try
        {
            if (!Directory.Exists(parent))
            {
                return Array.Empty<string>();
            }
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = includeHidden ? default(FileAttributes) : FileAttributes.Hidden | FileAttributes.System
            };
            var matches = new List<string>();
            var scanned = 0;
            foreach (var directory in Directory.EnumerateDirectories(parent, "*", options))
            {
                ct.ThrowIfCancellationRequested();
                if (++scanned > MaxScanned)
                {
                    break;
                }
                var name = Path.GetFileName(directory);
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(name);
                }
            }
            // Sorting happens before the cut to Max, so the first twelve names alphabetically are
            // kept, not the first twelve found.
            matches.Sort(StringComparer.OrdinalIgnoreCase);
            return matches.Take(Max).Select(name => Path.Join(parent, name)).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            // Cancellation is not in this filter, so an OperationCanceledException raised by the
            // token reaches the caller.
            return Array.Empty<string>();
        }
    }
}
