/*
 * Estimates how many files and bytes a selection of files and folders would pack, and compares
 * that with free space at the destination. Measure visits the items in order, and a local Count
 * helper updates the totals and the largest-file record. A folder walk that reaches the entry or
 * time budget ends the whole measurement and marks the result partial. A fixed margin is then
 * added to the byte total, and the summary sentence states that figure beside the destination's
 * available space.
 */
using System.Diagnostics;

namespace LanteZo.App.Services;

internal sealed record PackEstimateResult(long Files, long Bytes, long LargestFile, string LargestFileName, bool Partial, string Text);

internal static class PackEstimate
{
    internal const long MaximumEntries = 1_000_000;
    internal static readonly TimeSpan MaximumTime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// This 64 MiB is added to the measured bytes when the summary states how much free space
    /// saving needs.
    /// </summary>
    private const long Margin = 64L * 1024 * 1024;

    // Counts and measures each file once; never reads contents. Skips reparse points and stops at a
    // fixed entry or time budget. Nothing is written by this operation.
    internal static PackEstimateResult Measure(IReadOnlyList<(string Path, bool IsDirectory)> items, string destination, CancellationToken ct)
    {
        var files = 0L;
        var bytes = 0L;
        var largest = 0L;
        var largestName = "";
        var partial = false;
        var stopwatch = Stopwatch.StartNew();
        void Count(FileInfo file, string name)
        {
            files++;
            // The total saturates at long.MaxValue instead of overflowing; a total of MaxValue -
            // 10 plus a 20-byte file stays at MaxValue.
            bytes = file.Length > long.MaxValue - bytes ? long.MaxValue : bytes + file.Length;
            // The first file is always recorded, so a zero-length first file still gives a largest
            // name. Later files replace it only when strictly larger, so the earlier file wins a
            // tie.
            if (files == 1 || file.Length > largest)
            {
                largest = file.Length;
                largestName = name;
            }
        }
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var (path, isDirectory) in items)
        {
            if (!isDirectory)
            {
                ct.ThrowIfCancellationRequested();
                var file = new FileInfo(path);
                if (file.Exists)
                {
                    Count(file, file.Name);
                }
                continue;
            }
            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
            {
                ct.ThrowIfCancellationRequested();
                // Files inside a folder are named relative to the selected folder, such as
                // sub/a.txt, while a directly selected file uses just its name.
                Count(file, Path.GetRelativePath(path, file.FullName));
                // The check runs after counting, so the file that reaches the limit is included.
                // Directly selected files are never checked against the budget.
                if (files >= MaximumEntries || stopwatch.Elapsed > MaximumTime)
                {
                    partial = true;
                    break;
                }
            }
            if (partial)
            {
                // A partial walk ends the loop over all remaining items, not just the current
                // folder.
                break;
            }
        }
        var text = (partial ? "At least " : "") + (files == 1 ? "1 file" : $"{files:N0} files") + $" ({Formatters.SizeWithUnit(bytes)}) to pack.";
        // This saturates in the same way as the byte total; 100 MiB measured gives about 164 MiB
        // required.
        var required = bytes > long.MaxValue - Margin ? long.MaxValue : bytes + Margin;
        var free = Core.FileSystem.FileSystemCapacity.Query(destination);
        // When the capacity query returns null, the message still gives the required size but
        // makes no comparison.
        text += free is null
            ? $" Saving needs up to about {Formatters.SizeWithUnit(required)} of free space; the free space there could not be checked."
            : $" Saving needs up to about {Formatters.SizeWithUnit(required)} of free space; {Formatters.SizeWithUnit(free.AvailableBytes)} is available" + (free.AvailableBytes < required ? ", which may not be enough." : ".");
        return new PackEstimateResult(files, bytes, largest, largestName, partial, text);
    }
}
