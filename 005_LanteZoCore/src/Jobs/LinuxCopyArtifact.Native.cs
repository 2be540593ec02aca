/*
 * Decides what now stands at the path of a recorded copy artifact by looking at the leaf through
 * its opened parent folder, never through the full path. It also declares the libc calls the class
 * uses for directory-relative opening, creating, linking and renaming. The check runs in stages: a
 * missing leaf is Unavailable, and a non-regular object or one with another identity is Occupied.
 * A matching identity is RecordedObject unless a birth stamp was recorded. In that case the entry
 * itself is opened without following links, and its stamp decides.
 */
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Jobs;

internal sealed partial class LinuxCopyArtifact
{
    /// <summary>What stands at a recorded artifact's path: read through its pinned folder, the entry is not
    /// followed; the recorded object must match by identity and, when one was recorded, by birth time.</summary>
    internal static CopyArtifactPresence ObserveRecorded(string artifact, string identity, string? birthStamp)
    {
        try
        {
            // Every later lookup is relative to this handle, so a rename or swap of the parent's
            // path after this point does not change which folder is examined.
            using var parent = OpenAbsoluteDirectory(Path.GetDirectoryName(artifact)!);
            var leaf = Path.GetFileName(artifact);
            if (UnixFiles.StatChild(parent, leaf) is not { } named) return CopyArtifactPresence.Unavailable;
            if (!named.IsRegular || named.Identity.ToString() != identity) return CopyArtifactPresence.Occupied;
            // With no recorded birth stamp, a regular file with the matching identity is taken as
            // the recorded object.
            if (birthStamp is null) return CopyArtifactPresence.RecordedObject;
            // O_PATH | O_NOFOLLOW | O_CLOEXEC: the entry itself, never what a link names.
            int fd = OpenAt(checked((int)parent.DangerousGetHandle()), leaf, 0x200000 | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec, 0);
            // A failed open, such as when the entry vanished after the stat, reads as Unavailable
            // rather than Occupied.
            if (fd < 0) return CopyArtifactPresence.Unavailable;
            using var held = new SafeFileHandle(fd, true);
            // The opened entry is checked again against the identity StatChild saw. If another
            // object took the name between the two lookups, the result is Unavailable and that
            // object's birth stamp is never compared.
            if (UnixFiles.Stat(held)?.Identity != named.Identity) return CopyArtifactPresence.Unavailable;
            return UnixFiles.LinuxBirthStamp(held) == birthStamp ? CopyArtifactPresence.RecordedObject : CopyArtifactPresence.Occupied;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return CopyArtifactPresence.Unavailable;
        }
    }

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string leaf, int flags, uint mode);

    [LibraryImport("libc", EntryPoint = "mkdirat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MkdirAt(int directory, string leaf, uint mode);

    [LibraryImport("libc", EntryPoint = "linkat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int LinkAt(int fromDirectory, string fromLeaf, int toDirectory, string toLeaf, int flags);

    [LibraryImport("libc", EntryPoint = "renameat2", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int RenameAt2(int fromDirectory, string fromLeaf, int toDirectory, string toLeaf, uint flags);
}
