/*
 * Pins a private Linux scratch directory by holding an open descriptor to it, and keeps checking
 * that its absolute path still names that same inode. Open adopts an existing directory, and
 * Create makes a child under a pinned parent. Either way the directory is accepted only if it is a
 * non-link directory owned by the current user, with mode 0x1C0, on a matching mount; Open and the
 * parent also need a local ext4 check. VerifyNamed repeats these checks against the identity and
 * mount captured at construction. RemoveEmptyNamed verifies the directory, renames it aside under
 * the pinned parent, verifies again and then removes it by identity.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>The single Linux identity authority for listing scratches.</summary>
public sealed class LinuxPinnedScratchDirectory : IDisposable
{
    /// <summary>
    /// Absolute normalized path recorded at Open or Create; every later check compares what this
    /// name resolves to against the held descriptor.
    /// </summary>
    private readonly string _name;
    /// <summary>
    /// Owned directory descriptor that pins the inode; Dispose closes it and HeldPath exposes it
    /// through procfs.
    /// </summary>
    private readonly SafeFileHandle _directory;
    /// <summary>
    /// Identity read from the descriptor when the directory was accepted; VerifyNamed and
    /// RemoveEmptyNamedCore require it to stay unchanged.
    /// </summary>
    private readonly FileIdentity _identity;
    /// <summary>
    /// Mount id of the accepted directory; for Create this is the parent's mount id, which the
    /// child had to match.
    /// </summary>
    private readonly ulong _mount;
    private bool _disposed;

    private LinuxPinnedScratchDirectory(
        string name, SafeFileHandle directory, FileIdentity identity, ulong mount)
    {
        _name = name;
        _directory = directory;
        _identity = identity;
        _mount = mount;
    }

    /// <summary>The inode currently held by the descriptor, not its replaceable name.</summary>
    public string HeldPath
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Going through /proc/self/fd/N reaches the open descriptor's inode even if the name
            // was renamed or replaced; the checked cast throws OverflowException if the handle
            // value does not fit an int.
            return "/proc/self/fd/" +
                checked((int)_directory.DangerousGetHandle()).ToString(
                    CultureInfo.InvariantCulture);
        }
    }

    public static LinuxPinnedScratchDirectory Open(string directory)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        // Rejects relative or non-canonical input: for example /tmp/a/../b differs from its full
        // path /tmp/b and is refused, so the stored name is exactly what later checks resolve.
        if (!Path.IsPathFullyQualified(directory) ||
            !string.Equals(directory, Path.GetFullPath(directory), StringComparison.Ordinal))
        {
            throw new IOException("The listing scratch directory must be absolute and normalized.");
        }
        PathUtil.RefuseAmbiguousUnixName(directory);
        SafeFileHandle held = LinuxCopyArtifact.OpenAbsoluteDirectory(directory);
        try
        {
            // Both the descriptor and the name are stat'ed so the checks below can prove the path
            // still names the inode that was opened.
            UnixStat? heldStat = UnixFiles.Stat(held), named = UnixFiles.Stat(directory, false);
            ulong? heldMount = UnixFiles.LinuxMountId(held);
            // Every condition must hold: a non-link directory owned by the current user with mode
            // exactly 0x1C0, the name resolving to the same identity, equal mount ids through
            // handle and name, and the local ext4 check; a null stat or mount id fails.
            if (heldStat is not { IsDirectory: true, IsLink: false } stat ||
                stat.Owner != UnixPermissions.CurrentUserId || stat.Mode != 0x1C0 ||
                named?.Identity != stat.Identity || heldMount is null ||
                UnixFiles.LinuxMountId(directory) != heldMount ||
                !JournalRecovery.IsLocalExt4(directory, held))
            {
                throw new IOException("The listing scratch is not a stable private Linux ext4 directory.");
            }
            return new LinuxPinnedScratchDirectory(directory, held, stat.Identity, heldMount.Value);
        }
        catch
        {
            // Any failure, including exceptions thrown by the checks, closes the descriptor before
            // rethrowing; on success ownership passes to the new instance.
            held.Dispose();
            throw;
        }
    }

    /// <summary>Creates one private scratch child while descriptors pin its exact parent.</summary>
    public static LinuxPinnedScratchDirectory Create(string parentDirectory, string leaf) =>
        CreateCore(parentDirectory, leaf, afterPin: null);

    /// <summary>
    /// afterPin runs after the parent is validated and before the child is created; Create passes
    /// null.
    /// </summary>
    internal static LinuxPinnedScratchDirectory CreateCore(
        string parentDirectory, string leaf, Action? afterPin)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        // The leaf must be a single name component: Path.GetFileName("a/b") is "b", which differs
        // from "a/b", so a leaf with a separator is refused, as are empty, "." and "..".
        if (!Path.IsPathFullyQualified(parentDirectory) ||
            !string.Equals(parentDirectory, Path.GetFullPath(parentDirectory), StringComparison.Ordinal) ||
            string.IsNullOrEmpty(leaf) || leaf is "." or ".." ||
            !string.Equals(Path.GetFileName(leaf), leaf, StringComparison.Ordinal))
        {
            throw new IOException("The listing scratch parent and leaf must be normalized local paths.");
        }
        PathUtil.RefuseAmbiguousUnixName(parentDirectory);
        PathUtil.RefuseAmbiguousUnixName(leaf);
        using SafeFileHandle parent = UnixArchiveNative.PinDirectory(parentDirectory);
        // The parent descriptor, disposed at method exit by the using declaration, anchors both
        // the identity checks and the child creation.
        UnixStat? parentStat = UnixFiles.Stat(parent);
        ulong? parentMount = UnixFiles.LinuxMountId(parent);
        if (parentStat is not { IsDirectory: true, IsLink: false } heldParent ||
            heldParent.Owner != UnixPermissions.CurrentUserId || heldParent.Mode != 0x1C0 ||
            UnixFiles.Stat(parentDirectory, false)?.Identity != heldParent.Identity ||
            parentMount is null ||
            UnixFiles.LinuxMountId(parentDirectory) != parentMount ||
            !JournalRecovery.IsLocalExt4(parentDirectory, parent))
        {
            throw new IOException("The listing scratch parent is not a stable private Linux ext4 directory.");
        }
        afterPin?.Invoke();
        // The child is created relative to the parent descriptor rather than by path, so it lands
        // in the inode checked above.
        SafeFileHandle child = UnixArchiveNative.CreateEditDirectory(
            parent, leaf, UnixPermissions.CurrentUserId, CancellationToken.None);
        try
        {
            string childPath = Path.Join(parentDirectory, leaf);
            // The new child must be a private directory reachable both through the parent
            // descriptor and through the joined path, the parent path must still name the held
            // parent, and the child handle and child path must both report the parent's mount id.
            if (UnixFiles.Stat(child) is not
                    { IsDirectory: true, IsLink: false } heldChild ||
                heldChild.Owner != UnixPermissions.CurrentUserId || heldChild.Mode != 0x1C0 ||
                UnixFiles.StatChild(parent, leaf)?.Identity != heldChild.Identity ||
                UnixFiles.Stat(parentDirectory, false)?.Identity != heldParent.Identity ||
                UnixFiles.Stat(childPath, false)?.Identity != heldChild.Identity ||
                UnixFiles.LinuxMountId(child) != parentMount ||
                UnixFiles.LinuxMountId(childPath) != parentMount)
            {
                throw new IOException("The created listing scratch is no longer named under its held parent.");
            }
            return new LinuxPinnedScratchDirectory(
                childPath, child, heldChild.Identity, parentMount.Value);
        }
        catch
        {
            // This catch only closes the child descriptor; it does not remove the created
            // directory.
            child.Dispose();
            throw;
        }
    }

    /// <summary>Verifies that the absolute scratch path still names the pinned inode.</summary>
    public void VerifyNamed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Same conditions as Open plus equality with the identity and mount recorded at
        // construction, so a rename, replacement, owner or mode change since then throws.
        UnixStat? held = UnixFiles.Stat(_directory), named = UnixFiles.Stat(_name, false);
        if (held is not { IsDirectory: true, IsLink: false } stat ||
            stat.Identity != _identity || stat.Owner != UnixPermissions.CurrentUserId ||
            stat.Mode != 0x1C0 || named?.Identity != _identity ||
            UnixFiles.LinuxMountId(_directory) != _mount ||
            UnixFiles.LinuxMountId(_name) != _mount)
        {
            throw new IOException("The listing scratch path no longer names its held private directory.");
        }
    }

    /// <summary>Removes the exact now-empty directory under Unix name authority.</summary>
    public void RemoveEmptyNamed() => RemoveEmptyNamedCore(null);

    /// <summary>
    /// beforeSetAside runs after the leaf is confirmed and before the rename; RemoveEmptyNamed
    /// passes null. The steps are verify, check empty, rename aside under a random name, verify
    /// again, then remove by identity.
    /// </summary>
    internal void RemoveEmptyNamedCore(Action? beforeSetAside)
    {
        VerifyNamed();
        // Emptiness is read through HeldPath, so it reflects the held inode rather than whatever
        // the name currently points to.
        if (Directory.EnumerateFileSystemEntries(HeldPath).Any())
        {
            throw new IOException("The listing scratch is not empty and was retained.");
        }
        string parent = Path.GetDirectoryName(_name)!;
        string leaf = Path.GetFileName(_name);
        using SafeFileHandle parentHandle = UnixArchiveNative.PinDirectory(parent);
        // Rechecks the leaf through a freshly pinned parent descriptor so the rename below acts on
        // the entry that was just verified.
        if (UnixFiles.StatChild(parentHandle, leaf)?.Identity != _identity)
        {
            throw new IOException("The listing scratch changed before retirement.");
        }
        beforeSetAside?.Invoke();
        // A GUID in N format adds 32 hex digits to the name; a nonzero result from RenameExclusive
        // is treated as failure and throws.
        string retiring = ".lantezo-terminal-retiring-" + Guid.NewGuid().ToString("N");
        if (UnixArchiveNative.RenameExclusive(parentHandle, leaf, retiring) != 0)
        {
            throw new IOException("The listing scratch could not be set aside without replacement.");
        }
        // After the rename the retiring name must hold the inode, the old leaf must be gone, the
        // descriptor identity must be unchanged and the directory must still be empty.
        if (UnixFiles.StatChild(parentHandle, retiring)?.Identity != _identity ||
            UnixFiles.StatChild(parentHandle, leaf) is not null ||
            UnixFiles.Stat(_directory)?.Identity != _identity ||
            Directory.EnumerateFileSystemEntries(HeldPath).Any())
        {
            // Tries to move the directory back to its original leaf; the message names whichever
            // entry it is left under.
            string retained = UnixArchiveNative.RenameExclusive(parentHandle, retiring, leaf) == 0
                ? leaf : retiring;
            throw new IOException("The listing scratch changed during retirement; retained as " + retained + ".");
        }
        // The identity string goes along with the retiring name; a non-null result is a failure
        // message, to which the path to inspect is appended.
        string? failure = UnixExactRemoval.RemoveFolder(
            parentHandle, retiring, _identity.ToString(), "listing scratch");
        if (failure is not null)
        {
            throw new IOException(failure + "; inspect " + Path.Join(parent, retiring) + ".");
        }
    }

    public void Dispose()
    {
        // A second call returns early; after the first call HeldPath and VerifyNamed throw
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _directory.Dispose();
    }
}
