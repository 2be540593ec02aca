/*
 * Reports which kind of file system holds a folder on disk and whether it is on the network, and
 * answers name lookups in that folder by asking the file system directly. Describe maps the
 * drive's format name to a FolderClass. OpenLookups checks that the folder still exists and
 * returns a Session that holds only the folder path, so the Session keeps no open handle and its
 * Dispose has nothing to release.
 */
using LanteZo.Core.Compare;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Name facts of a folder on disk: its file system, and what a name resolves to there. A lookup asks the
/// file system itself, so a name that differs only in case resolves as the folder's own rules say.
/// </summary>
internal sealed class LocalFolderNameFacts : IFolderNameFacts
{
    internal static LocalFolderNameFacts Instance { get; } = new();

    public FolderFacts Describe(Location folder, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string? format = null;
        // The format comes from the drive at the root of the full path. If reading it fails,
        // format stays null, so the kind is Unknown and TypeName is null.
        try { format = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder.Path)) ?? folder.Path).DriveFormat; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Matching uses the lowercased name, so "NTFS" and "ntfs" both give Windows, and any
        // unlisted or missing name gives Unknown.
        var kind = format?.ToLowerInvariant() switch
        {
            "ntfs" or "refs" => FolderClass.Windows,
            "ext2" or "ext3" or "ext4" or "ext2/ext3" => FolderClass.Ext,
            "btrfs" => FolderClass.Btrfs,
            "xfs" => FolderClass.Xfs,
            "tmpfs" => FolderClass.Tmpfs,
            "f2fs" => FolderClass.F2fs,
            "apfs" => FolderClass.Apfs,
            "hfs" or "hfs+" => FolderClass.Hfs,
            "fat" or "fat32" or "vfat" or "msdos" => FolderClass.Fat,
            "exfat" => FolderClass.ExFat,
            _ => FolderClass.Unknown,
        };
        return new FolderFacts(kind)
        {
            TypeName = format,
            Network = PathUtil.IsOnNetwork(folder.Path),
        };
    }

    public INameLookupSession OpenLookups(Location folder, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A folder that vanished fails here, before any lookup session exists.
        if (!Directory.Exists(folder.Path)) throw new DirectoryNotFoundException("The folder is no longer there.");
        return new Session(folder.Path);
    }

    public string? RefuseName(string name) => PathUtil.ValidateNewName(name);

    private sealed class Session(string folder) : INameLookupSession
    {
        public NameLookup Lookup(string name, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Only a single path component is accepted. An empty name, a slash, a NUL, or a
            // backslash on Windows would make Path.Join reach somewhere other than a direct child.
            if (name.Length == 0 || name.Contains('/') || name.Contains('\0') || (OperatingSystem.IsWindows() && name.Contains('\\')))
                return NameLookup.Failure("it is not a single name");
            try
            {
                // A FileInfo is tried first. A dangling link has Exists false but a LinkTarget, so
                // it still counts as found and is not retried as a folder.
                FileSystemInfo info = new FileInfo(Path.Join(folder, name));
                if (!info.Exists && info.LinkTarget is null)
                {
                    // FileInfo.Exists is false for a directory, so the same name is tried again as
                    // a folder before it is reported as not found.
                    info = new DirectoryInfo(Path.Join(folder, name));
                    if (!info.Exists && info.LinkTarget is null) return NameLookup.NotFound;
                }
                // Size is -1 for a folder or for anything that is not a FileInfo. Otherwise it is
                // the file's length, and the time is the UTC last write.
                bool directory = (info.Attributes & FileAttributes.Directory) != 0;
                return new NameLookup(NameLookupOutcome.Found)
                {
                    IsDirectory = directory,
                    IsLink = info.LinkTarget is not null,
                    Size = directory || info is not FileInfo file ? -1 : file.Length,
                    ModifiedTicks = info.LastWriteTimeUtc.Ticks,
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors become a failed lookup, carrying the described error
                // without its final period; other exceptions propagate.
                return NameLookup.Failure(ErrorText.WithoutFinalPeriod(ErrorText.Describe(ex)));
            }
        }

        public void Dispose()
        {
        }
    }
}
