using LanteZo.Core.Resources;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// Proof of one source item as reviewed: its metadata, identity, final path and, on Linux, its
/// mount id. Two reviews are equal when all of these are.
/// </summary>
public sealed record SourcePathReview(string Path, FileSystemItemInfo Info, string? Identity, string? FinalPath, ulong? MountId)
{
    /// <summary>
    /// Reads the item twice and answers null when it is missing; a change between the two reads
    /// throws. The caller's check runs before each read.
    /// </summary>
    public static SourcePathReview? Capture(string path, IFileSystemOperations files, Action? check = null)
    {
        check?.Invoke();
        var info = files.TryGetInfo(path);
        if (info is null) return null;
        // A link is reviewed as itself, by its own stat identity; only an ordinary item has a held
        // identity and final path.
        var identity = info.IsLink ? DirectoryIdentity(path, info) : files.GetFileIdentity(path) ?? DirectoryIdentity(path, info);
        var finalPath = info.IsLink ? null : files.GetFinalPath(path);
        var mount = OperatingSystem.IsLinux() ? UnixFiles.LinuxMountId(path) : null;
        check?.Invoke();
        var again = files.TryGetInfo(path);
        if (again is null) return null;
        var againIdentity = again.IsLink ? DirectoryIdentity(path, again) : files.GetFileIdentity(path) ?? DirectoryIdentity(path, again);
        if (again != info || againIdentity != identity
            || (OperatingSystem.IsLinux() && UnixFiles.LinuxMountId(path) != mount))
            throw new IOException("The source changed while it was reviewed.");
        return new SourcePathReview(path, info, identity, finalPath, mount);
    }

    /// <summary>
    /// Whether the path still leads to the reviewed item: a fresh review equals this one. A path
    /// that is gone or changes while it is read does not match.
    /// </summary>
    public bool Matches(string path, IFileSystemOperations files, Action? check = null)
    {
        try
        {
            return Capture(path, files, check) is { } now && now.Identity == Identity && now.MountId == MountId
                && now.FinalPath == FinalPath && now.Info with { Path = Info.Path } == Info;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Whether a listed item still has the kind, size and modification time it was listed with.
    /// A listing without a size (-1) or a time (0) is not compared on that fact.
    /// </summary>
    public static bool MatchesSelectionMetadata(ItemRef item, IFileSystemOperations files)
    {
        if (item.FileSystemPath is not { } path) return false;
        var info = files.TryGetInfo(path);
        if (info is null) return false;
        // A link to a folder is listed as a folder; a link's size is not read here, so it is not compared.
        var directory = info.IsDirectory;
        if (directory != item.IsContainer) return false;
        if (!directory && !info.IsLink && item.Size >= 0 && item.Size != info.Size) return false;
        return item.Modified <= 0 || item.Modified == info.ModifiedUtc.Ticks;
    }

    // Folders and links have no held-file identity on every platform; on Unix their stat identity serves.
    private static string? DirectoryIdentity(string path, FileSystemItemInfo info)
        => (info.IsDirectory || info.IsLink) && !OperatingSystem.IsWindows() ? UnixFiles.Stat(path, followLinks: false)?.Identity.ToString() : null;
}
