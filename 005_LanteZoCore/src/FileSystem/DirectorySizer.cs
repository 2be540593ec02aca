/*
 * Walks a directory tree with an explicit stack, enumerating only the immediate children of each
 * popped directory and totalling file bytes, file count and directory count. Entries marked as
 * reparse points are counted but never sized or descended into. If reading a directory fails with
 * an access or I/O error, the Inaccessible count goes up and the walk moves on. Cancellation
 * throws out of the walk, and progress is reported at a throttled rate, with one final report
 * carrying Complete set to true.
 */
namespace LanteZo.Core.FileSystem;

public readonly record struct SizeProgress(
    long Bytes, long Files, long Directories, int Inaccessible, bool Complete);

/// Counts from immediate children without crossing links or special directories.
/// Directories that cannot be read are counted as inaccessible.
public static class DirectorySizer
{
    /// <summary>
    /// IgnoreInaccessible is false so read errors reach the catch below, and AttributesToSkip None
    /// keeps hidden and system entries that the default options would skip.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = false, IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Convenience overload that discards the folder-entry byte total.
    /// </summary>
    public static SizeProgress Compute(
        string root, Action<SizeProgress>? progress, CancellationToken ct,
        TimeSpan? reportEvery = null) => Compute(root, progress, ct, out _, reportEvery);

    /// <summary>
    /// As <see cref="Compute(string, Action{SizeProgress}?, CancellationToken, TimeSpan?)"/>, and
    /// also sums the folders' own entry sizes (the root's included) into
    /// <paramref name="folderBytes"/>; on Unix that is each directory's st_size, on Windows zero.
    /// </summary>
    public static SizeProgress Compute(
        string root, Action<SizeProgress>? progress, CancellationToken ct, out long folderBytes,
        TimeSpan? reportEvery = null)
    {
        long bytes = 0, files = 0, dirs = 0;
        folderBytes = 0;
        int inaccessible = 0;
        var interval = reportEvery ?? TimeSpan.FromMilliseconds(250);
        // Only the time since the last report is tracked, so a walk that finishes within one
        // interval sends just the final report.
        var last = DateTime.UtcNow;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            try
            {
                PathUtil.RefuseAmbiguousUnixName(dir);
                // The lstat of each popped directory, the root included, adds its own entry size.
                // A link found here is not a directory and adds nothing.
                if (!OperatingSystem.IsWindows() && UnixFiles.Stat(dir, followLinks: false) is { IsDirectory: true } folder)
                    folderBytes += folder.Size;
                foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", Options))
                {
                    ct.ThrowIfCancellationRequested();
                    // Any caught exception inside this loop abandons the rest of this directory's
                    // entries, but counts already added are kept.
                    PathUtil.RefuseAmbiguousUnixName(entry.Name);
                    var link = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
                    if (entry is DirectoryInfo)
                    {
                        dirs++;
                        // A linked directory counts toward dirs but is not pushed, so link cycles
                        // cannot cause endless descent.
                        if (!link) stack.Push(entry.FullName);
                    }
                    else
                    {
                        files++;
                        // A linked file counts toward files, but its length is not added to bytes.
                        if (!link) bytes += ((FileInfo)entry).Length;
                    }
                    if (progress is not null && DateTime.UtcNow - last > interval)
                    { last = DateTime.UtcNow; progress(new SizeProgress(bytes, files, dirs, inaccessible, false)); }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            { inaccessible++; }
        }
        // Complete is true even when some directories were inaccessible; callers must read
        // Inaccessible to detect a partial total.
        var result = new SizeProgress(bytes, files, dirs, inaccessible, true);
        progress?.Invoke(result);
        return result;
    }
}
