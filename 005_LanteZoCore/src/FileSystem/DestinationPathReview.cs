/*
 * Finds the nearest existing ancestor of a destination directory and records its identity,
 * resolved final path and, on Linux, its mount id. It reads these values twice and keeps them only
 * if both reads agree. Matches repeats the capture from the same destination and compares all four
 * values, so a caller can confirm the ancestor is still the same object just before creating the
 * missing directories. The caller's check delegate runs before each read pass, so it can abort the
 * walk.
 */
namespace LanteZo.Core.FileSystem;

/// Proof of a destination's nearest existing ancestor: its identity, final path
/// and, on Linux, its mount id.
public sealed class DestinationPathReview
{
    private DestinationPathReview(
        string directory, string ancestor, string identity, string finalPath, ulong? mountId)
    {
        Directory = directory;
        ExistingAncestor = ancestor;
        Identity = identity;
        FinalPath = finalPath;
        MountId = mountId;
    }

    public string Directory { get; }
    public string ExistingAncestor { get; }
    public string Identity { get; }
    public string FinalPath { get; }
    public ulong? MountId { get; }
    /// <summary>
    /// True when the walk had to climb at least one level; for destination /a/b/c where only /a
    /// exists, the ancestor is /a, so this is true.
    /// </summary>
    public bool CreatesDirectory =>
        !string.Equals(Directory, ExistingAncestor, StringComparison.Ordinal);

    /// Walks up from the destination to the nearest existing directory and reads
    /// its identity twice to make sure it did not change in between.
    public static DestinationPathReview Capture(
        string directory, IFileSystemOperations files, Action check)
    {
        var ancestor = directory;
        while (ancestor is not null)
        {
            check();
            var info = files.TryGetInfo(ancestor);
            if (info is not null)
            {
                if (!info.IsDirectory)
                    throw new IOException("An existing file blocks the destination folder.");
                var identity = files.GetFileIdentity(ancestor);
                var finalPath = files.GetFinalPath(ancestor);
                var mount = OperatingSystem.IsLinux()
                    ? UnixFiles.LinuxMountId(ancestor)
                    : null;
                // On Linux a missing mount id throws instead of being stored, so MountId is null
                // only on other platforms.
                if (OperatingSystem.IsLinux() && mount is null)
                    throw new IOException("The destination's Linux mount identity is unavailable.");
                check();
                var again = files.TryGetInfo(ancestor);
                // The second read must still find a directory with the same identity, final path
                // and mount. A replacement between the two reads throws here rather than producing
                // a record built from two different objects.
                var stable = again?.IsDirectory == true &&
                    files.GetFileIdentity(ancestor) == identity &&
                    files.GetFinalPath(ancestor) == finalPath &&
                    (!OperatingSystem.IsLinux() ||
                     UnixFiles.LinuxMountId(ancestor) == mount);
                if (!stable)
                    throw new IOException("The destination folder changed during review.");
                return new DestinationPathReview(directory, ancestor, identity, finalPath, mount);
            }
            var parent = Path.GetDirectoryName(ancestor);
            // Path.GetDirectoryName returns null at a root, which ends the loop. The equality test
            // also stops a parent that maps to itself, so the walk cannot spin forever and falls
            // through to the throw below.
            ancestor = string.Equals(parent, ancestor, StringComparison.Ordinal) ? null : parent;
        }
        throw new IOException("The destination has no accessible existing parent folder.");
    }

    /// Same-object proof used immediately before creating a missing directory.
    public bool Matches(IFileSystemOperations files, Action check)
    {
        // Capture can throw instead of returning false, for example when a file now blocks the
        // path or the ancestor changes during this second review.
        var current = Capture(Directory, files, check);
        return current.ExistingAncestor == ExistingAncestor &&
            current.Identity == Identity &&
            current.FinalPath == FinalPath &&
            current.MountId == MountId;
    }
}
