using LanteZo.Core.FileSystem;

namespace LanteZo.Terminal;

/// <summary>
/// The facts a local browse rests on: what kind of entry a path is, the
/// ancestors of a path, and a stamp that shows whether a directory changed.
/// </summary>
internal static class TerminalLocalFacts
{
    /// <summary>
    /// Every path comparison a browse makes uses the host's own rules: Windows
    /// filesystems are case-insensitive, so Windows compares with
    /// OrdinalIgnoreCase; any other host compares ordinally.
    /// </summary>
    internal static StringComparer PathComparer
        => OperatingSystem.IsWindows()
               ? StringComparer.OrdinalIgnoreCase
               : StringComparer.Ordinal;

    /// <summary>
    /// The path from the root down, every ancestor named once.
    /// </summary>
    internal static IReadOnlyList<string> AncestorsFromRoot(string full)
    {
        List<string> read = new();
        // GetDirectoryName returns null past the root, which ends the loop: "/a/b" collects
        // "/a/b", then "/a", then "/".
        for (var step = full; step != null; step = Path.GetDirectoryName(step))
        {
            read.Add(step);
        }
        // Entries are collected leaf first and reversed to root first: "/", "/a", "/a/b".
        read.Reverse();
        return read;
    }

    internal static bool IsOrdinaryDirectory(string path)
    {
        // A reparse point, such as a junction or a directory symlink, is not ordinary, and
        // unreadable attributes give false.
        if (OperatingSystem.IsWindows())
        {
            FileAttributes? attributes = Attributes(path);
            return attributes is { } set &&
                   (set & FileAttributes.Directory) != 0 &&
                   (set & FileAttributes.ReparsePoint) == 0;
        }

        // No portable directory attribute: lstat, which does not follow a link.
        UnixStat? link = UnixFiles.Stat(path, followLinks: false);
        return link is { IsDirectory: true, IsLink: false };
    }

    internal static bool IsOrdinaryFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // Anything that is not a directory, a device or a reparse point counts as a file.
            FileAttributes? attributes = Attributes(path);
            return attributes is { } set &&
                   (set & (FileAttributes.Directory | FileAttributes.Device |
                           FileAttributes.ReparsePoint)) == 0;
        }

        // The lstat result must be a regular file and not a link, so a symlink to a file is not
        // ordinary.
        UnixStat? link = UnixFiles.Stat(path, followLinks: false);
        return link is { IsRegular: true, IsLink: false };
    }

    /// <summary>
    /// A stamp to compare for a directory change. On Windows it is the
    /// directory's attributes with its creation and last-write times; on Unix
    /// it is the directory's lstat.
    /// </summary>
    internal static DeviceChangeStamp ChangeStamp(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // This is lstat, so a linked directory is stamped by the link itself and not by its
            // target.
            return new("unix-lstat", UnixFiles.Stat(path, followLinks: false));
        }

        try
        {
            DirectoryInfo info = new(path);
            // The tuple compares field by field, so two stamps are equal when the attributes and
            // both times match. A missing directory gives null.
            return new("windows-directory", info.Exists
                       ? (object)((info.Attributes, info.CreationTimeUtc, info.LastWriteTimeUtc))
                       : null);
        }
        catch (Exception caught) when (caught is IOException or
                                           UnauthorizedAccessException or ArgumentException)
        {
            return new("windows-directory", null);
        }
    }

    /// <summary>
    /// This returns null rather than throwing, so a missing or unreadable path counts as neither an
    /// ordinary file nor an ordinary directory.
    /// </summary>
    private static FileAttributes? Attributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (Exception caught) when (caught is IOException or
                                           UnauthorizedAccessException or
                                           ArgumentException or
                                           NotSupportedException)
        {
            return null;
        }
    }

}
